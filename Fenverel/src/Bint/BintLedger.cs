/*
 * Builds a modal results overlay from a BintView and seat profiles, and Build returns its root
 * element. The constructor first precomputes per-round participation, entering totals and places.
 * It then assembles a scrim, a header, a two-segment tab control, a content area and a footer, and
 * calls Show to fill the content. Show swaps the content between the Standing, History and Detail
 * views. All three read the precomputed tables and the shared _selected history index, which
 * history row taps and the details button change. When a next callback and a positive second count
 * are given, a PrimeTween countdown drains a bar and ends in Next, which a flag limits to one
 * invocation.
 */
using System;
using System.Collections.Generic;
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using Fenverel.Domain.Bint;
using Fenverel.Table;
using PrimeTween;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Bint
{
    internal sealed class BintLedger
    {
        /// <summary>
        /// Detail has no segment in the tab control; it is reached only through the details button
        /// or by passing it to Build as the starting tab.
        /// </summary>
        public enum Tab { Standing, History, Detail }

        private const float PanelX = 44f;
        private const float PanelY = 10f;
        private const float PanelW = 756f;
        private const float PanelH = 370f;
        private const float Pad = 20f;
        /// <summary>
        /// Equals PanelW minus Pad on both sides, 756 − 2 × 20 = 716; the Standing player column
        /// and the History seat columns are carved out of this width.
        /// </summary>
        private const float ContentW = 716f;
        private const float LabelW = 92f;
        private readonly BintView _v;
        private readonly SeatProfile[] _cast;
        private readonly Action _onClose;
        private readonly VisualElement _root;
        private readonly VisualElement _content;

        private readonly KkSegmented _tabs;
        private readonly KkButton _details;
        /// <summary>
        /// Indexed as [history position][seat]: whether that seat took part in the round, and the
        /// total it carried into that round; both come from one Participants call in the
        /// constructor.
        /// </summary>
        private readonly bool[][] _part;
        private readonly int[][] _before;
        /// <summary>
        /// Place of each seat derived from the current totals, shared by the header chip, standing
        /// rows and the history totals row.
        /// </summary>
        private readonly int[] _places;
        private readonly Action _onNext;
        /// <summary>
        /// Zero or less disables the countdown bar and the automatic Next call.
        /// </summary>
        private readonly int _autoSeconds;
        private Label _nextLabel;
        private VisualElement _bar;
        private Tween _timer;
        /// <summary>
        /// Set by the first Next call so that a button press and the countdown finishing cannot
        /// both invoke _onNext.
        /// </summary>
        private bool _fired;

        /// <summary>
        /// Only entry point; the instance is kept alive by the callbacks registered on its
        /// elements, and callers receive just the root. Passing onNext switches the overlay from a
        /// closable ledger to a continue step.
        /// </summary>
        public static VisualElement Build(BintView v, SeatProfile[] cast, Action onClose, Tab tab = Tab.Standing, int detailRound = -1, float scroll = -1f, Action onNext = null, int autoSeconds = 0)
            => new BintLedger(v, cast, onClose, tab, detailRound, scroll, onNext, autoSeconds)._root;

        private readonly List<VisualElement> _rows = new List<VisualElement>();
        private Tab _tab;
        /// <summary>
        /// History index, not round number, of the round the details button and the Detail view
        /// refer to; it is -1 when no round has completed yet.
        /// </summary>
        private int _selected;
        /// <summary>
        /// Scroll offset the History list restores; a negative value means scroll to the newest
        /// round at the bottom.
        /// </summary>
        private float _scroll;

        private BintLedger(BintView v, SeatProfile[] cast, Action onClose, Tab tab, int detailRound, float scroll, Action onNext = null, int autoSeconds = 0)
        {
            _onNext = onNext;
            _autoSeconds = autoSeconds;
            _v = v;
            _cast = cast;
            _onClose = onClose;
            _scroll = scroll;
            // Both tables are filled before any view is built, since every tab reads them.
            _part = BintPanelUi.Participants(v, out _before);
            _places = BintPanelUi.Places(v.Totals);
            // Defaults to the latest round; a non-negative detailRound replaces it with the index
            // whose Round matches, the last match winning, e.g. rounds 1, 2, 3 with detailRound 2
            // give index 1, and an unmatched number leaves the default.
            _selected = v.History.Count - 1;
            if (detailRound >= 0)
            {
                for (int i = 0; i < v.History.Count; i++)
                {
                    if (v.History[i].Round == detailRound) _selected = i;
                }
            }

            _root = BintPanelUi.Overlay("bint-ledger");

            // Tapping outside the panel closes it only in the plain ledger mode; with a next
            // callback the scrim ignores taps so the step cannot be dismissed by accident.
            var scrim = H.Scrim(BintPanelUi.Scrim, () => { if (_onNext == null) Close(); });
            _root.Add(scrim);
            KkMotion.Opacity(scrim, 0f, 1f, 0.14f, 0f, Ease.OutCubic);

            var panel = H.Panel(PanelX, PanelY, PanelW, PanelH);
            panel.pickingMode = PickingMode.Position;
            // Stops presses inside the panel from bubbling further up, so pointer handling on the
            // overlay root does not react to them.
            panel.RegisterCallback<PointerDownEvent>(e => e.StopPropagation());
            var col = H.Surface(panel);
            H.Pad(col, Pad, 12f, Pad, 12f);
            col.style.alignItems = Align.Stretch;

            col.Add(Header());
            col.Add(H.Gap(0f, 6f));

            // Two segments only; any starting tab other than Standing, including Detail,
            // highlights the history segment.
            _tabs = new KkSegmented(
                new[] { BintPanelUi.T("ledger.tab_standing"), BintPanelUi.T("ledger.tab_history") },
                tab == Tab.Standing ? 0 : 1, 300f, 28f, i => Show(i == 0 ? Tab.Standing : Tab.History));
            var segRow = BintPanelUi.RowRead(Align.Center);
            segRow.Add(_tabs);
            segRow.Add(BintPanelUi.Spacer());
            col.Add(segRow);
            col.Add(H.Gap(0f, 6f));

            _content = Fenverel.Core.UI.Kk.Box("content");
            _content.style.flexGrow = 1;
            _content.style.flexShrink = 1;
            // Clips each view to the panel; the lists inside scroll rather than pushing the footer
            // out.
            _content.style.overflow = Overflow.Hidden;
            col.Add(_content);
            col.Add(H.Gap(0f, 6f));

            var foot = BintPanelUi.RowRead(Align.Center);
            foot.style.height = 36f;
            bool over = v.Phase == BintPhase.GameOver;
            // In next mode the primary button appears only for a local seat (Me >= 0), so other
            // viewers wait for the countdown or the caller; its label depends on whether the game
            // ends.
            if (_onNext != null)
            {
                if (v.Me >= 0)
                {
                    foot.Add(new KkButton(BintPanelUi.T(v.GameEnds ? "rr.final" : "rr.continue"), Next, ButtonStyle.Primary, 140f, 36f, 14f, 13f, KkFont.BodyHeavy, Cue.Confirm));
                }
            }
            else
            {
                // Without a next callback the button closes the ledger, worded as close once the
                // game is over and as back otherwise.
                foot.Add(new KkButton(BintPanelUi.T(over ? "ledger.close" : "ledger.back"), Close, ButtonStyle.Primary, 128f, 36f, 14f, 13f, KkFont.BodyHeavy, Cue.UiBack));
            }
            foot.Add(H.Gap(8f, 0f));
            // Created with empty text; RefreshDetailsButton sets its label and visibility each
            // time a view is shown or a row is selected.
            _details = new KkButton("", OnDetails, ButtonStyle.Secondary, 150f, 36f, 14f, 13f, KkFont.BodyHeavy, Cue.UiTap);
            foot.Add(_details);
            foot.Add(H.Gap(12f, 0f));
            // Countdown footer: a full-width bar that Countdown shrinks, and a label showing the
            // seconds left; otherwise a static hint takes the same slot.
            if (_onNext != null && _autoSeconds > 0)
            {
                var timer = Fenverel.Core.UI.Kk.Solid(KkColors.GlassFillStrong, 2f);
                timer.style.width = 90f;
                timer.style.height = 4f;
                timer.style.flexShrink = 0;
                _bar = KkUi.Coral(2f);
                _bar.style.position = Position.Absolute;
                _bar.style.left = 0;
                _bar.style.top = 0;
                _bar.style.bottom = 0;
                _bar.style.width = Length.Percent(100f);
                timer.Add(_bar);
                foot.Add(timer);
                foot.Add(H.Gap(8f, 0f));
                _nextLabel = Fenverel.Core.UI.Kk.Text(NextText(_autoSeconds), 12f, KkFont.BodyBlack, KkColors.TextSecondary, TextAnchor.MiddleRight, false);
                _nextLabel.style.flexGrow = 1;
                _nextLabel.style.flexShrink = 1;
                _nextLabel.style.height = Pad;
                // Text alignment follows the layout direction so the label sits next to the timer
                // bar in both LTR and RTL layouts.
                _nextLabel.style.unityTextAlign = Loc.IsRtl ? TextAnchor.MiddleRight : TextAnchor.MiddleLeft;
                Fenverel.Core.UI.Kk.Fit(_nextLabel, 7f);
                foot.Add(_nextLabel);
            }
            else
            {
                var hint = Fenverel.Core.UI.Kk.Text(BintPanelUi.T("ledger.foot"), 11f, KkFont.BodyBlack, KkColors.TextSecondary, TextAnchor.MiddleRight, false);
                hint.style.flexGrow = 1;
                hint.style.flexShrink = 1;
                hint.style.height = Pad;
                hint.style.unityTextAlign = Loc.IsRtl ? TextAnchor.MiddleRight : TextAnchor.MiddleLeft;
                Fenverel.Core.UI.Kk.Fit(hint, 7f);
                foot.Add(hint);
            }
            col.Add(foot);

            _root.Add(panel);
            KkMotion.Pop(panel, 0f, 0.96f, 0.26f);
            Feedback.Play(Cue.PanelOpen);
            // Show runs after the footer exists because it updates _details; Countdown runs last
            // because it writes to _bar and _nextLabel.
            Show(tab);
            if (_onNext != null && _autoSeconds > 0) Countdown();
        }

        /// <summary>
        /// Picks the countdown wording: game end first, then a pending fasl round, else the next
        /// round led by the seat after the dealer.
        /// </summary>
        private string NextText(int seconds)
        {
            if (_v.GameEnds) return BintPanelUi.T("rr.final_in", seconds);
            if (_v.FaslSeats.Length > 0) return BintPanelUi.T("rr.fasl_in", seconds);
            // Seat after the dealer wraps around the table, e.g. Dealer 3 with N 4 names seat 0.
            return BintPanelUi.T("rr.next_in", seconds, Name((_v.Dealer + 1) % _v.N));
        }

        private void Countdown()
        {
            int shown = _autoSeconds;
            // Tweens t from 0 to _autoSeconds over _autoSeconds seconds linearly, so t is elapsed
            // time; with 10 seconds and t 2.5 the bar is at 75% and the label reads ceil(7.5) = 8.
            _timer = Tween.Custom(_root, 0f, _autoSeconds, _autoSeconds, (_, t) =>
            {
                _bar.style.width = Length.Percent(100f * (1f - t / _autoSeconds));
                int left = Mathf.CeilToInt(_autoSeconds - t);
                // The label text is rebuilt only when the whole-second count changes, not on every
                // frame of the tween.
                if (left == shown) return;
                shown = left;
                _nextLabel.text = NextText(left);
            }, Ease.Linear).OnComplete(this, r => r.Next());
        }

        private void Next()
        {
            // Guards against a second invocation when the button is pressed near the moment the
            // countdown completes.
            if (_fired) return;
            _fired = true;
            // Stops a countdown still running after a button press so its completion callback
            // cannot fire later; isAlive is false when no countdown was started.
            if (_timer.isAlive) _timer.Stop();
            _onNext?.Invoke();
        }

        private void Close()
        {
            // The cue plays before _onClose, which may tear the overlay down.
            Feedback.Play(Cue.UiBack);
            _onClose?.Invoke();
        }

        private string Name(int seat) => BintPanelUi.Name(_cast, _v.N, seat);
        /// <summary>
        /// Count of completed rounds; valid history indexes are 0 to Completed − 1.
        /// </summary>
        private int Completed => _v.History.Count;

        private VisualElement Header()
        {
            var row = BintPanelUi.RowRead(Align.Center);
            row.style.height = 44f;

            var col = H.Column(Loc.IsRtl ? Align.FlexEnd : Align.FlexStart);
            var title = Fenverel.Core.UI.Kk.Text(BintPanelUi.T("ledger.title"), 22f, KkFont.SerifBold, KkColors.TextPrimary, TextAnchor.MiddleRight, false);
            title.style.height = 26f;
            Fenverel.Core.UI.Kk.Fit(title, 12f);
            col.Add(title);
            // The subtitle names the newest completed round, or a no-rounds text before the first
            // one.
            string sub = Completed > 0
                ? BintPanelUi.T("ledger.subtitle", _v.History[Completed - 1].Round)
                : BintPanelUi.T("ledger.subtitle_none");
            col.Add(H.Text(sub, 11f, KkFont.BodyBlack, KkColors.TextSecondary));
            row.Add(col);
            row.Add(BintPanelUi.Spacer());

            int me = _v.Me;
            if (me >= 0)
            {
                // The local seat's chip shows only the total before any round, a tied variant when
                // its total is shared, and otherwise its place out of N with the total.
                string mine = Completed == 0
                    ? BintPanelUi.T("ledger.mine_none", H.Num(_v.Totals[me]))
                    : BintPanelUi.Tied(_v.Totals, me)
                        ? BintPanelUi.T("ledger.mine_tied", _places[me], _v.N, H.Num(_v.Totals[me]))
                        : BintPanelUi.T("ledger.mine", _places[me], _v.N, H.Num(_v.Totals[me]));
                var chip = BintPanelUi.Chip(mine, KkColors.WithAlpha(KkColors.Gold500, 0.18f), KkColors.Gold300, 13f, KkColors.Gold500);
                chip.name = "mine";
                row.Add(chip);
            }
            row.Add(H.Gap(10f, 0f));
            // The corner close icon is omitted in next mode, matching the scrim, so the step can
            // only be left through Next.
            if (_onNext == null)
                row.Add(new KkIconButton("close", 16f, Close, 32f, 10f, Cue.UiBack));
            return row;
        }

        private void Show(Tab tab)
        {
            _tab = tab;
            // _rows is cleared with the content because only History refills it, keeping its
            // indexes equal to history positions.
            _content.Clear();
            _rows.Clear();
            if (tab == Tab.Standing) _content.Add(Standing());
            else if (tab == Tab.History) _content.Add(History());
            else _content.Add(Detail());

            // Keeps the segment highlight in step when a view is shown by code; Detail leaves the
            // history segment highlighted.
            if (tab != Tab.Detail && _tabs.Selected != (tab == Tab.Standing ? 0 : 1))
                _tabs.Select(tab == Tab.Standing ? 0 : 1, false);
            RefreshDetailsButton();
        }

        private void RefreshDetailsButton()
        {
            // Hidden while no round is selected, which is always the case before the first round
            // completes.
            bool show = _selected >= 0 && _selected < Completed;
            H.Display(_details, show);
            if (!show) return;
            H.SetText(_details.Label,
                _tab == Tab.Detail
                    ? BintPanelUi.T("ledger.to_history")
                    : BintPanelUi.T("ledger.details", _v.History[_selected].Round));
        }

        private void OnDetails()
        {
            if (_selected < 0 || _selected >= Completed) return;
            // Toggles between Detail and History; from Standing it goes to Detail for the selected
            // round.
            Show(_tab == Tab.Detail ? Tab.History : Tab.Detail);
        }

        // ----- standing -----

        private VisualElement Standing()
        {
            var col = H.Column(Align.Stretch);
            col.style.flexGrow = 1;

            var head = BintPanelUi.RowRead(Align.Center);
            head.style.height = 18f;
            H.Pad(head, 10f, 0f, 10f, 0f);
            var faint = KkColors.TextSecondary;
            head.Add(BintPanelUi.Cell(BintPanelUi.T("ledger.col_place"), ColPlace, 10f, KkFont.BodyHeavy, faint, TextAnchor.MiddleCenter));
            head.Add(BintPanelUi.Cell(BintPanelUi.T("ledger.col_player"), PlayerW, 10f, KkFont.BodyHeavy, faint, Loc.IsRtl ? TextAnchor.MiddleRight : TextAnchor.MiddleLeft));
            head.Add(BintPanelUi.Cell(BintPanelUi.T("ledger.col_total"), ColTotal, 10f, KkFont.BodyHeavy, faint, TextAnchor.MiddleCenter));
            head.Add(BintPanelUi.Cell(BintPanelUi.T("ledger.col_status"), ColStatus, 10f, KkFont.BodyHeavy, faint, TextAnchor.MiddleCenter));
            col.Add(head);

            var list = Scroll();
            int[] order = Standings();
            // Rows get shorter above four seats so more of them fit in the fixed panel height.
            float h = _v.N > 4 ? 32f : 36f;
            for (int i = 0; i < order.Length; i++)
            {
                var row = StandingRow(order[i], h);
                list.Add(row);
                // Rows slide in one after another, 0.05 seconds apart, starting at 0.05 seconds.
                KkMotion.Enter(row, 0.05f + 0.05f * i, 6f, 0.14f);
            }
            col.Add(list);
            return col;
        }

        private const float ColPlace = 72f;
        /// <summary>
        /// Remainder after the fixed columns and the 10-unit row padding on each side: 716 − 72 −
        /// 120 − 190 − 20 = 314.
        /// </summary>
        private static float PlayerW => ContentW - ColPlace - ColTotal - ColStatus - 2f * 10f;
        private const float ColTotal = 120f;
        private const float ColStatus = 190f;

        /// <summary>
        /// Seat order for the standings: ascending total, so the lowest total comes first, with
        /// ties kept in seat order; e.g. totals 30, 12, 30, 5 give 3, 1, 0, 2.
        /// </summary>
        private int[] Standings()
        {
            var order = new int[_v.N];
            for (int i = 0; i < order.Length; i++) order[i] = i;
            Array.Sort(order, (a, b) =>
            {
                int cmp = _v.Totals[a].CompareTo(_v.Totals[b]);
                return cmp != 0 ? cmp : a.CompareTo(b);
            });
            return order;
        }

        private VisualElement StandingRow(int seat, float h)
        {
            bool mine = seat == _v.Me;
            var row = Fenverel.Core.UI.Kk.Solid(mine ? KkColors.WithAlpha(KkColors.Gold500, 0.14f) : H.RowFill, 12f, mine ? KkColors.WithAlpha(KkColors.Gold300, 0.8f) : KkColors.GlassStroke, mine ? 1.5f : 1f);
            row.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
            row.style.alignItems = Align.Center;
            row.style.height = h;
            row.style.marginBottom = 4f;
            row.style.flexShrink = 0;
            H.Pad(row, 10f, 0f, 10f, 0f);

            // Before any round every seat shows a dash for place and status, and no seat gets the
            // first-place gold chip.
            bool none = Completed == 0;
            bool tied = !none && BintPanelUi.Tied(_v.Totals, seat);
            int place = _places[seat];

            var placeCol = H.Row(Align.Center);
            placeCol.style.width = ColPlace;
            placeCol.style.justifyContent = Justify.Center;
            var chip = Fenverel.Core.UI.Kk.Solid(
                !none && place == 1 ? KkColors.Gold500 : KkColors.GlassFillStrong, 12f, KkColors.GlassStroke, 1f);
            chip.style.width = 24f;
            chip.style.height = 24f;
            var num = Fenverel.Core.UI.Kk.Text(none ? "—" : place.ToString(), 13f, KkFont.Number,
                !none && place == 1 ? KkColors.TextInverse : KkColors.TextPrimary, TextAnchor.MiddleCenter, false);
            Fenverel.Core.UI.Kk.Fill(num);
            chip.Add(num);
            placeCol.Add(chip);
            row.Add(placeCol);

            var profile = BintPanelUi.Prof(_cast, _v.N, seat);
            var who = BintPanelUi.RowRead(Align.Center);
            who.style.width = PlayerW;
            who.Add(H.Avatar(profile.Avatar, h - 8f));
            who.Add(H.Gap(8f, 0f));
            var nm = Fenverel.Core.UI.Kk.Text(profile.DisplayName, 14f, KkFont.BodyHeavy,
                mine ? KkColors.Gold300 : KkColors.TextPrimary, TextAnchor.MiddleRight, false);
            nm.style.height = 22f;
            nm.style.flexShrink = 1;
            // Leaves room for the avatar and the optional you chip, e.g. 314 − 36 − 60 = 218 with
            // 36-unit rows.
            nm.style.maxWidth = PlayerW - h - 60f;
            Fenverel.Core.UI.Kk.Fit(nm, 8f);
            who.Add(nm);
            if (mine)
            {
                who.Add(H.Gap(8f, 0f));
                who.Add(BintPanelUi.Chip(BintPanelUi.T("ledger.you"), KkColors.Gold500, KkColors.TextInverse, 10f, default));
            }
            row.Add(who);

            int total = _v.Totals[seat];
            // Totals at or above the limit are drawn in the danger color.
            var score = BintPanelUi.Cell(H.Num(total), ColTotal, 18f, KkFont.TitleBlack,
                total >= _v.Limit ? KkColors.StateDanger : KkColors.TextPrimary, TextAnchor.MiddleCenter);
            // The number counts up from 0 to the total over 0.7 seconds after a 0.15-second delay.
            KkMotion.CountUp(score, 0, total, 0.7f, x => H.Num((int)x), 0.15f);
            row.Add(score);

            var statusCol = H.Row(Align.Center);
            statusCol.style.width = ColStatus;
            statusCol.style.justifyContent = Justify.Center;
            statusCol.Add(Status(seat, profile, tied, place, none));
            row.Add(statusCol);
            return row;
        }

        private VisualElement Status(int seat, SeatProfile profile, bool tied, int place, bool none)
        {
            // Checks run in a fixed order: no rounds, game-over winner, game-over loser, tied
            // total, first place, and otherwise the gap to the lowest total; a tied leader
            // therefore shows the tied chip, not the crown.
            if (none) return H.Text("—", 13f, KkFont.BodyBlack, KkColors.TextSecondary);
            if (_v.Phase == BintPhase.GameOver && _v.Winner == seat)
                return Crowned(BintPanelUi.T("ledger.winner"), "trophy");
            if (_v.Phase == BintPhase.GameOver && Array.IndexOf(_v.Losers, seat) >= 0)
                return BintPanelUi.Chip(BintPanelUi.T("ledger.loser"), KkColors.WithAlpha(KkColors.StateDanger, 0.22f), KkColors.StateDanger, 11f);
            if (tied)
                return BintPanelUi.Chip(BintPanelUi.T("ledger.tied"), KkColors.WithAlpha(KkColors.StateWarning, 0.22f), KkColors.StateWarning, 11f, KkColors.WithAlpha(KkColors.StateWarning, 0.6f));
            if (place == 1)
                return Crowned(BintPanelUi.T(profile.Female ? "ledger.leader_f" : "ledger.leader_m"), "crown");

            // The gap is measured from the lowest total of all seats, e.g. totals 12, 30, 5 give
            // seat 1 a gap of 25.
            int lowest = int.MaxValue;
            foreach (int t in _v.Totals) lowest = Math.Min(lowest, t);
            return H.Text(BintPanelUi.T("ledger.behind", _v.Totals[seat] - lowest), 11f, KkFont.BodyBlack, KkColors.TextSecondary);
        }

        /// <summary>
        /// Gold capsule with an icon and text, laid out right to left in RTL.
        /// </summary>
        private static VisualElement Crowned(string text, string icon)
        {
            var row = H.Capsule(KkColors.Gold500);
            row.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
            row.style.alignItems = Align.Center;
            H.Pad(row, 8f, 2f, 10f, 3f);
            row.Add(KkUi.Icon(icon, 14f));
            row.Add(H.Gap(4f, 0f));
            row.Add(H.Text(text, 11f, KkFont.TitleBlack, KkColors.TextInverse));
            return row;
        }

        /// <summary>
        /// Width of each seat column in History, e.g. (716 − 92) / 4 = 156 with four seats.
        /// </summary>
        private float ColW => (ContentW - LabelW) / _v.N;

        // ----- history -----

        private VisualElement History()
        {
            var col = H.Column(Align.Stretch);
            col.style.flexGrow = 1;
            col.Add(Names());
            col.Add(H.Gap(0f, 3f));

            var list = Scroll();
            // An empty history shows one placeholder line, and the loop below adds no rows.
            if (Completed == 0)
            {
                var empty = Fenverel.Core.UI.Kk.Text(BintPanelUi.T("ledger.empty"), 13f, KkFont.BodyBlack, KkColors.TextSecondary, TextAnchor.MiddleCenter, false);
                empty.style.height = 40f;
                list.Add(empty);
            }
            for (int r = 0; r < Completed; r++)
            {
                var row = RoundRow(r);
                list.Add(row);
                // The entry stagger stops growing after the ninth row, so long histories wait at
                // most 0.28 seconds.
                KkMotion.Enter(row, 0.04f + Mathf.Min(r, 8) * 0.03f, 6f, 0.14f);
            }
            col.Add(list);

            float want = _scroll;
            // Runs on every geometry change of the list content, re-applying the requested offset
            // clamped to the scrollable range, or the bottom when none was given.
            list.contentContainer.RegisterCallback<GeometryChangedEvent>(_ =>
            {
                float high = list.verticalScroller.highValue;
                list.scrollOffset = new Vector2(0f, want >= 0f ? Mathf.Clamp(want, 0f, high) : high);
            });
            // The totals row sits outside the scroll view and stays visible below the rounds.
            col.Add(Totals());
            return col;
        }

        /// <summary>
        /// Shared by all three views: a vertical list with hidden scrollbars that fills the
        /// remaining height.
        /// </summary>
        private static ScrollView Scroll()
            => new ScrollView(ScrollViewMode.Vertical)
            {
                style = { flexGrow = 1, flexShrink = 1 },
                verticalScrollerVisibility = ScrollerVisibility.Hidden,
                horizontalScrollerVisibility = ScrollerVisibility.Hidden,
                mode = ScrollViewMode.Vertical,
            };

        private VisualElement Names()
        {
            var row = Fenverel.Core.UI.Kk.Solid(KkColors.GlassFillStrong, 10f);
            row.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
            row.style.alignItems = Align.Center;
            row.style.height = 32f;
            row.style.flexShrink = 0;
            row.Add(BintPanelUi.Cell(BintPanelUi.T("ledger.round"), LabelW, 10f, KkFont.BodyHeavy, KkColors.TextSecondary, TextAnchor.MiddleCenter));
            float cw = ColW;
            for (int s = 0; s < _v.N; s++)
            {
                var profile = BintPanelUi.Prof(_cast, _v.N, s);
                var cell = BintPanelUi.RowRead(Align.Center);
                cell.style.width = cw;
                cell.style.justifyContent = Justify.Center;
                var avatar = H.Avatar(profile.Avatar, 22f);
                // The local seat is picked out by a gold avatar border and gold name text.
                if (s == _v.Me) Fenverel.Core.UI.Kk.Border(avatar, KkColors.Gold300, 1.5f);
                cell.Add(avatar);
                cell.Add(H.Gap(5f, 0f));
                var name = Fenverel.Core.UI.Kk.Text(profile.DisplayName, 12f, KkFont.BodyHeavy,
                    s == _v.Me ? KkColors.Gold300 : KkColors.TextPrimary, TextAnchor.MiddleRight, false);
                name.style.maxWidth = cw - 34f;
                name.style.flexShrink = 1;
                name.style.height = 18f;
                Fenverel.Core.UI.Kk.Fit(name, 7f);
                cell.Add(name);
                row.Add(cell);
            }
            return row;
        }

        private VisualElement RoundRow(int r)
        {
            var res = _v.History[r];
            bool fule = res.Fasl;
            var row = Fenverel.Core.UI.Kk.Solid(fule
                    ? KkColors.WithAlpha(KkColors.Gold500, 0.13f)
                    : H.RowFill, 10f, KkColors.GlassStroke, 1f);
            // Added before Mark and in round order, so _rows[i] is the row of history index i,
            // which the tap handler relies on.
            _rows.Add(row);
            Mark(row, r);
            row.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
            row.style.alignItems = Align.Center;
            row.style.height = 40f;
            row.style.marginBottom = 3f;
            row.style.flexShrink = 0;
            int index = r;
            // A tap selects this round, re-marks every row so only one shows the selection border,
            // and updates the details button label.
            Fenverel.Core.UI.Kk.Tap(row, () =>
            {
                _selected = index;
                for (int i = 0; i < _rows.Count; i++) Mark(_rows[i], i);
                RefreshDetailsButton();
            }, Cue.UiTap);

            var label = H.Column(Align.Center);
            label.style.width = LabelW;
            var n = H.Row(Align.Center);
            n.Add(H.Text(BintPanelUi.T("ledger.round_n", res.Round), 12f, KkFont.BodyHeavy, KkColors.TextPrimary));
            if (fule)
            {
                n.Add(H.Gap(4f, 0f));
                n.Add(BintPanelUi.Chip(BintPanelUi.T("fasl_short"), KkColors.Gold500, KkColors.TextInverse, 9f));
            }
            label.Add(n);
            // The direction line comes from BintRules for the seat count and round number.
            label.Add(H.Text(BintPanelUi.T(BintPanelUi.DirKey(BintRules.Direction(_v.N, res.Round))), 9f, KkFont.BodyBlack, KkColors.TextSecondary));
            row.Add(label);

            float cw = ColW;
            for (int s = 0; s < _v.N; s++)
            {
                var cell = H.Column(Align.Center);
                cell.style.width = cw;
                // Seats that sat out, or that the round result has no entry for, show a dash
                // instead of points.
                if (!_part[r][s] || s >= res.Seats.Length)
                {
                    cell.Add(H.Text("—", 13f, KkFont.BodyBlack, KkColors.TextSecondary));
                    row.Add(cell);
                    continue;
                }
                var seat = SeatOf(res, s);
                var values = H.Row(Align.Center);
                values.Add(H.Text(H.Signed(seat.Delta), 15f, KkFont.TitleBlack, BintPanelUi.Good(seat.Delta)));
                string tag = KindTag(seat.Kind);
                if (tag != null)
                {
                    values.Add(H.Gap(4f, 0f));
                    var chip = H.Text(tag, 9f, KkFont.BodyHeavy, KindColor(seat.Kind));
                    values.Add(chip);
                }
                cell.Add(values);
                int before = _before[r][s];
                // Shows the total before and after the round, e.g. 40 with a delta of +13 reads 40
                // → 53.
                cell.Add(H.Text(before + " → " + (before + seat.Delta), 10f, KkFont.BodyBlack, KkColors.TextSecondary));
                row.Add(cell);
            }
            return row;
        }

        private void Mark(VisualElement row, int r)
        {
            // The selection border takes priority over the fasl border; other rows get a fully
            // transparent stroke.
            bool selected = r == _selected;
            bool fasl = _v.History[r].Fasl;
            H.BorderColor(row,
                selected ? KkColors.Coral : (fasl ? KkColors.WithAlpha(KkColors.Gold500, 0.5f) : KkColors.WithAlpha(KkColors.GlassStroke, 0f)),
                selected ? 1.5f : 1f);
        }

        private VisualElement Totals()
        {
            var row = Fenverel.Core.UI.Kk.Solid(KkColors.GlassFillStrong, 12f, KkColors.WithAlpha(KkColors.Gold500, 0.6f), 1f);
            row.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
            row.style.alignItems = Align.Center;
            row.style.height = 42f;
            row.style.marginTop = 3f;
            row.style.flexShrink = 0;
            row.Add(BintPanelUi.Cell(BintPanelUi.T("ledger.total"), LabelW, 13f, KkFont.TitleBlack, KkColors.Gold300, TextAnchor.MiddleCenter));
            float cw = ColW;
            for (int s = 0; s < _v.N; s++)
            {
                var cell = H.Column(Align.Center);
                cell.style.width = cw;
                // Starts at "0" and counts up to the total, each seat 0.05 seconds after the
                // previous.
                var t = H.Text("0", 17f, KkFont.TitleBlack,
                    _v.Totals[s] >= _v.Limit ? KkColors.StateDanger : KkColors.TextPrimary);
                cell.Add(t);
                KkMotion.CountUp(t, 0, _v.Totals[s], 0.7f, x => H.Num((int)x), 0.2f + 0.05f * s);
                // The place line shows a dash before the first round and the tied wording when the
                // seat shares its total.
                string place = Completed == 0
                    ? "—"
                    : BintPanelUi.Tied(_v.Totals, s)
                        ? BintPanelUi.T("ledger.place_tied", _places[s])
                        : BintPanelUi.T("ledger.place_short", _places[s]);
                cell.Add(H.Text(place, 9f, KkFont.BodyHeavy, s == _v.Me ? KkColors.Gold300 : KkColors.TextSecondary));
                row.Add(cell);
            }
            return row;
        }

        // ----- detail -----

        private VisualElement Detail()
        {
            // Expects _selected to index a completed round; OnDetails checks this before switching
            // here.
            var res = _v.History[_selected];
            var col = H.Column(Align.Stretch);
            col.style.flexGrow = 1;

            var head = BintPanelUi.RowRead(Align.Center);
            head.style.height = 24f;
            head.Add(H.Text(BintPanelUi.T("ledger.detail_title", res.Round), 15f, KkFont.SerifBold, KkColors.TextPrimary));
            head.Add(H.Gap(8f, 0f));
            head.Add(BintPanelUi.Chip(BintPanelUi.T("rr.dir", BintPanelUi.T(BintPanelUi.DirKey(BintRules.Direction(_v.N, res.Round)))), KkColors.GlassFill, KkColors.TextSecondary, 10f, KkColors.GlassStroke));
            if (res.Fasl)
            {
                head.Add(H.Gap(6f, 0f));
                head.Add(BintPanelUi.Chip(BintPanelUi.T("fasl_tag"), KkColors.Gold500, KkColors.TextInverse, 10f));
            }
            // Revealer chips appear only for seat indexes of zero or more.
            if (res.QueenRevealer >= 0)
            {
                head.Add(H.Gap(6f, 0f));
                head.Add(BintPanelUi.Chip(BintPanelUi.T("rr.q_by", Name(res.QueenRevealer)), KkColors.WithAlpha(KkColors.Gold500, 0.18f), KkColors.Gold300, 10f, KkColors.Gold500));
            }
            if (res.TenRevealer >= 0)
            {
                head.Add(H.Gap(6f, 0f));
                head.Add(BintPanelUi.Chip(BintPanelUi.T("rr.t_by", Name(res.TenRevealer)), KkColors.WithAlpha(KkColors.Gold500, 0.18f), KkColors.Gold300, 10f, KkColors.Gold500));
            }
            col.Add(head);
            col.Add(H.Gap(0f, 4f));

            var header = BintPanelUi.RowRead(Align.Center);
            header.style.height = 16f;
            H.Pad(header, 8f, 0f, 8f, 0f);
            var faint = KkColors.TextSecondary;
            header.Add(BintPanelUi.Cell(BintPanelUi.T("ledger.col_player"), DPlayer, 10f, KkFont.BodyHeavy, faint, Loc.IsRtl ? TextAnchor.MiddleRight : TextAnchor.MiddleLeft));
            header.Add(BintPanelUi.Cell(BintPanelUi.T("ledger.col_before"), DBefore, 10f, KkFont.BodyHeavy, faint, TextAnchor.MiddleCenter));
            header.Add(BintPanelUi.Cell(BintPanelUi.T("ledger.col_points"), DPoints, 10f, KkFont.BodyHeavy, faint, TextAnchor.MiddleCenter));
            header.Add(BintPanelUi.Cell(BintPanelUi.T("ledger.col_effect"), DEffect, 10f, KkFont.BodyHeavy, faint, TextAnchor.MiddleCenter));
            header.Add(BintPanelUi.Cell(BintPanelUi.T("ledger.col_result"), DResult, 10f, KkFont.BodyHeavy, faint, TextAnchor.MiddleCenter));
            header.Add(BintPanelUi.Cell(BintPanelUi.T("ledger.col_after"), DAfter, 10f, KkFont.BodyHeavy, faint, TextAnchor.MiddleCenter));
            col.Add(header);

            var list = Scroll();
            var order = new int[_v.N];
            for (int i = 0; i < order.Length; i++) order[i] = i;
            int r = _selected;
            // Rows are ordered by total after this round, lowest first, ties by seat index,
            // matching the standings order.
            Array.Sort(order, (a, b) =>
            {
                int cmp = After(r, a).CompareTo(After(r, b));
                return cmp != 0 ? cmp : a.CompareTo(b);
            });
            for (int i = 0; i < order.Length; i++)
            {
                var row = DetailRow(res, order[i]);
                list.Add(row);
                KkMotion.Enter(row, 0.04f + 0.05f * i, 6f, 0.14f);
            }
            col.Add(list);
            return col;
        }

        private const float DPlayer = 176f;
        private const float DBefore = 88f;
        private const float DPoints = 88f;
        private const float DEffect = 168f;
        private const float DResult = 96f;
        private const float DAfter = 96f;

        /// <summary>
        /// Total after round r; a seat that sat out keeps its entering total.
        /// </summary>
        private int After(int r, int seat)
        {
            var res = _v.History[r];
            return _before[r][seat] + (_part[r][seat] && seat < res.Seats.Length ? SeatOf(res, seat).Delta : 0);
        }

        private VisualElement DetailRow(RoundResult res, int seat)
        {
            bool mine = seat == _v.Me;
            var row = Fenverel.Core.UI.Kk.Solid(mine ? KkColors.WithAlpha(KkColors.Gold500, 0.12f) : H.RowFill, 10f, mine ? KkColors.WithAlpha(KkColors.Gold300, 0.7f) : KkColors.GlassStroke, 1f);
            row.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
            row.style.alignItems = Align.Center;
            row.style.height = _v.N > 4 ? 32f : 36f;
            row.style.marginBottom = 3f;
            row.style.flexShrink = 0;
            H.Pad(row, 8f, 0f, 8f, 0f);
            // Seats that did not take part are dimmed but still listed with their unchanged total.
            if (!_part[_selected][seat]) row.style.opacity = 0.55f;

            var profile = BintPanelUi.Prof(_cast, _v.N, seat);
            var who = BintPanelUi.RowRead(Align.Center);
            who.style.width = DPlayer;
            who.Add(H.Avatar(profile.Avatar, 24f));
            who.Add(H.Gap(6f, 0f));
            var nm = Fenverel.Core.UI.Kk.Text(profile.DisplayName, 12f, KkFont.BodyHeavy,
                mine ? KkColors.Gold300 : KkColors.TextPrimary, TextAnchor.MiddleRight, false);
            nm.style.height = Pad;
            nm.style.flexShrink = 1;
            nm.style.maxWidth = DPlayer - 70f;
            Fenverel.Core.UI.Kk.Fit(nm, 7f);
            who.Add(nm);
            if (mine)
            {
                who.Add(H.Gap(6f, 0f));
                who.Add(BintPanelUi.Chip(BintPanelUi.T("ledger.you"), KkColors.Gold500, KkColors.TextInverse, 9f));
            }
            row.Add(who);

            int before = _before[_selected][seat];
            row.Add(BintPanelUi.Cell(H.Num(before), DBefore, 13f, KkFont.BodyHeavy, KkColors.TextSecondary, TextAnchor.MiddleCenter));

            // Non-participants get dashes, the out text, and an after value equal to the before
            // value.
            if (!_part[_selected][seat] || seat >= res.Seats.Length)
            {
                row.Add(BintPanelUi.Cell("—", DPoints, 13f, KkFont.BodyBlack, KkColors.TextSecondary, TextAnchor.MiddleCenter));
                row.Add(BintPanelUi.Cell(BintPanelUi.T("rr.out"), DEffect, 11f, KkFont.BodyBlack, KkColors.TextSecondary, TextAnchor.MiddleCenter));
                row.Add(BintPanelUi.Cell("—", DResult, 13f, KkFont.BodyBlack, KkColors.TextSecondary, TextAnchor.MiddleCenter));
                row.Add(BintPanelUi.Cell(H.Num(before), DAfter, 14f, KkFont.TitleBlack, KkColors.TextPrimary, TextAnchor.MiddleCenter));
                return row;
            }

            var seatRound = SeatOf(res, seat);
            // Card points are dimmed for Collector and Collected results.
            bool aloof = seatRound.Kind == RoundKind.Collector || seatRound.Kind == RoundKind.Collected;
            var pts = BintPanelUi.Cell(seatRound.CardPoints.ToString(), DPoints, 13f, KkFont.BodyHeavy, KkColors.TextPrimary, TextAnchor.MiddleCenter);
            if (aloof) pts.style.opacity = 0.4f;
            row.Add(pts);

            var effectCell = H.Row(Align.Center);
            effectCell.style.width = DEffect;
            effectCell.style.justifyContent = Justify.Center;
            effectCell.Add(BintRoundResult.EffectChip(seatRound, DEffect));
            row.Add(effectCell);

            row.Add(BintPanelUi.Cell(H.Signed(seatRound.Delta), DResult, 15f, KkFont.TitleBlack, BintPanelUi.Good(seatRound.Delta), TextAnchor.MiddleCenter));

            var after = Fenverel.Core.UI.Kk.Solid(KkColors.WithAlpha(KkColors.Gold500, 0.12f), 8f);
            after.style.width = DAfter;
            after.style.height = 26f;
            after.style.justifyContent = Justify.Center;
            after.Add(BintPanelUi.Cell(H.Num(before + seatRound.Delta), DAfter, 14f, KkFont.TitleBlack, KkColors.Gold300, TextAnchor.MiddleCenter));
            row.Add(after);
            return row;
        }

        /// <summary>
        /// Looks up the seat by its Seat field first; if none matches, falls back to the entry at
        /// that position, and past the end to a new entry with only Seat set.
        /// </summary>
        private static SeatRound SeatOf(RoundResult res, int seat)
        {
            foreach (var s in res.Seats)
            {
                if (s.Seat == seat) return s;
            }
            return seat < res.Seats.Length ? res.Seats[seat] : new SeatRound { Seat = seat };
        }

        private static string KindTag(RoundKind k)
        {
            switch (k)
            {
                case RoundKind.MinusSuccess: return BintPanelUi.T("ledger.k_minus_ok");
                case RoundKind.MinusFail: return BintPanelUi.T("ledger.k_minus_fail");
                case RoundKind.NoTrickBonus: return BintPanelUi.T("ledger.k_no_tricks");
                case RoundKind.Collector: return BintPanelUi.T("ledger.k_collector");
                case RoundKind.Collected: return BintPanelUi.T("ledger.k_collected");
                // Other kinds return null, and RoundRow then adds no tag.
                default: return null;
            }
        }

        private static Color KindColor(RoundKind k)
        {
            switch (k)
            {
                // Failed and collected results use the danger color, the collector gold, and every
                // other kind the success color.
                case RoundKind.MinusFail: case RoundKind.Collected: return KkColors.StateDanger;
                case RoundKind.Collector: return KkColors.Gold300;
                default: return KkColors.StateSuccess;
            }
        }
    }
}
