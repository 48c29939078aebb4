/*
 * Names the possible answers when classifying a manifest; Ignore is the zero default.
 */
namespace Fenverel.Core.Content
{
    public enum ManifestAnswer
    {
        /// <summary>An error status: keep everything as it is.</summary>
        Ignore = 0,
        /// <summary>`304` with a manifest on hand: it is still current.</summary>
        NotModified,
        /// <summary>The same `rev` already applied and complete.</summary>
        Same,
        /// <summary>A manifest to apply.</summary>
        New,
        /// <summary>A 2xx body that is not a usable manifest: keep everything as it is.</summary>
        Unreadable,
    }
}
