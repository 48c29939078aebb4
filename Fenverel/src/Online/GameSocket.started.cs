/*
 * Starts server-side matches over the REST API instead of the socket, returning the new match id
 * or a failure key, and clears all socket state on sign-out. Start and StartBint post to the same
 * room start path and differ only in the rounds field; FailureKey maps any failed ApiResult onto
 * the key style the socket acks use, so callers can handle failures from both paths alike.
 * SignedOut drops the socket and every mark, so no later reconnect rejoins or re-watches anything
 * for the previous account.
 */
using System;
using Fenverel.Core.Json;
using Fenverel.Core.Net;
using Fenverel.Domain;

namespace Fenverel.Online
{
    public static partial class GameSocket
    {
        // --- starting a match (server-side tables) ---------------------

        /// <summary>Start a match in the room.
        /// Success returns the match id to wait on and join; failure returns
        /// the server's key for the caller to name.</summary>
        public static async UnityEngine.Awaitable<(string matchId, string failure)>
            Start(string roomId, int rounds, BotLevel level, bool hostSeating = false)
        {
            // The bot level goes out by name; hostSeating is added only when true.
            var body = new System.Collections.Generic.Dictionary<string, object>
                { ["rounds"] = rounds, ["botLevel"] = LevelName(level) };
            if (hostSeating) body["hostSeating"] = true;
            // Sent over HTTP through Api, so no socket connect is awaited first.
            var r = await Api.Post("/game/rooms/" + roomId + "/start", body);
            if (r.Ok)
            {
                var id = JsonRead.Str(r.Map, "matchId");
                // An OK response without a matchId becomes MALFORMED_RESPONSE.
                return id != null ? (id, null) : (null, "MALFORMED_RESPONSE");
            }
            // Unauthorized, RateLimited, UpgradeRequired, Offline and Timeout always map to fixed
            // names, whatever key the body holds; other failures use the server's key, or a name
            // for the failure kind when the body has none.
            return (null, FailureKey(r));
        }

        /// <summary>Bint counterpart of Start: the same request without
        /// a round count.</summary>
        public static async UnityEngine.Awaitable<(string matchId, string failure)>
            StartBint(string roomId, BotLevel level, bool hostSeating = false)
        {
            var body = new System.Collections.Generic.Dictionary<string, object>
                { ["botLevel"] = LevelName(level) };
            if (hostSeating) body["hostSeating"] = true;
            var r = await Api.Post("/game/rooms/" + roomId + "/start", body);
            if (r.Ok)
            {
                var id = JsonRead.Str(r.Map, "matchId");
                return id != null ? (id, null) : (null, "MALFORMED_RESPONSE");
            }
            return (null, FailureKey(r));
        }

        /// <summary>
        /// Any level other than Hard or Easy is sent as normal.
        /// </summary>
        public static string LevelName(BotLevel level) => level switch
        { BotLevel.Hard => "hard", BotLevel.Easy => "easy", _ => "normal" };

        // --------------------------------------------------------------
        // Failure keys in the server's vocabulary.
        public static string FailureKey(ApiResult r) => r.Failure switch
        {
            ApiFailure.Unauthorized => "UNAUTHORIZED",
            ApiFailure.RateLimited => "RATE_LIMITED",
            ApiFailure.UpgradeRequired => "UPGRADE_REQUIRED",
            // The transport verdicts outrank the body.
            ApiFailure.Offline => "OFFLINE",
            ApiFailure.Timeout => "TIMEOUT",
            _ => !string.IsNullOrEmpty(r.Key) ? r.Key : r.Failure switch
            {
                ApiFailure.Offline => "OFFLINE",
                ApiFailure.Timeout => "TIMEOUT",
                ApiFailure.Unauthorized => "UNAUTHORIZED",
                ApiFailure.Forbidden => "FORBIDDEN",
                ApiFailure.NotFound => "NOT_FOUND",
                ApiFailure.Conflict => "CONFLICT",
                ApiFailure.RateLimited => "RATE_LIMITED",
                ApiFailure.Validation => "VALIDATION_ERROR",
                ApiFailure.Malformed => "MALFORMED_RESPONSE",
                _ => "INTERNAL_ERROR"
            }
        };

        /// <summary>
        /// Signed out: the old socket and its marks go, so nothing of the
        /// last account's games survives the switch.
        /// </summary>
        public static void SignedOut()
        {
            var dead = _io;
            // Detached before the marks are cleared, and disposed last, so nothing reads a
            // half-cleared socket.
            _io = null;
            Watching.Clear();
            _matchId = null;
            _spectating = null;
            // The refusal budget is reset, so the next account starts from the shortest delay.
            _refusals = 0;
            dead?.Dispose();
        }
    }
}
