/*
 * Serves the lobby from two stores: the server when the session is signed in remotely, and a list
 * of up to 20 tables saved in PlayerPrefs otherwise. Server answers go through Api or LiveSeatPost
 * and are turned into Room objects by Parse; local rooms are loaded once into the Mine cache and
 * written back whole by SaveMine after each change. Join runs its checks in a fixed order:
 * playable, code, stakes, full, coins, then a join preview, and only then the charging join call.
 * Most calls that need a session try AuthService.Reconnect once and test Remote again. Refusals
 * come back as string keys the screen branches on.
 */
using System.Collections.Generic;
using System.Globalization;
using Fenverel.Bint;
using Fenverel.Core.App;
using Fenverel.Core.Json;
using Fenverel.Core.Net;
using Fenverel.Online;
using Fenverel.Shell.Data;
using UnityEngine;

namespace Fenverel.Rooms
{
    // The LOBBY contract. Remote when signed in, local before.
    public static class RoomsService
    {
        /// <summary>
        /// Null until Mine is first read; after that the in-memory list is the only source, so
        /// every change to it must be followed by SaveMine or it is lost at the next launch.
        /// </summary>
        private static List<Room> _mine;

        // Refusals, named so the screen branches on words.
        public const string PaidUnavailable = "ROOM_PAID_UNAVAILABLE";
        /// <summary>
        /// Given by PreviewUnread for a malformed preview answer, and passed on by BlindJoinRefusal
        /// as the key of a Failed join.
        /// </summary>
        public const string PreviewServerError = "PREVIEW_SERVER_ERROR";
        /// <summary>
        /// Create returns this word when the refusal names it, ahead of the general key from KeyOf.
        /// </summary>
        public const string TextOffensive = "TEXT_OFFENSIVE";

        // A request that never reached the server.
        public const string NotSent = "NOT_SENT";

        /// <summary>
        /// Read afresh on every use, so it can turn true after AuthService.Reconnect; that is why
        /// callers test it again after reconnecting.
        /// </summary>
        private static bool Remote => Session.SignedInRemote;
        /// <summary>
        /// Loads lazily and caches even an empty result, so PlayerPrefs is read at most once per
        /// run. Missing text, text Json.TryParse rejects, or a top-level value that is not a list
        /// all leave the list empty. Items that are not objects, or that Room.FromJson returns null
        /// for, are dropped without a word.
        /// </summary>
        private static List<Room> Mine
        {
            get
            {
                if (_mine != null) return _mine;
                _mine = new List<Room>();
                // The null default and the empty string are both treated as nothing stored by the
                // check below.
                var raw = PlayerPrefs.GetString("rooms.mine.v1", null);
                if (!string.IsNullOrEmpty(raw) && Json.TryParse(raw, out var parsed)
                    && parsed is List<object> list)
                {
                    foreach (var item in list)
                    {
                        if (item is not Dictionary<string, object> d) continue;
                        var room = Room.FromJson(d);
                        if (room != null) _mine.Add(room);
                    }
                }
                return _mine;
            }
        }

        /// <summary>
        /// Rewrites the whole list under the same key each time, and PlayerPrefs.Save flushes it to
        /// disk at once rather than waiting for the application to quit.
        /// </summary>
        private static void SaveMine()
        {
            var list = new List<object>(Mine.Count);
            foreach (var r in Mine) list.Add(r.ToJson());
            PlayerPrefs.SetString("rooms.mine.v1", Json.Write(list));
            PlayerPrefs.Save();
        }
        /// <summary>
        /// Builds a signed-out table, puts it first in Mine and persists it. The Id comes from the
        /// current Unix time in milliseconds, and the room counts its creator as one occupied seat.
        /// </summary>
        private static Room CreateLocal(RoomDraft draft)
        {
            // A code no room in this list already holds.
            var taken = new HashSet<string>();
            // Rooms with a null code take no part in the check, so they never block a generated
            // code.
            foreach (var r in Mine) if (r.Code != null) taken.Add(r.Code);
            string code;
            // Loops until RoomCodes.Generate returns a code none of the stored rooms holds; codes
            // are compared exactly, including case.
            do { code = RoomCodes.Generate(); } while (taken.Contains(code));
            // BintRules are kept only for the bint game and only when they differ from the
            // default; the draft's rules are cloned, and every other room stores null.
            var room = new Room
            {
                Id = "mine." + System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                Name = draft.CleanName, HostedByMe = true, Seats = draft.Seats,
                Game = draft.Game, Mode = draft.Mode,
                Occupied = 1, Fee = draft.Fee, Privacy = draft.Privacy,
                TurnSeconds = draft.TurnSeconds, Code = code, BintRules = draft.Game == "bint" && !draft.BintRules.IsDefault ? draft.BintRules.Clone() : null
            };
            // Newest first. The cap removes from the end, so with 20 rooms stored, inserting a
            // 21st drops the oldest, the last one.
            Mine.Insert(0, room);
            while (Mine.Count > RoomsConfig.MaxMineRooms) Mine.RemoveAt(Mine.Count - 1);
            // Saved before returning, so the new table survives even if the caller never asks
            // again.
            SaveMine();
            return room;
        }

