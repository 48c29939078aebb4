/*
 * Shows a sheet that cannot be dismissed, offering a waiting player a seat before a deadline, and
 * sends every way the offer can end through a SeatOfferGate so that exactly one outcome runs. Tick
 * repaints the countdown ring and runs out once the offer's end time passes with no call in
 * flight; RunOut may also be called from outside. Confirm and Decline call RoomsService
 * asynchronously and disable both buttons while they wait. The gate's Busy, Done and RunOutPending
 * flags then decide whether the reply joins the table, expires the sheet, closes it after a
 * decline, or re-enables the buttons for another try.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;
using PrimeTween;
using Fenverel.Core;
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using Fenverel.Online;
using Fenverel.Table;

namespace Fenverel.Rooms
{
    /// <summary>Where one seat-offer sheet's answer can have gone: the local countdown, a
    /// confirm, a decline, or a failed call. Each answer is handled ONCE, by whichever of them
    /// reaches it first.</summary>
    public sealed class SeatOfferGate
    {
        /// <summary>True while an answer is in flight.</summary>
        public bool Busy { get; private set; }

        /// <summary>True once something has owned the answer, and ignores the rest of them.</summary>
        public bool Done { get; private set; }

        /// <summary>Out of time while the claim was in flight, so the reply owns it.</summary>
        public bool RunOutPending { get; private set; }

        /// <summary>
        /// Outcomes of Confirmed: Join seats the player, RunOut expires the sheet, Retry shows the
        /// error and reopens the buttons, and Nothing ignores the reply.
        /// </summary>
        public enum After { Join, RunOut, Retry, Nothing }

        /// <summary>Answer pressed. False while an answer is in flight or already landed — the
        /// second one does not send itself a second time.</summary>
        public bool Begin()
        {
            // A caller that gets true must later reach Confirmed, Declined or Failed, since only
            // those clear Busy; until then every Begin fails and RunOut only marks pending.
            if (Busy || Done) return false;
            Busy = true;
            return true;
        }

        /// <summary>The countdown ran out. With an answer in flight, the reply owns the round
        /// and this only marks it pending; otherwise it lands the round.</summary>
        public bool RunOut()
        {
            if (Done) return false;
            // The runout is only recorded here; Confirmed or Failed lands it when the reply comes.
            // Declined ignores the mark, so a decline's reply still wins.
            if (Busy)
            {
                RunOutPending = true;
                return false;
            }
            Done = true;
            return true;
        }

        /// <summary>The claim's reply arrived. A seat always lands; otherwise a runout that
        /// already owns the answer wins.</summary>
        public After Confirmed(bool seated, bool expired)
        {
            // Busy is cleared in every branch, so a Retry leaves the gate open for another Begin.
            Busy = false;
            // A seat wins even when RunOutPending is set.
            if (seated) { Done = true; return After.Join; }
            if (Done) return After.Nothing;         // a runout moved the round first
            // A server-side expiry and a local runout that waited on this reply both end the round
            // as RunOut; anything else can be retried.
            if (expired || RunOutPending)
            {
                Done = true;
                return After.RunOut;
            }
            return After.Retry;
        }

        /// <summary>Pass. False once anything else has answered.</summary>
        public bool Declined()
        {
            // A decline lands even if a runout was marked pending while it was in flight.
            Busy = false;
            if (Done) return false;
            Done = true;
            return true;
        }

        /// <summary>The call threw. Lands the round only if the sheet had run out — otherwise
        /// the sheet lands nothing and leaves its buttons there to try again.</summary>
        public bool Failed()
        {
            Busy = false;
            // With no pending runout the gate stays open (Busy cleared, Done unchanged), so the
            // player can answer again.
            if (Done || !RunOutPending) return false;
            Done = true;
            return true;
        }
    }

    /// <summary>The sheet offering a waiting player a seat: a countdown ring, what the seat
    /// costs, and the Join / Decline pair. Each answer lands once, through
    /// <see cref="SeatOfferGate"/>.</summary>
    public sealed class SeatOfferSheet : Sheet
    {
        /// <summary>
        /// Invoked after the sheet has closed on expiry, at most once because the gate lands only
        /// once.
        /// </summary>
        public Action Expired;

        /// <summary>
        /// Card size, and the diameter of the countdown ring.
        /// </summary>
        const float W = 470f, H = 270f, Ring = 92f;

        readonly SeatOffer _offer;
        readonly string _roomName;
        readonly int _fee;
        RingElement _ring;
        Label _seconds;
        KkButton _go, _decline;
        readonly SeatOfferGate _gate = new SeatOfferGate();
        /// <summary>
        /// Baseline seconds for the ring's fraction; set once in Build.
        /// </summary>
        float _total;

        /// <summary>Sent with the confirm; true when unset.</summary>
        public bool? Pairs;

        /// <summary>The offer this sheet is for.</summary>
        public SeatOffer Offer => _offer;

        /// <summary>`now' in <see cref="ServerClock.LocalMs"/> terms — what the clock reads on.</summary>
        public Func<double> Now = () => ServerClock.LocalMs;

        public SeatOfferSheet(SeatOffer offer, string roomName, int fee = 0)
        {
            _offer = offer; _roomName = roomName; _fee = fee;
        }

        public override bool Dismissible => false; // it is an answer with a deadline, not a question

        static string T(string key, params object[] args) { return Loc.Tr(key, args); }

        protected override void Build()
        {
            // Fixed offsets of the card inside Panel; the shadow uses the same rectangle.
            float ox = 187f, oy = 60f;
            Panel.Add(Kk.Shadow(ox, oy, W, H, 24, 10, 0.6f));
            var card = new KkBox(KkColors.BgSurface2, KkColors.BgDeep,
                22, 90).Stroke(KkColors.WithAlpha(KkColors.Gold500, 0.7f), 1.5f).Highlight(KkColors.Faint(0.12f));
            Kk.Abs(card, ox, oy, W, H);
            card.pickingMode = PickingMode.Position;
            card.name = "seat-offer";
            Panel.Add(card);

            var title = Kk.Text(T("seat_offer.title"), 20, KkFont.Title, KkColors.TextPrimary);
            Kk.Abs(title, 24, 14, W - 48, 28); Kk.Fit(title, 12);
            card.Add(title);
            // SeatIndex is zero-based and shown plus one (index 2 reads as seat 3); a negative
            // index gives no seat text.
            string seat = _offer.SeatIndex >= 0 ? T("seat_offer.seat", _offer.SeatIndex + 1) : null;
            // Both parts give "name · seat", one part gives that part alone, and neither gives
            // null, which shows as empty text.
            string info = string.IsNullOrEmpty(_roomName) ? seat
                : seat == null ? _roomName : _roomName + " · " + seat;
            var where = Kk.Text(info ?? "", 12, KkFont.BodyBold, KkColors.Gold300);
            Kk.Abs(where, 24, 42, W - 48, 18); Kk.Fit(where, 9);
            card.Add(where);

            // The clock: a track ring under the sweep ring, the seconds in the middle.
            var clock = Kk.Box("seat-offer-clock");
            // Centred across the card: (470 - 92) / 2 = 189.
            Kk.Abs(clock, (W - Ring) / 2, 66, Ring, Ring);
            // Radius 92/2 - 5 = 41; the track is always drawn at full fraction, with the sweep
            // ring drawn over it.
            var track = new RingElement(Ring, Ring / 2 - 5);
            track.Set(KkColors.Faint(0.10f), 6, 1f, default);
            clock.Add(track);
            _ring = new RingElement(Ring, Ring / 2 - 5);
            clock.Add(_ring);
            _seconds = Kk.Text("", 30, KkFont.BodyBlack, KkColors.TextPrimary, TextAnchor.MiddleCenter);
            // Digits stay left-to-right whatever the page's text direction.
            _seconds.languageDirection = LanguageDirection.LTR;
            Kk.Fill(_seconds);
            clock.Add(_seconds);
            card.Add(clock);

            // What taking the seat costs is the point of the question.
            var note = Kk.Text(T(_fee > 0 ? "seat_offer.note_fee" : "seat_offer.note",
                RoomsText.Coins(_fee)), 11, KkFont.BodyMedium, KkColors.TextSecondary, TextAnchor.MiddleCenter, true);
            Kk.Abs(note, 28, 166, W - 56, 36); Kk.Fit(note, 8);
            card.Add(note);

            const float pw = 180f, ph = 38f, gap = 14f;
            // (470 - 360 - 14) / 2 = 48 on each side of the button pair.
            float row = (W - pw * 2 - gap) / 2;
            _go = new KkButton(T("join.late.confirm"), Confirm, ButtonStyle.Primary, pw, ph, 14, 14, KkFont.BodySemiBold, Cue.UiTap);
            _go.name = "seat-offer-confirm";
            _decline = new KkButton(T("seat_offer.decline"), Decline, ButtonStyle.Secondary, pw, ph, fontSize: 14);
            _decline.name = "seat-offer-decline";
            Kk.Abs(_go, Kk.Dx(row + pw + gap, pw, W), 214, pw, ph);
            Kk.Abs(_decline, Kk.Dx(row, pw, W), 214, pw, ph);
            card.Add(_go);
            card.Add(_decline);

            // At least 60, so an offer with 30 s left starts its ring half full.
            _total = Mathf.Max(60, _offer.SecondsLeft(Now()));
            // The first paint comes before any Tick, so the ring and seconds show from the start.
            Paint();
        }

        protected override void OnEnter()
        {
            base.OnEnter();
            _go.Shimmer(2.6f, 0.6f);
        }

        public override void Tick(float dt)
        {
            // Once any answer has landed the sheet stops repainting and checking.
            if (_gate.Done) return;
            Paint();
            // Local expiry is not checked while a reply is pending; if a Retry reopens the gate
            // after the deadline, the next Tick runs out.
            if (!_gate.Busy && _offer.Expired(Now())) RunOut();
        }

        /// <summary>
        /// -1 matches no real second, so the first Paint always writes the label.
        /// </summary>
        private int _shown = -1;
        private void Paint()
        {
            double now = Now();
            int s = _offer.SecondsLeft(now);
            // Fractional seconds move the ring smoothly while the whole seconds drive the label:
            // 12.4 s left against a total of 60 fills the ring to about 0.21.
            float left = (float)Math.Max(0, (_offer.EndsAtLocalMs - now) / 1000d);
            bool warning = s <= 10;
            _ring.Set(warning ? KkColors.Coral : KkColors.Gold500, 6,
                Mathf.Clamp01(left / Mathf.Max(1, _total)), default);
            // Text, colour and the pop change only when the whole second changes, and the pop
            // plays only for positive seconds in the last ten.
            if (s == _shown) return;
            _shown = s;
            _seconds.text = s.ToString();
            _seconds.style.color = warning ? KkColors.Coral : KkColors.TextPrimary;
            if (warning && s > 0) KkMotion.Pop(_seconds, from: 0.9f, duration: 0.14f);
        }

        /// <summary>The offer's deadline went. It lands once, whichever of the host's event and
        /// the local countdown finishes the round first.</summary>
        public void RunOut()
        {
            // Returns early when an answer already landed or a call is in flight.
            if (!_gate.RunOut()) return;
            Expire();
        }

        /// <summary>
        /// Reached from RunOut, from a confirm that came back as RunOut, and from a failed call
        /// that a runout was waiting on.
        /// </summary>
        private void Expire()
        {
            Feedback.Play(Cue.InvalidInput);
            // Captured before Close(): the toast tells the player why the sheet went.
            var stage = Stage?.Frame;
            Close(immediate: true);
            if (stage != null) KkToast.Show(stage, T("seat_offer.expired"), 330f);
            Expired?.Invoke();
        }

        /// <summary>
        /// Being async void, it has nothing to throw to, so every failure is caught here.
        /// </summary>
        private async void Confirm()
        {
            if (!_gate.Begin()) return;
            _go.Enabled = false; _decline.Enabled = false;
            // Captured before the await: the sheet may be closed by the time the reply lands.
            Router router = Router;
            try
            {
                var (table, code) = await RoomsService.ConfirmOffer(_offer.RoomId, Pairs ?? true);
                // The error key exists only when no table came back.
                string error = table == null ? RoomWire.OfferError(code) : null;
                // The mapped key tells Confirmed whether the server saw the offer as expired.
                switch (_gate.Confirmed(table != null, error == "seat_offer.err_expired"))
                {
                    case SeatOfferGate.After.Join:
                        SeatOffers.Taken(_offer.RoomId);
                        Close(immediate: true);
                        // Uses the router captured before the await, since the sheet has already
                        // closed; the fee comes from the returned table.
                        RoomsRoutes.AfterJoin(router, new JoinResult(JoinCheck.Ok, table, table.Fee));
                        break;
                    case SeatOfferGate.After.RunOut:
                        // The confirm came back stale, or the countdown ran out while it was in flight.
                        Expire();
                        break;
                    case SeatOfferGate.After.Retry:
                        Feedback.Play(Cue.InvalidInput);
                        // Shows the mapped error key, then reopens both buttons for another try.
                        KkToast.Show(Stage.Frame, T(error), 330f);
                        _go.Enabled = true; _decline.Enabled = true;
                        break;
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[SeatOffer] confirm: {e.Message}");
                // A runout that waited on this reply lands now; otherwise the sheet stays and
                // the player may try again.
                if (_gate.Failed()) Expire();
                else if (!_gate.Done) { _go.Enabled = true; _decline.Enabled = true; }
            }
        }

        /// <summary>
        /// Follows the same gate steps as Confirm, landing through Declined instead of Confirmed.
        /// </summary>
        private async void Decline()
        {
            if (!_gate.Begin()) return;
            _go.Enabled = false; _decline.Enabled = false;
            try
            {
                string code = await RoomsService.DeclineOffer(_offer.RoomId);
                if (!_gate.Declined()) return; // a runout beat the decline's reply
                // Marks the room's offer taken before closing.
                SeatOffers.Taken(_offer.RoomId);
                var stage = Stage.Frame;
                Close(immediate: true);
                // No code and SEAT_OFFER_NOT_FOUND both read as a plain decline; any other code
                // shows its mapped error.
                KkToast.Show(stage, T(code == null || code == "SEAT_OFFER_NOT_FOUND"
                    ? "seat_offer.declined" : RoomWire.OfferError(code)), 330f);
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[SeatOffer] decline: {e.Message}");
                // As in Confirm: a waiting runout lands now; otherwise the buttons come back if
                // the round is still open.
                if (_gate.Failed()) Expire();
                else if (!_gate.Done) { _go.Enabled = true; _decline.Enabled = true; }
            }
        }
    }
}
