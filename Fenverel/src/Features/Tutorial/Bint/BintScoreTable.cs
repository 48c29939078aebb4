/*
 * Builds a UI Toolkit panel that summarises a finished deal. It shows a localized title, an
 * optional notice, a header row and one row per seat from g.Last.Seats. Build assembles the panel
 * from top to bottom and hands each line to Row. Row looks up column widths in Widths by index, so
 * every cells array must hold exactly six entries. Line turns each seat's round kind into
 * localized text.
 */
using Fenverel.Bint;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using Fenverel.Domain.Bint;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Features.Tutorial.Bint
{
    /// <summary>
    /// Bint's post-deal score table — tricks, card points, the
    /// outcome line and the round/total delta.
    /// </summary>
    public static class BintScoreTable
    {
        /// <summary>
        /// Prefix added to every localization key in this class.
        /// </summary>
        private const string K = "bint_tutorial.board.";
        /// <summary>
        /// Relative flex-grow weights for the six columns, in order. With flexBasis 0 the row width
        /// splits in these proportions, so the player column gets 3/12.6 of it.
        /// </summary>
        private static readonly float[] Widths = { 3f, 1.6f, 2f, 2.6f, 1.8f, 1.6f };

        public static VisualElement Build(BintState g)
        {
            var panel = Kk.Solid(KkColors.Hex(0x061A22, 0.98f), 18f,
                KkColors.WithAlpha(BintPalette.Accent, 0.55f), 1f);
            panel.style.paddingLeft = panel.style.paddingRight = 14;
            panel.style.paddingTop = panel.style.paddingBottom = 8;

            var head = Kk.Text(Loc.Tr(K + "result_title"), 20, KkFont.Title, KkColors.Gold300, TextAnchor.MiddleCenter);
            head.style.height = 26;
            panel.Add(head);

            string banner = null;
            // The game-over notice wins over the other one, but only when Winner is non-negative.
            // Otherwise the check falls through to FaslSeats, and if neither applies no notice row
            // is added.
            if (g.GameEnds && g.Winner >= 0)
                banner = Loc.Tr(K + "game_over", BintTutorialUi.SeatName(g.Winner));
            else if (g.FaslSeats != null)
                banner = Loc.Tr(K + "fasl_next");
            if (banner != null)
            {
                var second = Kk.Text(banner, 11, KkFont.BodyMedium, BintPalette.AccentLight, TextAnchor.MiddleCenter);
                second.style.height = 16;
                Kk.Fit(second, 7);
                panel.Add(second);
            }

            panel.Add(KkUi.Gap(h: 4));
            panel.Add(Row(new[] { Loc.Tr(K + "col_player"), Loc.Tr(K + "col_tricks"), Loc.Tr(K + "col_points"),
                Loc.Tr(K + "col_line"), Loc.Tr(K + "col_round"), Loc.Tr(K + "col_total") }, true, null));
            // Cells follow the header order. The round delta is formatted with its sign, and the
            // total is read from g.Totals using the seat number as the index.
            foreach (var sr in g.Last.Seats)
                panel.Add(Row(new[] { BintTutorialUi.SeatName(sr.Seat), sr.Tricks.ToString(), sr.CardPoints.ToString(),
                    Line(sr), Loc.Signed(sr.Delta), g.Totals[sr.Seat].ToString() }, false, sr));
            return panel;
        }

        private static string Line(SeatRound sr)
        {
            switch (sr.Kind)
            {
                case RoundKind.MinusSuccess: return Loc.Tr(K + "line_minus_ok");
                // Only the failed case passes sr.MinusPenalty as a format argument.
                case RoundKind.MinusFail: return Loc.Tr(K + "line_minus_fail", sr.MinusPenalty);
                case RoundKind.NoTrickBonus: return Loc.Tr(K + "line_no_tricks");
                case RoundKind.Collector: return Loc.Tr(K + "line_collector");
                case RoundKind.Collected: return Loc.Tr(K + "line_collected");
                // Any kind not listed above falls back to the line_none text.
                default: return Loc.Tr(K + "line_none");
            }
        }

        /// <summary>
        /// sr may be null only for the header row, because it is read only when head is false.
        /// </summary>
        private static VisualElement Row(string[] cells, bool head, SeatRound sr)
        {
            var row = KkUi.Row(align: Align.Center);
            // Mirror the columns for right-to-left languages.
            row.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
            row.style.height = head ? 24 : 34;
            row.style.borderBottomWidth = 1;
            row.style.borderBottomColor = head
                ? KkColors.WithAlpha(BintPalette.Accent, 0.5f) : KkColors.GlassStroke;
            // The seat 0 row gets a tinted background so it stands apart from the others.
            if (!head && sr.Seat == 0)
                row.style.backgroundColor = KkColors.WithAlpha(BintPalette.Deep, 0.35f);
            for (int i = 0; i < cells.Length; i++)
            {
                var c = head ? KkColors.TextSecondary
                    : (i == 4 ? BintPanelUi.Good(sr.Delta) : KkColors.TextPrimary);
                var l = Kk.Text(cells[i], head ? 10.5f : 13.5f,
                    head ? KkFont.BodyBold : KkFont.BodyMedium, c, TextAnchor.MiddleCenter);
                // Keeps digits and signs in the numeric columns left-to-right even when the row is
                // mirrored.
                if (!head && (i == 1 || i == 2 || i == 4 || i == 5))
                    l.languageDirection = LanguageDirection.LTR; // numeric columns
                l.style.flexGrow = Widths[i];
                l.style.flexBasis = 0;
                l.style.height = head ? 24 : 34;
                Kk.Fit(l, 7);
                row.Add(l);
            }
            return row;
        }
    }
}
