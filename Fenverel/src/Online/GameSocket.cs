/*
 * Keeps one socket to the /game namespace alive while the client has something to return to: a
 * watched room, a match to rejoin, or a spectated room. Build creates the socket, wires each
 * server event to a static C# event, and resubscribes the saved marks (Watching, _matchId,
 * _spectating) on every connect, so a reconnect restores the same feeds. A refused handshake
 * disposes the socket, and Rebuild dials a fresh one after a growing delay, within a budget that a
 * successful connect or NetworkBack resets. Every view, whether pushed or returned in a join or
 * spectate ack, goes through Dispatch before listeners see it. Listener calls are wrapped so that
 * a throwing subscriber is logged and the socket callback that raised it still finishes.
 */
using System;
using System.Collections.Generic;
using Fenverel.Core.Json;
using Fenverel.Core.Net;
using Fenverel.Domain;
using Fenverel.Shell.Data;
using Object = UnityEngine.Object;

namespace Fenverel.Online
{
    // The server's sockets as the game uses them: the /game namespace
    // links a seat to a match and carries the moves that open it.
    public static partial class GameSocket
    {
        /// <summary>
        /// Every socket Build creates attaches to this namespace on ApiConfig.BaseUrl.
        /// </summary>
        public const string Namespace = "/game";
        /// <summary>
        /// ConnectTimeout, in seconds, is the default for how long Ensure waits for a
        /// connection, and AckTimeout for how long Emit waits for an ack.
        /// </summary>
        const float ConnectTimeout = 12, AckTimeout = 12;
        // A move ack is not the same thing as the move arriving. This
        // window is kept short so that a lost ack cannot hold the table up.
        public const float MoveAckTimeout = 5;
        /// <summary>
        /// The one live socket, or null before the first Build, after a refusal and after sign-out;
        /// late callbacks compare against it so they can tell when their socket has been replaced.
        /// </summary>
        static SocketIo _io;
        /// <summary>
        /// Rooms whose feed is re-requested with watchRoom on every connect; being a set, a room
        /// added twice is still sent once per reconnect.
        /// </summary>
        static readonly HashSet<string> Watching = new HashSet<string>();
        /// <summary>
        /// Set by JoinMatch and JoinMatchRaw, and cleared by LeaveMatch, a kick naming it, a rejoin
        /// refusal that means it is gone, or another device taking the seat.
        /// </summary>
        static string _matchId; // a match worth returning to
        static string _spectating; // a room whose match is being watched
        /// <summary>
        /// Guards the Connectivity.Restored subscription, because Build runs again for every
        /// rebuilt socket.
        /// </summary>
        static bool _listening;

        public static event Action<string, List<object>> RoomPermissionsReceived;
        public static event Action<string> KickedReceived;
        // The reason the server gave with the last kick.
        public static string LastKickReason { get; private set; }
        public static event Action<string, string> MemberKickedReceived;

        /// <summary>
        /// Registers the room-host events on a fresh socket; each handler drops payloads that are
        /// not JSON objects or that lack the ids its listeners take.
        /// </summary>
        static void HostEvents(SocketIo io)
        {
            // Rewrote one member's permissions. Everything the reader
            // needs ships in the event.
            io.On("roomPermissions", raw =>
            {
                if (!(raw is Dictionary<string, object> m)) return;
                var roomId = JsonRead.Str(m, "roomId");
                if (roomId != null) Safe(() => RoomPermissionsReceived?.Invoke(roomId,
                    JsonRead.List(m, "members")));
            });
            io.On("kicked", raw =>
            {
                if (!(raw is Dictionary<string, object> m)) return;
                var roomId = JsonRead.Str(m, "roomId");
                var matchId = JsonRead.Str(m, "matchId");
                // Without a room id the whole kick is ignored, even when it names a match.
                if (roomId == null) return;
                // A watcher kicked from a room is handled on its own.
                if (SpectatorKick(m, roomId)) return;
                // Only the match being kept is forgotten, so a kick naming some other match leaves
                // the current one to be rejoined; the room also stops being re-watched on
                // reconnect.
                if (matchId != null && matchId == _matchId) _matchId = null;
                Watching.Remove(roomId);
                // The reason is stored before listeners run, so a KickedReceived handler can
                // already read LastKickReason.
                LastKickReason = JsonRead.Str(m, "reason");
                Safe(() => KickedReceived?.Invoke(roomId));
            });
            io.On("memberKicked", raw =>
            {
                if (!(raw is Dictionary<string, object> m)) return;
                var roomId = JsonRead.Str(m, "roomId");
                var userId = JsonRead.Str(m, "userId");
                if (roomId != null && userId != null)
                    Safe(() => MemberKickedReceived?.Invoke(roomId, userId));
            });
        }

