// Stands in for the game's server: the store catalogue (products, frames, themes, card backs) and what each account holds
// of it (GET /catalog, /catalog/mine, POST /catalog/{id}/purchase|equip|trial|trial/end|demo-purchase, GET /catalog/invite),
// and the wallet history those purchases write (GET /wallet/history).
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;

namespace Fenverel.GameServer
{
    public sealed class Catalog : IArea
    {
        /// <summary>One row of the catalogue. Money products carry a SAR price and what they grant; the rest a gem
        /// (or coin) price, or per-term gem prices for frames.</summary>
        public sealed class Item
        {
            public string Id, Kind, Game = "fenverel", Collection, NameKey;
            public int PriceGems, PriceCoins, PriceSarMinor, GrantsGems, BonusGems, GrantsCoins;
            public int? OriginalSarMinor, DiscountPercent;
            public string[] GrantsItemIds = new string[0];
            public Dictionary<string, int> TermPrices;
            public bool Trialable, SubscriberOnly, OncePerAccount;
            public string Category, Rarity;
            public bool Money => Kind == "product";
            /// <summary>A look everyone wears without buying it (the default theme and card back).</summary>
            public bool Free => (Kind == "theme" || Kind == "cardBack") && !SubscriberOnly && PriceGems == 0 && PriceCoins == 0;
        }

        public sealed class Holding
        {
            public string ItemId, Kind;
            public DateTime? ExpiresAt;
            public long Paid;
            public readonly HashSet<string> EquippedFor = new HashSet<string>();
        }

        sealed class Offer
        {
            public int Percent;
            public DateTime StartsAt, EndsAt;
        }

        sealed class Account
        {
            public readonly Dictionary<string, Holding> Held = new Dictionary<string, Holding>();
            public readonly HashSet<string> TrialsUsed = new HashSet<string>();
            public string Trial;
            public readonly Dictionary<string, Offer> Offers = new Dictionary<string, Offer>();
            public readonly HashSet<string> OwnedOnce = new HashSet<string>();
            public bool FirstChargeClaimed;
            public readonly List<Dictionary<string, object>> Ledger = new List<Dictionary<string, object>>();
        }

        public const string FirstChargeItemId = "frame_awwal_alkaram";
        public const int FirstChargeMultiplier = 2, RetentionPercent = 10, RetentionHours = 24, LedgerKeep = 200;
        public const int InviteTarget = 5, InvitedCoins = 5000, InvitedGems = 50, InviterGems = 100;
        static readonly Dictionary<string, int> TermDays = new Dictionary<string, int> { ["sevenDays"] = 7, ["thirtyDays"] = 30 };

        public static readonly List<Item> Items = Build();

        static Item Pack(string id, int sar, int gems, int bonus = 0) =>
            new Item { Id = id, Kind = "product", PriceSarMinor = sar, GrantsGems = gems, BonusGems = bonus };

        static Item Frame(string id, string rarity, string category, int? seven, int? thirty, int? permanent)
        {
            var prices = new Dictionary<string, int>();
            if (seven != null) prices["sevenDays"] = seven.Value;
            if (thirty != null) prices["thirtyDays"] = thirty.Value;
            if (permanent != null) prices["permanent"] = permanent.Value;
            return new Item
            {
                Id = id, Kind = "frame", Category = category, Rarity = rarity, TermPrices = prices.Count > 0 ? prices : null,
                PriceGems = permanent ?? 0, NameKey = "store.frames." + (id == "frame_sadu" ? "sadu" : id),
            };
        }

        static Item Theme(string id, int gems, string game = "fenverel", bool trial = false, bool sub = false) =>
            new Item
            {
                Id = id, Kind = "theme", PriceGems = sub ? 0 : gems, Game = game, Trialable = trial, SubscriberOnly = sub,
                NameKey = id == "bait" || id == "kashta" || id == "rabee" || id == "red_sea_deck" ? "themes." + id + "_name" : "sessions2." + id + "_name",
            };

        static Item Back(string id, int gems = 0, int coins = 0, string collection = null, bool sub = false) =>
            new Item
            {
                Id = id, Kind = "cardBack", PriceGems = gems, PriceCoins = coins, Collection = collection, SubscriberOnly = sub,
                NameKey = id == "deck_malaki" ? "themes.deck_malaki_name" : "themes.cb_" + id,
            };

