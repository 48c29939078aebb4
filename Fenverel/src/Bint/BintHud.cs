/*
 * Builds and drives the on-screen overlay for a Bint table, sitting on top of a BintController and
 * a BintBoard. The constructor assembles every layer once: an input catcher that forwards one
 * pointer gesture at a time to the board, the HUD with seats, badges, pile counters, top bar,
 * banners and action rows, a pulse overlay, effect players, and a panel layer for modal panels. It
 * then subscribes to board and controller events and runs Refresh. The owner calls Refresh when
 * the view changes and Tick for seat clocks. Menu and ledger share the controller's Paused flag,
 * and Dispose undoes the subscriptions and clears the pause.
 */
using System;
using Fenverel.App;
using Fenverel.Core.Audio;
using Fenverel.Core.UI;
using Fenverel.Domain;
using Fenverel.Domain.Bint;
using Fenverel.Table;
using PrimeTween;
using UnityEngine;
using UnityEngine.UIElements;
using Tween = PrimeTween.Tween;

namespace Fenverel.Bint
{
    /// <summary>
    /// Every figure shown is read from the controller's view on each Refresh. The class's own
    /// fields only track which panels are open and which one-shot events have already fired.
    /// </summary>
    public sealed class BintHud
    {
        readonly BintController _c;
        readonly BintBoard _board;
        readonly VisualElement _root;
        readonly Action _onLeave, _onRules, _onAgain;
        /// <summary>
        /// Seat count, read once from the controller. Every per-seat array below is sized by it,
        /// and the seat loops stop at it.
        /// </summary>
        readonly int _n;

        /// <summary>
        /// _input catches pointer input for the board. _pulse is a tinted overlay whose opacity is
        /// tweened when a queen is taken. _panels is added to root after everything else, so modal
        /// panels draw on top.
        /// </summary>
        readonly VisualElement _input, _hud, _panels, _pulse;
        readonly BintSpecialFx _special;
        readonly BintSawaFx _sawaFx;
        readonly SeatView[] _seats;
        readonly BintSeatBadges[] _badges;
        readonly BintPileCounter[] _piles;
        readonly Label _ledgerValue;
        /// <summary>
        /// Spectator-only state: the take/reserve seat button and its label, the per-seat "seat
        /// here" tags created lazily in ShowSeatTags, the seats layer those tags join, and whether
        /// the tags are currently offered.
        /// </summary>
        VisualElement _watchSeat;
        Label _watchSeatLabel;
        VisualElement[] _seatHere;
        VisualElement _seatLayer;
        bool _picking;
        readonly Label _roundValue, _trickValue;
        readonly VisualElement _trickChip;
        readonly Label _limitValue;
        VisualElement _right;

        /// <summary>
        /// Optional check consulted on every Refresh. When it returns true, the auto-play bar stays
        /// hidden even while the local seat is on auto.
        /// </summary>
        public System.Func<bool> HideAutoBar;
        /// <summary>
        /// Both inserts use index 0, so the button lands first in the right-hand row, followed by a
        /// gap and then the existing chips. Does nothing if the row is missing or the button is
        /// null.
        /// </summary>
        public void AddTopButton(VisualElement button)
        {
            if (_right == null || button == null) return;
            _right.Insert(0, H.Gap(6));
            _right.Insert(0, button);
        }

        public VisualElement PanelLayer => _panels;

        VisualElement _left, _ledgerButton;
        /// <summary>
        /// Places the button right after the ledger button, or at the end of the left group if
        /// there is none. The gap is inserted at the same index after the button, which pushes the
        /// button one step right, giving ledger, gap, button. Each later call therefore puts the
        /// newest button nearest the ledger.
        /// </summary>
        public void AddBarButton(VisualElement button)
        {
            if (_left == null || button == null) return;
            var at = _ledgerButton != null ? _left.IndexOf(_ledgerButton) + 1 : _left.childCount;
            _left.Insert(at, button);
            _left.Insert(at, H.Gap(8));
        }
        readonly VisualElement _hint;
        readonly Label _hintText;
        readonly VisualElement _banner;
        readonly Label _bannerTitle, _bannerSub;
        readonly KkButton _confirm;
        readonly VisualElement _windowRow;
        readonly VisualElement _revealQueenBox, _revealTenBox, _minusBox;
        readonly KkButton _minus, _ready;
        readonly KkButton _sawa;
        VisualElement _sawaRow;
        readonly VisualElement _autoBar;
        readonly VisualElement _waiting;
        readonly Label _waitingText;
        /// <summary>
        /// Round whose result panel has already opened. It resets to -1 once the phase leaves Fen
        /// and GameEnd, so the next round's result can open.
        /// </summary>
        int _resultRound = -1;
        VisualElement _dealer, _result, _fasl, _game, _ledger, _menu;
        bool _gameShown;
        /// <summary>
        /// Round for which the received-cards toast was shown, so the toast appears once per round.
        /// </summary>
        int _lastReceivedRound = -1;
        /// <summary>
        /// Last reject counter value seen from the controller. Any change counts as a new rejection
        /// in Refresh.
        /// </summary>
        int _rejectNonce;
        /// <summary>
        /// Static, so the setting is shared by every instance.
        /// </summary>
        internal static bool ShowHints;

        readonly VisualElement _arrow;
        readonly VisualElement _arrowGlyph;
        Tween _pulseTween;
        /// <summary>
        /// Id of the pointer currently tracked for the board, or -1 when none is.
        /// </summary>
        int _pointer = -1;

        /// <summary>
        /// Optional. When null, the game result panel is built with null rewards.
        /// </summary>
        internal System.Func<BintView, MatchRewards> RewardsOf;

