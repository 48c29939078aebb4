/*
 * Turns the server's join-check payload, a string-keyed JSON dictionary, into typed fields through
 * From. OptInt keeps absent numbers null instead of zero. Participants and team totals are read
 * from their lists, and two properties derive the game type and whether a confirmation is needed.
 */
using System;
using System.Collections.Generic;
using Fenverel.Core.Json;
using Fenverel.Domain.Bint;

namespace Fenverel.Rooms
{
    /// <summary>Parsed join check: what joining a room would mean, read before the join.</summary>
    public sealed class JoinPreview
    {
        /// <summary>
        /// Parsed from "joinsAt". Any value other than "nextRound" or "nextMatch", including a
        /// missing one, becomes Now.
        /// </summary>
        public enum JoinsAt { Now, NextRound, NextMatch }

        public sealed class Participant
        {
            public int Seat;
            public string Name;
            public bool IsBot;
            public bool Away;
            public int Total;
            public int? Team;
        }

        public bool InMatch;
        public int Round;
        public int Rounds;
        public string Game;
        public JoinsAt When;
        public bool Pairs;
        public int Fee;
        /// <summary>
        /// Always a list, empty when the payload has none; TeamTotals, by contrast, stays null when
        /// absent.
        /// </summary>
        public List<Participant> Participants = new List<Participant>();
        public int? Seat;
        public int? Team;
        public List<int> TeamTotals;
        public string EntryKind;
        public int? EntryQaid;
        public int? EntryTeamQaid;

        public bool IsBint => Game == "bint";
        /// <summary>Joining would disturb a match in progress.</summary>
        public bool NeedsConfirm => InMatch;

        private static int? OptInt(Dictionary<string, object> m, string key)
        {
            // Null when the map is null, the key is missing or its value is JSON null, so a seat
            // of 0 stays distinct from no seat.
            return m == null || !m.TryGetValue(key, out object v) || v == null
                ? (int?)null
                : JsonRead.Int(m, key);
        }

        /// <summary>Null when there is no payload.</summary>
        public static JoinPreview From(Dictionary<string, object> j)
        {
            if (j == null) return null;
            string when = JsonRead.Str(j, "joinsAt", "now");
            // Pairs is true only for the exact mode string "pairs"; any other value, or none,
            // counts as not pairs.
            var p = new JoinPreview
            {
                InMatch = JsonRead.Bool(j, "inMatch", false),
                Round = JsonRead.Int(j, "round"),
                Rounds = JsonRead.Int(j, "rounds"),
                Game = JsonRead.Str(j, "game"),
                When = when == "nextRound" ? JoinsAt.NextRound : when == "nextMatch" ? JoinsAt.NextMatch : JoinsAt.Now,
                Pairs = JsonRead.Str(j, "mode") == "pairs",
                Fee = JsonRead.Int(j, "fee"),
                Seat = OptInt(j, "seat"),
                Team = OptInt(j, "team"),
                EntryKind = JsonRead.Str(j, "entryKind"),
                EntryQaid = OptInt(j, "entryQaid"),
                EntryTeamQaid = OptInt(j, "entryTeamQaid"),
            };
            List<object> parts = JsonRead.List(j, "participants");
            if (parts != null)
                foreach (object o in parts)
                    if (o is Dictionary<string, object> m)
                        p.Participants.Add(new Participant
                        {
                            Seat = JsonRead.Int(m, "seat"),
                            Name = JsonRead.Str(m, "name", ""),
                            IsBot = JsonRead.Bool(m, "isBot"),
                            Away = JsonRead.Bool(m, "away"),
                            Total = JsonRead.Int(m, "total"),
                            Team = OptInt(m, "team"),
                        });
            List<object> totals = JsonRead.List(j, "teamTotals");
            if (totals != null)
            {
                p.TeamTotals = new List<int>(totals.Count);
                // Null entries count as 0, and Convert.ToInt32 accepts boxed numbers of any
                // numeric type.
                foreach (object t in totals) p.TeamTotals.Add(t == null ? 0 : Convert.ToInt32(t));
            }
            return p;
        }
    }
}
