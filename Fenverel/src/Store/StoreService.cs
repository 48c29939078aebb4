/*
 * Routes a catalog purchase to one of four paths and reports a PurchaseOutcome instead of
 * throwing. Gem-priced products go straight to BuyWithGems. Everything else must pass the
 * once-per-account check and the dev-build gate. It then goes to the platform store unless the
 * server says demoPurchases, to its demo purchase when signed in, else to local credits. The server
 * paths mirror returned balances, grant items into StoreProfile and start refreshes of the wallet
 * and history, while Invite caches the last good invite summary that InviteRewards reads.
 */
using System;
using System.Collections.Generic;
using Fenverel.Core.Json;
using Fenverel.Core.Net;
using Fenverel.Core.Platform;
using Fenverel.Shell.Data;
using UnityEngine;

namespace Fenverel.Store
{
    /// <summary>Spends coin/gem costs and grants the resulting inventory rows.
    ///
    /// Signed in, the demo buy is one server call: the server charges, grants, and says what
    /// happened. Signed out, the local path is kept, and it is refused outside a dev build.</summary>
    public static class StoreService
    {
        /// <summary>
        /// Replaced only by a successful Invite call; otherwise kept for the session.
        /// </summary>
        static InviteSummary _invite;

        /// <summary>The invite figures this session already fetched. Null until
        /// <see cref="Invite"/> has answered.</summary>
        public static InviteSummary CachedInvite => _invite;

        /// <summary>The server's error key when the demo purchase is turned off.</summary>
        public const string DemoDisabled = "CATALOG_DEMO_DISABLED";

        public static async Awaitable<PurchaseOutcome> Buy(StoreProduct product)
        {
            // One plan, computed before anything is charged, for both paths.
            PurchasePlan plan;

            // Gem purchases leave before the once-per-account and dev-build gates, so neither
            // applies to them.
            if (product.PaysInGems)
                return await BuyWithGems(product);

            // A once-per-account offer is refused before the debit, so a second tap spends nothing.
            if (OwnedOnce.Owns(product)) return PurchaseOutcome.AlreadyOwned;

            // Outside a dev build every non-gem purchase stops here, the platform store path
            // included.
            if (!DevBuild.Allowed) return PurchaseOutcome.DesktopOnly;

            // Only a server that says demoPurchases lets a purchase skip the platform store.
            if (SubscriptionService.Cached == null) await SubscriptionService.Load();
            if (!StoreConfig.DemoPurchases) return await BuyInStore(product);

            // The plan is computed only once the demo or local path is certain, and before either
            // charges anything.
            plan = PurchasePlan.For(product);

            if (Session.SignedInRemote)
            {
                var result = await Api.Post($"/catalog/{product.Id}/demo-purchase");
                if (!result.Ok || result.Map == null)
                {
                    // A network failure is told apart from a refusal: the demo-disabled key
                    // becomes DemoDisabled and any other error Unavailable.
                    if (result.IsNetwork) return PurchaseOutcome.Offline;
                    return result.Key == DemoDisabled
                        ? PurchaseOutcome.DemoDisabled : PurchaseOutcome.Unavailable;
                }

                // The server's balances are already final; mirror without pushing them back.
                var map = result.Map;
                // Balances are mirrored only when both are present, so a partial answer leaves the
                // local wallet as it was.
                if (map.ContainsKey("coins") && map.ContainsKey("gems"))
                    WalletStore.Absorb(JsonRead.Long(map, "coins"), JsonRead.Long(map, "gems"));

                // The product's own items plus whatever else the server reports as granted.
                var granted = new List<string>(product.ItemIds);
                var g = JsonRead.List(map, "grantedItemIds");
                // Non-string entries and ids already in the list are skipped, so each item is
                // granted once.
                if (g != null) foreach (var o in g)
                    if (o is string s && !granted.Contains(s)) granted.Add(s);

                StoreProfile.Grant(granted);

                // Either the server's flag or the plan's own is enough to mark the first charge as
                // claimed.
                if (JsonRead.Bool(map, "firstChargeApplied") || plan.FirstChargeApplied)
                    StoreProfile.MarkFirstChargeClaimed();
                if (product.OncePerAccount) OwnedOnce.MarkOwned(product.Id);

                // Re-pull anyway: the response is the purchase, the wallet and the history follow.
                WalletStore.Refresh();
                // Neither this nor the wallet refresh above is awaited, so Done returns before
                // they finish.
                WalletLedger.Refresh();

                return PurchaseOutcome.Done;
            }

            // Each credit goes through the ledger, which records what it bought and moves the
            // offline balance.
            foreach (var c in plan.Credits)
                WalletLedger.CreditOffline(c.Currency, c.Amount, WalletTxKind.Purchase, c.TitleKey, c.Args);
            StoreProfile.Grant(plan.ItemIds);
            if (plan.FirstChargeApplied) StoreProfile.MarkFirstChargeClaimed();
            if (product.OncePerAccount) OwnedOnce.MarkOwned(product.Id);

            return PurchaseOutcome.Done;
        }

