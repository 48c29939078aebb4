/*
 * The rule engine. Pure functions only — never mutates the state it is given.
 */

using System;
using System.Collections.Generic;

namespace Fenverel.Domain.Bint;

/// <summary>
/// Drives a round through its phases. NewGame and Deal leave the state in Pass or Window. Apply
/// runs Check, clones the state and changes only the clone: Pass moves to Window, Window to Play,
/// and Play to RoundOver through EndRound. From RoundOver, Next either deals again or ends the
/// game.
/// </summary>
public static class BintRules
{
    /*
     * Deal salts — part of the replay spec.
     */
    private const long RoundSalt = 7_919;
    /// <summary>
    /// Keeps seeds within 32 unsigned bits. It masks the stored seed and every seed derived from
    /// it, so sums such as Seed + Round * RoundSalt wrap the same way on every replay.
    /// </summary>
    private const long Mask32 = 0xFFFFFFFFL;

    /*
     * ---- Pass direction ----
     * standard is Left→Right→Across (4 seats only)→hold round; noHold is
     * Left→Right only; left/right always one way.
     */
    public static PassDir Direction(int seats, int round) => Direction(seats, round, PassCycle.Standard);

    /// <summary>
    /// The fixed cycles ignore both the round and the seat count. Standard and NoHold both go
    /// through DirectionFor and differ only in the extra hold slot.
    /// </summary>
    public static PassDir Direction(int seats, int round, PassCycle cycle) => cycle switch
    {
        PassCycle.LeftOnly => PassDir.Left,
        PassCycle.RightOnly => PassDir.Right,
        _ => DirectionFor(seats, round, cycle == PassCycle.Standard),
    };

    /*
     * Direction with the room options applied: passing off means no direction,
     * faslPassing off removes the direction in a 뻔 round too.
     */
    public static PassDir Direction(BintOptions o, int seats, int round, bool fasl)
    {
        // Passing off overrides the cycle. In a 뻔 round, FaslPassing off also yields None, and
        // Deal then skips the Pass phase.
        if (!o.Passing || (fasl && !o.FaslPassing)) return PassDir.None;
        return Direction(seats, round, o.Cycle);
    }

    /// <summary>
    /// The cycle length is 2, or 3 at 4 seats, plus 1 when the hold slot exists. Standard at 4
    /// seats has length 4, so rounds 1–5 go Left, Right, Across, None, Left. Standard at 3 seats
    /// has length 3: Left, Right, None.
    /// </summary>
    private static PassDir DirectionFor(int seats, int round, bool hasVariable)
    {
        var cycle = (seats == 4 ? 3 : 2) + (hasVariable ? 1 : 0);
        // Rounds are 1-based because Deal increments Round before calling here, so round 1 maps to
        // pos 0, which is Left.
        var pos = (round - 1) % cycle;
        if (pos == 0) return PassDir.Left;
        if (pos == 1) return PassDir.Right;
        // Only 4 seats have Across; the others keep a hold round instead.
        if (seats == 4 && pos == 2) return PassDir.Across;
        return PassDir.None;
    }

    /*
     * The seat a player passes to; itself when there is no direction.
     */
    public static int PassTarget(int seats, int seat, PassDir dir) => dir switch
    {
        PassDir.Left => (seat + seats - 1) % seats,
        PassDir.Right => (seat + 1) % seats,
        PassDir.Across => (seat + 2) % seats,
        _ => seat,
    };

    /*
     * A new game, dealt for its first round.
     */
    public static BintState NewGame(BintConfig config, long seed)
    {
        // The seed is masked once here. PickDealer and Deal both derive their own seeds from it.
        var state = new BintState
        {
            Config = config,
            Seed = seed & Mask32,
        };
        int seats = config.Seats;
        state.Totals = new int[seats];
        // Round starts at 0 because Deal increments it first, which makes the first deal round 1.
        state.Round = 0;
        // PickDealer must run before Deal, because Deal sets Leader from Dealer.
        PickDealer(state);
        Deal(state);
        return state;
    }

