/*
 * Enums for the room browser and room creation: code lookups, join checks, row actions, draft
 * errors, privacy, row status, list filters and seat positions.
 */

namespace Fenverel.Rooms
{
    public enum CodeLookup { Found, NotFound, Offline, RateLimited, NoSession, Failed }
    public enum JoinCheck { Ok, NotPlayable, Reserve, NeedsCode, Insufficient, Unavailable, Kicked, Failed, NoSession, LateConfirm }
    public enum RoomAction { Join, Reserve, EnterCode }
    public enum RoomDraftError
    {
        None,
        EmptyName,
        NameTooLong,
        SeatsNotPlayable,
        FeeNotAllowed,
        TurnNotAllowed,
    }
    public enum RoomPrivacy { Public, Private }

    /// <summary>The browser row's states: a code it cannot show is a room that cannot
    /// be opened either, so an unknown wire value reads as private rather than as another state.</summary>
    public enum RoomStatus { Open, Full, Private }
    /// <summary>
    /// The seat filters cover tables of four to seven seats, plus a filter for private rooms.
    /// </summary>
    public enum RoomsFilter
    {
        All,
        Seats4,
        Seats5,
        Seats6,
        Seats7,
        Private,
    }
    /// <summary>
    /// Eight positions around the table: the top row left to right, then the two sides, then the
    /// bottom row left to right.
    /// </summary>
    public enum SeatSlot
    {
        TopLeft,
        Top,
        TopRight,
        Left,
        Right,
        BottomLeft,
        Bottom,
        BottomRight,
    }
}
