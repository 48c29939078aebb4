/*
 * Handles the quick room, where every player presses play instead of a host starting, and the
 * rematch that follows a game; it also paints the panel and its hint for all rooms. A press shows
 * at once through SetMyPress and is then confirmed by the server, with _playPending keeping it
 * visible across room reads. After a game, PlayAgain asks for a rematch and AfterAgain routes the
 * answer to waiting, the table, a rejoin or a new search. Regain and its sheet ask the old seat
 * back and end in Reseated or SeatLost. PaintPanel and PaintHint run after every state change and
 * only write what differs.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;
using Fenverel.App;
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using Fenverel.Online;
using Fenverel.Shell;
using Fenverel.Shell.Data;
using Fenverel.Shell.Setup;

namespace Fenverel.Rooms
{
    // ───────────────────────────────────────────────────────────────────────
    // The quick room's play button and rematch, the panel's paint and its
    // hint.
    // ───────────────────────────────────────────────────────────────────────
    public sealed partial class WaitingRoomScreen
    {
        // ── A quick room's own button: there is no host to start, each
        //    player says he is ready. It sits below the table.
        private void BuildPlayNow()
        {
            if (!Quick) return;
            _playNow = new KkButton(T("r42lobby.quick.play_now"), OnPlayNow, ButtonStyle.Gold,
                PlayNowW, PlayNowH, 20, 16, KkFont.BodyBold, Cue.UiTap);
            _playNow.name = "quick-play-now";
            // Centred under the photo: 44 + (489.52 − 210) / 2 puts the left edge at 183.76.
            KkUi.Place(_playNow, PhotoX + (PhotoW - PlayNowW) / 2f, PlayNowY, PlayNowW, PlayNowH);
            Root.Add(_playNow);
        }

        // Whether my own seat has pressed play, as the room last read.
        private bool IPressed
        {
            get
            {
                foreach (var m in _room.Members)
                    if (m.IsMe) return m.QuickReady;
                return false;
            }
        }

        // Sets my own press locally, so the seat and the button move at once.
        private void SetMyPress(bool pressed)
        {
            foreach (var m in _room.Members)
                if (m.IsMe) m.QuickReady = pressed;
            // The roster is rebuilt from the changed members, so the ready badge appears along
            // with the button's new label.
            _roster = WaitingRoster.Build(_room, ProfileStore.DisplayName, ProfileStore.AvatarId);
            PaintSeats(animate: true);
            PaintPanel();
        }

        private void PaintPlayNow()
        {
            if (_playNow == null) return;
            var (ready, total) = WaitingRoster.QuickReady(_room);
            var mine = IPressed;
            // Hidden after leaving, while waiting for a running game, and while the seat is asked
            // back.
            Fenverel.Core.UI.Kk.Show(_playNow, !_left && !_lateWaiting && !_regaining);
            var admitting = QuickRematch.Deciding(_room);
            var wait = !_seatLost && !mine && !_started && admitting > 0;
            var text = _seatLost ? T("live.again_search")
                : _started ? T("r42lobby.quick.starting")
                : wait ? T("live.again_wait_button", admitting)
                : WaitingRoster.QuickPlayLabel(mine, ready, total);
            if (_playNow.Label.text != text) _playNow.SetText(text, true);
            // Jade marks a press already made, a starting game or a wait; a lost seat keeps gold
            // for the search.
            var style = !_seatLost && (mine || _started || wait) ? ButtonStyle.Success : ButtonStyle.Gold;
            if (_playNow.Style != style) _playNow.SetStyle(style);
            // Taps are taken only when a lost seat can search, or when no press, start or request
            // is outstanding.
            _playNow.pickingMode = (_seatLost || !(mine || _started || _playPending))
                ? PickingMode.Position : PickingMode.Ignore;   // every press asked once
        }

        private async void OnPlayNow()
        {
            // With the seat lost, the button searches for a new table instead.
            if (_seatLost) { SearchAnew(); return; }
            if (!Quick || _playPending || _started || _left || _atTable || _regaining || IPressed) return;
            // While others are still deciding on a rematch, the press is refused and the count of
            // deciders is told.
            if (QuickRematch.PlayNowHeld(_room))
            {
                Feedback.Play(Cue.Blocked);
                Toast(T("live.again_hold", QuickRematch.Deciding(_room)));
                return;
            }
            if (!_online)
            {
                // Offline the press is only local.
                SetMyPress(true);
                return;
            }
            // The flag is set before the optimistic press, so any Adopt during the request keeps
            // my seat ready.
            _playPending = true;
            SetMyPress(true);
            (Room fresh, string key) answer;
            try
            {
                answer = await RoomsService.QuickReady(_room.Id);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[B6] quick ready: " + e.Message);
                // A thrown request is handled as if it never reached the server.
                answer = (null, "OFFLINE");
            }
            finally { _playPending = false; }
            // The pending flag is already cleared here; if the screen closed or was left
            // meanwhile, the answer is ignored.
            if (!Alive || _left) return;
            var (fresh, key) = answer;
            if (key != null)
            {
                // Not a member or no room: read the room again.
                if (key == "ROOM_NOT_MEMBER" || key == "ROOM_NOT_FOUND")
                { Reload(); return; }
                SetMyPress(false);   // the word the server refused is no press at all
                Feedback.Play(Cue.Blocked);
                // Network failures get the offline message, and any other key the generic one.
                Toast(T(key == "OFFLINE" || key == "NOT_SENT" ? "quick.err.offline" : "r42lobby.quick.err"));
                return;
            }
            if (fresh == null) return;
            // An answer that already names a match opens its table, unless a start is already
            // under way.
            if (fresh.MatchId != null && !_started)
            {
                _started = true; _starting = false;
                Adopt(fresh);
                OpenTable(fresh.MatchId);
                return;
            }
            Adopt(fresh);
        }

        private string ReadyLabel()
        {
            if (_online || DevHostPill)
            {
                // Online rooms without host seating say start to the owner and waiting to guests.
                if (!HostSeats) return T(CanStart ? "rooms.start_online" : "rooms.waiting_host");
                return T("rooms_seating.start");
            }
            return T("rooms.ready");
        }

        // ── The panel: the rows of info, the code, and the two buttons ──
        private Label InfoRow(string key, bool ltr)
        {
            var row = KkUi.Row(0, Align.Center);
            row.style.height = 22; row.style.marginBottom = 5;
            row.style.justifyContent = Justify.SpaceBetween;
            var value = Fenverel.Core.UI.Kk.Text("", 14, KkFont.Body, KkColors.TextPrimary, TextAnchor.MiddleRight);
            if (ltr) value.languageDirection = LanguageDirection.LTR;   // "2 / 4"
            row.Add(value);
            // The value is added before its label; with space-between they sit at opposite ends of
            // the row.
            row.Add(Fenverel.Core.UI.Kk.Text(T(key), 12, KkFont.Body, KkColors.TextSecondary, TextAnchor.MiddleRight));
            _panel.Add(row);
            return value;
        }

        private void PaintPanel()
        {
            // Count up to the seated number rather than cutting.
            var seated = _room.Seats - EmptyCount - ComputerCount;
            // Example: four seats with one empty and one computer give 2 / 4. The count-up runs
            // only after the first paint and only when the number changed; -1 in _shownSeated
            // marks that nothing has been painted yet.
            if (_shownSeated >= 0 && seated != _shownSeated)
            {
                int from = _shownSeated;
                KkMotion.CountUp(_seatsValue, from, seated, 0.4f,
                    n => n + " / " + _room.Seats);
                KkMotion.Bounce(_seatsValue, 0.14f);
            }
            else _seatsValue.text = seated + " / " + _room.Seats;
            _shownSeated = seated;
            if (_feeValue != null) _feeValue.text = _room.Fee == 0 ? T("rooms.free") : RoomsText.Coins(_room.Fee);
            if (_turnValue != null) _turnValue.text = T("rooms.seconds", _room.ShownTurnSeconds);
            if (_rulesValue != null) _rulesValue.text = Fenverel.Bint.BintRulesText.Name(_room.RulesOrBook);
            _privacyValue.text = RoomsText.Privacy(_room.Privacy);
            if (_online && CanStart) _ready.Enabled = !_starting;
            var ready = ReadyLabel();
            if (((TextElement)_ready.Label).text != ready) ((TextElement)_ready.Label).text = ready;
            if (_online)
            {
                // On a host-seated table only the host sees the start button.
                _ready.Enabled = CanStart && !_starting;
                Fenverel.Core.UI.Kk.Show(_ready, !HostSeats || _room.IsMine);
            }
            // The owner-only pills follow ownership, which a room read can change.
            if (_hostPill != null) { Fenverel.Core.UI.Kk.Show(_hostPill, _room.IsMine); Fenverel.Core.UI.Kk.Show(_hostGap, _room.IsMine); }
            if (_shufflePill != null) Fenverel.Core.UI.Kk.Show(_shufflePill, _room.IsMine);
            if (Quick)
            {
                // A quick room has no host to press start and no seats to invite into.
                Fenverel.Core.UI.Kk.Show(_ready, false);
                Fenverel.Core.UI.Kk.Show(_invite, false);
                if (_codeBox != null) Fenverel.Core.UI.Kk.Show(_codeBox, false);
                if (_quickClock != null)    // hidden while the seat is asked back, or gone
                    _quickClock.style.visibility = (_regaining || _seatLost) ? Visibility.Hidden : Visibility.Visible;
                // The play button is repainted with every panel paint.
                PaintPlayNow();
            }
            // Only the host may change the options.
            if (_online && _options != null)
            {
                _options.style.opacity = _room.IsMine ? 1f : 0.5f;
                _options.SetEnabled(_room.IsMine);
            }
            PaintHint();
        }

        private void PaintHint()
        {
            string text;
            // Priority runs top down: a start problem, a fresh copy, a late join, the quick room's
            // state, the auto-start countdown, host seating, and finally the open seats.
            if (_problem != null) text = StartProblemText(_problem);
            else if (_copiedLeft > 0) text = T("rooms.copied");
            else if (_lateWaiting) text = T(_returnClosed ? "join.return_closed_lobby" : "rooms.late_waiting");
            else if (Quick)
            {
                var seated = _room.Seats - EmptyCount - ComputerCount;
                var (ready, total) = WaitingRoster.QuickReady(_room);
                var asking = WaitingRoster.QuickPending(_room);
                // Within a quick room the seat's own trouble comes first, then a start, then
                // rematch deciders, a full table and ready counts. Last comes the seat count, with
                // the wait time when the room gives one.
                text = _seatLost ? T("live.again_lost_hint")
                    : _regaining ? T("live.again_rejoining")
                    : _started ? T("quick.full")   // the panel holds until the server's word arrives
                    : asking > 0 && EmptyCount == 0 ? T("live.again_wait_all", asking)
                    : asking > 0 ? T("live.again_wait_some", asking)
                    : EmptyCount == 0 ? T("quick.full")
                    : IPressed && ready < total ? T("r42lobby.quick.hint_mine")
                    : !IPressed && ready > 0 ? T("r42lobby.quick.hint_others", ready, total)
                    : (_room.QuickWaitSeconds is int q && q > 0 ? T("r28turn.quick.hint", seated, _room.Seats, q)
                        : T("quick.hint", seated, _room.Seats));
            }
            else if (_autoStartLeft >= 0) text = T("rooms.auto_start_in", Mathf.CeilToInt(_autoStartLeft));
            else if (HostSeats)
            {
                var open = EmptyCount;
                // The owner is told how many chairs remain to decide; guests get one fixed line.
                text = _room.IsMine ? open switch { 1 => T("rooms_seating.hint_one"), 0 => T("rooms_seating.hint_ready"), _ => T("rooms_seating.hint_many", open) }
                    : T("rooms_seating.hint_guest");
            }
            else
            {
                var n = EmptyCount;
                // A guest who may not start is told what is open.
                var key = CanStart ? "waiting" : "guest";
                text = n switch
                {
                    1 => T("rooms." + key + "_one"),
                    0 => T("rooms." + key + "_full"),
                    _ => T("rooms." + key + "_many", n),
                };
            }
            // Unchanged text is not rewritten, which also leaves the colour as it was.
            if (((TextElement)_hint).text == text) return;
            _hint.text = text;
            // Problems show in coral, everything else in the secondary text colour.
            _hint.style.color = _problem != null ? KkColors.CoralLight : KkColors.TextSecondary;
        }

        /// <summary>
        /// Keys with no mapping read as the generic start error.
        /// </summary>
        public static string StartProblemText(string key)
            => Fenverel.Core.Loc.Loc.Tr(StartProblemKey(key) ?? "rooms.start_error.other");

        // The words for a start refusal, by the server's error code.
        public static string StartProblemKey(string key)
        {
            switch (key)
            {
                case "ROOM_NOT_HOST":
                case "FORBIDDEN":
                    return "rooms.start_error.not_host";
                case "ROOM_SEATS_UNDECIDED":
                    return "rooms_seating.err.ROOM_SEATS_UNDECIDED";
                case "ROOM_IN_MATCH":
                case "CONFLICT":
                    return "rooms.start_error.in_match";
                case "NOT_FOUND":
                case "ROOM_NOT_FOUND":
                    return "rooms.start_error.room_gone";
                case "OFFLINE":
                case "TIMEOUT":
                    return "rooms.start_error.offline";
                case "UNAUTHORIZED":
                    return "rooms.start_error.session";
                case "RATE_LIMITED":
                    return "rooms.start_error.busy";
                case "VALIDATION_ERROR":
                    return "rooms.start_error.settings";
                case "INTERNAL_ERROR":
                case "MALFORMED_RESPONSE":
                    return "rooms.start_failed";
                default:
                    // Null tells StartProblemText to use the generic message.
                    return null;
            }
        }

        // ── Back from a table: a quick room asks for another game.
        private async void PlayAgain()
        {
            // A room already left has nothing to ask for, so the screen simply closes.
            if (_left) { Router.Pop(); return; }
            // Every game and rematch flag is reset first, so the panel and Tick treat the room as
            // newly waiting; _againAsking then holds the clock and the polling until the answer.
            _matchOver = false;
            _started = false;
            _atTable = false;
            _lateWaiting = false;
            _regaining = false;
            _seatLost = false;
            _pollIn = 0;
            _quickOverdueAsks = 0;
            _quickReread = false;
            _quickShown = -1;
            _againAsking = true;
            PaintPanel();
            (Room fresh, string key) answer;
            try
            {
                answer = await RoomsService.QuickAgain(_room.Id);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[B6] quick again: " + e.Message);
                // A thrown request is handled as an offline answer, which AfterAgain sorts like
                // any other.
                answer = (null, "OFFLINE");
            }
            finally { _againAsking = false; }
            if (!Alive || _left) return;
            AfterAgain(answer.fresh, answer.key);
        }

        private void AfterAgain(Room fresh, string key)
        {
            // Wait adopts the room and resyncs the socket. Table opens the named match unless one
            // has already started. Rejoin asks the seat back. Anything else searches for a new
            // table and marks this screen as left.
            switch (QuickRematch.AfterAgain(fresh, key))
            {
                case QuickRematch.Next.Wait:
                    Adopt(fresh);
                    SyncLobby();
                    Resync();
                    return;
                case QuickRematch.Next.Table:
                    Adopt(fresh);
                    if (_started) return;
                    _started = true;
                    OpenTable(fresh.MatchId);
                    return;
                case QuickRematch.Next.Rejoin:
                    Regain();
                    return;
                default:
                    QuickSearch.Again(Router, this, _room, () => { _left = true; }, "live.again_new_table");
                    return;
            }
        }

        // Asks the old seat back after it was lost between games.
        private async void Regain()
        {
            // Only one regain runs at a time; it clears any lost seat so the panel shows the
            // rejoining state.
            if (_regaining) return;
            _regaining = true;
            _seatLost = false;
            PaintPanel();
            try
            {
                var (room, gone) = await RoomsService.DetailRead(_room);
                if (!Alive || _left) return;
                // A room that is gone leads straight to a new search.
                if (gone)
                {
                    _regaining = false;
                    QuickSearch.Again(Router, this, _room, () => { _left = true; }, "live.again_new_table");
                    return;
                }
                // A read that returns no room without reporting it gone counts as a lost seat.
                if (room == null) { SeatLost(true); return; }
                var joined = await RoomsService.Join(room, false, null, false, true, null);
                if (!Alive || _left)
                {
                    // If the screen closed or was left during the join, a join whose Check is the
                    // default value is left again so the seat is not kept.
                    if (joined.Check == default) RoomsService.Leave(joined.Room);
                    return;
                }
                Regained(joined);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[B6] regain: " + e.Message);
                if (Alive && !_left) SeatLost(true);
            }
        }

        private void Regained(JoinResult result)
        {
            // The join's outcome picks the path: a confirmation sheet, the seat back, a new
            // search, a session check, or a lost seat told aloud or quietly.
            switch (QuickRematch.AfterJoin(result))
            {
                case QuickRematch.Regain.Sheet:
                    OpenRegainSheet(result);
                    return;
                case QuickRematch.Regain.Seated:
                    Reseated(result.Room);
                    return;
                case QuickRematch.Regain.Search:
                    _regaining = false;
                    QuickSearch.Again(Router, this, _room, () => { _left = true; }, "live.again_new_table");
                    return;
                case QuickRematch.Regain.Session:
                    var shown = SessionExpiry.ShowIfNeeded();
                    // The lost-seat toast is skipped when the session-expiry notice has already
                    // shown.
                    SeatLost(!shown);
                    return;
                case QuickRematch.Regain.Quiet:
                    SeatLost(false);
                    return;
                default:
                    SeatLost(true);
                    return;
            }
        }

        // The late-join sheet for taking the seat back; closing it unconfirmed
        // loses the seat.
        private void OpenRegainSheet(JoinResult result)
        {
            // The sheet only opens over this screen; anywhere else the seat is lost without a
            // word.
            if (Router.Top != this) { SeatLost(false); return; }
            var room = result.Room;
            var confirmed = false;
            var sheet = new LateJoinSheet(result.Preview, room.Name, async () =>
            {
                confirmed = true;
                try
                {
                    // The confirmed join passes the code and seat from the first answer back to
                    // the server.
                    var joined = await RoomsService.Join(room, true, result.Code, true, false, result.Seat);
                    if (!Alive || _left)
                    {
                        if (joined.Check == default) RoomsService.Leave(joined.Room);
                        return;
                    }
                    Regained(joined);
                }
                catch (Exception e)
                {
                    Debug.LogWarning("[B6] regain join: " + e.Message);
                    if (Alive && !_left) SeatLost(true);
                }
            }, room.Game);
            sheet.Closed += () =>
            {
                // The check waits for the next scheduled pass, so a confirmation that arrives
                // along with the close is seen before the seat is called lost.
                Root.schedule.Execute(() =>
                {
                    if (!confirmed && Alive && !_left && _regaining) SeatLost(false);
                });
            };
            Router.Open(sheet);
        }

        private void Reseated(Room room)
        {
            // Clears every game and seat flag, as on a fresh entry, before adopting the room.
            _regaining = false;
            _seatLost = false;
            _matchOver = false;
            _started = false;
            _atTable = false;
            _quickOverdueAsks = 0;
            if (room != null) Adopt(room);
            SyncLobby();
            PaintPanel();
            Toast(T("live.again_rejoined"));
            // The socket watch is renewed, since the seat was lost in between.
            ReopenWatch();
        }

        private async void ReopenWatch()
        {
            try
            {
                // After the watch is renewed, the room is read so the seats match.
                await WatchWithRetry();
                if (Alive) Reload();
            }
            catch (Exception e) { Debug.LogWarning("[B6] rewatch: " + e.Message); }
        }

        private void SeatLost(bool say)
        {
            _regaining = false;
            _seatLost = true;
            _matchOver = false;
            PaintPanel();
            if (!say) return;
            Feedback.Play(Cue.Blocked);
            Toast(T("live.again_lost"));
        }

        private void SearchAnew()
        {
            if (!_online) { Feedback.Play(Cue.Blocked); return; }
            QuickSearch.Again(Router, this, _room, () => { _left = true; }, "live.again_searched");
        }

        /// <summary>
        /// Builds a screen that opens with the seat already lost, so its button searches anew.
        /// </summary>
        internal static WaitingRoomScreen SeatLostCapture(Room room)
            => new WaitingRoomScreen(room) { _seatLost = true };

        // A rematch still pending for me is asked again, at most every three seconds.
        private void ReaffirmAgain(Room fresh)
        {
            if (!_online || !Quick || _atTable || _left || _started || _againAsking || _regaining || _seatLost) return;
            var me = fresh.Members.Find(m => m.IsMe);
            if (me == null || !me.QuickPending) return;
            // _reaffirmedAt starts at -10, so the first pending read passes this check at once.
            if (Time.realtimeSinceStartup - _reaffirmedAt < 3f) return;
            _reaffirmedAt = Time.realtimeSinceStartup;
            Reaffirm();
        }

        private async void Reaffirm()
        {
            try
            {
                var (fresh, key) = await RoomsService.QuickAgain(_room.Id);
                if (!Alive || _left || _regaining || _seatLost) return;
                if (fresh == null)
                {
                    // Without a room, only a Rejoin answer acts, by asking the seat back.
                    if (QuickRematch.AfterAgain(null, key) == QuickRematch.Next.Rejoin) Regain();
                    return;
                }
                // A match named in the answer opens its table unless a start is already under way.
                if (fresh.MatchId != null && !_started)
                {
                    _started = true;
                    OpenTable(fresh.MatchId);
                    return;
                }
                Adopt(fresh);
            }
            catch (Exception e) { Debug.LogWarning("[B6] quick again (re): " + e.Message); }
        }
    }
}