        public BintHud(BintController c, BintBoard board, VisualElement root,
                       Action onLeave, Action onRules, Action onAgain,
                       System.Func<BintView, MatchRewards> rewardsOf = null)
        {
            RewardsOf = rewardsOf;
            _c = c; _board = board; _root = root; _onLeave = onLeave; _onRules = onRules; _onAgain = onAgain;
            _n = c.Seats;

            // The input layer goes into root first, so every layer added afterwards draws above
            // it. WireInput registers its pointer callbacks immediately.
            _input = Kk.Fill(Kk.Box("input"));
            _input.pickingMode = PickingMode.Position;
            root.Add(_input);
            WireInput();

            _hud = Kk.Fill(Kk.Box("hud"));
            root.Add(_hud);
            _hud.Add(new BintTurnRing());

            // The turn arrow starts hidden. Refresh shows it only when another seat is on turn and
            // rotates its glyph toward that seat.
            var arrowAt = BintLayout.TurnArrow;
            _arrow = KkUi.Coral(16);
            _arrow.name = "turn-arrow";
            _arrow.pickingMode = PickingMode.Ignore;
            Kk.Abs(_arrow, arrowAt.x, arrowAt.y, arrowAt.width, arrowAt.height);
            _arrowGlyph = new ArrowGlyph();
            Kk.Fill(_arrowGlyph);
            _arrow.Add(_arrowGlyph);
            Kk.Show(_arrow, false);
            _hud.Add(_arrow);

            // The negative offsets stretch the pulse 400 past the left and right edges and 300
            // past the top and bottom of its parent. Opacity starts at 0, so nothing shows until
            // OnQueen tweens it.
            _pulse = Kk.Fill(Kk.Box("queen-pulse"));
            _pulse.style.left = _pulse.style.right = -400;
            _pulse.style.top = _pulse.style.bottom = -300;
            _pulse.style.backgroundColor = new Color(0.9f, 0.18f, 0.20f, 1);
            _pulse.style.opacity = 0;
            root.Add(_pulse);

            _special = new BintSpecialFx(root);
            _sawaFx = new BintSawaFx(root);
            _seats = new SeatView[_n];
            _badges = new BintSeatBadges[_n];
            _piles = new BintPileCounter[_n];
            var seats = Kk.Fill(Kk.Box("seats"));
            _seatLayer = seats;
            _hud.Add(seats);
            // Each seat is placed by its position relative to the local view (RelOf), not by its
            // absolute index. A seat without a profile falls back to the default cast entry for
            // that relative position, and a profile without a level also takes one from the
            // relative position. Only seat index 0 gets true as the last SeatView and badge
            // argument.
            for (int s = 0; s < _n; s++)
            {
                var rel = c.RelOf(s);
                var p = c.ProfileOf(s) ?? SeatCast.Seats(_n)[rel];
                var v = new SeatView(s, p, p.Level ?? H.SeatLevel(rel), SeatCast.TitleSide(_n, rel), s == 0);
                var dealt = BintLayout.DealerTag(_n, rel);
                // The dealer tag is moved only when the layout gives a position for this relative
                // seat.
                if (dealt.HasValue) v.MoveDealerTag(dealt.Value.x, dealt.Value.y);
                var at = BintLayout.SeatOrigin(_n, rel);
                Kk.At(v, at.x, at.y);
                StageZones.Pin(v, at.y + SeatCast.PhotoCentre.y);
                seats.Add(v);
                _seats[s] = v;
                var badges = new BintSeatBadges(BintLayout.Badges(_n, rel), s == 0);
                _hud.Add(badges);
                _badges[s] = badges;
                // The pile counter's rect also reports through onRight which side it sits on, and
                // that flag is handed to the counter.
                var pile = new BintPileCounter(BintLayout.PileCounter(_n, rel, out var onRight), onRight);
                _hud.Add(pile);
                _piles[s] = pile;
            }

            var top = Kk.Abs(Kk.Box("top-bar"), 44, 8, 756, 40);
            top.style.flexDirection = FlexDirection.Row;
            top.style.justifyContent = Justify.SpaceBetween;
            top.style.alignItems = Align.Center;
            _hud.Add(top);

            var left = H.Row();
            left.Add(H.Plate(new KkIconButton("menu", 20, OpenMenu, 44, 16, Cue.PanelOpen)));
            left.Add(H.Gap(8));
            // LedgerButton returns the label for the local place plus the elements that show it.
            // Spectators hold no place, so those elements are hidden and a watch badge follows the
            // ledger button instead.
            var ledger = LedgerButton(out _ledgerValue, out var minePart);
            Kk.Tap(ledger, OpenLedger, Cue.PanelOpen);
            left.Add(ledger);
            _left = left;
            _ledgerButton = ledger;
            if (c.Spectator)
            {
                foreach (var e in minePart) Kk.Show(e, false);
                left.Add(H.Gap(8));
                left.Add(WatchBadge());
            }
            top.Add(left);

            // The hint pill is capped at 300 wide. Refresh fills it and shows it only when a hint
            // exists.
            _hint = H.Glass(999);
            H.Pad(_hint, 12, 5, 12, 6);
            _hint.style.maxWidth = 300;
            _hintText = H.Text("", 12, KkFont.BodyBold, KkColors.TextPrimary);
            _hintText.style.fontSize = 12;
            _hint.Add(_hintText);
            var middle = H.Row();
            middle.style.flexGrow = 1;
            middle.style.justifyContent = Justify.Center;
            middle.Add(_hint);
            top.Add(middle);

            var right = H.Row();
            // The "1 / 13" and "1" texts are only starting values. The Refresh call at the end of
            // the constructor overwrites them.
            var trickChip = TableHud.Chip("1 / 13", H.T("bint.table.trick"), out _trickValue);
            right.Add(trickChip);
            right.Add(H.Gap(6));
            right.Add(TableHud.Chip("1", H.T("bint.table.round"), out _roundValue));
            right.Add(H.Gap(6));
            var limitChip = TableHud.Chip(c.View.Limit.ToString(), H.T("bint.table.limit"), out _limitValue);
            right.Add(limitChip);
            // The limit chip is built either way but hidden when MatchLength says this limit is
            // not shown at the table.
            if (!Fenverel.Tournaments.MatchLength.ShowsTableLimit(c.View.Limit)) Kk.Show(limitChip, false);
            _right = right;
            _trickChip = trickChip;
            // The rules chip appears only when the table's options differ from the defaults.
            if (!c.View.Options.IsDefault)
            {
                right.Add(H.Gap(6));
                right.Add(RulesChip(c.View.Options));
            }
            top.Add(right);

            // One banner serves both the pass phase and the window phase. Refresh picks its title
            // and subtitle.
            _banner = H.Glass(16, KkColors.GlassDark, KkColors.WithAlpha(KkColors.Gold700, 0.6f));
            _banner.style.flexDirection = FlexDirection.Column;
            _banner.style.alignItems = Align.Center;
            H.Pad(_banner, 18, 6, 18, 7);
            _bannerTitle = H.Text("", 15, KkFont.BodyBold, KkColors.Gold300);
            _bannerSub = H.Text("", 11, KkFont.BodyMedium, KkColors.TextSecondary);
            _banner.Add(_bannerTitle);
            _banner.Add(_bannerSub);
            var bannerAt = H.CenterAt(146, _banner);
            _hud.Add(bannerAt);

            // The button's enabled state and its selected/required count are updated in Refresh.
            // Its centred host is what Refresh shows or hides.
            _confirm = new KkButton(H.T("bint.table.pass_confirm"), () => _c.ConfirmPass(),
                ButtonStyle.Primary, 190, 44, 22, 14, KkFont.BodyBold, Cue.UiTap);
            var confirmAt = H.CenterAt(206, _confirm);
            _hud.Add(confirmAt);

            _waiting = H.Glass(999);
            H.Pad(_waiting, 14, 6, 14, 7);
            _waitingText = H.Text(H.T("bint.table.waiting"), 12, KkFont.BodyBold, KkColors.TextPrimary);
            _waiting.Add(_waitingText);
            var waitingAt = H.CenterAt(214, _waiting);
            _hud.Add(waitingAt);

            // Window-phase actions: reveal queen, reveal ten, minus, and ready. The first three
            // sit in fixed-size backing boxes built by Backed, so Refresh can show or hide each
            // one on its own.
            _windowRow = H.Row();
            var pink = new Color(0.17f, 0.07f, 0.14f, 1);
            var deep = new Color(0.32f, 0.07f, 0.10f, 1);
            var revealQ = new KkButton(H.T("bint.table.reveal_queen"), () => _c.Reveal(Bc.QueenOfSpades), ButtonStyle.Ghost, 128, 44, 16, 12, KkFont.BodyBold, Cue.UiTap);
            var revealT = new KkButton(H.T("bint.table.reveal_ten"), () => _c.Reveal(Bc.TenOfDiamonds), ButtonStyle.Ghost, 128, 44, 16, 12, KkFont.BodyBold, Cue.UiTap);
            _minus = new KkButton(H.T("bint.table.ask_minus"), () => _c.Minus(), ButtonStyle.DangerOutline, 112, 44, 16, 12, KkFont.BodyBold, Cue.UiTap);
            _minus.Label.style.color = KkColors.CoralLight;
            _revealQueenBox = Backed(revealQ, pink, 128);
            _revealTenBox = Backed(revealT, pink, 128);
            _minusBox = Backed(_minus, deep, 112);
            _ready = new KkButton(H.T("bint.table.ready"), () => _c.Ready(), ButtonStyle.Primary, 112, 44, 22, 14, KkFont.BodyBold, Cue.UiTap);
            _windowRow.Add(_revealQueenBox);
            _windowRow.Add(H.Gap(8));
            _windowRow.Add(_revealTenBox);
            _windowRow.Add(H.Gap(8));
            _windowRow.Add(_minusBox);
            _windowRow.Add(H.Gap(8));
            _windowRow.Add(_ready);
            var windowAt = H.CenterAt(206, _windowRow);
            _hud.Add(windowAt);

            _sawaRow = H.Row();
            _sawa = new KkButton(H.T("bint.table.sawa"), () => _c.Sawa(), ButtonStyle.Primary, 128, 44, 22, 14, KkFont.BodyBold, Cue.UiTap);
            _sawaRow.Add(_sawa);
            var sawaAt = H.CenterAt(206, _sawaRow);
            _hud.Add(sawaAt);

            // Shown in Refresh only while the local seat is on auto. Resume hands control back
            // through the controller.
            _autoBar = H.Glass(999, KkColors.GlassDark, KkColors.WithAlpha(KkColors.StateWarning, 0.8f));
            H.Pad(_autoBar, 14, 3, 3, 3);
            _autoBar.Add(H.Text(H.T("bint.table.auto_text"), 12, KkFont.BodyBold, KkColors.TextPrimary));
            _autoBar.Add(H.Gap(10));
            _autoBar.Add(new KkButton(H.T("bint.table.resume"), () => _c.Resume(), ButtonStyle.Primary, 118, 44, 22, 12, KkFont.BodyBold, Cue.UiTap));
            _hud.Add(Kk.At(_autoBar, 466, 236));

            // Spectators get a leave button and a seat button. The seat button starts hidden, and
            // a schedule on it re-reads the seat offer every 1000 ms through RefreshWatchSeat.
            if (c.Spectator)
            {
                _hud.Add(WatchLeave());
                _watchSeat = WatchSeat();
                _hud.Add(_watchSeat);
                StageZones.Pin(_watchSeat, 362);
                Kk.Show(_watchSeat, false);
                _watchSeat.schedule.Execute(RefreshWatchSeat).Every(1000);
            }

            // Added last so open panels sit above the HUD, the pulse and the effect layers.
            _panels = Kk.Fill(Kk.Box("panels"));
            root.Add(_panels);

            StageZones.Attach(_hud);

            // Extends the input layer 600 above and below its parent, so touches in that extra
            // band still reach the board.
            _input.style.top = _input.style.bottom = -600;
            // These three subscriptions are removed in Dispose and must stay paired with it.
            _board.QueenTaken += OnQueen;
            _c.SawaCalled += OnSawa;
            _board.SpecialThrown += OnSpecial;
            // Runs once so the HUD matches the current view before the first external Refresh.
            Refresh();
        }

