/*
 * Builds the screen once and connects it to the server. Build lays out the photo, the seats, the
 * options, the panel and the play button. It then fills a centred bar of pills whose presence
 * depends on ownership, privacy, pairs mode and remote flags, and adds the header's music, chat
 * and wallet controls. Online it subscribes to room events, link and network changes and kick
 * notices, and registers the lobby with RoomRights; OnDispose removes each of these. Offline with
 * the dev host pill it listens for local seat changes instead, which OnDevRights copies into the
 * room as if the server had sent them.
 */
using System;
using System.Runtime.CompilerServices;
using PrimeTween;
using UnityEngine;
using UnityEngine.UIElements;
using Fenverel.App;
using Fenverel.Core.Audio;
using Fenverel.Core.Content;
using Fenverel.Core.Loc;
using Fenverel.Core.Net;
using Fenverel.Core.UI;
using Fenverel.Domain;
using Fenverel.Domain.Pairs;
using Fenverel.MusicRoom;
using Fenverel.Online;
using Fenverel.Social.RoomChat;
using Fenverel.Shell;
using Fenverel.Shell.Data;
using Fenverel.Shell.Setup;
using Fenverel.Table;

namespace Fenverel.Rooms
{
    // ───────────────────────────────────────────────────────────────────────
    // How the room is built: the photo and the seats, the options, the
    // panel with the details and buttons, the bar of pills above the
    // options, and the header.
    // ───────────────────────────────────────────────────────────────────────
    public sealed partial class WaitingRoomScreen
    {
        // ── Layout ──────────────────────────────────────────────────────────
        public override void Build()
        {
            // Online, only the owner of a non-quick room controls the music; offline the player
            // always does.
            RoomMusic.Attach(_room.Id, _online ? _room.IsMine && !Quick : true, _online);

            _photo = RoomsUi.Photo(PhotoW, PhotoH, 20f);
            KkUi.Place(_photo, PhotoX, PhotoY, PhotoW, PhotoH);
            Root.Add(_photo);

            _seatLayer = Fenverel.Core.UI.Kk.Fill(Fenverel.Core.UI.Kk.Box("seats"));
            Root.Add(_seatLayer);
            // Drawn without animation here, because OnEnter pops the seats in.
            PaintSeats(animate: false);
            BuildOptions();
            BuildPanel();
            BuildPlayNow();              // the button below the table

            var header = Header("rooms.title");
            // Quick rooms show the quick title instead of the room's name, and their options are
            // hidden below.
            header.Title.text = Quick ? T("quick.title") : _room.Name;
            if (Quick) Fenverel.Core.UI.Kk.Show(_options, false);   // an instant game takes no options
            // The bar of pills above the options.
            var bar = KkUi.Row(0, Align.Center);
            // The bar sits under the options row, which starts at 308 and is 36 high; each pill is
            // followed by an 8-wide gap.
            KkUi.Place(bar, PhotoX, 350, PhotoW, 36);
            bar.style.justifyContent = Justify.Center;
            Root.Add(bar);
            // The host's own seat management, while the game is still to start.
            if ((_online || DevHostPill) && (_room.IsRemote || DevHostPill) && Quick != true && RoomsRoutes.ManagePlayers != null)
            {
                _hostPill = HostPill();
                bar.Add(_hostPill);
                _hostGap = KkUi.Gap(8);
                bar.Add(_hostGap);
            }
            // Only for the owner of a private server room, with the route registered and the
            // remote tournaments flag on.
            if (_room.IsMine && _room.IsPrivate && _room.IsRemote
                && RoomsRoutes.CreateTournament != null && RemoteContent.Flag("tournaments"))
            {
                // Turning this private room into a tournament.
                var t = KkUi.Row(0, Align.Center);
                t.style.height = 36; t.style.maxWidth = 120;
                t.style.paddingLeft = 10; t.style.paddingRight = 10;
                t.style.backgroundColor = KkColors.GlassFill;
                Fenverel.Core.UI.Kk.Radius(t, 12); Fenverel.Core.UI.Kk.Border(t, KkColors.GlassStroke, 1);
                var word = Fenverel.Core.UI.Kk.Text(T("tournaments.create_title"), 12, KkFont.Body, KkColors.TextPrimary);
                word.style.flexShrink = 1;
                Fenverel.Core.UI.Kk.Fit(word, 8);
                t.Add(word);
                t.Add(KkUi.Gap(6));
                t.Add(KkUi.Icon("crown", 18));
                // The route may return no screen, in which case nothing is pushed.
                Fenverel.Core.UI.Kk.Tap(t, () => { var s = RoomsRoutes.CreateTournament?.Invoke(_room.Id); if (s != null) Router.Push(s); });
                bar.Add(t);
                bar.Add(KkUi.Gap(8));
            }
            if (_online && _room.IsMine && _room.IsPrivate && _room.IsRemote && RoomsRoutes.SummonPlayer != null)
            {
                bar.Add(SummonPill());
                bar.Add(KkUi.Gap(8));
            }
            if (_room.IsBint)
            {
                bar.Add(BintTag());
                bar.Add(KkUi.Gap(8));
            }
            // A pairs table shows its mode, and its host may shuffle the teams.
            if (_room.IsPairs)
            {
                bar.Add(PairsTag());
                bar.Add(KkUi.Gap(8));
                // Kept in a field so PaintPanel can hide it when ownership changes.
                if (_online && _room.IsMine && !Quick)
                {
                    _shufflePill = ShufflePill();
                    bar.Add(_shufflePill);
                    bar.Add(KkUi.Gap(8));
                }
            }
            if (RemoteContent.Flag("roomMusic"))
            {
                header.Trailing.Add(new MusicButton(MusicRoutes.Open));
                header.Trailing.Add(KkUi.Gap(8));
            }
            if (_online)
            {
                RoomChatStore.Follow(_room.Id, this);
                header.Trailing.Add(new RoomChatButton(_room.Id, () => Router.Open(new RoomChatSheet(_room.Id, null))));
                header.Trailing.Add(KkUi.Gap(8));
            }
            _wallet = new RoomsUi.WalletChips(() => RoomsRoutes.OpenStore(Router));
            header.Trailing.Add(_wallet);

            if (_online)
            {
                GameSocket.RoomEvent += OnRoomEvent;     // the host's start reaches us here
                GameSocket.ConnectionChanged += OnLink;  // drop and re-join
                Connectivity.Changed += OnNetChanged;
                // Registers the room with the rights sync; OnDispose closes it again with
                // WaitingClosed.
                RoomRightsSync.WaitingOpened(_room);
                RoomRights.Kicked += OnKicked;
                RoomRights.MemberKicked += OnMemberKicked;
                // Opens the lobby registration straight away with the current flags.
                SyncLobby();
            }
            else if (DevHostPill && RoomRights.Dev)
                RoomRights.Changed += OnDevRights;
            // The first paint fills the panel's values, buttons and hint.
            PaintPanel();
        }

