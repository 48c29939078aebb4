/*
 * Builds a one-seat view of a game state. From copies the state and hides other hands behind
 * per-seat counts, and the view then answers what this seat may play, reveal, claim or request.
 * ToJson and FromJson turn the view into a tree of JsonObject, List<object>, long and bool values
 * and back, with round history stored without cards. Repeats compares two successive views so an
 * update whose events and progress counters match the last one can be spotted. WithoutEvents gives
 * a shallow copy with a fresh event list.
 */
using System.Collections.Generic;

namespace Fenverel.Domain.Bint;

public sealed class BintView
{
    /// <summary>
    /// Me is this view's seat index and indexes Ready, Minus, Counts and the other per-seat arrays.
    /// </summary>
    public int N, Limit, Me;
    public BintPhase Phase;
    public int Round, Dealer;
    public int[] FaslSeats = System.Array.Empty<int>();
    public bool Fasl;
    public PassDir Dir;

    public int Turn, Leader, TrickNo;
    public int[] Hand = System.Array.Empty<int>();
    public int[] Counts = System.Array.Empty<int>();
    public int[] TrickSeats = System.Array.Empty<int>();
    public int[] TrickCards = System.Array.Empty<int>();
    public int[] LogSeats = System.Array.Empty<int>();
    public int[] LogCards = System.Array.Empty<int>();
    public int[] LastTrickSeats = System.Array.Empty<int>();
    public int[] LastTrickCards = System.Array.Empty<int>();
    /// <summary>
    /// -1 while no trick has been won.
    /// </summary>
    public int LastTrickWinner = -1;

    public bool[] PassConfirmed = System.Array.Empty<bool>();
    public int[] PassMine = System.Array.Empty<int>();
    public int[] Received = System.Array.Empty<int>();

    public bool[] Ready = System.Array.Empty<bool>();
    public bool[] Minus = System.Array.Empty<bool>();
    /// <summary>
    /// Seat that revealed the queen or the ten, or -1 while it is unrevealed; the card values and
    /// CanReveal depend on these.
    /// </summary>
    public int QRev = -1, TRev = -1;

    public int[] TricksWon = System.Array.Empty<int>();
    public int[] Totals = System.Array.Empty<int>();
    public RoundResult Last;
    public List<RoundResult> History = new();
    public bool GameEnds;
    public int Winner = -1, SawaTricks;
    public int[] Losers = System.Array.Empty<int>();
    /// <summary>
    /// Left null unless a sawa has hands to show; ToJson writes the sawa block only when it is set.
    /// </summary>
    public int[][] SawaHands;

    public List<int[]> DealerReveals = new();
    public int SawaSeat = -1;

    public List<BintEvent> Events = new();
    public BintOptions Options = new();

    /// <summary>
    /// Any table that is not four seats is treated as ten cards per hand.
    /// </summary>
    public int HandSize => N == 4 ? 13 : 10;
    public int PassCount => Options.PassCountFor(N);

    /// <summary>
    /// Arrays are cloned so later changes to the state do not reach the view, but only the viewer's
    /// own hand is copied; other seats appear only as card counts. SawaHands is assigned without a
    /// clone, so the view and the state share that array.
    /// </summary>
    public static BintView From(BintState s, int seat)
    {
        int n = s.Seats;
        var v = new BintView
        {
            N = n, Limit = s.Config.Limit, Me = seat, Phase = s.Phase, Round = s.Round, Dealer = s.Dealer,
            Fasl = s.IsFasl, FaslSeats = s.FaslSeats == null ? System.Array.Empty<int>() : (int[])s.FaslSeats.Clone(), Dir = s.Dir,
            Turn = s.Turn, Leader = s.Leader, TrickNo = s.TrickNo,
            Hand = s.Hands[seat].ToArray(), Counts = new int[n],
            TrickSeats = s.TrickSeats.ToArray(), TrickCards = s.TrickCards.ToArray(),
            LogSeats = s.LogSeats.ToArray(), LogCards = s.LogCards.ToArray(),
            LastTrickSeats = (int[])s.LastTrickSeats.Clone(), LastTrickCards = (int[])s.LastTrickCards.Clone(),
            LastTrickWinner = s.LastTrickWinner,
            PassConfirmed = new bool[n],
            PassMine = s.PassChoice[seat] == null ? System.Array.Empty<int>() : (int[])s.PassChoice[seat].Clone(),
            Received = (int[])s.Received[seat].Clone(),
            Ready = (bool[])s.Ready.Clone(), Minus = (bool[])s.Minus.Clone(),
            QRev = s.QueenRevealer, TRev = s.TenRevealer,
            TricksWon = (int[])s.TricksWon.Clone(), Totals = (int[])s.Totals.Clone(),
            Last = s.Last, GameEnds = s.GameEnds, Winner = s.Winner, Losers = (int[])s.Losers.Clone(),
            DealerReveals = new List<int[]>(s.DealerReveals), Events = new List<BintEvent>(s.Events),
            Options = s.Config.Options.Clone(), SawaSeat = s.SawaSeat, SawaTricks = s.SawaTricks,
            SawaHands = s.SawaHands,
        };
        // PassConfirmed is derived here: a seat counts as confirmed once its PassChoice is
        // non-null, without exposing the chosen cards.
        for (int i = 0; i < n; i++) { v.Counts[i] = s.Hands[i].Count; v.PassConfirmed[i] = s.PassChoice[i] != null; }
        foreach (var r in s.History) v.History.Add(r);
        return v;
    }

