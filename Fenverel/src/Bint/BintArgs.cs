/*
 * Two plain data holders. BintArgs collects what a table needs before it starts: player, room,
 * fee, seats, rules, bot level, seed, feature flags, and hooks for an overlay, a competition and
 * the end of a match. BintOnlineUpdate carries one push from online play: this seat's view, which
 * seats are automated or away, a finished competition round and the turn clock.
 */
using Fenverel.Domain;
using Fenverel.Domain.Bint;

namespace Fenverel.Bint
{
    /// <summary>What a table starts with.</summary>
    public sealed class BintArgs
    {
        public string PlayerName;
        public string Avatar;
        public string RoomId, RoomName;
        public int EntryFee;

        public int Seats = 4;
        public BintOptions Options;
        /// <summary>
        /// Without Options the limit falls back to 151. Otherwise Options.Limit decides.
        /// </summary>
        public int Limit => Options != null ? Options.Limit : 151;
        public BotLevel Level = BotLevel.Easy;
        public long Seed = -1;

        public bool RecordMatch = true;
        public bool Clock = true;
        public bool DealerPick = true;
        public IBintOnline Online;

        /// <summary>Lets another screen sit over the table.</summary>
        public System.Func<BintController, Fenverel.Table.ITableOverlay> Overlay;

        /// <summary>Which tournament/seat/round this table plays, if any.</summary>
        public Fenverel.Tournaments.CompetitionTableInfo Competition;

        /// <summary>Fires when a match finishes on this table.</summary>
        public System.Action MatchOver;
    }

    /// <summary>An update pushed to the table by online play.</summary>
    public sealed class BintOnlineUpdate
    {
        /// <summary>The viewer's own authoritative view (actions/deck are for this seat).</summary>
        public BintView View;

        /// <summary><see cref="View"/> was played automatically rather than by the viewer.</summary>
        public bool Auto;

        /// <summary>Which visible seats the server is playing for.</summary>
        public bool[] AutoSeats;

        /// <summary>Which seats' players are connected but have stopped playing.</summary>
        public bool[] AwaySeats;

        /// <summary>A competition room's round finished among its own seats (score
        /// is the round tally, not the game).</summary>
        public Fenverel.Tournaments.MatchCompetition Competition;
        public int[] PlayerSeats;

        /// <summary>The turn clock: whose go the server is waiting on, and how much of it.</summary>
        public double SecondsLeft = -1, TurnSeconds = -1;
    }
}
