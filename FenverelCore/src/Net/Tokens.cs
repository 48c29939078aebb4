/*
 * Holds the session's access and refresh tokens in memory, loading them lazily from the secure
 * store on first read and writing or deleting them there on Save and Clear. Expiry is computed
 * from the access token's own exp claim. Clear also empties the shared response cache and raises
 * Cleared. A random device id is created once and kept in player prefs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Fenverel.Core.Json;
using Fenverel.Core.Platform;
using UnityEngine;

namespace Fenverel.Core.Net
{
    public static class Tokens
    {
        static string _access;
        static string _refresh;
        /// <summary>
        /// Once true, reads never return to the store. Save, UseInMemory and Clear set it so that a
        /// later Load cannot overwrite what they set.
        /// </summary>
        static bool _loaded;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            _refresh = null;
            _access = null;
            _loaded = false;
        }

        static void Load()
        {
            if (_loaded) return;
            _loaded = true;
            _access = SecureStore.Get(ApiConfig.SecureAccess);
            _refresh = SecureStore.Get(ApiConfig.SecureRefresh);
        }

        public static string Access
        {
            get { Load(); return _access; }
        }

        public static string Refresh
        {
            get { Load(); return _refresh; }
        }

        /// <summary>the refresh token is the session, the access token is a short-lived derivative</summary>
        public static bool SignedIn => !string.IsNullOrEmpty(Refresh);

        /// <summary>seconds until the access token expires, from its own claims rather than a clock we keep beside it</summary>
        public static double? AccessSecondsLeft(DateTime utcNow)
        {
            return SecondsLeft(Access, utcNow);
        }

        public static double? SecondsLeft(string jwt, DateTime utcNow)
        {
            if (string.IsNullOrEmpty(jwt)) return null;
            string[] parts = jwt.Split('.');
            if (parts.Length < 2) return null;
            try
            {
                string seg = parts[1].Replace('-', '+').Replace('_', '/');
                // Turns the base64url payload into padded base64: a 10-character segment gets two
                // '=' to reach 12, while an 8-character one stays as is.
                seg = seg.PadRight(seg.Length + (4 - seg.Length % 4) % 4, '=');
                if (!(Json.Json.TryParse(Encoding.UTF8.GetString(Convert.FromBase64String(seg)), out object obj) && obj is Dictionary<string, object> p)) return null;
                if (!p.TryGetValue("exp", out object exp) || exp == null) return null;
                // exp is seconds since the Unix epoch, so the result turns negative once the token
                // has expired; an exp of 1000 at 900 s past the epoch gives 100. Any decoding or
                // conversion failure gives null.
                return Convert.ToDouble(exp, CultureInfo.InvariantCulture) - (utcNow - DateTime.UnixEpoch).TotalSeconds;
            }
            catch (Exception) { return null; }
        }

        /// <summary>Raised after the session has been cleared.</summary>
        public static event Action Cleared;

        public static void Save(string access, string refresh)
        {
            _loaded = true;
            _access = access;
            _refresh = refresh;
            // The non-short-circuit & makes both writes run even if the first one fails.
            if (!(SecureStore.Set(ApiConfig.SecureAccess, access) & SecureStore.Set(ApiConfig.SecureRefresh, refresh)))
                Debug.LogWarning("[Tokens] the secure store refused the session; it lives in memory until the app closes");
        }

        /// <summary>The session lives only in this process, for as long as it runs. Used where there may be none to remember.</summary>
        public static void UseInMemory(string access, string refresh)
        {
            // Unlike Save, this leaves the store untouched, so a session kept there earlier is
            // still read on the next launch.
            _loaded = true;
            _access = access;
            _refresh = refresh;
        }

        public static void Clear()
        {
            // Memory is cleared and marked loaded before the store deletes run, so the session
            // reads as signed out even if a delete fails. Listeners run last, after the cache is
            // emptied.
            _loaded = true;
            _refresh = null;
            _access = null;
            SecureStore.Delete(ApiConfig.SecureAccess);
            SecureStore.Delete(ApiConfig.SecureRefresh);
            ResponseCache.Shared.ClearAll();
            Cleared?.Invoke();
        }

        // -------- device id --------

        public static string DeviceId
        {
            get
            {
                string existing = PlayerPrefs.GetString(ApiConfig.PrefsDeviceId, null);
                if (!string.IsNullOrEmpty(existing)) return existing;
                // Sixteen random bytes become 32 lowercase hex characters, saved at once so later
                // runs return the same id.
                var bytes = new byte[16];
                using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create()) rng.GetBytes(bytes);
                var sb = new StringBuilder(32);
                foreach (byte b in bytes) sb.Append(b.ToString("x2"));
                existing = sb.ToString();
                PlayerPrefs.SetString(ApiConfig.PrefsDeviceId, existing);
                PlayerPrefs.Save();
                return existing;
            }
        }
    }
}
