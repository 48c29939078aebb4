/*
 * Chooses a discard for one seat by scoring candidate cards against the supplied BotView's unseen
 * counts. Candidates proposes the cards left outside the best meld layout, plus the spare cards of
 * long melds. PickDiscard first rejects hands whose Load is too high. It then runs Evaluate on
 * each candidate, which solves the rest of the hand, splits it into covered and dead cards and
 * estimates outs with the cheap JoinOf test. The three best by that provisional Score are scored
 * again with OutsExact, which runs the solver once per drawn face. PickDiscard sets _lean for the
 * pick before Score reads it.
 */
using System.Collections.Generic;

namespace Fenverel.Domain;

/// <summary>
/// Discard logic for the card-counting bot: the cover/dead-card evaluator, the outs
/// valuation, the per-turn budget, and the opponent and anti-feed heuristics.
/// <see cref="Candidates"/> lists the discards worth considering and
/// <see cref="PickDiscard"/> evaluates them under a per-turn cost budget.
/// </summary>
public sealed class BotPlanner
{
    private readonly FenverelState _s;
    private readonly int _seat;
    private readonly BotView _view;
    private readonly FenverelRules _rules;
    /// <summary>
    /// When true, the lean colour and the D2 descent solve are skipped, and Score ranks pre-descent
    /// discards on cover, feed risk and outs alone.
    /// </summary>
    private readonly bool _chase;
    /// <summary>
    /// Worked out once in the constructor, so it reflects the seat order and descents at
    /// construction time; -1 turns off every anti-feed term.
    /// </summary>
    private readonly int _taker;

    /// <summary>Weight of <see cref="FeedRisk"/>, charged pre-descent and waived after.</summary>
    public const int WFeed = 3;

    /// <summary>Anti-feed weight once the bot has descended.</summary>
    public const int WFeedPost = 0;

    /// <summary>Cards of one colour needed before the bot leans toward that colour.</summary>
    public const int LeanMin = 12;

    /// <summary>Melded cards the lean colour must cover on its own.</summary>
    public const int LeanCover = 9;

    /// <summary>Score bonus for discarding a card outside the lean colour.</summary>
    public const int WLean = 6000;

    /// <summary>Most candidates evaluated per turn.</summary>
    public const int MaxCands = 10;

    /// <summary>Leading candidates re-scored with the exact outs count.</summary>
    public const int ExactTop = 3;

    /// <summary>Most faces scanned per outs count.</summary>
    public const int MaxFaces = 22;

    /// <summary>Combination load beyond which the bot gives no pick.</summary>
    public const int LoadCap = 120;

    /// <summary>Score weight per covered card.</summary>
    public const int WCover = 3000;

    /// <summary>Pre-descent weight on dead-card value.</summary>
    public const int WDeadPre = 25;

    /// <summary>Post-descent weight on dead-card value.</summary>
    public const int WDeadPost = 260;

    /// <summary>Post-descent dead-card weight while an opponent is nearly out.</summary>
    public const int WDeadPanic = 700;

    /// <summary>Pre-descent weight on descent distance D2.</summary>
    public const int WD2 = 500;

    /// <summary>Weight on outs, in tenths, before descent and while chasing.</summary>
    public const int WOutsPre = 22;

    /// <summary>Post-descent weight on outs, in tenths.</summary>
    public const int WOutsPost = 12;

    /// <summary>Outs gain for a card that lets the hand meld out.</summary>
    public const int GainFinish = 300;

    /// <summary>Outs gain for a card that completes a descent.</summary>
    public const int GainDescent = 100;

    /// <summary>Outs gain for a card that forms a new meld.</summary>
    public const int GainMeld = 40;

    /// <summary>Outs gain for a card that grows an existing meld.</summary>
    public const int GainGrow = 14;

    /// <summary>Score penalty for a discard the rules penalise.</summary>
    public const int LayoffCost = 400000;

    /// <summary>Per-turn cost budget of the evaluation, in row-combination steps.</summary>
    public const int Budget = 1250;

    /// <summary>How far D2 may fall short of the required descent before the exact descent
    /// check is skipped.</summary>
    public const int DescentReach = 30;

    public const int NormalDiscardSlip = 40;

    public const int NormalPool = 6;

