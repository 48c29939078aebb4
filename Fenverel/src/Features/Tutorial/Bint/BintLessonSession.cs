/*
 * Runs one tutorial lesson as a chain of immutable snapshots. Start builds the scenario's game and
 * enters step 0. Every player action (TapSpot, TapCard, Choose, ConfirmPass, Play, Hint, Retry,
 * Next) returns a new session made by Copy and leaves the current one unchanged. A move is checked
 * in three layers before BintRules.Apply runs: the engine's Refused check, then the step's Expect
 * kinds, then its optional Rule. After the move, BintLessonPolicy.Others moves the other seats.
 * Every outcome is written through Error, Success or Info, and only Error raises Mistakes. Wanted
 * and Candidates find the move a hint or the automatic solver should point at.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fenverel.Domain.Bint;
using Fenverel.Tutorial;

namespace Fenverel.Features.Tutorial.Bint
{
    /// <summary>
    /// One run of a Bint walkthrough. Immutable: every transition returns a new session.
    ///
    /// Two step kinds are verified by rule, one by answer, and two by reading:
    ///
    ///   <see cref="BintMoveStep"/>  the LEGAL MOVE ENGINE does it. The player acts exactly as they
    ///                     would in a real round — tap cards, press a button, possibly play an
    ///                     ILLEGAL CARD that comes back refused. The coach only ever marks the
    ///                     legal ones.
    ///   <see cref="BintTapStep"/>   the player taps somewhere on the real board and the screen
    ///                     answers if it was right.
    ///   <see cref="BintQuizStep"/>  the player picks an answer.
    ///   <see cref="BintInfoStep"/>  the player reads it.
    ///   <see cref="BintResultStep"/> a finished game: the per-round scores, and what each means.
    ///
    /// It never looks at a renderer, so the SAME object drives the screen and
    /// <see cref="BintTutorialDev"/>.
    /// </summary>
    public sealed class BintLessonSession
    {
        /// <summary>
        /// Seat index of the student; every move this session builds is made for this seat, and its
        /// hand is read from Hands[Me].
        /// </summary>
        public const int Me = 0;

        public readonly BintLesson Lesson;
        /// <summary>
        /// Index into Lesson.Steps; once it reaches Steps.Count the lesson is Finished and Step is
        /// null.
        /// </summary>
        public int StepIndex { get; private set; }

        /// <summary>The live game. Null for a lesson that plays no game.</summary>
        public BintState Game { get; private set; }

        /// <summary>
        /// Set only by Success and cleared only by Enter; while it is true, taps, choices, plays
        /// and hints on this step return the session unchanged, and Retry keeps it as it is.
        /// </summary>
        public bool StepDone { get; private set; }
        public StepFeedback Feedback { get; private set; }
        /// <summary>
        /// Cards toggled during a pass phase, which ConfirmPass sends as they are. Copy shares this
        /// set between snapshots, so every transition that edits it first assigns a new set.
        /// </summary>
        public HashSet<int> Selected { get; private set; } = new HashSet<int>();

        /// <summary>How many mistakes the student has made. The lesson report reads this.</summary>
        public int Mistakes { get; private set; }

        /// <summary>References to what this step should point at.</summary>
        public BintMarks Marks { get; private set; } = BintMarks.None;

        /// <summary>Multiple-choice options already ruled out (in-memory for the run).</summary>
        public HashSet<int> WrongOptions { get; private set; } = new HashSet<int>();

        /// <summary>
        /// Private, so every session comes from Start and then from the transitions below.
        /// </summary>
        private BintLessonSession(BintLesson lesson) => Lesson = lesson;

        public static BintLessonSession Start(BintLesson lesson)
        {
            // Scenario is optional; with none, Game stays null, and TapCard and Play then return
            // the session unchanged.
            var start = new BintLessonSession(lesson) { Game = lesson.Scenario?.Invoke() };
            return start.Enter(0);
        }

        public bool Finished => StepIndex >= Lesson.Steps.Count;
        public BintStep Step => Finished ? null : Lesson.Steps[StepIndex];

        /// <summary>
        /// Info and result steps need nothing done, so Next passes them at once; every other step
        /// waits for StepDone.
        /// </summary>
        public bool CanAdvance => !Finished
                                  && (StepDone || Step is BintInfoStep || Step is BintResultStep);

        /// <summary>
        /// Shallow copy: the sets and the Game reference are shared with the original, which is why
        /// edits to Selected or WrongOptions go into a new set.
        /// </summary>
        private BintLessonSession Copy() => (BintLessonSession)MemberwiseClone();

        /// <summary>
        /// Builds the step's localised text for a part such as "ok", "no" or "hint", with an empty
        /// argument list when none is given.
        /// </summary>
        private TutorialText Text(BintStep s, string part, TutorialArg[] args = null) =>
            new TutorialText(Lesson.StepKey(s, part), args ?? Array.Empty<TutorialArg>());

        /// <summary>
        /// What the step asks to be done, as a <see cref="TutorialText"/>.
        /// </summary>
        public TutorialText Instruction { get; private set; }

        private BintLessonSession Enter(int i)
        {
            // Everything that belongs to one step is reset here; Mistakes, Hints and the game
            // carry over from step to step.
            var a = Copy();
            a.StepIndex = i;
            a.Selected = new HashSet<int>();
            a.StepDone = false;
            a.Feedback = null;
            a.Marks = BintMarks.None;
            a.WrongOptions = new HashSet<int>();

            // Before a move step that does not yet wait for the student, the other seats are
            // played forward, so the step opens on a board that is the student's to act on; Play
            // calls Others with stopAtTrickEnd: true instead.
            if (i < Lesson.Steps.Count
                && Lesson.Steps[i] is BintMoveStep
                && Game != null
                && !BintLessonPolicy.AwaitsMe(Game))
            {
                a.Game = BintLessonPolicy.Others(Game, stopAtTrickEnd: false);
            }

            a.Instruction = null;
            if (i < Lesson.Steps.Count)
            {
                var step = Lesson.Steps[i];
                // ArgsOf fills the instruction from the live game, after the others have moved;
                // without a game or an ArgsOf, the step's fixed Args are used.
                var args = step.ArgsOf != null && a.Game != null ? step.ArgsOf(a.Game) : step.Args;
                a.Instruction = new TutorialText(Lesson.StepKey(step, "do"), args);
            }
            return a;
        }
        public BintLessonSession Next()
        {
            // Returns the same session when the step cannot advance, so callers may call it at any
            // time; from the last step it enters Steps.Count, which makes Finished true.
            if (!CanAdvance)
            {
                return this;
            }
            return Enter(StepIndex + 1);
        }

        public BintLessonSession Retry()
        {
            // Clears only what is on screen; StepDone, Mistakes, Hints, WrongOptions and the game
            // are kept.
            var a = Copy();
            a.Selected = new HashSet<int>();
            a.Feedback = null;
            a.Marks = BintMarks.None;   // and with it any hint the student is re-reading
            return a;
        }

        // ===== the only way feedback is written ===============================================
        // Every outcome of a step goes through one of these three, and <see cref="Mistakes"/>
        // changes only in Error.

        private BintLessonSession Error(BintMarks marks, params TutorialText[] lines)
        {
            var a = Copy();
            // Null lines are dropped.
            a.Feedback = new StepFeedback(FeedbackTone.Error, lines.Where(l => l != null).ToArray());
            a.Marks = marks ?? BintMarks.None;
            // One per call: a refused move, a wrong tap, a wrong quiz option and an over-full pass
            // selection each add one.
            a.Mistakes = Mistakes + 1;
            return a;
        }

        private BintLessonSession Success(BintMarks marks, params TutorialText[] lines)
        {
            var a = Copy();
            // Together with the early returns in each action, this locks the step until Next
            // enters the following one.
            a.StepDone = true;
            a.Selected = new HashSet<int>();
            a.Feedback = new StepFeedback(FeedbackTone.Success, lines.Where(l => l != null).ToArray());
            a.Marks = marks ?? BintMarks.None;
            return a;
        }

        /// <summary>A neutral observation. Not an attempt, so <see cref="Mistakes"/> does not move.</summary>
        private BintLessonSession Info(BintMarks marks, params TutorialText[] lines)
        {
            var a = Copy();
            a.Feedback = new StepFeedback(FeedbackTone.Info, lines);
            // Null marks keep whatever is already highlighted, whereas Error and Success reset to
            // None.
            if (marks != null)
            {
                a.Marks = marks;
            }
            return a;
        }

        /// <summary>
        /// Turns an engine or rule verdict into an Error, copying its four highlight sets and
        /// showing its text followed by its detail; a null detail is dropped by Error.
        /// </summary>
        private BintLessonSession Verdict(BintVerdict v) => Error(new BintMarks
        {
            BadCards = v.BadCards,
            GoodCards = v.GoodCards,
            BadSpots = v.BadSpots,
            GoodSpots = v.GoodSpots,
        }, v.Text, v.Detail);

        // ===== on the table ===================================================================

        public BintLessonSession TapSpot(BintSpot spot)
        {
            var st = Step;
            if (st == null || StepDone)   // a success is not taken back by another tap
            {
                return this;
            }

            // A tap step succeeds only on its exact Target; any other spot is a mistake, and the
            // message explains what that spot is for.
            if (st is BintTapStep tap)
            {
                return spot == tap.Target
                    ? Success(new BintMarks { GoodSpots = new HashSet<BintSpot> { spot } }, Text(st, "ok"))
                    : Error(new BintMarks { BadSpots = new HashSet<BintSpot> { spot } },
                        new TutorialText("bint_tutorial.spot.not_this", Array.Empty<TutorialArg>()), SpotJob(spot));
            }

            // A move step: the BUTTONS are real and play through the engine, so tapping one plays
            // a move exactly as a real round would. Anything else on the table only explains
            // itself — it never records that the player did it.
            if (st is BintMoveStep && Game != null)
            {
                // These buttons are real moves, so a wrong one is judged by Play like any other
                // move; other spots on a move step fall through to Info.
                switch (spot)
                {
                    case BintSpot.PassButton:   return ConfirmPass();
                    case BintSpot.RevealQueen:  return Play(BintMove.Reveal(Me, Bc.QueenOfSpades));
                    case BintSpot.RevealTen:    return Play(BintMove.Reveal(Me, Bc.TenOfDiamonds));
                    case BintSpot.MinusButton:  return Play(BintMove.Minus(Me));
                    case BintSpot.ReadyButton:  return Play(BintMove.Ready(Me));
                }
            }
            // Highlights the spot and explains it without touching Mistakes or StepDone.
            return Info(new BintMarks { GoodSpots = new HashSet<BintSpot> { spot } }, SpotJob(spot));
        }

        /// <summary>
        /// What a seat or a pile is FOR, in the lesson's own language, never the engine's.
        /// </summary>
        private TutorialText SpotJob(BintSpot spot)
        {
            // Seat returns a negative number for spots that are not seats; those spots get a key
            // built from the spot's name.
            int seat = BintSpots.Seat(spot);
            if (seat < 0)
            {
                return new TutorialText("bint_tutorial.spot." + BintSpots.Name(spot), Array.Empty<TutorialArg>());
            }
            // Seat text has three cases: the student's own seat, the seat whose turn it is during
            // the play phase, or any other seat.
            string part = seat == Me ? "spot.seat_me" : (Game != null && Game.Phase == BintPhase.Play && Game.Turn == seat ? "spot.seat_turn" : "spot.seat");
            return new TutorialText("bint_tutorial." + part, new TutorialArg[] { new SeatArg(seat) });
        }

        public BintLessonSession Choose(int option)
        {
            if (!(Step is BintQuizStep s) || StepDone)
            {
                return this;
            }
            // The right answer succeeds and locks the step, so later choices are ignored.
            if (option == s.Answer())
            {
                // The quiz step can build its explanation from live state. A step that doesn't
                // pass OkArgs keeps using its plain <see cref="BintQuizStep.Args"/>.
                var okArgs = s.OkArgs != null ? s.OkArgs(Game) : s.Args;
                return Success(null, Text(s, "ok", okArgs));
            }

            // A wrong option counts as a mistake and is remembered as ruled out.
            var next = Error(null, Text(s, "no"));
            // A new set keeps the earlier snapshot's set unchanged; choosing the same wrong option
            // twice counts two mistakes but stores the option once.
            next.WrongOptions = new HashSet<int>(WrongOptions) { option };
            return next;
        }

        // ===== in the hand =====================================================================

        public BintLessonSession TapCard(int id)
        {
            var st = Step;
            // Only cards in the student's own hand react; any other id returns the session
            // unchanged.
            if (st == null || StepDone || Game == null ||
                !Game.Hands[Me].Contains(id))
            {
                return this;
            }

            if (st is BintTapStep)
            {
                // On a tap step any card counts as tapping the hand spot.
                return TapSpot(BintSpot.Hand);
            }

            if (!(st is BintMoveStep))
            {
                return this;
            }

            switch (Game.Phase)
            {
                case BintPhase.Pass:
                    // Highlight-only on a move step; read from <see cref="Selected"/> when pressed.
                    var toggled = Copy();
                    toggled.Selected = new HashSet<int>(Selected);
                    // If Remove succeeds, the card was already selected and is now toggled off;
                    // otherwise it is added unless the selection is full. Example: with PassCount
                    // 3 and three cards selected, tapping a fourth card is an Error and counts as
                    // a mistake, while tapping one of the three removes it.
                    if (!toggled.Selected.Remove(id))
                    {
                        if (toggled.Selected.Count >= Game.Config.PassCount)
                        {
                            return Error(null, // a message, not a play
                                new TutorialText("bint_tutorial.why.pass_full",
                                    new NumArg(Game.Config.PassCount)));
                        }
                        toggled.Selected.Add(id);
                    }
                    // Changing the selection clears an earlier error so it does not stay over a
                    // fresh attempt; other feedback, such as a hint, is kept.
                    if (Feedback != null && Feedback.Tone == FeedbackTone.Error)
                    {
                        toggled.Feedback = null;
                        toggled.Marks = BintMarks.None;
                    }
                    return toggled;

                case BintPhase.Window:
                    // In the choose window a card tap never plays: the two revealable cards point
                    // to their reveal button, any other card gets an explanation, and neither
                    // counts as a mistake.
                    return id == Bc.QueenOfSpades || id == Bc.TenOfDiamonds
                        ? Info(new BintMarks
                            {
                                GoodSpots = new HashSet<BintSpot>
                                    { id == Bc.QueenOfSpades ? BintSpot.RevealQueen : BintSpot.RevealTen },
                            }, new TutorialText("bint_tutorial.why.reveal_by_button",
                                new CardArg(id)))
                        : Info(null, new TutorialText("bint_tutorial.why.window_no_play"));

                case BintPhase.Play:
                    // During the play phase a tap is a play attempt and goes through the full
                    // checks in Play.
                    return Play(BintMove.Play(Me, id));

                default:
                    return this;
            }
        }

        public BintLessonSession ConfirmPass()
        {
            // Sends whatever is selected, whatever its size; whether it is accepted is left to the
            // checks in Play.
            return Play(BintMove.Pass(Me, Selected.ToArray()));
        }

        /// <summary>
        /// Plays a move through the real engine. A miss distinguishes "not legal here at all"
        /// from "legal, but against the lesson".
        /// </summary>
        public BintLessonSession Play(BintMove move)
        {
            // Before is kept because the engine check, the step's Rule and Apply all judge the
            // board as it was before the move.
            var before = Game;
            if (!(Step is BintMoveStep s) || before == null || StepDone)
            {
                return this;
            }

            // The engine never said yes — say WHY, naming the rule by name.
            if (BintDiagnosis.Refused(before, move))
            {
                return Verdict(BintDiagnosis.Explain(before, move));
            }

            // Legal, but not the kind of move the lesson asks for: the step explains this kind
            // if it can, otherwise the student is told what kind was expected.
            if (!s.Expect.Contains(move.Kind))
            {
                // ExplainWrong lists the kinds this step has its own "no_<kind>" text for.
                // Example: with Expect {Pass} and a Play not listed in ExplainWrong, the message
                // key is "bint_tutorial.expect.pass".
                return Error(null, s.ExplainWrong.Contains(move.Kind)
                    ? Text(s, "no_" + KindName(move.Kind))
                    : new TutorialText("bint_tutorial.expect."
                        + KindName(s.Expect.First())));
            }

            // Only BECOMES a miss in context — the step's own rule decides.
            var wrong = s.Rule?.Invoke(before, move);
            // A null verdict, or no Rule at all, means the move is accepted.
            if (wrong != null)
            {
                return Verdict(wrong);
            }

            var after = BintRules.Apply(before, move);

            // The others are not being walked through — they decide by ours.
            bool tookTrick = move.Kind == BintMoveKind.Play;
            // The other seats move right after the student, so the returned session already shows
            // their replies.
            after = BintLessonPolicy.Others(after, stopAtTrickEnd: true);

            var next = Copy();
            next.Game = after;
            next.Selected = new HashSet<int>();
            // When the student's play closed a trick (the table is empty again and a winner is
            // recorded), the winner's seat is highlighted; OkPart and OkArgs read the state after
            // the move.
            return next.Success(
                tookTrick && after.TrickCards.Count == 0 && after.LastTrickWinner >= 0
                    ? new BintMarks { GoodSpots = new HashSet<BintSpot> { BintSpots.SeatAt(after.LastTrickWinner) } }
                    : null,
                Text(s, s.OkPart != null ? s.OkPart(after) : "ok", s.OkArgs?.Invoke(after)));
        }

        /// <summary>
        /// Example: BintMoveKind.Pass gives "pass", as used in the "no_pass" and "expect.pass"
        /// keys.
        /// </summary>
        public static string KindName(BintMoveKind k) => k.ToString().ToLowerInvariant();

        /// <summary>
        /// Points the student at what to DO, WITHOUT doing it, so a stuck student is never stuck
        /// and never sees a move they were supposed to work out.
        ///
        /// A <see cref="BintMoveStep"/> highlights what the ENGINE would accept — the engine is
        /// asked for the cards before anything is marked, never a hard-coded card.
        ///
        /// <b>A card is never highlighted</b> for a tap step. A tap step's whole point is to test
        /// whether the student recognises a control, and a glowing card circles the answer. A plain
        /// teaching step has nothing to hint at.
        /// </summary>
        public BintLessonSession Hint()
        {
            var st = Step;
            if (st == null || StepDone)
            {
                return this;
            }
            // Tap steps mark their target, move steps mark what Wanted finds, and quiz and reading
            // steps mark nothing.
            var marks = st is BintTapStep tapStep
                    ? new BintMarks { GoodSpots = new HashSet<BintSpot> { tapStep.Target } }
                    : st is BintMoveStep moveStep
                        ? Game == null ? BintMarks.None : MoveHint(moveStep, Game)
                        : BintMarks.None;

            var next = Copy();
            // A hint is help, not an attempt: it lands as a HINT, so asking for one can never count
            // as a mistake against the lesson.
            next.Feedback = new StepFeedback(FeedbackTone.Hint, Text(st, "hint"));
            next.Marks = marks;
            next.Selected = new HashSet<int>();
            // How many times the student wanted help.
            next.Hints = Hints + 1;
            return next;
        }

        /// <summary>The hints asked for during the run. The lesson report reads it.</summary>
        public int Hints { get; private set; }

        /// <summary>
        /// What a move step wants the student to DO — the first candidate the engine accepts and
        /// the step's rule does not reject.
        /// </summary>
        public static BintMove Wanted(BintMoveStep s, BintState g)
        {
            // Each candidate goes through the same checks as Play (engine, Expect, Rule) in the
            // order Candidates yields them, so the step's HintCards win over the policy's pick,
            // and both win over any other legal play. Returns null when none passes.
            foreach (var c in Candidates(s, g))
            {
                if (BintDiagnosis.Refused(g, c) || !s.Expect.Contains(c.Kind))
                {
                    continue;
                }
                if (s.Rule == null || s.Rule(g, c) == null)
                {
                    return c;
                }
            }
            return null;
        }

        private static IEnumerable<BintMove> Candidates(BintMoveStep s, BintState g)
        {
            // HintCards may be missing or return null; then only the policy's and the engine's
            // candidates are offered.
            var hinted = s.HintCards?.Invoke(g);
            if (s.Expect.Contains(BintMoveKind.Pass))
            {
                if (hinted != null)
                {
                    yield return BintMove.Pass(Me, hinted.ToArray());
                }
                yield return BintMove.Pass(Me, BintLessonPolicy.Pass(g, Me));
            }
            if (s.Expect.Contains(BintMoveKind.Reveal))
            {
                if (hinted != null)
                {
                    foreach (var c in hinted)
                    {
                        yield return BintMove.Reveal(Me, c);
                    }
                }
                // Both revealable cards are tried; the Refused check in Wanted skips any the
                // student cannot reveal.
                yield return BintMove.Reveal(Me, Bc.QueenOfSpades);
                yield return BintMove.Reveal(Me, Bc.TenOfDiamonds);
            }
            if (s.Expect.Contains(BintMoveKind.Minus))
            {
                yield return BintMove.Minus(Me);
            }
            if (s.Expect.Contains(BintMoveKind.Ready))
            {
                yield return BintMove.Ready(Me);
            }
            // Plays are offered only in the play phase; outside it, a step expecting only Play
            // gets no candidate.
            if (s.Expect.Contains(BintMoveKind.Play) && g.Phase == BintPhase.Play)
            {
                if (hinted != null)
                {
                    foreach (var c in hinted)
                    {
                        yield return BintMove.Play(Me, c);
                    }
                }
                // The policy's choice comes before the full legal list; repeats do no harm,
                // because Wanted stops at the first candidate that passes.
                yield return BintMove.Play(Me, BintLessonPolicy.Play(g, Me));
                foreach (var c in BintRules.LegalPlays(g, Me))
                {
                    yield return BintMove.Play(Me, c);
                }
            }
        }

        private static BintMarks MoveHint(BintMoveStep s, BintState g)
        {
            // Turns Wanted's move into highlights (the cards and the button that would make it)
            // without playing anything.
            var want = Wanted(s, g);
            if (want == null)
            {
                return BintMarks.None;
            }
            switch (want.Kind)
            {
                case BintMoveKind.Pass:
                    return new BintMarks
                    {
                        GoodCards = new HashSet<int>(want.Cards),
                        GoodSpots = new HashSet<BintSpot> { BintSpot.PassButton },
                    };
                case BintMoveKind.Reveal:
                    return new BintMarks
                    {
                        GoodCards = new HashSet<int> { want.Card },
                        GoodSpots = new HashSet<BintSpot>
                        { want.Card == Bc.QueenOfSpades ? BintSpot.RevealQueen : BintSpot.RevealTen },
                    };
                case BintMoveKind.Minus:
                    return new BintMarks { GoodSpots = new HashSet<BintSpot> { BintSpot.MinusButton } };
                case BintMoveKind.Ready:
                    return new BintMarks { GoodSpots = new HashSet<BintSpot> { BintSpot.ReadyButton } };
                case BintMoveKind.Play:
                    // A play is shown on the card alone, since no button plays a card.
                    return new BintMarks { GoodCards = new HashSet<int> { want.Card } };
                default:
                    return BintMarks.None;
            }
        }
    }
}