    public BintView WithoutEvents()
    {
        // MemberwiseClone is shallow, so arrays, History and the other lists stay shared with the
        // original; only Events is replaced below.
        var v = (BintView)MemberwiseClone();
        v.Events = new List<BintEvent>();
        return v;
    }

    /// <summary>
    /// True only when both views exist, next has at least one event, the event lists match field by
    /// field, and the progress markers match. Flags are compared as counts of true values and logs
    /// by length, so two views with the same number of ready seats count as equal even if different
    /// seats are ready. An update with no events is never a repeat.
    /// </summary>
    public static bool Repeats(BintView last, BintView next)
    {
        if (last == null || next == null || next.Events.Count == 0 || last.Events.Count != next.Events.Count) return false;
        for (int i = 0; i < next.Events.Count; i++)
        {
            var a = last.Events[i]; var b = next.Events[i];
            if (a.Kind != b.Kind || a.Seat != b.Seat || a.Card != b.Card || a.Aux != b.Aux) return false;
        }
        return last.Round == next.Round && last.Phase == next.Phase && last.Dealer == next.Dealer
            && last.Turn == next.Turn && last.TrickNo == next.TrickNo
            && last.LogCards.Length == next.LogCards.Length && last.TrickCards.Length == next.TrickCards.Length
            && Count(last.PassConfirmed) == Count(next.PassConfirmed) && Count(last.Ready) == Count(next.Ready)
            && Count(last.Minus) == Count(next.Minus) && last.QRev == next.QRev && last.TRev == next.TRev
            && last.SawaSeat == next.SawaSeat && last.History.Count == next.History.Count;
    }

    /// <summary>
    /// A null array counts as zero set flags.
    /// </summary>
    static int Count(bool[] a) { int n = 0; if (a != null) foreach (var x in a) if (x) n++; return n; }

    /// <summary>
    /// The suit of the first card played to the current trick, or null when the trick is empty.
    /// </summary>
    public Suit? LedSuit => TrickCards.Length == 0 ? null : Kc.Suit(TrickCards[0]);

    public List<int> LegalPlays()
    {
        // Off turn or outside play there are no legal cards, so callers need not check the phase
        // themselves.
        if (Phase != BintPhase.Play || Turn != Me) return new List<int>();
        return BintRules.LegalPlays(Hand, LedSuit);
    }

    public bool CanReveal(int card)
        => Options.Doubling && Phase == BintPhase.Window && !Ready[Me] && System.Array.IndexOf(Hand, card) >= 0
           && ((card == Bc.QueenOfSpades && QRev < 0) || (card == Bc.TenOfDiamonds && TRev < 0));
    public bool CanMinus => Options.Minus && Phase == BintPhase.Window && !Ready[Me] && !Minus[Me];

    // The cards one seat cannot see from where it sits: the deck, not yet played, with its own hand taken out.
    public List<int> Unseen()
    {
        // Played cards and the viewer's hand are merged into one set, so each deck card costs one
        // lookup and the result keeps the deck order.
        var own = new HashSet<int>(LogCards);
        foreach (var c in Hand) own.Add(c);
        var all = new List<int>();
        foreach (var c in Bc.FullDeck(N)) if (!own.Contains(c)) all.Add(c);
        return all;
    }

