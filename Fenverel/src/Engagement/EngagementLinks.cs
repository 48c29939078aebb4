/*
 * Cleans deep links and maps them to screens. Track strips the tracking query, reports the open
 * with the extracted send id, and returns the cleaned link. IsHome and Screen then look only at
 * the path, ignoring any other query and a trailing slash. Screen checks a fixed table first, then
 * the hub's own links, then single-majlis links with a 36-character id; anything else gives null.
 */
using System;
using Fenverel.Core.UI;

namespace Fenverel.Engagement
{
    /// <summary>
    /// Deep-link validation + routing. Unknown or external links map to no screen
    /// (home fallback).
    /// </summary>
    public static class EngagementLinks
    {
        public const string Home = "/home";

        /// <summary>
        /// Strips our tracking param (`?n=<sendId>`) and hands the id back.
        /// </summary>
        public static string StripTracking(string link, out string sendId)
        {
            // sendId is set before any early return, so callers always get a defined out value.
            sendId = null;
            if (string.IsNullOrEmpty(link)) return link;
            int q = link.IndexOf('?');
            if (q < 0) return link;
            string path = link.Substring(0, q);
            var kept = new System.Text.StringBuilder();
            // Rebuilds the query from the other parts in their original order, dropping the empty
            // parts left by doubled ampersands; /store?a=1&n=xyz&b=2 returns /store?a=1&b=2 with
            // sendId xyz.
            foreach (var part in link.Substring(q + 1).Split('&'))
            {
                if (part.Length == 0) continue;
                int eq = part.IndexOf('=');
                var key = eq < 0 ? part : part.Substring(0, eq);
                // A bare n without = sets sendId to null, and when n appears twice the last one
                // wins.
                if (key == EngagementConfig.TrackParam) sendId = eq < 0 ? null : Uri.UnescapeDataString(part.Substring(eq + 1));
                else { if (kept.Length > 0) kept.Append('&'); kept.Append(part); }
            }
            // When only the tracking part was present, the question mark is dropped too.
            return kept.Length == 0 ? path : path + "?" + kept;
        }

        /// <summary>StripTracking + report the open.</summary>
        public static string Track(string link)
        {
            var path = StripTracking(link, out var sendId);
            // ReportOpened is not awaited, so the path is returned without waiting for the report.
            if (!string.IsNullOrEmpty(sendId)) EngagementApi.ReportOpened(sendId, null);
            return path;
        }

        public static bool IsHome(string link)
        {
            if (string.IsNullOrEmpty(link)) return false;
            int q = link.IndexOf('?');
            // /home, /home/ and / all count as home after trimming; a null or empty link does not.
            var path = (q >= 0 ? link.Substring(0, q) : link).TrimEnd('/');
            return path == Home || path.Length == 0;
        }

        /// <summary>The shippable in-app targets; anything else maps to null (home fallback).</summary>
        public static KkScreen Screen(string link)
        {
            if (string.IsNullOrEmpty(link)) return null;
            int q = link.IndexOf('?');
            var path = (q >= 0 ? link.Substring(0, q) : link).TrimEnd('/');
            // The exact /store link is the offer hub; /store/gems is the diamond purchase page.
            switch (path)
            {
                case "/store": return Fenverel.Store.StoreRoutes.Offers();
                case "/store/gems": return Fenverel.Store.StoreRoutes.Diamonds();
                case "/store/plans": return Fenverel.Store.StoreRoutes.SubscriptionPlans();
                case "/friends": return Fenverel.Social.SocialRoutes.Friends();
                case "/majalis": return Fenverel.Social.SocialRoutes.Majalis();
                case "/tournaments": return Fenverel.Tournaments.TournamentsRoutes.List(null);
                // public league standings
                case "/leagues": return Fenverel.Tournaments.LeaguesRoutes.List(null,
                    Fenverel.Tournaments.LeagueScope.Public);
                default: break;
            }
            // Paths not in the table go to the hub routes before the majlis pattern is tried.
            var hub = Fenverel.Social.Hub.HubRoutes.FromLink(path);
            if (hub != null) return hub;
            // /majalis/{id} opens one majlis only when the id is 36 hex digits and dashes;
            // /majalis/abc gives null.
            if (path.StartsWith("/majalis/", StringComparison.Ordinal) && path.Length > "/majalis/".Length)
            {
                var id = path.Substring("/majalis/".Length);
                return IsId(id) ? Fenverel.Social.SocialRoutes.Majlis(id) : null;
            }
            return null;
        }

        private static bool IsId(string s)
        {
            // Only the length and the characters are checked, not where the dashes fall.
            if (s == null || s.Length != 36) return false;
            foreach (var c in s)
                if (!(c == '-' || (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F'))) return false;
            return true;
        }
    }
}
