// Stands in for the game's server: the public lobby chat (GET/POST /chat/messages) and its /chat pushes (message, removed).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Fenverel.GameServer
{
    public sealed class LobbyChat : IArea
    {
        public const int MaxLength = 300, Keep = 500;

        sealed class Line
        {
            public long Seq;
            public string Id, UserId, Text;
            public DateTime CreatedAt;
        }

        readonly object _gate = new object();
        readonly List<Line> _lines = new List<Line>();
        long _seq;
        readonly ServerOptions _options;
        readonly Auth _auth;
        readonly Users _users;
        readonly Friends _friends;
        SocketIoServer _io;

        public LobbyChat(ServerOptions options, Auth auth, Users users, Friends friends)
        {
            _options = options;
            _auth = auth;
            _users = users;
            _friends = friends;
            users.Deleted += Erased;
        }

        /// <summary>An erased account's lines leave the room, on every open screen too.</summary>
        void Erased(User u)
        {
            List<string> gone;
            lock (_gate)
            {
                gone = _lines.Where(l => l.UserId == u.Id).Select(l => l.Id).ToList();
                _lines.RemoveAll(l => l.UserId == u.Id);
            }
            foreach (var id in gone)
                foreach (var c in _io.Clients("/chat")) _ = c.Emit("removed", new { id });
        }

        Dictionary<string, object> Describe(Line l)
        {
            var map = new Dictionary<string, object>
            {
                ["id"] = l.Id, ["userId"] = l.UserId, ["text"] = l.Text, ["createdAt"] = Http.Iso(l.CreatedAt),
            };
            var u = _users.ById(l.UserId);
            if (u == null) return map;
            map["name"] = u.Name;
            map["avatarId"] = u.AvatarId;
            map["level"] = Friends.Level(u);
            map["publicNumber"] = u.PublicId;
            var person = _users.Describe(u);
            foreach (var k in new[] { "vip", "subscriber", "champion" })
                if (person.TryGetValue(k, out var v) && v != null) map[k] = v;
            return map;
        }

        public void Map(WebApplication app)
        {
            _io = app.Services.GetRequiredService<SocketIoServer>();

            app.MapGet("/chat/messages", (HttpContext ctx, int? limit, string before) => _auth.With(ctx, (me, _) =>
            {
                lock (_gate)
                {
                    IEnumerable<Line> older = _lines;
                    if (before != null)
                    {
                        var cursor = _lines.FirstOrDefault(l => l.Id == before);
                        if (cursor == null) return Http.Fail(404, "MESSAGE_NOT_FOUND", "no such message");
                        older = _lines.Where(l => l.Seq < cursor.Seq);
                    }
                    var page = older.OrderByDescending(l => l.Seq).Take(Math.Clamp(limit ?? 50, 1, 100)).OrderBy(l => l.Seq);
                    return Results.Json(new { items = page.Select(Describe).ToList() });
                }
            }));

            app.MapPost("/chat/messages", (HttpContext ctx) => _auth.With(ctx, (me, body) =>
            {
                var text = Http.Str(body, "text")?.Trim();
                if (string.IsNullOrEmpty(text)) return Http.Fail(400, "TEXT_REQUIRED", "an empty message is not sent");
                if (new StringInfo(text).LengthInTextElements > MaxLength)
                    return Http.Fail(400, "TEXT_TOO_LONG", "a message is at most " + MaxLength + " characters");
                Dictionary<string, object> sent;
                lock (_gate)
                {
                    var line = new Line { Seq = ++_seq, Id = "c_" + Http.NewId(), UserId = me.Id, Text = text, CreatedAt = _options.UtcNow() };
                    _lines.Add(line);
                    if (_lines.Count > Keep) _lines.RemoveRange(0, _lines.Count - Keep);
                    sent = Describe(line);
                }
                // Readers on either side of a block with the sender are not sent the line.
                foreach (var c in _io.Clients("/chat").Where(c => !_friends.Blocked(c.UserId, me.Id)))
                    _ = c.Emit("message", sent);
                return Results.Json(sent);
            }));
        }
    }
}
