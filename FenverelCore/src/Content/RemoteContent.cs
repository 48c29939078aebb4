/*
 * Keeps a server-supplied content manifest and its files on the device, and serves the applied
 * manifest's flags, values, rules, catalogs and texts to the game. Init reads the saved manifest
 * and state at startup. CheckNow asks for the manifest with an entity tag, downloads missing files
 * a few at a time, checks their size and SHA-256 off the main thread, loads audio clips, and
 * builds a Pending. That Pending is applied at once, or held for LobbyShown while
 * RemoteAssets.Quiet reports true. All state is static; _generation is the shared token every
 * async worker compares after each await, so a reset or test setup stops older work. Swap is the
 * single place where applied content changes and Changed is raised.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Fenverel.Core.App;
using Fenverel.Core.Json;
using Fenverel.Core.Loc;
using Fenverel.Core.Net;
using UnityEngine;
using UnityEngine.Networking;

namespace Fenverel.Core.Content
{
    /// <summary>
    /// Fetches the content manifest and its files from the server, keeps
    /// them on the device and applies them at a safe moment. What was kept
    /// last time is used at startup, also without a connection.
    /// </summary>
    public static class RemoteContent
    {
        public const string ManifestPath = "/content/manifest";
        public const int DefaultPollSeconds = 120;
        public const int MinPollSeconds = 30;
        public const int MaxPollSeconds = 3600;

        /// <summary>
        /// Prefix for both the manifest request and each asset's Url; ResetStatics puts it back to
        /// ApiConfig.BaseUrl.
        /// </summary>
        public static string BaseUrl { get; set; } = ApiConfig.BaseUrl;

        private const string ManifestFile = "manifest.json";
        private const string StateFile = "state.json";
        private const string FilesDir = "files";
        /// <summary>
        /// Upper bound on file requests in flight at once in Download.
        /// </summary>
        private const int MaxParallel = 3;
        private const int ManifestTimeoutSeconds = 12;
        private const int FileTimeoutSeconds = 60;

        /// <summary>
        /// The applied manifest; never null, because Swap replaces a null manifest with
        /// ContentManifest.Empty.
        /// </summary>
        private static ContentManifest _manifest = ContentManifest.Empty;
        private static string _root;
        /// <summary>
        /// Entity tag of the last committed manifest response; persisted in the state file and sent
        /// back as If-None-Match.
        /// </summary>
        private static string _etag;
        /// <summary>
        /// False when the applied manifest had files missing from disk; CheckNow then sends no tag
        /// so the full manifest is returned.
        /// </summary>
        private static bool _complete = true;
        /// <summary>
        /// Stops CheckNow from overlapping itself; cleared only by the run of the same generation,
        /// or by a reset.
        /// </summary>
        private static bool _fetching;
        private static bool _audioLoading;
        /// <summary>
        /// Keeps a second Prewarm from starting while one is running.
        /// </summary>
        private static bool _warming;
        /// <summary>
        /// Content that was downloaded while RemoteAssets.Quiet was true, held until the next
        /// LobbyShown.
        /// </summary>
        private static Pending _pending;
        /// <summary>
        /// Bumped by ResetStatics and the test setups; every async worker captures it and returns
        /// once it no longer matches.
        /// </summary>
        private static int _generation;
        /// <summary>
        /// Negative infinity makes the first MaybeRefresh always pass its interval test.
        /// </summary>
        private static float _lastCheck = float.NegativeInfinity;

        public static bool Checking => _fetching;

        /// <summary>
        /// Raised whenever the applied content changes, so open screens can
        /// repaint.
        /// </summary>
        public static event Action Changed;

        /// <summary>
        /// SubsystemRegistration runs before the first scene loads in each play session, so statics
        /// left over from an earlier session are cleared even when the editor keeps the domain
        /// loaded.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            _manifest = ContentManifest.Empty;
            _root = null;
            _etag = null;
            _complete = true;
            _fetching = false;
            _audioLoading = false;
            BaseUrl = ApiConfig.BaseUrl;
            _warming = false;
            _pending = null;
            _lastCheck = float.NegativeInfinity;
            // A worker still running from the previous session stops when it
            // sees the generation change.
            _generation++;
            // Drops subscribers left from the previous session so they are not called with new
            // content.
            Changed = null;
        }

        public static ContentManifest Current => _manifest;
        public static string Rev => _manifest.Rev;

        /// <summary>Remote flag, or the built-in value.</summary>
        public static bool Flag(string key, bool fallback = true)
        {
            // A null key or an absent key gives the fallback, which defaults to true.
            return key != null && _manifest.Flags.TryGetValue(key, out var v) ? v : fallback;
        }

        /// <summary>Remote value of the right type, or the built-in one.</summary>
        public static T Value<T>(string key, T fallback)
        {
            // A missing key and a stored null are treated alike and give the fallback.
            if (key == null || !_manifest.Values.TryGetValue(key, out var v) || v == null)
                return fallback;
            // A value already of type T is returned unchanged, so bool and other exact matches
            // need no conversion.
            if (v is T t)
                return t;
            try
            {
                var un = typeof(T);
                if (un == typeof(int) || un == typeof(long) || un == typeof(float) || un == typeof(double))
                {
                    // Only values held as long or double are converted; a string "5" asked for as
                    // int gives the fallback.
                    if (!(v is long) && !(v is double)) return fallback;
                    var n = Convert.ToDouble(v, CultureInfo.InvariantCulture);
                    if (un == typeof(int))
                        return n >= int.MinValue && n <= int.MaxValue ? (T)(object)(int)Math.Round(n) : fallback;
                    if (un == typeof(long)) return (T)(object)(long)Math.Round(n);
                    if (un == typeof(float)) return (T)(object)(float)n;
                    return (T)(object)n;
                }
                // Any other target type that did not match exactly falls through to the fallback.
                return un == typeof(string) ? (v is string s ? (T)(object)s : fallback) : fallback;
            }
            catch (Exception)
            {
                // Any conversion failure also yields the fallback rather than an exception.
                return fallback;
            }
        }

        /// <summary>Remote number inside an accepted range, or the built-in one.</summary>
        public static int Int(string key, int fallback, int min, int max)
        {
            // Out-of-range values fall back, not clamp: with range 30 to 3600 and default 120, a
            // remote 10 gives 120, not 30.
            var v = Value(key, fallback);
            return v >= min && v <= max ? v : fallback;
        }

        /// <summary>Raw remote value, for the rare table that is not a string.</summary>
        public static object Json(string key)
        {
            // Returns the raw object, or null when the key is null or absent.
            return key != null && _manifest.Values.TryGetValue(key, out var v) ? v : null;
        }

        /// <summary>How long a check stays fresh; held to the 30 - 3600 seconds a manifest may carry.</summary>
        public static int PollSeconds => Int("content.pollSeconds", DefaultPollSeconds, MinPollSeconds, MaxPollSeconds);

        /// <summary>The rules of the applied manifest.</summary>
        public static string RulesVersion => _manifest.RulesVersion;
        /// <summary>
        /// Picks the pairs rule table when pairs is true, the solo table otherwise.
        /// </summary>
        public static IReadOnlyDictionary<string, object> Rules(bool pairs) => pairs ? _manifest.RulesPairs : _manifest.RulesSolo;
        public static IReadOnlyList<Dictionary<string, object>> Catalog(string name) => _manifest.Catalog(name);

        /// <summary>
        /// Requires _root, so only valid after Init or a test setup.
        /// </summary>
        private static string FilesPath => Path.Combine(_root, FilesDir);

        /// <summary>Once at startup: use what was kept last time, and prewarm it.</summary>
        public static void Init(string root = null)
        {
            // Without a root, content lives in a content folder under
            // Application.persistentDataPath.
            _root = root ?? Path.Combine(Application.persistentDataPath, "content");
            try
            {
                var path = Path.Combine(_root, ManifestFile);
                // No saved manifest, or one that cannot be parsed, leaves the current state
                // untouched and skips the state file.
                if (!File.Exists(path) || !ContentManifest.TryParse(File.ReadAllText(path), out var m))
                    return;
                // Read before Swap so _complete starts from the saved flag and _etag from the
                // saved tag.
                ReadState();
                var entries = Entries(m, out var missing);
                // A file missing from disk makes the set incomplete even when
                // the saved state said complete, so the next check fetches it
                // again.
                Swap(m, entries, _complete && missing == 0);
                // Both run unawaited. bumpAfter is true because the entries are already applied,
                // so RemoteAssets must be told once their clips exist.
                _ = Prewarm(_generation);
                _ = LoadClips(entries, _generation, bumpAfter: true);
            }
            catch (Exception e)
            {
                // A failure here leaves whatever was applied so far; startup carries on.
                Debug.LogWarning("[Content] boot: " + e.Message);
            }
        }

        /// <summary>
        /// A lobby reached, opened or closed: apply content that was waiting
        /// for a safe moment, refresh when the time is right, and let go of a
        /// version no longer anywhere on screen.
        /// </summary>
        public static void LobbyShown(int oldestScreenVersion)
        {
            try
            {
                // Cleared before Commit, so a Commit that throws is not tried again at the next
                // lobby.
                var p = _pending;
                _pending = null;
                if (p != null) Commit(p);
                // Releases asset versions older than the oldest one any screen still shows.
                RemoteAssets.DestroyRetired(oldestScreenVersion);
                _ = Prewarm(_generation);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Content] lobby: " + e.Message);
            }
            // Outside the try, so a failed commit does not stop the refresh check.
            MaybeRefresh();
        }

        /// <summary>Checks for new content, at most once per <see cref="PollSeconds"/>; never overlaps itself.</summary>
        public static void MaybeRefresh()
        {
            // With PollSeconds 120 and a check started at 100 s, nothing happens at 219.9 s and a
            // check starts at 220 s.
            if (Time.realtimeSinceStartup - _lastCheck >= PollSeconds)
                _ = CheckNow();
        }

        /// <summary>
        /// One request for the manifest. When it is new, its files are
        /// fetched and the state is staged, then applied now or at the next
        /// safe moment. Returns whether new content was staged or applied.
        /// </summary>
        public static async Awaitable<bool> CheckNow()
        {
            // Returning here leaves _lastCheck untouched, so while offline every MaybeRefresh call
            // tries again.
            if (_fetching || _root == null || Connectivity.IsOffline) return false;
            _fetching = true;
            // Set at the start, so a failed check also waits a full interval before the next one.
            _lastCheck = Time.realtimeSinceStartup;
            // Captured once; every await below is followed by a compare against the live
            // generation.
            var g = _generation;
            try
            {
                // An incomplete set sends no tag, so the full manifest comes
                // back and the missing files are fetched again.
                var (code, body, etag) = await FetchManifest(_complete ? (_etag ?? ManifestCheck.ETag(_manifest.Rev)) : null);
                if (g != _generation) return false;

                // An empty revision is passed as null, meaning nothing is kept.
                var kept = string.IsNullOrEmpty(_manifest.Rev) ? null : _manifest.Rev;
                // Only a New answer continues; the kept manifest stays for every other answer.
                var answer = ManifestCheck.Decide(code, body, kept, _complete, out var m);
                // Logged only when the server answered 200 but the body could not be used.
                if (answer == ManifestAnswer.Unreadable && code == 200)
                    Debug.LogWarning("[Content] the manifest could not be read; the kept one stays");
                if (answer != ManifestAnswer.New) return false;

                // Files that fail to download or verify stay off disk, so the Entries count below
                // marks the set incomplete.
                await Download(m, g);
                if (g != _generation) return false;
                var entries = Entries(m, out var missing);
                // Clips are loaded before staging so they are ready when the content is applied;
                // no bump, since Commit's Swap publishes them.
                await LoadClips(entries, g, bumpAfter: false);
                if (g != _generation) return false;

                var p = new Pending { Manifest = m, Entries = entries, Complete = missing == 0, ETag = etag, Body = body };
                // While RemoteAssets.Quiet reports true, the new content waits for the next
                // LobbyShown; otherwise it is applied at once.
                if (RemoteAssets.Quiet())
                    _pending = p;
                else
                    Commit(p);
                return true;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Content] check: " + e.Message);
                return false;
            }
            finally
            {
                // After a generation change the reset already cleared the flag, and a newer
                // CheckNow may hold it, so it is left alone.
                if (g == _generation) _fetching = false;
            }
        }

        private static async Awaitable<(long, string, string)> FetchManifest(string ifNoneMatch)
        {
            using var req = UnityWebRequest.Get(BaseUrl + ManifestPath);
            req.timeout = ManifestTimeoutSeconds;
            req.SetRequestHeader("Accept", "application/json");
            // Tells the server which platform and build is asking.
            var platform = FenverelVersion.Platform;
            if (platform != null)
            {
                req.SetRequestHeader("X-App-Platform", platform);
                req.SetRequestHeader("X-App-Build", FenverelVersion.Reported.ToString(CultureInfo.InvariantCulture));
            }
            if (!string.IsNullOrEmpty(ifNoneMatch))
                req.SetRequestHeader("If-None-Match", ifNoneMatch);
            // Polled once per frame until done.
            var op = req.SendWebRequest();
            while (!op.isDone) await Awaitable.NextFrameAsync();
            // A connection error gives code 0 with no body or tag; other failures return their
            // HTTP status.
            if (req.result == UnityWebRequest.Result.ConnectionError)
                return (0, null, null);
            var code = req.responseCode;
            // The body is read only for 200, so a 304 carries none.
            var body = code == 200 && req.downloadHandler != null ? req.downloadHandler.text : null;
            return (code, body, req.GetResponseHeader("ETag"));
        }

        /// <summary>Switches to the staged state, then keeps its files and forgets the previous set's.</summary>
        private static void Commit(Pending p)
        {
            // Applied before saving, so the game uses new content even if the save fails.
            Swap(p.Manifest, p.Entries, p.Complete);
            _etag = p.ETag;
            // Old files are removed only once the new manifest is saved; after a failed save the
            // saved manifest still names them for the next start.
            if (Save(p.Body)) DeleteOrphans(p.Manifest);
            _ = Prewarm(_generation);
        }

        /// <summary>Decodes the pictures not yet warmed, one per frame, reading their bytes off the main thread.</summary>
        private static async Awaitable Prewarm(int generation)
        {
            // A second call returns at once while a loop is running.
            if (_warming) return;
            _warming = true;
            try
            {
                foreach (var e in RemoteAssets.Unwarmed())
                {
                    // Stops on a generation change or while RemoteAssets.Quiet reports true; what
                    // is left is warmed by a later call from LobbyShown or Commit.
                    if (generation != _generation || RemoteAssets.Quiet()) return;
                    // A file deleted in the meantime reads as null.
                    string p = e.Path;
                    byte[] b = null;
                    // Read on the thread pool; any read error is swallowed and leaves b null.
                    try { b = await Task.Run(() => File.Exists(p) ? File.ReadAllBytes(p) : null); } catch (Exception) { }
                    if (generation != _generation || RemoteAssets.Quiet()) return;
                    RemoteAssets.Warm(e, b);
                    // One picture per frame keeps decoding from stalling a single frame.
                    await Awaitable.NextFrameAsync();
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Content] warm: " + e.Message);
            }
            finally
            {
                // Cleared even on an early return, so the next call can start a fresh pass.
                _warming = false;
            }
        }

        private static string PathOf(ContentAsset a) => Path.Combine(FilesPath, a.FileName);

        /// <summary>The right file, and not an empty one left by a write the power cut short.</summary>
        private static bool OnDisk(ContentAsset a)
        {
            try
            {
                var f = new FileInfo(PathOf(a));
                // A manifest size of zero or less skips the length check: with Bytes 2048 a 0-byte
                // file fails, with Bytes 0 any existing file passes.
                return f.Exists && (a.Bytes <= 0 || f.Length == a.Bytes);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Maps asset keys to entries for files present on disk; each absent file only adds to
        /// missing. A repeated key keeps the later entry.
        /// </summary>
        private static Dictionary<string, RemoteAssets.Entry> Entries(ContentManifest m, out int missing)
        {
            missing = 0;
            var d = new Dictionary<string, RemoteAssets.Entry>(StringComparer.Ordinal);
            foreach (var a in m.Assets)
            {
                if (!OnDisk(a)) { missing++; continue; }
                d[a.Key] = RemoteAssets.EntryFor(a, PathOf(a));
            }
            return d;
        }

        /// <summary>
        /// Fetches the files missing from disk, a few at a time, and checks
        /// each against the manifest off the main thread. A file that passes
        /// is moved into place and is not fetched again.
        /// </summary>
        private static async Awaitable Download(ContentManifest m, int generation)
        {
            // Only files not already valid on disk are queued, so verified files are never fetched
            // twice.
            var queue = new Queue<ContentAsset>();
            foreach (var a in m.Assets)
                if (!OnDisk(a)) queue.Enqueue(a);
            if (queue.Count == 0) return;

            Directory.CreateDirectory(FilesPath);
            // Each active item holds the asset, its request and the .part path it writes to.
            var active = new List<ValueTuple<ContentAsset, UnityWebRequest, string>>();
            var done = new List<ValueTuple<ContentAsset, string>>();
            try
            {
                while (queue.Count > 0 || active.Count > 0)
                {
                    while (active.Count < MaxParallel && queue.Count > 0)
                    {
                        var a = queue.Dequeue();
                        // Downloads go to a .part file, so the final name only ever holds a file
                        // that passed Verify.
                        var part = PathOf(a) + ".part";
                        var req = new UnityWebRequest(BaseUrl + a.Url, "GET");
                        req.downloadHandler = new DownloadHandlerFile(part) { removeFileOnAbort = true };
                        req.timeout = FileTimeoutSeconds;
                        // Not awaited; the loop below polls each request once per frame.
                        req.SendWebRequest();
                        active.Add((a, req, part));
                    }
                    await Awaitable.NextFrameAsync();
                    // On a generation change the finally block aborts every request still active.
                    if (generation != _generation) return;

                    // Walks backward so RemoveAt does not skip the next item.
                    for (var i = active.Count - 1; i >= 0; i--)
                    {
                        var (a, req, part) = active[i];
                        if (!req.isDone)
                        {
                            // A transfer that passes its manifest size is cut off mid-stream. It
                            // is removed from active first so the finally block does not abort it
                            // again.
                            if (req.downloadedBytes > (ulong)a.Bytes)
                            {
                                Debug.LogWarning("[Content] " + a.Key + ": larger than its manifest size");
                                active.RemoveAt(i);
                                req.Abort();
                                req.Dispose();
                                TryDelete(part);
                            }
                            continue;
                        }
                        active.RemoveAt(i);
                        // Success needs both a transport success and status 200.
                        var okFetch = req.result == UnityWebRequest.Result.Success && req.responseCode == 200;
                        if (!okFetch)
                            Debug.LogWarning("[Content] " + a.Key + ": " + (req.error ?? req.responseCode.ToString()));
                        req.Dispose();
                        if (okFetch) done.Add((a, part));
                        else TryDelete(part);
                    }
                }
                if (done.Count == 0) return;
                // Read on the main thread, since it depends on static _root, before work moves to
                // a background thread.
                var files = FilesPath;
                await Awaitable.BackgroundThreadAsync();
                // The error is held and rethrown on the main thread, so CheckNow's catch and
                // finally run there; ExceptionDispatchInfo keeps the original stack trace.
                object error = null;
                try
                {
                    foreach (var (a, part) in done)
                        Verify(a, part, Path.Combine(files, a.FileName));
                }
                catch (Exception e)
                {
                    error = e;
                }
                await Awaitable.MainThreadAsync();
                if (error is Exception ex) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex).Throw();
            }
            finally
            {
                // Requests still running are aborted and their part files
                // deleted, so an interrupted download leaves no partial file.
                foreach (var (_, req, part) in active)
                {
                    req.Abort();
                    req.Dispose();
                    TryDelete(part);
                }
            }
        }

        /// <summary>
        /// The cheap length checks run before hashing, so a wrong-size file is rejected without
        /// reading it through.
        /// </summary>
        private static void Verify(ContentAsset a, string part, string final)
        {
            try
            {
                var f = new FileInfo(part);
                var len = f.Exists ? f.Length : -1;
                // Rejects empty files, files over the per-kind cap, and any size mismatch. The
                // hash is compared as an ordinal string against Sha256Of's lowercase hex, so a
                // manifest hash in uppercase never matches.
                if (len <= 0 || len > ContentManifest.MaxBytes(a.Kind) || len != a.Bytes
                    || Sha256Of(part) != a.Sha256)
                {
                    Debug.LogWarning("[Content] " + a.Key + ": size or sha256 differs from the manifest; not kept");
                    TryDelete(part);
                    return;
                }
                // The old file is deleted first because File.Move fails when the target already
                // exists.
                if (File.Exists(final)) File.Delete(final);
                File.Move(part, final);
            }
            catch (Exception)
            {
                // Any IO error discards the part file; the next Entries pass counts the asset as
                // missing.
                TryDelete(part);
            }
        }

        public static string Sha256Of(string path)
        {
            using (var sha = SHA256.Create())
            using (var fs = File.OpenRead(path))
            {
                var h = sha.ComputeHash(fs);
                var sb = new StringBuilder(64);
                // "x2" writes each byte as two lowercase hex digits, e.g. 10 becomes "0a", giving
                // 64 characters for the 32-byte hash.
                foreach (var b in h) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        private static void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); } catch (Exception) { }
        }

        /// <summary>
        /// Loads clips only for audio entries not yet tried, one after another.
        /// </summary>
        private static async Awaitable LoadClips(Dictionary<string, RemoteAssets.Entry> entries, int generation, bool bumpAfter)
        {
            var all = new List<RemoteAssets.Entry>();
            foreach (var e in entries.Values)
                if (e.Audio && !e.ClipTried) all.Add(e);
            if (all.Count == 0) return;
            _audioLoading = true;
            try
            {
                foreach (var e in all)
                {
                    if (generation != _generation) return;
                    // Marked before the await, so a failed load is not retried and a concurrent
                    // pass over the same entries skips it.
                    e.ClipTried = true;
                    e.Clip = await LoadClip(e);
                }
            }
            finally
            {
                _audioLoading = false;
                // Touch runs only for callers whose entries are already applied, and only if the
                // generation still matches.
                if (bumpAfter && generation == _generation) RemoteAssets.Touch();
            }
        }

        /// <summary>Content downloaded and checked, waiting to be applied.</summary>
        private sealed class Pending
        {
            public ContentManifest Manifest;
            public Dictionary<string, RemoteAssets.Entry> Entries;
            public bool Complete;
            public string ETag;
            /// <summary>
            /// The manifest text exactly as received; Save writes it to disk on commit.
            /// </summary>
            public string Body;
        }

        private static async Awaitable<AudioClip> LoadClip(RemoteAssets.Entry e)
        {
            try
            {
                // The local path is turned into a file URI so UnityWebRequest can read it.
                var url = new Uri(e.Path).AbsoluteUri;
                using (var req = UnityWebRequestMultimedia.GetAudioClip(url, AudioTypeOf(e.Ext)))
                {
                    if (req.downloadHandler is DownloadHandlerAudioClip h)
                    {
                        // Loads the whole clip up front and keeps it compressed in memory.
                        h.streamAudio = false;
                        h.compressed = true;
                    }
                    var op = req.SendWebRequest();
                    while (!op.isDone) await Awaitable.NextFrameAsync();
                    if (req.result != UnityWebRequest.Result.Success) return null;
                    var c = DownloadHandlerAudioClip.GetContent(req);
                    // A clip with no length is treated as a failed load.
                    if (c == null || c.length <= 0) return null;
                    c.name = e.Key;
                    return c;
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[Content] clip " + e.Key + ": " + ex.Message);
                return null;
            }
        }

        public static AudioType AudioTypeOf(string ext)
        {
            // Matching is case-sensitive: "MP3" gives AudioType.UNKNOWN.
            switch (ext)
            {
                case "mp3": return AudioType.MPEG;
                case "ogg": return AudioType.OGGVORBIS;
                case "wav": return AudioType.WAV;
                default: return AudioType.UNKNOWN;
            }
        }

        private static void Swap(ContentManifest m, Dictionary<string, RemoteAssets.Entry> entries, bool complete)
        {
            _manifest = m ?? ContentManifest.Empty;
            _complete = complete;
            // The test setup passes null entries here.
            RemoteAssets.Swap(entries);
            Loc.Loc.SetRemoteTexts(_manifest.TextsAr, _manifest.TextsEn);
            Raise();
        }

        private static void Raise()
        {
            var h = Changed;
            if (h == null) return;
            // Each handler runs in its own try, so one that throws does not stop the rest.
            foreach (Action d in h.GetInvocationList())
            {
                try { d(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        private static bool Save(string manifestText)
        {
            try
            {
                if (_root == null) return false;
                Directory.CreateDirectory(_root);
                // The manifest is written before the state, and any failure makes Save return
                // false.
                WriteAtomic(Path.Combine(_root, ManifestFile), manifestText);
                var state = new Dictionary<string, object>
                {
                    ["etag"] = _etag,
                    ["complete"] = _complete,
                };
                WriteAtomic(Path.Combine(_root, StateFile), Fenverel.Core.Json.Json.Write(state));
                return true;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Content] save: " + e.Message);
                return false;
            }
        }

        private static void ReadState()
        {
            // Defaults apply when the file is missing, unreadable or not an object.
            _etag = null;
            _complete = true;
            try
            {
                var path = Path.Combine(_root, StateFile);
                if (!File.Exists(path) || !Fenverel.Core.Json.Json.TryParse(File.ReadAllText(path), out var v)) return;
                var d = v as Dictionary<string, object>;
                _etag = JsonRead.Str(d, "etag", null);
                _complete = JsonRead.Bool(d, "complete", true);
            }
            catch (Exception) { }
        }

        private static void WriteAtomic(string path, string text)
        {
            // The text goes to a temporary file first, so an interrupted write never leaves a
            // half-written target.
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, text ?? "");
            if (File.Exists(path))
            {
                // If File.Replace fails, the fallback deletes the old file and moves the new one
                // in, briefly leaving no file at the path.
                try { File.Replace(tmp, path, null); }
                catch (Exception) { File.Delete(path); File.Move(tmp, path); }
            }
            else File.Move(tmp, path);
        }

        private static void DeleteOrphans(ContentManifest m)
        {
            try
            {
                if (!Directory.Exists(FilesPath)) return;
                var live = new HashSet<string>(StringComparer.Ordinal);
                foreach (var a in m.Assets) live.Add(a.FileName);
                // Every file in the folder not named by the manifest is deleted, including
                // leftover .part files.
                foreach (var p in Directory.GetFiles(FilesPath))
                {
                    var name = Path.GetFileName(p);
                    if (!live.Contains(name)) TryDelete(p);
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Content] clean-up: " + e.Message);
            }
        }

        /// <summary>Tests: use this state, loading clips from disk for files that exist.</summary>
        public static void UseForTests(ContentManifest m, string root = null)
        {
            // The bump stops any worker from an earlier state.
            _generation++;
            _fetching = false;
            _warming = false;
            _pending = null;
            _root = root;
            _etag = null;
            // Without a manifest and a root there is nothing to look up on disk, so no entries are
            // applied.
            var entries = m != null && root != null ? Entries(m, out _) : new Dictionary<string, RemoteAssets.Entry>(StringComparer.Ordinal);
            Swap(m ?? ContentManifest.Empty, entries, true);
            if (m != null && root != null) _ = LoadClips(entries, _generation, bumpAfter: true);
        }

        public static void InitForTests(string root)
        {
            // Clears the applied content before Init reads from the given root.
            _generation++;
            _fetching = false;
            _warming = false;
            _pending = null;
            Swap(ContentManifest.Empty, null, true);
            Init(root);
        }

        /// <summary>Whether every file of the applied manifest is on disk - see <see cref="Init"/>.</summary>
        public static bool Complete => _complete;

        public static bool LoadingAudio => _audioLoading;
    }
}
