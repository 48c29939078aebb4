/*
 * Sorts a manifest HTTP response into one of four answers, parsing the body only for a 2xx status.
 * The caller passes the rev it has applied and whether that rev finished, and sends ETag's quoted
 * rev as If-None-Match so the server can answer 304.
 */
namespace Fenverel.Core.Content
{
    public enum ManifestAnswer
    {
        /// <summary>An error body or a malformed one: keep everything as it is.</summary>
        Ignore,
        /// <summary>`304` with a manifest on hand: it is still current.</summary>
        NotModified,
        /// <summary>A manifest to apply.</summary>
        New,
        /// <summary>The same `rev` already applied and complete.</summary>
        Same,
    }

    public static class ManifestCheck
    {
        // Sorts a manifest response: `304` keeps what is on hand, a non-2xx or unreadable body is ignored, and a parsed body is new unless it carries
        // the current rev and that rev is complete.
        public static ManifestAnswer Decide(long status, string body, string currentRev, bool complete,
                                            out ContentManifest manifest)
        {
            manifest = null;
            // A 304 with no current rev leaves nothing on hand to keep, so it is ignored.
            if (status == 304)
                return currentRev == null ? ManifestAnswer.Ignore : ManifestAnswer.NotModified;
            // Only statuses 200 through 299 reach the parse; a 204 with an empty body then fails
            // TryParse and is ignored.
            if (status < 200 || status >= 300)
                return ManifestAnswer.Ignore;
            if (!ContentManifest.TryParse(body, out manifest))
                return ManifestAnswer.Ignore;
            // The same rev that is not yet complete is applied again.
            return manifest.Rev == currentRev && complete ? ManifestAnswer.Same : ManifestAnswer.New;
        }

        /// <summary>The `If-None-Match` value for a known `rev`; null when there is not one to match.</summary>
        public static string ETag(string rev) => string.IsNullOrEmpty(rev) ? null : "\"" + rev + "\"";
    }
}