        void OnSawa(int seat, int tricks) => _sawaFx.Play(Name(seat), tricks);

        /// <summary>
        /// In right-to-left languages the place mark and the trophy title swap sides around the
        /// divider. minePart hands back the mark and the divider so a caller can hide both and keep
        /// only the trophy title. The number starts as "0" and is forced left-to-right so its
        /// digits keep that order in either language.
        /// </summary>
        static VisualElement LedgerButton(out Label mine, out VisualElement[] minePart)
        {
            var btn = H.Glass(999, new Color(0.17f, 0.07f, 0.14f, 0.92f), KkColors.Gold500, 1.5f);
            btn.style.minHeight = 44;
            H.Pad(btn, 12, 4, 14, 5);
            var trophy = H.Row();
            trophy.Add(KkUi.Icon("trophy", 16));
            trophy.Add(H.Gap(5));
            trophy.Add(H.Text(H.T("bint.table.ledger_button"), 13, KkFont.Title, KkColors.Gold300));
            var mark = H.Row();
            mine = H.Text("0", 14);
            mine.languageDirection = LanguageDirection.LTR;
            mark.Add(mine);
            mark.Add(H.Gap(4));
            mark.Add(H.Text(H.T("bint.table.my_place"), 11, KkFont.BodyMedium, KkColors.TextSecondary));
            var divider = Kk.Solid(KkColors.GlassStroke);
            divider.style.width = 1;
            divider.style.height = 18;
            divider.style.marginLeft = 9;
            divider.style.marginRight = 9;
            bool rtl = Fenverel.Core.Loc.Loc.IsRtl;
            btn.Add(rtl ? mark : trophy);
            btn.Add(divider);
            btn.Add(rtl ? trophy : mark);
            minePart = new VisualElement[] { mark, divider };
            return btn;
        }

