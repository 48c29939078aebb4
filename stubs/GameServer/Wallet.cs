// Stands in for the game's server: each account's coins and gems (GET /wallet/me, POST /wallet/spend).
using System.Collections.Generic;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Fenverel.GameServer
{
    public sealed class Wallet : IArea
    {
        /// <summary>What a new account holds: the same purse the client starts a local player with.</summary>
        public const long StartCoins = 12450, StartGems = 320;

        sealed class Purse
        {
            public long Coins = StartCoins, Gems = StartGems;
        }

        readonly object _gate = new object();
        readonly Dictionary<string, Purse> _purses = new Dictionary<string, Purse>();
        readonly Auth _auth;

        public Wallet(Auth auth, Users users)
        {
            _auth = auth;
            users.Deleted += u => { lock (_gate) _purses.Remove(u.Id); };
        }

        Purse Of(string userId)
        {
            if (!_purses.TryGetValue(userId, out var p)) _purses[userId] = p = new Purse();
            return p;
        }

        public (long coins, long gems) Balance(string userId)
        {
            lock (_gate) { var p = Of(userId); return (p.Coins, p.Gems); }
        }

        public void Credit(string userId, long coins, long gems)
        {
            lock (_gate) { var p = Of(userId); p.Coins += coins; p.Gems += gems; }
        }

        /// <summary>Takes the amount when the purse holds it; false leaves the purse as it was.</summary>
        public bool TrySpend(string userId, bool gems, long amount)
        {
            lock (_gate)
            {
                var p = Of(userId);
                if (amount < 0 || (gems ? p.Gems : p.Coins) < amount) return false;
                if (gems) p.Gems -= amount; else p.Coins -= amount;
                return true;
            }
        }

        IResult Answer(string userId)
        {
            var (coins, gems) = Balance(userId);
            return Results.Json(new { coins, gems });
        }

        public void Map(WebApplication app)
        {
            app.MapGet("/wallet/me", (HttpContext ctx) => _auth.With(ctx, (me, _) => Answer(me.Id)));

            app.MapPost("/wallet/spend", (HttpContext ctx) => _auth.With(ctx, (me, body) =>
            {
                var currency = Http.Str(body, "currency");
                var amount = Http.Long(body, "amount");
                if ((currency != "coins" && currency != "gems") || amount == null || amount <= 0)
                    return Http.Fail(400, "SPEND_INVALID", "currency coins|gems and a positive amount are required");
                if (!TrySpend(me.Id, currency == "gems", amount.Value))
                    return Http.Fail(409, "WALLET_INSUFFICIENT_FUNDS", "not enough " + currency);
                return Answer(me.Id);
            }));
        }
    }
}
