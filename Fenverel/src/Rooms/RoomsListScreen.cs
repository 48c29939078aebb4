/*
 * Builds and runs the rooms lobby under the shell's header: a search field and filter chips, a
 * scroll list holding a box of live tables above filtered room rows, and a centred loading/empty
 * state. OnEnter, OnResume and OnReconnected call Load, which fetches rooms and live tables. Paint
 * rebuilds the whole list from the stored _rooms, _live, _query, _filter and _game, so a search or
 * chip change only updates those fields and repaints. Tick refreshes the live tables every 8
 * seconds and redraws the live box only when their signature changes. Row and card taps go through
 * OnAction, JoinLive or the spectate flow, with _joining letting one join run at a time.
 */
using System;
using System.Collections.Generic;
using Fenverel.Core.App;
using Fenverel.Core.Audio;
using Fenverel.Core.Content;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using Fenverel.Shell;
using Fenverel.Shell.Data;
using Fenverel.Table;
using UnityEngine;
using UnityEngine.UIElements;
using static Fenverel.Core.UI.Kk;

namespace Fenverel.Rooms
{
    /// <summary>
    ///     The rooms list riding the shell: the same top bar, then the search+filter row; only the content between is
    ///     ours. Rows sit on glass at radius 16, 44px tall, with the action button, the spectator capsule on rows that
    ///     allow watching, the status, the fee, the seats plate and the room name with its host. The row's button fires
    ///     once at a time. Live tables are listed above the rows and join through the same join a list row uses.
    /// </summary>
    public sealed class RoomsListScreen : ShellScreen
    {
        /// <summary>
        /// Shared sizes: ListW is both the scroll view width and each row's fixed width, RowH is
        /// each row's height, and Gap is the vertical space between rows and cards.
        /// </summary>
        private const float ListW = 756f, ListH = 276f, RowH = 44f, Gap = 8f;

        /// <summary>
        /// Build order of the filter chips after the game chip; Seats7 has no chip here, so it is
        /// never picked from the bar.
        /// </summary>
        private static readonly RoomsFilter[] Order =
            { RoomsFilter.Private, RoomsFilter.Seats6, RoomsFilter.Seats5, RoomsFilter.Seats4, RoomsFilter.All };

        /// <summary>
        /// One chip per filter in Order, keyed so SetFilter and ShowSeatChips can repaint or hide
        /// them by filter.
        /// </summary>
        private readonly Dictionary<RoomsFilter, RoomsUi.Chip> _chips = new();
        private RoomsUi.WalletChips _wallet;
        private VisualElement _bar;
        private ScrollView _list;
        private VisualElement _state, _spinner;
        private Label _stateText, _offline;
        private TextField _search;
        private RoomsFilter _filter;
        // null = every game; the chip cycles all → fenverel → bint.
        private string _game;
        private RoomsUi.Chip _gameChip;
        /// <summary>
        /// Last room list from RoomsService.All; Paint filters it again on every change instead of
        /// refetching.
        /// </summary>
        private List<Room> _rooms = new();
        /// <summary>
        /// Raw search text, never null because the change handler maps null to "".
        /// </summary>
        private string _query = "";
        /// <summary>
        /// _loaded turns true on the first rooms response and gates Paint, UpdateEmpty, the spinner
        /// and the live timer; _joining is one guard shared by list joins and live joins.
        /// </summary>
        private bool _loaded, _joining;
        /// <summary>
        /// Non-null only under the dev harness: LoadLive uses it instead of the network, and join
        /// and watch taps stop before any service call.
        /// </summary>
        private readonly List<LiveTable> _devLive;
        /// <summary>
        /// Latest live tables, stored even before the rooms arrive so the first Paint can draw
        /// them.
        /// </summary>
        private List<LiveTable> _live = new();
        private VisualElement _liveBox;
        /// <summary>
        /// Signature of the last painted live set; it stays null until the first live response,
        /// which is how LoadLive recognises a first load.
        /// </summary>
        private string _liveSig;
        /// <summary>
        /// Seconds left until the next live refresh, counted down in Tick and reset to 8 after each
        /// refresh.
        /// </summary>
        private float _liveIn = RoomsConfig.LiveRefresh;
        /// <summary>
        /// Keeps LoadLive to one request at a time; Tick also skips while it is set.
        /// </summary>
        private bool _liveBusy;
        /// <summary>
        /// Number of room rows the last Paint added, read by UpdateEmpty together with the live
        /// card count.
        /// </summary>
        private int _roomsShown;

        public RoomsListScreen()
        {
        }

