/*
 * Handles official competitions on the client. OfficialGuard clears host and prize actions on the
 * viewer's permission objects. OfficialShelf builds the league-list query and tidies the rows the
 * server returns.
 */
using System.Collections.Generic;
using Fenverel.Core.Json;

namespace Fenverel.Tournaments
{
    /// <summary>
    /// Read-only projections for the official season surface.
    ///
    /// Official rows have their host action flags forced off on the client.
    /// </summary>
    public static class OfficialGuard
    {
        /// <summary>The competition's action flags forced inert.</summary>
        public static void Apply(CompetitionMe me)
        {
            // A null permission object is left alone; flags not listed here, such as CanJoin and
            // CanLeave, keep their server values.
            if (me == null) return;
            me.IsHost = false;
            me.CanStart = false;
            me.CanCancel = false;
            me.CanEditMinTitle = false;
            me.CanAssignSeats = false;
        }

        public static void Apply(CompMe me)
        {
            if (me == null) return;
            me.CanDecidePrize = false;
            me.CanInviteSpectators = false;
        }
    }

    public static class OfficialShelf
    {
        /// <summary>The query the shelf sends: scopes other than official are narrowed to the league format.</summary>
        public static Dictionary<string, object> Query(LeagueScope scope)
        {
            var m = new Dictionary<string, object> { { "scope", LeagueWire.Name(scope) } };
            if (scope != LeagueScope.Official) m["format"] = "league";
            return m;
        }

        /// <summary>
        /// Orders by status rank; stable, and drops rows without an id and duplicates.
        /// </summary>
        public static List<League> Order(List<League> rows)
        {
            var dst = new List<League>();
            if (rows == null) return dst;
            var seen = new HashSet<string>();
            var tmp = new List<KeyValuePair<int, League>>();
            foreach (var l in rows)
            {
                // Rows without an id are skipped, and for a repeated id only the first row is
                // kept. Each kept row's position among the kept rows becomes its tie-break index.
                if (l == null || l.Id == null) continue;
                if (!seen.Add(l.Id)) continue;
                tmp.Add(new KeyValuePair<int, League>(tmp.Count, l));
            }
            // Lower StatusRank comes first, and the index keeps equal ranks in arrival order.
            // Example: A, B, C with ranks 2, 1, 2 give B, A, C.
            tmp.Sort(delegate (KeyValuePair<int, League> a, KeyValuePair<int, League> b)
            {
                var r = a.Value.StatusRank.CompareTo(b.Value.StatusRank);
                return r != 0 ? r : a.Key.CompareTo(b.Key);
            });
            foreach (var kv in tmp) dst.Add(kv.Value);
            return dst;
        }
    }
}
