/*
 * Keeps the local player's social state at a card table and pushes it to a voice engine and to
 * event hooks. Seated people are addressed by seat index and spectators by user id. Each has a
 * stored volume and mute flag, combined with the master volume and re-sent to the engine whenever
 * any of them or the roster changes. Outgoing quick messages, reactions and emotes pass host locks
 * and ownership checks, become the local bubble and go out through OnSay, while incoming ones are
 * stored per seat. Every bubble carries an expiry time that the caller clears by polling Expire
 * with the current time, and Changed fires after each visible change.
 */
using System;
using System.Collections.Generic;
using Fenverel.Core.Content;
using Fenverel.Core.Voice;
using Fenverel.Social.Emotes;
using UnityEngine;

namespace Fenverel.Social.TableSocial
{
    public sealed class TableSocialController
    {
        public const float BubbleSeconds = 3f;

        /// <summary>
        /// Time at which Mine stops showing; set by Bubble and checked by Expire.
        /// </summary>
        private float _mineUntil;

        public bool SeatZeroIsOther;

        public List<SocialPerson> People { get; private set; }
        public readonly IVoiceEngine Engine;

        /// <summary>
        /// Outgoing hook receiving a kind ("quick", "reaction" or "emote") and its payload.
        /// </summary>
        public Action<string, string> OnSay;
        public Action<QuickMessage> Speak;
        public Action<string> Notice;
        /// <summary>
        /// Incremented before each local bubble, so every bubble gets a new number.
        /// </summary>
        private int _serial;

        public MicMode Mode { get; private set; }
        public SeatBubble Mine { get; private set; }
        /// <summary>
        /// Is 0 when SeatZeroIsOther is set, otherwise 1, so seat 0 is treated as the local player
        /// and skipped by the volume loops and by Heard.
        /// </summary>
        public int FirstOther { get { return SeatZeroIsOther ? 0 : 1; } }
        public QuickMessage Last { get; private set; }
        public bool Talking { get; private set; }

        /// <summary>
        /// Falls back to VoiceSnapshot.Off when built without an engine, so readers need no null
        /// check.
        /// </summary>
        public VoiceSnapshot Voice { get { return Engine == null ? VoiceSnapshot.Off : Engine.Current; } }

        /// <summary>
        /// If the mic is now locked, an open or still-opening mic is closed and push-to-talk state
        /// is cleared; Changed fires either way.
        /// </summary>
        public void RightsChanged()
        {
            if (MicLocked() && MicOpenOrOpening) Engine.SetMicrophone(false);
            if (MicLocked()) Talking = false;
            Raise();
        }

        public TableSocialController(List<SocialPerson> people, IVoiceEngine engine = null)
        {
            People = people ?? new List<SocialPerson>();
            Engine = engine;
            // The subscription is undone in Dispose.
            if (engine != null) engine.Changed += OnVoice;
        }

        private void OnVoice(VoiceSnapshot v) { Raise(); }
        /// <summary>
        /// Listener exceptions are logged and swallowed, so one failing handler cannot break the
        /// state change that raised it.
        /// </summary>
        private void Raise() { try { Changed?.Invoke(); } catch (Exception e) { Debug.LogException(e); } }
        public event Action Changed;

        public float Master { get; private set; } = 0.8f;
        public readonly HashSet<int> Muted = new HashSet<int>();

        /// <summary>
        /// Keyed by seat index rather than user, so a new occupant of a seat inherits that seat's
        /// slider value.
        /// </summary>
        private readonly Dictionary<int, float> _volumes = new Dictionary<int, float>();

        public readonly Dictionary<int, SeatBubble> Others = new Dictionary<int, SeatBubble>();
        public List<SocialPerson> Watchers { get; private set; } = new List<SocialPerson>();
        public readonly HashSet<string> MutedWatchers = new HashSet<string>();
        private readonly Dictionary<string, float> _watcherVolumes = new Dictionary<string, float>();
        /// <summary>
        /// Expiry time per seat, kept alongside Others and removed together with it in Expire.
        /// </summary>
        private readonly Dictionary<int, float> _othersUntil = new Dictionary<int, float>();

