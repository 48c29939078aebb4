/*
 * Runs one tutorial lesson as a value. Every learner action returns a shallow copy with a changed
 * step, selection, feedback, marks or counters, and never edits the session it was called on.
 * Start runs the lesson's scenario to get the yard and opens step 0 through Enter. Enter resets
 * per-step state and skips move steps whose Skip says so. Real moves all funnel into Play: it
 * explains moves the rules refuse, rejects kinds the step does not expect or allow, applies the
 * rest through FenverelRules and reconciles HandOrder. Next applies a move step's Then to the yard
 * before entering the following step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fenverel.Domain;

namespace Fenverel.Tutorial
{
	/// <summary>The state of playing one lesson: the yard, the step on, the selection and the
	/// learner's hand-order. Every action returns a changed copy, so a lesson is a plain value that
	/// can be replayed and unit-tested.</summary>
	public sealed class LessonSession
	{
		/// <summary>The learner's seat — every scenario deals them player 0.</summary>
		public const int Me = 0;
		public readonly Lesson Lesson;
		private static FenverelRules R => FenverelRules.Instance;

		/// <summary>Where the lesson is — equal to `Count` once it is over.</summary>
		public int StepIndex { get; private set; }

		/// <summary>The yard now. `null` for a lesson that plays no cards.</summary>
		public FenverelState? Game { get; private set; }

		/// <summary>The learner's ordering of their own hand, by id. Reconciled with the hand after
		/// every move.</summary>
		public List<int> HandOrder { get; private set; }

		/// <summary>Set once the step has been passed.</summary>
		public bool StepDone { get; private set; }

		/// <summary>The line above "Check". `null` until the learner acts.</summary>
		public StepFeedback? Feedback { get; private set; }

		/// <summary>Marks on the yard and on the cards the step is about.</summary>
		public BoardMarks Marks { get; private set; } = BoardMarks.None;

		/// <summary>How many times they were told no.</summary>
		public int Mistakes { get; private set; }

		/// <summary>How many times they asked for help rather than answering.</summary>
		public int Hints { get; private set; }

		/// <summary>The choice-prompt options already ruled out, so they read as settled rather than
		/// tempting.</summary>
		public HashSet<int> WrongOptions { get; private set; } = new HashSet<int>();

		/// <summary>What the learner has picked up by tapping.</summary>
		public HashSet<int> Selected { get; private set; } = new HashSet<int>();

		/// <summary>
		/// Only Start calls this; every later session is a Copy of one built here.
		/// </summary>
		private LessonSession(Lesson lesson) { Lesson = lesson; }

		public static LessonSession Start(Lesson lesson)
		{
			// A lesson without a scenario has no yard, so Game stays null and HandOrder starts
			// empty.
			var g = lesson.Scenario?.Invoke();
			// The first hand order is seat 0's hand exactly as dealt.
			var s = new LessonSession(lesson) { Game = g, HandOrder = g == null ? new List<int>() : g.Hands[Me].ToList() };
			return s.Enter(0);
		}

		/// <summary>
		/// Enter can skip steps, so StepIndex may jump straight to Count.
		/// </summary>
		public bool Finished => StepIndex >= Lesson.Steps.Count;

		public LessonStep? Step => Finished ? null : Lesson.Steps[StepIndex];

		/// <summary>
		/// Info and result steps can always be left; every other step must be passed first.
		/// </summary>
		public bool CanAdvance => !Finished && (StepDone || Step is InfoStep || Step is ResultStep);

		/// <summary>
		/// MemberwiseClone is shallow, so the copy shares its sets and lists with the original.
		/// Each method assigns a fresh collection before changing one; editing a shared one in
		/// place would also change earlier sessions.
		/// </summary>
		private LessonSession Copy() => (LessonSession)MemberwiseClone();

		/// <summary>
		/// Missing args become an empty array, so TutorialText always gets a non-null argument
		/// list.
		/// </summary>
		private TutorialText Text(LessonStep s, string part, TutorialArg[]? args = null) =>
			new TutorialText(Lesson.StepKey(s, part), args ?? Array.Empty<TutorialArg>());

		// ---------- steps ----------

		private LessonSession Enter(int i)
		{
			// Mistakes, Hints and Game carry over from step to step; only the per-step state below
			// is reset.
			var s = Copy();
			s.StepIndex = i;
			s.Selected = new HashSet<int>();
			s.StepDone = false;
			s.Feedback = null;
			s.Marks = BoardMarks.None;
			// Past the last step, HandOrder and WrongOptions are left exactly as they were.
			if (i >= Lesson.Steps.Count) return s;

			var step = Lesson.Steps[i];
			var g = Game;
			// Skip reads the yard this session holds, which Next has already advanced by Then. It
			// recurses on this rather than on s, so a run of skipped steps each re-runs the reset
			// and ends at a kept step or at Count.
			if (step is MoveStep m && g != null && m.Skip != null && m.Skip(g)) return Enter(i + 1);

			switch (step)
			{
				// Build and arrange steps bring their own hand, so the order becomes that hand
				// rather than the yard's.
				case BuildMeldStep b: s.HandOrder = b.Hand.ToList(); break;
				case ArrangeStep a: s.HandOrder = a.Hand.ToList(); break;
				// With no yard the learner's order is kept as is.
				default: s.HandOrder = g == null ? HandOrder : Reconcile(HandOrder, g.Hands[Me]); break;
			}
			s.WrongOptions = new HashSet<int>();
			return s;
		}

		/// <summary>Keeps what the learner has ordered where it is still theirs, puts what the state
		/// has that they do not have where it lands, and drops what they ordered and the hand gave up.</summary>
		private static List<int> Reconcile(List<int> order, IReadOnlyList<int> hand)
		{
			// Example: order [5,2,9] and hand [2,7,5] keep [5,2], drop 9 and append 7, giving
			// [5,2,7]. New cards are appended in the hand's own order.
			var set = new HashSet<int>(hand);
			var result = order.Where(set.Contains).ToList();
			var known = new HashSet<int>(result);
			result.AddRange(hand.Where(c => !known.Contains(c)));
			return result;
		}

		public LessonSession Next()
		{
			// Nothing changes while the step is unpassed, so an early Next returns the same
			// session.
			if (!CanAdvance) return this;
			var s = Step!;
			// A play step puts the yard's answer in place, so the next step starts on it.
			var g = Game;
			var advanced = this;
			// Then runs only on a move step that has a yard. Otherwise the next step opens on the
			// yard unchanged.
			if (s is MoveStep m && g != null && m.Then != null)
			{
				advanced = Copy();
				advanced.Game = m.Then(g);
			}
			return advanced.Enter(StepIndex + 1);
		}

		/// <summary>
		/// Retry clears what the learner sees and has picked up. StepDone, Mistakes and the yard
		/// stay, so a passed step stays passed.
		/// </summary>
		public LessonSession Retry()
		{
			var s = Copy();
			s.Selected = new HashSet<int>();
			s.Feedback = null;
			s.Marks = BoardMarks.None;
			return s;
		}

		/// <summary>
		/// Error leaves StepDone and the selection alone and counts one more mistake. Null marks
		/// clear the board.
		/// </summary>
		private LessonSession Error(BoardMarks? marks, params TutorialText[] lines)
		{
			var s = Copy();
			s.Feedback = new StepFeedback(FeedbackTone.Error, lines);
			s.Marks = marks ?? BoardMarks.None;
			s.Mistakes = Mistakes + 1;
			return s;
		}

		/// <summary>
		/// Success passes the step and drops the selection without touching Mistakes.
		/// </summary>
		private LessonSession Success(BoardMarks? marks, params TutorialText[] lines)
		{
			var s = Copy();
			s.StepDone = true;
			s.Selected = new HashSet<int>();
			s.Feedback = new StepFeedback(FeedbackTone.Success, lines);
			s.Marks = marks ?? BoardMarks.None;
			return s;
		}

		/// <summary>
		/// Info counts neither a mistake nor a pass. Null marks keep the current marks, unlike
		/// Error and Success, which clear them.
		/// </summary>
		private LessonSession Info(BoardMarks? marks, params TutorialText[] lines)
		{
			var s = Copy();
			s.Feedback = new StepFeedback(FeedbackTone.Info, lines);
			if (marks != null) s.Marks = marks;
			return s;
		}

		private LessonSession Verdict(MoveVerdict v)
		{
			// Detail becomes a second line only when present. The cards the verdict needs are
			// shown as good and the offending ones as bad.
			var lines = v.Detail == null ? new[] { v.Text } : new[] { v.Text, v.Detail };
			return Error(new BoardMarks { BadCards = v.BadCards, GoodCards = v.NeededCards,
				BadSpots = v.BadSpots, BadMelds = v.BadMelds }, lines);
		}

		// ---------- what the learner does ----------

		/// <summary>Tapping a place. The lesson answers by what the step is about.</summary>
		public LessonSession TapSpot(TableSpot spot)
		{
			var step = Step;
			// Taps after the step is passed, or after the lesson ends, change nothing.
			if (step == null || StepDone) return this;

			// A question is about a place: the right one passes the step, the wrong one is told what
			// the place actually is.
			if (step is TapSpotStep tap)
			{
				if (spot == tap.Target)
					return Success(new BoardMarks { GoodSpots = new HashSet<TableSpot> { spot } },
						Text(step, "ok"));
				// A wrong spot gets two lines: a general "not this" and what the tapped spot
				// actually is.
				return Error(new BoardMarks { BadSpots = new HashSet<TableSpot> { spot } },
					new TutorialText("tutorial.spot.not_this"), SpotJob(spot));
			}

			// In a play step the spot is played for real — the stock is a draw, the discard a take,
			// another seat a charge while descending. Anywhere else the spot teaches what it is.
			var g = Game;
			if (step is MoveStep && g != null)
			{
				// Seat gives a negative value for spots that are not seats, which the seat test
				// below relies on.
				var seat = TableSpots.Seat(spot);
				if (spot == TableSpot.Stock) return Play(new DrawStock(Me));
				if (spot == TableSpot.Discard) return Play(new TakeDiscard(Me));
				// Another seat can be charged only in the Greed phase; in any other phase the
				// tap just explains the seat.
				if (seat >= 0 && seat != Me && g.Phase == TurnPhase.Greed)
					return Play(new ChargeGreed(Me, seat));
			}
			// Any other tap only teaches, so it neither passes the step nor counts as a mistake.
			return Info(new BoardMarks { GoodSpots = new HashSet<TableSpot> { spot } },
				SpotJob(spot));
		}

		private TutorialText SpotJob(TableSpot spot)
		{
			// Non-seat spots use a key built from their name. For seats the key is seat_me for the
			// learner, seat_turn for the seat whose turn it is, otherwise seat, with the seat
			// passed as an argument.
			var seat = TableSpots.Seat(spot);
			if (seat < 0) return new TutorialText("tutorial.spot." + TableSpots.Name(spot));
			return new TutorialText(seat == Me ? "tutorial.spot.seat_me" : Game != null && Game.CurrentSeat == seat ? "tutorial.spot.seat_turn" : "tutorial.spot.seat", new SeatArg(seat));
		}

		// ---------- what the learner builds ----------

		public LessonSession AnswerJudge(bool valid)
		{
			// The learner's yes or no is compared with the step's claim; MeldDiagnosis of the
			// step's cards explains it.
			if (!(Step is JudgeStep j) || StepDone) return this;
			var d = MeldDiagnosis.Of(j.Cards);
			// A right answer about a valid meld lights all its cards; a right answer about an
			// invalid one lights none.
			if (valid == j.ClaimValid)
				return Success(new BoardMarks { GoodCards = d.Valid ? new HashSet<int>(j.Cards) : new HashSet<int>() },
					new TutorialText("tutorial.judge.right"), d.Text);
			// A wrong answer marks the diagnosis's bad cards and states the true verdict before
			// the diagnosis text.
			return Error(new BoardMarks { BadCards = d.Bad },
				new TutorialText(j.ClaimValid ? "tutorial.judge.is_valid" : "tutorial.judge.is_invalid"), d.Text);
		}

		public LessonSession Choose(int option)
		{
			if (!(Step is QuizStep q) || StepDone) return this;
			// Answer is invoked on every choice rather than stored.
			if (option == q.Answer())
			{
				return Success(null, Text(q, "ok"));
			}
			// The wrong option joins a fresh copy of WrongOptions. Picking the same wrong option
			// again still counts another mistake.
			var s2 = Error(null, Text(q, "no")); s2.WrongOptions = new HashSet<int>(WrongOptions) { option }; return s2;
		}

		/// <summary>The cards a learner acts on only in a step that is about cards, and not yet passed.</summary>
		private bool CardsOpen => Step is BuildMeldStep or MoveStep && !StepDone;

		public LessonSession TapCard(int id)
		{
			// Only cards in HandOrder can be picked. In a build step that is the step's own hand,
			// not the yard's.
			if (!CardsOpen || !HandOrder.Contains(id)) return this;
			var s = Copy();
			s.Selected = new HashSet<int>(Selected);
			// Remove returns false when the card was not selected, so one tap toggles it.
			if (!s.Selected.Remove(id)) s.Selected.Add(id);
			// Only what was wrong is cleared; what was right stays right.
			if (Feedback is { Tone: FeedbackTone.Error })
			{
				s.Feedback = null;
				s.Marks = BoardMarks.None;
			}
			return s;
		}

		/// <summary>Moves one card of the hand to a new place. In an arrange step, the step passes once
		/// the arranged hand holds the target meld.</summary>
		public LessonSession MoveCard(int id, int index)
		{
			// Reordering works in any step, even a passed one or after the lesson ends.
			var s = this;
			if (!HandOrder.Contains(id)) return s;
			var order = HandOrder.ToList();
			order.Remove(id);
			// The target index is clamped after the card is removed. Example: with five cards,
			// index 10 becomes 4, the end.
			order.Insert(Math.Max(0, Math.Min(order.Count, index)), id);
			var moved = Copy();
			moved.HandOrder = order;
			// Outside an unpassed arrange step, a move only reorders.
			if (!(Step is ArrangeStep a) || StepDone) return moved;
			// The step passes when any meld ArrangedMelds finds in the new order holds exactly the
			// target's ids. Otherwise a hint lights the target cards, without counting a mistake.
			return ArrangedMelds.Find(order).Any(g => new HashSet<int>(a.Target).SetEquals(g))
				? moved.Success(new BoardMarks { GoodCards = new HashSet<int>(a.Target) }, Text(a, "ok"))
				: moved.Info(new BoardMarks { GoodCards = new HashSet<int>(a.Target) }, Text(a, "hint"));
		}

		public LessonSession Check()
		{
			if (!(Step is BuildMeldStep b) || StepDone) return this;
			// Checking with nothing picked is an Info, not a mistake.
			if (Selected.Count == 0) return Info(null, new TutorialText("tutorial.build.pick_first"));
			var ids = Selected.ToList();
			var d = MeldDiagnosis.Of(ids);
			if (!d.Valid) return Error(new BoardMarks { BadCards = d.Bad }, d.Text);

			// The step may ask for one kind of meld.
			var kinds = d.Verdict == MeldVerdict.Run ? MeldKind.Run : MeldKind.Set;
			// A step with no Kind accepts either kind. The wrong kind marks the whole selection
			// bad.
			if (b.Kind is MeldKind k && k != kinds)
				return Error(new BoardMarks { BadCards = new HashSet<int>(Selected) },
					new TutorialText("tutorial.build.wrong_kind_" + (k == MeldKind.Run ? "run" : "set")), d.Text);

			// The diagnosis line comes first, then the step's own "ok" line.
			return Success(new BoardMarks { GoodCards = new HashSet<int>(Selected) }, d.Text, Text(b, "ok"));
		}

		// ---------- what the learner plays ----------

		/// <summary>Put a move on the table and judge it by the rules themselves. `asKind` counts the
		/// move as another kind, as the Hand button does with its Descend.</summary>
		public LessonSession Play(FenverelMove move, MoveKind? asKind = null)
		{
			var g = Game;
			if (!(Step is MoveStep s) || g == null || StepDone) return this;

			// asKind only changes which kind the step matches against; the move itself is judged
			// and applied as given.
			var kind = asKind ?? MoveKinds.Of(move);
			// A move the rules refuse is explained.
			if (MoveDiagnosis.Refused(g, move)) return Verdict(MoveDiagnosis.Explain(g, move));

			// A correct move that is not the one this step is about is asked about, not applied.
			if (!s.Expect.Contains(kind) && !s.Allow.Contains(kind))
			{
				// Kinds listed in ExplainWrong get a step-specific "no_" line. Any other kind is
				// pointed at the first expected kind, so Expect must hold at least one kind.
				var t = s.ExplainWrong.Contains(kind) ? Text(s, "no_" + MoveKinds.Name(kind))
					: new TutorialText("tutorial.expect." + MoveKinds.Name(s.Expect.First()));
				// The yard is untouched; the learner can try another move.
				return Error(null, t);
			}

			// One more refusal the kind cannot see on its own - the play this step is about, badly placed.
			var rule = s.Rule?.Invoke(g, move);
			// The step's own Rule runs only after the rules and the kind checks have passed.
			if (rule != null) return Verdict(rule);
			// The move is applied only after every check above has passed.
			var g2 = R.Apply(g, move);
			var after = Copy();
			after.Game = g2;
			after.HandOrder = Reconcile(HandOrder, g2.Hands[Me]);
			after.Selected = new HashSet<int>();

			// A move the step lets pass without finishing it teaches on.
			if (!s.Expect.Contains(kind))
			{
				// An allowed kind changes the yard but leaves the step open, replacing any
				// feedback with "more" and clearing marks, without a mistake.
				after.Feedback = new StepFeedback(FeedbackTone.Info, Text(s, "more"));
				after.Marks = BoardMarks.None;
				return after;
			}
			// OkPart and OkArgs read the yard after the move, so the message can describe the
			// result.
			return after.Success(null, Text(s, s.OkPart == null ? "ok" : s.OkPart(g2), s.OkArgs?.Invoke(g2)));
		}

		/// <summary>One act, whatever the turn calls for: a Descend before it, laying after.</summary>
		public LessonSession LayDown()
		{
			var g = Game;
			if (!CardsOpen || g == null) return this;
			// True once seat 0 has descended; melds then go on as LayMelds, otherwise the play is
			// a Descend.
			var descending = g.Descended[Me];

			if (Selected.Count == 0)
			{
				// With nothing picked, every meld found in the learner's order is played at once;
				// finding none is a mistake.
				var all = ArrangedMelds.Find(HandOrder);
				if (all.Count == 0) return Error(null, new TutorialText("tutorial.move.select_first"));
				return Play(descending ? new LayMelds(Me, all) : (FenverelMove)new Descend(Me, all));
			}

			// One card picked up, and it follows a meld on the table.
			if (descending && Selected.Count == 1)
			{
				// Table melds are tried in order, and the first legal extension is played. If none
				// is legal, the card falls through to partitioning below.
				var card = Selected.First();
				foreach (var meld in g.Melds)
				{
					var add = new ExtendMeld(Me, card, meld.Id);
					if (R.IsLegal(g, add)) return Play(add);
				}
			}

			var groups = MoveDiagnosis.Partition(g, Me, Selected);
			// A selection that cannot be split into melds is explained through BadSelection.
			if (groups == null) return Verdict(MoveDiagnosis.BadSelection(Selected));
			FenverelMove move = descending ? new LayMelds(Me, groups) : new Descend(Me, groups);
			return Play(move);
		}

		/// <summary>Goes down with the whole hand: the planned melds, then the card left over, if any,
		/// as the discard.</summary>
		public LessonSession DeclareHand()
		{
			var g = Game;
			if (g == null || !(Step is MoveStep s) || StepDone) return this;
			// The plan tries the learner's own arrangement first.
			var plan = HandPlanFor(g, HandOrder);
			if (plan == null) return Error(null, new TutorialText("tutorial.move.no_hand"));

			// A step that is not about the Hand button judges the play like any other.
			if (!s.Expect.Contains(MoveKind.Hand)) return Play(new Descend(Me, plan.Groups), MoveKind.Hand);

			// A play the rules would not take is explained rather than refused in silence.
			var play = new Descend(Me, plan.Groups);
			// A Hand step applies the Descend and the discard directly, without Play's kind checks
			// or the step's Rule.
			if (MoveDiagnosis.Refused(g, play)) return Verdict(MoveDiagnosis.Explain(g, play));
			var after = R.Apply(g, play);
			if (plan.Leftover is { } last)
			{
				var discard = new DiscardCard(Me, last);
				// The leftover card is judged against the yard after the descent, not before it.
				if (!R.IsLegal(after, discard)) return Verdict(MoveDiagnosis.Explain(after, discard));
				after = R.Apply(after, discard);
			}
			var sel = Copy();
			sel.Game = after;
			sel.HandOrder = Reconcile(HandOrder, after.Hands[Me]);
			sel.Selected = new HashSet<int>();
			// The Hand step always uses its "ok" part; OkPart is not consulted here.
			return sel.Success(null, Text(s, "ok", s.OkArgs?.Invoke(after)));
		}

		/// <summary>The plan for the whole hand, trying the learner's own arrangement first.</summary>
		public static HandPlan? HandPlanFor(FenverelState g, List<int> order)
		{
			var hand = ArrangedMelds.Find(order);
			// If the arranged melds yield no plan, or none were found, the rules plan the hand
			// freely with null.
			return (hand.Count > 0 ? R.HandPlan(g, Me, hand) : null) ?? R.HandPlan(g, Me, null);
		}

		/// <summary>Lay-off onto a specific meld — the card is the one picked up, or named.</summary>
		public LessonSession AddToMeld(int meldId, int? card = null)
		{
			if (!CardsOpen) return this;
			// A named card wins. Otherwise exactly one card must be selected; zero or several is a
			// mistake.
			var cards = card is { } c ? c : Selected.Count == 1 ? Selected.First() : (int?)null;
			if (cards is not { } id) return Error(null, new TutorialText("tutorial.move.select_one"));
			// The lay-off goes through Play, so the rules and the step's kinds judge it.
			return Play(new ExtendMeld(Me, id, meldId));
		}

		/// <summary>Throw a card away.</summary>
		public LessonSession ThrowCard(int id) => Play(new DiscardCard(Me, id));

		// ---------- hints ----------

		public LessonSession Hint()
		{
			var step = Step;
			// Hints are refused once the step is passed or the lesson ends.
			if (step == null || StepDone) return this;

			BoardMarks m;
			switch (step)
			{
				case TapSpotStep t: m = new BoardMarks { GoodSpots = new HashSet<TableSpot> { t.Target } }; break;
				case BuildMeldStep b: m = new BoardMarks { GoodCards = MeldIn(b.Hand, b.Kind) }; break;
				case ArrangeStep a: m = new BoardMarks { GoodCards = new HashSet<int>(a.Target) }; break;
				// A move step with no yard falls through to no marks.
				case MoveStep mv when Game != null: m = MoveHint(mv, Game); break;
				default: m = BoardMarks.None; break;
			}
			var s = Copy();
			s.Feedback = new StepFeedback(FeedbackTone.Hint, Text(step, "hint"));
			s.Marks = m;
			// The selection is dropped so the hinted cards are not confused with picked ones.
			// Hints never add to Mistakes.
			s.Selected = new HashSet<int>();
			// Every request for help is counted.
			s.Hints = Hints + 1;
			return s;
		}

		/// <summary>The best meld in a hand, of the kind asked for, if any.</summary>
		private static HashSet<int> MeldIn(IReadOnlyList<int> hand, MeldKind? kind)
		{
			var best = MeldSolver.Best(hand, null, null, kind == MeldKind.Run ? 1 : 0);
			if (best == null) return new HashSet<int>();
			// Returns the first group of the asked kind, or the first group when no kind is given;
			// otherwise an empty set.
			foreach (var g in best.Groups)
			{
				var shape = MeldRules.Classify(g);
				if (kind != null && shape.Kind != kind) continue;
				return new HashSet<int>(g);
			}
			return new HashSet<int>();
		}

		private BoardMarks MoveHint(MoveStep s, FenverelState g)
		{
			var hand = g.Hands[Me];
			// In the Greed phase the hint points at the seats listed in GreedTargets.
			if (g.Phase == TurnPhase.Greed)
				return new BoardMarks
				{
					GoodSpots = new HashSet<TableSpot>(g.GreedTargets.Select(TableSpots.SeatAt)),
				};

			// The discard when a take is asked for and allowed, otherwise the stock.
			if (g.Phase == TurnPhase.Draw)
			{
				// The discard is hinted only when the step expects a take and the rules allow one;
				// otherwise the stock.
				var toDiscard = s.Expect.Contains(MoveKind.Take) && R.CanTakeDiscard(g, Me);
				return new BoardMarks { GoodSpots = new HashSet<TableSpot> { toDiscard ? TableSpot.Discard : TableSpot.Stock } };
			}
			// Phases other than Greed, Draw and Act get no marks.
			if (g.Phase != TurnPhase.Act) return BoardMarks.None;

			if (s.Expect.Contains(MoveKind.Hand) || s.Expect.Contains(MoveKind.Descend))
			{
				var hp = HandPlanFor(g, HandOrder);
				// A Hand step with a plan lights every planned card and the Hand button. Otherwise
				// the best partial descent is suggested with the Lay button.
				if (hp != null && s.Expect.Contains(MoveKind.Hand))
				{
					var all = hp.Groups.SelectMany(x => x).ToHashSet();
					return new BoardMarks { GoodCards = all, GoodSpots = new HashSet<TableSpot> { TableSpot.HandButton } };
				}
				var pending = g.PendingTake;
				// The solver is given the pending take, its twins in hand, the config's minimum
				// runs and the required descent.
				var partial = MeldSolver.Best(hand, pending,
					pending is not { } c ? null : FenverelRules.TwinsIn(hand, c),
					g.Config.MinDescentRuns, g.RequiredDescent);
				if (partial != null)
					return new BoardMarks { GoodCards = partial.Groups.SelectMany(x => x).ToHashSet(), GoodSpots = new HashSet<TableSpot> { TableSpot.LayButton } };
			}
			// The first legal extension the rules list is shown as a card and its target meld.
			if (s.Expect.Contains(MoveKind.Extend))
				foreach (var move in R.LegalMoves(g))
					if (move is ExtendMeld ext) return new BoardMarks { GoodCards = new HashSet<int> { ext.Card }, GoodMelds = new HashSet<int> { ext.MeldId } };
			if (s.Expect.Contains(MoveKind.Discard))
			{
				// Cards with a positive penalty are passed as bad to SuggestedThrow.
				var bad = hand.Where(c => R.PenaltyFor(g, Me, c) > 0).ToHashSet();
				var card = MoveDiagnosis.SuggestedThrow(hand, bad);
				if (card != null) return new BoardMarks { GoodCards = new HashSet<int> { card.Value } };
			}
			return BoardMarks.None;
		}
	}
}
