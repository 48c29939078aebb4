/*
 * Holds one immutable game snapshot and answers rule questions from it. A change goes through
 * ToBuilder or With, which copy the current values into a mutable Builder; Build then passes the
 * builder to the constructor, which makes a new snapshot and leaves the old one as it was.
 * Per-seat lists such as Descended, DescentValues, Hands and KashoUsed are indexed by seat number.
 * The seat and team queries rely on Config for SeatCount, TeamOf and PartnerOf.
 */
using System;
using System.Collections.Generic;

namespace Fenverel.Domain {
  public sealed class FenverelState : IEquatable<FenverelState> {
    /// <summary>
    /// Mutable carrier for every column of a snapshot. Fields start at their default values, and
    /// Build checks only Config, so a caller must fill the per-seat lists that the queries index
    /// into.
    /// </summary>
    public sealed class Builder {
      // your original columns
      public FenverelConfig Config;
      public IReadOnlyList<long> RngWords;
      public IReadOnlyList<int> Stock;
      public IReadOnlyList<int> Discard;
      public int DiscardFromSeat;
      public IReadOnlyList<IReadOnlyList<int>> Hands;
      public IReadOnlyList<Meld> Melds;
      public int NextMeldId;
      public IReadOnlyList<IReadOnlyList<int>> Laid;
      public int CurrentSeat;
      public TurnPhase Phase;
      public int? PendingTake;
      public bool TookThisTurn;
      public int? TakenFrom;
      public IReadOnlyList<bool> RightCardCharged;
      public IReadOnlyList<bool> HasPlayed;
      public IReadOnlyList<bool> DescentLocked;
      public int? ShofohSeat;
      public HandTier? ShofohTier;
      public IReadOnlyList<bool> Descended;
      public bool DealerOwesThrow;
      public bool DiscardLocked;
      public IReadOnlyList<int> DescentValues;
      public bool DescendedThisTurn;
      public bool TakeReturned;
      public IReadOnlyList<int> Penalties;
      public int Round;
      public IReadOnlyList<int> RoundScores;
      public IReadOnlyList<int> Totals;

      // match columns
      public IReadOnlyList<IReadOnlyList<int>> RoundHistory;
      public IReadOnlyList<RoundSummary> RoundEndings;
      public int? RoundWinner;
      public RoundEnding? Ending;
      public HandTier EndingTier;
      public int? GreedTarget;
      public int GreedAmount;

      // blind-deal columns
      public int Dealer;
      public IReadOnlyList<int> DealerCards;
      public IReadOnlyList<IReadOnlyList<int>> DealerRedraws;
      public IReadOnlyList<int> Dealers;
      public int HandBeforeDraw;
      public IReadOnlyList<bool> KashoUsed;
      public int KashoDeal;

      // shared
      public int MoveIndex;
      public IReadOnlyList<FenverelEvent> Events;

      public FenverelState Build() {
        return new FenverelState(this);
      }
    }

    public FenverelConfig Config { get; }

    public IReadOnlyList<long> RngWords { get; }
    public IReadOnlyList<int> Stock { get; }
    public IReadOnlyList<int> Discard { get; }
    public int DiscardFromSeat { get; }
    public IReadOnlyList<IReadOnlyList<int>> Hands { get; }
    public IReadOnlyList<Meld> Melds { get; }
    public int NextMeldId { get; }

    public IReadOnlyList<IReadOnlyList<int>> Laid { get; }
    public int CurrentSeat { get; }
    public TurnPhase Phase { get; }
    public int? PendingTake { get; }
    public bool TookThisTurn { get; }
    public int? TakenFrom { get; }
    public IReadOnlyList<bool> RightCardCharged { get; }
    public IReadOnlyList<bool> HasPlayed { get; }
    public IReadOnlyList<bool> DescentLocked { get; }
    public int? ShofohSeat { get; }
    public HandTier? ShofohTier { get; }
    public IReadOnlyList<bool> Descended { get; }
    public bool DealerOwesThrow { get; }
    public bool DiscardLocked { get; }
    public IReadOnlyList<int> DescentValues { get; }
    public bool DescendedThisTurn { get; }
    public bool TakeReturned { get; }
    public IReadOnlyList<int> Penalties { get; }
    public int Round { get; }
    public IReadOnlyList<int> RoundScores { get; }
    public IReadOnlyList<int> Totals { get; }