    public const int EasyDiscardSlip = 70;

    public const int EasyPool = 8;

    public const int EasyRandomDiscard = 40;

    /// <summary>The lean colour of the current pick, or -1 when there is none.</summary>
    private int _lean = -1;

    public BotPlanner(FenverelState s, int seat, BotView view, FenverelRules rules, bool chase = false)
    {
        _s = s; _seat = seat; _view = view; _rules = rules; _chase = chase;
        _taker = TakerOf(s, seat);
    }

    /// <summary>The next seat when it is an opponent who can take the discard, otherwise -1:
    /// none during a shofoh, none for a teammate, and a descended seat only when the bot has
    /// descended too and that seat still holds the configured minimum.</summary>
    private static int TakerOf(FenverelState s, int seat)
    {
        if (s.ShofohSeat != null) return -1;

        int nx = s.NextSeat(seat);
        // A next seat equal to the bot's own seat, or a teammate, is never treated as a taker.
        if (nx == seat || s.SameTeam(nx, seat)) return -1;
        if (!s.Descended[nx]) return nx;
        return s.Descended[seat] && s.Hands[nx].Count >= s.Config.MinHandToTakeAfterDescent
            ? nx : -1;
    }

    /// <summary>The colour the hand leans to (1 red, 0 black), or -1 when undecided: the bigger
    /// colour holds fewer than <see cref="LeanMin"/> cards, or its best melding covers fewer
    /// than <see cref="LeanCover"/>. Red takes a tie.</summary>
    public int LeanColour(IReadOnlyList<int> hand)
    {
        // Example: 14 red and 6 black gives pref 1 and passes the 12-card minimum; only the 14 red
        // cards are solved, and the result is 1 if that layout melds 9 or more of them.
        int red = 0;
        foreach (int k in hand)
            if (SuitX.IsRed(Fenverel.Domain.Kc.Suit(k))) red++;
        int black = hand.Count - red;
        int pref = red >= black ? 1 : 0;
        if ((pref == 1 ? red : black) < LeanMin) return -1;

        List<int> pool = new();
        foreach (int k in hand)
            if ((SuitX.IsRed(Fenverel.Domain.Kc.Suit(k)) ? 1 : 0) == pref) pool.Add(k);
        SolvedMelds es = MeldSolver.Best(pool, null, null, 0, 0, preferCoverage: true);
        return es == null || es.CardCount < LeanCover ? -1 : pref;
    }

    /// <summary>The anti-feed term: how likely the card lets the taker meld it. Counts unseen
    /// runs and sets that complete with the card, scaled by the taker's hand size and the
    /// card's value.</summary>
    public int FeedRisk(int card)
    {
        if (_taker < 0) return 0;
        int[] u = _view.Unseen;
        // Rank 14 stands for a high ace and reads the ace's count, so a single table serves both
        // ace positions.
        int At(Suit x, int rank) => u[BotView.Face(x, rank == 14 ? 1 : rank)];
        Suit cs = Kc.Suit(card);
        int rk = Kc.Rank(card);
        long threats = 0;
        // An ace is tried at both ends, so A-2-3 and Q-K-A are both counted.
        int[] spots = rk == 1 ? new[] { 1, 14 } : new[] { rk };
        // Each three-rank window holding the card adds the product of the unseen counts of its
        // other two ranks. For a 7 the windows are 5-7, 6-8 and 7-9; windows below 1 or above 14
        // are skipped.
        foreach (int t in spots)
            for (int start = t - 2; start <= t; start++)
            {
                if (start < 1 || start + 2 > 14) continue;
                long ways = 1;
                for (int rr = start; rr <= start + 2; rr++) if (rr != t) ways *= At(cs, rr);
                threats += ways;
            }
        var others = new List<int>();
        for (int i = 0; i < 4; i++) if (i != (int)cs) others.Add(At((Suit)i, rk));
        // Sets: every pair of the other three suits at the same rank, each weighted by the product
        // of their unseen counts.
        threats += others[0] * others[1] + others[0] * others[2] + others[1] * others[2];

        // The taker holds tcnt of the total unseen cards, so tcnt(tcnt-1)/(total(total-1)) scales
        // the pair count toward the chance that both cards are in that hand.
        long tcnt = _s.Hands[_taker].Count, total = _view.UnseenTotal;
        // Fewer than two unseen cards would make the denominator zero.
        if (total < 2) return 0;
        // Example: 12 threats, taker holding 10, 80 unseen gives 12·10·9·1000/6320 = 170 after
        // truncation; that is then multiplied by (MaxCands + value)/20, so a card of value 10
        // keeps 170. The division by the pair count happens before the value factor, so truncation
        // takes place there.
        return (int)(threats * tcnt * (tcnt - 1) * 1000 / (total * (total - 1)) * (MaxCands + Kc.Value(card)) / 20);
    }

