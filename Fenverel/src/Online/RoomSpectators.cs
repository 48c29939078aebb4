/*
 * Keeps one process-wide roster of the watchers of a single followed room and raises Changed
 * whenever it changes. Follow points the roster at a room, clearing it on a switch, and fetches it
 * over HTTP. Socket pushes, fetch replies and the bodies returned by mute calls all pass through
 * Apply, which refuses data for any other room. In fixture mode the shell supplies its own roster
 * and identity; server pushes are then ignored, and mute and kick edit the list locally. A
 * sequence counter drops fetch replies that a later fetch has already superseded.
 */
using System;
using System.Collections.Generic;
using Fenverel.Core.Net;
using Fenverel.Shell.Data;
using UnityEngine;

namespace Fenverel.Online
{
    /// <summary>The spectators of the room this shell follows.</summary>
    public static class RoomSpectators
    {
        /// <summary>
        /// The one roster every member reads. Apply replaces it wholesale, while Put and kicks edit
        /// it in place.
        /// </summary>
        private static readonly List<SpectatorInfo> _list = new List<SpectatorInfo>();

        /// <summary>The room this list belongs to.</summary>
        public static string RoomId { get; private set; }

        /// <summary>Right now. Empty when the room has none.</summary>
        public static IReadOnlyList<SpectatorInfo> List => _list;
        public static int Count => _list.Count;

        /// <summary>Fired on every change.</summary>
        public static event Action Changed;

        /// <summary>Fixture mode: the roster is synthesised in the shell, and pushes from the
        /// server are ignored while it holds.</summary>
        public static bool Dev { get; private set; }

        /// <summary>5 until the server says otherwise.</summary>
        public static int Max { get; private set; } = RoomWire.DefaultMaxSpectators;

        /// <summary>Whoever is holding the phone.</summary>
        private static string Me => Dev ? _devMe : Session.UserId;
        /// <summary>
        /// Set only by DevFixture, and read through Me only while Dev holds.
        /// </summary>
        private static string _devMe;

        // ---------------------------------------------------------------------------------------
        // Queries.
        // ---------------------------------------------------------------------------------------

        public static SpectatorInfo Find(string userId)
        {
            // A null or empty id matches nobody, so queries made before an identity exists report
            // no spectator.
            if (string.IsNullOrEmpty(userId)) return null;
            // Linear scan where the first match wins; if a server list repeats an id, the later
            // copies are never found.
            foreach (var s in _list) if (s.UserId == userId) return s;
            return null;
        }

        /// <summary>Mine specifically.</summary>
        public static bool MyMicBlocked => Find(Me)?.MicBlocked ?? false;
        /// <summary>
        /// Like MyMicBlocked, these read false when the current user is not in the roster.
        /// </summary>
        public static bool MyChatBlocked => Find(Me)?.ChatBlocked ?? false;
        public static bool IAmWatching => Find(Me) != null;
        public static bool IsMe(string userId) => !string.IsNullOrEmpty(userId) && userId == Me;

        /// <summary>Whether "<paramref name="roomId"/>" is "<see cref="RoomId"/>" — null-safe.</summary>
        public static bool Tracks(string roomId) => roomId != null && roomId == RoomId;

        // ---------------------------------------------------------------------------------------
        // Data.
        // ---------------------------------------------------------------------------------------

        /// <summary>Point the list at a room.</summary>
        public static void Follow(string roomId)
        {
            // An empty id is ignored completely, before the socket hook is installed.
            if (string.IsNullOrEmpty(roomId)) return;
            // Subscribing first means a push that arrives during the read below is not missed.
            Hook();
            // Re-following the fixture's own room keeps the fixture and skips the server read; any
            // other room ends fixture mode in the branch below.
            if (Dev && roomId == RoomId) return;
            // Re-following the same room keeps the current roster on screen and only refreshes it.
            // A switch clears it first, so no watcher from the old room is shown under the new
            // one.
            if (roomId != RoomId)
            {
                Dev = false;
                RoomId = roomId;
                _list.Clear();
                Max = RoomWire.DefaultMaxSpectators;
                Raise();
            }
            // The read is not awaited; Read catches and logs its own exceptions.
            _ = Read(roomId);
        }

        /// <summary>Stop following <paramref name="roomId"/> and empty the list. No-op for another room.</summary>
        public static void Forget(string roomId)
        {
            // Another room, or a null id, leaves the current room and its roster untouched.
            if (roomId == null || roomId != RoomId) return;
            RoomId = null;
            Dev = false;
            _list.Clear();
            Raise();
        }

        /// <summary>Whatever the server said. No-op for another room.</summary>
        public static void Apply(string roomId, SpectatorList list)
        {
            // Because the list is replaced rather than merged, watchers missing from the server's
            // list disappear.
            if (list == null || !Tracks(roomId)) return;
            _list.Clear();
            _list.AddRange(list.Spectators);
            Max = list.Max;
            Raise();
        }