    public IReadOnlyList<IReadOnlyList<int>> RoundHistory { get; }
    public IReadOnlyList<RoundSummary> RoundEndings { get; }
    public int? RoundWinner { get; }
    public RoundEnding? Ending { get; }
    public HandTier EndingTier { get; }
    public int? GreedTarget { get; }
    public int GreedAmount { get; }

    public int Dealer { get; }
    public IReadOnlyList<int> DealerCards { get; }
    public IReadOnlyList<IReadOnlyList<int>> DealerRedraws { get; }
    public IReadOnlyList<int> Dealers { get; }
    public int HandBeforeDraw { get; }
    public IReadOnlyList<bool> KashoUsed { get; }
    public int KashoDeal { get; }

    public int MoveIndex { get; }
    public IReadOnlyList<FenverelEvent> Events { get; }

    /// <summary>
    /// Only Config is required. The match and blind-deal lists and Events become empty lists when
    /// left null, while the original columns are stored exactly as given, null included.
    /// </summary>
    public FenverelState(Builder b) {
      Config = b.Config ?? throw new ArgumentNullException(nameof(b.Config));

      RngWords = b.RngWords;
      Stock = b.Stock;
      Discard = b.Discard;
      DiscardFromSeat = b.DiscardFromSeat;
      Hands = b.Hands;
      Melds = b.Melds;
      NextMeldId = b.NextMeldId;

      Laid = b.Laid;
      CurrentSeat = b.CurrentSeat;
      Phase = b.Phase;
      PendingTake = b.PendingTake;
      TookThisTurn = b.TookThisTurn;
      TakenFrom = b.TakenFrom;
      RightCardCharged = b.RightCardCharged;
      HasPlayed = b.HasPlayed;
      DescentLocked = b.DescentLocked;
      ShofohSeat = b.ShofohSeat;
      ShofohTier = b.ShofohTier;
      Descended = b.Descended;
      DealerOwesThrow = b.DealerOwesThrow;
      DiscardLocked = b.DiscardLocked;
      DescentValues = b.DescentValues;
      DescendedThisTurn = b.DescendedThisTurn;
      TakeReturned = b.TakeReturned;
      Penalties = b.Penalties;
      Round = b.Round;
      RoundScores = b.RoundScores;
      Totals = b.Totals;

      RoundHistory = b.RoundHistory ?? Lists.EmptyIntLists;
      RoundEndings = b.RoundEndings ?? new RoundSummary[0];
      RoundWinner = b.RoundWinner;
      Ending = b.Ending;
      EndingTier = b.EndingTier;
      GreedTarget = b.GreedTarget;
      GreedAmount = b.GreedAmount;

      Dealer = b.Dealer;
      DealerCards = b.DealerCards ?? Lists.EmptyInts;
      DealerRedraws = b.DealerRedraws ?? Lists.EmptyIntLists;
      Dealers = b.Dealers ?? Lists.EmptyInts;
      HandBeforeDraw = b.HandBeforeDraw;
      KashoUsed = b.KashoUsed ?? new bool[0];
      KashoDeal = b.KashoDeal;

      MoveIndex = b.MoveIndex;
      Events = b.Events ?? new FenverelEvent[0];
    }

