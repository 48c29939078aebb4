/*
 * Holds this client's picture of one room in static state: its identity, host, roster with each
 * member's mic and chat blocks, seat count, pairing, computer seats and lobby flag. Track records
 * a room learned from the server, and its first call hooks the socket events that later update
 * blocks and apply kicks; Clear wipes everything. Every change ends in Raise, which fires Changed
 * for the views. SetRights and Kick call the REST API and then apply what the server answered. The
 * Dev methods play the same room locally with no network and answer in the server's place.
 */
using System;
using System.Collections.Generic;
using Fenverel.Core;
using Fenverel.Core.Json;
using Fenverel.Core.Net;
using Fenverel.Shell.Data;
using UnityEngine;

namespace Fenverel.Online
{
    /// <summary>One person in the room, as the server last described them.</summary>
    public sealed class RoomGuest
    {
        public string UserId;
        public string Name;
        public string AvatarId;
        /// <summary>
        /// -1 stands for no chair.
        /// </summary>
        public int SeatIndex = -1;
        public bool IsHost;

        /// <summary>This guest may not open their mic.</summary>
        public bool MicBlocked;

        /// <summary>
        /// This member may not send chat; MyChatBlocked reads it for this client.
        /// </summary>
        public bool ChatBlocked;
    }

    /// <summary>One computer the host seated.</summary>
    public sealed class RoomComputerSeat
    {
        public int SeatIndex;
        public string BotKey, Name, AvatarId;
    }

    /// <summary>
    /// What the room's host has done to this client, and what that permits.
    ///
    /// The server decides all of this; a client that believed itself about its own mute would mute
    /// nothing but itself. What lives here is what the server has SAID, left where the server said it.
    /// </summary>
    public static class RoomRights
    {
        /// <summary>
        /// Both lists are only ever cleared and refilled, never reassigned, so the read-only views
        /// that Computers and Members hand out keep showing the live contents.
        /// </summary>
        static readonly List<RoomComputerSeat> _computers = new List<RoomComputerSeat>();
        static readonly List<RoomGuest> _members = new List<RoomGuest>();
        /// <summary>
        /// The identity Me reports while Dev is on, in place of Session.UserId.
        /// </summary>
        static string _devMe;
        /// <summary>
        /// Guards Hook so the socket handlers attach once; Clear never resets it, so they stay
        /// attached across rooms and rely on Tracks to ignore other rooms.
        /// </summary>
        static bool _hooked;

        public const string ChatBlockedKey = "host.chat_blocked_input";

        public static string RoomId { get; private set; }
        public static string Code { get; private set; }
        public static string RoomName { get; private set; }
        public static string HostUserId { get; private set; }
        public static bool IsPrivate { get; private set; }

        /// <summary>How many people the table seats, the host's choice.</summary>
        public static int SeatCount { get; private set; }

        /// <summary>Whether the host has paired the table -- its choice, and only its choice. Never
        /// derived from how many seats have people in them.</summary>
        public static bool IsPairs { get; private set; }

        /// <summary>The computers the host seated: seat, bot key, name and avatar of each.</summary>
        public static IReadOnlyList<RoomComputerSeat> Computers => _computers;

        /// <summary>Whether this is an offline preview: the same room, served from a local fixture
        /// rather than by the server.</summary>
        public static bool Dev { get; private set; }

        static string Me => Dev ? _devMe : Session.UserId;

        public static event Action Changed;

        /// <summary>This client was removed from the room. The room is already gone from here by the
        /// time this fires, so a listener decides only what to SAY -- it never has to tell the
        /// server anything.</summary>
        public static event Action<string> Kicked;

        /// <summary>Someone else was removed; carries the room and the removed member's name.</summary>
        public static event Action<string, string> MemberKicked;

        /// <summary>
        /// Needs both conditions: the host of a public room gets no host controls.
        /// </summary>
        public static bool HostControls => IsHost && IsPrivate;
        /// <summary>
        /// False with no room, at a Quick table, or when Me is null or empty, so an unknown user
        /// never matches an empty HostUserId.
        /// </summary>
        public static bool IsHost => RoomId != null && !IsQuick && !string.IsNullOrEmpty(Me) && Me == HostUserId;

        /// <summary>The table a Quick match stood up has no host: nobody here is treated as one.</summary>
        public static bool IsQuick { get; private set; }

        public static IReadOnlyList<RoomGuest> Members => _members;

        /// <summary>Everyone in the room who is not the host.</summary>
        public static List<RoomGuest> Guests()
        {
            var guests = new List<RoomGuest>();
            foreach (RoomGuest m in _members)
            {
                // A member is left out if either the IsHost flag or a matching HostUserId marks
                // them as host, so one stale marker alone does not list the host as a guest.
                if (!m.IsHost && m.UserId != HostUserId)
                {
                    guests.Add(m);
                }
            }
            return guests;
        }

