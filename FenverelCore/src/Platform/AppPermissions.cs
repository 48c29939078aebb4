/*
 * Reports and requests the app's OS permissions. Notifications are always reported as granted and
 * their request does nothing, while the microphone goes through Unity's user-authorization API and
 * a link to the system settings.
 */
using UnityEngine;

namespace Fenverel.Core.Platform
{
    /// <summary>The OS permissions the app holds, asked for when one of its features needs them.</summary>
    public static class AppPermissions
    {
        /// <summary>Notifications need no asking on this platform.</summary>
        public static PermissionState Notifications => PermissionState.Granted;

        /// <summary>
        /// There is nothing to request, since Notifications already reads Granted.
        /// </summary>
        public static void RequestNotifications() { }

        public static bool Microphone => Application.HasUserAuthorization(UserAuthorization.Microphone);

        /// <summary>Asks the OS for microphone access.</summary>
        public static AsyncOperation RequestMicrophone() => Application.RequestUserAuthorization(UserAuthorization.Microphone);

        /// <summary>Opens the system's microphone privacy settings.</summary>
        public static void OpenSettings()
        {
            Application.OpenURL("ms-settings:privacy-microphone");
        }
    }
}
