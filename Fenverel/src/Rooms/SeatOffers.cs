/*
 * Keeps the latest seat offer pushed over the game socket and turns it into an offer sheet, or
 * into a toast when the top screen is a live game. Init hooks the socket events; OnExpired and
 * OnSkipped drop the stored offer and end that room's sheet. Live and Taken let screens read or
 * clear the stored offer. OpenForRoom and OpenFromLink fall back to the server's queue, and _open
 * tracks the sheet on screen until its Closed event clears it.
 */
using Fenverel.Core.Audio;
using Fenverel.Core.UI;
using Fenverel.Online;
using UnityEngine;
using Loc = Fenverel.Core.Loc;

namespace Fenverel.Rooms {
	/// <summary>
	/// Binds the server's seat-offer pushes to the UI: remembers the latest offer,
	/// shows an offer sheet for it, and closes that sheet when the offer runs out
	/// or is skipped.
	///
	/// Only one sheet is shown per room at a time.
	/// </summary>
	public static class SeatOffers {
		static Router _router;
		/// <summary>
		/// The most recently opened sheet that hasn't closed yet, or null.
		/// </summary>
		static SeatOfferSheet _open;
		static bool _hooked;

		// The room whose reserve screen is already on screen. That screen asks on
		// its own, so an offer for this room must not open a sheet over it.
		public static string ReserveScreenRoom;

		/// <summary>
		/// The last offer pushed that nothing has yet concluded, or null. It is
		/// kept because the server pushes once and a viewer may arrive after the
		/// push did.
		/// </summary>
		static SeatOffer _last;

		public static void Init (Router router) {
			_router = router;
			// The router is swapped on every call, but handlers are added only once; subscribing
			// twice would handle each push twice.
			if (_hooked) return;
			_hooked = true;
			GameSocket.SeatOffered += OnOffered;
			GameSocket.SeatOfferExpired += OnExpired;
			GameSocket.SeatOfferSkipped += OnSkipped;
		}

		// --- Skipped ----------------------------------------------------------
		// seat.skipped: THIS viewer was walked past while the offer was open.
		// Close the sheet and tell them the seat has gone.

		static void OnSkipped (string roomId, string reason) {
			// Clearing the stored offer stops Live from handing a walked-past seat to a later
			// screen.
			if (_last != null && _last.RoomId == roomId) _last = null;
			if (_open != null && _open.Offer.RoomId == roomId) _open.Close(false);

			// With no router from Init there is nowhere to toast, so the sheet closes silently.
			var top = _router?.Top;
			if (top == null) return;
			Feedback.Play(Cue.Notice);
			KkToast.Show(top.Root, Loc.Loc.Tr("seat_offer.skipped"), 330f);
		}

		/// <summary>
		/// The seat offer for this room that nothing has gone and claimed. Null when
		/// there is none or it has run out.
		/// </summary>
		public static SeatOffer Live (string roomId) {
			// An offer for another room, or one past its time by ServerClock.LocalMs, reads as
			// none.
			if (_last == null || _last.RoomId != roomId || _last.Expired(ServerClock.LocalMs)) return null;
			return _last;
		}

		/// <summary>
		/// Forgets the remembered offer for this room once it has been taken.
		/// </summary>
		public static void Taken (string roomId) {
			if (_last != null && _last.RoomId == roomId) _last = null;
		}

		static void OnOffered (SeatOffer offer) {
			_last = offer;
			// The offer is stored even when nothing is shown, so a screen opened later can still
			// find it through Live.
			if (_router == null || (offer.RoomId == ReserveScreenRoom)) return;

			var top = _router.Top;

			// In a live game the sheet would pop up over the table.
			if (top != null && top.UsesWorld) {
				Feedback.Play(Cue.Notice);
				KkToast.Show(top.Root, Loc.Loc.Tr("seat_offer.at_table", offer.SecondsLeft(ServerClock.LocalMs)), 330f);
				return;
			}

			// Not awaited: the sheet isn't needed here, and the null room makes Show look it up.
			Show(_router, offer, null);
		}

