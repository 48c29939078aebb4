/*
 * Implements the Fenverel rules as one object: Initial picks a dealer by drawn cards and deals,
 * LegalMoves and IsLegal decide what may be played, and Apply checks a move and then routes it to
 * a private builder that returns a new FenverelState through With. Every random draw comes from a
 * GameRandom rebuilt from the state's RngWords, and its Words are written back, so the seed given
 * to Initial fixes the whole match. Moves that empty a hand go through GoneOut to HandDown, to the
 * Declare or Greed phases, or straight to Settle. Settle scores the round and moves the state to
 * RoundOver or MatchOver. Helpers such as HandPlan, DirectFinishOnDiscard and the KeepingOne
 * searches test candidate descents by asking IsLegal or by replaying moves through Apply.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Fenverel.Domain;

/// <summary>
/// The Fenverel <see cref="IGameRules{TState, TMove, TConfig}"/>: everything between the pure card helpers and the engine.
/// </summary>
public sealed class FenverelRules : IGameRules<FenverelState, FenverelMove, FenverelConfig>
{
    /// <summary>
    /// The shared Fenverel rules.
    /// </summary>
    public static readonly FenverelRules Instance = new();

    /// <summary>
    /// Orders card ids by Kc.Suit first and compares Kc.Rank only when the suits are equal. Sorted
    /// uses it for the hands built by Deal, DrawStockState, TakeDiscardState and ReturnTakeState;
    /// the other builders only remove cards, so those hands keep this order.
    /// </summary>
    private static readonly Comparison<int> BySuitThenRank =
        (a, b) =>
        {
            int bySuit = Kc.Suit(a).CompareTo(Kc.Suit(b));
            return bySuit == 0 ? Kc.Rank(a).CompareTo(Kc.Rank(b)) : bySuit;
        };

    /// <summary>
    /// Pick the dealer by the lowest drawn card (ace high), re-drawing ties, and deal the first round.
    /// </summary>
    public FenverelState Initial(FenverelConfig config, long seed)
    {
        // The generator is seeded only here; Deal stores its Words in the state, so later
        // reshuffles and deals continue the same sequence.
        var rng = GameRandom.Seeded(seed);
        DealerPickResult pick = DealerPick(config, rng);
        // Round 1 starts with every total at zero and no history. The first card each entrant drew
        // becomes DealerCards and the tie-break rounds become DealerRedraws.
        return Deal(config, rng, round: 1, dealer: pick.Dealer, dealerCards: pick.First, totals: Lists.Filled(config.SeatCount, 0),
                    dealerRedraws: pick.Redraws, roundHistory: null, roundEndings: null, pastDealers: null);
    }

    /// <summary>
    /// Each entrant draws one distinct card, and the lowest DealerKey wins. Seats tied on the
    /// lowest key draw again until only one remains. Every drawn id goes into used, so no card
    /// appears twice across the first draw and the re-draws.
    /// </summary>
    private static DealerPickResult DealerPick(FenverelConfig config, GameRandom rng)
    {
        var used = new HashSet<int>();
        // Keeps drawing until HashSet.Add succeeds, which rejects any id already drawn in this
        // pick.
        int Draw()
        {
            int card;
            do
            {
                card = rng.NextInt(config.CardCount);
            } while (!used.Add(card));
            return card;
        }

        // In team play only the first TeamCount seats draw. For example, with SeatCount 4 and
        // TeamCount 2, seats 0 and 1 draw, and seats 2 and 3 keep -1 in first.
        int entrants = config.Teams ? config.TeamCount : config.SeatCount;
        int[] first = new int[config.SeatCount];
        for (int s = 0; s < config.SeatCount; s++)
        {
            first[s] = s < entrants ? Draw() : -1;
        }

        // Each re-draw round is recorded at full seat width, with -1 for every seat that did not
        // draw in it.
        var redraws = new List<IReadOnlyList<int>>();
        int[] picked = first;
        var contenders = new List<int>();
        for (int s = 0; s < entrants; s++)
        {
            contenders.Add(s);
        }

        // Example: keys 5, 9, 5 and 12 give a lowest of 5 and ties at seats 0 and 2. Both draw
        // again, and the next pass compares only seats 0 and 2 on their fresh cards.
        while (true)
        {
            int lowest = DealerKey(picked[contenders[0]]);
            foreach (int s in contenders)
            {
                int key = DealerKey(picked[s]);
                if (key < lowest)
                {
                    lowest = key;
                }
            }
            var tied = new List<int>();
            foreach (int s in contenders)
            {
                if (DealerKey(picked[s]) == lowest)
                {
                    tied.Add(s);
                }
            }
            // The loop stops on a single lowest card, or once every card id has been drawn. In the
            // second case the first tied seat in contenders order becomes the dealer.
            if (tied.Count == 1 || used.Count >= config.CardCount)
            {
                return new DealerPickResult { Dealer = tied[0], First = first, Redraws = redraws };
            }
            var fresh = Lists.Filled(config.SeatCount, -1);
            foreach (int s in tied)
            {
                fresh[s] = Draw();
            }
            redraws.Add(fresh);
            picked = fresh;
            // The next pass compares only the tied seats, and picked now points at their fresh
            // cards instead of the first draw.
            contenders = tied;
        }
    }

    /// <summary>
    /// Turns 1 into 14 and leaves every other Kc.Rank result as it is, so a card giving 1 sorts
    /// above all others and cannot win the lowest-card contest.
    /// </summary>
    private static int DealerKey(int id)
    {
        int rank = Kc.Rank(id);
        return rank == 1 ? 14 : rank;
    }

    /// <summary>
    /// Carries the chosen dealer, the first draw at seat width, and every re-draw round back to
    /// Initial.
    /// </summary>
    private struct DealerPickResult
    {
        public int Dealer;
        public int[] First;
        public IReadOnlyList<IReadOnlyList<int>> Redraws;
    }

    /// <summary>
    /// Shuffles a full deck, cuts the hands in seat order and makes the rest the stock. It then
    /// builds a state for the given round with all per-deal flags, penalties and melds reset.
    /// Totals, history, the dealer list and kasho usage are carried in from the caller. Both
    /// Initial, NextRoundState and KashoState come through here.
    /// </summary>
    private static FenverelState Deal(FenverelConfig config, GameRandom rng, int round, int dealer, IReadOnlyList<int> dealerCards,
                                    IReadOnlyList<int> totals, IReadOnlyList<IReadOnlyList<int>>? dealerRedraws,
                                    IReadOnlyList<IReadOnlyList<int>>? roundHistory, IReadOnlyList<RoundSummary>? roundEndings,
                                    IReadOnlyList<int>? pastDealers, IReadOnlyList<bool>? kashoUsed = null,
                                    int kashoDeal = 0, FenverelEvent? leadEvent = null)
    {
        var deck = new int[config.CardCount];
        for (int i = 0; i < deck.Length; i++)
        {
            deck[i] = i;
        }
        // The deck starts as ids 0 to CardCount-1 in order, so the deal depends only on the
        // generator state.
        rng.Shuffle(deck);

        var hands = new IReadOnlyList<int>[config.SeatCount];
        int cursor = 0;
        // Hands are cut from the deck starting at seat 0. The dealer's slice is DealerHandSize
        // long and every other slice HandSize. Example: with 4 seats, HandSize 14, DealerHandSize
        // 15 and dealer 1, seat 0 takes indexes 0-13, seat 1 takes 14-28, seat 2 takes 29-42, seat
        // 3 takes 43-56, and the stock starts at index 57.
        for (int seat = 0; seat < config.SeatCount; seat++)
        {
            int size = seat == dealer ? config.DealerHandSize : config.HandSize;
            var hand = new int[size];
            Array.Copy(deck, cursor, hand, 0, size);
            hands[seat] = Sorted(hand);
            cursor += size;
        }
        // Whatever the hands did not take becomes the stock, and DrawStockState takes from its
        // end.
        var stock = new int[deck.Length - cursor];
        Array.Copy(deck, cursor, stock, 0, stock.Length);

        var noMelds = new IReadOnlyList<int>[config.SeatCount];
        for (int s = 0; s < noMelds.Length; s++)
        {
            noMelds[s] = Lists.EmptyInts;
        }

        // A lead event, such as the KashoCalledEvent passed by KashoState, takes slot 0, which
        // shifts the per-seat DealtEvents up by one.
        int extra = leadEvent is null ? 0 : 1;
        var events = new FenverelEvent[config.SeatCount + extra];
        if (leadEvent is not null)
        {
            events[0] = leadEvent;
        }
        for (int s = 0; s < config.SeatCount; s++)
        {
            events[s + extra] = new DealtEvent(s);
        }
        // Play opens with the seat after the dealer. When Kasho is configured, the deal first
        // waits in the Kasho phase. DealerOwesThrow is set whenever DealerExtraCards is positive,
        // and the new dealer is appended to the Dealers list that NextDealer and KashoState read.
        var state = new FenverelState.Builder
        {
            Config = config,
            RngWords = rng.Words,
            Stock = stock,
            Discard = Lists.EmptyInts,
            DiscardFromSeat = -1,
            Hands = hands,
            Melds = System.Array.Empty<Meld>(),
            NextMeldId = 1,
            Laid = noMelds,
            CurrentSeat = (dealer + 1) % config.SeatCount,
            Phase = config.Kasho ? TurnPhase.Kasho : TurnPhase.Draw,
            PendingTake = null,
            RightCardCharged = Lists.Filled(config.SeatCount, false),
            HasPlayed = Lists.Filled(config.SeatCount, false),
            DescentLocked = Lists.Filled(config.SeatCount, false),
            Descended = Lists.Filled(config.SeatCount, false),
            DealerOwesThrow = config.DealerExtraCards > 0,
            DescentValues = Lists.Filled(config.SeatCount, 0),
            Penalties = Lists.Filled(config.SeatCount, 0),
            Round = round,
            RoundScores = Lists.Filled(config.SeatCount, 0),
            Totals = totals,
            RoundHistory = roundHistory ?? Lists.EmptyIntLists,
            RoundEndings = roundEndings ?? System.Array.Empty<RoundSummary>(),
            RoundWinner = null,
            GreedTarget = null,
            GreedAmount = 0,
            Dealer = dealer,
            DealerCards = dealerCards,
            DealerRedraws = dealerRedraws ?? Lists.EmptyIntLists,
            Dealers = Lists.Append(pastDealers ?? Lists.EmptyInts, dealer),
            KashoUsed = kashoUsed ?? Lists.Filled(config.SeatCount, false),
            KashoDeal = kashoDeal,
            MoveIndex = 0,
            Events = events,
        };
        return state.Build();
    }

    /// <summary>
    /// A seat's cards in display order: grouped by suit, each suit ascending by rank.
    /// </summary>
    public static int[] Sorted(IReadOnlyList<int> ids)
    {
        var copy = Lists.Copy(ids);
        // Example: ids with Kc.Suit 0 and Kc.Rank 9, Kc.Suit 1 and Kc.Rank 5, and Kc.Suit 0 and
        // Kc.Rank 2 come out as (0,2), (0,9), (1,5).
        DartSort.Sort(copy, BySuitThenRank);
        return copy;
    }

    /// <summary>
    /// Every move legal right now; the empty list once the match is over.
    /// </summary>
    public IReadOnlyList<FenverelMove> LegalMoves(FenverelState s)
    {
        var moves = new List<FenverelMove>();
        // Each phase test returns early, so the code after the Greed block only ever sees the Draw
        // and Act phases.
        if (s.Phase == TurnPhase.MatchOver)
        {
            return moves;
        }
        // NextRound is listed only for the current seat, although IsLegal accepts it from any
        // seat.
        if (s.Phase == TurnPhase.RoundOver)
        {
            moves.Add(new NextRound(s.CurrentSeat));
            return moves;
        }
        // EndKasho goes to the player to move. CallKasho is listed for every eligible seat and
        // carries the current KashoDeal, which IsLegal compares against.
        if (s.Phase == TurnPhase.Kasho)
        {
            moves.Add(new EndKasho(s.CurrentSeat));
            for (int seat = 0; seat < s.Config.SeatCount; seat++)
            {
                if (s.KashoEligible(seat))
                {
                    moves.Add(new CallKasho(seat, s.KashoDeal));
                }
            }
            return moves;
        }
        // The seat that went out may always take the Kan; shofoh is offered only while ShofohOpen
        // holds for it.
        if (s.Phase == TurnPhase.Declare)
        {
            moves.Add(new DeclareKan(s.CurrentSeat));
            if (ShofohOpen(s, s.CurrentSeat))
            {
                moves.Add(new DeclareShofoh(s.CurrentSeat));
            }
            return moves;
        }
        // The greed owner may waive or charge any one of GreedTargets, with one move listed per
        // target.
        if (s.Phase == TurnPhase.Greed)
        {
            int seat = s.CurrentSeat;
            moves.Add(new WaiveGreed(seat));
            foreach (int target in s.GreedTargets)
            {
                moves.Add(new ChargeGreed(seat, target));
            }
            return moves;
        }

        int actor = s.CurrentSeat; // every move below acts on the player to move
        IReadOnlyList<int> hand = s.Hands[actor];

        // A stock draw needs a non-empty stock. Taking the discard must pass every check in
        // CanTakeDiscard.
        if (s.Phase == TurnPhase.Draw)
        {
            if (s.Stock.Count > 0)
            {
                moves.Add(new DrawStock(actor));
            }
            if (CanTakeDiscard(s, actor))
            {
                moves.Add(new TakeDiscard(actor));
            }
            return moves;
        }

        // Lay-offs are listed only for a seat that has descended, before any shofoh, and while it
        // holds two or more cards, matching IsLegal's ExtendMeld checks. One move is listed for
        // each card and each meld that MeldRules.Extend accepts.
        if (s.Descended[actor] && s.ShofohSeat is null && hand.Count > 1)
        {
            for (int i = 0; i < hand.Count; i++)
            {
                int card = hand[i];
                if (card == s.PendingTake)
                {
                    continue; // the card taken this turn is not laid off
                }
                for (int m = 0; m < s.Melds.Count; m++)
                {
                    if (MeldRules.Extend(s.Melds[m], card) is not null)
                    {
                        moves.Add(new ExtendMeld(actor, card, s.Melds[m].Id));
                    }
                }
            }
        }

        // No discard while the card taken this turn is unresolved.
        if (s.PendingTake is null)
        {
            // Each held card is a candidate discard. The penalty for a discard that could have
            // been laid off is charged later in DiscardState, not filtered out here.
            for (int i = 0; i < hand.Count; i++)
            {
                moves.Add(new DiscardCard(actor, hand[i]));
            }
        }
        // Descend, LayMelds and ReturnTake are never in this list, although IsLegal accepts them
        // in the Act phase; HandPlan is one way to build a legal Descend.
        return moves;
    }

    /// <summary>
    /// Whether a card would extend some meld on the table.
    /// </summary>
    public bool IsLayoffable(FenverelState s, int card)
    {
        // Tries every meld on the table whoever owns it, and stops at the first one
        // MeldRules.Extend accepts.
        for (int m = 0; m < s.Melds.Count; m++)
        {
            if (MeldRules.Extend(s.Melds[m], card) is not null)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The discard penalty for a seat: the <see cref="FenverelConfig.LayoffableCardPenalty">layoffable-card penalty</see>
    /// if the seat has descended, holds more than one card and the card would have extended a meld, else none.
    /// </summary>
    public int PenaltyFor(FenverelState s, int seat, int card)
    {
        // A seat that has not descended is never fined for its discard.
        if (!s.Descended[seat])
        {
            return 0;
        }
        if (s.Hands[seat].Count <= 1)
        {
            return 0; // no penalty for getting down to the last card of the hand
        }
        // Example: a descended seat holding 3 cards discards a card that extends some meld and is
        // charged LayoffableCardPenalty. The same card thrown from a one-card hand costs 0.
        // DiscardState adds the result to Penalties.
        return IsLayoffable(s, card) ? s.Config.LayoffableCardPenalty : 0;
    }

    /// <summary>
    /// Whether the top discard may be taken now: a card is on offer, no shofoh has been declared, and the discard
    /// is open.
    /// </summary>
    public bool CanTakeDiscard(FenverelState s, int seat)
    {
        // DiscardLocked is set by the dealer's settling throw in SettleThrow and cleared by the
        // next ordinary discard.
        if (s.Discard.Count == 0 || s.ShofohSeat is not null || s.DiscardLocked)
        {
            return false;
        }
        int top = s.TopDiscard;
        IReadOnlyList<int> hand = s.Hands[seat];
        // Before descending, the taken card must take part in a descent.
        if (!s.Descended[seat])
        {
            // keep is the hand plus the top card. plainTwins are the held cards that Kc.Twins
            // pairs with the top card. plainPool, the top card with its twins, is passed as
            // KeepingOne's keep list, so none of them is ever the card left out.
            int[] keep = Lists.Append(hand, top);
            IReadOnlyList<int> plainTwins = TwinsIn(hand, top);
            int[] plainPool = Lists.Concat([top], plainTwins);
            // First route: a solution that reaches RequiredDescent and uses the top card. When
            // that solution covers every card, KeepingOne retries with one non-kept card shed.
            if (KeepingOne(keep, pool => MeldSolver.Best(pool, top, plainTwins, s.Config.MinDescentRuns,
                                                         s.RequiredDescent, false), plainPool) is not null)
            {
                return true;
            }
            // When DirectRequired is positive, the route above is the only one allowed.
            if (s.DirectRequired > 0)
            {
                return false;
            }
            // Second route: a direct finish with no value floor that covers all but one card of
            // keep. Example: 9 held cards plus the top make 10, so the best solution must cover
            // exactly 9.
            SolvedMelds? direct = KeepingOneWhole(keep, pool => MeldSolver.Best(pool, top, plainTwins, s.Config.MinDescentRuns,
                                                                                0, true), plainPool);
            return direct is not null && direct.CardCount == keep.Length - 1;
        }
        // After descending, three checks apply in order: a minimum hand size, a descended source
        // seat, and a solver result for the hand plus the top card.
        if (hand.Count < s.Config.MinHandToTakeAfterDescent)
        {
            return false;
        }
        // DiscardFromSeat is -1 before the first discard of a deal, which fails this test.
        int from = s.DiscardFromSeat;
        if (from < 0 || !s.Descended[from])
        {
            return false; // only a descended seat's discard may be taken
        }
        return MeldSolver.Best(Lists.Append(hand, top), top, null, 0, 0, preferCoverage: false) is not null;
    }

    /// <summary>
    /// A descent that, with the top discard taken, leaves exactly one card; null if there is none.
    /// </summary>
    public HandPlan? DirectFinishOnDiscard(FenverelState s, int seat)
    {
        // Applies only to the seat in its own Draw phase that has not descended yet and may
        // legally take the discard.
        if (s.Phase != TurnPhase.Draw || s.CurrentSeat != seat || s.Descended[seat] || !CanTakeDiscard(s, seat))
        {
            return null;
        }
        int top = s.TopDiscard;
        int[] keep = Lists.Append(s.Hands[seat], top);
        IReadOnlyList<int> twins = TwinsIn(s.Hands[seat], top);
        int[] pool = Lists.Concat([top], twins);
        // Looks for the highest-valued solution covering every card of keep but one, never leaving
        // out the top card or its twins.
        SolvedMelds? solved = KeepingOneWhole(keep, p => MeldSolver.Best(p, top, twins, s.Config.MinDescentRuns, 0,
                                                                         preferCoverage: true), pool);
        if (solved is null || solved.CardCount != keep.Length - 1)
        {
            return null;
        }
        // Check the descent against the rules once the discard is taken.
        FenverelState taken = Apply(s, new TakeDiscard(seat));
        // The descent is checked on the state after the take, built through Apply, so IsLegal sees
        // the pending take, TookThisTurn and a hand that already holds the top card.
        if (!IsLegal(taken, new Descend(seat, solved.Groups)))
        {
            return null;
        }
        // The leftover is the first card of keep outside the groups. The CardCount test above
        // means there is exactly one such card.
        OrderedIntSet used = Lists.Flatten(solved.Groups);
        int leftover = -1;
        foreach (int card in keep)
        {
            if (!used.Contains(card))
            {
                leftover = card;
                break;
            }
        }
        return new HandPlan(solved.Groups, leftover);
    }

    /// <summary>
    /// A <see cref="DirectFinishOnDiscard">direct finish on the discard</see> after which the seat may also declare
    /// shofoh, so there is a genuine choice.
    /// </summary>
    public HandPlan? FinishChoiceOnDiscard(FenverelState s, int seat)
    {
        // Replays the take, the descent and the leftover discard through Apply. The plan is kept
        // only if play stops in Declare with DeclareShofoh legal.
        HandPlan? direct = DirectFinishOnDiscard(s, seat);
        if (direct is null || !direct.Leftover.HasValue)
        {
            return null;
        }
        FenverelState taken = Apply(s, new TakeDiscard(seat));
        taken = Apply(taken, new Descend(seat, direct.Groups));
        var discard = new DiscardCard(seat, direct.Leftover.Value);
        // A leftover that cannot be discarded in the replayed state drops the plan here rather
        // than letting Apply throw.
        if (!IsLegal(taken, discard))
        {
            return null;
        }
        taken = Apply(taken, discard);
        // Discarding the last card runs GoneOut, and only its ShofohOpen branch leaves the Declare
        // phase. A HandDown or Kan settle means there is no choice to offer.
        return taken.Phase == TurnPhase.Declare && IsLegal(taken, new DeclareShofoh(seat)) ? direct : null;
    }

    /// <summary>
    /// A legal descent for the seat to move that leaves exactly one card, from the given arrangement or else searched
    /// for among the hand's piles; null if none is found.
    /// </summary>
    public HandPlan? HandPlan(FenverelState s, int seat, IReadOnlyList<IReadOnlyList<int>>? arranged = null)
    {
        // The search applies only to the seat to move, in the Act phase, before it has descended
        // and when it took nothing this turn.
        if (s.Phase != TurnPhase.Act || s.CurrentSeat != seat || s.Descended[seat] || s.TookThisTurn)
        {
            return null;
        }
        IReadOnlyList<int> hand = s.Hands[seat];

        // Accepts groups only if they leave exactly one card of the hand and IsLegal accepts them
        // as a Descend. It then reports that one card as the leftover.
        HandPlan? Check(IReadOnlyList<IReadOnlyList<int>> groups)
        {
            OrderedIntSet used = Lists.Flatten(groups);
            // Counts distinct ids from Flatten. Example: 8 held cards arranged as a run of 4 and a
            // set of 3 give 8 - 7 = 1.
            if (hand.Count - used.Count != 1)
            {
                return null;
            }
            if (!IsLegal(s, new Descend(seat, groups)))
            {
                return null;
            }
            int? leftover = null;
            int found = 0;
            for (int i = 0; i < hand.Count; i++)
            {
                if (!used.Contains(hand[i]))
                {
                    leftover = hand[i];
                    found++;
                }
            }
            if (found != 1)
            {
                throw new InvalidOperationException("Bad state: Too many elements");
            }
            return new HandPlan(groups, leftover);
        }

        // A given arrangement is tried as it stands, then with one card shed from a long group.
        // Example: 8 cards arranged as a run of 5 and a set of 3 leave nothing, so ShedOne tries
        // the run without either end.
        if (arranged is not null)
        {
            if (arranged.Count == 0)
            {
                return null; // the empty plan is no descent to make
            }
            HandPlan? exact = Check(arranged);
            return exact ?? ShedOne(arranged, Check);
        }
        // HandPools returns red, black, then the four suits. Walking it backwards tries the suits
        // first and then black and red, and the whole hand goes last.
        IReadOnlyList<IReadOnlyList<int>> pools = HandPools(hand);
        // The single-suit piles first, then the colour halves, then the whole hand.
        var pileOrder = new List<IReadOnlyList<int>>(capacity: 6);
        for (int red = pools.Count - 1; red >= 0; red--)
        {
            pileOrder.Add(pools[red]);
        }
        pileOrder.Add(hand);
        foreach (IReadOnlyList<int> cover in pileOrder)
        {
            // A pile smaller than hand.Count - 1 cannot cover all but one card, so it is skipped.
            if (cover.Count < hand.Count - 1)
            {
                continue;
            }
            // Searches the pile with no required card, no twins and no value floor; IsLegal
            // applies the real minimums inside Check.
            SolvedMelds? solved = MeldSolver.Best(cover, null, null, s.Config.MinDescentRuns, 0, preferCoverage: true);
            if (solved is null)
            {
                continue;
            }
            // The solver's groups are tried as they are, then with one card shed from a long
            // group.
            HandPlan? plan = Check(solved.Groups) ?? ShedOne(solved.Groups, Check);
            if (plan is not null)
            {
                return plan;
            }
            // When the solver covered the whole hand and no shed worked, each card is left out in
            // turn and the rest is solved again, returning the first plan Check accepts.
            if (Lists.Flatten(solved.Groups).Count == hand.Count)
            {
                // The whole hand was covered: try again with each card left out in turn.
                for (int li = 0; li < hand.Count; li++)
                {
                    int leftover = hand[li];
                    var rest = new List<int>();
                    foreach (int c in cover)
                    {
                        if (c != leftover)
                        {
                            rest.Add(c);
                        }
                    }
                    SolvedMelds? shed = MeldSolver.Best(rest, null, null, s.Config.MinDescentRuns, 0, preferCoverage: true);
                    HandPlan? plan2 = shed is null ? null : Check(shed.Groups);
                    if (plan2 is not null)
                    {
                        return plan2;
                    }
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Retry an arrangement with one card dropped from a group of four or more: the lowest or the highest card of a
    /// run, or any card of a set.
    /// </summary>
    private static HandPlan? ShedOne(IReadOnlyList<IReadOnlyList<int>> groups, Func<IReadOnlyList<IReadOnlyList<int>>, HandPlan?> check)
    {
        // Groups are tried in order, and each candidate card is tried within its group. The first
        // trimmed arrangement the check accepts is returned, with every other group passed through
        // unchanged.
        for (int gi = 0; gi < groups.Count; gi++)
        {
            IReadOnlyList<int> group = groups[gi];
            if (group.Count < 4)
            {
                continue; // a three-card meld cannot lose a card
            }
            // A group MeldRules.Classify rejects is skipped.
            MeldShape? shape = MeldRules.Classify(group);
            if (shape is null)
            {
                continue;
            }
            // For a run only the first and last entries of shape.Cards are tried. For a set every
            // card is tried. Example: a run of 4-5-6-7 is tried without the 4 and then without the
            // 7.
            IReadOnlyList<int> order = shape.Cards;
            IReadOnlyList<int> candidates = shape.Kind == MeldKind.Run
                ? [order[0], order[order.Count - 1]] // the lowest or the highest card of a run
                : order; // any card of a set
            foreach (int shed in candidates)
            {
                // Removes the shed card by id; ValidGroups has already ruled out repeated ids in a
                // legal arrangement.
                var thinned = new List<int>();
                for (int ci = 0; ci < group.Count; ci++)
                {
                    if (group[ci] != shed)
                    {
                        thinned.Add(group[ci]);
                    }
                }
                var trimmed = new IReadOnlyList<int>[groups.Count];
                for (int i = 0; i < groups.Count; i++)
                {
                    trimmed[i] = i == gi ? thinned : groups[i];
                }
                HandPlan? plan = check(trimmed);
                if (plan is not null)
                {
                    return plan;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// A hand's pile candidates: the red and the black half, then one per suit.
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<int>> HandPools(IReadOnlyList<int> hand)
    {
        // Always returns six lists, some possibly empty, in the order red, black, suit 0 to suit
        // 3; HandPlan relies on this order.
        var pools = new List<IReadOnlyList<int>>(capacity: 6);
        for (int r = 0; r < 2; r++)
        {
            bool red = r == 0;
            var colour = new List<int>();
            for (int i = 0; i < hand.Count; i++)
            {
                // The colour split keeps a card in the pool whose SuitX.IsRed result matches the
                // current pass.
                if (SuitX.IsRed(Kc.Suit(hand[i])) == red)
                {
                    colour.Add(hand[i]);
                }
            }
            pools.Add(colour);
        }
        // The suit pools compare Kc.Suit cast to int against 0 to 3.
        for (int s = 0; s < 4; s++)
        {
            var suit = new List<int>();
            for (int i = 0; i < hand.Count; i++)
            {
                if ((int)Kc.Suit(hand[i]) == s)
                {
                    suit.Add(hand[i]);
                }
            }
            pools.Add(suit);
        }
        return pools;
    }

    /// <summary>
    /// Whether a move is legal in the current state. A move for the wrong seat, or one naming cards the seat does
    /// not hold, is illegal.
    /// </summary>
    public bool IsLegal(FenverelState s, FenverelMove move)
    {
        // The phase tests run in a fixed order. Seat checks come only after the phases that let
        // any seat act (RoundOver and Kasho).
        if (s.Phase == TurnPhase.MatchOver)
        {
            return false;
        }
        if (s.Phase == TurnPhase.RoundOver)
        {
            // Any one player may deal on, regardless of whose move it nominally is.
            return move is NextRound;
        }
        if (s.Phase == TurnPhase.Kasho)
        {
            // Any eligible seat may call kasho, regardless of turn order. The move names the deal it answers.
            if (move is CallKasho call)
            {
                // A stale call that names an earlier KashoDeal is rejected once KashoState has
                // dealt again.
                return call.Deal == s.KashoDeal && call.Seat >= 0 && call.Seat < s.Config.SeatCount && s.KashoEligible(call.Seat);
            }
            return move is EndKasho && move.Seat == s.CurrentSeat;
        }
        // From here on, only the seat to move may act.
        if (move.Seat != s.CurrentSeat)
        {
            return false;
        }
        if (s.Phase == TurnPhase.Declare)
        {
            // The && binds tighter than ||, so DeclareKan is always legal in Declare, while
            // DeclareShofoh is legal only while ShofohOpen holds.
            return move is DeclareKan || move is DeclareShofoh && ShofohOpen(s, move.Seat);
        }
        if (s.Phase == TurnPhase.Greed)
        {
            if (move is WaiveGreed)
            {
                return true;
            }
            // A charge must name one of GreedTargets.
            return move is ChargeGreed charge && s.GreedTargets.Contains(charge.Target);
        }

        int seat = move.Seat;
        IReadOnlyList<int> hand = s.Hands[seat];

        // While the dealer's throw is owed, only discarding a held card is legal.
        if (s.SettleThrowDue && s.Phase == TurnPhase.Act)
        {
            if (move is DiscardCard thrown)
            {
                return hand.Contains(thrown.Card);
            }
            return false;
        }
        if (move is NextRound or CallKasho or EndKasho or ChargeGreed or WaiveGreed or DeclareKan or DeclareShofoh)
        {
            return false; // these belong to other phases
        }
        if (move is DrawStock)
        {
            return s.Phase == TurnPhase.Draw && s.Stock.Count > 0;
        }
        if (move is ReturnTake)
        {
            int? pending = s.PendingTake;
            // ReturnTake needs the Act phase, a pending taken card still in the hand, and a stock
            // card to replace it.
            return s.Phase == TurnPhase.Act && pending.HasValue && hand.Contains(pending.Value) && s.Stock.Count > 0;
        }
        if (move is TakeDiscard)
        {
            return s.Phase == TurnPhase.Draw && CanTakeDiscard(s, seat);
        }
        if (move is Descend d)
        {
            // A seat descends at most once per deal; later melds go through LayMelds.
            if (s.Phase != TurnPhase.Act || s.Descended[seat])
            {
                return false;
            }
            List<MeldShape>? shapes = ValidGroups(hand, d.Groups);
            if (shapes is null)
            {
                return false;
            }
            // Counts runs and sums shape.Value over all groups; the sum is the value checked
            // against the minimum.
            int runs = 0;
            int handValue = 0;
            foreach (MeldShape shape in shapes)
            {
                if (shape.Kind == MeldKind.Run)
                {
                    runs++;
                }
                handValue += shape.Value;
            }
            // Example: with MinDescentRuns 1, three sets and no run are rejected.
            if (runs < s.Config.MinDescentRuns)
            {
                return false;
            }
            OrderedIntSet used = Lists.Flatten(d.Groups);
            // A descent that would use every card is rejected, so at least one card always stays
            // in the hand.
            int leftovers = hand.Count - used.Count;
            if (leftovers == 0)
            {
                return false;
            }
            // viaTake is true only when nothing was taken this turn and exactly one card would
            // stay. Such a descent skips the value minimum below.
            bool viaTake = !s.TookThisTurn && leftovers == 1;
            if (s.ShofohSeat is not null)
            {
                // After a shofoh, the hand must reach the required tier.
                return viaTake && HandTierOf.Reaches(HandTierOf.Of(hand), s.RequiredHandTier);
            }
            // After a take with one card left, DirectRequired is the floor; otherwise
            // RequiredDescent applies. Example: with RequiredDescent 40 and no take, groups worth
            // 35 leaving 2 cards fail, while the same groups leaving 1 card pass as viaTake.
            int descentMinimum = s.TookThisTurn && leftovers <= 1 ? s.DirectRequired : s.RequiredDescent;
            if (!viaTake && handValue < descentMinimum)
            {
                return false;
            }
            // Last, any card taken this turn must be used together with its twins.
            return DescentUsesTake(s, hand, d.Groups);
        }
        if (move is LayMelds l)
        {
            if (s.Phase != TurnPhase.Act || !s.Descended[seat] || s.ShofohSeat is not null)
            {
                return false;
            }
            // Later lays need the seat to have descended already, with no shofoh declared. They
            // have no value floor, but they must keep at least one card in hand.
            return ValidGroups(hand, l.Groups) is not null &&
                   hand.Count - Lists.Flatten(l.Groups).Count >= 1 &&
                   // The card taken this turn, if any, must be among the laid cards.
                   (s.PendingTake is not int take || l.Groups.Any(group => group.Contains(take)));
        }
        if (move is ExtendMeld x)
        {
            if (s.Phase != TurnPhase.Act || !s.Descended[seat] || s.ShofohSeat is not null)
            {
                return false;
            }
            // The card taken this turn cannot be laid off; it has to go into a descent or a new
            // meld.
            if (!hand.Contains(x.Card) || x.Card == s.PendingTake)
            {
                return false;
            }
            if (hand.Count < 2)
            {
                return false; // the last card is not laid off
            }
            // A null meld from MeldById is rejected, as is a card MeldRules.Extend will not
            // accept.
            Meld? meld = s.MeldById(x.MeldId);
            return meld is not null && MeldRules.Extend(meld, x.Card) is not null;
        }
        if (move is DiscardCard c)
        {
            return s.Phase == TurnPhase.Act && s.PendingTake is null && hand.Contains(c.Card);
        }

        // Any move type not matched above is illegal.
        return false;
    }

    /// <summary>
    /// Whether a descent uses the card taken this turn together with all its twins in the hand. Without a take, a
    /// descent must leave a single card when the config requires a taken card.
    /// </summary>
    private static bool DescentUsesTake(FenverelState s, IReadOnlyList<int> hand, IReadOnlyList<IReadOnlyList<int>> groups)
    {
        // Example: taking a card while holding another that Kc.Twins pairs with it means both must
        // be in the groups.
        OrderedIntSet used = Lists.Flatten(groups);
        if (s.PendingTake is not int take)
        {
            // With no pending take, the rule depends on DescentNeedsTakenCard: when it is set,
            // only a descent leaving exactly one card passes.
            return !s.Config.DescentNeedsTakenCard || hand.Count - used.Count == 1;
        }
        if (!used.Contains(take))
        {
            return false;
        }
        foreach (int twin in TwinsIn(hand, take))
        {
            if (!used.Contains(twin))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// The shapes of the announced groups, or null if there are none, a group is no meld, or a card is used twice or
    /// not held.
    /// </summary>
    private static List<MeldShape>? ValidGroups(IReadOnlyList<int> hand, IReadOnlyList<IReadOnlyList<int>> groups)
    {
        // An empty list is rejected, so Descend and LayMelds always lay at least one group.
        if (groups.Count == 0)
        {
            return null;
        }
        // used spans all groups, so the same card in two groups fails.
        var used = new HashSet<int>();
        var shapes = new List<MeldShape>();
        foreach (IReadOnlyList<int> group in groups)
        {
            foreach (int id in group)
            {
                if (!hand.Contains(id) || !used.Add(id))
                {
                    return null;
                }
            }
            // Shapes are added in group order, which Lay relies on when it gives out meld ids.
            MeldShape? shape = MeldRules.Classify(group);
            if (shape is null)
            {
                return null;
            }
            shapes.Add(shape);
        }
        return shapes;
    }

    /// <summary>
    /// Apply a move (which must be <see cref="IsLegal">legal</see>) and return the new state.
    /// </summary>
    public FenverelState Apply(FenverelState s, FenverelMove move)
    {
        // Legality is rechecked here, so every builder below can assume its preconditions, such as
        // a non-empty stock in DrawStockState or a known meld in Extend.
        if (!IsLegal(s, move))
        {
            throw new InvalidOperationException($"Illegal move {move} at index {s.MoveIndex}");
        }
        int seat = move.Seat;

        // Each builder sets Events to the events of this move, extended with Plus within the same
        // move. As a result, the state's Events describe only the latest move.
        FenverelState result = move switch
        {
            NextRound => NextRoundState(s),
            CallKasho => KashoState(s, seat),
            // The deal stands; play opens as usual.
            EndKasho => s.With(b =>
            {
                b.Phase = OpeningPhase(s, s.CurrentSeat);
                b.Events = [];
            }),
            DeclareKan => Settle(s.With(b => b.Events = [new HandDeclaredEvent(seat, HandEnding.Kan)]), seat, RoundEnding.Kan, HandTier.Plain),
            DeclareShofoh => DeclareShofohState(s, seat),
            ChargeGreed c => SettleGreed(s, seat, c.Target),
            WaiveGreed => SettleGreed(s, seat, null),
            DrawStock => DrawStockState(s, seat),
            TakeDiscard => TakeDiscardState(s, seat),
            ReturnTake => ReturnTakeState(s, seat),
            Descend d => Lay(s, seat, d.Groups, descent: true),
            LayMelds l => Lay(s, seat, l.Groups, descent: false),
            ExtendMeld x => Extend(s, seat, x.Card, x.MeldId),
            DiscardCard c => DiscardState(s, seat, c.Card),
            _ => throw new InvalidOperationException($"Unknown move {move}"),
        };

        // Deal resets MoveIndex to 0, so after NextRound or CallKasho the count restarts and that
        // move itself becomes index 1.
        int index = s.MoveIndex + 1;
        return result.With(b => b.MoveIndex = index);
    }

    private static FenverelState DrawStockState(FenverelState s, int seat)
    {
        // The stock's last element is its top; the new stock is every earlier element in order.
        int top = s.Stock[s.Stock.Count - 1];
        var stock = new int[s.Stock.Count - 1];
        for (int i = 0; i < stock.Length; i++)
        {
            stock[i] = s.Stock[i];
        }
        return s.With(b =>
        {
            b.Stock = stock;
            // The drawn card is merged in and the hand is re-sorted with BySuitThenRank.
            b.Hands = WithHand(s, seat, Sorted(Lists.Append(s.Hands[seat], top)));
            b.Phase = TurnPhase.Act;
            b.PendingTake = null; // a draw is no take
            b.TookThisTurn = false;
            b.TakenFrom = null;
            b.HandBeforeDraw = s.Hands[seat].Count; // the hand size before the draw
            b.Events = [new DrewStockEvent(seat)];
        });
    }

    private static FenverelState TakeDiscardState(FenverelState s, int seat)
    {
        // The discard's last element is its top, as with the stock.
        int card = s.Discard[s.Discard.Count - 1];
        var discard = new int[s.Discard.Count - 1];
        for (int i = 0; i < discard.Length; i++)
        {
            discard[i] = s.Discard[i];
        }
        return s.With(b =>
        {
            b.Discard = discard;
            b.Hands = WithHand(s, seat, Sorted(Lists.Append(s.Hands[seat], card)));
            b.Phase = TurnPhase.Act;
            // PendingTake marks the card until it is laid in a descent or meld or handed back by
            // ReturnTake. While it is set, IsLegal refuses every discard.
            b.PendingTake = card;
            b.TookThisTurn = true;
            // TakenFrom feeds the used-right-card fine in Lay and FineKanTake.
            b.TakenFrom = s.DiscardFromSeat;
            b.HandBeforeDraw = s.Hands[seat].Count; // the hand size before the take
            b.Events = [new TookDiscardEvent(seat, card, s.DiscardFromSeat)];
        });
    }

    private static FenverelState ReturnTakeState(FenverelState s, int seat)
    {
        // The pending card goes back on top of the discard, and the top stock card replaces it in
        // the hand. The phase stays Act, so the seat goes on with its turn.
        int card = s.PendingTake!.Value;
        int fresh = s.Stock[s.Stock.Count - 1];
        var stock = new int[s.Stock.Count - 1];
        for (int i = 0; i < stock.Length; i++)
        {
            stock[i] = s.Stock[i];
        }
        var kept = new List<int>();
        foreach (int c in s.Hands[seat])
        {
            if (c != card)
            {
                kept.Add(c);
            }
        }
        kept.Add(fresh);
        return s.With(b =>
        {
            b.Stock = stock;
            b.Discard = Lists.Append(s.Discard, card);
            b.Hands = WithHand(s, seat, Sorted(kept));
            b.PendingTake = null;
            b.TookThisTurn = false;
            b.TakenFrom = null;
            // TakeReturned is cleared again by the next ordinary discard in DiscardState.
            b.TakeReturned = true;
            int? from = s.TakenFrom;
            // The event names TakenFrom, or DiscardFromSeat when that is unset.
            b.Events = [new TakeReturnedEvent(seat, card, from ?? s.DiscardFromSeat), new DrewStockEvent(seat)];
        });
    }

    /// <summary>
    /// Lay the announced meld groups on the table: a descent sets the seat's descent value, a later laying adds to it
    /// unless the value is locked. Laying the card taken this turn in a descent charges the seat it was taken from
    /// the <see cref="FenverelConfig.UsedRightCardPenalty"/>, once per seat.
    /// </summary>
    private FenverelState Lay(FenverelState s, int seat, IReadOnlyList<IReadOnlyList<int>> groups, bool descent)
    {
        // The null-forgiving ! is backed by Apply's IsLegal call, which already ran ValidGroups on
        // these groups.
        var shapes = ValidGroups(s.Hands[seat], groups)!;
        OrderedIntSet used = Lists.Flatten(groups);
        var rest = new List<int>();
        foreach (int card in s.Hands[seat])
        {
            if (!used.Contains(card))
            {
                rest.Add(card);
            }
        }

        // Meld ids continue from NextMeldId. Example: with NextMeldId 5 and two groups, the new
        // melds are 5 and 6, and NextMeldId becomes 7.
        int meldId = s.NextMeldId;
        var newMelds = new List<Meld>();
        foreach (MeldShape shape in shapes)
        {
            newMelds.Add(new Meld(meldId++, shape.Kind, shape.Cards, seat));
        }
        int handValue = 0;
        foreach (MeldShape shape in shapes)
        {
            handValue += shape.Value;
        }

        bool[] descended = Lists.CopyOf(s.Descended);
        // The seat is marked descended for LayMelds as well, where it already was.
        descended[seat] = true;
        var melds = new List<Meld>(s.Melds);
        melds.AddRange(newMelds);

        // Example: a descent worth 45 sets the value to 45. A later LayMelds worth 12 raises it to
        // 57, but leaves it at 45 once DescentLocked is set.
        int[] values = Lists.Copy(s.DescentValues);
        if (descent)
        {
            values[seat] = handValue;
        }
        else if (!s.DescentLocked[seat])
        {
            values[seat] += handValue;
        }

        IReadOnlyList<int>[] laid = Lists.CopyOf(s.Laid);
        laid[seat] = Lists.Concat(s.Laid[seat], used.Items);

        // The pending take counts as resolved only if it is among the laid cards.
        bool resolvedPending = s.PendingTake is not null && used.Contains(s.PendingTake.Value);
        int[] penalties = Lists.Copy(s.Penalties);
        bool[] charged = Lists.CopyOf(s.RightCardCharged);
        // Only a descent that uses the taken card fines its source seat. RightCardCharged limits
        // each source to one fine per deal, since Deal resets the flags.
        bool fineTaken = descent && resolvedPending && s.TakenFrom is int source && source >= 0 && !charged[source];
        if (fineTaken)
        {
            penalties[s.TakenFrom!.Value] += s.Config.UsedRightCardPenalty;
            charged[s.TakenFrom!.Value] = true;
        }

        var events = new List<FenverelEvent>();
        if (descent)
        {
            events.Add(new DescendedEvent(seat, handValue));
        }
        var ids = new int[newMelds.Count];
        for (int i = 0; i < ids.Length; i++)
        {
            ids[i] = newMelds[i].Id;
        }
        events.Add(new LaidEvent(seat, ids));
        if (fineTaken)
        {
            events.Add(new PenaltyChargedEvent(s.TakenFrom!.Value, s.PendingTake!.Value, s.Config.UsedRightCardPenalty));
        }

        var handArr = rest.ToArray();
        FenverelState next = s.With(b =>
        {
            b.Hands = WithHand(s, seat, handArr);
            b.Melds = melds;
            b.NextMeldId = meldId;
            b.Laid = laid;
            b.Descended = descended;
            b.DescentValues = values;
            // DescendedThisTurn stays true through further lays in the same turn; GoneOut and
            // ShofohOpen read it.
            b.DescendedThisTurn = descent || s.DescendedThisTurn;
            b.PendingTake = resolvedPending ? null : s.PendingTake; // a taken card not laid stays pending
            b.Penalties = penalties;
            b.RightCardCharged = charged;
            b.Events = events;
        });
        // Laying the whole hand ends it through GoneOut with no thrown card.
        return handArr.Length == 0 ? GoneOut(next, seat, null) : next;
    }

    /// <summary>
    /// The descent value after laying <paramref name="card"/> off onto one's own meld: an ace added at the low end of
    /// a run of four or more counts one, any other card its value.
    /// </summary>
    public static int RaisedBy(int value, MeldShape shape, int card)
    {
        // Example: when the grown run's first card is the one just added and Kc.Rank gives 1 with
        // four or more cards, the value rises by 1. Any other card adds its Kc.Value.
        bool lowAce = shape.Kind == MeldKind.Run && shape.Cards.Count >= 4 && shape.Cards[0] == card && Kc.Rank(card) == 1;
        return value + (lowAce ? 1 : Kc.Value(card));
    }

    /// <summary>
    /// Lay a card off onto a meld on the table. On one's own meld it raises the descent value unless that is locked;
    /// on another seat's meld it locks that seat's descent value.
    /// </summary>
    private FenverelState Extend(FenverelState s, int seat, int card, int meldId)
    {
        // Both lookups are backed by IsLegal, which confirmed the meld exists and accepts the
        // card.
        Meld meld = s.MeldById(meldId);
        MeldShape grown = MeldRules.Extend(meld, card)!;

        var rest = new List<int>();
        foreach (int c in s.Hands[seat])
        {
            if (c != card)
            {
                rest.Add(c);
            }
        }

        IReadOnlyList<int>[] laid = Lists.CopyOf(s.Laid);
        laid[seat] = Lists.Append(s.Laid[seat], card);

        int[] values = Lists.Copy(s.DescentValues);
        bool[] locked = Lists.CopyOf(s.DescentLocked);
        int owner = meld.Owner;
        // lockTarget is computed before locking, so DescentLockedEvent is emitted only the first
        // time an owner gets locked.
        bool lockTarget = owner != seat && !locked[owner];
        var melds = new Meld[s.Melds.Count];
        for (int i = 0; i < melds.Length; i++)
        {
            // Only the matching meld gets the grown card list; every other meld is carried over
            // unchanged.
            melds[i] = s.Melds[i].Id == meldId ? s.Melds[i].WithCards(grown.Cards) : s.Melds[i];
        }

        // On one's own meld RaisedBy raises the value. On another seat's meld only the owner's
        // lock changes, and the laying seat's own value is untouched.
        if (owner == seat)
        {
            if (!locked[seat])
            {
                values[seat] = RaisedBy(values[seat], grown, card);
            }
        }
        else
        {
            locked[owner] = true;
        }

        var events = new List<FenverelEvent> { new ExtendedEvent(seat, card, meldId) };
        if (lockTarget)
        {
            events.Add(new DescentLockedEvent(owner, seat));
        }

        var handArr = rest.ToArray();
        FenverelState result = s.With(b =>
        {
            b.Hands = WithHand(s, seat, handArr);
            b.Melds = melds;
            b.Laid = laid;
            b.DescentValues = values;
            b.DescentLocked = locked;
            b.Events = events;
        });
        return handArr.Length == 0 ? GoneOut(result, seat, null) : result;
    }

    private FenverelState DiscardState(FenverelState s, int seat, int card)
    {
        var kept = new List<int>();
        foreach (int c in s.Hands[seat])
        {
            if (c != card)
            {
                kept.Add(c);
            }
        }
        var hand = kept.ToArray();

        // The dealer's owed throw skips the penalty, the turn change and the round-end checks
        // below.
        if (s.SettleThrowDue)
        {
            // Settling throws carry no penalty.
            return SettleThrow(s, seat, card, hand);
        }

        // Extension is tested against the melds as they stand before this discard, with the hand
        // size from before removal.
        int points = PenaltyFor(s, seat, card);
        IReadOnlyList<int> penalties = s.Penalties;
        if (points != 0)
        {
            int[] grown = Lists.Copy(s.Penalties);
            grown[seat] += points;
            penalties = grown;
        }

        var events = new List<FenverelEvent> { new DiscardedEvent(seat, card) };
        if (points != 0)
        {
            events.Add(new PenaltyChargedEvent(seat, card, points));
        }

        FenverelState next = s.With(b =>
        {
            b.Hands = WithHand(s, seat, hand);
            b.Discard = Lists.Append(s.Discard, card);
            b.DiscardFromSeat = seat;
            b.DiscardLocked = false;
            b.TakeReturned = false;
            b.Penalties = penalties;
            b.Events = events;
        });

        // Throwing the last card ends the hand through GoneOut, which counts this card as laid
        // when it works out the tier.
        if (hand.Length == 0)
        {
            return GoneOut(next, seat, card);
        }

        int upcoming = s.NextSeat(seat);
        IReadOnlyList<bool> hasPlayed = s.HasPlayed;
        // HasPlayed is set on a seat's first ordinary discard; ShofohOpen reads it for a seat that
        // descends after a take.
        if (!s.HasPlayed[seat])
        {
            bool[] played = Lists.CopyOf(s.HasPlayed);
            played[seat] = true;
            hasPlayed = played;
        }
        // OpeningPhase reads the state from before the discard, where DealerOwesThrow is
        // unchanged, since this path never clears it.
        TurnPhase phase = OpeningPhase(s, upcoming);
        FenverelState result = next.With(b =>
        {
            b.HasPlayed = hasPlayed;
            b.CurrentSeat = upcoming;
            b.Phase = phase;
            b.DescendedThisTurn = false;
            b.TookThisTurn = false;
            b.TakenFrom = null;
        });

        // The stock is rebuilt only when it is empty and the discard holds at least two cards; the
        // card just thrown stays on top.
        if (result.Stock.Count == 0 && result.Discard.Count > 1)
        {
            result = Reshuffle(result, seat);
        }
        // Nothing left to draw or take: the round ends dead.
        if (result.Stock.Count == 0 && !CanTakeDiscard(result, upcoming))
        {
            // A dead round has no winner and scores under the Dead ending with Plain tier.
            return Settle(result, null, RoundEnding.Dead, HandTier.Plain);
        }
        return result;
    }

    /// <summary>
    /// The phase a turn of <paramref name="seat"/> opens in: the dealer, while its throw is owed, goes straight to
    /// acting; everyone else draws.
    /// </summary>
    private static TurnPhase OpeningPhase(FenverelState s, int seat)
    {
        return s.DealerOwesThrow && seat == s.Dealer ? TurnPhase.Act : TurnPhase.Draw;
    }

    /// <summary>
    /// Settle the dealer's owed throw: the card goes on the discard locked, so it cannot be taken, and owes no penalty.
    /// </summary>
    private static FenverelState SettleThrow(FenverelState s, int seat, int card, int[] hand)
    {
        // CurrentSeat is left unchanged, so the same seat moves to its Draw phase. With the
        // discard locked, CanTakeDiscard is false and the seat can only draw from the stock.
        return s.With(b =>
        {
            b.Hands = WithHand(s, seat, hand);
            b.Discard = Lists.Append(s.Discard, card);
            b.DiscardFromSeat = seat;
            b.DiscardLocked = true;
            b.DealerOwesThrow = false;
            b.Phase = TurnPhase.Draw;
            b.Events = [new DiscardedEvent(seat, card)];
        });
    }

    /// <summary>
    /// All but the top of the discard, reshuffled into a new stock; the event names <paramref name="seat"/>.
    /// </summary>
    private static FenverelState Reshuffle(FenverelState s, int seat)
    {
        // The generator resumes from RngWords, and its new Words are saved back, so the next
        // shuffle or deal continues the sequence.
        var rng = GameRandom.FromWords(s.RngWords);
        var pile = new int[s.Discard.Count - 1];
        for (int i = 0; i < pile.Length; i++)
        {
            pile[i] = s.Discard[i];
        }
        rng.Shuffle(pile);

        // The reshuffle event is appended to the move's existing events instead of replacing them.
        var events = new List<FenverelEvent>(s.Events) { new StockReshuffledEvent(seat, pile.Length) };
        // Example: a discard of 10 cards gives a stock of the bottom 9 shuffled, with the top card
        // left alone as the new discard.
        int top = s.Discard[s.Discard.Count - 1];
        return s.With(b =>
        {
            b.RngWords = rng.Words;
            b.Stock = pile;
            b.Discard = [top];
            b.Events = events;
        });
    }

    /// <summary>
    /// Builds the Hands list with only this seat's entry replaced.
    /// </summary>
    private static IReadOnlyList<IReadOnlyList<int>> WithHand(FenverelState s, int seat, IReadOnlyList<int> hand)
    {
        IReadOnlyList<int>[] hands = Lists.CopyOf(s.Hands);
        hands[seat] = hand;
        return hands;
    }

    /// <summary>
    /// A new List built from the old events is extended, so the list already stored in a state is
    /// not changed.
    /// </summary>
    private static IReadOnlyList<FenverelEvent> Plus(IReadOnlyList<FenverelEvent> events, FenverelEvent e)
    {
        var events2 = new List<FenverelEvent>(events);
        events2.Add(e);
        return events2;
    }

    public static SolvedMelds? KeepingOne(IReadOnlyList<int> cards, Func<IReadOnlyList<int>, SolvedMelds?> solve,
                                          IReadOnlyList<int>? keep = null)
    {
        // If solving fails, or some card is already left out, that result is returned as it
        // stands, even when it covers fewer than all but one card.
        SolvedMelds? all = solve(cards);
        if (all is null || all.CardCount < cards.Count)
        {
            return all;
        }
        // A full cover keeps no card, so each non-kept card is shed in turn and the first solution
        // found is returned, not the best. Example: 7 fully covered cards try cards[0], then
        // cards[1], and so on.
        for (int i = 0; i < cards.Count; i++)
        {
            int shed = cards[i];
            if (keep is not null && keep.Contains(shed))
            {
                continue;
            }
            var rest = new List<int>(cards.Count - 1);
            for (int k = 0; k < cards.Count; k++)
            {
                if (cards[k] != shed)
                {
                    rest.Add(cards[k]);
                }
            }
            SolvedMelds? solved = solve(rest);
            if (solved is not null)
            {
                return solved;
            }
        }
        return null;
    }

    /// <summary>
    /// Returns, in list order, the cards Kc.Twins pairs with the given card; CanTakeDiscard and
    /// DescentUsesTake use these to tie twins to a taken card.
    /// </summary>
    public static IReadOnlyList<int> TwinsIn(IReadOnlyList<int> cards, int card)
    {
        var twins = new List<int>();
        for (int i = 0; i < cards.Count; i++)
        {
            if (Kc.Twins(cards[i], card))
            {
                twins.Add(cards[i]);
            }
        }
        return twins;
    }

    /// <summary>
    /// The most valuable solution that covers all but one of <paramref name="cards"/>, trying each card not in
    /// <paramref name="keep"/> as the one left out; null if the whole set cannot come that close.
    /// </summary>
    public static SolvedMelds? KeepingOneWhole(IReadOnlyList<int> cards, Func<IReadOnlyList<int>, SolvedMelds?> solve,
                                               IReadOnlyList<int>? keep = null)
    {
        // Exits early when even the whole set cannot reach cards.Count - 1 covered cards; the full
        // solution itself is never returned.
        SolvedMelds? all = solve(cards);
        if (all is null || all.CardCount < cards.Count - 1)
        {
            return null;
        }
        // Unlike KeepingOne, this keeps the highest Value among solutions that cover exactly
        // cards.Count - 1, and ties keep the earlier. Example: among 10 cards, shedding the 4th
        // gives 40 and shedding the 8th gives 52, so 52 wins.
        SolvedMelds? best = null;
        for (int i = 0; i < cards.Count; i++)
        {
            int shed = cards[i];
            if (keep is not null && keep.Contains(shed))
            {
                continue;
            }
            var rest = new List<int>(cards.Count - 1);
            for (int k = 0; k < cards.Count; k++)
            {
                if (cards[k] != shed)
                {
                    rest.Add(cards[k]);
                }
            }
            SolvedMelds? solved = solve(rest);
            if (solved is not null && solved.CardCount == cards.Count - 1 && (best is null || solved.Value > best.Value))
            {
                best = solved;
            }
        }
        return best;
    }

    /// <summary>
    /// The seat has no cards left: after a shofoh or a descent this turn the hand goes down, while shofoh is open the
    /// seat chooses how to finish, else it is a Kan.
    /// </summary>
    private FenverelState GoneOut(FenverelState s, int seat, int? thrown)
    {
        // The tier is taken over every card the seat laid this deal, plus the final thrown card
        // when there is one.
        int[] laid = thrown is int card ? Lists.Append(s.Laid[seat], card) : Lists.Copy(s.Laid[seat]);
        HandTier tier = HandTierOf.Of(laid);
        // After a shofoh, any seat going out goes down through HandDown; no fine or further choice
        // applies.
        if (s.ShofohSeat is not null)
        {
            return HandDown(s, seat, tier, afterShofoh: true);
        }
        // The team fine for a used taken card is charged before either branch below settles or
        // opens Declare.
        s = FineKanTake(s);

        // Going out on a descent made this turn without a take goes down straight away.
        if (s.DescendedThisTurn && !s.TookThisTurn)
        {
            return HandDown(s, seat, tier, afterShofoh: false);
        }

        // While shofoh is open the seat may choose. RoundWinner and EndingTier are stored so
        // DeclareKan and DeclareShofohState can read them.
        if (ShofohOpen(s, seat))
        {
            return s.With(b =>
            {
                b.Phase = TurnPhase.Declare;
                b.CurrentSeat = seat;
                b.RoundWinner = seat;
                b.PendingTake = null;
                b.EndingTier = tier;
                b.Events = Plus(s.Events, new FinishChoiceEvent(seat));
            });
        }
        // Otherwise the round settles as a Kan, using Settle's default Plain tier.
        return Settle(s.With(b => b.Events = Plus(s.Events, new HandDeclaredEvent(seat, HandEnding.Kan))),
                      seat, RoundEnding.Kan);
    }

    /// <summary>
    /// In team play, charge the seat the card was taken from this turn the
    /// <see cref="FenverelConfig.UsedRightCardPenalty"/>, unless it has already been charged.
    /// </summary>
    private static FenverelState FineKanTake(FenverelState s)
    {
        // No fine applies outside team play, without a take this turn, with no valid source seat,
        // or when the source has already been charged.
        if (!s.Config.Teams || !s.TookThisTurn || s.TakenFrom is not int from || from < 0 || s.RightCardCharged[from])
        {
            return s;
        }
        int amount = s.Config.UsedRightCardPenalty;
        int[] penalties = Lists.Copy(s.Penalties);
        penalties[from] += amount;
        bool[] charged = Lists.CopyOf(s.RightCardCharged);
        charged[from] = true;
        return s.With(b =>
        {
            b.Penalties = penalties;
            b.RightCardCharged = charged;
            // The event carries -1 for the card, since this fine names no single discard.
            b.Events = Plus(s.Events, new PenaltyChargedEvent(from, -1, amount));
        });
    }

    /// <summary>
    /// Whether <paramref name="seat"/> may still declare shofoh: it is allowed, none has been declared, and no
    /// opponent has descended. A seat that descended this turn after a take needs to have played and to reach
    /// <see cref="FenverelConfig.MinDescentPoints"/>; otherwise a descent this turn rules it out, and it stays open only
    /// without teams.
    /// </summary>
    private static bool ShofohOpen(FenverelState s, int seat)
    {
        FenverelConfig cfg = s.Config;
        if (!cfg.ShofohAllowed || s.ShofohSeat is not null)
        {
            return false;
        }
        // Any descended opponent closes shofoh. In team play a descended teammate does not.
        for (int other = 0; other < cfg.SeatCount; other++)
        {
            if (other != seat && s.Descended[other])
            {
                if (!cfg.Teams || !s.SameTeam(other, seat))
                {
                    return false; // the opponent's hand counts; a teammate's does not close this one
                }
            }
        }
        // Example: a seat that took and descended this turn, with value 50 against
        // MinDescentPoints 60, cannot declare; at 60 or more, and having discarded before, it can.
        if (s.DescendedThisTurn && s.TookThisTurn)
        {
            return s.HasPlayed[seat] && s.DescentValues[seat] >= cfg.MinDescentPoints;
        }
        if (s.DescendedThisTurn)
        {
            return false;
        }
        return !cfg.Teams;
    }

    /// <summary>
    /// The hand went down, on the seat's own lay or after a shofoh: record the winner and the hand's tier, then let the
    /// greed owner pick a target if there is one, else settle the round.
    /// </summary>
    private FenverelState HandDown(FenverelState s, int seat, HandTier tier, bool afterShofoh)
    {
        FenverelState declared = s.With(b =>
        {
            b.RoundWinner = seat;
            b.Ending = RoundEnding.Hand;
            b.EndingTier = tier;
            b.PendingTake = null;
            b.Events = Plus(s.Events, new HandDeclaredEvent(seat, HandEndingOf(tier)));
        });
        // GreedOwner is read unconditionally, while the Greed phase is entered only when there are
        // targets; otherwise the round settles at once.
        int owner = declared.GreedOwner!.Value;
        if (declared.GreedTargets.Count > 0)
        {
            return declared.With(b =>
            {
                b.Phase = TurnPhase.Greed;
                b.CurrentSeat = owner;
            });
        }
        // The ending is Shofoh when going down followed a declared shofoh, otherwise Hand.
        return Settle(declared, seat, afterShofoh ? RoundEnding.Shofoh : RoundEnding.Hand, tier);
    }

    private static HandEnding HandEndingOf(HandTier t)
    {
        // Any tier other than Color and Plain maps to the suit ending.
        return t switch { HandTier.Color => HandEnding.HandColor, HandTier.Plain => HandEnding.Hand, _ => HandEnding.HandSuit };
    }

    private static HandEnding ShofohEndingOf(HandTier t)
    {
        // Same mapping as HandEndingOf, onto the shofoh endings.
        return t switch { HandTier.Color => HandEnding.ShofohColor, HandTier.Plain => HandEnding.Shofoh, _ => HandEnding.ShofohSuit };
    }

    private FenverelState DeclareShofohState(FenverelState s, int seat)
    {
        HandTier tier = s.EndingTier; // the tier recorded when the hand went out
        // RoundWinner is cleared so a later Settle with no winner uses ShofohTier as the declared
        // tier, and EndingTier goes back to Plain.
        FenverelState declared = s.With(b =>
        {
            b.ShofohSeat = seat;
            b.ShofohTier = tier;
            b.EndingTier = HandTier.Plain;
            b.RoundWinner = null;
            b.Events = [new HandDeclaredEvent(seat, ShofohEndingOf(tier))];
        });
        // The round carries on with the next seat.
        int upcoming = declared.NextSeat(seat);
        // The next seat opens its turn as after any discard; per-turn flags are reset.
        TurnPhase phase = OpeningPhase(declared, upcoming);
        FenverelState onward = declared.With(b =>
        {
            b.CurrentSeat = upcoming;
            b.Phase = phase;
            b.DescendedThisTurn = false;
            b.TookThisTurn = false;
            b.TakenFrom = null;
        });
        if (onward.Stock.Count == 0 && onward.Discard.Count > 1)
        {
            onward = Reshuffle(onward, seat);
        }
        // An empty stock after the reshuffle attempt ends the round dead here, whatever the
        // discard holds.
        if (onward.Stock.Count == 0)
        {
            // No stock left: the round ends dead.
            return Settle(onward, null, RoundEnding.Dead, HandTier.Plain);
        }
        return onward;
    }

    private FenverelState SettleGreed(FenverelState s, int owner, int? target)
    {
        HandTier tier = s.EndingTier;
        // A waived greed costs 0. A charge costs GreedBonus for the tier the hand went down with.
        int amount = target is null ? 0 : s.Config.GreedBonus(tier);
        // The bonus is charged to the chosen target, if any, when the round settles.
        FenverelState declared = s.With(b =>
        {
            b.GreedTarget = target;
            b.GreedAmount = amount;
            b.Events = [target is null ? new GreedWaivedEvent(owner) : new GreedChargedEvent(owner, target.Value, amount)];
        });
        // The winner recorded by HandDown is passed on, and the ending again depends on whether a
        // shofoh was declared.
        return Settle(declared, s.RoundWinner, s.ShofohSeat is not null ? RoundEnding.Shofoh : RoundEnding.Hand, tier);
    }

    /// <summary>
    /// Settle the round onto every seat's total: each seat scores by the round's ending, whether it won or descended,
    /// plus its penalties and any greed charge. In team play the partner of the winner or of the shofoh seat scores
    /// nothing for the ending.
    /// </summary>
    private static FenverelState Settle(FenverelState s, int? winner, RoundEnding ending, HandTier tier = HandTier.Plain)
    {
        FenverelConfig cfg = s.Config;
        int? shofoh = s.ShofohSeat;
        // Once a shofoh has been declared the ending is always Shofoh, whatever the caller passed
        // in.
        RoundEnding effective = shofoh is null ? ending : RoundEnding.Shofoh;
        HandTier shofohTier = s.ShofohTier.GetValueOrDefault();
        // With no winner, the tier recorded at the shofoh decides the credits; otherwise the tier
        // passed in does.
        HandTier declared = winner is null ? shofohTier : tier;

        var scores = new int[cfg.SeatCount];
        for (int s1 = 0; s1 < cfg.SeatCount; s1++)
        {
            // Each seat carries its fines, and only GreedTarget also carries GreedAmount.
            int penalty = s.Penalties[s1] + (s1 == s.GreedTarget ? s.GreedAmount : 0);
            int hand = Kc.Total(s.Hands[s1]);
            // In team play the partners of the winner and of the shofoh seat score 0 for the
            // ending but still pay their penalties.
            bool omitted = cfg.Teams && (winner is int w && s1 != w && s.SameTeam(s1, w) ||
                                         shofoh is int h && s1 != h && s.SameTeam(s1, h));
            RoundEnding? outcome = omitted ? null : effective;
            // Credits are negative, and Outcome ranks lower totals first. Example in a Dead round:
            // a descended seat holding cards totalling 12 scores 12, and a seat that never
            // descended scores NeverDescendedPenalty. In a Shofoh round the shofoh seat gets
            // -ShofohCredit, a winner gets twice that, descended seats 0, and others the shofoh
            // never-descended penalty.
            int delta = outcome switch
            {
                null => 0,
                RoundEnding.Dead => s.Descended[s1] ? hand : cfg.NeverDescendedPenalty,
                RoundEnding.Kan => s1 == winner ? -cfg.KanCredit
                    : s.Descended[s1] ? hand : cfg.KanNeverDescendedPenalty,
                RoundEnding.Hand => s1 == winner ? -cfg.HandCredit(tier)
                    : s.Descended[s1] ? hand * cfg.HandLeftoverMultiplier(tier) : cfg.HandNeverDescendedPenalty(tier),
                _ => s1 == shofoh ? -cfg.ShofohCredit(declared)
                    : s1 == winner ? -2 * cfg.ShofohCredit(declared)
                    : s.Descended[s1] ? 0 : cfg.ShofohNeverDescendedPenalty(declared),
            };
            scores[s1] = delta + penalty;
        }

        var totals = new int[cfg.SeatCount];
        for (int s1 = 0; s1 < cfg.SeatCount; s1++)
        {
            totals[s1] = s.Totals[s1] + scores[s1];
        }

        // The match ends after the round numbered Rounds; until then the state waits in RoundOver
        // for NextRound.
        bool last = s.Round >= cfg.Rounds;
        RoundEnding recorded = effective;
        // The recorded tier is Plain for Dead and Kan endings; for Shofoh it is the shofoh tier
        // when nobody went out, else the winner's tier.
        HandTier recordedTier = effective == RoundEnding.Shofoh
            ? (winner is null ? declared : tier)
            : effective == RoundEnding.Hand
                ? tier
                : HandTier.Plain;
        var history = new List<IReadOnlyList<int>>(s.RoundHistory) { scores };
        // The summary keeps the shofoh tier separately, and only when a shofoh was declared.
        HandTier? summaryTier = shofoh is null ? null : shofohTier;
        var endings = new List<RoundSummary>(s.RoundEndings) { new(recorded, recordedTier, summaryTier) };
        return s.With(b =>
        {
            b.RoundScores = scores;
            b.Totals = totals;
            b.RoundHistory = history;
            b.RoundEndings = endings;
            b.RoundWinner = winner; // kept for choosing the next dealer
            b.Ending = effective;
            b.EndingTier = recordedTier;
            b.Phase = last ? TurnPhase.MatchOver : TurnPhase.RoundOver;
            b.PendingTake = null;
            b.Events = Plus(s.Events, new RoundEndedEvent(winner ?? -1));
        });
    }

    /// <summary>
    /// A called kasho: a fresh deal of the same round, with the calling seat dealing and marked as having used its
    /// kasho (<see cref="FenverelConfig.Kasho"/>).
    /// </summary>
    private static FenverelState KashoState(FenverelState s, int seat)
    {
        var rng = GameRandom.FromWords(s.RngWords);
        // Copies every seat's kasho usage and marks the calling seat, which KashoEligible
        // presumably reads on the next deal.
        var used = new bool[s.Config.SeatCount];
        for (int i = 0; i < used.Length; i++)
        {
            used[i] = s.KashoUsedBy(i);
        }
        used[seat] = true;
        // The last dealer is dropped because Deal appends the calling seat. Example: Dealers [2,
        // 0] with seat 3 calling becomes [2], then [2, 3].
        var dealers = new int[Math.Max(0, s.Dealers.Count - 1)];
        for (int i = 0; i < dealers.Length; i++)
        {
            dealers[i] = s.Dealers[i];
        }
        // The same round number, totals, history, first dealer draw and redraws carry over, and
        // KashoDeal goes up by one so stale calls fail.
        return Deal(s.Config, rng, s.Round, seat, s.DealerCards, s.Totals, s.DealerRedraws, s.RoundHistory,
                    s.RoundEndings, dealers, used, s.KashoDeal + 1, leadEvent: new KashoCalledEvent(seat));
    }

    // A new random deal continues the match totals; the dealer is derived from the finished round.
    private static FenverelState NextRoundState(FenverelState s)
    {
        var rng = GameRandom.FromWords(s.RngWords);
        int dealer = NextDealer(s);
        // After the first round DealerCards is empty and redraws are dropped; Dealers carries on
        // growing.
        return Deal(s.Config, rng, s.Round + 1, dealer, Lists.EmptyInts, s.Totals, dealerRedraws: null,
                    s.RoundHistory, s.RoundEndings, s.Dealers);
    }

    /// <summary>
    /// The next round's dealer: the seat with the highest score (combined with its partner in team play), searching
    /// from the seat after the round's winner, or after the dealer when there is none. In team play the deal goes to
    /// the partner of that team's latest dealer, else to the team's first seat in that order.
    /// </summary>
    public static int NextDealer(FenverelState s)
    {
        FenverelConfig cfg = s.Config;
        // In team play a seat scores its own total plus its partner's, so both partners score the
        // same.
        int Score(int seat) => cfg.Teams ? s.Totals[seat] + s.Totals[cfg.PartnerOf(seat)!.Value] : s.Totals[seat];
        int n = cfg.SeatCount;
        int left = s.RoundWinner ?? s.Dealer;
        var order = new int[n];
        // The search order starts after the winner, or after the dealer when there is none, and
        // wraps around. Example: 4 seats with left = 2 give 3, 0, 1, 2.
        for (int i = 1; i <= n; i++)
        {
            order[i - 1] = (left + i) % n;
        }
        int lead = order[0];
        foreach (int seat in order)
        {
            // The strict > keeps the earliest seat in order on a tie. Example: totals 30 at seat 0
            // and 30 at seat 1 with order 3, 0, 1, 2 pick seat 0.
            if (Score(seat) > Score(lead))
            {
                lead = seat;
            }
        }
        if (!cfg.Teams)
        {
            return lead;
        }
        int team = cfg.TeamOf(lead);
        // In team play the deal passes to the partner of the most recent dealer from the leading
        // team.
        for (int i = s.Dealers.Count - 1; i >= 0; i--)
        {
            if (cfg.TeamOf(s.Dealers[i]) == team)
            {
                return cfg.PartnerOf(s.Dealers[i])!.Value;
            }
        }
        // If that team has never dealt, its first seat in search order deals.
        for (int i = 0; i < n; i++)
        {
            if (cfg.TeamOf(order[i]) == team)
            {
                return order[i];
            }
        }
        return lead;
    }

    /// <summary>
    /// The final ranking once the match is over: ascending by team total, then by seat total, then by seat.
    /// </summary>
    public GameOutcome? Outcome(FenverelState s)
    {
        if (s.Phase != TurnPhase.MatchOver)
        {
            return null;
        }
        FenverelConfig cfg = s.Config;
        // Seat totals are summed per TeamOf value, and every seat's position depends on its team's
        // sum first.
        var teamTotals = new Dictionary<int, int>();
        for (int seat = 0; seat < cfg.SeatCount; seat++)
        {
            int team = cfg.TeamOf(seat);
            teamTotals[team] = teamTotals.TryGetValue(team, out int t) ? t + s.Totals[seat] : s.Totals[seat];
        }
        var ranking = new int[cfg.SeatCount];
        for (int i = 0; i < ranking.Length; i++)
        {
            ranking[i] = i;
        }
        // The sort is ascending, so the lowest team total ranks first. Example: team totals 30 and
        // -10 put both seats of the -10 team ahead, ordered by their own totals and then by seat
        // number.
        Array.Sort(ranking, (a, b) => teamTotals[cfg.TeamOf(a)].CompareTo(teamTotals[cfg.TeamOf(b)]) is var byTeam && byTeam != 0
            ? byTeam
            : s.Totals[a].CompareTo(s.Totals[b]) is var bySeat && bySeat != 0
                ? bySeat
                : a.CompareTo(b));
        // The first seat in the ranking is reported as the winner, and the outcome is always
        // Decided.
        return new GameOutcome(GameOutcomeKind.Decided, ranking[0], ranking);
    }
}
