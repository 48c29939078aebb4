/*
 * Runs one tutorial lesson as a screen: it draws the table photo, a board layer, a coach card and
 * a back button, then drives a LessonSession whose actions each return a new session. Every board
 * or button action goes through Go, which swaps the current session, plays a sound for what
 * changed, records completion, repaints the board and coach and, on finishing, opens the summary
 * overlay. The coach's buttons are chosen from the session state and the step type, and each calls
 * back into Go. The summary can open the next lesson on this same screen, start practice, return
 * to the map or replay the lesson. StepFeedback and BoardMarks are small data holders that
 * sessions use to say what to show.
 */
using System;
using System.Collections.Generic;
using Fenverel.App;
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using Fenverel.Domain;
using Fenverel.Shell;
using Fenverel.Table;
using PrimeTween;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Tutorial {
    /// <summary>
    /// Один урок в песочнице. Доска рисуется из снимка <c>LessonSession</c>;
    /// в карточке-подсказке — текст шага, отзыв и действия шага.
    /// </summary>
    public sealed class LessonScreen : ShellScreen, ILessonActions {
        /// <summary>
        /// Inner is the content width of the coach card; Half is the width of a half-size button:
        /// (198 - 6) / 2 = 96, so two halves in a Pair leave a 6px gap.
        /// </summary>
        const float Inner = 198f;
        const float Half = (Inner - 6f) / 2f;

        Lesson _lesson;
        /// <summary>
        /// The current session snapshot; sessions are replaced, never edited here, and Go is the
        /// only place that assigns it.
        /// </summary>
        LessonSession _s;
        VisualElement _boardLayer;
        LessonBoard _board;
        VisualElement _coach;
        Label _crumb;
        /// <summary>
        /// The summary overlay, or null while it is not shown; Go checks it so the summary opens
        /// only once, and Open clears it.
        /// </summary>
        VisualElement _complete;
        readonly int _devStep;
        /// <summary>
        /// Starts at -1 so the first paint after Open always counts as a new step and may animate.
        /// </summary>
        int _lastStep = -1;

        public LessonScreen(string lessonId, int devStep = 0) {
            // An unknown lesson id falls back to the first lesson in the catalog rather than
            // failing.
            _lesson = LessonCatalog.ById(lessonId) ?? LessonCatalog.All[0];
            _devStep = devStep;
        }

        public override void Build() {
            CardSprites.Load(FenverelApp.Instance.Assets); // before the first card face
            // Доска поверх фотографии стола.
            var frame = Kk.Fill(Kk.Box("photo"));
            frame.style.overflow = Overflow.Hidden;
            Kk.Radius(frame, 18f);
            var photo = KkUi.Tex(EquippedLook.TablePhoto);
            // If the equipped table photo has no texture, a built-in "majlis" texture is used.
            var img = Kk.Fill(Kk.Image(photo != null ? photo : KkUi.Tex("majlis"), ScaleMode.ScaleAndCrop));
            frame.Add(img);
            var scrim = Kk.Fill(Kk.Box());
            scrim.style.backgroundColor = KkColors.Hex(0x12050D, 0.4f);
            frame.Add(scrim);
            Root.Add(frame);

            _boardLayer = Kk.Fill(Kk.Box("board"));
            Root.Add(_boardLayer);
            _board = new LessonBoard(_boardLayer, this);

            _coach = Kk.Solid(KkColors.Hex(0x1E0A16, 0.92f), 18f, KkColors.Hex(0xE9BE6E, 0.4f));
            var cr = LessonLayout.Coach;
            Kk.Abs(_coach, cr.x, cr.y, cr.width, cr.height);
            _coach.style.paddingLeft = 12f; _coach.style.paddingRight = 12f;
            _coach.style.paddingTop = 10f; _coach.style.paddingBottom = 12f;
            Root.Add(_coach);

            _crumb = Kk.Text("", 12, KkFont.Body, KkColors.TextSecondary);
            Kk.Abs(_crumb, 12f, 12f, 218f, 22f);
            Kk.Fit(_crumb, 8f);
            Root.Add(_crumb);

            var back = new KkIconButton("back", 18f, () => Back());
            Kk.Abs(back, 796f, 6f, 38f, 38f);
            Root.Add(back);

            // Open must run after _board and _crumb exist, because it writes the crumb text and Go
            // paints the board.
            Open(_lesson, animate: false);
            // Runs after Open so that _s already holds the started session to advance from.
            if (_devStep > 0) DevAdvance(_devStep);
        }

        void Open(Lesson lesson, bool animate) {
            _lesson = lesson;
            // Opening is recorded on every Open, including replays and moving to the next lesson.
            TutorialProgress.Opened(lesson.Id);
            _crumb.text = Loc.Tr("tutorial.title") + " · " + Loc.Tr("tutorial.units." + Lesson.UnitName(lesson.Unit));
            // Removes any summary from the previous run so Go can show a new one when this run
            // finishes.
            _complete?.RemoveFromHierarchy();
            _complete = null;
            _lastStep = -1;
            // On a replay _s still holds the finished session, so Go treats the fresh start as a
            // change and plays a sound for it.
            Go(LessonSession.Start(lesson), animate);
        }

        public override void OnEnter() {
            KkMotion.Rise(_coach, delay: 0.05f, rise: 18f, duration: 0.5f);
            KkMotion.Opacity(_boardLayer, 0f, 1f, 0.36f, 0.10f, Ease.OutCubic);
        }

        /// <summary>
        /// A null result or the very same session object means the action changed nothing, so no
        /// sound or repaint happens.
        /// </summary>
        void Go(LessonSession next, bool animate = true) {
            if (next == null || (next == _s && _s != null)) return;
            var before = _s;
            _s = next;
            // No sound on the very first session, so opening the screen is silent.
            if (before != null) Sound(before, next);
            // Completion is recorded only on the change from unfinished to finished, so repainting
            // a finished session does not record it again.
            if (before != null && next.Finished && !before.Finished) TutorialProgress.Complete(_lesson.Id);
            _board.Paint(next);
            // The coach animates only when the step index changed; new feedback on the same step
            // repaints without replaying the progress fill.
            PaintCoach(animate && next.StepIndex != _lastStep);
            _lastStep = next.StepIndex;
            if (next.Finished && _complete == null) ShowComplete();
        }

        /// <summary>
        /// Plays at most one cue, checked in priority order: new error feedback, new success
        /// feedback (Victory if finished, else Seal), a change in selection count, then a new game
        /// state.
        /// </summary>
        static void Sound(LessonSession before, LessonSession next) {
            var tone = next.Feedback?.Tone;
            // Feedback counts as fresh when the object reference differs, even if its text is the
            // same.
            bool fresh = before.Feedback != next.Feedback;
            if (fresh && tone == FeedbackTone.Error) { Feedback.Play(Cue.Blocked); return; }
            if (fresh && tone == FeedbackTone.Success) { Feedback.Play(next.Finished ? Cue.MatchWin : Cue.Confirm); return; }
            if (next.Selected.Count != before.Selected.Count) {
                // For example, going from 2 to 3 selected cards plays Select; going from 3 to 2
                // plays Deselect.
                Feedback.Play(next.Selected.Count > before.Selected.Count ? Cue.CardSelect : Cue.CardDeselect);
                return;
            }
            if (next.Game != null && before.Game != null && next.Game != before.Game) Feedback.Play(Cue.Confirm);
        }

        /// <summary>
        /// Each board action asks the session for its next snapshot and hands the result to Go.
        /// </summary>
        public void TapSpot(TableSpot spot) => Go(_s.TapSpot(spot));

        public void TapCard(int id) => Go(_s.TapCard(id));

        public void ThrowCard(int id) => Go(_s.ThrowCard(id));

        public void MoveCard(int id, int index) => Go(_s.MoveCard(id, index));

        public void AddToMeld(int meldId, int? card) => Go(_s.AddToMeld(meldId, card));

        public void LayDown() => Go(_s.LayDown());

        public void DeclareHand() => Go(_s.DeclareHand());

        // ───────── карточка-подсказка ─────────

        void PaintCoach(bool animate) {
            // Stops tweens on the old children before clearing, so no animation keeps running on
            // removed elements.
            KkMotion.StopTree(_coach);
            _coach.Clear();
            var s = _s;
            var step = s.Step;
            int total = _lesson.Steps.Count;
            // A 1-based position for display; a finished session shows the full count. With 5
            // steps and StepIndex 2 the label reads step 3 of 5.
            int at = s.Finished ? total : s.StepIndex + 1;

            var title = Kk.Text(Loc.Tr(_lesson.TitleKey), 20, KkFont.Title, KkColors.Gold300, TextAnchor.MiddleRight);
            title.style.height = 24f;
            Kk.Fit(title, 11f);
            _coach.Add(title);
            _coach.Add(KkUi.Gap(0f, 2f));
            _coach.Add(Kk.Text(Loc.Tr("tutorial.lesson.step", at, total), 10, KkFont.Body, KkColors.TextSecondary, TextAnchor.MiddleRight));

            _coach.Add(KkUi.Gap(0f, 4f));
            var track = KkUi.Bar(Inner, 4f, out var fill);
            _coach.Add(track);
            // The fill grows from the previous step's share to the current one: at 3 of 5 it moves
            // from 198 × 0.4 = 79.2 to 198 × 0.6 = 118.8.
            float toX = Inner * Mathf.Clamp01(at / (float)total);
            if (animate) KkMotion.Fill(fill, Inner * Mathf.Clamp01((at - 1) / (float)total), toX, 0.5f);
            else fill.style.width = toX;

            _coach.Add(KkUi.Gap(0f, 10f));
            if (step != null) {
                var say = TutorialUi.Rich(new TutorialText(_lesson.StepKey(step, "do"), step.Args),
                    13, KkFont.Body, KkColors.TextPrimary, Inner);
                _coach.Add(say);
                if (animate) KkMotion.Enter(say, delay: 0.05f, duration: 0.24f);
            }

            // ответ: что произошло и почему
            if (s.Feedback != null) {
                _coach.Add(KkUi.Gap(0f, 8f));
                var box = FeedbackBox(s.Feedback);
                _coach.Add(box);
                // The feedback box pops in on every repaint that has feedback, whether or not the
                // step changed.
                KkMotion.Pop(box, delay: 0f, from: 0.92f, duration: 0.32f);
                if (s.Feedback.Tone == FeedbackTone.Error) KkMotion.Shake(box, amplitude: 4f, times: 2);
            }

            // A growing spacer pushes the action buttons to the bottom of the coach card.
            var spring = Kk.Box();
            spring.style.flexGrow = 1f;
            _coach.Add(spring);
            _coach.Add(KkUi.Gap(0f, 8f));

            foreach (var el in Actions(s, step)) _coach.Add(el);
        }

        static VisualElement FeedbackBox(StepFeedback f) {
            // The border colour and background tint follow the tone; any other tone gets the
            // neutral glass look.
            var c = f.Tone switch {
                FeedbackTone.Success => KkColors.StateSuccess,
                FeedbackTone.Error => KkColors.StateDanger,
                FeedbackTone.Hint => KkColors.Gold500,
                _ => KkColors.GlassStroke
            };
            var bg = f.Tone switch {
                FeedbackTone.Success => KkColors.Hex(0x3FBF7F, 0.20f),
                FeedbackTone.Error => KkColors.Hex(0xE0483E, 0.20f),
                FeedbackTone.Hint => KkColors.Hex(0xE9BE6E, 0.16f),
                _ => KkColors.GlassFill
            };
            var box = Kk.Solid(bg, 12f, c, 1.5f);
            box.style.paddingLeft = 10f; box.style.paddingRight = 10f;
            box.style.paddingTop = 7f; box.style.paddingBottom = 8f;
            // Each feedback line is rendered as its own rich-text block at a fixed 175px width.
            foreach (var line in f.Lines)
                box.Add(TutorialUi.Rich(line, 12, KkFont.Body, KkColors.TextPrimary, 175f));
            return box;
        }

        /// <summary>
        /// Picks the coach buttons in priority order: none without a step, only Next when the step
        /// can advance, Retry and Hint after an error, then buttons that depend on the step type.
        /// </summary>
        VisualElement[] Actions(LessonSession s, LessonStep step) {
            if (step == null) return Array.Empty<VisualElement>();
            bool wrong = s.Feedback != null && s.Feedback.Tone == FeedbackTone.Error;
            if (s.CanAdvance) {
                var go = Main("tutorial.lesson.next", () => Go(_s.Next()), ButtonStyle.Primary, false);
                go.Shimmer(2.4f, 0.4f);
                return new VisualElement[] { go };
            }
            if (wrong) {
                return new VisualElement[] {
                    Pair(Main("tutorial.lesson.retry", () => Go(_s.Retry()), ButtonStyle.Primary, true),
                         Main("tutorial.lesson.hint", () => Go(_s.Hint()), ButtonStyle.Ghost, true))
                };
            }
            switch (step) {
                case QuizStep quiz: {
                    var list = new List<VisualElement>();
                    for (int i = 0; i < quiz.Options.Count; i++) {
                        // Options already answered wrongly stay in the list but are drawn as wrong
                        // and cannot be tapped.
                        list.Add(Option(i, quiz.Options[i], s.WrongOptions.Contains(i)));
                        list.Add(KkUi.Gap(0f, 5f));
                    }
                    // Quizzes end with a full-width hint button under the options.
                    list.Add(HintButton(false));
                    return list.ToArray();
                }
                case BuildMeldStep:
                    return new VisualElement[] {
                        Pair(Main("tutorial.lesson.check", () => Go(_s.Check()), ButtonStyle.Primary, true), HintButton(true))
                    };
                case MoveStep:
                    // In the Declare phase a move step offers both declarations side by side plus
                    // a hint; in Greed it offers waiving.
                    if (s.Game != null && s.Game.Phase == TurnPhase.Declare)
                        return new VisualElement[] {
                            Pair(Main("tutorial.lesson.kan", () => Go(_s.Play(new DeclareKan(0))), ButtonStyle.Primary, true),
                                 Main("tutorial.lesson.shofoh", () => Go(_s.Play(new DeclareShofoh(0))), ButtonStyle.Secondary, true)),
                            KkUi.Gap(0f, 6f), HintButton(false)
                        };
                    if (s.Game != null && s.Game.Phase == TurnPhase.Greed)
                        return new VisualElement[] {
                            Pair(Main("tutorial.lesson.waive", () => Go(_s.Play(new WaiveGreed(0))), ButtonStyle.Secondary, true), HintButton(true))
                        };
                    return new VisualElement[] { HintButton(false) };
                case JudgeStep:
                    return new VisualElement[] {
                        Pair(Main("tutorial.lesson.yes", () => Go(_s.AnswerJudge(true)), ButtonStyle.Primary, true),
                             Main("tutorial.lesson.no", () => Go(_s.AnswerJudge(false)), ButtonStyle.Secondary, true)),
                        KkUi.Gap(0f, 6f), HintButton(false)
                    };
                default:
                    return new VisualElement[] { HintButton(false) };
            }
        }

        /// <summary>
        /// Every hint button asks the session for a hint through Go, so hints go through the same
        /// sound and repaint path as moves.
        /// </summary>
        KkButton HintButton(bool half) => Main("tutorial.lesson.hint", () => Go(_s.Hint()), ButtonStyle.Ghost, half);

        /// <summary>
        /// All coach buttons are 36px high; half width is used when two share a row.
        /// </summary>
        static KkButton Main(string key, Action onTap, ButtonStyle style, bool half)
            => new KkButton(Loc.Tr(key), onTap, style, half ? Half : Inner, 36f, 12f, 13f, KkFont.Body);

        /// <summary>
        /// With SpaceBetween, two Half-width buttons sit at the edges of the Inner width with the
        /// 6px gap between them.
        /// </summary>
        static VisualElement Pair(VisualElement a, VisualElement b) {
            var row = Kk.Box();
            row.style.flexDirection = FlexDirection.Row;
            row.style.justifyContent = Justify.SpaceBetween;
            row.Add(a);
            row.Add(b);
            return row;
        }

        /// <summary>
        /// A wrong option gets a red tint, a red border and dimmer text.
        /// </summary>
        VisualElement Option(int i, TutorialText label, bool wrong) {
            var row = Kk.Solid(wrong ? KkColors.Hex(0xE0483E, 0.13f) : KkColors.GlassFillStrong, 10f,
                wrong ? KkColors.StateDanger : KkColors.GlassStroke);
            row.style.height = 32f;
            row.style.justifyContent = Justify.Center;
            var t = Kk.Text(TutorialUi.Resolve(label), 13, KkFont.Body,
                wrong ? KkColors.TextSecondary : KkColors.TextPrimary, TextAnchor.MiddleCenter);
            Kk.Fit(t, 8f);
            row.Add(t);
            // Only options not yet marked wrong get a tap handler, which chooses index i.
            if (!wrong) Kk.Tap(row, () => Go(_s.Choose(i)));
            return row;
        }

        // ───────── конец урока ─────────

        void ShowComplete() {
            // Null when no lesson follows, which turns the primary button into a link to practice.
            var next = LessonCatalog.After(_lesson.Id);
            _complete = Kk.Fill(Kk.Box("complete"));
            _complete.style.backgroundColor = KkColors.Hex(0x12050D, 0.69f);
            // The overlay takes pointer input so taps do not reach the board or coach beneath it.
            _complete.pickingMode = PickingMode.Position;

            var panel = Kk.Solid(KkColors.Hex(0x1E0A16, 0.95f), 22f, KkColors.Gold500, 1.5f);
            Kk.Abs(panel, 232f, 70f, 380f, 250f);
            panel.style.paddingLeft = 22f; panel.style.paddingRight = 22f;
            panel.style.paddingTop = 18f; panel.style.paddingBottom = 18f;
            panel.style.alignItems = Align.Center;

            var medal = KkUi.Glow(KkColors.WithAlpha(KkColors.Gold300, 0.30f));
            // The negative top offset places the glow partly above the panel's top edge, behind
            // the heading.
            Kk.Abs(medal, 90f, -40f, 200f, 140f);
            panel.Add(medal);
            var h1 = Kk.Text(Loc.Tr("tutorial.lesson.complete_title"), 34, KkFont.Title, KkColors.Gold300, TextAnchor.MiddleCenter);
            h1.style.height = 40f;
            panel.Add(h1);
            panel.Add(KkUi.Gap(0f, 6f));
            var body = Kk.Text(Loc.Tr("tutorial.lesson.complete_body", Loc.Tr(_lesson.TitleKey)), 14, KkFont.Body, KkColors.TextPrimary, TextAnchor.MiddleCenter, wrap: true);
            body.style.width = 336f;
            panel.Add(body);
            panel.Add(KkUi.Gap(0f, 2f));
            // Mistake and hint counts come from the final session.
            panel.Add(Kk.Text(Loc.Tr("tutorial.lesson.complete_stats", _s.Mistakes, _s.Hints), 11, KkFont.Mono, KkColors.TextSecondary, TextAnchor.MiddleCenter));
            panel.Add(KkUi.Gap(0f, 14f));

            var primary = new KkButton(Loc.Tr(next != null ? "tutorial.lesson.next_lesson" : "tutorial.lesson.to_practice"),
                () => {
                    // The next lesson opens on this same screen; Open removes this overlay and
                    // resets the step tracking.
                    if (next != null) Open(next, animate: true);
                    else { Router.Pop(); TutorialRoutes.StartPractice(); }
                }, ButtonStyle.Primary, 336f, 42f, 14f, 15f, KkFont.Body);
            panel.Add(primary);
            panel.Add(KkUi.Gap(0f, 8f));
            var row = Kk.Box();
            // The two secondary buttons swap sides in right-to-left languages.
            row.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
            row.style.justifyContent = Justify.SpaceBetween;
            row.style.width = 336f;
            row.Add(new KkButton(Loc.Tr("tutorial.lesson.to_map"), () => Back(),
                ButtonStyle.Secondary, 164f, 40f, 14f, 13f, KkFont.Body, Cue.UiBack));
            // Replays the same lesson from its start on this screen.
            row.Add(new KkButton(Loc.Tr("tutorial.redo"), () => Open(_lesson, animate: true),
                ButtonStyle.Ghost, 164f, 40f, 14f, 13f, KkFont.Body));
            panel.Add(row);
            _complete.Add(panel);
            Root.Add(_complete);

            KkMotion.Opacity(_complete, 0f, 1f, 0.24f, 0f, Ease.OutCubic);
            KkMotion.Pop(panel, delay: 0.10f, from: 0.85f, duration: 0.50f);
            KkMotion.Pop(h1, delay: 0.25f, from: 0.5f, duration: 0.5f);
            KkMotion.Glow(medal, low: 0.6f, high: 1.0f, grow: 0.06f, period: 2.2f);
            primary.Shimmer(2.4f, 0.8f);
            Feedback.Play(Cue.Reward);
        }

        /// <summary>Прогоняет сессию до шага <paramref name="index"/>, решая шаги автоматически.</summary>
        public void DevAdvance(int index) {
            var s = _s;
            int guard = 0;
            // Each pass either advances a step that can advance or lets TutorialDev.Solve work on
            // it, stopping when finished, when the target index is reached, or after 80 passes so
            // a step that never resolves cannot loop forever.
            while (!s.Finished && s.StepIndex < index && guard++ < 80) {
                if (s.CanAdvance) { s = s.Next(); continue; }
                s = TutorialDev.Solve(s);
            }
            // Only the final session is handed to Go, so the board and coach repaint once, with
            // one sound and a completion record if the run finished.
            Go(s, animate: false);
        }
    }

    /// <summary>Строчка-отзыв ученику и её тон.</summary>
    public sealed class StepFeedback {
        public readonly FeedbackTone Tone;
        /// <summary>
        /// Lines holds the array given to the constructor; the coach renders one block per entry.
        /// </summary>
        public readonly IReadOnlyList<TutorialText> Lines;
        public StepFeedback(FeedbackTone tone, params TutorialText[] lines) { Tone = tone; Lines = lines; }
    }

    /// <summary>Что подсветить на доске урока.</summary>
    public sealed class BoardMarks {
        /// <summary>
        /// The sets are public and mutable; good and bad marks are kept apart for cards, table
        /// spots and melds.
        /// </summary>
        public HashSet<int> GoodCards = new HashSet<int>();
        public HashSet<int> BadCards = new HashSet<int>();
        public HashSet<TableSpot> GoodSpots = new HashSet<TableSpot>();
        public HashSet<TableSpot> BadSpots = new HashSet<TableSpot>();
        public HashSet<int> GoodMelds = new HashSet<int>();
        public HashSet<int> BadMelds = new HashSet<int>();
        /// <summary>
        /// None is one shared instance, so its sets are shared by every user of it.
        /// </summary>
        public static readonly BoardMarks None = new BoardMarks();
    }
}