        static VisualElement WatchBadge()
        {
            var b = H.Glass(999, KkColors.GlassDark, KkColors.Gold500);
            b.name = "spectator-badge";
            H.Pad(b, 10, 5, 12, 6);
            b.Add(KkUi.Icon("eye", 15));
            b.Add(H.Gap(5));
            b.Add(H.Text(H.T("spectate.badge"), 12, KkFont.BodyBold, KkColors.Gold300));
            return b;
        }

        /// <summary>
        /// Fixed-position leave button for spectators. A tap invokes the leave callback if one was
        /// supplied.
        /// </summary>
        VisualElement WatchLeave()
        {
            var b = Kk.Abs(Kk.Box("spectator-leave"), 684, 344, 150, 36);
            StageZones.Pin(b, 362);
            var frame = Kk.Solid(KkColors.GlassDark, 18, KkColors.StateDanger, 1.5f);
            Kk.Fill(frame);
            b.Add(frame);
            var row = H.Row();
            Kk.Fill(row);
            row.style.justifyContent = Justify.Center;
            row.Add(KkUi.Icon("logout", 15));
            row.Add(H.Gap(6));
            var label = H.Text(H.T("spectate.leave"), 13, KkFont.BodyBold, KkColors.TextPrimary);
            label.style.maxWidth = 112;
            label.style.height = 20;
            Kk.Fit(label, 8);
            row.Add(label);
            b.Add(row);
            Kk.Tap(b, () => _onLeave?.Invoke(), Cue.UiTap);
            return b;
        }

        /// <summary>
        /// Fixed-position seat button for spectators. RefreshWatchSeat swaps its label between
        /// taking a seat now and reserving the next one.
        /// </summary>
        VisualElement WatchSeat()
        {
            var b = Kk.Abs(Kk.Box("spectator-seat"), 684, 302, 150, 36);
            var frame = KkUi.Coral(18).Stroke(KkColors.Gold300, 1.5f);
            Kk.Fill(frame);
            b.Add(frame);
            var row = H.Row();
            Kk.Fill(row);
            row.style.justifyContent = Justify.Center;
            row.Add(KkUi.Icon("cards", 15));
            row.Add(H.Gap(6));
            _watchSeatLabel = H.Text(H.T("spectate.take_seat_hud"), 13, KkFont.BodyBold, KkColors.TextPrimary);
            _watchSeatLabel.style.maxWidth = 112;
            _watchSeatLabel.style.height = 20;
            Kk.Fit(_watchSeatLabel, 8);
            row.Add(_watchSeatLabel);
            b.Add(row);
            Kk.Tap(b, OnWatchSeat, Cue.Confirm);
            return b;
        }

        /// <summary>
        /// Runs every second for spectators and shows the button only while some offer exists.
        /// While picking, it stops once the offer is no longer Take or fewer than two seats are
        /// free, since a single free seat is taken directly in OnWatchSeat. Otherwise it re-shows
        /// the tags, so seats taken in the meantime lose theirs.
        /// </summary>
        void RefreshWatchSeat()
        {
            if (_watchSeat == null) return;
            var info = SpectatorSeats.Read(_c);
            Kk.Show(_watchSeat, info.Kind != SpectatorSeats.Offer.None);
            if (_watchSeatLabel != null)
                _watchSeatLabel.text = H.T(info.Kind == SpectatorSeats.Offer.Reserve
                    ? "spectate.reserve_next_hud" : "spectate.take_seat_hud");
            if (_picking && (info.Kind != SpectatorSeats.Offer.Take || info.FreeSeats.Count < 2))
                { StopPicking(); return; }
            if (_picking) ShowSeatTags(info);
        }

        /// <summary>
        /// Works from a fresh read of the offer. Reserve joins the room with no seat, and exactly
        /// one free seat is joined at once. Two or more start picking mode with tags over the free
        /// seats, and a second tap while picking cancels it. Nothing happens without an offer or a
        /// room id. The router is null when there is no app instance and is passed on as it is.
        /// </summary>
        void OnWatchSeat()
        {
            var info = SpectatorSeats.Read(_c);
            var roomId = info.RoomId;
            if (info.Kind == SpectatorSeats.Offer.None || roomId == null) return;
            var router = FenverelApp.Instance != null ? FenverelApp.Instance.Router : null;
            if (info.Kind == SpectatorSeats.Offer.Reserve)
                { Fenverel.Rooms.SpectateFlow.PlayIn(router, roomId, null); return; }
            if (info.FreeSeats.Count == 1)
                { Fenverel.Rooms.SpectateFlow.PlayIn(router, roomId, info.FreeSeats[0].ServerSeat); return; }
            if (_picking) { StopPicking(); return; }
            _picking = true;
            ShowSeatTags(info);
            KkToast.Show(_root, H.T("spectate.pick_seat"), 330);
        }

        /// <summary>
        /// Tags are built once per display seat on first need and reused afterwards. Tags for seats
        /// that are no longer free are hidden, not removed. The array is recreated if its length no
        /// longer matches the seat count.
        /// </summary>
        void ShowSeatTags(SpectatorSeats.Info info)
        {
            if (_seatHere == null || _seatHere.Length != _n) _seatHere = new VisualElement[_n];
            for (int s = 0; s < _n; s++)
            {
                var offer = info.FreeSeats.Find(f => f.DisplaySeat == s);
                if (offer == null)
                {
                    if (_seatHere[s] != null) Kk.Show(_seatHere[s], false);
                    continue;
                }
                if (_seatHere[s] == null)
                {
                    var at = BintLayout.Photo(_n, _c.RelOf(s));
                    // The tag is 80 wide and starts 40 left of the photo point, so it is centred
                    // under the photo, 4 below it.
                    var tag = Kk.Abs(Kk.Box("seat-here-" + s), at.x - 40, at.y + 4, 80, 26);
                    var frame = KkUi.Coral(13).Stroke(KkColors.Gold300, 1.5f);
                    Kk.Fill(frame);
                    tag.Add(frame);
                    var label = Kk.Text(H.T("spectate.seat_here"), 12, KkFont.BodyBold, KkColors.TextPrimary, TextAnchor.MiddleCenter);
                    Kk.Fill(label);
                    Kk.Fit(label, 7);
                    tag.Add(label);
                    StageZones.Pin(tag, at.y);
                    _seatLayer.Add(tag);
                    _seatHere[s] = tag;
                    // The copy is needed because the for-loop variable is shared by every lambda,
                    // and each tap must keep its own seat index.
                    int shown = s;
                    Kk.Tap(tag, () => TakeShownSeat(shown), Cue.Confirm);
                }
                Kk.Show(_seatHere[s], true);
            }
        }

