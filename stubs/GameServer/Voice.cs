// Stands in for the game's server: voice tokens for a room's table voice (GET /social/rooms/{id}/voice-token); the
// majlis token is served by Majalis. There is no LiveKit server here: the URL names this host and the LiveKit stand-in
// connects to nothing, so the token is a plain random string.
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Fenverel.GameServer
{
    public sealed class Voice : IArea
    {
        readonly Auth _auth;

        public Voice(Auth auth)
        {
            _auth = auth;
        }

        /// <summary>The {url, token} pair VoiceCredentials reads, for one identity in one voice room.</summary>
        public static IResult Token(HttpContext ctx, string room, string identity)
        {
            var scheme = ctx.Request.IsHttps ? "wss://" : "ws://";
            return Results.Json(new { url = scheme + ctx.Request.Host + "/livekit", token = "lk_" + Http.NewId(24), room, identity });
        }

        public void Map(WebApplication app)
        {
            var rooms = app.Services.GetRequiredService<Rooms>();

            app.MapGet("/social/rooms/{id}/voice-token", (HttpContext ctx, string id) => _auth.With(ctx, (me, _) =>
            {
                lock (Rooms.Gate)
                {
                    var r = rooms.Find(id);
                    if (r == null) return Http.Fail(404, "ROOM_NOT_FOUND", "no such room");
                    if (r.Member(me.Id) == null && !r.Spectators.Any(s => s.UserId == me.Id))
                        return Http.Fail(403, "ROOM_NOT_MEMBER", "voice is for the room's players and watchers");
                    return Token(ctx, "room:" + r.Id, me.Id);
                }
            }));
        }
    }
}
