/*
 * Reads the competition block of a room's view into a MatchCompetition, which the room then
 * queries per seat and per round. It answers when a seat must return, whether a seat is lost and
 * whether a round is extra. Missing parts leave the defaults: a league goal, empty arrays and zero
 * rounds.
 */
using System.Collections.Generic;
using Fenverel.Core.Json;

namespace Fenverel.Tournaments
{
    /// <summary>Whether the room at hand belongs to a competition, and which one. (whats-new.md חלק 21)</summary>
    public sealed class MatchCompetition
    {
        public string TournamentId;
        public string Goal = "league";
        public int Rounds;
        public int ExtraRounds;
        public int? GoalCount;
        public long?[] ReturnBy = new long?[0];
        public bool[] Lost = new bool[0];

        public bool IsLeague => Goal == "league";

        public static MatchCompetition FromView(Dictionary<string, object> view)
        {
            var c = JsonRead.Obj(view, "competition");
            // A view with no competition object yields null, which callers take to mean the room
            // is not a competition match.
            if (c == null) return null;
            var m = new MatchCompetition
            {
                TournamentId = JsonRead.Str(c, "tournamentId"),
                Rounds = JsonRead.Int(c, "rounds"),
                ExtraRounds = JsonRead.Int(c, "extraRounds"),
            };
            var g = JsonRead.Obj(c, "goal");
            if (g != null)
            {
                // Without a goal object, or without a kind inside it, the goal stays "league" and
                // IsLeague reads true.
                m.Goal = JsonRead.Str(g, "kind", "league");
                m.GoalCount = CompWire.Int(g, "count");
            }

            var r = JsonRead.List(c, "returnBy");
            if (r != null)
            {
                m.ReturnBy = new long?[r.Count];
                // Whole numbers are kept and doubles are cut toward zero, so 12.9 becomes 12. Any
                // other value, null included, becomes a null slot at the same index.
                for (var i = 0; i < r.Count; i++) m.ReturnBy[i] = r[i] is long ? (long)r[i] : (r[i] is double ? (long?) ((double) r[i]) : null);
            }
            var l = JsonRead.List(c, "lost");
            if (l != null)
            {
                m.Lost = new bool[l.Count];
                // Only a real boolean true counts as lost; any other value is false.
                for (var i = 0; i < l.Count; i++) m.Lost[i] = l[i] is bool && (bool) l[i];
            }

            return m;
        }

        /// <summary>
        /// Out-of-range indexes give null and false instead of throwing.
        /// </summary>
        public long? ReturnAt(int index) { return index < 0 || index >= ReturnBy.Length ? null : ReturnBy[index]; }

        public bool LostAt(int index) { return index >= 0 && index < Lost.Length && Lost[index]; }

        /// <summary>
        /// Any positive ExtraRounds marks every round as extra. Otherwise a round past the set
        /// count is extra: Rounds 5 makes round 6 extra but not round 5, and Rounds 0 makes nothing
        /// extra.
        /// </summary>
        public bool ExtraRound(int round) { return ExtraRounds > 0 ? true : Rounds > 0 && round > Rounds; }
    }
}
