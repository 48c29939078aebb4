/*
 * Helpers for writing scripted positions of a four-seat trick game. BintSpots maps spot values to
 * seat indexes and lowercase underscore names, and ShownTrick pairs seats with cards and asks
 * BintRules for the winner. BintScenario.Build turns a partly hand-written position (some hands,
 * taken piles, a trick in progress) into a full BintState. It checks card ids, deals all unnamed
 * cards with a seeded shuffle and throws when the counts do not add up. Score scores given taken
 * piles by patching a fresh game state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fenverel.Domain;
using Fenverel.Domain.Bint;
using Fenverel.Tutorial;

namespace Fenverel.Features.Tutorial.Bint
{
    public static class BintSpots
    {
        /// <summary>
        /// There is no range check, so seat values outside 0–3 give spots past Seat3 or before
        /// Seat0.
        /// </summary>
        public static BintSpot SeatAt(int seat) => BintSpot.Seat0 + seat;
        /// <summary>
        /// This relies on Seat0 through Seat3 being consecutive, and any other spot gives -1.
        /// </summary>
        public static int Seat(this BintSpot s) => s < BintSpot.Seat0 || s > BintSpot.Seat3 ? -1 : s - BintSpot.Seat0;
        /// <summary>
        /// All four seats share the name "seat", and other spots get converted names.
        /// </summary>
        public static string Name(this BintSpot s) => Seat(s) >= 0 ? "seat" : ToCamel(s.ToString());

        /// <summary>
        /// Puts an underscore before every capital except the first and lowercases everything, so
        /// "AbCd" becomes "ab_cd".
        /// </summary>
        static string ToCamel(string pascal)
        {
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < pascal.Length; i++)
            {
                char c = pascal[i];
                if (i > 0 && char.IsUpper(c)) sb.Append('_');
                sb.Append(char.ToLowerInvariant(c));
            }
            return sb.ToString();
        }
    }

    public sealed class KeyArg : TutorialArg
    {
        public readonly string Key;
        public KeyArg(string key) { Key = key; }
    }

    public sealed class ShownTrick
    {
        public readonly IReadOnlyList<int> Seats;
        public readonly IReadOnlyList<int> Cards;

        public ShownTrick(IReadOnlyList<int> seats, IReadOnlyList<int> cards)
        {
            if (seats.Count != cards.Count) throw new ArgumentException("one card per seat");
            Seats = seats;
            Cards = cards;
        }

        /// <summary>
        /// The winner is recomputed through BintRules on every read.
        /// </summary>
        public int Winner => BintRules.TrickWinner(Seats, Cards);
    }

    public static class BintScenario
    {
        public const int Me = 0;
        public const int Seats = 4;

        public static BintConfig Config(BintOptions options = null) => new BintConfig(Seats, options);
        public static int C(string face) => TutorialCards.Parse(face);
        public static List<int> Cs(string faces) => TutorialCards.Many(faces);

        /// <summary>
        /// Builds a complete state from named cards. Any hand left null is dealt from the unused
        /// cards, and any seat whose tricksWon exceeds its given pile is padded. When leader is
        /// unset it defaults to the seat after the dealer, so dealer 3 gives leader 0.
        /// </summary>
        public static BintState Build(
            IReadOnlyList<IReadOnlyList<int>> hands,
            BintPhase phase = BintPhase.Play,
            int dealer = 3,
            int round = 1,
            int leader = -1,
            IReadOnlyList<int> trick = null,
            IReadOnlyList<IReadOnlyList<int>> taken = null,
            IReadOnlyList<int> tricksWon = null,
            bool[] minus = null,
            int queenRevealer = -1,
            int tenRevealer = -1,
            int[] totals = null,
            bool[] ready = null,
            BintOptions options = null,
            long seed = 7L)
        {
            int n = Seats;
            var cfg = Config(options);
            trick ??= Array.Empty<int>();
            if (leader < 0) leader = (dealer + 1) % n;

            var used = new HashSet<int>();
            int named = 0;
            // Rejects ids outside 0–51 and counts every mention, and the count lets duplicates be
            // caught below.
            void Claim(IEnumerable<int> cards)
            {
                foreach (int c in cards)
                {
                    if (c < 0 || c > 51) throw new ArgumentException("card id " + c);
                    used.Add(c);
                    named++;
                }
            }

            var piles = new List<int>[n];
            for (int p = 0; p < n; p++)
            {
                piles[p] = taken != null && p < taken.Count && taken[p] != null ? taken[p].ToList() : new List<int>();
                Claim(piles[p]);
            }
            for (int s = 0; s < n; s++) if (hands != null && s < hands.Count && hands[s] != null) Claim(hands[s]);
            Claim(trick);
            // A card named twice, say once in a hand and once in a pile, adds 2 to named but only
            // 1 to used.
            if (used.Count != named) throw new ArgumentException("a card is used twice in the scenario");

            var rest = new List<int>();
            for (int c = 0; c < 52; c++) if (!used.Contains(c)) rest.Add(c);
            // The fixed seed makes the dealt remainder identical on every run with the same seed.
            GameRandom.Seeded(seed).Shuffle(rest);

            int at = 0;
            // Non-point cards come first so that padding taken piles uses up harmless cards before
            // any point card.
            var byPoints = rest.Where(c => !Bc.IsPoint(c)).Concat(rest.Where(Bc.IsPoint)).ToList();

            var filled = new HashSet<int>();
            for (int s = 0; s < n; s++)
            {
                // For example, tricksWon 3 with 5 cards given needs 3·4 − 5 = 7 more. A negative
                // need adds nothing, and the whole-trick check below then decides. First throws if
                // the unused cards run out.
                int need = (tricksWon != null && s < tricksWon.Count ? tricksWon[s] * Seats : 0) - piles[s].Count;
                for (int k = 0; k < need; k++)
                {
                    int c = byPoints.First(x => !filled.Contains(x));
                    filled.Add(c);
                    piles[s].Add(c);
                }
            }
            // Padding cards leave the pool in the shuffled order, so what remains is what the
            // hands get dealt.
            rest = rest.Where(c => !filled.Contains(c)).ToList();

            int total = 0;
            for (int s = 0; s < n; s++)
            {
                // Every pile must hold whole tricks, and total counts the tricks already finished.
                if (piles[s].Count % Seats != 0) throw new ArgumentException("seat " + s + " took a part of a trick");
                total += piles[s].Count / Seats;
            }

            bool[] inTrick = new bool[n];
            // Seats that have played in the current trick go from the leader upward. With leader 2
            // and 3 cards on the table, that is seats 2, 3 and 0.
            for (int i = 0; i < trick.Count; i++) inTrick[(leader + i) % n] = true;

            var hs = new List<int>[n];
            for (int seat = 0; seat < n; seat++)
            {
                // Each hand holds the hand size minus finished tricks, minus one more if the seat
                // already played to the current trick. A given hand must match this count exactly.
                int give = cfg.HandSize - total - (inTrick[seat] ? 1 : 0);
                if (hands != null && seat < hands.Count && hands[seat] != null)
                {
                    hs[seat] = hands[seat].ToList();
                    if (hs[seat].Count != give)
                        throw new ArgumentException("seat " + seat + " holds " + hs[seat].Count + ", not " + give);
                }
                else
                {
                    // Unset hands are dealt in consecutive slices of the pool in seat order, and
                    // GetRange throws if the pool is too short.
                    hs[seat] = rest.GetRange(at, give);
                    at += give;
                }
            }
            // Every card must land somewhere, so leftover pool cards are an error as well.
            if (at != rest.Count) throw new ArgumentException((rest.Count - at) + " cards left over");
            foreach (var h in hs) Bc.SortHand(h);

            var log = new List<int>();
            for (int i = 0; i < trick.Count; i++) log.Add((leader + i) % n);
            var logCards = new List<int>();
            var logSeats = new List<int>();
            // The history lists each seat's taken cards grouped by seat, followed by the current
            // trick, and not in real play order.
            for (int s = 0; s < n; s++)
            {
                foreach (int c in piles[s])
                {
                    logCards.Add(c);
                    logSeats.Add(s);
                }
            }
            logCards.AddRange(trick);
            logSeats.AddRange(log);

            var dir = BintRules.Direction(cfg.Options, n, round, false);
            // Ready defaults to all true only in the Play phase. Turn in Play is the first seat
            // after those already in the trick, and otherwise it is the leader. Totals are cloned
            // so the caller's array is not shared with the state.
            return new BintState
            {
                Config = cfg,
                Seed = seed,
                Round = round,
                Dealer = dealer,
                Phase = phase,
                IsFasl = false,
                FaslSeats = null,
                Hands = hs,
                Dir = dir,
                PassChoice = new int[n][],
                Passed = Enumerable.Range(0, n).Select(_ => Array.Empty<int>()).ToArray(),
                Received = Enumerable.Range(0, n).Select(_ => Array.Empty<int>()).ToArray(),
                Ready = ready ?? Enumerable.Repeat(phase == BintPhase.Play, n).ToArray(),
                Minus = minus ?? new bool[n],
                QueenRevealer = queenRevealer,
                TenRevealer = tenRevealer,
                Leader = leader,
                Turn = phase == BintPhase.Play ? (leader + trick.Count) % n : leader,
                TrickSeats = log,
                TrickCards = trick.ToList(),
                TrickNo = total,
                Taken = piles,
                TricksWon = piles.Select(t => t.Count / Seats).ToArray(),
                LogSeats = logSeats,
                LogCards = logCards,
                Totals = totals != null ? (int[])totals.Clone() : new int[n],
            };
        }

        /// <summary>
        /// Seed 1 gives the same base game on every call.
        /// </summary>
        public static BintState Book() => BintRules.NewGame(Config(), 1L);

        /// <summary>
        /// Only taken piles, trick counts, minus flags and revealers are overwritten. Everything
        /// else keeps the fresh game's values. TricksWon uses integer division, so a pile of 6
        /// cards counts as 1 trick.
        /// </summary>
        public static RoundResult Score(IReadOnlyList<IReadOnlyList<int>> taken, bool[] minus = null, int queenRevealer = -1, int tenRevealer = -1)
        {
            var s = Book().Clone();
            s.Taken = taken.Select(t => t.ToList()).ToArray();
            s.TricksWon = taken.Select(t => t.Count / Seats).ToArray();
            s.Minus = minus ?? new bool[Seats];
            s.QueenRevealer = queenRevealer;
            s.TenRevealer = tenRevealer;
            return BintRules.Score(s);
        }
    }
}