    /// <summary>
    /// The builder receives the very list instances this snapshot holds; reassigning a builder
    /// field changes only the builder.
    /// </summary>
    public Builder ToBuilder() {
      return new Builder {
        Config = Config,
        RngWords = RngWords, Stock = Stock, Discard = Discard, DiscardFromSeat = DiscardFromSeat,
        Hands = Hands, Melds = Melds, NextMeldId = NextMeldId,
        Laid = Laid, CurrentSeat = CurrentSeat, Phase = Phase, PendingTake = PendingTake,
        TookThisTurn = TookThisTurn, TakenFrom = TakenFrom, RightCardCharged = RightCardCharged,
        HasPlayed = HasPlayed, DescentLocked = DescentLocked, ShofohSeat = ShofohSeat,
        ShofohTier = ShofohTier, Descended = Descended, DealerOwesThrow = DealerOwesThrow,
        DiscardLocked = DiscardLocked, DescentValues = DescentValues,
        DescendedThisTurn = DescendedThisTurn, TakeReturned = TakeReturned, Penalties = Penalties,
        Round = Round, RoundScores = RoundScores, Totals = Totals,
        RoundHistory = RoundHistory, RoundEndings = RoundEndings, RoundWinner = RoundWinner,
        Ending = Ending, EndingTier = EndingTier, GreedTarget = GreedTarget, GreedAmount = GreedAmount,
        Dealer = Dealer, DealerCards = DealerCards, DealerRedraws = DealerRedraws, Dealers = Dealers,
        HandBeforeDraw = HandBeforeDraw, KashoUsed = KashoUsed, KashoDeal = KashoDeal,
        MoveIndex = MoveIndex, Events = Events,
      };
    }

    /// <summary>
    /// Copies this snapshot into a builder, lets the caller change fields, then builds a new
    /// snapshot, for example s.With(b =&gt; b.Round = s.Round + 1); this instance keeps its values.
    /// </summary>
    public FenverelState With(Action<Builder> edit) {
      var b = ToBuilder();
      edit(b);
      return b.Build();
    }

    /// <summary>
    /// True only when the round ended by Hand. The two properties below also require the matching
    /// EndingTier, so a Suit tier on any other ending reads false.
    /// </summary>
    public bool HandWin => Ending == RoundEnding.Hand;
    public bool HandSuited => HandWin && EndingTier == HandTier.Suit;
    public bool HandColored => HandWin && EndingTier == HandTier.Color;

    /// <summary>
    /// A seat's place is one plus the number of seats with a strictly lower total, so the lowest
    /// total comes first and ties share a place. Example: Totals [10, 5, 10] give places [2, 1, 2],
    /// and no seat gets place 3.
    /// </summary>
    public IReadOnlyList<int> Places {
      get {
        var p = new int[Totals.Count];
        for (var i = 0; i < Totals.Count; i++) {
          var n = 1;
          for (var j = 0; j < Totals.Count; j++) {
            if (Totals[j] < Totals[i]) n++;
          }

          p[i] = n;
        }

        return p;
      }
    }

    public bool SettleThrowDue => DealerOwesThrow && CurrentSeat == Dealer;

    /// <summary>
    /// Requires a nonempty Discard, since it reads index Count - 1.
    /// </summary>
    public int TopDiscard => Discard[Discard.Count - 1];

    public IReadOnlyList<int> GreedTargets {
      get {
        var winner = RoundWinner;
        var tunnel = ShofohSeat;
        var t = new List<int>();
        // The team index also serves as the seat of the team's first member, and PartnerOf
        // supplies the other seat. A team holding the winner or the ShofohSeat is skipped.
        if (Config.Teams) {
          // Each opposing team owes once, to its member who stayed above water —
          // the partner when only one descended (memo: Descent; partner logic).
          for (var team = 0; team < Config.TeamCount; team++) {
            if (winner.HasValue && Config.TeamOf(winner.Value) == team) continue;
            if (tunnel.HasValue && Config.TeamOf(tunnel.Value) == team) continue;
            var first = team;
            var partner = Config.PartnerOf(team).Value;
            // Without a shofoh, a team whose two members both descended owes nothing. With a
            // shofoh, such a team still pays through its first member.
            if (!tunnel.HasValue && Descended[first] && Descended[partner]) continue;
            t.Add(Descended[first] && !Descended[partner] ? partner : first);
          }

          return t;
        }

        // Solo: the winner never owes. With a shofoh, only the shofoh seat is also exempt and
        // descended seats still owe; without one, every descended seat is exempt. Example: four
        // seats, winner 0, seat 2 descended and no shofoh give [1, 3].
        for (var i = 0; i < Config.SeatCount; i++) {
          if (i == winner) continue;
          if (tunnel.HasValue ? i == tunnel : Descended[i]) continue;
          t.Add(i);
        }

        return t;
      }
    }

