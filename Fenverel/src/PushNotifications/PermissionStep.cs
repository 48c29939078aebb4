/*
 * Decides whether Home should still show the notification prompt.
 */
using Fenverel.Core.Platform;

namespace Fenverel.PushNotifications
{
    /// <summary>
    /// Whether Home still owes the user the notification prompt: only when it
    /// has not been shown on this install and the permission is still undecided.
    /// </summary>
    public static class PermissionStep
    {
        /// <summary>
        /// Asking gives false here, although the registrar keeps polling on it.
        /// </summary>
        public static bool Due(PermissionState notifications, bool shownOnThisInstall)
            => !shownOnThisInstall && notifications == PermissionState.NotAsked;
    }
}
