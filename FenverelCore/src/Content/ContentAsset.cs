/*
 * One file row of the content manifest: its key, kind ("audio" or "image"), extension, server
 * path, SHA-256 and size. The file is kept on disk under its key and hash, so a changed file never
 * reuses an old name.
 */
namespace Fenverel.Core.Content
{
    public sealed class ContentAsset
    {
        public string Key;
        public string Kind;
        public string Ext;
        public string Url;
        public string Sha256;
        public long Bytes;

        public string FileName => Key + "-" + Sha256 + "." + Ext;

        public bool IsAudio => Kind == "audio";
    }
}