        /// <summary>Dev harness only: fixed live tables, no network.</summary>
        public RoomsListScreen(List<LiveTable> devLive)
        {
            // Passing any list, even an empty one, puts the screen in harness mode.
            _devLive = devLive;
        }

        public override void Build()
        {
            BuildBar();
            BuildList();

            var r = Header("rooms.title");
            // The leagues and tournaments pills show unless their remote flags are off. Each is
            // followed by an 8px gap before the wallet chips.
            if (RemoteContent.Flag("leagues", fallback: true))
            {
                r.Trailing.Add(Pill("leagues.entry", "shield", () => OpenOr(RoomsRoutes.Leagues, "leagues.entry")));
                r.Trailing.Add(KkUi.Gap(8));
            }

            if (RemoteContent.Flag("tournaments", fallback: true))
            {
                r.Trailing.Add(Pill("tournaments.entry", "crown", () => OpenOr(RoomsRoutes.Tournaments, "home.nav_tournaments")));
                r.Trailing.Add(KkUi.Gap(8));
            }

            // The wallet chips open the store through the router; OnEnter later calls Intro on
            // this same instance.
            _wallet = new RoomsUi.WalletChips(() => RoomsRoutes.OpenStore(Router));
            r.Trailing.Add(_wallet);
        }

        /// <summary>
        /// Pushes the screen the route builds. A null route, or one that yields null, shows the
        /// coming-soon notice for soonKey instead; for example, a null Tournaments route shows
        /// home.nav_tournaments.
        /// </summary>
        private void OpenOr(Func<KkScreen> route, string soonKey)
        {
            var screen = route == null ? null : route();
            if (screen != null) Router.Push(screen);
            else Soon(soonKey);
        }

        /// <summary>
        /// A 36px glass header pill: a bold 12px title that may shrink, then an 18px icon, all
        /// tapping into onTap. maxWidth 112 keeps a long translation from widening the header.
        /// </summary>
        private static VisualElement Pill(string key, string icon, Action onTap)
        {
            var pill = KkUi.Row();
            pill.style.height = 36;
            pill.style.maxWidth = 112;
            pill.style.paddingLeft = 10;
            pill.style.paddingRight = 10;
            pill.style.backgroundColor = KkColors.GlassFill;
            Kk.Radius(pill, 12);
            Kk.Border(pill, KkColors.GlassStroke);

            var title = Text(Loc.Tr(key), 12, KkFont.BodyBold, KkColors.TextPrimary);
            title.style.flexShrink = 1;
            Kk.Fit(title, 8f);
            pill.Add(title);
            pill.Add(KkUi.Gap(6));
            pill.Add(KkUi.Icon(icon, 18));
            Kk.Tap(pill, onTap);
            return pill;
        }

        /// <summary>The search pill (196 × 30, radius 15) and the filter chips, 28 tall at 12px.</summary>
        private void BuildBar()
        {
            // The bar holds the search pill, the game chip when enabled, then a gap and a chip for
            // each filter in Order.
            _bar = KkUi.Row();
            KkUi.PlaceRight(_bar, 44f, 64);
            _bar.style.height = 30;

            var pill = KkUi.Row();
            pill.style.width = 196;
            pill.style.height = 30;
            pill.style.paddingLeft = 12;
            pill.style.paddingRight = 12;
            pill.style.backgroundColor = KkColors.GlassFill;
            Kk.Radius(pill, 15);
            Kk.Border(pill, KkColors.GlassStroke);

            // The placeholder is our own 12px label and hides on focus or text.
            _search = new TextField { maxLength = 40 };
            var hint = Kk.Text(T("rooms.search_hint"), 12, KkFont.Body, KkColors.TextSecondary, TextAnchor.MiddleRight);
            hint.style.position = Position.Absolute;
            hint.style.top = hint.style.bottom = 0f;
            // The hint sits absolutely over the pill, 40 in from one side and 12 from the other;
            // the sides swap for right-to-left languages.
            if (Loc.IsRtl)
            {
                hint.style.right = 40; hint.style.left = 12;
            }
            else
            {
                hint.style.left = 40; hint.style.right = 12;
            }

            Kk.Fit(hint, 8);
            // Sync shows the hint only when the field is empty and not focused. Focus-in hides it
            // at once, while focus-out and text changes re-check.
            void Sync() => Kk.Show(hint, string.IsNullOrEmpty(_search.value) && _search.focusController?.focusedElement != _search);
            _search.RegisterCallback<FocusInEvent>(_ => Kk.Show(hint, false));
            _search.RegisterCallback<FocusOutEvent>(_ => Sync());
            _search.RegisterValueChangedCallback(_ => Sync());
            _search.style.flexGrow = 1;
            _search.style.height = 28;
            _search.style.marginLeft = _search.style.marginRight = _search.style.marginTop = _search.style.marginBottom = 0;
            KkTextInput.StyleInput(_search, 12);
            // Every keystroke stores the query and repaints without the cascade, so rows fade in
            // gently instead of rising.
            _search.RegisterValueChangedCallback(e =>
            {
                _query = e.newValue ?? "";
                Paint(false);
            });
            pill.Add(_search);
            pill.Add(KkUi.Gap(8));
            pill.Add(KkUi.Icon("search", 16));
            pill.Add(hint);
            _bar.Add(pill);

            // The game chip is always built but only added when the bint flag is on. With the flag
            // off it can't be tapped, CycleGame never runs and _game stays null.
            _gameChip = new RoomsUi.Chip(GameLabel(_game), false, CycleGame, 28, 12);
            if (RemoteContent.Flag("bint", fallback: true)) { _bar.Add(KkUi.Gap(8)); _bar.Add(_gameChip); }
            foreach (var filter in Order)
            {
                _bar.Add(KkUi.Gap(8));
                // Each chip captures its own filter; the first highlight follows _filter's
                // starting value.
                var chip = new RoomsUi.Chip(Label(filter), filter == _filter, () => SetFilter(filter), 28, 12);
                _chips[filter] = chip;
                _bar.Add(chip);
            }

            // Hides the seat chips the current game can't use before the bar is attached.
            ShowSeatChips();
            Root.Add(_bar);
        }

