/*
 * Runs one guided lesson: Build lays out the table photo, the board layer, the coach panel, the
 * breadcrumb and the back button, then opens a lesson. All lesson state lives in a
 * BintLessonSession, and every user action (a board tap, a quiz choice, next, retry or hint) asks
 * the current session for a successor and hands it to Go. Go is the single place that plays cues,
 * records completion, repaints the board and the coach, and raises the completion overlay. Build
 * has to run before Open because Open writes the breadcrumb and Go paints the board. The
 * completion overlay can reopen the same or the next lesson on this same screen.
 */
using System;
using System.Collections.Generic;
using Fenverel.App;
using Fenverel.Bint;
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using Fenverel.Shell;
using Fenverel.Table;
using Fenverel.Tutorial;
using PrimeTween;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Features.Tutorial.Bint
{
    /// <summary>
    /// A guided lesson on the same arena. The board shows the current step, and the
    /// coach panel holds the explanation, the progress, and the actions.
    /// </summary>
    public sealed class BintLessonScreen : ShellScreen, IBintLessonActions
    {
        /// <summary>
        /// Inner is the usable width of the coach panel's content, and every bar, text block and
        /// full-width button is sized to it. Half fits two buttons in one row with a 6-unit gap:
        /// (198 - 6) / 2 = 96.
        /// </summary>
        private const float Inner = 198f;
        private const float Half = (Inner - 6f) / 2f;
        /// <summary>
        /// Prefix for every localisation key this screen looks up, so "title" resolves as
        /// "bint_tutorial.title".
        /// </summary>
        private const string K = "bint_tutorial.";

        /// <summary>
        /// When _devStep is positive or _devThen is set, Build jumps the freshly opened session
        /// ahead through DevAdvance.
        /// </summary>
        private readonly int _devStep;
        private readonly Func<BintLessonSession, BintLessonSession> _devThen;
        private BintLesson _lesson;
        private BintLessonSession _s;
        /// <summary>
        /// Starting at -1 means the first step painted, index 0, always counts as a new step for
        /// the animation check in Go.
        /// </summary>
        private int _lastStep = -1;

        private VisualElement _boardLayer, _coach, _complete;
        private Label _crumb;
        private BintLessonBoard _board;

        public BintLessonScreen(string lessonId, int devStep = 0, Func<BintLessonSession, BintLessonSession> devThen = null)
        {
            // An id the catalog does not resolve falls back to the first lesson, so the screen
            // always has a lesson to show.
            _lesson = BintLessonCatalog.ById(lessonId) ?? BintLessonCatalog.All[0];
            _devStep = devStep;
            _devThen = devThen;
        }

        public override void Build()
        {
            CardSprites.Load(FenverelApp.Instance.Assets);

            var photo = Kk.Fill(Kk.Box("photo"));
            photo.style.overflow = Overflow.Hidden;
            Kk.Radius(photo, 18);
            var table = KkUi.Tex(EquippedLook.BintTableResolved);
            // The background tries the equipped table texture first, then the generic table photo,
            // and finally the built-in "majlis" texture.
            if (table == null) table = KkUi.Tex(EquippedLook.TablePhoto);
            var majlis = Kk.Fill(Kk.Image(table != null ? table : KkUi.Tex("majlis"), ScaleMode.ScaleAndCrop));
            photo.Add(majlis);
            var dim = Kk.Fill(Kk.Box());
            dim.style.backgroundColor = KkColors.Hex(0x04121A, 0.45f);
            photo.Add(dim);
            Root.Add(photo);

            _boardLayer = Kk.Fill(Kk.Box("board"));
            Root.Add(_boardLayer);
            // The board gets this screen as its action sink, so board taps come back through
            // TapSpot and TapCard.
            _board = new BintLessonBoard(_boardLayer, this);

            _coach = Kk.Solid(KkColors.Hex(0x06161E, 0.93f), 18,
                KkColors.WithAlpha(BintPalette.Accent, 0.45f), 1);
            var rc = BintLessonLayout.Coach;
            Kk.Abs(_coach, rc.x, rc.y, rc.width, rc.height);
            _coach.style.paddingLeft = _coach.style.paddingRight = 12;
            _coach.style.paddingTop = 10;
            _coach.style.paddingBottom = 12;
            Root.Add(_coach);

            _crumb = Kk.Text("", 12, KkFont.Body, KkColors.TextSecondary);
            Kk.Abs(_crumb, 12, 12, 222, 22);
            Kk.Fit(_crumb, 8);
            Root.Add(_crumb);

            var back = new KkIconButton("back", 18, () => Back(), 38, 12, Cue.UiBack);
            Kk.Abs(back, 796, 6, 38, 38);
            Root.Add(back);

            // The first open is not animated because OnEnter runs the entrance motion for the
            // coach and the board.
            Open(_lesson, false);
            if (_devStep > 0 || _devThen != null) DevAdvance(_devStep);
        }

        private void Open(BintLesson lesson, bool animate)
        {
            _lesson = lesson;
            // Recorded on every open, including a redo and a move to the next lesson from the
            // completion card.
            BintTutorialProgress.Opened(lesson.Id);
            _crumb.text = Loc.Tr(K + "title") + " · " + Loc.Tr(K + "units." + BintLesson.UnitName(lesson.Unit));
            // Opening from the completion card has to remove the overlay and clear the field, or
            // Go would never show a new one for this run.
            _complete?.RemoveFromHierarchy();
            _complete = null;
            // Resetting the step marker lets the first step of the reopened lesson animate again.
            _lastStep = -1;
            Go(BintLessonSession.Start(lesson), animate);
        }

        public override void OnEnter()
        {
            KkMotion.Rise(_coach, 0.05f, 18f, 0.5f);
            KkMotion.Opacity(_boardLayer, 0, 1, 0.36f, 0.1f, Ease.OutCubic);
        }

        private void Go(BintLessonSession next, bool animate = true)
        {
            // Receiving null or the very same session object means the action changed nothing, so
            // there is no cue and no repaint.
            if (next == null || ReferenceEquals(next, _s)) return;
            var before = _s;
            _s = next;
            // Cues depend on a previous session, so the initial open stays silent.
            if (before != null) Sound(before, next);

            // Completion is saved only on the transition into Finished, so later repaints of a
            // finished session do not record it again.
            if (before != null && next.Finished && !before.Finished)
                BintTutorialProgress.Complete(_lesson.Id);

            _board.Paint(next);
            // The coach animates only when the step index changes. For example, a wrong answer on
            // step 2 keeps StepIndex 2, so the progress bar and the instruction appear without
            // motion.
            PaintCoach(animate && next.StepIndex != _lastStep);
            _lastStep = next.StepIndex;

            // The overlay check keeps a second finished session from stacking another completion
            // card.
            if (next.Finished && _complete == null) ShowComplete();
        }

        private static void Sound(BintLessonSession before, BintLessonSession next)
        {
            // A cue sounds only for feedback that is a new object, so feedback carried over
            // unchanged does not replay its sound.
            var tone = next.Feedback?.Tone;
            bool fresh = !ReferenceEquals(before.Feedback, next.Feedback);
            // Cues are chosen in priority order and at most one plays: new error feedback, then a
            // replaced game, then new success feedback, then a change in the number of selected
            // cards.
            if (fresh && tone == FeedbackTone.Error) { Feedback.Play(Cue.InvalidInput); return; }
            if (next.Game != null && before.Game != null && !ReferenceEquals(next.Game, before.Game))
            { Feedback.Play(Cue.Deal); return; }
            if (fresh && tone == FeedbackTone.Success)
            { Feedback.Play(next.Finished ? Cue.Confirm : Cue.UiTap); return; }
            if (next.Selected.Count != before.Selected.Count)
                Feedback.Play(next.Selected.Count > before.Selected.Count ? Cue.CardSelect : Cue.CardDeselect);
        }

        public void TapSpot(BintSpot spot) => Go(_s.TapSpot(spot));
        public void TapCard(int id) => Go(_s.TapCard(id));

        // ---------------------------------------------------------------- coach

        private void PaintCoach(bool animate)
        {
            // Running tweens on the old children are stopped before the panel is rebuilt from
            // scratch on every paint.
            KkMotion.StopTree(_coach);
            _coach.Clear();
            var s = _s;
            var step = s.Step;
            int total = _lesson.Steps.Count;
            // A finished lesson shows total of total so the bar is full, and otherwise the count
            // is one-based. With 5 steps and StepIndex 2 the label reads 3 of 5.
            int number = s.Finished ? total : s.StepIndex + 1;

            var title = Kk.Text(Loc.Tr(_lesson.TitleKey), 20, KkFont.BodyBlack, BintPalette.AccentLight);
            title.style.height = 24;
            Kk.Fit(title, 11);
            _coach.Add(title);
            _coach.Add(KkUi.Gap(0, 2));
            _coach.Add(Kk.Text(Loc.Tr(K + "lesson.step", number, total),
                10, KkFont.Body, KkColors.TextSecondary));

            _coach.Add(KkUi.Gap(0, 4));
            var bar = KkUi.Bar(Inner, 4, out var fill);
            fill.style.backgroundColor = BintPalette.Accent;
            _coach.Add(bar);
            // With 3 of 5 the bar is 198 * 0.6 = 118.8 wide, and when animated it grows from the
            // previous step's 198 * 0.4 = 79.2.
            float width = Inner * Mathf.Clamp01((float)number / total);
            if (animate)
                KkMotion.Fill(fill, Inner * Mathf.Clamp01((float)(number - 1) / total), width, 0.5f, 0f);
            else fill.style.width = width;

            _coach.Add(KkUi.Gap(0, 10));
            // Instruction text appears only while a step exists and the session supplies one.
            if (step != null && s.Instruction != null)
            {
                var prose = BintTutorialUi.Rich(s.Instruction, 13, KkFont.Body, KkColors.TextPrimary, Inner);
                _coach.Add(prose);
                if (animate) KkMotion.Enter(prose, 0.05f, 8f, 0.24f);
            }

            if (s.Feedback != null)
            {
                _coach.Add(KkUi.Gap(0, 8));
                var box = FeedbackBox(s.Feedback);
                _coach.Add(box);
                // The feedback box pops on every repaint whether or not the step changed, and
                // error feedback also shakes.
                KkMotion.Pop(box, 0f, 0.92f, 0.32f);
                if (s.Feedback.Tone == FeedbackTone.Error) KkMotion.Shake(box, 4f, 2, 0.36f);
            }

            // Push the actions down the panel.
            var spacer = Kk.Box();
            spacer.style.flexGrow = 1;
            _coach.Add(spacer);

            _coach.Add(KkUi.Gap(0, 8));
            foreach (var action in Actions(s, step)) _coach.Add(action);
        }

        private static VisualElement FeedbackBox(StepFeedback f)
        {
            Color border, fill;
            switch (f.Tone)
            {
                case FeedbackTone.Success: border = KkColors.StateSuccess; fill = KkColors.Hex(0x3FBF7F, 0.2f); break;
                case FeedbackTone.Error: border = KkColors.StateDanger; fill = KkColors.Hex(0xE0483E, 0.2f); break;
                case FeedbackTone.Hint: border = KkColors.Gold500; fill = KkColors.Hex(0xE9BE6E, 0.16f); break;
                default: border = KkColors.WithAlpha(BintPalette.Accent, 0.6f); fill = KkColors.GlassFill; break;
            }
            var box = Kk.Solid(fill, 12, border, 1.5f);
            box.style.paddingLeft = box.style.paddingRight = 10;
            box.style.paddingTop = 7;
            box.style.paddingBottom = 8;
            foreach (var line in f.Lines)
                box.Add(BintTutorialUi.Rich(line, 12, KkFont.Body, KkColors.TextPrimary, Inner - 23));
            return box;
        }

        private VisualElement[] Actions(BintLessonSession s, BintStep step)
        {
            // Without a current step the panel shows no buttons at all.
            if (step == null) return new VisualElement[0];
            bool wrong = s.Feedback != null && s.Feedback.Tone == FeedbackTone.Error;

            // Buttons are chosen by precedence: Next when the step can advance, then Retry and
            // Hint after an error, then the quiz options, and otherwise a lone Hint button.
            if (s.CanAdvance)
            {
                var next = Main(K + "lesson.next", () => Go(_s.Next()), ButtonStyle.Primary, false);
                next.Shimmer(2.4f, 0.4f);
                return new VisualElement[] { next };
            }
            if (wrong)
                return new VisualElement[]
                {
                    Pair(Main(K + "lesson.retry", () => Go(_s.Retry()), ButtonStyle.Primary, true),
                         Main(K + "lesson.hint", () => Go(_s.Hint()), ButtonStyle.Ghost, true)),
                };

            if (step is BintQuizStep quiz)
            {
                var list = new List<VisualElement>();
                // Options are laid out two per row, and an odd last option takes the full width.
                // With 5 options the rows are (0,1), (2,3) and then option 4 alone at Inner width.
                for (int i = 0; i < quiz.Options.Count; i += 2)
                {
                    if (i + 1 < quiz.Options.Count)
                        list.Add(Pair(Option(i, quiz.Options[i], s.WrongOptions.Contains(i), Half),
                                      Option(i + 1, quiz.Options[i + 1], s.WrongOptions.Contains(i + 1), Half)));
                    else list.Add(Option(i, quiz.Options[i], s.WrongOptions.Contains(i), Inner));
                    // A gap follows every row, including the last, which separates the options
                    // from the Hint button.
                    list.Add(KkUi.Gap(0, 5));
                }
                list.Add(HintButton());
                return list.ToArray();
            }

            return new VisualElement[] { HintButton() };
        }

        private KkButton HintButton() => Main(K + "lesson.hint", () => Go(_s.Hint()), ButtonStyle.Ghost, false);

        private static KkButton Main(string key, Action onTap, ButtonStyle style, bool half)
            => new KkButton(Loc.Tr(key), onTap, style, half ? Half : Inner, 36, 12, 13);

        private static VisualElement Pair(VisualElement a, VisualElement b)
        {
            var row = Kk.Box();
            // In right-to-left languages the row is reversed, so the first element sits on the
            // right.
            row.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
            row.style.justifyContent = Justify.SpaceBetween;
            row.Add(a);
            row.Add(b);
            return row;
        }

        private VisualElement Option(int i, TutorialText label, bool wrong, float width)
        {
            var box = Kk.Solid(wrong ? KkColors.Hex(0xE0483E, 0.13f) : KkColors.GlassFillStrong, 10,
                               wrong ? KkColors.StateDanger : KkColors.WithAlpha(BintPalette.Accent, 0.45f), 1);
            box.style.width = width;
            box.style.height = 34;
            box.style.justifyContent = Justify.Center;
            box.style.alignItems = Align.Center;
            // Options already answered wrong are dimmed and get no tap handler, so they cannot be
            // chosen again.
            box.style.opacity = wrong ? 0.6f : 1f;
            box.Add(BintTutorialUi.Rich(label, 12.5f, KkFont.Body,
                wrong ? KkColors.TextSecondary : KkColors.TextPrimary, width - 8, centre: true));
            // Each box captures its own index i, so a tap chooses the option it shows.
            if (!wrong) Kk.Tap(box, () => Go(_s.Choose(i)));
            return box;
        }

        // ----------------------------------------------------------- completion

        private void ShowComplete()
        {
            // A null result means this lesson is the last one, and the main button then leads to
            // practice.
            var next = BintLessonCatalog.After(_lesson.Id);
            _complete = Kk.Fill(Kk.Box("complete"));
            _complete.style.backgroundColor = KkColors.Hex(0x04121A, 0.72f);
            // Position picking lets the full-screen overlay take taps, so the board and the coach
            // beneath it cannot be reached.
            _complete.pickingMode = PickingMode.Position;

            var card = Kk.Solid(KkColors.Hex(0x06161E, 0.96f), 22, BintPalette.Accent, 1.5f);
            Kk.Abs(card, 232, 70, 380, 250);
            card.style.paddingLeft = card.style.paddingRight = 22;
            card.style.paddingTop = card.style.paddingBottom = 18;
            card.style.alignItems = Align.Center;
            var glow = KkUi.Glow(KkColors.WithAlpha(BintPalette.AccentLight, 0.3f));
            Kk.Abs(glow, 90, -40, 200, 140);
            card.Add(glow);
            var emblem = Kk.Text(Loc.Tr(K + "lesson.complete_title"), 34, KkFont.BodyHeavy, KkColors.Gold300,
                TextAnchor.MiddleCenter);
            emblem.style.height = 40;
            card.Add(emblem);
            card.Add(KkUi.Gap(0, 6));
            var body = Kk.Text(Loc.Tr(K + "lesson.complete_body", Loc.Tr(_lesson.TitleKey)),
                14, KkFont.Body, KkColors.TextPrimary, TextAnchor.MiddleCenter, true);
            body.style.width = 336;
            card.Add(body);
            card.Add(KkUi.Gap(0, 2));
            card.Add(Kk.Text(Loc.Tr(K + "lesson.complete_stats", _s.Mistakes, _s.Hints),
                11, KkFont.BodyMedium, KkColors.TextSecondary, TextAnchor.MiddleCenter));
            card.Add(KkUi.Gap(0, 14));

            // The onward button opens the next lesson on this screen, or else leaves this screen
            // before starting practice.
            var onward = new KkButton(Loc.Tr(next != null ? K + "lesson.next_lesson" : K + "lesson.to_practice"),
                () => { if (next != null) Open(next, true); else { Router.Pop(); BintTutorialRoutes.StartPractice(); } },
                ButtonStyle.Primary, 336, 42, 14, 15);
            card.Add(onward);

            card.Add(KkUi.Gap(0, 8));
            var row = Kk.Box();
            row.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
            row.style.justifyContent = Justify.SpaceBetween;
            row.style.width = 336;
            row.Add(new KkButton(Loc.Tr(K + "lesson.to_map"), () => Back(),
                ButtonStyle.Secondary, 164, 40, 14, 13, KkFont.Body, Cue.UiBack));
            // Redo reopens the same lesson, and Open removes this overlay and starts a new
            // session.
            row.Add(new KkButton(Loc.Tr(K + "lesson.redo"), () => Open(_lesson, true),
                ButtonStyle.Ghost, 164, 40, 14, 13));
            card.Add(row);

            _complete.Add(card);
            Root.Add(_complete);
            KkMotion.Opacity(_complete, 0, 1, 0.24f, 0f, Ease.OutCubic);
            KkMotion.Pop(card, 0.1f, 0.85f, 0.5f);
            KkMotion.Pop(emblem, 0.25f, 0.5f, 0.5f);
            KkMotion.Glow(glow, 0.6f, 1f, 0.06f, 2.2f);
            onward.Shimmer(2.4f, 0.8f);
            Feedback.Play(Cue.Reward);
        }

        private void DevAdvance(int index)
        {
            // The session jumps to the requested step, passes through the optional custom
            // transform, and is then painted without animation.
            var next = BintTutorialDev.Advance(_s, index);
            if (_devThen != null) next = _devThen(next);
            Go(next, false);
        }
    }
}
