/*
 * Builds the tutorial's ordered lesson list. Each lesson is a BintLesson made of info, tap, quiz,
 * move and result steps, and some also get a factory for the game state the steps run on. Scenes
 * are laid out by hand from card face strings through BintScenario.Build, or found by searching
 * seeded new games. Several scenes and played-out states are cached in static fields on first use.
 * Quiz answers are lambdas that compute the right option index from the rules code. Move steps can
 * attach a rule that returns a BintVerdict to comment on a legal move, or null to add nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fenverel.Domain.Bint;
using Fenverel.Tutorial;

namespace Fenverel.Features.Tutorial.Bint
{
    /// <summary>The tutorial's lessons, in order, with the scenes they are played on.</summary>
    public static class BintLessonCatalog
    {
        /// <summary>
        /// Seat index 0, the seat the summaries call "my seat". Hands, legal plays, minus flags,
        /// pass targets and score rows are all read at this index.
        /// </summary>
        private const int Me = 0;

        /// <summary>
        /// Lesson list, built on the first read of All and reused after that.
        /// </summary>
        static List<BintLesson> _all;
        /// <summary>
        /// Hold the first seeded new game that passed the search in PickScene or TieScene, so each
        /// seed search runs at most once per process.
        /// </summary>
        static BintState _pick;
        static BintState _tie;
        /// <summary>
        /// Cache states reached by applying moves or by advancing a lesson session; each is filled
        /// by its ??= getter on first call.
        /// </summary>
        static BintState _second;
        static BintState _followAfter;
        static BintState _fasl;
        static BintState _endAfter;

        /// <summary>
        /// Short builders that keep the step tables compact: C and Cs turn face text into card ids
        /// through BintScenario, Spots and Kinds wrap sets, and A gathers arguments.
        /// </summary>
        static int C(string face) => BintScenario.C(face);

        static List<int> Cs(string faces) => BintScenario.Cs(faces);

        static HashSet<BintSpot> Spots(params BintSpot[] s) => new HashSet<BintSpot>(s);

        static HashSet<BintMoveKind> Kinds(params BintMoveKind[] k) => new HashSet<BintMoveKind>(k);

        static TutorialArg[] A(params TutorialArg[] a) => a;

        static NumArg N(int v) => new NumArg(v);

        static CardArg Card(int id) => new CardArg(id);

        static SeatArg Seat(int s) => new SeatArg(s);

        /// <summary>
        /// Both are properties, so every read builds a new BintOptions or calls BintScenario.Book
        /// again; nothing is shared between uses.
        /// </summary>
        static BintOptions Book => new BintOptions();

        static BintState BookState => BintScenario.Book();

        /// <summary>
        /// The order here is the tutorial order that After walks. Building the list also runs the
        /// scene code that the steps read eagerly (the PickScene and TieScene searches,
        /// MinusFailScore, FaslExample), so an exception there escapes from the first read of All.
        /// </summary>
        public static IReadOnlyList<BintLesson> All => _all ??= new List<BintLesson>
        {
            Table(), Points(), Dealer(), Trick(), Follow(), Void(), Pass(), Double(), Minus(), Score(),
            Collect(), End(),
        };

        /// <summary>
        /// Returns null when no lesson has the id.
        /// </summary>
        public static BintLesson ById(string id) => All.FirstOrDefault(l => l.Id == id);

        /// <summary>
        /// Keeps catalog order, since Where preserves the order of All.
        /// </summary>
        public static List<BintLesson> OfUnit(BintUnit unit) => All.Where(l => l.Unit == unit).ToList();

        /// <summary>
        /// Gives the lesson that follows id in All, or null when id is the last lesson or is not
        /// found.
        /// </summary>
        public static BintLesson After(string id)
        {
            var all = All.ToList();
            var i = all.FindIndex(l => l.Id == id);
            // Example: "end" sits at index 11 of 12, and 12 is not below Count, so the result is
            // null. An unknown id gives -1 and is also null.
            return i >= 0 && i + 1 < all.Count ? all[i + 1] : null;
        }

        // ---------------------------------------------------------------------------------------------------
        // Options — four seats, so the four seat texts
        // ---------------------------------------------------------------------------------------------------

        static IReadOnlyList<TutorialText> SeatOptions() =>
            Enumerable.Range(0, 4).Select(s => new TutorialText("bint_tutorial.quiz.seat", Seat(s))).ToList();

        /// <summary>
        /// Option i shows values[i], so a quiz built on this answers with an index into that same
        /// array.
        /// </summary>
        static IReadOnlyList<TutorialText> Numbers(params int[] values) =>
            values.Select(v => new TutorialText("bint_tutorial.quiz.points", N(v))).ToList();

        /// <summary>
        /// Index 0 is "no" and index 1 is "yes"; the quizzes that use this return 1 for yes.
        /// </summary>
        static IReadOnlyList<TutorialText> YesNo() => new[]
        {
            new TutorialText("bint_tutorial.quiz.no"),
            new TutorialText("bint_tutorial.quiz.yes"),
        };

        // ---------------------------------------------------------------------------------------------------
        // TABLE
        // ---------------------------------------------------------------------------------------------------

        public static BintState TableScene()
        {
            // Only seat 0's thirteen cards are listed. The other three hands are passed as null,
            // and Build is left to fill them.
            return BintScenario.Build(
                new IReadOnlyList<int>[] { Cs("AS 9S 4S QH 8H 3H KD 10D 6D 2D AC JC 5C"), null, null, null },
                BintPhase.Play, 0, 1, 1, Cs("7C"),
                new IReadOnlyList<int>[] { Cs(""), null, null, Cs("") },
                null, null, -1, -1, null, null, null, 7);
        }

        /// <summary>
        /// Most steps point at a board spot; the rank quiz lists KC as option 0 and AC as option 1.
        /// It answers 1 when Bc.Power gives AC the larger value, so the answer follows that
        /// function rather than a fixed index. TableScene is passed as a method group, so the
        /// lesson gets a new state each time it calls it.
        /// </summary>
        static BintLesson Table()
        {
            const string scene = "table"; const BintUnit unit = BintUnit.Basics;
            return new BintLesson(scene, unit, new BintStep[]
            {
                new BintInfoStep("hand") { Focus = Spots(BintSpot.Hand),
                    Args = A(N(BintScenario.Config().HandSize)) },
                new BintTapStep("order", BintSpot.Seat1),
                new BintTapStep("turn", BintSpot.Seat2),
                new BintTapStep("trick", BintSpot.Trick),
                new BintTapStep("ledger", BintSpot.Ledger),
                new BintInfoStep("suits") { Cards = Cs("AS AH AD AC") },
                new BintQuizStep("rank") { Cards = Cs("KC AC"),
                    Options = new[] { new TutorialText("bint_tutorial.quiz.card", Card(C("KC"))),
                                      new TutorialText("bint_tutorial.quiz.card", Card(C("AC"))) },
                    Answer = () => Bc.Power(C("AC")) > Bc.Power(C("KC")) ? 1 : 0 },
                new BintInfoStep("done"),
            }, TableScene);
        }

        // ---------------------------------------------------------------------------------------------------
        // POINTS
        // ---------------------------------------------------------------------------------------------------

        static int Value(string face) => BintRules.CardValue(BookState, C(face));

        /// <summary>
        /// The options are the int array itself, so the right index is wherever the total from
        /// BintDiagnosis.Points lands in it. A total missing from the array gives -1. BookState is
        /// rebuilt on every Answer call.
        /// </summary>
        static BintQuizStep PointsQuiz(string id, string cards, int[] options)
        {
            var shown = Cs(cards);
            return new BintQuizStep(id)
            {
                Cards = shown,
                Options = Numbers(options),
                Answer = () => Array.IndexOf(options, BintDiagnosis.Points(BookState, shown)),
            };
        }

        /// <summary>
        /// No scene factory is passed here. The "total" step sums the points of every card id from
        /// 0 to 51 under the book state.
        /// </summary>
        static BintLesson Points()
        {
            const string scene = "points"; const BintUnit unit = BintUnit.Basics;
            return new BintLesson(scene, unit, new BintStep[]
            {
                new BintInfoStep("intro") { Cards = Cs("QS 10D 5H"),
                    Args = A(Card(Bc.QueenOfSpades), N(Value("QS")),
                             Card(Bc.TenOfDiamonds), N(Value("10D")), N(Value("5H"))) },
                PointsQuiz("q1", "QS 3H 9H 4C", new[] { 13, 15, 16 }),
                PointsQuiz("q2", "10D KD JH 2D", new[] { 11, 10, 21 }),
                new BintInfoStep("zero") { Cards = Cs("AS KS AD JC") },
                new BintInfoStep("total") { Args = A(N(BintDiagnosis.Points(BookState, Enumerable.Range(0, 52)))) },
            });
        }

        // ---------------------------------------------------------------------------------------------------
        // DEALER: the pick, the tie, who leads, round two, five seats
        // ---------------------------------------------------------------------------------------------------

        public static BintState PickScene()
        {
            // The cached game is returned on later calls, so every caller sees the same deal.
            if (_pick != null) return _pick;
            // Seeds 1 to 499 are tried in order. The first game with exactly one dealer-reveal row
            // and a dealer other than seat 0 is kept. If none qualifies, the throw below escapes
            // and the Dealer lesson cannot be built.
            for (var n = 1; n < 500; n++)
            {
                var s = BintRules.NewGame(BintScenario.Config(), n);
                if (s.DealerReveals.Count == 1 && s.Dealer != Me) return _pick = s;
            }
            throw new InvalidOperationException("no single-reveal seed");
        }

        public static BintState TieScene()
        {
            // Same search as PickScene, with up to 1999 seeds and a condition of two or more
            // reveal rows.
            if (_tie != null) return _tie;
            for (var n = 1; n < 2000; n++)
            {
                var s = BintRules.NewGame(BintScenario.Config(), n);
                if (s.DealerReveals.Count >= 2) return _tie = s;
            }
            throw new InvalidOperationException("no tied seed");
        }

        /// <summary>
        /// Reads only the first reveal row, skips negative entries and returns every index whose
        /// card shares the lowest Bc.Power.
        /// </summary>
        public static List<int> Tied(BintState s)
        {
            var row = s.DealerReveals[0];
            // Example: for a row [a, -1, b, c] where a and c share the lowest value, the result is
            // [0, 3]. If every entry is negative, Min has nothing to read and throws.
            var low = row.Where(c => c >= 0).Min(Bc.Power);
            return Enumerable.Range(0, row.Length)
                .Where(i => row[i] >= 0 && Bc.Power(row[i]) == low).ToList();
        }

        /// <summary>
        /// Plays out the PickScene round through BintLessonPolicy.PlayRound, then applies Next for
        /// seat 0. The "next" quiz reads the dealer from the resulting state.
        /// </summary>
        public static BintState SecondRound() => _second ??= BintRules.Apply(
            BintLessonPolicy.PlayRound(PickScene()), BintMove.Next(Me));

        /// <summary>
        /// PickScene and TieScene run while this array is built, because SeatCards, Focus and Args
        /// read them directly. Only the Answer lambdas are deferred. The "tie" step names the first
        /// two tied seats.
        /// </summary>
        static BintLesson Dealer()
        {
            const string scene = "dealer"; const BintUnit unit = BintUnit.Basics;
            return new BintLesson(scene, unit, new BintStep[]
            {
                new BintQuizStep("pick")
                {
                    // The pick quiz shows the reveal row and answers with the dealer index; its
                    // options are the four seat texts in seat order.
                    SeatCards = PickScene().DealerReveals[0],
                    Options = SeatOptions(),
                    Answer = () => PickScene().Dealer,
                },
                new BintInfoStep("tie")
                {
                    SeatCards = TieScene().DealerReveals[0],
                    Focus = new HashSet<BintSpot>(Tied(TieScene()).Select(BintSpots.SeatAt)),
                    Args = A(Seat(Tied(TieScene())[0]), Seat(Tied(TieScene())[1])),
                },
                new BintQuizStep("lead") { Dealer = PickScene().Dealer, Options = SeatOptions(),
                    Answer = () => PickScene().Leader,
                    Args = A(Seat(PickScene().Dealer), N(BintScenario.Config().HandSize)) },
                new BintQuizStep("next") { Dealer = PickScene().Dealer, Options = SeatOptions(),
                    Answer = () => SecondRound().Dealer },
                new BintInfoStep("five")
                {
                    Cards = Cs("2D 2C"),
                    Args = A(N(new BintConfig(5, 151).DeckSize),
                             N(new BintConfig(5, 151).HandSize)),
                },
            });
        }

        // ---------------------------------------------------------------------------------------------------
        // TRICK
        // ---------------------------------------------------------------------------------------------------

        public static readonly ShownTrick TrickClubs = T(1, "9C KC 4C 7C");
        /// <summary>
        /// Leader 3 gives seats 3, 0, 1, 2, so AH is seat 0's card in this trick.
        /// </summary>
        public static readonly ShownTrick TrickOffSuit = T(3, "5D AH JD 2D");
        /// <summary>
        /// Leader 0 gives seats 0 through 3 in order.
        /// </summary>
        public static readonly ShownTrick TrickQueen = T(0, "8S QS AS 3H");

        /// <summary>
        /// Cards are listed in play order. Card i is given to seat (leader + i) % 4, so the seat
        /// numbers wrap after seat 3.
        /// </summary>
        static ShownTrick T(int leader, string cards)
        {
            var faces = Cs(cards);
            // Example: T(3, "5D AH JD 2D") gives seats [3, 0, 1, 2]. With one card, as in the
            // Trick rule step, only the leader is listed.
            return new ShownTrick(Enumerable.Range(0, faces.Count).Select(i => (leader + i) % 4).ToList(), faces);
        }

        /// <summary>
        /// The answer is whatever ShownTrick reports as the winner, and the seat options map
        /// one-to-one onto it. The intro args are the leader and the led card. The OK args add the
        /// trick's points under the book state.
        /// </summary>
        static BintQuizStep WinnerQuiz(string id, ShownTrick t) => new BintQuizStep(id)
        {
            Trick = t,
            Options = SeatOptions(),
            Answer = () => t.Winner,
            Args = A(Seat(t.Seats[0]), Card(t.Cards[0])),
            OkArgs = _ => A(Seat(t.Winner), N(BintDiagnosis.Points(BookState, t.Cards))),
        };

        /// <summary>
        /// No scene factory is passed; every step works on fixed ShownTrick values.
        /// </summary>
        static BintLesson Trick()
        {
            const string scene = "trick"; const BintUnit unit = BintUnit.Tricks;
            return new BintLesson(scene, unit, new BintStep[]
            {
                new BintInfoStep("rule") { Trick = T(1, "9C") },
                WinnerQuiz("t1", TrickClubs), WinnerQuiz("t2", TrickOffSuit), WinnerQuiz("t3", TrickQueen),
                new BintInfoStep("done"),
            });
        }

        // ---------------------------------------------------------------------------------------------------
        // FOLLOW
        // ---------------------------------------------------------------------------------------------------

        public static BintState FollowScene()
        {
            // Only seats 0 and 1 get listed hands; seats 2 and 3 are passed as null.
            return BintScenario.Build(
                new IReadOnlyList<int>[] { Cs("KS 3H 8D JC 6C"), Cs("5S 2H 9D KC QC"), null, null },
                BintPhase.Play, 1, 1, 2, Cs("9C 10D"), null, new[] { 2, 2, 2, 2 },
                null, -1, -1, null, null, null, 7);
        }

        /// <summary>
        /// The kind test comes first, so m.Card is only read for play moves.
        /// </summary>
        static BintVerdict Duck(BintState g, BintMove m)
        {
            // Gives no verdict unless the played card beats the trick according to
            // BintDiagnosis.Beats.
            if (m.Kind != BintMoveKind.Play || !BintDiagnosis.Beats(g, m.Card)) return null;
            var points = BintDiagnosis.Points(g, g.TrickCards);
            // A trick worth 0 points gives no objection, even when the card would win it.
            if (points == 0) return null;
            // Legal plays for seat 0 that would not beat the trick. With none, a winning card
            // cannot be avoided and no verdict is given.
            var losers = BintRules.LegalPlays(g, Me).Where(c => !BintDiagnosis.Beats(g, c)).ToList();
            // The verdict marks the played card as bad and every non-winning legal play as good.
            // Its text names the current best card and the points at stake.
            return losers.Count == 0 ? null : new BintVerdict(
                new TutorialText("bint_tutorial.why.would_win", Card(m.Card), Card(BintDiagnosis.Best(g)), N(points)),
                null) { BadCards = new HashSet<int> { m.Card }, GoodCards = new HashSet<int>(losers) };
        }

        /// <summary>
        /// The rule step reads LedSuit.Value, so it needs a scene where a suit has already been
        /// led. The ArgsOf and OkArgs lambdas get the live state before or after the move, not
        /// FollowScene.
        /// </summary>
        static BintLesson Follow()
        {
            const string scene = "follow"; const BintUnit unit = BintUnit.Tricks;
            return new BintLesson(scene, unit, new BintStep[]
            {
                new BintInfoStep("rule")
                    { ArgsOf = g => A(new KeyArg(BintDiagnosis.SuitKey(g.LedSuit.Value))) },
                new BintMoveStep("play") { Expect = Kinds(BintMoveKind.Play), Rule = Duck,
                    ArgsOf = g => A(Card(g.TrickCards[0]), Card(g.TrickCards[1])),
                    OkArgs = after => A(Seat(after.LastTrickWinner), N(BintDiagnosis.Points(after, after.LastTrickCards))) },
                new BintQuizStep("leads") { Options = SeatOptions(), Answer = () => FollowAfter().Leader },
                new BintInfoStep("done"),
            }, FollowScene);
        }

        /// <summary>
        /// Starts a new session of the follow lesson and passes it with 2 to
        /// BintTutorialDev.Advance, then caches the game. The leads quiz calls it from its Answer
        /// lambda, so it runs after the catalog exists, not while Follow() builds it.
        /// </summary>
        public static BintState FollowAfter() => _followAfter ??= BintTutorialDev.Advance(
            BintLessonSession.Start(ById("follow")), 2).Game;

        // ---------------------------------------------------------------------------------------------------
        // VOID: nothing to follow, so anything dumps
        // ---------------------------------------------------------------------------------------------------

        public static BintState VoidScene()
        {
            // Seat 0 holds no diamond here, so any of its four cards is a legal reply to the three
            // diamonds given.
            return BintScenario.Build(
                new IReadOnlyList<int>[] { Cs("QS 3S 9H 6C"), null, null, null },
                BintPhase.Play, 0, 1, 1, Cs("5D KD 7D"), null, new[] { 2, 3, 2, 2 },
                null, -1, -1, null, null, null, 7);
        }

        /// <summary>
        /// The dump step looks up the best card's seat by finding that card in TrickCards and
        /// reading TrickSeats at the same index. OkPart picks the "ok_queen" text when the finished
        /// trick holds the queen. The trump quiz finds AH at index 1 of TrickOffSuit, which is seat
        /// 0, and answers yes (1) only when that seat is the trick's winner.
        /// </summary>
        static BintLesson Void()
        {
            const string scene = "void"; const BintUnit unit = BintUnit.Tricks;
            return new BintLesson(scene, unit, new BintStep[]
            {
                new BintInfoStep("rule")
                    { ArgsOf = g => A(new KeyArg(BintDiagnosis.SuitKey(g.LedSuit.Value))) },
                new BintMoveStep("dump") { Expect = Kinds(BintMoveKind.Play),
                    ArgsOf = g => A(Card(BintDiagnosis.Best(g)),
                        Seat(g.TrickSeats[g.TrickCards.IndexOf(BintDiagnosis.Best(g))]), Card(Bc.QueenOfSpades)),
                    HintCards = _ => new[] { Bc.QueenOfSpades },
                    OkPart = after => after.LastTrickCards.Contains(Bc.QueenOfSpades) ? "ok_queen" : "ok_other",
                    OkArgs = after => A(Seat(after.LastTrickWinner), N(BintDiagnosis.Points(after, after.LastTrickCards))) },
                new BintQuizStep("trump") { Trick = TrickOffSuit, Options = YesNo(),
                    Answer = () => TrickOffSuit.Winner == TrickOffSuit.Seats[
                        new List<int>(TrickOffSuit.Cards).IndexOf(C("AH"))] ? 1 : 0,
                    Args = A(Card(C("AH"))) },
                new BintInfoStep("done"),
            }, VoidScene);
        }

        // ---------------------------------------------------------------------------------------------------
        // PASS: picking cards, and the order of the directions
        // ---------------------------------------------------------------------------------------------------

        public static BintState PassScene()
        {
            // Pass phase, with a new bool[4] that starts all false.
            return BintScenario.Build(
                new IReadOnlyList<int>[] { Cs("QS 7S 4S AH KH 9H 2H 10D JD 5D AC 8C 3C"), null, null, null },
                BintPhase.Pass, 3, 1, -1, null, null, null,
                null, -1, -1, null, new bool[4], null, 7);
        }

        /// <summary>
        /// Gives a verdict only for a pass by a seat 0 that holds the queen of spades and leaves it
        /// out of the passed cards. Any other move, or a pass that includes the queen, gives null.
        /// </summary>
        static BintVerdict PassQueen(BintState g, BintMove m)
        {
            if (m.Kind != BintMoveKind.Pass || m.Cards.Contains(Bc.QueenOfSpades)
                || !g.Hands[Me].Contains(Bc.QueenOfSpades)) return null;
            // The text carries the queen's current value from BintRules.QueenValue, and the queen
            // is marked as the good card.
            return new BintVerdict(new TutorialText("bint_tutorial.why.keep_queen",
                Card(Bc.QueenOfSpades), N(BintRules.QueenValue(g))),
                null) { GoodCards = new HashSet<int> { Bc.QueenOfSpades } };
        }

        /// <summary>
        /// Option order for the "next" quiz. The answer lower-cases the Direction value's name and
        /// looks it up here, so these strings must match those names; a name not found gives -1.
        /// </summary>
        static readonly string[] DirOrder = { "left", "right", "across", "none" };

        /// <summary>
        /// The "dir" step names the seat that PassTarget gives for seat 0. The "next" quiz asks for
        /// the direction one round after PassScene's round. The "five" step lists the five-seat
        /// directions for rounds 1 to 3.
        /// </summary>
        static BintLesson Pass()
        {
            const string scene = "pass"; const BintUnit unit = BintUnit.Before;
            return new BintLesson(scene, unit, new BintStep[]
            {
                new BintInfoStep("what") { Focus = Spots(BintSpot.Hand),
                    ArgsOf = g => A(N(g.Config.PassCount)) },
                new BintInfoStep("dir") { Focus = Spots(BintSpot.Seat3),
                    ArgsOf = g => A(new KeyArg(BintDiagnosis.DirKey(g.Dir)), Seat(BintRules.PassTarget(g.Seats, Me, g.Dir))) },
                new BintMoveStep("pick") { Expect = Kinds(BintMoveKind.Pass), Rule = PassQueen,
                    Focus = Spots(BintSpot.PassButton),
                    ArgsOf = g => A(N(g.Config.PassCount), Card(Bc.QueenOfSpades)),
                    HintCards = _ => Cs("QS AH KH 10D"),
                    OkArgs = after => A(new CardsArg(after.Received[Me]), Seat(PassFrom(after))) },
                new BintQuizStep("next")
                {
                    Options = DirOrder.Select(d => new TutorialText("bint_tutorial.dir." + d)).ToList(),
                    Answer = () => Array.IndexOf(DirOrder, BintRules.Direction(4, PassScene().Round + 1)
                        .ToString().ToLowerInvariant()),
                    Args = A(N(PassScene().Round + 1)),
                },
                new BintInfoStep("five") { Args = A(N(new BintConfig(5, 151).PassCount),
                    new KeyArg(BintDiagnosis.DirKey(BintRules.Direction(5, 1))),
                    new KeyArg(BintDiagnosis.DirKey(BintRules.Direction(5, 2))),
                    new KeyArg(BintDiagnosis.DirKey(BintRules.Direction(5, 3)))) },
            }, PassScene);
        }

        /// <summary>The seat whose picks come to my seat, per <see cref="BintRules.PassTarget"/>.</summary>
        public static int PassFrom(BintState s)
        {
            // Scans the seats in order and returns the first seat other than Me whose pass target
            // is Me.
            for (var seat = 0; seat < s.Seats; seat++)
                if (seat != Me && BintRules.PassTarget(s.Seats, seat, s.Dir) == Me) return seat;
            // Gives -1 when no seat's target is Me under the current direction.
            return -1;
        }

        // ---------------------------------------------------------------------------------------------------
        // DOUBLE
        // ---------------------------------------------------------------------------------------------------

        public static BintState DoubleScene()
        {
            // Window phase. Seat 0's hand holds QS and 10D, which the two reveal steps need.
            return BintScenario.Build(
                new IReadOnlyList<int>[] { Cs("QS 6S 4S 2S 7H 3H 10D 5D 3D 2D 9C 5C 2C"), null, null, null },
                BintPhase.Window, 2, 4, -1, null, null, null,
                null, -1, -1, new[] { 18, 31, 22, 9 }, new bool[4], null, 7);
        }

        /// <summary>Asks for the given card to be revealed before any other.</summary>
        static BintStepRule RevealOnly(int card) =>
            (g, m) => m.Kind == BintMoveKind.Reveal && m.Card != card
                ? new BintVerdict(new TutorialText("bint_tutorial.why.reveal_this_first", Card(card)),
                    null) { GoodSpots = new HashSet<BintSpot> { card == Bc.QueenOfSpades
                        ? BintSpot.RevealQueen : BintSpot.RevealTen } }
                : null;

        /// <summary>Who paid the queen on that deal — computed, so the quiz's answer is never one written down.</summary>
        public static int QueenPaidBy()
        {
            // The two fixed hands; only his holds QS, and his goes to seat 2 below.
            var mine = Cs("AC 9C 6C 4C KD 8D 5D 3D");
            var his = Cs("KS QS 8S 5S JC 10C 7C 2C");
            // Cards in neither hand that Bc.IsPoint does not mark, kept in id order.
            var plain = Enumerable.Range(0, 52)
                .Where(c => !mine.Contains(c) && !his.Contains(c) && !Bc.IsPoint(c)).ToList();
            // Every card Bc.IsPoint marks except the queen of spades.
            var points = Enumerable.Range(0, 52)
                .Where(c => Bc.IsPoint(c) && c != Bc.QueenOfSpades).ToList();
            // Seat 1 gets all but the last four plain cards plus every other point card. Seat 3
            // gets those last four plain cards, so the queen is seat 2's only listed point card.
            var m = plain.Take(plain.Count - 4).Concat(points).ToList();
            var h = plain.Skip(plain.Count - 4).ToList();
            // Returns 2 when seat 2's card points come to twice the book value of QS, and 0
            // otherwise. The "who" quiz maps 2 to option 0 (on seat 2) and anything else to option
            // 1.
            return BintScenario.Score(new[] { mine, m, his, h }, null, 0, -1)
                .Seats[2].CardPoints == 2 * Value("QS") ? 2 : 0;
        }

        /// <summary>
        /// Each reveal step uses RevealOnly, so revealing the other card first gets a verdict.
        /// ExplainWrong lists the other buttons that earn an explanation instead of being ignored.
        /// The OK args read values from the state after the reveal, so they show the revealed
        /// values.
        /// </summary>
        static BintLesson Double()
        {
            const string scene = "double"; const BintUnit unit = BintUnit.Before;
            return new BintLesson(scene, unit, new BintStep[]
            {
                new BintInfoStep("what") { Focus = Spots(BintSpot.Values),
                    Args = A(Card(Bc.QueenOfSpades), Card(Bc.TenOfDiamonds)) },
                new BintMoveStep("queen") { Expect = Kinds(BintMoveKind.Reveal), Rule = RevealOnly(Bc.QueenOfSpades),
                    Focus = Spots(BintSpot.RevealQueen), ExplainWrong = Kinds(BintMoveKind.Ready, BintMoveKind.Minus),
                    Args = A(Card(Bc.QueenOfSpades)),
                    OkArgs = after => A(N(BintRules.QueenValue(after))) },
                new BintMoveStep("ten") { Expect = Kinds(BintMoveKind.Reveal), Rule = RevealOnly(Bc.TenOfDiamonds),
                    Focus = Spots(BintSpot.RevealTen), ExplainWrong = Kinds(BintMoveKind.Ready, BintMoveKind.Minus),
                    Args = A(Card(Bc.TenOfDiamonds)),
                    OkArgs = after => A(N(BintRules.TenValue(after)), N(BintRules.HeartValue(after))) },
                new BintQuizStep("who")
                {
                    Options = new[] { new TutorialText("bint_tutorial.quiz.on_seat", Seat(2)),
                                      new TutorialText("bint_tutorial.quiz.on_me") },
                    // The answer is COMPUTED, not written down beside the arguments.
                    Answer = () => QueenPaidBy() == 2 ? 0 : 1,
                    Args = A(Seat(2), Card(Bc.QueenOfSpades)),
                    OkArgs = g => A(N(BintRules.QueenValue(g)), Seat(2)),
                },
                new BintInfoStep("rules"),
                new BintMoveStep("ready") { Expect = Kinds(BintMoveKind.Ready), Focus = Spots(BintSpot.ReadyButton),
                    ExplainWrong = Kinds(BintMoveKind.Minus) },
            }, DoubleScene);
        }

        // ---------------------------------------------------------------------------------------------------
        // MINUS
        // ---------------------------------------------------------------------------------------------------

        public static BintState MinusScene()
        {
            // Same window setup as DoubleScene, but with a hand of low cards.
            return BintScenario.Build(
                new IReadOnlyList<int>[] { Cs("5S 4S 3S 2S 4H 3H 2H 6D 4D 3D 5C 3C 2C"), null, null, null },
                BintPhase.Window, 2, 4, -1, null, null, null,
                null, -1, -1, new[] { 18, 31, 22, 9 }, new bool[4], null, 7);
        }

        /// <summary>
        /// Seat 0 gets JC 8H 5H 2H. The other 48 ids are split 16, 16 and 16 in id order, and only
        /// seat 0 is flagged, in the array passed to Score.
        /// </summary>
        public static int MinusFailScore()
        {
            var mine = Cs("JC 8H 5H 2H");
            var plain = Enumerable.Range(0, 52).Where(c => !mine.Contains(c)).ToList();
            // Returns seat 0's Delta from that scoring, which becomes the middle option of the
            // "fail" quiz.
            return BintScenario.Score(new[] { mine, plain.Take(16).ToList(), plain.Skip(16).Take(16).ToList(),
                plain.Skip(32).ToList() }, new[] { true, false, false, false }, -1, -1).Seats[Me].Delta;
        }

        /// <summary>
        /// The fail quiz options are 3, the computed MinusFailScore and the negated minus reward.
        /// The answer is fixed at index 1, which is always the computed score. MinusFailScore runs
        /// when the options are built and again in OkArgs.
        /// </summary>
        static BintLesson Minus()
        {
            const string scene = "minus"; const BintUnit unit = BintUnit.Before;
            return new BintLesson(scene, unit, new BintStep[]
            {
                new BintInfoStep("what") { Args = A(N(-Book.MinusReward), N(Book.MinusPenalty)) },
                new BintMoveStep("ask") { Expect = Kinds(BintMoveKind.Minus), Focus = Spots(BintSpot.MinusButton),
                    ExplainWrong = Kinds(BintMoveKind.Ready) },
                new BintMoveStep("ready") { Expect = Kinds(BintMoveKind.Ready), Focus = Spots(BintSpot.ReadyButton) },
                new BintQuizStep("fail")
                {
                    Cards = Cs("JC 8H 5H 2H"), Options = Numbers(3, MinusFailScore(), -Book.MinusReward),
                    Answer = () => 1,
                    OkArgs = _ => A(N(3), N(Book.MinusPenalty), N(MinusFailScore())),
                },
                new BintInfoStep("nobody") { Args = A(N(-Book.NoTrickBonus)) },
            }, MinusScene);
        }

        // ---------------------------------------------------------------------------------------------------
        // SCORE — one deal, the whole round
        // ---------------------------------------------------------------------------------------------------

        /// <summary>The round the score lesson is played out on.</summary>
        public static BintState ScoreScene()
        {
            // Each seat holds two cards, so the round has two tricks left, and those are the play1
            // and play2 steps.
            var hands = new IReadOnlyList<int>[] { Cs("2C 3D"), Cs("7C 8D"), Cs("KC 9H"), Cs("5C AD") };
            var inHands = hands.SelectMany(h => h).ToList();
            // These eight cards go to seat 2's pile and the six below go to seat 3's pile.
            var wonBy2 = Cs("QS 8H 7H 6H 5H 4H 3H 2H");
            var wonBy3 = Cs("10D 10H JH QH KH AH");
            // Non-point cards not in any hand, in id order, used as filler.
            var plain = Enumerable.Range(0, 52).Where(c => !Bc.IsPoint(c) && !inHands.Contains(c)).ToList();
            // 8 listed cards plus the first 16 plain cards make 24 for seat 2.
            var m = wonBy2.Concat(plain.Take(24 - wonBy2.Count)).ToList();
            // 6 listed cards plus 14 plain cards, taken after the first 16, make 20 for seat 3, so
            // the two piles share no card.
            var rest = wonBy3.Concat(plain.Skip(24 - wonBy2.Count).Take(20 - wonBy3.Count)).ToList();
            return BintScenario.Build(
                hands, BintPhase.Play, 1, 3, 2, null,
                new IReadOnlyList<int>[] { null, null, m, rest },
                null, new[] { true, false, false, false }, 3, -1, new[] { 24, 40, 51, 33 }, null, null, 7);
        }

        /// <summary>
        /// Both plays use NoTrickForMinus. The "best" quiz replays a new session of this lesson
        /// through BintTutorialDev.Advance with 3 and picks the seat with the lowest Delta. OrderBy
        /// is stable, so a tie goes to the seat listed first.
        /// </summary>
        static BintLesson Score()
        {
            const string scene = "score"; const BintUnit unit = BintUnit.Scoring;
            return new BintLesson(scene, unit, new BintStep[]
            {
                new BintInfoStep("intro") { Focus = Spots(BintSpot.Seat0),
                    Args = A(Card(Bc.QueenOfSpades), Seat(3)) },
                new BintMoveStep("play1") { Expect = Kinds(BintMoveKind.Play), Rule = NoTrickForMinus },
                new BintMoveStep("play2") { Expect = Kinds(BintMoveKind.Play), Rule = NoTrickForMinus },
                new BintResultStep("result") { ArgsOf = g => A(N(g.Last.Seats[Me].Delta),
                    Seat(1), N(g.Last.Seats[1].Delta), Seat(2), N(g.Last.Seats[2].CardPoints)) },
                new BintQuizStep("best")
                {
                    Options = SeatOptions(),
                    Answer = () => BintTutorialDev.Advance(BintLessonSession.Start(ById("score")), 3).Game
                        .Last.Seats.OrderBy(x => x.Delta).First().Seat,
                },
            }, ScoreScene);
        }

        /// <summary>With minus called, a card that wins the trick is caught when one that loses could be played.</summary>
        static BintVerdict NoTrickForMinus(BintState g, BintMove m)
        {
            // Only judges a play by seat 0 when its minus flag is set and the card would beat the
            // trick.
            if (m.Kind != BintMoveKind.Play || !g.Minus[Me] || !BintDiagnosis.Beats(g, m.Card)) return null;
            var losers = BintRules.LegalPlays(g, Me).Where(c => !BintDiagnosis.Beats(g, c)).ToList();
            // A lead (empty trick) or a hand with no losing legal play gives no verdict. Otherwise
            // the card is marked bad and the losing plays good.
            return g.TrickCards.Count == 0 || losers.Count == 0 ? null : new BintVerdict(
                new TutorialText("bint_tutorial.why.minus_would_win", Card(m.Card)),
                null)
            { BadCards = new HashSet<int> { m.Card }, GoodCards = new HashSet<int>(losers) };
        }

        // ---------------------------------------------------------------------------------------------------
        // COLLECT
        // ---------------------------------------------------------------------------------------------------

        public static BintState CollectScene()
        {
            // Seat 0 leads (holding AH and 2C) into a two-trick ending.
            var hands = new IReadOnlyList<int>[] { Cs("AH 2C"), Cs("KC 5D"), Cs("9C 6S"), Cs("3C JD") };
            var inHands = hands.SelectMany(h => h).ToList();
            // Every point card outside the hands goes into seat 0's pile, padded with loose cards
            // up to 24.
            var points = Enumerable.Range(0, 52).Where(c => Bc.IsPoint(c) && !inHands.Contains(c)).ToList();
            var loose = Enumerable.Range(0, 52).Where(c => !Bc.IsPoint(c) && !inHands.Contains(c)).ToList();
            var m = points.Concat(loose.Take(24 - points.Count)).ToList();
            // The loose cards left over are split 8, 8 and the remainder across seats 1, 2 and 3.
            var rest = loose.Skip(24 - points.Count).ToList();
            return BintScenario.Build(
                hands, BintPhase.Play, 3, 5, 0, null,
                new IReadOnlyList<int>[] { m,
                    rest.Take(8).ToList(),
                    rest.Skip(8).Take(8).ToList(),
                    rest.Skip(16).ToList() },
                null, null, -1, -1, new[] { 61, 44, 70, 38 }, null, null, 7);
        }

        /// <summary>
        /// Gives a verdict only when seat 0 leads (the trick is empty), holds AH, and plays another
        /// card. The played card is marked bad and the ace good.
        /// </summary>
        static BintVerdict LeadTheAce(BintState g, BintMove m)
        {
            var ace = C("AH");
            return m.Kind != BintMoveKind.Play || m.Card == ace || !g.Hands[Me].Contains(ace)
                || g.TrickCards.Count > 0 ? null : new BintVerdict(
                new TutorialText("bint_tutorial.why.lead_ace", Card(m.Card), Card(ace)),
                null) { BadCards = new HashSet<int> { m.Card }, GoodCards = new HashSet<int> { ace } };
        }

        /// <summary>
        /// The lead step uses LeadTheAce; the "last" step accepts any play. The result step reads
        /// deltas from the state's Last scoring.
        /// </summary>
        static BintLesson Collect()
        {
            const string scene = "collect"; const BintUnit unit = BintUnit.Scoring;
            return new BintLesson(scene, unit, new BintStep[]
            {
                new BintInfoStep("what") { Args = A(Card(Bc.QueenOfSpades), Card(Bc.TenOfDiamonds),
                    N(-Book.CollectionPoints), N(Book.CollectionPoints)) },
                new BintMoveStep("lead") { Expect = Kinds(BintMoveKind.Play), Rule = LeadTheAce,
                    Args = A(Card(C("AH"))) },
                new BintMoveStep("last") { Expect = Kinds(BintMoveKind.Play) },
                new BintResultStep("result") { ArgsOf = g => A(N(g.Last.Seats[Me].Delta),
                    N(g.Last.Seats[1].Delta)) },
                new BintInfoStep("note") { Args = A(N(BintDiagnosis.Points(BookState, Enumerable.Range(0, 52)))) },
            }, CollectScene);
        }

        // ---------------------------------------------------------------------------------------------------
        // END AND FASL
        // ---------------------------------------------------------------------------------------------------

        /// <summary>The last trick of a round, with the running totals given or the lesson's own.</summary>
        public static BintState EndScene(int[] totals = null)
        {
            // Each seat has one card, so a single trick ends the round.
            var hands = new IReadOnlyList<int>[] { Cs("2H"), Cs("5H"), Cs("8C"), Cs("4H") };
            var inHands = hands.SelectMany(h => h).ToList();
            var plain = Enumerable.Range(0, 52).Where(c => !Bc.IsPoint(c) && !inHands.Contains(c)).ToList();
            // Starts a pile from the given cards and fills it to 12 with plain cards from index
            // skip onward.
            var pad = new Func<IEnumerable<int>, int, List<int>>((points, skip) =>
            {
                var p = points.ToList();
                return p.Concat(plain.Skip(skip).Take(12 - p.Count)).ToList();
            });
            // The skips 0, 8, 19 and 30 keep the fillers apart. 4 listed cards take plain 0 to 7,
            // 1 takes 8 to 18, 1 takes 19 to 29, and 6 take 30 to 35. With 12 per pile and 4 cards
            // in hands, all 52 ids are used once.
            var fasl = pad(Cs("9H 7H 6H 3H"), 0);
            var nonfas = pad(Cs("QS"), 8);
            var cuc = pad(Cs("10D"), 19);
            var hls = pad(Cs("10H JH QH KH AH 8H"), 30);
            // Totals default to 120, 141, 96 and 105 when none are given.
            return BintScenario.Build(
                hands, BintPhase.Play, 2, 9, 3, null,
                new IReadOnlyList<int>[] { fasl, nonfas, cuc, hls },
                null, null, -1, -1, totals ?? new[] { 120, 141, 96, 105 }, null, null, 7);
        }

        /// <summary>The end scene played out from the totals 102, 141, 96, 105.</summary>
        public static BintState FaslExample() => _fasl ??= BintRules.Apply(
            BintRules.Apply(BintRules.Apply(BintRules.Apply(EndScene(new[] { 102, 141, 96, 105 }),
                BintMove.Play(3, C("4H"))), BintMove.Play(0, C("2H"))), BintMove.Play(1, C("5H"))),
            BintMove.Play(2, C("8C")));

        /// <summary>
        /// The fasl step reads FaslExample while the array is built, so that state is computed and
        /// cached with the catalog. The winner quiz reads EndAfter only when answered. The factory
        /// lambda passes null, so the lesson gets the default totals.
        /// </summary>
        static BintLesson End()
        {
            const string scene = "end"; const BintUnit unit = BintUnit.Scoring;
            return new BintLesson(scene, unit, new BintStep[]
            {
                new BintInfoStep("limit") { Focus = Spots(BintSpot.Ledger), Args = A(N(Book.Limit)) },
                new BintMoveStep("last") { Expect = Kinds(BintMoveKind.Play) },
                new BintResultStep("result") { ArgsOf = g => A(Seat(1), N(g.Totals[1]), N(g.Config.Limit)) },
                new BintQuizStep("winner")
                {
                    Options = SeatOptions(),
                    Answer = () => EndAfter().Winner,
                },
                new BintInfoStep("fasl") { Args = A(Seat(FaslExample().FaslSeats[0]),
                    Seat(FaslExample().FaslSeats[1]), N(FaslExample().Totals[FaslExample().FaslSeats[0]])) },
                new BintInfoStep("rooms"),
            }, () => EndScene(null));
        }

        /// <summary>
        /// Starts a new session of the end lesson, advances it with 2 through
        /// BintTutorialDev.Advance and caches the game. Its Winner is the answer to the winner
        /// quiz.
        /// </summary>
        public static BintState EndAfter() => _endAfter ??= BintTutorialDev.Advance(
            BintLessonSession.Start(ById("end")), 2).Game;
    }
}
