// Stands in for the game's server: watching a room's match (POST/DELETE /rooms/{id}/spectate, the spectator list and its
// moderation, spectateMatch/unspectateMatch on /game with matchState and spectatorsChanged pushes).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Fenverel.GameServer
{
    public sealed class Spectate : IArea
    {
        readonly Auth _auth;
        readonly Users _users;
        Rooms _rooms;
        LiveTables _tables;
        Tournaments _tournaments;

        public Spectate(Auth auth, Users users)
        {
            _auth = auth;
            _users = users;
        }

        /// <summary>The watchers of a room; a member waiting for the next match may follow the feed but is not one.</summary>
        Dictionary<string, object> List(Room r)
        {
            return new Dictionary<string, object>
            {
                ["roomId"] = r.Id, ["matchId"] = r.Table?.Id, ["maxSpectators"] = r.MaxSpectators,
                ["spectators"] = r.Spectators.Where(s => r.Member(s.UserId) == null).Select(s => new Dictionary<string, object>
                {
                    ["userId"] = s.UserId, ["name"] = _users.ById(s.UserId)?.Name ?? "", ["avatarId"] = _users.ById(s.UserId)?.AvatarId,
                    ["micBlocked"] = s.MicBlocked, ["chatBlocked"] = s.ChatBlocked, ["joinedAt"] = Http.Iso(s.JoinedAt),
                }).ToList(),
            };
        }

        void Changed(Room r) => _rooms.Emit(r, "spectatorsChanged", List(r));

        /// <summary>The watcher record of <paramref name="userId"/>, made when the room lets them watch; else the refusal key.</summary>
        string Admit(Room r, string userId, out RoomSpectator s)
        {
            s = r.Spectators.FirstOrDefault(x => x.UserId == userId);
            if (r.Table != null && r.Table.Seated(userId) >= 0) return "ALREADY_SEATED";
            if (s != null) return null;
            bool member = r.Member(userId) != null;
            if (!member && r.Kicked.Contains(userId)) return "ROOM_KICKED";
            if (!member && r.Privacy != "public" && !_tournaments.MayWatch(r.Id, userId)) return "ROOM_NOT_PUBLIC";
            if (!member && r.Spectators.Count(x => r.Member(x.UserId) == null) >= r.MaxSpectators) return "SPECTATORS_FULL";
            s = new RoomSpectator { UserId = userId, JoinedAt = _rooms.Now };
            r.Spectators.Add(s);
            if (!member) Changed(r);
            return null;
        }

        static int Status(string key) => key switch { "ROOM_NOT_FOUND" => 404, "ROOM_KICKED" or "ROOM_NOT_PUBLIC" => 403, _ => 409 };

        public void Map(WebApplication app)
        {
            _rooms = app.Services.GetRequiredService<Rooms>();
            _tables = app.Services.GetRequiredService<LiveTables>();
            _tournaments = app.Services.GetRequiredService<Tournaments>();
            var io = app.Services.GetRequiredService<SocketIoServer>();

            app.MapPost("/rooms/{id}/spectate", (HttpContext ctx, string id) => _auth.With(ctx, (me, _) =>
            {
                lock (Rooms.Gate)
                {
                    var r = _rooms.Find(id);
                    if (r == null) return Http.Fail(404, "ROOM_NOT_FOUND", "no such room");
                    var key = r.Member(me.Id) != null ? "ALREADY_SEATED" : Admit(r, me.Id, out var watcher);
                    return key != null ? Http.Fail(Status(key), key, "you cannot watch this room") : Results.Json(List(r));
                }
            }));

            app.MapDelete("/rooms/{id}/spectate", (HttpContext ctx, string id) => _auth.With(ctx, (me, _) =>
            {
                lock (Rooms.Gate)
                {
                    var r = _rooms.Find(id);
                    if (r != null && r.Spectators.RemoveAll(s => s.UserId == me.Id) > 0) Changed(r);
                    return Results.Json(new { spectating = false });
                }
            }));

            app.MapGet("/rooms/{id}/spectators", (HttpContext ctx, string id) => _auth.With(ctx, (me, _) =>
            {
                lock (Rooms.Gate)
                {
                    var r = _rooms.Find(id);
                    return r == null ? Http.Fail(404, "ROOM_NOT_FOUND", "no such room") : Results.Json(List(r));
                }
            }));

            app.MapPatch("/rooms/{id}/spectators/{uid}", (HttpContext ctx, string id, string uid) => _auth.With(ctx, (me, body) =>
            {
                lock (Rooms.Gate)
                {
                    var r = _rooms.Find(id);
                    if (r == null) return Http.Fail(404, "ROOM_NOT_FOUND", "no such room");
                    if (r.HostId != me.Id) return Http.Fail(403, "ROOM_NOT_HOST", "only the host sets rights");
                    var s = r.Spectators.FirstOrDefault(x => x.UserId == uid);
                    if (s == null) return Http.Fail(404, "ROOM_MEMBER_NOT_FOUND", "no such watcher");
                    s.MicBlocked = Http.Bool(body, "micBlocked") ?? s.MicBlocked;
                    s.ChatBlocked = Http.Bool(body, "chatBlocked") ?? s.ChatBlocked;
                    Changed(r);
                    return Results.Json(List(r));
                }
            }));

            app.MapPost("/rooms/{id}/spectators/{uid}/kick", (HttpContext ctx, string id, string uid) => _auth.With(ctx, (me, _) =>
            {
                lock (Rooms.Gate)
                {
                    var r = _rooms.Find(id);
                    if (r == null) return Http.Fail(404, "ROOM_NOT_FOUND", "no such room");
                    if (r.HostId != me.Id) return Http.Fail(403, "ROOM_NOT_HOST", "only the host removes watchers");
                    if (r.Spectators.RemoveAll(x => x.UserId == uid && r.Member(uid) == null) == 0)
                        return Http.Fail(404, "ROOM_MEMBER_NOT_FOUND", "no such watcher");
                    r.Kicked.Add(uid);
                    io.EmitToUser(uid, "/game", "kicked", new { roomId = r.Id, matchId = r.Table?.Id, reason = "spectatorKicked" });
                    Changed(r);
                    return Results.Json(new { kicked = true });
                }
            }));

            io.On("/game", "spectateMatch", (c, data) =>
            {
                lock (Rooms.Gate)
                {
                    var r = _rooms.Find(Http.Str(data as JsonObject, "roomId"));
                    var key = r == null ? "ROOM_NOT_FOUND" : Admit(r, c.UserId, out var s);
                    if (key != null) return Task.FromResult<object>(new { success = false, key });
                    r.Spectators.First(x => x.UserId == c.UserId).Sid = c.Sid;
                    if (r.Table == null) return Task.FromResult<object>(new { success = false, key = "NO_MATCH" });
                    var answer = List(r);
                    answer["view"] = _tables.SpectatorView(r.Table);
                    return Task.FromResult<object>(new { success = true, data = answer });
                }
            });

            io.On("/game", "unspectateMatch", (c, data) =>
            {
                lock (Rooms.Gate)
                {
                    var r = _rooms.Find(Http.Str(data as JsonObject, "roomId"));
                    var s = r?.Spectators.FirstOrDefault(x => x.UserId == c.UserId);
                    if (s != null && r.Member(c.UserId) != null) r.Spectators.Remove(s);
                    else if (s != null) s.Sid = null;
                    return Task.FromResult<object>(new { success = true });
                }
            });

            io.OnDisconnect("/game", c =>
            {
                lock (Rooms.Gate)
                    foreach (var s in _rooms.All.Values.SelectMany(r => r.Spectators).Where(s => s.Sid == c.Sid)) s.Sid = null;
            });
        }
    }
}