        /// <summary>
        /// Re-reads the offers at tap time, because the seat may have been taken since the tags
        /// appeared. Picking ends in every case. If the seat or room is gone, a reject cue and a
        /// toast follow instead of joining.
        /// </summary>
        void TakeShownSeat(int seat)
        {
            var info = SpectatorSeats.Read(_c);
            var offer = info.FreeSeats.Find(f => f.DisplaySeat == seat);
            StopPicking();
            if (offer == null || info.RoomId == null)
            {
                Feedback.Play(Cue.RejectDescent);
                KkToast.Show(_root, H.T("spectate.seat_taken"), 330);
                return;
            }
            Fenverel.Rooms.SpectateFlow.PlayIn(
                FenverelApp.Instance != null ? FenverelApp.Instance.Router : null,
                info.RoomId, offer.ServerSeat);
        }

        /// <summary>
        /// Hides the tags without removing them, so ShowSeatTags can reuse them.
        /// </summary>
        void StopPicking()
        {
            _picking = false;
            if (_seatHere == null) return;
            foreach (var tag in _seatHere) if (tag != null) Kk.Show(tag, false);
        }

        /// <summary>
        /// Wraps a button in a solid rounded box 44 high and of the given width. flexShrink 0 keeps
        /// the box from being squeezed inside the row.
        /// </summary>
        static VisualElement Backed(KkButton button, Color fill, float width)
        {
            var box = Kk.Solid(fill, 16);
            box.style.width = width;
            box.style.height = 44;
            box.style.flexShrink = 0;
            box.Add(button);
            return box;
        }

        /// <summary>
        /// Converts a point from the input layer's local space into its parent's space. The z
        /// component is dropped. When the layer is detached, the raw local point is returned.
        /// </summary>
        Vector2 FramePoint(Vector3 local)
        {
            if (_input.parent == null) return local;
            return _input.ChangeCoordinatesTo(_input.parent, (Vector2)local);
        }

        /// <summary>
        /// Tracks a single pointer: the first down captures it, and downs from other pointers are
        /// ignored until that gesture ends. Move and up are forwarded only for the tracked pointer.
        /// Each position goes through FramePoint and then Stage.Unwarp before reaching the board.
        /// Cancel and loss of capture both reset tracking and send PointerCancel, so the board is
        /// not left waiting for an up.
        /// </summary>
        void WireInput()
        {
            _input.RegisterCallback<PointerDownEvent>(e =>
            {
                if (_pointer >= 0) return;
                _pointer = e.pointerId;
                _input.CapturePointer(e.pointerId);
                _board.PointerDown(Stage.Unwarp(FramePoint(e.localPosition)));
            });
            _input.RegisterCallback<PointerMoveEvent>(e =>
            {
                if (e.pointerId != _pointer) return;
                _board.PointerMove(Stage.Unwarp(FramePoint(e.localPosition)));
            });
            _input.RegisterCallback<PointerUpEvent>(e =>
            {
                if (e.pointerId != _pointer) return;
                // Tracking is cleared before capture is released, so the capture-out callback
                // finds no tracked pointer and does not send a cancel on top of the up.
                _pointer = -1;
                if (_input.HasPointerCapture(e.pointerId)) _input.ReleasePointer(e.pointerId);
                _board.PointerUp(Stage.Unwarp(FramePoint(e.localPosition)));
            });
            _input.RegisterCallback<PointerCancelEvent>(e =>
            {
                if (e.pointerId != _pointer) return;
                _pointer = -1;
                _board.PointerCancel();
            });
            _input.RegisterCallback<PointerCaptureOutEvent>(_ =>
            {
                if (_pointer < 0) return;
                _pointer = -1;
                _board.PointerCancel();
            });
        }

        /// <summary>
        /// Seats without a profile get a numbered label using seat + 1, so seat 2 shows as player
        /// 3.
        /// </summary>
        string Name(int seat)
        {
            var p = _c.ProfileOf(seat);
            return p == null ? H.T("bint.table.player_n", seat + 1) : p.DisplayName;
        }

        /// <summary>
        /// Any suit not listed, including clubs, falls through to the club name.
        /// </summary>
        static string SuitName(Suit s) => s switch
        {
            Suit.Spade => H.T("bint.suit.spade"), Suit.Heart => H.T("bint.suit.heart"),
            Suit.Diamond => H.T("bint.suit.diamond"), _ => H.T("bint.suit.club")
        };

        string DirTitle(PassDir d) => d switch
        {
            PassDir.Left => H.T("bint.table.pass_left"),
            PassDir.Right => H.T("bint.table.pass_right"),
            PassDir.Across => H.T("bint.table.pass_across"),
            _ => H.T("bint.table.pass_none")
        };

        /// <summary>
        /// Returns no hint outside the trick phase or while dealing. On the local turn without
        /// auto, it gives a lead hint when nothing is led yet. Otherwise it scans the hand for the
        /// led suit and gives the follow hint if a card is found, or the void hint if not. For any
        /// other turn, including the local seat on auto, it names whose turn it is and appends the
        /// led suit when there is one.
        /// </summary>
        string HintText(BintView v)
        {
            if (v.Phase != BintPhase.Play || _c.Dealing) return null;
            var led = v.LedSuit;
            if (v.Turn == _c.Me && !_c.IsAuto(_c.Me))
            {
                if (!led.HasValue) return H.T("bint.table.hint_lead");
                bool can = false;
                foreach (var id in v.Hand) if (Kc.Suit(id) == led.Value) { can = true; break; }
                return can ? H.T("bint.table.hint_follow", SuitName(led.Value))
                           : H.T("bint.table.hint_void", SuitName(led.Value));
            }
            string turn = H.T("bint.table.turn_of", Name(v.Turn));
            return led.HasValue ? turn + " · " + H.T("bint.table.led", SuitName(led.Value)) : turn;
        }

