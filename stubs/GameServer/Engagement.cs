// Stands in for the game's server: notification preferences and locale (GET/PATCH /notifications/preferences), the
// in-app lobby messages (GET /engagement/in-app, POST .../{id}/seen|clicked; the server writes one when a subscription
// has lapsed), and summoning a player to a private room (/engagement/rooms/{roomId}/summon-candidates, .../summon).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Fenverel.GameServer
{
    public sealed class Engagement : IArea
    {
        static readonly string[] Categories = { "gameplay", "social", "rewards", "reengagement", "promo", "store", "system" };
        /// <summary>Account and safety notices cannot be turned off.</summary>
        const string Locked = "system";
        public const int SummonRepeatSeconds = 60, SummonPerMinute = 5;

        sealed class Prefs
        {
            public bool QuietEnabled = true;
            public int QuietStartMin = 60, QuietEndMin = 540;
            public string Locale = "ar";
            public readonly Dictionary<string, bool> On = Categories.ToDictionary(c => c, _ => true);
        }

        sealed class Message
        {
            public string Id, Title, Body, Button, DeepLink;
            public DateTime CreatedAt;
            public bool Seen, Clicked;
        }

        readonly object _gate = new object();
        readonly Dictionary<string, Prefs> _prefs = new Dictionary<string, Prefs>();
        readonly Dictionary<string, List<Message>> _messages = new Dictionary<string, List<Message>>();
        /// <summary>The lapse each account was already told of.</summary>
        readonly Dictionary<string, DateTime> _toldLapse = new Dictionary<string, DateTime>();
        readonly List<(string from, string to, string room, DateTime at)> _summons = new List<(string, string, string, DateTime)>();
        /// <summary>Whom each host called, latest first.</summary>
        readonly Dictionary<string, List<string>> _recent = new Dictionary<string, List<string>>();
        readonly ServerOptions _options;
        readonly Auth _auth;
        readonly Users _users;
        readonly Subscriptions _subscriptions;
        Friends _friends;
        Rooms _rooms;
        Notifications _notes;

        public Engagement(ServerOptions options, Auth auth, Users users, Subscriptions subscriptions)
        {
            _options = options;
            _auth = auth;
            _users = users;
            _subscriptions = subscriptions;
            users.Deleted += u => { lock (_gate) { _prefs.Remove(u.Id); _messages.Remove(u.Id); _toldLapse.Remove(u.Id); _recent.Remove(u.Id); } };
        }

        DateTime Now => _options.UtcNow();

        Prefs PrefsOf(string userId)
        {
            if (!_prefs.TryGetValue(userId, out var p)) _prefs[userId] = p = new Prefs();
            return p;
        }

        static object Describe(Prefs p) => new
        {
            quietEnabled = p.QuietEnabled, quietStartMin = p.QuietStartMin, quietEndMin = p.QuietEndMin, locale = p.Locale,
            categories = Categories.Select(c => new { key = c, enabled = p.On[c], locked = c == Locked }).ToList(),
        };

        /// <summary>Puts an in-app message in the account's lobby queue.</summary>
        public void AddMessage(string userId, string title, string body, string button, string deepLink)
        {
            lock (_gate)
            {
                if (!_messages.TryGetValue(userId, out var list)) _messages[userId] = list = new List<Message>();
                list.Add(new Message { Id = "m_" + Http.NewId(), Title = title, Body = body, Button = button, DeepLink = deepLink, CreatedAt = Now });
            }
        }

        /// <summary>A lapsed subscription is told once, in the account's language.</summary>
        void NoteLapse(User me)
        {
            var lapsed = _subscriptions.LapsedAt(me.Id);
            if (lapsed == null) return;
            string locale;
            lock (_gate)
            {
                if (_toldLapse.TryGetValue(me.Id, out var told) && told == lapsed.Value) return;
                _toldLapse[me.Id] = lapsed.Value;
                locale = PrefsOf(me.Id).Locale;
            }
            if (locale == "en")
                AddMessage(me.Id, "Your membership has ended", "Renew to keep your frames, table looks and daily gems.", "Renew", "/store/plans");
            else
                AddMessage(me.Id, "انتهى اشتراكك", "جدّد اشتراكك لتحتفظ بإطاراتك وجلساتك وجواهرك اليومية.", "جدّد", "/store/plans");
        }

        IResult Mark(User me, string id, bool clicked)
        {
            lock (_gate)
            {
                var m = _messages.GetValueOrDefault(me.Id)?.FirstOrDefault(x => x.Id == id);
                if (m == null) return Http.Fail(404, "MESSAGE_NOT_FOUND", "no such message");
                m.Seen = true;
                if (clicked) m.Clicked = true;
            }
            return Results.Json(new { id, seen = true });
        }

        // ------------------------------------------------------------------ summon

        Dictionary<string, object> Candidate(User u) => new Dictionary<string, object>
        {
            ["userId"] = u.Id, ["name"] = u.Name, ["avatarId"] = u.AvatarId, ["publicId"] = u.PublicId, ["online"] = _friends.Online(u.Id),
        };

        IResult Summon(User me, string roomId, JsonObject body)
        {
            var userId = Http.Str(body, "userId");
            var publicId = Http.Str(body, "publicId")?.Trim();
            var to = userId != null ? _users.ById(userId) : publicId != null ? _users.Find(u => u.PublicId == publicId) : null;
            if (to == null || to.Id == me.Id) return Http.Fail(404, "SUMMON_NOT_FOUND", "no such player");
            if (_friends.Blocked(me.Id, to.Id)) return Http.Fail(403, "BLOCKED", "this player cannot be called");
            Dictionary<string, object> invite;
            lock (Rooms.Gate)
            {
                var r = _rooms.Find(roomId);
                if (r == null) return Http.Fail(404, "ROOM_NOT_FOUND", "no such room");
                if (r.HostId != me.Id) return Http.Fail(403, "SUMMON_HOST_ONLY", "only the host calls players");
                if (r.Privacy != "private") return Http.Fail(409, "SUMMON_PRIVATE_ONLY", "players are called to private rooms");
                if (r.Member(to.Id) != null) return Http.Fail(409, "SUMMON_ALREADY_IN_ROOM", "the player is in the room");
                if (r.FreeSeat() < 0) return Http.Fail(409, "ROOM_FULL", "the room is full");
                if (_rooms.All.Values.Any(o => o.Member(to.Id) != null && o.Table != null && !o.Table.Over))
                    return Http.Fail(409, "SUMMON_TARGET_BUSY", "the player is in a match");
                invite = new Dictionary<string, object>
                {
                    ["fromUserId"] = me.Id, ["fromName"] = me.Name, ["fromAvatarId"] = me.AvatarId,
                    ["roomId"] = r.Id, ["roomName"] = r.Name, ["code"] = r.Code,
                };
            }
            lock (_gate)
            {
                _summons.RemoveAll(s => s.at.AddSeconds(SummonRepeatSeconds) <= Now);
                if (_summons.Any(s => s.from == me.Id && s.to == to.Id && s.room == roomId))
                    return Http.Fail(409, "SUMMON_ALREADY_SENT", "the call is still open");
                if (_summons.Count(s => s.from == me.Id) >= SummonPerMinute)
                    return Http.Fail(429, "SUMMON_RATE_LIMITED", "too many calls; wait a minute");
                _summons.Add((me.Id, to.Id, roomId, Now));
                if (!_recent.TryGetValue(me.Id, out var recent)) _recent[me.Id] = recent = new List<string>();
                recent.Remove(to.Id);
                recent.Insert(0, to.Id);
            }
            _friends.Push(to.Id, "invite", invite);
            _notes.Add(to.Id, "roomInvite", "notifications.roomInvite.title", null, new object[] { me.Name, invite["roomName"] },
                "/rooms/join?code=" + invite["code"]);
            return Results.Json(new { name = to.Name });
        }

        // ------------------------------------------------------------------ paths

        public void Map(WebApplication app)
        {
            _friends = app.Services.GetRequiredService<Friends>();
            _rooms = app.Services.GetRequiredService<Rooms>();
            _notes = app.Services.GetRequiredService<Notifications>();

            app.MapGet("/notifications/preferences", (HttpContext ctx) => _auth.With(ctx, (me, _) =>
            {
                lock (_gate) return Results.Json(Describe(PrefsOf(me.Id)));
            }));

            app.MapPatch("/notifications/preferences", (HttpContext ctx) => _auth.With(ctx, (me, body) =>
            {
                var locale = Http.Str(body, "locale");
                if (locale != null && locale != "ar" && locale != "en") return Http.Fail(400, "LOCALE_INVALID", "locale is ar or en");
                long? start = Http.Long(body, "quietStartMin"), end = Http.Long(body, "quietEndMin");
                if ((start ?? 0) < 0 || (start ?? 0) >= 1440 || (end ?? 0) < 0 || (end ?? 0) >= 1440)
                    return Http.Fail(400, "QUIET_HOURS_INVALID", "minutes of the day, 0 to 1439");
                var changes = new Dictionary<string, bool>();
                if (body["categories"] is JsonObject map)
                    foreach (var kv in map)
                        if (kv.Value is JsonValue v && v.TryGetValue(out bool on)) changes[kv.Key] = on;
                if (body["categories"] is JsonArray list)
                    foreach (var o in list.OfType<JsonObject>())
                        if (Http.Str(o, "key") is string k && Http.Bool(o, "enabled") is bool on) changes[k] = on;
                if (changes.Keys.Any(k => !Categories.Contains(k))) return Http.Fail(400, "CATEGORY_INVALID", "no such category");
                if (changes.TryGetValue(Locked, out var sys) && !sys) return Http.Fail(409, "CATEGORY_LOCKED", "system notices stay on");
                lock (_gate)
                {
                    var p = PrefsOf(me.Id);
                    p.QuietEnabled = Http.Bool(body, "quietEnabled") ?? p.QuietEnabled;
                    p.QuietStartMin = (int)(start ?? p.QuietStartMin);
                    p.QuietEndMin = (int)(end ?? p.QuietEndMin);
                    p.Locale = locale ?? p.Locale;
                    foreach (var kv in changes) p.On[kv.Key] = kv.Value;
                    return Results.Json(Describe(p));
                }
            }));

            app.MapGet("/engagement/in-app", (HttpContext ctx, string since) => _auth.With(ctx, (me, _) =>
            {
                NoteLapse(me);
                DateTime? after = DateTime.TryParse(since, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var s) ? s : null;
                lock (_gate)
                {
                    var messages = (_messages.GetValueOrDefault(me.Id) ?? new List<Message>())
                        .Where(m => !m.Seen && (after == null || m.CreatedAt >= after))
                        .Select(m => new { id = m.Id, title = m.Title, body = m.Body, imageUrl = (string)null, button = m.Button, deepLink = m.DeepLink })
                        .ToList();
                    return Results.Json(new { messages });
                }
            }));

            app.MapPost("/engagement/in-app/{id}/seen", (HttpContext ctx, string id) => _auth.With(ctx, (me, _) => Mark(me, id, false)));
            app.MapPost("/engagement/in-app/{id}/clicked", (HttpContext ctx, string id) => _auth.With(ctx, (me, _) => Mark(me, id, true)));

            app.MapGet("/engagement/rooms/{roomId}/summon-candidates", (HttpContext ctx, string roomId) => _auth.With(ctx, (me, _) =>
            {
                HashSet<string> inRoom;
                lock (Rooms.Gate)
                {
                    var r = _rooms.Find(roomId);
                    if (r == null) return Http.Fail(404, "ROOM_NOT_FOUND", "no such room");
                    inRoom = r.Members.Select(m => m.UserId).ToHashSet();
                }
                var others = new List<User>();
                _users.Find(u => { others.Add(u); return false; });
                var friends = others.Where(u => u.Id != me.Id && !inRoom.Contains(u.Id) && _friends.AreFriends(me.Id, u.Id))
                    .OrderByDescending(u => _friends.Online(u.Id)).Select(Candidate).ToList();
                List<string> recent;
                lock (_gate) recent = _recent.GetValueOrDefault(me.Id)?.ToList() ?? new List<string>();
                return Results.Json(new
                {
                    recent = recent.Where(id => !inRoom.Contains(id)).Select(_users.ById).Where(u => u != null).Select(Candidate).ToList(),
                    friends, majlis = new List<object>(),
                });
            }));

            app.MapPost("/engagement/rooms/{roomId}/summon", (HttpContext ctx, string roomId) => _auth.With(ctx, (me, body) => Summon(me, roomId, body)));
        }
    }
}
