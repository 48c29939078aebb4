/*
 * Holds every table, timing and scoring setting of a match as one immutable value. The constructor
 * fills each nullable argument left null with a default that is doubled when teams is set, so team
 * and solo configs differ in all those amounts unless they are given explicitly. Derived
 * properties work out deck count, card totals, team membership and partners from the stored seat
 * count. The tier lookups pick the credit, penalty or multiplier for a hand tier. Equality and
 * hashing both go through one flattened array of all settings, so the two always agree.
 */
namespace Fenverel.Domain
{
    using System;

    public sealed class FenverelConfig : IEquatable<FenverelConfig>
    {
        /// <summary>
        /// Left null when no deck count was passed, so DeckCount keeps following the seat count
        /// instead of a fixed number.
        /// </summary>
        private readonly int? _decks;

        /// <summary>
        /// Fixed values shared by every config; being static, they play no part in equality or
        /// hashing.
        /// </summary>
        public const int KashoSeconds = 10;

        public const int ReturnedTakeThrowSeconds = 5;

        public const int KashoMinPairs = 4;

        public const int GreedSeconds = 10;

        public const int AnnounceSeconds = 3;

        public const int ResultSeconds = 10;

        public const int DefaultTurnSeconds = 45;

        /// <summary>
        /// Lower and upper bounds used by IsTurnSeconds, both inclusive.
        /// </summary>
        public const int MinTurnSeconds = 10;

        public const int MaxTurnSeconds = 120;

        public const int ClockWarnSeconds = 5;

        public const int FinalRoundGuideSeconds = 12;

        public FenverelConfig(
            int seatCount = 4,
            int? deckCount = null,
            int handSize = 14,
            int? dealerExtraCards = null,
            int rounds = 5,
            int minDescentPoints = 85,
            int minDescentRuns = 2,
            int descentOutbid = 1,
            bool descentNeedsTakenCard = true,
            int minHandToTakeAfterDescent = 3,
            int neverDescendedPenalty = 200,
            int? goOutCredit = null,
            int handMultiplier = 2,
            int? kanCredit = null,
            int kanNeverDescendedPenalty = 100,
            int? handColorCredit = null,
            int handColorNeverDescendedPenalty = 400,
            int? handColorMultiplier = null,
            int? handSuitCredit = null,
            int handSuitNeverDescendedPenalty = 800,
            int? handSuitMultiplier = null,
            int? shofohPlainCredit = null,
            int shofohPlainNeverDescendedPenalty = 200,
            int? shofohColorCredit = null,
            int shofohColorNeverDescendedPenalty = 400,
            int? shofohSuitCredit = null,
            int shofohSuitNeverDescendedPenalty = 800,
            int? layoffableCardPenalty = null,
            int? usedRightCardPenalty = null,
            int? bothPenaltiesCombined = null,
            int? greedPlainBonus = null,
            int? greedColorBonus = null,
            int? greedSuitBonus = null,
            bool teams = false,
            int turnDurationSeconds = 15,
            int reconnectGraceSeconds = 45,
            bool kasho = false)
        {
            // Values are stored as given; the constructor does not call IsTurnSeconds or check any
            // other range.
            this.SeatCount = seatCount;
            // Kept raw so that a null keeps DeckCount tied to SeatCount, rather than fixing the
            // seat-derived value at construction.
            this._decks = deckCount;
            this.HandSize = handSize;
            // With teams set and no value given, the dealer gets no extra card; in solo play the
            // dealer gets one.
            this.DealerExtraCards = dealerExtraCards ?? (teams ? 0 : 1);
            this.Rounds = rounds;
            this.MinDescentPoints = minDescentPoints;
            this.MinDescentRuns = minDescentRuns;
            this.DescentOutbid = descentOutbid;
            this.DescentNeedsTakenCard = descentNeedsTakenCard;
            this.MinHandToTakeAfterDescent = minHandToTakeAfterDescent;
            this.NeverDescendedPenalty = neverDescendedPenalty;
            // Every team default from here on is exactly twice its solo default, for example 120
            // against 60 here.
            this.GoOutCredit = goOutCredit ?? (teams ? 120 : 60);
            this.HandMultiplier = handMultiplier;
            this.KanCredit = kanCredit ?? (teams ? 60 : 30);
            this.KanNeverDescendedPenalty = kanNeverDescendedPenalty;
            this.HandColorCredit = handColorCredit ?? (teams ? 240 : 120);
            this.HandColorNeverDescendedPenalty = handColorNeverDescendedPenalty;
            // Multiplier defaults double too: 8 against 4 for Color, and 16 against 8 for Suit.
            this.HandColorMultiplier = handColorMultiplier ?? (teams ? 8 : 4);
            this.HandSuitCredit = handSuitCredit ?? (teams ? 480 : 240);
            this.HandSuitNeverDescendedPenalty = handSuitNeverDescendedPenalty;
            this.HandSuitMultiplier = handSuitMultiplier ?? (teams ? 16 : 8);
            this.ShofohPlainCredit = shofohPlainCredit ?? (teams ? 40 : 20);
            this.ShofohPlainNeverDescendedPenalty = shofohPlainNeverDescendedPenalty;
            this.ShofohColorCredit = shofohColorCredit ?? (teams ? 80 : 40);
            this.ShofohColorNeverDescendedPenalty = shofohColorNeverDescendedPenalty;
            this.ShofohSuitCredit = shofohSuitCredit ?? (teams ? 160 : 80);
            this.ShofohSuitNeverDescendedPenalty = shofohSuitNeverDescendedPenalty;
            this.LayoffableCardPenalty = layoffableCardPenalty ?? (teams ? 50 : 25);
            this.UsedRightCardPenalty = usedRightCardPenalty ?? (teams ? 50 : 25);
            this.BothPenaltiesCombined = bothPenaltiesCombined ?? (teams ? 100 : 50);
            this.GreedPlainBonus = greedPlainBonus ?? (teams ? 100 : 50);
            this.GreedColorBonus = greedColorBonus ?? (teams ? 200 : 100);
            this.GreedSuitBonus = greedSuitBonus ?? (teams ? 400 : 200);
            this.Teams = teams;
            this.TurnDurationSeconds = turnDurationSeconds;
            this.ReconnectGraceSeconds = reconnectGraceSeconds;
            this.Kasho = kasho;
        }

