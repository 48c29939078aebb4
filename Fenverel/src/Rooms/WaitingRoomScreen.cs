/*
 * Holds the waiting room's shared state: the room as last read, the roster built from it, and a
 * set of flags that every part of the screen checks before it acts. The constructor fixes whether
 * the room follows the server. Building lays out the board and subscribes to socket and rights
 * events, and disposal undoes those subscriptions and settles the entry fee. The flags move
 * together: a start sets _started, a pushed table sets _atTable, and any departure sets _left, so
 * disposal neither refunds nor leaves twice.
 */
using System;
using System.Collections.Generic;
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
using Fenverel.Store;

namespace Fenverel.Rooms
{
    // ───────────────────────────────────────────────────────────────────────
    // The waiting room: the board with the seats around the photo, the
    // options below it and the panel with the room's details and the start
    // button. Online this only follows the server; solo, anyone may press
    // for a table.
    // ───────────────────────────────────────────────────────────────────────
    public sealed partial class WaitingRoomScreen : ShellScreen
    {
        // Seat positions in the backdrop.
        private static readonly Dictionary<SeatSlot, Vector2> Anchors = new()
        {
            [SeatSlot.Top] = new(288.76f, 74f),
            [SeatSlot.Right] = new(503.02f, 147.1f),
            [SeatSlot.Bottom] = new(288.76f, 206.2f),
            [SeatSlot.Left] = new(74f, 147.1f),
            [SeatSlot.TopLeft] = new(146f, 72f),
            [SeatSlot.TopRight] = new(431.5f, 72f),
            [SeatSlot.BottomLeft] = new(177.5f, 212f),
            [SeatSlot.BottomRight] = new(400f, 212f),
        };

        // Join answers that mean "wait for the running game", not "retry".
        private static readonly HashSet<string> LateJoinKeys = new() { "MATCH_WAITING_NEXT_ROUND", "MATCH_FORBIDDEN", ReturnClosedKey };
        /// <summary>
        /// OpenTable also tests this key on its own, where it sets _returnClosed and so picks the
        /// lobby hint about a closed return window.
        /// </summary>
        private const string ReturnClosedKey = "MATCH_RETURN_CLOSED";

        /// <summary>
        /// Where the table photo sits on the screen; the pill bar, the options and the play button
        /// are all laid out from PhotoX and PhotoW.
        /// </summary>
        private const float PhotoX = 44f, PhotoY = 70f, PhotoW = 489.52f, PhotoH = 226.2f;
        /// <summary>
        /// Column is the width of one seat view and Avatar the diameter of its face disc;
        /// PaintSeats shifts each anchor left by 48, half of Column, to centre the seat on it.
        /// </summary>
        private const float Column = 96f, Avatar = 52f;

        /// <summary>
        /// The fee paid on entry, which OnDispose refunds unless the game began or the room was
        /// left some other way.
        /// </summary>
        private readonly int _feePaid;
        private Room _room;
        private List<WaitingSeat> _roster;
        /// <summary>
        /// True only for a server room while the game socket is available, and fixed for the life
        /// of the screen; everything that talks to the server checks it first.
        /// </summary>
        private readonly bool _online;
        /// <summary>
        /// Set once a match is asked for or announced; while it holds, disposal keeps the fee.
        /// </summary>
        private bool _started;
        /// <summary>
        /// _left marks any departure and is never cleared, so leaving, refunding and kicking each
        /// happen once; _starting is a start request in flight; _atTable means a table screen is
        /// pushed over this one.
        /// </summary>
        private bool _left, _starting, _atTable;
        /// <summary>
        /// Set when a join answer is one of LateJoinKeys: the hint says so, and polling resyncs
        /// instead of only reading.
        /// </summary>
        private bool _lateWaiting;
        /// <summary>
        /// Set when a quick room's match ends while its table is open; disposal then leaves the
        /// room instead of refunding.
        /// </summary>
        private bool _matchOver;
        private bool _returnClosed;  // the last ask found no return window at all
        private bool _againAsking;
        private bool _regaining;     // the old seat is asked back
        private bool _seatLost;      // the old seat is gone: search anew is all that is left
        private OnlineMatchSession _watch;     // a live game watched while waiting
        private KkScreen _watchScreen;
        private string _watchedMatch;         // the live game already being watched
        private bool _watchOpening;
        /// <summary>
        /// _problem is a server error key that the hint shows through StartProblemText; _opened is
        /// the match id last handed to OpenTable, so the same match is not joined twice.
        /// </summary>
        private string _problem, _opened;
        private bool _opening;
        /// <summary>
        /// Bumped by every Reload; a read whose number is no longer the newest is dropped.
        /// </summary>
        private int _reloadSeq;
        /// <summary>
        /// Seconds until Tick's next periodic read; set to 5 after each read, and zeroed to read at
        /// once.
        /// </summary>
        private float _pollIn;
        /// <summary>
        /// Seconds the copied check still shows after a copy; Tick counts it down from 1.6.
        /// </summary>
        private float _copiedLeft;