		static void OnExpired (string roomId, string reason) {
			if (_last != null && _last.RoomId == roomId) _last = null;
			if (_open == null || _open.Offer.RoomId != roomId) return;

			// Tell the open sheet that its offer has run out.
			_open.RunOut();
		}

		/// <summary>Shows the offer sheet, unless one for the same room is up.</summary>
		public static async Awaitable<SeatOfferSheet> Show (Router router, SeatOffer offer, Room room) {
			if (router == null || offer == null) return null;
			// A second push for a room whose sheet is already open opens nothing new.
			if (_open != null && _open.Offer.RoomId == offer.RoomId) return null;

			// Name and fee are not in the offer: look the room up by its code,
			// then by its id.
			if (room == null) {
				try {
					// The first item of the ByCode result is the room; a null there falls through
					// to the id lookup.
					if (!string.IsNullOrEmpty(offer.Code)) room = (await RoomsService.ByCode(offer.Code)).Item1;
					if (room == null) room = await RoomsService.Detail(new Room { Id = offer.RoomId, IsRemote = true });
				} catch (System.Exception e) {
					// Name and fee are decoration on the offer, not load-bearing.
					// A listing that can't be fetched must not keep the sheet shut.
					Debug.LogWarning("[SeatOffer] room: " + e.Message);
				}
			}

			// The lookup took time: the offer may have run out, or another sheet
			// for this room may have opened meanwhile.
			if (offer.Expired(ServerClock.LocalMs)) return null;
			if (_open != null && _open.Offer.RoomId == offer.RoomId) return null;

			// If both lookups failed or found nothing, the name stays null and the fee falls back
			// to 0.
			var sheet = new SeatOfferSheet(offer, room?.Name, room?.Fee ?? 0) { Pairs = room?.IsPairs };
			_open = sheet;
			// The identity check stops an older sheet's late close from clearing _open after a
			// newer sheet replaced it.
			sheet.Closed += () => { if (_open == sheet) _open = null; };
			router.Open(sheet);
			return sheet;
		}

		/// <summary>
		/// Shows the seat offer this player holds for the room: the one already
		/// known, else the one the server still has queued. Returns false, after
		/// telling the player the offer is gone, when there is none to show.
		/// </summary>
		public static async Awaitable<bool> OpenForRoom (Router router, string roomId) {
			if (router == null || string.IsNullOrEmpty(roomId)) return false;

			try {
				SeatOffer offer = Live(roomId);
				if (offer == null) {
					var q = await RoomsService.Queue(roomId);
					offer = q?.MyOffer;
				}
				// When Show returns null, because the offer ran out during the lookup or a sheet
				// for the room is already up, control falls through to the gone toast.
				if (offer != null && !offer.Expired(ServerClock.LocalMs))
					if (await Show(router, offer, null) != null) return true;
			} catch (System.Exception e) {
				Debug.LogWarning("[SeatOffer] link: " + e.Message);
			}

			// Nothing claimable for this player: say so.
			var top = router.Top;
			if (top != null) KkToast.Show(top.Root, Loc.Loc.Tr("seat_offer.gone"), 330f);
			return false;
		}

		/// <summary>
		/// Shows the seat offer for a remote room opened from a link: the one
		/// already known, else the one the server has queued for this player.
		///
		/// Returns false when there is no seat here for this player and nothing
		/// was shown.
		/// </summary>
		public static async Awaitable<bool> OpenFromLink (Router router, Room room) {
			if (room == null) return false;
			// Only remote rooms are checked for offers; any other room returns false without
			// asking the server.
			if (!room.IsRemote) return false;

			SeatOffer offer = Live(room.Id);
			if (offer == null) {
				// Unlike OpenForRoom, a failing Queue call here is not caught and reaches the
				// caller.
				var q = await RoomsService.Queue(room);
				offer = q?.MyOffer;
			}
			if (offer == null || offer.Expired(ServerClock.LocalMs)) return false;

			// The passed room fills in a missing code and spares Show its own lookup.
			if (string.IsNullOrEmpty(offer.Code)) offer.Code = room.Code;
			return await Show(router, offer, room) != null;
		}
	}
}
