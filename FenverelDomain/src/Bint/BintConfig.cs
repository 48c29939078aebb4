/*
 * Holds the table size and rule options, and derives hand and deck size from the seat count. The
 * checked constructors accept only 4 or 5 seats and store a clone of the options, or fresh
 * defaults when null.
 */
using System;
namespace Fenverel.Domain.Bint {
    public sealed class BintConfig {
        public int Seats = 4;
        public BintOptions Options = new BintOptions();
        public int Limit => Options.Limit;
        public int PassSeconds => Options.PassSeconds;
        public int WindowSeconds => Options.WindowSeconds;
        public int PlaySeconds => Options.PlaySeconds;

        /// <summary>
        /// This constructor skips validation and keeps 4 seats with default options.
        /// </summary>
        public BintConfig() { }
        public BintConfig(int seats, int limit = 151) : this(seats, BintOptions.WithLimit(limit)) { }
        public BintConfig(int seats, BintOptions options) {
            if (seats != 4 && seats != 5) throw new ArgumentOutOfRangeException("seats");
            Seats = seats;
            Options = options == null ? new BintOptions() : options.Clone();
        }

        public int HandSize => Seats == 4 ? 13 : 10;     // 5 kisi: 52-2=50, 10x5
        public int PassCount => Options.PassCountFor(Seats);

        public int DeckSize => Seats == 4 ? 52 : 50;
    }
}