        /// <summary>
        /// Assigns only on change, so identical text is not re-set on every Refresh.
        /// </summary>
        static void SetNum(Label l, string text) { if (l.text != text) l.text = text; }

        /// <summary>
        /// Place is 1 plus the number of seats with a strictly lower total, so lower totals rank
        /// higher and ties share a place. Totals {5, 2, 5, 9} give places {2, 1, 2, 4}.
        /// </summary>
        static int[] Places(int[] totals)
        {
            var place = new int[totals.Length];
            for (int s = 0; s < totals.Length; s++)
            {
                place[s] = 1;
                for (int o = 0; o < totals.Length; o++) if (totals[o] < totals[s]) place[s]++;
            }
            return place;
        }

        /// <summary>
        /// Re-applies profiles and levels to the existing seat views with the same fallbacks the
        /// constructor uses. The bound also guards against a seat array shorter than the seat
        /// count.
        /// </summary>
        public void RefreshCast()
        {
            if (_seats == null) return;
            var cast = SeatCast.Seats(_n);
            for (int s = 0; s < _n && s < _seats.Length; s++)
            {
                var rel = _c.RelOf(s);
                var p = _c.ProfileOf(s) ?? cast[rel];
                _seats[s].SetProfile(p, p.Level ?? H.SeatLevel(rel));
            }
        }

        /// <summary>
        /// Returns the relative position of the seat on turn, or -1 when play is not under way, the
        /// turn index is out of range, or the turn belongs to relative position 0.
        /// </summary>
        public static int TurnArrowRel(BintController c)
        {
            var v = c.View;
            if (v.Phase != BintPhase.Play || c.Dealing || c.Picking) return -1;
            if (v.Turn < 0 || v.Turn >= c.Seats) return -1;
            int rel = c.RelOf(v.Turn);
            return rel == 0 ? -1 : rel;
        }

        /// <summary>
        /// No-op when the element's inline display already matches the request. The pop animation
        /// plays only on a change from hidden to shown.
        /// </summary>
        static void ShowPop(VisualElement e, bool on)
        {
            if ((e.style.display != DisplayStyle.None) == on) return;
            Kk.Show(e, on);
            if (on) H.Pop(e, 0, 0.9f, 0.14f);
        }

        public void Refresh()
        {
            var c = _c;
            var v = c.View;
            int me = c.Me;
            var places = Places(v.Totals);
            // Play counts as under way only in the trick phase, and never while dealing or while
            // the dealer is being picked.
            bool playing = v.Phase == BintPhase.Play && !c.Dealing && !c.Picking;

            // Only a seated player has a place to show. With no local seat, the ledger value is
            // left as it is.
            if (me >= 0) SetNum(_ledgerValue, H.Num(Places(v.Totals)[me]));
            SetNum(_roundValue, v.Fasl ? H.T("bint.table.fasl_round") : v.Round.ToString());
            H.Display(_trickChip, v.Phase == BintPhase.Play);
            // The trick number is capped at the hand size, so TrickNo 13 with HandSize 13 shows
            // "13 / 13" rather than "14 / 13".
            SetNum(_trickValue, System.Math.Min(v.TrickNo + 1, v.HandSize) + " / " + v.HandSize);

            for (int s = 0; s < _n; s++)
            {
                var e = _seats[s];
                e.SetCount(v.Counts[s]);
                e.SetDealer(v.Dealer == s && !c.Picking);
                e.SetStanding(places[s], v.Totals[s]);
                // In the trick phase the seat on turn is marked active unless the controller is
                // busy. In other phases the clock seat is marked instead. No seat is marked while
                // dealing or picking the dealer.
                bool clock = !c.Dealing && !c.Picking && (v.Phase == BintPhase.Play ? (!c.Busy && v.Turn == s) : c.ClockSeat == s);
                e.SetActive(clock);
                _badges[s].Set(v, s, c.IsAuto(s), c.IsAway(s));
                // Pile counters read 0 while dealing, whatever the board holds.
                _piles[s].Set(c.Dealing ? 0 : _board.PileCount(s));
            }
            int arrow = TurnArrowRel(c);
            ShowPop(_arrow, arrow > 0);
            if (arrow > 0) KkUi.Rotate(_arrowGlyph, BintLayout.TurnArrowAngle(_n, arrow));

            string hint = ShowHints ? HintText(v) : null;
            H.Display(_hint, hint != null);
            if (hint != null) H.SetText(_hintText, hint);

            bool passing = v.Phase == BintPhase.Pass && !c.Picking && !c.Dealing;
            bool window = v.Phase == BintPhase.Window && !c.Picking && !c.Dealing;
            bool banner = passing || window;
            H.Display(_banner, banner);
            if (passing)
            {
                H.SetText(_bannerTitle, DirTitle(v.Dir));
                // Once the pass is sent, the subtitle says so. Before that it shows the required
                // and selected counts, plus the target's name when PassTo is 0 or more.
                if (c.PassWaiting) H.SetText(_bannerSub, H.T("bint.table.pass_sent"));
                else
                {
                    int to = c.PassTo;
                    H.SetText(_bannerSub, H.T("bint.table.pass_pick", v.PassCount, c.PassSel.Count) + (to >= 0 ? " · " + H.T("bint.table.pass_to", Name(to)) : ""));
                }
            }
            else if (window)
            {
                H.SetText(_bannerTitle, v.Dir == PassDir.None ? H.T("bint.table.pass_none") : H.T("bint.table.window"));
                H.SetText(_bannerSub, c.CanDeclare ? H.T("bint.table.window_hint") : H.T("bint.table.waiting"));
            }

            // The confirm host shows only to a seated, non-auto player who has not sent yet. The
            // button is enabled only when the selection is ready.
            H.Display(_confirm.parent, passing && !c.Spectator && !c.PassWaiting && !c.IsAuto(me));
            _confirm.Enabled = c.PassReady;
            H.SetText(_confirm.Label, H.T("bint.table.pass_confirm") + " (" + c.PassSel.Count + "/" + v.PassCount + ")");
            H.Display(_waiting.parent, passing && c.PassWaiting);
            // Spectators always get the waiting subtitle in either phase, replacing whatever was
            // set above.
            if (c.Spectator && (passing || window)) H.SetText(_bannerSub, H.T("bint.table.waiting"));

            // The action row shows only while a declaration is possible, and each reveal button
            // shows only if that card can be revealed.
            bool winOpen = window && c.CanDeclare;
            H.Display(_windowRow.parent, winOpen);
            H.Display(_revealQueenBox, v.CanReveal(Bc.QueenOfSpades));
            H.Display(_revealTenBox, v.CanReveal(Bc.TenOfDiamonds));

            bool myTurn = playing && c.MyTurn && v.CanSawa && !c.IsAuto(me);
            H.Display(_sawaRow, myTurn);
            // Minus is enabled by the view's CanMinus, but its box is shown only when the table
            // options include Minus.
            _minus.Enabled = v.CanMinus;
            H.Display(_minusBox, v.Options.Minus);

            // The auto bar is never shown to spectators, or in the RoundOver and GameOver phases.
            bool auto = !c.Spectator && c.IsAuto(me) && v.Phase != BintPhase.RoundOver && v.Phase != BintPhase.GameOver;
            H.Display(_autoBar, auto && (HideAutoBar == null || !HideAutoBar()));

            // Any change in the counter counts as a new rejection. The confirm button shakes only
            // while passing with a selection that is not ready.
            if (c.RejectNonce != _rejectNonce)
            {
                _rejectNonce = c.RejectNonce;
                if (passing && !c.PassReady) KkMotion.Shake(_confirm, 6, 3, 0.36f);
            }

            Panels(v);
        }