        /// <summary>Supersedes itself — a stale or superseded reply is dropped.</summary>
        private static async Awaitable Read(string roomId)
        {
            if (!Session.SignedInRemote) return;
            // Each read takes a new ticket. If Follow runs twice, the first reply carries ticket 1
            // and arrives after _seq has become 2, so it is dropped.
            int mine = ++_seq;
            try
            {
                var r = await Api.Get("/rooms/" + roomId + "/spectators");
                // A reply is also dropped if the room was forgotten or switched while it was in
                // flight, if the request failed, or if the response is marked stale.
                if (mine != _seq || !Tracks(roomId) || !r.Ok || r.Stale) return;
                // A body with no spectators array yields null and leaves the roster as it was.
                var list = RoomWire.Spectators(r.Map, roomId);
                if (list != null) Apply(roomId, list);
            }
            catch (Exception e) { Debug.LogWarning("[Spectators] read: " + e.Message); }
        }
        private static int _seq;

        private static bool _hooked;
        /// <summary>
        /// Subscribes once per process. Without the flag, every Follow would add another handler,
        /// and each push would be applied several times.
        /// </summary>
        private static void Hook()
        {
            if (_hooked) return;
            _hooked = true;
            // Dev: the shell holds the roster, and a server push would contradict it.
            GameSocket.SpectatorsChanged += (roomId, list) => { if (!Dev) Apply(roomId, list); };
        }

        private static void Raise()
        {
            // A listener that throws is logged rather than propagated, so the state change that
            // raised the event still completes for the caller.
            try { Changed?.Invoke(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        /// <summary>null, or the failure key.</summary>
        public static Awaitable<string> SetMic(string userId, bool blocked) => SetRight(userId, "micBlocked", blocked);
        public static Awaitable<string> SetChat(string userId, bool blocked) => SetRight(userId, "chatBlocked", blocked);

        private static async Awaitable<string> SetRight(string userId, string field, bool blocked)
        {
            // The target must already be in the roster, and a room must be followed.
            var me = Find(userId);
            if (me == null || RoomId == null) return "ROOM_MEMBER_NOT_FOUND";
            // In fixture mode the flag is flipped locally and success is reported without
            // contacting the server.
            if (Dev) { Put(me, field, blocked); Raise(); return null; }
            // The room is captured before the await, so the reply is checked against the room the
            // request was sent for.
            var id = RoomId;
            var r = await Api.Patch("/rooms/" + id + "/spectators/" + userId,
                new Dictionary<string, object> { [field] = blocked });
            // A failed request returns the key from GameSocket.FailureKey; the roster is left
            // unchanged.
            if (!r.Ok) return GameSocket.FailureKey(r);
            if (Tracks(id))
            {
                // The server's full roster in the reply is preferred. Without one, only the
                // target's flag is flipped, and only if the target is still listed.
                var list = RoomWire.Spectators(r.Map, id);
                if (list != null) Apply(id, list);
                else { var s = Find(userId); if (s != null) { Put(s, field, blocked); Raise(); } }
            }
            return null;
        }

        /// <summary>
        /// Any field other than chatBlocked sets the mic flag.
        /// </summary>
        private static void Put(SpectatorInfo s, string field, bool blocked)
        { if (field == "chatBlocked") s.ChatBlocked = blocked; else s.MicBlocked = blocked; }

        public static async Awaitable<string> Kick(string userId)
        {
            // Returns the same not-found key as SetRight when the user is not listed or no room is
            // followed.
            if (Find(userId) == null || RoomId == null) return "ROOM_MEMBER_NOT_FOUND";
            if (Dev) { _list.RemoveAll(s => s.UserId == userId); Raise(); return null; }
            var id = RoomId;
            var r = await Api.Post("/rooms/" + id + "/spectators/" + userId + "/kick");
            if (!r.Ok) return GameSocket.FailureKey(r);
            // The watcher is removed locally only if the same room is still followed when the
            // reply arrives.
            if (Tracks(id)) { _list.RemoveAll(s => s.UserId == userId); Raise(); }
            return null;
        }

        /// <summary>Fixture mode: the shell names itself and supplies the roster.</summary>
        public static void DevFixture(string roomId, string me, IEnumerable<SpectatorInfo> spectators)
        {
            // Hooking first means pushes that arrive later are already filtered out by Dev.
            Hook();
            Dev = true;
            _devMe = me;
            RoomId = roomId;
            _list.Clear();
            _list.AddRange(spectators);
            Max = RoomWire.DefaultMaxSpectators;
            Raise();
        }
    }
}
