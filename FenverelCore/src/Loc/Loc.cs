/*
 * The app's text tables. Load takes the two bundled catalogues (flat JSON objects, key to text),
 * Extend adds the loc_* tables, and the server adds its own wording through SetRemoteTexts and
 * SetCatalogTexts. Tr looks a key up in the current language (dev overrides, then server texts,
 * then catalogue texts, then the bundled table), then in the other language, and answers the key
 * itself when no table holds it. "{0}" marks fill positional arguments, "{name}" marks named ones.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Fenverel.Core.Loc
{
    public static class Loc
    {
        static readonly Dictionary<AppLanguage, Dictionary<string, string>> Bundled = new Dictionary<AppLanguage, Dictionary<string, string>>
        {
            { AppLanguage.Arabic, new Dictionary<string, string>() },
            { AppLanguage.English, new Dictionary<string, string>() },
        };
        static readonly Dictionary<AppLanguage, Dictionary<string, string>> Remote = new Dictionary<AppLanguage, Dictionary<string, string>>();
        /// <summary>Named server catalogues ("emotes", "quick"): per name, the Arabic and English texts.</summary>
        static readonly Dictionary<string, Dictionary<string, string>[]> Catalogs = new Dictionary<string, Dictionary<string, string>[]>();
        static Dictionary<string, string> _devOverrides;

        /// <summary>Raised after the language or any table changes.</summary>
        public static event Action Changed;

        public static AppLanguage Language { get; private set; } = AppLanguage.Arabic;

        public static bool IsRtl => Language == AppLanguage.Arabic;

        /// <summary>Texts that win over every table, in whatever language is shown (dev audits).</summary>
        public static Dictionary<string, string> DevOverrides
        {
            get { return _devOverrides; }
            set { _devOverrides = value; Raise(); }
        }

        /// <summary>Replaces both bundled tables and switches the language.</summary>
        public static void Load(AppLanguage language, string enText, string arText)
        {
            Language = language;
            Bundled[AppLanguage.Arabic] = Table(arText);
            Bundled[AppLanguage.English] = Table(enText);
            Raise();
        }

        /// <summary>Adds one loc_* table pair to the bundled tables; a null English half adds nothing in English.</summary>
        public static void Extend(string text, string englishText)
        {
            foreach (var pair in Table(text)) Bundled[AppLanguage.Arabic][pair.Key] = pair.Value;
            foreach (var pair in Table(englishText)) Bundled[AppLanguage.English][pair.Key] = pair.Value;
            Raise();
        }

        /// <summary>The server's text overrides from the content manifest; null clears a language.</summary>
        public static void SetRemoteTexts(Dictionary<string, string> ar, Dictionary<string, string> en)
        {
            Remote[AppLanguage.Arabic] = ar;
            Remote[AppLanguage.English] = en;
            Raise();
        }

        /// <summary>The server's wording for one named catalogue; null for both drops the catalogue.</summary>
        public static void SetCatalogTexts(string name, Dictionary<string, string> ar, Dictionary<string, string> en)
        {
            if (ar == null && en == null) Catalogs.Remove(name);
            else Catalogs[name] = new[] { ar, en };
            Raise();
        }

        /// <summary>The shipped text of the key in the current language, ignoring server texts.</summary>
        public static bool TryBundled(string key, out string text)
        {
            return Bundled[Language].TryGetValue(key, out text);
        }

        public static bool TryBundledArabic(string key, out string text)
        {
            return Bundled[AppLanguage.Arabic].TryGetValue(key, out text);
        }

        public static bool Has(string key)
        {
            return key != null && Find(key, out _);
        }

        public static string Tr(string key, params object[] args)
        {
            if (key == null) return "";
            if (!Find(key, out var text)) text = key;
            if (args == null) return text;
            for (int i = 0; i < args.Length; i++)
                text = text.Replace("{" + i + "}", Show(args[i]));
            return text;
        }

        public static string TrNamed(string key, Dictionary<string, object> named)
        {
            var text = Tr(key);
            if (named == null) return text;
            foreach (var pair in named)
                text = text.Replace("{" + pair.Key + "}", Show(pair.Value));
            return text;
        }

        /// <summary>Whole numbers with thousands separators: 12450 reads "12,450".</summary>
        public static string Number(long value)
        {
            return value.ToString("N0", CultureInfo.InvariantCulture);
        }

        /// <summary>A score change with its sign: "+5", "-5", "0".</summary>
        public static string Signed(int value)
        {
            return value > 0 ? "+" + Number(value) : Number(value);
        }

        static bool Find(string key, out string text)
        {
            if (_devOverrides != null && _devOverrides.TryGetValue(key, out text)) return true;
            var other = Language == AppLanguage.Arabic ? AppLanguage.English : AppLanguage.Arabic;
            return FindIn(Language, key, out text) || FindIn(other, key, out text);
        }

        static bool FindIn(AppLanguage language, string key, out string text)
        {
            if (Remote.TryGetValue(language, out var remote) && remote != null && remote.TryGetValue(key, out text))
                return true;
            var slot = language == AppLanguage.Arabic ? 0 : 1;
            foreach (var catalog in Catalogs.Values)
                if (catalog[slot] != null && catalog[slot].TryGetValue(key, out text))
                    return true;
            return Bundled[language].TryGetValue(key, out text);
        }

        static string Show(object value)
        {
            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
        }

        /// <summary>A flat JSON object of texts; anything unreadable gives an empty table.</summary>
        static Dictionary<string, string> Table(string json)
        {
            var table = new Dictionary<string, string>();
            if (string.IsNullOrEmpty(json)) return table;
            if (!(Json.Json.Parse(json) is Dictionary<string, object> map))
            {
                UnityEngine.Debug.LogWarning("[Loc] a text table could not be read");
                return table;
            }
            foreach (var pair in map)
                if (pair.Value is string s) table[pair.Key] = s;
            return table;
        }

        static void Raise()
        {
            Changed?.Invoke();
        }
    }

    /// <summary>The string forms: "key".Tr(args) and "key".T(args) read the same as Loc.Tr.</summary>
    public static class LocText
    {
        public static string Tr(this string key, params object[] args) => Loc.Tr(key, args);

        public static string T(this string key, params object[] args) => Loc.Tr(key, args);
    }
}