        static List<Item> Build()
        {
            var items = new List<Item>
            {
                Pack("gems_100", 399, 100), Pack("gems_300", 999, 300, 30), Pack("gems_650", 1999, 650, 65),
                Pack("gems_1400", 3999, 1400, 200), Pack("gems_3000", 7999, 3000, 500), Pack("gems_7000", 17999, 7000, 1500),
                new Item { Id = "bundle_starter", Kind = "product", PriceSarMinor = 1499, GrantsGems = 500, GrantsCoins = 5000,
                    OriginalSarMinor = 2999, DiscountPercent = 50, OncePerAccount = true },
                new Item { Id = "bundle_majlis", Kind = "product", PriceSarMinor = 3999, GrantsGems = 1000,
                    GrantsItemIds = new[] { "frame_hilal" }, OncePerAccount = true },
                new Item { Id = "gold_weekly", Kind = "product", PriceSarMinor = 1299, GrantsCoins = 20000 },

                Frame("frame_sadu", "common", "store", 60, 180, 450), Frame("nakhla", "common", "store", 60, 180, 450),
                Frame("finjan", "common", "store", 60, 180, 450), Frame("frame_hilal", "rare", "store", 120, 360, 900),
                Frame("dallah", "rare", "store", 120, 360, 900), Frame("ward_taifi", "rare", "store", 120, 360, 900),
                Frame("falcon", "epic", "store", 250, 750, 1900), Frame("nar_kashta", "epic", "store", 250, 750, 1900),
                Frame("nujum_albarr", "epic", "store", 250, 750, 1900), Frame("arsh_almajlis", "legendary", "store", 500, 1500, 3900),
                Frame("sama_alriyadh", "legendary", "store", 500, 1500, 3900),
                Frame("fanous_ramadan", "seasonal", "season", null, null, 900), Frame("eidiyyah", "seasonal", "season", null, null, 600),
                Frame("arda", "seasonal", "season", null, null, 750), Frame("rafeeq_aldarb", "rare", "duo", null, 600, null),
                Frame(FirstChargeItemId, "rare", "store", null, null, null),

                Theme("bait", 0), Theme("salmani", 0, sub: true), Theme("kashta", 180, trial: true), Theme("rabee", 160, trial: true),
                Theme("mazraa", 220, trial: true), Theme("khuzami", 200, trial: true), Theme("red_sea_deck", 300, trial: true),
                Theme("riyadh_view", 260, trial: true), Theme("bint_default", 0, "bint"), Theme("bint_royal", 0, "bint", sub: true),
                Theme("bint_qimma", 220, "bint"), Theme("bint_waha", 180, "bint"), Theme("bint_najdi", 160, "bint"),

                Back("classic"), Back("neon", 120), Back("rimal", coins: 4000), Back("sadu", 90), Back("zumurrud", 90),
                Back("lail_riyadh", 60), Back("deck_malaki", 600), Back("alula", 180), Back("hail", 150), Back("jeddah", 180),
                Back("riyadh", 180), Back("red_sea", 150), Back("ruya", 150), Back("khuzama", coins: 5000), Back("ahsa", 150),
                Back("asir", 150), Back("sub_ebony_gold", sub: true), Back("sub_pearl", sub: true),
            };
            foreach (var club in new[]
            {
                "club_zaeem", "club_alaalami", "club_alameed", "club_alraqi", "club_allaith", "club_faris_dahna", "club_sukkari",
                "club_namouthaji", "club_burtuqali", "club_aldana", "club_wusta", "club_fakhr_rass", "club_faris_sharqiya",
                "club_alsumood", "club_annabi_sudair", "club_zaeem_janoub", "club_suqoor_shamal", "club_alawja",
            })
                items.Add(Back(club, 150, collection: "clubs"));
            return items;
        }

        public static Item ById(string id) => Items.FirstOrDefault(i => i.Id == id);

        readonly object _gate = new object();
        readonly Dictionary<string, Account> _accounts = new Dictionary<string, Account>();
        readonly ServerOptions _options;
        readonly Auth _auth;
        readonly Users _users;
        readonly Wallet _wallet;
        bool _demo;

        /// <summary>Whether the account is a subscriber now (the Subscriptions area sets it).</summary>
        public Func<string, bool> Subscribed = _ => false;

