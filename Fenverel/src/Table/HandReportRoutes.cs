/*
 * Builds named developer screens for a card table. Each route tries simulated games seed by seed
 * until it finds a turn where the human seat matches a scenario. It then rewrites that state so
 * the human holds a requested hand and schedules timed actions and state logs. Named sends a name
 * to a route. Every route calls Build, which calls TableDevRoutes.Simulate with a predicate and
 * then Swap to exchange card identities between the human, the other seats and the stock. The
 * order list Build returns holds the requested cards in listed order, and steps use it to lay out,
 * tap or throw specific cards.
 */
using System.Collections.Generic;
using Fenverel.Core.UI;
using Fenverel.Domain;
using UnityEngine;

namespace Fenverel.Table
{
    /// <summary>
    /// A recorded look at the two combinations the ledger decides (18.4.61):
    /// three sequences making fifteen then the 850 drawn within a second
    /// [report.md §1.1.3], against the hand combining any way that ends at
    /// eight and a half [report.md §1.1.2]. `hand15-<tier>.mp4` and
    /// `hand14-valid.mp4` [§11]. Both are dispositions that already settle
    /// [report.md §1.2.2-§1.2.3], so neither changes a result.
    /// </summary>
    public static class HandReportRoutes
    {
        private static int C(Suit s, int r) => Kc.Make(s, r, 0);

        // Chosen so the test bot cannot win a round before the declaration is
        // recorded: a swing game keeps its opponents honest, where a navigation
        // game throws and opens the round within a few moves and ends the
        // on-device "no play" guard before anything is declared.
        private static readonly (Suit s, int r)[] ReportHand =
        {
            (Suit.Heart, 1), (Suit.Heart, 2), (Suit.Heart, 3),     // מספר 15
            (Suit.Spade, 6), (Suit.Club, 6), (Suit.Diamond, 6),    // שליש
            (Suit.Club, 11), (Suit.Club, 12), (Suit.Club, 13),    // סדרה
            (Suit.Diamond, 2), (Suit.Diamond, 3), (Suit.Diamond, 4), // סדרה
            (Suit.Heart, 1), (Suit.Heart, 2), (Suit.Heart, 3),     // two decks
        };

        /// <summary>
        /// Fifteen entries, like the other hands: Build gives the first fourteen to seat 0 and
        /// leaves the last on top of the stock. Both Valid and ClockLow use this hand.
        /// </summary>
        private static readonly (Suit s, int r)[] ValidHand =
        {
            (Suit.Heart, 1), (Suit.Heart, 2), (Suit.Heart, 3), (Suit.Heart, 4),
            (Suit.Spade, 6), (Suit.Club, 6), (Suit.Diamond, 6),    // שליש
            (Suit.Club, 11), (Suit.Club, 12), (Suit.Club, 13),
            (Suit.Diamond, 2), (Suit.Diamond, 3), (Suit.Diamond, 4),
            (Suit.Spade, 9), (Suit.Diamond, 5),
        };

        /// <summary>A seat inside the روغان, with the كان in hand and
        /// one card to throw (18.5.83) [prior.md §1.4.17, report.md §22.2.1].</summary>
        private static readonly (Suit s, int r)[] DirectHand =
        {
            (Suit.Heart, 3), (Suit.Heart, 4), (Suit.Heart, 6),     // الهند
            (Suit.Spade, 6), (Suit.Heart, 6), (Suit.Diamond, 6),   // roghan
            (Suit.Club, 4), (Suit.Club, 5), (Suit.Club, 6), (Suit.Club, 7), // run
            (Suit.Diamond, 2), (Suit.Diamond, 3), (Suit.Diamond, 4), // run
            (Suit.Club, 2),
            (Suit.Heart, 5),
        };

        /// <summary>The forty-five form, one card short — the deal's final
        /// card puts a nineteenth in the draw (18.6.57-58).</summary>
        private static readonly (Suit s, int r)[] AddFourHand =
        {
            (Suit.Diamond, 10), (Suit.Diamond, 11), (Suit.Diamond, 12), (Suit.Diamond, 13), // run
            (Suit.Spade, 1), (Suit.Spade, 2), (Suit.Spade, 3), // run
            (Suit.Heart, 13), (Suit.Club, 13), (Suit.Spade, 4),
            (Suit.Club, 9), (Suit.Heart, 7), (Suit.Diamond, 5),
            (Suit.Club, 2), (Suit.Spade, 13),
        };

