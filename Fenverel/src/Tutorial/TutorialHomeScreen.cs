/*
 * Builds the tutorial map once in Build, then repaints it from TutorialProgress whenever progress
 * changes or the screen resumes. Paint rebuilds every unit column and the practice banner from
 * scratch. It also records the next lesson's globe and the practice button, so StartAmbient can
 * loop animations on them. OnEnter staggers the entrance of whatever Paint last built, in child
 * order. The Changed subscription made in Build is dropped in OnDispose; a tile pushes that
 * lesson's route, and the banner starts practice.
 */
using System;
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using Fenverel.Shell;
using PrimeTween;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Tutorial
{
    /// The tutorial map: one column of lesson tiles per unit, side by side in
    /// reading order, with the open-play practice banner below.
    public sealed class TutorialHomeScreen : ShellScreen
    {
        /// <summary>
        /// Each unit column is this wide. Columns are separated by Gap-wide spacer elements rather
        /// than margins.
        /// </summary>
        private const float ColW = 182f;
        private const float Gap = 9f;

        private VisualElement _units;
        private VisualElement _practice;
        private Label _progress;
        /// <summary>
        /// Globe of the next lesson's tile, or null when no tile is next; each Paint resets and
        /// refills it.
        /// </summary>
        private VisualElement _nextBadge;
        /// <summary>
        /// Practice start button from the latest Paint, read by StartAmbient.
        /// </summary>
        private KkButton _start;
        private VisualElement _progressPill;
        /// <summary>
        /// When set, OnEnter opens the offer route over the map every time the screen is entered.
        /// </summary>
        private readonly bool _devOffer;

        public TutorialHomeScreen(bool devOffer = false)
        {
            _devOffer = devOffer;
        }

        public override void Build()
        {
            _units = KkUi.Row(0f, Align.Center);
            _units.style.alignItems = Align.FlexStart;
            // Unit one sits where reading starts: on the right in a right-to-left language.
            _units.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
            // The units row and the practice banner are both placed absolutely: the row ends at y
            // 316 (60 + 256), so the banner at y 320 starts 4 below it.
            Kk.Abs(_units, 44f, 60f, 756f, 256f);
            Root.Add(_units);

            _practice = Kk.Box("practice");
            Kk.Abs(_practice, 44f, 320f, 756f, 58f);
            Root.Add(_practice);

            var header = Header("tutorial.title");
            _progressPill = Kk.Solid(KkColors.GlassFill, 999f, KkColors.GlassStroke, 1f);
            _progressPill.style.paddingLeft = 12f;
            _progressPill.style.paddingRight = 12f;
            _progressPill.style.height = 28f;
            _progressPill.style.justifyContent = Justify.Center;
            _progress = Kk.Text("", 12f, KkFont.BodyBold, KkColors.Gold300, TextAnchor.MiddleCenter, false);
            _progressPill.Add(_progress);
            header.Trailing.Add(_progressPill);

            // The first paint fills the newly made containers. The subscription that follows keeps
            // them current until OnDispose removes it.
            Paint();
            TutorialProgress.Changed += OnChanged;
        }

        protected override void OnDispose()
        {
            TutorialProgress.Changed -= OnChanged;
        }

        private void OnChanged()
        {
            // Change events that arrive while the screen is not Alive are ignored; OnResume
            // repaints in any case.
            if (Alive) Paint();
        }

        public override void OnResume()
        {
            Paint();
        }

        public override void OnEnter()
        {
            EnterHeader();
            // The road lands unit by unit, tile by tile.
            var u = 0;
            // Paint adds spacer elements between the columns, so u counts them too: the second
            // unit column is child 2 and rises at 0.08 + 0.06 × 2 = 0.20 s.
            foreach (var unit in _units.Children())
            {
                KkMotion.Rise(unit, 0.08f + 0.06f * u, 18f, 0.5f);
                var t = 0;
                // t also counts each column's header and the spacer before every tile, so the
                // first tile of child 0 is t = 2 and enters at 0.14 + 0.08 = 0.22 s.
                foreach (var tile in unit.Children()) KkMotion.Enter(tile, 0.14f + 0.06f * u + 0.04f * t++);
                u++;
            }

            KkMotion.Rise(_practice, 0.4f, 18f, 0.55f);

            if (_devOffer) Router.Open(TutorialRoutes.Offer());
        }

        protected override void StartAmbient()
        {
            // The current elements are copied to locals, so the loops keep animating them even if
            // a later Paint replaces the fields.
            var badge = _nextBadge;
            if (badge != null) LoopAfter(0.6f, () => KkMotion.Breathe(badge));
            var start = _start;
            if (start != null) LoopAfter(1f, () => start.Shimmer());
        }

        private void Paint()
        {
            _progress.text = Loc.Tr("tutorial.progress", TutorialProgress.DoneCount, LessonCatalog.All.Count);

            // Everything is rebuilt, and the badge is cleared first so a stale globe isn't
            // animated when no lesson is next.
            _units.Clear();
            _nextBadge = null;
            var next = TutorialProgress.NextLesson;
            // One column per TutorialUnit value, in the ascending order Enum.GetValues returns,
            // with a spacer before every column but the first.
            var units = (TutorialUnit[])Enum.GetValues(typeof(TutorialUnit));
            for (var u = 0; u < units.Length; u++)
            {
                if (u > 0) _units.Add(KkUi.Gap(Gap));
                _units.Add(Unit(units[u], next));
            }

            _practice.Clear();
            // Practice also replaces _start with the new button.
            _practice.Add(Practice(TutorialProgress.PracticeDone));
        }

        private VisualElement Unit(TutorialUnit unit, Lesson next)
        {
            var col = Kk.Box("unit-" + unit);
            col.style.width = ColW;

            // Unit values are shown one-based, so value 0 reads as unit 1.
            var head = Kk.Text(
                Loc.Tr("tutorial.unit_n", (int)unit + 1) + " · " + Loc.Tr("tutorial.units." + Lesson.UnitName(unit)),
                11f, KkFont.BodyBold, KkColors.Gold300, TextAnchor.MiddleRight, false);
            head.style.height = 20f;
            Kk.Fit(head, 7f);
            col.Add(head);

            var all = LessonCatalog.All;
            foreach (var lesson in LessonCatalog.OfUnit(unit))
            {
                col.Add(KkUi.Gap(0f, 5f));
                // The number is the lesson's place in the WHOLE series, so a tile
                // says where it sits on the road rather than restarting in each
                // unit.
                var number = 1;
                // This is a linear scan of the whole catalog for every tile, and the last match
                // wins. A lesson fourth in All gets 4; a lesson not found keeps 1.
                for (var i = 0; i < all.Count; i++)
                    if (all[i].Id == lesson.Id) number = i + 1;
                col.Add(Tile(lesson, number,
                    TutorialProgress.Completed.Contains(lesson.Id),
                    next != null && next.Id == lesson.Id));
            }

            return col;
        }

        private VisualElement Tile(Lesson lesson, int number, bool done, bool next)
        {
            // The next lesson gets a coral-tinted fill and a 1.5 stroke; every other tile gets
            // glass fill and a 1 stroke.
            var box = Kk.Solid(next ? KkColors.Hex(0xFF5E5E, 0.2f) : KkColors.GlassFill, 14f,
                next ? KkColors.Coral : KkColors.GlassStroke, next ? 1.5f : 1f);
            box.style.height = 54f;
            box.style.paddingLeft = 8f;
            box.style.paddingRight = 8f;
            box.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
            box.style.alignItems = Align.Center;

            VisualElement globe;
            // A done lesson shows a check, and done takes precedence over next. The next lesson
            // shows a coral globe, and any other lesson an empty outlined one.
            if (done)
            {
                globe = Kk.Solid(KkColors.StateSuccess, 13f);
                globe.Add(KkUi.Icon("check_white", 15f));
            }
            else if (next)
            {
                globe = KkUi.Coral(13f);
            }
            else
            {
                globe = Kk.Solid(Color.clear, 13f, KkColors.GlassStroke, 1f);
            }

            globe.style.width = 26f;
            globe.style.height = 26f;
            globe.style.flexShrink = 0f;
            globe.style.alignItems = Align.Center;
            globe.style.justifyContent = Justify.Center;
            // The lesson number is drawn only on globes without the check.
            if (!done) globe.Add(Kk.Text(number.ToString(), 12f, KkFont.Title, KkColors.TextPrimary, TextAnchor.MiddleCenter, false));
            box.Add(globe);

            box.Add(KkUi.Gap(8f));

            var body = Kk.Box();
            body.style.flexGrow = 1f;
            body.style.flexShrink = 1f;
            body.style.justifyContent = Justify.Center;
            var title = Kk.Text(Loc.Tr(lesson.TitleKey), 12.5f, KkFont.BodyBold, KkColors.TextPrimary, TextAnchor.MiddleRight, false);
            title.style.height = 18f;
            Kk.Fit(title, 8f);
            body.Add(title);
            // The next lesson says so; the others name what they teach.
            var sub = Kk.Text(next ? Loc.Tr("tutorial.badge_next") : Loc.Tr(lesson.BlurbKey), 9.5f, KkFont.BubbleBold,
                next ? KkColors.CoralLight : KkColors.TextSecondary, TextAnchor.MiddleRight, true);
            sub.style.height = 26f;
            Kk.Fit(sub, 7f);
            body.Add(sub);
            box.Add(body);

            // Paint clears this field first, so after a repaint it points only at the globe of
            // this paint's next tile.
            if (next) _nextBadge = globe;

            // Every tile is tappable, whether done, next or neither.
            Kk.Tap(box, () => Router.Push(TutorialRoutes.Lesson(lesson.Id)));
            return box;
        }

        private VisualElement Practice(bool done)
        {
            var box = new KkBox(KkColors.Hex(0x5E1F40), KkColors.Hex(0xFF6B6B), 18f)
                .Stops(new[] { KkColors.Hex(0x5E1F40), KkColors.Hex(0xB8325A), KkColors.Hex(0xFF6B6B) },
                    new[] { 0f, 0.5f, 1f })
                .Stroke(KkColors.Hex(0xE9BE6E, 0.5f), 1f);
            Kk.Fill(box);
            box.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
            box.style.alignItems = Align.Center;
            // Padding swaps with direction so the icon side always gets 16 and the button side 10.
            box.style.paddingLeft = Loc.IsRtl ? 10f : 16f;
            box.style.paddingRight = Loc.IsRtl ? 16f : 10f;

            box.Add(KkUi.Icon("cards", 34f));
            box.Add(KkUi.Gap(10f));
            var body = Kk.Box();
            body.style.flexGrow = 1f;
            body.style.flexShrink = 1f;
            // Once practice is done, the done badge is appended to the title.
            var t = Kk.Text(done
                    ? Loc.Tr("tutorial.practice.title") + " · " + Loc.Tr("tutorial.badge_done")
                    : Loc.Tr("tutorial.practice.title"),
                20f, KkFont.Title, KkColors.TextPrimary, TextAnchor.MiddleRight, false);
            t.style.height = 24f;
            Kk.Fit(t, 11f);
            body.Add(t);
            var b = Kk.Text(Loc.Tr("tutorial.practice.blurb"), 10.5f, KkFont.BubbleBold, KkColors.TextPrimary, TextAnchor.MiddleRight, false);
            b.style.height = 16f;
            Kk.Fit(b, 7f);
            body.Add(b);
            box.Add(body);
            box.Add(KkUi.Gap(10f));
            var btn = new KkButton(Loc.Tr("tutorial.practice.start"), TutorialRoutes.StartPractice, ButtonStyle.Success, 128f, 38f, 14f);
            box.Add(btn);
            // Each Paint replaces this, so StartAmbient always picks up the button that is
            // currently shown.
            _start = btn;
            box.pickingMode = PickingMode.Position;
            // Position picking lets the whole banner take taps, not only its button; both the
            // banner and the button start practice.
            Kk.Tap(box, TutorialRoutes.StartPractice);
            return box;
        }
    }
}
