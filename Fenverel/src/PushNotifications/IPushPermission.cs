using Fenverel.Core.Platform;

namespace Fenverel.PushNotifications
{
    /// <summary>State-only permission view. The Notifications screen must show an inbox and an
    /// off-switch, not request a prompt as a side effect of rendering.</summary>
    public interface IPushPermission
    {
        /// <summary>What is currently granted, without asking the question.</summary>
        PermissionState State { get; }
    }
}