        // Server first, then the rooms kept on this device. False when the
        // server could not be listed, so the lobby can say so.
        public static async Awaitable<(List<Room> rooms, bool listed)> All()
        {
            // Server rooms come first in the result, local ones are appended after.
            var remote = new List<Room>();
            // Starts true unless sign-in is needed. A session that is neither remote nor in need
            // of sign-in therefore reports a complete listing made only of local rooms.
            var listed = !Session.NeedsSignIn;
            if (Remote)
            {
                // Up to three attempts, each with fewer filters. A fallback runs only when the
                // server answered with a refusal; a network failure stops at once, since a smaller
                // query would not reach it either.
                var result = await Api.Get("/rooms", new Dictionary<string, object>
                    { { "limit", RoomsConfig.PageLimit }, { "offset", 0 }, { "game", "all" }, { "mode", "all" } });
                // An older web server can refuse a listing filter.
                if (!result.Ok && !result.IsNetwork)
                    result = await Api.Get("/rooms", new Dictionary<string, object>
                        { { "limit", RoomsConfig.PageLimit }, { "offset", 0 }, { "game", "all" } });
                // The last fallback drops the game filter as well and asks only for the first 50.
                if (!result.Ok && !result.IsNetwork)
                    result = await Api.Get("/rooms", new Dictionary<string, object>
                        { { "limit", RoomsConfig.PageLimit }, { "offset", 0 } });
                // Null both for a failed call and for an answer without a "rooms" list; either way
                // the listing counts as failed.
                var list = result.Ok ? JsonRead.List(result.Map, "rooms") : null;
                if (list != null)
                {
                    foreach (var item in list)
                    {
                        // Items that are not objects reach Parse as null and are skipped, as are
                        // rooms missing a required field.
                        var r = Parse(item as Dictionary<string, object>);
                        if (r != null) remote.Add(r);
                    }
                    // A stale answer still shows its rooms, but the lobby is told the list may be
                    // out of date.
                    if (result.Stale) listed = false;
                }
                else listed = false;
            }
            // Local rooms are added even when signed in, so tables made on this device before
            // sign-in stay visible.
            remote.AddRange(Mine);
            return (remote, listed);
        }

        // Finds a room by its code: this device's own first, then the server's.
        public static async Awaitable<(Room room, CodeLookup outcome)> ByCode(string code)
        {
            // A local match wins before any network call; the comparison is exact and
            // case-sensitive.
            foreach (var r in Mine)
                if (r.Code == code) return (r, CodeLookup.Found);
            // Signed out, one reconnect attempt is made; only if the session is still not remote
            // after it does the lookup end with NoSession.
            if (!Remote)
            {
                // A session saved on disk is fetched here, once; signed out
                // there is nothing to fetch, and the screen says so.
                await AuthService.Reconnect();
            }
            if (!Remote)
                return (null, CodeLookup.NoSession);
            // The code travels as a query parameter of a GET.
            var result = await Api.Get("/rooms/by-code", new Dictionary<string, object> { { "code", code } });
            if (result.Ok)
            {
                var room = Parse(result.Map);
                if (room != null) return (room, CodeLookup.Found);
                // An Ok answer that Parse rejects is logged and reported as Failed, not NotFound.
                Debug.LogWarning("[Rooms] by-code: unreadable room");
                return (null, CodeLookup.Failed);
            }
            // Network failures are checked before the failure kind, so a lost connection always
            // reads as Offline.
            if (result.IsNetwork) return (null, CodeLookup.Offline);
            // NotFound is shown as NotFound; rate limiting has its own outcome;
            // anything else goes through LogFail.
            return result.Failure switch
            {
                ApiFailure.NotFound => (null, CodeLookup.NotFound),
                ApiFailure.RateLimited => (null, CodeLookup.RateLimited),
                _ => LogFail(result),
            };
            // Logs status, failure and key for the unexpected case and reports Failed.
            static (Room, CodeLookup) LogFail(ApiResult r)
            {
                Debug.LogWarning($"[Rooms] by-code → {r.Status} {r.Failure} {r.Key}");
                return (null, CodeLookup.Failed);
            }
        }

        // The room as the server holds it now; null when it could not be read.
        public static async Awaitable<Room> Detail(Room room) => (await DetailRead(room)).room;

        /// <summary>
        /// Local rooms come back unchanged without a network call. For server rooms a stale Ok
        /// answer yields a null room, so old data is never shown as current; notFound is true only
        /// for a NotFound refusal that was not a network failure, letting the caller tell a closed
        /// room from one that could not be read.
        /// </summary>
        public static async Awaitable<(Room room, bool notFound)> DetailRead(Room room)
        {
            if (!room.IsRemote) return (room, false);
            var result = await Api.Get($"/rooms/{room.Id}");
            if (result.Ok) return (result.Stale ? null : Parse(result.Map), false);
            return (null, !result.IsNetwork && result.Failure == ApiFailure.NotFound);
        }