        // A dev owner's seat sheet changed the arrangement locally: take it
        // over as the server would have sent it.
        private void OnDevRights()
        {
            // Ignored once the screen has closed or when dev rights are off.
            if (!Alive || !RoomRights.Dev) return;
            foreach (var member in _room.Members)
            {
                var seat = RoomRights.Find(member.UserId);
                // Members without a seat in the rights keep their old index.
                if (seat != null && seat.SeatIndex >= 0) member.SeatIndex = seat.SeatIndex;
            }
            // The computers are replaced as a whole, not merged.
            _room.Computers.Clear();
            foreach (var c in RoomRights.Computers)
                _room.Computers.Add(new RoomComputer { SeatIndex = c.SeatIndex, BotKey = c.BotKey, Name = c.Name, AvatarId = c.AvatarId });
            _roster = WaitingRoster.Build(_room, ProfileStore.DisplayName, ProfileStore.AvatarId);
            // The undecided-seats problem clears once no seat is left undecided.
            if (_problem == "ROOM_SEATS_UNDECIDED" && _room.UndecidedSeats().Count == 0) _problem = null;
            PaintSeats(animate: true);
            PaintPanel();
        }

        private void SyncLobby()
        {
            if (!_online) return;
            // The lobby counts as open while no match has started, no table is shown and the room
            // has not been left. Only the owner of a non-quick room hands over OnReady as its
            // start action.
            RoomRights.SetLobby(_room.Id, !_started && !_atTable && !_left,
                _room.IsMine && !Quick ? new Action(OnReady) : null);
        }

