/*
 * Reads a competition's scoring rules, an entry's stages and a detail's tables out of a decoded
 * JSON reply, where objects arrive as Dictionary<string, object>. CompetitionScoring.FromJson
 * turns per-place points into ints and keeps the tiebreak keys in served order. CompetitionWire
 * passes each stage or table item to its own FromJson reader and drops any item that comes back
 * null. Live then takes the served tables, keeps only the watchable ones and sorts them for
 * display.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Fenverel.Tournaments
{
    /// <summary>
    /// How a competition scores, as the server sent it: the points each place
    /// earns (<see cref="PlacePoints"/>) and the tiebreak chain
    /// (<see cref="TieBreak"/>) in its own order.
    /// </summary>
    public sealed class CompetitionScoring
    {
        /// Points the place earns.
        public int[] PlacePoints = Array.Empty<int>();

        /// In the server's own order, earliest first.
        public string[] TieBreak = Array.Empty<string>();

        public bool AdvanceHalf;

        /// <summary>
        /// True when the server sent either list non-empty; an absent or non-object scoring leaves
        /// both arrays empty and this false.
        /// </summary>
        public bool Known => PlacePoints.Length > 0 || TieBreak.Length > 0;

        public static CompetitionScoring FromJson(object raw)
        {
            var j = raw as Dictionary<string, object>;
            var s = new CompetitionScoring();
            // Anything that is not a JSON object yields the empty scoring, never null, so callers
            // can read its arrays without a null check.
            if (j == null) return s;
            // The wire's numbers may arrive as long or double; anything else
            // counts as 0.
            var list = Fenverel.Core.Json.JsonRead.List(j, "placePoints");
            if (list != null)
            {
                s.PlacePoints = new int[list.Count];
                // A double is cut toward zero by the cast, so 2.9 gives 2, and a string or null
                // item gives 0 while keeping its slot, so index i still matches place i.
                for (int i = 0; i < list.Count; i++)
                    s.PlacePoints[i] = list[i] is long n ? (int)n :
                        list[i] is double d ? (int)d : 0;
            }
            var ties = Fenverel.Core.Json.JsonRead.List(j, "tieBreak");
            if (ties != null)
            {
                var tb = new List<string>();
                // Non-string items are skipped, so the array may be shorter than the served list.
                foreach (var o in ties) if (o is string k) tb.Add(k);
                s.TieBreak = tb.ToArray();
            }
            s.AdvanceHalf = Fenverel.Core.Json.JsonRead.Bool(j, "advanceHalf", false);
            return s;
        }
    }

    /// <summary>
    /// Readers for the lists a competition's wire carries: an entry's stages
    /// and the detail's tables.
    /// </summary>
    public static class CompetitionWire
    {
        public static List<StageResult> Stages(Dictionary<string, object> entry)
        {
            var list = new List<StageResult>();
            var raw = Fenverel.Core.Json.JsonRead.List(entry, "stages");
            // A missing list gives an empty list, never null, and items whose reader returns null
            // are left out.
            if (raw == null) return list;
            foreach (var o in raw)
            {
                StageResult s = StageResult.FromJson(o);
                if (s != null) list.Add(s);
            }
            return list;
        }

        /// The detail's tables, in the order served.
        public static List<CompetitionLiveTable> Tables(Dictionary<string, object> detail)
        {
            var list = new List<CompetitionLiveTable>();
            var raw = Fenverel.Core.Json.JsonRead.List(detail, "tables");
            if (raw == null) return list;
            foreach (var o in raw)
            {
                CompetitionLiveTable t = CompetitionLiveTable.FromJson(o);
                if (t != null) list.Add(t);
            }
            return list;
        }

        /// <summary>The watchable ones, by stage, then by table number.</summary>
        public static List<CompetitionLiveTable> Live(IEnumerable<CompetitionLiveTable> tables)
        {
            var list = new List<CompetitionLiveTable>();
            foreach (CompetitionLiveTable t in tables)
                if (t.Watchable) list.Add(t);
            // Stage decides first and table number only breaks ties within a stage, so (stage 1,
            // table 4) comes before (stage 2, table 1).
            list.Sort((a, b) => a.Stage != b.Stage ? a.Stage.CompareTo(b.Stage)
                : a.TableNo.CompareTo(b.TableNo));
            return list;
        }
    }
}