        // Creates a table the server accepted (name, privacy, seats, stake).
        public static async Awaitable<(Room room, string error)> Create(RoomDraft draft)
        {
            // An invalid draft is turned away before any reconnect or network call.
            if (!draft.IsValid) return (null, "INVALID_DRAFT");
            if (!Remote)
            {
                // One reconnect try. NO_SESSION is returned only when the session is still not
                // remote and sign-in is needed; otherwise the draft falls through to a table saved
                // on this device.
                await AuthService.Reconnect();
                if (!Remote && Session.NeedsSignIn) return (null, "NO_SESSION");
            }
            // No account: the table is kept on this device.
            if (!Remote) return (CreateLocal(draft), null);

            // The base body always holds name, privacy, seats and fee; privacy is sent as
            // "private" or "public".
            var body = new Dictionary<string, object>
            {
                { "name", draft.CleanName },
                { "privacy", draft.Privacy == RoomPrivacy.Private ? "private" : "public" },
                { "seats", draft.Seats },
                { "fee", draft.Fee }
            };
            // Optional fields are sent only when they differ from the plain case: game when not
            // fenverel, mode only for pairs, and bint rules only when they differ from
            // BintRulePresets.ServerDefaults().
            if (draft.Game != "fenverel") body["game"] = draft.Game;
            if (draft.Mode == Fenverel.Domain.Pairs.TableMode.Pairs) body["mode"] = "pairs";
            if (draft.Game == "bint" && !draft.BintRules.Same(BintRulePresets.ServerDefaults()))
                body["bintRules"] = draft.BintRules.ToMap();
            // Sent through LiveSeatPost, not Api.Post directly.
            var result = await LiveSeatPost.Send("/rooms", body);
            if (result.Ok)
            {
                var room = Parse(result.Map);
                // The stake may already have been taken, so a wallet refresh is started; it is not
                // awaited, and the room returns before the new balance is read.
                if (room != null) { WalletStore.Refresh(); return (room, null); }
                Debug.LogWarning("[Rooms] create: unreadable room");
                return (null, "MALFORMED_RESPONSE");
            }
            Debug.LogWarning($"[Rooms] create → {result.Status} {result.Failure} {result.Key}");
            // Names is asked for TextOffensive before the general key is worked out, so the screen
            // gets that word even where KeyOf would give another.
            if (result.Names(TextOffensive)) return (null, TextOffensive);
            return (null, KeyOf(result));
        }

        // Takes a seat. A free room is yours at once; a staked one charges the
        // wallet before the table is taken.
        public static async Awaitable<JoinResult> Join(Room room, bool codeVerified = false, string code = null, bool lateConfirmed = false, bool seatFree = false, int? seatIndex = null)
        {
            // Order matters below: cheap local refusals come before any network call, and the
            // preview comes before the charging join.
            if (!room.IsPlayable) return new JoinResult(JoinCheck.NotPlayable, room, 0);
            // A code the listing already knows joins without asking.
            if (room.KnownCode && !codeVerified)
            {
                // A code the listing already holds is used as verified, and it is also what gets
                // sent to the server.
                codeVerified = true;
                code = room.Code;
            }

            // The caller's own room is never charged; the fee here is what the result reports and
            // what Refund can later return.
            var fee = room.IsMine ? 0 : room.Fee;
            if (!room.IsMine)
            {
                // With stakes switched off, any room with a fee is refused with PaidUnavailable
                // before the code or wallet checks.
                if (StoreEconomy.NoStakes && room.Fee > 0)
                    return new JoinResult(JoinCheck.Failed, room, 0, PaidUnavailable);
                // Private rooms need a verified code; the screen asks for it and calls Join again.
                if (room.IsPrivate && !codeVerified)
                    return new JoinResult(JoinCheck.NeedsCode, room, 0);
                // A full public room sends the caller to the reservation queue, unless the caller
                // already has a seat or seatFree says one has opened. Private rooms are never sent
                // to Reserve here. The code rides along for Reserve.
                if (room.IsFull && !room.IsPrivate && !seatFree
                    && !room.Members.Exists(m => m.IsMe))
                    return new JoinResult(JoinCheck.Reserve, room, 0, null, null, code);
                // Checked against the local balance before the network; the server can still
                // refuse with WALLET_INSUFFICIENT_FUNDS.
                if (WalletStore.Coins < room.Fee) return new JoinResult(JoinCheck.Insufficient, room, 0);
            }

            // Server rooms: the server charges and seats in one call; local rooms go to the else
            // branch below.
            if (room.IsRemote)
            {
                // The server charges and seats in one step.
                if (!Remote) await AuthService.Reconnect();
                // Still not remote after one reconnect try: the join ends without charging.
                if (!Remote) return new JoinResult(JoinCheck.NoSession, room, 0);
                // Ask first, so a join that needs confirming is not charged blind.
                if (!lateConfirmed && !room.IsMine
                    && !room.Members.Exists(m => m.IsMe))
                {
                    // The preview is skipped when the late join was already confirmed, the room is
                    // the caller's, or the caller already holds a seat.
                    var (preview, unread) = await PreviewRead(room, code, seatIndex);
                    // LateConfirm returns the preview, code and seat index so the screen can show
                    // them and call Join again with lateConfirmed set.
                    if (preview != null && preview.NeedsConfirm)
                        return new JoinResult(JoinCheck.LateConfirm, room, 0, null, preview, code, seatIndex);
                    // An unread preview turns away before the charge, unless
                    // the room is known to be out of a match.
                    var blocked = BlindJoinRefusal(room, unread);
                    // For example, a preview lost offline in a room whose match state is unknown
                    // returns Unavailable here, before any charge.
                    if (blocked != null) return blocked.Value;
                }
                // Code, pairs flag and seat index are each sent only when present.
                var body = new Dictionary<string, object>();
                if (code != null) body["code"] = code;
                if (room.IsPairs) body["pairs"] = true;
                if (seatIndex != null) body["seatIndex"] = seatIndex.Value;
                var result = await LiveSeatPost.Send($"/rooms/{room.Id}/join", body);
                // A failure kind wins over the key: Unauthorized means no session, and rate limiting is
                // reported as Failed with RATE_LIMITED. Only then is the key read.
                if (!result.Ok) return result.Failure switch
                {
                    ApiFailure.Unauthorized => new JoinResult(JoinCheck.NoSession, room, 0),
                    ApiFailure.RateLimited => new JoinResult(JoinCheck.Failed, room, 0, "RATE_LIMITED"),
                    _ => result.Key switch
                    {
                        "WALLET_INSUFFICIENT_FUNDS" => new JoinResult(JoinCheck.Insufficient, room, 0),
                        "ROOM_FULL" or "ROOM_IN_MATCH" => new JoinResult(JoinCheck.Reserve, room, 0, null, null, code),
                        "ROOM_CODE_INVALID" => new JoinResult(JoinCheck.NeedsCode, room, 0),
                        "ROOM_KICKED" => new JoinResult(JoinCheck.Kicked, room, 0),
                        "ROOM_ALREADY_MEMBER" => new JoinResult(JoinCheck.Ok, room, 0),   // already there: seats unchanged
                        // The server does not take pairs here.
                        "ROOM_PAIRS_UNSUPPORTED" => new JoinResult(JoinCheck.NotPlayable, room, 0, result.Key),
                        _ => ShapeLog(result),
                    }
                };
                // Unknown keys reach the screen as they are; a network failure or anything else
                // reads as Unavailable.
                JoinResult ShapeLog(ApiResult r)
                {
                    // The raw key goes to the screen as it is.
                    Debug.LogWarning($"[Rooms] join → {r.Status} {r.Failure} {r.Key}");
                    return new JoinResult(JoinCheck.Unavailable, room, 0, r.Key);
                }
                // Awaited here, unlike in Create, so the screen sees the charge as soon as Join
                // returns.
                await WalletStore.Refresh();   // the charge is the server's; show it
                // Falls back to the room passed in when the answer cannot be parsed; the fee
                // reported is the listing fee worked out above, not a figure from the server.
                return new JoinResult(JoinCheck.Ok, Parse(result.Map) ?? room, fee);
            }
            else if (fee > 0 && !WalletStore.Spend(false, fee, "roomEntry", "rooms.ledger_entry", new[] { room.Name ?? "" }))
                return new JoinResult(JoinCheck.Insufficient, room, 0);
            return new JoinResult(JoinCheck.Ok, room, fee);
        }

