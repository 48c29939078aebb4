/*
 * Builds a modal greed card over a fading scrim and runs the choice of charging the bonus to one
 * eligible opponent or waiving it. The constructor ranks every seat except the greed owner by
 * place and builds one row per seat, remembering each row in _rows. Tapping a row calls Select,
 * which restyles every row, rebuilds the radios and refreshes the review caption from _pick and
 * _amount. Apply and Waive call Lock first and then hand the answer to the TableController. The
 * ledger link lays a LedgerPanel over the card until its close callback removes it.
 */
using System;
using System.Collections.Generic;
using Fenverel.Core;
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using Fenverel.Domain;
using Fenverel.Tournaments;
using PrimeTween;
using UnityEngine;
using UnityEngine.UIElements;
using static Fenverel.Core.UI.KkColors;
using static Fenverel.Table.H;

namespace Fenverel.Table
{
    /// <summary>
    /// Greed ask: the greed holder picks one eligible seat to charge the bonus to, or waives it. Rows are
    /// ranked by place; the review line previews the picked seat's total before and after the bonus, and a
    /// link opens the ledger over the panel. Once acted, the whole card locks.
    /// </summary>
    public sealed class GreedPanel
    {
        private const float PanelW = 560f;
        private const float Inner = 520f;    // content column inside 20px padding
        private const float RowH = 42f;
        private const float RowGap = 4f;
        private const int VisibleRows = 4;   // above this the scroll frame wheels

        // column widths, right→left (Place · Player · Qaid · Status · TopPick)
        private const float ColPlace = 54f;
        /// <summary>
        /// The five widths sum to 492; a row adds 10 padding on each side plus an 8 side margin,
        /// and the header adds 10 + 10 + 8 padding, so both come to Inner (520) and their columns
        /// line up.
        /// </summary>
        private const float ColPlayer = 194f;
        private const float ColQaid = 92f;
        private const float ColStatus = 96f;
        private const float ColPick = 56f;

        /// <summary>Seed/Dev scroll-end only (never auto): enough of the stack that the thumb visibly sits low.</summary>
        public static bool DevScrollToEnd;
        /// <summary>Seed only: pre-pick the first eligible row, for the radio settle beat & caption.</summary>
        public static bool DevPreselect;

        public readonly VisualElement Root;
        private readonly TableController _c;
        private readonly KkButton _apply, _waive;
        private readonly Label _review;
        private readonly KkScroll _scroll;
        /// <summary>
        /// Computed once in the constructor, so the overline and every review caption show the same
        /// bonus.
        /// </summary>
        private readonly int _amount;

        /// <summary>
        /// Set by Lock; while true, row taps only play the disabled cue and Apply and Waive do
        /// nothing.
        /// </summary>
        private bool _answered;
        /// <summary>
        /// Kept in display order; each row's first child is its pick box, which Select rebuilds for
        /// eligible rows.
        /// </summary>
        private readonly List<(int seat, bool eligible, VisualElement el)> _rows = new();
        private int _pick = -1;               // selected seat, or -1 until the user picks one
        /// <summary>
        /// Non-null only while a ledger is open; this keeps a second tap on the link from stacking
        /// another one.
        /// </summary>
        private LedgerPanel _ledger;

