// Stand-in for the LiveKit Unity SDK's tracks and publications: a local audio track made from an
// audio source, and the remote track shapes the stand-in room never delivers.
namespace LiveKit
{
    public interface ITrack
    {
        string Sid { get; }
    }

    public interface IRemoteTrack : ITrack
    {
        void SetEnabled(bool enabled);
    }

    public abstract class Track : ITrack
    {
        public string Sid { get; protected set; }
    }

    public sealed class LocalAudioTrack : Track
    {
        public static LocalAudioTrack CreateAudioTrack(string name, RtcAudioSource source, Room room)
        {
            return new LocalAudioTrack();
        }
    }

    public sealed class RemoteAudioTrack : Track, IRemoteTrack
    {
        void IRemoteTrack.SetEnabled(bool enabled) { }
    }

    public sealed class RemoteTrackPublication
    {
    }
}
