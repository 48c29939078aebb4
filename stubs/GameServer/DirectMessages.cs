// Stands in for the game's server: direct messages between friends (/dm/threads, /dm/with/{id}, /dm/with/{id}/read) and
// their live dm/dmRead pushes on /social.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Fenverel.GameServer
{
    public sealed class DirectMessages : IArea
    {
        public const int MaxLength = 300;

        sealed class Message
        {
            public long Seq;
            public string Id, From, To, Text;
            public DateTime CreatedAt;
            public DateTime? ReadAt;
        }

        readonly object _gate = new object();
        readonly List<Message> _all = new List<Message>();
        long _seq;
        readonly ServerOptions _options;
        readonly Auth _auth;
        readonly Users _users;
        readonly Friends _friends;

        public DirectMessages(ServerOptions options, Auth auth, Users users, Friends friends)
        {
            _options = options;
            _auth = auth;
            _users = users;
            _friends = friends;
            users.Deleted += u => { lock (_gate) _all.RemoveAll(m => m.From == u.Id || m.To == u.Id); };
        }

        static bool Between(Message m, string a, string b) => (m.From == a && m.To == b) || (m.From == b && m.To == a);

        Dictionary<string, object> Describe(Message m)
        {
            var sender = _users.ById(m.From);
            return new Dictionary<string, object>
            {
                ["id"] = m.Id, ["senderId"] = m.From, ["recipientId"] = m.To, ["text"] = m.Text,
                ["createdAt"] = Http.Iso(m.CreatedAt), ["readAt"] = m.ReadAt is DateTime r ? Http.Iso(r) : null,
                ["senderName"] = sender?.Name, ["senderAvatarId"] = sender?.AvatarId,
            };
        }

        /// <summary>Unread lines sent to <paramref name="me"/>, and how many conversations hold them.</summary>
        public (int lines, int conversations) Unread(string me)
        {
            lock (_gate)
            {
                var unread = _all.Where(m => m.To == me && m.ReadAt == null && !_friends.Blocked(me, m.From)).ToList();
                return (unread.Count, unread.Select(m => m.From).Distinct().Count());
            }
        }

        public int UnreadFrom(string me, string from)
        {
            lock (_gate) return _all.Count(m => m.From == from && m.To == me && m.ReadAt == null);
        }

        public void Map(WebApplication app)
        {
            app.MapGet("/dm/threads", (HttpContext ctx) => _auth.With(ctx, (me, _) =>
            {
                List<IGrouping<string, Message>> threads;
                lock (_gate)
                    threads = _all.Where(m => m.From == me.Id || m.To == me.Id)
                        .GroupBy(m => m.From == me.Id ? m.To : m.From).ToList();
                var rows = new List<(long seq, Dictionary<string, object> row)>();
                foreach (var t in threads)
                {
                    var peer = _users.ById(t.Key);
                    if (peer == null || _friends.Blocked(me.Id, peer.Id)) continue;
                    var last = t.OrderBy(m => m.Seq).Last();
                    rows.Add((last.Seq, new Dictionary<string, object>
                    {
                        ["peer"] = new Dictionary<string, object>
                        {
                            ["userId"] = peer.Id, ["name"] = peer.Name, ["avatarId"] = peer.AvatarId,
                            ["online"] = _friends.Online(peer.Id), ["vip"] = _friends.Vip(peer),
                        },
                        ["last"] = Describe(last),
                        ["unread"] = t.Count(m => m.To == me.Id && m.ReadAt == null),
                        ["friend"] = _friends.AreFriends(me.Id, peer.Id),
                    }));
                }
                return Results.Json(rows.OrderByDescending(r => r.seq).Select(r => r.row).ToList());
            }));

            app.MapGet("/dm/with/{id}", (HttpContext ctx, string id, int? limit, string before) => _auth.With(ctx, (me, _) =>
            {
                if (_users.ById(id) == null) return Http.Fail(404, "USER_NOT_FOUND", "no such player");
                if (_friends.Blocked(me.Id, id)) return Http.Fail(403, "BLOCKED", "this conversation is blocked");
                lock (_gate)
                {
                    var thread = _all.Where(m => Between(m, me.Id, id));
                    if (before != null)
                    {
                        var cursor = _all.FirstOrDefault(m => m.Id == before && Between(m, me.Id, id));
                        if (cursor == null) return Http.Fail(404, "MESSAGE_NOT_FOUND", "no such message");
                        thread = thread.Where(m => m.Seq < cursor.Seq);
                    }
                    var page = thread.OrderByDescending(m => m.Seq).Take(Math.Clamp(limit ?? 40, 1, 100)).OrderBy(m => m.Seq);
                    return Results.Json(new { items = page.Select(Describe).ToList() });
                }
            }));

            app.MapPost("/dm/with/{id}", (HttpContext ctx, string id) => _auth.With(ctx, (me, body) =>
            {
                var text = Http.Str(body, "text")?.Trim();
                if (string.IsNullOrEmpty(text)) return Http.Fail(400, "TEXT_REQUIRED", "an empty message is not sent");
                if (new StringInfo(text).LengthInTextElements > MaxLength)
                    return Http.Fail(400, "TEXT_TOO_LONG", "a message is at most " + MaxLength + " characters");
                if (_users.ById(id) == null) return Http.Fail(404, "USER_NOT_FOUND", "no such player");
                if (_friends.Blocked(me.Id, id)) return Http.Fail(403, "BLOCKED", "this conversation is blocked");
                if (!_friends.AreFriends(me.Id, id)) return Http.Fail(403, "NOT_FRIENDS", "messages go to friends only");
                Dictionary<string, object> sent;
                lock (_gate)
                {
                    var m = new Message { Seq = ++_seq, Id = "dm_" + Http.NewId(), From = me.Id, To = id, Text = text, CreatedAt = _options.UtcNow() };
                    _all.Add(m);
                    sent = Describe(m);
                }
                _friends.Push(id, "dm", sent);
                _friends.Push(me.Id, "dm", sent);
                return Results.Json(sent);
            }));

            app.MapPost("/dm/with/{id}/read", (HttpContext ctx, string id) => _auth.With(ctx, (me, _) =>
            {
                var at = _options.UtcNow();
                int read = 0;
                lock (_gate)
                    foreach (var m in _all.Where(m => m.From == id && m.To == me.Id && m.ReadAt == null))
                    {
                        m.ReadAt = at;
                        read++;
                    }
                if (read > 0) _friends.Push(id, "dmRead", new { userId = me.Id, until = Http.Iso(at) });
                return Results.Json(new { read });
            }));
        }
    }
}