        /// <summary>
        /// Cheat-routed reports (18.5.83). One named cheat each, so the cheat
        /// names the mechanism it exercises.
        /// </summary>
        public static KkScreen Named(string name)
        {
            // An unknown name returns null. So does any route whose Build found no usable seed in
            // its 400 attempts, so callers must handle null.
            switch (name)
            {
                case "hand15_shofoh": return Report(true);
                case "hand15_normal": return Report(false);
                case "hand14_valid":  return Valid();
                case "kan_direct5":   return KanDirect();
                case "descent85_add4": return DescentAddFour();
                case "clock_low":     return ClockLow();
                default: return null;
            }
        }

        /// <summary>
        /// Draws, lays the hand out in requested order, selects every card one by one, lays down
        /// and declares, then deselects and throws a card that SafeThrow picks at that moment. The
        /// shofoh flag chooses which branch of Build's predicate the start state must meet.
        /// </summary>
        private static KkScreen Report(bool shofoh)
        {
            var (args, order) = Build(shofoh, ReportHand, nobodyDown: false);
            if (args == null) return null;

            args.Steps.Add((1.5f, (c, b) => b.DevTap(408, 170)));        // the button
            // Mine keeps only ids already in seat 0's hand, so the last requested card, which Swap
            // left on the stock, joins the layout only if the earlier tap brought it into the
            // hand.
            args.Steps.Add((2.6f, (c, b) => c.MoveCards(Mine(c, order), 0, null)));
            args.Steps.Add((3.0f, (c, b) => Log("after draw", c)));

            // Select every card so highlighting (18.6.62) can be read
            // against: declared first with none, then with all fifteen
            // (18.4.61 A4). Taps step so the trail shows them.
            for (int i = 0; i < order.Count; i++)
            {
                // Copying i is required: a lambda capturing the for variable itself would run
                // after the loop ends, see i equal to order.Count, and index past the list.
                // Fifteen taps land from 6.0 s up to 6.0 + 14 × 0.18 = 8.52 s, before the 10 s
                // log.
                int k = i;
                args.Steps.Add((6.0f + k * 0.18f, (c, b) => c.TapCard(order[k])));
            }
            args.Steps.Add((10.0f, (c, b) => Log("all 15 selected", c)));
            args.Steps.Add((10.2f, (c, b) => c.LayDown()));
            args.Steps.Add((10.6f, (c, b) => c.DeclareHand()));
            args.Steps.Add((11.0f, (c, b) => Log("after نزول + هاند", c)));

            // Show the declared tile in the zone beside the tray: deselect,
            // then drag a card from the hand onto the zone (20.4.84).
            args.Steps.Add((13.0f, (c, b) =>
            {
                // Taps only cards still in Selected, so each tap removes a selection rather than
                // adding one. Looping over order instead of Selected avoids enumerating Selected
                // while the taps change it.
                foreach (int e in order)
                    if (c.Selected.Contains(e)) c.TapCard(e);
            }));
            // SafeThrow runs when this step fires, so it sees the hand as it is after the lay-down
            // and deselection, not as Build left it.
            args.Steps.Add((14.5f, (c, b) => b.DevDragDrop(SafeThrow(c), 422, 170)));
            args.Steps.Add((15.5f, (c, b) => Log("after the throw", c)));
            args.Steps.Add((26f,   (c, b) => Log("play went on", c)));
            return new TableScreen(args);
        }

        /// <summary>
        /// Starts from a state where another seat holds a Plain-tier shofoh and sets HoldResult.
        /// It lays out the hand with the last requested card moved one place earlier, then declares
        /// without selecting or laying down.
        /// </summary>
        private static KkScreen Valid()
        {
            var (args, order) = Build(true, ValidHand, nobodyDown: false);
            if (args == null) return null;
            args.HoldResult = true;
            args.Steps.Add((1.5f, (c, b) => b.DevTap(408, 170)));
            // Move the last requested card to the second-to-last place of the
            // display order before laying the hand out.
            var display = new List<int>(order);
            // Example with fifteen ids a..o: o is removed, leaving fourteen, then inserted at
            // index 13, so the row ends ...m, o, n.
            int dealt = display[^1];
            display.RemoveAt(display.Count - 1);
            display.Insert(display.Count - 1, dealt);
            args.Steps.Add((2.6f, (c, b) => { c.MoveCards(Mine(c, display), 0, null); }));
            args.Steps.Add((3.0f, (c, b) => Log("after draw", c)));
            // The hand button declares with no celebration and no result.
            args.Steps.Add((7.0f, (c, b) => c.DeclareHand()));
            args.Steps.Add((8.0f, (c, b) => Log("after هاند", c)));
            args.Steps.Add((20f,  (c, b) => Log("result", c)));
            return new TableScreen(args);
        }

