/*
 * Maps an in-app link path to the remote flag that governs its area. Empty paths and paths outside
 * the four gated areas are always allowed, and each flag defaults to true when absent.
 */
using Fenverel.Core.Content;

namespace Fenverel.LiveContent
{
    /// <summary>Remote feature flags decide which in-app paths a link may open.</summary>
    public static class ContentLinks
    {
        public static bool Allowed(string path)
        {
            if (string.IsNullOrEmpty(path)) return true;
            if (Under(path, "/majalis")) return RemoteContent.Flag("majalis", true);
            // Both "/tournaments" and the short "/t" fall under the tournaments flag.
            if (Under(path, "/tournaments") || Under(path, "/t")) return RemoteContent.Flag("tournaments", true);
            if (Under(path, "/leagues")) return RemoteContent.Flag("leagues", true);
            if (Under(path, "/chat")) return RemoteContent.Flag("publicChat", true);
            return true;
        }

        static bool Under(string path, string root)
        {
            // Matches the root exactly or followed by "/" or "?", ordinally and case-sensitively.
            // So "/chat/x" and "/chat?id=1" match, but "/chatroom" does not.
            return path == root || path.StartsWith(root + "/", System.StringComparison.Ordinal) ||
                   path.StartsWith(root + "?", System.StringComparison.Ordinal);
        }
    }
}