        public int SeatCount { get; }

        public int HandSize { get; }

        public int DealerExtraCards { get; }

        public int Rounds { get; }

        public int MinDescentPoints { get; }

        public int MinDescentRuns { get; }

        public int DescentOutbid { get; }

        public bool DescentNeedsTakenCard { get; }

        public int MinHandToTakeAfterDescent { get; }

        public int NeverDescendedPenalty { get; }

        public int GoOutCredit { get; }

        public int HandMultiplier { get; }

        public int KanCredit { get; }

        public int KanNeverDescendedPenalty { get; }

        public int HandColorCredit { get; }

        public int HandColorNeverDescendedPenalty { get; }

        public int HandColorMultiplier { get; }

        public int HandSuitCredit { get; }

        public int HandSuitNeverDescendedPenalty { get; }

        public int HandSuitMultiplier { get; }

        public int ShofohPlainCredit { get; }

        public int ShofohPlainNeverDescendedPenalty { get; }

        public int ShofohColorCredit { get; }

        public int ShofohColorNeverDescendedPenalty { get; }

        public int ShofohSuitCredit { get; }

        public int ShofohSuitNeverDescendedPenalty { get; }

        public int LayoffableCardPenalty { get; }

        public int UsedRightCardPenalty { get; }

        public int BothPenaltiesCombined { get; }

        public int GreedPlainBonus { get; }

        public int GreedColorBonus { get; }

        public int GreedSuitBonus { get; }

        public bool Teams { get; }

        public int TurnDurationSeconds { get; }

        public int ReconnectGraceSeconds { get; }

        public bool Kasho { get; }

        /// <summary>
        /// Inclusive at both ends: 10 and 120 pass, while 9 and 121 fail.
        /// </summary>
        public static bool IsTurnSeconds(int seconds)
        {
            return seconds >= MinTurnSeconds && seconds <= MaxTurnSeconds;
        }

        /// <summary>
        /// Color and Plain each map to their own amount, and Plain uses GoOutCredit. Any other
        /// tier, including a value not named in the switch, falls through to the Suit amount.
        /// </summary>
        public int HandCredit(HandTier t)
        {
            switch (t)
            {
                case HandTier.Color:
                    return this.HandColorCredit;
                case HandTier.Plain:
                    return this.GoOutCredit;
            }
            return this.HandSuitCredit;
        }

        /// <summary>
        /// Same tier mapping as HandCredit; Plain uses the general NeverDescendedPenalty.
        /// </summary>
        public int HandNeverDescendedPenalty(HandTier t)
        {
            switch (t)
            {
                case HandTier.Color:
                    return this.HandColorNeverDescendedPenalty;
                case HandTier.Plain:
                    return this.NeverDescendedPenalty;
            }
            return this.HandSuitNeverDescendedPenalty;
        }

        /// <summary>
        /// Plain uses HandMultiplier, so the solo defaults give 2 for Plain, 4 for Color and 8 for
        /// any other tier.
        /// </summary>
        public int HandLeftoverMultiplier(HandTier t)
        {
            switch (t)
            {
                case HandTier.Color:
                    return this.HandColorMultiplier;
                case HandTier.Plain:
                    return this.HandMultiplier;
            }
            return this.HandSuitMultiplier;
        }

        /// <summary>
        /// Same mapping as HandCredit, so unmatched tiers also fall through to the Suit amount.
        /// </summary>
        public int ShofohCredit(HandTier t)
        {
            switch (t)
            {
                case HandTier.Color:
                    return this.ShofohColorCredit;
                case HandTier.Plain:
                    return this.ShofohPlainCredit;
            }
            return this.ShofohSuitCredit;
        }

