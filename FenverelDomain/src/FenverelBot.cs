/*
 * Picks one move per call for the seat whose turn it is. Choose resets the per-call state (kept
 * cards, effective level, human flag), may ask ForPerson for advice, and otherwise lets
 * ChooseInner dispatch on the turn phase to the declare, greed, draw and act helpers. The pick is
 * then checked with FenverelRules.IsLegal and replaced by a legal move when needed. Hard play weighs
 * chances from BotJudge and BotPlanner on a scale of 1000, while Easy and Normal add random slips
 * drawn from the seeded GameRandom. The private helpers read _keep, _lvl and _person, so they only
 * make sense after Choose has set them; FinishNow and LooseCards are static and need none of that
 * state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static Fenverel.Domain.Suit;
using static Fenverel.Domain.TurnPhase;

namespace Fenverel.Domain {

    /// <summary>
    /// Picks a move for a computer seat at one of three levels. Every pick is
    /// checked against <see cref="FenverelRules.IsLegal"/>; an illegal pick falls
    /// back to a legal move, preferring the last legal discard.
    /// </summary>
    public sealed class FenverelBot
    {
        /// <summary>
        /// Effective level for the current call: Hard while suggesting for a human, Level
        /// otherwise. WantsKasho reads Level instead.
        /// </summary>
        private BotLevel _lvl;
        /// <summary>
        /// True while the move is a suggestion for a human seat; Hard then skips TierWait and
        /// Endgame.
        /// </summary>
        private bool _person;
        /// <summary>
        /// Union of all cards in the keep groups. Rebuilt on every Choose, and PickDiscard leaves
        /// these cards out of its candidates.
        /// </summary>
        private HashSet<int> _keep = new HashSet<int>();

        /// <summary>
        /// Hard calls Kasho when set-free melds cover at most this many cards.
        /// </summary>
        public const int KashoHardCover = 5;
        /// <summary>
        /// Normal calls Kasho when its best descent's Value is below this. The same number is also
        /// used as a percent chance in ChooseDraw and ChooseAct and as a score bonus in BestExtend.
        /// </summary>
        public const int KashoWeakBelow = 50;
        /// <summary>
        /// Percent chance that a non-Hard seat throws a random card while chasing a Plain hand
        /// after Shofoh.
        /// </summary>
        public const int ChaseNoisePercent = 12;
        /// <summary>
        /// Percent chance that Easy flips its Kan/Shofoh choice; NormalSlipPercent does the same
        /// for Normal.
        /// </summary>
        public const int EasySlipPercent = 25;
        public const int NormalSlipPercent = 8;
        /// <summary>
        /// A waiting line must beat the immediate one by more than this, in the chance-times-1000
        /// units used by TierWait and Endgame.
        /// </summary>
        public const int WaitMargin = 2000;

        public BotLevel Level { get; }
        /// <summary>
        /// Counts the calls where Choose had to replace an illegal pick.
        /// </summary>
        public int Fallbacks { get; private set; }

        private readonly FenverelRules _rules = FenverelRules.Instance;
        private readonly GameRandom _rng;

        public FenverelBot(BotLevel level, long seed = 1L)
        {
            Level = level;
            _lvl = level;
            _rng = GameRandom.Seeded(seed);
        }

        /// <summary>
        /// <paramref name="keep"/> — cards the seat has arranged apart from its
        /// melds; they are not offered as discards.
        /// <para/>
        /// <paramref name="forPerson"/> — the move is suggested for a human seat:
        /// the bot plays at Hard and takes <c>ForPerson</c>'s advice before its own pick.
        /// </summary>
        public FenverelMove Choose(FenverelState s, IReadOnlyList<IReadOnlyList<int>> keep = null, bool forPerson = false)
        {
            _keep = new HashSet<int>();
            if (keep != null) foreach (var g in keep) foreach (var c in g) _keep.Add(c);
            _lvl = forPerson ? BotLevel.Hard : Level;
            _person = forPerson;
            // ForPerson runs only for a human seat; a null answer falls through to the bot's own
            // pick.
            var a = (forPerson ? ForPerson(s, keep) : null) ?? ChooseInner(s);
            // No legality check happens at MatchOver.
            if (s.Phase == TurnPhase.MatchOver || _rules.IsLegal(s, a)) return a;
            Fallbacks++;
            var legal = _rules.LegalMoves(s);
            // With no legal moves at all, the original pick is returned unchanged.
            if (legal.Count == 0) return a;
            // Scanning from the end returns the last legal DiscardCard. Only when no discard is
            // legal does the first legal move come back.
            for (int j = legal.Count - 1; j >= 0; j--)
                if (legal[j] is DiscardCard) return legal[j];
            return legal[0];
        }

        /// <summary>
        /// The suggestion for a human seat, or <c>null</c> to fall through to
        /// the bot's own pick.
        /// </summary>
        private FenverelMove ForPerson(FenverelState s, IReadOnlyList<IReadOnlyList<int>> keep)
        {
            int seat = s.CurrentSeat;
            switch (s.Phase)
            {
                // For a human seat the advice here is fixed: waive greed, declare Kan and end
                // Kasho.
                case Greed:
                    return new WaiveGreed(seat);
                case Declare:
                    return new DeclareKan(seat);
                case Kasho:
                    return new EndKasho(seat);
                case Draw:
                    // Advises the stock only when it is non-empty and FinishChoiceOnDiscard finds
                    // something; otherwise the bot's own draw choice applies.
                    if (s.Stock.Count > 0 && _rules.FinishChoiceOnDiscard(s, seat) != null)
                        return new DrawStock(seat);
                    return null;
                case Act:
                    var finish = FinishNow(s, seat, keep);
                    // Gives the first move of a sequence that empties the hand, either Descend or
                    // the lone discard, and returns null when no such sequence exists.
                    return finish?[0];
                default:
                    return null;
            }
        }

        /// <summary>
        /// The moves that empty the seat's hand right now, or <c>null</c>:
        /// a seat that has not descended descends and throws the leftover card;
        /// a descended seat with one card left throws it.
        /// <paramref name="arranged"/> is the seat's own layout, tried first.
        /// </summary>
        public static IReadOnlyList<FenverelMove> FinishNow(FenverelState s, int seat,
                                                          IReadOnlyList<IReadOnlyList<int>> arranged = null)
        {
            var r = FenverelRules.Instance;
            // Only applies on this seat's Act turn, with no card pending from a take and no settle
            // throw due.
            if (s.Phase != TurnPhase.Act || s.CurrentSeat != seat || s.PendingTake.HasValue || s.SettleThrowDue)
                return null;
            var hand = s.Hands[seat];
            FenverelMove[] moves;
            if (!s.Descended[seat])
            {
                // An empty layout is treated like none. When the seat's own layout yields no plan,
                // the rules' default plan is tried.
                var plan = arranged == null || arranged.Count == 0 ? null : r.HandPlan(s, seat, arranged);
                plan ??= r.HandPlan(s, seat, null);
                // Descending must leave exactly one leftover card to throw, or the hand cannot
                // empty this turn.
                if (plan == null || plan.Leftover == null) return null;
                moves = new FenverelMove[] { new Descend(seat, plan.Groups), new DiscardCard(seat, plan.Leftover.Value) };
            }
            else if (hand.Count == 1)
                moves = new FenverelMove[] { new DiscardCard(seat, hand[0]) };
            else return null;
            // Each move is checked and applied on the state produced by the previous one. The
            // sequence counts only if the seat's hand ends with zero cards.
            var state = s;
            foreach (var m in moves)
            {
                if (!r.IsLegal(state, m)) return null;
                state = r.Apply(state, m);
            }
            return state.Hands[seat].Count == 0 ? moves : null;
        }

        /// <summary>
        /// Whether to call Kasho. Easy never calls; Hard calls when few cards
        /// stay outside set-free melds, or when the hand has no descent yet and
        /// is close to one; Normal calls unless the hand's best descent is
        /// already worth enough.
        /// </summary>
        public bool WantsKasho(FenverelState s, int seat)
        {
            // Seats that may not call Kasho, and every Easy seat, always decline.
            if (!s.KashoEligible(seat)) return false;
            if (Level == BotLevel.Easy) return false;
            var h = s.Hands[seat];
            if (Level == BotLevel.Hard)
            {
                // Counts the cards covered by set-free melds with no run minimum; an empty result
                // counts as 0.
                int setFree = MeldSolver.Best(h, null, null, 0, 0, true)?.CardCount ?? 0;
                if (setFree <= KashoHardCover) return true;
                // Hard also calls when no descent meeting MinDescentRuns exists and at most 6
                // cards are covered.
                return MeldSolver.Best(h, null, null, s.Config.MinDescentRuns, 0, false) == null
                    && setFree <= 6;
            }
            var best = MeldSolver.Best(h, null, null, s.Config.MinDescentRuns, 0, false);
            // Normal calls when there is no descent, or when the best one's Value is under
            // KashoWeakBelow.
            return best == null || best.Value < KashoWeakBelow;
        }

        private FenverelMove ChooseInner(FenverelState s)
        {
            int seat = s.CurrentSeat;
            switch (s.Phase)
            {
                case TurnPhase.Kasho:
                    // The rolled deal rides along so the caller can show the
                    // dice and sequence they were declared on.
                    return WantsKasho(s, seat) ? (FenverelMove)new CallKasho(seat, s.KashoDeal) : new EndKasho(seat);

                case TurnPhase.RoundOver:
                    return new NextRound(seat);

                case TurnPhase.Declare:
                    return ChooseDeclare(s, seat);

                case TurnPhase.Greed:
                    return ChooseGreed(s, seat);

                // A finished match has no move, so this throws.
                case TurnPhase.MatchOver: throw new InvalidOperationException("Match is over");
                case TurnPhase.Draw: return ChooseDraw(s, seat);
                default: return ChooseAct(s, seat);
            }
        }

        private FenverelMove ChooseDeclare(FenverelState s, int seat)
        {
            // A seat's standing here is its total plus its penalties.
            int RivalTotal(int cw) => s.Totals[cw] + s.Penalties[cw];

            var cfg = s.Config;
            var tier = s.EndingTier;
            var rivals = new List<int>();
            for (int i = 0; i < cfg.SeatCount; i++) if (i != seat) rivals.Add(i);
            int mine = s.Totals[seat] + s.Penalties[seat];

            // The smallest lead over any rival after a Kan declaration.
            int kanMine = mine - cfg.KanCredit;
            // Starts far above any real gap, so the first rival always replaces it; with no rivals
            // it stays there.
            int kanWindow = 1 << 30;
            foreach (var o in rivals)
            {
                // Example: mine 40 and KanCredit 10 give kanMine 30; a rival at 35 with a
                // KanNeverDescendedPenalty of 20 gives net 25.
                int net = RivalTotal(o) + cfg.KanNeverDescendedPenalty - kanMine;
                if (net < kanWindow) kanWindow = net;
            }

            // The same for Shofoh: expected and guaranteed.
            int two = cfg.ShofohCredit(tier), step = cfg.ShofohNeverDescendedPenalty(tier);
            int n = rivals.Count;
            int shofohMine = mine - two;
            double expected = double.PositiveInfinity;
            int guaranteed = 1 << 30;
            foreach (var o in rivals)
            {
                // The rival's expected gap after Shofoh. Example: two = 10, step = 20 and n = 3
                // add (−20 + 40) / 3 ≈ 6.67 to the rival's standing before subtracting shofohMine.
                double ev = RivalTotal(o) + (double)(-2 * two + (n - 1) * step) / n - shofohMine;
                if (ev < expected) expected = ev;
                // The worst case, where the rival's standing drops by twice the Shofoh credit.
                int gap = RivalTotal(o) - 2 * two - shofohMine;
                if (gap < guaranteed) guaranteed = gap;
            }

            bool preferShofoh;
            // With a positive Kan window, Shofoh needs a positive guaranteed gap and an expected
            // gap beyond the Kan window. Otherwise it is taken when expected beats the window or
            // the last round has been reached.
            if (kanWindow > 0)
                preferShofoh = guaranteed > 0 && expected > kanWindow;
            else
                preferShofoh = expected > kanWindow || s.Round >= cfg.Rounds;

            // Hard discards the arithmetic above and uses BotJudge's judgement alone.
            if (_lvl == BotLevel.Hard) preferShofoh = BotJudge.PrefersShofoh(s, seat, tier);

            int slip = _lvl == BotLevel.Easy ? EasySlipPercent : _lvl == BotLevel.Normal ? NormalSlipPercent : 0;
            // Hard has a slip of 0, so only Easy and Normal can flip the choice.
            if (slip > 0 && _rng.NextBoolWithChance(slip)) preferShofoh = !preferShofoh;
            // An illegal Shofoh falls back to Kan here. Kan itself is left to the legality check
            // in Choose.
            if (preferShofoh && !_rules.IsLegal(s, new DeclareShofoh(seat)))
                preferShofoh = false;

            return preferShofoh ? (FenverelMove)new DeclareShofoh(seat) : new DeclareKan(seat);
        }

        private FenverelMove ChooseGreed(FenverelState s, int seat)
        {
            var targets = s.GreedTargets;
            if (targets.Count == 0) return new WaiveGreed(seat);
            if (_lvl == BotLevel.Easy)
            {
                // Easy waives 35% of the time and otherwise charges a random target.
                if (_rng.NextBoolWithChance(35)) return new WaiveGreed(seat);
                return new ChargeGreed(seat, targets[_rng.NextInt(targets.Count)]);
            }
            // Hard: the leading team first (by standing pts), then the biggest hand.
            var best = targets[0];
            if (_lvl == BotLevel.Hard)
            {
                // Hard keeps the target with the lowest Standing, breaking ties by the larger
                // Kc.Total of that seat's hand.
                int bestStand = Standing(s, best), bestCount = Kc.Total(s.Hands[best]);
                for (int i = 1; i < targets.Count; i++)
                {
                    int cand = targets[i];
                    int cs = Standing(s, cand), cnt = Kc.Total(s.Hands[cand]);
                    if (cs < bestStand || (cs == bestStand && cnt > bestCount)) { bestStand = cs; bestCount = cnt; best = cand; }
                }
                return new ChargeGreed(seat, best);
            }
            int bestTotal = Kc.Total(s.Hands[best]);
            // Normal charges the target whose hand has the largest Kc.Total. The strict comparison
            // keeps the earliest on ties.
            for (int i = 1; i < targets.Count; i++) { int cnt = Kc.Total(s.Hands[targets[i]]); if (cnt > bestTotal) { bestTotal = cnt; best = targets[i]; } }
            return new ChargeGreed(seat, best);
        }

        private static int Standing(FenverelState s, int seat)
        {
            int sc = 0;
            // Sums totals and penalties over every seat for which SameTeam(i, seat) holds.
            for (int i = 0; i < s.Config.SeatCount; i++) if (s.SameTeam(i, seat)) sc += s.Totals[i] + s.Penalties[i];
            return sc;
        }

        private FenverelMove ChooseDraw(FenverelState s, int seat)
        {
            // Hard leaves the discard alone and draws blind when it has not descended, no Shofoh
            // is running, and its hand is already fully meldable.
            if (_lvl == BotLevel.Hard && s.Stock.Count > 0 && !s.Descended[seat]
                && !s.ShofohSeat.HasValue && HandReady(s, seat))
                return new DrawStock(seat);
            if (_rules.CanTakeDiscard(s, seat))
            {
                // Normal and Hard always take an available discard. Easy takes it at a 50% chance,
                // when the stock is empty, or when the discard finishes the hand directly.
                if (_lvl != BotLevel.Easy || _rng.NextBoolWithChance(KashoWeakBelow) || s.Stock.Count == 0)
                    return new TakeDiscard(seat);
                if (_rules.DirectFinishOnDiscard(s, seat) != null)
                    return new TakeDiscard(seat);
            }
            return new DrawStock(seat);
        }

        private FenverelMove ChooseAct(FenverelState s, int seat)
        {
            var hand = s.Hands[seat];

            // A due settle throw comes before every other option.
            if (s.SettleThrowDue)
                return new DiscardCard(seat, PickDiscard(s, seat));

            if (!s.Descended[seat])
            {
                // A complete plan for the whole hand means the seat can descend now.
                var plan = _rules.HandPlan(s, seat, null);
                if (plan != null)
                {
                    // Hard may throw the one card keeping the hand from a
                    // higher tier and wait for a better descent.
                    if (_lvl == BotLevel.Hard && !_person)
                    {
                        var waitCard = TierWait(s, seat);
                        if (waitCard.HasValue)
                            return new DiscardCard(seat, waitCard.Value);
                    }
                    return new Descend(seat, plan.Groups);
                }
                var pending = s.PendingTake;
                if (pending.HasValue)
                {
                    // With a card pending from a take, it looks for set-free melds that keep the
                    // taken card and its twins and cover every card but one.
                    var twins = FenverelRules.TwinsIn(hand, pending.Value);
                    var once = FenverelRules.KeepingOneWhole(hand,
                        pool => MeldSolver.Best(pool, pending, twins, s.Config.MinDescentRuns, 0, true),
                        Lists.Concat(new[] { pending.Value }, twins));
                    if (once != null && once.CardCount == hand.Count - 1)
                    {
                        var chosen = new Descend(seat, once.Groups);
                        if (_rules.IsLegal(s, chosen)) return chosen;
                    }
                }
                // Otherwise it looks for the best descent that keeps the taken card and its twins
                // and meets the required descent. Without a taken card this is tried only when the
                // config lets a descent go without one.
                var takenTwins = !pending.HasValue ? Lists.EmptyInts : FenverelRules.TwinsIn(hand, pending.Value);
                SolvedMelds held = null;
                if (pending.HasValue || !s.Config.DescentNeedsTakenCard)
                {
                    IReadOnlyList<int> mustKeep = pending.HasValue
                        ? Lists.Concat(new[] { pending.Value }, takenTwins)
                        : takenTwins;
                    held = FenverelRules.KeepingOne(hand,
                        pool => MeldSolver.Best(pool, pending, takenTwins, s.Config.MinDescentRuns, s.RequiredDescent, false),
                        mustKeep);
                }
                // Easy descends at a 50% chance, but a pending take always descends when a descent
                // exists.
                bool willing = _lvl != BotLevel.Easy || _rng.NextBoolWithChance(KashoWeakBelow);
                if (held != null && (willing || pending.HasValue))
                    return new Descend(seat, held.Groups);
            }
            else
            {
                var pending2 = s.PendingTake;
                IReadOnlyList<int> taken = pending2.HasValue ? new[] { pending2.Value } : Lists.EmptyInts;
                if (pending2.HasValue)
                {
                    // A card taken from the discards is laid in a meld before anything else is
                    // considered.
                    var layTaken = FenverelRules.KeepingOne(hand, pool => MeldSolver.Best(pool, pending2, null, 0, 0, false), taken);
                    if (layTaken != null) return new LayMelds(seat, layTaken.Groups);
                }
                if (_lvl == BotLevel.Hard && !_person)
                {
                    var end = Endgame(s, seat);
                    if (end != null) return end;
                }
                // Easy skips extending 35% of the time.
                var extend = _lvl == BotLevel.Easy && _rng.NextBoolWithChance(35) ? null : BestExtend(s, seat);
                if (extend != null) return extend;
                var lay = FenverelRules.KeepingOne(hand, pool => MeldSolver.Best(pool, pending2, null, 0, 0, false), taken);
                // Laying happens only when at least one card stays in hand; Easy still passes 30%
                // of the time.
                if (lay != null && lay.CardCount < hand.Count)
                {
                    if (_lvl != BotLevel.Easy || !_rng.NextBoolWithChance(30))
                        return new LayMelds(seat, lay.Groups);
                }
            }

            // Whatever was not played above ends the turn with a discard.
            return new DiscardCard(seat, PickDiscard(s, seat));
        }

        /// <summary>
        /// True when the hand has at least 6 cards, a BotPlanner.Load of at most 120, and set-free
        /// melds meeting MinDescentRuns that cover every card.
        /// </summary>
        private static bool HandReady(FenverelState s, int seat)
        {
            var hand = s.Hands[seat];
            if (hand.Count < 6) return false;
            if (BotPlanner.Load(hand) > 120L) return false;
            var best = MeldSolver.Best(hand, null, null, s.Config.MinDescentRuns, 0, true);
            return best != null && best.CardCount == hand.Count;
        }

        private int? TierWait(FenverelState s, int seat)
        {
            var ready = TierReady(s, seat);
            if (!ready.HasValue) return null;
            var (card, tier, keepChance) = ready.Value;
            var nowTier = HandTierOf.Of(s.Hands[seat]);
            int now = BotJudge.HandChance(s, seat, nowTier);
            int later = BotJudge.HandChance(s, seat, tier);
            int lose = BotJudge.LoseChance(s, seat);
            int threat = BotJudge.Threat(s, seat).Item1;
            // Example: threat 200, lose 100, keepChance 500, later 600 and now 400 give an inner
            // value of (500·600 + 500·400) / 1000 = 500 and a wait of 20000 + 800·500 = 420000.
            // That beats 400·1000 + 2000 = 402000, so the loose card is thrown.
            int wait = threat * lose + (1000 - threat) * ((keepChance * later + (1000 - keepChance) * now) / 1000);
            if (wait <= now * 1000 + WaitMargin) return null;
            return card;
        }

        /// <summary>
        /// Gives the card TierReady would throw, without weighing whether waiting pays.
        /// </summary>
        public int? TierWaitCard(FenverelState s, int seat)
        {
            var ready = TierReady(s, seat);
            if (ready.HasValue) return ready.Value.Card;
            return null;
        }

        /// <summary>
        /// Returns the one card outside a higher-tier pool that already melds fully, that pool's
        /// tier, and the per-1000 chance that the tier holds.
        /// </summary>
        private static (int Card, HandTier Tier, int Keep)? TierReady(FenverelState s, int seat)
        {
            var hand = s.Hands[seat];
            var tier = HandTierOf.Of(hand);
            // A hand already at Suit tier gets nothing here.
            if (tier == HandTier.Suit) return null;
            var pools = FenverelRules.HandPools(hand);
            for (int i = pools.Count - 1; i >= 0; i--)
            {
                var pool = pools[i];
                // By position, the first two pools count as Color and the rest as Suit.
                var poolTier = i < 2 ? HandTier.Color : HandTier.Suit;
                // The pool must be of a higher tier than the hand and hold every card but one.
                if (poolTier > tier && pool.Count == hand.Count - 1)
                {
                    var solved = MeldSolver.Best(pool, null, null, s.Config.MinDescentRuns, 0, true);
                    if (solved != null && solved.CardCount == pool.Count)
                    {
                        int loose = -1;
                        foreach (var c in hand)
                        {
                            if (!Lists.Contains(pool, c)) { loose = c; break; }
                        }
                        int keep = KeepsTier(s, seat, Kc.Suit(pool[0]), poolTier);
                        // When no cards are unseen, the search stops at once rather than trying
                        // other pools.
                        if (keep < 0) return null;
                        return (loose, poolTier, keep);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Gives the share per 1000 of unseen cards that fit the tier: same suit as first for Suit
        /// tier, same colour for Color tier. Example: 13 fitting cards out of 39 unseen give 333.
        /// </summary>
        private static int KeepsTier(FenverelState s, int seat, Suit first, HandTier tier)
        {
            var view = BotView.Of(s, seat, true);
            if (view.UnseenTotal == 0) return -1;
            int count = 0;
            for (int c = 0; c < 52; c++)
            {
                // Card ids 0 to 51 run through the suits in blocks of 13.
                var suit = (Suit)(c / 13);
                if (tier == HandTier.Suit ? suit == first : SuitX.IsRed(suit) == SuitX.IsRed(first))
                    count += view.Unseen[c];
            }
            return count * 1000 / view.UnseenTotal;
        }

        private FenverelMove Endgame(FenverelState s, int seat)
        {
            if (!EndgameMoment(s, seat)) return null;
            var hand = s.Hands[seat];
            FenverelMove best = null;
            int bestValue = -1;
            // For each of the two cards that extends a meld, simulates extending with it and
            // throwing the other. The result is valued by the declare chance when the round
            // reaches Declare, and by the win chance on the round scores otherwise.
            for (int i = 0; i < 2; i++)
            {
                int card = hand[i], other = hand[1 - i];
                int mid = MeldFor(s, card);
                if (mid >= 0)
                {
                    var after = _rules.Apply(s, new ExtendMeld(seat, card, mid));
                    after = _rules.Apply(after, new DiscardCard(seat, other));
                    int chance = after.Phase == TurnPhase.Declare
                        ? BotJudge.DeclareChance(after, seat, after.EndingTier)
                        : BotJudge.WinChance(s, seat, after.RoundScores);
                    if (chance * 1000 > bestValue)
                    {
                        bestValue = chance * 1000;
                        best = new ExtendMeld(seat, card, mid);
                    }
                }
            }
            if (best == null) return null;
            var view = BotView.Of(s, seat, true);
            // Then weighs throwing the other card and keeping the extendable one for later. This
            // replaces the extension only when it beats it by more than WaitMargin.
            for (int i = 0; i < 2; i++)
            {
                int card = hand[i], other = hand[1 - i];
                if (MeldFor(s, card) >= 0)
                {
                    var after = _rules.Apply(s, new DiscardCard(seat, other));
                    // The seat's laid cards plus the kept card stand for the hand NextFinish
                    // evaluates.
                    var kept = new List<int>(s.Laid[seat]) { card };
                    int next = NextFinish(after, seat, kept, view);
                    int win = BotJudge.WinChance(after, seat, BotJudge.KanScores(after, seat, seat));
                    int lose = BotJudge.LoseChance(after, seat);
                    var (threat, settle) = BotJudge.Threat(after, seat);
                    // Mixes losing under threat with, otherwise, an immediate Kan win at the
                    // settle chance or a later finish.
                    int value = threat * lose + (1000 - threat) * ((settle * win + (1000 - settle) * next) / 1000);
                    if (value > bestValue + WaitMargin)
                    {
                        bestValue = value;
                        best = new DiscardCard(seat, other);
                    }
                }
            }
            return best;
        }

        /// <summary>
        /// Averages the declare chance over the unseen cards, grouped by suit and weighted by how
        /// many of each suit remain unseen.
        /// </summary>
        private static int NextFinish(FenverelState s, int seat, List<int> kept, BotView view)
        {
            var bySuit = new int[4];
            for (int c = 0; c < 52; c++) bySuit[c / 13] += view.Unseen[c];
            int total = 0, sum = 0;
            for (int suit = 0; suit < 4; suit++)
            {
                int count = bySuit[suit];
                if (count == 0) continue;
                // Adds one card of that suit to the kept cards to find which tier finishing with
                // that suit would reach.
                var hand = new List<int>(kept) { Kc.Make((Suit)suit, 2, 0) };
                var tier = HandTierOf.Of(hand);
                sum += count * BotJudge.DeclareChance(s, seat, tier);
                total += count;
            }
            if (total != 0) return sum / total;
            // With no unseen cards it uses the Plain tier's chance.
            return BotJudge.DeclareChance(s, seat, HandTier.Plain);
        }

        /// <summary>
        /// The endgame applies only on a plain Act turn with two cards, already descended, no
        /// pending take, no teams, Shofoh allowed and not yet called, and no opponent descended.
        /// </summary>
        private static bool EndgameMoment(FenverelState s, int seat)
        {
            var cfg = s.Config;
            return s.Phase == TurnPhase.Act
                && s.Hands[seat].Count == 2
                && s.Descended[seat]
                && s.PendingTake == null
                && !cfg.Teams
                && cfg.ShofohAllowed
                && s.ShofohSeat == null
                && !s.OpponentDescended(seat);
        }

        /// <summary>
        /// Lists the same endgame candidates Endgame weighs, unvalued: the extensions first, then
        /// the discards.
        /// </summary>
        public List<FenverelMove> EndgameOptions(FenverelState s, int seat)
        {
            var options = new List<FenverelMove>();
            if (!EndgameMoment(s, seat)) return options;
            var hand = s.Hands[seat];
            for (int i = 0; i < 2; i++)
            {
                int mid = MeldFor(s, hand[i]);
                if (mid >= 0)
                    options.Add(new ExtendMeld(seat, hand[i], mid));
            }
            for (int i = 0; i < 2; i++)
                if (MeldFor(s, hand[i]) >= 0) options.Add(new DiscardCard(seat, hand[1 - i]));
            return options;
        }

        private static int MeldFor(FenverelState s, int card)
        {
            // Gives the Id of the first meld in s.Melds that accepts the card, or −1 when none
            // does.
            foreach (var m in s.Melds) if (MeldRules.Extend(m, card) != null) return m.Id;
            return -1;
        }

        private FenverelMove BestExtend(FenverelState s, int seat)
        {
            var hand = s.Hands[seat];
            // With fewer than 2 cards it never extends, so an extension never empties the hand.
            if (hand.Count < 2) return null;
            bool hard = _lvl == BotLevel.Hard;
            bool livingRival = hard && RivalStillDown(s, seat), livingPartner = hard && PartnerStillDown(s, seat);
            FenverelMove best = null; int bestScore = -1;
            for (int i = 0; i < hand.Count; i++)
            {
                int c = hand[i];
                // The card pending from a take is not used for extending.
                if (c == s.PendingTake) continue;
                for (int mi = 0; mi < s.Melds.Count; mi++)
                {
                    var m = s.Melds[mi];
                    if (MeldRules.Extend(m, c) == null) continue;
                    // The base score is the card's value. Hard adds 100 for its own melds and
                    // KashoWeakBelow for a teammate's locked meld.
                    int score = Kc.Value(c);
                    if (hard)
                    {
                        int owner = m.Owner;
                        if (owner == seat) score += 100;
                        else if (s.SameTeam(owner, seat)) { if (s.DescentLocked[owner]) score += KashoWeakBelow; else if (hand.Count > 3) continue; }
                        else if (livingPartner && !s.DescentLocked[owner]) score += 80;
                        else if (livingRival && hand.Count > 3 && !s.DescentLocked[owner]) continue;
                    }
                    // The strict comparison keeps the first extension found among equal scores.
                    if (score > bestScore) { bestScore = score; best = new ExtendMeld(seat, c, m.Id); }
                }
            }
            return best;
        }
        private static bool RivalStillDown(FenverelState s, int seat)
        {
            for (int i = 0; i < s.Config.SeatCount; i++)
                if (!s.SameTeam(i, seat) && !s.Descended[i]) return true;
            return false;
        }
        private static bool PartnerStillDown(FenverelState s, int seat)
        {
            if (!s.Config.Teams) return false;
            for (int i = 0; i < s.Config.SeatCount; i++)
                if (i != seat && s.SameTeam(i, seat) && !s.Descended[i]) return true;
            return false;
        }

        private int PickDiscard(FenverelState s, int seat)
        {
            var hand = s.Hands[seat];
            if (s.ShofohSeat.HasValue)
            {
                // After Shofoh, Hard chasing a Plain hand asks the planner in chase mode; a
                // negative pick falls through.
                if (_lvl == BotLevel.Hard && s.RequiredHandTier == HandTier.Plain)
                {
                    var planner = new BotPlanner(s, seat, BotView.Of(s, seat, true), _rules, true);
                    int pick = planner.PickDiscard(Candidates(hand, planner));
                    if (pick >= 0) return pick;
                }
                if (_lvl != BotLevel.Hard && s.RequiredHandTier == HandTier.Plain && _rng.NextBoolWithChance(ChaseNoisePercent))
                    return hand[_rng.NextInt(hand.Count)];
                // Other cases throw toward the tier the Shofoh requires.
                return PickDiscardForHand(hand, s.RequiredHandTier);
            }
            if (_lvl == BotLevel.Hard)
            {
                var planner = new BotPlanner(s, seat, BotView.Of(s, seat, true), _rules, false);
                int pick = planner.PickDiscard(Candidates(hand, planner));
                if (pick >= 0) return pick;
            }
            // Easy throws a random loose card 40% of the time.
            var loose = LooseCards(hand, _keep);
            if (_lvl == BotLevel.Easy && _rng.NextBoolWithChance(40))
                return loose[_rng.NextInt(loose.Count)];
            bool descended = s.Descended[seat];
            int width = _lvl == BotLevel.Easy ? 8 : 6;
            var picks = new List<int>();
            var scores = new List<double>();
            foreach (var card in loose)
            {
                // Lower scores are thrown first. Example: a card of value 10 with synergy 2 scores
                // 2 − 0.5 = 1.5. A card that would cost a penalty once descended gets +6, so it is
                // kept.
                double score = Synergy(hand, card);
                score -= Kc.Value(card) / 20d;
                if (descended && _rules.PenaltyFor(s, seat, card) > 0) score += 6d;
                int at = picks.Count;
                while (at > 0 && score < scores[at - 1]) at--;
                if (at < width)
                {
                    picks.Insert(at, card);
                    scores.Insert(at, score);
                    if (picks.Count > width)
                    {
                        picks.RemoveAt(picks.Count - 1);
                        scores.RemoveAt(scores.Count - 1);
                    }
                }
            }
            // Easy picks randomly among the best 8 candidates 70% of the time, Normal among the
            // best 6 40% of the time; Hard reaching here takes the lowest score.
            int noise = _lvl == BotLevel.Easy ? 70 : _lvl == BotLevel.Normal ? 40 : 0;
            if (noise > 0 && _rng.NextBoolWithChance(noise))
                return picks[_rng.NextInt(picks.Count)];
            return picks[0];
        }

        private IReadOnlyList<int> Candidates(IReadOnlyList<int> hand, BotPlanner planner)
        {
            // Cards the seat keeps apart override the planner's own candidate list.
            if (_keep.Count > 0) return LooseCards(hand, _keep);
            return planner.Candidates();
        }

        /// <summary>
        /// The cards outside the kept ones that no set-free meld covers; failing
        /// that, the cards outside the kept ones; failing that, the whole hand.
        /// </summary>
        public static IReadOnlyList<int> LooseCards(IReadOnlyList<int> hand, ICollection<int> keep = null)
        {
            // Only kept cards actually in the hand are excluded.
            var kept = new HashSet<int>();
            if (keep != null)
                foreach (var c in hand) if (keep.Contains(c)) kept.Add(c);
            var free = new List<int>();
            foreach (var c in hand) if (!kept.Contains(c)) free.Add(c);
            // Fewer than 3 free cards are not solved, so all of them count as loose.
            var solved = free.Count < 3 ? null : MeldSolver.Best(free, null, null, 0, 0, true);
            var melded = new HashSet<int>();
            if (solved != null)
                foreach (var g in solved.Groups) foreach (var c in g) melded.Add(c);
            var loose = new List<int>();
            foreach (var c in free) if (!melded.Contains(c)) loose.Add(c);
            if (loose.Count > 0) return loose;
            if (free.Count > 0) return free;
            return hand;
        }

        private static int PickDiscardForHand(IReadOnlyList<int> hand, HandTier tier)
        {
            var pool = hand;
            if (tier != HandTier.Plain)
            {
                var pools = FenverelRules.HandPools(hand);
                // Color tier looks at pools 0 and 1, Suit tier at pool 2 onward. Each pool scores
                // its covered cards times 100 plus its size.
                int from = tier == HandTier.Color ? 0 : 2;
                int to = tier == HandTier.Color ? 2 : pools.Count;
                int bestPool = -1;
                for (int i = from; i < to; i++)
                {
                    var p = pools[i];
                    int score = Covered(p, 0) * 100 + p.Count;
                    if (score > bestPool) { bestPool = score; pool = p; }
                }
                int outside = -1;
                foreach (var c in hand)
                    if (!Lists.Contains(pool, c) && (outside < 0 || Kc.Value(c) > Kc.Value(outside))) outside = c;
                if (outside >= 0) return outside;
            }
            int pick = pool[0];
            int bestCover = -1, bestValue = -1;
            foreach (var c in pool)
            {
                var rest = new List<int>();
                foreach (var o in pool) if (o != c) rest.Add(o);
                // Keeps the cards whose removal hurts coverage least: coverage with at least 2
                // runs weighs 100 times plain coverage, and ties throw the higher value. Example:
                // a remainder covering 6 cards with runs and 7 overall scores 607.
                int cover = Covered(rest, 2) * 100 + Covered(rest, 0);
                int value = Kc.Value(c);
                if (cover > bestCover || (cover == bestCover && value > bestValue))
                {
                    bestCover = cover;
                    bestValue = value;
                    pick = c;
                }
            }
            return pick;
        }

        private static int Covered(IReadOnlyList<int> cards, int minRuns = 0)
        {
            // Counts the cards set-free melds cover with minRuns as the solver's run minimum; no
            // solution counts as 0.
            return MeldSolver.Best(cards, null, null, minRuns, 0, true)?.CardCount ?? 0;
        }

        private static int Synergy(IReadOnlyList<int> hand, int card)
        {
            int score = 0;
            foreach (var c in hand)
            {
                if (c == card) continue;
                // Example: a seven held with another suit's seven, a same-suit eight and a
                // same-suit nine scores 2 + 2 + 1 = 5.
                if (Kc.Rank(c) == Kc.Rank(card) && Kc.Suit(c) != Kc.Suit(card))
                    score += 2;
                else if (Kc.Suit(c) == Kc.Suit(card))
                {
                    int gap = Math.Abs(Kc.Rank(c) - Kc.Rank(card));
                    if (gap == 1) score += 2;
                    else if (gap == 2) score++;
                }
            }
            return score;
        }
    }
}
