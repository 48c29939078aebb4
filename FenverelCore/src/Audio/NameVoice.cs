/*
 * Turns a player's display name into a trimmed, levelled AudioClip without ever blocking the
 * caller. Text reduces a name to a cache key. Cached and Prefetch look that key up in memory and,
 * on a miss, Ask puts it on one shared queue that a single Pump loop drains one lookup at a time.
 * Load tries a bundled clip named by the key's SHA-1, then an MP3 under persistent data, then the
 * server, and every result passes through Process before Keep stores it under a
 * least-recently-used bound. Keys that produce no clip get a retry time, and Ask ignores them
 * until that time passes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Fenverel.Core.App;
using Fenverel.Core.Net;
using Fenverel.Core.UI;
using UnityEngine;
using UnityEngine.Networking;

namespace Fenverel.Core.Audio
{
    /// <summary>
    /// Every player's name as spoken narration. A name is looked up as a bundled clip first, then in the device
    /// cache, then with one server lookup. Each clip is trimmed and levelled against the shipped narration.
    /// </summary>
    public static class NameVoice
    {
        /// <summary>
        /// Longer speakable names are cut to this many characters and then re-trimmed, so neither
        /// the cache key nor the request text ever exceeds it.
        /// </summary>
        public const int MaxChars = 30;
        public const float GapAfterName = 0.1f;
        public const double MissSeconds = 120;   // a name the server has no voice for
        public const double FailSeconds = 60;    // offline, transport error, or a file that did not decode
        public const int TimeoutSeconds = 10;
        public const int KeepClips = 48;         // decoded clips held at once; names on the table are kept beyond this

        // Levelled against the shipped name samples rather than left to whatever level the model happened to speak at.
        public const string ReferenceClip = "vo_two_left";
        /// <summary>
        /// Put before the 40 hex digits of the key's SHA-1 to form the name of a bundled clip.
        /// </summary>
        public const string BundledPrefix = "vn_";

        /// <summary>
        /// Decoded clips by key; a stored null is treated as absent everywhere this map is read.
        /// </summary>
        private static readonly Dictionary<string, AudioClip> Clips = new Dictionary<string, AudioClip>(StringComparer.Ordinal);
        /// <summary>
        /// Keys from least to most recently stored: Keep moves a key to the end, and eviction works
        /// from the front.
        /// </summary>
        private static readonly List<string> Order = new List<string>();
        /// <summary>
        /// Earliest realtime at which a key that produced no clip may be asked for again.
        /// </summary>
        private static readonly Dictionary<string, double> RetryAt = new Dictionary<string, double>(StringComparer.Ordinal);
        /// <summary>
        /// Keys waiting in Pending or being loaded, so the same key is never queued twice.
        /// </summary>
        private static readonly HashSet<string> Queued = new HashSet<string>(StringComparer.Ordinal);
        private static readonly Queue<string> Pending = new Queue<string>();
        /// <summary>
        /// Keys named by the last Prefetch; eviction skips them.
        /// </summary>
        private static readonly HashSet<string> Table = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Keys whose clip this class created and must destroy itself; clips from Remember and
        /// unprocessed bundled clips are never in it.
        /// </summary>
        private static readonly HashSet<string> Owned = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// True while a Pump loop runs, so only one loop ever drains the queue.
        /// </summary>
        private static bool _pumping;
        /// <summary>
        /// Cached reference level; any value not above zero means it has not been measured yet.
        /// </summary>
        private static float _referenceRms = -1f;

        /// <summary>
        /// Runs at subsystem registration, so a play session that starts without a domain reload
        /// still begins with empty caches and no pump marked as running.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Clips.Clear();
            Order.Clear();
            RetryAt.Clear();
            Queued.Clear();
            Pending.Clear();
            Table.Clear();
            Owned.Clear();
            _pumping = false;
            _referenceRms = -1f;
        }

        // -------- naming

        /// <summary>The speakable, cacheable name: Announcer's squeeze, wire length, and a letter. Null means no clip for it.</summary>
        public static string Text(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // "Player3041" is what a name arrives as when nobody ever chose one: reading it aloud adds no information, and
            // fetching it would be a wasted lookup.
            if (IsGenerated(name.Trim())) return null;
            // Announcer's squeezing runs on the untrimmed name; only the generated-name check uses
            // the trimmed form.
            var squeezed = Announcer.SpeakableName(name);
            // Example: a 34-character squeezed name keeps its first 30 characters, then loses any
            // trailing space the cut exposed.
            if (squeezed.Length > MaxChars) squeezed = squeezed.Substring(0, MaxChars).Trim();
            if (squeezed.Length == 0) return null;

            // A name made only of digits, spaces or symbols has nothing to say, so it gets no key.
            bool letter = false;
            foreach (var c in squeezed)
            {
                if (char.IsLetter(c))
                {
                    letter = true;
                    break;
                }
            }

            return letter ? squeezed : null;
        }

        private static bool IsGenerated(string s)
        {
            // Matches exactly Player followed by four ASCII digits: Player3041 counts as
            // generated, while Player304 and Player30412 do not.
            if (s.Length != 10 || !s.StartsWith("Player", StringComparison.Ordinal)) return false;
            for (var i = 6; i < 10; i++)
                if (s[i] < '0' || s[i] > '9') return false;
            return true;
        }

        /// <summary>
        /// Lower-case hex of the UTF-8 SHA-1, always 40 characters; null hashes the same as an
        /// empty string. The result names the bundled clip, the cache file and the created clip.
        /// </summary>
        public static string Sha1(string text)
        {
            using (var sha = SHA1.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? ""));
                var sb = new StringBuilder(40);
                foreach (var b in hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        // -------- lookup: never drags anything in line, never announces one

        /// <summary>The clip for a display name when we already hold it. Never blocks, never speaks; a miss queues a lookup.</summary>
        public static AudioClip Cached(string displayName)
        {
            var key = Text(displayName);
            if (key == null) return null;

            // A stored null counts as a miss and falls through to Ask.
            if (Clips.TryGetValue(key, out var clip) && clip != null) return clip;

            Ask(key);
            // A displayed name on an unknown device gets one server lookup spread over frames, never a burst on frame one.
            if (!_pumping && Pending.Count > 0) Pump();
            // Every miss returns null, so the caller must ask again later; the clip is only there
            // once Pump has stored it.
            return null;
        }

        /// <summary>Prefetch for the names a room is about to show: a table calls this once, not on
        /// every repaint, and a room of twelve never fires twelve requests on one frame.</summary>
        public static void Prefetch(IEnumerable<string> displayNames)
        {
            if (displayNames == null) return;
            // Table is replaced rather than extended, so names from the previous room lose their
            // protection from eviction.
            Table.Clear();
            foreach (var name in displayNames)
            {
                var key = Text(name);
                if (key == null) continue;
                Table.Add(key);
                Ask(key);
            }
            if (!_pumping && Pending.Count > 0) Pump();
        }

        private static void Ask(string text)
        {
            // Skips keys that are already held or already queued, and keys still inside their
            // retry window.
            if ((Clips.TryGetValue(text, out var have) && have != null) || Queued.Contains(text)) return;
            if (RetryAt.TryGetValue(text, out var after) && Now < after) return;
            Queued.Add(text);
            Pending.Enqueue(text);
        }

        /// <summary>A name we already voice needs no lookup at all: its clip goes straight into the cache.</summary>
        public static void Remember(string displayName, AudioClip clip)
        {
            var key = Text(displayName);
            if (key == null || clip == null) return;
            // owned is false because the caller keeps ownership, so neither Keep nor eviction ever
            // destroys this clip.
            Keep(key, clip, owned: false);
        }

        /// <summary>
        /// Unscaled real time, so retry windows keep running while the game is paused or its time
        /// scale changes.
        /// </summary>
        private static double Now => Time.realtimeSinceStartupAsDouble;

        public static void ClearForTests() => ResetStatics();

        // -------- the queue: one lookup at a time, behind everything else

        private static async void Pump()
        {
            // Set before the first await, so a call to Cached or Prefetch during a lookup does not
            // start a second loop.
            _pumping = true;
            try
            {
                while (Pending.Count > 0)
                {
                    // Keys enqueued while this loop is awaiting are picked up by the same loop.
                    var text = Pending.Dequeue();
                    AudioClip clip = null;
                    var owned = false;
                    var backoff = MissSeconds;
                    try
                    {
                        (clip, owned, backoff) = await Load(text);
                    }
                    catch (Exception e)
                    {
                        Debug.LogWarning("[NameVoice] " + e.Message);
                        // A load that throws counts as a failure and is retried after the shorter
                        // interval.
                        backoff = FailSeconds;
                    }

                    // Removed from Queued before the outcome is stored; after a failure, Ask can
                    // only queue the key again once RetryAt allows it.
                    Queued.Remove(text);
                    if (clip != null)
                    {
                        // A success clears any earlier back-off.
                        RetryAt.Remove(text);
                        Keep(text, clip, owned);
                    }
                    else
                    {
                        // Example: a 404 at time 500 blocks Ask for this key until 620, and an
                        // offline result until 560.
                        RetryAt[text] = Now + backoff;
                    }
                    clip = null;
                }
            }
            finally
            {
                _pumping = false;
            }
        }

        private static void Keep(string text, AudioClip clip, bool owned)
        {
            // A replaced clip is destroyed only when we made it: a bundled clip belongs to the asset cache.
            if (Clips.TryGetValue(text, out var old) && old != null && old != clip && Owned.Contains(text))
                UnityEngine.Object.Destroy(old);
            Clips[text] = clip;
            if (owned) Owned.Add(text);
            else Owned.Remove(text);

            // Removing and then adding moves the key to the most-recent end.
            Order.Remove(text);
            Order.Add(text);
            var guard = 0;
            // guard indexes the first entry not yet known to be protected. Once guard reaches the
            // count, every remaining entry is protected and the cache may stay above KeepClips.
            while (Order.Count > KeepClips && guard < Order.Count)
            {
                // Example: with KeepClips 48 and 49 entries whose first two are on the table,
                // guard advances to 2, Order[2] is evicted, and 48 remain.
                var victim = Order[guard];
                if (Table.Contains(victim) || victim == text)
                {
                    // Never evict a face the room is still showing, and never the name that just arrived.
                    guard++;
                    continue;
                }

                Order.RemoveAt(guard);
                // Only clips this class made are destroyed; any other clip is just dropped from
                // the map.
                if (Owned.Remove(victim) && Clips.TryGetValue(victim, out var evicted) && evicted != null)
                    UnityEngine.Object.Destroy(evicted);
                Clips.Remove(victim);
            }
        }

        /// <summary>Bundled clip, then the device cache, then one server call. Returns (clip, ownedByUs, backoffSeconds) - owned only when we made the clip, because a bundled clip belongs to the asset cache and must never be destroyed.</summary>
        private static async Awaitable<(AudioClip clip, bool owned, double backoff)> Load(string text)
        {
            var sha = Sha1(text);

            // A bundled clip is used before anything is read from disk or the network.
            var pack = KkUi.Assets;
            // Goes through the pack's Clip, so a server-served clip of that name is preferred over
            // the bundled one.
            var bundled = pack != null ? pack.Clip(BundledPrefix + sha) : null;
            if (bundled != null)
            {
                // When Process cannot read or trim the clip it returns the original, which stays
                // unowned; a new copy is owned.
                var processed = Process(bundled, text);
                return (processed, processed != bundled, MissSeconds);
            }

            var file = CachePath(sha);
            if (File.Exists(file))
            {
                // Decode returns null for a file that fails or decodes empty; that file is then
                // removed and Load falls through to the server.
                var cached = await Decode(file, text);
                if (cached != null) return (cached, true, MissSeconds);
                TryDelete(file);
            }

            // Offline is a failure, not a miss: it is retried after the shorter interval.
            if (Connectivity.IsOffline) return (null, false, FailSeconds);

            // The key is escaped for the query string; ApiConfig.BaseUrl supplies the host.
            var url = ApiConfig.BaseUrl + "/voice/names?text=" + Uri.EscapeDataString(text);
            using (var req = UnityWebRequest.Get(url))
            {
                req.timeout = TimeoutSeconds;
                // Attaches whatever certificate handler HttpBypass returns for the current clock;
                // when it returns null, the request keeps its default handling.
                var pinned = HttpBypass.HandlerFor(Connectivity.ClockNow);
                if (pinned != null) req.certificateHandler = pinned;
                // Polled once per frame instead of being awaited directly, so the game runs
                // between checks.
                var op = req.SendWebRequest();
                while (!op.isDone) await Awaitable.NextFrameAsync();

                // A 404 means the server has no voice for this name, so it gets the long back-off.
                if (req.responseCode == 404) return (null, false, MissSeconds);
                // Any other non-200 status or transport failure, including the timeout, gets the
                // shorter back-off.
                if (req.result != UnityWebRequest.Result.Success || req.responseCode != 200)
                    return (null, false, FailSeconds);

                var bytes = req.downloadHandler.data;
                if (bytes == null || bytes.Length == 0) return (null, false, FailSeconds);

                Directory.CreateDirectory(Path.GetDirectoryName(file));
                // Written to a .part file and then moved into place, so the cache name only ever
                // holds a file whose write has finished.
                var temp = file + ".part";
                File.WriteAllBytes(temp, bytes);
                if (File.Exists(file)) File.Delete(file);
                File.Move(temp, file);
            }

            // A freshly written file goes through the same Decode as a cached one.
            var decoded = await Decode(file, text);
            return decoded != null
                ? (decoded, true, MissSeconds)
                : (null, false, FailSeconds);
        }

        /// <summary>
        /// One MP3 per key, in a name_voices folder under persistent data, named by the
        /// 40-character hash.
        /// </summary>
        public static string CachePath(string sha) =>
            Path.Combine(Application.persistentDataPath, "name_voices", sha + ".mp3");

        /// <summary>Decodes a cached MP3 through DownloadHandlerAudioClip, not streamed and not compressed, and
        /// hands back the processed copy; the decoded original is destroyed when a copy was made.</summary>
        private static async Awaitable<AudioClip> Decode(string path, string text)
        {
            // UnityWebRequest needs a file URI, so the local path is turned into one.
            var url = new Uri(path).AbsoluteUri;
            using (var req = UnityWebRequestMultimedia.GetAudioClip(url, AudioType.MPEG))
            {
                if (req.downloadHandler is DownloadHandlerAudioClip handler)
                {
                    // Decoded fully into memory as raw samples, so Process can read them with
                    // GetData.
                    handler.streamAudio = false;
                    handler.compressed = false;
                }

                var op = req.SendWebRequest();
                while (!op.isDone) await Awaitable.NextFrameAsync();

                if (req.result != UnityWebRequest.Result.Success) return null;
                var decoded = DownloadHandlerAudioClip.GetContent(req);
                if (decoded == null || decoded.length <= 0f) return null;
                var processed = Process(decoded, text);
                // The original is destroyed only when Process made a copy; otherwise the original
                // itself is returned.
                if (processed != decoded) UnityEngine.Object.Destroy(decoded);
                return processed;
            }
        }

        private static void TryDelete(string path)
        {
            // A failed delete is ignored, so Load still goes on to the server lookup.
            try { File.Delete(path); } catch (Exception) { }
        }

        /// <summary>Trims the model's silence and levels the voice against the narration we ship. Unreadable samples come back untouched.</summary>
        private static AudioClip Process(AudioClip source, string text)
        {
            // Samples are interleaved, so the buffer holds the frame count times the channel
            // count.
            var channels = Mathf.Max(1, source.channels);
            var samples = new float[source.samples * channels];
            if (samples.Length == 0 || !source.GetData(samples, 0)) return source;

            // start and end fall on whole frames, so the length divides evenly into frames below.
            var (start, end) = NameVoiceAudio.Trim(samples, channels, source.frequency);
            if (end <= start) return source;

            var gain = NameVoiceAudio.Gain(samples, start, end, ReferenceRms());
            var length = end - start;
            var trimmed = new float[length];
            for (var i = 0; i < length; i++) trimmed[i] = samples[start + i] * gain;

            // Example: a stereo trim of 17640 samples makes a clip of 8820 frames, 0.2 seconds at
            // 44100 Hz.
            var clip = AudioClip.Create("name_" + Sha1(text), length / channels, channels, source.frequency, false);
            clip.SetData(trimmed, 0);
            return clip;
        }

        /// <summary>The level the shipped narration plays at, measured once off the bundled reference clip.</summary>
        private static float ReferenceRms()
        {
            // Measured once; every later call returns the stored level.
            if (_referenceRms > 0f) return _referenceRms;
            // Stored before the read, so a missing or unreadable reference leaves DefaultRms in
            // place for the rest of the session.
            _referenceRms = NameVoiceAudio.DefaultRms;

            var assets = KkUi.Assets;
            var clip = assets != null ? assets.BundledClip(ReferenceClip) : null;
            if (clip == null) return _referenceRms;

            var channels = Mathf.Max(1, clip.channels);
            var samples = new float[clip.samples * channels];
            if (samples.Length == 0 || !clip.GetData(samples, 0)) return _referenceRms;

            var (start, end) = NameVoiceAudio.Trim(samples, channels, clip.frequency);
            var rms = NameVoiceAudio.Rms(samples, start, end);
            // A reference level at or below 0.001 is treated as unreadable, and the default is
            // kept.
            if (rms > 0.001f) _referenceRms = rms;
            return _referenceRms;
        }
    }

    /// <summary>The arithmetic behind making cloned names sit with the shipped narration, held apart from Unity so it stays testable.</summary>
    public static class NameVoiceAudio
    {
        public const float SilenceDb = -45f;     // below this level a sample counts as silence
        public const float PadSeconds = 0.02f;   // a whisper of breath around the word, so consecutive names do not run into one another
        public const float MinGain = 0.5f;       // a loud model take is brought down toward the narration's level...
        public const float MaxGain = 4f;         // ...and a quiet one is never raised so far that room noise or an audible tail rides up with the voice
        public const float PeakCeiling = 0.95f;  // gain never pushes the loudest sample into clipping
        public const float DefaultRms = 0.12f;   // used only when the shipped reference clip cannot be read

        /// <summary>Sample range that is speech: first to last sample above the silence threshold, padded by a hair. Empty when the clip holds no speech at all.</summary>
        public static (int start, int end) Trim(float[] samples, int channels, int frequency)
        {
            if (samples == null || samples.Length == 0) return (0, 0);
            channels = Math.Max(1, channels);

            // -45 dB as a linear amplitude: 10^(-45/20), about 0.0056.
            var threshold = Mathf.Pow(10f, SilenceDb / 20f);
            var first = -1;
            var last = -1;
            // Every interleaved sample is scanned, so speech on any single channel counts.
            for (var i = 0; i < samples.Length; i++)
            {
                if (Math.Abs(samples[i]) < threshold) continue;
                if (first < 0) first = i;
                last = i;
            }
            if (first < 0) return (0, 0);

            // Padding in samples: at 44100 Hz in stereo, 0.02 s is 882 frames, or 1764 samples.
            var pad = Mathf.RoundToInt(PadSeconds * Math.Max(1, frequency)) * channels;
            // Frames stay whole: a speech sample on the last frame of the clip must not leave half a frame behind.
            var start = Math.Max(0, first / channels * channels - pad);
            // Example in stereo: a first speech sample at 5 rounds down to frame start 4, and a
            // last at 7 ends after its frame at 8, before padding; both ends are clamped to the
            // buffer.
            var end = Math.Min(samples.Length, (last / channels + 1) * channels + pad);
            return (start, end);
        }

        /// <summary>Root-mean-square level of the sample range, zero for an empty range.</summary>
        public static float Rms(float[] samples, int start, int end)
        {
            if (samples == null || end <= start) return 0f;
            double sum = 0;
            for (var i = start; i < end; i++) sum += (double)samples[i] * samples[i];
            // Summed in double so long clips do not lose precision.
            return (float)Math.Sqrt(sum / (end - start));
        }

        /// <summary>How much to scale a range toward the target level, clamped both ways, and never far enough that its loudest sample would clip.</summary>
        public static float Gain(float[] samples, int start, int end, float targetRms)
        {
            var rms = Rms(samples, start, end);
            // A silent range or a non-positive target leaves the level unchanged.
            if (rms <= 0f || targetRms <= 0f) return 1f;

            var gain = Mathf.Clamp(targetRms / rms, MinGain, MaxGain);
            float peak = 0;
            for (var i = start; i < end; i++) peak = Math.Max(peak, Math.Abs(samples[i]));
            // Example: rms 0.06 aimed at 0.12 asks for a gain of 2, but a peak of 0.6 would then
            // reach 1.2, so gain drops to 0.95/0.6, about 1.58. A peak above 1.9 pushes gain below
            // MinGain.
            if (peak > 0f && peak * gain > PeakCeiling) gain = PeakCeiling / peak;
            return gain;
        }
    }
}