        private VisualElement _photo, _seatLayer, _options, _panel;
        private Label _seatsValue, _feeValue, _turnValue, _rulesValue, _privacyValue;
        private VisualElement _codeBox, _copyIcon, _checkIcon;
        private KkButton _invite, _ready;
        private Label _hint;
        private Label _quickClock;
        private KkButton _playNow;
        private bool _playPending;   // the request is out, the word not back
        private float _quickReadAt;  // this local second the held time was read
        private bool _quickReread;   // the clock asked for once, at its end

        private RoomsUi.WalletChips _wallet;
        private bool _moving;          // one move at a time, till the answer returns

        private VisualElement _hostPill;    // the head's own seat-management pill
        private VisualElement _hostGap;     // the space the pill leaves with it
        private VisualElement _shufflePill; // a table's own push for shuffling the teams

        public bool DevHostPill;

        /// <summary>
        /// RefundSeen waits at most this many seconds for the wallet log, then looks back over
        /// RefundWindow for this room's refund.
        /// </summary>
        private const float RefundReadSeconds = 3f;
        private static readonly TimeSpan RefundWindow = TimeSpan.FromMinutes(30);
        public const string RefundTitleKey = "wallet.tx.roomEntryRefund";

        private const float PlayNowW = 210f, PlayNowH = 40f, PlayNowY = 304f;

        public const int QuickOverdueMax = 12;
        private int _quickOverdueAsks;
        private bool _resyncing;
        private const int OpenRetriesMax = 8;
        private int _openRetries;

        /// <summary>
        /// The options the host picks; an online start sends them, and offline they go straight to
        /// the table.
        /// </summary>
        private BotLevel _level = BotLevel.Normal;
        private int _rounds = 5;
        /// <summary>
        /// Seconds left before the host's automatic start; -1 means no countdown is running.
        /// </summary>
        private float _autoStartLeft = -1f;
        /// <summary>
        /// The empty-seat count the countdown was armed for, so it restarts only when that count
        /// changes.
        /// </summary>
        private int _autoArmedFor = -1;
        /// <summary>
        /// The current view for each seat and the key it was drawn from; PaintSeats rebuilds a seat
        /// only when its key changes.
        /// </summary>
        private readonly Dictionary<SeatSlot, VisualElement> _seatViews = new();
        private readonly Dictionary<SeatSlot, string> _seatKeys = new();
        /// <summary>
        /// The last whole second shown on the quick clock and the last seated count shown; -1
        /// forces the first paint and skips the count-up animation.
        /// </summary>
        private int _quickShown = -1;
        private int _shownSeated = -1;

        public WaitingRoomScreen(Room room, int feePaid = 0)
        {
            _room = room;
            _feePaid = feePaid;
            // A remote room opened while the socket is down is treated as offline for as long as
            // this screen lives.
            _online = room.IsRemote && GameSocket.Available;
            _roster = WaitingRoster.Build(room, ProfileStore.DisplayName, ProfileStore.AvatarId);
            _quickReadAt = Time.realtimeSinceStartup;
            // Pairs rooms default to 7 rounds, which matches BuildOptions' fallback for pairs.
            if (room.IsPairs) _rounds = 7;
        }

