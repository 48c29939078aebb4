/*
 * Plays looping music through two AudioSources that swap roles on every track change: the new
 * track fades in on _a while _b fades out. Every volume goes toward Target, which combines the
 * settings with the Duck level and the voice dip. A third source carries the room's loop. While
 * the room loop is on, Play requests are parked in _held, and StopRoom resumes the parked track.
 * Init must run first; it also hooks AppSettings.Changed so setting changes apply at once.
 */
using System.Collections.Generic;
using Fenverel.Core.App;
using Fenverel.Core.Content;
using Fenverel.Core.Settings;
using PrimeTween;
using UnityEngine;

namespace Fenverel.Core.Audio
{
    // Looping music that crossfades between tracks and is silenced by a setting instead
    // of by there being nothing to play.
    public static class Music
    {
        const float FadeSeconds = 1.2f;

        /// <summary>
        /// _a always holds the current track; _b holds the one fading out.
        /// </summary>
        static AudioSource _a, _b;
        static AppAssets _assets;
        /// <summary>
        /// Name of the track on _a; null after Stop, so the same name can start again.
        /// </summary>
        static string _current;
        /// <summary>
        /// Level set by Duck, independent of the voice dip.
        /// </summary>
        static float _duck = 1f;

        // How far a spoken line pulls the music down for as long as it speaks — this far, not off.
        public const float VoiceDuckLevel = 0.35f;
        // The voice's share on top of the move's — 1 while nothing is saying a line.
        static float _voice = 1f;

        public static IReadOnlyList<string> Library
        {
            get
            {
                // Listed once per content version: new remote content can change the set
                // of clip names, so the list is rebuilt when the version moves.
                if (_assets != null && _libraryVersion != RemoteAssets.Version)
                {
                    _library = new List<string>(_assets.ClipNamesStartingWith("music_"));
                    _libraryVersion = RemoteAssets.Version;
                }

                return _library;
            }
        }

        public static void Init(GameObject host, AppAssets assets)
        {
            _assets = assets;
            _a = Make(host);
            _b = Make(host);
            _room = Make(host);
            // Forces Library to rebuild on its next read.
            _libraryVersion = -1; // the catalogue listed here may be over; ask again
            AppSettings.Changed += Apply;
        }

        static AudioSource Make(GameObject host)
        {
            var s = host.AddComponent<AudioSource>();
            s.loop = true;
            s.playOnAwake = false;
            s.volume = 0f;
            return s;
        }

        /// <summary>
        /// For example, MusicVolume 0.8 with _duck 1 and _voice 0.35 gives 0.28. With music
        /// switched off, Target is 0 but the sources keep playing.
        /// </summary>
        static float Target => AppSettings.Music ? AppSettings.MusicVolume * _duck * _voice : 0f;

        public static void Play(string track)
        {
            if (_a == null || track == _current)
                return;
            if (_roomOn)
            {
                _held = track; // the match's song waits till the room lets go of it
                return;
            }

            AudioClip clip = _assets.Clip(track);
            if (clip == null)
                return;

            _current = track;
            (_a, _b) = (_b, _a);
            Tween.StopAll(_a);
            _a.clip = clip;
            _a.volume = 0f;
            _a.Play();
            Tween.AudioVolume(_a, Target, FadeSeconds);
            if (_b.isPlaying)
            {
                var old = _b;
                Tween.AudioVolume(old, 0f, FadeSeconds).OnComplete(old, o => o.Stop());
            }
        }

        /// <summary>
        /// Only _a is faded; a _b still fading from an earlier crossfade finishes on its own.
        /// Clearing _held drops any track parked for the room.
        /// </summary>
        public static void Stop()
        {
            _current = null;
            _held = null;
            if (_a != null && _a.isPlaying)
            {
                var s = _a;
                Tween.AudioVolume(s, 0f, FadeSeconds).OnComplete(s, o => o.Stop());
            }
        }

        // Sets how far the music is pulled back and fades both playing layers to it.
        public static void Duck(float level, float seconds = 0.3f)
        {
            _duck = level;
            if (_a != null && _a.isPlaying)
                Tween.AudioVolume(_a, Target, seconds);
            if (_roomOn && _room != null && _room.isPlaying)
                Tween.AudioVolume(_room, Target, seconds);
        }

        // ─── The room's song ───

        static AudioSource _room;
        /// <summary>
        /// True from PlayRoom until StopRoom; while set, Play parks tracks instead of starting
        /// them.
        /// </summary>
        static bool _roomOn;
        /// <summary>
        /// Track to resume when the room lets go.
        /// </summary>
        static string _held;

        public static bool IsRoomClip(AudioClip clip) =>
            _room != null && clip != null && _room.clip == clip;

        public static bool RoomActive => _roomOn;

        // Starts the room's loop at an offset into the clip. Takes over from the match's
        // track; StopRoom brings the match's back.
        public static void PlayRoom(AudioClip clip, float offsetSeconds)
        {
            if (_room == null || clip == null)
                return;
            if (!_roomOn && _current != null)
            {
                _held = _current;
                // Stop clears _held, so the name is saved and set again afterward.
                string restore = _current;
                Stop();           // the match's song fades out
                _held = restore;
            }

            _roomOn = true;
            // Cancels any pending fade-out from StopRoom, whose completion would otherwise stop
            // the new clip.
            Tween.StopAll(_room);
            _room.Stop();
            _room.clip = clip;
            _room.loop = true;
            _room.volume = 0f;
            // Wraps the offset into the clip: a 60 s clip with offset 130 starts at 10, and a
            // negative offset starts at 0.
            _room.time = clip.length > 0 ? Mathf.Repeat(Mathf.Max(0f, offsetSeconds), clip.length) : 0f;
            _room.Play();
            Tween.AudioVolume(_room, Target, 0.6f);
        }

        public static void StopRoom()
        {
            if (_room == null || !_roomOn)
                return;
            _roomOn = false;
            if (_room.isPlaying)
            {
                var s = _room;
                Tween.AudioVolume(s, 0f, 0.6f).OnComplete(s, o => o.Stop());
            }

            string back = _held;
            _held = null;
            // _current is null after the Stop in PlayRoom, so Play does not skip the resumed
            // track.
            if (back != null)
                Play(back);
        }

        // Pulls the match's music down under a spoken line, and back up after it.
        public static void VoiceDuck(bool on, float seconds = 0.25f)
        {
            float next = on ? VoiceDuckLevel : 1f;
            // Repeated calls with the same state start no new tween.
            if (Mathf.Approximately(next, _voice))
                return;
            _voice = next;
            // Only _a is faded here; the room's volume picks up the new _voice at the next Duck or
            // settings change.
            if (_a != null && _a.isPlaying)
                Tween.AudioVolume(_a, Target, seconds);
        }

        static void Apply()
        {
            // Settings changes are applied instantly, without a fade.
            if (_a != null && _a.isPlaying)
                _a.volume = Target;
            if (_roomOn && _room != null && _room.isPlaying)
                _room.volume = Target;
        }

        static List<string> _library = new();
        static int _libraryVersion = -1;
    }
}