    public bool CanSawa
    {
        get
        {
            // A claim is only offered when this seat is about to lead a fresh trick.
            if (Phase != BintPhase.Play || Turn != Me || TrickCards.Length != 0) return false;
            // At least two tricks and two cards must remain; with four seats, 13 - 12 = 1 rules it
            // out.
            if (HandSize - TrickNo < 2 || Hand.Length < 2) return false;
            var unseen = Unseen();
            // Fails as soon as any unseen card of the same suit has a higher Bc.Power than a card
            // in hand; with no unseen cards every hand qualifies.
            foreach (var c in Hand)
            {
                var s = Kc.Suit(c); int p = Bc.Power(c);
                foreach (var u in unseen)
                    if (Kc.Suit(u) == s && Bc.Power(u) > p) return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Revealing doubles the card: queen 13 becomes 26, ten 10 becomes 20.
    /// </summary>
    public int QueenValue => QRev < 0 ? 13 : 26;
    public int TenValue => TRev < 0 ? 10 : 20;
    /// <summary>
    /// Hearts count 2 only when DoubleHearts is on and one seat revealed both cards; QRev &gt;= 0
    /// keeps two unrevealed -1 values from matching.
    /// </summary>
    public int HeartValue => Options.DoubleHearts && QRev >= 0 && QRev == TRev ? 2 : 1;

    public JsonObject ToJson()
    {
        // Enums are written as their integer values, and the current round keeps its cards while
        // history rounds are written without them.
        var o = new JsonObject
        {
            ["n"] = N, ["limit"] = Limit, ["me"] = Me, ["phase"] = (int)Phase, ["round"] = Round,
            ["dealer"] = Dealer, ["fasl"] = Fasl, ["faslSeats"] = Ints(FaslSeats), ["dir"] = (int)Dir, ["turn"] = Turn, ["leader"] = Leader,
            ["trickNo"] = TrickNo, ["hand"] = Ints(Hand), ["counts"] = Ints(Counts),
            ["trickSeats"] = Ints(TrickSeats), ["trickCards"] = Ints(TrickCards),
            ["logSeats"] = Ints(LogSeats), ["logCards"] = Ints(LogCards),
            ["lastSeats"] = Ints(LastTrickSeats), ["lastCards"] = Ints(LastTrickCards), ["lastWinner"] = LastTrickWinner,
            ["passConfirmed"] = Bools(PassConfirmed), ["passMine"] = Ints(PassMine), ["received"] = Ints(Received),
            ["ready"] = Bools(Ready), ["minus"] = Bools(Minus), ["qRev"] = QRev, ["tRev"] = TRev,
            ["tricksWon"] = Ints(TricksWon), ["totals"] = Ints(Totals),
            ["last"] = Last == null ? null : RoundJson(Last, true), ["history"] = HistoryJson(),
            ["gameEnds"] = GameEnds, ["winner"] = Winner, ["losers"] = Ints(Losers),
            ["reveals"] = RevealsJson(), ["events"] = EventsJson(),
        };
        // Rules are written only when they differ from the defaults in more than the limit, which
        // travels separately as "limit".
        if (!Options.DefaultBesidesLimit) o["rules"] = Options.ToJson();
        if (SawaSeat >= 0 && SawaHands != null)
        {
            var hands = new List<object>();
            foreach (var h in SawaHands) hands.Add(Ints(h));
            o["sawa"] = new JsonObject { ["seat"] = SawaSeat, ["tricks"] = SawaTricks, ["hands"] = hands };
        }
        return o;
    }

    List<object> HistoryJson() { var a = new List<object>(); foreach (var r in History) a.Add(RoundJson(r, false)); return a; }
    List<object> RevealsJson() { var a = new List<object>(); foreach (var r in DealerReveals) a.Add(Ints(r)); return a; }
    /// <summary>
    /// Each event becomes a positional list [kind, seat, card, aux], the order FromJson reads back.
    /// </summary>
    List<object> EventsJson() { var a = new List<object>(); foreach (var e in Events) a.Add(new List<object> { (long)(int)e.Kind, (long)e.Seat, (long)e.Card, (long)e.Aux }); return a; }

    public static List<object> Ints(IReadOnlyList<int> a) { var l = new List<object>(a.Count); foreach (var x in a) l.Add((long)x); return l; }
    public static List<object> Bools(IReadOnlyList<bool> a) { var l = new List<object>(a.Count); foreach (var x in a) l.Add(x); return l; }

    public static JsonObject RoundJson(RoundResult r, bool withCards)
    {
        var seats = new List<object>();
        foreach (var s in r.Seats)
            seats.Add(new JsonObject
            {
                ["seat"] = s.Seat, ["tricks"] = s.Tricks, ["cards"] = Ints(withCards ? s.Cards : System.Array.Empty<int>()),
                ["pts"] = s.CardPoints, ["minus"] = s.Minus, ["kind"] = (int)s.Kind, ["pen"] = s.MinusPenalty, ["delta"] = s.Delta,
            });
        return new JsonObject { ["round"] = r.Round, ["dealer"] = r.Dealer, ["fasl"] = r.Fasl, ["q"] = r.QueenRevealer, ["t"] = r.TenRevealer, ["seats"] = seats };
    }

    /// <summary>
    /// Expects the same object shapes ToJson produces; a value of another shape makes a cast throw
    /// InvalidCastException.
    /// </summary>
    public static BintView FromJson(object json)
    {
        var o = (JsonObject)json; var v = new BintView();
        v.N = I(o["n"]); v.Limit = I(o["limit"]); v.Me = I(o["me"]); v.Phase = (BintPhase)I(o["phase"]); v.Round = I(o["round"]);
        v.Dealer = I(o["dealer"]); v.Fasl = B(o["fasl"]); v.FaslSeats = IA(o["faslSeats"]); v.Dir = (PassDir)I(o["dir"]); v.Turn = I(o["turn"]); v.Leader = I(o["leader"]);
        v.TrickNo = I(o["trickNo"]);
        v.Hand = IA(o["hand"]); v.Counts = IA(o["counts"]); v.TrickSeats = IA(o["trickSeats"]); v.TrickCards = IA(o["trickCards"]);
        v.LogSeats = IA(o["logSeats"]); v.LogCards = IA(o["logCards"]); v.LastTrickSeats = IA(o["lastSeats"]); v.LastTrickCards = IA(o["lastCards"]);
        v.LastTrickWinner = I(o["lastWinner"]); v.PassConfirmed = BA(o["passConfirmed"]); v.PassMine = IA(o["passMine"]);
        v.Received = IA(o["received"]); v.Ready = BA(o["ready"]); v.Minus = BA(o["minus"]);
        v.QRev = I(o["qRev"]); v.TRev = I(o["tRev"]); v.TricksWon = IA(o["tricksWon"]); v.Totals = IA(o["totals"]);
        v.GameEnds = B(o["gameEnds"]); v.Winner = I(o["winner"]); v.Losers = IA(o["losers"]);
        // The limit is restored into the options because ToJson keeps it outside the rules block.
        v.Options = BintOptions.FromJson(o["rules"]); v.Options.Limit = v.Limit;
        // Without a sawa block SawaSeat stays -1 and SawaHands null.
        if (o["sawa"] is JsonObject sw)
        {
            v.SawaSeat = I(sw["seat"]); v.SawaTricks = I(sw["tricks"]);
            var hs = (List<object>)sw["hands"];
            v.SawaHands = new int[hs.Count][];
            for (int i = 0; i < hs.Count; i++) v.SawaHands[i] = IA(hs[i]);
        }
        if (o["last"] != null) v.Last = RoundFrom(o["last"]);
        foreach (var x in (List<object>)o["history"]) v.History.Add(RoundFrom(x));
        foreach (var x in (List<object>)o["reveals"]) v.DealerReveals.Add(IA(x));
        foreach (var x in (List<object>)o["events"])
        {
            var e = IA(x);
            // Positions 0 to 3 match the order EventsJson writes.
            v.Events.Add(new BintEvent((BintEventKind)e[0], e[1], e[2], e[3]));
        }
        return v;
    }

    static RoundResult RoundFrom(object json)
    {
        var o = (JsonObject)json;
        var r = new RoundResult { Round = I(o["round"]), Dealer = I(o["dealer"]), Fasl = B(o["fasl"]), QueenRevealer = I(o["q"]), TenRevealer = I(o["t"]) };
        var seats = (List<object>)o["seats"];
        r.Seats = new SeatRound[seats.Count];
        for (int i = 0; i < seats.Count; i++)
        {
            var s = (JsonObject)seats[i];
            r.Seats[i] = new SeatRound
            {
                Seat = I(s["seat"]), Tricks = I(s["tricks"]), Cards = IA(s["cards"]), CardPoints = I(s["pts"]), Minus = B(s["minus"]),
                Kind = (RoundKind)I(s["kind"]), MinusPenalty = I(s["pen"]), Delta = I(s["delta"]),
            };
        }
        return r;
    }

    /// <summary>
    /// Accepts long, int or double, truncating a double such as 3.9 to 3; null or any other type
    /// reads as 0.
    /// </summary>
    static int I(object x) => x is long l ? (int)l : x is int i ? i : x is double d ? (int)d : 0;
    /// <summary>
    /// Only a boxed true gives true; null and non-bool values read as false.
    /// </summary>
    static bool B(object x) => x is bool b && b;
    static int[] IA(object x) { var l = (List<object>)x; var a = new int[l.Count]; for (int i = 0; i < a.Length; i++) a[i] = I(l[i]); return a; }
    static bool[] BA(object x) { var l = (List<object>)x; var a = new bool[l.Count]; for (int i = 0; i < a.Length; i++) a[i] = B(l[i]); return a; }
}