    /*
     * The dealer is the seat that draws the lowest card; tied seats draw again.
     * Independent of round deals; deterministic from the game seed.
     */
    private static void PickDealer(BintState s)
    {
        int seats = s.Seats;
        // Uses a seed offset separate from the round deals, so the dealer draw never shares a
        // sequence with a round shuffle.
        var random = GameRandom.Seeded((s.Seed + 5369127) & Mask32);
        var deck = Bc.FullDeck(seats);
        random.Shuffle(deck);
        int pos = 0;
        var contenders = new List<int>(); // seats still tied at the lightest draw
        for (int i = 0; i < seats; i++) contenders.Add(i);
        // Each draw appends one array indexed by seat. A seat already out of the tie holds -1 in
        // that array.
        s.DealerReveals = [];
        do
        {
            var pairs = new int[seats];
            for (int i = 0; i < seats; i++) pairs[i] = -1;
            foreach (var seat in contenders)
            {
                // When the draw uses up the deck, a fresh deck is shuffled from the same random
                // source, so a long chain of ties can keep drawing.
                if (pos >= deck.Length)
                {
                    deck = Bc.FullDeck(seats);
                    random.Shuffle(deck);
                    pos = 0;
                }
                pairs[seat] = deck[pos++];
            }
            s.DealerReveals.Add(pairs);

            int lightest = int.MaxValue;
            // Finds the lowest Bc.Power among the contenders, and only the seats tied at that
            // value stay in. Example: powers 5, 3, 3, 9 leave seats 1 and 2 to draw again.
            foreach (var seat in contenders) lightest = Math.Min(lightest, Bc.Power(pairs[seat]));
            var tied = new List<int>();
            foreach (var seat in contenders)
                if (Bc.Power(pairs[seat]) == lightest) tied.Add(seat);
            contenders = tied;
        } while (contenders.Count != 1);

        s.Dealer = contenders[0];
    }

    private static void Deal(BintState s)
    {
        int seats = s.Seats;
        // Round is incremented before the seed and the direction are computed, so both of them use
        // the new round number.
        s.Round++;
        // Each shuffle depends only on the game seed and the round number. A replay can therefore
        // redeal any round without replaying the rounds before it.
        var random = GameRandom.Seeded((s.Seed + s.Round * RoundSalt) & Mask32);
        var deck = Bc.FullDeck(seats);
        random.Shuffle(deck);

        int handSize = s.Config.HandSize;
        s.Hands = new List<int>[seats];
        s.Taken = new List<int>[seats];
        // A PassChoice entry stays null until its seat confirms. Check and Apply treat null as
        // "not yet confirmed".
        s.PassChoice = new int[seats][];
        s.Passed = new int[seats][];
        s.Received = new int[seats][];
        s.Ready = new bool[seats];
        s.Minus = new bool[seats];
        s.TricksWon = new int[seats];
        for (int seat = 0; seat < seats; seat++)
        {
            var h = new List<int>(handSize);
            // Hands are consecutive slices of the deck. With a hand size of 13, seat 2 gets
            // deck[26..38]. Any cards beyond seats * handSize stay undealt.
            for (int i = 0; i < handSize; i++) h.Add(deck[seat * handSize + i]);
            Bc.SortHand(h);
            s.Hands[seat] = h;
            s.Taken[seat] = [];
            s.Passed[seat] = [];
            s.Received[seat] = [];
        }
        // -1 means the card has not been revealed this round. HeartValue and the value methods
        // rely on this.
        s.QueenRevealer = -1;
        s.TenRevealer = -1;
        s.TrickSeats = [];
        s.TrickCards = [];
        s.TrickNo = 0;
        s.LogSeats = [];
        s.LogCards = [];
        s.LastTrickSeats = [];
        s.LastTrickCards = [];
        s.LastTrickWinner = -1;
        s.Last = null;
        s.SawaSeat = -1;
        s.SawaTricks = 0;
        s.SawaHands = null;

        // A round is a 뻔 round whenever EndRound left FaslSeats set after a tie, and FinishGame
        // clears it again.
        s.IsFasl = s.FaslSeats != null;
        s.GameEnds = false;
        // The seat after the dealer leads the first trick.
        s.Leader = (s.Dealer + 1) % seats;
        s.Turn = s.Leader;
        // The options decide the direction: passing off, or a 뻔 round without
        // passing, skips the pass.
        s.Dir = Direction(s.Config.Options, seats, s.Round, s.IsFasl);
        // With no pass direction, the round goes straight to the Window phase before play.
        s.Phase = (s.Dir == PassDir.None) ? BintPhase.Window : BintPhase.Pass;
        s.Events.Add(new BintEvent(BintEventKind.Dealt, s.Dealer, -1, -1));
        if (s.IsFasl) s.Events.Add(new BintEvent(BintEventKind.FaslStarted, -1, -1, -1));
    }

