/*
 * Ties a table's social controller to the room's rights, its watcher roster and its voice channel.
 * The constructor points the controller's lock delegates at RoomRights and at the watcher's own
 * roster blocks. It records the current lock values so that later change events raise one toast
 * per actual change. Roster changes are copied into the controller as watchers; a kick for this
 * room sends the app home. Join, called once the table is up, fetches a voice token and connects,
 * and later drops are retried with a capped backoff or resumed when the network returns. Dispose
 * removes every subscription the constructor and WatchVoice made.
 */
using System;
using System.Collections.Generic;
using Fenverel.App;
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.Net;
using Fenverel.Core.UI;
using Fenverel.Core.Voice;
using Fenverel.Online;
using Fenverel.Rooms;
using UnityEngine;

namespace Fenverel.Social.TableSocial
{
    /// <summary>Room voice, the watcher roster and the host's mic/chat block, for the table.
    /// Rights are followed for a room, or in dev when dev rights are on; the roster only for a room.</summary>
    public sealed class TableRoomVoice
    {
        readonly TableSocialController _s;
        readonly string _roomId;
        readonly bool _spectator;
        readonly bool _waiter;
        readonly bool _dev;
        readonly Action<string> _notice;
        readonly bool _rights;
        readonly bool _followsSpectators;
        bool _wasMic, _wasChat, _wasSpectatorMic, _wasSpectatorChat;
        bool _disposed;

        /// <summary>Fires whenever the watcher roster changes, after the table
        /// has read it — so the caller repaints on the same news, not a poll.</summary>
        public event Action SpectatorsChanged;

        public TableRoomVoice(TableSocialController s, string roomId, bool spectator, bool waiter, bool dev, Action<string> notice)
        {
            _s = s;
            // An empty id becomes null, which turns off the roster, and turns off rights outside
            // dev.
            _roomId = string.IsNullOrEmpty(roomId) ? null : roomId;
            _spectator = spectator;
            // A waiting watcher is not held to the watchers' mic and chat blocks.
            _waiter = spectator && waiter;
            _dev = dev;
            _notice = notice;
            // In dev, rights follow the RoomRights.Dev switch; otherwise any room enables them.
            _rights = dev ? RoomRights.Dev : _roomId != null;
            if (_rights)
            {
                // Locked if this room's rights block the local user, or if a watcher who is not
                // waiting is blocked in the roster.
                s.MicLocked = () => (MyRoom() && RoomRights.MyMicBlocked)
                    || (_spectator && !_waiter && SpectatorMicBlocked());
                s.ChatLocked = () => (MyRoom() && RoomRights.MyChatBlocked)
                    || (_spectator && !_waiter && SpectatorChatBlocked());
                // Each seat is checked by the user id of whoever sits there.
                s.SeatMicLocked = seat => MyRoom() && RoomRights.MicBlockedFor(s.PersonAt(seat).UserId);
                // Baselines, so that the first OnRights toasts only a real change.
                _wasMic = s.MicLocked();
                _wasChat = s.ChatLocked();
                RoomRights.Changed += OnRights;
                RoomRights.Kicked += OnKicked;
                if (!_dev) RoomRightsSync.TableOpened(_roomId, this);
            }
            _followsSpectators = _roomId != null;
            if (_followsSpectators)
            {
                RoomSpectators.Changed += OnSpectators;
                // Following is skipped in either dev mode; change events are still received.
                if (!_dev && !RoomSpectators.Dev) RoomSpectators.Follow(_roomId);
                // Players always start false here, so they never get watcher toasts.
                _wasSpectatorMic = _spectator && SpectatorMicBlocked();
                _wasSpectatorChat = _spectator && SpectatorChatBlocked();
                // Fills the controller's watchers immediately rather than waiting for the first
                // change event.
                SyncWatchers();
            }
        }

        /// <summary>
        /// Always true in dev; otherwise true only while RoomRights tracks this room.
        /// </summary>
        public bool MyRoom() => _dev || RoomRights.Tracks(_roomId);

