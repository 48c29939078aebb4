/*
 * The spectator side of tournaments: a cap on live boards, the entry status enum, and the
 * interface each game's board implements for the shared watch screen. The screen reads Competition
 * and the seat mappings, re-reads the board on Changed, and hears resume failures through Refused.
 * Resume does anything only while MeAuto reports the viewer's seat as automated.
 */
using System;

namespace Fenverel.Tournaments
{
    /// <summary>
    /// The spectator screen's work limits, one definition: at most this many live
    /// tables at once. Every board past the working set is a name list, loaded on open.
    /// </summary>
    public static class CompetitionWatchConfig
    {
        /// <summary>
        /// Five live boards at most; in a tournament with eight boards, the other three are name
        /// lists until opened.
        /// </summary>
        public const int DefaultMax = 5;
    }

    /// <summary>
    /// One account's place in a tournament, as the bracket screen renders it.
    /// Unrecognized wire text is <b>Registered, not a refusal</b>: a server that grows a
    /// new state must not turn every existing client's roster into a wall of things a
    /// participant cannot do.
    /// </summary>
    public enum EntryStatus
    {
        /// <summary>Entered, not yet given a bracket seat.</summary>
        Registered,

        /// <summary>Entered and given a real bracket seat.</summary>
        Seated,

        /// <summary>Entered but never given a seat the schedule uses; the screen says why
        /// before that appears to be a bug.</summary>
        NotSeated,
        Excluded,
        Withdrawn,
    }

    /// <summary>
    /// The seam between the generic spectator screen and one game's live board. The
    /// board implements it from its own seat relative to <see cref="Competition"/>; the
    /// screen never casts to a concrete board type, which is how one shell serves both games.
    /// </summary>
    public interface ICompetitionTable
    {
        /// <summary>Who is where, for the round the board is on, already rotated to the
        /// viewer when the viewer has a seat. Null until the first snapshot arrives.</summary>
        MatchCompetition Competition { get; }

        /// <summary>Seated players physically bound to this board, 2 fenverel / 4 bint.</summary>
        int Players { get; }

        /// <summary>Maps a tournament-absolute seat to this watcher's left, top, right, or
        /// bottom table corner.</summary>
        int RelSeat(int index);

        /// <summary>This account's index into the FULL seat order, -1 when it holds no seat
        /// anywhere in the competition.</summary>
        int MyIndex { get; }

        /// <summary>Whether this watcher's own seat is being played automatically: the board
        /// stays bound and the screen explains the state in place.</summary>
        bool MeAuto { get; }

        int Round { get; }
        int SeatCount { get; }

        /// <summary>True between an explicit Resume request and the read confirming it.</summary>
        bool ResumePending { get; }

        /// <summary>Asks the server to hand the viewer's own seat back to the viewer, from the
        /// state <see cref="MeAuto"/> reports. A no-op everywhere but that one state.</summary>
        void Resume();

        /// <summary>The board changed and should be re-read.</summary>
        event Action Changed;

        /// <summary>A resume the server could not honor (its own failed reason): the
        /// screen's only line out for an ordinary refusal, since this path, unlike the
        /// terminal line, leaves the board on air.</summary>
        event Action<string> Refused;
    }
}
