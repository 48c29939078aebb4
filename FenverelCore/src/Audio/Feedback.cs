/*
 * Routes each requested cue to sound and vibration. Play looks up the cue's spec, throttles
 * repeats by unscaled time, then starts one of its clips, and an optional layer, on a fixed pool
 * of AudioSources created by Init. A voice started by a ducking cue is flagged in _jingle, so
 * later ducks leave it alone. PlayLine goes around the specs: it starts the clip directly, asks
 * Music to dip, and leaves the LineDuck component on the host to release the dip once the line is
 * over. Init must run before any sound can start.
 */
using System;
using System.Collections.Generic;
using Fenverel.Core.App;
using PrimeTween;
using UnityEngine;

namespace Fenverel.Core.Audio
{
    // Sound and haptics are two outputs from one place, so every cue plays the same sound
    // and vibration wherever it happens, without the caller having to remember both.
    //
    // A cue that ducks lowers the cues already playing when it starts. A spoken line pulls
    // the music down for its own length and lets it back up when the clip is done.
    public static class Feedback
    {
        /// <summary>
        /// Cache of CueTable.For results, filled the first time Play or Stop sees a cue.
        /// </summary>
        private static readonly Dictionary<Cue, CueSpec> Specs = new();
        /// <summary>
        /// Unscaled time of each cue's last accepted request; throttled requests do not update it,
        /// so the gap is measured from the last one that got through.
        /// </summary>
        private static readonly Dictionary<Cue, float> LastPlayed = new();
        /// <summary>
        /// One shared generator for clip choice, pitch and volume variation.
        /// </summary>
        private static readonly System.Random Rng = new();

        public static Func<bool> SoundOn = () => true;
        public static Func<bool> HapticsOn = () => true;
        // The app's reading of the player's Effects slider.
        public static Func<float> EffectsVolume = () => 1f;

        const int Voices = 12;
        /// <summary>
        /// Volume varies by up to ±6% per start.
        /// </summary>
        const float VolumeJitter = 0.06f;
        /// <summary>
        /// Multiplies current volume, so ducks compound: two ducking cues in a row leave an older
        /// voice at 0.55 × 0.55 ≈ 0.30.
        /// </summary>
        const float DuckLevel = 0.55f;

        // ─── Public surface (also toggles and external hooks) ───

        // Told of every cue that is asked for, before throttling decides whether it sounds.
        public static Action<Cue> Observed;

        // The moment each sound goes on, wherever it was asked for.
        public static Action<string, float, float> Started;

        static AppAssets _assets;
        static AudioSource[] _voices;
        /// <summary>
        /// Parallel to _voices; true where the voice was started by a ducking cue, which exempts it
        /// from DuckOthers.
        /// </summary>
        static bool[] _jingle;
        /// <summary>
        /// End time of the latest line, read by LineDuck so an older, shorter arm cannot release
        /// the music early.
        /// </summary>
        static float _lineUntil;
        static LineDuck _lineHost;
        /// <summary>
        /// Where the next voice search starts, so voices are reused in rotation.
        /// </summary>
        static int _next;

        public static void Init(GameObject host, AppAssets assets)
        {
            _assets = assets;
            _lineHost = host.AddComponent<LineDuck>();
            _voices = new AudioSource[Voices];
            _jingle = new bool[Voices];
            for (int i = 0; i < Voices; i++)
            {
                var s = host.AddComponent<AudioSource>();
                s.playOnAwake = false;
                s.spatialBlend = 0;
                _voices[i] = s;
            }
        }

        // The one place anywhere in the app that asks for a cue. Silent cues still
        // vibrate; repeats inside MinGap are throttled. Anything that goes wrong is
        // reported and swallowed — feedback is trimming around an action that already
        // happened, and a problem with its sound must not become a problem with its
        // result.
        public static void Play(this Cue cue)
        {
            if (cue == Cue.None)
                return;

            Observed?.Invoke(cue);
            try
            {
                if (!Specs.TryGetValue(cue, out var spec))
                {
                    spec = CueTable.For(cue);
                    Specs[cue] = spec;
                }

                float now = Time.unscaledTime;

                // With MinGap 0.1 and a play at 5.00, a request at 5.08 is dropped and one at 5.12
                // plays.
                if (LastPlayed.TryGetValue(cue, out var last) && now - last < spec.MinGap)
                    return;
                LastPlayed[cue] = now;

                // A cue with no clips or zero volume still vibrates.
                if (spec.Clips.Length > 0 && spec.Volume > 0 && SoundOn())
                    PlayClip(spec);
                if (spec.Haptic != Haptic.None && HapticsOn())
                    Haptics.Play(spec.Haptic);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Feedback] " + e.Message);
            }
        }

