/*
 * Links that open the app (fenverel://…, a launch URL, an attribution deep link). A link is held
 * until the lobby has shown once, then handed to the handler Start was given; later links go
 * straight through. Only the newest held link is kept.
 */
using System;
using Fenverel.Core.Platform;
using UnityEngine;

namespace Fenverel.Core.Links
{
    public static class IncomingLinks
    {
        static Func<string, bool> _open;
        static string _held;
        static bool _ready;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            if (_open != null) Application.deepLinkActivated -= Receive;
            _open = null; _held = null; _ready = false;
        }

        /// <summary>Starts listening; a link the app was launched with is held like any other.</summary>
        public static void Start(Func<string, bool> open)
        {
            if (_open == null)
            {
                Application.deepLinkActivated += Receive;
                // A desktop fenverel:// link arrives through DesktopLinks' pending file instead.
                var go = new GameObject("FenverelIncomingLinks");
                UnityEngine.Object.DontDestroyOnLoad(go);
                go.AddComponent<DesktopPoll>();
            }
            _open = open;
            if (!string.IsNullOrEmpty(Application.absoluteURL)) Receive(Application.absoluteURL);
        }

        public static void Receive(string link)
        {
            if (string.IsNullOrWhiteSpace(link) || WebAuth.IsCallback(link)) return;
            _held = link.Trim();
            if (_ready) Release();
        }

        /// <summary>The lobby is on screen: held links may open now.</summary>
        public static void LobbyReady()
        {
            _ready = true;
            Release();
        }

        static void Release()
        {
            var link = _held;
            if (link == null || _open == null) return;
            _held = null;
            if (!_open(link)) Debug.Log("[Links] not handled: " + link);
        }

        // A sign-in callback stays in the file for WebAuth.
        sealed class DesktopPoll : MonoBehaviour
        {
            void Update()
            {
                var link = DesktopLinks.TakePending(l => !WebAuth.IsCallback(l));
                if (link != null) Receive(link);
            }
        }
    }
}
