/*
 * Maps the reason a server gives for a kick to the locale key of the toast the player sees. It
 * works either for a reason passed in or for the last reason the socket kept.
 */
using Fenverel.Core.Loc;

namespace Fenverel.Online
{
    /// <summary>
    /// Turns the reason of a server kick into the locale key of the toast the player sees.
    /// <c>host.kicked_toast</c> is the fallback for any reason this build does not know.
    /// </summary>
    public static class KickNotice
    {
        public const string RoomClosed = "roomClosed";
        public const string AdminKicked = "adminKicked";

        /// <summary>The toast's locale key for a kick reason.</summary>
        public static string Key(string reason)
        {
            if (reason == RoomClosed) return "host.admin_closed_toast";
            if (reason == AdminKicked) return "host.admin_kicked_toast";
            // Any other reason, including null or empty, falls through to the generic kick toast.
            return "host.kicked_toast";
        }

        /// <summary>The toast's locale key for the last kick reason the socket kept
        /// (`GameSocket.LastKickReason`).</summary>
        public static string CurrentKey => Key(GameSocket.LastKickReason);
    }
}
