/*
 * Builds the titles-and-XP screen from one PlayerLevel: the one passed to the constructor, or else
 * the live profile level. Build reads that level once, then BuildMine computes the XP bar fraction
 * and lays out the title panel, and BuildLadder emits one row per title from highest to lowest,
 * storing every row and the current one. OnEnter and StartAmbient must run after Build, because
 * they animate _mine, _ladder, _barFill, _fraction, _rows and _currentRow, which only Build fills
 * in. The static helpers give every line and cell a fixed height, and every column a pinned width,
 * so the ladder rows stay aligned.
 */
using System;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using Fenverel.Shell;
using Fenverel.Shell.Data;
using PrimeTween;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Progress
{
    /// <summary>
    /// Titles &amp; XP: a "Your title" glass panel (level text and the
    /// title badge, right-aligned), a gold XP bar, the remaining-XP block,
    /// a separator, the earning recap (+20/+100/+150/−1000), and the
    /// six-title Ladder whose current row carries a slow breathing border.
    /// Numbers via Loc.Number; every value resolved from the live
    /// PlayerLevel (never a fixed line).
    /// </summary>
    public sealed class TitlesScreen : ProgressScreen
    {
        // ── Maquette geometry (968×440): My Title panel x 44 w 348 /
        //    Ladder x 404 w 396, both y 58 h 320. ──
        private const float MineW = 348f, MineH = 320f, LadderW = 396f, LadderH = 320f;

        /// <summary>
        /// Null means no preview level was given, so Level falls back to ProfileStore.Level each
        /// time it is read.
        /// </summary>
        private readonly PlayerLevel? _fixed;
        private VisualElement _mine, _ladder, _barFill, _currentRow;
        private float _fraction;
        private readonly VisualElement[] _rows = new VisualElement[6];

        /// <summary>
        /// Previewable at a specific level — Success shows a rank-up, so the
        /// mock's "title moved" face is reachable without leveling up.
        /// </summary>
        public TitlesScreen(PlayerLevel? level = null) { _fixed = level; }

        /// <summary>
        /// Reads the profile again on every access, so Build copies it into a local once and both
        /// panels show the same snapshot.
        /// </summary>
        private PlayerLevel Level => _fixed ?? ProfileStore.Level;

        public override void Build()
        {
            ProgressHeader(ShellScreen.T("titles.title"), true);
            var level = Level;
            BuildMine(level);
            BuildLadder(level);
        }

        public override void OnEnter()
        {
            EnterProgressHeader();
            KkMotion.Rise(_mine, 0.06f, 22f, 0.55f);
            KkMotion.Rise(_ladder, 0.12f, 22f, 0.55f);
            // The 316 by 8 target matches the track built in BuildMine, which is iw (348 minus 32
            // padding) by 8, so changing MineW or the panel padding means changing these numbers
            // too.
            PUi.FillTo(_barFill, 316f, 8f, _fraction, 0.40f);     // grows in bar-local px
            // Rows enter staggered by 0.05 s: slot 0 starts at 0.22 s and slot 5 at 0.47 s. Slots
            // stay null when there are fewer than six titles.
            for (int i = 0; i < _rows.Length; i++)
                if (_rows[i] != null) KkMotion.Enter(_rows[i], 0.22f + 0.05f * i, 10f, 0.24f);
        }

        protected override void StartAmbient()
        {
            // Nothing to animate when no ladder row matched the current title, or when Build has
            // not run.
            if (_currentRow == null) return;
            // Copies the field into a local so the looping callback keeps animating this row.
            var row = _currentRow;
            // The idle motion on the CURRENT title row: its gold border
            // breathes and thickens slightly. Border-only on purpose — an
            // opacity pulse would read as the whole row (title + from +
            // XP + status) flickering.
            LoopAfter(0.8f, () => Tween.Custom(row, 0f, 1f, 2.4f, (e, t) =>
            {
                // Cosine ease that goes 0 to 1 and back to 0 in each 2.4 s cycle (t=0 gives 0,
                // t=0.5 gives 1, t=1 gives 0), so restarting the cycle never jumps; the border
                // moves between Gold500 at 1px and Gold300 at 1.6px.
                float p = 0.5f - 0.5f * Mathf.Cos(t * Mathf.PI * 2f);
                Kk.Border(e, Color.Lerp(KkColors.Gold500, KkColors.Gold300, p), 1f + 0.6f * p);
            }, Ease.Linear, cycles: -1, cycleMode: CycleMode.Restart));
        }

        /// <summary>
        /// Maps a title index to the level where that title starts, then to the total XP needed to
        /// reach that level.
        /// </summary>
        private static int XpTo(int title)
        {
            return PlayerLevel.XpToReach(LevelConfig.TitleFromLevel[title]);
        }

        private void BuildMine(PlayerLevel level)
        {
            // ── My Title panel (maquette 348×320). ──────────────────────────
            _mine = KkUi.Glass(18f);
            KkUi.Place(_mine, 44f, 58f, MineW, MineH, 844f);
            _mine.style.paddingLeft = 16f; _mine.style.paddingRight = 16f;
            _mine.style.paddingTop = 12f; _mine.style.paddingBottom = 12f;
            _mine.style.alignItems = Align.Stretch;
            const float iw = MineW - 32f;
            _mine.Add(Line(ShellScreen.T("titles.yours"), 11f, KkFont.Body, KkColors.TextSecondary, iw, 16f));
            _mine.Add(KkUi.Gap(0f, 6f));
            // Level text + right-aligned title badge (maquette
            // `justify-content: space-between`).
            var chip = KkUi.Row(0f, Align.Center);
            chip.style.justifyContent = Justify.SpaceBetween;
            chip.style.height = 30f;
            chip.Add(Kk.Text(ShellScreen.T("titles.level", level.Level), 13f, KkFont.Title, KkColors.Gold300));
            var top = ShellArt.TitleBadge(level.Title, 15f, 190f);
            chip.Add(top);
            KkMotion.Pop(top, 0.3f, 0.5f, 0.55f);   // banked level-up badge lands with a soft pop
            _mine.Add(chip);
            _mine.Add(KkUi.Gap(0f, 10f));
            // A negative nextTitle means the player already holds the top title; remaining is the
            // XP still needed for the next one.
            level.NextTitle(out int nextTitle, out _, out int remaining);
            // The top title has no next step (a 0 span would be NaN); full means 1.
            if (nextTitle < 0)
                _fraction = 1f;
            else
            {
                // For example, with thisT 1000, nextT 3000 and TotalXp 1500, the fraction is
                // 500/2000 = 0.25. Clamp01 keeps out-of-range totals inside 0 to 1, and the span
                // <= 0 check avoids dividing by zero.
                int thisT = XpTo(level.Title), nextT = XpTo(nextTitle), span = nextT - thisT;
                _fraction = span <= 0 ? 0f : Mathf.Clamp01((level.TotalXp - thisT) / (float)span);
            }
            // _barFill is only created here; OnEnter later grows it to _fraction.
            var track = PUi.Bar(iw, 8f, KkColors.Gold500, out _barFill);
            track.style.alignSelf = Align.Center;
            _mine.Add(track);
            _mine.Add(KkUi.Gap(0f, 6f));
            // At the top title the remaining-XP line is replaced by the top-title line, and the
            // next-title line below is skipped.
            _mine.Add(nextTitle < 0
                ? Line(ShellScreen.T("titles.top"), 12f, KkFont.Title, KkColors.Gold300, iw, 18f)
                : Line(ShellScreen.T("titles.remaining", Loc.Number(remaining), ShellScreen.T(LevelConfig.TitleKeys[nextTitle])), 12f, KkFont.Title, KkColors.TextPrimary, iw, 18f));
            if (nextTitle >= 0)
                _mine.Add(Line(ShellScreen.T("titles.next_at", ShellScreen.T(LevelConfig.TitleKeys[nextTitle]), LevelConfig.TitleFromLevel[nextTitle]),
                    11f, KkFont.Body, KkColors.TextSecondary, iw, 16f));
            _mine.Add(KkUi.Gap(0f, 10f));
            // Separator then the earning recap (+20/+100/+150, −1000).
            var divider = Kk.Solid(KkColors.GlassStroke);
            divider.style.height = 1f;
            _mine.Add(divider);
            _mine.Add(KkUi.Gap(0f, 8f));
            _mine.Add(Line(ShellScreen.T("titles.how"), 12f, KkFont.Title, KkColors.TextPrimary, iw, 18f));
            _mine.Add(KkUi.Gap(0f, 4f));
            // These XP amounts are literals in this screen, not values read from PlayerLevel or
            // LevelConfig, so they must be updated by hand to match the real rules.
            _mine.Add(Earn(ShellScreen.T("titles.earn_round"), ShellScreen.T("titles.xp_plus", 20)));
            _mine.Add(Earn(ShellScreen.T("titles.earn_match"), ShellScreen.T("titles.xp_plus", 100)));
            _mine.Add(Earn(ShellScreen.T("titles.earn_win"), ShellScreen.T("titles.xp_plus_extra", 150)));
            _mine.Add(Earn(ShellScreen.T("titles.level_cost_label"), ShellScreen.T("titles.level_cost", Loc.Number(1000L))));
            // A finished panel stops above its footer instead of filling to it.
            _mine.Add(PUi.Spacer());
            _mine.Add(Line(ShellScreen.T("titles.permanent"), 11f, KkFont.Body, KkColors.StateSuccess, iw, 16f));
            Root.Add(_mine);
        }

        /// <summary>One fixed-size text line of the My Title panel.</summary>
        private static Label Line(string text, float size, KkFont font, Color color, float w, float h)
        {
            // The fixed width and height plus flexShrink 0 keep the column layout from compressing
            // this line; the text is fitted into that box instead.
            var l = Kk.Text(text, size, font, color);
            l.style.width = w; l.style.height = h;
            l.style.flexShrink = 0f;
            Kk.Fit(l, 7f);
            return l;
        }

        /// <summary>One earning row: value first, then the explanation filling the rest.</summary>
        private static VisualElement Earn(string label, string value)
        {
            var row = KkUi.Row(0f, Align.Center);
            row.style.height = 20f;
            row.style.flexShrink = 0f;   // never squeeze a 20px line
            var l = Kk.Text(label, 11f, KkFont.Body, KkColors.TextSecondary);
            l.style.flexGrow = 1f; l.style.flexShrink = 1f;
            l.style.height = 18f;
            Kk.Fit(l, 7f);
            // The gold value is added first, then an 8px gap, then the label, which flexGrow
            // stretches over the rest of the row.
            row.Add(Kk.Text(value, 11f, KkFont.Title, KkColors.Gold300));
            row.Add(KkUi.Gap(8f, 0f));
            row.Add(l);
            return row;
        }

        private void BuildLadder(PlayerLevel level)
        {
            _ladder = KkUi.Glass(18f);
            KkUi.Place(_ladder, 404f, 58f, LadderW, LadderH, 844f);
            _ladder.style.paddingLeft = 12f; _ladder.style.paddingRight = 12f;
            _ladder.style.paddingTop = 10f; _ladder.style.paddingBottom = 10f;
            var head = KkUi.Row(0f, Align.Center);
            head.style.justifyContent = Justify.FlexEnd;
            head.style.height = 22f;
            head.Add(Kk.Text(ShellScreen.T("titles.ladder"), 12f, KkFont.Title));
            _ladder.Add(head);
            _ladder.Add(KkUi.Gap(0f, 6f));
            var cols = Cells(Head("titles.col_title"), Head("titles.col_from"), Head("titles.col_xp"), Head("titles.col_state"));
            cols.style.paddingLeft = 6f; cols.style.paddingRight = 6f;
            _ladder.Add(cols);
            _ladder.Add(KkUi.Gap(0f, 2f));
            int t = level.Title;
            int total = level.TotalXp;
            // Walks from the highest index down so the highest title appears at the top of the
            // ladder.
            for (int idx = LevelConfig.TitleKeys.Length - 1; idx >= 0; idx--)
            {
                bool current = idx == t;
                string status;
                Color statusColor;
                // Titles below the current one read as passed, the current one as current, and
                // higher ones as ahead with the XP still needed. For example, XpTo 3000 with a
                // total of 1200 shows 1800; Math.Max keeps that figure from going below zero.
                if (idx < t)
                {
                    status = ShellScreen.T("titles.state_passed");
                    statusColor = KkColors.StateSuccess;
                }
                else if (current)
                {
                    status = ShellScreen.T("titles.state_current");
                    statusColor = KkColors.Gold300;
                }
                else
                {
                    status = ShellScreen.T("titles.state_ahead", Loc.Number(Math.Max(0, XpTo(idx) - total)));
                    statusColor = KkColors.TextSecondary;
                }
                Color ink = KkColors.TextPrimary;
                var row = Cells(
                    ShellArt.TitleBadge(idx, 10f, 124f),
                    Cell(ShellScreen.T("titles.from_level", LevelConfig.TitleFromLevel[idx]), ink),
                    Cell(ShellScreen.T("titles.xp_total", Loc.Number(XpTo(idx))), ink),
                    Cell(status, statusColor, 10.5f));
                row.style.height = 38f;   // maquette rows 37-38
                row.style.marginTop = 3f;
                row.style.paddingLeft = 6f; row.style.paddingRight = 6f;
                // Only the current row gets the strong fill and the gold border, and StartAmbient
                // animates that border.
                row.style.backgroundColor = current ? KkColors.GlassFillStrong : KkColors.GlassFill;
                Kk.Radius(row, 10f);
                Kk.Border(row, current ? KkColors.Gold500 : KkColors.GlassStroke, 1f);
                if (current) _currentRow = row;
                // With six titles, idx 5 goes to slot 0 and idx 0 to slot 5. TitleKeys must hold
                // at most six entries, because _rows is fixed at six.
                _rows[LevelConfig.TitleKeys.Length - 1 - idx] = row;   // entry order follows the rows top to bottom
                _ladder.Add(row);
            }
            Root.Add(_ladder);
        }

        /// <summary>
        /// Column headers are translated with Loc.Tr directly, unlike the ShellScreen.T calls used
        /// elsewhere on this screen.
        /// </summary>
        private static Label Head(string key) => Cell(Loc.Tr(key), KkColors.TextSecondary, 10f);

        private static Label Cell(string text, Color color, float size = 11f)
        {
            var l = Kk.Text(text, size, KkFont.Body, color, TextAnchor.MiddleCenter);
            l.style.height = 18f;
            Kk.Fit(l, 6f);
            return l;
        }

        /// <summary>
        /// A ladder column set: title flush start (width pinned, never
        /// grows), the two value columns centered, state filling the rest.
        /// The row flow is reversed for right-to-left languages.
        /// </summary>
        private static VisualElement Cells(VisualElement title, VisualElement from, VisualElement xp, Label state)
        {
            var row = Kk.Box("cells");
            row.style.alignItems = Align.Center;
            row.style.flexShrink = 0f;
            // Right-to-left languages reverse the row, so the title column sits on the
            // reading-start side.
            row.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
            row.Add(Slot(title, 128f, start: true));
            row.Add(Slot(from, 70f, start: false));
            row.Add(Slot(xp, 78f, start: false));
            // State text starts on the reading side.
            state.style.unityTextAlign = (StyleEnum<TextAnchor>)Kk.Mirror(TextAnchor.MiddleLeft);
            state.style.flexGrow = 1f; state.style.flexShrink = 1f;
            row.Add(state);
            return row;
        }

        private static VisualElement Slot(VisualElement child, float w, bool start)
        {
            var slot = Kk.Box(null);
            slot.style.width = w; slot.style.flexShrink = 0f;
            slot.style.flexDirection = FlexDirection.Row;
            // The title slot hugs the reading-start edge (FlexEnd in right-to-left), while the
            // value slots center their content.
            slot.style.justifyContent = start ? (Loc.IsRtl ? Justify.FlexEnd : Justify.FlexStart) : Justify.Center;
            slot.style.alignItems = Align.Center;
            if (child is Label lbl && !start) lbl.style.width = w;   // center the text, not the box
            slot.Add(child);
            return slot;
        }
    }
}
