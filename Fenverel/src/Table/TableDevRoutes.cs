/*
 * Builds a table screen for a named developer route, with the game already placed in a known
 * state. Named first strips an optional look suffix from r28_ routes, then picks a builder.
 * Hand-built routes start from the engine's Initial deal for a fixed seed. They mark the cards
 * they place in a used set, pool whatever is left back into hands and stock, and swap in a
 * replacement state through With. Searched routes run Simulate, which plays Hard bots through the
 * real rules until a predicate holds, and open on that state. Every builder fills a TableArgs,
 * with an optional Script and timed Steps, for a TableScreen. Names not matched here fall through
 * to three other route tables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fenverel.App;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using Fenverel.Domain;

namespace Fenverel.Table
{
    /// <summary>Named dev routes for the Table — screenshot QA only.</summary>
    public static class TableDevRoutes
    {
        /// <summary>
        /// Returns the screen for a route name, or whatever the fallback tables give, which may be
        /// null. Some routes also change global state: DevShowZones, the published look, or the app
        /// language.
        /// </summary>
        public static KkScreen Named(string name)
        {
            // DevShowZones is a static, so it is set for every route; that way a later route turns
            // the zones off after a zones route turned them on.
            TableLayout.DevShowZones = name.StartsWith("r28_zones");
            // Dev suffix — "r28_melds4__bismillah1" force-publishes the look:
            // melds and hand backs share it.
            if (name.StartsWith("r28_"))
            {
                // For "r28_melds4__bismillah1", cut is 10: the look "bismillah1" is published and
                // the name becomes "r28_melds4". With no "__" in the name, "majlis" is published.
                // cut can never be 0, because the name starts with "r28_".
                int cut = name.IndexOf("__", System.StringComparison.Ordinal);
                EquippedLook.Publish(cut > 0 ? name.Substring(cut + 2) : "majlis", EquippedLook.CardBack);
                // Trims the suffix so the switch below matches the base route name.
                if (cut > 0) name = name.Substring(0, cut);
                TableLayout.DevShowZones = name.StartsWith("r28_zones");
            }
            switch (name)
            {
                // The crafted floors, clock on.
                case "r28_melds4": return Crafted(4, Clocked);
                case "r28_melds5": return Crafted(5, Clocked);
                case "r28_melds6": return Crafted(6, Clocked);
                case "r28_melds7": return Crafted(7, Clocked);
                // Seat 1 is to play on the crafted floor instead of seat 0.
                case "r28_other4": return Crafted(4, Clocked, current: 1);
                // The edit runs Clocked first and then shortens the turn to 6 seconds, so the
                // shorter time is what the screen receives.
                case "r28_low": return Crafted(4, a => { Clocked(a); a.TurnSeconds = 6; });
                // A 3-second clock, plus one step at 0.5 in which seat 0 takes the discard.
                case "r28_grace": return Crafted(4, a =>
                {
                    Clocked(a);
                    a.TurnSeconds = 3;
                    a.Steps.Add((0.5f, (c, _) => c.TakeDiscard()));
                });
                // Seven seats with seat 3 to play.
                case "r28_other7": return Crafted(7, Clocked, current: 3);
                // A null edit leaves TurnClock false, as Crafted sets it, so the zone routes run
                // without a clock.
                case "r28_zones4": return Crafted(4, null);
                case "r28_zones5": return Crafted(5, null);
                case "r28_zones6": return Crafted(6, null);
                case "r28_zones7": return Crafted(7, null);
                // Uses the same Style value as table_layers, on a clocked crafted floor.
                case "r28_layers": return Crafted(4, a => { Clocked(a); a.Style = 2; });
                // Busiest searches seeds 1 to 24 for the fullest floor reached on a seat-0 turn.
                case "r28_busy4": return Busiest(4, Clocked);
                case "r28_busy5": return Busiest(5, Clocked);
                case "r28_busy6": return Busiest(6, Clocked);
                case "r28_busy7": return Busiest(7, Clocked);
                // The hand itself — grouped, with the discard to take back.
                case "r28_hand_groups": return HandTable(hand: false, press: false);
                case "r28_hand_groups_done": return HandTable(hand: false, press: true);
                // Unarranged, then declared.
                case "r28_hand_unarranged": return HandTable(hand: true, press: false);
                case "r28_hand_unarranged_done": return HandTable(hand: true, press: true);
                // Taps the first three cards of the scrambled order after the hand is arranged.
                case "r28_hand_selected": return HandTable(hand: true, press: false, select: 3);
                case "r28_hand_selected_layers": return HandTable(hand: true, press: false, select: 3, style: 2);
                // The declaration runs as a step at 0.8 rather than inside the opening script.
                case "r28_finish": return HandColorTable(false, declare: true, declareAt: 0.8f);
                // Seat 2 is the finisher, so the opening script returns at once and moves nothing
                // for seat 0.
                case "r28_finish_bot": return HandColorTable(false, declare: true, finisher: 2);
                case "r28_take":
                    // Searches seeds 0 to 199 for the first state where seat 0 awaits, the discard
                    // is not locked and the rules allow seat 0 to take it.
                    return FromFirst(
                        s => s.CurrentSeat == 0 && s.Phase == TurnPhase.Draw &&
                             !s.DiscardLocked && FenverelRules.Instance.CanTakeDiscard(s, 0));
                case "table": return Table(4);
                case "table5": return Table(5);
                case "table6": return Table(6);
                case "table7": return Table(7);
                case "table_arc": return Table(4, edit: a => a.Style = 1);
                case "table_layers": return Table(4, edit: a => a.Style = 2);
                // Leaves DealerPick and AnimateDeal at their TableArgs defaults, which Table would
                // switch off.
                case "table_dealer": return new TableScreen(new TableArgs { Seed = 0, Rounds = 5 });
                case "table_dealer7": return new TableScreen(new TableArgs { Seed = 3, Seats = 7, Rounds = 5 });
                case "table_deal": return Table(4, edit: a => a.AnimateDeal = true);
                // Seed 1, with the deal animated and seat 0 played automatically as well.
                case "table_bots": return Table(4, 1, a => { a.AnimateDeal = true; a.AutoPlayMe = true; });
                case "table_bots5": return Table(5, 2, a => { a.AnimateDeal = true; a.AutoPlayMe = true; });
                case "table_bots7": return Table(7, 4, a => { a.AnimateDeal = true; a.AutoPlayMe = true; });
                // The seven-seat bot game with PerfLog switched on.
                case "table_perf": return Table(7, 4, a => { a.AnimateDeal = true; a.AutoPlayMe = true; a.PerfLog = true; });
                case "table_selected":
                    // Draws from the stock, then taps up to the first four cards in hand order;
                    // the bound keeps the taps inside a shorter hand.
                    return Table(4, edit: a => a.Script = (c, _) =>
                    {
                        c.DrawStock();
                        var order = c.HandOrder;
                        for (int i = 0; i < 4 && i < order.Count; i++)
                            c.TapCard(order[i]);
                    });
                case "table_drag":
                    // Drags the card at index 3 of the hand order to a fixed screen point, so the
                    // hand must hold at least four cards.
                    return Table(4, edit: a => a.Script = (c, b) => b.DevDrag(c.HandOrder[3], 520, 330));
                case "table_drag_group":
                    return Table(4, edit: a => a.Script = (c, b) =>
                    {
                        // Only drags when there is at least one group, so an empty Groups list is
                        // skipped.
                        if (c.Groups.Count > 0)
                        {
                            b.DevGroupDrag(c.Groups[0][0], 300, 320);
                        }
                    });
                case "table_input_throw":
                    return Table(4, edit: a =>
                    {
                        // A tap at a fixed point at 0.6, then at 1.6 the first hand card is
                        // dragged and dropped at another point.
                        a.Steps.Add((0.6f, (c, b) => b.DevTap(408, 170)));
                        a.Steps.Add((1.6f, (c, b) => b.DevDragDrop(c.HandOrder[0], 300, 170)));
                    });
                case "table_input_double":
                    return Table(4, edit: a =>
                    {
                        a.Steps.Add((0.6f, (c, b) => b.DevTap(408, 170)));
                        a.Steps.Add((1.6f, (c, b) =>
                        {
                            // Reads the on-screen position of the last card in hand order and taps
                            // it twice in a row.
                            var v = b.View(c.HandOrder[c.HandOrder.Count - 1]);
                            b.DevTap(v.X, v.Y); b.DevTap(v.X, v.Y);
                        }));
                    });
                case "table_input_reorder":
                    return Table(4, edit: a =>
                        a.Steps.Add((0.6f, (c, b) => b.DevDragDrop(c.HandOrder[0], 480, 337))));
                case "table_plus50":
                    return FromFirst(
                        s => s.CurrentSeat == 0 && s.Phase == TurnPhase.Act && !s.PendingTake.HasValue &&
                             PlusFiftyCard(s) >= 0,
                        a => a.Script = (c, _) =>
                        {
                            // Sets the warning flag before the throw, so the discard goes through
                            // the warn-before-throw path. PlusFiftyCard is run again on the live
                            // game state.
                            c.WarnBeforeAddableThrow = true;
                            c.Discard(PlusFiftyCard(c.Game));
                        });
                case "table_shofoh":
                    // Another seat holds the Shofoh and seat 0 is to play.
                    return FromFirst(
                        s => s.ShofohSeat is int d && d != 0 && s.Phase == TurnPhase.Draw && s.CurrentSeat == 0,
                        a => a.TurnClock = false);
                case "table_menu": return Table(4, edit: a => a.OpenMenu = true);
                // The hand's colour rule.
                case "r37_hand_color": return HandColorTable(selected: false);
                case "r37_hand_color_selected": return HandColorTable(selected: true);
                case "r37_hand_color_done": return HandColorTable(selected: false, declare: true);
                // The groups highlight.
                case "r37_groups": return GroupsTable();
                case "table_ledger":
                    // Seed 11, stopping at the first awaiting state from round 3 onward, with the
                    // ledger open.
                    return FromState(4, 11,
                        s => s.Round >= 3 && s.Phase == TurnPhase.Draw,
                        a => a.OpenLedger = true, rounds: 5);
                case "table_melds":
                    // Needs at least six melds on the floor with seat 0 to play.
                    return FromState(4, 5,
                        s => s.Melds.Count >= 6 && s.Phase == TurnPhase.Draw && s.CurrentSeat == 0,
                        rounds: 5);
                case "table_melds7":
                    return FromState(7, 5,
                        s => s.Melds.Count >= 6 && s.Phase == TurnPhase.Draw && s.CurrentSeat == 0,
                        rounds: 5);
                // The crafted floors without a clock, under the older route names.
                case "table_melds_full": return Crafted(4, null);
                case "table_melds_full5": return Crafted(5, null);
                case "table_melds_full6": return Crafted(6, null);
                case "table_melds_full7": return Crafted(7, null);
                case "table_melds_busy": return Busiest(4, null);
                // Announcement placement QA.
                case "r22_take":
                    // The same search as r28_take. At 1.2 one tap lands on a fixed point; at 2.6
                    // the same point is tapped twice.
                    return FromFirst(
                        s => s.CurrentSeat == 0 && s.Phase == TurnPhase.Draw &&
                             !s.DiscardLocked && FenverelRules.Instance.CanTakeDiscard(s, 0),
                        a =>
                        {
                            a.Steps.Add((1.2f, (c, b) => b.DevTap(468, 164)));
                            a.Steps.Add((2.6f, (c, b) =>
                            {
                                b.DevTap(468, 164);
                                b.DevTap(468, 164);
                            }));
                        });
                case "r22_addable":
                    // Seat 0 must already have descended, in Act, and hold a penalised card
                    // it may legally throw.
                    return FromFirst(
                        s => s.CurrentSeat == 0 && s.Phase == TurnPhase.Act &&
                             s.Descended[0] && PlusFiftyCard(s) >= 0);
                case "r22_shofoh_other":
                    // Searches for a Shofoh-type ending declared by another seat; the next route
                    // wants seat 0's own.
                    return FromCallBy(4, h => IsShofoh(h.Ending) && h.Seat != 0);
                case "r22_shofoh_mine":
                    return FromCallBy(4, h => IsShofoh(h.Ending) && h.Seat == 0);
                case "table_result":
                    // Opens on the first finished hand and holds the result on screen.
                    return FromState(4, 3, s => s.Phase == TurnPhase.RoundOver,
                        a => a.HoldResult = true, rounds: 5);
                case "table_result_win":
                    // Searched over four seats: the first finished hand that seat 0 won.
                    return FromFirst(
                        s => s.Phase == TurnPhase.RoundOver && s.RoundWinner == 0,
                        a => a.HoldResult = true);
                case "table_next_round":
                    // The same finished hand as table_result, but the deal is animated instead of
                    // the result being held.
                    return FromState(4, 3, s => s.Phase == TurnPhase.RoundOver,
                        a => a.AnimateDeal = true, rounds: 5);
                case "table_result7": return FromState(7, 3, s => s.Phase == TurnPhase.RoundOver,
                    a => a.HoldResult = true, rounds: 5);
                // Three rounds let the simulated match reach MatchOver. Simulate tests stop before
                // it breaks on MatchOver, so this predicate can match.
                case "table_match": return FromState(4, 7, s => s.Phase == TurnPhase.MatchOver, rounds: 3);
                // Pairs — the alternate game passes through the same door.
                case "table_pairs":
                    // Pairs runs as the edit before FromState reads args.Config, so anything in
                    // Config that follows Mode also shapes the simulated game.
                    return FromState(4, 5, s => s.Round >= 2 && s.Phase == TurnPhase.Draw && s.CurrentSeat == 0,
                        Pairs, rounds: 5);
                case "table_pairs6":
                    return FromState(6, 5, s => s.Round >= 2 && s.Phase == TurnPhase.Draw && s.CurrentSeat == 0,
                        Pairs, rounds: 5);
                case "table_pairs_result":
                    // A finished hand from round 2 onward, in Pairs mode, with the result held.
                    return FromState(4, 3, s => s.Phase == TurnPhase.RoundOver && s.Round >= 2,
                        a => { Pairs(a); a.HoldResult = true; }, rounds: 5);
                case "table_pairs_result6":
                    return FromState(6, 3, s => s.Phase == TurnPhase.RoundOver && s.Round >= 2,
                        a => { Pairs(a); a.HoldResult = true; }, rounds: 5);
                case "table_pairs_ledger":
                    return FromState(4, 11, s => s.Round >= 3 && s.Phase == TurnPhase.Draw,
                        a => { Pairs(a); a.OpenLedger = true; }, rounds: 5);
                case "table_pairs_ledger6":
                    return FromState(6, 11, s => s.Round >= 3 && s.Phase == TurnPhase.Draw,
                        a => { Pairs(a); a.OpenLedger = true; }, rounds: 5);
                case "table_pairs_match":
                    return FromState(4, 7, s => s.Phase == TurnPhase.MatchOver, Pairs, rounds: 3);
                case "table_pairs_match6":
                    return FromState(6, 7, s => s.Phase == TurnPhase.MatchOver, Pairs, rounds: 3);
                // The first declared hand of any kind; the next route accepts only endings
                // GameCues.IsHand picks out.
                case "table_call": return FromCall(4, false);
                case "table_call_hand": return FromCall(4, true);
                case "table_guide":
                    // Stops in the final round (Round equals Config.Rounds), after at least one
                    // move, while someone awaits; the script opens the guide.
                    return FromState(4, 9,
                        s => s.Round == s.Config.Rounds && s.MoveIndex > 0 && s.Phase == TurnPhase.Draw,
                        a => a.Script = (c, _) => c.DevGuide(), rounds: 3);
                // The first seat-0 turn in Declare; the next route wants
                // Greed.
                case "table_finish": return FromSeatZero(TurnPhase.Declare);
                case "table_greed": return FromSeatZero(TurnPhase.Greed);
                case "table_floor":
                    // Needs four or more melds with seat 0 to play, and opens the floor view.
                    return FromState(4, 5,
                        s => s.Melds.Count >= 4 && s.Phase == TurnPhase.Draw && s.CurrentSeat == 0,
                        a => a.OpenFloor = true, rounds: 5);
                // The string picks the section the rules screen opens on.
                case "table_rules": return new RulesScreen("endings");
                case "rules_fenverel_home": return new RulesScreen("setup");
                case "rules_fenverel_penalties": return new RulesScreen("penalties");
                case "rules_fenverel_sharra": return new RulesScreen("sharra");
                case "table_en":
                    // Switches the app language before the screen is built. The change is global
                    // and stays in force for later routes.
                    FenverelApp.Instance.ApplyLanguage(AppLanguage.English);
                    return Table(4);
                case "table_ar":
                    FenverelApp.Instance.ApplyLanguage(AppLanguage.Arabic);
                    return Table(4);
                // Passes seat counts 4, 5 and 7 and the number 20 to SoakScreen; the quick route
                // uses only four seats and 3.
                case "table_soak": return new SoakScreen(new[] { 4, 5, 7 }, 20);
                case "table_soak_quick": return new SoakScreen(new[] { 4 }, 3);
                // Any other name is tried on each fallback table in turn; the first non-null
                // screen wins.
                default: return MatchEndRoutes.Named(name) ?? RulesDevRoutes.Named(name)
                    ?? HandReportRoutes.Named(name);
            }
        }

        static int Melds(FenverelState s) => s.Melds.Count;

        /// <summary>
        /// Used as an edit, and chained inside larger edits, to switch the turn clock on.
        /// </summary>
        static void Clocked(TableArgs a) => a.TurnClock = true;

        // ―――― Craft ――――――――――――――――――――――――――――――――――――――
        // One fixed floor per seat. Runs are (suit, first rank, length); sets carry
        // their rank in the fourth field and list their suits.
        static readonly (Suit s, int r, int len, int copy, Suit[] suits)[][] Floors =
        {
            new (Suit, int, int, int, Suit[])[]
            {
                (Suit.Diamond, 1, 3, 0, null),
                (Suit.Spade, 3, 3, 0, null),
                (Suit.Heart, 10, 4, 0, null),
                (Suit.Club, 0, 0, 12, new[] { Suit.Club, Suit.Heart, Suit.Diamond }),
            },
            new (Suit, int, int, int, Suit[])[]
            {
                (Suit.Club, 4, 3, 0, null),
                (Suit.Club, 0, 0, 7, new[] { Suit.Club, Suit.Heart, Suit.Spade }),
                (Suit.Heart, 7, 4, 0, null),
                (Suit.Club, 0, 0, 13, new[] { Suit.Club, Suit.Spade, Suit.Diamond }),
            },
            new (Suit, int, int, int, Suit[])[]
            {
                (Suit.Spade, 9, 4, 0, null),
                (Suit.Club, 0, 0, 5, new[] { Suit.Heart, Suit.Spade, Suit.Diamond }),
                (Suit.Diamond, 6, 3, 0, null),
                (Suit.Club, 10, 3, 0, null),
            },
            new (Suit, int, int, int, Suit[])[]
            {
                (Suit.Heart, 2, 4, 0, null),
                (Suit.Club, 0, 0, 9, new[] { Suit.Club, Suit.Heart, Suit.Diamond }),
                (Suit.Diamond, 11, 3, 0, null),
                (Suit.Club, 0, 0, 3, new[] { Suit.Club, Suit.Heart, Suit.Diamond, Suit.Spade }),
            },
            new (Suit, int, int, int, Suit[])[]
            {
                (Suit.Spade, 5, 3, 0, null),
                (Suit.Club, 0, 0, 10, new[] { Suit.Heart, Suit.Spade, Suit.Diamond }),
                (Suit.Club, 1, 3, 0, null),
            },
            new (Suit, int, int, int, Suit[])[]
            {
                (Suit.Diamond, 2, 4, 0, null),
                (Suit.Club, 0, 0, 6, new[] { Suit.Club, Suit.Heart, Suit.Diamond }),
                (Suit.Heart, 4, 3, 0, null),
            },
            new (Suit, int, int, int, Suit[])[]
            {
                (Suit.Club, 7, 3, 0, null),
                (Suit.Club, 0, 0, 11, new[] { Suit.Club, Suit.Spade, Suit.Diamond }),
                (Suit.Spade, 11, 3, 0, null),
            },
        };

        // Seed 7's deal with the floors laid over it; every seat has descended and keeps
        // four cards, and the stock's last card opens the discard.
        static Fenverel.Core.UI.KkScreen Crafted(int seats, Action<TableArgs> edit, int current = 0)
        {
            // The edit runs before the state is built. Seed 7 stays fixed whatever the edit does,
            // and seats must be 7 or fewer because Floors has seven entries.
            var args = new TableArgs { Seats = seats, Seed = 7, Rounds = 5, DealerPick = false, AnimateDeal = false, TurnClock = false };
            edit?.Invoke(args);
            // The seed-7 deal gives the card ids and the order that the hands and stock are
            // rebuilt from.
            var b0 = FenverelRules.Instance.Initial(args.Config, 7);
            // Holds every id given to a floor meld; Pool later removes these ids from the dealt
            // hands and stock.
            var used = new HashSet<int>();
            // Takes a card from anywhere in the deal, whether hand or stock. It tries copies 0 to
            // 5 and returns the first id that is below CardCount and not yet claimed, or -1.
            int Claim(Suit su, int rank)
            {
                for (int copy = 0; copy < 6; copy++)
                {
                    int id = Kc.Make(su, rank, copy);
                    if (id < b0.Config.CardCount && used.Add(id)) return id;
                }
                return -1;  // every copy already dealt
            }
            // Returns the ids not yet claimed, in their original order.
            List<int> Pool(IEnumerable<int> ids)
            {
                var free = new List<int>();
                foreach (int id in ids)
                    if (!used.Contains(id)) free.Add(id);
                return free;
            }
            var melds = new List<Meld>();
            var laid = new IReadOnlyList<int>[seats];
            var values = new int[seats];
            for (int s = 0; s < seats; s++)
            {
                var mine = new List<int>();
                var sets = new List<IReadOnlyList<int>>();
                // Each seat's floor comes from the Floors row with its own index.
                foreach (var mt in Floors[s])
                {
                    var ids = new List<int>();
                    // A set claims one card of rank mt.copy for each listed suit. A run claims len
                    // ranks from mt.r, wrapping after 13: r=12 with len 3 gives 12, 13, 1.
                    if (mt.suits != null)
                        foreach (var su in mt.suits) ids.Add(Claim(su, mt.copy));
                    else
                        for (int k = 0; k < mt.len; k++)
                            ids.Add(Claim(mt.s, (mt.r + k - 1) % 13 + 1));
                    // When any card could not be claimed, the whole meld is left off the floor.
                    if (ids.Contains(-1)) continue;
                    // A meld's id is its position in the shared list, so NextMeldId below
                    // continues right after the last one.
                    melds.Add(new Meld(melds.Count,
                        mt.suits != null ? MeldKind.Set : MeldKind.Run, ids, s));
                    sets.Add(ids);
                    mine.AddRange(ids);
                }
                laid[s] = mine;
                // A seat's descent value is computed from the card lists of the melds it actually
                // laid.
                values[s] = ArrangedMelds.Value(sets);
            }
            var hands = new IReadOnlyList<int>[seats];
            for (int s = 0; s < seats; s++)
            {
                // Each seat keeps the first four of its dealt cards that no floor claimed, or
                // fewer when fewer are left.
                var h = Pool(b0.Hands[s]);
                hands[s] = h.GetRange(0, Math.Min(h.Count, 4));
            }
            // The last unclaimed stock card opens the discard. The stock must keep at least one
            // card, or indexing Count - 1 fails.
            var stock = Pool(b0.Stock);
            int top = stock[stock.Count - 1];
            stock.RemoveAt(stock.Count - 1);
            var descended = new bool[seats];
            for (int s = 0; s < seats; s++) descended[s] = true;
            args.Initial = b0.With(b =>
            {
                b.Hands = hands;
                b.Stock = stock;
                b.Discard = new[] { top };
                // The opening discard is marked as thrown by the last seat.
                b.DiscardFromSeat = seats - 1;
                b.Melds = melds;
                b.NextMeldId = melds.Count;
                b.Laid = laid;
                b.Descended = descended;
                b.DescentValues = values;
                b.CurrentSeat = current;
                b.Phase = TurnPhase.Draw;
                b.DealerOwesThrow = false;
                b.HasPlayed = descended;
                // Clears the event list, so the screen starts with no events replayed from the
                // deal.
                b.Events = new FenverelEvent[0];
            });
            return new TableScreen(args);
        }

        // ―――― Busiest open set ――――――――――――――――――――――――
        // Plays seeds 1-24 through the real engine and keeps the seat-0 turn with the
        // most descended seats, then the most laid cards, then the most melds.
        static Fenverel.Core.UI.KkScreen Busiest(int seats, Action<TableArgs> edit)
        {
            // If no seed reaches an awaiting seat-0 turn, Initial stays null and Seed stays 0.
            FenverelState best = null;
            int bestSeed = 0, bestKey = -1;
            for (int seed = 1; seed <= 24; seed++)
            {
                // The stop predicate only scores states and always returns false. Each seed
                // therefore plays until MatchOver, until no move is legal, or until Simulate's
                // step cap.
                Simulate(new TableArgs { Seats = seats, Seed = seed, Rounds = 5 }.Config, seed,
                    s =>
                    {
                        if (s.Phase != TurnPhase.Draw || s.CurrentSeat != 0) return false;
                        int cards = 0;
                        foreach (var m in s.Melds) cards += m.Cards.Count;
                        int seated = 0;
                        foreach (bool d in s.Descended) if (d) seated++;
                        // Descended seats outrank laid cards, and laid cards outrank meld count.
                        // Three seats, 40 cards and 12 melds give 304012. Because the comparison
                        // is strict, the earliest state wins a tie.
                        int key = seated * 100000 + cards * 100 + s.Melds.Count;
                        if (key > bestKey) { bestKey = key; best = s; bestSeed = seed; }
                        return false;
                    }, out _);
            }
            // Opens the winning state with its seed, without the dealer pick or the deal
            // animation.
            var args = new TableArgs { Seats = seats, Seed = bestSeed, Rounds = 5, DealerPick = false, AnimateDeal = false, Initial = best };
            edit?.Invoke(args);
            return new TableScreen(args);
        }

        // The first card in seat 0's hand that carries a penalty and may legally be thrown.
        static int PlusFiftyCard(FenverelState s)
        {
            // Scans seat 0's hand in order and returns the first card with a positive penalty that
            // DiscardCard may legally throw, or -1 when none qualifies.
            foreach (int id in s.Hands[0])
                if (FenverelRules.Instance.PenaltyFor(s, 0, id) > 0 &&
                    FenverelRules.Instance.IsLegal(s, new DiscardCard(0, id)))
                    return id;
            return -1;
        }

        // ―――― The hand's colour rule ――――
        // The finisher holds an all-diamonds run and an all-clubs run; seat 1 has
        // descended and holds the Shofoh with an empty hand.
        static KkScreen HandColorTable(bool selected, bool declare = false, float declareAt = 0f, int finisher = 0)
        {
            // Fifteen cards: the king of diamonds first, then diamonds 11 down to 7, clubs 13 down
            // to 8, and clubs 5 to 7.
            var order = new List<int> { Kc.Make(Suit.Diamond, 13) };
            for (int r = 11; r >= 7; r--) order.Add(Kc.Make(Suit.Diamond, r));
            for (int r = 13; r >= 8; r--) order.Add(Kc.Make(Suit.Club, r));
            for (int i = 5; i <= 7; i++) order.Add(Kc.Make(Suit.Club, i));
            // The args carry seed 3, and the base deal is built for four seats on the same seed.
            var args = new TableArgs { Seats = 4, Seed = 3, Rounds = 5, DealerPick = false, AnimateDeal = false, TurnClock = false };
            var b0 = FenverelRules.Instance.Initial(new FenverelConfig(4), 3);
            // The crafted cards are removed from the other hands and the stock, which keep their
            // dealt order.
            var used = new HashSet<int>(order);
            int[] Pool(IEnumerable<int> ids) => ids.Where(id => !used.Contains(id)).ToArray();
            var initial = b0.With(b =>
            {
                // The finisher is tested first, so finisher 1 would get the crafted cards.
                // Otherwise seat 1's hand is emptied and its dealt cards go nowhere.
                b.Hands = Enumerable.Range(0, 4).Select(s => s == finisher ? (IReadOnlyList<int>)order.ToArray()
                    : s == 1 ? new int[0] : (IReadOnlyList<int>)Pool(b0.Hands[s])).ToArray();
                b.Stock = Pool(b0.Stock);
                b.Discard = new int[0];
                // Starts with an empty discard, with -1 as the seat it came from.
                b.DiscardFromSeat = -1;
                b.CurrentSeat = finisher;
                b.Phase = TurnPhase.Act;
                b.DealerOwesThrow = false;
                b.ShofohSeat = 1;
                b.ShofohTier = HandTier.Color;
                b.Descended = new[] { false, true, false, false };
                b.DescentValues = new[] { 0, 119, 0, 0 };
                b.HasPlayed = new[] { true, true, true, true };
                b.Events = new FenverelEvent[0];
            });
            args.Initial = initial;
            // Read before declareAt can clear declare, so a route that declares in a step still
            // holds the result.
            args.HoldResult = declare;  // declared: stay on the showing (not advance)
            if (declareAt > 0f)
            {
                // With declareAt set, the declaration moves from the opening script to a timed
                // step.
                args.Steps.Add((declareAt, (c, _) => c.DeclareHand()));
                declare = false;  // the step declares instead of the script
            }
            args.Script = (c, _) =>
            {
                if (finisher != 0) return;  // the finisher's arrives from the engine
                // The order is applied first, so the declaration and the taps act on the arranged
                // hand.
                c.MoveCards(order, 0);
                if (declare) c.DeclareHand();
                // Taps every card except the first, the king of diamonds.
                if (selected)
                    foreach (int id in order)
                        if (id != order[0]) c.TapCard(id);
            };
            return new TableScreen(args);
        }

        // ―――― Find groups ――――
        // Seat 0 holds two runs and a set beside one odd card, arranged on open.
        static KkScreen GroupsTable()
        {
            // Shortcut for copy-default cards of a given suit and rank.
            int C(Suit su, int r) => Kc.Make(su, r);
            var order = new List<int>
            {
                C(Suit.Club, 3), C(Suit.Club, 4), C(Suit.Club, 5), C(Suit.Club, 6), C(Suit.Club, 7),
                C(Suit.Heart, 3), C(Suit.Heart, 4), C(Suit.Heart, 5), C(Suit.Heart, 6), C(Suit.Heart, 7), C(Suit.Heart, 8),
                C(Suit.Club, 9), C(Suit.Heart, 9), C(Suit.Spade, 9), C(Suit.Diamond, 13),
            };
            // Seed 21's deal, with the fifteen crafted cards removed from the other hands and the
            // stock.
            var b0 = FenverelRules.Instance.Initial(new FenverelConfig(4), 21);
            var used = new HashSet<int>(order);
            int[] Pool(IEnumerable<int> ids) => ids.Where(id => !used.Contains(id)).ToArray();
            var initial = b0.With(b =>
            {
                b.Hands = Enumerable.Range(0, 4).Select(s => s == 0 ? (IReadOnlyList<int>)order.ToArray()
                    : (IReadOnlyList<int>)Pool(b0.Hands[s])).ToArray();
                b.Stock = Pool(b0.Stock);
                b.Discard = new int[0];
                b.DiscardFromSeat = -1;
                b.CurrentSeat = 0;
                b.Phase = TurnPhase.Act;
                b.DealerOwesThrow = false;
                b.HasPlayed = new[] { true, true, true, true };
                b.Events = new FenverelEvent[0];
            });
            // Seat 0 starts in Act, and the opening script arranges the hand in the listed
            // order.
            return new TableScreen(new TableArgs
            {
                Seats = 4, Seed = 21, Rounds = 5, DealerPick = false, AnimateDeal = false, TurnClock = false,
                Initial = initial,
                Script = (c, _) => c.MoveCards(order, 0),
            });
        }

        // ―――― The hand ――――
        // Unarranged: fifteen cards to arrange and declare. Grouped: the king of clubs
        // waits on the discard, taken back before the hand is laid down.
        static KkScreen HandTable(bool hand, bool press, int select = 0, int style = 0)
        {
            // The unarranged hand holds the same fifteen cards as GroupsTable, in scrambled order.
            // The grouped hand holds clubs 9 to king, hearts 10 to king and six loose cards, one
            // of them a second-copy king of spades.
            var order = hand ? new List<int>
            {
                Kc.Make(Suit.Club, 3), Kc.Make(Suit.Heart, 5), Kc.Make(Suit.Club, 9),
                Kc.Make(Suit.Heart, 3), Kc.Make(Suit.Spade, 9), Kc.Make(Suit.Club, 5),
                Kc.Make(Suit.Heart, 7), Kc.Make(Suit.Club, 4), Kc.Make(Suit.Heart, 9),
                Kc.Make(Suit.Club, 6), Kc.Make(Suit.Heart, 4), Kc.Make(Suit.Club, 7),
                Kc.Make(Suit.Heart, 6), Kc.Make(Suit.Diamond, 13), Kc.Make(Suit.Heart, 8),
            } : new List<int>
            {
                Kc.Make(Suit.Club, 9), Kc.Make(Suit.Club, 10), Kc.Make(Suit.Club, 11),
                Kc.Make(Suit.Club, 12), Kc.Make(Suit.Club, 13),
                Kc.Make(Suit.Heart, 10), Kc.Make(Suit.Heart, 11), Kc.Make(Suit.Heart, 12),
                Kc.Make(Suit.Heart, 13), Kc.Make(Suit.Diamond, 2),
                Kc.Make(Suit.Spade, 4), Kc.Make(Suit.Diamond, 6), Kc.Make(Suit.Spade, 8),
                Kc.Make(Suit.Diamond, 10), Kc.Make(Suit.Spade, 13, 1),
            };

            var args = new TableArgs
            {
                Seats = 4, Seed = 21, Rounds = 5, DealerPick = false,
                AnimateDeal = false, TurnClock = false,
            };
            var b0 = FenverelRules.Instance.Initial(new FenverelConfig(4), 21);
            var used = new HashSet<int>(order);
            int[] Pool(IEnumerable<int> ids) => ids.Where(id => !used.Contains(id)).ToArray();
            // The grouped hand deals seat 0 fourteen cards, with this card on the discard as
            // thrown by seat 3.
            var left = Kc.Make(Suit.Club, 13);   // K♣ — on the discard for the grouped hand
            var initial = b0.With(b =>
            {
                b.Hands = Enumerable.Range(0, 4)
                    .Select(s => s == 0 ? (IReadOnlyList<int>)order.Where(id => hand || id != left).ToArray() : (IReadOnlyList<int>)Pool(b0.Hands[s]))
                    .ToArray();
                b.Stock = Pool(b0.Stock);
                b.Discard = hand ? new int[0] : new[] { left };
                b.DiscardFromSeat = hand ? -1 : 3;
                b.CurrentSeat = 0;
                // Only the grouped hand starts in Draw, the phase in which the script takes the
                // discard.
                b.Phase = hand ? TurnPhase.Act : TurnPhase.Draw;
                b.DealerOwesThrow = false;
                b.HasPlayed = new[] { true, true, true, true };
                b.Events = new FenverelEvent[0];
            });
            args.Initial = initial;
            args.HoldResult = true;  // the state is dealt by HAND — the route
                                     // must not advance to the next round on its own
            if (style != 0) args.Style = style;
            args.Script = (c, b) =>
            {
                // The take must come first: the grouped order includes the king of clubs, and it
                // is only in the hand after the take.
                if (!hand) c.TakeDiscard();
                c.MoveCards(order, 0);
                // Taps the first select cards of the listed order; for the scrambled hand, three
                // taps hit clubs 3, hearts 5 and clubs 9.
                for (int i = 0; i < select; i++) c.TapCard(order[i]);
            };
            if (press)
                args.Steps.Add((1.2f, (c, b) =>
                {
                    if (hand) c.DeclareHand();
                    else c.LayDown();
                }));
            return new TableScreen(args);
        }

        /// <summary>
        /// An edit that puts the table in Pairs mode; other route tables can use it too.
        /// </summary>
        internal static void Pairs(TableArgs a) => a.Mode = Fenverel.Domain.Pairs.TableMode.Pairs;

        // ―――― Simulate (dev) ――――――――――――――――――――――――――――――――――――
        static KkScreen Table(int seats, int seed = 0, Action<TableArgs> edit = null)
        {
            // Rounds is left at the TableArgs default, and the seed defaults to 0.
            var args = new TableArgs { Seats = seats, Seed = seed, DealerPick = false, AnimateDeal = false };
            edit?.Invoke(args);
            return new TableScreen(args);
        }

        /// <summary>
        /// Runs the edit before reading args.Config and simulating, then opens on the state
        /// Simulate returned.
        /// </summary>
        internal static KkScreen FromState(
            int seats, int seed, Func<FenverelState, bool> stop,
            Action<TableArgs> edit = null, int rounds = 5)
        {
            var args = new TableArgs { Seats = seats, Seed = seed, Rounds = rounds, DealerPick = false, AnimateDeal = false };
            edit?.Invoke(args);
            // found is not checked: if stop never holds, the screen opens on whatever state the
            // simulation ended on.
            var state = Simulate(args.Config, seed, stop, out var found);
            args.Initial = state;
            return new TableScreen(args);
        }

        static KkScreen FromFirst(Func<FenverelState, bool> stop, Action<TableArgs> edit = null)
        {
            // Tries seeds 0 to 199 on a four-seat game. The first seed that reaches the predicate
            // wins; if none does, a plain four-seat table opens.
            for (int seed = 0; seed < 200; seed++)
            {
                var state = Simulate(new FenverelConfig(4), seed, stop, out var found);
                if (!found) continue;
                var args = new TableArgs { Seed = seed, DealerPick = false, AnimateDeal = false, Initial = state };
                edit?.Invoke(args);
                return new TableScreen(args);
            }
            return Table(4);
        }

        static KkScreen FromCall(int seats, bool hand)
        {
            for (int seed = 0; seed < 300; seed++)
            {
                // Stops at the first state whose event list holds a declared hand. When hand is
                // true, the ending must also pass GameCues.IsHand.
                var state = Simulate(new FenverelConfig(seats), seed, s =>
                {
                    foreach (var e in s.Events)
                        if (e is HandDeclaredEvent h && (!hand || GameCues.IsHand(h.Ending))) return true;
                    return false;
                }, out var found);
                if (!found) continue;
                return new TableScreen(new TableArgs
                {
                    Seats = seats, Seed = seed, DealerPick = false, AnimateDeal = false,
                    Initial = state, ReplayCall = true, HoldResult = true,
                });
            }
            return Table(seats);
        }

        /// <summary>
        /// These three endings all count as a Shofoh for the r22 routes.
        /// </summary>
        static bool IsShofoh(HandEnding e) =>
            e == HandEnding.Shofoh || e == HandEnding.ShofohColor || e == HandEnding.ShofohSuit;

        static KkScreen FromCallBy(int seats, Func<HandDeclaredEvent, bool> which)
        {
            // Like FromCall, but over 400 seeds, and the caller's predicate picks which
            // declaration counts.
            for (int seed = 0; seed < 400; seed++)
            {
                var state = Simulate(new FenverelConfig(seats), seed, s =>
                {
                    foreach (var e in s.Events)
                        if (e is HandDeclaredEvent h && which(h)) return true;
                    return false;
                }, out var found);
                if (!found) continue;
                return new TableScreen(new TableArgs
                {
                    Seats = seats, Seed = seed, DealerPick = false, AnimateDeal = false,
                    Initial = state, ReplayCall = true, HoldResult = true,
                });
            }
            return Table(seats);
        }

        static KkScreen FromSeatZero(TurnPhase phase)
        {
            // Tries 400 seeds for the first turn in the given phase with seat 0 to play, and opens
            // it with the clock off; if none is found, a plain table opens.
            for (int seed = 0; seed < 400; seed++)
            {
                var state = Simulate(new FenverelConfig(4), seed,
                    s => s.Phase == phase && s.CurrentSeat == 0, out var found);
                if (!found) continue;
                return new TableScreen(new TableArgs
                { Seed = seed, DealerPick = false, AnimateDeal = false, Initial = state, TurnClock = false });
            }
            return Table(4);
        }

        public static FenverelState Simulate(
            FenverelConfig config, int seed, Func<FenverelState, bool> stop, out bool found)
        {
            var rules = FenverelRules.Instance;
            // The same config and seed give the same starting deal, so a route's search always
            // finds the same state.
            var state = rules.Initial(config, seed);
            var bots = new FenverelBot[config.SeatCount];
            // Each seat's bot is seeded with seed + seat, so seats differ while a run stays
            // repeatable.
            for (int s = 0; s < bots.Length; s++) bots[s] = new FenverelBot(BotLevel.Hard, seed + s);

            // The 20000-step cap ends runs that never reach MatchOver.
            for (int safety = 0; safety < 20000; safety++)
            {
                // stop is tested before every move, the first state included, so a predicate that
                // holds at the deal returns that state at once.
                if (stop(state)) { found = true; return state; }
                if (state.Phase == TurnPhase.MatchOver) break;
                FenverelMove move;
                if (state.Phase == TurnPhase.RoundOver)
                {
                    // Between hands the loop plays NextRound for the current seat without asking
                    // the bots.
                    move = new NextRound(state.CurrentSeat);
                }
                else
                {
                    move = bots[state.CurrentSeat].Choose(state);
                }
                // A null or illegal bot move is replaced by the last move in LegalMoves; with no
                // legal move at all the run stops.
                if (move == null || !rules.IsLegal(state, move))
                {
                    var legal = rules.LegalMoves(state);
                    if (legal.Count == 0) break;
                    move = legal[legal.Count - 1];
                }
                state = rules.Apply(state, move);
            }
            // Reached after MatchOver, with no legal moves, or at the cap; the last state reached
            // is returned.
            found = false;
            return state;
        }

        /// <summary>
        /// Wraps Kc.Make so callers can pass a copy index, 0 by default.
        /// </summary>
        internal static int Card(Suit su, int r, int copy = 0) => Kc.Make(su, r, copy);
    }
}