        /// <summary>
        /// Opens each panel at most once per occasion: the dealer pick while picking and none is
        /// open, the round result in Fen when not busy for a new round with no result or fasl panel
        /// open, the game result once per GameEnd, and the received-cards toast once per round in
        /// the window phase. The markers reset when the phase moves on, so the next occurrence
        /// fires again.
        /// </summary>
        void Panels(BintView v)
        {
            var c = _c;
            if (c.Picking && _dealer == null)
            {
                // The dealer panel removes itself before the dealer is confirmed.
                _dealer = BintPanels.DealerPick(v, c.Cast, () => { Close(ref _dealer); c.ConfirmDealer(); });
                _panels.Add(_dealer);
            }
            if (v.Phase == BintPhase.RoundOver && !c.Busy && _resultRound != v.Round && _result == null && _fasl == null)
            { _resultRound = v.Round; OpenResult(v); }
            if (v.Phase != BintPhase.RoundOver && v.Phase != BintPhase.GameOver) _resultRound = -1;
            if (v.Phase == BintPhase.GameOver && !c.Busy && !_gameShown)
            { _gameShown = true; OpenGame(v); }
            if (v.Phase != BintPhase.GameOver) _gameShown = false;
            if (v.Round != _lastReceivedRound && v.Phase == BintPhase.Window && v.Received.Length > 0 && !c.Dealing)
            { _lastReceivedRound = v.Round; KkToast.Show(_root, H.T("bint.table.received", v.Received.Length), 318); }
        }

        internal void DevNext() => OnNext(_c.View);
        /// <summary>
        /// Takes the local seat's delta from the last round, or 0 when there is no record or no
        /// valid seat. A fasl cue wins if the round was a fasl round. Otherwise a delta of 0 or below
        /// plays the win cue, in line with Places ranking lower totals first.
        /// </summary>
        void OpenResult(BintView v)
        {
            var c = _c;
            int mine = v.Last != null && c.Me >= 0 && c.Me < v.Last.Seats.Length ? v.Last.Seats[c.Me].Delta : 0;
            bool fasl = false;
            if (v.Last != null) fasl = v.Last.Fasl;
            c.Sound(fasl ? Cue.BintFasl : mine <= 0 ? Cue.RoundWin : Cue.RoundLose);
            _result = BintPanels.RoundResult(v, c.Cast, BintTimings.NextRoundSeconds, () => OnNext(v), OpenLedger);
            _panels.Add(_result);
        }

        /// <summary>
        /// Closes the result panel. When some seats are fasl and the game does not end, a notice is
        /// shown and Next waits until it is dismissed. Otherwise Next runs at once.
        /// </summary>
        void OnNext(BintView v)
        {
            var c = _c;
            Close(ref _result);
            if (v.FaslSeats.Length > 0 && !v.GameEnds)
            {
                c.Sound(Cue.BintFasl);
                _fasl = BintPanels.FaslNotice(v, c.Cast, () => { Close(ref _fasl); c.Next(); });
                _panels.Add(_fasl);
                return;
            }
            c.Next();
        }

        /// <summary>
        /// Spectators always hear the win cue. The replay and leave buttons close the panel before
        /// calling back.
        /// </summary>
        void OpenGame(BintView v)
        {
            var c = _c;
            c.Sound(v.Winner == c.Me || c.Spectator ? Cue.MatchWin : Cue.MatchLose);
            _game = BintPanels.GameResult(v, c.Cast, RewardsOf?.Invoke(v),
                () => { Close(ref _game); _onAgain(); },
                () => { Close(ref _game); _onLeave(); },
                OpenLedger);
            _panels.Add(_game);
        }

        public void OpenLedger() => OpenLedger(BintLedger.Tab.Standing);

        /// <summary>
        /// Only one ledger can be open at a time, and opening it pauses the controller.
        /// </summary>
        internal void OpenLedger(BintLedger.Tab tab, int detailRound = -1, float scroll = -1)
        {
            if (_ledger != null) return;
            _ledger = BintPanels.Ledger(_c.View, _c.Cast, CloseLedger, tab, detailRound, scroll);
            _panels.Add(_ledger);
            _c.Paused = true;
        }

        /// <summary>
        /// Stays paused if the menu is still open.
        /// </summary>
        void CloseLedger()
        {
            Close(ref _ledger);
            _c.Paused = _menu != null;
        }

        /// <summary>
        /// Takes the field by reference so it is nulled. The open-state checks elsewhere rely on
        /// that null.
        /// </summary>
        static void Close(ref VisualElement e)
        {
            if (e == null) return;
            e.RemoveFromHierarchy();
            e = null;
        }

        internal void DevSpecial(int card, int seat) => OnSpecial(seat, card);

