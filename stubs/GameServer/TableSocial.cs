// Stands in for the game's server: quick phrases, reactions and emotes at a live table (/game "say" → "said"). Players
// hear players in their own turned seats; watchers hear watchers.
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace Fenverel.GameServer
{
    public sealed class TableSocial : IArea
    {
        /// <summary>The least time between two emotes of one player (the client's emote.gapSeconds).</summary>
        const long EmoteGapMs = 3000;
        static readonly string[] Kinds = { "quick", "reaction", "emote" };

        readonly object _gate = new object();
        readonly Dictionary<string, long> _lastEmote = new Dictionary<string, long>();
        readonly Emotes _emotes;

        public TableSocial(Emotes emotes)
        {
            _emotes = emotes;
        }

        static object No(string key) => new { success = false, key };

        public void Map(WebApplication app)
        {
            var io = app.Services.GetRequiredService<SocketIoServer>();
            var rooms = app.Services.GetRequiredService<Rooms>();

            io.On("/game", "say", (c, data) =>
            {
                var body = data as JsonObject;
                var matchId = Http.Str(body, "matchId");
                var kind = Http.Str(body, "kind");
                var id = Http.Str(body, "id");
                if (!Kinds.Contains(kind) || string.IsNullOrEmpty(id)) return Task.FromResult(No("SAY_INVALID"));
                if (kind == "emote" && !_emotes.Owns(c.UserId, id)) return Task.FromResult(No("EMOTE_NOT_OWNED"));
                // An emote is spaced from the speaker's last one; the time is taken only when it is said.
                bool TooFast()
                {
                    if (kind != "emote") return false;
                    lock (_gate)
                    {
                        if (_lastEmote.TryGetValue(c.UserId, out var at) && rooms.NowMs - at < EmoteGapMs) return true;
                        _lastEmote[c.UserId] = rooms.NowMs;
                        return false;
                    }
                }
                lock (Rooms.Gate)
                {
                    var r = rooms.All.Values.FirstOrDefault(x => x.Table?.Id == matchId);
                    var t = r?.Table;
                    if (t == null || t.Over) return Task.FromResult(No("MATCH_NOT_FOUND"));
                    int seat = t.Seated(c.UserId);
                    if (seat >= 0)
                    {
                        if (r.Member(c.UserId)?.ChatBlocked == true) return Task.FromResult(No("ROOM_CHAT_BLOCKED"));
                        if (TooFast()) return Task.FromResult(No("EMOTE_TOO_FAST"));
                        for (int s = 0; s < t.N; s++)
                            if (t.Users[s] != null && !t.Left[s])
                                io.EmitToUser(t.Users[s], "/game", "said", new Dictionary<string, object>
                                {
                                    ["matchId"] = t.Id, ["seat"] = t.Bint ? seat : (seat - s + t.N) % t.N, ["kind"] = kind, ["id"] = id,
                                });
                        return Task.FromResult<object>(new { success = true });
                    }
                    int watcher = r.Spectators.FindIndex(s => s.UserId == c.UserId);
                    if (watcher < 0) return Task.FromResult(No("MATCH_FORBIDDEN"));
                    if (r.Spectators[watcher].ChatBlocked) return Task.FromResult(No("ROOM_CHAT_BLOCKED"));
                    if (TooFast()) return Task.FromResult(No("EMOTE_TOO_FAST"));
                    foreach (var w in r.Spectators.Where(s => t.Seated(s.UserId) < 0).Select(s => s.UserId).Distinct())
                        io.EmitToUser(w, "/game", "said", new Dictionary<string, object>
                        {
                            ["matchId"] = t.Id, ["seat"] = watcher, ["kind"] = kind, ["id"] = id, ["spectator"] = true,
                        });
                    return Task.FromResult<object>(new { success = true });
                }
            });
        }
    }
}
