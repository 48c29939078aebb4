/*
 * Holds the store's product records, the static catalog of gem packs and named bundles, and
 * constants shared by the store and the wallet. Products are immutable. When the server sends its
 * product list, Absorb matches each row to a catalog entry by id and builds a replacement from the
 * row, with the old values as fallbacks. It swaps the replacement into the same slot and bumps
 * Version if any compared value changed. Ids, kinds, name keys, transaction keys and the
 * once-per-account flag always come from the built-in entry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Fenverel.Core.Json;
using Fenverel.Core.Loc;

namespace Fenverel.Store
{
    /// <summary>
    /// Immutable description of one purchasable product; its arrays are never null because missing
    /// ones become empty.
    /// </summary>
    public sealed class StoreProduct
    {
        public readonly string Id;
        public readonly ProductKind Kind;
        public readonly string NameKey;
        public readonly string[] NameArgs;    // formatted into the display name
        public readonly string TxTitleKey;    // wallet.tx.* — tokens resolved through Loc
        public readonly string[] TxArgs;
        /// <summary>
        /// Price in SAR minor units, filled from the server's priceSarMinor; the original price and
        /// the discount stay null when absent.
        /// </summary>
        public readonly int ReferenceHalalas;
        public readonly int? ReferenceOriginalHalalas;
        public readonly int? DiscountPercent;
        public readonly int Gems, BonusGems, Coins;
        public readonly string[] ItemIds;
        public readonly StoreBadge Badge;
        public readonly int PriceGems;        // > 0: bought with gems, not SAR
        public readonly bool OncePerAccount;

        public bool PaysInGems => PriceGems > 0;

        public StoreProduct(string id, ProductKind kind, string nameKey, string txTitleKey,
            int priceHalalas, int gems = 0, int bonusGems = 0, int coins = 0,
            string[] nameArgs = null, string[] txArgs = null,
            int? originalPriceHalalas = null, int? discountPercent = null,
            string[] itemIds = null, StoreBadge badge = StoreBadge.None,
            int priceGems = 0, bool oncePerAccount = false)
        {
            PriceGems = priceGems; OncePerAccount = oncePerAccount;
            Id = id; Kind = kind; NameKey = nameKey;
            NameArgs = nameArgs ?? Array.Empty<string>();
            TxTitleKey = txTitleKey;
            TxArgs = txArgs ?? Array.Empty<string>();
            ReferenceHalalas = priceHalalas;
            ReferenceOriginalHalalas = originalPriceHalalas;
            DiscountPercent = discountPercent;
            Gems = gems; BonusGems = bonusGems; Coins = coins;
            ItemIds = itemIds ?? Array.Empty<string>();
            Badge = badge;
        }

        /// <summary>
        /// Base gems plus bonus; PurchasePlan computes the first-charge deposit from this total.
        /// </summary>
        public int TotalGems => Gems + BonusGems;
        /// <summary>
        /// Resolved on every read, so it follows the current language.
        /// </summary>
        public string Name => Loc.Tr(NameKey, NameArgs);
    }

    public static class StoreConfig
    {
        /// <summary>
        /// StoreProfile appends the account owner to this key, giving one saved record per account.
        /// </summary>
        public const string PrefsKey = "store.v1";      // ownership, flags — per account
        public const string LedgerPrefsKey = "wallet.ledger.v1";

        public const int FirstChargeMultiplier = 2;
        public const string FirstChargeItemId = "frame_awwal_alkaram";
        public const float CopiedFeedback = 2f;

        public const string InviteLinkPrefix = "fenverel://invite/";
        public const string SampleInviteCode = "KNKN-7Q4";
        public const int SampleInvitesJoined = 3;

        public const int HistoryPreviewRows = 5;        // wallet tab shows only these
        public const int HistoryCap = 50;               // local append-only log
        public const int ServerHistoryLimit = 20;

        /// <summary>
        /// Purchases are simulated only when the server's plan list says demoPurchases:true.
        /// </summary>
        public static bool DemoPurchases => SubscriptionService.Cached?.DemoPurchases == true;

        public static bool DesktopPlayer => !Fenverel.Core.Platform.DevBuild.Allowed;
    }

    public static class StoreCatalog
    {
        const string GemTx = "wallet.tx.buy_gems";

        public static readonly StoreProduct[] GemPacks =
        {
            Pack("gems_100", 399, 100, "100"),
            Pack("gems_300", 999, 300, "300", 30),
            Pack("gems_650", 1999, 650, "650", 65, StoreBadge.MostBought),
            Pack("gems_1400", 3999, 1400, "1,400", 200),
            Pack("gems_3000", 7999, 3000, "3,000", 500, StoreBadge.BestValue),
            Pack("gems_7000", 17999, 7000, "7,000", 1500),
        };

        /// <summary>
        /// Builds a gem pack with no coins; the same label goes into both the display-name args and
        /// the transaction-title args.
        /// </summary>
        static StoreProduct Pack(string id, int price, int gems, string label, int bonus = 0,
            StoreBadge badge = StoreBadge.None)
            => new StoreProduct(id, ProductKind.GemPack, "store.product.gems", GemTx, price, gems, bonus, 0,
                new[] { label }, new[] { label }, badge: badge);

        public static StoreProduct StarterBundle { get; private set; } = new StoreProduct("bundle_starter",
            ProductKind.Bundle, "store.product.starter", GemTx, 1499, gems: 500, coins: 5000,
            originalPriceHalalas: 2999, discountPercent: 50, oncePerAccount: true);
        public static StoreProduct MajlisBundle { get; private set; } = new StoreProduct("bundle_majlis",
            ProductKind.Bundle, "store.product.majlis", GemTx, 3999, gems: 1000,
            itemIds: new[] { "frame_hilal" }, oncePerAccount: true);
        public static StoreProduct WeeklyGold { get; private set; } = new StoreProduct("gold_weekly",
            ProductKind.GoldPack, "store.product.weekly_gold", "wallet.tx.buy_gold", 1299, coins: 20000);
        public static StoreProduct HilalFrame { get; private set; } = new StoreProduct("frame_hilal",
            ProductKind.Item, "store.frames.frame_hilal", "wallet.tx.frame", 0,
            txArgs: new[] { "store.frames.frame_hilal" }, itemIds: new[] { "frame_hilal" }, priceGems: 900);

        /// <summary>
        /// The first-charge offer is whichever pack occupies the first slot, including after Absorb
        /// replaces it.
        /// </summary>
        public static StoreProduct FirstChargePack => GemPacks[0];

        /// <summary>
        /// Incremented at most once per Absorb call, and only when something changed, so readers
        /// can compare it with a saved value to notice new prices.
        /// </summary>
        public static int Version { get; private set; }

        // Applies server prices and grants; returns true when any number changed.
        public static bool Absorb(List<object> items)
        {
            if (items == null) return false;
            bool changed = false;
            foreach (var item in items)
            {
                var row = JsonRead.Obj(item);
                var id = JsonRead.Str(row, "id", null);
                if (string.IsNullOrEmpty(id)) continue;
                var current = ById(id);
                // Unknown ids are skipped, so the server can change existing products but never
                // add new ones.
                if (current == null) continue;
                var next = FromRow(current, row);
                // Rows that change nothing are skipped, so an identical list leaves Version as it
                // is.
                if (SameNumbers(current, next)) continue;
                changed = true;
                // Every gem pack slot with this id is replaced, and then at most one named bundle.
                for (int i = 0; i < GemPacks.Length; i++)
                    if (GemPacks[i].Id == id) GemPacks[i] = next;
                if (id == StarterBundle.Id) StarterBundle = next;
                else if (id == MajlisBundle.Id) MajlisBundle = next;
                else if (id == WeeklyGold.Id) WeeklyGold = next;
                else if (id == HilalFrame.Id) HilalFrame = next;
            }
            if (changed) Version++;
            return changed;
        }

        static StoreProduct FromRow(StoreProduct p, Dictionary<string, object> row)
        {
            int Num(Dictionary<string, object> m, string key, int fallback)
            {
                // Only JSON numbers (long or double) count; a missing key, a string or a null
                // keeps the fallback.
                if (!m.TryGetValue(key, out var v) || !(v is long || v is double)) return fallback;
                double d = Convert.ToDouble(v, CultureInfo.InvariantCulture);
                // Negative values and NaN fail this test and keep the fallback. Other values round
                // to the nearest integer with halves going to the even side, so 1499.6 becomes
                // 1500 and 12.5 becomes 12.
                if (!(d >= 0)) return fallback;
                return (int)Math.Round(d);
            }

            int? Opt(Dictionary<string, object> m, string key, int? fallback)
            {
                // Unlike Num, a key that is present but not a number clears the value to null, and
                // a negative number becomes 0 rather than the fallback.
                if (!m.ContainsKey(key)) return fallback;
                if (!(m[key] is long) && !(m[key] is double)) return null;
                return Num(m, key, 0);
            }

            string[] Strings(Dictionary<string, object> m, string key, string[] fallback)
            {
                // A present list replaces the old one even when it ends up empty; non-string and
                // empty entries are dropped.
                var list = JsonRead.List(m, key);
                if (list == null) return fallback;
                var result = new List<string>();
                foreach (var o in list)
                    if (o is string s && s.Length > 0) result.Add(s);
                return result.ToArray();
            }

            var meta = JsonRead.Obj(row, "metadata") ?? new Dictionary<string, object>();
            var badgeRaw = JsonRead.Str(row, "badge", null);
            // Known badge names map to their badges. Any other value under "badge", null included,
            // clears the badge; only a row without the key keeps the current one.
            var badge = badgeRaw == "mostBought" ? StoreBadge.MostBought
                : badgeRaw == "bestValue" ? StoreBadge.BestValue
                : row.ContainsKey("badge") ? StoreBadge.None : p.Badge;
            var nameArgs = Strings(meta, "nameArgs", p.NameArgs);

            return new StoreProduct(p.Id, p.Kind, p.NameKey, p.TxTitleKey,
                Num(row, "priceSarMinor", p.ReferenceHalalas),
                Num(row, "grantsGems", p.Gems),
                Num(meta, "bonusGems", meta.Count > 0 || row.ContainsKey("metadata") ? 0 : p.BonusGems),
                Num(row, "grantsCoins", p.Coins),
                nameArgs,
                Strings(meta, "txArgs", p.TxArgs),
                Opt(meta, "originalPriceSarMinor", p.ReferenceOriginalHalalas),
                Opt(meta, "discountPercent", p.DiscountPercent),
                Strings(meta, "grantsItemIds", p.ItemIds),
                badge,
                p.PaysInGems ? Num(row, "priceGems", p.PriceGems) : 0,
                p.OncePerAccount);
        }

        /// <summary>
        /// Compares every value FromRow can change; list fields are compared by their comma-joined
        /// text.
        /// </summary>
        static bool SameNumbers(StoreProduct a, StoreProduct b)
            => a.ReferenceHalalas == b.ReferenceHalalas && a.Gems == b.Gems && a.BonusGems == b.BonusGems
               && a.Coins == b.Coins
               && a.ReferenceOriginalHalalas == b.ReferenceOriginalHalalas
               && a.DiscountPercent == b.DiscountPercent
               && a.Badge == b.Badge && a.PriceGems == b.PriceGems
               && string.Join(",", a.ItemIds) == string.Join(",", b.ItemIds)
               && string.Join(",", a.NameArgs) == string.Join(",", b.NameArgs)
               && string.Join(",", a.TxArgs) == string.Join(",", b.TxArgs);

        /// <summary>
        /// Searches the gem packs first, then the named bundles; null means the id is not in the
        /// catalog.
        /// </summary>
        public static StoreProduct ById(string id)
        {
            foreach (var p in GemPacks) if (p.Id == id) return p;
            if (id == StarterBundle.Id) return StarterBundle;
            if (id == MajlisBundle.Id) return MajlisBundle;
            if (id == WeeklyGold.Id) return WeeklyGold;
            if (id == HilalFrame.Id) return HilalFrame;
            return null;
        }

        /// <summary>
        /// Returns fixed counts for five gem pack ids and 1 for every other id.
        /// </summary>
        public static int StackCount(string id)
        {
            switch (id)
            {
                case "gems_300":
                    return 2;
                case "gems_650":
                case "gems_1400":
                    return 3;
                case "gems_3000":
                case "gems_7000":
                    return 4;
                default:
                    return 1;
            }
        }
    }
}