        // The host's own pill: opens the manage-players sheet.
        private VisualElement HostPill()
        {
            var pill = KkUi.Row(0, Align.Center);
            pill.name = "host-menu";
            pill.style.height = 36; pill.style.flexShrink = 0;
            pill.style.paddingLeft = 12; pill.style.paddingRight = 12;
            pill.style.backgroundColor = KkColors.WithAlpha(KkColors.Gold500, 0.22f);
            Fenverel.Core.UI.Kk.Radius(pill, 12); Fenverel.Core.UI.Kk.Border(pill, KkColors.Gold500, 1.5f);
            var word = Fenverel.Core.UI.Kk.Text(T("host.menu_title"), 13, KkFont.BodyBold, KkColors.Gold300);
            pill.Add(word);
            pill.Add(KkUi.Gap(6));
            pill.Add(KkUi.Icon("crown", 20));
            Fenverel.Core.UI.Kk.Tap(pill, () => RoomsRoutes.ManagePlayers?.Invoke(Router));
            return pill;
        }

        private VisualElement SummonPill()
        {
            var pill = KkUi.Row(0, Align.Center);
            pill.name = "summon-player";
            pill.style.height = 36; pill.style.maxWidth = 130;
            pill.style.paddingLeft = 10; pill.style.paddingRight = 10;
            pill.style.backgroundColor = KkColors.GlassFill;
            Fenverel.Core.UI.Kk.Radius(pill, 12); Fenverel.Core.UI.Kk.Border(pill, KkColors.Gold500, 1);
            var word = Fenverel.Core.UI.Kk.Text(T("notif.summon.button"), 12, KkFont.Body, KkColors.TextPrimary);
            word.style.flexShrink = 1;
            Fenverel.Core.UI.Kk.Fit(word, 8);
            pill.Add(word);
            pill.Add(KkUi.Gap(6));
            pill.Add(KkUi.Icon("bell", 18));
            Fenverel.Core.UI.Kk.Tap(pill, () => RoomsRoutes.SummonPlayer?.Invoke(Router, _room.Id));
            return pill;
        }

        /// <summary>
        /// Registers the current room with the rights sync; Adopt calls this after every online
        /// read.
        /// </summary>
        private void TrackRights() => RoomRightsSync.Track(_room);

        // ── The options: rounds (not for bint) and the computers' level.
        private void BuildOptions()
        {
            _options = KkUi.Row(0, Align.Center);
            KkUi.Place(_options, PhotoX, 308, PhotoW, 36);
            _options.style.justifyContent = Justify.SpaceBetween;
            var rounds = KkUi.Row(0, Align.Center);
            if (!_room.IsBint)
            {
                // A round count not among the options falls back to 7 for pairs and 5 otherwise,
                // so the segmented control always has a selected index.
                var roundOptions = _room.IsPairs ? PairRules.RoundOptions : RoomsConfig.RoundOptions;
                if (Array.IndexOf(roundOptions, _rounds) < 0) _rounds = _room.IsPairs ? 7 : 5;
                var labels = new string[roundOptions.Length];
                for (int n = 0; n < labels.Length; n++) labels[n] = roundOptions[n].ToString();
                rounds.Add(new KkSegmented(labels, Array.IndexOf(roundOptions, _rounds), 120, 26,
                    i => { _rounds = roundOptions[i]; }, 12, true));
                rounds.Add(KkUi.Gap(8));
                rounds.Add(Caption("setup.rounds"));
                _options.Add(rounds);
            }
            else _options.style.justifyContent = Justify.Center;
            var level = KkUi.Row(0, Align.Center);
            // The selected index is cast straight to BotLevel, so the three labels follow the
            // enum's order.
            level.Add(new KkSegmented(new[] { T("level.easy"), T("level.normal"), T("level.hard") }, (int)_level, 180, 26,
                i => { _level = (BotLevel)i; }, 12, true));
            level.Add(KkUi.Gap(8));
            level.Add(Caption("setup.level"));
            _options.Add(level);
            Root.Add(_options);
            // Guests of an online room see the options faded and disabled; PaintPanel redoes this
            // whenever ownership changes.
            if (_online && !_room.IsMine) _options.style.opacity = 0.5f;
            _options.pickingMode = PickingMode.Ignore;
            if (_online && !_room.IsMine) _options.SetEnabled(false);
        }

        private static Label Caption(string key)
        {
            var caption = Fenverel.Core.UI.Kk.Text(Fenverel.Core.Loc.Loc.Tr(key), 12, KkFont.Body, KkColors.TextSecondary, TextAnchor.MiddleRight);
            caption.style.maxWidth = 90;
            Fenverel.Core.UI.Kk.Fit(caption, 8);
            return caption;
        }