        public Catalog(ServerOptions options, Auth auth, Users users, Wallet wallet)
        {
            _options = options;
            _auth = auth;
            _users = users;
            _wallet = wallet;
            users.Deleted += u => { lock (_gate) _accounts.Remove(u.Id); };
        }

        /// <summary>Whether purchases may skip the platform store (config <c>Store:DemoPurchases</c>, off by default).</summary>
        public bool DemoPurchases => _demo;

        DateTime Now => _options.UtcNow();

        Account Of(string userId)
        {
            if (!_accounts.TryGetValue(userId, out var a)) _accounts[userId] = a = new Account();
            return a;
        }

        // ------------------------------------------------------------------ ledger

        /// <summary>Writes one history row (newest first) for a wallet movement an area made.</summary>
        public void Record(string userId, string kind, bool gems, long amount, string titleKey, params string[] args)
        {
            if (amount == 0) return;
            lock (_gate)
            {
                var ledger = Of(userId).Ledger;
                ledger.Insert(0, new Dictionary<string, object>
                {
                    ["kind"] = kind, ["currency"] = gems ? "gems" : "coins", ["amount"] = amount, ["titleKey"] = titleKey,
                    ["args"] = args.ToList(), ["createdAt"] = Http.Iso(Now),
                });
                if (ledger.Count > LedgerKeep) ledger.RemoveAt(ledger.Count - 1);
            }
        }

        // ------------------------------------------------------------------ holdings

        bool Active(Holding h) => h != null && (h.ExpiresAt == null || h.ExpiresAt > Now);

        public bool Owns(string userId, string itemId)
        {
            lock (_gate) return Of(userId).Held.TryGetValue(itemId, out var h) && Active(h);
        }

        public HashSet<string> OwnedOnce(string userId)
        {
            lock (_gate) return new HashSet<string>(Of(userId).OwnedOnce);
        }

        void GrantItem(Account a, string itemId)
        {
            var item = ById(itemId);
            if (!a.Held.TryGetValue(itemId, out var h)) a.Held[itemId] = h = new Holding { ItemId = itemId, Kind = item?.Kind ?? "frame" };
            h.ExpiresAt = null;
        }

        /// <summary>What a money product grants once paid (by the platform store or the demo): its gems (doubled on the
        /// first gem pack), coins and items, with the history rows. Null when the id is no money product.</summary>
        public Dictionary<string, object> GrantProduct(string userId, string productId)
        {
            var p = ById(productId);
            if (p == null || !p.Money) return null;
            bool firstCharge;
            var granted = new List<string>(p.GrantsItemIds);
            lock (_gate)
            {
                var a = Of(userId);
                firstCharge = p.GrantsGems > 0 && p.GrantsCoins == 0 && p.GrantsItemIds.Length == 0 && !a.FirstChargeClaimed;
                if (firstCharge)
                {
                    a.FirstChargeClaimed = true;
                    granted.Add(FirstChargeItemId);
                }
                foreach (var id in granted) GrantItem(a, id);
                if (p.OncePerAccount) a.OwnedOnce.Add(p.Id);
            }
            long total = p.GrantsGems + p.BonusGems;
            long extra = firstCharge ? total * (FirstChargeMultiplier - 1) : 0;
            _wallet.Credit(userId, p.GrantsCoins, total + extra);
            Record(userId, "purchase", true, p.GrantsGems, "wallet.tx.buy_gems");
            Record(userId, "purchase", true, p.BonusGems, "wallet.tx.pack_bonus");
            Record(userId, "purchase", true, extra, "wallet.tx.first_charge");
            Record(userId, "purchase", false, p.GrantsCoins, "wallet.tx.buy_gold");
            var (coins, gems) = _wallet.Balance(userId);
            return new Dictionary<string, object>
            {
                ["coins"] = coins, ["gems"] = gems, ["grantedItemIds"] = granted, ["firstChargeApplied"] = firstCharge,
            };
        }

        // ------------------------------------------------------------------ rows

        /// <summary>The offer running for this account on an item, or null.</summary>
        Offer OfferOn(Account a, string itemId) => a.Offers.TryGetValue(itemId, out var o) && o.EndsAt > Now ? o : null;

        static int Discounted(int price, int percent) => price - price * percent / 100;

