/*
 * Holds the tutorial curriculum as data: a fixed, lazily built sequence of lessons, each a list of
 * steps plus, for most, a factory that builds the starting table state. Scene factories feed card
 * lists parsed by TutorialCards into Scenario.Build. Step arguments pull numbers from the scenario
 * config, so lesson text follows the configured rules. Navigation by lesson id goes through ById
 * and After, which both search All. The ledger lesson's scene comes from playing two rounds
 * through FenverelRules and is cached after the first build, so its quiz answers read the same
 * state the table shows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fenverel.Domain;

namespace Fenverel.Tutorial {
  /// <summary>The curriculum: every lesson, in order, as data.</summary>
  public static class LessonCatalog {
    // --- Scene building shorthands ---
    private static int C(string face) => TutorialCards.Parse(face);
    private static List<int> Cs(string faces) => TutorialCards.Many(faces);
    /// <summary>
    /// Read on every access, but the lessons that use it are built once with All, so step arguments
    /// take the config values present at that first access.
    /// </summary>
    private static FenverelConfig Cfg => Scenario.Config;
    private static HashSet<TableSpot> Spots(params TableSpot[] s) => new HashSet<TableSpot>(s);
    private static HashSet<MoveKind> Kinds(params MoveKind[] k) => new HashSet<MoveKind>(k);
    private static TutorialArg[] A(params TutorialArg[] a) => a;
    private static NumArg N(int v) => new NumArg(v);

    // ------------------------------------------------------------------ curriculum

    private static List<Lesson> _all;
    /// <summary>
    /// Built on first access and reused afterwards; this list order is the curriculum order that
    /// After walks.
    /// </summary>
    public static IReadOnlyList<Lesson> All => _all ??= new List<Lesson> {
      Table(), Runs(), Sets(), Arrange(), DrawThrow(), DescentLesson(), Add(), Kan(), Hand(), Shofoh(), Ledger(),
    };

    /// <summary>
    /// Returns null for an unknown id, as FirstOrDefault does.
    /// </summary>
    public static Lesson ById(string id) => All.FirstOrDefault(l => l.Id == id);
    public static List<Lesson> OfUnit(TutorialUnit unit) => All.Where(l => l.Unit == unit).ToList();

    /// <summary>The lesson after <paramref name="id"/> in curriculum order, or null at the end.</summary>
    public static Lesson After(string id) {
      var all = All.ToList();
      // FindIndex gives -1 for an unknown id, so an unknown id and the last lesson both yield
      // null; e.g. After("shofoh") returns the ledger lesson and After("ledger") returns null.
      var i = all.FindIndex(l => l.Id == id);
      return i >= 0 && i + 1 < all.Count ? all[i + 1] : null;
    }

    // ------------------------------------------------------------------ scenes

    /// <summary>Scene for the table tour: a 5 of diamonds on the discard pile.</summary>
    public static FenverelState TableScene() => Scenario.Build(
      Scenario.Sorted(Cs("")), null, null, new[] { C("5D") }, 1,
      null, null, null, null, 2, TurnPhase.Draw, 3, null);

    // ------------------------------------------------------------------ 1. table

    private static Lesson Table() => new Lesson("table", TutorialUnit.Basics, new LessonStep[] {
      new InfoStep("hand") { Focus = Spots(TableSpot.Hand),
        Args = A(N(Cfg.HandSize)) },
      new TapSpotStep("stock", TableSpot.Stock),
      new TapSpotStep("discard", TableSpot.Discard),
      new TapSpotStep("turn", TableSpots.SeatAt(2)),
      new TapSpotStep("bar", TableSpot.DescentBar) { Args = A(N(Cfg.MinDescentPoints)) },
      new TapSpotStep("ledger", TableSpot.Ledger),
      new InfoStep("done"),
    }, TableScene);

    // ------------------------------------------------------------------ 2. runs

    private static Lesson Runs() => new Lesson("runs", TutorialUnit.Melds, new LessonStep[] {
      new InfoStep("intro") { Cards = Cs("8H 9H 10H JD JS JH") },
      new JudgeStep("j1", Cs("8H 9H 10H"), true),
      new JudgeStep("j2", Cs("JH JD JS"), false),
      new JudgeStep("j3", Cs("9C 10C QC"), false),
      new InfoStep("ace") { Cards = Cs("AS 2S 3S") },
      new JudgeStep("j4", Cs("QD KD AD"), true),
      new JudgeStep("j5", Cs("KC AC 2C"), false),
      new BuildMeldStep("build", Cs("5D 6D 7D"), MeldKind.Run),
    });

    // ------------------------------------------------------------------ 3. sets

    private static Lesson Sets() => new Lesson("sets", TutorialUnit.Melds, new LessonStep[] {
      new InfoStep("intro") { Cards = Cs("6C 6D 6S") },
      new JudgeStep("j1", Cs("6C 6D 6S"), true),
      new JudgeStep("j2", Cs("6C 6D 6S 6S#1"), false),
      new JudgeStep("j3", Cs("KS KH QD"), false),
      new BuildMeldStep("build", Cs("8C 8D 8H"), MeldKind.Set),
    });

    // ------------------------------------------------------------------ arrange

    private static QuizStep ValueQuiz(string id, string cards, int[] options) {
      // The parsed cards are shared by the shown hand and the answer check, so the quiz grades
      // exactly the cards the learner sees.
      var shown = Cs(cards);
      // Answer is evaluated only when called: MeldRules.Classify values the shown meld, and the
      // result is that value's position in options, or -1 if none of the offered numbers matches.
      return new QuizStep(id) {
        Cards = shown,
        Options = options.Select(o => new TutorialText("tutorial.quiz.points", new NumArg(o))).ToList(),
        Answer = () => Array.IndexOf(options, MeldRules.Classify(shown).Value),
      };
    }

    /// <summary>
    /// The arrange step deals six cards with 5S 6S 7S as the target grouping; the value quizzes
    /// each offer three totals, and which one is correct is decided by MeldRules rather than stored
    /// here.
    /// </summary>
    private static Lesson Arrange() => new Lesson("arrange", TutorialUnit.Melds, new LessonStep[] {
      new InfoStep("intro") { Focus = Spots(TableSpot.Hand) },
      new ArrangeStep("arrange", Cs("5S JC 6S JH 7S JD"), Cs("5S 6S 7S")),
      new InfoStep("values"),
      ValueQuiz("q1", "AS 2S 3S 4S", new[] { 19, 10, 20 }),
      ValueQuiz("q2", "QH KH AH", new[] { 21, 31, 30 }),
      ValueQuiz("q3", "AC 2C 3C", new[] { 15, 6, 16 }),
    });

    // ------------------------------------------------------------------ 4. draw & throw

    /// <summary>Your turn with a known card on top of the stock: draw it, throw, the others pass.</summary>
    public static FenverelState DrawThrowScene() =>
      Scenario.Build(Scenario.Sorted(Cs("2H 3H 4D 7C 8D 2S 6D JC")), null,
        new[] { C("6S") }, new[] { C("KS") }, 3, null, null, null, null, 0, TurnPhase.Draw, 3, null);

    /// <summary>
    /// Steps run in order against DrawThrowScene; the draw step's success text names the 6S because
    /// that is the scene's known stock card, and after the throw Scripted.OthersPass plays the
    /// other seats.
    /// </summary>
    private static Lesson DrawThrow() => new Lesson("draw_throw", TutorialUnit.Turn, new LessonStep[] {
      new InfoStep("order") { Focus = Spots(TableSpot.Stock, TableSpot.Discard) },
      new MoveStep("draw") {
        Expect = Kinds(MoveKind.Draw), Focus = Spots(TableSpot.Stock),
        OkArgs = _ => A(new CardArg(C("6S"))) },
      new MoveStep("throw") {
        Expect = Kinds(MoveKind.Discard), Rule = StepRules.KeepMelds, Then = Scripted.OthersPass },
      new InfoStep("round") { Focus = Spots(TableSpot.Discard) },
    }, DrawThrowScene);

    // ------------------------------------------------------------------ 5. descent

    /// <summary>Take the K heart from the discard pile and lay down.</summary>
    public static FenverelState DescentScene() =>
      Scenario.Build(Scenario.Sorted(Cs("2H 3H 4D 8C 9D 10D JD QD 6S 6C 6D JH QH 3C")), null,
        new[] { C("2S") }, new[] { C("KH") }, 3, null, null, null, null, 0, TurnPhase.Draw, 3, null);

    /// <summary>
    /// The take step treats a plain draw as a wrong move worth explaining. The descend step's
    /// success text reports the first DescentValues entry from the state after the move. The throw
    /// step also permits extending melds before the discard.
    /// </summary>
    private static Lesson DescentLesson() => new Lesson("descent", TutorialUnit.Turn, new LessonStep[] {
      new InfoStep("rule") { Focus = Spots(TableSpot.DescentBar),
        Args = A(N(Cfg.MinDescentPoints), N(Cfg.MinDescentRuns)) },
      new MoveStep("take") {
        Expect = Kinds(MoveKind.Take), ExplainWrong = Kinds(MoveKind.Draw),
        Focus = Spots(TableSpot.Discard),
        OkArgs = _ => A(new CardArg(C("KH"))) },
      new MoveStep("descend") {
        Expect = Kinds(MoveKind.Descend), Focus = Spots(TableSpot.LayButton),
        OkArgs = after => A(N(after.DescentValues[0]))},
      new MoveStep("throw") {
        Expect = Kinds(MoveKind.Discard),
        Allow = Kinds(MoveKind.Extend), Rule = StepRules.NoCostlyThrow },
    }, DescentScene);

    // ------------------------------------------------------------------ 6. add

    /// <summary>Main phase with melds already down: add two cards to them, then throw.</summary>
    public static FenverelState AddScene() => Scenario.Build(
      Scenario.Sorted(Cs("6C 8H 8S 4H 4D 2C JC QC KC 5C")), null, null, null, -1,
      new[] {
        new TableMeld(0, Cs("6H 6D 6S")), new TableMeld(0, Cs("7H 7D 7S")),
        new TableMeld(1, Cs("8C 9C 10C")) },
      null, null, null, 0, TurnPhase.Act, 3, null);

    /// <summary>
    /// Two separate extend steps require two extensions before the throw; the scene starts in the
    /// Act phase, so no draw step is needed.
    /// </summary>
    private static Lesson Add() => new Lesson("add", TutorialUnit.Turn, new LessonStep[] {
      new InfoStep("intro") { Focus = Spots(TableSpot.MyMelds) },
      new MoveStep("add1") { Expect = Kinds(MoveKind.Extend) },
      new MoveStep("add2") { Expect = Kinds(MoveKind.Extend) },
      new MoveStep("throw") {
        Expect = Kinds(MoveKind.Discard), Rule = StepRules.NoCostlyThrow, Then = Scripted.OthersPass },
    }, AddScene);

    // ------------------------------------------------------------------ 7. kan

    public static FenverelState LastCardsScene(bool othersDown) {
      // Seat 0 has two melds down in both variants; with othersDown seat 1 gets two more, which is
      // the only difference between the Kan and Shofoh scenes.
      var ms = new List<TableMeld> { new TableMeld(0, Cs("5D 6D 7D")),
        new TableMeld(0, Cs("JC JH JS")) };
      if (othersDown) { ms.Add(new TableMeld(1, Cs("5H 5C 5S"))); ms.Add(new TableMeld(1, Cs("6H 6C 6S"))); }
      // The two-card hand leaves one card to add and one to throw, the sequence the Kan and Shofoh
      // lessons ask for and LedgerScene plays.
      return Scenario.Build(Scenario.Sorted(Cs("8D 3C")), null, null, null, -1, ms,
        null, null, null, 0, TurnPhase.Act, 3, null);
    }

    /// <summary>KAN: add onto your own meld, then throw the last card and the round ends there.
    /// Here the opponents have melds down.</summary>
    private static Lesson Kan() => new Lesson("kan", TutorialUnit.Scoring, new LessonStep[] {
      new InfoStep("what"),
      new MoveStep("add") { Expect = Kinds(MoveKind.Extend), ExplainWrong = Kinds(MoveKind.Discard) },
      new MoveStep("out") { Expect = Kinds(MoveKind.Discard) },
      new ResultStep("result") { Args = A(N(Cfg.KanCredit), N(Cfg.KanNeverDescendedPenalty)) },
    }, () => LastCardsScene(othersDown: true));

    // ------------------------------------------------------------------ 8. hand

    public static FenverelState HandScene() => Scenario.Build(
      Scenario.Sorted(Cs("5H 6H 7H 8H 2D 2S 2C 5C 6C 7C 9H 3S 9S 9D")), null, null, null, -1, null,
      new bool[4], null, null, 0, TurnPhase.Act, 3, null);

    /// <summary>
    /// The lay step accepts either a descent or a hand move and reports the size of seat 0's hand
    /// afterwards; the throw step is skipped when the lay has already moved the game out of the Act
    /// phase.
    /// </summary>
    private static Lesson Hand() => new Lesson("hand", TutorialUnit.Scoring, new LessonStep[] {
      new InfoStep("what") {
        // HandSize + 1 is passed alongside HandSize so both counts come from config rather than
        // literal numbers.
        Args = A(N(Cfg.HandSize), N(Cfg.HandSize + 1), N(Cfg.MinDescentPoints)) },
      new MoveStep("lay") {
        Expect = Kinds(MoveKind.Descend, MoveKind.Hand), Focus = Spots(TableSpot.HandButton),
        OkArgs = after => A(N(after.Hands[0].Count)) },
      new MoveStep("throw") {
        Expect = Kinds(MoveKind.Discard),
        Skip = g => g.Phase != TurnPhase.Act,
        OkArgs = _ => A(N(Cfg.GoOutCredit)) },
      new MoveStep("greed") { Expect = Kinds(MoveKind.Greed), Args = A(N(Cfg.GreedPlainBonus)) },
      new ResultStep("result") { Args = A(N(Cfg.GoOutCredit), N(Cfg.NeverDescendedPenalty),
        N(Cfg.HandMultiplier)) },
    }, HandScene);

    // ------------------------------------------------------------------ 9. shofoh

    private static Lesson Shofoh() => new Lesson("shofoh", TutorialUnit.Scoring, new LessonStep[] {
      new InfoStep("what"),
      new MoveStep("add") { Expect = Kinds(MoveKind.Extend), ExplainWrong = Kinds(MoveKind.Discard) },
      new MoveStep("out") { Expect = Kinds(MoveKind.Discard) },
      new MoveStep("choose") { Expect = Kinds(MoveKind.Declare), Args = A(N(Cfg.KanCredit), N(Cfg.ShofohPlainCredit)),
        OkPart = after => after.ShofohSeat != null ? "ok_shofoh" : "ok_kan" },
      new InfoStep("rules") { Args = A(N(Cfg.ShofohPlainCredit),
        N(2 * Cfg.ShofohPlainCredit), N(Cfg.ShofohPlainNeverDescendedPenalty)) },
    }, () => LastCardsScene(othersDown: false));

    // ------------------------------------------------------------------ 10. ledger

    private static FenverelState _ledger;

    /// <summary>
    /// Built once and cached in _ledger, so later calls, including the quiz Answer lambdas, return
    /// the same object.
    /// </summary>
    public static FenverelState LedgerScene() {
      if (_ledger != null) return _ledger;
      var rules = FenverelRules.Instance;
      // Round 1: lay down the hand plan, throw the leftover, charge 2 Greed.
      var s0 = HandScene();
      // HandPlan supplies both the groups to lay and the leftover card; Leftover is read with
      // .Value, so this relies on the plan having one.
      var plan = rules.HandPlan(s0, 0);
      // Each Apply returns a new state that the next call must take, so the descent, the discard
      // of the leftover and the Greed charge happen in that order.
      var s1 = rules.Apply(s0, new Descend(0, plan.Groups));
      s1 = rules.Apply(s1, new DiscardCard(0, plan.Leftover.Value));
      s1 = rules.Apply(s1, new ChargeGreed(0, 2));
      // Round 2: add the 8D to a meld, throw the 3C.
      var s2 = LastCardsScene(othersDown: true);
      // Extends meld index 1 with the 8D, leaving the 3C as the last card for the following
      // discard.
      s2 = rules.Apply(s2, new ExtendMeld(0, C("8D"), 1));
      s2 = rules.Apply(s2, new DiscardCard(0, C("3C")));
      // Both rounds as one game record.
      var r0 = s1.RoundScores; var r1 = s2.RoundScores;
      // Round 1 endings come before round 2, matching the order of RoundHistory.
      var endings = s1.RoundEndings.Concat(s2.RoundEndings).ToList();
      // Per-seat sum of the two round scores, e.g. 40 and -10 for a seat give 30; both RoundScores
      // lists must hold SeatCount entries.
      var totals = Enumerable.Range(0, s2.Config.SeatCount).Select(s => r0[s] + r1[s]).ToList();
      // The returned ledger is the round 2 end state with history, endings and totals replaced, so
      // every other table field comes from round 2.
      _ledger = s2.With(b => {
        b.RoundHistory = new List<IReadOnlyList<int>> { r0.ToList(), r1.ToList() };
        b.RoundEndings = endings; b.Totals = totals;
      });
      return _ledger;
    }

    /// <summary>First seat whose total is best by <paramref name="better"/>.</summary>
    private static int SeatWhere(IReadOnlyList<int> totals, Func<int, int, bool> better) {
      // Starts at seat 0 and moves only on a strict improvement, so ties go to the lower seat:
      // with a > b and totals 10, 30, 30, 5 the result is 1; an empty list yields 0.
      var best = 0;
      for (var s = 1; s < totals.Count; s++) if (better(totals[s], totals[best])) best = s;
      return best;
    }

    /// <summary>
    /// Always four options, seats 0 to 3, independent of Config.SeatCount; the quiz answers are
    /// indices into this list.
    /// </summary>
    private static IReadOnlyList<TutorialText> SeatOptions() =>
      Enumerable.Range(0, 4).Select(s => new TutorialText("tutorial.quiz.seat", new SeatArg(s))).ToList();

    /// <summary>
    /// The leader answer is the seat whose place is 1 (or -1 if none), and the dealer step's answer
    /// is the seat with the highest total via SeatWhere; both read the cached LedgerScene.
    /// </summary>
    private static Lesson Ledger() => new Lesson("ledger", TutorialUnit.Scoring, new LessonStep[] {
      new InfoStep("intro") { Ledger = true, Focus = Spots(TableSpot.Ledger) },
      new QuizStep("leader") { Options = SeatOptions(),
        Answer = () => LedgerScene().Places.ToList().IndexOf(1) },
      new QuizStep("dealer") { Options = SeatOptions(),
        Answer = () => SeatWhere(LedgerScene().Totals, (a, b) => a > b) },
      new InfoStep("done") { Args = A(N(Cfg.Rounds)) },
    }, LedgerScene);
  }
}