    /*
     * What may the seat play right now.
     */
    public static List<int> LegalPlays(BintState s, int seat)
    {
        var none = new List<int>();
        // A seat that is off turn, or any seat outside the Play phase, gets an empty list rather
        // than an error.
        if (s.Phase != BintPhase.Play || s.Turn != seat) return none;
        return LegalPlays(s.Hands[seat], s.LedSuit);
    }

    /*
     * Legal plays from a hand and the led suit: follow suit when possible, else
     * any card.
     */
    public static List<int> LegalPlays(IReadOnlyList<int> hand, Suit? led)
    {
        // If the hand holds any card of the led suit, only those cards are legal. Otherwise every
        // card is legal. Both paths return a new list, so callers may change it without touching
        // the hand.
        if (led != null)
        {
            var sameSuit = new List<int>();
            foreach (var c in hand)
                if (Kc.Suit(c) == led.Value) sameSuit.Add(c);
            if (sameSuit.Count > 0) return sameSuit;
        }
        var all = new List<int>(hand.Count);
        all.AddRange(hand);
        return all;
    }

    /*
     * Null when legal; otherwise the violated rule (logs only — no message text).
     */
    public static string? Check(BintState s, BintMove m)
    {
        if (m == null || m.Seat < 0 || m.Seat >= s.Seats) return "malformed";
        int seat = m.Seat;
        switch (m.Kind)
        {
            case BintMoveKind.Pass:
            {
                if (s.Phase != BintPhase.Pass) return "wrongPhase";
                // Each seat confirms its pass once per round, and the choice cannot be changed
                // afterwards.
                if (s.PassChoice[seat] != null) return "alreadyConfirmed";
                // The count must match exactly. The set rejects the same card being listed twice,
                // which would otherwise remove it once but pass it twice.
                int need = s.Config.PassCount;
                if (m.Cards == null || m.Cards.Length != need) return "passCount";
                var seen = new HashSet<int>();
                foreach (var c in m.Cards)
                {
                    if (!seen.Add(c)) return "duplicate";
                    if (!s.Hands[seat].Contains(c)) return "notInHand";
                }
                return null;
            }
            case BintMoveKind.Reveal:
            {
                if (s.Phase != BintPhase.Window) return "wrongPhase";
                // A reveal is possible only while doubling is on and before the seat is ready.
                // Each of the two cards can be revealed by one seat only.
                if (!s.Config.Options.Doubling) return "doublingOff";
                if (s.Ready[seat]) return "alreadyReady";
                if (m.Card != Bc.QueenOfSpades && m.Card != Bc.TenOfDiamonds) return "notRevealable";
                if (!s.Hands[seat].Contains(m.Card)) return "notInHand";
                if (m.Card == Bc.QueenOfSpades && s.QueenRevealer >= 0) return "alreadyRevealed";
                if (m.Card == Bc.TenOfDiamonds && s.TenRevealer >= 0) return "alreadyRevealed";
                return null;
            }
            case BintMoveKind.Minus:
            {
                if (s.Phase != BintPhase.Window) return "wrongPhase";
                if (!s.Config.Options.Minus) return "minusOff";
                if (s.Ready[seat]) return "alreadyReady";
                // A seat may ask 마이너스 once per round, and only before it is ready.
                if (s.Minus[seat]) return "alreadyRequested";
                return null;
            }
            case BintMoveKind.Ready:
            {
                if (s.Phase != BintPhase.Window) return "wrongPhase";
                if (s.Ready[seat]) return "alreadyReady";
                return null;
            }
            case BintMoveKind.Play:
            {
                if (s.Phase != BintPhase.Play) return "wrongPhase";
                if (s.Turn != seat) return "notYourTurn";
                if (!s.Hands[seat].Contains(m.Card)) return "notInHand";
                // An off-suit card is rejected only while the hand still holds the led suit, which
                // is the same rule LegalPlays applies.
                if (s.LedSuit != null && Kc.Suit(m.Card) != s.LedSuit)
                    foreach (var b in s.Hands[seat])
                        if (Kc.Suit(b) == s.LedSuit.Value) return "mustFollow";
                return null;
            }
            case BintMoveKind.Next:
            {
                if (s.Phase != BintPhase.RoundOver) return "wrongPhase";
                return null;
            }
            case BintMoveKind.Sawa:
                if (s.Phase != BintPhase.Play) return "wrongPhase";
                if (s.Turn != seat) return "notYourTurn";
                // The shortcut belongs only to the seat that SawaSeatOf currently names, which is
                // always the seat on turn.
                if (SawaSeatOf(s) != seat) return "notSure";
                return null;
        }
        // Reached only for a move kind that none of the cases handle.
        return "malformed";
    }