        public GreedPanel(TableController c)
        {
            _c = c;
            var g = c.Game;
            var who = SeatCast.Seats(g.Config.SeatCount);
            _amount = g.Config.GreedBonus(g.EndingTier);

            Root = Kk.Fill(Kk.Box("greed"));
            var scrim = Scrim(ScrimColor);
            Root.Add(scrim);
            KkMotion.Opacity(scrim, 0f, 1f, 0.14f, 0f, Ease.OutCubic);

            var owner = g.GreedOwner;
            // A seat's row can be picked only if it appears in GreedTargets; every other seat is
            // shown dimmed.
            var received = new HashSet<int>(g.GreedTargets);
            var places = g.Places;
            var order = new List<int>();
            for (int i = 0; i < g.Config.SeatCount; i++)
                if (i != owner) order.Add(i);
            // Ranks by place and breaks ties by seat index: with the owner at seat 0 and places 2,
            // 1, 2 for seats 1 to 3, the order is 2, 1, 3.
            order.Sort((a, b) => places[a] == places[b] ? a.CompareTo(b) : places[a].CompareTo(places[b]));

            // Only gaps between rows are counted: 3 rows give 3 × 46 − 4 = 134, and any count
            // above 4 is held at 4 × 46 − 4 = 180 while the rest scroll.
            float listH = Mathf.Min(order.Count, VisibleRows) * (RowH + RowGap) - RowGap;
            float panelH = 106f + listH + 6f + 16f + 6f + RowH + 12f;   // fixed skeleton + fixed list height
            // With listH 134, panelH is 322, so the offset is (390 − 322) / 2 = 34; it never falls
            // below 4.
            var card = Panel(142f, Mathf.Max(4f, (390f - panelH) / 2f), PanelW, panelH);
            var surface = Surface(card);
            surface.style.alignItems = Align.Center;
            H.Pad(surface, 20, 12, 20, 12);

            var title = Kk.Text(T("game.greed_title"), 24f, KkFont.BodySemiBold, TextPrimary);
            title.style.width = Inner; title.style.height = 28f;
            surface.Add(title);
            surface.Add(Gap(0f, 2f));
            // overline: how greed works, with the bonus amount
            var line = Kk.Text(T(g.ShofohSeat == null ? "report23.greed.line" : "report23.greed.line_shofoh", _amount), 13f, KkFont.BodyMedium, TextSecondary);
            line.style.width = Inner; line.style.height = 18f; Kk.Fit(line, 8f);
            surface.Add(line);
            surface.Add(Gap(0f, 4f));

            var linkRow = H.Row();
            linkRow.style.width = Inner; linkRow.style.height = 16f;
            linkRow.style.justifyContent = Justify.SpaceBetween;
            var viewLink = Kk.Text(T("report23.greed.view_ledger"), 10.5f, KkFont.BodyMedium, Gold300, TextAnchor.MiddleLeft);
            viewLink.style.height = 16f; viewLink.style.paddingLeft = 4f; viewLink.style.paddingRight = 4f;
            Kk.Tap(viewLink, OpenLedger, Cue.UiToggle);
            linkRow.Add(viewLink);
            var before = Kk.Text(T("report23.greed.before_note"), 10f, KkFont.Body, TextSecondary, TextAnchor.MiddleRight);
            before.style.height = 16f; before.style.maxWidth = 400f; Kk.Fit(before, 7f);
            linkRow.Add(before);
            surface.Add(linkRow);
            surface.Add(Gap(0f, 6f));

            surface.Add(HeaderRow());
            surface.Add(Gap(0f, 4f));

            _scroll = new KkScroll();
            _scroll.style.width = Inner; _scroll.style.height = listH; _scroll.style.flexShrink = 0f;
            // With 4 or fewer rows the list fits its frame, so the thumb stays hidden at rest.
            _scroll.ThumbAtRest = order.Count > VisibleRows;   // scrollbar shown at rest only while the list scrolls
            for (int k = 0; k < order.Count; k++)
            {
                int seat = order[k];
                bool eligible = received.Contains(seat);
                var el = Row(g, who[seat], seat, places[seat], eligible);
                // The first row gets no top margin, which matches listH counting one gap fewer
                // than rows.
                if (k > 0) el.style.marginTop = RowGap;
                _scroll.Add(el);
                _rows.Add((seat, eligible, el));
            }
            surface.Add(_scroll);
            surface.Add(Gap(0f, 6f));
            _review = Kk.Text("", 11f, KkFont.BodyMedium, TextSecondary);
            _review.style.width = Inner; _review.style.height = 16f; Kk.Fit(_review, 7f);
            surface.Add(_review);
            surface.Add(Gap(0f, 6f));

            var actions = H.Row();
            _waive = new KkButton(T("report23.greed.waive"), Waive, ButtonStyle.Ghost, 196f, RowH, 16f, 14f, KkFont.BodySemiBold, Cue.UiBack);
            actions.Add(_waive);
            actions.Add(Gap(12f, 0f));
            _apply = new KkButton(T("report23.greed.confirm"), Apply, ButtonStyle.Primary, 232f, RowH, 16f, 15f, KkFont.BodySemiBold, Cue.UiTap);
            actions.Add(_apply);
            surface.Add(actions);

            Root.Add(card);
            KkMotion.Pop(card, 0.05f, 0.92f, 0.26f);
            KkMotion.StaggerChildren(_scroll.Content, 0.12f, 10f);
            // Starts with no pick and no animation, so Apply is disabled and the caption shows the
            // no-pick text.
            Select(-1, false);

            if (DevScrollToEnd || DevPreselect)
                Root.schedule.Execute(() =>
                {
                    if (DevPreselect)
                        for (int k = 0; k < _rows.Count; k++)
                            if (_rows[k].eligible) { Select(_rows[k].seat); break; }
                    if (DevScrollToEnd) _scroll.ScrollToEnd();
                }).StartingIn(900);
        }