    /// <summary>Number of set and run combinations the cards can form.</summary>
    public static long Load(IReadOnlyList<int> cards)
    {
        // faceCount is indexed [rank, suit]; bySuit is indexed [suit, rank] and copies aces into
        // slot 14 so runs can end with a high ace.
        var faceCount = new int[14, 4];
        var bySuit = new int[4, 15];
        foreach (int k in cards)
        {
            int rank = Kc.Rank(k), s = (int)Kc.Suit(k);
            faceCount[rank, s]++;
            bySuit[s, rank]++;
            if (rank == 1) bySuit[s, 14]++;
        }
        long load = 0;
        // Sets: every subset of three or four suits at one rank, weighted by the product of copies
        // held, which counts the ways to take one card of each suit.
        for (int r = 1; r <= 13; r++)
            for (int mask = 0; mask < 16; mask++)
            {
                int n = 0; long w = 1;
                for (int s = 0; s < 4; s++)
                    if ((mask & (1 << s)) != 0) { n++; w *= faceCount[r, s]; }
                if (n >= 3) load += w;
            }
        // Runs: every start from 1 to 12 extended one rank at a time up to 14. Each length of 3 or
        // more adds the product of copies. The loop stops at the first missing rank, so runs never
        // skip a rank or wrap past the ace. Example: 7♠ twice with 8♠ and 9♠ adds 2.
        for (int s = 0; s < 4; s++)
            for (int a = 1; a <= 12; a++)
            {
                long w = 1;
                for (int p = a; p <= 14; p++)
                {
                    w *= bySuit[s, p];
                    if (w == 0) break;
                    if (p - a + 1 >= 3) load += w;
                }
            }
        return load;
    }

    /// <summary>A descended opponent holds three cards or fewer.</summary>
    private bool OpponentNearOut
    {
        get
        {
            var s = _s;
            // Only seats that are descended and hold at most three cards count, so panic weighting
            // applies late in a round.
            for (int i = 0; i < s.Config.SeatCount; i++)
                if (!s.SameTeam(i, _seat) && s.Descended[i] && s.Hands[i].Count <= 3)
                    return true;
            return false;
        }
    }

    /// <summary>A descended team partner holds three cards or fewer.</summary>
    private bool PartnerNearOut
    {
        get
        {
            var s = _s;
            if (!s.Config.Teams) return false;
            for (int i = 0; i < s.Config.SeatCount; i++)
                if (i != _seat && s.SameTeam(i, _seat) && s.Descended[i] && s.Hands[i].Count <= 3)
                    return true;
            return false;
        }
    }

    /// <summary>Whether any meld on the mat takes the card.</summary>
    private bool Extendable(int card)
    {
        foreach (Meld m in _s.Melds)
            if (MeldRules.Extend(m, card) != null) return true;
        return false;
    }

    /// <summary>Candidate discards: the cards outside the best melding, then the ends of runs
    /// of four or more and every card of sets of four or more, one per face. Always at least
    /// one card.</summary>
    public List<int> Candidates()
    {
        IReadOnlyList<int> hand = _s.Hands[_seat];
        SolvedMelds best = MeldSolver.Best(hand, null, null, 0, 0, preferCoverage: true);

        var melded = new HashSet<int>();
        if (best != null)
            foreach (IReadOnlyList<int> g in best.Groups)
                foreach (int k in g) melded.Add(k);

        var free = new List<int>();
        foreach (int k in hand) if (!melded.Contains(k)) free.Add(k);

        if (best != null)
            foreach (IReadOnlyList<int> g in best.Groups)
            {
                // Only groups of four or more give up cards: removing a run's end or one card of a
                // set still leaves a valid group of three.
                if (g.Count < 4) continue;
                MeldShape sh = MeldRules.Classify(g);
                if (sh == null) continue;
                if (sh.Kind == MeldKind.Run) { free.Add(sh.Cards[0]); free.Add(sh.Cards[^1]); }
                else free.AddRange(sh.Cards);
            }

        // Candidates are deduplicated by face (id % 52), so identical copies from other decks are
        // evaluated once; the first copy in order is kept.
        var seen = new bool[52];
        var output = new List<int>();
        foreach (int k in free)
        {
            int f = k % 52;
            if (!seen[f]) { seen[f] = true; output.Add(k); }
        }
        // Reached only when every card is melded in groups of three; the first card stands in so
        // the list is never empty, which needs a non-empty hand.
        if (output.Count == 0) output.Add(hand[0]);
        return output;
    }

