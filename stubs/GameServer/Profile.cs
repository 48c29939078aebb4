// Stands in for the game's server: paid avatars (GET /avatars, POST /avatars/{id}/purchase), the own photo
// (POST /users/me/avatar, GET /files/avatars/{id}) and the privacy switches (PATCH /users/me/privacy).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Fenverel.GameServer
{
    public sealed class Profile : IArea
    {
        /// <summary>The gem price of every paid avatar (ids <c>p_paid_NN</c>).</summary>
        public const int PriceGems = 60;
        /// <summary>The largest photo taken, in bytes.</summary>
        const int MaxPhoto = 5 * 1024 * 1024;

        readonly object _gate = new object();
        readonly Dictionary<string, HashSet<string>> _owned = new Dictionary<string, HashSet<string>>();
        readonly Dictionary<string, (byte[] bytes, string type, string userId)> _photos = new Dictionary<string, (byte[], string, string)>();
        readonly Auth _auth;
        readonly Users _users;
        readonly Wallet _wallet;
        readonly Subscriptions _subscriptions;

        public Profile(Auth auth, Users users, Wallet wallet, Subscriptions subscriptions)
        {
            _auth = auth;
            _users = users;
            _wallet = wallet;
            _subscriptions = subscriptions;
            users.Deleted += u =>
            {
                lock (_gate)
                {
                    _owned.Remove(u.Id);
                    foreach (var id in _photos.Where(p => p.Value.userId == u.Id).Select(p => p.Key).ToList()) _photos.Remove(id);
                }
            };
        }

        HashSet<string> Owned(string userId)
        {
            if (!_owned.TryGetValue(userId, out var set)) _owned[userId] = set = new HashSet<string>();
            return set;
        }

        public void Map(WebApplication app)
        {
            app.MapGet("/avatars", (HttpContext ctx) => _auth.With(ctx, (me, _) =>
            {
                lock (_gate) return Results.Json(new { priceGems = PriceGems, owned = Owned(me.Id).OrderBy(i => i).ToList() });
            }));

            app.MapPost("/avatars/{id}/purchase", (HttpContext ctx, string id) => _auth.With(ctx, (me, _) =>
            {
                if (!id.StartsWith("p_paid_", StringComparison.Ordinal)) return Http.Fail(404, "AVATAR_NOT_FOUND", "no such paid avatar");
                lock (_gate)
                {
                    var owned = Owned(me.Id);
                    if (owned.Contains(id)) return Http.Fail(409, "AVATAR_ALREADY_OWNED", "this avatar is already owned");
                    if (!_wallet.TrySpend(me.Id, true, PriceGems)) return Http.Fail(402, "WALLET_INSUFFICIENT_FUNDS", "not enough gems");
                    owned.Add(id);
                }
                var (coins, gems) = _wallet.Balance(me.Id);
                return Results.Json(new { avatarId = id, coins, gems });
            }));

            // The photo comes as the multipart field "file"; only a subscriber may use one.
            app.MapPost("/users/me/avatar", async (HttpContext ctx) =>
            {
                var form = ctx.Request.HasFormContentType ? await ctx.Request.ReadFormAsync() : null;
                var file = form?.Files["file"];
                byte[] bytes = null;
                if (file != null && file.Length > 0 && file.Length <= MaxPhoto)
                {
                    using var ms = new MemoryStream();
                    await file.CopyToAsync(ms);
                    bytes = ms.ToArray();
                }
                await _auth.With(ctx, (me, _) =>
                {
                    if (!_subscriptions.Active(me.Id)) return Http.Fail(403, "SUBSCRIPTION_REQUIRED", "a photo avatar needs a subscription");
                    if (bytes == null) return Http.Fail(400, "FILE_INVALID", "an image file up to 5 MB is required");
                    var name = Http.NewId() + (Path.GetExtension(file.FileName)?.ToLowerInvariant() ?? "");
                    lock (_gate) _photos[name] = (bytes, string.IsNullOrEmpty(file.ContentType) ? "application/octet-stream" : file.ContentType, me.Id);
                    Console.WriteLine("[avatars] photo " + name + " (" + bytes.Length + " bytes) from " + me.Id);
                    return Results.Json(new { avatarId = "custom:" + name });
                });
            });

            app.MapGet("/files/avatars/{name}", (string name) =>
            {
                lock (_gate)
                    return _photos.TryGetValue(name, out var p) ? Results.Bytes(p.bytes, p.type) : Results.NotFound();
            });

            app.MapPatch("/users/me/privacy", (HttpContext ctx) => _auth.With(ctx, (me, body) =>
            {
                me.AppearOnline = Http.Bool(body, "appearOnline") ?? me.AppearOnline;
                me.MarketingEmails = Http.Bool(body, "marketingEmails") ?? me.MarketingEmails;
                return Results.Json(_users.Describe(me));
            }));
        }
    }
}
