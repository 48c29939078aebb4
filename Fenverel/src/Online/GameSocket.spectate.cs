/*
 * Watches a running match without taking a seat. Spectate marks the room as both spectated and
 * watched, so Resubscribe re-sends spectateMatch and watchRoom after every reconnect; the release
 * calls clear those marks locally and tell the server only when connected. The spectate re-sent on
 * reconnect reads its ack: a refusal that no retry can fix ends the standing spectate and raises
 * SpectateRefused, while anything else is dispatched as a view.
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
        // --- spectators (/game) ----------------------------------------

        /// <summary>Watch a running match without taking a seat.</summary>
        public static async UnityEngine.Awaitable<GameAck> Spectate(string roomId)
        {
            _spectating = roomId; // re-linked by Resubscribe after a drop
            // The room feed is watched too, so room events keep arriving while spectating.
            Watching.Add(roomId);
            var ack = await Emit("spectateMatch",
                new Dictionary<string, object> { ["roomId"] = roomId });
            // Returned unread; terminal refusals are acted on only in the reconnect path.
            return ack;
        }

        public static void Unspectate(string roomId)
        {
            if (_spectating == roomId) _spectating = null;
            Watching.Remove(roomId);
            if (!IsConnected) return; // the next connect carries no marks
            // Both release emits ignore their acks.
            _io.Emit("unspectateMatch",
                new Dictionary<string, object> { ["roomId"] = roomId }, _ => { });
            _io.Emit("unwatchRoom",
                new Dictionary<string, object> { ["roomId"] = roomId }, _ => { }); // cleanup, not news
        }

        /// <summary>
        /// Release only the match feed while keeping the room feed alive;
        /// Unspectate also unwatches the room.
        /// </summary>
        public static void StopWaiterFeed(string roomId)
        {
            // Watching is left alone, so the room feed still survives reconnects.
            if (_spectating == roomId) _spectating = null;
            if (!IsConnected) return;
            _io.Emit("unspectateMatch", // cleanup, not news (acks ignored, as Unspectate)
                new Dictionary<string, object> { ["roomId"] = roomId }, _ => { });
        }

        /// <summary>Forget the local re-link without telling the server:
        /// used by retries that are about to spectate a different match
        /// in the same room.</summary>
        public static void ForgetSpectating(string roomId)
        {
            // Neither Watching nor the server is touched.
            if (_spectating == roomId) _spectating = null;
        }

        /// <summary>
        /// True only for refusals that no retry fixes, which the standing
        /// spectate honours instead of re-sending on every reconnect.
        /// </summary>
        public static bool TerminalSpectateRefusal(string key) =>
            key == "SPECTATORS_FULL" || key == "COMPETITION_MATCH_NOT_LIVE"
                || key == "ROOM_NOT_FOUND" || key == "ROOM_NOT_PUBLIC"
                || key == "ROOM_KICKED" || key == "ALREADY_SEATED";

        static void ResubscribeSpectating()
        {
            // Captured so that a later Unspectate or ForgetSpectating wins: the mark is cleared
            // only if it still names this room.
            var room = _spectating;
            if (room == null) return;
            _io?.Emit("spectateMatch",
                new Dictionary<string, object> { ["roomId"] = room },
                raw =>
                {
                    // A terminal verdict stops the standing watch,
                    // everything else reads as a view.
                    if (raw is Dictionary<string, object> m
                        && !JsonRead.Bool(m, "success", false))
                    {
                        var key = JsonRead.Str(m, "key", "REFUSED");
                        if (TerminalSpectateRefusal(key))
                        {
                            if (_spectating == room) _spectating = null;
                            Safe(() => SpectateRefused?.Invoke(room, key));
                            return;
                        }
                    }
                    var data = AckData(raw);
                    // The ack may wrap the view in a view field or be the view itself; a
                    // non-terminal refusal also lands here and is dropped by Dispatch when it
                    // carries no data object.
                    Dispatch(JsonRead.Obj(data, "view") ?? data);
                });
        }
    }
}