    /// <summary>Best candidate under the evaluation, or -1 when the hand's combination load or
    /// the per-turn budget rules out a search. Up to <see cref="MaxCands"/> candidates are
    /// scored with the estimated outs; the three best by that score are then re-scored with
    /// the exact outs count, as far as the remaining budget allows.</summary>
    public int PickDiscard(IReadOnlyList<int> cands)
    {
        IReadOnlyList<int> hand = _s.Hands[_seat];
        bool descended = _s.Descended[_seat];
        // A single candidate is returned without the load and budget checks.
        if (cands.Count == 1) return cands[0];
        long load = Load(hand);
        if (load > LoadCap) return -1;

        bool panic = descended && OpponentNearOut;
        bool saveParter = PartnerNearOut;
        _lean = descended || _chase ? -1 : LeanColour(hand);

        // Candidates are scored in list order, so the free cards come ahead of the spare meld
        // cards and are the ones kept when k is cut.
        int k = cands.Count < MaxCands ? cands.Count : MaxCands;
        // Load is floored at 2 so the cost per candidate is never zero. It stands for the solver's
        // work per candidate; pre-descent non-chase evaluation costs double because of the extra
        // D2 solve.
        long per = load < 2 ? 2 : load;
        long cost = (descended || _chase ? 1 : 2) * per;
        // Half the budget goes to the provisional pass. Example: load 30 before descent gives cost
        // 60 and room 625/60 = 10, so k stays 10, spent is 600 and remain is 650.
        long room = Budget / 2 / cost;
        if (room < 2) return -1; // budget exhausted before any evaluation could finish
        if (k > room) k = (int)room;
        long spent = k * cost;
        long remain = Budget - spent;

        var cs = new List<Cand>();
        var prov = new List<long>();
        for (int i = 0; i < k; i++)
        {
            int c = cands[i];
            var rest = new List<int>();
            // Card ids are per physical copy, so this removes only the candidate itself.
            foreach (int h in hand) if (h != c) rest.Add(h);
            Cand cand = Evaluate(c, rest, descended);
            cs.Add(cand);
            prov.Add(Score(cand, cand.Outs, descended, panic, saveParter));
        }
        var done = new bool[cs.Count];
        int bestCard = cs[0].Card;
        // Starting far below zero lets the first candidate scored in the exact pass win unless a
        // later one scores higher.
        long bestV = int.MinValue / 2;
        // Selection sort over the provisional scores picks the top three in descending order; ties
        // keep the lower index.
        for (int rank = 0; rank < 3 && rank < cs.Count; rank++)
        {
            int pick = -1;
            for (int i = 0; i < cs.Count; i++) if (!done[i])
                    if (pick < 0 || prov[i] > prov[pick]) pick = i;
            done[pick] = true;
            Cand c = cs[pick];
            // remain is never reduced, so all three passes get the same limit. Example: remain 650
            // with load 30 gives 650/180 = 3, below 4, so the estimated outs are reused; load 5
            // gives 1150/30 = 38, capped at 22 faces.
            int limit = (int)(remain / (3 * per * 2));
            if (limit > MaxFaces) limit = MaxFaces;
            int outs = limit < 4 ? c.Outs : OutsExact(c, descended, limit);
            long v = Score(c, outs, descended, panic, saveParter);
            if (v > bestV) { bestV = v; bestCard = c.Card; }
        }
        return bestCard;
    }

