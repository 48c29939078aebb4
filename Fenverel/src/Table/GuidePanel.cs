/*
 * Builds a modal panel from a FinalRoundGuide: a scrim, then a card with a title, a one-line
 * standing summary and two side-by-side scrollable columns that split the guide's ways by their
 * Mine flag. Everything is built once in the constructor, and the panel keeps only the guide,
 * which Standing, Lines and the seat helpers read while the card is assembled. Way turns each way
 * into a box whose header pairs the ending name with a verdict chip. Its bullet lines come from
 * Lines, which turns each condition record into one text line. The button only invokes the
 * caller's onClose; the caller owns Root.
 */
using System;
using System.Collections.Generic;
using Fenverel.Core.UI;
using Fenverel.Domain;
using PrimeTween;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Table
{
    // fenverel.md §14.9/§19.3 — 出路确定表. One column for the owner's own ways, one for
    // everyone else's. PenaltyRoom is the owner's budget and never a rival's.
    public sealed class GuidePanel
    {
        public readonly VisualElement Root;

        private readonly FinalRoundGuide _guide;

        public GuidePanel(FinalRoundGuide guide, Action onClose)
        {
            // Assigned first because Standing, Name and G all read _guide later in this
            // constructor.
            _guide = guide;
            Root = Kk.Fill(Kk.Box("guide"));

            var scrim = H.Scrim(new Color(0.043f, 0.012f, 0.027f, 0.85f));
            Root.Add(scrim);
            KkMotion.Opacity(scrim, 0, 1, 0.14f);

            var card = H.Panel(72, 18, 700, 354, KkColors.Gold500, 1.2f);
            var surface = H.Surface(card);
            Kk.Radius(surface, 22);
            H.Pad(surface, 18, 12, 18, 12);
            surface.style.alignItems = Align.Stretch;

            var title = Kk.Text(H.T("guide.title"), 24, KkFont.Title, KkColors.TextPrimary, align: TextAnchor.MiddleRight);
            title.style.height = 30;
            Kk.Fit(title, 12);
            surface.Add(title);

            var status = Kk.Text(Standing(), 12, KkFont.Body, KkColors.TextSecondary, align: TextAnchor.MiddleRight);
            status.style.height = 18;
            Kk.Fit(status, 7);
            surface.Add(status);

            // The warning is added only when guide.Open is empty, and the columns below are still
            // built either way.
            if (guide.Open.Count == 0)
            {
                var none = Kk.Text(H.T("guide.no_way"), 12, KkFont.Body, KkColors.StateWarning, align: TextAnchor.MiddleRight, wrap: true);
                surface.Add(none);
            }

            surface.Add(H.Gap(0, 6));

            var columns = Kk.Box();
            // RowReverse places the first-added child rightmost, so the owner's column sits on the
            // right, matching the right-anchored text.
            columns.style.flexDirection = FlexDirection.RowReverse;
            columns.style.flexGrow = 1;
            columns.style.flexShrink = 1;
            var mineWays = new List<GuideWay>();
            var otherWays = new List<GuideWay>();
            // Each way lands in exactly one list by its Mine flag and keeps the guide's order
            // within that column.
            foreach (var way in guide.Ways)
            {
                if (way.Mine) mineWays.Add(way);
                else otherWays.Add(way);
            }
            columns.Add(Column(H.T("guide.if_you"), mineWays));
            columns.Add(H.Gap(12, 0));
            columns.Add(Column(H.T("guide.if_other"), otherWays));
            surface.Add(columns);

            surface.Add(H.Gap(0, 6));

            var foot = H.Row(Align.Center);
            foot.Add(new KkButton(H.T("guide.ok"), onClose, width: 120, height: 40));
            foot.Add(H.Gap(12, 0));
            var footNote = Kk.Text(H.T("r22table.guide_foot"), 9.5f, KkFont.Body, KkColors.TextSecondary, align: TextAnchor.MiddleRight, wrap: true);
            footNote.style.flexGrow = 1;
            footNote.style.flexShrink = 1;
            foot.Add(footNote);
            surface.Add(foot);

            Root.Add(card);
            // The card's entrance runs alongside the scrim fade started above.
            KkMotion.Enter(card, 0, 16, 0.24f);
        }

        /// <summary>
        /// Name and G take the seat count from Totals.Count, so Totals must hold one entry per
        /// seat.
        /// </summary>
        private string Name(int seat) => SeatCast.At(_guide.Totals.Count, seat).DisplayName;
        private string G(int seat) => SeatCast.At(_guide.Totals.Count, seat).G;

        /// <summary>
        /// Any value without its own arm, ShofohSuit included, falls to the default shofohSuit
        /// text.
        /// </summary>
        public static string EndingName(GuideEnding e) => e switch
        {
            GuideEnding.Kan => H.T("voice.kan"),
            GuideEnding.Hand => H.T("voice.hand"),
            GuideEnding.HandColor => H.T("voice.handColor"),
            GuideEnding.HandSuit => H.T("voice.handSuit"),
            GuideEnding.Shofoh => H.T("voice.shofoh"),
            GuideEnding.ShofohColor => H.T("voice.shofohColor"),
            _ => H.T("voice.shofohSuit"),
        };

        private string Standing()
        {
            var totals = _guide.Totals;
            int seat = _guide.Seat;
            // Finds the other seat with the lowest total, skipping the owner, and needs at least
            // one other seat. The strict comparison keeps the earlier seat on ties. Example:
            // totals [20, 35, 25, 50] with seat 0 gives ahead = 2.
            int ahead = -1;
            for (int i = 0; i < totals.Count; i++)
            {
                if (i == seat) continue;
                if (ahead < 0 || totals[i] < totals[ahead]) ahead = i;
            }
            // The first-place form passes rival minus own total, so the example above gives 25 -
            // 20 = 5. The other form passes own minus rival, along with the place and the rival's
            // total.
            if (_guide.Place == 1)
                return H.T("guide.standing_first", totals[seat], Name(ahead), totals[ahead] - totals[seat]);
            return H.T("guide.standing_behind", _guide.Place, totals[seat], Name(ahead), totals[ahead], totals[seat] - totals[ahead]);
        }

        private List<string> Lines(GuideWay w)
        {
            var lines = new List<string>();
            // NotEnough ways get no bullet lines, only the header and chip.
            if (w.Verdict == GuideVerdict.NotEnough) return lines;
            // At most one lead line: the owner's ways show MyTotal. Other ways show the
            // even-without text, or MaxLeft when it has a value, or nothing.
            if (w.Mine)
                lines.Add(H.T("guide.my_total", w.MyTotal));
            else if (w.EvenWithoutDescent)
                lines.Add(H.T("guide.even_without"));
            else if (w.MaxLeft is int left)
                lines.Add(H.T("guide.max_left", left));

            // Condition types not matched below add no line.
            foreach (var c in w.Conditions)
            {
                switch (c)
                {
                    case RivalStaysHigh r:
                        // Each rival key takes G(seat) as a suffix, so the text key varies with
                        // that seat's G value. A LeftAtLeast value selects the left form, and a
                        // null selects the no-descent form.
                        lines.Add(r.LeftAtLeast is int lift
                            ? H.T("guide.rival_left_" + G(r.Seat), Name(r.Seat), lift)
                            : H.T("guide.rival_no_descent_" + G(r.Seat), Name(r.Seat)));
                        break;
                    case RivalDoesNotClose r:
                        lines.Add(H.T("guide.rival_no_close_" + G(r.Seat), Name(r.Seat)));
                        break;
                    case RivalIsNotTheWinner r:
                        lines.Add(H.T("guide.rival_not_winner_" + G(r.Seat), Name(r.Seat)));
                        break;
                    case NobodyDescendsFirst:
                        lines.Add(H.T("guide.nobody_first"));
                        break;
                }
            }

            // The penalty-room line shows only for the owner's ways and only when PenaltyRoom is
            // below 200; at 200 or more it is omitted.
            if (w.Mine && w.PenaltyRoom < 200)
                lines.Add(H.T("guide.penalty_room", w.PenaltyRoom));
            return lines;
        }

        private VisualElement Column(string title, List<GuideWay> ways)
        {
            var col = H.Column(Align.Stretch);
            col.style.flexGrow = 1;
            // A zero basis with grow 1 splits the row equally between both columns whatever their
            // content.
            col.style.flexBasis = 0;
            col.Add(Kk.Text(title, 12, KkFont.Body, KkColors.Gold300, align: TextAnchor.MiddleRight));
            col.Add(H.Gap(0, 5));

            var scroll = new ScrollView(ScrollViewMode.Vertical);
            scroll.style.flexGrow = 1;
            scroll.style.marginBottom = 4;
            scroll.verticalScrollerVisibility = ScrollerVisibility.Auto;
            scroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            foreach (var w in ways) scroll.Add(Way(w));
            col.Add(scroll);
            return col;
        }

        private VisualElement Way(GuideWay w)
        {
            // Any verdict other than Certain or Conditional, Open included, gets the not_enough
            // label in the secondary colour.
            var (label, accent) = w.Verdict switch
            {
                GuideVerdict.Certain => (H.T("guide.certain"), KkColors.StateSuccess),
                GuideVerdict.Conditional => (H.T("guide.conditional"), KkColors.StateWarning),
                _ => (H.T("guide.not_enough"), KkColors.TextSecondary),
            };

            // NotEnough ways get the neutral glass stroke instead of a border tinted by the accent.
            var item = Kk.Solid(KkColors.Faint(0.06f), 10,
                w.Verdict == GuideVerdict.NotEnough ? KkColors.GlassStroke : KkColors.WithAlpha(accent, 0.6f), 1);
            item.style.marginBottom = 5;
            H.Pad(item, 10, 5, 10, 6);

            var head = Kk.Box();
            // Reversed row with space-between puts the ending name at the right edge and the chip
            // at the left.
            head.style.flexDirection = FlexDirection.RowReverse;
            head.style.justifyContent = Justify.SpaceBetween;
            head.style.alignItems = Align.Center;
            head.Add(H.Text(EndingName(w.Ending), 13, KkFont.Title, KkColors.TextPrimary));
            var chip = H.Capsule(KkColors.WithAlpha(accent, 0.18f));
            H.Pad(chip, 8, 1, 8, 2);
            chip.Add(H.Text(label, 10, KkFont.Body, accent));
            head.Add(chip);
            item.Add(head);

            // Bullets keep the order from Lines: lead line, then conditions, then penalty room.
            foreach (var l in Lines(w))
                item.Add(Kk.Text("• " + l, 10.5f, KkFont.Body, KkColors.TextSecondary, align: TextAnchor.MiddleRight, wrap: true));
            return item;
        }
    }
}
