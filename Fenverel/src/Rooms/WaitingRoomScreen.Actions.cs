/*
 * Carries out what the user or the server asks of the room: leaving when kicked or when the seat
 * disappears, pairs team moves and shuffles, the host's chair sheet, and the start itself. The
 * network actions share one pattern. A guard flag is set and the server is awaited. Alive is then
 * checked, because the screen may be gone by then. A refusal becomes a localized message followed
 * by Reload. Departures set _left before anything else, so OnDispose neither refunds nor leaves
 * again.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;
using Fenverel.App;
using Fenverel.Bint;
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using Fenverel.Domain;
using Fenverel.Online;
using Fenverel.Social.RoomChat;
using Fenverel.Shell;
using Fenverel.Shell.Data;
using Fenverel.Shell.Setup;
using Fenverel.Table;

namespace Fenverel.Rooms
{
    // ───────────────────────────────────────────────────────────────────────
    // The room's actions: being kicked or losing the seat, the pairs and
    // rules tags, moving seats and shuffling teams, the host's chair sheet,
    // and starting the game.
    // ───────────────────────────────────────────────────────────────────────
    public sealed partial class WaitingRoomScreen
    {
        // ── The host removed us from the room: back home, with the reason.
        private void OnKicked(string roomId)
        {
            if (roomId != _room.Id || !Alive) return;
            _left = true;
            CancelAutoStart();
            // The router is kept in a local because Reset takes this screen off the stack; the
            // toast then lands on whatever screen is on top.
            var router = Router;
            Feedback.Play(Cue.Blocked);
            router.Reset(AppRoutes.Home());
            var top = router.Top;
            if (top != null) KkToast.Show(top.Root, T(KickNotice.CurrentKey), 330);
        }

        private async void SeatGone(bool roomGone)
        {
            _left = true;                       // nothing left to refund, or to tell a host
            CancelAutoStart();
            Feedback.Play(Cue.Blocked);
            var router = Router;
            var paid = _feePaid > 0;
            var name = _room.Name;
            // A screen on top pops back to where it came from; one buried under others resets the
            // stack to home.
            if (router.Top == this) router.Pop();
            else router.Reset(AppRoutes.Home());
            // The toast key tells a closed room apart from a seat dropped while the room lives on.
            var key = roomGone ? "join.room_closed" : "join.left_absent";
            try
            {
                // A paid seat that was dropped is told as a refund only when
                // the wallet's log shows the refund for this room.
                if (!roomGone && paid && await RefundSeen(name))
                    key = "join.left_absent_refund";
            }
            catch (Exception e) { Debug.LogWarning("[B6] refund read: " + e.Message); }
            // The toast shows even when the refund read failed, using the key chosen so far.
            var top = router.Top;
            if (top != null)
                KkToast.Show(top.Root, T(key), 330);
            // A paid seat refreshes the wallet either way, so the balance catches up with any
            // refund.
            if (paid) WalletStore.Refresh();
        }

        // Refreshes the wallet's log, waiting at most a few seconds, and
        // looks for this room's refund in it.
        private static async Awaitable<bool> RefundSeen(string roomName)
        {
            // The refresh is started and then polled frame by frame rather than awaited, so the
            // wait can end after RefundReadSeconds even if the refresh never completes.
            var refresh = Fenverel.Store.WalletLedger.Refresh().GetAwaiter();
            var deadline = Time.realtimeSinceStartup + RefundReadSeconds;
            while (!refresh.IsCompleted && Time.realtimeSinceStartup < deadline)
                await Awaitable.NextFrameAsync();
            // An unfinished refresh counts as no refund. The window reaches back 30 minutes, so a
            // refund logged 40 minutes ago is not taken as this room's.
            return refresh.IsCompleted
                && RefundedIn(Fenverel.Store.WalletLedger.Rows, roomName, DateTime.Now - RefundWindow);
        }

        // Whether the rows hold a room-entry refund for this room name since
        // the given time.
        public static bool RefundedIn(System.Collections.Generic.IReadOnlyList<Fenverel.Store.WalletTx> rows, string roomName, DateTime since)
        {
            if (rows == null) return false;
            foreach (var t in rows)
            {
                // A row counts only with the room-entry refund title, a time inside the window,
                // and the room name as its first argument; rows without arguments are skipped.
                if (t != null && t.TitleKey == RefundTitleKey
                    && t.At >= since && t.Args != null && t.Args.Length > 0 && t.Args[0] == roomName)
                    return true;
            }
            return false;
        }

        // The host removed another member: say who, and read the room again.
        private void OnMemberKicked(string roomId, string name)
        {
            if (roomId != _room.Id || !Alive) return;
            // No toast while a table covers this screen, but the room is read again in every case.
            if (!string.IsNullOrEmpty(name) && !_atTable)
                Toast(T("host.member_kicked", name));
            Reload();
        }

        private VisualElement BintTag()
        {
            // A custom rule set is tagged for what it is; tapping opens the rules.
            var tag = KkUi.Row(0, Align.Center);
            tag.style.height = 36; tag.style.maxWidth = 150;
            tag.style.paddingLeft = 10; tag.style.paddingRight = 10;
            tag.style.backgroundColor = KkColors.WithAlpha(KkColors.Gold500, 0.16f);
            Fenverel.Core.UI.Kk.Radius(tag, 12); Fenverel.Core.UI.Kk.Border(tag, KkColors.Gold500, 1);
            // A custom rule set reads as the game's name plus the custom tag; otherwise the tag
            // shows a plain rules label.
            var word = Fenverel.Core.UI.Kk.Text(_room.HasCustomRules
                ? T("bint.game.bint") + " · " + T("bint.rules.custom_tag") : T("bint.rooms.tag_rules"),
                12, KkFont.Body, KkColors.Gold300);
            word.style.flexShrink = 1;
            Fenverel.Core.UI.Kk.Fit(word, 8);
            tag.Add(word);
            Fenverel.Core.UI.Kk.Tap(tag, new Action(OpenRules));
            return tag;
        }

        // ── The pairs tag: the pairs help button and the mode's name.
        private VisualElement PairsTag()
        {
            var tag = KkUi.Row(0, Align.Center);
            tag.name = "pairs-tag";
            tag.style.height = 36;
            tag.style.paddingLeft = 6; tag.style.paddingRight = 10;
            // Coloured with team 0's colour, the same one TeamLook gives that team's marks on the
            // seats.
            tag.style.backgroundColor = KkColors.WithAlpha(TeamLook.Color(0), 0.16f);
            Fenverel.Core.UI.Kk.Radius(tag, 12); Fenverel.Core.UI.Kk.Border(tag, TeamLook.Color(0), 1);
            tag.Add(PairsHelp.Button(Root));
            tag.Add(KkUi.Gap(6, 0));
            tag.Add(Fenverel.Core.UI.Kk.Text(T("pairs.mode_pairs"), 12, KkFont.Body, KkColors.TextPrimary));
            return tag;
        }

        // ── Shuffle the teams: the server deals the new sides.
        private VisualElement ShufflePill()
        {
            var pill = KkUi.Row(0, Align.Center);
            pill.name = "pairs-shuffle";
            pill.style.height = 36; pill.style.maxWidth = 120;
            pill.style.paddingLeft = 10; pill.style.paddingRight = 10;
            pill.style.backgroundColor = KkColors.GlassFill;
            Fenverel.Core.UI.Kk.Radius(pill, 12); Fenverel.Core.UI.Kk.Border(pill, KkColors.GlassStroke, 1);
            var word = Fenverel.Core.UI.Kk.Text(T("pairs.shuffle"), 12, KkFont.Body, KkColors.TextPrimary);
            word.style.flexShrink = 1;
            Fenverel.Core.UI.Kk.Fit(word, 8);
            pill.Add(word);
            Fenverel.Core.UI.Kk.Tap(pill, new Action(Shuffle));
            return pill;
        }

        private async void Shuffle()
        {
            // _moving blocks a second press and closes CanMove until the answer arrives; finally
            // reopens both even after an exception.
            if (!CanShuffle) return;
            _moving = true;
            try
            {
                var problem = await RoomsService.ShuffleTeams(_room);
                // The screen may have closed during the request, in which case nothing is painted.
                if (!Alive) return;
                if (problem != null) { TeamProblem(problem); return; }
                Reload();
            }
            catch (Exception e) { Debug.LogWarning("[B6] shuffle: " + e.Message); }
            finally { _moving = false; }
        }

        // ── A player moves to another seat, and so to another team. The
        //    server decides; a refusal is told and the room read again.
        private async void MoveTo(int seatIndex)
        {
            // The same guard as Shuffle. The move is only asked for here; the seat changes when
            // Reload brings the room back.
            if (!CanMove) return;
            _moving = true;
            try
            {
                var problem = await RoomsService.MoveSeat(_room, seatIndex);
                if (!Alive) return;
                if (problem != null) { TeamProblem(problem); return; }
                Feedback.Play(Cue.Coins);
                Reload();
            }
            catch (Exception e) { Debug.LogWarning("[B6] move seat: " + e.Message); }
            finally { _moving = false; }
        }

        private void TeamProblem(string key)
        {
            Feedback.Play(Cue.Blocked);
            // Server keys become pairs.move_error.<key>, and a key with no text falls back to the
            // generic message. The room is read again either way, since the seats may have
            // changed.
            var locKey = "pairs.move_error." + key;
            Toast(Fenverel.Core.Loc.Loc.Has(locKey) ? T(locKey) : T("pairs.move_error.other"));
            Reload();
        }

        private void OpenRules()
        {
            Router.Push(BintPanels.RulesScreen(_room.RulesOrBook, _room.Seats));
        }

        // The host's sheet for one chair: a player, a computer, or empty.
        // Anyone else is told why the chair is not theirs to arrange.
        private void OnChair(int seatIndex)
        {
            // Quick rooms have no arranged seats at all.
            if (Quick) { Feedback.Play(Cue.Blocked); return; }
            if (CanArrange) { Router.Open(new RoomSeatsSheet(seatIndex)); return; }
            Feedback.Play(Cue.Blocked);
            // A started match or an open table explains the lock; otherwise a guest is told the
            // chairs are the host's.
            Toast(T(_started || _atTable ? "rooms_seating.locked" : "rooms_seating.guest_tap"));
        }

        private void OnReady()
        {
            // Offline, only a dev host-seated room checks for undecided chairs before starting.
            if (!_online && DevHostPill && HostSeats && _room.UndecidedSeats().Count > 0)
            {
                _problem = "ROOM_SEATS_UNDECIDED";
                PaintPanel();
                KkMotion.Shake(_hint, 4f, 3);
                Feedback.Play(Cue.Blocked);
                return;
            }
            if (!_online)
            {
                // Marked as started so disposal keeps the fee. Offline the table is pushed at once
                // with the chosen level, plus the rounds for non-Bint rooms.
                _started = true;
                Music.Stop();
                Router.Push(_room.IsBint ? RoomsRoutes.OfflineBintTable(_room, _level) : RoomsRoutes.OfflineTable(_room, _level, _rounds));
                return;
            }
            if (!CanStart) { Feedback.Play(Cue.Blocked); return; }
            StartOnline();
        }

        // Start the match asked of the server: a rejection says why, in words.
        private async void StartOnline()
        {
            // Both the button and the auto-start countdown land here; _starting keeps a second
            // press from sending a second start.
            if (!_online || _starting || !_room.IsMine) return;
            // The countdown is cancelled first so it cannot fire another start while this one is
            // awaited.
            CancelAutoStart();
            // A host who has not yet decided a free seat is told to decide
            // it, not sent to start short-handed.
            if (HostSeats && _room.UndecidedSeats().Count > 0)
            {
                _problem = "ROOM_SEATS_UNDECIDED";
                PaintPanel();
                KkMotion.Shake(_hint, 4f, 3);
                Feedback.Play(Cue.Blocked);
                foreach (var seat in _roster)        // say which, on the board
                    if (seat.Occupant == null && _seatViews.TryGetValue(seat.Slot, out var open))
                        KkMotion.Shake(open, 5f, 3);
                return;
            }
            // PaintPanel disables the button while _starting is true, and the hint loses any old
            // problem.
            _starting = true;
            _problem = null;
            PaintPanel();
            try
            {
                var (matchId, key) = _room.IsBint
                    ? await GameSocket.StartBint(_room.Id, _level, HostSeats)
                    : await GameSocket.Start(_room.Id, _rounds, _level, HostSeats);
                if (!Alive) return;
                _starting = false;
                if (matchId != null)
                {
                    _started = true;
                    PaintPanel();
                    // A matchStarted event may already have opened this match; _opened keeps it
                    // from opening twice.
                    if (matchId != _opened) OpenTable(matchId);
                }
                else
                {
                    // The error key reaches the hint through StartProblemText, and the room is
                    // read again to show why.
                    _problem = key;
                    PaintPanel();
                    KkMotion.Shake(_hint, 4f, 3);
                    Feedback.Play(Cue.Blocked);
                    Reload();
                }
            }
            catch (Exception e)
            {
                // A thrown request leaves no problem text; only the button is enabled again.
                Debug.LogWarning("[B6] start: " + e.Message);
                _starting = false;
                if (Alive) PaintPanel();
            }
        }
    }
}