        /// <summary>
        /// Runs a listener call and logs whatever it throws, so one failing subscriber never aborts
        /// the socket callback that raised it.
        /// </summary>
        static void Safe(Action a) { try { a(); } catch (Exception e) { UnityEngine.Debug.LogException(e); } }

        public static event Action<Dictionary<string, object>> RoomChatReceived;
        public static event Action<Dictionary<string, object>> RoomChatRemovedReceived;
        static void RoomChatEvents(SocketIo io)
        {
            // Contain anything dispatch throws.
            io.On("roomChat", raw =>
            {
                if (!(raw is Dictionary<string, object> m)) return;
                try { RoomChatReceived?.Invoke(m); }
                catch (Exception e) { UnityEngine.Debug.LogException(e); }
            });
            io.On("roomChatRemoved", raw =>
            {
                if (!(raw is Dictionary<string, object> m)) return;
                try { RoomChatRemovedReceived?.Invoke(m); }
                catch (Exception e) { UnityEngine.Debug.LogException(e); }
            });
        }

        // Seat said something to its table.
        public static event Action<Dictionary<string, object>> SaidReceived;
        /// <summary>
        /// Registered in Build for "said"; a payload that is not an object reaches no listener.
        /// </summary>
        static void OnSaid(object raw)
        {
            if (!(raw is Dictionary<string, object> m)) return;
            try { SaidReceived?.Invoke(m); } catch (Exception e) { UnityEngine.Debug.LogException(e); }
        }

        // A gift to a seat, pushed to the table.
        public static event Action<Dictionary<string, object>> TableGiftReceived;
        static void OnTableGift(object raw)
        {
            if (!(raw is Dictionary<string, object> m)) return;
            try { TableGiftReceived?.Invoke(m); } catch (Exception e) { UnityEngine.Debug.LogException(e); }
        }

        // Table chat.
        public static async UnityEngine.Awaitable<GameAck> Say(Dictionary<string, object> body) =>
            await Emit("say", body);

