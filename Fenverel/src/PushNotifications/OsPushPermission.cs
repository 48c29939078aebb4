/*
 * Supplies the registrar with the notification permission, reading AppPermissions on every access.
 */
using Fenverel.Core.Platform;

namespace Fenverel.PushNotifications
{
    /// <summary>
    /// The OS answer, read live, so a later answer changes what to do.
    /// </summary>
    internal sealed class OsPushPermission : IPushPermission
    {
        public PermissionState State => AppPermissions.Notifications;
    }
}
