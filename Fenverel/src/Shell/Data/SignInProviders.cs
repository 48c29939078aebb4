/*
 * Remembers which sign-in methods the server offers, so the start screen can show its buttons
 * before any request returns. Stored flags are read lazily on first use. Refresh asks the server
 * at most once a minute and passes the reply to Absorb, which saves and announces only real
 * changes. The dev switches override both sources.
 */
using System;
using System.Collections.Generic;
using Fenverel.Core.Json;
using Fenverel.Core.Net;
using UnityEngine;

namespace Fenverel.Shell.Data
{
    /// <summary>Which sign-in methods are configured on the server, remembered on the device between sessions.</summary>
    public static class SignInProviders
    {
        /// <summary>
        /// Holds a JSON object with the four flags as booleans.
        /// </summary>
        const string PrefsKey = "auth.providers.v1";

        static bool _loaded;
        /// <summary>
        /// Far enough in the past that the first Refresh is never throttled, even just after
        /// startup.
        /// </summary>
        static float _fetchedAt = -1000f;
        static bool _google, _x, _facebook, _email;

        /// <summary>Dev builds: show every start button.</summary>
        public static bool DevAll;

        public static event Action Changed;

        static void Load()
        {
            if (_loaded) return;
            // Set before parsing, so stored text that does not parse is not tried again; all flags
            // then stay off.
            _loaded = true;
            if (!(Json.Parse(PlayerPrefs.GetString(PrefsKey, "")) is Dictionary<string, object> m)) return;
            _google = JsonRead.Bool(m, "google");
            _x = JsonRead.Bool(m, "x");
            _facebook = JsonRead.Bool(m, "facebook");
            _email = JsonRead.Bool(m, "email");
        }

        public static bool Google { get { Load(); return DevAll || _google; } }
        public static bool X { get { Load(); return DevAll || _x; } }
        public static bool Facebook { get { Load(); return DevAll || _facebook; } }
        public static bool Email { get { Load(); return DevAll || _email; } }

        /// <summary>Asks the server. At most once a minute.</summary>
        public static async Awaitable Refresh()
        {
            Load();
            // realtimeSinceStartup keeps counting while the game is paused, so the minute is wall
            // time.
            if (Time.realtimeSinceStartup - _fetchedAt < 60f) return;
            // Stamped before the request, so a failed or slow call still blocks a retry for a
            // minute.
            _fetchedAt = Time.realtimeSinceStartup;
            Dictionary<string, object> map = null;
            try
            {
                var r = await Api.Get("/auth/providers");
                if (r.Ok) map = r.Map;
            }
            catch (Exception e) { Debug.LogWarning("[Providers] " + e.Message); }
            if (map == null) return;
            Absorb(map);
        }

        /// <summary>Reads a map the server sent. A flag that is missing counts as off.</summary>
        public static void Absorb(Dictionary<string, object> map)
        {
            Load();
            var google = JsonRead.Bool(map, "google");
            var x = JsonRead.Bool(map, "x");
            var facebook = JsonRead.Bool(map, "facebook");
            var email = JsonRead.Bool(map, "email");
            // An unchanged reply ends here: no storage write and no Changed event.
            var v = google == _google && x == _x && facebook == _facebook && email == _email;
            if (v) return;
            _google = google; _x = x; _facebook = facebook; _email = email;
            PlayerPrefs.SetString(PrefsKey, Json.Write(new Dictionary<string, object>
            {
                { "google", _google }, { "x", _x }, { "facebook", _facebook }, { "email", _email },
            }));
            // Saved before Changed fires, so listeners that read the flags see stored values.
            PlayerPrefs.Save();
            Changed?.Invoke();
        }

        /// <summary>The start buttons in order: Apple (when available), Google, X, Facebook, then Email.</summary>
        public static List<AuthMethod> StartButtons(bool appleAvailable)
        {
            // Five covers every method, so the list never grows.
            var m = new List<AuthMethod>(5);
            if (appleAvailable) m.Add(AuthMethod.Apple);
            // These getters also return true while DevAll is set.
            if (Google) m.Add(AuthMethod.Google);
            if (X) m.Add(AuthMethod.X);
            if (Facebook) m.Add(AuthMethod.Facebook);
            if (Email) m.Add(AuthMethod.Email);
            return m;
        }

        // -------------------------------------------------------------- dev

        /// <summary>Dev builds only – overrides what the server said.</summary>
        public static void DevSet(bool google, bool x, bool facebook, bool email)
        {
            DevAll = false;
            // Marking the flags loaded keeps the stored values from overwriting these on the next
            // read; they are not saved.
            _loaded = true; _google = google; _x = x; _facebook = facebook; _email = email;
            // Refresh then skips for about 61 minutes (the hour plus its one-minute window), so a
            // server reply does not undo the dev choice. A direct Absorb call still does.
            _fetchedAt = Time.realtimeSinceStartup + 3600;
        }

        public static void ResetForTests()
        {
            PlayerPrefs.DeleteKey(PrefsKey);
            ResetStatics();
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            // Changed is cleared too, so handlers from an earlier session are not called again.
            _loaded = false; _fetchedAt = -1000f; _google = _x = _facebook = false; _email = false; DevAll = false; Changed = null;
        }
    }
}