        /// <summary>
        /// All, four seats and private are localized, 5 and 6 show bare digits, and any other
        /// filter (Seats7 here) reads 7.
        /// </summary>
        private static string Label(RoomsFilter f)
        {
            return f switch
            {
                RoomsFilter.All => Loc.Tr("rooms.filter_all"),
                RoomsFilter.Seats4 => Loc.Tr("rooms.filter_four"),
                RoomsFilter.Private => Loc.Tr("rooms.filter_private"),
                RoomsFilter.Seats5 => "5",
                RoomsFilter.Seats6 => "6",
                _ => "7",
            };
        }

        /// <summary>
        /// Drops bint or pairs rooms when their remote flag is off; both flags default to on, so
        /// without remote content every room passes.
        /// </summary>
        private static bool Listed(Room room)
        {
            return (!room.IsBint || RemoteContent.Flag("bint", fallback: true))
                && (!room.IsPairs || RemoteContent.Flag("pairs", fallback: true));
        }

        /// <summary>The game chip's label: null is "all games".</summary>
        private static string GameLabel(string game) => game == null
            ? Loc.Tr("bint.rooms.all_games")
            : Loc.Tr(game == "bint" ? "bint.game.bint" : "bint.game.fenverel");

        /// <summary>all games → fenverel → bint → all games; the list re-paints, the chips under it adapt.</summary>
        private void CycleGame()
        {
            // Three-step cycle null → fenverel → bint → null; the chip is highlighted whenever a
            // single game is chosen.
            _game = _game == null ? "fenverel" : _game == "fenverel" ? "bint" : null;
            _gameChip.SetText(GameLabel(_game));
            _gameChip.Paint(_game != null);
            // The seat chips adapt first, possibly resetting the filter to All, so the repaint
            // that follows already uses the corrected filter.
            ShowSeatChips();
            Paint(true);
        }

        /// <summary>The seat count a filter stands for; 0 when it names none.</summary>
        private static int SeatsOf(RoomsFilter f) => f switch
        {
            RoomsFilter.Seats4 => 4,
            RoomsFilter.Seats5 => 5,
            RoomsFilter.Seats6 => 6,
            RoomsFilter.Seats7 => 7,
            _ => 0,
        };

        /// <summary>The seat chips the chosen game's table sizes don't have are hidden, gap and all; a filter the game
        /// can't show reverts to All on the spot.</summary>
        private void ShowSeatChips()
        {
            // With no game chosen, every configured seat option counts; otherwise only the sizes
            // the chosen game offers.
            var options = _game == null ? RoomsConfig.SeatOptions : RoomsConfig.SeatOptionsFor(_game);
            foreach (var pair in _chips)
            {
                var seats = SeatsOf(pair.Key);
                // Filters with no seat count (All, Private) always show. A seat chip shows only if
                // its size is in options; for example, with options {4, 6} the 5 chip is hidden.
                var n = seats == 0 || Array.IndexOf(options, seats) >= 0;
                Kk.Show(pair.Value, n);
                // IndexOf gives -1 for a chip that is not in the bar, and the i > 0 test then
                // skips the gap.
                var i = _bar.IndexOf(pair.Value);
                if (i > 0) Kk.Show(_bar[i - 1], n); // the gap that belongs to the chip
            }

            // A selected seat filter the new game lacks falls back to All and the highlight moves
            // with it; the caller does the repaint.
            var chosen = SeatsOf(_filter);
            if (chosen != 0 && Array.IndexOf(options, chosen) < 0)
            {
                _filter = RoomsFilter.All;
                foreach (var pair in _chips) pair.Value.Paint(pair.Key == _filter);
            }
        }

