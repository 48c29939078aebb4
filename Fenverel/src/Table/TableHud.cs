/*
 * Builds the UI Toolkit overlay for one card table and keeps it in line with the controller's game
 * state. The constructor lays out every fixed element once, on three stacked layers: a pointer
 * interceptor at the bottom, the HUD above it and a panel layer on top. Refresh can then be called
 * any number of times to set visibility, text and positions. It uses remembered nonces, rounds and
 * tiers so that shakes, toasts, notices and panel effects fire once per change and are not
 * replayed. Tick runs every frame for the turn clocks, deal progress, the mirrored somersault card
 * and music ducking, and Dispose unhooks the event subscriptions made at construction.
 */
using System;
using System.Collections.Generic;
using Fenverel.App;
using Fenverel.Core.Audio;
using Fenverel.Core.Content;
using Fenverel.Core.UI;
using Fenverel.Domain;
using Fenverel.Domain.Pairs;
using Fenverel.Prayer;
using Fenverel.Rooms;
using PrimeTween;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Table
{
    /// <summary>
    /// Every readable surface of the table over the board, in UI Toolkit so the text stays
    /// crisp at any size: the two bars, the seat photo chips, the zone counters, the decision
    /// prompts, the scoring floaters, the round and match overlays, the floor.
    ///
    /// One instance is built per table; <see cref="Refresh"/> reconciles it with the play
    /// state. The short lived floaters (notices, plus-N) animate with PrimeTween.
    /// </summary>
    public sealed class TableHud
    {
        /// <summary>
        /// Source of the game state read on every Refresh and Tick, and the target of every button
        /// action and panel callback built here.
        /// </summary>
        private readonly TableController _c;
        private readonly TableBoard _board;
        private readonly VisualElement _root;
        /// <summary>
        /// Host callbacks, each used by a different surface. Leave is used by the spectator leave
        /// button and the table menu. Rules is used by the menu, and again and lobby by the match
        /// result panel.
        /// </summary>
        private readonly Action _onLeave;
        private readonly Action _onRules;
        private readonly Action _onAgain;
        private readonly Action _onLobby;

        // The board's pointer input: one interceptor spanning the table forwards a drag to
        // the board and a release ends it.
        private readonly VisualElement _input;
        /// <summary>
        /// Added to the root after the input interceptor and before _panels. UI Toolkit draws later
        /// siblings on top and gives them picking first, so panels cover the HUD and the HUD covers
        /// the drag surface.
        /// </summary>
        private readonly VisualElement _hud;
        private readonly VisualElement _panels;
        private readonly VisualElement _groupsChip;
        private readonly Label _groupsValue;
        private readonly VisualElement _barChip;
        private readonly Label _barValue;
        private readonly Label _scoreValue;
        private readonly Label _roundValue;
        private readonly VisualElement _shofohSlot;
        /// <summary>
        /// The tier the shofoh banner was last built for, where null means no banner. ShofohBanner
        /// rebuilds only when this differs from the requested tier.
        /// </summary>
        private HandTier? _shofohTier;
        /// <summary>
        /// One view per seat index, filled by BuildSeats in seat order. Index 0 is drawn as the
        /// local player only when not spectating.
        /// </summary>
        private SeatView[] _seats;
        private readonly VisualElement _seatLayer;
        private readonly Label _stockCount;
        private readonly VisualElement _stockHolder;
        private readonly VisualElement _fromHolder;
        private readonly VisualElement _stockPill;
        private readonly VisualElement _fromPill;
        private readonly Label _fromText;
        private readonly VisualElement _draw;
        private readonly VisualElement _take;
        private readonly VisualElement _arrow;
        private readonly VisualElement _arrowGlyph;
        private readonly VisualElement _counter;
        private readonly VisualElement _counterPill;
        private readonly Label _counterBar;
        private readonly Label _counterValue;
        private readonly VisualElement _counterDot;
        private readonly VisualElement _counterErr;
        private readonly VisualElement _takenTag;
        private readonly Label _takenText;
        private readonly VisualElement _handBtn;
        private readonly VisualElement _hint;
        private readonly Label _hintText;
        private readonly VisualElement _nozool;
        private readonly KkBox _nozoolCoral;
        private const float NozoolDim = 0.6f;  // the lay-down button's opacity while locked
        private readonly VisualElement _sort;
        private readonly VisualElement _quick;
        private const float NozoolX = 712f;  // the lay-down button column
        private readonly VisualElement _autoBar;
        private readonly Label _autoText;
        private readonly VisualElement _autoResume;
        private readonly VisualElement _notice;
        private readonly VisualElement _dealPill;
        private readonly KashoBar _kashoBar;
        private readonly Label _dealCount;
        private readonly Label _dealText;
        private readonly VisualElement _floaters;

        // The round's own overlays, built on entry and faded out on exit.
        private DealerPickOverlay _dealerPick;
        private HandCallOverlay _call;
        private FinishChoicePanel _finish;
        private GreedPanel _greed;
        private RoundResultPanel _result;
        private LedgerPanel _ledger;
        private GuidePanel _guide;
        private PlusFiftyOverlay _plusFifty;
        private TableMenu _menu;
        private FloorPanel _floor;
        private MatchResultPanel _match;
        /// <summary>
        /// Set once MatchOverOverride has claimed the match-over screen. It is never cleared, so
        /// later refreshes neither ask the override again nor build the match panel.
        /// </summary>
        private bool _matchHandled;

        // The top bar's right group; modes insert their chips and buttons at its start.
        private VisualElement _rightGroup;

        // When set and it returns true, the match-over screen is handled elsewhere and the
        // HUD shows no match result panel.
        public Func<FenverelState, bool> MatchOverOverride;

        // Spectator state: an eye badge in the top bar, the leave and take-a-seat buttons.
        // All null on ordinary seats.
        private readonly VisualElement _watchBadge;
        private readonly VisualElement _watchLeave;
        private readonly VisualElement _watchSeat;    // take a seat / reserve for next round
        /// <summary>
        /// Kept so RefreshWatchSeat can switch the text between taking a seat now and reserving one
        /// for the next round.
        /// </summary>
        private Label _watchSeatLabel;
        /// <summary>
        /// Indexed by display seat, built lazily by ShowSeatTags and only hidden, never removed, by
        /// StopPicking.
        /// </summary>
        private VisualElement[] _seatHere;            // per cast seat "take this one" tags
        private bool _picking;                        // a multi-seat free says which one

        /// <summary>
        /// Last reject and refused-return counters seen on the controller. A different value on the
        /// next Refresh triggers exactly one shake or one toast, and the field then catches up.
        /// </summary>
        private int _rejectNonce;
        private int _returnRefusedNonce;
        /// <summary>
        /// The looping breathe tween on the hand button. It runs even while the button is hidden,
        /// which is why Dispose stops it.
        /// </summary>
        private Tween _handBreath;
        private readonly int _seatCount;
        private readonly Func<FenverelState, MatchRewards> _rewardsOf;

        // When set and true, the auto-play bar stays hidden; evaluated per refresh.
        public Func<bool> HideAutoBar;

        // Dev switch: with more than one free seat, the seat tags show without a tap.
        public static bool DevAutoPick;

        // Where the counter and the hand button part when both show.
        private const float SplitX = 500f;
        private const float SplitGap = 6f;
        /// <summary>
        /// Null until SplitRow first runs, so the first call always applies one of the two layouts.
        /// </summary>
        private bool? _split;
        /// <summary>
        /// Raised by CallFx for endings that GameCues.IsHand accepts and consumed by ResultFx. This
        /// makes the hand win or lose cue play once per called hand.
        /// </summary>
        private bool _handCalled;
        /// <summary>
        /// The HUD-side copy of the board's somersaulting card. _somImage is its first child, and
        /// _somCard and _somFace remember which sprite is loaded so it is swapped only on change.
        /// </summary>
        private VisualElement _som;
        private VisualElement _somImage;
        private bool _somFace;
        /// <summary>
        /// Deal progress state for Tick. It holds the seconds since the deal began and the last
        /// hand-size step shown, and both reset to zero whenever no deal is running.
        /// </summary>
        private float _dealElapsed;
        private int _dealRound;
        /// <summary>
        /// Seconds until the music returns to full level. Tick pins this at 2.5 while a call is on
        /// screen or the round is over, then counts it down.
        /// </summary>
        private float _musicDucked;

        /// <summary>
        /// The returned alpha is Faint's alpha for figmaAlpha times NozoolDim, divided back by
        /// NozoolDim. The locked button is drawn at NozoolDim opacity, so on screen the division
        /// cancels and the stroke shows Faint's alpha for the scaled value. With 0.30, Faint
        /// receives 0.18, and its alpha is multiplied by 1 / 0.6 here.
        /// </summary>
        private static Color DimGlass(float figmaAlpha)
        {
            return new Color(1f, 1f, 1f, KkColors.Faint(figmaAlpha * NozoolDim).a / NozoolDim);
        }

        /// <summary>
        /// True while the floor panel exists. Back closes this before anything else.
        /// </summary>
        public bool FloorOpen => _floor != null;

        public VisualElement PanelLayer => _panels;

        /// <summary>
        /// These start at -1 or at full volume to mean nothing has been seen yet, so the first real
        /// nonce, round or card id always counts as a change. _pointer at -1 means no drag is
        /// tracked.
        /// </summary>
        private int _callNonce = -1;
        private int _resultRound = -1;
        private int _noticeNonce = -1;
        private int _lastPhaseKey = -1;
        private int _pointer = -1;
        private int _somCard = -1;
        private float _duck = 1f;
        private int _dealTextFor = -1;

        /// <summary>
        /// The order of the root.Add calls decides stacking. The constructor ends with Refresh so
        /// the first frame already matches the state. When rewardsOf is null, the match panel
        /// receives null rewards.
        /// </summary>
        public TableHud(TableController c, TableBoard board, VisualElement root,
            Action onLeave, Action onRules, Action onAgain, Action onLobby,
            Func<FenverelState, MatchRewards> rewardsOf = null)
        {
            _rewardsOf = rewardsOf;
            _c = c;
            _board = board;
            _root = root;
            _onLeave = onLeave;
            _onRules = onRules;
            _onAgain = onAgain;
            _onLobby = onLobby;
            // Fixed from the config at construction. The seat views, floaters and seat tags all
            // size to this count and are never rebuilt for another.
            _seatCount = c.Game.Config.SeatCount;

            // The interceptor fills the root and reaches 600 beyond its top and bottom, so presses
            // in that band are still handed to the board.
            _input = Kk.Fill(Kk.Box("input"));
            _input.style.top = _input.style.bottom = -600f;
            _input.pickingMode = PickingMode.Position;
            root.Add(_input);
            WireInput();

            _hud = Kk.Fill(Kk.Box("hud"));
            root.Add(_hud);
            StageZones.Attach(_hud);

            _panels = Kk.Fill(Kk.Box("panels"));
            root.Add(_panels);

            _seatLayer = Kk.Fill(Kk.Box("seats"));
            _hud.Add(_seatLayer);
            BuildSeats();

            // top bar: settings, chat and the groups chip at the left; the bar, score,
            // round and menu at the right.
            VisualElement topBar = Kk.Abs(Kk.Box("top-bar"), 44, 8, 756, 40);
            topBar.style.flexDirection = FlexDirection.Row;
            topBar.style.justifyContent = Justify.SpaceBetween;
            topBar.style.alignItems = Align.Center;
            _hud.Add(topBar);

            VisualElement left = H.Row();
            KkIconButton settings = H.Plate(new KkIconButton("settings", 20, () => OpenMenu()));
            left.Add(settings);
            left.Add(H.Gap(8));
            KkIconButton chat = H.Plate(new KkIconButton("chat", 20, () =>
                TableSocialHook.Current?.OpenChat()));
            chat.name = "table-chat";
            left.Add(chat);
            left.Add(H.Gap(8));
            // The mic button is optional and gated by the remote content flag tableMic, with true
            // passed as its fallback.
            if (RemoteContent.Flag("tableMic", true))
            {
                KkIconButton mic = H.Plate(new KkIconButton("mic", 20, () =>
                    TableSocialHook.Current?.OpenVoice()));
                mic.name = "table-voice";
                left.Add(mic);
                left.Add(H.Gap(8));
            }

            _groupsChip = Chip("0", H.T("game.groups_total"), out _groupsValue);
            left.Add(_groupsChip);
            // Spectators get an eye badge in the left group. Its text depends on whether the
            // controller marks this viewer as a waiter.
            if (c.Spectator)
            {
                _watchBadge = WatchBadge(_c.Waiter);
                left.Add(_watchBadge);
            }
            topBar.Add(left);

            // The shofoh slot: a flex-grow shelf between the left and right groups, so the
            // banner centres against the whole bar.
            _shofohSlot = H.Row();
            _shofohSlot.style.flexGrow = 1;
            _shofohSlot.style.justifyContent = Justify.Center;
            _shofohSlot.style.alignSelf = Align.FlexStart;
            topBar.Add(_shofohSlot);
            // The same slot is handed to PrayerReminder. ShofohBanner's Clear empties the whole
            // slot whenever the tier changes, including anything placed there through this
            // reference.
            PrayerReminder.Slot = _shofohSlot;

            VisualElement right = H.Row();
            _rightGroup = right;
            _barChip = Chip("85", H.T("game.bar_label"), out _barValue);
            right.Add(_barChip);
            right.Add(H.Gap(8));
            // The label reads as the team total in team games and as the player's own place
            // otherwise. Refresh fills the matching value format.
            VisualElement score = Chip("0", H.T(c.Teams != null ? "pairs.my_team" : "game.my_place"),
                out _scoreValue);
            Kk.Tap(score, () => _c.OpenLedger(), Cue.PanelOpen);       // match standings
            right.Add(score);
            right.Add(H.Gap(8));
            // A spectator has no standing of its own, so the score chip and the gap that follows
            // it are hidden. The gap is found as the next sibling in the right group.
            if (c.Spectator)
            {
                Kk.Show(score, false);
                Kk.Show(score.parent[score.parent.IndexOf(score) + 1], false);
            }

            // The round and score texts are placeholders that the closing Refresh overwrites from
            // the config and the state.
            right.Add(Chip("1 / 5", H.T("game.round"), out _roundValue));
            right.Add(H.Gap(8));
            right.Add(H.Plate(new KkIconButton("menu", 20, () => OpenMenu())));
            topBar.Add(right);

            // stock chip and the "from" chip over the piles
            _stockPill = H.Glass(999, null, null);
            H.Pad(_stockPill, 6, 1, 6, 1);
            _stockCount = H.Text("0", 10, KkFont.Title, KkColors.TextPrimary);
            _stockPill.Add(_stockCount);
            // A fixed 56-wide holder centres the stock pill over the pile whatever the digit
            // count. Refresh moves it up when the hand is in layers style.
            VisualElement stockHolder = _stockHolder = Kk.Abs(Kk.Box(), 380, 205, 56, 16);
            stockHolder.style.flexDirection = FlexDirection.Row;
            stockHolder.style.justifyContent = Justify.Center;
            stockHolder.Add(_stockPill);
            _hud.Add(stockHolder);

            _fromPill = H.Glass(999, null, null);
            H.Pad(_fromPill, 7, 0, 7, 1);
            _fromText = H.Text("", 10, KkFont.Title, KkColors.TextPrimary);
            _fromPill.Add(_fromText);
            VisualElement fromHolder = _fromHolder = Kk.At(Kk.Box(), 444, 198);
            fromHolder.style.flexDirection = FlexDirection.Row;
            fromHolder.Add(_fromPill);
            _hud.Add(fromHolder);

            // the draw and take pills
            _draw = SolidPill(H.T("game.draw_btn"), () => _c.DrawStock());
            Kk.At(_draw, 362, 226); _hud.Add(_draw);

            _take = TakePill(H.T("game.take_btn"), () => _c.TakeDiscard());
            Kk.At(_take, 438, 226); _hud.Add(_take);

            // the arrow points at whose turn this is
            _arrow = KkUi.Coral(16);
            Kk.Abs(_arrow, 494, 152, 32, 32);
            _arrowGlyph = new ArrowGlyph();
            Kk.Fill(_arrowGlyph);
            _arrow.Add(_arrowGlyph);
            _hud.Add(_arrow);

            // the selection counter
            _counter = H.CenterAt(222, null);
            VisualElement counterRow = H.Row();
            // A round error badge shown only while the controller reports the selection as
            // rejected.
            _counterErr = Kk.Solid(KkColors.GlassDark, 15, KkColors.GlassStroke, 1);
            _counterErr.style.width = _counterErr.style.height = 30;
            _counterErr.style.alignItems = Align.Center;
            _counterErr.style.justifyContent = Justify.Center;
            _counterErr.Add(KkUi.Icon("volume", 16));
            counterRow.Add(_counterErr);
            counterRow.Add(H.Gap(8));
            _counterPill = H.Glass(999, KkColors.GlassDark, KkColors.GlassStroke, 1.5f);
            H.Pad(_counterPill, 14, 5, 14, 6);
            _counterBar = H.Text("", 11, KkFont.BodyMedium, KkColors.TextSecondary);
            _counterPill.Add(_counterBar);
            _counterPill.Add(H.Gap(8));
            _counterValue = H.Text("0", 20, KkFont.BodyBold, KkColors.TextPrimary);
            _counterPill.Add(_counterValue);
            _counterPill.Add(H.Gap(8));
            _counterPill.Add(H.Text(H.T("game.selection_total"), 13, KkFont.BodySemiBold, KkColors.TextPrimary));
            _counterPill.Add(H.Gap(8));
            _counterDot = Kk.Solid(KkColors.GlassStroke, 4);
            _counterDot.style.width = _counterDot.style.height = 8;
            _counterPill.Add(_counterDot);
            counterRow.Add(_counterPill);
            _counter.Add(counterRow);
            _hud.Add(_counter);

            // who a taken card came from
            VisualElement taken = H.Capsule(KkColors.Coral, null, 1);
            taken.style.flexDirection = FlexDirection.Row;
            H.Pad(taken, 7, 1, 7, 2);
            _takenText = H.Text("", 10, KkFont.BodyMedium, KkColors.TextPrimary);
            taken.Add(_takenText);
            _takenTag = H.CenterAt(261, taken);
            _hud.Add(_takenTag);

            // the hand button: coral with a gold stroke, breathing while shown
            VisualElement hand = Kk.Box("hand-btn");
            hand.style.height = 38;
            hand.style.flexDirection = FlexDirection.Row;
            hand.style.alignItems = Align.Center;
            H.Pad(hand, 26, 0, 26, 0);
            KkBox shape = KkUi.Coral(19).Stroke(KkColors.Gold300, 2);
            Kk.Fill(shape);
            hand.Add(shape);
            hand.Add(H.Text(H.T("game.hand_btn"), 17, KkFont.BodyBold, KkColors.TextPrimary));
            Kk.Tap(hand, () => _c.DeclareHand(), Cue.BintReveal);
            _handBtn = H.CenterAt(220, hand); _hud.Add(_handBtn);
            // The breathe loop starts at once and keeps running whether or not the button is
            // shown. Dispose stops it.
            _handBreath = H.Loop(hand, KkMotion.Breathe(hand, 0.06f, 1.2f));

            // the hint banner
            VisualElement hintPill = H.Glass(999, null, null);
            H.Pad(hintPill, 12, 2, 12, 3);
            _hintText = H.Text("", 12, KkFont.BodyMedium, KkColors.TextSecondary);
            hintPill.Add(_hintText);
            _hint = H.CenterAt(264, hintPill);
            _hud.Add(_hint);

            // the lay-down button: dimmed while locked, coral once it may be used
            _nozool = Kk.Abs(Kk.Box("nozool"), NozoolX, 288, 88, 40);
            VisualElement nozoolDim = Kk.Solid(new Color(0.06f, 0.02f, 0.045f, 0.80f), 16,
                DimGlass(0.30f));                                           // the locked look
            Kk.Fill(nozoolDim);
            _nozool.Add(nozoolDim);
            _nozoolCoral = KkUi.Coral(16).Stroke(KkColors.Gold300, 2);          // the free look
            Kk.Fill(_nozoolCoral);
            _nozool.Add(_nozoolCoral);
            Label nozoolCap = Kk.Text(H.T("game.descend"), 16, KkFont.BodyBold, KkColors.TextPrimary, TextAnchor.MiddleCenter);
            Kk.Fill(nozoolCap);
            _nozool.Add(nozoolCap);
            // The tap is wired whatever the lit state. Refresh shakes the button whenever the
            // controller's RejectNonce changes.
            Kk.Tap(_nozool, () => _c.LayDown(), Cue.Place);
            _hud.Add(_nozool);

            // Spectators never lay down, so the lay-down button is hidden. They get a leave
            // button, and only non-waiters also get the seat button.
            if (c.Spectator)
            {
                Kk.Show(_nozool, false);
                _watchLeave = WatchLeave();
                _hud.Add(_watchLeave);
                if (!c.Waiter)
                {
                    _watchSeat = WatchSeat();
                    _hud.Add(_watchSeat);
                    StageZones.Pin(_watchSeat, 362);
                    Kk.Show(_watchSeat, false);
                    // The seat button polls SpectatorSeats once a second on its own scheduler,
                    // separately from Refresh. It stays hidden until that poll finds an offer.
                    _watchSeat.schedule.Execute(RefreshWatchSeat).Every(1000);
                }
            }

            // the sort toggle
            _sort = H.Plate(new KkIconButton("sort", 20, () =>
            {
                _c.ToggleSort();
                Feedback.Play(Cue.UiTap);
            }));
            Kk.At(_sort, NozoolX, 336);
            _hud.Add(_sort);

            // the quick-chat trigger
            _quick = H.Plate(new KkIconButton("chat", 20, () =>
                TableSocialHook.Current?.OpenQuick()));
            _quick.name = "quick-chat";
            Kk.At(_quick, 760, 336);
            _hud.Add(_quick);
            // Sorting and quick chat act on a hand of one's own, so a spectator sees neither.
            if (c.Spectator)
            {
                Kk.Show(_sort, false); Kk.Show(_quick, false);
            }

            // the auto bar
            VisualElement auto = H.Glass(999, KkColors.GlassDark, KkColors.Coral, 1.5f);
            H.Pad(auto, 6, 4, 14, 4);
            // While a resume is pending, Refresh hides this pill and swaps the text, so a second
            // request is not offered.
            _autoResume = CoralPill(H.T("game.auto_resume"), () => _c.ResumeControl());
            auto.Add(_autoResume);
            auto.Add(H.Gap(10));
            _autoText = H.Text("", 12, KkFont.BodySemiBold, KkColors.TextPrimary);
            auto.Add(_autoText);
            _autoBar = H.CenterAt(246, auto);
            _hud.Add(_autoBar);

            // the notice lane
            _notice = H.CenterAt(206, null);
            _hud.Add(_notice);

            // deal progress
            VisualElement deal = H.Glass(999, null, null);
            H.Pad(deal, 14, 5, 14, 6);
            _dealCount = H.Text("", 14, KkFont.BodySemiBold, KkColors.Gold300);
            deal.Add(_dealCount);
            deal.Add(H.Gap(8));
            _dealText = H.Text("", 13, KkFont.BodySemiBold, KkColors.TextPrimary);
            deal.Add(_dealText);
            _dealPill = H.CenterAt(236, deal);
            _hud.Add(_dealPill);

            // the Kasho banner
            _kashoBar = new(_c);
            _hud.Add(_kashoBar.Root);

            // Added last in the HUD, so scoring floaters and the somersault copy draw above every
            // other HUD element.
            _floaters = Kk.Fill(Kk.Box("floaters"));
            _hud.Add(_floaters);

            // These subscriptions keep this instance reachable from the board and the controller
            // until Dispose removes them.
            board.MeldTapped += OpenFloor;
            _c.Moved += OnMoved;
            HudWarmup.Run(_hud, c.Game);
            Refresh();
        }

        /// <summary>
        /// Undoes the two subscriptions made in the constructor and stops the breathe loop. The
        /// elements themselves stay in the root.
        /// </summary>
        public void Dispose()
        {
            _c.Moved -= OnMoved;
            _board.MeldTapped -= OpenFloor;
            _handBreath.Stop();
        }

        /// <summary>The input interceptor's coordinates: local -> its parent's frame.</summary>
        private Vector2 FramePoint(Vector3 local)
        {
            // Before the interceptor is attached there is no parent frame, so the local point is
            // returned unchanged.
            if (_input.parent == null) return local;
            return _input.ChangeCoordinatesTo(_input.parent, local);
        }

        /// <summary>
        /// Tracks one pointer at a time. The first press claims _pointer and captures it, and
        /// events from any other pointer id are ignored until that one ends. Every position is
        /// moved into the parent's frame and passed through Stage.Unwarp before the board receives
        /// it.
        /// </summary>
        private void WireInput()
        {
            _input.RegisterCallback<PointerDownEvent>(e =>
            {
                // A second finger pressing while one drag is live is dropped, not started as a new
                // drag.
                if (_pointer >= 0) return;
                _pointer = e.pointerId;
                _input.CapturePointer(_pointer);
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
                // _pointer is cleared before the capture is released. The PointerCaptureOutEvent
                // raised by that release then finds no tracked pointer and does not cancel the
                // drag that just ended normally.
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
            // Capture lost any other way, such as another element taking the pointer, cancels the
            // board's drag and frees the slot.
            _input.RegisterCallback<PointerCaptureOutEvent>(e =>
            {
                if (_pointer < 0) return;          // our own release unwinding quietly
                _pointer = -1;
                _board.PointerCancel();
            });
        }

        /// <summary>A mode adds a chip at the start of the top bar's right group.</summary>
        public void AddMatchChip(string value, string label)
        {
            // An empty value adds nothing. The value label is discarded, so a chip added this way
            // cannot be updated later.
            if (_rightGroup == null || string.IsNullOrEmpty(value)) return;
            VisualElement c = Chip(value, label, out _);
            c.name = "match-chip";
            // The gap is inserted at index 0 first and the chip then goes in front of it. The chip
            // leads and its gap follows, ahead of everything already in the group.
            _rightGroup.Insert(0, H.Gap(8));
            _rightGroup.Insert(0, c);
        }

        /// <summary>Adds one mode button at the start of the top bar's right group; each later
        /// one goes before the earlier ones.</summary>
        public void AddTopButton(VisualElement button)
        {
            if (_rightGroup == null || button == null) return;
            _rightGroup.Insert(0, H.Gap(8));
            _rightGroup.Insert(0, button);
        }

        /// <summary>
        /// The value label is forced left to right so that values like "2 / 5" or "120 · #2" keep
        /// their order inside right-to-left text. It is handed back through out so Refresh can
        /// update it with SetNumber.
        /// </summary>
        internal static VisualElement Chip(string value, string label, out Label valueLabel, Color? accent = null)
        {
            VisualElement chip = H.Glass(999, KkColors.GlassDark, accent ?? KkColors.GlassStroke, 1);
            H.Pad(chip, 12, 6, 12, 7);
            valueLabel = H.Text(value, 14, KkFont.BodySemiBold, KkColors.Gold300);
            valueLabel.languageDirection = LanguageDirection.LTR;
            chip.Add(valueLabel);
            chip.Add(H.Gap(6));
            chip.Add(H.Text(label, 12, KkFont.BodyMedium, KkColors.TextSecondary));
            return chip;
        }

        private static VisualElement WatchBadge(bool waiter)
        {
            VisualElement badge = H.Glass(999, KkColors.GlassDark, KkColors.Gold500, 1);
            badge.name = "spectator-badge";
            H.Pad(badge, 10, 5, 12, 6);
            badge.Add(KkUi.Icon("eye", 15));
            badge.Add(H.Gap(5));
            badge.Add(H.Text(H.T(waiter ? "r28turn.waiter.pill" : "spectate.badge"), 12, KkFont.BodySemiBold, KkColors.Gold300));
            return badge;
        }

        private VisualElement WatchLeave()
        {
            VisualElement button = Kk.Abs(Kk.Box("spectator-leave"), 684, 344, 150, 36);
            VisualElement back = Kk.Solid(KkColors.GlassDark, 18, KkColors.StateDanger, 1.5f);
            Kk.Fill(back);
            button.Add(back);
            VisualElement row = H.Row();
            Kk.Fill(row);
            row.style.justifyContent = Justify.Center;
            row.Add(KkUi.Icon("logout", 15));
            row.Add(H.Gap(6));
            Label text = H.Text(H.T("spectate.leave"), 13, KkFont.BodySemiBold, KkColors.TextPrimary);
            Kk.Fit(text, 8);
            row.Add(text);
            button.Add(row);
            Kk.Tap(button, () => _onLeave?.Invoke(), Cue.Place);
            return button;
        }

        private VisualElement WatchSeat()
        {
            // Positioned 42 above the leave button in the same column and width.
            VisualElement button = Kk.Abs(Kk.Box("spectator-seat"), 684, 302, 150, 36);
            KkBox back = KkUi.Coral(18).Stroke(KkColors.Gold300, 1.5f);
            Kk.Fill(back);
            button.Add(back);
            VisualElement row = H.Row();
            Kk.Fill(row);
            row.style.justifyContent = Justify.Center;
            row.Add(KkUi.Icon("cards", 15));
            row.Add(H.Gap(6));
            _watchSeatLabel = H.Text(H.T("spectate.take_seat_hud"), 13, KkFont.BodySemiBold, KkColors.TextPrimary);
            Kk.Fit(_watchSeatLabel, 8);
            row.Add(_watchSeatLabel);
            button.Add(row);
            Kk.Tap(button, OnWatchSeat, Cue.BintReveal);
            return button;
        }

        /// <summary>
        /// Runs on the once-a-second poll. It hides the button when there is no offer, switches
        /// between take and reserve text, and may start pick mode on its own under DevAutoPick.
        /// Pick mode ends as soon as the offer is no longer Take or fewer than two seats are free.
        /// Otherwise the tags are redrawn, so a seat that filled since the last poll loses its tag.
        /// </summary>
        private void RefreshWatchSeat()
        {
            if (_watchSeat == null) return;
            SpectatorSeats.Info info = SpectatorSeats.Read(_c);
            Kk.Show(_watchSeat, info.Kind != SpectatorSeats.Offer.None);
            if (_watchSeatLabel != null)
            {
                _watchSeatLabel.text = H.T(info.Kind == SpectatorSeats.Offer.Reserve
                    ? "spectate.reserve_next_hud" : "spectate.take_seat_hud");
            }
            if (DevAutoPick && !_picking && info.Kind == SpectatorSeats.Offer.Take && info.FreeSeats.Count > 1)
                _picking = true;
            if (_picking && (info.Kind != SpectatorSeats.Offer.Take || info.FreeSeats.Count < 2))
            {
                StopPicking();
                return;
            }
            if (_picking) ShowSeatTags(info);
        }

        /// <summary>
        /// Seat choice is resolved at tap time. A reservation plays in with no server seat, and a
        /// single free seat is taken directly. With several free seats, the tap toggles pick mode:
        /// for free display seats 1 and 3, the first tap shows two tags and a toast, and the next
        /// tap hides them.
        /// </summary>
        private void OnWatchSeat()
        {
            SpectatorSeats.Info info = SpectatorSeats.Read(_c);
            string room = info.RoomId;
            if (info.Kind == SpectatorSeats.Offer.None || room == null) return;
            if (info.Kind == SpectatorSeats.Offer.Reserve)
            {
                SpectateFlow.PlayIn(FenverelApp.Instance.Router, room, null);
                return;
            }
            if (info.FreeSeats.Count == 1)
            {
                SpectateFlow.PlayIn(FenverelApp.Instance.Router, room, info.FreeSeats[0].ServerSeat);
                return;
            }
            if (_picking)
            {
                StopPicking();
                return;
            }
            _picking = true;
            ShowSeatTags(info);
            KkToast.Show(_root, H.T("spectate.pick_seat"), 330);
        }

        /// <summary>
        /// Tags are made lazily, one per seat view, and afterwards only toggled. Each tag is 80
        /// wide, centred on the seat photo and placed 4 below its centre. The array is reallocated
        /// when absent or sized differently from _seats.
        /// </summary>
        private void ShowSeatTags(SpectatorSeats.Info info)
        {
            if (_seats == null) return;
            if (_seatHere == null || _seatHere.Length != _seats.Length)
                _seatHere = new VisualElement[_seats.Length];
            for (int s = 0; s < _seats.Length; s++)
            {
                // A per-iteration copy is needed because the tap lambda below captures it. The
                // shared for variable would leave every tag pointing at the final index.
                int display = s;
                if (info.FreeSeats.Find(f => f.DisplaySeat == display) == null)
                {
                    if (_seatHere[s] != null) Kk.Show(_seatHere[s], false);
                    continue;
                }
                if (_seatHere[s] == null)
                {
                    Vector2 photo = _seats[s].PhotoCentre;
                    VisualElement tag = Kk.Abs(Kk.Box("seat-here-" + s), photo.x - 40, photo.y + 4, 80, 26);
                    KkBox back = KkUi.Coral(13).Stroke(KkColors.Gold300, 1.5f);
                    Kk.Fill(back);
                    tag.Add(back);
                    Label text = Kk.Text(H.T("spectate.seat_here"), 12, KkFont.BodySemiBold, KkColors.TextPrimary, TextAnchor.MiddleCenter);
                    Kk.Fill(text);
                    Kk.Fit(text, 7);
                    tag.Add(text);
                    StageZones.Pin(tag, photo.y);
                    _seatLayer.Add(tag);
                    _seatHere[s] = tag;
                    Kk.Tap(tag, () => TakeShownSeat(display), Cue.BintReveal);
                }
                Kk.Show(_seatHere[s], true);
            }
        }

        private void TakeShownSeat(int display)
        {
            // The free list is read again at tap time because the tag may be up to a second old.
            // If that seat has gone, the player hears the error cue and sees a toast, and nothing
            // is joined.
            SpectatorSeats.Info info = SpectatorSeats.Read(_c);
            SpectatorSeats.Free free = info.FreeSeats.Find(f => f.DisplaySeat == display);
            // Pick mode ends before the join attempt whether or not it succeeds, so the tags never
            // outlive the tap.
            StopPicking();
            if (free == null || info.RoomId == null)
            {
                Feedback.Play(Cue.InvalidInput);
                KkToast.Show(_root, H.T("spectate.seat_taken"), 330);
                return;
            }
            SpectateFlow.PlayIn(FenverelApp.Instance.Router, info.RoomId, free.ServerSeat);
        }

        private void StopPicking()
        {
            _picking = false;
            if (_seatHere == null) return;
            foreach (VisualElement tag in _seatHere)
            {
                if (tag != null) Kk.Show(tag, false);
            }
        }

        private static VisualElement SolidPill(string label, Action onTap)
        {
            VisualElement pill = H.Capsule(KkColors.CardFace, KkColors.Gold700, 1.5f);
            pill.style.flexDirection = FlexDirection.Row;
            H.Pad(pill, 16, 4, 16, 5);
            pill.Add(H.Text(label, 13, KkFont.BodyBold, KkColors.TextInverse));
            Kk.Tap(pill, onTap, Cue.Place);
            return pill;
        }

        /// <summary>
        /// Built the same way as SolidPill except for the fill, which is PlayPalette.Take rather
        /// than the card face colour.
        /// </summary>
        private static VisualElement TakePill(string label, Action onTap)
        {
            VisualElement pill = H.Capsule(PlayPalette.Take, KkColors.Gold700, 1.5f);
            pill.style.flexDirection = FlexDirection.Row;
            H.Pad(pill, 16, 4, 16, 5);
            pill.Add(H.Text(label, 13, KkFont.BodyBold, KkColors.TextInverse));
            Kk.Tap(pill, onTap, Cue.Place);
            return pill;
        }

        /// <summary>
        /// Unlike the capsules, the coral shape here is a filling child layer behind the label.
        /// </summary>
        private static VisualElement CoralPill(string label, Action onTap)
        {
            VisualElement pill = Kk.Box();
            pill.style.flexDirection = FlexDirection.Row;
            H.Pad(pill, 18, 7, 18, 8);
            KkBox back = KkUi.Coral(999);
            Kk.Fill(back);
            pill.Add(back);
            pill.Add(H.Text(label, 13, KkFont.BodySemiBold, KkColors.TextPrimary));
            Kk.Tap(pill, onTap, Cue.Place);
            return pill;
        }

        /// <summary>
        /// Seat 0 is flagged as the local player only for a seated viewer. A seat's level comes
        /// from its profile, or is derived from the bot level when the profile has none. In team
        /// games every seat gets its team decoration, but the partner highlight goes only to the
        /// seat PartnerOf(0) names, and only when not spectating.
        /// </summary>
        private void BuildSeats()
        {
            SeatProfile[] cast = SeatCast.Seats(_seatCount);
            Vector2[] origins = SeatCast.Origins(_seatCount);
            _seats = new SeatView[_seatCount];
            for (int i = 0; i < _seatCount; i++)
            {
                SeatView seat = new SeatView(i, cast[i], cast[i].Level ?? H.SeatLevel(i, _c.BotLevel),
                    SeatCast.TitleSide(_seatCount, i), i == 0 && !_c.Spectator);
                Kk.At(seat, origins[i].x, origins[i].y);
                // The pin is given the y of the seat's photo centre, the same coordinate used
                // later for that seat's floaters and tags.
                StageZones.Pin(seat, origins[i].y + SeatCast.PhotoCentre.y);
                TeamLayout teams = _c.Teams;
                if (teams != null)
                {
                    TeamLook.DecorateSeat(seat, teams.TeamOf(i),
                        !_c.Spectator && i != 0 && teams.PartnerOf(0) == i);
                }
                _seatLayer.Add(seat);
                _seats[i] = seat;
            }
        }

        /// <summary>
        /// Updates profiles and levels in place without rebuilding the views. It then marks the
        /// controller dirty.
        /// </summary>
        public void RefreshCast()
        {
            if (_seats == null) return;
            SeatProfile[] cast = SeatCast.Seats(_seatCount);
            for (int i = 0; i < _seats.Length && i < cast.Length; i++)
                _seats[i].SetProfile(cast[i], cast[i].Level ?? H.SeatLevel(i, _c.BotLevel));
            _c.Dirty = true;
        }

        /// <summary>
        /// Acts only when the visibility actually changes, and pops the element in only when it
        /// turns on. Calling this every refresh therefore does not replay the animation on an
        /// element that is already visible.
        /// </summary>
        private static void Show(VisualElement e, bool on)
        {
            if ((e.style.display != DisplayStyle.None) == on) return;
            Kk.Show(e, on);
            if (on) H.Pop(e, 0f, 0.9f, 0.14f);
        }

        /// <summary>
        /// Reconciles every HUD surface with the current state and then delegates overlays to
        /// Panels. It can be called repeatedly, because every visual effect is tied to a change in
        /// a nonce or a value.
        /// </summary>
        public void Refresh()
        {
            TableController c = _c;
            FenverelState g = c.Game;
            int seatCount = g.Config.SeatCount;
            SeatProfile[] cast = SeatCast.Seats(seatCount);
            // Play controls count only outside a deal and only in the Draw or Play phases. Every
            // later flag builds on this one.
            bool playing = !c.Dealing && (g.Phase == TurnPhase.Draw || g.Phase == TurnPhase.Act);
            // It is the local turn only for a seated, non-auto player whose seat 0 is current.
            // drawing and acting then split that turn by phase.
            bool myTurn = playing && g.CurrentSeat == 0 && !c.AutoPlay && !c.Spectator;
            bool drawing = myTurn && g.Phase == TurnPhase.Draw;
            bool acting = myTurn && g.Phase == TurnPhase.Act;
            // A seat still throwing takes precedence over the current seat. The highlight and
            // arrow then stay on the thrower until its throw settles.
            int active = c.ThrowingSeat ?? g.CurrentSeat;
            // Layers style lifts the middle-lane elements. For example, the draw pill sits at 206
            // instead of 226, and the hint sits at 208 instead of 264.
            bool layers = c.HandStyle == HandStyle.Layers;
            IReadOnlyList<int> places = g.Places;
            bool shofoh = g.ShofohSeat.HasValue && playing;

            bool groups = c.Groups.Count > 0 && !c.Dealing && !shofoh && !c.Spectator;
            H.Display(_groupsChip, groups);
            SetNumber(_groupsValue, c.GroupsValue.ToString());
            H.BorderColor(_groupsChip, c.GroupsReady ? PlayPalette.Ready : KkColors.GlassStroke, c.GroupsReady ? 1.5f : 1f);

            H.Display(_barChip, !shofoh);
            // The chip shows the bar for seat 0 and turns gold once any rival has a positive
            // descent value. In a team game, a partner with 50 down leaves it plain, while an
            // opponent with any value down turns it gold.
            SetNumber(_barValue, g.DescentBarFor(0).ToString());
            bool rivalDown = false;
            for (int s = 0; s < g.DescentValues.Count; s++)
            {
                if (g.DescentValues[s] > 0 && (!g.Config.Teams || !g.SameTeam(s, 0))) rivalDown = true;
            }
            H.BorderColor(_barChip, rivalDown ? KkColors.Gold300 : KkColors.GlassStroke, 1f);

            // Places appear only from round 2 on, or once round 1 is over. Before that, a solo
            // player sees "—", and a team shows its total without a "#place" suffix.
            bool ranked = g.Round > 1 || g.Phase == TurnPhase.RoundOver || g.Phase == TurnPhase.MatchOver;
            if (c.Teams != null)
            {
                int team = c.Teams.TeamOf(0);
                int total = TeamScoring.Totals(c.Teams, g.Totals)[team];
                int place = ranked ? TeamScoring.LivePlaces(c.Teams, g.Totals)[team] : 0;
                // A ranked team reads as, for example, "120 · #2", and the place part is dropped
                // while the place is still 0.
                SetNumber(_scoreValue, place > 0 ? total + " · #" + place : total.ToString());
            }
            else
            {
                int place = ranked ? places[0] : 0;
                SetNumber(_scoreValue, place > 0 ? place.ToString() : "—");
            }
            SetNumber(_roundValue, g.Round + " / " + g.Config.Rounds);
            ShofohBanner(shofoh ? g.RequiredHandTier : (HandTier?)null);

            for (int s = 0; s < seatCount; s++)
            {
                SeatView seat = _seats[s];
                seat.SetCount(g.Hands[s].Count);
                seat.SetActive(playing && active == s);
                seat.SetDescent(g.Descended[s] ? g.DescentValues[s] : (int?)null, g.Descended[s] && g.DescentLocked[s]);
                // The local seat's own chip shows no standing, since the score chip covers it. A
                // spectator sees standings on every seat.
                if (s != 0 || c.Spectator) seat.SetStanding(places[s], g.Totals[s]);
                seat.SetDealer(c.Dealing && g.Dealer == s);
            }

            H.SetText(_stockCount, g.Stock.Count.ToString());
            // The from pill needs a known source seat and a non-empty discard. A locked discard
            // shows the settle tag in place of the seat name.
            bool from = g.DiscardFromSeat >= 0 && g.Discard.Count > 0;
            H.Display(_fromPill, from);
            if (from)
            {
                H.SetText(_fromText, g.DiscardLocked
                    ? H.T("game.settle_tag")
                    : H.T("game.from_seat", cast[g.DiscardFromSeat].DisplayName));
            }
            H.Top(_stockHolder, layers ? 186 : 205);
            H.Top(_fromHolder, layers ? 186 : 198);
            Show(_draw, drawing);
            H.Top(_draw, layers ? 206 : 226);
            Show(_take, drawing && c.CanTake);
            H.Top(_take, layers ? 206 : 226);

            // The arrow only points away from the local seat. When seat 0 is active it is hidden
            // and not re-aimed.
            bool aim = playing && active != 0;
            Show(_arrow, aim);
            if (aim) AimArrow(active, seatCount);

            bool counting = c.Selected.Count > 0 && acting;
            H.Display(_counter, counting);
            H.Top(_counter, layers ? 204 : 222);
            if (counting) UpdateCounter(g);

            // The taken tag rides with the counter. It appears only while cards are selected and a
            // taken discard is pending from a known seat.
            bool taken = counting && g.PendingTake.HasValue && g.DiscardFromSeat >= 0;
            H.Display(_takenTag, taken);
            H.Top(_takenTag, layers ? 226 : 261);
            if (taken) H.SetText(_takenText, H.T("game.from_seat", cast[g.DiscardFromSeat].DisplayName));

            bool hand = acting && c.HandButtonShown;
            Show(_handBtn, hand);
            H.Top(_handBtn, layers ? 204 : 220);
            // The counter and the hand button share the row only when both show. SplitRow then
            // pushes them apart.
            SplitRow(counting && hand);

            // The && operators bind before ||, so the hint shows when drawing, or when acting with
            // nothing selected. In layers style it never shows while drawing, and shows while
            // acting only when there is no hand plan.
            bool hint = c.PlayAids && !shofoh && (drawing || acting && c.Selected.Count == 0)
                && !(layers && c.HandPlan != null && acting) && !(layers && drawing);
            H.Display(_hint, hint);
            H.Top(_hint, layers ? 208 : 264);
            if (hint) H.SetText(_hintText, HintText(g, cast, drawing));

            // With play aids on, the button lights from the real CanLayDown check. Without aids it
            // follows LayDownLit, so the hint of legality is not given away.
            bool lit = g.CurrentSeat == 0 && g.Phase == TurnPhase.Act && !c.AutoPlay && !c.Spectator
                && (c.PlayAids ? c.CanLayDown : c.LayDownLit);
            H.Opacity(_nozool, lit ? 1f : NozoolDim);
            H.Opacity(_nozoolCoral, lit ? 1f : 0f);
            if (c.RejectNonce != _rejectNonce)
            {
                _rejectNonce = c.RejectNonce;
                KkMotion.Shake(_nozool, 6f, 3, 0.36f);
            }

            bool autoOn = c.AutoPlay && !c.Dealing && (HideAutoBar == null || !HideAutoBar());
            H.Display(_autoBar, autoOn);
            H.Top(_autoBar, layers ? 208 : 246);
            if (autoOn)
            {
                H.SetText(_autoText, H.T(c.ResumePending ? "game.auto_pending" : "game.auto_on"));
                H.Display(_autoResume, !c.ResumePending);
            }
            if (c.ReturnRefusedNonce != _returnRefusedNonce)
            {
                _returnRefusedNonce = c.ReturnRefusedNonce;
                KkToast.Show(_root, H.T("join.return_closed"), 330);
            }

            bool kasho = c.Notice != null && c.Notice.Kind == TableNoticeKind.Kasho;
            // A notice is taken only once per nonce, and during a deal only a Kasho notice is
            // taken. A non-Kasho notice arriving mid-deal keeps its nonce unrecorded, so it still
            // shows once the deal ends if it is still current.
            if (c.Notice != null && c.NoticeNonce != _noticeNonce && (!c.Dealing || kasho))
            {
                _noticeNonce = c.NoticeNonce;
                if (Shown(c.Notice.Kind)) ShowNotice(c.Notice, cast);
            }
            // Outside Kasho, the deal keeps the notice lane empty so the deal pill has the space.
            if (c.Dealing && !kasho) _notice.Clear();
            _kashoBar.Refresh();
            H.Display(_dealPill, c.Dealing);
            // When the Kasho banner is up during a deal, the deal pill drops from 236 to 250.
            H.Top(_dealPill, kasho && c.Dealing ? 250 : 236);
            Panels(g, cast);
        }

        /// <summary>
        /// Changes layout only on a state change. When split, the counter's right inset is 350 and
        /// it aligns to its end, while the hand button starts at SplitX + SplitGap = 506 and aligns
        /// to its start.
        /// </summary>
        private void SplitRow(bool split)
        {
            if (_split == split) return;
            _split = split;
            _counter.style.right = split ? 350f : 0f;
            _counter.style.justifyContent = split ? Justify.FlexEnd : Justify.Center;
            _handBtn.style.left = split ? SplitX + SplitGap : 0f;
            _handBtn.style.justifyContent = split ? Justify.FlexStart : Justify.Center;
        }

        /// <summary>
        /// Remaining and Settle notices are kept out of the lane. Every other kind is shown.
        /// </summary>
        public static bool Shown(TableNoticeKind kind)
        {
            return kind != TableNoticeKind.Remaining && kind != TableNoticeKind.Settle;
        }

        /// <summary>
        /// Does nothing when the text is unchanged. It pops only when it replaces an earlier
        /// non-empty text, so a label that starts empty fills quietly.
        /// </summary>
        private static void SetNumber(Label l, string text)
        {
            if (l.text == text) return;
            bool had = !string.IsNullOrEmpty(l.text);
            l.text = text;
            if (had) H.Pop(l, 0f, 1.25f, 0.24f);
        }

        /// <summary>
        /// Rebuilds only on a tier change. Plain, Color and any other tier each pick their own rules
        /// key, Plain also has its own title, and null just empties the slot.
        /// </summary>
        private void ShofohBanner(HandTier? tier)
        {
            if (tier == _shofohTier) return;
            _shofohTier = tier;
            _shofohSlot.Clear();
            if (!tier.HasValue) return;
            string rules = tier == HandTier.Plain ? "game.shofoh_rules"
                : tier == HandTier.Color ? "game.shofoh_rules_lon" : "game.shofoh_rules_zat";
            string title = tier == HandTier.Plain ? "game.shofoh_banner_plain" : "game.shofoh_banner";
            VisualElement banner = H.Glass(14, KkColors.GlassDark, KkColors.Gold500, 1.5f);
            H.Pad(banner, 10, 1, 10, 2);
            banner.style.alignSelf = Align.FlexStart;
            banner.style.marginTop = -4;
            VisualElement text = H.Column(Align.FlexEnd);
            text.Add(H.Text(H.T(title), 12, KkFont.BodySemiBold, KkColors.Gold300));
            text.Add(H.Text(H.T(rules), 10, KkFont.BodyMedium, KkColors.TextSecondary));
            text.style.maxWidth = 360;
            text.style.flexShrink = 1;
            banner.Add(text);
            banner.Add(H.Gap(8));
            banner.Add(KkUi.Icon("lock", 16));
            _shofohSlot.Add(banner);
            H.Pop(banner, 0f, 0.8f, 0.24f);
        }

        /// <summary>
        /// Up to four seats use fixed angles: seat 1 gets 0°, seat 2 gets -90°, and any other seat
        /// 180°. With more seats, the angle is Atan2 of the vector from the arrow's centre at 510,
        /// 168 to the seat's photo centre, converted to degrees. A vector under one unit long gives
        /// 0.
        /// </summary>
        private void AimArrow(int seat, int seatCount)
        {
            float angle;
            if (seatCount <= 4)
            {
                angle = seat == 1 ? 0f : seat == 2 ? -90f : 180f;
            }
            else
            {
                Vector2 d = SeatCast.Origins(seatCount)[seat] + SeatCast.PhotoCentre - new Vector2(510f, 168f);
                angle = d.sqrMagnitude < 1f ? 0f : Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg;
            }
            KkUi.Rotate(_arrowGlyph, angle);
        }

        private static string HintText(FenverelState g, SeatProfile[] cast, bool draw)
        {
            // A null name picks the plain draw hint. drawn is true while acting if the player has
            // not descended and has no pending take.
            string from = g.DiscardFromSeat >= 0 ? cast[g.DiscardFromSeat].DisplayName : null;
            bool drawn = !draw && !g.Descended[0] && !g.PendingTake.HasValue;
            // Checks run in order of precedence: a due settle throw, then a locked discard while
            // drawing, then the draw hints, then the two acting hints.
            if (g.SettleThrowDue) return H.T("game.hint_settle");
            if (draw && g.DiscardLocked) return H.T("game.hint_draw_settled");
            if (draw) return from == null ? H.T("game.hint_draw") : H.T("game.hint_draw_from", from);
            return drawn ? H.T("game.hint_act_drawn") : H.T("game.hint_act");
        }

        /// <summary>
        /// Red refusal takes precedence over the ready tint, and the ready tint needs play aids.
        /// The bar text is hidden once the local seat has descended.
        /// </summary>
        private void UpdateCounter(FenverelState g)
        {
            bool ready = _c.PlayAids && _c.SelectionReady;
            bool rejected = _c.Rejected;
            Color? tint = rejected ? PlayPalette.Refused : ready ? PlayPalette.Ready : (Color?)null;
            H.Display(_counterErr, rejected);
            H.BorderColor(_counterPill, tint ?? KkColors.GlassStroke, 1.5f);
            H.Display(_counterBar, !g.Descended[0]);
            H.SetText(_counterBar, H.T("game.bar", g.DescentBarFor(0)));
            string value = _c.SelectionValue.ToString();
            if (_counterValue.text != value)
            {
                // When the shown text is a number and the label is visible, the value counts up
                // over 0.25 s. For example, 40 rises to 65. Otherwise the new value is set at
                // once.
                if (long.TryParse(_counterValue.text, out long shown) && _counterValue.style.display != DisplayStyle.None)
                    KkMotion.CountUp(_counterValue, shown, _c.SelectionValue, 0.25f, x => x.ToString(), 0f);
                else
                    _counterValue.text = value;
            }
            H.TextColor(_counterValue, tint ?? KkColors.TextPrimary);
            H.Background(_counterDot, tint ?? KkColors.GlassStroke);
        }

        private void ShowNotice(TableNotice n, SeatProfile[] cast)
        {
            _notice.Clear();
            // The seat is clamped into the cast, so an out-of-range seat names the nearest end
            // seat and cannot throw.
            SeatProfile who = cast[Mathf.Clamp(n.Seat, 0, cast.Length - 1)];
            string name = who.DisplayName;
            string gender = who.G;
            string text;
            // Each kind picks a text key with the seat's gender suffix. The default branch covers
            // Remaining, where Points 1 picks one-left and anything else picks two-left.
            switch (n.Kind)
            {
                case TableNoticeKind.Take:
                    text = H.T("game.notice_take_" + gender, name, H.CardName(n.Card));
                    break;
                case TableNoticeKind.Descent:
                    text = H.T("game.notice_descent_" + gender, name, n.Points);
                    break;
                case TableNoticeKind.HandDescent:
                    text = H.T("game.notice_hand_descent_" + gender, name);
                    break;
                case TableNoticeKind.Settle:
                    text = H.T("game.notice_settle_" + gender, name);
                    break;
                case TableNoticeKind.Kasho:
                    text = H.T("game.notice_kasho_" + gender, name);
                    break;
                default:
                    text = H.T(n.Points == 1 ? "game.notice_one_left_" + gender : "game.notice_two_left_" + gender, name);
                    break;
            }
            // Descents are edged in the ready colour, Remaining in coral, and everything else in
            // gold.
            Color edge = n.Kind == TableNoticeKind.Descent || n.Kind == TableNoticeKind.HandDescent
                ? PlayPalette.Ready
                : n.Kind == TableNoticeKind.Remaining ? KkColors.Coral : KkColors.Gold300;
            VisualElement pill = H.Glass(14, new Color(0.086f, 0.027f, 0.059f, 0.96f), edge, 1.5f);
            H.Pad(pill, 12, 6, 12, 6);
            // In row-reverse the first child sits at the main start on the right. The card face
            // added first therefore ends up to the right of the text.
            pill.style.flexDirection = FlexDirection.RowReverse;
            if (n.Card >= 0 && n.Kind == TableNoticeKind.Take)
            {
                pill.Add(H.CardFace(n.Card, 32, false));
                pill.Add(H.Gap(8));
            }
            Label label = Kk.Text(text, 14, KkFont.BodyBold, KkColors.TextPrimary, TextAnchor.MiddleCenter, true);
            label.style.maxWidth = 360;
            pill.Add(label);
            _notice.Add(pill);
            Feedback.Play(Cue.Notice);
            // The pill pops in, holds 2.2 s, fades over 0.22 s and then removes itself. Tracking
            // it with TableTweens is left to that class.
            Sequence seq = Sequence.Create()
                .Group(H.Pop(pill, 0f, 0.82f, 0.24f))
                .ChainDelay(2.2f)
                .Chain(Tween.Custom(pill, 1f, 0f, 0.22f, (e, v) => e.style.opacity = v));
            TableTweens.Track(seq.OnComplete(pill, e => e.RemoveFromHierarchy()));
        }

        /// <summary>
        /// Only the events carried by the new state produce floaters. Penalty and greed amounts
        /// show as "+N" in the danger colour over the charged seat, and a descent lock shows its
        /// text over the locked seat.
        /// </summary>
        private void OnMoved(FenverelState before, FenverelState next)
        {
            SeatProfile[] cast = SeatCast.Seats(next.Config.SeatCount);
            foreach (FenverelEvent e in next.Events)
            {
                if (e is PenaltyChargedEvent penalty)
                    Floater(penalty.Seat, "+" + penalty.Amount, KkColors.StateDanger);
                else if (e is GreedChargedEvent greed)
                    Floater(greed.Target, "+" + greed.Amount, KkColors.StateDanger);
                else if (e is DescentLockedEvent locked)
                    Floater(locked.Seat, H.T("game.descent_locked", cast[locked.Seat].DisplayName), KkColors.StateLocked);
            }
        }

        /// <summary>
        /// Out-of-range seats are ignored. A 160 by 30 holder is centred on the seat's photo, with
        /// the top 20 above it. It rises 34 over 1.4 s while the pill pops, then fades over 0.3 s
        /// and removes itself.
        /// </summary>
        private void Floater(int seat, string text, Color color)
        {
            if (seat < 0 || seat >= _seats.Length) return;
            Vector2 at = SeatCast.Origins(_seatCount)[seat] + SeatCast.PhotoCentre;
            VisualElement pill = H.Capsule(KkColors.WithAlpha(KkColors.BgDeep, 0.85f), color, 1.5f);
            pill.style.flexDirection = FlexDirection.Row;
            H.Pad(pill, 8, 2, 8, 3);
            pill.Add(H.Text(text, 14, KkFont.BodyBold, color));
            VisualElement holder = Kk.Abs(Kk.Box(), at.x - 80, at.y - 20, 160, 30);
            holder.style.flexDirection = FlexDirection.Row;
            holder.style.justifyContent = Justify.Center;
            holder.Add(pill);
            _floaters.Add(holder);
            Sequence seq = Sequence.Create()
                .Group(H.Pop(pill, 0f, 0.5f, 0.24f))
                .Group(KkMotion.Translate(holder, Vector2.zero, new Vector2(0f, -34f), 1.4f, 0f, Ease.OutCubic))
                .Chain(Tween.Custom(holder, 1f, 0f, 0.3f, (e, v) => e.style.opacity = v));
            TableTweens.Track(seq.OnComplete(holder, e => e.RemoveFromHierarchy()));
        }

        /// <summary>
        /// Each overlay follows the same rule: create it when its condition turns true, and close
        /// it when the condition turns false. The field being null or set is the record of which
        /// state was last applied. The order of the blocks matters, because later additions stack
        /// higher, and the menu is brought to the front after all of them.
        /// </summary>
        private void Panels(FenverelState g, SeatProfile[] cast)
        {
            TableController c = _c;
            bool pick = c.DealerPick && g.DealerCards.Count > 0;
            if (pick && _dealerPick == null)
            {
                _dealerPick = new DealerPickOverlay(c);
                _panels.Add(_dealerPick.Root);
            }
            else if (!pick && _dealerPick != null)
            {
                // The dealer pick is removed instantly rather than faded, so the board is clear
                // the moment play begins.
                Close(ref _dealerPick, _dealerPick.Root, true);
            }
            _dealerPick?.Refresh();

            bool plus = c.PendingDiscard.HasValue;
            if (plus && _plusFifty == null)
            {
                _plusFifty = new PlusFiftyOverlay(c);
                _panels.Add(_plusFifty.Root);
            }
            else if (!plus && _plusFifty != null)
            {
                Close(ref _plusFifty, _plusFifty.Root);
            }

            // A call overlay is built once per AnnounceNonce. A new call replaces an open one
            // instantly, so two overlays never overlap. The local seat counts as the caller only
            // when seated.
            if (c.Announcing.HasValue && c.AnnounceShown && c.AnnounceNonce != _callNonce)
            {
                _callNonce = c.AnnounceNonce;
                if (_call != null) Close(ref _call, _call.Root, true);
                _call = new HandCallOverlay(g, c.Announcing.Value,
                    !c.Spectator && CallerOf(g, c.Announcing.Value) == 0);
                _panels.Add(_call.Root);
                CallFx(c.Announcing.Value, g);
            }
            else if (!c.Announcing.HasValue && _call != null)
            {
                Close(ref _call, _call.Root);
            }

            bool finish = c.DeclareShown;
            if (finish && _finish == null)
            {
                _finish = new FinishChoicePanel(c);
                _panels.Add(_finish.Root);
            }
            else if (!finish && _finish != null)
            {
                Close(ref _finish, _finish.Root);
            }

            // The greed panel is only for a seated, non-auto local player whose seat is current in
            // the Greed phase.
            bool greed = !c.Spectator && c.EndShown && !c.AutoPlay && g.Phase == TurnPhase.Greed && g.CurrentSeat == 0;
            if (greed && _greed == null)
            {
                _greed = new GreedPanel(c);
                _panels.Add(_greed.Root);
            }
            else if (!greed && _greed != null)
            {
                Close(ref _greed, _greed.Root);
            }

            bool result = c.EndShown && g.Phase == TurnPhase.RoundOver;
            // A new round number rebuilds the panel even when one is open. Each round's result
            // plays its effects once.
            if (result && (_result == null || _resultRound != g.Round))
            {
                if (_result != null) Close(ref _result, _result.Root, true);
                _resultRound = g.Round;
                _result = new RoundResultPanel(c);
                _panels.Add(_result.Root);
                ResultFx(g);
            }
            else if (!result && _result != null)
            {
                Close(ref _result, _result.Root);
            }

            // The ledger and the guide close while paused and come back on resume, because their
            // conditions re-evaluate.
            bool ledger = c.LedgerOpen && !c.Paused;
            if (ledger && _ledger == null)
            {
                _ledger = new LedgerPanel(g, () => _c.CloseLedger(), _c.Teams);
                _panels.Add(_ledger.Root);
            }
            else if (!ledger && _ledger != null)
            {
                Close(ref _ledger, _ledger.Root);
            }

            bool guide = c.Guide != null && !c.Paused;
            if (guide && _guide == null)
            {
                _guide = new GuidePanel(c.Guide, () => _c.DismissGuide());
                _panels.Add(_guide.Root);
            }
            else if (!guide && _guide != null)
            {
                Close(ref _guide, _guide.Root);
            }

            bool matchOver = g.Phase == TurnPhase.MatchOver && c.EndShown;
            if (matchOver && _match == null && !_matchHandled && MatchOverOverride != null && MatchOverOverride(g))
                _matchHandled = true;
            // Once built, the match panel is never closed here. It stays up for the rest of this
            // instance's life.
            if (matchOver && _match == null && !_matchHandled)
            {
                _match = new MatchResultPanel(g, _onAgain, _onLobby, _c.Teams, _rewardsOf?.Invoke(g),
                    () => _c.OpenLedger());
                _panels.Add(_match.Root);
                MatchFx(g);
            }

            if (c.Paused && _menu == null)
            {
                _menu = new TableMenu(c, _onRules, _onLeave);
                _panels.Add(_menu.Root);
            }
            else if (!c.Paused && _menu != null)
            {
                Close(ref _menu, _menu.Root);
            }
            if (_menu != null) _menu.Root.BringToFront();

            // The floor only belongs to the Draw and Play phases. Pausing also closes it, and it
            // is not refreshed on the same pass.
            if (_floor != null && (g.Phase != TurnPhase.Draw && g.Phase != TurnPhase.Act || c.Paused))
            {
                Close(ref _floor, _floor.Root);
                return;
            }
            _floor?.Refresh();
        }

        /// <summary>
        /// The caller's field is nulled first, so state flips at once even while the fade runs. A
        /// faded close stops picking right away so the fading panel cannot catch taps, then removes
        /// the root after 0.14 s.
        /// </summary>
        private static void Close<T>(ref T panel, VisualElement root, bool instant = false) where T : class
        {
            panel = null;
            if (root == null) return;
            if (instant)
            {
                root.RemoveFromHierarchy();
                return;
            }
            root.pickingMode = PickingMode.Ignore;
            Tween.Custom(root, 1f, 0f, 0.14f, (r, v) => r.style.opacity = v)
                .OnComplete(root, r => r.RemoveFromHierarchy());
        }

        /// <summary>
        /// No menu is opened once the match is over. Pausing leads Panels to build the menu on the
        /// next refresh.
        /// </summary>
        public void OpenMenu()
        {
            if (_c.Game.Phase == TurnPhase.MatchOver) return;
            _c.Pause();
        }

        /// <summary>
        /// Only one floor is opened at a time, and none while paused, outside the Draw and Play
        /// phases, or before any seat has descended. Its close callback ignores a second close.
        /// </summary>
        public void OpenFloor()
        {
            FenverelState g = _c.Game;
            if (_floor != null || _c.Paused) return;
            if (g.Phase != TurnPhase.Draw && g.Phase != TurnPhase.Act) return;
            bool anyDown = false;
            foreach (bool down in g.Descended)
            {
                if (down) anyDown = true;
            }
            if (!anyDown) return;
            Feedback.Play(Cue.PanelOpen);
            _floor = new FloorPanel(_c, () =>
            {
                if (_floor != null) Close(ref _floor, _floor.Root);
            });
            _panels.Add(_floor.Root);
        }

        private void CallFx(HandEnding ending, FenverelState g)
        {
            TableFx fx = _board.Fx;
            // Every ending except Kan and plain Shofoh counts as big. It gets a 0.24 flash and
            // 80 pieces of shower instead of 0.12 and 30.
            bool big = ending != HandEnding.Kan && ending != HandEnding.Shofoh;
            fx.Flash(big ? 0.24f : 0.12f, big ? 1.1f : 0.7f);
            fx.Shower(big ? 80 : 30);
            if (CallerOf(g, ending) == 0 && !_c.Spectator) fx.Confetti(140);
            if (GameCues.IsHand(ending)) _handCalled = true;
            Duck(0.3f, 0.3f);
        }

        /// <summary>
        /// Shofoh endings credit the shofoh seat, and every other ending credits the round winner.
        /// Either may be null.
        /// </summary>
        private static int? CallerOf(FenverelState g, HandEnding ending)
        {
            if (ending != HandEnding.Shofoh && ending != HandEnding.ShofohColor && ending != HandEnding.ShofohSuit)
                return g.RoundWinner;
            return g.ShofohSeat;
        }

        private void ResultFx(FenverelState g)
        {
            // Confetti goes to the winning or shofoh seat only when that seat is the seated local
            // player.
            if ((g.ShofohSeat ?? g.RoundWinner) == 0 && !_c.Spectator)
                UiConfetti.Burst(_panels, 90, 0.15f);
            if (_handCalled)
            {
                _handCalled = false;
                // Without a team layout, sides are compared through the config's TeamOf. A
                // spectator always hears the win cue.
                bool ours = g.RoundWinner.HasValue && (_c.Teams == null
                    ? g.Config.TeamOf(g.RoundWinner.Value) == g.Config.TeamOf(0)
                    : _c.Teams.SameTeam(g.RoundWinner.Value, 0));
                Feedback.Play(ours || _c.Spectator ? Cue.RoundWin : Cue.RoundLose);
            }
            Duck(0.55f, 0.3f);
        }

        private void MatchFx(FenverelState g)
        {
            GameOutcome outcome = FenverelRules.Instance.Outcome(g);
            // Team games take the top team from TeamScoring. Solo games need a non-empty outcome
            // ranking headed by seat 0.
            bool won = _c.Teams != null
                ? TeamScoring.Ranking(_c.Teams, g.Totals)[0] == _c.Teams.TeamOf(0)
                : outcome != null && outcome.Ranking.Count > 0 && outcome.Ranking[0] == 0;
            Feedback.Play(won || _c.Spectator ? Cue.MatchWin : Cue.MatchLose);
            if (won && !_c.Spectator) UiConfetti.Burst(_panels, 140, 0.9f);
            Duck(0.3f, 0.3f);
        }

        /// <summary>
        /// Each frame, the board's somersaulting card is copied into a HUD sprite that draws over
        /// the HUD. The card is flagged as Mirrored, and the sprite is hidden when no card is
        /// flipping. The sprite is reloaded only when the card id or the shown face changes.
        /// </summary>
        private void MirrorSomersault()
        {
            CardView card = _board.Somersaulting;
            if (card == null)
            {
                if (_som != null) H.Display(_som, false);
                return;
            }
            card.Mirrored = true;
            if (_som == null)
            {
                _som = H.SpriteBox(CardSprites.Back, 64);
                _som.name = "finish-somersault";
                _som.pickingMode = PickingMode.Ignore;
                _som.style.position = Position.Absolute;
                _som.style.left = 0;
                _som.style.top = 0;
                _somImage = _som[0];
                _floaters.Add(_som);
            }
            H.Display(_som, true);
            _som.BringToFront();
            if (_somCard != card.Id || _somFace != card.ShownFace)
            {
                _somCard = card.Id;
                _somFace = card.ShownFace;
                _somImage.style.backgroundImage = new StyleBackground(card.ShownFace ? CardSprites.Face(card.Id) : CardSprites.Back);
            }
            // The sprite is shifted by 32 and 45 relative to the card's point. A negative FlipX
            // mirrors it horizontally, and the card's angle is turned from radians into degrees.
            _som.style.translate = new Translate(card.X - 32f, card.Y - 45f, 0f);
            _som.style.scale = new Scale(new Vector3(card.Scale * card.FlipX, card.Scale, 1f));
            _som.style.rotate = new Rotate(card.Angle * Mathf.Rad2Deg);
        }

        /// <summary>
        /// Each frame, the turn clock goes to the one seat it belongs to, and every other seat's
        /// clock is zeroed.
        /// </summary>
        public void Tick(float dt)
        {
            TableController c = _c;
            MirrorSomersault();
            TurnClockView? clock = c.Clock;
            for (int s = 0; s < _seats.Length; s++)
            {
                if (clock.HasValue && clock.Value.Seat == s)
                {
                    _seats[s].SetClock(clock.Value.RemainingAt(c.Now), clock.Value.Total, clock.Value.Running,
                        TurnBarStage.IsGrace(clock.Value, c));
                }
                else
                {
                    _seats[s].SetClock(0f, 0f, false, false);
                }
            }

            if (c.Dealing)
            {
                FenverelState g = c.Game;
                int seats = g.Config.SeatCount;
                float duration = TableController.DealDuration(g);
                _dealElapsed += dt;
                float t = Mathf.Clamp01(_dealElapsed / duration);
                // The deal progress counts in hand-size steps across all seats, capped at the hand
                // size. With 14 cards, 4 seats and t = 0.5, the count is 28 / 4 + 1 = 8, shown as
                // "8 / 14". At t = 1 the count would be 15 and is capped to 14.
                int round = Mathf.Min(g.Config.HandSize, (int)(t * g.Config.HandSize * seats) / seats + 1);
                if (round != _dealRound)
                {
                    _dealRound = round;
                    _dealCount.text = round + " / " + g.Config.HandSize;
                    // The dealer line is rewritten at the first step or on a new game round, not
                    // on every step.
                    if (round == 1 || _dealTextFor != g.Round)
                    {
                        _dealTextFor = g.Round;
                        SeatProfile dealer = SeatCast.At(seats, g.Dealer);
                        _dealText.text = H.T("game.dealing_" + dealer.G, dealer.DisplayName);
                    }
                }
            }
            else
            {
                _dealElapsed = 0f;
                _dealRound = 0;
            }

            _result?.Tick();
            // The countdown starts only once no call is on screen. Reaching zero brings the music
            // back to full over 0.8 s.
            if (!c.Announcing.HasValue && _musicDucked > 0f)
            {
                _musicDucked -= dt;
                if (_musicDucked <= 0f) Duck(1f, 0.8f);
            }
            if (c.Announcing.HasValue || c.Game.Phase == TurnPhase.RoundOver) _musicDucked = 2.5f;
        }

        /// <summary>
        /// Does nothing when the level is unchanged, so repeated effects at the same level do not
        /// restart the music fade.
        /// </summary>
        private void Duck(float level, float seconds = 0.3f)
        {
            if (Mathf.Approximately(level, _duck)) return;
            _duck = level;
            Music.Duck(level, seconds);
        }

        /// <summary>
        /// Steps out one layer per call: the floor, then the ledger, then the pause menu. With none
        /// open, it opens the menu. It always reports the press as handled.
        /// </summary>
        public bool Back()
        {
            if (_floor != null)
            {
                Close(ref _floor, _floor.Root);
                return true;
            }
            if (_c.LedgerOpen)
            {
                _c.CloseLedger();
                return true;
            }
            if (_c.Paused)
            {
                _c.Resume();
                return true;
            }
            OpenMenu();
            return true;
        }
    }
}
