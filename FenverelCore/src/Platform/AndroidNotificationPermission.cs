/*
 * Maps what Android reports about the notification permission to a single PermissionState,
 * together with whether a request is running and whether one was made before. The caller supplies
 * all four inputs, so the class holds no state.
 */
using UnityEngine;

namespace Fenverel.Core.Platform
{
    /// <summary>
    /// Android 13's POST_NOTIFICATIONS: the notification permission's state, worked out from
    /// what Android reports and whether the app has asked before.
    /// </summary>
    public static class AndroidNotificationPermission
    {
        /// <summary>Android 13 · Tiramisu: the release POST_NOTIFICATIONS was introduced in.</summary>
        public const int FirstApi = 33;
        public const string Name = "android.permission.POST_NOTIFICATIONS";

        /// <summary>
        /// PlayerPrefs key recording that the prompt was shown, which distinguishes
        /// "never asked" from a refusal.
        /// </summary>
        public const string PrefsAsked = "permissions.notifications.asked";

        /// <summary>
        /// Granted below Android 13 or once granted; Asking while a request is outstanding;
        /// NotAsked before the first ask; otherwise Denied.
        /// </summary>
        public static PermissionState State(int sdk, bool granted, bool asking, bool askedBefore)
        {
            // The checks run in order, so granted wins over asking. With sdk 32, any inputs give
            // Granted; with sdk 33, granted false, asking false and askedBefore true, the result
            // is Denied.
            if (sdk < FirstApi || granted) return PermissionState.Granted;
            if (asking) return PermissionState.Asking;
            if (!askedBefore) return PermissionState.NotAsked;
            return PermissionState.Denied;
        }
    }
}
