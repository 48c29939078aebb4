/*
 * Extracts the in-app link from a push's data or from a raw tapped value, turning blanks into
 * null.
 */
using System.Collections.Generic;

namespace Fenverel.PushNotifications
{
    /// <summary>
    /// Where a push goes when it is opened: the <c>deepLink</c> entry of its
    /// data, trimmed, or null when there is none.
    /// </summary>
    public static class PushDeepLink
    {
        public const string Key = "deepLink";

        public static string From(IReadOnlyDictionary<string, string> data)
            => data == null || !data.TryGetValue(Key, out string value) ? null : FromValue(value);

        /// <summary>
        /// A value of "  /inbox  " becomes "/inbox"; null, empty or whitespace-only becomes null.
        /// </summary>
        public static string FromValue(string link)
            => string.IsNullOrWhiteSpace(link) ? null : link.Trim();
    }
}
