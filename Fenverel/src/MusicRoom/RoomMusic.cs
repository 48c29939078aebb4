/*
 * Keeps one music snapshot per held room and plays it on this device. The host calls PlayTrack,
 * Stop or PickFile. Each of these ends in Set, which either applies the snapshot locally or sends
 * it to the server. Apply then stores the snapshot that comes back, whether as the server's
 * acknowledgement or as a broadcast from OnBroadcast. Apply restarts playback through Sync only
 * when the playback target changes, and a shared sequence counter lets a stop or a newer track
 * cancel a load that is still in flight. Attach and Detach are counted, so the room is released
 * only by its last holder. Every state change raises Changed.
 */
using System;
using System.Collections.Generic;
using Fenverel.App;
using Fenverel.Core.Audio;
using Fenverel.Core.Json;
using Fenverel.Core.Loc;
using Fenverel.Core.Net;
using Fenverel.Core.Platform;
using Fenverel.Online;
using UnityEngine;
using UnityEngine.Networking;

namespace Fenverel.MusicRoom
{
    // Room music, owned by whoever currently holds a room. One snapshot, updated by the
    // server, replayed by whoever holds the room
    public static class RoomMusic
    {
        /// <summary>
        /// The fourth constructor argument is a per-track number that library-only entries set to
        /// 0.
        /// </summary>
        public static readonly MusicTrack[]   Bundled = new MusicTrack[]
        {
            // Order is presentation order
            new MusicTrack("majlis_evening", "سهرة المجلس", "Majlis evening",     100),
            new MusicTrack("desert_caravan", "قافلة الصحراء", "Desert caravan",    85),
            new MusicTrack("khaleeji_breeze", "نسيم الخليج", "Gulf breeze",        86),
            new MusicTrack("oud_nights", "ليالي العود", "Oud nights",            96),
            new MusicTrack("coffee_hour", "وقت القهوة", "Coffee hour",            91),
            new MusicTrack("festive_samri", "فرحة السامري", "Samri celebration",     77)
        };
        public const string ErrorUnsupported = "MUSIC_UNSUPPORTED";
        public const string ErrorTooLarge    = "MUSIC_TOO_LARGE";
        public const string ErrorPicker      = "MUSIC_PICKER_FAILED";
        public const string ErrorUnplayable  = "MUSIC_UNPLAYABLE";
        public const string LocalTable = "local-table";

        public static string RoomId { get; private set; }

        public static bool IsHost { get; private set; }

        public static bool Online { get; private set; }

        public static RoomMusicNow Now { get; private set; }
        public static bool Busy { get; private set; }
        // A reason code, never prose: ErrorText translates it at render time
        public static string Error { get; private set; }

        public static bool Playing { get { return Now != null && Now.Playing; } }

        public static event Action Changed;
        /// <summary>
        /// Downloaded clips keyed by URL, together with LoadOrder, which records the order of first
        /// load and sets which clip is evicted first.
        /// </summary>
        static readonly Dictionary<string, AudioClip> Loaded = new Dictionary<string, AudioClip>();
        static readonly List<string>          LoadOrder = new List<string>();
        static List<MusicTrack> _library;
        static IReadOnlyList<string> _libraryFrom;
        static bool _listening;
        /// <summary>
        /// _holders counts Attach calls that have not yet been matched by a Detach. _sync is bumped
        /// on every Sync and every StopHere, so an older async Sync can tell that it has been
        /// superseded.
        /// </summary>
        static int _holders, _sync;

