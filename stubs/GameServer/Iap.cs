// Stands in for the game's server: in-app purchase receipts (GET /iap/account-token, POST /iap/apple/verify,
// POST /iap/google/verify, GET /iap/owned-once). This server cannot ask Apple or Google about a receipt, so it takes
// none of theirs: a Google purchase token is honoured only in the shape a test gives the purchase stand-in
// (StoreController.TestPayNextPurchase), "standin-paid:<productId>:<at least 16 hex digits>", bound to its product;
// every other token and every Apple transaction is refused. A token grants once; the same token again answers
// alreadyGranted to its account and grantedToOtherAccount to any other.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Fenverel.GameServer
{
    public sealed class Iap : IArea
    {
        public const string ProductPrefix = "com.pelrira.fenverel.", SubPrefix = "sub_", TestTokenPrefix = "standin-paid:";
        static readonly Regex Nonce = new Regex("^[0-9a-f]{16,}$");

        readonly object _gate = new object();
        readonly Dictionary<string, Guid> _tokens = new Dictionary<string, Guid>();
        /// <summary>Purchase token → the account it was granted to.</summary>
        readonly Dictionary<string, string> _redeemed = new Dictionary<string, string>();
        readonly Auth _auth;
        readonly Wallet _wallet;
        readonly Catalog _catalog;
        readonly Subscriptions _subscriptions;

        public Iap(Auth auth, Users users, Wallet wallet, Catalog catalog, Subscriptions subscriptions)
        {
            _auth = auth;
            _wallet = wallet;
            _catalog = catalog;
            _subscriptions = subscriptions;
            users.Deleted += u => { lock (_gate) _tokens.Remove(u.Id); };
        }

        /// <summary>Whether the token is one the purchase stand-in was paid with for this product.</summary>
        static bool Paid(string productId, string token)
        {
            var head = TestTokenPrefix + productId + ":";
            return token != null && token.StartsWith(head, StringComparison.Ordinal) && Nonce.IsMatch(token.Substring(head.Length));
        }

        IResult Grant(User me, string productId, string token)
        {
            var rest = productId.Substring(ProductPrefix.Length);
            var period = rest.StartsWith(SubPrefix, StringComparison.Ordinal) ? rest.Substring(SubPrefix.Length) : null;
            if (period != null ? !Subscriptions.KnownPeriod(period) : Catalog.ById(rest)?.Money != true)
                return Http.Fail(404, "IAP_PRODUCT_UNKNOWN", "no such product");
            lock (_gate)
            {
                if (_redeemed.TryGetValue(token, out var owner))
                {
                    if (owner != me.Id) return Results.Json(new { grantedToOtherAccount = true });
                    var (c, g) = _wallet.Balance(me.Id);
                    return Results.Json(new { grantedToOtherAccount = false, alreadyGranted = true, coins = c, gems = g });
                }
                if (period == null && Catalog.ById(rest).OncePerAccount && _catalog.OwnedOnce(me.Id).Contains(rest))
                    return Http.Fail(409, "CATALOG_ALREADY_OWNED", "bought once already");
                _redeemed[token] = me.Id;
            }
            if (period != null)
            {
                var expires = _subscriptions.Extend(me.Id, period, true);
                var (c, g) = _wallet.Balance(me.Id);
                return Results.Json(new Dictionary<string, object>
                {
                    ["grantedToOtherAccount"] = false, ["alreadyGranted"] = false, ["coins"] = c, ["gems"] = g,
                    ["subscription"] = new Dictionary<string, object> { ["period"] = period, ["expiresAt"] = Http.Iso(expires) },
                });
            }
            var answer = _catalog.GrantProduct(me.Id, rest);
            answer["grantedToOtherAccount"] = false;
            answer["alreadyGranted"] = false;
            return Results.Json(answer);
        }

        public void Map(WebApplication app)
        {
            app.MapGet("/iap/account-token", (HttpContext ctx) => _auth.With(ctx, (me, _) =>
            {
                lock (_gate)
                {
                    if (!_tokens.TryGetValue(me.Id, out var t)) _tokens[me.Id] = t = Guid.NewGuid();
                    return Results.Json(new { token = t.ToString("D") });
                }
            }));

            app.MapPost("/iap/google/verify", (HttpContext ctx) => _auth.With(ctx, (me, body) =>
            {
                var productId = Http.Str(body, "productId");
                var token = Http.Str(body, "purchaseToken");
                if (productId == null || !productId.StartsWith(ProductPrefix, StringComparison.Ordinal) || !Paid(productId, token))
                    return Http.Fail(400, "IAP_RECEIPT_INVALID", "the purchase token was not issued for this product");
                return Grant(me, productId, token);
            }));

            app.MapPost("/iap/apple/verify", (HttpContext ctx) => _auth.With(ctx, (me, _) =>
                Http.Fail(400, "IAP_RECEIPT_INVALID", "App Store transactions cannot be verified here")));

            app.MapGet("/iap/owned-once", (HttpContext ctx) => _auth.With(ctx, (me, _) =>
                Results.Json(new { itemIds = _catalog.OwnedOnce(me.Id) })));
        }
    }
}
