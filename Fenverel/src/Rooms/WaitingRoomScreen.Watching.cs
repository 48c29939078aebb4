/*
 * Keeps the waiting room in step with the server. Socket events, a restored link and Tick all lead
 * to Resync or Reload. Resync renews the socket's watch of the room and then reads it; Reload
 * reads it and hands the result to Adopt, which repaints the seats and the panel. A match id from
 * any of these reaches OpenTable. It joins the match and pushes its table, turns late-join
 * refusals into a wait or a watched game, and retries the rest with growing delays. _opened and
 * _opening keep one match from being opened twice.
 */
using System;
using UnityEngine;
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using Fenverel.Online;
using Fenverel.Shell.Data;
using Fenverel.Shell.Setup;

namespace Fenverel.Rooms
{
    // ───────────────────────────────────────────────────────────────────────
    // How the room follows the server: socket events, reconnects, reading
    // the room, the auto-start, and opening the game's table or watching a
    // running game while waiting.
    // ───────────────────────────────────────────────────────────────────────
    public sealed partial class WaitingRoomScreen
    {
        // ── The room's socket events: the game starting, ending, or the
        //    room changing ─────────────────────────────────────────────────
        private void OnRoomEvent(string roomId, string evt, string matchId)
        {
            if (!Alive || roomId != _room.Id) return;
            if (evt == "matchStarted")
            {
                // A quick room at its table keeps its own game.
                if (Quick && _atTable || _regaining || _seatLost || matchId == null || matchId == _opened) return;
                _started = true; _starting = false;
                OpenTable(matchId);
            }
            else if (evt == "matchEnded")
            {
                // Marking the match over lets OnDispose leave the room instead of refunding.
                if (Quick && _atTable) _matchOver = true;
                if (_lateWaiting) { _lateWaiting = false; PaintHint(); }
                // A live game the window is watching ends with it.
                if (_watchScreen != null && Router.Top == _watchScreen) Router.Pop();
                CloseWatch();
                Reload();
            }
            else if (evt == "roomChanged")
            {
                Reload();
            }
        }

        // Offline in a quick room: offer to play without the network.
        private void OnNetChanged(bool online)
        {
            // Reacts only to losing the network, and only in a quick room still waiting.
            if (online || !Alive || !Quick || _atTable || _left || _started) return;
            QuickSearch.OfferOffline(Router, this, _room);
        }

        // ── The link came back: watch the room again and read it.
        private void OnLink(bool up)
        {
            if (!up || !Alive || _left) return;
            Resync();
        }

        private async void Resync()
        {
            // An overlapping resync is absorbed by the one already running.
            if (_resyncing) return;
            _resyncing = true;
            try
            {
                await WatchWithRetry();
                if (!Alive) return;
                Reload();
            }
            catch (Exception e) { Debug.LogWarning("[B6] resync: " + e.Message); }
            finally { _resyncing = false; }
        }

        // Asks the socket to watch the room, retrying after 1, 2 and 4
        // seconds; a running game it names is opened.
        private async Awaitable WatchWithRetry()
        {
            var waits = new[] { 1f, 2f, 4f };
            // At most four asks: the first at once, the others after waits of 1, 2 and 4 seconds;
            // the loop stops early if the screen closes.
            for (int i = 0; Alive; i++)
            {
                var (ok, matchId, key) = await GameSocket.WatchRoomAck(_room.Id);
                if (!Alive) return;
                // Not a member: the read decides whether the seat is gone.
                if (key == "ROOM_NOT_MEMBER")
                { Reload(); return; }
                if (ok)
                {
                    if (matchId != null && matchId != _opened)
                    {
                        _started = true;
                        OpenTable(matchId);
                    }
                    return;
                }
                if (i >= waits.Length) return;  // the tick and the next event still speak
                await Awaitable.WaitForSecondsAsync(waits[i]);
            }
        }

        // Reads the room from the server; only the newest read is applied.
        // A room that is gone, or no longer has me, sends me away.
        private async void Reload()
        {
            if (!_room.IsRemote) return;
            // Example: reads 3 and 4 overlap and 3 returns last; its number no longer matches, so
            // it is dropped.
            var seq = ++_reloadSeq;
            try
            {
                var (fresh, gone) = await RoomsService.DetailRead(_room);
                if (!Alive || seq != _reloadSeq) return;
                // While waiting, a room that is gone, or a read whose members do not include me,
                // counts as losing the seat; an empty member list is not taken that way.
                if (_online && !_left && !_started && !_atTable
                    && (gone || fresh != null && fresh.Members.Count > 0 && !fresh.Members.Exists(m => m.IsMe)))
                {
                    // A rematch ask, a regain or a lost seat handles its own outcome, so the read
                    // leaves it alone.
                    if (_againAsking || _regaining || _seatLost) return;
                    SeatGone(gone);
                    return;
                }
                if (fresh != null) Adopt(fresh);
                // Every read rechecks the auto-start, since the empty count may have changed.
                ArmAutoStart();
            }
            catch (Exception e) { Debug.LogWarning("[B6] reload: " + e.Message); }
        }