    private long Score(Cand c, int outs, bool descended, bool panic, bool relaxed)
    {
        // Melded and extendable cards are worth far more than any outs term, so cover dominates
        // the ranking.
        long v = c.Cover * WCover;
        // WFeedPost is 0, so feed risk only costs before descent.
        if (_taker >= 0) v -= (long)FeedRisk(c.Card) * (descended ? WFeedPost : WFeed);
        // _lean is -1 after descent and while chasing, so this bonus applies only to a normal
        // pre-descent pick.
        if (_lean >= 0 && (SuitX.IsRed(Kc.Suit(c.Card)) ? 1 : 0) != _lean) v += WLean;
        if (descended)
        {
            // A partner close to going out quarters the dead-card weight.
            int wDead = panic ? WDeadPanic : WDeadPost;
            if (relaxed) wDead /= 4;
            v -= (long)c.DeadValue * wDead;
            // Outs are in tenths of their weight: 1000 outs at WOutsPost 12 adds 1200.
            v += outs * WOutsPost / 10;
            // Any positive penalty from the rules costs more than a hundred covered cards, which
            // rules the discard out in practice.
            if (_rules.PenaltyFor(_s, _seat, c.Card) > 0) v -= LayoffCost;
        }
        else if (_chase)
        {
            v += outs * WOutsPre / 10;
        }
        else
        {
            v -= c.DeadValue * WDeadPre;
            v += c.D2 * WD2;
            v += outs * WOutsPre / 10;
        }
        return v;
    }

    /// <summary>
    /// Keeps the offer with the most cards, and among equal counts the highest value; Runs follows
    /// the winning offer.
    /// </summary>
    private sealed class Join
    {
        public int Cards, Value, Runs;
        public void Offer(int c, int v, int r)
        {
            if (c > Cards || (c == Cards && v > Value)) { Cards = c; Value = v; Runs = r; }
        }
    }

    /// <summary>
    /// Rest is the hand without Card. Cover counts melded cards plus, after descent, cards a mat
    /// meld would take. D2, Sol2 and Dead2 are filled only by the pre-descent, non-chase solve.
    /// </summary>
    private sealed class Cand
    {
        public readonly int Card;
        public readonly List<int> Rest, Dead;
        public readonly SolvedMelds Sol;
        public readonly int Cover, DeadValue;
        public int D2;
        public SolvedMelds Sol2;
        public int Outs;
        public List<int> Dead2 = new();
        public Cand(int card, List<int> rest, SolvedMelds sol, List<int> dead, int cover, int deadValue)
        {
            Card = card; Rest = rest; Sol = sol; Dead = dead; Cover = cover; DeadValue = deadValue;
        }
    }

    private Cand Evaluate(int card, List<int> rest, bool descended)
    {
        // Under three cards no meld can form, so everything left is dead.
        SolvedMelds best = rest.Count < 3 ? null : MeldSolver.Best(rest, null, null, 0, 0, preferCoverage: true);
        var melded = new HashSet<int>();
        if (best != null)
            foreach (IReadOnlyList<int> g in best.Groups)
                foreach (int k in g) melded.Add(k);

        var dead = new List<int>();
        int cover = 0;
        foreach (int k in rest)
        {
            if (melded.Contains(k)) continue;
            // After descent a card that extends a meld on the mat counts as cover, not dead.
            if (descended && Extendable(k)) cover++;
            else dead.Add(k);
        }
        var cand = new Cand(card, rest, best, dead, melded.Count + cover, Kc.Total(dead));

        if (!descended && !_chase && rest.Count >= 3)
        {
            int floor = _s.Config.MinDescentRuns;
            // The second solve requires the configured minimum of runs and does not prefer
            // commitment; its Value becomes D2, the descent distance Score rewards.
            SolvedMelds d2 = MeldSolver.Best(rest, null, null, floor, 0, preferCoverage: false);
            if (d2 != null)
            {
                cand.D2 = d2.Value;
                cand.Sol2 = d2;
                var m2 = new HashSet<int>();
                foreach (IReadOnlyList<int> g in d2.Groups)
                    foreach (int k in g) m2.Add(k);
                var rest2 = new List<int>();
                foreach (int k in rest)
                    if (!m2.Contains(k)) rest2.Add(k);
                cand.Dead2 = rest2;
            }
        }
        cand.Outs = Outs(cand, descended);
        return cand;
    }