        public int ShofohNeverDescendedPenalty(HandTier t)
        {
            switch (t)
            {
                case HandTier.Color:
                    return this.ShofohColorNeverDescendedPenalty;
                case HandTier.Plain:
                    return this.ShofohPlainNeverDescendedPenalty;
            }
            return this.ShofohSuitNeverDescendedPenalty;
        }

        /// <summary>
        /// Solo defaults are 50, 100 and 200 for Plain, Color and any other tier; team defaults are
        /// twice these.
        /// </summary>
        public int GreedBonus(HandTier t)
        {
            switch (t)
            {
                case HandTier.Color:
                    return this.GreedColorBonus;
                case HandTier.Plain:
                    return this.GreedPlainBonus;
            }
            return this.GreedSuitBonus;
        }

        /// <summary>
        /// Three seats or fewer always use two decks. From four seats on there is one deck fewer
        /// than seats, so 4 seats give 3 decks and 6 seats give 5.
        /// </summary>
        public static int DecksForSeats(int seatCount)
        {
            return seatCount <= 3 ? 2 : seatCount - 1;
        }

        /// <summary>
        /// An explicit deck count wins; otherwise it is recomputed from SeatCount on every read.
        /// </summary>
        public int DeckCount => this._decks ?? DecksForSeats(this.SeatCount);

        public int CardCount => this.DeckCount * 52;

        public int DealerHandSize => this.HandSize + this.DealerExtraCards;

        /// <summary>
        /// Cards left after one hand per seat plus the dealer's extras. With 4 seats, 3 decks,
        /// 14-card hands and 1 extra card this is 156 - 56 - 1 = 99.
        /// </summary>
        public int StockAfterDeal =>
            this.CardCount - (this.SeatCount * this.HandSize) - this.DealerExtraCards;

        /// <summary>
        /// In team play, seats alternate between teams. With 4 seats TeamCount is 2, so seats 0 and
        /// 2 form team 0 and seats 1 and 3 form team 1. In solo play each seat is its own team.
        /// </summary>
        public int TeamOf(int seat)
        {
            return this.Teams ? seat % this.TeamCount : seat;
        }

        /// <summary>
        /// In team play, integer division rounds an odd seat count down.
        /// </summary>
        public int TeamCount => this.Teams ? this.SeatCount / 2 : this.SeatCount;

        /// <summary>
        /// A partner sits half the table away. With 6 seats, seat 1's partner is 4, and seat 4's
        /// partner wraps back to 1. Null outside team play.
        /// </summary>
        public int? PartnerOf(int seat)
        {
            return this.Teams ? (int?)((seat + (this.SeatCount / 2)) % this.SeatCount) : null;
        }

        /// <summary>
        /// Always allowed in solo play; in team play only with at least three teams, which means
        /// six or more seats.
        /// </summary>
        public bool ShofohAllowed => !this.Teams || this.TeamCount >= 3;

        /// <summary>
        /// Flattens every instance setting into one array in a fixed order, with booleans as 1 or
        /// 0. DeckCount is already resolved here, so a config built with a null deckCount equals
        /// one given that same number explicitly. A setting left out of this array is ignored by
        /// both equality and hashing.
        /// </summary>
        private int[] Props()
        {
            return new[]
            {
                this.SeatCount,
                this.DeckCount,
                this.HandSize,
                this.DealerExtraCards,
                this.Rounds,
                this.MinDescentPoints,
                this.MinDescentRuns,
                this.DescentOutbid,
                this.DescentNeedsTakenCard ? 1 : 0,
                this.MinHandToTakeAfterDescent,
                this.NeverDescendedPenalty,
                this.GoOutCredit,
                this.HandMultiplier,
                this.KanCredit,
                this.KanNeverDescendedPenalty,
                this.HandColorCredit,
                this.HandColorNeverDescendedPenalty,
                this.HandColorMultiplier,
                this.HandSuitCredit,
                this.HandSuitNeverDescendedPenalty,
                this.HandSuitMultiplier,
                this.ShofohPlainCredit,
                this.ShofohPlainNeverDescendedPenalty,
                this.ShofohColorCredit,
                this.ShofohColorNeverDescendedPenalty,
                this.ShofohSuitCredit,
                this.ShofohSuitNeverDescendedPenalty,
                this.LayoffableCardPenalty,
                this.UsedRightCardPenalty,
                this.BothPenaltiesCombined,
                this.GreedPlainBonus,
                this.GreedColorBonus,
                this.GreedSuitBonus,
                this.Teams ? 1 : 0,
                this.TurnDurationSeconds,
                this.ReconnectGraceSeconds,
                this.Kasho ? 1 : 0,
            };
        }

        /// <summary>
        /// A null other compares unequal; otherwise the two flattened arrays are compared through
        /// Lists.Eq.
        /// </summary>
        public bool Equals(FenverelConfig other)
        {
            return other != null && Lists.Eq(this.Props(), other.Props());
        }

        public override bool Equals(object obj)
        {
            return this.Equals(obj as FenverelConfig);
        }

        /// <summary>
        /// Hashes the same array that Equals compares, so equal configs get equal hashes.
        /// </summary>
        public override int GetHashCode()
        {
            return Lists.Hash(this.Props());
        }
    }
}
