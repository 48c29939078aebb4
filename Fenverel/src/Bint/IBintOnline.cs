/*
 * The contract between the Bint table screen and an authoritative online match. The lobby builds
 * it, and the screen first builds from First, then calls Attach and rebuilds from each Updated.
 * Moves go out through Send, with a callback that carries any refusal. After reconnect recovery,
 * the screen calls ResumeControl only once it has been rebuilt. LeaveRoom goes back to setup with
 * the session still running; Close ends it.
 */
using System;
using Fenverel.Domain.Bint;
using Fenverel.Table;

namespace Fenverel.Bint
{
    /// <summary>
    /// The screen's view of an authoritative match. The implementation owns the
    /// connection and the opener redeem; the table never sees either, only cast,
    /// first state, and deltas.
    ///
    /// The lobby makes it (after redeeming the lobby token, so an invalid join fails
    /// without disturbing the lobby session) and hands it forward in the navigation
    /// argument, the same shape the online Fenverel table uses.
    /// </summary>
    public interface IBintOnline
    {
        string MatchId { get; }

        /// <summary>The seat's own first snapshot, already decoded: the table
        /// builds from this before any socket work runs, and rebuilds from each
        /// update it is handed.</summary>
        BintOnlineUpdate First { get; }

        /// <summary>Names and avatars in <see cref="BintState"/>'s seat order, filled
        /// once every occupied seat has a profile. Null until then.</summary>
        SeatProfile[] Cast { get; }

        /// <summary>A state the server sent after a move the seat made, or after
        /// anyone else's move: the seat only ever sees its own hand, personalized.</summary>
        event Action<BintOnlineUpdate> Updated;

        /// <summary>Cast grew after the screen was built: an opponent who connected
        /// after this seat. The placard's roster rebinds on it; the table does not.</summary>
        event Action CastChanged;

        /// <summary>Connects and joins the match; <see cref="Updated"/> fires with a
        /// non-null first state once the server has answered.</summary>
        void Attach();

        /// <summary>Encode the table's move and emit it; the server answers with the
        /// authoritative state for this seat. <paramref name="done"/> receives null
        /// on success or a short reason on a refusal, so the table can say so instead
        /// of staying silent.</summary>
        void Send(BintMove move, Action<string> done);

        /// <summary>Take control after reconnect recovery has finished and the table has
        /// been rebuilt from its latest snapshot. Buffered opponent updates can arrive while
        /// the screen is still settling; applying automation during that window can move a
        /// player-owned turn the seat has not seen yet.</summary>
        void ResumeControl();

        /// <summary>Return to the setup screen while the Bint session and authoritative
        /// opponents remain running; the seat can retake the table from setup without
        /// creating a replacement Bint match. Distinct from <see cref="Close"/>, which
        /// closes the Bint session itself.</summary>
        void LeaveRoom();

        /// <summary>Disconnect and stop applying updates. Safe to call twice, and safe
        /// after the server's terminal update.</summary>
        void Close();
    }
}