        // What the server says of joining this room now; null when it could
        // not be read.
        public static async Awaitable<JoinPreview> Preview(Room room, string code = null)
            => (await PreviewRead(room, code)).preview;

        // The join-time lookup, with a word for an answer that could not be read.
        public static async Awaitable<(JoinPreview preview, string unread)> PreviewRead(
            Room room, string code = null, int? seatIndex = null)
        {
            // Any exception from the lookup is caught below and read as offline, so Join always
            // gets a pair back.
            try
            {
                var query = new Dictionary<string, object>();
                // Code and seat index go into the query only when present.
                if (!string.IsNullOrEmpty(code)) query["code"] = code;
                if (seatIndex != null) query["seatIndex"] = seatIndex.Value;
                var path = $"/game/rooms/{room.Id}/join-preview";
                var result = await Api.Get(path, query);
                // One more try when the answer was lost on the way or mangled.
                if (PreviewUnread(result) == "OFFLINE" || PreviewUnread(result) == PreviewServerError)
                    result = await Api.Get(path, query);
                // A stale Ok answer counts as unread: PreviewUnread gives OFFLINE for it, so old
                // data never decides a join.
                return result.Ok && !result.Stale
                    ? (JoinPreview.From(result.Map), null)
                    : (null, PreviewUnread(result));
            }
            catch (System.Exception ex)
            {
                // Best effort: a failed lookup reads as offline.
                Debug.LogWarning($"[Rooms] join preview: {ex.Message}");
                // Read by BlindJoinRefusal like any other offline answer.
                return (null, "OFFLINE");
            }
        }

        // The word for a preview answer that was not read: stale, offline,
        // rate-limited or mangled.
        public static string PreviewUnread(ApiResult result)
        {
            // A fresh Ok answer has nothing unread; a stale one reads as OFFLINE.
            if (result.Ok) return result.Stale ? "OFFLINE" : null;
            // Order matters: rate limiting is named even when it is also a network failure. Any
            // other failure, such as NotFound, gives null, so no preview and no unread word, and
            // Join goes on to let the server answer.
            return result.Failure switch
            {
                ApiFailure.RateLimited => "RATE_LIMITED",
                _ when result.IsNetwork => "OFFLINE",
                ApiFailure.Malformed => PreviewServerError,
                _ => null,
            };
        }