        private void Adopt(Room fresh)
        {
            // A read without the code keeps the one already known.
            if (fresh.Code == null) fresh.Code = _room.Code;
            // When a new quick read lacks the server clock but keeps the same start time, the old
            // clock and its read time carry over so the countdown does not jump; otherwise the
            // countdown is measured from now.
            if (fresh.Quick && !fresh.ServerNow.HasValue && _room.ServerNow.HasValue && fresh.QuickStartsAt == _room.QuickStartsAt)
                fresh.ServerNow = _room.ServerNow;
            else
                _quickReadAt = Time.realtimeSinceStartup;
            // A press still in flight is kept on my seat, so the read does not undo it.
            if (_playPending)
            {
                foreach (var m in fresh.Members)
                    if (m.IsMe) m.QuickReady = true;
            }
            _room = fresh;
            if (_online)
            {
                TrackRights();
                SyncLobby();
            }
            _roster = WaitingRoster.Build(fresh, ProfileStore.DisplayName, ProfileStore.AvatarId);
            // Each read may ask a pending rematch again.
            ReaffirmAgain(fresh);
            if (_problem == "ROOM_SEATS_UNDECIDED" && fresh.UndecidedSeats().Count == 0) _problem = null;
            PaintSeats(animate: true);
            PaintPanel();
        }

        // The host's room starts by itself thirty seconds after the number of
        // empty seats last changed.
        private void ArmAutoStart()
        {
            // Only the owner of a plain online room that is still waiting gets the countdown.
            if (!_online || HostSeats || Quick || !_room.IsMine || _started || _left || _starting || _lateWaiting)
            {
                CancelAutoStart();
                return;
            }
            var empty = EmptyCount;
            if (empty == 0) { CancelAutoStart(); return; }
            // Example: with 2 seats empty the countdown starts at 30. A read still showing 2
            // leaves it running, one showing 1 restarts it at 30, and a full room cancels it.
            if (empty == _autoArmedFor) return;
            _autoArmedFor = empty;
            _autoStartLeft = RoomsConfig.AutoStartWait;
            PaintHint();
        }

        private void CancelAutoStart()
        {
            _autoArmedFor = -1;
            // With no countdown running there is no hint to repaint.
            if (_autoStartLeft < 0) return;
            _autoStartLeft = -1f;
            PaintHint();
        }

        private void RetryOpen(string matchId, string key)
        {
            var attempt = ++_openRetries;
            // Past eight attempts no more retries are scheduled.
            if (attempt > OpenRetriesMax) return;
            Debug.LogWarning("[B6] join match refused (" + key + "): retry " + attempt);
            // Only the first retry is told to the player.
            if (attempt == 1) Toast(T("rooms.open_table_retry"));
            RetryOpenLater(matchId, OpenRetryDelay(attempt));
        }

        private async void RetryOpenLater(string matchId, float delay)
        {
            try
            {
                await Awaitable.WaitForSecondsAsync(delay);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[B6] retry: " + e.Message);
                return;
            }
            // The retry is dropped if, during the wait, the screen closed, the room was left, a
            // table opened, an open got under way, or a late-join wait began.
            if (!Alive || _left || _atTable || _opening || _lateWaiting) return;
            _started = true;
            OpenTable(matchId);
        }

        // 1, 2, 4, 8 seconds, then 15.
        public static float OpenRetryDelay(int n) => Mathf.Min(15f, Mathf.Pow(2f, Mathf.Max(0, n - 1)));

        // Joins the match and pushes its table; a late join waits (and may
        // watch the game), other refusals retry.
        private async void OpenTable(string matchId)
        {
            // _opened is set before the join, so an event for the same match during the await is
            // ignored.
            if (_opening || matchId == _opened) return;
            _opening = true;
            _opened = matchId;
            CancelAutoStart();
            try
            {
                if (_room.IsBint)
                {
                    await OpenBintTable(matchId);
                    return;
                }
                var (session, key) = await OnlineMatchSession.Join(matchId, _room.Id, LeaveRoomOnline);
                if (!Alive)
                {
                    // A session joined after the screen closed is closed again.
                    session?.Close();
                    return;
                }
                if (session == null)
                {
                    GameSocket.LeaveMatch(matchId);
                    // The id is cleared so a retry or a later event can open the same match.
                    if (_opened == matchId) _opened = null;
                    _atTable = false;
                    _started = false;
                    if (LateJoinKeys.Contains(key))
                    {
                        _lateWaiting = true;
                        _returnClosed = key == ReturnClosedKey;
                        PaintHint();
                        // Only a wait for the next round watches the game; forbidden or closed
                        // returns just show the hint.
                        if (key == "MATCH_WAITING_NEXT_ROUND") OpenWatch(matchId);
                    }
                    else RetryOpen(matchId, key);
                    return;
                }
                // A successful join resets the retry count.
                _openRetries = 0;
                _atTable = true;
                SyncLobby();
                if (_lateWaiting) { _lateWaiting = false; PaintHint(); }
                Music.Stop();
                var table = RoomsRoutes.OnlineTable(session);
                var watching = _watchScreen != null && Router.Top == _watchScreen;
                CloseWatch();
                // When the spectated game is on top, the real table takes its place instead of
                // being pushed over it.
                if (watching) Router.Replace(table);
                else Router.Push(table);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[B6] open table: " + e.Message);
                if (_opened == matchId) _opened = null;
            }
            finally { _opening = false; }
        }