        public static RoomGuest Find(string userId)
        {
            // A null or empty id finds nobody; if an id appears twice, the first entry wins.
            if (string.IsNullOrEmpty(userId))
            {
                return null;
            }
            foreach (RoomGuest m in _members)
            {
                if (m.UserId == userId)
                {
                    return m;
                }
            }
            return null;
        }

        /// <summary>Whether THIS client may open its mic. The host is never itself blocked: mute is
        /// something the host does TO a guest, read here in one place by every surface that opens a
        /// mic, so no gate ever drifts.</summary>
        public static bool MyMicBlocked => !HostControls && (Find(Me)?.MicBlocked ?? false);
        public static bool MyChatBlocked => !HostControls && (Find(Me)?.ChatBlocked ?? false);
        /// <summary>
        /// Has no host exemption: it reports the stored flag for any user, host included.
        /// </summary>
        public static bool MicBlockedFor(string userId) => Find(userId)?.MicBlocked ?? false;

        /// <summary>Whether the room every event is about is the one shown here -- and the right
        /// answer when nothing is shown: a closed room speaks to nobody.</summary>
        public static bool Tracks(string roomId) => roomId != null && roomId == RoomId;

        // -- What the room contains ---------------------------------------------

        /// <summary>Take account of a room as it now is, from wherever it was learned -- being
        /// created, joining, or just arriving.</summary>
        public static void Track(string roomId, string code, string name, bool isPrivate, string hostUserId, IEnumerable<RoomGuest> members)
        {
            // An empty room id is ignored entirely and nothing is raised.
            if (string.IsNullOrEmpty(roomId))
            {
                return;
            }
            if (RoomId != roomId || Dev)
            {
                // A different room, or the local fixture becoming a real one, must not inherit its
                // roster: rights and kicks act on whatever is here.
                _members.Clear();
                // The invite code is dropped as well, so a new room never shows the previous
                // room's code when the caller passes none.
                Code = null;
            }
            // Any real Track ends a preview: Dev goes off even if it was on.
            Dev = false;
            RoomId = roomId;
            // An empty code keeps the one already known for this same room.
            if (!string.IsNullOrEmpty(code))
            {
                Code = code;
            }
            RoomName = name;
            IsPrivate = isPrivate;
            HostUserId = hostUserId;
            // A null members list keeps the current roster, while an empty one clears it.
            if (members != null)
            {
                _members.Clear();
                _members.AddRange(members);
            }
            // Called on every Track, but it attaches handlers only the first time.
            Hook();
            Raise();
        }

        /// <summary>Track the room together with how it is seated: how many chairs it has, whether it
        /// is paired, and who the host seated in its empty ones. The two travel together on the wire
        /// and never live apart, so a caller holding all of it says so in one call.</summary>
        public static void Track(string roomId, string code, string name, bool isPrivate, string hostUserId,
            IEnumerable<RoomGuest> members, int seatCount, bool pairs, IEnumerable<RoomComputerSeat> computers, bool quick = false)
        {
            if (string.IsNullOrEmpty(roomId))
            {
                return;
            }
            // Seating is written before delegating, so the single Raise at the end of the other
            // Track covers both halves; quick defaults to false, so omitting it turns a Quick flag
            // off.
            SeatCount = seatCount;
            IsPairs = pairs;
            IsQuick = quick;
            _computers.Clear();
            if (computers != null)
            {
                _computers.AddRange(computers);
            }
            Track(roomId, code, name, isPrivate, hostUserId, members);
        }

        /// <summary>Whether anyone may ready and start -- "waiting to begin" IS this flag, nothing
        /// asked separately.</summary>
        public static bool InLobby { get; private set; }

        /// <summary>The match-start act, or <c>null</c> outside the lobby.</summary>
        public static Action StartMatch { get; private set; }

        public static void SetLobby(string roomId, bool inLobby, Action startMatch)
        {
            if (!Tracks(roomId))
            {
                return;
            }
            // Raises only on a real change. Example: entering the lobby twice with the same
            // delegate instance raises once.
            bool raise = InLobby != inLobby || StartMatch != startMatch;
            InLobby = inLobby;
            // Outside the lobby StartMatch is forced to null, whatever delegate was passed.
            StartMatch = inLobby ? startMatch : null;
            if (raise)
            {
                Raise();
            }
        }

        /// <summary>
        /// The first member in that chair; null for an empty chair or one held by a computer.
        /// </summary>
        public static RoomGuest MemberAt(int seatIndex)
        {
            foreach (RoomGuest m in _members)
            {
                if (m.SeatIndex == seatIndex)
                {
                    return m;
                }
            }
            return null;
        }