        // A join whose preview went unread is refused before the charge,
        // unless the room is known to be out of a match.
        public static JoinResult? BlindJoinRefusal(Room room, string unread)
        {
            // Example: unread is OFFLINE and InMatchKnown is false, so the join is refused as
            // Unavailable. The same word with InMatchKnown true and InMatch false returns null,
            // and the join goes ahead.
            if (unread == null || (!room.InMatch && room.InMatchKnown)) return null;
            // OFFLINE becomes Unavailable with no key; RATE_LIMITED or PREVIEW_SERVER_ERROR become
            // Failed carrying that word.
            return unread == "OFFLINE"
                ? new JoinResult(JoinCheck.Unavailable, room, 0)
                : new JoinResult(JoinCheck.Failed, room, 0, unread);
        }

        // Puts an entry charge back: the server's by leaving, a local one by credit.
        public static async Awaitable Refund(Room room, int fee)
        {
            // Server rooms refund by leaving the seat. A local room with a zero fee gets nothing
            // back, matching Join's zero fee for the caller's own rooms.
            if (room.IsRemote) await Leave(room);
            else if (fee > 0) WalletStore.CreditOffline(fee);
        }

        // Gives up a seat, best effort: a failure is only logged.
        public static async Awaitable Leave(Room room)
        {
            // Local rooms hold no server seat, so there is nothing to release.
            if (!room.IsRemote) return;
            try
            {
                // The outcome of the delete is not read; the wallet is refreshed whatever the
                // server answered, and only a thrown exception is logged.
                await Api.Delete($"/rooms/{room.Id}/leave");
                // Refreshed after leaving so a released lock shows in the balance.
                await WalletStore.Refresh();   // a lock the server released is no longer held
            }
            catch (System.Exception ex) { Debug.LogWarning($"[Rooms] leave: {ex.Message}"); }
        }

        // Sits the caller at an open seat: the server checks and moves. Null
        // on success; a refusal key otherwise.
        public static async Awaitable<string> MoveSeat(Room room, int seatIndex)
        {
            // Local rooms and signed-out sessions get OFFLINE alike, without a network call.
            if (!room.IsRemote || !Remote) return "OFFLINE";
            var result = await Api.Post($"/rooms/{room.Id}/seat",
                new Dictionary<string, object> { { "seatIndex", seatIndex } });
            // The server's key if it sent one, otherwise OFFLINE for a network failure and REFUSED
            // for anything else.
            return result.Ok ? null : result.Key ?? (result.IsNetwork ? "OFFLINE" : "REFUSED");
        }

        // Asks the server to shuffle the teams. Null on success; a refusal
        // key otherwise.
        public static async Awaitable<string> ShuffleTeams(Room room)
        {
            // Same guards and key order as MoveSeat.
            if (!room.IsRemote || !Remote) return "OFFLINE";
            var result = await Api.Post($"/rooms/{room.Id}/teams/shuffle");
            return result.Ok ? null : result.Key ?? (result.IsNetwork ? "OFFLINE" : "REFUSED");
        }

        // Moves another player to a seat. Null on success, a refusal word
        // otherwise.
        public static async Awaitable<string> SeatMember(string roomId, string userId, int seatIndex)
        {
            // Only the room id is checked here; userId goes into the path as given.
            if (string.IsNullOrEmpty(roomId) || !Remote) return "OFFLINE";
            var result = await Api.Post($"/rooms/{roomId}/members/{userId}/seat",
                new Dictionary<string, object> { { "seatIndex", seatIndex } });
            // Unlike MoveSeat, the refusal word comes from GameSocket.FailureKey rather than the
            // raw key.
            return result.Ok ? null : GameSocket.FailureKey(result);
        }

        // Puts a computer player into a seat, or takes one out. Null on
        // success, a refusal word otherwise.
        public static async Awaitable<string> SetComputer(string roomId, int seatIndex, bool computer)
        {
            if (string.IsNullOrEmpty(roomId) || !Remote) return "OFFLINE";
            var path = $"/rooms/{roomId}/seats/{seatIndex}/computer";
            // Same path both ways: POST seats a computer player, DELETE removes it.
            var result = computer ? await Api.Post(path) : await Api.Delete(path);
            return result.Ok ? null : GameSocket.FailureKey(result);
        }

        // Holds a place in a room's reservation queue.
        public static async Awaitable<(bool ok, string error)> Reserve(Room room, string code = null)
        {
            // Local rooms have no queue: false with no error key, which the caller must not read
            // as a server refusal.
            if (!room.IsRemote) return (false, null);
            // No code given: use the room's own.
            code = string.IsNullOrEmpty(code) ? room.Code : code;
            var body = new Dictionary<string, object>();
            if (!string.IsNullOrEmpty(code)) body["code"] = code;
            var result = await Api.Post($"/rooms/{room.Id}/reserve", body);
            if (result.Ok) return (true, null);
            Debug.LogWarning($"[Rooms] reserve → {result.Status} {result.Failure} {result.Key}");
            // Network failures read as OFFLINE; the rest go through GameSocket.FailureKey.
            return (false, KeyOf(result));
        }

