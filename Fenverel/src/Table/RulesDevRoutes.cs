/*
 * Builds fixed table screens for the kasho hand, a scripted take-and-declare turn and a pairs
 * table with a descended partner. Each screen starts from a normal seeded deal and rearranges it
 * instead of writing a deck from scratch. Place moves chosen cards into a hand by swapping, so
 * every hand and the stock keep their sizes. Take removes a card from play, refilling a hand from
 * the end of the stock when needed. Copy and Freeze convert hands between mutable lists and
 * read-only arrays around each State.With call.
 */
using System;
using System.Collections.Generic;
using Fenverel.Core.UI;
using Fenverel.Domain;
using Fenverel.Domain.Pairs;

namespace Fenverel.Table
{
    /// <summary>
    /// Dev routes for the rules: the kasho hand, the declare flow and
    /// a pairs table with a descended partner.
    /// </summary>
    public static class RulesDevRoutes
    {
        private static readonly FenverelRules Rules = FenverelRules.Instance;

        /// <summary>
        /// The copy argument picks among cards of equal suit and rank; Paired uses 0 and 1 to form
        /// each pair.
        /// </summary>
        private static int C(Suit s, int r, int copy = 0) => Kc.Make(s, r, copy);

        /// <summary>
        /// Fourteen cards: four pairs (♠K, ♣7, ♦3, ♥A) and six singles. kasho_eligible places these
        /// into seat 0.
        /// </summary>
        private static readonly int[] Paired =
        {
            C(Suit.Spade, 13), C(Suit.Spade, 13, 1),
            C(Suit.Club, 7), C(Suit.Club, 7, 1),
            C(Suit.Diamond, 3), C(Suit.Diamond, 3, 1),
            C(Suit.Heart, 1), C(Suit.Heart, 1, 1),
            C(Suit.Heart, 5),
            C(Suit.Spade, 9), C(Suit.Diamond, 11), C(Suit.Club, 2), C(Suit.Heart, 10),
            C(Suit.Diamond, 6),
        };

        public static KkScreen Named(string name)
        {
            // Both names give the same screen.
            switch (name)
            {
                case "kasho_eligible": return Kasho(true, false);
                case "kasho_plain": return Kasho(false, false);
                case "kasho_notice": return Kasho(true, true);
                case "pretake_choice":
                case "declare_choice": return DeclareChoice();
                case "pairs_chip_partner": return PairsChip();
            }

            return null;
        }

        /// <summary>
        /// Place the named ids into a hand by swapping each with a card of
        /// that hand that isn't wanted; the swapped-out card takes the id's
        /// place in the stock or in another hand.
        /// </summary>
        private static FenverelState Place(FenverelState s, int seat, int[] want)
        {
            // The work is done on copies, so the input state is never changed.
            var hands = Copy(s.Hands);
            var stock = new List<int>(s.Stock);
            // Checking against every wanted id keeps an already placed card from being chosen as
            // the spare.
            var keep = new HashSet<int>(want);
            foreach (int id in want)
            {
                if (hands[seat].Contains(id))
                {
                    continue;
                }

                // a card of this hand that isn't wanted
                int spare = hands[seat].Find(x => !keep.Contains(x));
                // The spare goes wherever the id was, in the stock or another hand, so no card is
                // duplicated or lost.
                int inStock = stock.IndexOf(id);
                if (inStock >= 0)
                {
                    stock[inStock] = spare;
                }
                else
                {
                    for (int j = 0; j < hands.Count; j++)
                    {
                        int at = hands[j].IndexOf(id);
                        if (at >= 0)
                        {
                            hands[j][at] = spare;
                            break;
                        }
                    }
                }

                // Only now does the id replace the spare in the target hand.
                hands[seat][hands[seat].IndexOf(spare)] = id;
            }

            return s.With(b =>
            {
                b.Hands = Freeze(hands);
                b.Stock = stock;
            });
        }