        Dictionary<string, object> Row(Account a, Item i)
        {
            var meta = new Dictionary<string, object>();
            var row = new Dictionary<string, object> { ["id"] = i.Id, ["kind"] = i.Kind, ["metadata"] = meta };
            switch (i.Kind)
            {
                case "product":
                    row["priceSarMinor"] = i.PriceSarMinor;
                    row["grantsGems"] = i.GrantsGems;
                    row["grantsCoins"] = i.GrantsCoins;
                    meta["bonusGems"] = i.BonusGems;
                    if (i.OriginalSarMinor != null) meta["originalPriceSarMinor"] = i.OriginalSarMinor;
                    if (i.DiscountPercent != null) meta["discountPercent"] = i.DiscountPercent;
                    if (i.GrantsItemIds.Length > 0) meta["grantsItemIds"] = i.GrantsItemIds;
                    break;
                case "frame":
                    row["priceGems"] = i.PriceGems;
                    if (i.TermPrices != null) meta["termPricesGems"] = i.TermPrices;
                    meta["nameKey"] = i.NameKey;
                    meta["category"] = i.Category;
                    meta["rarity"] = i.Rarity;
                    break;
                case "theme":
                    row["priceGems"] = i.PriceGems;
                    row["subscriberOnly"] = i.SubscriberOnly;
                    meta["trialable"] = i.Trialable;
                    meta["game"] = i.Game;
                    meta["subscriberOnly"] = i.SubscriberOnly;
                    break;
                default:
                    row["priceGems"] = i.PriceGems;
                    row["priceCoins"] = i.PriceCoins;
                    row["subscriberOnly"] = i.SubscriberOnly;
                    if (i.Collection != null) meta["collection"] = i.Collection;
                    break;
            }
            var offer = OfferOn(a, i.Id);
            if (offer != null)
            {
                row["discountPercent"] = offer.Percent;
                row["discountEndsAt"] = Http.Iso(offer.EndsAt);
                row["effectivePriceGems"] = Discounted(i.PriceGems, offer.Percent);
            }
            return row;
        }

        Dictionary<string, object> MineRow(Holding h) => new Dictionary<string, object>
        {
            ["itemId"] = h.ItemId, ["kind"] = h.Kind, ["isOwned"] = true,
            ["expiresAt"] = h.ExpiresAt == null ? null : Http.Iso(h.ExpiresAt.Value),
            ["upgradePriceGems"] = h.Kind == "frame" && h.ExpiresAt != null ? UpgradePrice(h) : null,
            ["isEquipped"] = h.EquippedFor.Count > 0, ["equippedFor"] = h.EquippedFor.ToList(),
        };

        static int? UpgradePrice(Holding h)
        {
            var i = ById(h.ItemId);
            return i?.TermPrices != null && i.TermPrices.TryGetValue("permanent", out var p) ? (int)Math.Max(0, p - h.Paid) : null;
        }

        // ------------------------------------------------------------------ purchase

        /// <summary>Charges a gem or coin price and writes its row; false when the purse is short.</summary>
        bool Charge(string userId, bool gems, long price, string kind, string titleKey, params string[] args)
        {
            if (price > 0 && !_wallet.TrySpend(userId, gems, price)) return false;
            Record(userId, kind, gems, -price, titleKey, args);
            return true;
        }

        IResult Bought(string userId, Holding h, long amount)
        {
            var (coins, gems) = _wallet.Balance(userId);
            Dictionary<string, object> item;
            lock (_gate) item = MineRow(h);
            return Results.Json(new Dictionary<string, object> { ["item"] = item, ["amount"] = amount, ["coins"] = coins, ["gems"] = gems });
        }