        // One place in a room's reservation queue. IsMe is the server's own
        // word for whose place it is.
        public sealed class Reservation
        {
            /// <summary>
            /// Position is 0 when the server left it out.
            /// </summary>
            public int Position;
            public string UserId, Name, AvatarId;
            public bool IsMe, Offered;
        }

        // The queue as one read: waiting places, plus the caller's seat
        // offer (null without one).
        public sealed class ReservationQueue
        {
            /// <summary>
            /// Rows keep the server's order; entries are never sorted here.
            /// </summary>
            public readonly List<Reservation> Rows = new();
            public SeatOffer MyOffer;
        }

        /// <summary>
        /// Null for local rooms and for unread answers, passed on from Queue.
        /// </summary>
        public static async Awaitable<List<Reservation>> Reservations(Room room)
            => (await Queue(room))?.Rows;

        /// <summary>
        /// Local rooms give null without a network call.
        /// </summary>
        public static async Awaitable<ReservationQueue> Queue(Room room)
            => room.IsRemote ? await Queue(room.Id, room.Code) : null;

        public static async Awaitable<ReservationQueue> Queue(string roomId, string code = null)
        {
            // An empty id gives null, the same as an unread answer.
            if (string.IsNullOrEmpty(roomId)) return null;
            var result = await Api.Get($"/rooms/{roomId}/reservations");
            // A failed call or a missing "reservations" list gives null for the whole queue, offer
            // included.
            var list = result.Ok ? JsonRead.List(result.Map, "reservations") : null;
            if (list == null) return null;
            var queue = new ReservationQueue
            {
                MyOffer = result.Stale ? null : RoomWire.MyOffer(result.Map, roomId, code)?.Anchor(
                    ServerClock.LocalMs, System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()),
            };
            foreach (var item in list)
            {
                // Entries that are not objects are skipped.
                if (item is not Dictionary<string, object> m) continue;
                // The player object may be missing; its name then defaults to an empty string and
                // its avatar to null.
                var p = JsonRead.Obj(m, "player");
                queue.Rows.Add(new Reservation
                {
                    Position = JsonRead.Int(m, "position", 0),
                    UserId = JsonRead.Str(m, "userId"),
                    Name = JsonRead.Str(p, "name", ""),
                    AvatarId = JsonRead.Str(p, "avatarId"),
                    IsMe = JsonRead.Bool(m, "isMe", false),
                    Offered = RoomWire.Offered(item)
                });
            }
            return queue;
        }

        // Takes the seat the queue offered; the wallet is read again after.
        public static async Awaitable<(Room room, string error)> ConfirmOffer(
            string roomId, bool pairs = true)
        {
            // An empty id is answered as ROOM_NOT_FOUND without a network call.
            if (string.IsNullOrEmpty(roomId)) return (null, "ROOM_NOT_FOUND");
            if (!Remote) await AuthService.Reconnect();
            if (!Remote) return (null, "NO_SESSION");
            var body = new Dictionary<string, object>();
            // Pairs play, where asked for.
            if (pairs) body["pairs"] = true;
            var result = await Api.Post($"/rooms/{roomId}/reserve/confirm", body);
            if (result.Ok)
            {
                // The wallet is read again before parsing, so the balance is current even when the
                // room cannot be read.
                await WalletStore.Refresh();
                // The room comes back bare or under "room".
                var room = Parse(result.Map) ?? Parse(JsonRead.Obj(result.Map, "room"));
                return room != null ? (room, null) : (null, "MALFORMED_RESPONSE");
            }
            return (null, GameSocket.FailureKey(result));
        }

        // Turns an offered seat down.
        public static async Awaitable<string> DeclineOffer(string roomId)
        {
            // An empty id and a signed-out session both read as OFFLINE.
            if (string.IsNullOrEmpty(roomId) || !Remote) return "OFFLINE";
            var result = await Api.Post($"/rooms/{roomId}/reserve/decline");
            if (!result.Ok) return GameSocket.FailureKey(result);
            // Refreshed only after a successful decline.
            await WalletStore.Refresh();   // the release may have returned a lock
            return null;
        }

        // Starts watching a room; the answer lists its viewers. A refusal
        // rides its key (NO_SESSION, ROOM_NOT_FOUND).
        public static async Awaitable<(SpectatorList list, string error)> Spectate(string roomId)
        {
            // Unlike DeclineOffer, this call tries one reconnect before giving up with NO_SESSION.
            if (string.IsNullOrEmpty(roomId)) return (null, "ROOM_NOT_FOUND");
            if (!Remote) await AuthService.Reconnect();
            if (!Remote) return (null, "NO_SESSION");
            var result = await Api.Post($"/rooms/{roomId}/spectate");
            if (!result.Ok) return (null, GameSocket.FailureKey(result));
            // RoomWire.Spectators is given the room id as well as the answer; null from it becomes
            // MALFORMED_RESPONSE.
            var list = RoomWire.Spectators(result.Map, roomId);
            return list != null ? (list, null) : (null, "MALFORMED_RESPONSE");
        }

        // Stops watching, best effort, like leaving a seat.
        public static async Awaitable StopSpectating(string roomId)
        {
            // Signed out or without an id there is nothing to stop; exceptions are only logged.
            if (string.IsNullOrEmpty(roomId) || !Remote) return;
            try { await Api.Delete($"/rooms/{roomId}/spectate"); }
            catch (System.Exception ex)
            { Debug.LogWarning($"[Rooms] stop spectating: {ex.Message}"); }
        }