        /// <summary>
        /// Tapping the chip already selected does nothing; otherwise the highlight moves and the
        /// list repaints with the cascade.
        /// </summary>
        private void SetFilter(RoomsFilter f)
        {
            if (f == _filter) return;
            _filter = f;
            foreach (var pair in _chips) pair.Value.Paint(pair.Key == f);
            Paint(true);
        }

        /// <summary>The rows are the native ScrollView's own scroller.</summary>
        private void BuildList()
        {
            // Both scrollers are hidden, so content scrolls without visible bars; the bottom
            // padding keeps the last row Gap clear of the edge.
            _list = new ScrollView(ScrollViewMode.Vertical);
            KkUi.Place(_list, 44f, 104, ListW, ListH);
            _list.verticalScrollerVisibility = ScrollerVisibility.Hidden;
            _list.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            _list.contentContainer.style.paddingBottom = Gap;
            Root.Add(_list);

            // Non-blocking state line: rooms may already be painted above.
            _offline = Text(T("social.unreachable"), 11, KkFont.BodyBold, KkColors.StateWarning);
            KkUi.Place(_offline, 44f, 360, ListW, 16);
            Kk.Fit(_offline, 7);
            Kk.Show(_offline, false);
            Root.Add(_offline);

            // The state block covers the list's exact rectangle: the spinner and loading text
            // until the first Paint, then the empty message when nothing is listed.
            _state = KkUi.Column(Align.Center);
            KkUi.Place(_state, 44f, 104, ListW, ListH);
            _state.style.justifyContent = Justify.Center;
            _spinner = RoomsUi.Spinner();
            _state.Add(_spinner);
            _state.Add(KkUi.Gap(0, 10));
            _stateText = Text(T("tournaments.loading"), 13, KkFont.BodyMedium, KkColors.TextSecondary);
            _state.Add(_stateText);
            Root.Add(_state);
        }

        public override void OnReconnected()
        {
            Load(); // back up → refresh now
        }

        public override void OnEnter()
        {
            EnterHeader(0f);
            _wallet.Intro();
            KkMotion.Enter(_bar, 0.08f, 10f);
            // Every bar child, gaps included, pops in turn 0.035 s apart after 0.12 s; the child
            // at index 9 starts at 0.12 + 0.035 × 9 = 0.435 s.
            var i = 0;
            foreach (var chip in _bar.Children()) KkMotion.Pop(chip, 0.12f + 0.035f * i++);
            KkMotion.Enter(_state, 0.15f, 14f);
            // Load runs on every entry and again on resume, so the list is refetched each time the
            // screen comes back.
            Load();
        }

        protected override void StartAmbient()
        {
            // The spinner loops only while the first load is pending; Paint stops and hides it
            // once rooms arrive.
            if (_loaded) return;
            Loop(RoomsUi.Spin(_spinner));
        }

        public override void OnResume()
        {
            Load();
        }

        /// <summary>Loads the rooms and the live tables; when the server is out of reach the state line shows over the list.</summary>
        private async void Load()
        {
            // The live tables are requested before the rooms are awaited. If they come back first
            // they are stored, and the first Paint draws them.
            LoadLive();
            try
            {
                // When connected is false the returned rooms are still painted as usual, with the
                // offline line shown.
                var (rooms, connected) = await RoomsService.All();
                // Results that arrive after the screen is no longer Alive are dropped untouched.
                if (!Alive) return;

                _rooms = rooms;
                var firstLoad = !_loaded;
                _loaded = true;
                Kk.Show(_offline, !connected);
                if (!connected && firstLoad) KkMotion.Enter(_offline, 0.2f, 6f);
                // Only the first successful load cascades; later reloads fade the rows in quietly.
                Paint(firstLoad);
            }
            catch (Exception e)
            {
                // Failures only log; if no load has succeeded yet, the state block keeps its
                // spinner.
                Debug.LogWarning("[Rooms] list: " + e.Message);
            }
        }