        /// <summary>
        /// matchState is treated exactly like a pushed view, so a watcher's table updates through
        /// Dispatch like a player's.
        /// </summary>
        static void SpectateEvents(SocketIo io)
        {
            io.On("matchState", raw => Dispatch(raw as Dictionary<string, object>));
            io.On("spectatorsChanged", raw =>
            {
                if (!(raw is Dictionary<string, object> m)) return;
                // The change is raised only when the parsed list carries a room id.
                var w = RoomWire.Spectators(m, null);
                if (w?.RoomId != null) Safe(() => SpectatorsChanged?.Invoke(w.RoomId, w));
            });
            io.On("seatOffered", raw =>
            {
                if (!(raw is Dictionary<string, object> m)) return;
                // Before any listener sees the offer, it is anchored to both ServerClock.LocalMs
                // and the current Unix milliseconds at the moment it arrived.
                var o = RoomWire.Offered(m)?.Anchor(
                    ServerClock.LocalMs, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                if (o != null) Safe(() => SeatOffered?.Invoke(o));
            });
            io.On("seatOfferSkipped", raw =>
            {
                if (!(raw is Dictionary<string, object> m)) return;
                // Skipped and expired offers share one parser, and both are dropped without a room
                // id.
                var (roomId, reason) = RoomWire.OfferExpired(m);
                if (roomId != null) Safe(() => SeatOfferSkipped?.Invoke(roomId, reason));
            });
            io.On("seatOfferExpired", raw =>
            {
                if (!(raw is Dictionary<string, object> m)) return;
                var (roomId, reason) = RoomWire.OfferExpired(m);
                if (roomId != null) Safe(() => SeatOfferExpired?.Invoke(roomId, reason));
            });
        }

        // True when this kick is a watcher's: the local spectator id is
        // dropped (so Resubscribe cannot re-link them) and the play
        // screen is told.
        static bool SpectatorKick(Dictionary<string, object> m, string roomId)
        {
            if (!RoomWire.IsSpectatorKick(m)) return false;
            if (_spectating == roomId) _spectating = null;
            Safe(() => SpectatorKickedReceived?.Invoke(roomId));
            return true;
        }

        // kind:"deleted": the room is gone.
        static void RoomKind(Dictionary<string, object> m, string roomId)
        {
            // Any other kind of roomChanged is reported only through RoomEvent.
            if (JsonRead.Str(m, "kind") == "deleted")
                Safe(() => RoomDeleted?.Invoke(roomId));
        }

        public static event Action<string, SpectatorList> SpectatorsChanged;
        public static event Action<string> SpectatorKickedReceived;

        // spectateMatch refused for good: the room and the reason.
        public static event Action<string, string> SpectateRefused;
        public static event Action<SeatOffer> SeatOffered;
        public static event Action<string, string> SeatOfferExpired;
        public static event Action<string, string> SeatOfferSkipped;
        public static event Action<string> RoomDeleted;

        /// <summary>
        /// A remote sign-in with a non-empty user id is needed before a socket is built or any emit
        /// is tried.
        /// </summary>
        public static bool Available =>
            Session.SignedInRemote && !string.IsNullOrEmpty(Session.UserId);
        public static bool IsConnected => _io != null && _io.Connected;

        public static event Action<OnlineView> ViewReceived;
        public static event Action<Dictionary<string, object>> RawViewReceived;
        public static event Action<string, string, string> RoomEvent; // roomId, event, matchId
        // A room's own chosen music (or its removal), to every member.
        public static event Action<string, Dictionary<string, object>> RoomMusicReceived;
        /// <summary>
        /// Raised with true on every connect and with false on disconnect or refusal, so a refusal
        /// followed by a rebuild reads as false, then true.
        /// </summary>
        public static event Action<bool> ConnectionChanged;

        static void Build()
        {
            // The network-restored handler is subscribed once for the process, however many
            // sockets Build creates.
            if (!_listening) { _listening = true; Connectivity.Restored += NetworkBack; }
            _io = new SocketIo(ApiConfig.BaseUrl, Namespace, FreshAuth);
            // A successful connect resets the refusal count, so the next burst starts again at the
            // half-second delay, and then re-sends every saved watch, spectate and join.
            _io.OnConnected += () => { _refusals = 0; ConnectionChanged?.Invoke(true); Resubscribe(); };
            _io.OnDisconnected += () => ConnectionChanged?.Invoke(false);
            _io.OnRefused += reason =>
            {
                // The refused socket is dropped and a new one is built.
                UnityEngine.Debug.LogWarning("[GameSocket] refused: " + reason);
                // _io is cleared before the dispose, so Ensure, Rebuild and late callbacks that
                // compare against it see no socket rather than a dead one.
                var dead = _io;
                _io = null;
                dead?.Dispose();
                ConnectionChanged?.Invoke(false);
                // Rebuild is not awaited; it runs on its own after this handler returns.
                Rebuild(reason);
            };
            // Pushed views take the same path as matchState and join acks.
            _io.On("view", raw => Dispatch(raw as Dictionary<string, object>));
            _io.On("roomChanged", raw => Room(raw, "roomChanged"));
            _io.On("matchStarted", raw => Room(raw, "matchStarted"));
            _io.On("matchEnded", raw => Room(raw, "matchEnded"));
            _io.On("roomMusic", raw =>
            {
                if (!(raw is Dictionary<string, object> m)) return;
                var roomId = JsonRead.Str(m, "roomId");
                if (roomId != null) RoomMusicReceived?.Invoke(roomId, JsonRead.Obj(m, "music"));
            });
            // A payload without a match id is ignored inside OpenedElsewhere.
            _io.On("matchElsewhere", raw =>
                OpenedElsewhere(JsonRead.Str(raw as Dictionary<string, object>, "matchId")));
            _io.On("said", OnSaid);
            _io.On("tableGift", OnTableGift);
            // Every rebuilt socket needs these registrations again, because a refusal discards the
            // old socket with its handlers.
            HostEvents(_io);
            RoomChatEvents(_io);
            SpectateEvents(_io);
        }

        /// <summary>
        /// Raw listeners see every view, bint included, before the typed parse; a null view reaches
        /// nobody.
        /// </summary>
        static void Dispatch(Dictionary<string, object> data)
        {
            if (data == null) return;
            RawViewReceived?.Invoke(data);
            // A spectator's view carries no VIP XP of ours.
            if (!RoomWire.IsSpectatorView(data)) Fenverel.Store.VipXp.Absorb(data);
            // Bint views parse into different types and go through their
            // own pipe.
            if (JsonRead.Str(data, "game") == "bint") return;
            // A view OnlineView cannot parse is dropped for typed listeners but has already
            // reached RawViewReceived.
            var view = OnlineView.From(data);
            if (view != null) ViewReceived?.Invoke(view);
        }

        // Renew before connecting when the token is close to expiry, but
        // wait no longer than RenewWaitSeconds for it.
        static async UnityEngine.Awaitable<Dictionary<string, object>> FreshAuth()
        {
            var left = Tokens.AccessSecondsLeft(DateTime.UtcNow);
            // A null answer is handled like a token with fewer than TokenFreshSeconds left, so
            // renewal is tried.
            if (left == null || left < TokenFreshSeconds)
            {
                // The request is started for the renewal; its result is never read, and it keeps
                // running if the wait below gives up.
                var renewal = Api.Get("/users/me").GetAwaiter();
                var deadline = UnityEngine.Time.realtimeSinceStartup + RenewWaitSeconds;
                // Polls once a frame on real time, which the time scale does not affect; with
                // RenewWaitSeconds 4 the handshake leaves at most about 4 s after this point.
                while (!renewal.IsCompleted
                    && UnityEngine.Time.realtimeSinceStartup < deadline)
                    await UnityEngine.Awaitable.NextFrameAsync();
                if (!renewal.IsCompleted)
                    // The handshake goes out with whatever is stored.
                    NetDiag.Note("socket", "/game token renewal still out after " +
                        RenewWaitSeconds + " s: connecting with the current token");
            }
            // A missing access token is sent as an empty string rather than left out.
            return new Dictionary<string, object>
            {
                ["token"] = Tokens.Access ?? "", ["deviceId"] = Tokens.DeviceId
            };
        }

        // Something the socket is worth reconnecting for.
        static bool Needed => Watching.Count > 0 || _matchId != null
            || _spectating != null;
        /// <summary>
        /// A handshake refusal that renewing the token can cure:
        /// "invalidToken" or "tokenMissing".
        /// </summary>
        public static bool AuthRefusal(string reason) =>
            reason != null && (reason.Contains("invalidToken")
                || reason.Contains("tokenMissing"));

        /// <summary>
        /// Wait before redialling a refused /game generation: half a
        /// second for the first refusal of a burst, then 2 s, 4 s...
        /// capped at 30 s.
        /// </summary>
        public static float RebuildDelay(int refusals) =>
            refusals > 1 ? UnityEngine.Mathf.Min(30f, UnityEngine.Mathf.Pow(2f, refusals - 1)) : 0.5f;

        /// <summary>Six consecutive refusals is the build budget per burst.</summary>
        public const int MaxRebuilds = 6;
        /// <summary>
        /// With MaxRebuilds 6, refusals one to six are each redialled, after 0.5, 2, 4, 8, 16 and
        /// 30 s (2^5 = 32 is capped); the seventh in a row is not.
        /// </summary>
        public static bool RebuildAllowed(int refusals) => refusals <= MaxRebuilds;

        /// <summary>
        /// Consecutive refusals since the last successful connect, network restore or sign-out.
        /// </summary>
        static int _refusals;
        /// <summary>
        /// True while a Rebuild waits, so another refusal or NetworkBack during the delay cannot
        /// start a parallel rebuild.
        /// </summary>
        static bool _rebuilding;

        // Back online: a refused socket worth keeping gets its builds back.
        static void NetworkBack()
        {
            // The budget is reset even when a socket exists, so the next burst starts again from
            // the shortest delay.
            _refusals = 0;
            // Dials only when a refusal left no socket, something is still worth returning to, and
            // no rebuild is pending; Ensure is not awaited.
            if (_io == null && Available && Needed && !_rebuilding) Ensure();
        }

        // A socket whose handshake was refused: nothing else will dial
        // again, so build a new one after a delay.
        static async void Rebuild(string reason)
        {
            // A refusal that arrives while a rebuild is pending is not counted.
            if (_rebuilding) return;
            _rebuilding = true;
            try
            {
                // Counted before the budget check, so the seventh consecutive refusal stops here.
                var n = ++_refusals;
                if (!RebuildAllowed(n))
                {
                    NetDiag.Note("socket", "/game refused " + n +
                        " times in a row: waiting for a move, a resync or the network");
                    // Past the budget, an auth refusal still gets a token renewal, so the next
                    // dial from an emit or Resync carries a new token.
                    if (AuthRefusal(reason) && Tokens.SignedIn)
                        await Api.Get("/users/me");
                    return;
                }
                await UnityEngine.Awaitable.WaitForSecondsAsync(RebuildDelay(n));
                // Re-checked after the delay: a sign-out, another path building a socket, or every
                // mark being dropped meanwhile cancels the redial.
                if (!Available || _io != null || !Needed) return;
                // Renew before redialling, so the next handshake does not
                // carry the same refused token.
                if (AuthRefusal(reason) && Tokens.SignedIn)
                {
                    // A failed renewal is only logged, and the redial still goes out with the
                    // stored token.
                    try { await Api.Get("/users/me"); }
                    catch (Exception e)
                    {
                        UnityEngine.Debug.LogWarning("[GameSocket] renew: " + e.Message);
                    }
                }
                // Checked again because the renewal was also awaited.
                if (!Available || _io != null || !Needed) return;
                NetDiag.Note("socket", "/game rebuilt after refusal " + n);
                Build();
                // Build only creates the socket; Connect dials it, and a successful connect runs
                // OnConnected, which resubscribes.
                _io.Connect();
            }
            finally { _rebuilding = false; }
        }

        /// <summary>
        /// Shared handler for roomChanged, matchStarted and matchEnded; evt names which one
        /// arrived.
        /// </summary>
        static void Room(object raw, string evt)
        {
            if (!(raw is Dictionary<string, object> m)) return;
            // A new match's own total replaces the old one; an ending
            // one's totals are absorbed.
            if (evt == "matchStarted") Fenverel.Store.VipXp.Reset();
            else if (evt == "matchEnded") Fenverel.Store.VipXp.Absorb(m);
            // VIP XP is already updated above even when the payload has no room id and no listener
            // is told.
            var roomId = JsonRead.Str(m, "roomId");
            if (roomId == null) return;
            RoomEvent?.Invoke(roomId, evt, JsonRead.Str(m, "matchId"));
            // Deletion is reported after RoomEvent, so RoomEvent listeners see the roomChanged
            // first.
            if (evt == "roomChanged") RoomKind(m, roomId);
        }

        /// <summary>
        /// Runs on every connect and re-sends each saved mark; watch acks are ignored, while
        /// spectate and join acks are read.
        /// </summary>
        static void Resubscribe()
        {
            foreach (var roomId in Watching)
                _io?.Emit("watchRoom", new Dictionary<string, object> { ["roomId"] = roomId }, _ => { });
            ResubscribeSpectating();
            // Captured so the answer can be checked against _matchId when it arrives, in case the
            // match was left meanwhile.
            var match = _matchId;
            if (match == null) return;
            // The rejoin's ack is read, so a refusal or a fresh view
            // reaches the table.
            _io?.Emit("joinMatch", new Dictionary<string, object> { ["matchId"] = match },
                raw => JoinAnswered(match, raw));
        }

        /// <summary>
        /// The match being rejoined is gone, over, or was opened on
        /// another device: the match id and the server's reason.
        /// </summary>
        public static event Action<string, string> MatchLost;

        /// <summary>
        /// Refusal keys meaning the match cannot be rejoined; any other key leaves _matchId in
        /// place for the next connect.
        /// </summary>
        public static bool MatchGoneFor(string key) =>
            key == "MATCH_NOT_FOUND" || key == "MATCH_OVER"
                || key == "ROOM_KICKED" || key == NotMember
                || key == "MATCH_OPENED_ELSEWHERE";

        // Another device took over the seat: this one lets the match go.
        static void OpenedElsewhere(string matchId)
        {
            if (string.IsNullOrEmpty(matchId)) return;
            // Listeners are told even when the match taken over is not the one being kept.
            if (_matchId == matchId) _matchId = null;
            NetDiag.Note("socket", "/game seat taken over by another device");
            try { MatchLost?.Invoke(matchId, "MATCH_OPENED_ELSEWHERE"); }
            catch (Exception e) { UnityEngine.Debug.LogException(e); }
        }

        // A refusal of a move or resume that says the match was opened
        // elsewhere is handled like the event itself.
        static void RefusedElsewhere(string matchId, string key)
        {
            // Only this one key is acted on here; other refusals are left to the caller.
            if (key == "MATCH_OPENED_ELSEWHERE") OpenedElsewhere(matchId);
        }

        /// <summary>
        /// The rejoin's answer: a refusal that means the match is gone
        /// drops it and says so; anything else is dispatched as a view.
        /// </summary>
        static void JoinAnswered(string matchId, object raw)
        {
            if (_matchId != matchId) return; // left, or someone else's match
            // A reply that is not an object, such as a timeout, falls through to Dispatch, which
            // drops it because it has no data.
            if (raw is Dictionary<string, object> m && !JsonRead.Bool(m, "success"))
            {
                var refusal = JsonRead.Str(m, "key");
                UnityEngine.Debug.LogWarning("[GameSocket] joinMatch refused: " + refusal);
                // A refusal outside MatchGoneFor is only logged, and the match is kept for the
                // next connect.
                if (!MatchGoneFor(refusal)) return;
                _matchId = null;
                try { MatchLost?.Invoke(matchId, refusal); }
                catch (Exception e) { UnityEngine.Debug.LogException(e); }
                return;
            }
            // The ack doubles as the player's own view.
            Dispatch(AckData(raw));
        }

        /// <summary>Force fresh views into the open tables.</summary>
        public static void Resync()
        {
            // Does nothing without a session.
            if (!Available) return;
            // With no socket, Ensure builds and connects it without being awaited, and the
            // connect's Resubscribe brings the views.
            if (_io == null) { Ensure(); return; }
            if (!_io.Connected)
            {
                // The handshake pulls a fresh view on arrival.
                UnityEngine.Debug.LogWarning("[GameSocket] resync: reconnecting for the match's current view");
                _io.Connect();
                return;
            }
            var match = _matchId;
            if (match == null) { _io.Drop(); return; } // watchers re-link on a fresh connect
            UnityEngine.Debug.LogWarning("[GameSocket] resync: asking for the match's current view");
            // Not awaited; Rejoin hands its answer to JoinAnswered.
            Rejoin(_io, match);
        }

        /// <summary>
        /// Calls EmitAck directly with a 5 s window rather than Emit, so no offline check runs and
        /// no socket is built.
        /// </summary>
        static async UnityEngine.Awaitable Rejoin(SocketIo io, string matchId)
        {
            var raw = await io.EmitAck("joinMatch",
                new Dictionary<string, object> { ["matchId"] = matchId }, 5f);
            // The answer is ignored if the socket was replaced while waiting, since the
            // replacement sends its own join when it connects.
            if (_io == io) JoinAnswered(matchId, raw);
        }
    }
}