        IResult BuyFrame(User me, Item i, string term)
        {
            if (i.TermPrices == null) return Http.Fail(409, "CATALOG_NOT_PURCHASABLE", "this frame is earned, not sold");
            term ??= "permanent";
            if (!i.TermPrices.TryGetValue(term, out var listed)) return Http.Fail(409, "CATALOG_TERM_UNAVAILABLE", "no such term for this frame");
            Holding h;
            long price;
            lock (_gate)
            {
                var a = Of(me.Id);
                a.Held.TryGetValue(i.Id, out h);
                if (Active(h) && h.ExpiresAt == null) return Http.Fail(409, "CATALOG_ALREADY_OWNED", "the frame is already permanent");
                // Making a held frame permanent credits what its terms already paid.
                price = term == "permanent" && Active(h) ? Math.Max(0, listed - h.Paid) : listed;
            }
            if (!Charge(me.Id, true, price, "purchase", term == "permanent" && Active(h) ? "wallet.tx.frame_permanent"
                    : Active(h) ? "wallet.tx.frame_extend" : "wallet.tx.frame", i.NameKey))
                return Http.Fail(409, "WALLET_INSUFFICIENT_FUNDS", "not enough gems");
            lock (_gate)
            {
                var a = Of(me.Id);
                if (!Active(h))
                {
                    a.Held[i.Id] = h = new Holding { ItemId = i.Id, Kind = "frame" };
                    h.ExpiresAt = Now;
                }
                h.Paid += price;
                // A timed term runs on from the current expiry; permanent has none.
                h.ExpiresAt = TermDays.TryGetValue(term, out var days) ? h.ExpiresAt.Value.AddDays(days) : null;
            }
            return Bought(me.Id, h, price);
        }

        IResult BuyLook(User me, Item i)
        {
            if (i.SubscriberOnly) return Http.Fail(409, "CATALOG_NOT_PURCHASABLE", "worn with a subscription, not sold");
            bool coins = i.PriceCoins > 0;
            long price;
            lock (_gate)
            {
                var a = Of(me.Id);
                if (Active(a.Held.GetValueOrDefault(i.Id))) return Http.Fail(409, "CATALOG_ALREADY_OWNED", "already owned");
                var offer = OfferOn(a, i.Id);
                price = coins ? i.PriceCoins : offer != null ? Discounted(i.PriceGems, offer.Percent) : i.PriceGems;
            }
            if (!Charge(me.Id, !coins, price, "theme", "themes.tx_buy", i.NameKey))
                return Http.Fail(409, "WALLET_INSUFFICIENT_FUNDS", "not enough " + (coins ? "coins" : "gems"));
            Holding h;
            lock (_gate)
            {
                var a = Of(me.Id);
                GrantItem(a, i.Id);
                a.Offers.Remove(i.Id);
                h = a.Held[i.Id];
            }
            return Bought(me.Id, h, price);
        }

        // ------------------------------------------------------------------ paths

