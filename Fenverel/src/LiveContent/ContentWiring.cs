/*
 * Starts the live-content system and reapplies the catalogs on every change. Init loads content
 * and applies the catalogs each time it is called, but it subscribes to RemoteContent.Changed and
 * sets RemoteAssets.Quiet only on the first call. LobbyShown and BootCheck forward to
 * RemoteContent.
 */
using System;
using Fenverel.App;
using Fenverel.Core.Content;
using Fenverel.Core.UI;
using Fenverel.Social.Emotes;
using UnityEngine;

namespace Fenverel.LiveContent
{
    /// <summary>Boots live content and reapplies the catalogs whenever it changes.</summary>
    public static class ContentWiring
    {
        /// <summary>
        /// Guards the one-time wiring, so repeated Init calls never add duplicate Changed handlers.
        /// </summary>
        static bool _ready;

        /// <summary>Loads live content; the change handling is wired only once.</summary>
        public static void Init()
        {
            try
            {
                // Test overrides are honored only in debug builds, so store builds cannot be redirected.
                string offline = null;
                if (Debug.isDebugBuild)
                    {
                        string url = ContentE2E.Arg("-kk-content-url");
                        if (!string.IsNullOrEmpty(url))
                            RemoteContent.BaseUrl = url.TrimEnd('/');
                        offline = ContentE2E.Arg("-kk-content-root");
                    }
                // A missing or empty offline root is passed as null.
                RemoteContent.Init(string.IsNullOrEmpty(offline) ? null : offline);
                ContentCatalogs.Apply();
            }
            catch (Exception e) { Debug.LogWarning("[Content] boot: " + e.Message); }

            if (_ready) return;
            _ready = true;

            // Quiet is given the function itself, so the top screen is checked each time it is
            // read.
            RemoteAssets.Quiet = UsingWorld;

            RemoteContent.Changed += () =>
            {

                // Catalogs and texts are reapplied first, and only then is EmoteStore told about
                // the change.
                ContentCatalogs.Apply();
                EmoteStore.CatalogChanged();
            };
        }

        /// <summary>Triggers a content check.</summary>
        public static void BootCheck() { RemoteContent.CheckNow(); }

        /// <summary>Reports lobby entry with the oldest content version still on the router.</summary>
        public static void LobbyShown(Fenverel.Core.UI.Router router)
        {

            // With no router, int.MinValue is reported in place of a version.
            RemoteContent.LobbyShown(router != null ? router.OldestContentVersion() : int.MinValue);

        }

        static bool UsingWorld()
        {
            var app = FenverelApp.Instance;
            if (app == null) return false;
            var screen = app.Router?.Top;
            return screen != null && screen.UsesWorld;
        }
    }
}