        // Watches the running game while waiting for the next round; once I
        // am seated in it, its table opens.
        private async void OpenWatch(string matchId)
        {
            // One watch at a time, never the same match twice, and never for Bint rooms.
            if (_watchOpening || _watch != null || matchId == null || _watchedMatch == matchId || !_online || _left || _room.IsBint) return;
            _watchOpening = true;
            _watchedMatch = matchId;
            var roomId = _room.Id;
            try
            {
                var (session, key) = await OnlineMatchSession.Watch(roomId, matchId, () => GameSocket.StopWaiterFeed(roomId), true);
                if (session == null)
                {
                    Debug.LogWarning("[B6] watch while waiting: " + key);
                    return;
                }
                // By the time the watch is ready, the wait may be over or another screen or sheet
                // may be on top; the session is then closed without being shown.
                if (!Alive || !_lateWaiting || _atTable || Router.Top != this || Router.HasSheet)
                {
                    session.Close();
                    return;
                }
                _watch = session;
                session.CastChanged += () =>
                {
                    // The handler of a watch that has since been replaced does nothing.
                    if (_watch != session) return;
                    foreach (var seat in session.Seats)
                    {
                        if (seat != null && !seat.IsBot && seat.UserId == Fenverel.Shell.Data.Session.UserId)
                        {
                            OpenTable(session.MatchId);
                            return;
                        }
                    }
                };
                _watchScreen = SpectateFlow.Table(session, null);
                Music.Stop();
                Router.Push(_watchScreen);
                KkToast.Show(_watchScreen.Root, T("r28turn.waiter.toast"), 330);
            }
            catch (Exception e) { Debug.LogWarning("[B6] watch while waiting: " + e.Message); }
            finally { _watchOpening = false; }
        }

        private void CloseWatch()
        {
            var watch = _watch;
            // The fields are cleared first, so a second call finds nothing to close.
            _watch = null;
            _watchScreen = null;
            if (watch == null) return;
            watch.Close();
        }

        private async Awaitable OpenBintTable(string matchId)
        {
            var (session, key) = await BintOnlineSession.Join(matchId, _room.Id, LeaveRoomOnline);
            if (!Alive)
            {
                session?.Close();
                return;
            }
            if (session == null)
            {
                GameSocket.LeaveMatch(matchId);
                if (_opened == matchId) _opened = null;
                _atTable = false;
                _started = false;
                if (LateJoinKeys.Contains(key))
                {
                    _lateWaiting = true;
                    PaintHint();
                }
                return;
            }
            _atTable = true;
            SyncLobby();
            if (_lateWaiting) { _lateWaiting = false; PaintHint(); }
            Music.Stop();
            Router.Push(RoomsRoutes.OnlineBintTable(session, _room));
        }

        // Back on this screen: a watched game is dropped; back from a table,
        // a quick room asks for another game, any other room waits again.
        public override void OnResume()
        {
            // Back here from the watched game, its references are forgotten.
            if (_watchScreen != null && Router.Top == this)
            {
                _watch = null;
                _watchScreen = null;
            }
            if (!_online || !_atTable) return;
            // Back from a quick room's table the rematch is asked for; other rooms return to
            // waiting and read at once.
            if (Quick) { PlayAgain(); return; }
            _started = false;
            _atTable = false;
            // Zeroing the poll timer makes the next Tick read as well.
            _pollIn = 0;
            SyncLobby();
            Reload();
        }

        private float _reaffirmedAt = -10f;   // the last time a pending rematch was asked again

        /// <summary>
        /// Handed to the match sessions as their leave action; it ends any countdown and leaves the
        /// server room.
        /// </summary>
        private void LeaveRoomOnline()
        {
            if (_left) return;       // only once
            _left = true;
            CancelAutoStart();
            RoomsService.Leave(_room);
        }
    }
}
