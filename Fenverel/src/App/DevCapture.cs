/*
 * Drives a dev-only capture run from command-line flags, or from KK_ environment variables as a
 * fallback. Attach checks the flags, switches on press tracking and simulated offline state, and
 * adds the component. Start then walks a comma-separated list of route steps, navigating each one
 * and saving a PNG. A step whose path ends in a slash records JPEG frames, a WAV and a sound-cue
 * log instead. After the last step it runs any deferred stress callback and quits. DevOfflineDemo
 * seeds an in-memory guest session and cached answers under a single owner key, so offline screens
 * render populated.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Fenverel.Core.Loc;
using Fenverel.Core.Audio;
using Fenverel.Core.Json;
using Fenverel.Core.Net;
using Fenverel.Shell.Data;
using Unity.Collections;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.App
{
    /// Opens a route and writes the frame to disk. It is how a dev run leaves
    /// evidence behind: it navigates, waits, then shoots. Off unless asked for,
    /// and only in dev builds.
    public sealed class DevCapture : MonoBehaviour
    {
        /// Only in dev builds, and only when a shot, a shot plan or an overlap
        /// audit was asked for.
        public static bool Requested
        {
            get
            {
                return Fenverel.Core.Platform.DevBuild.Allowed &&
                       (Arg("-kk-shot") != null || Arg("-kk-shots") != null
                        || DevOverlapAudit.Requested);
            }
        }

        /// Asks for the walkthrough intro, so capture can reach the first thing
        /// a new player sees.
        public static bool WantsIntro
        {
            get
            {
                return Fenverel.Core.Platform.DevBuild.Allowed &&
                       Array.IndexOf(Environment.GetCommandLineArgs(), "-kk-intro") >= 0;
            }
        }

        /// <summary>
        /// Setup order matters: press tracking and the offline state are in place before the
        /// component's Start coroutine begins navigating. -kk-offline-demo sets simulated offline
        /// again itself, so it works without -kk-offline.
        /// </summary>
        public static void Attach(GameObject host)
        {
            if (!Requested) return;
            // -kk-pressed 1 tracks labelled controls so a shot can show the
            // sunken pose without driving the pointer.
            if (Arg("-kk-pressed") == "1") Fenverel.Core.UI.KkPress.TrackForCapture();
            // -kk-offline shows what the game looks like without a network, the
            // state a player who is actually offline is actually in.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-kk-offline") >= 0)
                Connectivity.Simulate(true);
            // -kk-offline-demo goes further than -kk-offline: it puts a session and a
            // kept answer in place so the money strip, the lobby rooms and the
            // wallet all render as they would for a player who has been here
            // before. A shot of an empty offline screen proves nothing.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-kk-offline-demo") >= 0)
                DevOfflineDemo.Apply();
            // The overlap audit drives its own run; only one driver runs.
            if (!DevOverlapAudit.Requested) host.AddComponent<DevCapture>();
        }

        /// <summary>
        /// A flag's value is the argument right after it; the loop stops one short of the end, so a
        /// trailing flag has no value and falls through to the environment. The first four
        /// characters are dropped for the variable name: "-kk-shot" becomes KK_SHOT. An empty
        /// variable counts as absent and returns null.
        /// </summary>
        private static string Arg(string name)
        {
            string[] a = Environment.GetCommandLineArgs();
            for (int i = 0; i < a.Length - 1; i++) if (a[i] == name) return a[i + 1];
            string env = Environment.GetEnvironmentVariable("KK_" + name.Substring(4).ToUpperInvariant());
            return string.IsNullOrEmpty(env) ? null : env;
        }

        /// <summary>
        /// Sets both the captured frame rate and the timestamp unit in the cue log.
        /// </summary>
        private const int RecordFps = 30;

        /// Capture every frame at 30 fps and let Unity write the game's own
        /// output to disk: each rendered frame becomes a JPEG, and the audio
        /// mixer's output is rendered on the same clock (AudioRenderer) so a
        /// video encoded from these two streams puts the right sound under the
        /// right frame. Unity waits until the file is written, so a long
        /// capture runs slower than real time - which is exactly why it is
        /// deterministic: no dropped frames, and sound that cannot drift.
        private static IEnumerator Record(string dir, float seconds)
        {
            Directory.CreateDirectory(dir);
            // captureFramerate makes Unity hold its clock at 1/fps, so the mixer
            // advances one frame's worth of audio per rendered frame and
            // AudioRenderer hands it back as PCM aligned to that frame.
            Time.captureFramerate = RecordFps;
            // Any speaker mode other than mono is read as two channels, which WriteWav then writes
            // interleaved.
            int channels = AudioSettings.speakerMode == AudioSpeakerMode.Mono ? 1 : 2;
            int rate = AudioSettings.outputSampleRate;
            // Capacity only; the list stays empty until samples arrive, because
            // WriteWav reads samples.Count.
            var pcm = new List<float>(rate * channels * Mathf.CeilToInt(seconds + 1f));
            // No render = no audio track. The recording still has to be a movie,
            // and a silent one is the truth.
            bool audio = AudioRenderer.Start();
            // For example, 2.5 seconds gives ceil(75) = 75 frames, written as f00000.jpg to
            // f00074.jpg.
            int frames = Mathf.CeilToInt(seconds * RecordFps);
            // One line per feedback cue, stamped with its time: the audio track
            // and the picture are recorded as two separate streams, so this is
            // the only thing that ties a sound back to the moment it was played.
            int at = 0;
            var log = new StringBuilder();
            // The lambda reads the captured local `at`, which the loop sets before each yield, so
            // a cue is stamped with its frame index divided by 30; a cue during frame 45 logs 1.5.
            Action<string, float, float> started = (n, v, p) =>
                log.Append(at / (float)RecordFps).Append('\t').Append(n).Append('\t')
                    .Append(v).Append('\t').Append(p).Append('\n');
            Feedback.Started += started;
            for (int i = 0; i < frames; i++)
            {
                at = i;
                // The log is rewritten every 15 frames, half a second of capture, so the cue file
                // is never more than 15 frames behind if the run stops early.
                if (i % 15 == 0)
                    File.WriteAllText(System.IO.Path.Combine(dir, "audio_events.tsv"), log.ToString());
                yield return new WaitForEndOfFrame();
                Texture2D shot = ScreenCapture.CaptureScreenshotAsTexture();
                File.WriteAllBytes(Path.Combine(dir, $"f{i:D5}.jpg"), shot.EncodeToJPG(92));
                Destroy(shot);
                if (!audio) continue;
                // The renderer reports the samples due for the frame just captured; the block
                // holds that count times the channel count, because the samples are interleaved.
                int wanted = AudioRenderer.GetSampleCountForCaptureFrame();
                if (wanted <= 0) continue;
                using (var block = new NativeArray<float>(wanted * channels, Allocator.Persistent, NativeArrayOptions.UninitializedMemory))
                    if (AudioRenderer.Render(block))
                        for (int s = 0; s < block.Length; s++)
                            pcm.Add(block[s]);
            }
            // Stopping the renderer and unhooking the cue handler come before the clock is freed,
            // so no cue or audio lands after the last frame.
            if (audio) AudioRenderer.Stop();
            Feedback.Started -= started;
            File.WriteAllText(Path.Combine(dir, "audio_events.tsv"), log.ToString());
            Time.captureFramerate = 0;
            // With no audio, or no samples ever rendered, no WAV file is written at all.
            if (pcm.Count > 0) WriteWav(Path.Combine(dir, "audio.wav"), pcm, channels, rate);
            Debug.Log($"[DevCapture] recorded {frames} frames ({pcm.Count / Mathf.Max(1, channels)} audio samples at {rate} Hz) to {dir}");
        }

        /// <summary>
        /// Writes a 44-byte canonical PCM header followed by 16-bit samples, so each sample takes 2
        /// bytes. For example, 48000 Hz stereo gives a byte rate of 192000 and a block align of 4.
        /// </summary>
        private static void WriteWav(string path, List<float> samples, int channels, int rate)
        {
            using var w = new BinaryWriter(File.Create(path));
            int dataBytes = samples.Count * 2;
            w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + dataBytes);
            w.Write(Encoding.ASCII.GetBytes("WAVEfmt ")); w.Write(16); w.Write((short)1);
            w.Write((short)channels); w.Write(rate); w.Write(rate * channels * 2);
            w.Write((short)(channels * 2)); w.Write((short)16);
            w.Write(Encoding.ASCII.GetBytes("data")); w.Write(dataBytes);
            // Samples are scaled by 32767 and clamped: 1.0 becomes 32767, and an overshoot of -1.2
            // (-39320) clamps to -32768.
            foreach (float s in samples) w.Write((short)Mathf.Clamp(Mathf.RoundToInt(s * 32767f), -32768, 32767));
        }

        private IEnumerator Start()
        {
            // Hides the on-screen developer console so it cannot appear in a shot.
            Debug.developerConsoleEnabled = false;
            Debug.developerConsoleVisible = false;
            // Uses the invariant culture so "2.5" parses the same on any machine locale; if the
            // value is missing or unparseable, the wait is 2.5 seconds.
            float wait = float.TryParse(Arg("-kk-wait"), NumberStyles.Float,
                CultureInfo.InvariantCulture, out float w) ? w : 2.5f;
            // Without -kk-shots, a single step is built from -kk-route (default splash) and the
            // -kk-shot path.
            string steps = Arg("-kk-shots") ?? (Arg("-kk-route") ?? "splash") + ":" + Arg("-kk-shot");
            // Only "en" selects English; any other value, or none, selects Arabic.
            FenverelApp.Instance.ApplyLanguage(Arg("-kk-lang") == "en" ? AppLanguage.English : AppLanguage.Arabic);

            // The stress callback is held until every step has run, just before quitting.
            Action defer = null;
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-kk-stress") >= 0)
                defer = DevOverlapAudit.Stress(Arg("-kk-lang") == "en");

            // Capture must run after views settle; a fixed wait is the simple, honest baseline.
            yield return new WaitForSeconds(0.5f);
            string[] list = steps.Split(',');
            for (int i = 0; i < list.Length; i++)
            {
                int colon = list[i].LastIndexOf(':');
                string name = list[i].Substring(0, colon);
                string path = list[i].Substring(colon + 1);
                // Prefixes are stripped in a fixed order, so ">" must come before "~".
                bool replace = name.StartsWith(">");
                if (replace) name = name.Substring(1);
                bool recursive = name.StartsWith("~");
                if (recursive) name = name.Substring(1);
                // The per-step wait defaults to -kk-wait. A failed parse of "@x" leaves nav at 0,
                // because float.TryParse sets its out value to zero on failure.
                float nav = wait;
                int at = name.IndexOf('@');
                if (at >= 0)
                {
                    float.TryParse(name.Substring(at + 1), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out nav);
                    name = name.Substring(0, at);
                }
                // "boot" captures whatever is on screen without navigating. An unknown route is
                // logged, but the capture still happens on the current screen.
                var target = name == "boot" ? null : AppRoutes.Named(name);
                if (name == "boot") Debug.Log("[DevCapture] boot step (no navigation)");
                else if (target == null) Debug.LogError("[DevCapture] unknown route " + name);
                else if (replace) FenverelApp.Instance.Router.Push(target);
                else FenverelApp.Instance.Router.Reset(target);
                // A trailing slash marks a directory, so the step records for nav seconds instead
                // of waiting, and takes no still.
                if (path.EndsWith("/"))
                {
                    yield return Record(Path.GetFullPath(path), nav);
                    continue;
                }
                yield return new WaitForSeconds(nav);
                // Every KkScroll in the top view is scrolled to its end; the extra 0.3 seconds
                // gives the scroll time to settle before the shot.
                if (recursive)
                {
                    var top = FenverelApp.Instance.Router.Top;
                    if (top != null)
                        top.Root.Query<Tournaments.KkScroll>().ForEach(s => s.ScrollToEnd());
                    yield return new WaitForSeconds(0.3f);
                }
                // The output folder is created first so WriteAllBytes does not fail on a fresh
                // path.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)) ?? ".");
                bool pressed = Arg("-kk-pressed") == "1";
                if (pressed)
                {
                    // Show every labelled control in its sunken pose. The frame has to
                    // be drawn while still held, then released.
                    Fenverel.Core.UI.KkPress.DebugFlashAll(0.55f);
                    // Yields one frame so the held pose is drawn before the end-of-frame capture.
                    yield return null;
                }
                yield return new WaitForEndOfFrame();
                Texture2D shot = ScreenCapture.CaptureScreenshotAsTexture();
                // Passing 0 releases the held pose right after the shot is taken.
                if (pressed) Fenverel.Core.UI.KkPress.DebugFlashAll(0);
                File.WriteAllBytes(Path.GetFullPath(path), shot.EncodeToPNG());
                Destroy(shot);
                Debug.Log($"[DevCapture] wrote {path}");
                path = null;
            }
            list = null;
            if (defer != null) defer();
            Application.Quit();
        }
    }

    /// Puts a guest session and kept answers in place so the offline screens
    /// render as they would for a player who has been here before.
    public static class DevOfflineDemo
    {
        /// <summary>
        /// A single key shared by the session, the cache owner and every seeded entry, so cached
        /// reads for this owner find the seeds.
        /// </summary>
        private const string Owner = "dev-offline-demo";

        public static void Apply()
        {
            // Session and tokens live only in memory, so the demo leaves no stored login behind.
            Session.UseInMemory(Owner, AuthMethod.Guest, remote: true);
            Tokens.UseInMemory("dev-offline", "dev-offline");

            // The cache sits in its own temp folder, capped at 8 MiB in total and 1 MiB per entry.
            var cache = new ResponseCache(System.IO.Path.Combine(Application.temporaryCachePath, "kk-offline-demo"),
                maxBytes: 8L * 1024 * 1024, maxEntryBytes: 1024 * 1024);
            // Clearing first drops entries left by an earlier run, so each run starts from the
            // same seeds.
            cache.ClearAll();
            ResponseCache.Shared = cache;
            // Installed as the shared cache, with an owner resolver that always returns the demo
            // key.
            ResponseCache.Owner = () => Owner;

            // Seed what the in-game money/rooms reads would have fetched while online.
            string roomsKey = Api.WithQuery("/rooms", new Dictionary<string, object>
            {
                {"limit", 50}, {"offset", 0}, {"game", "all"}, {"mode", "all"}
            });
            // A cached read only hits this seed if its key is built with the same path and query
            // values.
            cache.Write(Owner, roomsKey, Json.Write(new Dictionary<string, object> { { "rooms", Rooms() } }));
            cache.Write(Owner, "/wallet/me", "{\"coins\":12450,\"gems\":320}");

            // Offline is set after seeding, so the cache is already populated when offline state
            // takes effect.
            Connectivity.Simulate(true);
            Debug.Log("[DevCapture] offline demo: session in memory, kept answers seeded, offline");

            // A connection that goes away while the screen is up is not the same thing
            // as one that was never there, so a live action can be refused later too.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-kk-offline-refuse") >= 0)
                RefuseLater();
        }

        /// After the screen has settled, marks user input and tries the daily
        /// reward claim, which fails while offline, and logs the failure.
        private static async Awaitable RefuseLater()
        {
            // Apply does not await this method, so the claim fires about 2.2 seconds later while
            // capture carries on.
            await Awaitable.WaitForSecondsAsync(2.2f);
            Connectivity.NoteUserInput();
            // With simulated offline state, the post is expected to come back as a failure, and
            // its Failure and Key are logged.
            var claim = await Api.Post("/progress/daily-reward/claim", null);
            Debug.Log($"[DevCapture] offline action → {claim.Failure} {claim.Key}");
        }

        private static List<object> Rooms()
        {
            var list = new List<object>();
            // Every room gets a 15-second turn, solo mode, and a host id made of its room id plus
            // "-host".
            void Add(string id, string name, string host, string avatar, int seats, int occupied,
                   int fee, string game, bool priv = false) => list.Add(new Dictionary<string, object>
            {
                { "id", id }, { "name", name }, { "seats", seats }, { "occupied", occupied },
                { "fee", fee }, { "privacy", priv ? "private" : "public" }, { "turnSeconds", 15 },
                { "game", game }, { "mode", "solo" }, { "hostUserId", id + "-host" },
                { "host", new Dictionary<string, object> { { "name", host }, { "avatarId", avatar } } }
            });
            // The five rooms cover partly filled rooms, a full room (4 of 4), a free room (fee 0),
            // a private room, and two game values.
            Add("r1", "مجلس الشباب", "خالد", "khaled", 4, 3, 500, "fenverel");
            Add("r2", "سهرة الخميس", "ريم", "reem", 5, 2, 1000, "fenverel");
            Add("r3", "بنت السبيت · الرياض", "فهد", "fahd", 4, 1, 0, "bint");
            Add("r4", "تحدّي الأبطال", "سارة", "sara", 6, 5, 2000, "fenverel", priv: true);
            Add("r5", "دوري الجمعة", "عبدالرحمن", "salman", 4, 4, 250, "fenverel");
            return list;
        }
    }
}
