/*
 * Holds the chat of every room something follows: its lines, load status and unread count. Lines
 * arrive from the /game socket (roomChat, roomChatRemoved), from the history request and from a
 * send's echo, and are kept once by id, oldest first, at most RoomChatConfig.KeepAtMost. A room
 * nobody follows any more is forgotten. Changed names the room whose state moved.
 */
using System;
using System.Collections.Generic;
using Fenverel.Core.Json;
using Fenverel.Core.Net;
using Fenverel.Online;
using Fenverel.Shell.Data;
using UnityEngine;

namespace Fenverel.Social.RoomChat
{
    /// <summary>One line of a room's chat; identity fields are the author's.</summary>
    public sealed class RoomChatLine
    {
        public string Id;
        public string RoomId;
        public string UserId;
        public string Name;
        public string AvatarId;
        public string Text;
        public DateTime CreatedAt;
        public bool Vip;
        public bool Champion;
        public int Level = 1;
    }

    public static class RoomChatStore
    {
        /// <summary>One followed room's chat.</summary>
        public sealed class State
        {
            public RoomChatStatus Status = RoomChatStatus.Idle;
            public readonly List<RoomChatLine> Lines = new List<RoomChatLine>();
            public int Unread;
            internal bool Viewing, DevBlocked;
            internal readonly HashSet<object> Followers = new HashSet<object>();
        }

        static readonly Dictionary<string, State> Rooms = new Dictionary<string, State>();
        static bool _listening;

        /// <summary>A room's chat state changed; the argument is its id.</summary>
        public static event Action<string> Changed;
        /// <summary>A new line reached a followed room.</summary>
        public static event Action<RoomChatLine> Arrived;

        /// <summary>Set by DevFixture: lines are local and nothing is loaded or sent.</summary>
        public static bool Fixture { get; private set; }

        /// <summary>The local player's id as the lines carry it.</summary>
        public static string Me => Fixture ? "me" : Session.UserId;

        public static State Get(string roomId)
        {
            if (!Rooms.TryGetValue(roomId, out var s)) Rooms[roomId] = s = new State();
            return s;
        }

        public static int Unread(string roomId) =>
            roomId != null && Rooms.TryGetValue(roomId, out var s) ? s.Unread : 0;

        /// <summary>The host (or, watching, the room) has taken my chat away in this room.</summary>
        public static bool Blocked(string roomId) =>
            (roomId != null && Rooms.TryGetValue(roomId, out var s) && s.DevBlocked)
            || (RoomRights.Tracks(roomId) && RoomRights.MyChatBlocked)
            || (RoomSpectators.Tracks(roomId) && RoomSpectators.MyChatBlocked);

        public static void Follow(string roomId, object owner)
        {
            if (!_listening)
            {
                _listening = true;
                GameSocket.RoomChatReceived += m => { var line = Line(m); if (line != null) Adopt(line); };
                GameSocket.RoomChatRemovedReceived += Removed;
            }
            Get(roomId).Followers.Add(owner);
        }

        public static void Unfollow(string roomId, object owner)
        {
            if (roomId == null || !Rooms.TryGetValue(roomId, out var s)) return;
            s.Followers.Remove(owner);
            if (s.Followers.Count == 0 && !Fixture) Rooms.Remove(roomId);
        }

        /// <summary>While a room's chat is on screen its lines are read as they come.</summary>
        public static void SetViewing(string roomId, bool viewing)
        {
            var s = Get(roomId);
            s.Viewing = viewing;
            if (viewing && s.Unread > 0) { s.Unread = 0; Changed?.Invoke(roomId); }
        }

        /// <summary>Reads the latest page; lines that came live meanwhile are kept.</summary>
        public static async void Load(string roomId)
        {
            var s = Get(roomId);
            if (Fixture || s.Status == RoomChatStatus.Loading) return;
            if (!Session.SignedInRemote) { s.Status = RoomChatStatus.SignedOut; Changed?.Invoke(roomId); return; }
            s.Status = RoomChatStatus.Loading;
            Changed?.Invoke(roomId);
            ApiResult r;
            try
            {
                r = await Api.Get("/rooms/" + roomId + "/chat",
                    new Dictionary<string, object> { ["limit"] = RoomChatConfig.PageSize });
            }
            catch (Exception e)
            {
                Debug.LogWarning("[RoomChat] load: " + e.Message);
                r = new ApiResult(ApiFailure.Offline);
            }
            var rows = r.Ok ? JsonRead.List(r.Map, "items") ?? r.List : null;
            if (rows != null)
            {
                foreach (var raw in rows)
                {
                    var line = Line(raw);
                    if (line != null && !s.Lines.Exists(l => l.Id == line.Id)) s.Lines.Add(line);
                }
                s.Lines.Sort((a, b) => a.CreatedAt.CompareTo(b.CreatedAt));
                Trim(s);
                s.Status = RoomChatStatus.Ready;
            }
            else s.Status = r.Failure switch
            {
                ApiFailure.Forbidden => RoomChatStatus.NotMember,
                ApiFailure.NotFound => RoomChatStatus.Gone,
                ApiFailure.Unauthorized => RoomChatStatus.SignedOut,
                _ => RoomChatStatus.Unreachable,
            };
            Changed?.Invoke(roomId);
        }

