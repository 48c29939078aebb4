// Stands in for the game's server: the seven-day daily reward (GET /progress/daily-reward, POST .../claim).
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Fenverel.GameServer
{
    public sealed class DailyReward : IArea
    {
        const int Days = 7;

        static int Coins(int day) => day == Days ? 1000 : 300;
        static int Gems(int day) => day == Days ? 10 : 0;

        sealed class Streak
        {
            public int? Last;
            public int Count;
        }

        readonly object _gate = new object();
        readonly Dictionary<string, Streak> _streaks = new Dictionary<string, Streak>();
        readonly ServerOptions _options;
        readonly Auth _auth;
        readonly Wallet _wallet;

        public DailyReward(ServerOptions options, Auth auth, Wallet wallet, Users users)
        {
            _options = options;
            _auth = auth;
            _wallet = wallet;
            users.Deleted += u => { lock (_gate) _streaks.Remove(u.Id); };
        }

        /// <summary>Whole days since the epoch on the server's local date.</summary>
        int Today => (int)(_options.UtcNow().ToLocalTime().Date - new DateTime(1970, 1, 1)).TotalDays;

        /// <summary>The card: claimable once a day; the day after the last claim continues the cycle, a missed day restarts it.</summary>
        static Dictionary<string, object> Card(Streak s, int today)
        {
            var canClaim = !s.Last.HasValue || today > s.Last.Value;
            var continues = s.Last.HasValue && today - s.Last.Value == 1;
            var day = !canClaim ? Math.Max(1, s.Count) : continues ? s.Count % Days + 1 : 1;
            return new Dictionary<string, object>
            {
                ["canClaim"] = canClaim, ["day"] = day, ["takenDays"] = canClaim ? day - 1 : day,
                ["amount"] = Coins(day), ["amountGems"] = Gems(day),
                ["days"] = Enumerable.Range(1, Days).Select(d => new { day = d, coins = Coins(d), gems = Gems(d) }).ToList(),
            };
        }

        Streak Of(string userId)
        {
            if (!_streaks.TryGetValue(userId, out var s)) _streaks[userId] = s = new Streak();
            return s;
        }

        public void Map(WebApplication app)
        {
            app.MapGet("/progress/daily-reward", (HttpContext ctx) => _auth.With(ctx, (me, _) =>
            {
                lock (_gate) return Results.Json(Card(Of(me.Id), Today));
            }));

            app.MapPost("/progress/daily-reward/claim", (HttpContext ctx) => _auth.With(ctx, (me, _) =>
            {
                Dictionary<string, object> card;
                lock (_gate)
                {
                    var s = Of(me.Id);
                    var today = Today;
                    var before = Card(s, today);
                    if (!(bool)before["canClaim"]) return Http.Fail(409, "DAILY_REWARD_CLAIMED", "today's reward is already taken");
                    var day = (int)before["day"];
                    s.Last = today;
                    s.Count = day;
                    _wallet.Credit(me.Id, Coins(day), Gems(day));
                    card = Card(s, today);
                }
                var (coins, gems) = _wallet.Balance(me.Id);
                card["coins"] = coins;
                card["gems"] = gems;
                return Results.Json(card);
            }));
        }
    }
}