        /// <summary>The live tables refresh every 8 seconds while this screen is on top.</summary>
        public override void Tick(float dt)
        {
            base.Tick(dt);
            // The countdown runs only after the rooms have loaded, while no live request is in
            // flight and while this screen is the router's top, so a covered screen doesn't poll.
            if (!_loaded || _liveBusy || Router == null || Router.Top != this) return;
            _liveIn -= dt;
            if (_liveIn > 0f) return;
            // At 60 frames a second, dt ≈ 0.0167, so about 480 ticks pass before the next refresh.
            _liveIn = RoomsConfig.LiveRefresh;
            LoadLive();
        }

        private async void LoadLive()
        {
            // A second call while a request is out returns at once; the finally block clears the
            // flag even after an exception or an early return.
            if (_liveBusy) return;
            _liveBusy = true;
            try
            {
                var tables = _devLive ?? await RoomsService.Live();
                if (!Alive || tables == null) return;

                var sig = LiveTable.Signature(tables);
                _live = tables;
                // An unchanged signature skips the rebuild, so a poll returning the same tables
                // doesn't redraw the box, although _live above still takes the newest list.
                if (sig == _liveSig) return;

                var firstLoad = _liveSig == null;
                _liveSig = sig;
                // Before the rooms have loaded there is no box. The signature is still recorded,
                // and the first Paint draws _live.
                if (_loaded) PaintLive(firstLoad);
                // Rechecks the empty state now that the live count may have changed; it does
                // nothing before the first load.
                UpdateEmpty(false);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Rooms] live: " + e.Message);
            }
            finally
            {
                _liveBusy = false;
            }
        }

        private List<LiveTable> ShownLive()
        {
            var shown = new List<LiveTable>();
            // Live tables hide entirely while a non-blank search is typed or the Private filter is
            // on; a whitespace-only query doesn't count.
            if (_query.Trim().Length > 0 || _filter == RoomsFilter.Private) return shown;
            var seats = SeatsOf(_filter);
            foreach (var t in _live)
            {
                if (_game != null && t.Game != _game) continue;
                if (seats != 0 && t.Seats != seats) continue;
                if (!t.Listed(LiveFlag)) continue;
                shown.Add(t);
            }

            return shown;
        }

        /// <summary>
        /// Maps a live table's gate name to the matching remote flag, with bint and pairs
        /// defaulting to on.
        /// </summary>
        private static bool LiveFlag(string flag)
        {
            return flag switch
            {
                "bint" => RemoteContent.Flag("bint", fallback: true),
                "pairs" => RemoteContent.Flag("pairs", fallback: true),
                _ => true, // every other flag is not client-gated
            };
        }

        /// <summary>Rebuilds the live box that sits above the room rows.</summary>
        private void PaintLive(bool cascade)
        {
            // LoadLive can call this before the first Paint, when there is no box yet.
            if (_liveBox == null) return;
            _liveBox.Clear();
            var shown = ShownLive();
            // An empty box is hidden, which makes LiveShownCount 0 and lets the first room row
            // drop its top margin.
            Kk.Show(_liveBox, shown.Count > 0);
            var n = 0;
            foreach (var t in shown)
            {
                var card = LiveTableCard.Build(t, ListW, () => JoinLive(t), () => WatchLive(t));
                if (n > 0) card.style.marginTop = Gap;
                _liveBox.Add(card);
                // Only the first four cards rise, 0.06 s apart from 0.05 s (0.05, 0.11, 0.17,
                // 0.23); the rest appear at once.
                if (cascade && n < 4) KkMotion.Rise(card, 0.05f + 0.06f * n, 12f);
                n++;
            }
        }

        /// <summary>
        /// Counts the cards in the box, or 0 when the box is missing or hidden.
        /// </summary>
        private int LiveShownCount => _liveBox == null || _liveBox.style.display == DisplayStyle.None ? 0 : _liveBox.childCount;

        private void UpdateEmpty(bool cascade)
        {
            if (!_loaded) return;
            // The state block shows only when neither live cards nor room rows are on screen.
            var empty = LiveShownCount == 0 && _roomsShown == 0;
            var wasHidden = _state.style.display == DisplayStyle.None;
            Kk.Show(_state, empty);
            // The text pops when the block has just appeared or on a cascade paint, not on every
            // silent refresh.
            if (empty && (wasHidden || cascade)) KkMotion.Pop(_stateText, 0.05f, 0.9f);
        }

