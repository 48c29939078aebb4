/*
 * Defines the steps a lesson is made of and the Lesson that holds them in order, together with its
 * unit and an optional factory for the starting table. Every step shares an id, the table spots to
 * focus and the text arguments; each subclass adds what its kind of step needs, such as cards, a
 * hand, a target order or the rules for a played move. All text a lesson shows is found by keys
 * built from the lesson id, the step id and a part name.
 */
using System;
using System.Collections.Generic;
using Fenverel.Domain;

namespace Fenverel.Tutorial
{
    /// <summary>
    /// A lesson is a list of steps, not one move, so the decision behind an
    /// action is taught along with the action.
    ///
    /// A step is told, marked on the table, or played.
    /// </summary>
    public abstract class LessonStep
    {
        /// <summary>
        /// Forms the step's part of every text key through Lesson.StepKey, so two steps with the
        /// same Id in one lesson share their text.
        /// </summary>
        public readonly string Id;
        /// <summary>
        /// Focus and Args are plain mutable fields, empty by default and filled in after
        /// construction.
        /// </summary>
        public HashSet<TableSpot> Focus = new();
        public TutorialArg[] Args = Array.Empty<TutorialArg>();

        protected LessonStep(string id)
        {
            Id = id;
        }
    }

    /// <summary>Told — text, with cards or the ledger beside it.</summary>
    public sealed class InfoStep : LessonStep
    {
        public bool Ledger;
        public IReadOnlyList<int> Cards = Array.Empty<int>();

        public InfoStep(string id) : base(id) { }
    }

    /// <summary>Marked on the table — tap the spot named.</summary>
    public sealed class TapSpotStep : LessonStep
    {
        public readonly TableSpot Target;

        public TapSpotStep(string id, TableSpot target) : base(id)
        {
            Target = target;
        }
    }

    /// <summary>Some cards and a claim about them — the player says whether it holds.</summary>
    public sealed class JudgeStep : LessonStep
    {
        public readonly IReadOnlyList<int> Cards;
        /// <summary>
        /// Whether the claim about Cards holds, which is the verdict the player is asked to give.
        /// </summary>
        public readonly bool ClaimValid;

        public JudgeStep(string id, IReadOnlyList<int> cards, bool claimValid) : base(id)
        {
            Cards = cards;
            ClaimValid = claimValid;
        }
    }

    /// <summary>Multiple choice.</summary>
    public sealed class QuizStep : LessonStep
    {
        /// <summary>
        /// Options, Answer and Rule below start as null with the warning suppressed, so they must
        /// be set before the step is used; Answer is a function, so the right choice is worked out
        /// each time it is read.
        /// </summary>
        public IReadOnlyList<TutorialText> Options = null!;
        public Func<int> Answer = null!;
        public IReadOnlyList<int> Cards = Array.Empty<int>();

        public QuizStep(string id) : base(id) { }
    }

    /// <summary>Build a meld out of a hand — tap its cards.</summary>
    public sealed class BuildMeldStep : LessonStep
    {
        public readonly IReadOnlyList<int> Hand;
        public readonly MeldKind? Kind;

        public BuildMeldStep(string id, IReadOnlyList<int> hand, MeldKind? kind) : base(id)
        {
            Hand = hand;
            Kind = kind;
        }
    }

    /// <summary>Arrange the hand into the target order.</summary>
    public sealed class ArrangeStep : LessonStep
    {
        public readonly IReadOnlyList<int> Hand;
        /// <summary>
        /// Hand is where the player starts and Target the order the hand must reach.
        /// </summary>
        public readonly IReadOnlyList<int> Target;

        public ArrangeStep(string id, IReadOnlyList<int> hand, IReadOnlyList<int> target) : base(id)
        {
            Hand = hand;
            Target = target;
        }
    }

    /// <summary>
    /// Expect, Allow and ExplainWrong are sets of the kinds MoveKinds.Of returns; all start empty
    /// and are filled by the lesson.
    /// </summary>
    public sealed class MoveStep : LessonStep
    {
        public HashSet<MoveKind> Expect = new();
        public HashSet<MoveKind> Allow = new();
        public HashSet<MoveKind> ExplainWrong = new();
        /// <summary>The rule that decides whether what the player did was the play.</summary>
        public StepRule Rule = null!;
        /// <summary>What to put on the table once the player has been answered.</summary>
        public Func<FenverelState, FenverelState>? Then;
        /// <summary>Done without asking, when this holds.</summary>
        public Func<FenverelState, bool>? Skip;
        /// <summary>
        /// Builds the ok-line's arguments from the state; it may be left null.
        /// </summary>
        public Func<FenverelState, TutorialArg[]>? OkArgs;
        /// <summary>Which ok-line to say, by what the player did.</summary>
        public Func<FenverelState, string>? OkPart;

        public MoveStep(string id) : base(id) { }
    }

    public sealed class ResultStep : LessonStep
    {
        public ResultStep(string id) : base(id) { }
    }

    /// <summary>
    /// Scenario is a factory rather than a state, so a starting table is built only when it is
    /// asked for.
    /// </summary>
    public sealed class Lesson
    {
        public readonly string Id;
        public readonly TutorialUnit Unit;
        public readonly Func<FenverelState>? Scenario;
        public readonly IReadOnlyList<LessonStep> Steps;

        public Lesson(
            string id,
            TutorialUnit unit,
            IReadOnlyList<LessonStep> steps,
            Func<FenverelState>? scenario = null)
        {
            Id = id;
            Unit = unit;
            Steps = steps;
            Scenario = scenario;
        }

        /// <summary>
        /// For lesson "runs" the title key is "tutorial.lessons.runs.title", and StepKey with step
        /// "pick" and part "ok" gives "tutorial.lessons.runs.pick.ok".
        /// </summary>
        public string TitleKey => "tutorial.lessons." + Id + ".title";
        public string BlurbKey => "tutorial.lessons." + Id + ".blurb";

        public string StepKey(LessonStep step, string part) =>
            "tutorial.lessons." + Id + "." + step.Id + "." + part;

        /// <summary>
        /// The unit's enum name, lowercased.
        /// </summary>
        public static string UnitName(TutorialUnit u) => u.ToString().ToLowerInvariant();
    }
}