        /// <summary>
        /// Needs a start where no seat has descended, and asks Build to move the last requested
        /// card from the stock onto the discard so TakeDiscard at 2.0 s picks it up. The hand is
        /// then laid down, one card is thrown by drag and a kan is declared.
        /// </summary>
        private static KkScreen KanDirect()
        {
            var (args, order) = Build(false, DirectHand, nobodyDown: true, topToDiscard: true);
            if (args == null) return null;
            args.HoldResult = true;
            // The card taken from the discard is shown third in the hand.
            int spade = order[^1];
            // Puts the taken card third: the layout is order[0], order[1], the taken card, then
            // order[2] through order[13], fifteen ids in all.
            var display = new List<int>
            {
                order[0], order[1], spade, order[2], order[3], order[4], order[5],
                order[6], order[7], order[8], order[9], order[10], order[11],
                order[12], order[13],
            };

            args.Steps.Add((2.0f, (c, b) => c.TakeDiscard()));
            args.Steps.Add((3.2f, (c, b) => c.MoveCards(Mine(c, display), 0, null)));
            args.Steps.Add((3.6f, (c, b) => Log("took 5♠", c)));
            // Lay down the 14-card base; the 2♣ stays as the topmost card,
            // where the روغان throw found it (18.9.18).
            args.Steps.Add((6.5f, (c, b) => c.LayDown()));
            args.Steps.Add((7.0f, (c, b) => Log("laid 14", c)));
            // order[13] is the fourteenth requested card, the one the comment above keeps out of
            // the lay-down. The drag uses the same drop point as Report's throw.
            args.Steps.Add((9.5f, (c, b) => b.DevDragDrop(order[13], 422, 170)));
            args.Steps.Add((10.5f, (c, b) => Log("threw 2♣", c)));
            args.Steps.Add((13.0f, (c, b) => c.DeclareKan()));
            args.Steps.Add((13.5f, (c, b) => Log("declared كان", c)));
            args.Steps.Add((20f,  (c, b) => Log("result", c)));
            return new TableScreen(args);
        }

        /// <summary>
        /// Same start as KanDirect, but the taken card goes tenth in the layout, after order[8].
        /// After one lay-down it taps order[9] and lays down again, then logs the descent figures.
        /// </summary>
        private static KkScreen DescentAddFour()
        {
            var (args, order) = Build(false, AddFourHand, nobodyDown: true, topToDiscard: true);
            if (args == null) return null;

            int process = order[^1];
            var display = new List<int>
            {
                order[0], order[1], order[2], order[3], order[4], order[5], order[6],
                order[7], order[8], process, order[9], order[10], order[11],
                order[12], order[13],
            };

            args.Steps.Add((2.0f, (c, b) => c.TakeDiscard()));
            args.Steps.Add((3.2f, (c, b) => c.MoveCards(Mine(c, display), 0, null)));
            args.Steps.Add((5.5f, (c, b) => c.LayDown()));
            args.Steps.Add((6.0f, (c, b) => Log("descended", c)));
            args.Steps.Add((8.5f, (c, b) => c.TapCard(order[9])));
            args.Steps.Add((9.3f, (c, b) => c.LayDown()));
            // DescentValues[0] is seat 0's entry. RequiredDescent is read from the state that With
            // returns with CurrentSeat set to 1.
            args.Steps.Add((10f, (c, b) => UnityEngine.Debug.Log(
                $"[HandReport] after 4♥: descentValue={c.Game.DescentValues[0]} " +
                $"bar={c.Game.DescentBar} " +
                $"next needs={c.Game.With(x => x.CurrentSeat = 1).RequiredDescent}")));
            return new TableScreen(args);
        }

        /// <summary>The clock's low state, frozen for frame comparison against
        /// NATIVE's low_20 (7.1.29): the same hand played with the clock on,
        /// and a frame number that is the clock rendering there.</summary>
        private static KkScreen ClockLow()
        {
            // Uses the default flags, so the start needs no shofoh, round 1 and more than eight
            // moves. The card order is discarded because no steps are scheduled, and only
            // TurnClock differs from what Build sets.
            var (args, _) = Build(false, ValidHand);
            if (args == null) return null;
            args.TurnClock = true;
            return new TableScreen(args);
        }