        // The side the pairs rules give a seat, or -1 where there are none.
        private int TeamOf(WaitingSeat seat)
        {
            // Returns -1 outside pairs, for an unnumbered seat, or when PairRules does not support
            // this seat count.
            if (!_room.IsPairs || seat.SeatIndex < 0 || !PairRules.Supports(_room.Seats)) return -1;
            return PairRules.TeamOf(seat.SeatIndex, _room.Seats);
        }

        /// <summary>
        /// Any member of an online pairs room that the host does not seat may move; only the room's
        /// owner may shuffle. Both stay closed while another move or shuffle is awaited.
        /// </summary>
        private bool CanMove => _room.IsPairs && _online && !HostSeats && !Quick && !_started && !_atTable && !_moving;
        private bool CanShuffle => _room.IsPairs && _online && _room.IsMine && !Quick && !_started && !_atTable && !_moving;

        // A private table whose host decides every seat.
        private bool HostSeats => (_online || DevHostPill) && _room.IsPrivate && (_room.IsRemote || DevHostPill);
        /// <summary>
        /// Only the owner arranges a host-seated table, and only before its match begins.
        /// </summary>
        private bool CanArrange => HostSeats && _room.IsMine && !_started && !_atTable;
        /// <summary>
        /// Offline anyone may start; online only the owner.
        /// </summary>
        private bool CanStart => !_online || _room.IsMine;

        public override bool KeepsScreenAwake => true;

        private bool Quick => _room.Quick;

        /// <summary>
        /// Null outside quick rooms, and below zero once the quick start time has passed, which
        /// Tick and TickQuick treat as overdue.
        /// </summary>
        private float? QuickLeft => Quick ? _room.QuickRemaining(_quickReadAt, Time.realtimeSinceStartup) : null;

        private int EmptyCount => WaitingRoster.Empty(_roster);
        private int ComputerCount => WaitingRoster.Computers(_roster);

        // What the invite button does: the invite sheet if this room is on
        // the server, else the code copied.
        private void Invite()
        {
            // Falls back to copying the code when the room is local or no invite route is
            // registered.
            if (_room.IsRemote && RoomsRoutes.InviteFriends != null) RoomsRoutes.InviteFriends(Router, _room.Id);
            else CopyCode();
        }

        private void CopyCode()
        {
            if (!RoomsUi.CopyCode(_room.Code))
            {
                Feedback.Play(Cue.Blocked);      // platform refused — say so
                return;
            }
            // Tick counts this down and then swaps the icons back; _checkIcon is null when the
            // room has no code box.
            _copiedLeft = RoomsConfig.CopiedFeedback;
            if (_checkIcon != null)
            {
                Fenverel.Core.UI.Kk.Show(_copyIcon, false);
                Fenverel.Core.UI.Kk.Show(_checkIcon, true);
                KkMotion.Pop(_checkIcon, 0f, 0.5f, 0.4f);
                KkMotion.Bounce(_codeBox, 0.06f);
            }
            PaintHint();
            KkMotion.Pop(_hint, 0f, 0.95f, 0.14f);
        }

        protected override void OnDispose()
        {
            // Undoes the subscriptions and registrations that Build made.
            CloseWatch();
            RoomMusic.Detach(_room.Id);
            RoomRights.Changed -= OnDevRights;
            if (_online)
            {
                GameSocket.RoomEvent -= OnRoomEvent;
                RoomRights.Kicked -= OnKicked;
                RoomRights.MemberKicked -= OnMemberKicked;
                RoomRights.SetLobby(_room.Id, false, null);
                RoomRightsSync.WaitingClosed(_room.Id);
                GameSocket.ConnectionChanged -= OnLink;
                Connectivity.Changed -= OnNetChanged;
                GameSocket.UnwatchRoom(_room.Id);
                RoomChatStore.Unfollow(_room.Id, this);
            }
            // A quick room that lost or is asking back its seat owes nothing;
            // one whose game is over leaves the room.
            if (_seatLost || _regaining) { _left = true; return; }
            if (_online && Quick && _matchOver && !_left)
            {
                _left = true;
                RoomsService.Leave(_room);
                return;
            }
            if (_started || _left) return;     // the game keeps the entry fee
            // Set before the refund so that a second disposal cannot refund again.
            _left = true;
            RoomsService.Refund(_room, _feePaid);
        }
    }
}
