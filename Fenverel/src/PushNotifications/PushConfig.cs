/*
 * Constants for the push feature: the registrar's token and permission waits, its retry delays,
 * and the backend paths where a device is filed and removed.
 */
namespace Fenverel.PushNotifications
{
    public static class PushConfig
    {
        /// <summary>How long to wait for the runtime before trying again anyway.</summary>
        public const float TokenTimeout = 10f;
        /// <summary>Seconds between checks of the OS permission while it is being decided.</summary>
        public const float PermissionPoll = 1f;
        /// <summary>Stop watching after this many checks and leave the token for next launch.</summary>
        public const int PermissionPolls = 120;
        public const string AndroidChannelId = "fenverel_default";

        public const string PathDevices = "/notifications/devices";
        /// <summary>
        /// Escaping keeps the whole token in one path segment, so a token "a/b" becomes
        /// "/notifications/devices/a%2Fb".
        /// </summary>
        public static string PathDevice(string token)
            => PathDevices + "/" + System.Uri.EscapeDataString(token);

        /// <summary>Delays, in seconds, before each further registration attempt.</summary>
        public static readonly float[] RetryBackoff = { 15f, 60f, 300f };
    }
}
