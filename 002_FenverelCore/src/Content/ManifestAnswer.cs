/*
 * Names the possible answers when classifying a manifest; Ignore is the zero default.
 */
namespace Fenverel.Core.Content
{
    public enum ManifestAnswer
    {
        Ignore = 0,
        NotModified,
        Same,
        New,
    }
}