        /// <summary>A real charge through the platform store. The product becomes a platform id and
        /// the platform's outcome is mapped to a purchase outcome.</summary>
        static async Awaitable<PurchaseOutcome> BuyInStore(StoreProduct product)
        {
            // A platform charge needs a server account, checked before anything else.
            if (!Session.SignedInRemote) return PurchaseOutcome.SignInRequired;

            // Before the charge, ask whether a once-per-account offer is already owned; when that
            // cannot be checked, the purchase stops.
            if (product.OncePerAccount)
            {
                // A failed ownership refresh ends the purchase before the platform is asked to
                // charge.
                if (!await OwnedOnce.Refresh()) return PurchaseOutcome.Unreachable;
                if (OwnedOnce.Owns(product)) return PurchaseOutcome.AlreadyOwned;
            }
            var result = await Iap.Buy(IapProducts.ForCatalog(product.Id));
            switch (result.Outcome)
            {
                case IapOutcome.Granted:        return PurchaseOutcome.Done;
                case IapOutcome.Cancelled:      return PurchaseOutcome.Cancelled;
                case IapOutcome.Pending:        return PurchaseOutcome.Pending;
                case IapOutcome.SignInRequired: return PurchaseOutcome.SignInRequired;
                case IapOutcome.Offline:        return PurchaseOutcome.Offline;
                case IapOutcome.Unreachable:    return PurchaseOutcome.Unreachable;
                case IapOutcome.OtherAccount:   return PurchaseOutcome.OtherAccount;
                // Any platform outcome not listed above becomes Unavailable.
                default:                        return PurchaseOutcome.Unavailable;
            }
        }

        /// <summary>A purchase paid in gems: through the server when signed in, from the local
        /// wallet otherwise.</summary>
        static async Awaitable<PurchaseOutcome> BuyWithGems(StoreProduct product)
        {
            // The purchase keys on the first item id, or on the product id when there are no
            // items; GemPrice prices by the same choice.
            var itemId = product.ItemIds.Length > 0 ? product.ItemIds[0] : product.Id;
            if (Session.SignedInRemote)
            {
                var r = await Api.Post($"/catalog/{itemId}/purchase", new Dictionary<string, object>());
                if (r.Ok)
                {
                    // Each balance that cannot be read falls back to the current local one.
                    if (r.Map != null && r.Map.ContainsKey("coins") && r.Map.ContainsKey("gems"))
                        WalletStore.Absorb(JsonRead.Long(r.Map, "coins", WalletStore.Coins),
                                           JsonRead.Long(r.Map, "gems", WalletStore.Gems));
                    StoreProfile.Grant(product.ItemIds);
                    WalletStore.Refresh();
                    WalletLedger.Refresh();
                    FramesStore.Refresh();     // the page that bought it should hold the new frame now
                    return PurchaseOutcome.Done;
                }
                if (r.IsNetwork) return PurchaseOutcome.Offline;
                if (r.Key == "WALLET_INSUFFICIENT_FUNDS") return PurchaseOutcome.Insufficient;
                // An item the server reports as already owned is granted locally and reported as
                // Done.
                if (r.Key == "CATALOG_ALREADY_OWNED") { StoreProfile.Grant(product.ItemIds); FramesStore.Refresh(); return PurchaseOutcome.Done; }
                return PurchaseOutcome.Unavailable;
            }
            // Offline, a failed spend returns Insufficient before any item is granted.
            if (!WalletStore.Spend(true, product.PriceGems, "purchase",
                   product.TxTitleKey, product.TxArgs))
                return PurchaseOutcome.Insufficient;
            StoreProfile.Grant(product.ItemIds);
            return PurchaseOutcome.Done;
        }

        /// <summary>The whole cost of a catalog entry when it is bought in gems.</summary>
        public static OfferPrice GemPrice(StoreProduct product) =>
            product == null
                ? OfferPrice.Full(0)
                : OfferPrices.Gems(product.ItemIds.Length > 0 ? product.ItemIds[0] : product.Id, product.PriceGems);

        public static async Awaitable<InviteSummary> Invite()
        {
            // Signed out, the cache is neither read nor changed, and null comes back.
            if (!Session.SignedInRemote) return null;
            var r = await Api.Get("/catalog/invite");
            var code = JsonRead.Str(r.Map, "code");
            // A failed call or an empty code returns the previous summary, which is null if no
            // call has succeeded yet.
            if (!r.Ok || string.IsNullOrEmpty(code)) return _invite;
            // Each success replaces the whole summary; InviteRewards falls back on any figure here
            // that is zero or less.
            _invite = new InviteSummary
            {
                Code = code,
                Link = JsonRead.Str(r.Map, "link", ""),
                Joined = JsonRead.Int(r.Map, "joined"),
                Target = JsonRead.Int(r.Map, "target"),
                InvitedCoins = JsonRead.Int(r.Map, "invitedCoins"),
                InvitedGems = JsonRead.Int(r.Map, "invitedGems"),
                InviterGems = JsonRead.Int(r.Map, "inviterGems"),
            };
            return _invite;
        }
    }

    /// <summary>What the server answered for an account's invite code.</summary>
    public sealed class InviteSummary
    {
        public string Code;
        public string Link;
        public int Joined;
        public int Target;
        /// <summary>Server-advertised reward rates.</summary>
        public int InvitedCoins;
        public int InvitedGems;
        public int InviterGems;
    }
}
