/*
 * Holds serialized arrays of named fonts, textures, sprites, clips, text and video, and answers
 * lookups by exact ordinal name. Each kind gets a dictionary built from its array on first lookup.
 * Set and SetVideos replace arrays and drop the matching dictionaries, so the next lookup rebuilds
 * them. Texture, Sprite, Clip and HasTexture consult Content.RemoteAssets first, while Font, Text,
 * Video and the Bundled lookups read only the arrays.
 */
using System;
using System.Collections.Generic;

namespace Fenverel.Core.App
{
    using UnityEngine;
    using UnityEngine.Video;

    /// <summary>
    /// Authored content the framework draws: fonts, textures, sprites, audio, text and video, looked up by name.
    /// Server-served content wins over the bundled asset of the same name where the server carries it.
    /// </summary>
    [CreateAssetMenu(menuName = "Fenverel/App Assets")]
    public sealed class AppAssets : ScriptableObject
    {
        /// <summary>
        /// Starts as empty arrays, so a freshly created asset builds empty maps instead of failing
        /// on its first lookup.
        /// </summary>
        [SerializeField] private Font[] _fonts = Array.Empty<Font>();
        [SerializeField] private Texture2D[] _textures = Array.Empty<Texture2D>();
        [SerializeField] private Sprite[] _sprites = Array.Empty<Sprite>();
        [SerializeField] private AudioClip[] _clips = Array.Empty<AudioClip>();
        [SerializeField] private TextAsset[] _texts = Array.Empty<TextAsset>();
        [SerializeField] private VideoClip[] _videos = Array.Empty<VideoClip>();

        // Built on first lookup, so repeated lookups are dictionary reads rather than array scans.
        private Dictionary<string, Font> _fontMap;
        private Dictionary<string, Texture2D> _textureMap;
        private Dictionary<string, Sprite> _spriteMap;
        private Dictionary<string, AudioClip> _clipMap;
        private Dictionary<string, TextAsset> _textMap;
        private Dictionary<string, VideoClip> _videoMap;

        /// <summary>
        /// Replaces all five arrays and clears their maps; videos keep both their array and their
        /// map.
        /// </summary>
        public void Set(Font[] fonts, Texture2D[] textures, Sprite[] sprites, AudioClip[] clips, TextAsset[] texts)
        {
            _fonts = fonts;
            _textures = textures;
            _sprites = sprites;
            _clips = clips;
            _texts = texts;
            // The maps are nulled so the next lookup rebuilds them from the new arrays instead of
            // serving stale entries.
            _fontMap = null;
            _textureMap = null;
            _spriteMap = null;
            _clipMap = null;
            _textMap = null;
        }

        public void SetVideos(VideoClip[] videos)
        {
            _videos = videos;
            _videoMap = null;
        }

        public Font Font(string name) => Lookup(ref _fontMap, _fonts, name);
        public Texture2D Texture(string name)
        {
            // A server image wins over the bundled one of the same name.
            var remote = Content.RemoteAssets.Texture(name);
            // Unlike Sprite there is no Has check here: any non-null remote texture wins.
            return remote != null ? remote : Lookup(ref _textureMap, _textures, name);
        }
        public Sprite Sprite(string name)
        {
            // A server sprite is used when the server carries the name; otherwise, or when it yields nothing, the bundled one stays.
            var bundled = Lookup(ref _spriteMap, _sprites, name);
            if (!Content.RemoteAssets.Has(name)) return bundled;
            // The bundled sprite is also passed to RemoteAssets, and it is returned when
            // RemoteAssets yields null.
            var remote = Content.RemoteAssets.Sprite(name, bundled);
            return remote != null ? remote : bundled;
        }
        public AudioClip Clip(string name)
        {
            // A server clip wins over the bundled one; the bundled clip is the fallback.
            var remote = Content.RemoteAssets.Clip(name);
            return remote != null ? remote : Lookup(ref _clipMap, _clips, name);
        }

        /// <summary>True when the server or the bundle carries an image by this name.</summary>
        public bool HasTexture(string name)
        {
            // Checks the server first, so this is true even for a name the bundle lacks.
            return Content.RemoteAssets.HasImage(name) || Lookup(ref _textureMap, _textures, name) != null;
        }

        /// <summary>The bundled image only, ignoring server art.</summary>
        public Texture2D BundledTexture(string name) => Lookup(ref _textureMap, _textures, name);

        /// <summary>
        /// NameVoice measures its reference level through this, so a server replacement never
        /// changes that level.
        /// </summary>
        public AudioClip BundledClip(string name) => Lookup(ref _clipMap, _clips, name);
        public TextAsset Text(string name) => Lookup(ref _textMap, _texts, name);
        /// <summary>
        /// A null video array is read as empty, since SetVideos can store null.
        /// </summary>
        public VideoClip Video(string name) => Lookup(ref _videoMap, _videos ?? Array.Empty<VideoClip>(), name);
        /// <summary>
        /// Exposes only the bundled array; server clips are not in it.
        /// </summary>
        public IReadOnlyList<AudioClip> Clips => _clips;

        /// <summary>Bundled text assets whose names start with the prefix.</summary>
        public IEnumerable<TextAsset> TextsStartingWith(string prefix)
        {
            foreach (var t in _texts)
                if (t != null && t.name.StartsWith(prefix, StringComparison.Ordinal)) yield return t;
        }

        /// <summary>Bundled clip names under any prefix (plus the server's additions, for catalog probes).</summary>
        public IEnumerable<string> ClipNamesStartingWith(string prefix)
        {
            var names = new List<string>();
            foreach (var c in _clips)
                if (c != null && c.name.StartsWith(prefix, StringComparison.Ordinal)) names.Add(c.name);
            // RemoteAssets appends its own matches to the same list, so the result can name clips
            // the bundle lacks.
            Content.RemoteAssets.AddClipNames(prefix, names);
            return names;
        }

        private static T Lookup<T>(ref Dictionary<string, T> map, T[] items, string name) where T : UnityEngine.Object
        {
            if (map == null)
            {
                // Built from the array as it stands at first lookup; later changes are only seen
                // after Set or SetVideos.
                map = new Dictionary<string, T>(items.Length, StringComparer.Ordinal);
                // Null entries are skipped, and when two assets share a name the later one in the
                // array wins.
                foreach (var item in items) if (item != null) map[item.name] = item;
            }
            // A null or unknown name returns null.
            return name != null && map.TryGetValue(name, out var found) ? found : null;
        }
    }
}