        private static Label Cell(string text, float width, float size, KkFont font, Color color,
            TextAnchor align = TextAnchor.MiddleCenter)
        {
            var lbl = Kk.Text(text, size, font, color, align);
            lbl.style.width = width; lbl.style.flexShrink = 0f; Kk.Fit(lbl, 6.5f);
            Direction(lbl, text);
            return lbl;
        }

        private static VisualElement HeaderRow()
        {
            var head = H.Row();
            head.style.width = Inner; head.style.height = 16f;
            // The extra 8 goes on the same side as each row's side margin, keeping the header
            // columns above the row cells.
            head.style.paddingLeft = 10 + (Loc.IsRtl ? 8 : 0);
            head.style.paddingRight = 10 + (Loc.IsRtl ? 0 : 8);
            var secondary = KkColors.TextSecondary;
            head.Add(Cell(T("report23.greed.col_pick"), ColPick, 10f, KkFont.BodyMedium, secondary));
            head.Add(Cell(T("report23.greed.col_status"), ColStatus, 10f, KkFont.BodyMedium, secondary));
            head.Add(Cell(T("report23.greed.col_qaid"), ColQaid, 10f, KkFont.BodyMedium, secondary));
            head.Add(Cell(T("report23.greed.col_player"), ColPlayer, 10f, KkFont.BodyMedium, secondary, TextAnchor.MiddleRight));
            head.Add(Cell(T("report23.greed.col_place"), ColPlace, 10f, KkFont.BodyMedium, secondary));
            return head;
        }

        private VisualElement Row(FenverelState g, SeatProfile who, int seat, int place, bool eligible)
        {
            var row = Kk.Solid(RowFill, 12f, KkColors.GlassStroke);
            row.style.flexDirection = FlexDirection.Row; row.style.alignItems = Align.Center;
            row.style.flexShrink = 0f;
            row.style.height = RowH;
            // This 8 sits on the side opposite the reading direction and is part of the 520 total
            // that matches Inner.
            if (Loc.IsRtl) row.style.marginLeft = 8f; else row.style.marginRight = 8f;
            H.Pad(row, 10, 0, 10, 0);

            // pick column: filled with a radio on selection for eligible rows, a dash otherwise
            var check = Kk.Box("pick");
            check.style.width = ColPick; check.style.alignItems = Align.Center; check.style.justifyContent = Justify.Center;
            // Ineligible rows keep this dash for good; Select only rebuilds the pick box of
            // eligible rows.
            if (!eligible) check.Add(Cell("—", ColPick, 13f, KkFont.BodyMedium, KkColors.TextSecondary));
            row.Add(check);

            // status pill: descended or not, in StateSuccess/StateDanger
            var down = g.Descended[seat];
            var status = Kk.Box("status");
            status.style.width = ColStatus; status.style.alignItems = Align.Center;
            var statusTint = down ? KkColors.StateSuccess : KkColors.StateDanger;
            var statusPill = Capsule(KkColors.WithAlpha(statusTint, 0.16f), KkColors.WithAlpha(statusTint, 0.55f));
            H.Pad(statusPill, 9, 1, 9, 2);
            // The status text key is chosen by the descended flag and gets who.G appended.
            statusPill.Add(Text(T(down ? "report23.greed.down_" + who.G : "report23.greed.not_down_" + who.G), 10.5f, KkFont.BodyMedium, statusTint));
            status.Add(statusPill);
            row.Add(status);

            // Qaid: the seat's running total
            row.Add(Cell(Num(g.Totals[seat]), ColQaid, 15f, KkFont.Body, TextPrimary));

            // Player (name, plus why an ineligible row can't be picked, then avatar)
            var player = H.Row(); player.style.width = ColPlayer; player.style.justifyContent = Justify.FlexEnd;
            var names = H.Column(Align.FlexEnd); names.style.flexShrink = 1f;
            var nameLabel = Kk.Text(who.DisplayName, 13f, KkFont.BodyMedium, TextPrimary, TextAnchor.MiddleRight);
            nameLabel.style.maxWidth = 154; nameLabel.style.height = 18f; Kk.Fit(nameLabel, 8f);
            names.Add(nameLabel);
            if (!eligible)
            {
                // In a shofoh round the round winner gets its own reason.
                bool folded = g.ShofohSeat != null && seat == g.RoundWinner;
                var why = Kk.Text(T(folded ? "game.greed_ineligible_hand" : (who.Female ? "report23.greed.ineligible_f" : "report23.greed.ineligible_m")), 9f, KkFont.BodyMedium, TextSecondary, TextAnchor.MiddleRight);
                why.style.maxWidth = 154; Kk.Fit(why, 6.5f);
                names.Add(why);
            }
            player.Add(names);
            player.Add(Gap(8f, 0f));
            player.Add(H.Avatar(who.Avatar, 30f));
            row.Add(player);

            // Place (crown for 1 — also on non-eligible rows)
            var placeCell = H.Row(); placeCell.style.width = ColPlace; placeCell.style.justifyContent = Justify.Center;
            placeCell.Add(Text(place.ToString(), 15f, KkFont.BodyBold, place == 1 ? Gold300 : TextPrimary));
            // The crown is added on place 1 whether or not the row is eligible.
            if (place == 1) { placeCell.Add(Gap(3f, 0f)); placeCell.Add(KkUi.Icon("crown", 14f)); }
            row.Add(placeCell);

            if (!eligible) row.style.opacity = 0.45f;
            // The seat is copied into a local that the tap closure captures.
            int s = seat;
            Kk.Tap(row, () =>
            {
                // Ineligible rows, and every row once answered, only play the disabled cue and
                // leave the pick unchanged.
                if (!eligible || _answered) { Feedback.Play(Cue.Blocked); return; }
                Select(s);
            }, eligible ? Cue.CardSelect : Cue.UiToggle);
            return row;
        }

