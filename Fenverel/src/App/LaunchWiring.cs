/*
 * Static wiring steps, each run once at launch. LaunchWiring.Init runs from Start, before the
 * intro, and starts update checks, account reconnection, attribution and a live-content boot
 * check. AfterIntro starts Game Center only once the intro is out of the way. NativeWiring points
 * sharing at the native share sheet where there is one, and passes incoming link codes to the Home
 * lobby when it appears.
 */
using System;
using Fenverel.Attribution;
using Fenverel.Core.Links;
using Fenverel.Core.Loc;
using Fenverel.Core.Platform;
using Fenverel.Core.UI;
using Fenverel.Shell.Data;
using Fenverel.Shell.Onboarding;
using Fenverel.Updates;
using Fenverel.Shell.Home;
using Fenverel.MusicRoom;
using Fenverel.Notifications;
using Fenverel.Online;
using Fenverel.Social;
using Fenverel.Social.Hub;
using Fenverel.Store;
using Fenverel.Themes;
using Fenverel.Tournaments;
using UnityEngine;

namespace Fenverel.App
{
    /// <summary>
    /// Where things meet: the launch order, wired once.
    /// </summary>
    internal static class LaunchWiring
    {
        public static void Init(Router router)
        {
            AppUpdate.Init(router);

            AuthService.Reconnect();
            AttributionEvents.Init(router);
            Fenverel.LiveContent.ContentWiring.BootCheck();
        }

        /// <summary>Anything whose first user is the menu waits until the intro is out of the
        /// way.</summary>
        public static void AfterIntro() => GameCenterWiring.Init();
    }

    /// <summary>Where sharing, opening links from outside, and hardware buttons meet the
    /// screens. Each screen only declares a handler; platform work that must exist anyway
    /// stays empty in desktop builds instead of disappearing.</summary>
    internal static class NativeWiring
    {
        public static void Init(Router router)
        {
            // Each share handler is null where NativeShare is unavailable, so whether a handler is
            // set tells whether sharing exists.
            Tournaments.CompetitionShare.Handler = NativeShare.Available
                ? text => NativeShare.Text(text) : null;

            // Progress's honours sheet hands over text and a rendered file; only the text is shared.
            Progress.ProgressShare.ShareText = NativeShare.Available
                ? (text, _) => NativeShare.Text(text)
                : null;

            // Joining a friend by code: a newly opened app or a Universal Link delivers a
            // code, and it is answered when the Home lobby appears.
            IncomingLinks.Start(DeepLinks.Open);
            // Fires every time Home becomes the screen, not only the first time. LobbyReady runs
            // 50 ms later on Home's own element scheduler.
            router.Changed += screen =>
            {
                if (screen is HomeScreen home)
                    home.Root.schedule.Execute(IncomingLinks.LobbyReady).StartingIn(50);
            };
        }
    }
}