        /// <summary>
        /// Takes the card out of the stock if it is there. Otherwise it takes it from the first
        /// hand that holds it and puts the last stock card in its place, keeping that hand's size.
        /// An id found nowhere changes nothing.
        /// </summary>
        private static FenverelState Take(FenverelState s, int id)
        {
            var hands = Copy(s.Hands);
            var stock = new List<int>(s.Stock);
            if (!stock.Remove(id))
            {
                foreach (var h in hands)
                {
                    int at = h.IndexOf(id);
                    if (at >= 0)
                    {
                        h[at] = stock[stock.Count - 1]; // the last stock card takes its place
                        stock.RemoveAt(stock.Count - 1);
                        break;
                    }
                }
            }

            return s.With(b =>
            {
                b.Hands = Freeze(hands);
                b.Stock = stock;
            });
        }

        private static List<List<int>> Copy(IReadOnlyList<IReadOnlyList<int>> hands)
        {
            var r = new List<List<int>>();
            foreach (var h in hands)
            {
                r.Add(new List<int>(h));
            }

            return r;
        }

        private static IReadOnlyList<int>[] Freeze(List<List<int>> hands)
        {
            var r = new IReadOnlyList<int>[hands.Count];
            for (int i = 0; i < hands.Count; i++)
            {
                r[i] = hands[i].ToArray();
            }

            return r;
        }

        /// <summary>
        /// pretake_choice/declare_choice: seat 0 takes the discarded ♠9,
        /// taps every other card, lays down and throws ♥K.
        /// </summary>
        private static KkScreen DeclareChoice()
        {
            var a = new TableArgs
            {
                Seats = 4,
                Seed = 11,
                DealerPick = false,
                AnimateDeal = false,
                TurnClock = true,
            };
            int taken = C(Suit.Spade, 9);
            // 5 spades, 6 diamonds, 2 fillers and ♥K make 14 cards.
            var mine = new List<int>();
            // seat 0's hand: ♠3–♠7, ♦3–♦8, two fillers and the card to throw
            foreach (int r in new[] { 3, 4, 5, 6, 7 })
            {
                mine.Add(C(Suit.Spade, r));
            }

            foreach (int r in new[] { 3, 4, 5, 6, 7, 8 })
            {
                mine.Add(C(Suit.Diamond, r));
            }

            mine.Add(C(Suit.Diamond, 9)); // filler
            mine.Add(C(Suit.Club, 9));    // filler
            mine.Add(C(Suit.Heart, 13));

            // Seed 11 matches the TableArgs seed.
            FenverelState s = Rules.Initial(a.Config, 11);
            s = Place(s, 0, mine.ToArray());
            // ♠9 is removed from play so it can sit alone on the discard pile without a duplicate.
            s = Take(s, taken);
            // trim every hand to 14 cards; seat 0 keeps its placed cards
            var hands = Copy(s.Hands);
            var stock = new List<int>(s.Stock);
            // Any seat over 14 cards returns its earliest cards to the end of the stock. Seat 0
            // skips its placed cards, so only extras leave.
            for (int seat = 0; seat < hands.Count; seat++)
            {
                while (hands[seat].Count > 14)
                {
                    int i = hands[seat].FindIndex(x => seat != 0 || !mine.Contains(x));
                    stock.Add(hands[seat][i]);
                    hands[seat].RemoveAt(i);
                }
            }

            // ♠9 is shown as discarded by seat 3, with seat 0 to draw. Every seat has played and
            // the event list is cleared.
            a.Initial = s.With(b =>
            {
                b.Hands = Freeze(hands);
                b.Stock = stock;
                b.Discard = new[] { taken };
                b.DiscardFromSeat = 3;
                b.CurrentSeat = 0;
                b.Phase = TurnPhase.Draw;
                b.DealerOwesThrow = false;
                b.HasPlayed = new[] { true, true, true, true };
                b.Events = new FenverelEvent[0];
            });
            int thrown = C(Suit.Heart, 13);
            // The hand is read after TakeDiscard, so ♠9 is tapped along with the rest. Only ♥K is
            // left untapped, and it is the card thrown.
            a.Script = (c, board) =>
            {
                c.TakeDiscard();
                foreach (int id in c.Game.Hands[0])
                {
                    if (id != thrown)
                    {
                        c.TapCard(id);
                    }
                }

                c.LayDown();
                c.Discard(thrown);
            };
            return new TableScreen(a);
        }