        // Selected row: coral stroke, soft rose fill, coral radio; others stay hairline-stroked.
        // Order never reshuffles on selection. The review caption fades in when animated.
        private void Select(int seat, bool animate = true)
        {
            _pick = seat;
            foreach (var (s, eligible, el) in _rows)
            {
                bool selected = s == seat;
                // Passing −1 matches no seat, so every row goes back to the plain fill and
                // hairline stroke.
                el.style.backgroundColor = selected ? new Color(1f, 0.37f, 0.37f, 0.12f) : RowFill;
                Kk.Border(el, selected ? Coral : KkColors.GlassStroke, selected ? 1.5f : 1f);
                // Every eligible row gets a new radio each time, so exactly one radio shows as
                // selected, or none for −1.
                if (eligible) { var box = el[0]; box.Clear(); box.Add(Radio(selected)); }
                if (selected && animate) KkMotion.Pop(el, 0f, 0.97f, 0.14f);
            }
            // Apply needs both a picked seat and an unanswered card; Waive is not touched here.
            _apply.Enabled = seat >= 0 && !_answered;
            if (seat < 0) { _review.text = T("report23.greed.review_none"); _review.style.color = KkColors.TextSecondary; return; }
            var g = _c.Game;
            var who = SeatCast.Seats(g.Config.SeatCount)[seat];
            // The caption gets the amount, the name, the current total and that total plus the
            // bonus: a total of 40 with a bonus of 10 shows 40 and 50.
            int before = g.Totals[seat];
            _review.text = T("report23.greed.review", _amount, who.DisplayName, Num(before), Num(before + _amount));
            _review.style.color = KkColors.Gold300;
            if (animate) KkMotion.Opacity(_review, 0f, 1f, 0.14f, 0f, Ease.OutCubic);
        }

        private void Lock()
        {
            // Runs before the controller is called, so a repeated tap during or after the call
            // finds _answered set and returns.
            _answered = true;
            _apply.Enabled = false; _waive.Enabled = false;
            // If the game is still waiting on our greed answer after 3 s, unlock the card again.
            Root.schedule.Execute(() =>
            {
                var g = _c.Game;
                // The card unlocks again only if it is still attached to a panel, the phase is
                // still Greed and seat 0 is the current seat.
                if (Root.panel == null || g.Phase != TurnPhase.Greed || g.CurrentSeat != 0) return;
                _answered = false; _waive.Enabled = true;
                // Apply comes back only if a seat is still picked; Waive always comes back.
                _apply.Enabled = _pick >= 0;
            }).StartingIn(3000);
        }
        /// <summary>
        /// Without a pick, Apply returns before locking, so the card stays open.
        /// </summary>
        private void Apply() { if (_answered || _pick < 0) return; Lock(); _c.ChargeGreed(_pick); }
        private void Waive() { if (_answered) return; Lock(); _c.WaiveGreed(); }

        /// <summary>Opens the ledger of live totals over the panel; closing it removes it again.</summary>
        private void OpenLedger()
        {
            if (_ledger != null) return;
            // The close callback detaches the ledger and clears the field, so the link can open a
            // fresh ledger later.
            _ledger = new LedgerPanel(_c.Game, () => { _ledger?.Root.RemoveFromHierarchy(); _ledger = null; }, _c.Teams);
            Root.Add(_ledger.Root);
        }
    }
}
