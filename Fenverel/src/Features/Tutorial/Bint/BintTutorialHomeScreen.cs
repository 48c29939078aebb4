/*
 * Builds the tutorial home screen: a row of unit columns holding lesson tiles, a practice card
 * below it, and a progress pill in the header. Build creates the fixed containers, paints once and
 * subscribes to progress changes. Paint rebuilds all columns, tiles and the practice card from
 * BintTutorialProgress and BintLessonCatalog, and it runs again on every change or resume. OnEnter
 * staggers entry animations over whatever Paint produced. StartAmbient loops animations on the
 * next-lesson badge and the start button that Paint stored in fields. The subscription made in
 * Build is removed in OnDispose.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;
using Fenverel.Bint;
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using Fenverel.Domain.Bint;
using Fenverel.Shell;

namespace Fenverel.Features.Tutorial.Bint
{
    public sealed class BintTutorialHomeScreen : ShellScreen
    {
        const float ColW = 182f;
        const float Gap = 9f;
        const string K = "bint_tutorial.";

        VisualElement _units;
        VisualElement _practice;
        Label _progress;
        VisualElement _nextBadge;
        KkButton _start;

        public override void Build()
        {
            _units = KkUi.Row(0f, Align.Center);
            _units.style.alignItems = Align.FlexStart;
            // Reversing the row in right-to-left languages puts the first unit on the right.
            _units.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
            Kk.Abs(_units, 44f, 60f, 756f, 256f);
            Root.Add(_units);

            _practice = Kk.Box("practice");
            Kk.Abs(_practice, 44f, 320f, 756, 58f);
            Root.Add(_practice);

            var header = Header(K + "title");
            var pill = Kk.Solid(KkColors.GlassFill, 999f, KkColors.WithAlpha(BintPalette.Accent, 0.5f));
            pill.style.paddingLeft = pill.style.paddingRight = 12;
            pill.style.height = 28;
            pill.style.justifyContent = Justify.Center;
            _progress = Kk.Text("", 12f, KkFont.BodyBold, BintPalette.AccentLight, TextAnchor.MiddleCenter);
            // The progress text is forced left-to-right so its two counts keep their order under
            // an RTL layout.
            _progress.languageDirection = LanguageDirection.LTR;
            pill.Add(_progress);
            header.Trailing.Add(pill);

            Paint();
            // Subscribing only after the first Paint means every handler call finds the elements
            // already built.
            BintTutorialProgress.Changed += OnChanged;
        }

        protected override void OnDispose() => BintTutorialProgress.Changed -= OnChanged;

        void OnChanged()
        {
            // The static event can fire after this screen stops being alive, and Paint would then
            // rebuild elements nobody shows.
            if (Alive) Paint();
        }

        /// <summary>
        /// Repaints whenever the screen returns to the top, apart from the Changed event.
        /// </summary>
        public override void OnResume() => Paint();

        public override void OnEnter()
        {
            EnterHeader(0f);
            // Unit i rises at 0.08 + 0.06·i seconds and its child j enters 0.06 later plus 0.04·j.
            // The children include the gap spacers Paint inserts between columns, and each
            // column's label and gaps, so i and j advance on those too. For example, the second
            // column is child 2 and rises at 0.20 s.
            int i = 0;
            foreach (var unit in _units.Children())
            {
                KkMotion.Rise(unit, 0.08f + i * 0.06f, 18f, 0.5f);
                int j = 0;
                foreach (var tile in unit.Children()) KkMotion.Enter(tile, 0.14f + i * 0.06f + j++ * 0.04f, 10f, 0.24f);
                i++;
            }
            KkMotion.Rise(_practice, 0.4f, 18f, 0.55f);
        }

        protected override void StartAmbient()
        {
            // Capturing the fields in locals keeps each loop bound to the elements that existed
            // when it started, even after a later Paint replaces the fields.
            var next = _nextBadge;
            if (next != null) LoopAfter(0.6f, () => KkMotion.Breathe(next, 0.08f, 1.4f));
            var start = _start;
            if (start != null) LoopAfter(1.0f, () => start.Shimmer(2.8f, 0.9f));
        }

        void Paint()
        {
            _progress.text = Loc.Tr(K + "progress", BintTutorialProgress.DoneCount, BintLessonCatalog.All.Count);
            // _nextBadge is reset because Tile only sets it for the next lesson, so it stays null
            // when every lesson is done.
            _units.Clear();
            _nextBadge = null;
            var next = BintTutorialProgress.NextLesson;
            // There is one column per enum value, in declared order, including any unit that has
            // no lessons.
            var units = (BintUnit[])Enum.GetValues(typeof(BintUnit));
            for (int i = 0; i < units.Length; i++)
            {
                // The spacer goes between columns only, never before the first one.
                if (i > 0) _units.Add(KkUi.Gap(Gap));
                _units.Add(Unit(units[i], next));
            }
            _practice.Clear();
            _practice.Add(Practice(BintTutorialProgress.PracticeDone));
        }

        VisualElement Unit(BintUnit unit, BintLesson next)
        {
            var col = Kk.Box("unit-" + unit);
            col.style.width = ColW;

            // The shown unit number is the enum value plus one, so a unit whose value is 0
            // displays as 1.
            var label = Kk.Text(Loc.Tr(K + "unit_n", (int)unit + 1) + " · " + Loc.Tr(K + "units." + BintLesson.UnitName(unit)),
                11f, KkFont.BodyBold, BintPalette.AccentLight, TextAnchor.MiddleRight);
            label.style.height = 20;
            Kk.Fit(label, 7f);
            col.Add(label);

            var all = BintLessonCatalog.All;
            foreach (var lesson in BintLessonCatalog.OfUnit(unit))
            {
                col.Add(KkUi.Gap(0f, 5f));
                int number = 1;
                // The badge number is the lesson's 1-based position in the whole catalogue, found
                // by scanning for its Id. If the Id repeats, the last match wins. If it is not
                // found, the number stays 1.
                for (int n = 0; n < all.Count; n++) if (all[n].Id == lesson.Id) number = n + 1;
                col.Add(Tile(lesson, number, BintTutorialProgress.Completed.Contains(lesson.Id), next != null && next.Id == lesson.Id));
            }
            return col;
        }

        VisualElement Tile(BintLesson lesson, int number, bool done, bool next)
        {
            // The next lesson gets a deep fill and a thicker accent stroke, and every other tile
            // gets the plain glass look.
            var tile = Kk.Solid(next ? KkColors.WithAlpha(BintPalette.Deep, 0.55f) : KkColors.GlassFill, 14f,
                next ? BintPalette.Accent : KkColors.GlassStroke, next ? 1.5f : 1f);
            tile.style.height = 70;
            tile.style.paddingLeft = tile.style.paddingRight = 8;
            tile.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
            tile.style.alignItems = Align.Center;

            // Done lessons get a green check and no number. The next lesson gets a teal disc. The
            // rest get a hollow outline. Every tile that is not done shows its number.
            VisualElement badge;
            if (done)
            {
                badge = Kk.Solid(KkColors.StateSuccess, 13f);
                badge.Add(KkUi.Icon("check_white", 15f));
            }
            else if (next)
            {
                badge = Kk.Solid(BintPalette.Teal, 13f, BintPalette.AccentLight);
            }
            else
            {
                badge = Kk.Solid(Color.clear, 13f, KkColors.GlassStroke);
            }
            badge.style.width = 26;
            badge.style.height = 26;
            badge.style.flexShrink = 0f;
            badge.style.alignItems = Align.Center;
            badge.style.justifyContent = Justify.Center;
            if (!done) badge.Add(Kk.Text(number.ToString(), 12f, KkFont.BodyBlack, KkColors.TextPrimary, TextAnchor.MiddleCenter));
            tile.Add(badge);
            tile.Add(KkUi.Gap(8f));

            var col = Kk.Box();
            col.style.flexGrow = 1f;
            col.style.flexShrink = 1f;
            col.style.justifyContent = Justify.Center;
            var title = Kk.Text(Loc.Tr(lesson.TitleKey), 12.5f, KkFont.BodyBold, KkColors.TextPrimary, TextAnchor.MiddleRight);
            title.style.height = 18;
            Kk.Fit(title, 8f);
            col.Add(title);
            // On the next-lesson tile the lesson's own blurb is replaced by the "next" label.
            var blurb = Kk.Text(next ? Loc.Tr(K + "badge_next") : Loc.Tr(lesson.BlurbKey), 9.5f,
                KkFont.Body, next ? BintPalette.AccentLight : KkColors.TextSecondary, TextAnchor.MiddleRight, true);
            blurb.style.height = 28;
            Kk.Fit(blurb, 7f);
            col.Add(blurb);
            tile.Add(col);

            // Only one tile can match the next Id, so this records the single badge that
            // StartAmbient breathes.
            if (next) _nextBadge = badge;
            // Finished lessons stay tappable too, and they open the same lesson route by Id.
            Kk.Tap(tile, () => Router.Push(BintTutorialRoutes.Lesson(lesson.Id)));
            return tile;
        }

        VisualElement Practice(bool done)
        {
            var card = new KkBox(BintPalette.Teal, BintPalette.Navy, 18f, 0f)
                .Stops(BintPalette.CardStops, 0f, 0.5f, 1f).Stroke(KkColors.WithAlpha(BintPalette.AccentLight, 0.5f));
            Kk.Fill(card);
            card.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
            card.style.alignItems = Align.Center;
            // The padding is mirrored for RTL so the narrower side is always the one next to the
            // start button.
            card.style.paddingLeft = Loc.IsRtl ? 10 : 16;
            card.style.paddingRight = Loc.IsRtl ? 16 : 10;
            card.Add(KkUi.Icon("cards", 34f));
            card.Add(KkUi.Gap(10f));
            var col = Kk.Box();
            col.style.flexGrow = 1f;
            col.style.flexShrink = 1f;
            // After practice is done, the done badge is appended to the title.
            var title = Kk.Text(done ? Loc.Tr(K + "practice.title") + " · " + Loc.Tr(K + "badge_done") : Loc.Tr(K + "practice.title"),
                20f, KkFont.Title, KkColors.TextPrimary, TextAnchor.MiddleRight);
            title.style.height = 24;
            Kk.Fit(title, 11f);
            col.Add(title);
            var blurb = Kk.Text(Loc.Tr(K + "practice.blurb"), 10.5f, KkFont.Body, KkColors.TextPrimary, TextAnchor.MiddleRight);
            blurb.style.height = 16;
            Kk.Fit(blurb, 7f);
            col.Add(blurb);
            card.Add(col);
            card.Add(KkUi.Gap(10f));
            var start = new KkButton(Loc.Tr(K + "practice.start"), BintTutorialRoutes.StartPractice,
                ButtonStyle.White, 128f, 38f, 14f, 13f, KkFont.BodyBold);
            card.Add(start);
            // StartAmbient shimmers this button, and it is replaced on every Paint.
            _start = start;
            // The whole card takes taps and runs the same practice start as its button.
            card.pickingMode = PickingMode.Position;
            Kk.Tap(card, BintTutorialRoutes.StartPractice);
            return card;
        }
    }
}