    public static bool IsLegal(BintState s, BintMove m) => Check(s, m) == null;

    /*
     * The new state after an already-checked move; null when illegal. The input
     * is never modified.
     */
    public static BintState? Apply(BintState s, BintMove m)
    {
        // Apply checks the move again, so an illegal move returns null and leaves no partial
        // change.
        if (Check(s, m) != null) return null;
        // Every change below goes to next; s is left as it was.
        var next = s.Clone();
        int seat = m.Seat;
        switch (m.Kind)
        {
            case BintMoveKind.Pass:
                // Copies the chosen cards, so later changes to the move's array cannot alter the
                // state.
                next.PassChoice[seat] = (int[])m.Cards!.Clone(); // confirmed here, applied when all have
                next.Events.Add(new BintEvent(BintEventKind.PassConfirmed, seat, -1, -1));
                bool allChosen = true;
                for (int i = 0; i < next.Seats; i++) if (next.PassChoice[i] == null) allChosen = false;
                // Confirmations before the last one are only recorded. The last confirmation
                // performs the exchange for all seats at once.
                if (allChosen) DoPass(next);
                break;
            case BintMoveKind.Reveal:
                // Check allows only the queen and the ten, so any other revealed card here must be
                // the ten.
                if (m.Card == Bc.QueenOfSpades) next.QueenRevealer = seat;
                else next.TenRevealer = seat;
                next.Events.Add(new BintEvent(BintEventKind.Revealed, seat, m.Card, -1));
                break;
            case BintMoveKind.Minus:
                next.Minus[seat] = true;
                next.Events.Add(new BintEvent(BintEventKind.MinusRequested, seat, -1, -1));
                break;
            case BintMoveKind.Ready:
            {
                next.Ready[seat] = true;
                next.Events.Add(new BintEvent(BintEventKind.Ready, seat, -1, -1));
                bool allReady = true;
                for (int i = 0; i < next.Seats; i++) if (!next.Ready[i]) allReady = false;
                // Play starts only when every seat is ready, and the turn goes back to the round's
                // leader.
                if (allReady)
                {
                    next.Phase = BintPhase.Play;
                    next.Turn = next.Leader;
                    next.Events.Add(new BintEvent(BintEventKind.PlayStarted, next.Leader, -1, -1));
                }
                break;
            }
            case BintMoveKind.Play:
                DoPlay(next, seat, m.Card);
                break;
            case BintMoveKind.Sawa:
                DoSawa(next, seat);
                break;
            case BintMoveKind.Next:
                // GameEnds is set only by FinishGame inside EndRound. Otherwise the dealer moves
                // to the next seat and Deal starts the next round, which is a 뻔 round if a tie
                // left FaslSeats set.
                if (next.GameEnds)
                {
                    next.Phase = BintPhase.GameOver;
                    next.Events.Add(new BintEvent(BintEventKind.GameEnded, next.Winner, -1, -1));
                }
                else
                {
                    next.Dealer = (next.Dealer + 1) % next.Seats;
                    Deal(next);
                }
                break;
        }
        return next;
    }

