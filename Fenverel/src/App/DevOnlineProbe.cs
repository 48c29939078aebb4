/*
 * Runs an unattended online check once attached. After a short delay it makes sure of a remote
 * sign-in, creating a guest if needed, then reads and possibly renames the profile, and can send a
 * friend request and a search to a peer. It then branches on the role string. The 'nostakes' role
 * asks for a paid room and tournament, logs what fee the backend kept, and tears both down. 'host'
 * creates a private room, invites pending requesters and starts a bot-filled match, while any
 * other role joins by code and waits for matchStarted; both then hand the match id to Play, which
 * drives seat 0 with a bot.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Fenverel.Core.App;
using Fenverel.Core.Json;
using Fenverel.Core.Net;
using Fenverel.Domain;
using Fenverel.Online;
using Fenverel.Rooms;
using Fenverel.Shell.Data;
using Fenverel.Social;

namespace Fenverel.App {
    /// <summary>Throwaway end-to-end probe for the new backend. Inert unless the
    /// KK_PROBE environment variable is set, inside a Development build only —
    /// never reaches a release. Drives a real 4-seat bot table online so the
    /// client shakedown needs no human at the controls.</summary>
    public sealed class DevOnlineProbe : MonoBehaviour {
        /// <summary>
        /// Role text read from KK_PROBE in Attach; 'nostakes' and 'host' pick those paths, and any
        /// other value runs the joiner.
        /// </summary>
        string _role;
        /// <summary>
        /// Moves sent by Play, checked against the move cap and reported in the final DONE line.
        /// </summary>
        int _moves;
        /// <summary>
        /// Set only when Start created a guest, so NoStakes deletes that account and no other.
        /// </summary>
        bool _madeGuest;

        /// <summary>
        /// Adds the probe only when Debug.isDebugBuild is true and KK_PROBE is non-empty; otherwise
        /// the host object is left untouched. Setting KK_PROBE_LEGACY_SOCKET to exactly "1" also
        /// turns off the static SocketIo.Resilient switch, and nothing here turns it back on.
        /// </summary>
        public static void Attach(GameObject host) {
            if (!Debug.isDebugBuild) {
                return;
            }
            var role = Environment.GetEnvironmentVariable("KK_PROBE");
            if (string.IsNullOrEmpty(role)) {
                return;
            }
            var probe = host.AddComponent<DevOnlineProbe>();
            probe._role = role;
            if (Environment.GetEnvironmentVariable("KK_PROBE_LEGACY_SOCKET") == "1") {
                SocketIo.Resilient = false;
            }
        }

        static string Env(string name) {
            return Environment.GetEnvironmentVariable(name);
        }

        static void Log(string s) {
            Debug.Log("[Probe] " + s);
        }

        /// <summary>
        /// Unity calls this once after Attach adds the component. Being async void, no caller can
        /// observe its exceptions, so the whole run sits in one try whose catch logs FAILED with
        /// the exception and stops.
        /// </summary>
        async void Start() {
            try {
                await Awaitable.WaitForSecondsAsync(3f);
                Log("role=" + _role + " build=" + FenverelVersion.Reported
                    + " culture=" + System.Globalization.CultureInfo.CurrentCulture.Name
                    + " signedIn=" + Session.SignedInRemote);
                if (!Session.SignedInRemote) {
                    var outcome = await AuthService.Guest();
                    _madeGuest = true;
                    Log("guest → " + outcome.Failure + " remote=" + Session.Remote + " signedIn=" + Session.SignedInRemote);
                }
                var me = await Api.Get("/users/me");
                var publicId = JsonRead.Str(me.Map, "publicId");
                Log("users/me → " + me.Status + " publicId=" + publicId + " name=" + JsonRead.Str(me.Map, "name"));
                // A missing name, or one starting with "Guest" (ordinal and case-sensitive), is
                // replaced by a name ending in the role, so each probe account is told apart.
                if (string.IsNullOrEmpty(JsonRead.Str(me.Map, "name")) || JsonRead.Str(me.Map, "name").StartsWith("Guest", StringComparison.Ordinal)) {
                    var named = await Api.Patch("/users/me", new Dictionary<string, object> { { "name", "محاكي " + _role } });
                    Log("PATCH name → " + named.Status);
                }
                var peer = Env("KK_PROBE_PEER");
                if (!string.IsNullOrEmpty(peer)) {
                    var req = await SocialApi.RequestByPublicId(peer);
                    Log("friend request #" + peer + " → ok=" + req.Ok + " " + req.Failure + " " + req.Key);
                    var found = await SocialApi.Search(peer);
                    // -1 rows means the search returned no list at all, as opposed to an empty
                    // one.
                    Log("friends/search q=" + peer + " → ok=" + found.Ok + " rows=" + (found.Value == null ? -1 : found.Value.Count));
                }
                // This role ends after its checks and never hosts or joins a table.
                if (_role == "nostakes") {
                    await NoStakes();
                    Log("DONE");
                    return;
                }
                if (_role == "host") {
                    await Host(publicId);
                } else {
                    await Joiner(Env("KK_PROBE_CODE"));
                }
                Log("DONE moves=" + _moves);
            } catch (Exception ex) {
                Log("FAILED " + ex);
            }
        }

        /// <summary>Checks that rooms and tournaments refuse non-zero fees while
        /// stakes are off.</summary>
        async Awaitable NoStakes() {
            // Asks for a 500 fee on purpose so the log shows whether the backend lowered it while
            // stakes are off.
            Log("noStakes=" + StoreEconomy.NoStakes + " platform=" + FenverelVersion.Platform);
            var paidAsk = new RoomDraft {
                Name = "فحص المجانية",
                Privacy = RoomPrivacy.Public,
                Seats = 4,
                Fee = 500,
                TurnSeconds = 15,
            };
            var paid = await RoomsService.Create(paidAsk);
            Room room = paid.room;
            // room?.Fee prints empty when creation returned no room.
            Log("room create (asked fee 500) → key=" + paid.error + " fee=" + room?.Fee);
            var listed = await Api.Get("/rooms", new Dictionary<string, object> {
                { "limit", 50 },
                { "offset", 0 },
                { "game", "all" },
            });
            // Counts listed rooms whose fee is above zero; a missing or non-list "rooms" entry
            // leaves the count at 0.
            int paidListed = 0;
            if (listed.Map != null && listed.Map.TryGetValue("rooms", out var rv)
                && rv is List<object> rooms) {
                foreach (var x in rooms) {
                    if (x is Dictionary<string, object> r && JsonRead.Int(r, "fee") > 0) {
                        paidListed++;
                    }
                }
            }
            Log("rooms list → status=" + listed.Status + " paidListed=" + paidListed);
            // Leaves the room created above, and is skipped when creation returned no room.
            if (room != null) {
                await RoomsService.Leave(room);
            }
            // Asks for both an entry fee and a host-funded prize; the log then shows which of them
            // the backend kept.
            var tjson = await Api.Post("/tournaments", new Dictionary<string, object> {
                { "name", "فحص المجانية" },
                { "format", "knockout" },
                { "capacity", 4 },
                { "entryFee", 500 },
                { "prizeEnabled", true },
                { "prizeHostAmount", 500 },
                { "prizeSource", "host" },
                { "scheduleMode", "now" },
                { "startMode", "manual" },
                { "visibility", "private" },
            });
            var tid = JsonRead.Str(tjson.Map, "id");
            Log("tournament create (asked fee 500 + prize 500) → status=" + tjson.Status
                + " key=" + tjson.Key
                + " entryFee=" + JsonRead.Int(tjson.Map, "entryFee")
                + " prizeEnabled=" + JsonRead.Bool(tjson.Map, "prizeEnabled"));
            // Cancels only when the response carried an id.
            if (!string.IsNullOrEmpty(tid)) {
                var cancelled = await Api.Post("/tournaments/" + tid + "/cancel", null);
                Log("tournament cancel → " + cancelled.Status);
            }
            // Remove the throwaway guest so the live device still shows only the
            // account that was already there before this run.
            if (_madeGuest) {
                var gone = await Api.Delete("/users/me");
                Log("guest removed → " + gone.Status);
            } else {
                Log("kept the account that was signed in before");
            }
        }

        /// <summary>
        /// Creates a free private room and stops unless the backend returned a remote room.
        /// </summary>
        async Awaitable Host(string publicId) {
            var ask = new RoomDraft {
                Name = "مجلس الفحص",
                Privacy = RoomPrivacy.Private,
                Seats = 4,
                Fee = 0,
                TurnSeconds = 15,
            };
            var made = await RoomsService.Create(ask);
            Room room = made.room;
            var code = made.error;
            Log("create → remote=" + (room != null && room.IsRemote) + " code=" + room?.Code + " key=" + code + " id=" + room?.Id);
            if (room == null || !room.IsRemote) {
                return;
            }
            var codeFile = Env("KK_PROBE_FILE");
            if (!string.IsNullOrEmpty(codeFile)) {
                // Writes the room code, the host's public id and the room id, separated by single
                // spaces, replacing any earlier content of the file named by KK_PROBE_FILE.
                System.IO.File.WriteAllText(codeFile, room.Code + " " + publicId + " " + room.Id);
            }
            var watch = await GameSocket.WatchRoom(room.Id);
            Log("watchRoom → ok=" + watch.ok + " active=" + watch.matchId
                + " connected=" + GameSocket.IsConnected);
            // Polls for up to 90 seconds of real time. Each pass may accept and invite, then
            // re-reads the room detail, leaving as soon as two seats are taken; otherwise it
            // sleeps two seconds.
            var deadline = Time.realtimeSinceStartup + 90f;
            int lastOccupied = room.Occupied;
            bool invited = false;
            while (Time.realtimeSinceStartup < deadline) {
                // Friend requests are handled on one pass only: the first poll that finds any
                // accepts each sender and invites them to this room, and later polls skip this
                // step.
                if (!invited) {
                    var pending = await SocialApi.Requests();
                    if (pending.Ok && pending.Value.Count > 0) {
                        foreach (var req in pending.Value) {
                            var acc = await SocialApi.Accept(req.UserId);
                            Log("accept " + req.UserId + " → " + acc.Ok + " " + acc.Key);
                            var sent = await SocialApi.Invite(req.UserId, room.Id);
                            Log("invite → " + sent.Ok + " " + sent.Key);
                        }
                        invited = true;
                    }
                }
                var now = await RoomsService.Detail(room);
                if (now != null && now.Occupied != lastOccupied) {
                    Log("room occupied " + lastOccupied + " → " + now.Occupied + " members=" + now.Members.Count);
                    lastOccupied = now.Occupied;
                }
                // Two occupants, the host plus one joiner, are enough; if the deadline passes
                // first, the loop ends and the match is still started.
                if (lastOccupied >= 2) {
                    break;
                }
                await Awaitable.WaitForSecondsAsync(2f);
            }
            // Start runs even when no second player arrived; a null match skips play, but the room
            // is still left.
            var start = await GameSocket.Start(room.Id, 3, BotLevel.Easy, false);
            Log("start → match=" + start.matchId + " key=" + start.failure);
            if (start.matchId != null) {
                await Play(start.matchId);
            }
            await RoomsService.Leave(room);
            Log("left room");
        }

        /// <summary>
        /// Normalizes the code from KK_PROBE_CODE, looks the room up and joins it; a failed lookup
        /// or join ends the run after logging.
        /// </summary>
        async Awaitable Joiner(string code) {
            Room room;
            string started;
            var norm = RoomCodes.Normalize(code);
            var found = await RoomsService.ByCode(norm);
            room = found.room;
            Log("by-code " + norm + " → room=" + room?.Id + " status=" + found.outcome);
            if (room == null) {
                return;
            }
            var joined = await RoomsService.Join(room, true, norm, true, false);
            Log("join → " + joined.Check + " " + joined.Key);
            if (joined.Check != JoinCheck.Ok) {
                return;
            }
            // started is captured by both handlers below and by the wait loop, and the first
            // non-null value ends the wait.
            started = null;
            // The join itself binds the socket to the new room, and a downed link
            // now re-joins it on its own — but the probe still asks once so the
            // log shows the result.
            Action<string, string, string> onRoomEvent = (roomId, evt, matchId) => {
                Log("room event " + evt + " match=" + matchId);
                if (evt == "matchStarted" && roomId == room.Id) {
                    started = matchId;
                }
            };
            GameSocket.RoomEvent += onRoomEvent;
            // On reconnect it re-watches the room and adopts any active match reported, so a match
            // that began while the link was down is still found.
            Action<bool> onConnectionChanged = async up => {
                Log("socket " + (up ? "up" : "down"));
                if (!up) {
                    return;
                }
                var (ok, active) = await GameSocket.WatchRoom(room.Id);
                Log("re-watch → ok=" + ok + " active=" + active);
                if (active != null) {
                    started = active;
                }
            };
            GameSocket.ConnectionChanged += onConnectionChanged;
            // The handlers are subscribed before this first watch, so an event raised during the
            // call still reaches them.
            var watch = await GameSocket.WatchRoom(room.Id);
            Log("watchRoom → ok=" + watch.ok + " active=" + watch.matchId
                + " connected=" + GameSocket.IsConnected);
            if (watch.matchId != null) {
                started = watch.matchId;
            }
            // Wait length is KK_PROBE_WAIT in seconds; a missing or unparsable value gives 120.
            var wait = float.TryParse(Env("KK_PROBE_WAIT"), out var w) ? w : 120f;
            var deadline = Time.realtimeSinceStartup + wait;
            // Heartbeat so the device log shows whether this client still held
            // its socket while the host thought the room was full.
            var nextBeat = 0f;
            while (started == null && Time.realtimeSinceStartup < deadline) {
                // nextBeat starts at 0, so the first pass logs at once and later lines follow
                // every 10 seconds.
                if (Time.realtimeSinceStartup >= nextBeat) {
                    nextBeat = Time.realtimeSinceStartup + 10f;
                    Log("waiting for matchStarted · connected=" + GameSocket.IsConnected);
                }
                // Checks once per frame, so a value set by either handler is seen on the next
                // frame.
                await Awaitable.NextFrameAsync();
            }
            // Both handlers are removed before playing, so later reconnects no longer re-watch the
            // room or change started.
            GameSocket.RoomEvent -= onRoomEvent;
            GameSocket.ConnectionChanged -= onConnectionChanged;
            if (started == null) {
                Log("no matchStarted within " + wait + " s");
                return;
            }
            await Play(started);
            await RoomsService.Leave(room);
            Log("left room");
        }

        // One human seat in an otherwise all-bot match: join, then move every
        // time the view shows seat 0 to act until the game ends.
        async Awaitable Play(string matchId) {
            // Joining returns the first view; a null view, with key holding the reason, ends play
            // before any handler is subscribed.
            var (joined, key) = await GameSocket.JoinMatch(matchId);
            Log("joinMatch → view=" + (joined != null) + " key=" + key
                + (joined == null ? "" : " players=" + joined.Players.Count + " phase=" + joined.State.Phase + " turn=" + joined.State.CurrentSeat));
            if (joined == null) {
                return;
            }
            // Every view for this match from ViewReceived replaces latest, which the loop below
            // reads on each pass.
            OnlineView latest = joined;
            int views = 0;
            Action<OnlineView> onView = v => {
                if (v.MatchId != matchId) {
                    return;
                }
                latest = v;
                views++;
            };
            GameSocket.ViewReceived += onView;
            var bot = new FenverelBot(BotLevel.Easy, 7);
            // Move budget comes from KK_PROBE_MOVES and defaults to 8; _moves is never reset, so
            // it counts every move of the run.
            int cap = int.TryParse(Env("KK_PROBE_MOVES"), out var m) ? m : 8;
            // Stop once the game has finished, the move budget is spent, or a
            // wall clock says this is a hang rather than a slow turn.
            var wallDeadline = Time.realtimeSinceStartup + 240f;
            FenverelState lastMover = null;
            while (_moves < cap && Time.realtimeSinceStartup < wallDeadline) {
                var state = latest.State;
                if (state.Phase == TurnPhase.MatchOver) {
                    break;
                }
                // Moves only when seat 0 is to act, the state is a new object, and the phase is
                // not RoundOver. Checking reference identity stops a second move on the same
                // state. For example, a view with CurrentSeat 0 gets one move, and later passes
                // wait until a fresh view replaces latest.
                if (state.CurrentSeat == 0 && !ReferenceEquals(state, lastMover) && state.Phase != TurnPhase.RoundOver) {
                    lastMover = state;
                    var choice = bot.Choose(state);
                    var rejection = await GameSocket.Move(matchId, choice);
                    // Counted whether the move was accepted or not; a non-null result is the
                    // rejection text.
                    _moves++;
                    Log("move " + choice.GetType().Name + " → " + (rejection ?? "ok") + " (views " + views + ")");
                }
                await Awaitable.WaitForSecondsAsync(0.4f);
            }
            GameSocket.ViewReceived -= onView;
            // Unsubscribing and leaving happen on every loop exit, including the move cap and the
            // wall-clock limit.
            GameSocket.LeaveMatch(matchId);
            Log("play end: moves=" + _moves + " views=" + views + " phase=" + latest.State.Phase + " socket=" + GameSocket.IsConnected);
        }
    }
}
