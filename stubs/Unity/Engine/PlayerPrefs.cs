// Stand-in for UnityEngine.PlayerPrefs: key/value pairs kept in a file (prefs.tsv) under the data folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        static Dictionary<string, string> values;
        static string loadedFrom;
        /// <summary>
        /// The lock lets any thread read and write these prefs in this stub, unlike Unity, which
        /// throws when PlayerPrefs is used off the main thread.
        /// </summary>
        static readonly object gate = new object();

        static string FilePath => Path.Combine(StubLoop.DataFolder, "prefs.tsv");

        static Dictionary<string, string> Values
        {
            get
            {
                var path = FilePath;
                if (values != null && loadedFrom == path) return values;
                values = new Dictionary<string, string>(StringComparer.Ordinal);
                loadedFrom = path;
                if (File.Exists(path))
                    foreach (var line in File.ReadAllLines(path, Encoding.UTF8))
                    {
                        int tab = line.IndexOf('\t');
                        if (tab > 0) values[Unescape(line.Substring(0, tab))] = Unescape(line.Substring(tab + 1));
                    }
                return values;
            }
        }

        static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r");
        static string Unescape(string s)
        {
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '\\' || i + 1 == s.Length) { sb.Append(s[i]); continue; }
                char c = s[++i];
                sb.Append(c == 't' ? '\t' : c == 'n' ? '\n' : c == 'r' ? '\r' : c);
            }
            return sb.ToString();
        }

        static void Put(string key, string tagged) { lock (gate) Values[key] = tagged; }
        static string Raw(string key) { lock (gate) return Values.TryGetValue(key, out var v) ? v : null; }

        // Values are stored with a one-letter type tag, as each type reads back only its own kind.
        public static void SetString(string key, string value) => Put(key, "s" + (value ?? ""));
        public static void SetInt(string key, int value) => Put(key, "i" + value.ToString(CultureInfo.InvariantCulture));
        public static void SetFloat(string key, float value) => Put(key, "f" + value.ToString("R", CultureInfo.InvariantCulture));

        public static string GetString(string key) => GetString(key, "");
        public static string GetString(string key, string defaultValue) { var v = Raw(key); return v != null && v[0] == 's' ? v.Substring(1) : defaultValue; }
        public static int GetInt(string key) => GetInt(key, 0);
        public static int GetInt(string key, int defaultValue) { var v = Raw(key); return v != null && v[0] == 'i' && int.TryParse(v.Substring(1), NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i : defaultValue; }
        public static float GetFloat(string key) => GetFloat(key, 0f);
        public static float GetFloat(string key, float defaultValue) { var v = Raw(key); return v != null && v[0] == 'f' && float.TryParse(v.Substring(1), NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f : defaultValue; }

        public static bool HasKey(string key) => Raw(key) != null;
        public static void DeleteKey(string key) { lock (gate) Values.Remove(key); }
        public static void DeleteAll() { lock (gate) Values.Clear(); }

        public static void Save()
        {
            lock (gate)
            {
                var sb = new StringBuilder();
                foreach (var kv in Values) sb.Append(Escape(kv.Key)).Append('\t').Append(Escape(kv.Value)).Append('\n');
                Directory.CreateDirectory(StubLoop.DataFolder);
                var tmp = FilePath + ".tmp";
                File.WriteAllText(tmp, sb.ToString(), Encoding.UTF8);
                File.Move(tmp, FilePath, true);
            }
        }

        /// <summary>Saves what is set, as Unity does when the player quits.</summary>
        internal static void SaveIfLoaded() { if (values != null) Save(); }
    }
}
