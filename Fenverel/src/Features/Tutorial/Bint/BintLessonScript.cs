/*
 * Data types that describe a lesson. A BintLesson holds an id, a unit, an optional factory for its
 * starting state, and its ordered steps. Each kind of step says what the student must do: read,
 * tap a spot, answer a quiz, make a move, or view a result. The delegates on steps are evaluated
 * against the scenario state, and every piece of text is found under a key built from the lesson
 * id and the step id.
 */
using System;
using System.Collections.Generic;
using Fenverel.Core.Loc;
using Fenverel.Domain.Bint;
using Fenverel.Tutorial;

namespace Fenverel.Features.Tutorial.Bint
{
    // A lesson is what the student sees and what each of its steps expects of them.
    public sealed class BintVerdict
    {
        /// <summary>
        /// Detail is optional and stays null when the constructor is not given one.
        /// </summary>
        public readonly TutorialText Text, Detail;
        /// <summary>
        /// The card and spot sets start empty and are filled by whoever builds the verdict.
        /// </summary>
        public HashSet<int> BadCards = new();
        public HashSet<int> GoodCards = new();
        public HashSet<BintSpot> BadSpots = new();
        public HashSet<BintSpot> GoodSpots = new();
        public BintVerdict(TutorialText text, TutorialText detail = null) { Text = text; Detail = detail; }
    }

    public abstract class BintStep
    {
        public readonly string Id;                       // loc: bint_tutorial.lessons.<lesson>.<Id>.*
        public Func<BintState, TutorialArg[]> ArgsOf;    // beat args, computed from the scenario state
        public ShownTrick Trick;
        public TutorialArg[] Args = Array.Empty<TutorialArg>();
        public IReadOnlyList<int> Cards = Array.Empty<int>();
        public IReadOnlyList<int> SeatCards;
        /// <summary>
        /// The default of -1 lies outside the seat indexes, which start at 0.
        /// </summary>
        public int Dealer = -1;
        // Spots lit for the step.
        public HashSet<BintSpot> Focus = new();
        protected BintStep(string id) { Id = id; }
    }

    // Read it, then continue.
    public sealed class BintInfoStep : BintStep { public BintInfoStep(string id) : base(id) { } }

    // Find something on the table: `Target` is the spot to tap.
    public sealed class BintTapStep : BintStep
    {
        public readonly BintSpot Target;
        public BintTapStep(string id, BintSpot target) : base(id) { Target = target; }
    }

    // Read, then choose.
    public sealed class BintQuizStep : BintStep
    {
        public IReadOnlyList<TutorialText> Options;
        /// <summary>
        /// A function rather than a fixed index, so the right option is worked out at the moment it
        /// is asked for.
        /// </summary>
        public Func<int> Answer;                         // index of the right option
        public Func<BintState, TutorialArg[]> OkArgs;
        public BintQuizStep(string id) : base(id) { }
    }

    public sealed class BintMoveStep : BintStep
    {
        public BintStepRule Rule;
        public Func<BintState, IReadOnlyList<int>> HintCards; // highlighted
        public Func<BintState, TutorialArg[]> OkArgs;
        public Func<BintState, string> OkPart;           // completing part id
        /// <summary>
        /// Both sets of move kinds start empty.
        /// </summary>
        public HashSet<BintMoveKind> Expect = new();
        public HashSet<BintMoveKind> ExplainWrong = new();
        public BintMoveStep(string id) : base(id) { }
    }

    public sealed class BintResultStep : BintStep { public BintResultStep(string id) : base(id) { } }

    public sealed class BintLesson
    {
        public readonly string Id;
        public readonly BintUnit Unit;
        public readonly Func<BintState> Scenario;
        public readonly IReadOnlyList<BintStep> Steps;

        public const string Prefix = "bint_tutorial.";

        public BintLesson(string id, BintUnit unit, IReadOnlyList<BintStep> steps, Func<BintState> scenario = null)
        { Id = id; Unit = unit; Steps = steps; Scenario = scenario; }

        public string TitleKey => Prefix + "lessons." + Id + ".title";
        public string BlurbKey => Prefix + "lessons." + Id + ".blurb";

        /// <summary>
        /// For lesson "follow", step id "x" and part "ok", this gives
        /// "bint_tutorial.lessons.follow.x.ok".
        /// </summary>
        public string StepKey(BintStep step, string part) => Prefix + "lessons." + Id + "." + step.Id + "." + part;

        /// <summary>
        /// The enum member's name is lowercased with the invariant culture, so the result never
        /// depends on the device language.
        /// </summary>
        public static string UnitName(BintUnit u) => u.ToString().ToLowerInvariant();
    }
}