        // ── The panel: the info rows, the code, the buttons and the hint.
        private void BuildPanel()
        {
            _panel = KkUi.Glass(22f, null, 1f);
            KkUi.Place(_panel, 550, 64, 250, 312);
            _panel.style.paddingLeft = 16; _panel.style.paddingRight = 16;
            _panel.style.paddingTop = 16; _panel.style.paddingBottom = 12;
            _panel.style.flexDirection = FlexDirection.Column;
            // Rows are added in this order: seats, the fee when stakes are on, the turn time
            // outside Bint, privacy, and the rules row for Bint.
            _seatsValue = InfoRow(Quick ? "quick.joined" : "rooms.seats_label", true);
            if (!Fenverel.Core.App.StoreEconomy.NoStakes)
                _feeValue = InfoRow("rooms.fee_label", _room.Fee != 0);
            if (!_room.IsBint)
                _turnValue = InfoRow("rooms.turn_label", false);
            _privacyValue = InfoRow("rooms.privacy_label", false);
            if (_room.IsBint)
            {
                _rulesValue = InfoRow("bint.rules.title", false);
                _rulesValue.style.color = KkColors.Gold300;
                // The whole row opens the rules, not only its value.
                Fenverel.Core.UI.Kk.Tap(_rulesValue.parent, new Action(OpenRules));
            }
            // Rooms without a code get no code box, which leaves the copy icons null.
            if (_room.Code != null)
            {
                _codeBox = KkUi.Row(0, Align.Center);
                _codeBox.style.height = 42; _codeBox.style.marginBottom = 8;
                _codeBox.style.paddingLeft = 12; _codeBox.style.paddingRight = 12;
                _codeBox.style.justifyContent = Justify.SpaceBetween;
                _codeBox.style.backgroundColor = KkColors.GlassFillStrong;
                Fenverel.Core.UI.Kk.Radius(_codeBox, 12); Fenverel.Core.UI.Kk.Border(_codeBox, KkColors.GlassStroke, 1);
                var icons = Fenverel.Core.UI.Kk.Box(null);
                icons.style.width = 18; icons.style.height = 18;
                _copyIcon = Fenverel.Core.UI.Kk.Fill(KkUi.Icon("copy", 18));
                _checkIcon = Fenverel.Core.UI.Kk.Fill(KkUi.Icon("check", 18));
                Fenverel.Core.UI.Kk.Show(_checkIcon, false);
                icons.Add(_copyIcon);
                icons.Add(_checkIcon);
                _codeBox.Add(icons);
                var code = Fenverel.Core.UI.Kk.Text(_room.Code, 22, KkFont.BodyBold, KkColors.Gold300);
                // The code stays left to right even in right-to-left languages.
                code.languageDirection = LanguageDirection.LTR;
                code.style.letterSpacing = 2;
                _codeBox.Add(code);
                Fenverel.Core.UI.Kk.Tap(_codeBox, new Action(CopyCode));
                _panel.Add(_codeBox);
            }
            _invite = new KkButton(T("rooms.invite_friends"), Invite, ButtonStyle.Success, 218, 38, 14, 13, KkFont.Body, Cue.UiTap);
            _invite.style.marginBottom = 8;
            _panel.Add(_invite);
            _ready = new KkButton(ReadyLabel(), OnReady, ButtonStyle.Gold, 218, 44, 16, 17, KkFont.BodyBold, Cue.UiTap);
            _ready.name = "b6-start";
            _ready.style.marginBottom = 8;
            // A guest's start button is disabled; on a host-seated table it is also hidden.
            if (!CanStart) _ready.Enabled = false;
            if (HostSeats && !_room.IsMine) Fenverel.Core.UI.Kk.Show(_ready, false);
            _panel.Add(_ready);
            if (Quick)
            {
                _quickClock = Fenverel.Core.UI.Kk.Text("", 34, KkFont.BodyBold, KkColors.Gold300);
                _quickClock.name = "quick-clock";
                _quickClock.languageDirection = LanguageDirection.LTR;
                _quickClock.style.height = 46;
                _quickClock.style.marginTop = 6; _quickClock.style.marginBottom = 6;
                _panel.Add(_quickClock);
            }
            // The hint takes the panel's remaining height and shrinks its text to fit.
            _hint = Fenverel.Core.UI.Kk.Text("", 10, KkFont.Body, KkColors.TextSecondary, TextAnchor.UpperRight, true);
            _hint.style.flexGrow = 1; _hint.style.flexShrink = 1;
            Fenverel.Core.UI.Kk.Fit(_hint, 9);
            _panel.Add(_hint);
            Root.Add(_panel);
        }
    }
}