        /// <summary>Whether the host has blocked this watcher's mic, read from the room's
        /// watcher roster.</summary>
        public bool SpectatorMicBlocked()
            => RoomSpectators.Tracks(_roomId) && RoomSpectators.MyMicBlocked;

        public bool SpectatorChatBlocked()
            => RoomSpectators.Tracks(_roomId) && RoomSpectators.MyChatBlocked;

        /// <summary>No engine offline, or for a room that is not one — neither has
        /// anything to talk to, so building none keeps that off every call site's path.</summary>
        public static IVoiceEngine EngineFor(bool online, string roomId)
        {
            // Returns null offline or without a room, and Join ignores a null engine.
            if (!online || string.IsNullOrEmpty(roomId)) return null;
            return VoiceModule.Create();
        }

        void OnRights()
        {
            if (_disposed) return;
            var mic = _s.MicLocked();
            var chat = _s.ChatLocked();
            // The controller refreshes before any toast is raised.
            _s.RightsChanged();
            // At most one toast per event: if mic and chat both change, only the mic toast shows,
            // but both baselines update below.
            if (mic != _wasMic) _notice?.Invoke(mic ? "host.mic_blocked_toast" : "host.mic_allowed_toast");
            else if (chat != _wasChat) _notice?.Invoke(chat ? "host.chat_blocked_toast" : "host.chat_allowed_toast");
            _wasMic = mic;
            _wasChat = chat;
        }

        void OnKicked(string roomId)
        {
            // Kicks are ignored after dispose, in dev, or when they name another room.
            if (_disposed || _dev || roomId != _roomId) return;
            var router = FenverelApp.Instance.Router;
            Feedback.Play(Cue.Notice);
            // The router is reset to home first, so the toast lands on the new top page.
            router.Reset(AppRoutes.Home());
            var top = router.Top;
            if (top != null)
                KkToast.Show(top.Root, Loc.Tr(KickNotice.CurrentKey), 330f);
        }

        void OnSpectators()
        {
            if (_disposed) return;
            SyncWatchers();
            if (_spectator)
            {
                var chat = SpectatorChatBlocked();
                // Chat and mic are tracked separately, and only a mic change also refreshes the
                // controller.
                if (chat != _wasSpectatorChat)
                {
                    _wasSpectatorChat = chat;
                    _notice?.Invoke(chat ? "host.chat_blocked_toast" : "host.chat_allowed_toast");
                }
                var mic = SpectatorMicBlocked();
                if (mic != _wasSpectatorMic)
                {
                    _wasSpectatorMic = mic;
                    _s.RightsChanged();
                    // A block uses the watcher-specific key, while a release reuses the host key.
                    _notice?.Invoke(mic ? "spectate.mic_blocked_toast" : "host.mic_allowed_toast");
                }
            }
            // The table paints itself off the controller; this repaint
            // is the one if another watcher walked in or out. Isolated so a
            // painting failure cannot break the roster handling above.
            try { SpectatorsChanged?.Invoke(); }
            catch (Exception ex) { Debug.LogException(ex); }
        }

        void SyncWatchers()
        {
            // The list is rebuilt each time, leaving out self and entries without an id. While the
            // roster is not tracking this room it is empty, which clears the controller's
            // watchers.
            var seen = new List<SocialPerson>();
            if (RoomSpectators.Tracks(_roomId))
                foreach (var w in RoomSpectators.List)
                    if (w != null && !string.IsNullOrEmpty(w.UserId) && !RoomSpectators.IsMe(w.UserId))
                        seen.Add(new SocialPerson { UserId = w.UserId, Name = w.Name, AvatarId = w.AvatarId });
            _s.SetWatchers(seen);
        }

        /// <summary>Called once the table is on screen and there is a room to join;
        /// a lost connection is retried from here on.</summary>
        public void Join(IVoiceEngine engine)
        {
            if (_disposed || engine == null || _roomId == null) return;
            JoinVoice(engine);
        }