        // Plays a spoken line and holds the music down until it ends. Returns the clip's
        // length, or 0 when nothing was played.
        public static float PlayLine(string clipName, float volume = 1f)
        {
            try
            {
                if (_voices == null || _assets == null || !SoundOn())
                    return 0;
                AudioClip clip = _assets.Clip(clipName);
                if (clip == null)
                    return 0;

                // Zero jitter keeps pitch at exactly 1. The voice is not flagged, so a later
                // ducking cue can lower the line.
                Start(clipName, Mathf.Clamp01(volume * EffectsVolume()), 0, false);
                Music.VoiceDuck(true);

                // Held to the clip's own end plus a breath.
                _lineUntil = Time.unscaledTime + clip.length;
                // Arm gets 0.05 s more than _lineUntil; LineDuck waits for whichever ends later.
                if (_lineHost != null)
                    _lineHost.Arm(clip.length + 0.05f);

                return clip.length;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Feedback] " + e.Message);
                return 0;
            }
        }

        public static void Buzz(Haptic haptic)
        {
            if (haptic != Haptic.None && HapticsOn())
                Haptics.Play(haptic);
        }

        static void PlayClip(in CueSpec spec)
        {
            if (_voices == null || _assets == null)
                return;

            // Measured before the new clip starts, so it counts only voices already sounding.
            float headroom = Headroom();
            float gain = spec.Volume * EffectsVolume() * headroom;
            if (spec.Ducks)
                DuckOthers();

            Start(spec.Clips[spec.Clips.Length == 1 ? 0 : Rng.Next(spec.Clips.Length)], gain, spec.Jitter,
                spec.Ducks);
            // The layer takes its own voice at the main gain times LayerVolume and is never
            // flagged, so ducks can lower it.
            if (spec.Layer != null && spec.Layer.Length > 0 && spec.LayerVolume > 0)
                Start(spec.Layer[Rng.Next(spec.Layer.Length)], gain * spec.LayerVolume, spec.Jitter, false);
        }

        static void Start(string name, float gain, float jitter, bool jingle)
        {
            AudioClip clip = _assets.Clip(name);
            if (clip == null)
                return;

            int v = -1;
            for (int k = 0; k < _voices.Length; k++)
            {
                int i = (_next + k) % _voices.Length;
                if (!_voices[i].isPlaying)
                {
                    v = i;
                    break;
                }
            }

            // When every voice is busy, the one at _next is cut off and reused.
            if (v < 0)
                v = _next;
            _next = (v + 1) % _voices.Length;

            var src = _voices[v];
            // Pitch falls in [1 − jitter, 1 + jitter); for example, jitter 0.05 gives 0.95–1.05.
            src.pitch = 1f + (float) (Rng.NextDouble() * 2 - 1) * jitter;
            src.volume = Mathf.Clamp01(gain * (1f + (float) (Rng.NextDouble() * 2 - 1) * VolumeJitter));
            src.clip = clip;
            _jingle[v] = jingle;
            src.Play();
            Started?.Invoke(name, src.volume, src.pitch);
        }

        static float Headroom()
        {
            int playing = 0;
            for (int i = 0; i < _voices.Length; i++)
                if (_voices[i].isPlaying)
                    playing++;
            // 0 voices playing → 1.0, 3 → 0.7, 4 or more → the 0.6 floor.
            return Mathf.Max(0.6f, 1f - 0.1f * playing);
        }

        static void DuckOthers()
        {
            // Volumes are only lowered here; nothing raises them again, and a lowered voice stays
            // lowered until it is reused.
            for (int i = 0; i < _voices.Length; i++)
                if (_voices[i].isPlaying && !_jingle[i])
                    _voices[i].volume *= DuckLevel;
        }

        /// <summary>
        /// Matches voices by clip name against the cue's Clips and Layer, so any voice playing one
        /// of those clips stops, whoever started it.
        /// </summary>
        public static void Stop(Cue cue, float fade = 0.2f)
        {
            if (_voices == null || _assets == null || cue == Cue.None)
                return;
            try
            {
                if (!Specs.TryGetValue(cue, out var spec))
                {
                    spec = CueTable.For(cue);
                    Specs[cue] = spec;
                }

                for (int i = 0; i < _voices.Length; i++)
                {
                    var src = _voices[i];
                    if (!src.isPlaying || src.clip == null)
                        continue;
                    bool match = Array.IndexOf(spec.Clips, src.clip.name) >= 0 ||
                                 (spec.Layer != null && Array.IndexOf(spec.Layer, src.clip.name) >= 0);
                    if (!match)
                        continue;

                    // Captured so the fade's completion can tell whether the voice still holds
                    // this clip.
                    var clip = src.clip;
                    if (fade <= 0)
                        src.Stop();
                    else
                        Tween.AudioVolume(src, 0, fade).OnComplete(src, s =>
                        {
                            if (s.clip == clip) // a new sound may have claimed it meanwhile
                                s.Stop();
                        });
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Feedback] " + e.Message);
            }
        }

        // Lets the music back up once the armed time and the current line have both run out.
        sealed class LineDuck : MonoBehaviour
        {
            /// <summary>
            /// Negative means disarmed.
            /// </summary>
            float _at = -1f;

            public void Arm(float seconds)
            {
                // Max keeps a later release time when arms overlap.
                _at = Mathf.Max(_at, Time.unscaledTime + seconds);
            }

            void Update()
            {
                if (_at < 0 || Time.unscaledTime < _at || Time.unscaledTime < _lineUntil)
                    return;
                _at = -1f;
                Music.VoiceDuck(false);
            }
        }
    }
}