        /// <summary>Null once sent, else the localisation key of the problem.</summary>
        public static async Awaitable<string> Send(string roomId, string text)
        {
            if (Fixture)
            {
                Adopt(new RoomChatLine
                {
                    Id = "local-" + Guid.NewGuid().ToString("N"), RoomId = roomId, UserId = Me,
                    Name = ProfileStore.DisplayName, AvatarId = ProfileStore.AvatarId, Text = text,
                    CreatedAt = DateTime.Now,
                });
                return null;
            }
            var r = await Api.Post("/rooms/" + roomId + "/chat", new Dictionary<string, object> { ["text"] = text });
            if (r.Ok)
            {
                // The push echo may come first or later; Adopt keeps the line once.
                var line = Line(r.Map);
                if (line != null) Adopt(line);
                return null;
            }
            if (r.Key == "ROOM_CHAT_BLOCKED") return "room_chat.blocked";
            if (r.Key == "TEXT_OFFENSIVE") return "r22chat.offensive";
            if (r.Failure == ApiFailure.Forbidden) return "room_chat.not_member";
            return r.IsNetwork ? "room_chat.unreachable" : "room_chat.failed";
        }

        /// <summary>Seeds a room for the dev previews; the store then stays local.</summary>
        public static void DevFixture(string roomId, List<RoomChatLine> lines, bool blocked = false, int unread = 0)
        {
            Fixture = true;
            var s = Get(roomId);
            s.Lines.Clear();
            s.Lines.AddRange(lines);
            s.Status = RoomChatStatus.Ready;
            s.DevBlocked = blocked;
            s.Unread = unread;
            Changed?.Invoke(roomId);
        }

        static void Adopt(RoomChatLine line)
        {
            // Lines for rooms nobody follows are not kept.
            if (!Rooms.TryGetValue(line.RoomId, out var s) || s.Lines.Exists(l => l.Id == line.Id)) return;
            s.Lines.Add(line);
            Trim(s);
            if (!s.Viewing && line.UserId != Me) s.Unread++;
            Arrived?.Invoke(line);
            Changed?.Invoke(line.RoomId);
        }

        static void Removed(Dictionary<string, object> m)
        {
            var roomId = JsonRead.Str(m, "roomId");
            var id = JsonRead.Str(m, "id");
            if (roomId == null || id == null || !Rooms.TryGetValue(roomId, out var s)) return;
            if (s.Lines.RemoveAll(l => l.Id == id) > 0) Changed?.Invoke(roomId);
        }

        static void Trim(State s)
        {
            var over = s.Lines.Count - RoomChatConfig.KeepAtMost;
            if (over > 0) s.Lines.RemoveRange(0, over);
        }

        /// <summary>Needs an id, a room, an author, a text and a parseable createdAt.</summary>
        static RoomChatLine Line(object raw)
        {
            var j = SocialJson.Map(raw);
            var id = SocialJson.Text(j, "id");
            var roomId = SocialJson.Text(j, "roomId");
            var userId = SocialJson.Text(j, "userId");
            var text = JsonRead.Str(j, "text");
            var at = SocialJson.Time(j, "createdAt");
            if (id == null || roomId == null || userId == null || text == null || at == null) return null;
            return new RoomChatLine
            {
                Id = id, RoomId = roomId, UserId = userId, Text = text, CreatedAt = at.Value,
                Name = JsonRead.Str(j, "name", ""),
                AvatarId = JsonRead.Str(j, "avatarId", ""),
                Vip = SocialVip.Of(j),
                Champion = Tournaments.ChampionFlag.Of(j),
                Level = Math.Max(1, JsonRead.Int(j, "level", 1)),
            };
        }
    }
}
