/*
 * Holds the content cache as a map from key to entry and hands out decoded textures, sprites and
 * clips from it, decoding images lazily on first ask or ahead of time through Unwarmed and Warm.
 * Swap replaces the whole map at once and bumps Version. Objects from entries that do not carry
 * over go onto a retired list tagged with the new Version instead of being destroyed.
 * DestroyRetired later frees those whose tag is no newer than the oldest version any consumer
 * still shows, and skips clips that are still playing. Quiet, a settable delegate, postpones both
 * decoding and destruction while it returns true.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Fenverel.Core.Content
{
    /// <summary>The cached assets, by key. The bundled resources stay the fallback: a key with nothing cached -- offline, or never fetched -- reads null
    /// and the caller keeps what it already had.</summary>
    public static class RemoteAssets
    {
        /// <summary>
        /// Ordinal comparison: keys must match exactly, with no case or culture folding.
        /// </summary>
        private static Dictionary<string, Entry> _entries = new Dictionary<string, Entry>(StringComparer.Ordinal);
        // Bumped whenever the cache changes: the consumers re-read when it moves.
        public static int Version { get; private set; }

        /// <summary>
        /// Runs before the first scene of each play session, so the cache, the retired list and
        /// Quiet start fresh even when the domain is not reloaded. Version is bumped rather than
        /// zeroed, so a consumer holding an earlier value still sees a change. Retired objects are
        /// dropped from the list without being destroyed.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            _entries = new Dictionary<string, Entry>(StringComparer.Ordinal);
            _retired.Clear();
            Quiet = () => false;
            Version++;
        }

        public static int Count => _entries.Count;

        public static bool Has(string key) => key != null && _entries.ContainsKey(key);

        public static bool HasImage(string key)
        {
            // True for any cached non-audio entry, whether or not its file will decode.
            return key != null && _entries.TryGetValue(key, out Entry entry) && !entry.Audio;
        }

        /// <summary>The decoded image for a key, decoding it the first time asked. Null when nothing is cached for it. A file that will not decode reads
        /// as absent rather than being retried.</summary>
        public static Texture2D Texture(string key)
        {
            // Audio entries never yield a texture, even under an image key.
            if (key == null || _entries.Count == 0 || !_entries.TryGetValue(key, out Entry entry) || entry.Audio)
                return null;
            if (!entry.TextureTried)
            {
                // While quiet the entry stays untried, so the next ask afterwards decodes it.
                if (IsQuiet())
                    return null;
                // Marked tried before decoding, so a file that fails is never read again and the
                // null result stands as the answer.
                entry.TextureTried = true;
                entry.Texture = LoadImage(entry.Path, entry.Key);
            }
            return entry.Texture;
        }

        // A throwing `Quiet` counts as not quiet.
        private static bool IsQuiet()
        {
            try { return Quiet(); }
            catch (Exception) { return false; }
        }

        /// <summary>A sprite over the decoded image, pivot and density copied off the resource it replaces so everything that placed that one sprite places
        /// this one the same way. Built once per entry. Null with nothing cached for the key.</summary>
        public static Sprite Sprite(string key, Sprite bundled)
        {
            Texture2D texture = Texture(key);
            if (texture == null)
                return null;
            // Texture returned non-null, so the entry exists and the indexer cannot throw.
            Entry entry = _entries[key];
            if (entry.Sprite != null)
                return entry.Sprite;
            // Defaults when no bundled sprite is given: 100 pixels per unit and a centred pivot.
            float pixelsPerUnit = 100f;
            Vector2 pivot = new Vector2(0.5f, 0.5f);
            if (bundled != null)
            {
                pixelsPerUnit = bundled.pixelsPerUnit;
                // Example: a bundled sprite 200 pixels wide with its pivot at x 50 gives a pivot
                // fraction of 0.25.
                Rect rect = bundled.rect;
                // The pivot is in pixels; a sprite here takes the whole texture, so the fraction comes over instead.
                if (rect.width > 0f && rect.height > 0f)
                    pivot = new Vector2(bundled.pivot.x / rect.width, bundled.pivot.y / rect.height);
            }
            // The mesh is a full rect with no extrude, covering the whole texture. The sprite is
            // stored on the entry so repeat calls return the same object, and Swap retires it
            // along with the texture.
            entry.Sprite = UnityEngine.Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), pivot, pixelsPerUnit, 0, SpriteMeshType.FullRect);
            entry.Sprite.name = key;
            return entry.Sprite;
        }

        /// <summary>The cached clip for a key; null when nothing is cached for it.</summary>
        public static AudioClip Clip(string key)
        {
            // Returns whatever clip the entry holds; nothing in this method loads one.
            return key != null && _entries.Count != 0 && _entries.TryGetValue(key, out Entry entry) ? entry.Clip : null;
        }

        /// <summary>Adds every cached clip key that starts with `prefix` and is not already in `into`.</summary>
        public static void AddClipNames(string prefix, List<string> into)
        {
            // Contains on the list keeps it free of duplicates, including names the caller added
            // beforehand; keys whose clip is null are skipped.
            foreach (Entry entry in _entries.Values)
                if (entry.Audio && entry.Clip != null && entry.Key.StartsWith(prefix, StringComparison.Ordinal) && !into.Contains(entry.Key))
                    into.Add(entry.Key);
        }

        /// <summary>Every cached key.</summary>
        public static IEnumerable<string> Keys => _entries.Keys;

        public static bool IsAudio(string key)
        {
            return key != null && _entries.TryGetValue(key, out Entry entry) && entry.Audio;
        }

        /// <summary>
        /// One cached file. Sha and Ext let EntryFor decide whether a new manifest row can reuse
        /// it. TextureTried marks a decode already attempted, successful or not, and Texture and
        /// Sprite are filled lazily.
        /// </summary>
        internal sealed class Entry
        {
            public string Key;
            public string Sha;
            public string Ext;
            public string Path;
            public bool Audio;
            public Texture2D Texture;
            public bool TextureTried;
            public Sprite Sprite;
            public AudioClip Clip;
            public bool ClipTried;
        }

        // ------------------------------------------------------------- images

        /// <summary>Every image entry not yet offered a decode, for `Warm`.</summary>
        internal static List<Entry> Unwarmed()
        {
            // Returns a separate list, so the caller can work through it after the map has
            // changed; Warm rechecks each entry before using it.
            List<Entry> pending = new List<Entry>();
            foreach (Entry entry in _entries.Values)
                if (!entry.Audio && !entry.TextureTried)
                    pending.Add(entry);
            return pending;
        }

        /// <summary>Decode already-read bytes into an entry, unless it was already tried or is no longer the cached entry for its key.</summary>
        internal static void Warm(Entry e, byte[] bytes)
        {
            // Skips entries a Swap has since replaced or removed, so no texture is attached to an
            // entry that no longer sits in the map and so would never be retired.
            if (e.TextureTried || Find(e.Key) != e)
                return;
            e.TextureTried = true;
            e.Texture = Decode(bytes, e.Key);
        }

        internal static Entry Find(string key) => key != null && _entries.TryGetValue(key, out Entry entry) ? entry : null;

        /// <summary>Make `next` the whole cache. Every old entry not carried over is retired rather than destroyed: a caller may still hold a sprite, texture
        /// or clip from it, and `DestroyRetired` drops it once every consumer has moved on. An entry carried across stays as it is.</summary>
        internal static void Swap(Dictionary<string, Entry> next)
        {
            // A null map empties the cache, retiring every old object.
            next = next ?? new Dictionary<string, Entry>(StringComparer.Ordinal);
            // Compared by reference: only the exact Entry objects reused through EntryFor count as
            // carried, so a new Entry under the same key still retires the old one's objects.
            HashSet<Entry> carried = new HashSet<Entry>(next.Values);
            Dictionary<string, Entry> old = _entries;
            _entries = next;
            // Bumped before retiring, so each retired object is tagged with the first version that
            // no longer serves it. Example: with Version at 4, Swap makes it 5 and tags the old
            // texture 5; DestroyRetired(4) keeps it and DestroyRetired(5) destroys it.
            Version++;
            foreach (Entry entry in old.Values)
                if (!carried.Contains(entry))
                {
                    Retire(entry.Sprite);
                    Retire(entry.Texture);
                    Retire(entry.Clip);
                }
        }

        private struct Retired
        {
            /// <summary>
            /// The object to destroy, and the Version at which the cache stopped returning it.
            /// </summary>
            public UnityEngine.Object Object;
            public int Version;
        }

        private static readonly List<Retired> _retired = new List<Retired>();

        private static void Retire(UnityEngine.Object o)
        {
            // Unity's null check, so an object already destroyed is never listed.
            if (o != null)
                _retired.Add(new Retired { Object = o, Version = Version });
        }

        /// <summary>Retired objects still waiting to be destroyed.</summary>
        public static int RetiredCount => _retired.Count;

        /// <summary>Destroy the retired objects of every version up to `oldestScreenVersion`, which the caller guarantees no consumer still shows. Held off
        /// while `Quiet` holds. A clip still playing on some source is kept for a later sweep; a source holding it without playing is detached first.</summary>
        public static void DestroyRetired(int oldestScreenVersion)
        {
            // Nothing is destroyed while quiet; the list waits for a later sweep.
            if (_retired.Count == 0 || IsQuiet())
                return;
            // Found once for the whole sweep, and only when a clip is among the retired.
            AudioSource[] sources = null;
            // Walks backwards so RemoveAt does not shift entries still to be visited.
            for (int i = _retired.Count - 1; i >= 0; i--)
            {
                Retired entry = _retired[i];
                // Destroyed elsewhere already: only the record is dropped.
                if (entry.Object == null)
                {
                    _retired.RemoveAt(i);
                    continue;
                }
                if (entry.Version > oldestScreenVersion)
                    continue;
                if (entry.Object is AudioClip clip)
                {
                    if (sources == null)
                        sources = UnityEngine.Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None);
                    bool busy = false;
                    foreach (AudioSource source in sources)
                    {
                        if (source == null || source.clip != clip)
                            continue;
                        // Still playing: keep the clip for a later sweep.
                        if (source.isPlaying)
                            busy = true;
                        else
                            // Detached so the source does not hold a destroyed clip.
                            source.clip = null;
                    }
                    if (busy)
                        continue;
                }
                // The record goes before the object is destroyed, so no record is left pointing at
                // a destroyed object.
                _retired.RemoveAt(i);
                Kill(entry.Object);
            }
        }

        private static void Kill(UnityEngine.Object o)
        {
            // Destroy is deferred and meant for play mode; outside play mode, as in edit-mode
            // tests, DestroyImmediate runs instead.
            if (Application.isPlaying)
                UnityEngine.Object.Destroy(o);
            else
                UnityEngine.Object.DestroyImmediate(o);
        }

        /// <summary>Invalidate consumers without changing which objects this cache returns.</summary>
        internal static void Touch() { Version++; }

        /// <summary>
        /// Reuses the current entry when key, hash and extension all match, keeping its decoded
        /// texture, sprite and clip together with its old Path; otherwise it returns a fresh,
        /// undecoded entry at path. When the reused entry is passed to Swap, its objects stay out
        /// of the retired list.
        /// </summary>
        internal static Entry EntryFor(ContentAsset asset, string path)
        {
            Entry cached = Find(asset.Key);
            return cached != null && cached.Sha == asset.Sha256 && cached.Ext == asset.Ext ? cached : new Entry
            {
                Key = asset.Key,
                Sha = asset.Sha256,
                Ext = asset.Ext,
                Path = path,
                Audio = asset.IsAudio,
            };
        }

        // -------------------------------------------------------- decoding

        internal static Texture2D LoadImage(string path, string key)
        {
            try
            {
                // A missing or unset path reads as absent without a warning, while read or decode
                // errors are logged and also give null.
                return string.IsNullOrEmpty(path) || !System.IO.File.Exists(path)
                    ? null
                    : Decode(System.IO.File.ReadAllBytes(path), key);
            }
            catch (Exception error)
            {
                Debug.LogWarning("[Content] image " + key + ": " + error.Message);
                return null;
            }
        }

        internal static Texture2D Decode(byte[] bytes, string key)
        {
            // Null or empty bytes give null without creating a texture.
            if (bytes == null || bytes.Length == 0)
                return null;
            try
            {
                // Frame and gift images get a mip chain; everything else is a single level.
                bool readable = key.StartsWith("frame_", StringComparison.Ordinal)
                    || key.StartsWith("gift_", StringComparison.Ordinal);
                // The 2×2 size is a placeholder, since LoadImage resizes the texture to the image.
                // The last argument requests a mip chain, and only frame_ and gift_ keys get one.
                Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, readable);
                // The second argument marks the texture non-readable after upload, dropping its
                // CPU-side copy. When false comes back the bytes did not decode, and the empty
                // texture is destroyed so it is not left behind.
                if (!texture.LoadImage(bytes, true))
                {
                    Kill(texture);
                    return null;
                }
                texture.name = key;
                // Clamp keeps edge pixels from wrapping across to the opposite border.
                texture.wrapMode = TextureWrapMode.Clamp;
                // Mip-mapped frame and gift images filter trilinearly; the rest bilinearly.
                texture.filterMode = readable ? FilterMode.Trilinear : FilterMode.Bilinear;
                texture.anisoLevel = readable ? 2 : 1;
                return texture;
            }
            catch (Exception error)
            {
                Debug.LogWarning("[Content] image " + key + ": " + error.Message);
                return null;
            }
        }

        /// <summary>Tests: swap in known textures and clips without a manifest.</summary>
        public static void UseForTests(IDictionary<string, Texture2D> textures, IDictionary<string, AudioClip> clips)
        {
            // Texture entries are marked tried, so Texture never reads a disk path, which these
            // entries lack. A key present in both maps ends up as the clip entry, because clips
            // are added second.
            Dictionary<string, Entry> entries = new Dictionary<string, Entry>(StringComparer.Ordinal);
            if (textures != null)
                foreach (KeyValuePair<string, Texture2D> pair in textures)
                    entries[pair.Key] = new Entry { Key = pair.Key, Texture = pair.Value, TextureTried = true };
            if (clips != null)
                foreach (KeyValuePair<string, AudioClip> pair in clips)
                    entries[pair.Key] = new Entry { Key = pair.Key, Audio = true, Clip = pair.Value, ClipTried = true };
            // Goes through Swap, so whatever the cache held before is retired like any other
            // replacement.
            Swap(entries);
        }

        // Tests: drop the retired list without destroying anything. Touches only `_retired`, never `_entries`.
        public static void ForgetRetiredForTests()
        {
            _retired.Clear();
        }

        /// <summary>Whether now is a bad time to decode or `Destroy`; while it holds, textures stay undecoded and retired objects stay alive.</summary>
        public static System.Func<bool> Quiet = () => false;
    }
}