        /// <summary>
        /// Plays the effect at the trick slot of the thrower's relative position.
        /// </summary>
        void OnSpecial(int seat, int card)
        {
            _special.Play(card, BintLayout.TrickSlot(_n, _c.RelOf(seat)));
        }

        /// <summary>
        /// Any running pulse is stopped first so two never overlap. Opacity follows sin(t·π)·0.34
        /// over 0.7 s: 0 at the start, 0.34 at t = 0.5, and back to 0 at the end.
        /// </summary>
        void OnQueen(int winner)
        {
            _pulseTween.Stop();
            _pulseTween = Tween.Custom(_pulse, 0f, 1f, 0.7f, (e, t) =>
                e.style.opacity = Mathf.Sin(t * Mathf.PI) * 0.34f, Ease.Linear);
        }

        /// <summary>
        /// Opens at most one menu and pauses the controller. Tapping the scrim closes the menu.
        /// </summary>
        public void OpenMenu()
        {
            if (_menu != null) return;
            _c.Paused = true;
            _menu = Kk.Fill(Kk.Box("bint-menu"));

            var scrim = H.Scrim(new Color(0.043f, 0.012f, 0.027f, 0.5f), CloseMenu);
            _menu.Add(scrim);
            KkMotion.Opacity(scrim, 0, 1, 0.14f);

            // The sheet is stretched by Stage.Slack above and below, has no right border, and
            // slides in from 300 to the right.
            var sheet = Kk.Abs(Kk.Box("sheet"), 544, 0, 300, 390);
            sheet.style.top = -Stage.Slack;
            sheet.style.height = 390 + 2 * Stage.Slack;
            sheet.style.backgroundColor = KkColors.BgSurface;
            sheet.style.borderTopLeftRadius = sheet.style.borderBottomLeftRadius = 24;
            Kk.Border(sheet, KkColors.GlassStroke, 1);
            sheet.style.borderRightWidth = 0;
            H.Pad(sheet, 22, 20, 22, 20);
            sheet.style.flexDirection = FlexDirection.Column;
            sheet.pickingMode = PickingMode.Position;
            // Keeps pointer-downs on the sheet from bubbling up to the menu and the layers
            // beneath.
            sheet.RegisterCallback<PointerDownEvent>(e => e.StopPropagation());

            var head = H.Row();
            head.style.justifyContent = Justify.SpaceBetween;
            head.Add(new KkIconButton("settings", 16, CloseMenu, 36, 12, Cue.UiBack));
            head.Add(H.Text(H.T("bint.table.menu"), 24, KkFont.BodyBold, KkColors.TextPrimary));
            sheet.Add(head);
            sheet.Add(H.Gap(0, 16));

            // The host block is added only when the hook builds one.
            var host = TableHostHook.Build();
            if (host != null) { host.style.marginBottom = 10; sheet.Add(host); }

            sheet.Add(MenuButton(H.T("bint.table.menu_continue"), ButtonStyle.Primary, CloseMenu));
            sheet.Add(H.Gap(0, 10));
            // The menu closes first, so its pause is cleared before the ledger sets its own.
            sheet.Add(MenuButton(H.T("bint.table.menu_ledger"), ButtonStyle.Secondary, () => { CloseMenu(); OpenLedger(); }));
            sheet.Add(H.Gap(0, 10));
            sheet.Add(MenuButton(H.T("bint.table.menu_rules"), ButtonStyle.Secondary, () => { CloseMenu(); _onRules(); }));
            sheet.Add(H.Gap(0, 10));
            sheet.Add(MenuButton(H.T("bint.table.menu_leave"), ButtonStyle.DangerOutline, () => { CloseMenu(); _onLeave(); }));

            _menu.Add(sheet);
            KkMotion.Translate(sheet, new Vector2(300, 0), Vector2.zero, 0.24f);
            _panels.Add(_menu);
        }

        static VisualElement MenuButton(string text, ButtonStyle style, Action onTap)
            => new KkButton(text, onTap, style, 256, 46, 16, 14, KkFont.BodyBold, Cue.UiTap);

        void CloseMenu()
        {
            Close(ref _menu);
            _c.Paused = _ledger != null;
        }

        /// <summary>
        /// Always reports the back press as handled. It closes the menu first, then the ledger.
        /// While a dealer, result, fasl or game panel is open, the press is swallowed. Otherwise it
        /// opens the menu.
        /// </summary>
        public bool Back()
        {
            if (_menu != null) { CloseMenu(); return true; }
            if (_ledger != null) { CloseLedger(); return true; }
            if (_dealer != null || _result != null || _fasl != null || _game != null) return true;
            OpenMenu();
            return true;
        }

        /// <summary>
        /// Only the clock seat receives the remaining time; the others get 0. Clocks run only while
        /// the controller is not paused.
        /// </summary>
        public void Tick(float dt)
        {
            var c = _c;
            for (int s = 0; s < _n; s++)
                _seats[s].SetClock(s == c.ClockSeat ? c.ClockLeft : 0, c.ClockTotal, !c.Paused, false);
        }

        /// <summary>
        /// Removes the constructor's event subscriptions, stops the pulse and leaves the controller
        /// unpaused.
        /// </summary>
        public void Dispose()
        {
            _board.QueenTaken -= OnQueen;
            _c.SawaCalled -= OnSawa;
            _board.SpecialThrown -= OnSpecial;
            _pulseTween.Stop();
            _c.Paused = false;
        }
        /// <summary>
        /// Shows a custom-rules tag over a compact summary fitted to 130 wide. Tapping the chip
        /// opens the rules callback.
        /// </summary>
        VisualElement RulesChip(BintOptions rules)
        {
            var gold = KkColors.Gold500;
            var chip = H.Glass(12, KkColors.WithAlpha(gold, 0.16f), gold);
            chip.name = "bint-custom-rules";
            chip.style.flexDirection = FlexDirection.Column;
            chip.style.alignItems = Align.Center;
            chip.style.maxWidth = 150;
            H.Pad(chip, 10, 3, 10, 4);
            chip.Add(H.Text(BintRulesText.T("custom_tag"), 11, KkFont.Title, KkColors.Gold300));
            var summary = H.Text(BintRulesText.Compact(rules), 9, KkFont.BodyMedium, KkColors.TextSecondary);
            summary.style.maxWidth = 130;
            Kk.Fit(summary, 6);
            chip.Add(summary);
            Kk.Tap(chip, _onRules, Cue.UiTap);
            return chip;
        }
    }
}
