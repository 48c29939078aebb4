/*
 * The check every link passes before the app hands it to the system browser: only an absolute
 * https address with a host and no user part may leave the app.
 */
using System;

namespace Fenverel.Core.Links
{
    public static class ExternalLinks
    {
        public static bool Allowed(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return false;
            return Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri)
                && uri.Scheme == Uri.UriSchemeHttps
                && !string.IsNullOrEmpty(uri.Host)
                && string.IsNullOrEmpty(uri.UserInfo);
        }
    }
}