        /// <summary>
        /// pairs_chip_partner: a pairs table where seat 2 has descended with
        /// three melds and keeps three cards; seat 0 is to draw.
        /// </summary>
        private static KkScreen PairsChip()
        {
            // Three melds of 4, 4 and 3 cards, all owned by seat 2.
            var teams = new[]
            {
                new[] { C(Suit.Spade, 10), C(Suit.Spade, 11), C(Suit.Spade, 12), C(Suit.Spade, 13) },
                new[] { C(Suit.Diamond, 9), C(Suit.Diamond, 10), C(Suit.Diamond, 11), C(Suit.Diamond, 12) },
                new[] { C(Suit.Heart, 3), C(Suit.Heart, 4), C(Suit.Heart, 5) },
            };
            var a = new TableArgs
            {
                Seats = 4,
                Seed = 5,
                DealerPick = false,
                AnimateDeal = false,
                TurnClock = false,
                Mode = TableMode.Pairs,
            };
            FenverelState s = Rules.Initial(a.Config, 5);
            var laid = new List<int>();
            // Each meld card is taken out of the stock and hands first, so the laid cards appear
            // only once.
            foreach (int[] meld in teams)
            {
                foreach (int id in meld)
                {
                    s = Take(s, id);
                    laid.Add(id);
                }
            }

            // seat 2 keeps three cards
            var hands = Copy(s.Hands);
            // Seat 2's extra cards are dropped from the end and are not put back in the stock.
            while (hands[2].Count > 3)
            {
                hands[2].RemoveAt(hands[2].Count - 1);
            }

            // Meld ids start at 1, and NextMeldId continues after the last one used.
            var melds = new List<Meld>();
            int nextId = 1;
            foreach (int[] team in teams)
            {
                melds.Add(new Meld(nextId++, MeldRules.Classify(team).Kind, MeldRules.Classify(team).Cards, owner: 2));
            }

            a.Initial = s.With(b =>
            {
                b.Hands = Freeze(hands);
                b.Melds = melds;
                b.NextMeldId = nextId;
                // Only seat 2 has laid cards, is descended and has a descent value (91).
                b.Laid = new IReadOnlyList<int>[] { new int[0], new int[0], laid.ToArray(), new int[0] };
                b.Descended = new[] { false, false, true, false };
                b.DescentValues = new[] { 0, 0, 91, 0 };
                b.CurrentSeat = 0;
                b.Phase = TurnPhase.Draw;
                b.DealerOwesThrow = false;
                b.Events = new FenverelEvent[0];
            });
            return new TableScreen(a);
        }

        /// <summary>
        /// kasho_eligible/kasho_plain/kasho_notice: eligible places the
        /// paired hand into seat 0; plain searches seeds until seat 0 is not
        /// eligible. kasho_notice also deals animated and calls kasho.
        /// </summary>
        private static KkScreen Kasho(bool eligible, bool call)
        {
            // Animated dealing is used only when kasho is called.
            var a = new TableArgs
            {
                Seats = 4,
                Seed = 7,
                DealerPick = false,
                AnimateDeal = call,
                TurnClock = true,
            };
            FenverelState s = Rules.Initial(a.Config, 7);
            if (eligible)
            {
                s = Place(s, 0, Paired);
            }
            else
            {
                // Seeds 8 to 59 are tried until seat 0 is not eligible. If none works, the deal
                // from seed 59 is kept. TableArgs.Seed stays 7 either way.
                for (int seed = 8; s.KashoEligible(0) && seed < 60; seed++)
                {
                    s = Rules.Initial(a.Config, seed);
                }
            }

            a.Initial = s;
            if (call)
            {
                a.Script = (c, board) => c.CallKasho();
            }

            return new TableScreen(a);
        }
    }
}
