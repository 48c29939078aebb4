// Stands in for the game's server: feedback and support messages (POST /feedback, GET /feedback/mine).
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Fenverel.GameServer
{
    public sealed class Feedback : IArea
    {
        /// <summary>At most this many messages an hour from one account.</summary>
        const int PerHour = 5;

        sealed class Message
        {
            public string Id, UserId, Kind, Topic, Category, Text, AppVersion, Platform;
            public DateTime CreatedAt;
        }

        readonly object _gate = new object();
        readonly List<Message> _messages = new List<Message>();
        readonly ServerOptions _options;
        readonly Auth _auth;

        public Feedback(ServerOptions options, Auth auth, Users users)
        {
            _options = options;
            _auth = auth;
            users.Deleted += u => { lock (_gate) _messages.RemoveAll(m => m.UserId == u.Id); };
        }

        public void Map(WebApplication app)
        {
            app.MapPost("/feedback", (HttpContext ctx) => _auth.With(ctx, (me, body) =>
            {
                var text = Http.Str(body, "text")?.Trim();
                var kind = Http.Str(body, "kind") ?? "feedback";
                var topic = Http.Str(body, "topic");
                if (text == null || text.Length < 2) return Http.Fail(400, "FEEDBACK_EMPTY", "the text is empty");
                if (kind == "support" && string.IsNullOrEmpty(topic)) return Http.Fail(400, "TOPIC_REQUIRED", "a support message needs a topic");
                var now = _options.UtcNow();
                var m = new Message
                {
                    Id = "f_" + Http.NewId(), UserId = me.Id, Kind = kind, Topic = topic, Category = Http.Str(body, "category"),
                    Text = text, AppVersion = Http.Str(body, "appVersion"), Platform = Http.Str(body, "platform"), CreatedAt = now,
                };
                lock (_gate)
                {
                    if (_messages.Count(x => x.UserId == me.Id && x.CreatedAt > now.AddHours(-1)) >= PerHour)
                        return Http.Fail(429, "RATE_LIMITED", "too many messages; try again later");
                    _messages.Add(m);
                }
                Console.WriteLine("[feedback] " + kind + "/" + (topic ?? m.Category) + " from " + me.Id + " (" + m.AppVersion + ", "
                                  + m.Platform + "): " + text);
                return Results.Json(new { id = m.Id, createdAt = Http.Iso(now) });
            }));

            app.MapGet("/feedback/mine", (HttpContext ctx) => _auth.With(ctx, (me, _) =>
            {
                lock (_gate)
                    return Results.Json(_messages.Where(m => m.UserId == me.Id).OrderByDescending(m => m.CreatedAt).Select(m => new
                    {
                        id = m.Id, kind = m.Kind, topic = m.Topic, category = m.Category, text = m.Text, reply = (string)null,
                        createdAt = Http.Iso(m.CreatedAt), repliedAt = (string)null,
                    }).ToList());
            }));
        }
    }
}
