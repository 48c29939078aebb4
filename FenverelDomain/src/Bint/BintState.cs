/*
 * Holds the complete mutable state of one game: configuration, phase, per-seat hands, passes,
 * tricks, totals, round history and an event list. Clone copies the collections that change during
 * play so the copy can diverge from the original. Digest renders the state as a text fingerprint
 * that ignores card order within hands.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Fenverel.Domain.Bint {
    /// <summary>
    /// Immutable event record in which unused fields default to -1.
    /// </summary>
    public readonly struct BintEvent {
        public readonly BintEventKind Kind;
        public readonly int Seat;
        public readonly int Card;
        public readonly int Aux;
        public BintEvent(BintEventKind kind, int seat = -1, int card = -1, int aux = -1) {
            Kind = kind; Seat = seat; Card = card; Aux = aux;
        }
    }

    // Raundun her oyuncu icin muhasebesi. Ozet bunun bir dizisidir.
    public sealed class SeatRound {
        public int Seat;
        public int Tricks;           // aldigi el sayisi
        public int CardPoints;
        public bool Minus;
        public int[] Cards = Array.Empty<int>();
        public RoundKind Kind;
        public int MinusPenalty;
        public int Delta;
    }

    // Bir round'un tamamlanmis ozeti.
    public sealed class RoundResult {
        public int Round;
        public int Dealer;
        public bool Fasl;
        public int QueenRevealer = -1;
        public int TenRevealer = -1;
        public SeatRound[] Seats = Array.Empty<SeatRound>();
    }

    public sealed class BintState {
        public BintConfig Config;
        public int Seats => Config.Seats;
        public long Seed;
        public int Round;
        public List<int[]> DealerReveals = new List<int[]>();
        public int Dealer;
        public BintPhase Phase;
        public bool IsFasl;
        public int[] FaslSeats;
        public PassDir Dir;
        public int[][] PassChoice;   // null=secmedi
        public int[][] Passed, Received;
        public bool[] Ready;
        public bool[] Minus;
        public int Leader, Turn;
        public int TrickNo;
        public List<int> TrickSeats = new List<int>(), TrickCards = new List<int>();
        public List<int> LogSeats = new List<int>(), LogCards = new List<int>();
        public int[] LastTrickSeats = Array.Empty<int>(), LastTrickCards = Array.Empty<int>();
        public int LastTrickWinner = -1;
        public List<int>[] Hands, Taken;
        public int[] TricksWon, Totals;
        public int QueenRevealer = -1, TenRevealer = -1;
        public List<RoundResult> History = new List<RoundResult>();
        public RoundResult Last;
        public int Winner = -1;
        public int[] Losers = Array.Empty<int>();
        public bool GameEnds;
        /// <summary>
        /// SawaSeat is -1 when no sawa is pending, and Digest prints sawa data only when it is set.
        /// </summary>
        public int SawaSeat = -1;
        public int SawaTricks;
        public int[][] SawaHands;
        public List<BintEvent> Events = new List<BintEvent>();

        /// <summary>
        /// Starts from a shallow MemberwiseClone, then copies the outer arrays and lists. Inner
        /// arrays of PassChoice, Passed and Received, RoundResult entries in History, FaslSeats,
        /// SawaHands and the LastTrick arrays stay shared, so they must be replaced rather than
        /// edited in place. The per-seat arrays copied here must be non-null.
        /// </summary>
        public BintState Clone() {
            BintState c = (BintState)MemberwiseClone();
            c.DealerReveals = new List<int[]>(DealerReveals);
            c.PassChoice = (int[][])PassChoice.Clone();
            c.Passed = (int[][])Passed.Clone();
            c.Received = (int[][])Received.Clone();
            c.Ready = (bool[])Ready.Clone();
            c.Minus = (bool[])Minus.Clone();
            c.Hands = CloneLists(Hands);
            c.TrickSeats = new List<int>(TrickSeats);
            c.TrickCards = new List<int>(TrickCards);
            c.Taken = CloneLists(Taken);
            c.LogSeats = new List<int>(LogSeats);
            c.LogCards = new List<int>(LogCards);
            c.TricksWon = (int[])TricksWon.Clone();
            c.Totals = (int[])Totals.Clone();
            c.History = new List<RoundResult>(History);
            // The copy starts with an empty event list instead of inheriting the source's events.
            c.Events = new List<BintEvent>();
            return c;
        }


        private static List<int>[] CloneLists(List<int>[] src) {
            List<int>[] d = new List<int>[src.Length];
            for (int i = 0; i < src.Length; i++)
                d[i] = new List<int>(src[i]);
            return d;
        }

        /// <summary>
        /// Null between tricks; otherwise the suit of the trick's first card.
        /// </summary>
        public Suit? LedSuit => TrickCards.Count == 0 ? null : (Suit?)Kc.Suit(TrickCards[0]);

        /// <summary>
        /// Hands are sorted first, so the same holding in any order gives the same text. PassChoice
        /// contributes only whether it is set, and Seed, History, the logs and events are left out.
        /// </summary>
        public string Digest() {
            StringBuilder sb = new StringBuilder();
            sb.Append("r").Append(Round).Append(" d").Append(Dealer).Append(" p").Append((int)Phase)
              .Append(" f").Append(IsFasl ? 1 : 0).Append(" L").Append(Leader)
              .Append(" T").Append(Turn).Append(" k").Append(TrickNo)
              .Append(" q").Append(QueenRevealer).Append(" t").Append(TenRevealer)
              .Append(" e").Append(GameEnds ? 1 : 0).Append(" w").Append(Winner);
            sb.Append(" F[");
            if (FaslSeats != null) sb.Append(string.Join(",", FaslSeats));
            sb.Append("]");
            for (int s = 0; s < Seats; s++) {
                List<int> eh = new List<int>(Hands[s]); eh.Sort();
                sb.Append(" H").Append(s).Append("=").Append(string.Join(",", eh));
                sb.Append(" R").Append(s).Append(Ready[s] ? "1" : "0")
                  .Append(Minus[s] ? "m" : "-").Append(PassChoice[s] == null ? "n" : "y")
                  .Append(TricksWon[s]).Append("/").Append(Totals[s]);
            }
            sb.Append(" tr=");
            // The trick in progress is written in play order as seat:card pairs.
            for (int i = 0; i < TrickCards.Count; i++) sb.Append(TrickSeats[i]).Append(":").Append(TrickCards[i]).Append(";");
            if (SawaSeat >= 0) sb.Append(" sw").Append(SawaSeat).Append("x").Append(SawaTricks);
            return sb.ToString();
        }
    }
}
