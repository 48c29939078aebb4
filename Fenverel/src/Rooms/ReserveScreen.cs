/*
 * Reserves a place in a full room's queue when the screen is entered, then keeps the queue list
 * painted and answers seat offers until the player leaves. OnEnter subscribes to the socket's
 * offer events and calls Load. Load asks RoomsService.Reserve, routes any refusal through Refused,
 * then reads and paints the queue and sets _loaded so Tick starts polling through Refresh. Offer
 * events for this room shorten the poll countdown. Offers from the socket and from the polled
 * queue both pass through ShowOffer, which keeps at most one sheet open and skips repeats.
 * OnDispose removes the subscriptions.
 */
using System.Collections.Generic;
using Fenverel.Core.Audio;
using Fenverel.Core.UI;
using Fenverel.Online;
using Fenverel.Shell;
using Fenverel.Shell.Data;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Rooms
{
    /// <summary>Waiting for a seat in a full room. The server queue is polled while seat offers arrive over the game socket.</summary>
    public sealed class ReserveScreen : ShellScreen
    {
        /// <summary>
        /// Answers RefusalOf sorts a server refusal code into; Refused switches on them, and None
        /// falls to its default branch, which leaves the screen in place.
        /// </summary>
        public enum Refusal
        {
            None,
            JoinNow,
            MySeat,
            QueueFull,
            Leave,
            Busy,
        }

        private readonly Room _room;
        private VisualElement _match, _queueCard, _queue, _spinner;
        private Label _state;
        private KkButton _cancel;
        /// <summary>
        /// Whether Reserve reported the place held; Paint gets it so an empty list shows the
        /// unreachable line only when nothing is held.
        /// </summary>
        private bool _held;
        /// <summary>
        /// Set while Refresh awaits the queue, so a Tick or offer that brings the poll forward
        /// cannot start a second overlapping read.
        /// </summary>
        private bool _reading;
        /// <summary>
        /// The open offer sheet; its Closed handler clears it, and while it is set ShowOffer opens
        /// no other.
        /// </summary>
        private SeatOfferSheet _offer;
        /// <summary>
        /// Room id and expiry of the last offer opened, so one offer delivered both by socket and
        /// by poll opens only once.
        /// </summary>
        private string _offerKey;

        /// <summary>
        /// Optional code passed to Reserve and Join, and the first fallback for socket offers that
        /// arrive without a code.
        /// </summary>
        private readonly string _code;

        public ReserveScreen(Room room, string code = null)
        {
            _room = room;
            _code = code;
        }

        public override void Build()
        {
            _match = KkUi.Glass(18);
            KkUi.Place(_match, 470, 70, 330, 150);
            _match.style.paddingLeft = _match.style.paddingRight = 16;
            _match.style.paddingTop = 14;
            _match.style.flexDirection = FlexDirection.Column;
            var t = Kk.Text(T(_room.IsBint ? "rooms.reserve.match_bint"
                                           : "rooms.reserve.match_fenverel", _room.Name),
                16, KkFont.Title, KkColors.TextPrimary, TextAnchor.MiddleRight);
            t.style.height = 24; Kk.Fit(t, 9); _match.Add(t);
            _match.Add(KkUi.Gap(0, 10));
            VisualElement photo = RoomsUi.Photo(298, 90);
            _match.Add(photo);
            Root.Add(_match);

            var note = Kk.Text(T("rooms.reserve.note"), 11, KkFont.Body,
                KkColors.TextSecondary, TextAnchor.UpperRight, wrap: true);
            KkUi.Place(note, 470, 232, 330, 40);
            Root.Add(note);

            _queueCard = KkUi.Glass(18);
            KkUi.Place(_queueCard, 44, 70, 400, 300);
            _queueCard.style.paddingLeft = _queueCard.style.paddingRight = 16;
            _queueCard.style.paddingTop = _queueCard.style.paddingBottom = 14;
            _queueCard.style.flexDirection = FlexDirection.Column;
            var qt = Kk.Text(T("rooms.reserve.queue"), 16, KkFont.Title,
                KkColors.TextPrimary, TextAnchor.MiddleRight);
            qt.style.height = 24; _queueCard.Add(qt);
            _queueCard.Add(KkUi.Gap(0, 8));
            _queue = KkUi.Column(Align.Stretch);
            _queue.style.flexGrow = 1;
            _queueCard.Add(_queue);

            var stack = KkUi.Column(Align.Center);
            stack.style.position = Position.Absolute;
            stack.style.left = stack.style.right = 0; stack.style.top = 110;
            _spinner = RoomsUi.Spinner(24);
            stack.Add(_spinner);
            stack.Add(KkUi.Gap(0, 8));
            _state = Kk.Text(T("tournaments.loading"), 12, KkFont.Body,
                KkColors.TextSecondary, TextAnchor.MiddleCenter);
            stack.Add(_state);
            _queueCard.Add(stack);

            _cancel = new KkButton(T("rooms.reserve.cancel"), Cancel, ButtonStyle.Danger, 368, 40, 14, 14);
            _queueCard.Add(_cancel);
            Root.Add(_queueCard);
            Header("rooms.reserve.title");
        }

        public override void OnEnter()
        {
            EnterHeader();
            KkMotion.Rise(_match, 0.06f);
            KkMotion.Rise(_queueCard, 0.12f);
            KkMotion.PopButton(_cancel, 0.4f);
            // OnDispose clears this only while it still names this room, so a value set by a newer
            // screen is not wiped.
            SeatOffers.ReserveScreenRoom = _room.Id;
            GameSocket.SeatOffered += OnOffered;
            GameSocket.SeatOfferExpired += OnOfferExpired;
            GameSocket.SeatOfferSkipped += OnOfferSkipped;
            // Handlers are attached before Ensure and Load, so an offer arriving during the first
            // reservation round trip still reaches OnOffered.
            GameSocket.Ensure();
            Load();
        }

        protected override void OnDispose()
        {
            GameSocket.SeatOffered -= OnOffered;
            GameSocket.SeatOfferExpired -= OnOfferExpired;
            GameSocket.SeatOfferSkipped -= OnOfferSkipped;
            if (SeatOffers.ReserveScreenRoom == _room.Id)
                SeatOffers.ReserveScreenRoom = null;
        }

        // ── Polling ──────────────────────────────────────────────────────────
        private float _pollIn = RoomsConfig.ReservePoll;
        /// <summary>
        /// _loaded gates Tick: Load sets it after the first queue read and StateLine clears it,
        /// which stops polling. _painted limits the rise animation to the first paint.
        /// </summary>
        private bool _loaded, _painted;

        public override void Tick(float dt)
        {
            // No polling before Load finishes or after a state line is shown.
            if (!Alive || !_loaded) return;
            _pollIn -= dt;
            if (_pollIn > 0f) return;
            // The countdown is reset before Refresh, so with no events the queue is read every 5
            // seconds; the handlers below set smaller values to bring the next read forward.
            _pollIn = RoomsConfig.ReservePoll;
            Refresh();
        }

        private void OnOffered(SeatOffer offer)
        {
            if (!Alive || offer.RoomId != _room.Id) return;
            // A code-less offer gets the screen's code, or else the room's own code, before the
            // sheet shows.
            if (string.IsNullOrEmpty(offer.Code)) offer.Code = _code ?? _room.Code;
            ShowOffer(offer);                    // one sheet at a time
            // Brings the next Refresh forward to about half a second instead of waiting out the
            // 5-second poll.
            _pollIn = 0.5f;
        }

        private void OnOfferExpired(string roomId, string reason)
        {
            if (!Alive || roomId != _room.Id) return;
            // The sheet's countdown ends; the queue is read again soon.
            _offer?.RunOut();
            _pollIn = 0.3f;
        }

        private void OnOfferSkipped(string roomId, string reason)
        {
            if (!Alive || roomId != _room.Id) return;
            // No sheet is touched here; only the next queue read is brought forward.
            _pollIn = 0.3f;
        }

        private void ShowOffer(SeatOffer offer)
        {
            // Offers already past expiry by the server-aligned clock are dropped.
            if (offer == null || offer.Expired(ServerClock.LocalMs)) return;
            // For room "r1" expiring at 90000 the key is "r1:90000"; a second delivery with that
            // key is ignored, and any offer is ignored while a sheet is open.
            string key = offer.RoomId + ":" + offer.ExpiresAtMs;
            if (_offer != null || key == _offerKey) return;
            // The key is stored before OpenOffer awaits, because _offer stays null until the sheet
            // exists; during that wait only the key blocks a duplicate.
            _offerKey = key;
            OpenOffer(offer);
        }

        private async void OpenOffer(SeatOffer offer)
        {
            try
            {
                // A null sheet, or a screen that died during the await, leaves _offer unset.
                var sheet = await SeatOffers.Show(Router, offer, _room);
                if (sheet == null || !Alive) return;
                _offer = sheet;
                sheet.Expired = () => { _pollIn = 0.3f; };
                // The identity check keeps an older sheet closing late from clearing a newer one.
                sheet.Closed += () => { if (_offer == sheet) _offer = null; };
            }
            catch (System.Exception ex) { Debug.LogWarning("[B5] offer: " + ex.Message); }
        }

        private async void Refresh()
        {
            // Skips this poll while a read is still in flight; the finally block always releases
            // the flag.
            if (_reading) return;
            _reading = true;
            try
            {
                var q = await RoomsService.Queue(_room);
                if (!Alive || q == null) return;
                Paint(q.Rows, _held);
                // An offer found in the queue reply goes through the same duplicate check as
                // socket offers.
                if (q.MyOffer != null) ShowOffer(q.MyOffer);
            }
            catch (System.Exception ex) { Debug.LogWarning("[B5] poll: " + ex.Message); }
            finally { _reading = false; }
        }

        protected override void StartAmbient() => Loop(RoomsUi.Spin(_spinner));

        /// <summary>Sorts a reservation refusal code by how the screen answers it.</summary>
        public static Refusal RefusalOf(string key)
        {
            // Codes not listed, including UNAUTHORIZED and NO_SESSION, which Refused checks
            // itself, fall to None.
            switch (key)
            {
                case "OFFLINE":               // the reply never came — read it again
                    return Refusal.None;
                case "ROOM_NOT_FULL": return Refusal.JoinNow;   // seat just freed
                case "ROOM_ALREADY_MEMBER": return Refusal.MySeat;
                case "ROOM_QUEUE_FULL": return Refusal.QueueFull;
                case "RATE_LIMITED": return Refusal.Busy;
                case "ROOM_KICKED":           // queued & nothing left to wait on
                case "ROOM_NOT_FOUND":
                case "ROOM_QUICK":
                case "ROOM_PAID_UNAVAILABLE":
                case "ROOM_CODE_INVALID":
                    return Refusal.Leave;
                default:
                    return Refusal.None;
            }
        }

        /// <summary>How the player is freed from a refusal they cannot act on.</summary>
        public static string LeaveKey(string key)
        {
            // Returns the text key for the leaving toast; any code not listed, ROOM_NOT_FOUND
            // included, gets "join.room_gone".
            switch (key)
            {
                case "ROOM_KICKED": return "host.kicked_no_return";
                case "ROOM_QUICK": return "join.room_quick";
                case "ROOM_PAID_UNAVAILABLE": return "join.paid_unavailable";
                case "ROOM_CODE_INVALID": return "rooms.code_wrong";
                default: return "join.room_gone";
            }
        }

        /// <summary>Answers a refused reservation; true when the screen is done with it.</summary>
        private async Awaitable<bool> Refused(string key)
        {
            // True tells Load to stop; false lets Load go on to read the queue with no place held.
            switch (RefusalOf(key))
            {
                case Refusal.MySeat:
                    // Already seated, so this screen is replaced by the waiting route.
                    Router.Replace(RoomsRoutes.Waiting(_room, 0));
                    return true;
                case Refusal.QueueFull:
                case Refusal.Busy:
                    // StateLine stops polling and leaves the player on this screen with the
                    // warning.
                    StateLine(RefusalOf(key) == Refusal.QueueFull
                        ? "rooms.reserve.queue_full" : "rooms.start_error.busy");
                    return true;
                case Refusal.JoinNow:
                    // A seat freed up, so a join is tried at once with the screen's code.
                    var joined = await RoomsService.Join(_room, true, _code, false, true, null);
                    if (!Alive) return true;
                    // The room filled again and the join fell back to a reservation, so Load
                    // carries on with the queue.
                    if (joined.Check == JoinCheck.Reserve) return false;
                    string refusal = RoomsRoutes.JoinRefusalKey(joined);
                    if (refusal != null)
                    {
                        Feedback.Play(Cue.UiTap);
                        Toast(T(refusal));
                    }
                    // The router is kept in a local so AfterJoin can navigate after this screen is
                    // popped.
                    var router = Router;
                    router.Pop();
                    // Only a join with no refusal key moves on; a refused one shows its toast and
                    // just pops.
                    if (refusal == null) RoomsRoutes.AfterJoin(router, joined);
                    return true;
                case Refusal.Leave:
                    Feedback.Play(Cue.UiTap);
                    Toast(T(LeaveKey(key)));
                    Back();
                    return true;
                default:
                    // Session errors raise the expiry prompt but still return false, so Load goes
                    // on to read the queue.
                    if (key == "UNAUTHORIZED" || key == "NO_SESSION")
                        SessionExpiry.ShowIfNeeded();
                    return false;
            }
        }

        /// <summary>Replaces the whole (short) queue list; rows rise only on the first paint.</summary>
        private void Paint(List<RoomsService.Reservation> list, bool held)
        {
            // Every paint rebuilds the list from scratch.
            _queue.Clear();
            int n = 0;
            foreach (var r in list)
            {
                // Rows past the fifth are not drawn.
                if (n >= 5) break;                               // the screen shows 5
                var row = KkUi.Row(0, Align.Center);
                row.style.height = 44;
                row.style.marginBottom = 6;
                row.style.paddingLeft = row.style.paddingRight = 10;
                row.style.backgroundColor = r.IsMe ? KkColors.WithAlpha(KkColors.Coral, 0.14f) : KkColors.GlassFill;
                Kk.Radius(row, 14);
                // Border precedence: an offered row is gold even if it is the player's own,
                // otherwise the player's row is coral.
                Kk.Border(row, r.Offered ? KkColors.Gold500 : r.IsMe
                    ? KkColors.Coral : KkColors.GlassStroke);
                row.style.justifyContent = Justify.FlexEnd;

                var text = KkUi.Column(Align.FlexEnd);
                text.style.flexShrink = 1;               // a long name takes what width is there
                var nm = Kk.Text(r.IsMe ? T("rooms.reserve.you") : r.Name,
                    13, KkFont.Title, KkColors.TextPrimary, TextAnchor.MiddleRight);
                Kk.Fit(nm, 8);
                text.Add(nm);
                // An offer label outranks the "you are next" line, which appears only on the
                // player's own row at position 1.
                if (r.Offered)
                    text.Add(Kk.Text(T(r.IsMe ? "seat_offer.row_mine" : "seat_offer.row_other"),
                        10, KkFont.Title, KkColors.Gold300, TextAnchor.MiddleRight));
                else if (r.IsMe && r.Position == 1)
                    text.Add(Kk.Text(T("rooms.reserve.you_next"), 10, KkFont.Body,
                        KkColors.TextSecondary, TextAnchor.MiddleRight));
                row.Add(text);

                row.Add(KkUi.Gap(10, 0));
                // The player's own row uses the local profile avatar rather than the one in the
                // row.
                row.Add(RoomsUi.Face(r.IsMe ? ProfileStore.AvatarId : r.AvatarId, 32));
                row.Add(KkUi.Gap(10, 0));

                var pos = Kk.Text(r.Position.ToString(), 16, KkFont.Number,
                    KkColors.Gold300, TextAnchor.MiddleCenter);
                pos.style.width = 22;
                row.Add(pos);

                _queue.Add(row);
                // Rows rise staggered: row n starts after 0.05 + 0.06·n seconds, so the fifth (n =
                // 4) waits 0.29 s.
                if (!_painted) KkMotion.Rise(row, 0.05f + 0.06f * n, 12, 0.45f);
                n++;
            }
            _painted = true;
            // An empty list with no place held re-shows the state line that Load hid and sets the
            // unreachable text.
            if (!held && list.Count == 0)
            {
                Kk.Show(_state.parent, true);
                _state.text = T("social.unreachable");
            }
            else Kk.Show(_state.parent, false);
        }

        private async void Cancel()
        {
            // A failed cancel is only logged; the screen goes back either way if still alive.
            try { await RoomsService.CancelReservation(_room); }
            catch (System.Exception ex) { Debug.LogWarning("[B5] cancel: " + ex.Message); }
            if (Alive) Back();
        }

        private void StateLine(string key)
        {
            // Clearing _loaded stops Tick from polling while the warning stays shown.
            _loaded = false;
            KkMotion.StopTree(_spinner); Kk.Show(_spinner, false);
            Kk.Show(_state.parent, true);
            _state.text = T(key);
            _state.style.color = KkColors.StateWarning;
            KkMotion.Pop(_state);
        }

        private async void Load()
        {
            try
            {
                // A held place skips Refused; a refused one returns early only when Refused says
                // it is done.
                var (held, key) = await RoomsService.Reserve(_room, _code);
                if (!Alive) return;
                if (!held && await Refused(key)) return;
                // Refused may await a join, so aliveness is checked again.
                if (!Alive) return;
                _held = held;
                var q = await RoomsService.Queue(_room);
                if (!Alive) return;
                // A null reply leaves list null, which shows the unreachable line instead of rows.
                var list = q != null ? q.Rows : null;
                // Set even when the read failed, so Tick keeps polling and a later Refresh can
                // fill the list.
                _loaded = true;
                KkMotion.StopTree(_spinner); Kk.Show(_spinner, false);
                if (list == null)
                {
                    _state.text = T("social.unreachable");
                    _state.style.color = KkColors.StateWarning;
                    KkMotion.Pop(_state);
                }
                else
                {
                    // The state stack is hidden before painting; Paint shows it again if the list
                    // is empty and nothing is held.
                    Kk.Show(_state.parent, false);
                    Paint(list, held);
                    if (q.MyOffer != null) ShowOffer(q.MyOffer);
                }
            }
            catch (System.Exception ex) { Debug.LogWarning("[B5] " + ex.Message); }
        }
    }
}