        // Gives up a held place in the queue.
        public static async Awaitable CancelReservation(Room room)
        {
            // Local rooms hold no queue place, so nothing is sent.
            if (!room.IsRemote) return;
            await Api.Delete($"/rooms/{room.Id}/reserve");
        }

        /// <summary>
        /// Null for empty or unparsable text. A time with no offset is read as UTC; one with an
        /// offset is converted, so "…T12:00:00+02:00" comes back as 10:00 UTC.
        /// </summary>
        private static System.DateTime? Utc(string iso)
        {
            if (string.IsNullOrEmpty(iso) || !System.DateTime.TryParse(iso, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var time))
                return null;
            return time;
        }

        // Asks the server for a quick table of this game and size.
        public static async Awaitable<(Room room, string error)> Quick(string game, Fenverel.Domain.Pairs.TableMode mode, int seats, int? rounds = null, int level = 1)
        {
            // Here a missing session reads as UNAUTHORIZED rather than NO_SESSION; the same holds
            // for QuickReady and QuickAgain.
            if (!Remote) await AuthService.Reconnect();
            if (!Remote) return (null, "UNAUTHORIZED");
            // Game and seat count are always sent; mode and rounds only for fenverel.
            var body = new Dictionary<string, object> { { "game", game }, { "seatCount", seats } };
            if (game == "fenverel") body["mode"] = Fenverel.Domain.Pairs.PairRules.Wire(mode);
            if (game == "fenverel" && rounds != null) body["rounds"] = rounds.Value;
            // The level maps as 0 or below to "easy", 1 to "normal" and 2 or above to "hard"; the
            // default 1 asks for "normal".
            body["level"] = level <= 0 ? "easy" : level >= 2 ? "hard" : "normal";
            // Sent through LiveSeatPost like Create and the join call.
            var result = await LiveSeatPost.Send("/rooms/quick", body);
            if (result.Ok)
            {
                var room = Parse(result.Map);
                return room != null ? (room, null) : (null, "MALFORMED_RESPONSE");
            }
            Debug.LogWarning($"[Rooms] quick → {result.Status} {result.Failure} {result.Key}");
            // NoInternet is tested before KeyOf, so a request that never left reads as NotSent
            // rather than OFFLINE.
            if (result.NoInternet) return (null, NotSent);
            return (null, KeyOf(result));
        }

        // Says the caller is ready at a quick table.
        public static async Awaitable<(Room room, string error)> QuickReady(string roomId)
        {
            // Same shape as Quick: an id check, one reconnect, then a body-less POST, parsed into
            // a room.
            if (string.IsNullOrEmpty(roomId)) return (null, "ROOM_NOT_FOUND");
            if (!Remote) await AuthService.Reconnect();
            if (!Remote) return (null, "UNAUTHORIZED");
            var result = await Api.Post($"/rooms/{roomId}/quick/ready");
            if (result.Ok)
            {
                var room = Parse(result.Map);
                return room != null ? (room, null) : (null, "MALFORMED_RESPONSE");
            }
            Debug.LogWarning($"[Rooms] quick ready → {result.Status} {result.Failure} {result.Key}");
            // Same order as Quick: NotSent before the OFFLINE of KeyOf.
            if (result.NoInternet) return (null, NotSent);
            return (null, KeyOf(result));
        }

        // Asks for another round at the same quick table.
        public static async Awaitable<(Room room, string error)> QuickAgain(string roomId)
        {
            // Mirrors QuickReady on the "again" path.
            if (string.IsNullOrEmpty(roomId)) return (null, "ROOM_NOT_FOUND");
            if (!Remote) await AuthService.Reconnect();
            if (!Remote) return (null, "UNAUTHORIZED");
            var result = await Api.Post($"/rooms/{roomId}/quick/again");
            if (result.Ok)
            {
                var room = Parse(result.Map);
                return room != null ? (room, null) : (null, "MALFORMED_RESPONSE");
            }
            Debug.LogWarning($"[Rooms] quick again → {result.Status} {result.Failure} {result.Key}");
            if (result.NoInternet) return (null, NotSent);
            return (null, KeyOf(result));
        }

        // The tables playing now; null signed out or when the server did not answer.
        public static async Awaitable<List<LiveTable>> Live()
        {
            // Signed out gives null with no call, the same as an unread answer, so callers cannot
            // tell the two apart.
            if (!Remote) return null;
            var result = await Api.Get("/rooms/live", new Dictionary<string, object> { { "game", "all" } });
            if (!result.Ok) return null;
            // ParseAll is given the caller's user id along with the raw "live" list.
            return LiveTable.ParseAll(JsonRead.List(result.Map, "live"), Session.UserId);
        }

        /// <summary>
        /// Network failures always read as OFFLINE, before any key from the server.
        /// </summary>
        public static string KeyOf(ApiResult result)
            => result.IsNetwork ? "OFFLINE" : GameSocket.FailureKey(result);