    private int Outs(Cand c, bool descended)
    {
        int decks = _s.Config.DeckCount;
        List<int> faces = Faces(c, MaxFaces);
        int required = _s.RequiredDescent;
        long sum = 0;
        foreach (int face in faces)
        {
            int w = _view.Unseen[face];
            if (w == 0) continue;
            // Picks a physical copy of the face that is not in Rest, so the drawn card stays
            // distinct from held ones.
            int id = BotView.IdFor(face, c.Rest, decks);
            if (id < 0) continue;

            Join j1 = JoinOf(c.Sol, c.Dead, id);
            int gain = 0;
            // Finish: the covered cards plus the joined cards make up all of Rest, and the layout
            // has enough runs.
            if (!descended && c.Cover + j1.Cards >= c.Rest.Count
                && (c.Sol?.Runs ?? 0) + j1.Runs >= _s.Config.MinDescentRuns) gain = GainFinish;
            if (gain == 0 && c.Sol2 != null)
            {
                Join j2 = JoinOf(c.Sol2, c.Dead2, id);
                // Descent: the face joins the descent layout and lifts D2 to the required value.
                if (j2.Cards > 0 && c.D2 + j2.Value >= required) gain = GainDescent;
            }
            if (gain == 0)
            {
                if (j1.Cards >= 3) gain = GainMeld;
                else if (j1.Cards >= 1) gain = GainGrow;
                else if (descended && Extendable(id)) gain = 6;
            }
            // Each gain is weighted by the unseen copies of that face. Example: 2 copies at
            // GainMeld 40 with 80 unseen adds 2·40·1000/80 = 1000 to the result.
            sum += (long)w * gain;
        }
        return _view.UnseenTotal == 0 ? 0 : (int)(sum * 1000 / _view.UnseenTotal);
    }

    private int OutsExact(Cand c, bool descended, int limit)
    {
        List<int> faces = Faces(c, limit);
        int decks = _s.Config.DeckCount;
        // rb is the melded card count before the draw; the gain tiers compare the solver's count
        // with the drawn card against it.
        int rb = c.Sol == null ? 0 : c.Sol.CardCount;
        long sum = 0;
        foreach (int face in faces)
        {
            int w = _view.Unseen[face];
            if (w == 0) continue;
            int id = BotView.IdFor(face, c.Rest, decks);
            if (id < 0) continue;

            var test = new List<int>(c.Rest) { id };
            // Every face costs at least one full solve, and up to three, which is why PickDiscard
            // limits the faces from the remaining budget.
            SolvedMelds full = MeldSolver.Best(test, null, null, 0, 0, preferCoverage: true);
            int ra = full == null ? 0 : full.CardCount;

            int gain = 0;
            // Finish: the solver melds the whole hand with the required runs.
            if (!descended && ra >= c.Rest.Count && MeldSolver.Best(test, null, null, _s.Config.MinDescentRuns, 0, preferCoverage: true) != null)
                gain = GainFinish;
            // Descend: D2 plus the card must reach the descent.
            if (gain == 0 && !descended && !_chase && ra >= 8 && c.D2 + DescentReach >= _s.RequiredDescent
                && MeldSolver.Best(test, id, FenverelRules.TwinsIn(c.Rest, id),
                    _s.Config.MinDescentRuns, _s.RequiredDescent, preferCoverage: false) != null)
                gain = GainDescent;
            if (gain == 0)
            {
                // The leap over the current solution: a whole new group at least.
                int leap = ra - rb;
                if (leap >= 3) gain = GainMeld;
                else if (leap >= 1) gain = GainGrow;
                else if (descended && Extendable(id)) gain = 6;
            }
            sum += (long)w * gain;
        }
        return _view.UnseenTotal == 0 ? 0 : (int)(sum * 1000 / _view.UnseenTotal);
    }

