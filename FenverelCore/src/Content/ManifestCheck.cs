/*
 * Sorts a manifest HTTP response into one of five answers, parsing the body only for a 2xx status.
 * The caller passes the rev it has applied and whether that rev finished, and sends ETag's quoted
 * rev as If-None-Match so the server can answer 304.
 */
namespace Fenverel.Core.Content
{
    public static class ManifestCheck
    {
        // Sorts a manifest response: `304` keeps what is on hand, a non-2xx body is ignored, an unreadable one reported, and a parsed body is new unless it carries
        // the current rev and that rev is complete.
        public static ManifestAnswer Decide(long status, string body, string currentRev, bool complete,
                                            out ContentManifest manifest)
        {
            manifest = null;
            // A 304 with no current rev leaves nothing on hand to keep, so it is ignored.
            if (status == 304)
                return currentRev == null ? ManifestAnswer.Ignore : ManifestAnswer.NotModified;
            // Only statuses 200 through 299 reach the parse; a 204 with an empty body then fails
            // TryParse and is reported unreadable.
            if (status < 200 || status >= 300)
                return ManifestAnswer.Ignore;
            if (!ContentManifest.TryParse(body, out manifest))
                return ManifestAnswer.Unreadable;
            // The same rev that is not yet complete is applied again.
            return manifest.Rev == currentRev && complete ? ManifestAnswer.Same : ManifestAnswer.New;
        }

        /// <summary>The `If-None-Match` value for a known `rev`; null when there is not one to match.</summary>
        public static string ETag(string rev) => string.IsNullOrEmpty(rev) ? null : "\"" + rev + "\"";
    }
}