        public void Map(WebApplication app)
        {
            _demo = app.Configuration.GetValue("Store:DemoPurchases", false);

            app.MapGet("/catalog", (HttpContext ctx) => _auth.With(ctx, (me, _) =>
            {
                lock (_gate)
                {
                    var a = Of(me.Id);
                    return Results.Json(new { items = Items.Select(i => Row(a, i)).ToList() });
                }
            }));

            app.MapGet("/catalog/mine", (HttpContext ctx) => _auth.With(ctx, (me, _) =>
            {
                lock (_gate)
                {
                    var held = Of(me.Id).Held.Values.Where(Active).Select(MineRow).ToList();
                    return Results.Json(new { items = held });
                }
            }));

            app.MapPost("/catalog/{id}/purchase", (HttpContext ctx, string id) => _auth.With(ctx, (me, body) =>
            {
                var i = ById(id);
                if (i == null) return Http.Fail(404, "CATALOG_ITEM_NOT_FOUND", "no such item");
                if (i.Money) return Http.Fail(409, "CATALOG_NOT_PURCHASABLE", "bought through the platform store");
                return i.Kind == "frame" ? BuyFrame(me, i, Http.Str(body, "term")) : BuyLook(me, i);
            }));

            app.MapPost("/catalog/{id}/equip", (HttpContext ctx, string id) => _auth.With(ctx, (me, body) =>
            {
                var i = ById(id);
                if (i == null || i.Money) return Http.Fail(404, "CATALOG_ITEM_NOT_FOUND", "no such item");
                var game = i.Kind == "frame" ? "profile" : Http.Str(body, "game") ?? "fenverel";
                lock (_gate)
                {
                    var a = Of(me.Id);
                    a.Held.TryGetValue(i.Id, out var h);
                    bool wearable = Active(h) || i.Free || (i.SubscriberOnly && Subscribed(me.Id));
                    if (!wearable) return Http.Fail(403, "CATALOG_NOT_OWNED", "own the item first");
                    if (h == null) a.Held[i.Id] = h = new Holding { ItemId = i.Id, Kind = i.Kind };
                    // One item of a kind is worn per game.
                    foreach (var other in a.Held.Values.Where(o => o.Kind == i.Kind)) other.EquippedFor.Remove(game);
                    h.EquippedFor.Add(game);
                    if (i.Kind == "frame") me.AvatarFrame = i.Id;
                    return Results.Json(MineRow(h));
                }
            }));

            app.MapPost("/catalog/{id}/trial", (HttpContext ctx, string id) => _auth.With(ctx, (me, _) =>
            {
                var i = ById(id);
                if (i == null || i.Kind != "theme") return Http.Fail(404, "CATALOG_ITEM_NOT_FOUND", "no such theme");
                if (!i.Trialable) return Http.Fail(409, "CATALOG_NOT_TRIALABLE", "this theme has no trial");
                lock (_gate)
                {
                    var a = Of(me.Id);
                    if (Active(a.Held.GetValueOrDefault(i.Id))) return Http.Fail(409, "CATALOG_ALREADY_OWNED", "already owned");
                    if (a.TrialsUsed.Contains(i.Id)) return Http.Fail(409, "CATALOG_TRIAL_USED", "the trial was used");
                    a.TrialsUsed.Add(i.Id);
                    a.Trial = i.Id;
                }
                return Results.Json(new { itemId = i.Id, rounds = 1 });
            }));

            app.MapPost("/catalog/{id}/trial/end", (HttpContext ctx, string id) => _auth.With(ctx, (me, _) =>
            {
                lock (_gate)
                {
                    var a = Of(me.Id);
                    if (a.Trial != id) return Http.Fail(409, "CATALOG_NO_TRIAL", "no trial of this theme is running");
                    a.Trial = null;
                    // The trial's end opens a day at a tenth off.
                    var offer = new Offer { Percent = RetentionPercent, StartsAt = Now, EndsAt = Now.AddHours(RetentionHours) };
                    a.Offers[id] = offer;
                    return Results.Json(new { itemId = id, discountPercent = offer.Percent, discountEndsAt = Http.Iso(offer.EndsAt) });
                }
            }));

            app.MapPost("/catalog/{id}/demo-purchase", (HttpContext ctx, string id) => _auth.With(ctx, (me, _) =>
            {
                if (!_demo) return Http.Fail(403, "CATALOG_DEMO_DISABLED", "purchases go through the platform store");
                var p = ById(id);
                if (p == null || !p.Money) return Http.Fail(404, "CATALOG_ITEM_NOT_FOUND", "no such product");
                lock (_gate)
                    if (p.OncePerAccount && Of(me.Id).OwnedOnce.Contains(p.Id))
                        return Http.Fail(409, "CATALOG_ALREADY_OWNED", "bought once already");
                return Results.Json(GrantProduct(me.Id, p.Id));
            }));

            app.MapGet("/catalog/invite", (HttpContext ctx) => _auth.With(ctx, (me, _) =>
            {
                var code = "KK-" + me.PublicId;
                return Results.Json(new
                {
                    code, link = "fenverel://invite/" + code, joined = 0, target = InviteTarget,
                    invitedCoins = InvitedCoins, invitedGems = InvitedGems, inviterGems = InviterGems,
                });
            }));

            app.MapGet("/live-ops/active", (HttpContext ctx) => _auth.With(ctx, (me, _) =>
            {
                lock (_gate)
                {
                    var offers = Of(me.Id).Offers.Where(o => o.Value.EndsAt > Now).Select(o => new Dictionary<string, object>
                    {
                        ["id"] = "retention_" + o.Key, ["kind"] = "retention", ["itemId"] = o.Key,
                        ["discountPercent"] = o.Value.Percent, ["startsAt"] = Http.Iso(o.Value.StartsAt),
                        ["endsAt"] = Http.Iso(o.Value.EndsAt), ["titleAr"] = "",
                    }).ToList();
                    return Results.Json(new { offers, events = new List<object>() });
                }
            }));

            app.MapGet("/wallet/history", (HttpContext ctx, int? limit) => _auth.With(ctx, (me, _) =>
            {
                lock (_gate) return Results.Json(Of(me.Id).Ledger.Take(Math.Clamp(limit ?? 20, 1, 100)).ToList());
            }));
        }
    }
}
