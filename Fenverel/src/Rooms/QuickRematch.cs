/*
 * Stateless decision helpers for the quick-room flows. They map a Play-again response or a join
 * result to an enum outcome that the caller acts on, and they count the members still deciding on
 * a rematch. AfterAgain prefers a returned room over any error key; only when no room came back
 * does the key choose between rejoining a started table and searching again. AfterJoin reads the
 * check first and looks at the error key only on failure.
 */
using System.Collections.Generic;
using Fenverel.Online;

namespace Fenverel.Rooms
{
    /// <summary>
    /// What to do with the tap that races a Play-again deal: the waiting <see cref="Room"/> when it
    /// answers, or the error key when it does not.
    /// </summary>
    public static class QuickRematch
    {
        public enum Next { Wait, Table, Rejoin, Search }

        /// <summary>Errors that mean the next deal already opened.</summary>
        private static readonly HashSet<string> StartedKeys = new HashSet<string>
        {
            "ROOM_NOT_MEMBER", "ROOM_IN_MATCH", "MATCH_IN_PROGRESS",
            "QUICK_STARTED", "ROOM_QUICK_STARTED", "QUICK_AGAIN_STARTED"
        };

        /// <summary>True when a racing call means the table started without us.</summary>
        public static bool StartedWithoutMe(string key)
        {
            return key != null && StartedKeys.Contains(key);
        }

        /// <summary>
        /// What to do with the racing call. A <paramref name="fresh"/> room means waiting when
        /// <see cref="Room.MatchId"/> is empty and going to the table when it is set; without one,
        /// the error key decides.
        /// </summary>
        public static Next AfterAgain(Room fresh, string key)
        {
            // An empty MatchId means the room is still deciding, so the caller waits; a set
            // MatchId means the next deal is running with us in it.
            if (fresh != null) return string.IsNullOrEmpty(fresh.MatchId) ? Next.Wait : Next.Table;
            return StartedWithoutMe(key) ? Next.Rejoin : Next.Search;
        }

        /// <summary>What to do after a join attempt on a row in the public list.</summary>
        public enum Regain { Sheet, Seated, Search, Offer, Session, Quiet }

        /// <summary>
        /// What to do with a check join: open the sheet, say we are seated, ask for a session,
        /// go back to the search, stay quiet, or offer the table we found.
        /// </summary>
        public static Regain AfterJoin(JoinResult result)
        {
            switch (result.Check)
            {
                case JoinCheck.LateConfirm:
                    // A late confirm opens the sheet only when the preview shows a seat in a
                    // running match; otherwise the table is offered.
                    return CanEnter(result.Preview) ? Regain.Sheet : Regain.Offer;
                case JoinCheck.Ok:        return Regain.Seated;
                case JoinCheck.NoSession: return Regain.Session;
                case JoinCheck.Failed:
                    // Keys handled silently elsewhere open nothing more.
                    if (LiveSeatPost.Silent(result.Key)) return Regain.Quiet;
                    // ROOM_QUICK and ROOM_NOT_FOUND send the user back to the search. Any other
                    // failure key, and any check not listed above, falls back to offering the
                    // table.
                    return result.Key == "ROOM_QUICK" || result.Key == "ROOM_NOT_FOUND"
                        ? Regain.Search : Regain.Offer;
                default:                  return Regain.Offer;
            }
        }

        /// <summary>Only a seated join can take the table to its sharing sheet.</summary>
        public static bool CanEnter(JoinPreview preview)
        {
            return preview != null && preview.InMatch && preview.Seat.HasValue;
        }

        /// <summary>
        /// How many other members of a quick room have not yet answered whether to play again.
        /// </summary>
        public static int Deciding(Room room)
        {
            // Null and non-quick rooms give 0, which leaves PlayNowHeld false.
            if (room == null || !room.Quick) return 0;
            var n = 0;
            foreach (RoomMember member in room.Members)
                if (member.QuickPending && !member.IsMe) n++;
            return n;
        }

        /// <summary>True when the button must still read Play again — at least one seat is unanswered.</summary>
        public static bool PlayNowHeld(Room room) { return Deciding(room) > 0; }
    }
}