    /// <summary>
    /// The shofoh seat takes precedence over the round winner; null when neither is set.
    /// </summary>
    public int? GreedOwner => ShofohSeat ?? RoundWinner;

    public HandTier RequiredHandTier => ShofohTier ?? HandTier.Plain;

    /// A new player's descent must meet this much to be above water.
    public int DescentBar {
      get {
        // Starts at the configured minimum and rises to the highest descent any seat has made,
        // teammates included. Example: minimum 40 and DescentValues [0, 60, 45] give 60.
        var bar = Config.MinDescentPoints;
        for (var i = 0; i < DescentValues.Count; i++) {
          if (DescentValues[i] > bar) bar = DescentValues[i];
        }

        return bar;
      }
    }

    /// The mark against this player: in a team game only the opponents'
    /// descents count toward it.
    public int DescentBarFor(int viewer) {
      // Solo games use the all-seat bar. In teams the viewer's own team is skipped, so a partner's
      // descent never raises the viewer's mark.
      if (!Config.Teams) return DescentBar;
      var bar = Config.MinDescentPoints;
      for (var i = 0; i < Config.SeatCount; i++) {
        if (SameTeam(i, viewer)) continue;
        if (DescentValues[i] > bar) bar = DescentValues[i];
      }

      return bar;
    }

    /// <summary>
    /// Seats past the end of KashoUsed count as not having used it, and with the empty default that
    /// is every seat.
    /// </summary>
    public bool KashoUsedBy(int seat) => seat < KashoUsed.Count && KashoUsed[seat];

    // Pairs of identical cards — the same card from each of the two decks (memo: Kasho).
    public static int IdenticalPairs(IEnumerable<int> cards) {
      // Card ids that differ by a multiple of 52 share a key, and each key adds its count / 2
      // pairs. Example: [3, 55, 3] puts three cards on key 3 and yields one pair.
      var counts = new Dictionary<int, int>();
      foreach (var c in cards) {
        var rank = c % 52;
        counts.TryGetValue(rank, out var n);
        counts[rank] = n + 1;
      }

      var pairs = 0;
      foreach (var n in counts.Values) pairs += n / 2;
      return pairs;
    }

    public bool KashoEligible(int seat) {
      // Allowed only during the Kasho phase, once per seat, and only with at least four identical
      // pairs in hand.
      return Phase == TurnPhase.Kasho && !KashoUsedBy(seat)
          && IdenticalPairs(Hands[seat]) >= 4;
    }

    /// The bar for descent by mark: the top opposing descent plus the outbid,
    /// but never below the minimum (memo: Descent, mark it).
    public int RequiredDescent {
      get {
        // Unlike DescentBar, this starts at zero and looks only at opponents of the current seat.
        // With no opposing descent the minimum applies; otherwise the result is the top opposing
        // value plus DescentOutbid, raised to the minimum if lower. Example: minimum 40 and outbid
        // 5 give 65 for a top of 60 and 40 for a top of 30.
        var bar = 0;
        for (var i = 0; i < Config.SeatCount; i++) {
          if (SameTeam(i, CurrentSeat)) continue;
          if (DescentValues[i] > bar) bar = DescentValues[i];
        }

        var min = Config.MinDescentPoints;
        if (bar == 0) return min;
        var mark = bar + Config.DescentOutbid;
        return mark > min ? mark : min;
      }
    }

    /// Pitch line for Direct that lands clear of the bar — 0 if no opponent
    /// has descended yet (memo: Pitch).
    public int DirectRequired {
      get {
        // This check reads the Descended flags, while RequiredDescent reads DescentValues.
        if (!OpponentDescended(CurrentSeat)) return 0;
        return RequiredDescent;
      }
    }

    public bool SameTeam(int a, int b) => Config.TeamOf(a) == Config.TeamOf(b);

    public bool OpponentDescended(int seat) {
      for (var i = 0; i < Config.SeatCount; i++) {
        if (SameTeam(i, seat)) continue;
        if (Descended[i]) return true;
      }

      return false;
    }

    /// <summary>
    /// Every seat on the shofoh seat's team sits out, the shofoh seat included, as SameTeam
    /// decides.
    /// </summary>
    public bool SittingOut(int seat) => ShofohSeat.HasValue && SameTeam(seat, ShofohSeat.Value);