        public static RoomComputerSeat ComputerAt(int seatIndex)
        {
            foreach (RoomComputerSeat c in _computers)
            {
                if (c.SeatIndex == seatIndex)
                {
                    return c;
                }
            }
            return null;
        }

        public static void Clear(string roomId)
        {
            // A non-null id for some other room does nothing; null clears whatever is tracked,
            // which is how DevFixture uses it.
            if (roomId != null && roomId != RoomId)
            {
                return;
            }
            RoomId = null;
            Code = null;
            RoomName = null;
            HostUserId = null;
            IsPrivate = false;
            SeatCount = 0;
            IsPairs = false;
            IsQuick = false;
            InLobby = false;
            StartMatch = null;
            Dev = false;
            _members.Clear();
            _computers.Clear();
            Raise();
        }

        // -- Local fixtures, for dev scenes and the editor menu -------------------
        // No connection: these exist so a preview can show a room exactly as the server would say it.

        public static void DevFixture(string me, string hostUserId, string code, string name, IEnumerable<RoomGuest> members)
        {
            // Clear comes first so no earlier room, seating or lobby state leaks into the fixture;
            // Dev is set after it because Clear turns Dev off.
            Clear(null);
            Dev = true;
            _devMe = me;
            // A fixed id that no server event carries, so Tracks rejects socket events while a
            // preview is shown; unlike Track, this method never calls Hook.
            RoomId = "dev.room";
            Code = code;
            RoomName = name;
            IsPrivate = true;
            HostUserId = hostUserId;
            _members.AddRange(members);
            Raise();
        }

        /// <summary>How the fixture's chairs read: how many there are, whether it is paired, which
        /// hold computers, and whether the match has begun.</summary>
        public static void DevSeating(int seatCount, bool pairs, IEnumerable<RoomComputerSeat> computers, bool inLobby)
        {
            // Ignored outside a preview, so live seating only ever comes from Track; StartMatch is
            // left untouched here.
            if (!Dev)
            {
                return;
            }
            SeatCount = seatCount;
            IsPairs = pairs;
            InLobby = inLobby;
            _computers.Clear();
            if (computers != null)
            {
                _computers.AddRange(computers);
            }
            Raise();
        }

        /// <summary>Seat one of the fixture's people in another chair, swapping with whoever sits there.</summary>
        public static void DevSeat(string userId, int seatIndex)
        {
            RoomGuest p = Find(userId);
            // Does nothing outside a preview, for an unknown user, or when the person already sits
            // in that chair.
            if (!Dev || p == null || p.SeatIndex == seatIndex)
            {
                return;
            }
            int was = p.SeatIndex;
            RoomGuest bumped = MemberAt(seatIndex);
            RoomComputerSeat held = ComputerAt(seatIndex);
            // Example: a guest moving from seat 1 to seat 3 sends seat 3's member, or failing that
            // its computer, to seat 1; an empty seat 3 just leaves seat 1 empty. A person in the
            // chair takes precedence over a computer there.
            if (bumped != null)
            {
                bumped.SeatIndex = was;
            }
            else if (held != null)
            {
                held.SeatIndex = was;
            }
            p.SeatIndex = seatIndex;
            Raise();
        }

        /// <summary>Make the fixture room public.</summary>
        public static void DevPublic()
        {
            if (!Dev)
            {
                return;
            }
            IsPrivate = false;
            Raise();
        }

        /// <summary>Put a computer in a chair, or take it back out -- named and avatared the way the
        /// room's computers are named.</summary>
        public static void DevComputer(int seatIndex, bool computer)
        {
            if (!Dev)
            {
                return;
            }
            // Any computer at the seat is removed first, so turning one on twice never leaves two
            // in the chair.
            _computers.RemoveAll(c => c.SeatIndex == seatIndex);
            // A chair held by a person gets no computer; ComputerNames.For is given SeatCount and
            // only this one seat.
            if (computer && MemberAt(seatIndex) == null)
            {
                _computers.AddRange(Rooms.ComputerNames.For(SeatCount, new[] { seatIndex }));
            }
            Raise();
        }

        // -- Server events --------------------------------------------------------

        static void Hook()
        {
            if (_hooked)
            {
                return;
            }
            _hooked = true;
            GameSocket.RoomPermissionsReceived += OnPermissions;
            GameSocket.KickedReceived += OnKicked;
            GameSocket.MemberKickedReceived += OnMemberKicked;
        }