        /// <summary>
        /// Host and entitlement checks are delegates read at call time; by default nothing is
        /// locked.
        /// </summary>
        public Func<bool> MicLocked = () => false;
        public Func<bool> ChatLocked = () => false;
        public Func<int, bool> SeatMicLocked = _ => false;
        public Func<bool> Subscriber = () => false;

        /// <summary>
        /// Starts far in the past so the first emote passes the cooldown: at now 0 with a gap of 3,
        /// 0 - (-100) = 100 is not below 3.
        /// </summary>
        private float _emoteAt = -100f;
        public Func<string, bool> OwnsEmote = EmoteStore.Owns;

        public void SetPeople(List<SocialPerson> people)
        {
            People = people ?? new List<SocialPerson>();
            // Re-sends each other seat's effective volume, since the person in a seat may have
            // changed.
            for (int seat = FirstOther; seat < People.Count; seat++) ApplyVolume(seat);
            Raise();
        }

        public void SetWatchers(List<SocialPerson> watchers)
        {
            Watchers = watchers ?? new List<SocialPerson>();
            foreach (var w in Watchers) ApplyWatcherVolume(w.UserId);
            Raise();
        }

        public bool WatcherSpeaking(string userId) { return !string.IsNullOrEmpty(userId) && Voice.IsSpeaking(userId); }

        public float WatcherVolume(string userId)
        {
            float v;
            // Falls back to 1 when no volume is stored, including for a null id.
            return userId != null && _watcherVolumes.TryGetValue(userId, out v) ? v : 1f;
        }

        public void ToggleWatcherMute(string userId)
        {
            if (string.IsNullOrEmpty(userId)) return;
            // HashSet.Remove returns false when the id was absent, so one call both mutes and
            // unmutes.
            if (!MutedWatchers.Remove(userId)) MutedWatchers.Add(userId);
            ApplyWatcherVolume(userId);
            Raise();
        }

        public void SetWatcherVolume(string userId, float v)
        {
            if (string.IsNullOrEmpty(userId)) return;
            _watcherVolumes[userId] = Mathf.Clamp01(v);
            ApplyWatcherVolume(userId);
        }

        private void ApplyWatcherVolume(string userId)
        {
            if (Engine == null || string.IsNullOrEmpty(userId)) return;
            // Mute is passed separately from the stored volume, so muting never alters the slider
            // value.
            Engine.SetPeerVolume(userId, TableVoiceMath.Effective(MutedWatchers.Contains(userId), WatcherVolume(userId), Master));
        }

        public SocialPerson PersonAt(int seat)
        {
            // Out-of-range or empty seats yield a fresh SocialPerson, so callers never get null.
            if (seat < 0 || seat >= People.Count || People[seat] == null) return new SocialPerson();
            return People[seat];
        }

        public float VolumeOf(int seat) { float v; return _volumes.TryGetValue(seat, out v) ? v : 1f; }

        /// <summary>Whether voice can reach anyone — the header's live/offline line and the empty state read it.
        /// A real engine that has dropped is connected:false; its empty roster is not "nobody is here".</summary>
        public bool VoiceLive { get { return Engine != null && Engine.Current.Connected; } }

        /// <summary>Whether this seat's voice is live.</summary>
        public bool Speaking(int seat) { return Voice.IsSpeaking(PersonAt(seat).UserId); }

        public List<GiftRecipient> Recipients()
        {
            var all = new List<GiftRecipient>();
            // Starts at FirstOther and includes empty seats as blank persons, with Slot holding the
            // seat index.
            for (int seat = FirstOther; seat < People.Count; seat++) all.Add(new GiftRecipient { Person = PersonAt(seat), Slot = seat });
            return all;
        }

