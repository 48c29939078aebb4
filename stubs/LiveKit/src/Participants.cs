// Stand-in for the LiveKit Unity SDK's participants: the local one publishes nowhere (a publish
// succeeds while its room is connected), and no remote one is ever created by the stand-in room.
using LiveKit.Proto;

namespace LiveKit
{
    public class Participant
    {
        public string Identity { get; protected set; }
    }

    public sealed class RemoteParticipant : Participant
    {
    }

    public sealed class LocalParticipant : Participant
    {
        private readonly Room _room;

        internal LocalParticipant(Room room) { _room = room; }

        public PublishTrackInstruction PublishTrack(LocalAudioTrack track, TrackPublishOptions options)
        {
            var publish = new PublishTrackInstruction();
            publish.Complete(track == null || !_room.IsConnected);
            return publish;
        }

        public void UnpublishTrack(LocalAudioTrack track, bool stopOnUnpublish)
        {
        }
    }

    public sealed class PublishTrackInstruction : YieldInstructionBase
    {
    }
}