    /// <summary>Best result of joining one drawn face against a layout: extend a layout group,
    /// or combine it with two or three dead cards that share its suit or rank into a fresh
    /// meld.</summary>
    private static Join JoinOf(SolvedMelds sol, List<int> dead, int fid)
    {
        var j = new Join();
        if (sol != null)
            foreach (IReadOnlyList<int> g in sol.Groups)
            {
                MeldShape sh = MeldRules.Classify(g);
                if (sh == null) continue;
                MeldShape ext = MeldRules.Extend(new Meld(-1, sh.Kind, sh.Cards, 0), fid);
                // A layout extension counts as one card with its value gain and adds no run.
                if (ext != null) j.Offer(1, ext.Value - sh.Value, 0);
            }

        var fit = new List<int>();
        // Only dead cards sharing the drawn card's suit or rank can form a fresh set or run with
        // it.
        foreach (int k in dead)
            if (Kc.Suit(k) == Kc.Suit(fid) || Kc.Rank(k) == Kc.Rank(fid)) fit.Add(k);
        for (int a = 0; a < fit.Count; a++)
            for (int b = a + 1; b < fit.Count; b++)
            {
                MeldShape sh = MeldRules.Classify(new[] { fit[a], fit[b], fid });
                if (sh == null) continue;
                j.Offer(3, sh.Value, sh.Kind == MeldKind.Run ? 1 : 0);
                // A four-card meld is tried only on top of a pair that already classifies with the
                // drawn card; because Offer prefers more cards, four beats three and three beats
                // an extension.
                for (int c = b + 1; c < fit.Count; c++)
                {
                    MeldShape sh4 = MeldRules.Classify(new[] { fit[a], fit[b], fit[c], fid });
                    if (sh4 != null) j.Offer(4, sh4.Value, sh4.Kind == MeldKind.Run ? 1 : 0);
                }
            }
        return j;
    }

    /// <summary>Faces that could join the evaluated shape, at most <paramref name="limit"/>,
    /// in discovery order.</summary>
    private List<int> Faces(Cand c, int limit)
    {
        var mark = new bool[52];
        var output = new List<int>();
        void add(int f)
        {
            if (output.Count >= limit || mark[f]) return;
            mark[f] = true;
            output.Add(f);
        }

        Suit[] suits = { Suit.Spade, Suit.Heart, Suit.Diamond, Suit.Club };
        int[] steps = { -1, 1, -2, 2 };
        // Faces are added dead-card neighbours first, then layout completions, so when the limit
        // is hit, run ends and set fills are the ones dropped.
        foreach (int k in c.Dead)
        {
            Suit s = Kc.Suit(k);
            int r = Kc.Rank(k);
            foreach (Suit x in suits) if (x != s) add(BotView.Face(x, r));
            foreach (int st in steps)
            {
                int nr = r + st;
                if (nr >= 1 && nr <= 13) add(BotView.Face(s, nr));
            }
            // A queen or king can reach a high ace, and an ace can reach the king and queen.
            if (r == 13 || r == 12) add(BotView.Face(s, 1));
            if (r == 1) { add(BotView.Face(s, 13)); add(BotView.Face(s, 12)); }
        }
        if (c.Sol != null)
            foreach (IReadOnlyList<int> g in c.Sol.Groups)
            {
                MeldShape sh = MeldRules.Classify(g);
                if (sh == null) continue;
                int firstC = sh.Cards[0], lastC = sh.Cards[^1];
                if (sh.Kind == MeldKind.Set)
                {
                    if (g.Count == 3)
                    {
                        int r = Kc.Rank(firstC);
                        foreach (Suit x in suits)
                        {
                            bool used = false;
                            foreach (int k in g) if (Kc.Suit(k) == x) used = true;
                            if (!used) add(BotView.Face(x, r));
                        }
                    }
                }
                else
                {
                    Suit s = Kc.Suit(firstC);
                    int r0 = Kc.Rank(firstC);
                    // A run ending in an ace has its end taken as 14, so nothing is added above
                    // it.
                    int re = Kc.Rank(lastC) == 1 ? 14 : Kc.Rank(lastC);
                    if (r0 > 1) add(BotView.Face(s, r0 - 1));
                    if (re < 13) add(BotView.Face(s, re + 1));
                    // A run that reaches the king, and does not start with an ace, can take a high
                    // ace; a run starting at 2 can take a low ace.
                    if (re == 13 && r0 != 1) add(BotView.Face(s, 1));
                    if (r0 == 2) add(BotView.Face(s, 1));
                }
            }
        return output;
    }
}
