/*
 * Voice lines and sound cues for a card game. The static Announcer forwards calls to one
 * AnnouncerCore, and AnnouncerPump calls Tick each frame so the core can see when a part finishes
 * and start the next. Each queued line is a list of VoicePart values. A part is played as a clip
 * through ClipVoice when it can be, otherwise spoken by the speech engine, and skipped when
 * neither works. Player names pass through SpeakableName and NameLanguage before they are spoken.
 * CueTable maps each Cue to a CueSpec holding its clips, volume, haptic, jitter, minimum gap,
 * layer and music ducking.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using Fenverel.Core.App;
using Fenverel.Core.Loc;
using Fenverel.Core.Settings;
using Fenverel.Core.UI;
using UnityEngine;

namespace Fenverel.Core.Audio
{
    /// <summary>
    /// The voice announcer - speaks short lines aloud through the platform's
    /// speech engine or through recorded clips. One static instance over
    /// <see cref="AnnouncerCore"/>, which holds the queue and is driven every
    /// frame by <see cref="AnnouncerPump"/>.
    /// </summary>
    public static class Announcer
    {
        /// <summary>
        /// Null until Init runs. While it is null, every Announcer entry point returns without
        /// doing anything.
        /// </summary>
        private static AnnouncerCore _core;

        /// <summary>
        /// SubsystemRegistration runs before the first scene loads, so entering play mode without a
        /// domain reload still starts with no core and no stale subscribers.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            _core = null;
            SpeakingChanged = null;
        }

        public static void Init(GameObject host)
        {
            // Init only takes effect on its first call; later calls, even with a different host,
            // keep the first core.
            if (_core != null) return;
            // The sound setting is read through a delegate, so each SayParts call checks its
            // current value instead of a copy taken at Init.
            _core = new AnnouncerCore(SpeechEngines.Platform(),
                                      () => AppSettings.Sound, new ClipVoice(host));
            // Every speaking transition ducks or restores the music before outside listeners hear
            // of it.
            _core.SpeakingChanged += on =>
            {
                Music.VoiceDuck(on, 0.25f);
                SpeakingChanged?.Invoke(on);
            };
            // Turning sound off drops the queue and stops the voice at once, and SayParts then
            // refuses new lines while it stays off.
            AppSettings.Changed += () =>
            {
                if (!AppSettings.Sound) Clear();
            };
            // The pump shares the host with the ClipVoice's AudioSource, so removing the host
            // stops both.
            host.AddComponent<AnnouncerPump>();
        }

        /// <summary>Everything pending and speaking, silenced at once - an
        /// interruption beats the announcer to the voice, and a leave must
        /// never be followed by the line that was spoken from the room
        /// behind.</summary>
        public static void Clear()
        {
            // Exceptions from the core are logged as warnings and never reach the caller; the same
            // holds for Say, SayParts and Tick.
            if (_core == null) return;
            try { _core.Clear(); }
            catch (Exception ex) { Debug.LogWarning("[Announcer] clear: " + ex.Message); }
        }

        public static bool Ready => _core != null;

        /// <summary>
        /// False before Init. Afterwards it mirrors the core's Speaking flag, which goes true only
        /// while a part is actually playing.
        /// </summary>
        public static bool IsSpeaking => _core != null && _core.Speaking;

        /// <summary>Raised when a line starts, ends, or is cancelled; the bool
        /// is whether audio is playing as of the firing. Cleared on domain
        /// reload like the rest.</summary>
        public static event Action<bool> SpeakingChanged;

        /// <summary>The speech engine's language tag: Arabic when the app is
        /// in Arabic, English otherwise.</summary>
        public static string Language => Loc.Loc.Language == AppLanguage.Arabic
            ? "ar-SA" : "en-US";

        /// <summary>
        /// The language passed on is the app's language at the time of the call. A part with its
        /// own Language overrides it when that part starts.
        /// </summary>
        public static void Say(string text,
                               AnnouncerLane lane = AnnouncerLane.Call)
        {
            if (_core == null) return;
            try { _core.Say(text, Language, lane); }
            catch (Exception ex) { Debug.LogWarning("[Announcer] " + ex.Message); }
        }

        // Table talk goes on the chat lane. In Arabic, with recorded voice
        // enabled, a phrase that has a recording plays the clip; otherwise
        // its translated text is spoken.
        public static void SayQuick(string name)
        {
            // Null when neither the name nor its camel-case form has a translation.
            var spoken = QuickKey(name);
            // A recording is looked up only in Arabic with the remote flag on; in any other case
            // clip stays null and the phrase is spoken as text.
            var clip = Arabic && RecordedVoice ? QuickClip(name) : null;
            if (spoken == null)
            {
                // A phrase with no text of its own is only ever heard as
                // its recording.
                if (clip != null) SayParts(new[] { VoicePart.Recording(clip) }, AnnouncerLane.Chat);
                return;
            }
            if (clip != null)
            {
                // The wording is carried as the fallback so the caption
                // names the same phrase the recording carries, not a blank.
                SayParts(new[] { VoicePart.Recording(clip, Loc.Loc.Tr(spoken)) }, AnnouncerLane.Chat);
                return;
            }
            Say(Loc.Loc.Tr(spoken), AnnouncerLane.Chat);
        }

        public static bool Arabic => Loc.Loc.Language == AppLanguage.Arabic;

        /// <summary>Remote toggle for the recorded quick phrases
        /// (<see cref="Fenverel.Core.Content.RemoteContent"/>); on by default,
        /// with text to speech as the fallback when it is off.</summary>
        public static bool RecordedVoice =>
            Content.RemoteContent.Flag("recordedVoice", true);

        /// <summary>The recording's asset name for a quick-phrase key
        /// (<c>yourTurn</c> to <c>vq_your_turn</c>), or null when the
        /// loaded assets do not carry one - the engine's own voice then
        /// reads the phrase.</summary>
        public static string QuickClip(string name)
        {
            // Example: "yourTurn" becomes "vq_your_turn", which is returned only if the loaded
            // assets carry a clip by that name.
            if (string.IsNullOrEmpty(name)) return null;
            var clip = "vq_" + Snake(name);
            return HasClip(clip) ? clip : null;
        }

        /// <summary>
        /// False when no assets are loaded, so callers fall back to text.
        /// </summary>
        public static bool HasClip(string clip) =>
            KkUiAssets() != null && KkUiAssets().Clip(clip) != null;

        private static AppAssets KkUiAssets() => KkUi.Assets;

        public static void SayParts(IReadOnlyList<VoicePart> parts,
                                    AnnouncerLane lane = AnnouncerLane.Call)
        {
            // Null or empty part lists return at once, so nothing is queued and no warning is
            // logged.
            if (_core == null || parts == null || parts.Count == 0) return;
            try { _core.SayParts(parts, Language, lane); }
            catch (Exception ex) { Debug.LogWarning("[Announcer] " + ex.Message); }
        }

        /// <summary>UI key onto the recording's wording:
        /// <c>yourTurn</c> to <c>your_turn</c>, the identifier as the
        /// recordings name it.</summary>
        public static string Snake(string camel)
        {
            // Null and empty strings are returned unchanged.
            if (string.IsNullOrEmpty(camel)) return camel;
            var sb = new StringBuilder(camel.Length + 4);
            foreach (var c in camel)
            {
                if (char.IsUpper(c))
                {
                    // An underscore goes before each capital except a leading one. "YourTurn"
                    // gives "your_turn", and "HTTPCode" gives "h_t_t_p_code" because every capital
                    // is split.
                    if (sb.Length > 0) sb.Append('_');
                    sb.Append(char.ToLowerInvariant(c));
                }
                else sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>The engine language a player's <i>name</i> is read in:
        /// Arabic-script letters against Latin letters. English only when
        /// Latin letters outnumber Arabic ones; a tie, including a name with
        /// neither, reads as Arabic. An empty name takes the app's
        /// language.</summary>
        public static string NameLanguage(string name)
        {
            // Characters in the ranges below count as Arabic and ASCII letters count as Latin;
            // digits, spaces and everything else count for neither.
            if (string.IsNullOrEmpty(name)) return Language;
            int ar = 0, en = 0;
            foreach (var c in name)
            {
                if ((c >= 0x0600 && c <= 0x06FF) || (c >= 0x0750 && c <= 0x077F)
                    || (c >= 0xFB50 && c <= 0xFEFF)) ar++;
                else if (c is (>= 'A' and <= 'Z') or (>= 'a' and <= 'z')) en++;
            }
            // Example: "Sam" gives en=3, ar=0 and reads as en-US; "123" ties at zero and reads as
            // ar-SA.
            return en > ar ? "en-US" : "ar-SA";
        }

        /// <summary>What of a player's name is worth saying aloud at all:
        /// pronounceable characters (letters, digits and Arabic marks), with
        /// the tatweel dropped, symbols replaced by spaces, a run of one
        /// character held to two - so an emoji-filled handle is left
        /// unsaid rather than the synthesizer reading the emoji's NAMES -
        /// and whitespace folded. Empty on a name that is nothing but
        /// those.</summary>
        public static string SpeakableName(string name)
        {
            if (string.IsNullOrEmpty(name)) return "";
            var sb = new StringBuilder(name.Length);
            // prev starts as '\0', so the first character always begins a new run.
            char prev = '\0';
            int run = 0;
            foreach (var ch in name)
            {
                // Surrogates (emoji, astral letters) and the tatweel are
                // dropped whole.
                if (char.IsSurrogate(ch) || ch == 0x0640) continue;
                char c = ch;
                // The second range is the marks range, kept because it is pronounceable.
                bool keep = char.IsLetterOrDigit(c) || c == ' '
                    || (c >= 0x064B && c <= 0x0652);
                if (!keep) c = ' ';
                // run counts repeats after the first, so it is 0 for the first of a run and 1 for
                // the second. Anything at 2 or more is dropped. Example: "aaaa" gives "aa".
                run = c == prev ? run + 1 : 0;
                // prev only changes on an appended character. A dropped character is equal to prev
                // anyway, so the run keeps counting.
                if (run < 2) { prev = c; sb.Append(c); }
            }
            // Symbols turned into spaces fold away here. Example: "!!!Bob" becomes "  Bob" and
            // then "Bob"; a name made only of emoji gives "".
            return Regex.Replace(sb.ToString(), @"\s+", " ").Trim();
        }

        /// <summary>The localization key for a quick phrase's spoken text:
        /// the name as given, or its camel-case spelling, when either has a
        /// translation; null otherwise.</summary>
        public static string QuickKey(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            var key = "social.quick_spoken." + name;
            // The name exactly as given is tried first.
            if (Loc.Loc.Has(key)) return key;
            // Camel returns a name with no underscore unchanged. The check below then returns null
            // instead of repeating the same lookup.
            var snake = Camel(name);
            key = "social.quick_spoken." + snake;
            // Example: "your_turn" with no key of its own tries "social.quick_spoken.yourTurn";
            // "yourTurn" with no key gives null.
            return snake != name && Loc.Loc.Has(key) ? key : null;
        }

        /// <summary><c>your_turn</c> to <c>yourTurn</c>.</summary>
        public static string Camel(string snake)
        {
            // A string with no underscore is returned as is.
            if (string.IsNullOrEmpty(snake) || snake.IndexOf('_') < 0) return snake;
            var sb = new StringBuilder(snake.Length);
            bool upper = false;
            foreach (var c in snake)
            {
                // A leading underscore is dropped without raising the next letter, and doubled
                // underscores collapse. "_x" gives "x" and "a__b" gives "aB".
                if (c == '_') { upper = sb.Length > 0; continue; }
                sb.Append(upper ? char.ToUpperInvariant(c) : c);
                upper = false;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Called by AnnouncerPump each frame; internal, so only this assembly drives the clock.
        /// </summary>
        internal static void Tick(float now)
        {
            if (_core == null) return;
            try { _core.Tick(now); }
            catch (Exception ex) { Debug.LogWarning("[Announcer] " + ex.Message); }
        }
    }

    [DisallowMultipleComponent]
    internal sealed class AnnouncerPump : MonoBehaviour
    {
        /// <summary>
        /// Unscaled time keeps the queue advancing while Time.timeScale is zero, for example during
        /// a pause.
        /// </summary>
        void Update() => Announcer.Tick(Time.unscaledTime);
    }

    /// <summary>
    /// One part of a spoken line: text for the speech engine, a clip by
    /// name, or an <see cref="AudioClip"/> handed over directly, with an
    /// optional rest after it before the next part plays.
    /// </summary>
    /// <remarks>
    /// A clip part carries its text as the fallback spoken when the clip
    /// cannot be played.
    /// </remarks>
    public readonly struct VoicePart
    {
        /// <summary>
        /// Spoken when there is no clip or sound, or when both fail to play.
        /// </summary>
        public readonly string Text;
        public readonly string Clip;
        public readonly AudioClip Sound;
        public readonly string Language;
        /// <summary>
        /// Seconds of silence after this part before the next part or line starts; only Played can
        /// set it, the other factories leave it at zero.
        /// </summary>
        public readonly float Rest;

        /// <summary>
        /// Private, so parts are built only through the three factories below.
        /// </summary>
        VoicePart(string text, string clip, AudioClip sound,
                  string language, float rest)
        {
            Text = text; Clip = clip; Sound = sound;
            Language = language; Rest = rest;
        }

        public static VoicePart Speech(string text, string language = null) =>
            new(text, null, null, language, 0f);

        /// <summary>
        /// The language is left null, so a fallback is spoken in the line's language.
        /// </summary>
        public static VoicePart Recording(string clip, string fallbackText = null) =>
            new(fallbackText, clip, null, null, 0f);

        public static VoicePart Played(AudioClip sound, string fallbackText = null,
                                       string language = null, float rest = 0f) =>
            new(fallbackText, null, sound, language, rest);

        /// <summary>
        /// Used for captions and Pending. The clip name wins over the text, and a direct sound
        /// shows its asset name; a part with none of these gives null.
        /// </summary>
        public override string ToString() =>
            Clip ?? Text ?? (Sound != null ? Sound.name : null);
    }

    /// <summary>
    /// Speaks recorded voice clips through its own
    /// <see cref="AudioSource"/>. Returns false for a clip the assets
    /// cannot resolve, which makes the announcer fall back to its
    /// TTS text rather than going silent.
    /// </summary>
    public sealed class ClipVoice : IClipVoice
    {
        /// <summary>
        /// Created by the constructor on the host and owned by this voice only.
        /// </summary>
        readonly AudioSource _source;
        /// <summary>
        /// Time.time at which the current clip counts as finished; 0 after Stop, so Busy then reads
        /// false.
        /// </summary>
        float _until;

        public ClipVoice(GameObject host)
        {
            _source = host.AddComponent<AudioSource>();
            _source.playOnAwake = false;
            // A spatialBlend of 0 plays the clip fully 2D, unaffected by where the host sits.
            _source.spatialBlend = 0f;
        }

        public bool Play(string clip, float now)
        {
            var assets = KkUi.Assets;
            // With no assets loaded the clip resolves to null, and the call below returns false.
            return Play(assets != null ? assets.Clip(clip) : null, now);
        }

        public bool Play(AudioClip c, float now)
        {
            if (c == null) return false;
            // Effects volume is read again on every play, so a setting change applies from the
            // next clip.
            _source.volume = Mathf.Clamp01(Fenverel.Core.Settings.AppSettings.EffectsVolume);
            _source.clip = c;
            _source.Play();
            // Example: a 1.2 s clip started at Time.time 5 keeps Busy true until 6.25. The extra
            // 0.05 s is a margin past the clip's length.
            _until = Time.time + c.length + 0.05f;
            return true;
        }

        /// <summary>
        /// Measured against Time.time, which is scaled game time, unlike the unscaled clock that
        /// drives Tick.
        /// </summary>
        public bool Busy(float now) => Time.time < _until;
        public void Stop() { _source.Stop(); _until = 0f; }
    }

    /// <summary>
    /// Speech and clip playback behind one sequence: the queue waits out
    /// whichever part is speaking, whether it is an engine utterance
    /// or a clip whose length is known up front. Text and clip replace
    /// each other freely within a line.
    /// </summary>
    public sealed class AnnouncerCore
    {
        /// <summary>Queue depth per lane. When a lane is full its oldest
        /// pending line is dropped, so the latest lines win.</summary>
        public const int Backlog = 2;

        /// <summary>
        /// Asked whether it is busy on every Tick while a text part plays, and stopped when the
        /// speech cap runs out.
        /// </summary>
        readonly ISpeechEngine _engine;
        /// <summary>
        /// May be null. Sound and clip parts are then treated as text.
        /// </summary>
        readonly IClipVoice _clips;
        readonly Func<bool> _soundOn;
        // The line in flight, its language and the part now playing.
        IReadOnlyList<VoicePart> _line;
        string _lineLanguage;
        /// <summary>
        /// Index into _line of the part playing or last played; Pump moves it forward.
        /// </summary>
        int _part;
        /// <summary>
        /// Decides whether Tick polls the clip voice or the engine, and which of them Clear stops.
        /// </summary>
        bool _partClip;
        /// <summary>
        /// True while a part is playing or its rest has not yet run out; Pump loops until this is
        /// true or nothing is left.
        /// </summary>
        bool _active;
        /// <summary>
        /// The clock from the last Tick. Start uses it, so a line said between frames starts with
        /// the previous frame's time.
        /// </summary>
        float _now;

        /// <summary>How long spoken text is allowed to keep the engine busy
        /// before it is stopped, so a mute engine cannot strand the queue.
        /// Length-proportional and generous.</summary>
        public static float SpeechCap(string text) =>
            3f + 0.2f * (text == null ? 0 : text.Length);

        /// <summary>
        /// Lines of both lanes share one list in arrival order, so lines always play first in,
        /// first out across lanes; the lane only affects eviction.
        /// </summary>
        readonly List<(IReadOnlyList<VoicePart> Parts, string Language, AnnouncerLane Lane)> _queue
            = new();

        /// <summary>
        /// -1 means no rest has been timed yet for the current part.
        /// </summary>
        float _restUntil = -1f;
        /// <summary>
        /// Set by each text part that starts. Clip parts leave it as it was, because the cap is
        /// checked only for text.
        /// </summary>
        float _speechEndsBy = float.MaxValue;

        public AnnouncerCore(ISpeechEngine engine, Func<bool> soundOn,
                             IClipVoice clips = null)
        {
            _engine = engine;
            _soundOn = soundOn;
            _clips = clips;
        }

        public event Action<bool> SpeakingChanged;

        public bool Speaking { get; private set; }

        /// <summary>The wording of every line still waiting after the one
        /// in flight.</summary>
        public IReadOnlyList<string> Pending
        {
            // The line in flight has already left _queue, so it is never listed here.
            get
            {
                var words = new List<string>(_queue.Count);
                foreach (var q in _queue) words.Add(Words(q.Parts));
                return words;
            }
        }

        /// <remarks>
        /// <i>Lane</i> decides whose backlog this joins - <see cref="AnnouncerLane.Call"/>
        /// the narration and the rule phrases, <see cref="AnnouncerLane.Chat"/>
        /// the table-talk phrases - so a party's chatter never evicts the
        /// call's next line or the other way about.
        /// </remarks>
        public void Say(string text, string language,
                        AnnouncerLane lane = AnnouncerLane.Call)
        {
            // Blank text is dropped here, before it ever takes a backlog slot.
            if (string.IsNullOrWhiteSpace(text)) return;
            SayParts(new[] { VoicePart.Speech(text) }, language, lane);
        }

        /// <summary>One line delivered as recorded voice where the host
        /// has the clips and text where it does not; the parts do not
        /// repeat one another.</summary>
        public void SayParts(IReadOnlyList<VoicePart> parts, string language,
                             AnnouncerLane lane = AnnouncerLane.Call)
        {
            // With sound off the line is discarded, not held until sound returns.
            if (!_soundOn() || parts == null || parts.Count == 0) return;

            // Only the line's own lane is counted. Example: with two Call lines and one Chat line
            // waiting, a new Call line removes the older Call line, and the Chat line stays.
            int depth = 0;
            foreach (var q in _queue) if (q.Lane == lane) depth++;
            if (depth >= Backlog)
                _queue.RemoveAt(_queue.FindIndex(q => q.Lane == lane));
            _queue.Add((parts, language, lane));
            // An idle announcer starts the line at once instead of waiting for the next Tick.
            Pump();
        }

        // A line's wording: its parts joined by spaces.
        static string Words(IReadOnlyList<VoicePart> parts)
        {
            // A single part is shown without joining.
            if (parts.Count == 1) return parts[0].ToString();
            var sb = new StringBuilder();
            foreach (var p in parts)
            {
                if (sb.Length > 0) sb.Append(' ');
                sb.Append(p);
            }
            return sb.ToString();
        }

        /// <param name="now">A monotonic clock; tests supply their own.</param>
        public void Tick(float now)
        {
            // Stored before Pump, so Start timestamps parts with this frame's clock.
            _now = now;
            // An inactive announcer is never busy, so the cap and rest logic below do nothing
            // until a part starts.
            bool busy = _active
                && (_partClip ? _clips.Busy(now) : _engine.Busy(now));

            // Only an engine still busy with speech past its cap is cut.
            if (busy && !_partClip && now >= _speechEndsBy)
            {
                // Example: "hello" gets 3 + 0.2 × 5 = 4 s. If it started at 10 and the engine
                // still reports busy at 14, the engine is stopped.
                UnityEngine.Debug.LogWarning(
                    "[Announcer] the speech engine is still busy past its cap: moving on");
                StopEngine();
                busy = false;
            }

            if (_active && !busy)
            {
                // After a part, its rest gets its own clock before the next
                // part or line.
                float rest = _line != null && _part < _line.Count
                    ? _line[_part].Rest : 0f;
                // The rest is timed from the first Tick after the part finishes. Example: a 0.3 s
                // rest noticed at 10 ends at 10.3.
                if (rest > 0 && _restUntil < 0) _restUntil = now + rest;
                // Until the rest runs out, _active stays true, so Pump leaves the next part
                // waiting.
                if (rest <= 0 || now >= _restUntil) { _active = false; _restUntil = -1; }
            }
            // Runs even when nothing changed, so lines queued since the last frame start here.
            Pump();
        }

        // A clip that cannot play falls back to its text; a part with
        // nothing to play is skipped.
        void Pump()
        {
            // A part that fails to start leaves _active false, so the loop moves straight on; one
            // call can skip several parts or whole lines.
            while (!_active)
            {
                // Parts left in the current line come before any queued line.
                if (_line != null && _part + 1 < _line.Count) _part++;
                else if (_queue.Count > 0)
                {
                    // The lane is dropped once a line leaves the queue; only its parts and
                    // language are kept.
                    var (parts, language, _) = _queue[0];
                    _queue.RemoveAt(0);
                    _line = parts;
                    _lineLanguage = language;
                    _part = 0;
                }
                else { _line = null; break; }

                // Clears the rest clock so the new part's rest is timed from when that part
                // finishes.
                _restUntil = -1;
                _active = Start(_line[_part]);
            }
            // Raises SpeakingChanged only on a change. A line that moves from one part to the next
            // without a gap raises nothing.
            SetSpeaking(_active);
        }

        bool Start(VoicePart p)
        {
            // A direct sound is tried first, then a named clip, then the text. A part whose clip
            // fails to play still falls back to its text.
            if (p.Sound != null && _clips != null && _clips.Play(p.Sound, _now))
            { _partClip = true; return true; }
            if (p.Clip != null && _clips != null && _clips.Play(p.Clip, _now))
            { _partClip = true; return true; }

            // Set before trying the engine, so a failed attempt is not mistaken for a clip that is
            // still playing.
            _partClip = false;
            // False when the text is blank or the engine refuses it, and Pump skips the part.
            // Example: a Recording without fallback text whose clip is missing is skipped
            // silently.
            if (string.IsNullOrWhiteSpace(p.Text) || !_engine.Speak(p.Text, p.Language ?? _lineLanguage, _now))
                return false;
            // Only an accepted utterance resets the cap.
            _speechEndsBy = _now + SpeechCap(p.Text);
            return true;
        }

        /// <summary>
        /// An engine that throws while stopping is logged. Tick and Clear then carry on as if it
        /// had stopped.
        /// </summary>
        void StopEngine()
        {
            try { _engine.Stop(); }
            catch (Exception ex) { UnityEngine.Debug.LogWarning("[Announcer] stop: " + ex.Message); }
        }

        /// <summary>Everything pending and speaking, silenced at once - an
        /// interruption must beat the announcer to the voice, and a leave
        /// must never be followed by the line that was being spoken from
        /// the room behind it.</summary>
        public void Clear()
        {
            _queue.Clear();
            // Only the output that is playing is stopped; the other was left idle when this part
            // started.
            if (_active)
            {
                if (_partClip) _clips?.Stop();
                else StopEngine();
            }
            _active = false;
            _line = null;
            _restUntil = -1;
            // A rest or speech cap left over from the stopped line cannot affect the next one.
            _speechEndsBy = float.MaxValue;
            SetSpeaking(false);
        }

        /// <summary>
        /// The event fires only on a real change, so listeners such as the music ducking never see
        /// two trues or two falses in a row.
        /// </summary>
        void SetSpeaking(bool on)
        {
            if (Speaking == on) return;
            Speaking = on;
            SpeakingChanged?.Invoke(on);
        }
    }

    /// <summary>
    /// One cue's sound: the clips to pick from, volume, haptic, jitter,
    /// the minimum gap between plays, an optional layer under the pick,
    /// and whether the music ducks for it.
    /// </summary>
    internal readonly struct CueSpec
    {
        /// <summary>
        /// An empty array means the cue plays no sound; haptic-only cues rely on this.
        /// </summary>
        public readonly string[] Clips;
        public readonly float Volume;
        public readonly float Jitter;
        public readonly Haptic Haptic;
        public readonly float MinGap;
        /// <summary>Clips blended UNDER a pick: the body of the thing
        /// handled (a card placed).</summary>
        public readonly string[] Layer;
        public readonly float LayerVolume;
        /// <summary>A milestone, not a routine: the music backs off for
        /// the hit.</summary>
        public readonly bool Ducks;

        /// <summary>
        /// Cues that give no jitter or gap get 0.03 and 0.06. Volume comes before haptic, jitter
        /// and gap, then the layer and its volume.
        /// </summary>
        public CueSpec(string[] clips, float volume, Haptic haptic = Haptic.None,
                       float jitter = 0.03f, float minGap = 0.06f,
                       string[] layer = null, float layerVolume = 0f, bool ducks = false)
        {
            Clips = clips; Volume = volume;
            Haptic = haptic; Jitter = jitter; MinGap = minGap;
            Layer = layer; LayerVolume = layerVolume; Ducks = ducks;
        }
    }

    /// <summary>
    /// The sound, haptic and ducking spec for every cue.
    /// </summary>
    internal static class CueTable
    {
        /// <summary>
        /// Wraps a single clip in an array, because every spec takes a clip list.
        /// </summary>
        private static string[] One(string clip) => new[] { clip };

        internal static CueSpec For(Cue cue)
        {
            // The panel cues are handled before the main table, which sends them to its silent
            // default.
            switch (cue)
            {
                // The panel cues stay silent.
                case Cue.PanelOpen:
                    return new CueSpec(None, 0f);
                case Cue.PanelClose:
                    return new CueSpec(None, 0f);
                default:
                    break;
            }

            // The arguments that follow are in the constructor's order: clips, volume, haptic,
            // jitter, gap, then the layer arrays and their volumes.
            switch (cue)
            {
                // Small taps and toggles, with a selection haptic.
                case Cue.UiTap: return new CueSpec(One("ui_tap"), 0.9f, Haptic.Selection, 0.025f, 0.05f);
                case Cue.UiToggle: return new CueSpec(One("ui_toggle"), 0.9f, Haptic.Selection, 0.02f, 0.08f);

                // Back has a haptic but no sound of its own.
                case Cue.UiBack: return new CueSpec(None, 0f, Haptic.Light, 0.03f, 0.06f);

                // Calm positive / soft notice.
                case Cue.Confirm: return new CueSpec(One("ui_confirm"), 0.85f, Haptic.Success, 0.01f, 0.12f);
                case Cue.Notice: return new CueSpec(One("ui_notice"), 0.75f, Haptic.Light, 0.01f, 0.12f);

                // Coin hits, three variants.
                case Cue.Coins: return new CueSpec(Chips, 0.7f, Haptic.Light, 0.04f, 0.09f);

                case Cue.Reward: return new CueSpec(One("jingle_reward"), 0.8f, Haptic.Success, 0f, 0.2f, ducks: true);

                // Select and deselect share one clip, deselect quieter.
                case Cue.CardSelect: return new CueSpec(One("ui_select"), 0.8f, Haptic.Selection, 0.06f, 0.05f);
                case Cue.CardDeselect: return new CueSpec(One("ui_select"), 0.55f, Haptic.Selection, 0.06f, 0.05f);

                // Drawing from the stock slides, taking the discard shoves.
                case Cue.DrawStock: return new CueSpec(Slides, 0.8f, Haptic.Light, 0.05f, 0.07f);
                case Cue.TakeDiscard: return new CueSpec(Shoves, 0.8f, Haptic.Light, 0.05f, 0.07f);

                // Discarded and placed cards carry a card body under the press.
                case Cue.Discard: return new CueSpec(Places, 0.85f, Haptic.Light, 0.05f, 0.07f, Bodies, 0.7f);
                case Cue.Place: return new CueSpec(Places, 0.8f, Haptic.Light, 0.05f, 0.06f, Bodies, 0.6f);

                // Cards down and scored - an accepted descent is a jingle
                // that ducks the music.
                case Cue.Descend: return new CueSpec(One("jingle_descend"), 0.8f, Haptic.Medium, 0f, 0.2f, ducks: true);
                case Cue.RejectDescent: return new CueSpec(One("ui_error"), 0.8f, Haptic.Error, 0f, 0.15f);
                case Cue.Penalty: return new CueSpec(One("ui_error"), 0.7f, Haptic.Medium, 0f, 0.15f);

                // Blocked and invalid input are felt, not heard.
                case Cue.Blocked: return new CueSpec(None, 0f, Haptic.Light, 0.03f, 0.06f);
                case Cue.InvalidInput: return new CueSpec(None, 0f, Haptic.Medium, 0.03f, 0.06f);

                // Dealing and shuffling.
                case Cue.Deal: return new CueSpec(SoftSlides, 0.45f, Haptic.None, 0.1f, 0.025f);
                case Cue.Shuffle: return new CueSpec(One("card_shuffle"), 0.75f, Haptic.None, 0f, 0.3f);
                case Cue.Reshuffle: return new CueSpec(One("card_shuffle"), 0.5f, Haptic.None, 0f, 0.3f);

                // Hand call and result stingers, all ducking the music.
                case Cue.HandCall: return new CueSpec(One("jingle_hand"), 0.85f, Haptic.Medium, 0f, 0.3f, ducks: true);
                case Cue.RoundWin: return new CueSpec(One("jingle_round_win"), 0.85f, Haptic.Success, 0f, 0.3f, ducks: true);
                case Cue.RoundLose: return new CueSpec(One("jingle_round_lose"), 0.75f, Haptic.Light, 0f, 0.3f, ducks: true);
                case Cue.MatchWin: return new CueSpec(One("jingle_match_win"), 0.9f, Haptic.Success, 0f, 0.3f, ducks: true);
                case Cue.MatchLose: return new CueSpec(One("jingle_match_lose"), 0.75f, Haptic.Light, 0f, 0.3f, ducks: true);

                // Turn clock warnings.
                case Cue.ClockWarn: return new CueSpec(One("clock_bell"), 1f, Haptic.Light, 0f, 0.5f);
                case Cue.ClockWarnLast: return new CueSpec(One("clock_bell_last"), 1f, Haptic.Medium, 0f, 0.5f);

                // Last-descent finish.
                case Cue.FinishSlam: return new CueSpec(One("finish_slam"), 0.9f, Haptic.Medium, 0f, 0.5f);
                // Bot moves: quieter versions of the player's own, no haptic.
                case Cue.BotDraw: return new CueSpec(Slides, 0.45f, Haptic.None, 0.06f, 0.09f);
                case Cue.BotTake: return new CueSpec(Shoves, 0.45f, Haptic.None, 0.06f, 0.09f);
                case Cue.BotDiscard: return new CueSpec(Places, 0.55f, Haptic.None, 0.06f, 0.09f, Bodies, 0.5f);
                case Cue.BotPlace: return new CueSpec(Places, 0.45f, Haptic.None, 0.06f, 0.09f);
                // The bot's descent uses the fan clips with no ducking, while the player's own
                // descent plays a jingle that ducks the music.
                case Cue.BotDescend: return new CueSpec(Fans, 0.6f, Haptic.None, 0.04f, 0.15f);
                case Cue.BotPenalty: return new CueSpec(One("ui_error"), 0.35f, Haptic.None, 0.02f, 0.15f);

                // The Bint game's cues.
                case Cue.BintPass: return new CueSpec(Fans, 0.75f, Haptic.Light, 0.04f, 0.1f);
                case Cue.BintReveal: return new CueSpec(One("bint_reveal"), 0.8f, Haptic.Medium, 0f, 0.15f);
                case Cue.BintMinus: return new CueSpec(One("bint_minus"), 0.8f, Haptic.Medium, 0f, 0.15f);
                case Cue.BintReady: return new CueSpec(One("bint_ready"), 0.75f, Haptic.Light, 0.02f, 0.1f);
                case Cue.BintTrickWin: return new CueSpec(One("bint_trick_win"), 0.8f, Haptic.Light, 0.02f, 0.15f);
                case Cue.BintTrickCollect: return new CueSpec(One("bint_collect"), 0.7f, Haptic.None, 0.04f, 0.12f);
                case Cue.BintQueen: return new CueSpec(One("bint_queen"), 0.9f, Haptic.Heavy, 0f, 0.3f, ducks: true);
                case Cue.BintCollectAll:
                    // Shares the hand-call clip.
                    return new CueSpec(One("jingle_hand"), 0.85f, Haptic.Medium, 0f, 0.3f, ducks: true);
                case Cue.BintFasl: return new CueSpec(One("bint_fasl"), 0.85f, Haptic.Medium, 0f, 0.3f, ducks: true);

                // Majlis mic request and grant, and the whoosh of a scene or page change.
                case Cue.MicRequest: return new CueSpec(One("mic_request"), 0.8f, Haptic.Light, 0.02f, 0.2f);
                case Cue.MicGranted: return new CueSpec(One("mic_granted"), 0.85f, Haptic.Success, 0f, 0.2f);
                case Cue.SceneWhoosh: return new CueSpec(One("scene_whoosh"), 0.7f, Haptic.None, 0.03f, 0.2f);
                default:
                    // A cue with no case plays nothing and gives no haptic, and it still gets a
                    // valid spec, not an error.
                    return new CueSpec(None, 0f);
            }
        }

        /// <summary>
        /// Each group holds interchangeable variants, and the spec picks one of them per play.
        /// </summary>
        private static readonly string[] Slides =
            { "card_slide_1", "card_slide_2", "card_slide_3", "card_slide_4" };
        private static readonly string[] SoftSlides =
            { "card_slide_5", "card_slide_6", "card_slide_7", "card_slide_8" };
        private static readonly string[] Places =
            { "card_place_1", "card_place_2", "card_place_3", "card_place_4" };
        private static readonly string[] Shoves =
            { "card_shove_1", "card_shove_2", "card_shove_3", "card_shove_4" };
        private static readonly string[] Fans = { "card_fan_1", "card_fan_2" };
        private static readonly string[] Chips = { "chips_1", "chips_2", "chips_3" };
        // The body layered under a played card's press.
        private static readonly string[] Bodies = { "card_body_1", "card_body_2", "card_body_3" };
        /// <summary>
        /// An empty array instead of null, so specs can use Clips and Layer without a null check.
        /// </summary>
        private static readonly string[] None = System.Array.Empty<string>();
    }
}
