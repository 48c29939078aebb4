/*
 * Keeps response bodies on disk as root/v1/<owner hash>/<request hash>.kkc. Each file starts with
 * a line holding the magic tag and the fetch time in ticks, then a line with the request path,
 * then the body. Writes go through a temp file, keep a running byte total per owner folder, and
 * evict the least recently touched files when that folder passes its cap. Reads check the header
 * and path and refresh the write time, so eviction order follows use. ClearAll raises the
 * generation, so writes tagged with an older one are refused, and deletes everything under the
 * versioned root.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace Fenverel.Core.Net
{
    /// <summary>
    /// Request-keyed cache for safe read-only API bodies.
    /// </summary>
    public sealed class ResponseCache
    {
        /// <summary>
        /// Becomes the "v1" folder name; the constructor deletes any sibling folder with another
        /// name.
        /// </summary>
        public const int Version = 1;
        /// <summary>
        /// The cap applies to each owner folder separately, since eviction works per folder.
        /// </summary>
        public const long DefaultMaxBytes = 8L * 1024 * 1024;
        /// <summary>
        /// Counted on the UTF-8 bytes of header plus body.
        /// </summary>
        public const int DefaultMaxEntryBytes = 1024 * 1024;

        private const string Magic = "KKC1";
        private const string Extension = ".kkc";
        private static ResponseCache _shared;
        /// <summary>
        /// Supplies the owner id; an exception or an empty result falls back to "anon".
        /// </summary>
        public static Func<string> Owner;

        private readonly string _root;
        private readonly long _maxBytes;
        private readonly int _maxEntryBytes;
        private readonly Func<DateTime> _clock;
        private int _generation;
        /// <summary>
        /// Cached byte totals per owner folder, rebuilt by scanning on a miss. SizeOf drops one
        /// entry and ClearAll drops them all.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, long> _dirBytes = new System.Collections.Generic.Dictionary<string, long>();

        public ResponseCache(string root, long maxBytes = DefaultMaxBytes, int maxEntryBytes = DefaultMaxEntryBytes,
            Func<DateTime> clock = null)
        {
            // All data lives one level below the given root, so a change of format version starts
            // from an empty folder.
            _root = Path.Combine(root, "v" + Version);
            _maxBytes = maxBytes;
            _maxEntryBytes = maxEntryBytes;
            // An injectable clock lets the fetch time and the last-write times be controlled.
            _clock = clock ?? (() => DateTime.UtcNow);
            DeleteOlderVersions(root);
        }

        public static ResponseCache Shared
        {
            get
            {
                // Created lazily on first get, under persistentDataPath/netcache; the setter can
                // replace it.
                if (_shared == null)
                {
                    _shared = new ResponseCache(
                        Path.Combine(Application.persistentDataPath, "netcache"), DefaultMaxBytes, DefaultMaxEntryBytes);
                }
                return _shared;
            }
            set { _shared = value; }
        }

        public int Generation => _generation;

        /// <summary>The signed-in kid's id, or a stable "anon" before we know — shared custodians between sessions
        /// would serve one kid's bytes to another, so every cache access goes through this owner.</summary>
        public static string CurrentOwner()
        {
            string owner = null;
            try { owner = Owner?.Invoke(); }
            catch (Exception) { }
            return !string.IsNullOrEmpty(owner) ? owner : "anon";
        }

        /// <summary>Only request-keyed read bodies are cacheable; auth, manifests, and token paths are not.</summary>
        public static bool Cacheable(string pathAndQuery)
        {
            // Only absolute paths qualify; "items/1" returns false.
            if (string.IsNullOrEmpty(pathAndQuery) || pathAndQuery[0] != '/')
            {
                return false;
            }
            var q = pathAndQuery.IndexOf('?');
            // The query is dropped and the path lowercased, so "/Auth/login?x=1" becomes
            // "/auth/login" and is refused.
            var path = (q >= 0 ? pathAndQuery.Substring(0, q) : pathAndQuery).ToLowerInvariant();
            if (path.StartsWith("/auth", StringComparison.Ordinal)
                || path.StartsWith("/iap", StringComparison.Ordinal)
                || path.StartsWith("/health", StringComparison.Ordinal)
                || path.StartsWith("/app/version", StringComparison.Ordinal)
                || path.StartsWith("/content/manifest", StringComparison.Ordinal)
                || path.StartsWith("/majalis/", StringComparison.Ordinal)
                || path.StartsWith("/game/active", StringComparison.Ordinal))
            {
                return false;
            }
            // These match anywhere in the path, so "/users/token-info" is refused too.
            return !path.Contains("token") && !path.Contains("/search") && !path.Contains("by-code");
        }

        /// <summary>
        /// Uses the current generation, so this overload is never refused as stale.
        /// </summary>
        public bool Write(string owner, string pathAndQuery, string body)
            => Write(owner, pathAndQuery, body, _generation);

        /// <summary>Writes a response captured under <paramref name="generation"/>. A clear usually bumps
        /// Generation first, and the generation check itself runs before the lock — an explicit generation lets
        /// the Api client refuse a stale write that raced a concurrent sign-out.</summary>
        public bool Write(string owner, string pathAndQuery, string body, int generation)
        {
            if (generation != _generation || body == null || !Cacheable(pathAndQuery))
            {
                return false;
            }
            // Newlines in the path become spaces so it fills exactly one header line; TryRead
            // compares against the same replaced form.
            var header = Magic + " " + _clock().Ticks + "\n" + pathAndQuery.Replace('\n', ' ') + "\n";
            var bytes = Encoding.UTF8.GetBytes(header + body);
            if (bytes.Length > _maxEntryBytes)
            {
                return false;
            }
            lock (_dirBytes)
            try
            {
                var ownerDir = OwnerDir(owner);
                Directory.CreateDirectory(ownerDir);
                // The file name is the hash of the full path and query, so repeating a request
                // overwrites its entry.
                var path = Path.Combine(ownerDir, Hash(pathAndQuery) + Extension);
                var tmp = path + ".tmp";
                long replaced = 0;
                if (File.Exists(path))
                {
                    // The old size is taken before overwriting so the running total can subtract
                    // it.
                    replaced = new FileInfo(path).Length;
                }
                var before = DirBytes(ownerDir);
                // The bytes go to a temp file first, so the final name only receives fully written
                // content.
                File.WriteAllBytes(tmp, bytes);
                if (File.Exists(path))
                {
                    try { File.Replace(tmp, path, null); }
                    catch (Exception) { File.Delete(path); File.Move(tmp, path); }
                }
                else
                {
                    File.Move(tmp, path);
                }
                // Eviction sorts by this time, and TryRead refreshes it on each hit.
                File.SetLastWriteTimeUtc(path, _clock());
                // Example: before 7,000,000, replaced 2,000, new 5,000 gives 7,003,000.
                var after = before - replaced + bytes.Length;
                _dirBytes[ownerDir] = after;
                if (after > _maxBytes)
                {
                    Evict(ownerDir);
                }
                return true;
            }
            catch (Exception e)
            {
                Log($"write {pathAndQuery}: {e.Message}");
                return false;
            }
        }

        public bool TryRead(string owner, string pathAndQuery, out Entry entry)
        {
            entry = default;
            if (!Cacheable(pathAndQuery))
            {
                return false;
            }
            try
            {
                var path = Path.Combine(OwnerDir(owner), Hash(pathAndQuery) + Extension);
                if (!File.Exists(path))
                {
                    return false;
                }
                var text = File.ReadAllText(path, Encoding.UTF8);
                var nl = text.IndexOf('\n');
                if (nl < 0)
                {
                    return false;
                }
                var nl2 = text.IndexOf('\n', nl + 1);
                if (nl2 < 0)
                {
                    return false;
                }
                // The first line must split into exactly the magic tag and a tick count, else the
                // read is a miss.
                var first = text.Substring(0, nl).Split(' ');
                if (first.Length != 2 || first[0] != Magic || !long.TryParse(first[1], out var ticks))
                {
                    return false;
                }
                // A stored path that differs from the requested one counts as a miss, even under
                // the same file name.
                if (text.Substring(nl + 1, nl2 - nl - 1) != pathAndQuery.Replace('\n', ' '))
                {
                    return false;
                }
                // The body is everything after the second newline; FetchedAt comes from the stored
                // ticks, not from the file time.
                entry = new Entry(text.Substring(nl2 + 1), new DateTime(ticks, DateTimeKind.Utc));
                // Touching the file marks it as recently used; a failure here still returns the
                // entry.
                try { File.SetLastWriteTimeUtc(path, _clock()); } catch (Exception) { }
                return true;
            }
            catch (Exception e)
            {
                Log($"read {pathAndQuery}: {e.Message}");
                return false;
            }
        }

        /// <summary>Sign-out destroys all cached data and invalidates older workers' writes.</summary>
        public void ClearAll()
        {
            // Bumping first makes writes captured before the clear mismatch even if they finish
            // after the delete.
            _generation++;
            lock (_dirBytes)
            {
                _dirBytes.Clear();
                try
                {
                    if (Directory.Exists(_root))
                    {
                        Directory.Delete(_root, true);
                    }
                }
                catch (Exception e)
                {
                    Log($"clear: {e.Message}");
                }
            }
        }

        public long SizeOf(string owner)
        {
            var dir = OwnerDir(owner);
            lock (_dirBytes)
            {
                // Removing the cached total forces a fresh scan of the folder.
                _dirBytes.Remove(dir);
                return DirBytes(dir);
            }
        }

        public int CountOf(string owner)
        {
            var dir = OwnerDir(owner);
            // Only .kkc files count, so leftover .tmp files are excluded.
            return Directory.Exists(dir) ? Directory.GetFiles(dir, "*" + Extension).Length : 0;
        }

        private string OwnerDir(string owner)
        {
            // Null or empty owners map to "anon"; the folder name is the first 24 hex characters
            // of the owner's hash.
            return Path.Combine(_root, Hash(string.IsNullOrEmpty(owner) ? "anon" : owner).Substring(0, 24));
        }

        private long DirBytes(string dir)
        {
            if (_dirBytes.TryGetValue(dir, out var cached))
            {
                return cached;
            }
            long total = 0;
            if (Directory.Exists(dir))
            {
                foreach (var file in Directory.GetFiles(dir, "*" + Extension))
                {
                    total += new FileInfo(file).Length;
                }
            }
            // The scanned total is cached until a write, eviction or clear changes it.
            _dirBytes[dir] = total;
            return total;
        }

        private void Evict(string dir)
        {
            var files = new System.Collections.Generic.List<FileInfo>();
            long total = 0;
            foreach (var file in Directory.GetFiles(dir, "*" + Extension))
            {
                var info = new FileInfo(file);
                files.Add(info);
                total += info.Length;
            }
            // Oldest write time first, so entries that were neither written nor read recently go
            // first.
            files.Sort((a, b) => a.LastWriteTimeUtc.CompareTo(b.LastWriteTimeUtc));
            // Evicts down to 80% of the cap: with the default 8,388,608 bytes the floor is
            // 6,710,886.
            var floor = _maxBytes * 8 / 10;
            foreach (var file in files)
            {
                if (total <= floor)
                {
                    break;
                }
                try
                {
                    total -= file.Length;
                    file.Delete();
                }
                catch (Exception) { }
            }
            // Stores the reduced total so the next write starts from it without rescanning.
            _dirBytes[dir] = total;
        }

        /// <summary>Removes prior cache format versions on first use of the current root.</summary>
        private static void DeleteOlderVersions(string root)
        {
            try
            {
                if (!Directory.Exists(root))
                {
                    return;
                }
                foreach (var dir in Directory.GetDirectories(root))
                {
                    // Every subfolder of root except "v1" is deleted, whatever its name.
                    if (Path.GetFileName(dir) != "v" + Version)
                    {
                        Directory.Delete(dir, true);
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Returns the SHA-1 of the UTF-8 text as 40 lowercase hex characters.
        /// </summary>
        private static string Hash(string text)
        {
            using (var sha = SHA1.Create())
            {
                var raw = sha.ComputeHash(Encoding.UTF8.GetBytes(text));
                var sb = new StringBuilder(40);
                foreach (var b in raw)
                {
                    sb.Append(b.ToString("x2"));
                }
                return sb.ToString();
            }
        }

        private static void Log(string message)
        {
            Debug.LogWarning($"[ResponseCache] {message}");
        }

        /// <summary>
        /// A cached body with the time it was written.
        /// </summary>
        public readonly struct Entry
        {
            public readonly string Body;
            public readonly DateTime FetchedAt;

            public Entry(string body, DateTime fetchedAt)
            {
                Body = body;
                FetchedAt = fetchedAt;
            }
        }
    }
}
