/*
 * Makes the shell's routing decisions, all through the app's Router. Launch waits for the update
 * check, then goes to onboarding or home. Sign-in sends returning players home and new players to
 * profile setup. Going home first shows the notifications permission screen when that step is due,
 * based on a persisted flag recording whether it has been shown.
 */
using Fenverel.App;
using Fenverel.Core.Platform;
using Fenverel.Core.UI;
using Fenverel.PushNotifications;
using Fenverel.Shell.Data;
using Fenverel.Updates;
using UnityEngine;

namespace Fenverel.Shell
{
    public static class ShellFlow
    {
        /// <summary>
        /// Looked up on every use, so FenverelApp.Instance must exist whenever any of these methods
        /// runs.
        /// </summary>
        private static Router R => FenverelApp.Instance.Router;

        /// <summary>The splash's hand-off: unseen onboarding then, otherwise the app.</summary>
        public static void LeaveSplash()
        {
            AppUpdate.AfterLaunchCheck(() =>
            {
                if (Session.OnboardingDone) GoHomeOrPermissions();
                else R.Reset(AppRoutes.Onboarding(0));
            });
        }

        public static void GoHome() => R.Reset(AppRoutes.Home());

        /// <summary>
        /// Where a just-signed-in player lands. Only a brand-new player detours onboarding — one with a
        /// history finished it on another device.
        /// </summary>
        public static void AfterSignIn(AuthOutcome outcome)
        {
            if (outcome.Returning) GoHomeOrPermissions();
            else R.Push(AppRoutes.ProfileSetup(false)); // new player → profile setup
        }

        /// <summary>
        /// Route home, asking for notifications first when it's time.
        /// </summary>
        public static void GoHomeOrPermissions()
        {
            if (PermissionStep.Due(AppPermissions.Notifications, PermissionsShown))
            {
                // Reset rather than Push, so the permission screen replaces the whole stack
                // instead of sitting on top of it.
                R.Reset(AppRoutes.Permissions(returning: true));
                return;
            }
            GoHome();
        }

        public static bool PermissionsShown
        {
            get => PlayerPrefs.GetInt("onboarding.permissions.shown", 0) == 1;
            // Stored as 1 or 0 and saved at once, so the value is written to disk rather than
            // waiting for a later save.
            set { PlayerPrefs.SetInt("onboarding.permissions.shown", value ? 1 : 0); PlayerPrefs.Save(); }
        }

        public static void SignedOut() => R.Reset(AppRoutes.Login());
    }
}