        /// <summary>The last hand card that will not settle the throw — the
        /// report prefers a clean disposition, falling back to the last card
        /// when nothing else is safe (17.4.40).</summary>
        private static int SafeThrow(TableController c)
        {
            // Scans from the last hand card backwards and returns the first whose PenaltyFor seat
            // 0 is zero. If every card carries a penalty it returns the last card, and an empty
            // hand would make hand[^1] throw.
            var hand = c.HandOrder;
            for (int i = hand.Count - 1; i >= 0; i--)
                if (FenverelRules.Instance.PenaltyFor(c.Game, 0, hand[i]) == 0)
                    return hand[i];
            return hand[^1];
        }

        /// <summary>A hand presented in the given display order — `Hands` is a
        /// set, and `MoveCards` lays the rows out as it is listed.</summary>
        private static List<int> Mine(TableController c, List<int> order)
        {
            // The result follows the order argument, not the hand: ids not in seat 0's hand are
            // dropped, and hand cards missing from the list are left out.
            var result = new List<int>();
            foreach (int id in order)
                if (Contains(c.Game.Hands[0], id)) result.Add(id);
            return result;
        }

        /// <summary>[18.4.59] "printed to the log from both routes so the
        /// comparison is a text diff" — the same state line on both sides.</summary>
        private static void Log(string what, TableController c)
        {
            var s = c.Game;
            // A null winner, ending or shofoh seat prints as none, and handButton is true whenever
            // HandPlan is set, so every line has the same fields in the same order.
            string line = $"[HandReport] {what}: hand={s.Hands[0].Count} phase={s.Phase} seat={s.CurrentSeat} " +
                          $"handButton={c.HandPlan != null} canLayDown={c.CanLayDown} selected={c.Selected.Count} " +
                          $"descended={s.Descended[0]} winner={s.RoundWinner?.ToString() ?? "none"} " +
                          $"ending={s.Ending?.ToString() ?? "none"} " +
                          $"shofoh={s.ShofohSeat?.ToString() ?? "none"} " +
                          $"moves={s.MoveIndex}";
            Debug.Log(line);
        }

        /// <summary>
        /// A simulated game that reaches the human's turn in the state the
        /// route needs, with the requested cards swapped in.
        ///
        /// `cards` lists the wanted cards in display order; all but the last
        /// go to the human's hand and the last is left on top of the stock.
        /// </summary>
        private static (TableArgs args, List<int> order) Build(bool shofoh, (Suit s, int r)[] cards,
            bool nobodyDown = false, bool topToDiscard = false)
        {
            // Each seed is the attempt index, tried from 0 to 399 in order. The route takes the
            // first seed that both reaches the predicate and lets Swap find every requested card.
            for (int attempt = 0; attempt < 400; attempt++)
            {
                int seed = attempt;
                // The predicate stops at seat 0's Draw with fourteen cards, not descended
                // and owing no settle throw. With shofoh, another seat must hold a Normal-tier
                // shofoh. Without it, there must be no shofoh, round 1, more than eight moves and,
                // when nobodyDown is set, no seat descended.
                var game = TableDevRoutes.Simulate(
                    new FenverelConfig(4, null, 14, null, 5, 85, 2, 1, true, 3, 200, null, 2, null, 100, null,
                        400, null, null, 800, null, null, 200, null, 400, null, 800, null, null, null, null,
                        null, null, false, 15, 45, false),
                    seed,
                    s => s.Phase == TurnPhase.Draw && s.CurrentSeat == 0 && !s.Descended[0] && !s.SettleThrowDue
                      && s.Hands[0].Count == 14
                      && (shofoh ? s.ShofohSeat.HasValue && s.ShofohSeat.Value != 0
                                  && s.ShofohTier.GetValueOrDefault() == HandTier.Plain
                                : s.ShofohSeat == null && s.Round == 1 && s.MoveIndex > 8
                                  && (!nobodyDown || NobodyDown(s))),
                    out bool reached);
                if (!reached) continue;

                var swapped = Swap(game, cards, out var order);
                if (swapped == null) continue;
                if (topToDiscard)
                {
                    // Put the last remaining stock card on top of the discard, so
                    // it is the 2♣ the report declares against [report.md §22.2.1].
                    var stock = new List<int>(swapped.Stock);
                    int top = stock[^1];
                    stock.RemoveAt(stock.Count - 1);
                    var discard = new List<int>(swapped.Discard) { top };
                    // For a SeatCount of 4 this gives 3, and the modulo keeps it at 0 when
                    // SeatCount is 1. The discard is also unlocked.
                    int left = (swapped.Config.SeatCount - 1) % swapped.Config.SeatCount;
                    swapped = swapped.With(b => { b.Stock = stock; b.Discard = discard; b.DiscardFromSeat = left; b.DiscardLocked = false; });
                }
                Debug.Log($"[HandReport] seed {seed}, round {swapped.Round}, shofoh seat {swapped.ShofohSeat?.ToString() ?? "none"}");

                // Deal animation and dealer pick are off, and the clock stays off unless the route
                // sets TurnClock afterwards.
                return (new TableArgs
                {
                    Seed = seed, DealerPick = false, AnimateDeal = false,
                    Initial = swapped, TurnClock = false,
                }, order);
            }
            return (null, null);
        }