    public Meld MeldById(int id) {
      for (var i = 0; i < Melds.Count; i++) {
        if (Melds[i].Id == id) return Melds[i];
      }

      return null;
    }

    /// Next active seat after `from`, in seat order; sitting-out players are
    /// skipped (memo: Shofoh).
    public int NextSeat(int from) {
      // Steps forward at most SeatCount times past sitting-out seats, so the loop always ends. If
      // every seat sits out, the seat it stops on also sits out.
      var n = (from + 1) % Config.SeatCount;
      for (var k = 0; k < Config.SeatCount && SittingOut(n); k++) n = (n + 1) % Config.SeatCount;
      return n;
    }

    /// <summary>
    /// Adding SeatCount keeps the remainder non-negative, so with four seats PrevSeat(0) is 3.
    /// Unlike NextSeat, it does not skip sitting-out seats.
    /// </summary>
    public int PrevSeat(int from) => (from - 1 + Config.SeatCount) % Config.SeatCount;

    /// <summary>
    /// Compares every column except Events, so two snapshots that differ only in their event lists
    /// are equal.
    /// </summary>
    public bool Equals(FenverelState o) {
      if (o is null) return false;
      if (ReferenceEquals(this, o)) return true;
      return Config.Equals(o.Config)
          && Lists.Eq(RngWords, o.RngWords)
          && Lists.Eq(Stock, o.Stock)
          && Lists.Eq(Discard, o.Discard)
          && DiscardFromSeat == o.DiscardFromSeat
          && Lists.Eq(Hands, o.Hands)
          && Lists.Eq(Melds, o.Melds)
          && NextMeldId == o.NextMeldId
          && Lists.Eq(Laid, o.Laid)
          && CurrentSeat == o.CurrentSeat
          && Phase == o.Phase
          && PendingTake == o.PendingTake
          && TookThisTurn == o.TookThisTurn
          && TakenFrom == o.TakenFrom
          && Lists.Eq(RightCardCharged, o.RightCardCharged)
          && Lists.Eq(HasPlayed, o.HasPlayed)
          && Lists.Eq(DescentLocked, o.DescentLocked)
          && ShofohSeat == o.ShofohSeat
          && ShofohTier == o.ShofohTier
          && Lists.Eq(Descended, o.Descended)
          && DealerOwesThrow == o.DealerOwesThrow
          && DiscardLocked == o.DiscardLocked
          && Lists.Eq(DescentValues, o.DescentValues)
          && DescendedThisTurn == o.DescendedThisTurn
          && TakeReturned == o.TakeReturned
          && Lists.Eq(Penalties, o.Penalties)
          && Round == o.Round
          && Lists.Eq(RoundScores, o.RoundScores)
          && Lists.Eq(Totals, o.Totals)
          && Lists.Eq(RoundHistory, o.RoundHistory)
          && Lists.Eq(RoundEndings, o.RoundEndings)
          && RoundWinner == o.RoundWinner
          && Ending == o.Ending
          && EndingTier == o.EndingTier
          && GreedTarget == o.GreedTarget
          && GreedAmount == o.GreedAmount
          && Dealer == o.Dealer
          && Lists.Eq(DealerCards, o.DealerCards)
          && Lists.Eq(DealerRedraws, o.DealerRedraws)
          && Lists.Eq(Dealers, o.Dealers)
          && HandBeforeDraw == o.HandBeforeDraw
          && Lists.Eq(KashoUsed, o.KashoUsed)
          && KashoDeal == o.KashoDeal
          && MoveIndex == o.MoveIndex;
    }

    public override bool Equals(object obj) => Equals(obj as FenverelState);

    /// <summary>
    /// Mixes only a subset of the columns Equals compares, so equal states always hash alike.
    /// </summary>
    public override int GetHashCode() {
      return (((((Config.GetHashCode() * 31 + Lists.Hash(Stock)) * 31 + Lists.Hash(Hands)) * 31
                + CurrentSeat) * 31
            + (int)Phase)
          * 31
          + Round)
        * 31
        + MoveIndex;
    }
  }
}
