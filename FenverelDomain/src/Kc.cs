/*
 * Maps card ids to rank, suit, copy and point value across six decks, and builds the final-round
 * guide from everyone's scores. FinalRoundGuide.Build ranks the asker. It then turns each of the
 * asker's seven endings and each of four rival endings into a GuideWay, whose verdict is certain,
 * conditional on listed GuideCondition values, or not enough. Costs come from FenverelConfig through
 * Credit, Never and Mult, chosen by ending and tier.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Fenverel.Domain
{
    /// <summary>
    /// The card-math helpers.
    /// </summary>
    public static class Kc
    {
        public const int DeckSize = 4 * 13;   // 52
        public const int CardCount = 6 * DeckSize;   // 312
        public const int AceValue = 10;
        public const int AceLowRunValue = 1;
        public const int AceLowRunMinLength = 4;

        /// <summary>
        /// Ids are laid out as copy * DeckSize + suit * 13 + (rank - 1). Example: id 70 gives copy
        /// 1, then 70 % 52 = 18, suit 18 / 13 = 1 and rank 18 % 13 + 1 = 6; Make(suit 1, 6, 1)
        /// gives 52 + 13 + 5 = 70 back.
        /// </summary>
        public static int Rank(int id) => id % 13 + 1;
        public static Suit Suit(int id) => (Suit)(id % DeckSize / 13);
        public static int Copy(int id) => id / DeckSize;
        /// <summary>
        /// Nothing is checked, so rank 14 lands on rank 1 of the next suit.
        /// </summary>
        public static int Make(Suit suit, int rank, int copy = 0) =>
            copy * DeckSize + (int)suit * 13 + (rank - 1);

        // Ace 10, 2–9 face value, 10–K = 10.
        public static int Value(int id)
        {
            // Ranks 10 to 13 fall through to the last line, so every card is worth 2 to 10.
            int r = Rank(id);
            if (r == 1) return AceValue;
            if (r < 10) return r;
            return AceValue;
        }

        /// <summary>
        /// Ids 52 apart are the same card in another copy, such as 18 and 70; an id is never its
        /// own twin.
        /// </summary>
        public static bool Twins(int a, int b) => a != b && a % DeckSize == b % DeckSize;

        public static int Total(IEnumerable<int> ids)
        {
            int t = 0;
            foreach (int c in ids) t += Value(c);
            return t;
        }
        /// <summary>
        /// Chosen over the IEnumerable overload for arrays and lists. An empty input totals 0 in
        /// both overloads.
        /// </summary>
        public static int Total(IReadOnlyList<int> ids)
        {
            int t = 0;
            for (int i = 0; i < ids.Count; i++) t += Value(ids[i]);
            return t;
        }

        /// <summary>
        /// Digits use the invariant culture, so the label never depends on the machine's locale.
        /// </summary>
        public static string RankLabel(int id) => Rank(id) switch
        {
            1 => "A",
            11 => "J",
            12 => "Q",
            13 => "K",
            _ => Rank(id).ToString(CultureInfo.InvariantCulture),
        };
    }

    public static class GuideEndingX
    {
        public static bool IsShofoh(this GuideEnding e) =>
            e == GuideEnding.Shofoh || e == GuideEnding.ShofohColor || e == GuideEnding.ShofohSuit;

        /// <summary>
        /// Kan, plain Hand and plain Shofoh all map to HandTier.Plain.
        /// </summary>
        public static HandTier Tier(this GuideEnding e) => e switch
        {
            GuideEnding.HandColor or GuideEnding.ShofohColor => HandTier.Color,
            GuideEnding.HandSuit or GuideEnding.ShofohSuit => HandTier.Suit,
            _ => HandTier.Plain,
        };
    }

    /// <summary>
    /// A condition a guide way depends on. Equality is value-based.
    /// </summary>
    public abstract class GuideCondition : IEquatable<GuideCondition>
    {
        /// <summary>
        /// Two conditions are equal only when their runtime types match and these arrays match
        /// through Lists.Eq; the hash mixes the same two parts.
        /// </summary>
        protected abstract int[] Props { get; }
        public bool Equals(GuideCondition other) =>
            other != null && other.GetType() == GetType() &&
            Lists.Eq(Props, other.Props);
        public override bool Equals(object obj) => Equals(obj as GuideCondition);
        public override int GetHashCode() => GetType().GetHashCode() * 31 + Lists.Hash(Props);
        public override string ToString() => GetType().Name +
            "(" + string.Join(", ", Props) + ")";
    }
    public sealed class RivalStaysHigh : GuideCondition
    {
        public int Seat { get; }
        /// <summary>Unbounded when <c>null</c>.</summary>
        public int? LeftAtLeast { get; }
        public RivalStaysHigh(int seat, int? leftAtLeast) { Seat = seat; LeftAtLeast = leftAtLeast; }
        /// <summary>
        /// A null bound is stored as int.MinValue, so it equals an explicit int.MinValue bound.
        /// </summary>
        protected override int[] Props => new[] { Seat, LeftAtLeast ?? int.MinValue };
    }
    public sealed class RivalDoesNotClose : GuideCondition
    {
        public int Seat { get; }
        public RivalDoesNotClose(int seat) { Seat = seat; }
        protected override int[] Props => new[] { Seat };
    }
    public sealed class RivalIsNotTheWinner : GuideCondition
    {
        public int Seat { get; }
        public RivalIsNotTheWinner(int seat) { Seat = seat; }
        protected override int[] Props => new[] { Seat };
    }
    public sealed class NobodyDescendsFirst : GuideCondition
    {
        protected override int[] Props => Array.Empty<int>();
    }

    /// <summary>
    /// MyTotal and PenaltyRoom are set for the asker's own endings, and EvenWithoutDescent and
    /// MaxLeft for replies to rivals; Conditions is never null.
    /// </summary>
    public sealed class GuideWay : IEquatable<GuideWay>
    {
        public GuideEnding Ending { get; }
        /// <summary>True when it is the asker's own ending.</summary>
        public bool Mine { get; }
        public GuideVerdict Verdict { get; }
        public IReadOnlyList<GuideCondition> Conditions { get; }
        public int MyTotal { get; }
        public int PenaltyRoom { get; }
        public bool EvenWithoutDescent { get; }
        public int? MaxLeft { get; }

        public GuideWay(GuideEnding ending, bool mine, GuideVerdict verdict,
            IReadOnlyList<GuideCondition> conditions = null,
            int myTotal = 0, int penaltyRoom = 0, bool evenWithoutDescent = false,
            int? maxLeft = null)
        {
            Ending = ending; Mine = mine; Verdict = verdict;
            Conditions = conditions ?? Array.Empty<GuideCondition>();
            MyTotal = myTotal; PenaltyRoom = penaltyRoom;
            EvenWithoutDescent = evenWithoutDescent;
            MaxLeft = maxLeft;
        }

        public bool Equals(GuideWay o) => o != null && Ending == o.Ending && Mine == o.Mine &&
            Verdict == o.Verdict && Lists.Eq(Conditions, o.Conditions) &&
            MyTotal == o.MyTotal && PenaltyRoom == o.PenaltyRoom &&
            EvenWithoutDescent == o.EvenWithoutDescent && MaxLeft == o.MaxLeft;
        public override bool Equals(object obj) => Equals(obj as GuideWay);
        public override int GetHashCode() => ((int)Ending * 31 + (int)Verdict) * 31 + MyTotal;
    }

    public sealed class FinalRoundGuide : IEquatable<FinalRoundGuide>
    {
        /// <summary>
        /// A rival reply that leaves fewer than MinLeft steps counts as beating the asker;
        /// RivalStaysHigh bounds above MaxNamedLeft become null.
        /// </summary>
        private const int MinLeft = 2;
        private const int MaxNamedLeft = 140;

        private static readonly GuideEnding[] TheirEndings =
            { GuideEnding.Kan, GuideEnding.Hand, GuideEnding.HandColor, GuideEnding.HandSuit };

        public int Seat { get; }
        /// <summary>Everyone's score.</summary>
        public IReadOnlyList<int> Totals { get; }
        public int Place { get; }
        public IReadOnlyList<GuideWay> Ways { get; }

        public FinalRoundGuide(int seat, IReadOnlyList<int> totals, int place, IReadOnlyList<GuideWay> ways)
        { Seat = seat; Totals = totals; Place = place; Ways = ways; }

        /// <summary>Every way worth saying. <c>totals</c> is every player's score and must hold <c>seat</c>'s.</summary>
        public static FinalRoundGuide Build(FenverelConfig cfg, IReadOnlyList<int> totals, int seat)
        {
            var rivals = new List<int>();
            for (int i = 0; i < totals.Count; i++) if (i != seat) rivals.Add(i);

            int mine = totals[seat];
            // Place is 1 plus the count of strictly lower totals, so ties share a place: totals
            // {50, 30, 50, 70} give both seat 0 and seat 2 place 2.
            int place = 1;
            for (int i = 0; i < totals.Count; i++) if (totals[i] < mine) place++;

            // Ways always holds eleven entries: the asker's seven endings in enum order, then the
            // four endings in TheirEndings order.
            var ways = new List<GuideWay>();

            // The asker's own ends.
            for (var e = GuideEnding.Kan; e <= GuideEnding.ShofohSuit; e++)
                ways.Add(MineWay(cfg, totals, seat, rivals, e));

            // In reply to each rival, by the kind each would make.
            foreach (GuideEnding e in TheirEndings)
                ways.Add(TheirsWay(cfg, totals, seat, rivals, e));

            return new FinalRoundGuide(seat, Lists.Copy(totals), place, ways);
        }

        // ---- mine -------------------------------------------------------

        static int Credit(FenverelConfig cfg, GuideEnding e) =>
            e == GuideEnding.Kan ? cfg.KanCredit :
            (e == GuideEnding.Hand || e == GuideEnding.HandColor || e == GuideEnding.HandSuit)
                ? cfg.HandCredit(e.Tier()) : cfg.ShofohCredit(e.Tier());

        /// <summary>
        /// Like Credit, picks the Kan value for Kan, the Hand value by tier for the three Hand
        /// endings, or the Shofoh value by tier otherwise.
        /// </summary>
        static int Never(FenverelConfig cfg, GuideEnding e) =>
            e == GuideEnding.Kan ? cfg.KanNeverDescendedPenalty :
            (e == GuideEnding.Hand || e == GuideEnding.HandColor || e == GuideEnding.HandSuit)
                ? cfg.HandNeverDescendedPenalty(e.Tier()) : cfg.ShofohNeverDescendedPenalty(e.Tier());

        /// <summary>
        /// Only non-Shofoh endings reach this.
        /// </summary>
        static int Mult(FenverelConfig cfg, GuideEnding e) =>
            e == GuideEnding.Kan ? 1 : cfg.HandLeftoverMultiplier(e.Tier());

        /// <summary>
        /// mine is the asker's total after the credit. room is the smallest margin left against any
        /// rival and starts at 1 &lt;&lt; 30 as no limit yet; closed turns false once a rival
        /// cannot be held off.
        /// </summary>
        static GuideWay MineWay(FenverelConfig cfg, IReadOnlyList<int> t, int seat,
            List<int> rivals, GuideEnding e)
        {
            int mine = t[seat] - Credit(cfg, e);
            var conds = new List<GuideCondition>();
            bool closed = true;
            int room = 1 << 30;
            bool shofoh = e.IsShofoh();

            // A rival more than swing above mine only narrows room, and one whose total plus never
            // still exceeds mine adds RivalDoesNotClose. Any other rival makes the way NotEnough.
            if (shofoh)
            {
                conds.Add(new NobodyDescendsFirst());
                int swing = 2 * Credit(cfg, e), never = Never(cfg, e);
                foreach (int o in rivals)
                {
                    if (mine < t[o] - swing) room = Math.Min(room, t[o] - swing - mine - 1);   // already ahead
                    else if (mine < t[o] + never)
                    {
                        conds.Add(new RivalDoesNotClose(o));
                        room = Math.Min(room, t[o] + never - mine - 1);
                    }
                    else closed = false;
                }
            }
            else
            {
                int m = Mult(cfg, e);
                int ahead = 2 * m, never = Never(cfg, e);
                foreach (int o in rivals)
                {
                    if (mine < t[o] + ahead) room = Math.Min(room, t[o] + ahead - mine - 1);
                    else if (mine < t[o] + never)
                    {
                        // upTo is the least count with t[o] + upTo * m above mine. Example: with m
                        // = 2, t[o] = 100 and mine = 105, 105 is not below 104, so upTo = ceil(6 /
                        // 2) = 3 because 106 > 105, and room = 0.
                        int upTo = (int)Math.Ceiling((double)(mine - t[o] + 1) / m);   // tightest that still holds
                        conds.Add(new RivalStaysHigh(o, upTo > MaxNamedLeft ? null : (int?)upTo));
                        room = Math.Min(room, t[o] + upTo * m - mine - 1);
                    }
                    else closed = false;
                }
            }

            // A list holding only NobodyDescendsFirst, as a Shofoh with no rival conditions has,
            // still counts as Certain.
            bool onlyShofoh = true;
            foreach (var c in conds) if (!(c is NobodyDescendsFirst)) { onlyShofoh = false; break; }

            // NotEnough drops the conditions and the room. Otherwise room is clamped at 0, and it
            // stays 1 << 30 when there are no rivals.
            return new GuideWay(e, true,
                !closed ? GuideVerdict.NotEnough : (onlyShofoh ? GuideVerdict.Certain : GuideVerdict.Conditional),
                !closed ? Array.Empty<GuideCondition>() : conds,
                mine, closed ? Math.Max(0, room) : 0);
        }

        // ---- theirs -----------------------------------------------------

        static GuideWay TheirsWay(FenverelConfig cfg, IReadOnlyList<int> t, int seat,
            List<int> rivals, GuideEnding e)
        {
            int credit = Credit(cfg, e), mult = Mult(cfg, e);
            // Bound is who's total less credit, lowered to any other rival's total plus 2 * mult
            // when that is smaller.
            int Bound(int who)
            {
                int b = t[who] - credit;
                foreach (int o in rivals) if (o != who) b = Math.Min(b, t[o] + 2 * mult);
                return b;
            }

            int never = Never(cfg, e);
            int mine = t[seat];
            var beat = new List<int>();
            int? upTo = null;
            bool closed = true;

            foreach (int o in rivals)
            {
                int bound = Bound(o);
                // Counts the whole mult steps below bound; a gap under two steps, or a negative
                // gap, counts as beaten. Example with credit 10, mult 1, totals {40, 60, 80} and
                // seat 0: Bound(1) = min(50, 82) = 50, so more = 9; Bound(2) = min(70, 62) = 62,
                // so more = 21; upTo ends at 9.
                int more = (bound - 1 - mine) / mult;
                if (mine + never >= bound) closed = false;
                if (more < MinLeft) { beat.Add(o); continue; }
                upTo = upTo.HasValue ? Math.Min(upTo.Value, more) : more;
            }

            // A table with no rivals at all also ends here, as NotEnough.
            if (beat.Count == rivals.Count)
                return new GuideWay(e, false, GuideVerdict.NotEnough);

            var cs = new List<GuideCondition>();
            foreach (int o in beat) cs.Add(new RivalIsNotTheWinner(o));

            // maxLeft is never null here, since at least one rival was not beaten.
            return new GuideWay(e, false,
                beat.Count == 0 ? GuideVerdict.Certain : GuideVerdict.Conditional, cs,
                evenWithoutDescent: closed && beat.Count == 0,
                maxLeft: upTo);
        }

        /// <summary>
        /// Certain ways come before Conditional ones, each group kept in Ways order; NotEnough ways
        /// are left out, and a new list is built on every read.
        /// </summary>
        public IReadOnlyList<GuideWay> Open
        {
            get
            {
                var list = new List<GuideWay>();
                foreach (GuideVerdict v in new[] { GuideVerdict.Certain, GuideVerdict.Conditional })
                    foreach (GuideWay w in Ways) if (w.Verdict == v) list.Add(w);
                return list;
            }
        }

        public bool Equals(FinalRoundGuide o) => o != null && Seat == o.Seat && Place == o.Place &&
            Lists.Eq(Totals, o.Totals) && Lists.Eq(Ways, o.Ways);
        public override bool Equals(object obj) => Equals(obj as FinalRoundGuide);
        public override int GetHashCode() => Seat * 31 + Place + Lists.Hash(Totals);
    }
}