    /// <summary>
    /// Runs in two passes: first every chosen card is removed, then the received cards are added.
    /// This keeps a seat from passing on a card it has just received.
    /// </summary>
    private static void DoPass(BintState s)
    {
        int seats = s.Seats;
        var received = new List<int>[seats];
        for (int i = 0; i < seats; i++) received[i] = [];
        for (int from = 0; from < seats; from++)
        {
            // With 4 seats, Left sends seat 0 to seat 3 and Right sends it to seat 1, and Across
            // sends seat 1 to seat 3.
            int to = PassTarget(seats, from, s.Dir);
            // The passed cards are the ones picked.
            s.Passed[from] = s.PassChoice[from];
            foreach (var c in s.PassChoice[from])
            {
                s.Hands[from].Remove(c);
                received[to].Add(c);
            }
        }
        for (int i = 0; i < seats; i++)
        {
            s.Received[i] = received[i].ToArray();
            s.Hands[i].AddRange(received[i]);
            Bc.SortHand(s.Hands[i]);
        }
        s.Phase = BintPhase.Window;
        s.Events.Add(new BintEvent(BintEventKind.PassDone, -1, -1, -1));
    }

    /*
     * Trick winner: highest power among the led suit.
     */
    public static int TrickWinner(IReadOnlyList<int> seats, IReadOnlyList<int> cards)
    {
        // The first card sets the led suit, and an off-suit card never wins. A later card must
        // have strictly higher power, so a tie keeps the earlier card. The trick must not be
        // empty.
        var led = Kc.Suit(cards[0]);
        int best = 0;
        for (int i = 1; i < cards.Count; i++)
            if (Kc.Suit(cards[i]) == led && Bc.Power(cards[i]) > Bc.Power(cards[best])) best = i;
        return seats[best];
    }

    private static void DoPlay(BintState s, int seat, int card)
    {
        int seats = s.Seats;
        s.Hands[seat].Remove(card);
        s.TrickSeats.Add(seat);
        s.TrickCards.Add(card);
        s.LogSeats.Add(seat);
        s.LogCards.Add(card);
        s.Events.Add(new BintEvent(BintEventKind.Played, seat, card, -1));
        // Until every seat has played once, the turn moves to the next seat index.
        if (s.TrickCards.Count < seats)
        {
            s.Turn = (seat + 1) % seats;
            return;
        }
        int winner = TrickWinner(s.TrickSeats, s.TrickCards);
        s.LastTrickSeats = s.TrickSeats.ToArray();
        s.LastTrickCards = s.TrickCards.ToArray();
        s.LastTrickWinner = winner;
        // The trick winner collects the cards and leads the next trick.
        s.Taken[winner].AddRange(s.TrickCards);
        s.TricksWon[winner]++;
        s.TrickNo++;
        s.TrickSeats = [];
        s.TrickCards = [];
        s.Leader = winner;
        s.Turn = winner;
        s.Events.Add(new BintEvent(BintEventKind.TrickWon, winner, -1, winner));
        // The last trick needs no manual move: the round closes the moment it ends.
        if (s.TrickNo >= s.Config.HandSize) EndRound(s);
    }