        private void ApplyVolume(int seat)
        {
            var user = PersonAt(seat).UserId;
            // Nothing is sent without an engine or for a seat with no user id; the stored volume
            // still applies once SetPeople fills the seat.
            if (Engine == null || string.IsNullOrEmpty(user)) return;
            Engine.SetPeerVolume(user, TableVoiceMath.Effective(Muted.Contains(seat), VolumeOf(seat), Master));
        }

        /// <summary>Independent of the volume slider: unmuting gets back exactly where you left it.</summary>
        public void ToggleMute(int seat)
        {
            if (!Muted.Remove(seat)) Muted.Add(seat);
            ApplyVolume(seat);
            Raise();
        }

        /// <summary>
        /// Clamped to 0..1, so 1.4 is stored as 1; unlike ToggleMute this does not raise Changed.
        /// </summary>
        public void SetVolume(int seat, float v) { _volumes[seat] = Mathf.Clamp01(v); ApplyVolume(seat); }

        public void SetMaster(float v)
        {
            Master = Mathf.Clamp01(v);
            // Master scales every seated and watching peer, so all of them are re-sent.
            for (int seat = FirstOther; seat < People.Count; seat++) ApplyVolume(seat);
            foreach (var w in Watchers) ApplyWatcherVolume(w.UserId);
        }

        /// <summary>
        /// Counts a mic that is still being requested (MicWanted) as open, so a pending request is
        /// cancelled too.
        /// </summary>
        private bool MicOpenOrOpening { get { return Engine != null && (Engine.Current.MicOn || Engine.MicWanted); } }

        public void SetMicMode(MicMode m)
        {
            Mode = m;
            // Changing mode always leaves the mic closed.
            if (MicOpenOrOpening) Engine.SetMicrophone(false);
            Raise();
        }

        public async void ToggleMic()
        {
            if (MicLocked())
            {
                // Read at the moment of the tap — the watching can be taken while the table is open.
                Notice?.Invoke("host.mic_blocked_toast");
                return;
            }
            if (!VoiceLive) { Notice?.Invoke("social.voice_offline"); return; }
            // Uses the wanted state as well, so a tap during a pending request closes rather than
            // reopens.
            var open = !MicOpenOrOpening;
            var began = await Engine.SetMicrophone(open);
            // Only failed opens are reported; a failed close stays silent.
            if (open && !began) MicRefused();
        }

        /// <summary>Hold to talk. A release while the permission is still being asked asks to
        /// stop; the device understands only the final desire.</summary>
        public async void HoldToTalk(bool down)
        {
            // A release is never blocked by the lock, so a held mic can always be let go.
            if (down && MicLocked())
            {
                Notice?.Invoke("host.mic_blocked_toast");
                return;
            }
            if (!VoiceLive) { if (down) Notice?.Invoke("social.voice_offline"); else if (Talking) { Talking = false; Raise(); } return; }
            // Talking is set and announced before the await, so the UI reacts to the press at
            // once.
            Talking = down;
            Raise();
            var began = await Engine.SetMicrophone(down);
            if (down && !began) MicRefused();
        }

        /// <summary>Toast keys for the mic falling over.</summary>
        public static string MicRefusalKey(MicFailure failure)
        {
            switch (failure)
            {
                case MicFailure.Denied: return "social.voice_mic_denied";
                case MicFailure.NotConnected: return "social.voice_offline";
                case MicFailure.Failed: return "social.voice_mic_failed";
                // Unknown failures map to null, and MicRefused then shows nothing.
                default: return null;
            }
        }

        public event Action<string> MicDenied;

        private void MicRefused()
        {
            var key = MicRefusalKey(Engine.LastMicFailure);
            if (key == null) return;
            // A permission denial goes to MicDenied when it has a listener; otherwise it falls
            // back to the Notice toast like other failures.
            if (Engine.LastMicFailure == MicFailure.Denied && MicDenied != null) MicDenied(key);
            else Notice?.Invoke(key);
        }

