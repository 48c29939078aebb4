/*
 * Reads one stage's result for one player; StandingRow keeps a list of these, and the standings
 * cells show Points in a league and Place in a knockout.
 */
using System.Collections.Generic;
using Fenverel.Core.Json;

namespace Fenverel.Tournaments
{
    /// <summary>One stage's outcome for one player, as the server computed it. (Competition, whats-new.md חלק 19)</summary>
    public sealed class StageResult
    {
        public int Stage;
        /// <summary>Group standing within the stage — 1 is first.</summary>
        public int Place;
        public int Points;
        public int Total;

        public static StageResult FromJson(object raw)
        {
            var o = raw as Dictionary<string, object>;
            // A non-object gives null rather than an empty result.
            if (o == null) return null;
            return new StageResult
            {
                Stage = JsonRead.Int(o, "stage"),
                Place = JsonRead.Int(o, "place"),
                Points = JsonRead.Int(o, "points"),
                Total = JsonRead.Int(o, "total"),
            };
        }
    }
}