        /// <summary>Tap a live row = join. Under the dev harness the row only plays the error cue, with no network.</summary>
        private async void JoinLive(LiveTable t)
        {
            // Shares _joining with OnAction, so a live tap during any pending join is ignored.
            if (_joining) return;
            if (_devLive != null)
            {
                Feedback.Play(Cue.InvalidInput);
                return;
            }

            _joining = true;
            try
            {
                // The detailed room is preferred; a null detail falls back to the room the live
                // table converts to.
                var room = await RoomsService.Detail(t.AsRoom()) ?? t.AsRoom();
                if (!Alive) return;
                var result = await RoomsService.Join(room, false, null, false, true);
                // An Alive check follows each await, so a join result is never routed from a
                // closed screen.
                if (!Alive) return;
                AfterJoinResult(result);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Rooms] live join: " + e.Message);
            }
            finally
            {
                _joining = false;
            }
        }

        private void WatchLive(LiveTable t)
        {
            // A full spectator table answers with the error cue and a toast and never starts the
            // flow. Under the harness, a table with free watch seats does nothing.
            if (t.WatchFull)
            {
                Feedback.Play(Cue.InvalidInput);
                Toast(T("spectate.err_full"));
                return;
            }

            if (_devLive != null) return;
            SpectateFlow.Start(Router, t.RoomId, null);
        }

        private void Paint(bool cascade)
        {
            // The search and chip handlers can call this at any time, but nothing paints before
            // the first rooms response.
            if (!_loaded) return;
            // Clearing the scroll view drops the old live box too, so a fresh box is made and
            // filled on every paint.
            _list.Clear();

            _liveBox = KkUi.Column(Align.FlexEnd);
            _liveBox.name = "live-tables";
            _liveBox.style.flexShrink = 0;
            _list.Add(_liveBox);
            PaintLive(cascade);

            // The query and each room name both pass through RoomsText.Fold before the substring
            // test; an empty folded query skips the test.
            var query = RoomsText.Fold(_query);
            var n = 0;
            // Read after PaintLive, so the first row knows whether live cards sit above it.
            var shown = LiveShownCount;
            foreach (var room in _rooms)
            {
                if (!RoomsText.Matches(_filter, room)) continue;
                if (_game != null && room.Game != _game) continue;
                if (!Listed(room)) continue; // this client never plays it
                if (query.Length > 0 && !RoomsText.Fold(room.Name).Contains(query)) continue;

                var row = Row(room);
                // The first row gets a top gap only when live cards are shown above it.
                if (n > 0 || shown > 0) row.style.marginTop = Gap;
                _list.Add(row);
                // With the cascade, rows 0 to 6 rise 0.06 s apart, so row 3 starts at 0.05 + 0.18
                // = 0.23 s; rows 7 and later appear without motion.
                if (cascade && n < 7) KkMotion.Rise(row, 0.05f + 0.06f * n, 12f);
                else if (!cascade && n < 7) KkMotion.Enter(row, 0.02f * n, 6f, 0.14f); // silent refresh: no bump
                n++;
            }

            // After any paint the spinner stops and the state text switches to the empty message,
            // which shows only if UpdateEmpty finds nothing listed.
            KkMotion.StopTree(_spinner);
            Kk.Show(_spinner, false);
            _stateText.text = T("rooms.empty");
            _roomsShown = n;
            UpdateEmpty(cascade);
        }

        /// <summary>
        /// Children are added action first and name block last. The info block takes the spare
        /// width and pushes its content to the end.
        /// </summary>
        private VisualElement Row(Room room)
        {
            var row = KkUi.Row();
            row.style.width = ListW;
            row.style.height = RowH;
            row.style.flexShrink = 0;
            row.style.paddingLeft = 10;
            row.style.paddingRight = 10;
            row.style.backgroundColor = KkColors.GlassFill;
            Kk.Radius(row, 16);
            Kk.Border(row, KkColors.GlassStroke);

            row.Add(ActionButton(room));
            // Spectator eye capsule beside the action while watching is allowed.
            if (room.CanSpectate)
            {
                row.Add(KkUi.Gap(8));
                row.Add(WatchPill(room));
            }

            row.Add(KkUi.Gap(14));
            row.Add(RoomsUi.StatusPill(room.Status));
            row.Add(KkUi.Gap(14));
            if (!StoreEconomy.NoStakes) // the no-stakes build shows no fee
            {
                row.Add(RoomsUi.Fee(room.Fee));
                row.Add(KkUi.Gap(14));
            }

            // Seats plate: occupied / seats, then the people glyph.
            var plate = KkUi.Row();
            plate.style.flexShrink = 0;
            var seats = Text(room.Occupied + " / " + room.Seats, 14, KkFont.BodyBold, KkColors.TextPrimary);
            // Forced left-to-right so "3 / 4" keeps its order in right-to-left layouts.
            seats.languageDirection = LanguageDirection.LTR;
            plate.Add(seats);
            plate.Add(KkUi.Gap(4));
            plate.Add(KkUi.Icon("people", 16));
            row.Add(plate);

            // Middle: the Fit-bound name line over the host line, then the host's face.
            row.Add(KkUi.Gap(14));
            var info = KkUi.Row();
            info.style.flexGrow = 1;
            info.style.flexShrink = 1;
            info.style.justifyContent = Justify.FlexEnd;

            var nm = KkUi.Column(Align.FlexEnd);
            nm.style.flexShrink = 1;
            var head = KkUi.Row();
            head.style.flexShrink = 1;
            var nameLabel = Text(room.Name, 13, KkFont.BodyBold, KkColors.TextPrimary, TextAnchor.MiddleRight);
            nameLabel.style.flexShrink = 1;
            // The name and host lines are both capped at 300 wide, so a long name can't push the
            // seats plate aside.
            nameLabel.style.maxWidth = 300;
            Kk.Fit(nameLabel, 8f);
            if (room.IsPrivate)
            {
                head.Add(KkUi.Icon("lock", 14));
                head.Add(KkUi.Gap(6));
            }

            head.Add(nameLabel);
            // The game tag after the name, so each row says which game it plays.
            head.Add(KkUi.Gap(8));
            head.Add(GameTag(room));
            if (room.HasCustomRules)
            {
                head.Add(KkUi.Gap(4));
                head.Add(RulesTag());
            }

            nm.Add(head);
            // The host line is the localized host label filled with RoomsText.HostLabel for this
            // room.
            var sub = Text(T("rooms.host_label", RoomsText.HostLabel(room)), 10, KkFont.BodyBold, KkColors.TextSecondary, TextAnchor.MiddleRight);
            sub.style.maxWidth = 300;
            Kk.Fit(sub, 7f);
            nm.Add(sub);
            info.Add(nm);

            // The host's face: my own avatar on my rooms.
            info.Add(KkUi.Gap(10));
            info.Add(RoomsUi.Face(room.IsMine ? ProfileStore.AvatarId : room.HostAvatarId));
            row.Add(info);
            return row;
        }

        /// <summary>One game tag: gold for bint, glass for fenverel, reading the game's name.</summary>
        private static VisualElement GameTag(Room room)
        {
            var tag = KkUi.Row();
            tag.style.flexShrink = 0;
            tag.style.height = 16;
            tag.style.paddingLeft = 6;
            tag.style.paddingRight = 6;
            Kk.Radius(tag, 8);
            // Bint rooms get the gold tint and gold text; every other game gets the glass look and
            // reads as fenverel.
            var bint = room.IsBint;
            tag.style.backgroundColor = bint ? KkColors.WithAlpha(KkColors.Gold500, 0.16f) : KkColors.GlassFill;
            Kk.Border(tag, bint ? KkColors.Gold500 : KkColors.GlassStroke);
            // A pairs table adds the pairs mode's name and the first team's colour.
            var name = Loc.Tr(bint ? "bint.game.bint" : "bint.game.fenverel");
            if (room.IsPairs)
            {
                name += " · " + Loc.Tr("pairs.mode_pairs");
                Kk.Border(tag, TeamLook.Color(0));
            }

            tag.Add(Text(name, 9, KkFont.BodyBold, bint ? KkColors.Gold300 : KkColors.TextSecondary));
            return tag;
        }

        /// <summary>The custom-rules chip, in coral, so it warns before the join tap.</summary>
        private static VisualElement RulesTag()
        {
            var tag = KkUi.Row();
            tag.name = "custom-rules-tag";
            tag.style.flexShrink = 0;
            tag.style.height = 16;
            tag.style.paddingLeft = 6;
            tag.style.paddingRight = 6;
            Kk.Radius(tag, 8);
            tag.style.backgroundColor = KkColors.WithAlpha(KkColors.Coral, 0.160f);
            Kk.Border(tag, KkColors.Coral);
            tag.Add(Text(Loc.Tr("bint.rules.custom_tag"), 9, KkFont.BodyBold, KkColors.Coral));
            return tag;
        }

        /// <summary>Reserve, enter-code or join, by the room's action; dimmed when the room can't be played.</summary>
        private KkButton ActionButton(Room room)
        {
            string key;
            ButtonStyle style;
            // Reserve gives a secondary button, EnterCode a primary one, and every other action
            // the call-to-action join button.
            switch (room.Action)
            {
                case RoomAction.Reserve:
                    key = "rooms.action_reserve";
                    style = ButtonStyle.Secondary;
                    break;
                case RoomAction.EnterCode:
                    key = "rooms.action_code";
                    style = ButtonStyle.Primary;
                    break;
                default:
                    key = "rooms.action_join";
                    style = ButtonStyle.Primary;
                    break;
            }

            var button = new KkButton(T(key), () => OnAction(room), style, width: 120, height: 32, radius: 12,
                fontSize: 13, font: KkFont.BodyBold, cue: Cue.UiTap);
            // Unplayable rooms are dimmed, except Reserve rows, because OnAction handles reserve
            // before it checks playability.
            if (!room.IsPlayable && room.Action != RoomAction.Reserve) button.style.opacity = 0.45f;
            return button;
        }

        /// <summary>The spectator capsule: the watcher count, the watch label and the eye. Full reads dimmed and only says so.</summary>
        private VisualElement WatchPill(Room room)
        {
            // SpectatorsFull chooses between two looks: a gold tint with the watcher count, or
            // glass at 55% opacity reading the full label.
            var full = room.SpectatorsFull;
            var pill = Solid(full ? KkColors.GlassFill : KkColors.WithAlpha(KkColors.Gold500, 0.14f), 16,
                full ? KkColors.GlassStroke : KkColors.Gold500);
            // Each capsule's element name carries its room id.
            pill.name = "watch-" + room.Id;
            pill.style.flexDirection = FlexDirection.Row;
            pill.style.alignItems = Align.Center;
            pill.style.flexShrink = 0;
            pill.style.height = 32;
            pill.style.paddingLeft = 9;
            pill.style.paddingRight = 10;

            var well = Text(full ? T("spectate.full") : room.Spectators + "/" + room.MaxSpectators, 11, KkFont.BodyBold,
                full ? KkColors.TextSecondary : KkColors.Gold300);
            // The count is forced left-to-right so "2/8" keeps its order.
            if (!full) well.languageDirection = LanguageDirection.LTR;
            pill.Add(well);
            pill.Add(KkUi.Gap(5));
            pill.Add(Text(T("spectate.watch"), 12, KkFont.BodyBold, full ? KkColors.TextSecondary : KkColors.TextPrimary));
            pill.Add(KkUi.Gap(4));
            pill.Add(KkUi.Icon("eye", 14));
            if (full)
            {
                pill.style.opacity = 0.55f;
                // Cue.None on the tap leaves the error cue as the only sound.
                Kk.Tap(pill, () =>
                {
                    Feedback.Play(Cue.InvalidInput);
                    Toast(T("spectate.err_full"));
                }, Cue.None);
            }
            else
            {
                Kk.Tap(pill, () => SpectateFlow.Start(Router, room.Id, null), Cue.PanelOpen);
            }

            return pill;
        }

        private void AfterJoinResult(JoinResult result)
        {
            // A missing session stops here only when the expiry prompt actually shows; otherwise
            // the result goes on to the refusal check.
            if (result.Check == JoinCheck.NoSession && SessionExpiry.ShowIfNeeded()) return;
            // A non-null key means the join was refused and names the toast text.
            var refusal = RoomsRoutes.JoinRefusalKey(result);
            if (refusal != null)
            {
                // A quick room that was taken reads as gone.
                Toast(T(result.Room != null && result.Room.Quick && refusal == "join.room_quick" ? "live.gone" : refusal));
                Feedback.Play(Cue.InvalidInput);
                // When the room is gone, or the player was kicked, the list reloads so the stale
                // row disappears.
                if (RoomsRoutes.RoomGone(result) || result.Check == JoinCheck.Kicked) Load();
                return;
            }

            RoomsRoutes.AfterJoin(Router, result);
        }

        private async void OnAction(Room room)
        {
            // Ignored while another join, list or live, is pending.
            if (_joining) return;
            if (room.Action == RoomAction.Reserve)
            {
                // Reserving opens the reserve screen only for remote rooms; any other reserve tap
                // just plays the error cue.
                if (room.IsRemote) Router.Push(RoomsRoutes.Reserve(room, null));
                else Feedback.Play(Cue.InvalidInput);
                return;
            }

            // Playability is checked after reserve, matching the dimming in ActionButton.
            if (!room.IsPlayable)
            {
                Toast(T("join.not_playable"));
                Feedback.Play(Cue.InvalidInput);
                return;
            }

            _joining = true;
            try
            {
                var result = await RoomsService.Join(room, false);
                if (!Alive) return;
                // A room that needs a code opens the prompt sheet, whose callback sends the joined
                // result straight to AfterJoin. _joining clears in finally once the sheet is open,
                // not when the code is entered.
                if (result.Check == JoinCheck.NeedsCode)
                    Router.Open(new CodePromptSheet(room, joined => RoomsRoutes.AfterJoin(Router, joined)));
                else AfterJoinResult(result);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Rooms] join: " + e.Message);
            }
            finally
            {
                _joining = false;
            }
        }
    }
}
