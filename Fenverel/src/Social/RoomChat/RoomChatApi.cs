/*
 * Limits for a room's chat, and the states its screen can be in. It keeps the same length and page
 * size as ChatConfig but holds 200 rows instead of 500.
 */
using Fenverel.Rooms;
using Fenverel.Core.Loc;

namespace Fenverel.Social.RoomChat
{
    /// <summary>
    /// The limits of a room's chat.
    /// </summary>
    public static class RoomChatConfig
    {
        public const int MaxLength = 300;
        public const int PageSize = 50;

        /// <summary>How much history a screen holds before handing the front back, so an hour
        /// of scrolling cannot leave a lobby's worth of rows alive on a phone.</summary>
        public const int KeepAtMost = 200;

        /// <summary>The room pane's seat line: ONE of these at a time, cleared on
        /// the first tap, auto-cleared after four seconds, with a 38-character hard
        /// truncation.</summary>
        public const float SeatLineSeconds = 4f;

        /// <summary>
        /// A seat line longer than 38 characters is cut at that point, however long it stays on
        /// screen.
        /// </summary>
        public const int SeatLineChars = 38;
    }


    public enum RoomChatStatus { Idle, Loading, Ready, Unreachable, NotMember, SignedOut, Gone }
}