        const int KeepClips = 3;
        public static IReadOnlyList<MusicTrack> Library
        {
            get
            {
                var live = Music.Library;
                // The cache is checked by reference, so the list is rebuilt only when
                // Music.Library returns a different list instance, not when the same list changes
                // in place.
                if (_library != null && _libraryFrom == live) return _library;
                var rows = new List<MusicTrack>(Bundled);
                foreach (var id in live)
                {
                    // Strips the "music_" prefix, so "music_oud_nights" becomes "oud_nights". That
                    // id matches a bundled entry and is skipped, so no duplicate row appears.
                    var rest = id.Substring("music_".Length);
                    if (rest.Length == 0
                        || Array.Exists(Bundled, t => t.Id == rest)) continue;
                    var key = "music.track." + rest;
                    // Uses the translated name if one exists; otherwise underscores become spaces,
                    // as in "late_show" becoming "late show". The same name fills both the Arabic
                    // and English titles.
                    var name = Loc.Has(key) ? Loc.Tr(key) : rest.Replace('_', ' ');
                    rows.Add(new MusicTrack(rest, name, name, 0));
                }
                _library = rows;
                _libraryFrom = live;
                return rows;
            }
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatic()
        {
            RoomId = null; IsHost = false; Online = false; Now = null; Busy = false;
            Error = null; _listening = false; _holders = 0; _sync = 0;
            Loaded.Clear(); LoadOrder.Clear();
            // A subscriber is a dead object after a domain reload
            Changed = null;
        }

        public static MusicTrack Track(string id)
        {
            foreach (var t in Library) if (t.Id == id) return t;
            return null;
        }

        // ---- lifecycle ----

        public static void Attach(string roomId, bool? isHost, bool online)
        {
            // Switching rooms first stops the old room's audio and resets its holder count, so a
            // holder of the old room cannot keep the new one alive.
            bool same = roomId == RoomId;
            if (!same) { StopHere(); Now = null; Busy = false; _holders = 0; }
            _holders++;
            Error = null;
            RoomId = roomId;
            // When isHost is null, a re-attach keeps the earlier role, and a fresh room is hosted
            // only if it is local. For example, Attach("r1", null, false) makes this device the
            // host.
            IsHost = isHost ?? (same ? IsHost : !online);
            // Once the same room has been attached online, a later offline Attach cannot turn
            // Online off.
            Online = online || (same && Online);
            // _listening guards against subscribing to broadcasts twice when the room is attached
            // by more than one holder.
            if (Online && !_listening)
            {
                GameSocket.RoomMusicReceived += OnBroadcast;
                _listening = true;
            }
            Changed?.Invoke();
        }

        public static void Detach(string roomId)
        {
            if (RoomId != roomId) return;
            // Only the last matching Detach tears down. Extra Detach calls clamp the count at zero
            // and do not let it go negative.
            if (--_holders > 0) return;   // a sibling instance still holds the room
            _holders = 0;
            if (_listening) { GameSocket.RoomMusicReceived -= OnBroadcast; _listening = false; }
            RoomId = null; IsHost = false; Online = false; Now = null; Error = null; Busy = false;
            StopHere();
            Changed?.Invoke();
        }

        static void OnBroadcast(string roomId, Dictionary<string, object> music)
        {
            // Broadcasts for any room other than the one held are ignored.
            if (roomId != RoomId) return;
            Apply(RoomMusicNow.FromJson(music));
        }

        public static void PlayTrack(MusicTrack track)
        {
            Set(new RoomMusicNow
            {
                Source = "library", TrackId = track.Id, Title = track.TitleAr, Playing = true,
                StartedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            });
        }

        public static void Stop()
        {
            // With nothing playing there is no snapshot to mark as stopped, so no command is sent.
            if (Now == null) return;
            Set(Now.Stopped());
        }

        public static void ClearError()
        {
            if (Error == null) return;   // idempotent
            Error = null; Changed?.Invoke();
        }

        public static async void PickFile()
        {
            // Only the host of a held room may pick, and never while an upload is running.
            if (RoomId == null || !IsHost || Busy) return;
            Error = null;
            Changed?.Invoke();
            PickedFile file;
            try { file = await NativePicker.PickAudio(MusicFileRules.Extensions); }
            catch (Exception ex) { Debug.LogWarning("[RoomMusic] picker: " + ex.Message); file = PickedFile.Fail(ex.Message); }
            // A cancelled picker, or leaving the room while the picker was open, ends the call
            // without an error.
            if (file.Status == PickStatus.Cancelled || RoomId == null) return;
            if (file.Status == PickStatus.Failed) { Debug.LogWarning("[RoomMusic] picker failed: " + file.Error); Fail(ErrorPicker); return; }
            // Size and extension are checked on the device, before any upload. Any other result
            // falls through to PlayFile.
            switch (MusicFileRules.Check(file.Name, file.Bytes))
            {
                case MusicFileProblem.Unsupported: Fail(ErrorUnsupported); return;
                case MusicFileProblem.TooLarge:    Fail(ErrorTooLarge);   return;
            }
            await PlayFile(file.Path, file.Name);
        }

        public static async Awaitable PlayFile(string path, string name)
        {
            // roomId is captured so that the result of the await can be checked against the room
            // that is current afterwards.
            var roomId = RoomId;
            if (roomId == null || !IsHost) return;
            Error = null;

            // A local room plays the picked path directly, with no upload. Sync later adds the
            // file scheme with FileUrl.
            if (!Online)
            {
                Apply(new RoomMusicNow
                {
                    Source = "upload", Url = path, Title = MusicFileRules.Title(name), Playing = true,
                    StartedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                });
                return;
            }
            // Busy blocks a second PickFile until the upload returns, and listeners are told so
            // that they can show progress.
            Busy = true;
            Error = null; Changed?.Invoke();
            var res = await Api.Upload("/rooms/" + roomId + "/music", "file", path, name);
            Busy = false;
            if (RoomId != roomId) return;   // left while uploading
            if (!res.Ok)
            {
                // The server's unreadable-file code is shown as the picker error. Every other
                // failure is passed through GameSocket.FailureKey.
                Fail(res.Key == "FILE_UNREADABLE" ? ErrorPicker : GameSocket.FailureKey(res));
                return;
            }
            var url = JsonRead.Str(res.Map, "url", null);
            // A success with no URL cannot be played, so it is reported as "MALFORMED", which
            // ErrorText shows as the neutral line.
            if (string.IsNullOrEmpty(url)) { Fail("MALFORMED"); return; }
            Changed?.Invoke();   // Busy only
            // The snapshot uses the server's file URL and title, falling back to the local title.
            // Set then sends it as a normal music command.
            Set(new RoomMusicNow
            {
                Source = "upload", Url = url, Title = JsonRead.Str(res.Map, "title", MusicFileRules.Title(name)),
                Playing = true, StartedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            });
        }

        static void Fail(string key) { Error = key; Changed?.Invoke(); }

        // ---- the one writer ----

        static async void Set(RoomMusicNow music)
        {
            var roomId = RoomId;
            if (roomId == null || !IsHost) return;
            Error = null;
            if (!Online) { Apply(music); return; }
            try
            {
                var (ok, response, error) = await GameSocket.SetRoomMusic(RoomMusicCodec.Command(roomId, music));
                if (RoomId != roomId) return;   // left while the ack was in flight — it cannot still be ours
                if (ok) Apply(RoomMusicNow.FromJson(response));
                else Fail(error);
            }
            catch (Exception e) { Debug.LogWarning("[RoomMusic] " + e.Message); Fail("OFFLINE"); }
        }

        // The server's story — ours for a local room, every phone's in an online one.
        // The song only restarts when its target changes: our own echo must not re-tune
        // a track that is already running
        public static void Apply(RoomMusicNow music)
        {
            var before = Now;
            Now = music;
            // The Changed event fires even when playback is unchanged, so that the UI can pick up
            // updates such as a new title.
            if (!RoomMusicCodec.SamePlayback(before, music)) Sync();
            Changed?.Invoke();
        }

        /// <summary>
        /// Bumping _sync makes any Sync that is still loading drop its result instead of starting
        /// audio.
        /// </summary>
        static void StopHere() { _sync++; Music.StopRoom(); }

        // ---- what each phone is hearing ----

        // Runs on whoever holds the room: the host's preview AND every guest's phone
        static async void Sync()
        {
            // seq is this run's token; any later Sync or StopHere changes _sync and so invalidates
            // it.
            var seq = ++_sync;
            var m = Now;
            if (m == null || !m.Playing) { Music.StopRoom(); return; }

            AudioClip clip = null;
            // Library tracks resolve synchronously from app assets. Uploads are fetched, with the
            // server's file URL when online or a local file URL when offline.
            if (m.Source == "library")
            {
                var track = Track(m.TrackId);
                var app = FenverelApp.Instance;
                if (track != null && app != null && app.Assets != null)
                    clip = app.Assets.Clip(track.Clip);
            }
            else if (!string.IsNullOrEmpty(m.Url))
                clip = await Load(Online ? ApiConfig.FileUrl(m.Url) : FileUrl(m.Url));

            // Superseded while it was loading — a newer track, or a stop, won
            if (seq != _sync || Now != m) return;
            // A source that cannot be resolved stops the room's audio and records ErrorUnplayable
            // for the UI.
            if (clip == null) { Music.StopRoom(); Fail(ErrorUnplayable); return; }
            // Anchored to the SERVER's clock: jumping at once, the moment the source
            // resolves — never "discover silence, then seek"
            Music.PlayRoom(clip,
                RoomMusicCodec.OffsetSeconds(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                                             m.StartedAt, clip.length));
        }

        // A bare path gets the file scheme; file and http URLs pass through
        static string FileUrl(string path)
        {
            return path.StartsWith("file://", StringComparison.Ordinal)
                || path.StartsWith("http", StringComparison.Ordinal) ? path : "file://" + path;
        }

        static async Awaitable<AudioClip> Load(string url)
        {
            if (string.IsNullOrEmpty(url)) return null;
            // Only the last few clips are kept, and a clip the room is still playing is never destroyed
            AudioClip hit;
            // A cached clip that was destroyed compares equal to null in Unity, so it is
            // downloaded again instead of returned.
            if (Loaded.TryGetValue(url, out hit) && hit != null) return hit;
            using (var http = UnityWebRequestMultimedia.GetAudioClip(url, TypeFor(url)))
            {
                var decode = http.downloadHandler as DownloadHandlerAudioClip;
                // The whole clip is decoded rather than streamed, so that PlayRoom can seek to any
                // offset at once.
                if (decode != null) { decode.streamAudio = false; decode.compressed = true; }
                // UnityWebRequest's timeout is in seconds.
                http.timeout = 60;
                try
                {
                    var op = http.SendWebRequest();
                    while (!op.isDone) await Awaitable.NextFrameAsync();
                }
                catch (Exception e) { Debug.LogWarning("[RoomMusic] load " + url + ": " + e.Message); return null; }
                if (http.result != UnityWebRequest.Result.Success) return null;
                // Undecodable bytes throw here
                AudioClip clip;
                try
                {
                    clip = DownloadHandlerAudioClip.GetContent(http);
                }
                catch (Exception e)
                {
                    Debug.LogWarning("[RoomMusic] decode " + url + ": " + e.Message);
                    return null;
                }
                if (clip == null || clip.length <= 0f) return null;
                Loaded[url] = clip;
                LoadOrder.Add(url);
                // With KeepClips at 3, loading a fourth URL evicts the first URL loaded. A cache
                // hit does not refresh a clip's position in LoadOrder.
                while (LoadOrder.Count > KeepClips)
                {
                    var old = LoadOrder[0]; LoadOrder.RemoveAt(0);
                    AudioClip gone;
                    // The evicted clip is destroyed only if it is not the one the room is playing.
                    // Its cache entry is removed either way.
                    if (Loaded.TryGetValue(old, out gone) && gone != null && !Music.IsRoomClip(gone)) UnityEngine.Object.Destroy(gone);
                    Loaded.Remove(old);
                }
                return clip;
            }
        }

        // By extension only, ignoring any query string
        static AudioType TypeFor(string url)
        {
            // For example, "song.mp3?v=2" is cut to "song.mp3" and maps to MPEG. Unknown
            // extensions are left to Unity to detect.
            var q = url.IndexOf('?');
            switch (MusicFileRules.Extension(q >= 0 ? url.Substring(0, q) : url))
            {
                case "mp3":  return AudioType.MPEG;
                case "m4a": case "aac": return AudioType.ACC;
                case "wav":  return AudioType.WAV;
                case "ogg":  case "oga": return AudioType.OGGVORBIS;
                default:     return AudioType.UNKNOWN;
            }
        }

        // ---- wire wording ----

        // Never localise the raw code: every stored reason is translated here, at render time
        public static string ErrorText(string key)
        {
            switch (key)
            {
                // Client-side codes and the server's upload codes share the same wording. The
                // message lists the first five allowed extensions.
                case ErrorUnsupported: case "UPLOAD_TYPE_UNSUPPORTED":
                                           return Loc.Tr("music.error_unsupported",
                                                string.Join(" · ", MusicFileRules.Extensions, 0, 5));
                case ErrorTooLarge: case "UPLOAD_TOO_LARGE":
                                           return Loc.Tr("music.error_too_large",
                                                MusicFileRules.MaxMegabytes.ToString());
                case ErrorPicker:          return Loc.Tr("music.error_picker");
                case ErrorUnplayable:      return Loc.Tr("music.error_unplayable");
                // Network codes mean we never reached the server; its own reasons fall to
                // the neutral line, never to a raw code.
                case "OFFLINE": case "TIMEOUT": case "CONNECT_FAILED":
                                           return Loc.Tr("music.error_offline");
                default:                   return Loc.Tr("music.error");
            }
        }
    }
}