        /// <summary>Give the human fourteen of the requested cards and put the
        /// last one on top of the stock, leaving every other seat and the stock
        /// as dealt — only the identities of card slots are exchanged, never who
        /// holds how many [report.md §1.1.3].</summary>
        private static FenverelState Swap(FenverelState s, (Suit suit, int rank)[] cards, out List<int> order)
        {
            // order stays null whenever the swap fails, and Build then moves on to the next seed.
            order = null;
            var hands = new List<List<int>>();
            foreach (var h in s.Hands) hands.Add(new List<int>(h));
            var stock = new List<int>(s.Stock);

            // The pool is every card in any hand or the stock, so discard cards are never picked.
            var mine = new HashSet<int>(stock);
            foreach (var h in hands) foreach (int id in h) mine.Add(id);

            // Resolve the requested identities to real copies; the rest stay.
            var want = new List<int>();
            for (int i = 0; i < cards.Length; i++)
            {
                // A suit and rank listed twice, as in ReportHand, gets the next deck copy because
                // want already holds the first. The last entry must also be in the stock, and if
                // no copy qualifies the swap returns null.
                bool tenth = i == cards.Length - 1; // the last card has to come from the stock
                int pick = -1;
                for (int d = 0; d < s.Config.DeckCount && pick < 0; d++)
                {
                    int c = Kc.Make(cards[i].suit, cards[i].rank, d);
                    if (mine.Contains(c) && !want.Contains(c) && (!tenth || stock.Contains(c))) pick = c;
                }
                if (pick < 0) return null;
                want.Add(pick);
            }
            int keep = want[^1];
            var chosen = want.GetRange(0, want.Count - 1);

            // Hand the played hand's own cards to whoever now holds a requested
            // identity, and the chosen cards to those seats, so no card is lost
            // or duplicated.
            var released = new Queue<int>();
            // Seat 0 holds fourteen cards and fourteen are chosen, so released holds exactly as
            // many cards as there are chosen ones sitting elsewhere. Example: if seat 0 already
            // holds five chosen cards, nine are released, and nine slots in other seats or the
            // stock take them.
            foreach (int c in hands[0])
                if (!chosen.Contains(c)) released.Enqueue(c);

            for (int seat = 1; seat < hands.Count; seat++)
                for (int i = 0; i < hands[seat].Count; i++)
                    if (chosen.Contains(hands[seat][i])) hands[seat][i] = released.Dequeue();
            // keep is removed before the replacement pass and appended after it, so it ends as the
            // final stock element, which Build's topToDiscard treats as the top.
            stock.Remove(keep);
            for (int i = 0; i < stock.Count; i++)
                if (chosen.Contains(stock[i])) stock[i] = released.Dequeue();
            // Reached only if released cards are left over; if there were more slots than released
            // cards, Dequeue would already have thrown.
            if (released.Count != 0) throw new System.InvalidOperationException("card count changed");

            stock.Add(keep);
            hands[0] = new List<int>(chosen);
            order = new List<int>(want);

            var outHands = new IReadOnlyList<int>[hands.Count];
            for (int i = 0; i < hands.Count; i++) outHands[i] = hands[i];
            // Events is replaced with an empty list, so the rewritten state carries no events from
            // the simulation.
            return s.With(b => { b.Hands = outHands; b.Stock = stock; b.Events = new List<FenverelEvent>(); });
        }

        private static bool NobodyDown(FenverelState s)
        {
            // An empty Descended list counts as nobody down.
            for (int i = 0; i < s.Descended.Count; i++) if (s.Descended[i]) return false;
            return true;
        }

        private static bool Contains(IReadOnlyList<int> list, int id)
        {
            // Compares ids by value with a linear scan over the IReadOnlyList that Hands exposes.
            for (int i = 0; i < list.Count; i++) if (list[i] == id) return true;
            return false;
        }
    }
}
