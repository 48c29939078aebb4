/*
 * Turns one manifest body into a ContentManifest holding the asset rows that pass every check,
 * Arabic and English texts, boolean flags, non-null values, the optional rules block and named
 * catalogues. TryParse fails outright, leaving its out value null, on empty text, bad JSON, a
 * non-object root, a missing or non-string rev, or any exception while reading the sections.
 * Within a section, a single row the client cannot use is skipped instead, so one bad row never
 * loses the rest. The public static checks IsKey, IsFileUrl, KindOf and MaxBytes are the same
 * rules ReadAssets applies to each asset row.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Fenverel.Core.Json;

namespace Fenverel.Core.Content
{
    /// <summary>The parsed content manifest.</summary>
    public sealed class ContentManifest
    {
        public string Rev = "";
        public readonly List<ContentAsset> Assets = new List<ContentAsset>();
        public readonly Dictionary<string, string> TextsAr = new Dictionary<string, string>();
        public readonly Dictionary<string, string> TextsEn = new Dictionary<string, string>();
        public readonly Dictionary<string, bool> Flags = new Dictionary<string, bool>();
        public readonly Dictionary<string, object> Values = new Dictionary<string, object>();
        // The rules, empty when the manifest carries none.
        public string RulesVersion;
        /// <summary>
        /// Defaults to the shared static NoMap, so writing into it through one manifest would
        /// change every manifest that still holds the default.
        /// </summary>
        public Dictionary<string, object> RulesSolo = NoMap;
        public Dictionary<string, object> RulesPairs = NoMap;
        // Catalogue names.
        public const string CatalogEmotes = "emotes";
        public const string CatalogAvatars = "avatars";
        public const string CatalogQuickPhrases = "quickPhrases";

        /// <summary>
        /// Two to 64 characters of lowercase letters, digits and underscore: "gift_rose" passes,
        /// while "A" or "Gift-Rose" fails.
        /// </summary>
        private static readonly Regex KeyPattern = new Regex("^[a-z0-9_]{2,64}$", RegexOptions.Compiled);
        /// <summary>
        /// Exactly 64 lowercase hex digits; ReadAssets lowercases the value first, so a hash sent
        /// in uppercase is still accepted.
        /// </summary>
        private static readonly Regex ShaPattern = new Regex("^[0-9a-f]{64}$", RegexOptions.Compiled);
        // The only shape a manifest entry's `url` may take: a path under `/files/content/`, one segment of letters / digits / dot / underscore /
        // hyphen. Anything else -- an absolute URL, a protocol-relative one, a `javascript:` link -- is refused rather than fetched.
        private static readonly Regex FilePathPattern = new Regex("^/files/content/[A-Za-z0-9._-]+$", RegexOptions.Compiled);
        public const string FilesPrefix = "/files/content/";
        // The per-kind byte ceilings for cached assets.
        public const long MaxAudioBytes = 8388608L;
        public const long MaxImageBytes = 6291456L;
        /// <summary>
        /// Shared empty defaults returned in place of null, so callers never need a null check.
        /// </summary>
        private static readonly Dictionary<string, object> NoMap = new Dictionary<string, object>();
        private static readonly List<Dictionary<string, object>> NoRows = new List<Dictionary<string, object>>();
        /// <summary>
        /// Keyed by catalogue name as it appears in the body; filled only by TryParse and read
        /// through Catalog.
        /// </summary>
        private readonly Dictionary<string, List<Dictionary<string, object>>> _catalogs = new Dictionary<string, List<Dictionary<string, object>>>();

        /// <summary>
        /// A shared instance with no assets, texts, flags, values, rules or catalogues.
        /// </summary>
        public static readonly ContentManifest Empty = new ContentManifest();

        /// <summary>The byte ceiling for a kind: the audio one for audio, the image one for anything else.</summary>
        public static long MaxBytes(string kind) => kind == "audio" ? MaxAudioBytes : MaxImageBytes;

        /// <summary>
        /// The pattern already forbids further slashes, and the ".." test also rejects names such
        /// as "/files/content/.." that the pattern alone would let through.
        /// </summary>
        public static bool IsFileUrl(string url) => url != null && FilePathPattern.IsMatch(url) && url.IndexOf("..", StringComparison.Ordinal) < 0;

        /// <summary>The cached rows of a catalogue, `[]` when the manifest carries none of that name.</summary>
        public IReadOnlyList<Dictionary<string, object>> Catalog(string name)
        {
            List<Dictionary<string, object>> rows;
            // Returns the stored list itself rather than a copy, typed read-only.
            return name != null && _catalogs.TryGetValue(name, out rows) ? rows : NoRows;
        }

        public static bool IsKey(string key) => key != null && KeyPattern.IsMatch(key);

        /// <summary>The kind a lowercased extension belongs to, or null when the client does not fetch it at all.</summary>
        public static string KindOf(string ext)
        {
            // Expects an extension that is already lowercased: "PNG" or "jpeg" gives null here,
            // which is why ReadAssets lowercases before calling.
            switch (ext)
            {
                case "mp3":
                case "ogg":
                case "wav":
                    return "audio";
                case "png":
                case "jpg":
                    return "image";
                default:
                    return null;
            }
        }

        /// <summary>Read one manifest body. Tolerant of a row the client does not understand, so adding a kind server-side never breaks an older
        /// client -- the row is simply left uncached.</summary>
        public static bool TryParse(string text, out ContentManifest manifest)
        {
            manifest = null;
            if (string.IsNullOrEmpty(text))
                return false;
            object root;
            try
            {
                root = Json.Json.Parse(text);
            }
            catch (Exception)
            {
                return false;
            }
            Dictionary<string, object> map = root as Dictionary<string, object>;
            if (map == null)
                return false;
            // The rev must be a JSON string; a number fails the `as` cast, reads as null and
            // rejects the whole body.
            string rev = map.TryGetValue("rev", out object revValue) ? revValue as string : null;
            if (string.IsNullOrEmpty(rev))
                return false;

            ContentManifest result = new ContentManifest { Rev = rev };
            // Any exception in the sections below discards the whole manifest, not only the
            // section that threw.
            try
            {
                result.ReadAssets(JsonRead.List(map, "assets"));
                result.ReadTexts(JsonRead.Obj(map, "texts"));
                result.ReadFlags(JsonRead.Obj(map, "flags"));
                Dictionary<string, object> values = JsonRead.Obj(map, "values");
                // Null values are skipped, so Values never maps a key to null.
                if (values != null)
                    foreach (KeyValuePair<string, object> pair in values)
                        if (pair.Value != null)
                            result.Values[pair.Key] = pair.Value;
                // When this yields null, RulesVersion stays null and both rule maps keep NoMap.
                Dictionary<string, object> rules = JsonRead.Obj(JsonRead.Obj(map, "rules"), "fenverel");
                if (rules != null)
                {
                    result.RulesVersion = JsonRead.Str(rules, "version", null);
                    result.RulesSolo = JsonRead.Obj(rules, "solo") ?? NoMap;
                    result.RulesPairs = JsonRead.Obj(rules, "pairs") ?? NoMap;
                }
                Dictionary<string, object> catalogs = JsonRead.Obj(map, "catalogs");
                // A catalogue whose value is not a list is left out, so Catalog gives an empty
                // list for it; rows lacking a string id are dropped, and a list with no valid rows
                // is still stored, as empty.
                if (catalogs != null)
                    foreach (KeyValuePair<string, object> entry in catalogs)
                        if (entry.Value is List<object> rows)
                        {
                            List<Dictionary<string, object>> mapped = new List<Dictionary<string, object>>(rows.Count);
                            foreach (object row in rows)
                                if (row is Dictionary<string, object> itemMap && JsonRead.Str(itemMap, "id", null) != null)
                                    mapped.Add(itemMap);
                            result._catalogs[entry.Key] = mapped;
                        }
            }
            catch (Exception)
            {
                return false;
            }
            manifest = result;
            return true;
        }

        /// <summary>
        /// Checks run in order: key, extension and hash, then url, then declared kind, then size,
        /// with duplicate detection last. A row failing an earlier check therefore never claims its
        /// key, and among valid rows the first occurrence of a key wins.
        /// </summary>
        private void ReadAssets(List<object> rows)
        {
            if (rows == null)
                return;
            HashSet<string> seen = new HashSet<string>();
            foreach (object raw in rows)
            {
                if (!(raw is Dictionary<string, object> map))
                    continue;
                string key = JsonRead.Str(map, "key", null);
                string ext = (JsonRead.Str(map, "ext", null) ?? "").ToLowerInvariant();
                string sha = (JsonRead.Str(map, "sha256", null) ?? "").ToLowerInvariant();
                string url = JsonRead.Str(map, "url", null);
                string kind = KindOf(ext);
                if (!IsKey(key) || kind == null || !ShaPattern.IsMatch(sha))
                    continue;
                if (!IsFileUrl(url))
                    continue;
                string declared = JsonRead.Str(map, "kind", null);
                // A declared kind is optional, but when present it must agree with the extension:
                // "image" on an mp3 row drops the row.
                if (declared != null && declared != kind)
                    continue;
                // A missing size defaults to 0 and is rejected. An mp3 of 9000000 bytes exceeds
                // 8388608 and is skipped, while 5000000 passes.
                long bytes = JsonRead.Long(map, "bytes", 0);
                if (bytes <= 0 || bytes > MaxBytes(kind) || !seen.Add(key))
                    continue;
                Assets.Add(new ContentAsset { Key = key, Kind = kind, Ext = ext, Url = url, Sha256 = sha, Bytes = bytes });
            }
        }

        private void ReadTexts(Dictionary<string, object> texts)
        {
            if (texts == null)
                return;
            ReadLanguage(JsonRead.Obj(texts, "ar"), TextsAr);
            ReadLanguage(JsonRead.Obj(texts, "en"), TextsEn);
        }

        /// <summary>
        /// Only non-empty keys with string values are kept; a number or nested object under a text
        /// key is ignored.
        /// </summary>
        private static void ReadLanguage(Dictionary<string, object> from, Dictionary<string, string> into)
        {
            if (from == null)
                return;
            foreach (KeyValuePair<string, object> pair in from)
            {
                if (!string.IsNullOrEmpty(pair.Key) && pair.Value is string text)
                    into[pair.Key] = text;
            }
        }

        /// <summary>
        /// Only real JSON booleans count: a string "true" or the number 1 leaves the flag unset.
        /// </summary>
        private void ReadFlags(Dictionary<string, object> flags)
        {
            if (flags == null)
                return;
            foreach (KeyValuePair<string, object> pair in flags)
                if (pair.Value is bool on)
                    Flags[pair.Key] = on;
        }
    }
}