        /// <summary>
        /// Voice retry state, shared by the join, snapshot, network and retry paths.
        /// </summary>
        bool _voiceWatched, _voiceRefused;
        int _voiceAttempt;
        bool _voiceRetrying;
        IVoiceEngine _voiceEngine;

        void WatchVoice(IVoiceEngine engine)
        {
            // Subscribes only once; later calls keep the first engine.
            if (_voiceWatched) return;
            _voiceWatched = true;
            _voiceEngine = engine;
            engine.Changed += OnVoiceSnapshot;
            Connectivity.Restored += VoiceNetworkBack;
        }

        void OnVoiceSnapshot(VoiceSnapshot snap)
        {
            if (_disposed || snap == null) return;
            // A live connection resets the attempt count, so the next drop starts again at the
            // first delay.
            if (snap.Connected) { _voiceAttempt = 0; return; }
            if (VoiceRetry.Lost(snap)) RetryVoice(_voiceEngine);
        }

        void VoiceNetworkBack()
        {
            var engine = _voiceEngine;
            // A restored network rejoins at once with a fresh count, unless the token was refused
            // or the connection is not lost.
            if (_disposed || _voiceRefused || engine == null || !VoiceRetry.Lost(engine.Current)) return;
            _voiceAttempt = 0;
            JoinVoice(engine);
        }

        async void RetryVoice(IVoiceEngine engine)
        {
            // Only one retry waits at a time; refusal or VoiceRetry.Allowed ends the retries.
            if (_voiceRetrying || _voiceRefused || !VoiceRetry.Allowed(_voiceAttempt + 1)) return;
            _voiceRetrying = true;
            try
            {
                // The attempt number rises before the wait, so attempt n waits
                // VoiceRetry.Delay(n).
                var n = ++_voiceAttempt;
                await Awaitable.WaitForSecondsAsync(VoiceRetry.Delay(n));
                // Cleared before rejoining, so that a failure inside JoinVoice can schedule the
                // next retry.
                _voiceRetrying = false;
                // Checked again after the wait, since the link may have recovered or the table may
                // have closed.
                if (!_disposed && VoiceRetry.Lost(engine.Current)) JoinVoice(engine);
            }
            catch (Exception ex)
            {
                _voiceRetrying = false;
                Debug.LogWarning($"[TableVoice] rejoin: {ex.Message}");
            }
        }

        async void JoinVoice(IVoiceEngine engine)
        {
            WatchVoice(engine);
            try
            {
                var tok = await Api.Get("/social/rooms/" + _roomId + "/voice-token");
                // The table may have closed while the token request was pending.
                if (_disposed) return;
                var creds = tok.Ok ? VoiceCredentials.From((Dictionary<string, object>)tok.Map) : null;
                if (creds == null)
                {
                    Debug.LogWarning($"[TableVoice] no token: {tok.Failure} {tok.Key}");
                    // A final status stops all voice retries, including those on network restore.
                    if (VoiceRetry.Final(tok.Status)) { _voiceRefused = true; return; }
                    RetryVoice(engine);
                    return;
                }
                // A connect failure falls to the catch and is retried.
                await engine.Connect(creds.Url, creds.Token);
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[TableVoice] {ex.Message}");
                if (!_disposed) RetryVoice(engine);
            }
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            // Undoes exactly the subscriptions made under the same conditions; pending async
            // retries see _disposed and stop.
            if (_rights)
            {
                RoomRights.Changed -= OnRights;
                RoomRights.Kicked -= OnKicked;
                if (!_dev) RoomRightsSync.TableClosed(_roomId, this);
            }
            if (_followsSpectators) RoomSpectators.Changed -= OnSpectators;
            if (_voiceWatched)
            {
                Connectivity.Restored -= VoiceNetworkBack;
                if (_voiceEngine != null) _voiceEngine.Changed -= OnVoiceSnapshot;
            }
        }
    }
}
