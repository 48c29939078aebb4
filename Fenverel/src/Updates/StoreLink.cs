/*
 * Opens an update link, sending disallowed links and store listings to the studio site instead.
 */
using Fenverel.Core.Links;
using UnityEngine;

namespace Fenverel.Updates
{
    /// <summary>Opens an update link; disallowed links and store listings go to the site.</summary>
    public static class StoreLink
    {
        public static string Default => "https://studio.example/";

        public static void Open(string url)
        {
            // The allow check runs first, and the listing check then runs on what remains, so only
            // allowed non-listing URLs or the site are ever opened.
            if (!ExternalLinks.Allowed(url)) url = Default;
            // Store listings are routed to the site.
            if (url.StartsWith("market://", System.StringComparison.OrdinalIgnoreCase)
                || url.IndexOf("apps.apple.com", System.StringComparison.OrdinalIgnoreCase) >= 0
                || url.IndexOf("play.google.com", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                url = Default;
            }
            Application.OpenURL(url);
        }
    }
}
