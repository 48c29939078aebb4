// Stand-in for the LiveKit Unity SDK's LiveKit.Proto publish options, as the voice code sets them.
namespace LiveKit.Proto
{
    public enum TrackSource
    {
        SourceMicrophone = 2,
    }

    public sealed class AudioEncoding
    {
        public ulong MaxBitrate { get; set; }
    }

    public sealed class TrackPublishOptions
    {
        public TrackSource Source { get; set; }
        public AudioEncoding AudioEncoding { get; set; }
        public bool Dtx { get; set; }
    }
}
