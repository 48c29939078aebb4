/*
 * Runs one live voice session on a LiveKit room and reports every state change to listeners as a
 * VoiceSnapshot through Emit. Connect first tears down any earlier session, then builds a Room and
 * a persistent root GameObject and hooks the room events. Each remote audio track gets its own
 * child object with an AudioSource fed by an AudioStream, kept in _playing under the track sid,
 * while per-identity volumes in _volumes outlast single tracks. SetMicrophone asks for permission,
 * publishes the first microphone device, and keeps the result only if it is still wanted. A
 * generation counter lets awaited continuations see that their session is gone and back out.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using LiveKit;
using LiveKit.Proto;

namespace Fenverel.Core.Voice
{
    public sealed class LiveKitVoiceEngine : IVoiceEngine
    {
        public VoiceSnapshot Current { get; private set; } = VoiceSnapshot.Off;
        public event Action<VoiceSnapshot> Changed;

        private Room _room;
        private GameObject _root;
        private MicrophoneSource _mic;
        private LocalAudioTrack _micTrack;
        private GameObject _micHost;
        private bool _micBusy;
        /// <summary>
        /// Bumped by Connect, Disconnect and a remote drop. Async methods capture it before
        /// awaiting and compare afterwards, so a mismatch means the session they started has
        /// already been torn down.
        /// </summary>
        private int _generation;
        /// <summary>
        /// Keyed by track sid. _volumes is keyed by identity, so a volume set before a track
        /// arrives, or kept across a rejoin, is applied when the track is subscribed.
        /// </summary>
        private readonly Dictionary<string, Playback> _playing = new Dictionary<string, Playback>();
        private readonly Dictionary<string, float> _volumes = new Dictionary<string, float>();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Register()
        {
            // Runs before the first scene loads, so the factory is in place before any scene code
            // can ask for an engine.
            VoiceModule.Factory = () => new LiveKitVoiceEngine();
        }

        private void Emit(VoiceSnapshot next)
        {
            // Duplicate snapshots are dropped, so listeners see only real changes. A listener that
            // throws is logged, so it cannot break the room event or connect flow that called
            // Emit.
            if (next.Equals(Current)) return;
            Current = next;
            try { Changed?.Invoke(next); }
            catch (Exception e) { Debug.LogException(e); }
        }

        /// <summary>
        /// Builds a fresh list of remote identities on every call. The list is empty when there is
        /// no room, for example after teardown.
        /// </summary>
        private List<string> Peers()
        {
            var peers = new List<string>();
            if (_room == null) return peers;
            foreach (var p in _room.RemoteParticipants.Values)
                peers.Add(p.Identity);
            return peers;
        }

        public async Awaitable Connect(string url, string token)
        {
            // Always starts clean: Disconnect bumps the generation and releases any old room, then
            // this call takes the next number as its own.
            Disconnect();
            var gen = ++_generation;
            Emit(new VoiceSnapshot(VoiceLink.Connecting, false, null, null));

            var room = new Room();
            _room = room;
            // Survives scene loads. Every playback and mic object is parented under it, so
            // destroying it clears them all.
            _root = new GameObject("kk-voice");
            UnityEngine.Object.DontDestroyOnLoad(_root);

            // Handlers are attached before Connect is awaited, so events raised during the join
            // are not lost.
            room.ParticipantConnected += OnPeers;
            room.ParticipantDisconnected += OnPeers;
            room.TrackSubscribed += OnSubscribed;
            room.TrackUnsubscribed += OnUnsubscribed;
            room.ActiveSpeakersChanged += OnSpeakers;
            room.Disconnected += OnDisconnected;

            try
            {
                var connect = room.Connect(url, token, new RoomOptions
                {
                    AutoSubscribe = true,
                    Dynacast = false,
                    AdaptiveStream = false,
                });
                await connect;

                // Superseded while awaiting. For example, Connect takes gen 1, a second Connect
                // bumps it to 2 and then 3, and this continuation sees 1 != 3. It only disposes
                // its own room, because Teardown would destroy the newer session's state.
                if (gen != _generation)
                {
                    try { room.Dispose(); } catch (Exception e) { Debug.LogWarning("[Voice] late close: " + e.Message); }
                    return;
                }

                if (connect.IsError)
                {
                    Debug.LogWarning("[Voice] connect failed");
                    Teardown();
                    Emit(new VoiceSnapshot(VoiceLink.Failed, false, null, null));
                    return;
                }
                // The session begins with the current peer list and the mic off.
                Emit(new VoiceSnapshot(VoiceLink.Connected, false, Peers(), null));
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Voice] connect failed: " + e.Message);
                // If this session was superseded, the failure is only logged, because the shared
                // state now belongs to the newer session.
                if (gen != _generation) return;
                Teardown();
                Emit(new VoiceSnapshot(VoiceLink.Failed, false, null, null));
            }
        }

        private void OnPeers(Participant p)
        {
            // Both joins and leaves rebuild the whole list from the room instead of patching it.
            if (_room != null)
                Emit(Current.With(peers: Peers()));
        }

        private void OnSpeakers(List<Participant> speakers)
        {
            // A null list or null entries are tolerated. An empty result means nobody is speaking.
            var ids = new List<string>(speakers == null ? 0 : speakers.Count);
            if (speakers != null)
                foreach (var p in speakers)
                    if (p != null) ids.Add(p.Identity);
            Emit(Current.With(speaking: ids));
        }

        private void OnDisconnected(Room room)
        {
            // Events from a room that is no longer current are ignored.
            if (room != _room) return;
            // The bump makes any pending connect or mic publish back out. The room is unhooked but
            // not disposed here.
            _generation++;
            Teardown(closeRoom: false);
            Emit(VoiceSnapshot.Off);
        }

        private void OnSubscribed(IRemoteTrack track, RemoteTrackPublication publication, RemoteParticipant participant)
        {
            // Only audio tracks are handled, and only while a root exists. A repeated subscribe
            // for the same sid is skipped, so a track never gets two AudioSources.
            if (!(track is RemoteAudioTrack audio) || _root == null || participant == null) return;
            var sid = audio.Sid;
            if (_playing.ContainsKey(sid)) return;

            try
            {
                var host = new GameObject("voice-" + participant.Identity);
                host.transform.SetParent(_root.transform, false);
                var source = host.AddComponent<AudioSource>();
                source.playOnAwake = false;
                // 0 plays the voice as flat 2D audio wherever the host sits.
                source.spatialBlend = 0f;
                source.bypassReverbZones = true;
                // A muted AudioSource never pulls samples from the stream, so
                // the track must be disabled too or the receiver keeps running
                // with nothing reading it.
                var volume = VolumeOf(participant.Identity);
                source.volume = volume;
                source.mute = volume <= 0f;

                var stream = new AudioStream(audio, source);
                // Recorded before the track is disabled, so SetPeerVolume can find and re-enable
                // this same track later.
                _playing[sid] = new Playback
                {
                    Identity = participant.Identity,
                    Track = audio,
                    Stream = stream,
                    Source = source,
                    Host = host,
                };
                if (volume <= 0f) ((IRemoteTrack)audio).SetEnabled(false);
            }
            catch (Exception e)
            {
                // On failure the track has no playback entry, so nothing plays for it.
                Debug.LogWarning("[Voice] playback failed: " + e.Message);
            }
        }

        private void OnUnsubscribed(IRemoteTrack track, RemoteTrackPublication publication, RemoteParticipant participant)
        {
            // Sids without an entry, such as non-audio tracks, are ignored.
            if (track == null || !_playing.TryGetValue(track.Sid, out var playback)) return;
            _playing.Remove(track.Sid);
            Release(playback);
        }

        private static void Release(Playback p)
        {
            // A failing stream dispose is logged and does not stop the host from being destroyed.
            try { p.Stream?.Dispose(); }
            catch (Exception e) { Debug.LogWarning("[Voice] " + e.Message); }
            if (p.Host != null) UnityEngine.Object.Destroy(p.Host);
        }

        private float VolumeOf(string identity)
        {
            // A null or unknown identity plays at full volume, 1.
            return identity != null && _volumes.TryGetValue(identity, out var v) ? v : 1f;
        }

        // What the user last asked for, independent of whether the mic is
        // actually live. Kept separate from the snapshot so nothing that
        // reconnects can turn the mic back on without being asked.
        public bool MicWanted { get; private set; }
        /// <summary>
        /// Set by Refuse on every false return and reset to None only when a publish succeeds.
        /// Returning true for off, or for an already live mic, leaves it unchanged.
        /// </summary>
        public MicFailure LastMicFailure { get; private set; }

        private bool Refuse(MicFailure why)
        {
            LastMicFailure = why;
            return false;
        }

        /// <summary>
        /// MicWanted is written first, so a call with false made during this method's awaits is
        /// seen when it resumes.
        /// </summary>
        public async Awaitable<bool> SetMicrophone(bool on)
        {
            MicWanted = on;
            var room = _room;
            // With no connection the wish is cleared too, so it does not linger into the next
            // session.
            if (room == null || !Current.Connected) { MicWanted = false; return Refuse(MicFailure.NotConnected); }
            // Turning the mic off is synchronous and always reports success.
            if (!on) { CloseMic(); Emit(Current.With(micOn: false)); return true; }
            if (_micTrack != null) return true;
            // A second request to turn on while a publish is pending is refused, not queued. A
            // request to turn off still runs and is noticed later through MicWanted.
            if (_micBusy) return Refuse(MicFailure.Busy);
            _micBusy = true;
            var gen = _generation;
            try
            {
                var permitted = await MicPermission.Ask();
                if (!permitted || Microphone.devices.Length == 0)
                {
                    MicWanted = false;
                    Emit(Current.With(micOn: false));
                    return Refuse(MicFailure.Denied);
                }
                // The session changed while the prompt was up. Nothing has been built yet, so
                // refusing is enough.
                if (gen != _generation || room != _room) return Refuse(MicFailure.NotConnected);
                // The user may have toggled off while the permission prompt
                // was up; publishing now would switch the mic back on.
                if (!MicWanted) { Emit(Current.With(micOn: false)); return Refuse(MicFailure.Cancelled); }

                _micHost = new GameObject("voice-mic");
                _micHost.transform.SetParent(_root.transform, false);
                // Always uses the first listed device. The list was checked as non-empty above.
                var device = Microphone.devices[0];
                var mic = new MicrophoneSource(device, _micHost, new AudioProcessingOptions
                {
                    EchoCancellation = true,
                    NoiseSuppression = true,
                    AutoGainControl = true,
                });

                var track = LocalAudioTrack.CreateAudioTrack("microphone", mic, room);
                // Caps audio at 32000 bps. DTX lets the encoder send little during silence.
                var pub = room.LocalParticipant.PublishTrack(track, new TrackPublishOptions
                {
                    Source = TrackSource.SourceMicrophone,
                    AudioEncoding = new AudioEncoding { MaxBitrate = 32000 },
                    Dtx = true,
                });
                await pub;

                // That teardown's CloseMic has already destroyed _micHost, so only the local mic
                // is disposed here.
                if (gen != _generation || room != _room)
                {
                    mic.Dispose();
                    return Refuse(MicFailure.NotConnected);
                }
                if (pub.IsError)
                {
                    Debug.LogWarning("[Voice] mic publish failed");
                    MicWanted = false;
                    mic.Dispose();
                    DestroyMicHost();
                    Emit(Current.With(micOn: false));
                    return Refuse(MicFailure.Failed);
                }
                // The user switched off during the publish, so the track that was just published
                // is withdrawn.
                if (!MicWanted)
                {
                    try { room.LocalParticipant.UnpublishTrack(track, true); }
                    catch (Exception e) { Debug.LogWarning("[Voice] unpublish: " + e.Message); }
                    mic.Dispose();
                    DestroyMicHost();
                    Emit(Current.With(micOn: false));
                    return Refuse(MicFailure.Cancelled);
                }

                // Stored only after the publish succeeded, so CloseMic never unpublishes a track
                // that was never published. Capture starts last.
                _mic = mic;
                _micTrack = track;
                mic.Start();
                LastMicFailure = MicFailure.None;
                Emit(Current.With(micOn: true));
                return true;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Voice] mic failed: " + e.Message);
                MicWanted = false;
                CloseMic();
                Emit(Current.With(micOn: false));
                return Refuse(MicFailure.Failed);
            }
            finally
            {
                // Cleared on every exit path, refusals included.
                _micBusy = false;
            }
        }

        private void CloseMic()
        {
            // Fields are cleared before the calls, so a second call finds nothing to unpublish or
            // stop and only repeats the host cleanup.
            var track = _micTrack;
            var mic = _mic;
            _micTrack = null;
            _mic = null;
            try
            {
                if (track != null && _room != null && _room.LocalParticipant != null)
                    _room.LocalParticipant.UnpublishTrack(track, true);
            }
            catch (Exception e) { Debug.LogWarning("[Voice] unpublish: " + e.Message); }
            try { mic?.Stop(); mic?.Dispose(); }
            catch (Exception e) { Debug.LogWarning("[Voice] mic stop: " + e.Message); }
            DestroyMicHost();
        }

        private void DestroyMicHost()
        {
            if (_micHost != null) UnityEngine.Object.Destroy(_micHost);
            // Unity destroys the object later, but the reference is dropped right away.
            _micHost = null;
        }

        public void SetPeerVolume(string identity, float volume)
        {
            if (string.IsNullOrEmpty(identity)) return;
            // For example, 1.4 becomes 1, and -0.2 becomes 0, which mutes the source and disables
            // the track. The value is stored even if the person has no track yet.
            volume = Mathf.Clamp01(volume);
            _volumes[identity] = volume;
            // Applies to every playback of that identity, because one participant may have several
            // audio tracks.
            foreach (var p in _playing.Values)
            {
                if (p.Identity != identity) continue;
                if (p.Source != null) { p.Source.volume = volume; p.Source.mute = volume <= 0f; }
                try { ((IRemoteTrack)p.Track).SetEnabled(volume > 0f); }
                catch (Exception e) { Debug.LogWarning("[Voice] volume: " + e.Message); }
            }
        }

        /// <summary>
        /// The mic is closed first while _room is still set, because unpublishing needs the room.
        /// Then playbacks are released, the handlers are removed, and the root is destroyed last.
        /// </summary>
        private void Teardown(bool closeRoom = true)
        {
            MicWanted = false;
            CloseMic();
            foreach (var p in _playing.Values) Release(p);
            _playing.Clear();

            var room = _room;
            _room = null;
            if (room != null)
            {
                room.ParticipantConnected -= OnPeers;
                room.ParticipantDisconnected -= OnPeers;
                room.TrackSubscribed -= OnSubscribed;
                room.TrackUnsubscribed -= OnUnsubscribed;
                room.ActiveSpeakersChanged -= OnSpeakers;
                room.Disconnected -= OnDisconnected;
                if (closeRoom)
                {
                    try { room.Dispose(); }
                    catch (Exception e) { Debug.LogWarning("[Voice] disconnect: " + e.Message); }
                }
            }
            if (_root != null) UnityEngine.Object.Destroy(_root);
            _root = null;
        }

        public void Disconnect()
        {
            _generation++;
            // The generation is bumped even when idle, so pending async work is invalidated. Off
            // goes out in both branches, and Emit drops it when nothing changed.
            if (_room == null && _root == null) { Emit(VoiceSnapshot.Off); return; }
            Teardown();
            Emit(VoiceSnapshot.Off);
        }

        /// <summary>
        /// Holds everything needed to silence and release one remote audio track.
        /// </summary>
        private sealed class Playback
        {
            public string Identity;
            public RemoteAudioTrack Track;
            public AudioStream Stream;
            public AudioSource Source;
            public GameObject Host;
        }
    }
}
