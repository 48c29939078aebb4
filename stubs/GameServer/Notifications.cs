// Stands in for the game's server: each account's notification inbox and its push devices.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Fenverel.GameServer
{
    public sealed class Notifications : IArea
    {
        sealed class Item
        {
            public string Id, Kind, TitleKey, BodyKey, DeepLink;
            public List<object> Args;
            public bool Read, Opened;
            public DateTime CreatedAt;
        }

        readonly object _gate = new object();
        readonly Dictionary<string, List<Item>> _inbox = new Dictionary<string, List<Item>>();
        readonly Dictionary<string, (string userId, string platform)> _devices = new Dictionary<string, (string, string)>();
        readonly ServerOptions _options;
        readonly Auth _auth;

        public Notifications(ServerOptions options, Auth auth, Users users)
        {
            _options = options;
            _auth = auth;
            users.Deleted += u =>
            {
                lock (_gate)
                {
                    _inbox.Remove(u.Id);
                    foreach (var t in _devices.Where(d => d.Value.userId == u.Id).Select(d => d.Key).ToList()) _devices.Remove(t);
                }
            };
        }

        List<Item> Of(string userId)
        {
            if (!_inbox.TryGetValue(userId, out var list)) _inbox[userId] = list = new List<Item>();
            return list;
        }

        int Unread(string userId) => Of(userId).Count(n => !n.Read);

        /// <summary>Puts a notification in a user's inbox (areas call this: friend request, gift, invite ...).</summary>
        public string Add(string userId, string kind, string titleKey, string bodyKey = null, IEnumerable<object> args = null,
            string deepLink = null)
        {
            var n = new Item
            {
                Id = "n_" + Http.NewId(), Kind = kind, TitleKey = titleKey, BodyKey = bodyKey, DeepLink = deepLink,
                Args = args?.ToList() ?? new List<object>(), CreatedAt = _options.UtcNow(),
            };
            lock (_gate)
            {
                Of(userId).Add(n);
                var pushTo = _devices.Count(d => d.Value.userId == userId);
                if (pushTo > 0) Console.WriteLine("[push] " + kind + " to " + pushTo + " device(s) of " + userId);
            }
            return n.Id;
        }

        IResult Count(string userId)
        {
            lock (_gate) return Results.Json(new { unread = Unread(userId) });
        }

        public void Map(WebApplication app)
        {
            app.MapGet("/notifications", (HttpContext ctx, int? limit, int? offset) => _auth.With(ctx, (me, _) =>
            {
                lock (_gate)
                {
                    var page = Of(me.Id).OrderByDescending(n => n.CreatedAt)
                        .Skip(Math.Max(0, offset ?? 0)).Take(Math.Clamp(limit ?? 30, 1, 100))
                        .Select(n => new
                        {
                            id = n.Id, kind = n.Kind, titleKey = n.TitleKey, bodyKey = n.BodyKey, args = n.Args,
                            deepLink = n.DeepLink, read = n.Read, createdAt = Http.Iso(n.CreatedAt),
                        }).ToList();
                    return Results.Json(new { notifications = page, unread = Unread(me.Id) });
                }
            }));

            app.MapGet("/notifications/unread-count", (HttpContext ctx) => _auth.With(ctx, (me, _) => Count(me.Id)));

            app.MapPost("/notifications/read", (HttpContext ctx) => _auth.With(ctx, (me, body) =>
            {
                var ids = (body["ids"] as JsonArray)?.Select(i => i?.ToString()).ToHashSet() ?? new HashSet<string>();
                lock (_gate)
                    foreach (var n in Of(me.Id).Where(n => ids.Contains(n.Id))) n.Read = true;
                return Count(me.Id);
            }));

            app.MapPost("/notifications/read-all", (HttpContext ctx) => _auth.With(ctx, (me, _) =>
            {
                lock (_gate)
                    foreach (var n in Of(me.Id)) n.Read = true;
                return Count(me.Id);
            }));

            app.MapPost("/notifications/opened", (HttpContext ctx) => _auth.With(ctx, (me, body) =>
            {
                // A push open names its send, which is the notification it carried.
                var id = Http.Str(body, "notificationId") ?? Http.Str(body, "sendId");
                lock (_gate)
                {
                    var n = Of(me.Id).FirstOrDefault(x => x.Id == id);
                    if (n == null) return Http.Fail(404, "NOTIFICATION_NOT_FOUND", "no such notification");
                    n.Opened = true;
                }
                return Results.Json(new { opened = true });
            }));

            app.MapPost("/notifications/devices", (HttpContext ctx) => _auth.With(ctx, (me, body) =>
            {
                var token = Http.Str(body, "token");
                if (string.IsNullOrEmpty(token)) return Http.Fail(400, "TOKEN_REQUIRED", "a device token is required");
                lock (_gate) _devices[token] = (me.Id, Http.Str(body, "platform"));
                return Results.Json(new { registered = true });
            }));

            app.MapDelete("/notifications/devices/{token}", (HttpContext ctx, string token) => _auth.With(ctx, (me, _) =>
            {
                token = Uri.UnescapeDataString(token);
                lock (_gate)
                    if (_devices.TryGetValue(token, out var d) && d.userId == me.Id) _devices.Remove(token);
                return Results.Json(new { registered = false });
            }));
        }
    }
}
