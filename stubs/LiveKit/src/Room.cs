// Stand-in for the LiveKit Unity SDK's Room: it connects to nothing. Connect completes at once
// (an error only for a missing url or token), the room holds no remote participants and raises no
// remote events, so no remote audio ever arrives.
using System;
using System.Collections.Generic;

namespace LiveKit
{
    public sealed class RoomOptions
    {
        public bool AutoSubscribe;
        public bool Dynacast;
        public bool AdaptiveStream;
    }

    public sealed class Room : IDisposable
    {
        public event Action<Participant> ParticipantConnected;
        public event Action<Participant> ParticipantDisconnected;
        public event Action<IRemoteTrack, RemoteTrackPublication, RemoteParticipant> TrackSubscribed;
        public event Action<IRemoteTrack, RemoteTrackPublication, RemoteParticipant> TrackUnsubscribed;
        public event Action<List<Participant>> ActiveSpeakersChanged;
        public event Action<Room> Disconnected;

        public Dictionary<string, RemoteParticipant> RemoteParticipants { get; } = new Dictionary<string, RemoteParticipant>();
        public LocalParticipant LocalParticipant { get; }
        public bool IsConnected { get; private set; }

        public Room()
        {
            LocalParticipant = new LocalParticipant(this);
        }

        public ConnectInstruction Connect(string url, string token, RoomOptions options)
        {
            var connect = new ConnectInstruction();
            IsConnected = !string.IsNullOrEmpty(url) && !string.IsNullOrEmpty(token);
            connect.Complete(!IsConnected);
            return connect;
        }

        public void Dispose()
        {
            IsConnected = false;
        }
    }

    public sealed class ConnectInstruction : YieldInstructionBase
    {
    }
}
