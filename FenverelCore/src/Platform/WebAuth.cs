/*
 * Runs one browser sign-in at a time. Start checks the URL, replaces any waiting callback,
 * subscribes to deep links once, sets up a hidden persistent component and opens the page. The
 * attempt then ends through Deliver: from a matching deep link, from a link queued in DesktopLinks
 * that Update picks up, from a JSON status passed to OnWebAuth, or from Update giving up. The
 * static _pending callback is the shared state, and Deliver clears it before invoking, so each
 * callback is answered once.
 */
using System;
using System.Collections.Generic;
using Fenverel.Core.Json;
using UnityEngine;

namespace Fenverel.Core.Platform
{
    public sealed class WebAuth : MonoBehaviour
    {
        public const string CallbackScheme = "fenverel";
        public const string CallbackPrefix = CallbackScheme + "://oauth";
        const string ObjectName = "FenverelWebAuth";

        static WebAuth _instance;
        static Action<WebAuthResult> _pending;
        static bool _listening;

        const float FocusGrace = 45f;
        const float Timeout = 300f;

        /// <summary>
        /// _startedAt anchors the overall timeout. _focusedAt stays -1 while the app is unfocused
        /// or no attempt has seen focus yet.
        /// </summary>
        float _startedAt, _focusedAt = -1f;

        /// <summary>
        /// Runs before the first scene loads, so static state left from an earlier play session in
        /// the editor is cleared and the deep-link handler is never subscribed twice.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            if (_listening) Application.deepLinkActivated -= OnDeepLink;
            _listening = false;
            _instance = null;
            _pending = null;
        }

        /// <summary>True when a URL is the provider handing back rather than a destination to open.</summary>
        public static bool IsCallback(string url)
        {
            return !string.IsNullOrEmpty(url) && url.StartsWith(CallbackPrefix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Open the provider and wait for the app to come back. One attempt at a time.</summary>
        public static void Start(string url, Action<WebAuthResult> done)
        {
            // Anything other than https is refused at once with a plain failure, and any earlier
            // attempt is left waiting.
            if (string.IsNullOrEmpty(url) || !url.StartsWith("https://", StringComparison.Ordinal))
            {
                done?.Invoke(new WebAuthResult(false, false, null));
                return;
            }
            // The new callback is stored before the old one is told it was superseded, using the
            // same flags OnWebAuth uses for a cancelled status, so the old callback cannot be
            // delivered to again.
            var superseded = _pending;
            _pending = done;
            superseded?.Invoke(new WebAuthResult(false, true, null));

            if (!_listening)
            {
                _listening = true;
                Application.deepLinkActivated += OnDeepLink;
            }
            // Timers and any queued desktop link are reset before the browser opens, so stale
            // state cannot end the new attempt.
            DesktopWait();
            Application.OpenURL(url);
        }

        /// <summary>Desktop standalone gives no event when a browser redirects to fenverel://, it just focuses the app. The backend's loopback page hands the URL over, and losing the window ends the attempt instead of waiting out the timeout.</summary>
        static void DesktopWait()
        {
            if (_instance == null)
            {
                var go = new GameObject(ObjectName);
                DontDestroyOnLoad(go);
                _instance = go.AddComponent<WebAuth>();
            }
            _instance._startedAt = Time.realtimeSinceStartup;
            _instance._focusedAt = -1f;
            DesktopLinks.ClearPending();
        }

        void OnApplicationFocus(bool focused)
        {
            if (_pending == null) return;
            _focusedAt = focused ? Time.realtimeSinceStartup : -1f;
        }

        void Update()
        {
            if (_pending == null) return;
            var link = DesktopLinks.TakePending();
            if (link != null) { OnDeepLink(link); return; }
            float now = Time.realtimeSinceStartup;
            // Once the app has held focus for more than FocusGrace seconds with no callback, the
            // attempt ends; for example, focus regained at 100 s with nothing by 145 s. Regardless
            // of focus, the attempt ends Timeout seconds after Start.
            bool lost = _focusedAt >= 0f && now - _focusedAt > FocusGrace;
            if (now - _startedAt > Timeout || lost) Deliver(new WebAuthResult(false, true, null));
        }

        static void OnDeepLink(string url)
        {
            // Links without the callback prefix are ignored and leave the attempt waiting.
            if (!IsCallback(url)) return;
            Deliver(new WebAuthResult(true, false, url));
        }

        static void Deliver(WebAuthResult result)
        {
            // Clearing before invoking lets the callback start a new attempt, and any later result
            // finds nothing pending.
            var done = _pending;
            _pending = null;
            done?.Invoke(result);
        }

        void OnWebAuth(string json)
        {
            var m = Json.Json.Parse(json) as Dictionary<string, object>;
            string status = JsonRead.Str(m, "status", null);
            string url = JsonRead.Str(m, "url", null);
            // Success needs both an ok status and a callback URL. Any other outcome fails, and it
            // counts as cancelled only when the status says so.
            Deliver(status == "ok" && IsCallback(url) ? new WebAuthResult(true, false, url)
                : new WebAuthResult(false, status == "cancelled", null));
        }

        /// <summary>A callback's query parameter, read out of the URL it arrived at.</summary>
        public static string Param(string url, string name)
        {
            if (string.IsNullOrEmpty(url)) return null;
            int q = url.IndexOf('?');
            if (q < 0) return null;
            // Scans the query pairs in order and returns the first whose unescaped key matches
            // exactly. For a callback ending ?code=a%20b&flag, "code" gives "a b" and "flag" gives
            // an empty string. A missing name, or no '?', gives null. A plus becomes a space only
            // in values.
            foreach (var pair in url.Substring(q + 1).Split('&'))
            {
                int eq = pair.IndexOf('=');
                string key = Uri.UnescapeDataString(eq < 0 ? pair : pair.Substring(0, eq));
                if (!string.Equals(key, name, StringComparison.Ordinal)) continue;
                return eq < 0 ? "" : Uri.UnescapeDataString(pair.Substring(eq + 1).Replace('+', ' '));
            }
            return null;
        }
    }
}