    /*
     * true when the seat's hand dominates the rest: every card they hold beats every
     * card the others hold in that suit — so each of their remaining tricks wins, in
     * any order.
     */
    public static bool IsSureSweep(IReadOnlyList<int>[] hands, int seat)
    {
        // Returns false as soon as any other hand holds a higher card of a suit this seat holds.
        // Suits the seat does not hold are never checked, and an empty hand gives true.
        foreach (var mine in hands[seat])
        {
            var suit = Kc.Suit(mine);
            int power = Bc.Power(mine);
            for (int other = 0; other < hands.Length; other++)
            {
                if (other == seat) continue;
                foreach (var theirs in hands[other])
                    if (Kc.Suit(theirs) == suit && Bc.Power(theirs) > power) return false;
            }
        }
        return true;
    }

    /*
     * The seat the shortcut is offered to, or -1: waiting for a lead, ≥2 tricks
     * left (the last trick needs nothing), and a sure sweep.
     */
    public static int SawaSeatOf(BintState s)
    {
        // The shortcut is offered only before the first card of a trick.
        if (s.Phase != BintPhase.Play || s.TrickCards.Count != 0) return -1;
        // Example: with a hand size of 13 and TrickNo 12, one trick is left, so the shortcut is
        // not offered.
        if (s.Config.HandSize - s.TrickNo < 2) return -1;
        var hands = s.Hands;
        if (!IsSureSweep(hands, s.Turn)) return -1;
        return s.Turn;
    }

    /*
     * The shortcut: the sweeper takes everything left without playing it. Nothing
     * can be won against a dominating hand, so the remaining cards all go to the
     * sweeper and the round closes immediately.
     */
    private static void DoSawa(BintState s, int seat)
    {
        int seats = s.Seats;
        int tricks = s.Config.HandSize - s.TrickNo;
        s.SawaSeat = seat;
        s.SawaTricks = tricks;
        // A snapshot of every hand taken before they are cleared, so the remaining cards can still
        // be shown after the shortcut.
        s.SawaHands = new int[seats][];
        for (int i = 0; i < seats; i++) s.SawaHands[i] = s.Hands[i].ToArray();
        s.Events.Add(new BintEvent(BintEventKind.Sawa, seat, -1, tricks));
        // Starting from the sweeper, every seat's remaining cards go into the sweeper's Taken, and
        // the hands are emptied.
        for (int i = 0; i < seats; i++)
        {
            int owner = (seat + i) % seats;
            s.Taken[seat].AddRange(s.Hands[owner]);
            s.Hands[owner].Clear();
        }
        s.TricksWon[seat] += tricks;
        // Setting TrickNo to HandSize marks every trick as played before the round is scored.
        s.TrickNo = s.Config.HandSize;
        s.Leader = seat;
        s.Turn = seat;
        EndRound(s);
    }

    /*
     * A card's value for the current round (doubling applied).
     */
    public static int QueenValue(BintState s) => s.QueenRevealer < 0 ? 13 : 26;
    /// <summary>
    /// A revealed ten doubles from 10 to 20, just as a revealed queen doubles from 13 to 26.
    /// </summary>
    public static int TenValue(BintState s) => s.TenRevealer < 0 ? 10 : 20;
    /// <summary>
    /// Hearts are worth 2 only when the same seat revealed both cards. The &gt;= 0 test keeps two
    /// unrevealed cards (-1 and -1) from matching.
    /// </summary>
    public static int HeartValue(BintState s) =>
        s.Config.Options.DoubleHearts && s.QueenRevealer >= 0 && s.QueenRevealer == s.TenRevealer ? 2 : 1;

