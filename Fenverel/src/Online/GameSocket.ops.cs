/*
 * Connects on demand and turns each request into an acknowledged round trip. Ensure builds the
 * socket when none exists and waits frame by frame for it to connect; Emit first settles the
 * offline case, then calls Ensure, sends the event, and folds the reply into a GameAck of success,
 * key, data and message, refreshing the shared server clock on the way. The room, match and move
 * calls sit on Emit and also keep the marks that Resubscribe replays on every connect: joining
 * sets the match to return to, watching adds the room to the watch set, and leaving or unwatching
 * removes them.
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
    public static partial class GameSocket
    {
        /// <summary>
        /// With less than this many seconds left on the access token, the
        /// handshake renews it first.
        /// </summary>
        public const double TokenFreshSeconds = 60;
        /// <summary>
        /// How long FreshAuth waits on a token renewal before the handshake goes out anyway.
        /// </summary>
        public const float RenewWaitSeconds = 4f;
        /// <summary>
        /// Emit's connect window while the device reports being offline, far shorter than the
        /// normal 12 s.
        /// </summary>
        public const float OfflineConnectTimeout = 4f;
        /// <summary>
        /// Refusal key for a user who is not in the room; it stops the room being re-watched and
        /// counts as the match being gone.
        /// </summary>
        public const string NotMember = "ROOM_NOT_MEMBER";

        /// <summary>Connect the socket if needed and wait for it, up to
        /// the timeout; optionally stop at the first failed attempt.</summary>
        public static async UnityEngine.Awaitable<bool> Ensure(float timeout = ConnectTimeout,
            bool giveUpOnFailedAttempt = false)
        {
            // Without a session no socket is built and false comes back at once.
            if (!Available) return false;
            if (_io == null) Build();
            if (_io.Connected) return true;
            // Captured so that a refusal replacing or clearing _io ends the wait instead of
            // watching a dead socket.
            var io = _io;
            // The count before dialling is the baseline: a higher count with no attempt in
            // progress means this connect failed.
            var failedBefore = io.FailedAttempts;
            io.Connect();
            var deadline = UnityEngine.Time.realtimeSinceStartup + timeout;
            // Polled once a frame on real time; Ensure(4, true) returns within about 4 s, or
            // sooner at the first failed attempt.
            while (_io == io && !io.Connected && UnityEngine.Time.realtimeSinceStartup < deadline)
            {
                if (giveUpOnFailedAttempt && io.FailedAttempts > failedBefore && !io.Connecting)
                    break;
                await UnityEngine.Awaitable.NextFrameAsync();
            }
            // The result reads the current _io, which may no longer be the socket dialled above.
            return _io != null && _io.Connected;
        }

        /// <summary>Ensure the socket, say something, await the server's reply.</summary>
        public static async UnityEngine.Awaitable<GameAck> Emit(string evt, Dictionary<string, object> body,
            float ackTimeout = AckTimeout)
        {
            // Offline is decided here, once: a short connect attempt (none
            // at all when offline is simulated) and then NO_INTERNET.
            if (Connectivity.IsOffline && !IsConnected && Available
                && (Connectivity.IsSimulatedOffline
                    || !await Ensure(OfflineConnectTimeout, giveUpOnFailedAttempt: true)))
            {
                NetDiag.Note("socket", "/game " + evt
                    + " refused: offline and the socket could not connect");
                // Each offline refusal is reported to Connectivity, and nothing is sent.
                Connectivity.NoteRefused();
                return new GameAck(false, "NO_INTERNET", null, null);
            }
            // Otherwise Ensure gets its full 12 s; failing that gives CONNECT_FAILED, or
            // NO_SESSION when nobody is signed in.
            if (!await Ensure())
                return new GameAck(false, Available ? "CONNECT_FAILED" : "NO_SESSION", null, null);
            // The round trip is measured around the ack, for the clock.
            var sentMs = ServerClock.LocalMs;
            // Any reply that is not an object, including none within ackTimeout, becomes TIMEOUT.
            var raw = await _io.EmitAck(evt, body, ackTimeout);
            if (!(raw is Dictionary<string, object> m))
                return new GameAck(false, "TIMEOUT", null, null);
            var success = JsonRead.Bool(m, "success");
            var data = AckData(raw);
            // Refreshes the shared clock on every ack that carries the
            // server's time.
            if (data != null && data.TryGetValue("serverTime", out var serverTime) && serverTime != null)
                ServerClock.Shared.Exchange(JsonRead.Long(data, "serverTime", 0), sentMs, ServerClock.LocalMs);
            // A reply without a key reads as OK on success and REFUSED otherwise.
            return new GameAck(success, JsonRead.Str(m, "key", success ? "OK" : "REFUSED"),
                data, JsonRead.Str(m, "message"));
        }

        /// <summary>
        /// The reply's data object, or null for a reply that is not an object; join and spectate
        /// acks are read through it too.
        /// </summary>
        static Dictionary<string, object> AckData(object raw)
        {
            return raw is Dictionary<string, object> m ? JsonRead.Obj(m, "data") : null;
        }

        // --- watchers -------------------------------------------------

        /// <summary>The room's current match, for spectating.</summary>
        public static async UnityEngine.Awaitable<(bool ok, string matchId)> WatchRoom(string roomId)
        {
            var ack = await WatchRoomAck(roomId);
            return (ack.ok, ack.matchId);
        }

        /// <summary>As WatchRoom, with the refusal's key when the watch
        /// was not accepted.
        /// </summary>
        public static async UnityEngine.Awaitable<(bool ok, string matchId, string key)> WatchRoomAck(string roomId)
        {
            // Marked before the reply, so a reconnect during the wait still re-watches the room;
            // only a NotMember refusal unmarks it.
            Watching.Add(roomId);
            var ack = await Emit("watchRoom", new Dictionary<string, object> { ["roomId"] = roomId });
            // Not a member: the room is not re-watched on reconnect.
            if (!ack.Ok && ack.Key == NotMember) Watching.Remove(roomId);
            // The match id comes back only on success and the key only on failure.
            return (ack.Ok, ack.Ok ? JsonRead.Str(ack.Data, "matchId") : null, key: ack.Ok ? null : ack.Key);
        }

        public static async UnityEngine.Awaitable<(bool ok, Dictionary<string, object> music, string key)>
            SetRoomMusic(Dictionary<string, object> command)
        {
            var ack = await Emit("roomMusic", command);
            // Success returns the music object from the ack data, failure only the key.
            return ack.Ok
                ? (true, JsonRead.Obj(ack.Data, "music"), null)
                : (false, null, ack.Key);
        }

        /// <summary>Leave the room's feed.</summary>
        public static void UnwatchRoom(string roomId)
        {
            // The mark goes even offline; the server is told only when connected, and a later
            // connect simply does not re-watch the room.
            Watching.Remove(roomId);
            if (!IsConnected) return;
            _io.Emit("unwatchRoom", new Dictionary<string, object> { ["roomId"] = roomId },
                _ => { }); // cleanup, not news
        }

        /// <summary>Joins a match by id (for RESUMING one the user already has);
        /// returns (view, failureReason).</summary>
        public static async UnityEngine.Awaitable<(OnlineView view, string failure)> JoinMatch(string matchId)
        {
            // Marked before the emit, so even a failed join is retried on the next connect until
            // LeaveMatch or a gone refusal clears it.
            _matchId = matchId;
            var ack = await Emit("joinMatch", new Dictionary<string, object> { ["matchId"] = matchId });
            if (!ack.Ok) return (null, ack.Key);
            var view = OnlineView.From(ack.Data);
            // A success whose data does not parse as a view is reported as MALFORMED_VIEW.
            return view == null ? (null, "MALFORMED_VIEW") : (view, null);
        }

        public static async UnityEngine.Awaitable<(Dictionary<string, object> raw, string failure)>
            JoinMatchRaw(string matchId)
        {
            // As JoinMatch, but the data is handed back unparsed; only a success without data
            // counts as MALFORMED_VIEW.
            _matchId = matchId;
            var ack = await Emit("joinMatch", new Dictionary<string, object> { ["matchId"] = matchId });
            return ack.Ok && ack.Data != null
                ? (ack.Data, null)
                : (null, ack.Ok ? "MALFORMED_VIEW" : ack.Key);
        }

        /// <summary>Sends a move as raw data; null on success, otherwise
        /// the server's message or key.</summary>
        public static async UnityEngine.Awaitable<string> MoveRaw(string matchId,
            Dictionary<string, object> move)
        {
            // Moves use the 5 s MoveAckTimeout, so an unanswered move reports TIMEOUT after 5 s
            // instead of 12.
            var ack = await Emit("move", new Dictionary<string, object>
                { ["matchId"] = matchId, ["move"] = move }, ackTimeout: MoveAckTimeout);
            // Another device's open of the match may reach us only as
            // this refusal.
            if (!ack.Ok) RefusedElsewhere(matchId, ack.Key);
            // The server's message is preferred over the key when it is non-empty.
            return ack.Ok ? null : !string.IsNullOrEmpty(ack.Message) ? ack.Message : ack.Key;
        }

        public static void LeaveMatch(string matchId)
        {
            // Only the current match is forgotten; leaving any other id changes nothing.
            if (_matchId == matchId) _matchId = null;
        }

        /// <summary>Reports the move. Success means the server accepted it and
        /// will broadcast the next view; failure comes with its reason.</summary>
        public static async UnityEngine.Awaitable<string> Move(string matchId, FenverelMove move)
        {
            // The domain move is encoded and converted to plain JSON values before sending.
            var json = OnlineView.FromDomain(FenverelCodec.Move(move));
            var ack = await Emit("move", new Dictionary<string, object>
                { ["matchId"] = matchId, ["move"] = json }, ackTimeout: MoveAckTimeout);
            if (!ack.Ok) RefusedElsewhere(matchId, ack.Key);
            // Unlike MoveRaw, the key is returned even when the server sent a message.
            return ack.Ok ? null : ack.Key;
        }

        /// <summary>Asks the server to resume the match after this device's
        /// connection dropped.</summary>
        public static async UnityEngine.Awaitable<GameAck> Resume(string matchId)
        {
            var ack = await Emit("resume", new Dictionary<string, object> { ["matchId"] = matchId });
            // The ack is returned whole, refusals included.
            if (!ack.Ok) RefusedElsewhere(matchId, ack.Key);
            return ack;
        }
    }
}
