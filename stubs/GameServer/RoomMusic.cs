// Stands in for the game's server: a room's music (POST /rooms/{id}/music takes the host's track, GET /files/music/{name}
// serves it; the roomMusic event on /game sets what the room plays and tells every seat and watcher).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Fenverel.GameServer
{
    public sealed class RoomMusic : IArea
    {
        /// <summary>The largest track taken, in bytes.</summary>
        const long MaxBytes = 15 * 1024 * 1024;
        static readonly string[] Extensions = { ".mp3", ".m4a", ".aac", ".wav", ".ogg", ".oga" };

        readonly object _gate = new object();
        readonly Dictionary<string, byte[]> _files = new Dictionary<string, byte[]>();
        /// <summary>What each room plays now: room id → the snapshot every seat gets.</summary>
        readonly Dictionary<string, Dictionary<string, object>> _now = new Dictionary<string, Dictionary<string, object>>();
        readonly Auth _auth;
        readonly Rooms _rooms;

        public RoomMusic(Auth auth, Rooms rooms)
        {
            _auth = auth;
            _rooms = rooms;
        }

        public void Map(WebApplication app)
        {
            var io = app.Services.GetRequiredService<SocketIoServer>();

            // The track comes as the multipart field "file"; only the room's host may put one on.
            app.MapPost("/rooms/{id}/music", async (HttpContext ctx, string id) =>
            {
                var form = ctx.Request.HasFormContentType ? await ctx.Request.ReadFormAsync() : null;
                var file = form?.Files["file"];
                var ext = Path.GetExtension(file?.FileName ?? "").ToLowerInvariant();
                byte[] bytes = null;
                if (file != null && file.Length > 0 && file.Length <= MaxBytes)
                {
                    using var ms = new MemoryStream();
                    await file.CopyToAsync(ms);
                    bytes = ms.ToArray();
                }
                await _auth.With(ctx, (me, _) =>
                {
                    lock (Rooms.Gate)
                    {
                        var r = _rooms.Find(id);
                        if (r == null) return Http.Fail(404, "ROOM_NOT_FOUND", "no such room");
                        if (r.HostId != me.Id) return Http.Fail(403, "ROOM_NOT_HOST", "only the host puts music on");
                    }
                    if (file == null || file.Length == 0) return Http.Fail(400, "FILE_UNREADABLE", "a track file is required");
                    if (!Extensions.Contains(ext)) return Http.Fail(415, "UPLOAD_TYPE_UNSUPPORTED", "this kind of file is not taken");
                    if (bytes == null) return Http.Fail(413, "UPLOAD_TOO_LARGE", "a track may be 15 MB at most");
                    var name = Http.NewId() + ext;
                    lock (_gate) _files[name] = bytes;
                    Console.WriteLine("[music] " + name + " (" + bytes.Length + " bytes) for room " + id + " from " + me.Id);
                    return Results.Json(new { url = "/files/music/" + name, title = Path.GetFileNameWithoutExtension(file.FileName) });
                });
            });

            app.MapGet("/files/music/{name}", (string name) =>
            {
                lock (_gate)
                    return _files.TryGetValue(name, out var bytes) ? Results.Bytes(bytes, "application/octet-stream") : Results.NotFound();
            });

            // {roomId, action: play|stop, source: library|upload, trackId?, url?, title?}: the ack carries the room's
            // snapshot, and the roomMusic event hands it to everyone in the room.
            io.On("/game", "roomMusic", (c, data) =>
            {
                var body = data as JsonObject;
                lock (Rooms.Gate)
                {
                    var r = _rooms.Find(Http.Str(body, "roomId"));
                    if (r == null) return Task.FromResult<object>(new { success = false, key = "ROOM_NOT_FOUND" });
                    if (r.HostId != c.UserId) return Task.FromResult<object>(new { success = false, key = "ROOM_NOT_HOST" });
                    bool play = Http.Str(body, "action") == "play";
                    string source = Http.Str(body, "source") == "upload" ? "upload" : "library";
                    string trackId = Http.Str(body, "trackId"), url = Http.Str(body, "url");
                    if (play && (source == "library" ? string.IsNullOrEmpty(trackId) : string.IsNullOrEmpty(url)))
                        return Task.FromResult<object>(new { success = false, key = "MUSIC_INVALID" });
                    Dictionary<string, object> music;
                    lock (_gate)
                    {
                        _now.TryGetValue(r.Id, out var before);
                        // A stop keeps when the tune began; a play starts it now, on the server's clock.
                        music = new Dictionary<string, object>
                        {
                            ["source"] = source, ["trackId"] = trackId, ["url"] = url, ["title"] = Http.Str(body, "title") ?? "",
                            ["playing"] = play, ["startedAt"] = play ? _rooms.NowMs : before?["startedAt"] ?? 0L,
                        };
                        _now[r.Id] = music;
                    }
                    _rooms.Emit(r, "roomMusic", new Dictionary<string, object> { ["roomId"] = r.Id, ["music"] = music });
                    return Task.FromResult<object>(new { success = true, data = new { music, serverTime = _rooms.NowMs } });
                }
            });
        }
    }
}