        public bool Say(QuickMessage m, float now)
        {
            // Checks run in order (null, host chat lock, pack access via Subscriber), and a
            // refusal sends nothing.
            if (m == null) return false;
            if (ChatLocked()) { Notice?.Invoke("host.chat_blocked_toast"); return false; }
            if (!QuickMessage.Allowed(m, Subscriber())) { Notice?.Invoke("social.pack_locked"); return false; }
            Last = m;
            Bubble(new SeatBubble(m, null, ++_serial, null), now);
            Speak?.Invoke(m);
            OnSay?.Invoke("quick", m.Wire);
            return true;
        }

        public void React(Reaction r, float now)
        {
            if (ChatLocked()) { Notice?.Invoke("host.chat_blocked_toast"); return; }
            Bubble(new SeatBubble(null, r, ++_serial, null), now);
            OnSay?.Invoke("reaction", Reactions.Wire(r));
        }

        /// <summary>
        /// Read from remote content on every access, so a changed value takes effect on the next
        /// emote.
        /// </summary>
        public static float EmoteGap { get { return RemoteContent.Int("emote.gapSeconds", 3, 1, 30); } }

        public bool PlayEmote(EmoteDef e, float now)
        {
            if (e == null) return false;
            if (ChatLocked()) { Notice?.Invoke("host.chat_blocked_toast"); return false; }
            if (!OwnsEmote(e.Id)) { Notice?.Invoke("emotes.not_owned"); return false; }
            // Only accepted emotes update _emoteAt, so refused attempts do not extend the wait.
            if (now - _emoteAt < EmoteGap) { Notice?.Invoke("emotes.too_fast"); return false; }
            _emoteAt = now;
            Bubble(new SeatBubble(null, null, ++_serial, e), now);
            OnSay?.Invoke("emote", e.Id);
            return true;
        }

        private void Bubble(SeatBubble b, float now)
        {
            Mine = b;
            // A new local bubble replaces any current one and restarts the three-second timer.
            _mineUntil = now + BubbleSeconds;
            Raise();
        }

        public void Heard(int seat, SeatBubble bubble, float now)
        {
            // The upper bound uses Math.Max(People.Count, 1): with an empty roster, seat 0 is
            // still accepted when SeatZeroIsOther is set, while seat 1 is rejected.
            if (bubble == null || bubble.Empty || seat < FirstOther || seat >= Math.Max(People.Count, 1)) return;
            // Only quick messages are spoken aloud; reactions and emotes are only stored.
            if (bubble.Message != null) Speak?.Invoke(bubble.Message);
            Others[seat] = bubble;
            _othersUntil[seat] = now + BubbleSeconds;
            Raise();
        }

        /// <summary>
        /// Must be polled with the same clock passed to Say, React, PlayEmote and Heard; returns
        /// true and raises Changed only when something expired.
        /// </summary>
        public bool Expire(float now)
        {
            bool changed = false;
            // A time equal to the expiry counts as expired.
            if (Mine != null && now >= _mineUntil) { Mine = null; changed = true; }
            if (_othersUntil.Count > 0)
            {
                List<int> done = null;
                foreach (var kv in _othersUntil)
                    if (now >= kv.Value) (done ?? (done = new List<int>())).Add(kv.Key);
                if (done != null)
                    foreach (var seat in done) { _othersUntil.Remove(seat); Others.Remove(seat); changed = true; }
            }
            if (changed) Raise();
            return changed;
        }

        public void Dispose()
        {
            if (Engine == null) return;
            // Unsubscribes before disconnecting, so any Changed raised by Disconnect no longer
            // reaches this controller.
            Engine.Changed -= OnVoice;
            Engine.Disconnect();
        }
    }

    public static class TableQuickSpeech
    {
        /// <summary>
        /// Static hook that receives a quick message's Name; Say logs and swallows any exception it
        /// throws.
        /// </summary>
        public static System.Action<string> SpeakQuick;

        internal static void Say(QuickMessage m) { if (m != null) try { SpeakQuick?.Invoke(m.Name); } catch (Exception e) { Debug.LogException(e); } }
    }
}