    /// <summary>
    /// Every card other than the queen, the ten and the hearts is worth 0.
    /// </summary>
    public static int CardValue(BintState s, int card) =>
        card == Bc.QueenOfSpades ? QueenValue(s) :
        card == Bc.TenOfDiamonds ? TenValue(s) :
        Bc.IsHeart(card) ? HeartValue(s) : 0;

    /*
     * Scores the round with the doubling applied.
     */
    public static RoundResult Score(BintState s)
    {
        int seats = s.Seats;
        var o = s.Config.Options;
        var result = new RoundResult
        {
            Round = s.Round,
            Dealer = s.Dealer,
            Fasl = s.IsFasl,
            QueenRevealer = s.QueenRevealer,
            TenRevealer = s.TenRevealer,
            Seats = new SeatRound[seats],
        };
        // The round's collector, if anyone took everything (none when full
        // collection is off).
        int collector = -1;
        // A collector must hold the queen, the ten and 13 hearts. If several seats matched, the
        // last one would be kept.
        if (o.FullCollection)
            for (int i = 0; i < seats; i++)
            {
                int hearts = 0;
                bool hq = false, ht = false;
                foreach (var card in s.Taken[i])
                {
                    if (Bc.IsHeart(card)) hearts++;
                    else if (card == Bc.QueenOfSpades) hq = true;
                    else if (card == Bc.TenOfDiamonds) ht = true;
                }
                if (hq && ht && hearts == 13) collector = i;
            }

        for (int i = 0; i < seats; i++)
        {
            var sr = new SeatRound
            {
                Seat = i,
                Tricks = s.TricksWon[i],
                Cards = s.Taken[i].ToArray(),
                Minus = s.Minus[i],
            };
            // CardPoints is summed for every seat, even when the seat's Delta ignores it, so the
            // points stay visible in the result.
            foreach (var card in s.Taken[i]) sr.CardPoints += CardValue(s, card);

            // The cases take precedence in this order: collection, then 마이너스, then no tricks, then
            // normal. Example: the collector gets -26 and every other seat gets +26, whatever
            // their cards or asks.
            if (collector >= 0)
            {
                sr.Kind = i == collector ? RoundKind.Collector : RoundKind.Collected;
                sr.Delta = i == collector ? -o.CollectionPoints : o.CollectionPoints;
            }
            else if (sr.Minus)
            {
                // A 마이너스 ask succeeds only with zero tricks. Holding zero card points is not
                // enough.
                if (sr.Tricks == 0)
                {
                    sr.Kind = RoundKind.MinusSuccess;
                    sr.Delta = -o.MinusReward;
                }
                else
                {
                    sr.Kind = RoundKind.MinusFail;
                    sr.MinusPenalty = o.MinusPenalty;
                    sr.Delta = sr.CardPoints + o.MinusPenalty;
                }
            }
            else if (sr.Tricks == 0 && o.NoTrickBonus > 0)
            {
                sr.Kind = RoundKind.NoTrickBonus;
                sr.Delta = -o.NoTrickBonus;
            }
            else
            {
                sr.Kind = sr.CardPoints == 0 ? RoundKind.ZeroPoints : RoundKind.Normal;
                sr.Delta = sr.CardPoints;
            }
            result.Seats[i] = sr;
        }
        return result;
    }

