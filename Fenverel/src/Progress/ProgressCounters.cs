/*
 * Holds the player's lifetime counters as plain int fields, maps a task metric to the count that
 * measures it, and round-trips the whole set through a short-keyed dictionary for storage.
 * ProgressCounterStore owns the live instance and writes it after every change, and Copy gives an
 * independent snapshot.
 */
using System.Collections.Generic;

using Fenverel.Core.Json;

namespace Fenverel.Progress
{
    /// <summary>
    /// Running totals the daily and weekly tasks read. A task on the server is a definition and a goal — nothing about
    /// what the player has done — so the count has to live somewhere, and it lives here, in the player's own record.
    /// </summary>
    public sealed class ProgressCounters
    {
        /// <summary>
        /// Every field is an int, so a memberwise copy shares nothing with the original.
        /// </summary>
        public int RoundsPlayed;
        public int RoundsWon;
        public int MatchesPlayed;
        public int MatchesWon;
        public int Descents;
        public int GiftsSent;
        public int PairWins;
        public int AdsWatched;
        public int WinStreak;
        public int BestWinStreak;

        /// <summary>The current count for a metric.</summary>
        public int ValueOf(TaskMetric m)
        {
            // Any metric without its own case falls to the default and reads AdsWatched.
            switch (m)
            {
                case TaskMetric.RoundsPlayed: return RoundsPlayed;
                case TaskMetric.Descents:     return Descents;
                case TaskMetric.GiftsSent:    return GiftsSent;
                case TaskMetric.PairWins:     return PairWins;
                default:                      return AdsWatched;
            }
        }

        /// <summary>A copy — so a replay never writes into the live totals the player has already earned against.</summary>
        public ProgressCounters Copy() => (ProgressCounters)MemberwiseClone();

        /// <summary>
        /// The two-letter keys must match FromJson's pair for pair; renaming one on only one side
        /// loses that counter on the next load.
        /// </summary>
        public Dictionary<string, object> ToJson() => new Dictionary<string, object>
        {
            { "rp", RoundsPlayed }, { "rw", RoundsWon }, { "mp", MatchesPlayed }, { "mw", MatchesWon },
            { "de", Descents }, { "gs", GiftsSent }, { "pw", PairWins }, { "ad", AdsWatched },
            { "ws", WinStreak }, { "bs", BestWinStreak },
        };

        /// <summary>
        /// Each field is read by the same key ToJson wrote it under, through JsonRead.Int.
        /// </summary>
        public static ProgressCounters FromJson(Dictionary<string, object> j) => new ProgressCounters
        {
            RoundsPlayed = JsonRead.Int(j, "rp"),
            RoundsWon = JsonRead.Int(j, "rw"),
            MatchesPlayed = JsonRead.Int(j, "mp"),
            MatchesWon = JsonRead.Int(j, "mw"),
            Descents = JsonRead.Int(j, "de"),
            GiftsSent = JsonRead.Int(j, "gs"),
            PairWins = JsonRead.Int(j, "pw"),
            AdsWatched = JsonRead.Int(j, "ad"),
            WinStreak = JsonRead.Int(j, "ws"),
            BestWinStreak = JsonRead.Int(j, "bs"),
        };
    }
}
