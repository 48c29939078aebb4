/*
 * Describes a table: bot level, rounds, seats, room, fee, turn time, teams and kasho. It turns
 * these into a FenverelConfig that also carries fixed rule values.
 */
using System;

namespace Fenverel.Domain
{
    public sealed class GameSetup : IEquatable<GameSetup>
    {
        /// <summary>
        /// Defaults are Normal bots and 5 rounds, plus the constructor's other defaults: 4 seats,
        /// no room, no fee, turn time 0, no teams and kasho on.
        /// </summary>
        public static readonly GameSetup Defaults = new(BotLevel.Normal, 5);

        public BotLevel Level { get; }
        public int Rounds { get; }
        public int Seats { get; }
        public string RoomName { get; }
        public string RoomId { get; }
        public int EntryFee { get; }
        public int TurnSeconds { get; }
        public bool Teams { get; }
        public bool Kasho { get; }

        public GameSetup(BotLevel level, int rounds, int seats = 4, string roomName = null,
            string roomId = null, int entryFee = 0, int turnSeconds = 0, bool teams = false,
            bool kasho = true)
        {
            Kasho = kasho;
            Teams = teams; Level = level; Rounds = rounds; Seats = seats;
            RoomName = roomName; RoomId = roomId; EntryFee = entryFee;
            TurnSeconds = turnSeconds;
        }

        /// <summary>
        /// Builds a new FenverelConfig on each read. The turn time passes through only when
        /// FenverelConfig.IsTurnSeconds accepts it and is otherwise 45, so the default 0 becomes 45
        /// unless that check accepts 0.
        /// </summary>
        public FenverelConfig Config => new FenverelConfig(
            Seats, null, 14, null, Rounds, 85, 2, 1, true, 3, 200, null, 2, null, 100, null, 400, null, null,
            800, null, null, 200, null, 400, null, 800, null, null, null, null, null, null,
            Teams, FenverelConfig.IsTurnSeconds(TurnSeconds) ? TurnSeconds : FenverelConfig.DefaultTurnSeconds, 45, Kasho);

        public bool Equals(GameSetup o) => o != null && Level == o.Level && Rounds == o.Rounds &&
            Seats == o.Seats && RoomName == o.RoomName && RoomId == o.RoomId &&
            EntryFee == o.EntryFee && TurnSeconds == o.TurnSeconds && Teams == o.Teams;
        public override bool Equals(object obj) => Equals(obj as GameSetup);
        public override int GetHashCode() => ((int)Level * 31 + Rounds) * 31 + Seats;
    }
}