    /*
     * Closes the round. In a 뻔 round only the runoff seats' scores count (unless
     * the room counts every seat); the single lowest of them wins, and a tie keeps
     * the runoff going. In a normal round, once a total reaches the limit the
     * lowest total wins; a tie for lowest starts a runoff among them.
     */
    internal static void EndRound(BintState s)
    {
        int seats = s.Seats;
        var score = Score(s);
        s.Last = score;
        s.History.Add(score);
        s.Events.Add(new BintEvent(BintEventKind.RoundEnded, -1, -1, -1));
        // Cleared before the checks below, so only this round's outcome can end the game.
        s.GameEnds = false;
        if (s.IsFasl)
        {
            // Only the runoff seats accumulate unless FaslScoresAll is on.
            if (s.Config.Options.FaslScoresAll)
                for (int i = 0; i < seats; i++) s.Totals[i] += score.Seats[i].Delta;
            else
                foreach (var i in s.FaslSeats!) s.Totals[i] += score.Seats[i].Delta;
            // The runoff narrows to the lowest totals among the runoff seats. Example: if seats 0
            // and 2 both stand at 140, both stay in and the next deal is another 뻔 round.
            var scapes = LowestOf(s.Totals, s.FaslSeats!);
            if (scapes.Length == 1) FinishGame(s, scapes[0]);
            else s.FaslSeats = scapes;
        }
        else
        {
            for (int i = 0; i < seats; i++) s.Totals[i] += score.Seats[i].Delta;
            int maxTotal = int.MinValue;
            foreach (var t in s.Totals) maxTotal = Math.Max(maxTotal, t);
            // The limit is tested against the highest total, but the winner is the seat with the
            // lowest total.
            if (ReachesLimit(s.Config.Options, maxTotal))
            {
                var everyone = new int[seats];
                for (int i = 0; i < seats; i++) everyone[i] = i;
                var limited = LowestOf(s.Totals, everyone);
                if (limited.Length == 1) FinishGame(s, limited[0]);
                else s.FaslSeats = limited; // runoff among the lowest
            }
        }
        // The phase becomes RoundOver even when the game has ended. The following Next move is
        // what switches to GameOver.
        s.Phase = BintPhase.RoundOver;
    }

    /*
     * Whether a running total ends the game under the room's limit rule:
     * endOnReach = reaching the limit is enough; off = the total must pass it.
     */
    public static bool ReachesLimit(BintOptions o, int total) =>
        o.EndOnReach ? total >= o.Limit : total > o.Limit;

    /*
     * Seats with the minimum total among the given seats.
     */
    private static int[] LowestOf(int[] totals, int[] among)
    {
        // Returns every seat tied at the minimum, in the order of among. An empty among gives an
        // empty array.
        int min = int.MaxValue;
        foreach (var i in among) min = Math.Min(min, totals[i]);
        var lowest = new List<int>();
        foreach (var i in among) if (totals[i] == min) lowest.Add(i);
        return lowest.ToArray();
    }

    private static void FinishGame(BintState s, int winner)
    {
        s.GameEnds = true;
        s.Winner = winner;
        s.FaslSeats = null; // the runoff is over
        int max = int.MinValue;
        foreach (var t in s.Totals) max = Math.Max(max, t);
        var losers = new List<int>();
        // Every seat tied at the highest total counts as a loser.
        for (int i = 0; i < s.Seats; i++) if (s.Totals[i] == max) losers.Add(i);
        s.Losers = losers.ToArray();
    }

    /*
     * A final ranking: the winner first, then by total, then by seat.
     */
    public static int[] Ranking(BintState s)
    {
        // A Winner below 0 skips the winner rule, so the seats are sorted by ascending total and
        // then by seat.
        var ranking = new List<int>();
        for (int i = 0; i < s.Seats; i++) ranking.Add(i);
        ranking.Sort((a, b) =>
        {
            if (s.Winner >= 0)
            {
                if (a == s.Winner && b != s.Winner) return -1;
                if (b == s.Winner && a != s.Winner) return 1;
            }
            int byTotal = s.Totals[a].CompareTo(s.Totals[b]);
            return byTotal != 0 ? byTotal : a.CompareTo(b);
        });
        return ranking.ToArray();
    }
}
