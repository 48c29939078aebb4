// Stands in for the game's server: each account's emotes (GET /emotes, POST /emotes/{id}/purchase paid in coins,
// PUT /emotes/loadout with its six slots and the motion setting).
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Fenverel.GameServer
{
    public sealed class Emotes : IArea
    {
        public const int Slots = 6;

        /// <summary>The emotes on offer: free lines everyone holds, and the paid ones with their price in coins.</summary>
        static readonly HashSet<string> Free = new HashSet<string>(
            ("g_salam g_salam_r g_welcome g_welcome_r g_here g_here_r g_chill g_chill_r g_session g_session_r g_fman g_fman_r " +
             "g_table g_table_r g_tired g_tired_r k_qum k_pros k_draw k_kafu_r k_who_r k_rival_r b_minus b_girl b_diman " +
             "b_play_r b_lib_r").Split(' '));
        static readonly Dictionary<string, long> Paid =
            ("k_kafu k_youfriend k_color k_zat k_dare k_tilt k_scatter k_who k_rival k_doctor k_fast k_hurry " +
             "b_double b_play b_lucky b_blame b_lib b_slow").Split(' ').ToDictionary(id => id, _ => 500L);

        sealed class Kit
        {
            public readonly HashSet<string> Bought = new HashSet<string>();
            /// <summary>Null until the owner saves a loadout; the client then uses its default slots.</summary>
            public List<string> Slots;
            public bool ShowMotion = true;
        }

        readonly object _gate = new object();
        readonly Dictionary<string, Kit> _kits = new Dictionary<string, Kit>();
        readonly Auth _auth;
        readonly Wallet _wallet;

        public Emotes(Auth auth, Wallet wallet, Users users)
        {
            _auth = auth;
            _wallet = wallet;
            users.Deleted += u => { lock (_gate) _kits.Remove(u.Id); };
        }

        Kit Of(string userId)
        {
            if (!_kits.TryGetValue(userId, out var k)) _kits[userId] = k = new Kit();
            return k;
        }

        public bool Owns(string userId, string id)
        {
            lock (_gate) return Free.Contains(id) || Of(userId).Bought.Contains(id);
        }

        Dictionary<string, object> Describe(string userId)
        {
            var k = Of(userId);
            var map = new Dictionary<string, object>
            {
                ["owned"] = Free.Concat(k.Bought).ToList(), ["showMotion"] = k.ShowMotion,
            };
            if (k.Slots != null) map["slots"] = k.Slots.ToList();
            return map;
        }

        public void Map(WebApplication app)
        {
            app.MapGet("/emotes", (HttpContext ctx) => _auth.With(ctx, (me, _) =>
            {
                lock (_gate) return Results.Json(Describe(me.Id));
            }));

            app.MapPost("/emotes/{id}/purchase", (HttpContext ctx, string id) => _auth.With(ctx, (me, _) =>
            {
                lock (_gate)
                {
                    if (!Free.Contains(id) && !Paid.ContainsKey(id)) return Http.Fail(404, "EMOTE_NOT_FOUND", "no such emote");
                    if (Owns(me.Id, id)) return Http.Fail(409, "EMOTE_ALREADY_OWNED", "you own this emote");
                    if (!_wallet.TrySpend(me.Id, false, Paid[id])) return Http.Fail(409, "WALLET_INSUFFICIENT_FUNDS", "not enough coins");
                    Of(me.Id).Bought.Add(id);
                    var (coins, gems) = _wallet.Balance(me.Id);
                    var answer = Describe(me.Id);
                    answer["coins"] = coins;
                    answer["gems"] = gems;
                    return Results.Json(answer);
                }
            }));

            app.MapPut("/emotes/loadout", (HttpContext ctx) => _auth.With(ctx, (me, body) =>
            {
                var slots = (body["slots"] as JsonArray)?.Select(n => n is JsonValue v && v.TryGetValue(out string s) ? s : null).ToList();
                if (slots == null || slots.Count > Slots || slots.Any(s => s == null) || slots.Distinct().Count() != slots.Count)
                    return Http.Fail(400, "LOADOUT_INVALID", "slots are at most " + Slots + " different emote ids");
                lock (_gate)
                {
                    var missing = slots.FirstOrDefault(s => !Owns(me.Id, s));
                    if (missing != null) return Http.Fail(400, "EMOTE_NOT_OWNED", missing + " is not yours");
                    var k = Of(me.Id);
                    k.Slots = slots;
                    k.ShowMotion = Http.Bool(body, "showMotion") ?? k.ShowMotion;
                    return Results.Json(Describe(me.Id));
                }
            }));
        }
    }
}
