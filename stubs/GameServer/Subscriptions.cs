// Stands in for the game's server: the subscription plans and each account's status on the server's clock
// (GET /subscriptions/plans, /subscriptions/me, POST /subscriptions/{plan}/demo-purchase), the subscriber's daily gems
// and periodic coin reward, and the saved rule presets (/subscriptions/presets).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Fenverel.GameServer
{
    public sealed class Subscriptions : IArea
    {
        sealed class Plan
        {
            public string Id, Period;
            public int Days;
            public decimal PriceSar;
        }

        static readonly Plan[] Plans =
        {
            new Plan { Id = "plan_week", Period = "week", Days = 7, PriceSar = 9.99m },
            new Plan { Id = "plan_month", Period = "month", Days = 30, PriceSar = 29.99m },
            new Plan { Id = "plan_year", Period = "year", Days = 365, PriceSar = 251.55m },
        };

        public const int DailyGems = 20, RewardCoins = 1500, RewardDays = 7, MaxPresets = 10, PresetNameMax = 30;
        static readonly string[] PresetKinds = { "room", "tournament", "bint_rules" };

        sealed class Status
        {
            public string Period;
            public DateTime? ExpiresAt;
            public bool Sandbox;
            public DateTime? GemsClaimedOn, RewardAt;
            public readonly List<Dictionary<string, object>> Presets = new List<Dictionary<string, object>>();
        }

        readonly object _gate = new object();
        readonly Dictionary<string, Status> _status = new Dictionary<string, Status>();
        readonly ServerOptions _options;
        readonly Auth _auth;
        readonly Wallet _wallet;
        readonly Catalog _catalog;

        public Subscriptions(ServerOptions options, Auth auth, Users users, Wallet wallet, Catalog catalog)
        {
            _options = options;
            _auth = auth;
            _wallet = wallet;
            _catalog = catalog;
            catalog.Subscribed = Active;
            users.Deleted += u => { lock (_gate) _status.Remove(u.Id); };
            // Other areas read the marks off the profile (gifts, chat, friends).
            users.Describing += (u, map) =>
            {
                var active = Active(u.Id);
                map["vip"] = active;
                map["subscriber"] = active;
            };
        }

        DateTime Now => _options.UtcNow();

        Status Of(string userId)
        {
            if (!_status.TryGetValue(userId, out var s)) _status[userId] = s = new Status();
            return s;
        }

        /// <summary>Whether the account's subscription runs now, by the server's clock.</summary>
        public bool Active(string userId)
        {
            lock (_gate) return _status.TryGetValue(userId, out var s) && s.ExpiresAt > Now;
        }

        /// <summary>Adds a period to the subscription (from its expiry while it runs, else from now); answers the new expiry.</summary>
        public DateTime Extend(string userId, string period, bool sandbox)
        {
            var plan = Plans.First(p => p.Period == period);
            lock (_gate)
            {
                var s = Of(userId);
                var from = s.ExpiresAt > Now ? s.ExpiresAt.Value : Now;
                s.ExpiresAt = from.AddDays(plan.Days);
                s.Period = period;
                s.Sandbox = sandbox;
                return s.ExpiresAt.Value;
            }
        }

        /// <summary>When the account's last subscription ran out, while none runs now; else null.</summary>
        public DateTime? LapsedAt(string userId)
        {
            lock (_gate) return _status.TryGetValue(userId, out var s) && s.ExpiresAt <= Now ? s.ExpiresAt : null;
        }

        public static bool KnownPeriod(string period) => Plans.Any(p => p.Period == period);

        Dictionary<string, object> Describe(string userId)
        {
            lock (_gate)
            {
                var s = Of(userId);
                bool active = s.ExpiresAt > Now;
                return new Dictionary<string, object>
                {
                    ["active"] = active, ["period"] = s.Period,
                    ["expiresAt"] = active ? Http.Iso(s.ExpiresAt.Value) : null,
                    ["lastExpiredAt"] = !active && s.ExpiresAt != null ? Http.Iso(s.ExpiresAt.Value) : null,
                    // Nothing renews here: neither the demo nor the stand-in store bills again.
                    ["autoRenew"] = false, ["sandbox"] = active && s.Sandbox, ["serverNow"] = Http.Iso(Now),
                };
            }
        }

        IResult NotSubscribed() => Http.Fail(403, "SUBSCRIPTION_REQUIRED", "for subscribers");

        Dictionary<string, object> Gems(Status s)
        {
            var today = Now.Date;
            bool can = s.GemsClaimedOn != today;
            return new Dictionary<string, object>
            {
                ["canClaim"] = can, ["gems"] = DailyGems, ["nextAt"] = can ? null : Http.Iso(today.AddDays(1)),
            };
        }

        Dictionary<string, object> Reward(Status s)
        {
            bool subscriber = s.ExpiresAt > Now;
            bool due = s.RewardAt == null || s.RewardAt.Value.AddDays(RewardDays) <= Now;
            return new Dictionary<string, object>
            {
                ["subscriber"] = subscriber, ["canClaim"] = subscriber && due, ["coins"] = RewardCoins, ["periodDays"] = RewardDays,
                ["nextAt"] = due ? null : Http.Iso(s.RewardAt.Value.AddDays(RewardDays)),
            };
        }

        public void Map(WebApplication app)
        {
            app.MapGet("/subscriptions/plans", (HttpContext ctx) => _auth.With(ctx, (me, _) => Results.Json(new
            {
                demoPurchases = _catalog.DemoPurchases,
                plans = Plans.Select(p => new { id = p.Id, period = p.Period, durationDays = p.Days, priceSar = p.PriceSar }).ToList(),
            })));

            app.MapGet("/subscriptions/me", (HttpContext ctx) => _auth.With(ctx, (me, _) => Results.Json(Describe(me.Id))));

            app.MapPost("/subscriptions/{planId}/demo-purchase", (HttpContext ctx, string planId) => _auth.With(ctx, (me, _) =>
            {
                if (!_catalog.DemoPurchases) return Http.Fail(503, "SUBSCRIPTION_DEMO_DISABLED", "subscriptions go through the platform store");
                var plan = Plans.FirstOrDefault(p => p.Id == planId);
                if (plan == null) return Http.Fail(404, "SUBSCRIPTION_PLAN_NOT_FOUND", "no such plan");
                Extend(me.Id, plan.Period, true);
                return Results.Json(Describe(me.Id));
            }));

            app.MapGet("/subscriptions/daily-gems", (HttpContext ctx) => _auth.With(ctx, (me, _) =>
            {
                if (!Active(me.Id)) return NotSubscribed();
                lock (_gate) return Results.Json(Gems(Of(me.Id)));
            }));

            app.MapPost("/subscriptions/daily-gems/claim", (HttpContext ctx) => _auth.With(ctx, (me, _) =>
            {
                if (!Active(me.Id)) return NotSubscribed();
                Dictionary<string, object> answer;
                lock (_gate)
                {
                    var s = Of(me.Id);
                    if (s.GemsClaimedOn == Now.Date) return Http.Fail(409, "DAILY_GEMS_CLAIMED", "today's gems are taken");
                    s.GemsClaimedOn = Now.Date;
                    answer = Gems(s);
                }
                _wallet.Credit(me.Id, 0, DailyGems);
                _catalog.Record(me.Id, "dailyReward", true, DailyGems, "wallet.earn.daily");
                answer["balanceGems"] = _wallet.Balance(me.Id).gems;
                return Results.Json(answer);
            }));

            app.MapGet("/subscriptions/reward", (HttpContext ctx) => _auth.With(ctx, (me, _) =>
            {
                lock (_gate) return Results.Json(Reward(Of(me.Id)));
            }));

            app.MapPost("/subscriptions/reward/claim", (HttpContext ctx) => _auth.With(ctx, (me, _) =>
            {
                if (!Active(me.Id)) return NotSubscribed();
                Dictionary<string, object> answer;
                lock (_gate)
                {
                    var s = Of(me.Id);
                    if (!(bool)Reward(s)["canClaim"]) return Http.Fail(409, "REWARD_NOT_DUE", "the next reward is not due yet");
                    s.RewardAt = Now;
                    answer = Reward(s);
                }
                _wallet.Credit(me.Id, RewardCoins, 0);
                _catalog.Record(me.Id, "other", false, RewardCoins, "subscriptions.reward.note_claimed");
                var (coins, gems) = _wallet.Balance(me.Id);
                answer["balanceCoins"] = coins;
                answer["balanceGems"] = gems;
                return Results.Json(answer);
            }));

            app.MapGet("/subscriptions/presets", (HttpContext ctx, string kind) => _auth.With(ctx, (me, _) =>
            {
                if (!PresetKinds.Contains(kind)) return Http.Fail(400, "PRESET_KIND_INVALID", "kind room|tournament|bint_rules");
                lock (_gate)
                    return Results.Json(new
                    {
                        canSave = Of(me.Id).ExpiresAt > Now, maxPerKind = MaxPresets,
                        presets = Of(me.Id).Presets.Where(p => (string)p["kind"] == kind).ToList(),
                    });
            }));

            app.MapPost("/subscriptions/presets", (HttpContext ctx) => _auth.With(ctx, (me, body) =>
            {
                var kind = Http.Str(body, "kind");
                var name = Http.Str(body, "name")?.Trim();
                if (!PresetKinds.Contains(kind) || string.IsNullOrEmpty(name) || name.Length > PresetNameMax || !(body["settings"] is JsonObject settings))
                    return Http.Fail(400, "PRESET_INVALID", "kind, a name of 1 to 30 characters and settings are required");
                if (!Active(me.Id)) return NotSubscribed();
                lock (_gate)
                {
                    var list = Of(me.Id).Presets;
                    if (list.Count(p => (string)p["kind"] == kind) >= MaxPresets) return Http.Fail(409, "PRESET_LIMIT", "the presets are full");
                    var preset = new Dictionary<string, object> { ["id"] = "pr_" + Http.NewId(), ["name"] = name, ["kind"] = kind, ["settings"] = settings };
                    list.Add(preset);
                    return Results.Json(preset);
                }
            }));

            app.MapDelete("/subscriptions/presets/{id}", (HttpContext ctx, string id) => _auth.With(ctx, (me, _) =>
            {
                lock (_gate)
                    return Of(me.Id).Presets.RemoveAll(p => (string)p["id"] == id) > 0
                        ? Results.Json(new { deleted = true })
                        : Http.Fail(404, "PRESET_NOT_FOUND", "no such preset");
            }));
        }
    }
}