        // A room as the server sends it; null when a required field is missing.
        public static Room Parse(Dictionary<string, object> j)
        {
            // Only id, name and the presence of seats, occupied and fee are required; every other
            // field falls back to a default or null.
            if (j == null) return null;
            var id = JsonRead.Str(j, "id");
            var name = JsonRead.Str(j, "name");
            if (id == null || name == null || !j.ContainsKey("seats") || !j.ContainsKey("occupied") || !j.ContainsKey("fee"))
                return null;
            // The caller's id, used for HostedByMe and each member's IsMe; signed out it can match
            // no one.
            var me = Session.UserId;
            var hostUserId = JsonRead.Str(j, "hostUserId");
            var host = JsonRead.Obj(j, "host");
            var room = new Room
            {
                Id = id, Name = name, HostUserId = hostUserId,
                HostName = JsonRead.Str(host, "name"), HostAvatarId = JsonRead.Str(host, "avatarId"),
                Seats = JsonRead.Int(j, "seats", 0), Occupied = JsonRead.Int(j, "occupied", 0),
                HeldSeats = JsonRead.Int(j, "heldSeats", 0), Fee = JsonRead.Int(j, "fee", 0)
            };
            // Anything other than "private", a missing value included, makes the room public.
            room.Privacy = JsonRead.Str(j, "privacy") == "private" ? RoomPrivacy.Private : RoomPrivacy.Public;
            // A missing turn length takes RoomsConfig.DefaultTurnSeconds.
            room.TurnSeconds = JsonRead.Int(j, "turnSeconds", RoomsConfig.DefaultTurnSeconds);
            room.Code = JsonRead.Str(j, "code");
            room.Game = RoomsConfig.GameOf(JsonRead.Str(j, "game"));
            room.Mode = Fenverel.Domain.Pairs.PairRules.Parse(JsonRead.Str(j, "mode"));
            room.BintRules = RoomRules.From(JsonRead.Obj(j, "bintRules"));
            // A missing host id never counts as the caller's, even when both ids are null.
            room.HostedByMe = hostUserId != null && hostUserId == me;
            // Marks a server room; Join, Leave, Detail, Queue and Refund branch on it.
            room.IsRemote = true;
            room.Quick = JsonRead.Bool(j, "quick", false);
            room.QuickStartsAt = Utc(JsonRead.Str(j, "quickStartsAt"));
            // Null when the key is missing or set to JSON null; a present 0 stays 0, so "no wait
            // given" and "zero wait" stay apart. Rounds below follow the same rule.
            room.QuickWaitSeconds = j.TryGetValue("quickWaitSeconds", out var wait) && wait != null
                ? JsonRead.Int(j, "quickWaitSeconds", 0) : (int?)null;
            room.QuickRounds = j.TryGetValue("quickRounds", out var rounds) && rounds != null
                ? JsonRead.Int(j, "quickRounds", 0) : (int?)null;
            room.QuickLevel = JsonRead.Str(j, "quickLevel");
            room.ServerNow = Utc(JsonRead.Str(j, "serverNow"));
            room.MatchId = JsonRead.Str(j, "matchId");

            // Spectator count, limit and match state all come from RoomWire.Room, together with
            // flags that say whether each was known.
            var spectating = RoomWire.Room(j);
            room.Spectators = spectating.Spectators;
            room.MaxSpectators = spectating.Max;
            room.InMatch = spectating.InMatch;
            room.SpectatingKnown = spectating.Known;
            room.InMatchKnown = spectating.InMatchKnown;

            // Computer entries without a seatIndex are skipped rather than put at seat 0.
            var computers = JsonRead.List(j, "computerSeats");
            if (computers != null)
            {
                foreach (var item in computers)
                {
                    if (item is not Dictionary<string, object> c || !c.ContainsKey("seatIndex")) continue;
                    room.Computers.Add(new RoomComputer
                    {
                        SeatIndex = JsonRead.Int(c, "seatIndex", 0),
                        BotKey = JsonRead.Str(c, "botKey"),
                        Name = JsonRead.Str(c, "name", ""),
                        AvatarId = JsonRead.Str(c, "avatarId")
                    });
                }
            }

            // A seat counts as a member only with a userId, a player object and a seatIndex; any
            // other entry is skipped.
            var seats = JsonRead.List(j, "roomSeats");
            if (seats != null)
            {
                foreach (var item in seats)
                {
                    if (item is not Dictionary<string, object> s) continue;
                    var userId = JsonRead.Str(s, "userId");
                    var player = JsonRead.Obj(s, "player");
                    if (userId == null || player == null || !s.ContainsKey("seatIndex")) continue;
                    room.Members.Add(new RoomMember
                    {
                        UserId = userId,
                        SeatIndex = JsonRead.Int(s, "seatIndex", 0),
                        Name = JsonRead.Str(player, "name", ""),
                        AvatarId = JsonRead.Str(player, "avatarId"),
                        IsHost = JsonRead.Bool(s, "isHost", false),
                        IsMe = userId == me,
                        MicBlocked = JsonRead.Bool(s, "micBlocked", false),
                        ChatBlocked = JsonRead.Bool(s, "chatBlocked", false),
                        QuickReady = JsonRead.Bool(s, "quickReady", false),
                        QuickPending = JsonRead.Bool(s, "quickPending", false)
                    });
                }
            }
            return room;
        }
    }
}
