/*
 * Draws the in-match competition overlays on one root element: an extra-round chip, a bar for the
 * local player's return countdown or loss with a resume button, and a status badge over each other
 * seat. The constructor builds every element hidden, subscribes to the competition table's Changed
 * and Refused events and paints once; after that, Paint re-reads the table's competition state on
 * each change and every quarter second through Tick, so the countdowns keep moving. The static
 * SecondsTo, MyReturnRect and BarFor hold the time, layout and state rules without touching any
 * element. Dispose must be called to unsubscribe and detach the root.
 */
using System;
using Fenverel.Bint;
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using Fenverel.Online;
using Fenverel.Table;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Tournaments
{
    /// <summary>Competition match overlays: extra-round chip, my-return bar and seat badges.</summary>
    public sealed class CompetitionMatchLayer
    {
        public enum MyBar
        {
            None = 0,
            Countdown = 1,
            Lost = 2,
        }

        public readonly VisualElement Root;

        /// <summary>
        /// Single source of competition state, seat mapping and the resume action; Dispose also
        /// disposes it when it is IDisposable.
        /// </summary>
        private readonly ICompetitionTable _t;
        private readonly System.Action<VisualElement> _addTopButton;
        private readonly int _seats;
        private readonly bool _bint;
        private readonly Vector2[] _origins;

        private readonly VisualElement _extra;
        private readonly VisualElement _mine;
        private readonly Label _mineText;
        private readonly KkButton _mineButton;
        private readonly VisualElement[] _badges;
        private readonly Label[] _badgeText;
        /// <summary>
        /// Starts true when the host already has a standings button, so Apply never adds a second
        /// one.
        /// </summary>
        private bool _buttonAdded;
        /// <summary>
        /// Latches after the first lost repaint so the locked cue plays once per layer, not on
        /// every quarter-second repaint.
        /// </summary>
        private bool _lostToast;
        /// <summary>
        /// Seconds accumulated since the last Tick-driven repaint.
        /// </summary>
        private float _tick;

        /// <summary>Whether my return/lost bar is showing.</summary>
        public bool OwnsReturn { get; private set; }

        /// <summary>Whether my competition match is already decided lost.</summary>
        public bool MyLost => BarFor(_t.Competition, _t.MyIndex, _t.MeAuto) == MyBar.Lost;

        /// <summary>
        /// Convenience overload that wraps the raw session and controller in a
        /// FenverelCompetitionTable.
        /// </summary>
        public CompetitionMatchLayer(OnlineMatchSession session, TableController controller,
            bool hasStandingsButton, System.Action<VisualElement> addTopButton)
            : this((ICompetitionTable)new FenverelCompetitionTable(session, controller),
                hasStandingsButton, addTopButton) { }

        /// <summary>Takes the game-agnostic competition table rather than the raw
        /// session/controller.</summary>
        public CompetitionMatchLayer(ICompetitionTable table, bool hasStandingsButton, System.Action<VisualElement> addTopButton)
        {
            _t = table;
            _addTopButton = addTopButton;
            _buttonAdded = hasStandingsButton;
            _seats = table.SeatCount;
            // Only the Bint table gets its own extra-round rule in MatchLength.ExtraRound and a
            // different my-return bar position.
            _bint = table is BintCompetitionTable;
            _origins = SeatCast.Origins(_seats);

            Root = Kk.Fill(Kk.Box("competition-layer"));
            Root.pickingMode = PickingMode.Ignore;

            _extra = Kk.Solid(KkColors.WithAlpha(KkColors.Coral, 0.22f), 12, KkColors.Coral, 1.2f);
            _extra.name = "extra-round";
            _extra.style.height = 24;
            _extra.style.paddingLeft = 12; _extra.style.paddingRight = 12;
            _extra.style.justifyContent = Justify.Center;
            _extra.Add(Kk.Text(Loc.Tr("r22comp.match.extra"), 11.5f, KkFont.BodyBold,
                KkColors.TextPrimary, TextAnchor.MiddleCenter));
            // The row is placed on the 844-wide layout, and End alignment pushes the chip to the
            // row's far edge.
            var extraRow = Kk.Box(null); KkUi.Place(extraRow, 444, 50, 356, 24, parentWidth: 844);
            extraRow.style.alignItems = KkUi.End; extraRow.pickingMode = PickingMode.Ignore;
            extraRow.Add(_extra);
            Root.Add(extraRow);
            Kk.Show(_extra, false);

            _mine = new KkBox(KkColors.Hex(0x3A1530), KkColors.BgDeep, 16, 70).Stroke(KkColors.Coral, 1.5f);
            _mine.name = "my-return";
            var mineRect = MyReturnRect(table is BintCompetitionTable, _seats);
            Kk.Abs(_mine, mineRect.x, mineRect.y, mineRect.width, mineRect.height);
            // In right-to-left languages the clock, text and button run in reverse order.
            _mine.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
            _mine.style.alignItems = Align.Center;
            _mine.style.paddingLeft = 12; _mine.style.paddingRight = 6;
            _mine.pickingMode = PickingMode.Position;
            _mine.Add(KkUi.Icon("clock", 18));
            _mine.Add(KkUi.Gap(8, 0));
            _mineText = Kk.Text("", 13, KkFont.BodyBold, KkColors.TextPrimary,
                TextAnchor.MiddleLeft, wrap: true);
            _mineText.style.flexGrow = 1; _mineText.style.flexShrink = 1;
            _mine.Add(_mineText);
            _mine.Add(KkUi.Gap(8, 0));
            // Resume is wired here and then guarded by ResumePending and a short disable in
            // Resume.
            _mineButton = new KkButton(Loc.Tr("r22comp.match.return_button"), Resume, ButtonStyle.Primary, 128, 36, 14, 13, cue: Cue.Confirm);
            _mineButton.name = "competition-resume";
            _mine.Add(_mineButton);
            Root.Add(_mine);
            Kk.Show(_mine, false);

            // Seat badges start hidden.
            _badges = new VisualElement[_seats];
            _badgeText = new Label[_seats];
            for (int p = 0; p < _seats; p++)
            {
                var badge = Kk.Solid(KkColors.WithAlpha(KkColors.BgDeep, 0.9f), 9, KkColors.StateWarning, 1f);
                badge.name = "seat-badge-" + p;
                badge.style.position = Position.Absolute;
                // Centres the 56-wide badge on the seat photo (x minus half the width) and sits it
                // 12 below the photo centre.
                badge.style.left = _origins[p].x + SeatCast.PhotoCentre.x - 28;
                badge.style.width = 56;
                badge.style.top = _origins[p].y + SeatCast.PhotoCentre.y + 12;
                badge.style.height = 18;
                badge.style.justifyContent = Justify.Center;
                badge.pickingMode = PickingMode.Ignore;
                var label = Kk.Text("", 10, KkFont.BodyBold, KkColors.StateWarning, TextAnchor.MiddleCenter);
                label.style.height = 18;
                Kk.Fit(label, 6.5f);
                badge.Add(label);
                Kk.Show(badge, false);
                Root.Add(badge);
                _badges[p] = badge; _badgeText[p] = label;
            }

            _t.Changed += Apply;
            _t.Refused += Refused;
            // Initial paint, so a layer created mid-match shows the current state at once.
            Apply();
        }

        private void Apply()
        {
            var c = _t.Competition;
            // Adds the standings button only once a competition with a tournament id is known;
            // later Changed events skip this block.
            if (c != null && !_buttonAdded && c.TournamentId != null && _addTopButton != null)
            {
                _buttonAdded = true;
                _addTopButton(TableStandingsHook.Button(new CompetitionTableInfo(
                    c.TournamentId, c.IsLeague, null)));
            }
            Paint();
        }

        /// <summary>
        /// Plays the locked cue and shows the refusal reason keyed by the table as a toast.
        /// </summary>
        private void Refused(string key)
        {
            Feedback.Play(Cue.Blocked);
            KkToast.Show(Root, CompLabels.Problem(key), 200f);
        }

        private void Resume()
        {
            _t.Resume();
            // The button is disabled for 2.5 seconds to stop repeated taps from sending several
            // resume requests before the table reports ResumePending.
            _mineButton.Enabled = false;
            _mineButton.schedule.Execute(() => _mineButton.Enabled = true).StartingIn(2500);
        }

        /// <summary>
        /// Throttles repaints to about four per second; the time counts up across frames, so small
        /// dt values still trigger a repaint every 0.25 seconds.
        /// </summary>
        public void Tick(float dt)
        {
            _tick += dt;
            if (_tick < 0.25f)
                return;
            _tick = 0;
            Paint();
        }

        private static int SecondsTo(long serverMs) =>
            SecondsTo(serverMs, ServerClock.Shared, ServerClock.LocalMs, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

        // Testable seam: the math takes its three inputs instead
        // of reading the wall clock and the singleton inline.
        public static int SecondsTo(long serverMs, ServerClock clock, double localMs, long wallMs)
        {
            // Uses the server clock when it is synced, otherwise plain wall time; for example
            // serverMs 4200 ahead of wall time gives 4.2, rounded up to 5.
            float s = clock.Known ? clock.SecondsUntil(serverMs, localMs) : (serverMs - wallMs) / 1000f;
            // Rounds up so a countdown shows 1 until the deadline has passed; deadlines already
            // past (for example -0.3 s) clamp to 0.
            return Mathf.Max(0, Mathf.CeilToInt(s));
        }

        /// <summary>My-return pill rect — on the Bint table it starts past the seat
        /// badges, otherwise at 112; it always ends at 732.</summary>
        public static Rect MyReturnRect(bool bint, int seats)
        {
            // Non-Bint tables start at 112, giving a width of 620; on Bint the bar starts 90 past
            // the first badge's X.
            var x = bint ? BintLayout.Badges(seats, 0).X + 86 + 4 : 112f;
            return new Rect(x, 238, 732 - x, 46);
        }

        /// <summary>Pure state for the return/lost bar — testable without VisualElements.</summary>
        public static MyBar BarFor(MatchCompetition c, int mine, bool meAuto)
        {
            if (c == null || mine < 0)
                return MyBar.None;
            if (c.LostAt(mine))
                return MyBar.Lost;
            // A pending return time alone is not enough: the bar counts down only while the table
            // reports the local player as on auto.
            return c.ReturnAt(mine) is long && meAuto ? MyBar.Countdown : MyBar.None;
        }

        private void Paint()
        {
            var c = _t.Competition;
            // With no competition every overlay is hidden and OwnsReturn is cleared.
            if (c == null)
            {
                Kk.Show(_extra, false);
                Kk.Show(_mine, false);
                OwnsReturn = false;
                foreach (var b in _badges)
                    Kk.Show(b, false);
                return;
            }

            bool extra = MatchLength.ExtraRound(c, _bint, _t.Round);
            // Shows or hides the chip only when its state changes, so the pop animation runs once
            // per appearance rather than on every repaint.
            if (extra != (_extra.style.display == DisplayStyle.Flex))
            {
                Kk.Show(_extra, extra);
                if (extra)
                    KkMotion.Pop(_extra, from: 0.8f);
            }

            for (int p = 0; p < _t.Players; p++)
            {
                var rel = _t.RelSeat(p);
                // Players whose relative seat falls outside the badge array get no badge.
                if (rel < 0 || rel >= _seats)
                    continue;
                if (p == _t.MyIndex)
                {
                    Kk.Show(_badges[rel], false);
                    continue;
                }
                bool lost = c.LostAt(p);
                var ret = c.ReturnAt(p);
                // Lost takes precedence over a pending return: the seat shows the computer label
                // with a locked border.
                if (lost)
                {
                    _badgeText[rel].text = Loc.Tr("r22comp.computer");
                    _badgeText[rel].style.color = KkColors.StateLocked;
                    Kk.Border(_badges[rel], KkColors.StateLocked, 1f);
                }
                else if (ret != null)
                {
                    _badgeText[rel].text = CompLabels.Clock(SecondsTo((long)ret));
                    _badgeText[rel].style.color = KkColors.StateWarning;
                    Kk.Border(_badges[rel], KkColors.StateWarning, 1f);
                }
                // The badge is hidden when the player is neither lost nor returning; its old text
                // stays but is not visible.
                Kk.Show(_badges[rel], lost || ret != null);
            }

            // Without a seat of their own (MyIndex below zero) there is no return bar.
            if (_t.MyIndex < 0)
            {
                Kk.Show(_mine, false);
                OwnsReturn = false;
                return;
            }
            var bar = BarFor(c, _t.MyIndex, _t.MeAuto);
            bool lostMe = bar == MyBar.Lost;
            var ev = c.ReturnAt(_t.MyIndex);
            bool want = bar != MyBar.None;
            if (want != (_mine.style.display == DisplayStyle.Flex))
            {
                Kk.Show(_mine, want);
                if (want)
                    KkMotion.Pop(_mine, from: 0.9f);
            }
            // Tells the host whether this layer currently shows the return or lost bar.
            OwnsReturn = want;
            if (!want)
                return;
            if (lostMe)
            {
                _mineText.text = Loc.Tr("r22comp.match.lost_me");
                Kk.Show(_mineButton, false);
                if (!_lostToast)
                {
                    _lostToast = true;
                    Feedback.Play(Cue.Blocked);
                }
            }
            else
            {
                // Countdown is only chosen when ReturnAt has a value, so the cast of ev below
                // always has a number; the button is hidden while a resume is pending.
                Kk.Show(_mineButton, !_t.ResumePending);
                _mineText.text = Loc.Tr("r22comp.match.return", CompLabels.Clock(SecondsTo((long)ev)));
            }
        }

        /// <summary>
        /// Reverses the constructor's subscriptions, stops running tweens on the tree and detaches
        /// the root.
        /// </summary>
        public void Dispose()
        {
            _t.Changed -= Apply;
            _t.Refused -= Refused;
            (_t as System.IDisposable)?.Dispose();
            KkMotion.StopTree(Root);
            Root.RemoveFromHierarchy();
        }
    }
}