        static void OnPermissions(string roomId, List<object> members)
        {
            // Events for another room, or with no list, are dropped.
            if (!Tracks(roomId) || members == null)
            {
                return;
            }
            // Members absent here stay as the server said last: a permission change is about one
            // person, and forgetting everyone else's would blank the list until someone rejoined.
            foreach (object raw in members)
            {
                if (!(raw is Dictionary<string, object> m))
                {
                    continue;
                }
                string userId = JsonRead.Str(m, "userId");
                RoomGuest guest = Find(userId);
                if (guest == null)
                {
                    // Entries without a userId are skipped. An unknown id is added with only its
                    // id and host flag, so name, avatar and seat stay unset until a Track roster
                    // replaces the list.
                    if (userId == null)
                    {
                        continue;
                    }
                    guest = new RoomGuest { UserId = userId, IsHost = userId == HostUserId };
                    _members.Add(guest);
                }
                // Both flags are rewritten from every entry, not just the one that changed.
                guest.MicBlocked = JsonRead.Bool(m, "micBlocked");
                guest.ChatBlocked = JsonRead.Bool(m, "chatBlocked");
            }
            Raise();
        }

        static void OnKicked(string roomId)
        {
            if (!Tracks(roomId))
            {
                return;
            }
            // Kicked fires while the room is still tracked, so listeners can still read its name
            // and roster; a throwing listener is logged and Clear runs anyway.
            try
            {
                Kicked?.Invoke(roomId);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            Clear(roomId);
        }

        static void OnMemberKicked(string roomId, string userId)
        {
            if (!Tracks(roomId))
            {
                return;
            }
            // The name is read before removal, since Find cannot see the member afterwards; an
            // unknown user gives a null name, but MemberKicked still fires.
            string name = Find(userId)?.Name;
            _members.RemoveAll(m => m.UserId == userId);
            try
            {
                MemberKicked?.Invoke(roomId, name);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            Raise();
        }

        static void Raise()
        {
            try
            {
                Changed?.Invoke();
            }
            catch (Exception e)
            {
                // A listener is a view; a view that throws must not take the room's bookkeeping with it.
                Debug.LogException(e);
            }
        }

        // -- Host actions ---------------------------------------------------------

        public static async Awaitable<string> SetRights(string userId, bool? micBlocked, bool? chatBlocked)
        {
            // Returns null on success, or an error key: ROOM_MEMBER_NOT_FOUND when the member or
            // the room is unknown here, otherwise the key GameSocket.FailureKey gives for a failed
            // call.
            RoomGuest guest = Find(userId);
            if (guest == null || RoomId == null)
            {
                return "ROOM_MEMBER_NOT_FOUND";
            }

            if (Dev)
            {
                // No server: the fixture answers for itself, the same two booleans changed.
                if (micBlocked.HasValue)
                {
                    guest.MicBlocked = micBlocked.Value;
                }
                if (chatBlocked.HasValue)
                {
                    guest.ChatBlocked = chatBlocked.Value;
                }
                Raise();
                return null;
            }

            // Only the flags given go into the body. Example: (null, true) sends chatBlocked
            // alone.
            var body = new Dictionary<string, object>();
            if (micBlocked.HasValue)
            {
                body["micBlocked"] = micBlocked.Value;
            }
            if (chatBlocked.HasValue)
            {
                body["chatBlocked"] = chatBlocked.Value;
            }

            // The room id is captured before the await; Tracks(roomId) afterwards skips the update
            // if the room was cleared or changed in the meantime.
            string roomId = RoomId;
            ApiResult result = await Api.Patch("/rooms/" + roomId + "/members/" + userId + "/permissions", body);
            if (!result.Ok)
            {
                return GameSocket.FailureKey(result);
            }
            // The rights that stand are the server's own account, so read them from the reply.
            if (Tracks(roomId) && result.Body is Dictionary<string, object> o)
            {
                // A field missing from the reply keeps the member's current value, which is passed
                // as the default.
                guest.MicBlocked = JsonRead.Bool(o, "micBlocked", guest.MicBlocked);
                guest.ChatBlocked = JsonRead.Bool(o, "chatBlocked", guest.ChatBlocked);
                Raise();
            }
            return null;
        }

        public static async Awaitable<string> Kick(string userId)
        {
            if (Find(userId) == null || RoomId == null)
            {
                return "ROOM_MEMBER_NOT_FOUND";
            }

            if (Dev)
            {
                // The fixture has no network, and a kick that does nothing teaches people to retry.
                OnMemberKicked(RoomId, userId);
                return null;
            }

            // Captured before the await, so the removal below only touches the room the request
            // was about.
            string roomId = RoomId;
            ApiResult result = await Api.Post("/rooms/" + roomId + "/members/" + userId + "/kick");
            if (!result.Ok)
            {
                return GameSocket.FailureKey(result);
            }
            // The guest is known to have left once the server accepts; removing nobody is harmless.
            if (Tracks(roomId))
            {
                // This path fires only Changed; MemberKicked comes only through the socket event.
                _members.RemoveAll(m => m.UserId == userId);
                Raise();
            }
            return null;
        }
    }
}
