/*
 * Keeps the shared room-rights cache alive while any surface holds a room, and clears it for that
 * room once the last holder lets go. Each surface calls the open method when it appears and the
 * matching close method when it goes, passing the same token both times. TableOpened also starts a
 * background read that retries with growing waits. Every read goes through Refresh, which adopts a
 * result only while the room is still held and no newer read has replaced it. On the first hold a
 * one-time socket hook is added so that a reconnect re-reads the held room.
 */
using System;
using System.Collections.Generic;
using Fenverel.Online;
using UnityEngine;

namespace Fenverel.Rooms
{
    // Keeps the room-rights cache current no matter which surface opened a table.
    //
    // RoomRights.Clear() wipes the cache for a room as soon as nothing needs it any more, so
    // every surface that reads RoomRights (the waiting sheet, an open table, the seat sheet)
    // registers a hold here, and the cache is only cleared when the last holder releases it.
    //
    // A holder set rather than a flag: several surfaces can be open at once, and the last to
    // close must not cancel the rest.
    public static class RoomRightsSync
    {
        // Every live holder, by room. A set rather than a refcount so a duplicate hold from the
        // same surface cannot leak the cache open forever.
        static readonly Dictionary<string, HashSet<object>> Holders = new Dictionary<string, HashSet<object>>();

        // The waiting sheet's own claim.
        static readonly object WaitingToken = new object();

        // Race guard: a refresh started earlier must not overwrite a fresher one for the room
        // it was asked about.
        static int _seq;
        /// <summary>
        /// Set on the first hold and never cleared, so the connection handler is added once and
        /// stays subscribed after every hold has been released.
        /// </summary>
        static bool _hooked;

        // Waits between reads when a read fails: 1, 2, 4, then 8 seconds.
        static readonly float[] RetryDelays = { 1f, 2f, 4f, 8f };

        // How a room is read. Replaceable for tests.
        public static Func<string, Awaitable<Room>> Fetch = id => RoomsService.Detail(new Room { Id = id, IsRemote = true });

        /// <summary>
        /// False for a null id and for any room with no live holder.
        /// </summary>
        public static bool Held(string roomId) => roomId != null && Holders.TryGetValue(roomId, out var set) && set.Count > 0;

        static void Hold(string roomId, object token)
        {
            // The set is created on first use. HashSet.Add ignores a token it already has, so
            // holding twice with one token needs only one release.
            if (!Holders.TryGetValue(roomId, out var set)) Holders[roomId] = set = new HashSet<object>();
            set.Add(token);
            if (_hooked) return;
            _hooked = true;
            // Once the socket is back, take a fresh read of the held room.
            GameSocket.ConnectionChanged += OnLink;
        }

        static void Release(string roomId, object token)
        {
            if (roomId == null || !Holders.TryGetValue(roomId, out var set)) return;
            set.Remove(token);
            // Other holders remain, so the cache stays; only the last release removes the entry
            // and clears the cache.
            if (set.Count > 0) return;
            Holders.Remove(roomId);
            RoomRights.Clear(roomId);
        }

        static void OnLink(bool up)
        {
            // Only a reconnect matters, and only for the room RoomRights currently tracks, not for
            // every held room.
            if (!up) return;
            var roomId = RoomRights.RoomId;
            if (Held(roomId)) Refresh(roomId);
        }

        // Adopt a room the caller just read, so it does not have to be fetched again.
        public static void Track(Room room)
        {
            if (room == null || string.IsNullOrEmpty(room.Id)) return;
            var guests = new List<RoomGuest>();
            // Copies each member and computer seat into the shapes RoomRights.Track takes.
            foreach (var m in room.Members) guests.Add(new RoomGuest { UserId = m.UserId, Name = m.Name, AvatarId = m.AvatarId, IsHost = m.IsHost, SeatIndex = m.SeatIndex, MicBlocked = m.MicBlocked, ChatBlocked = m.ChatBlocked });
            var computers = new List<RoomComputerSeat>();
            foreach (var c in room.Computers) computers.Add(new RoomComputerSeat { SeatIndex = c.SeatIndex, BotKey = c.BotKey, Name = c.Name, AvatarId = c.AvatarId });
            RoomRights.Track(room.Id, room.Code, room.Name, room.IsPrivate, room.HostUserId, guests, room.Seats, room.IsPairs, computers, room.Quick);
        }

        // The waiting sheet is on screen. It holds the cache for as long as it stays there.
        public static void WaitingOpened(Room room)
        {
            if (room == null || string.IsNullOrEmpty(room.Id)) return;
            Hold(room.Id, WaitingToken);
            Track(room);
        }

        public static void WaitingClosed(string roomId) => Release(roomId, WaitingToken);

        // A table has just been seated. The rights read starts here and settles in the
        // background, so the seat sheet can then be opened from anywhere.
        public static void TableOpened(string roomId, object token)
        {
            // Nothing is held or read in Dev mode or without a token to release later.
            if (string.IsNullOrEmpty(roomId) || RoomRights.Dev || token == null) return;
            Hold(roomId, token);
            _ = RefreshUntilRead(roomId);
        }

        public static void TableClosed(string roomId, object token) { if (!string.IsNullOrEmpty(roomId) && token != null) Release(roomId, token); }

        static async Awaitable RefreshUntilRead(string roomId)
        {
            // With four delays this makes at most five reads. Attempts 0 to 3 wait 1, 2, 4 and 8
            // seconds after failing, and a failure on attempt 4 ends the loop.
            for (int attempt = 0; ; attempt++)
            {
                if (!Held(roomId)) return;
                // Refresh also returns true when it discards a result, so a stale or unwanted read
                // still stops the retries.
                if (await Refresh(roomId)) return;
                if (attempt >= RetryDelays.Length) return;
                await Awaitable.WaitForSecondsAsync(RetryDelays[attempt]);
            }
        }

        // Takes the room it is asked about rather than reading RoomRights itself, and only
        // Tracks what is still wanted when it finishes — so a read that was already in flight
        // can neither rename the room nor reopen the cache on a table nobody holds any more.
        public static async Awaitable<bool> Refresh(string roomId = null)
        {
            roomId ??= RoomRights.RoomId;
            if (string.IsNullOrEmpty(roomId) || RoomRights.Dev) return false;
            // Taken before the await, so any refresh started later gets a larger number.
            var seq = ++_seq;
            try
            {
                var room = await Fetch(roomId);
                // A null room counts as a failed read, and the retry loop will try again.
                if (room == null) { Debug.LogWarning($"[Host] room {roomId} could not be read"); return false; }
                // The room was released during the read: its data is dropped, and true still ends
                // any retries.
                if (!Held(roomId)) return true;
                // A newer refresh has started and the cache already holds this room, so this older
                // result gives way. If the cache does not track the room yet, it is adopted
                // anyway.
                if (seq != _seq && RoomRights.Tracks(roomId)) return true;
                // Keeps the cached join code when the fetched room comes back without one.
                if (room.Code == null && RoomRights.Tracks(roomId)) room.Code = RoomRights.Code;
                Track(room);
                return true;
            }
            catch (Exception e) { Debug.LogWarning($"[Host] room read: {e.Message}"); return false; }
        }
    }
}
