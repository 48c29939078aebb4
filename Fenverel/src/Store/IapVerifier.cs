/*
 * Sends a store receipt to the game server, turns the reply into a verdict and, only on a grant,
 * applies it on the device. Verify picks the Apple or Google endpoint and body. Parse reads
 * balances, item ids, the first-charge flag and the subscription term into an IapGrant. Apply
 * pushes these into the wallet, the device profile and the once-per-account list, then refreshes
 * everything that shows them. OwnedOnce keeps the server's once-per-account list together with the
 * user id it was fetched for, so Owns ignores a list that belongs to another account.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Fenverel.Core.Json;
using Fenverel.Core.Net;
using UnityEngine;

namespace Fenverel.Store
{
    /// <summary>
    /// The server's judgement on a receipt that came back from a store.
    /// <para>
    /// The client never grants from a store's UI ALONE: the coins and cosmetics come back here
    /// and are credited to the server's balance, after which the wallet badge mirrors THEM — never
    /// a store's own price advert. Once this returns <see cref="IapVerdict.Granted"/>, call
    /// <see cref="StorePlugin.Confirm"/>.
    /// </para>
    /// </summary>
    public static class IapVerifier
    {
        public const string PathApple = "/iap/apple/verify";
        public const string PathGoogle = "/iap/google/verify";

        /// <summary>The receipt is bound to another account than the one signed in here.</summary>
        public const string AccountMismatch = "IAP_ACCOUNT_MISMATCH";

        /// <summary>
        /// Checks <paramref name="receipt"/> with the server. A non-<see cref="IapVerdict.Granted"/>
        /// verdict leaves the store's confirmation UNANSWERED, so the store can redeliver it.
        /// </summary>
        public static async Awaitable< (IapVerdict Verdict, IapGrant Grant, string Key) > Verify(IapReceipt receipt)
        {
            // Checked before anything else: with no remote session nothing is posted and the
            // caller gets SignedOut with no key.
            if (!Fenverel.Shell.Data.Session.SignedInRemote)
                return (IapVerdict.SignedOut, null, null);
            if (string.IsNullOrEmpty(receipt.Token))
                return (IapVerdict.Rejected, null, "IAP_NO_TOKEN");

            // Apple's body carries only the signed transaction, while Google's needs the product
            // id beside the purchase token; the object cast lets the two dictionary shapes share
            // one conditional.
            var body = receipt.Platform == IapPlatform.Apple
                ? (object)new Dictionary<string, object> { ["signedTransaction"] = receipt.Token }
                : new Dictionary<string, object>
                {
                    ["productId"] = receipt.ProductId,
                    ["purchaseToken"] = receipt.Token,
                };

            var r = await Api.Post(receipt.Platform == IapPlatform.Apple ? PathApple : PathGoogle, body);
            if (r.Ok && r.Map != null)
            {
                // A receipt bound to ANOTHER account: the grant went to the account that paid,
                // so this one holds nothing; only the wallet is refetched.
                if (Fenverel.Core.Json.JsonRead.Bool(r.Map, "grantedToOtherAccount", false))
                {
                    // Nothing is applied to the profile here and no grant is returned; the wallet
                    // refetch only keeps the badge in step with the server.
                    Debug.LogWarning($"[IAP] verify {receipt.ProductId} → credited to the account that paid");
                    Fenverel.Shell.Data.WalletStore.Refresh();
                    return (IapVerdict.OtherAccount, null, AccountMismatch);
                }

                // Apply runs before the verdict is returned, so by the time the caller sees
                // Granted and confirms, the wallet, profile and once-per-account state already
                // reflect the purchase.
                var g = Parse(r.Map);
                Apply(receipt.ProductId, g);
                return (IapVerdict.Granted, g, null);
            }
            // Network and server failures count as Offline: the purchase stays
            // unconfirmed and the store can redeliver it for another try.
            if (r.IsNetwork || r.Failure == ApiFailure.Server)
                return (IapVerdict.Offline, null, r.Key);

            if (r.Failure == ApiFailure.Forbidden)
                return (IapVerdict.SignedOut, null, r.Key);
            // The same mismatch, reported as an error key instead of the grantedToOtherAccount
            // flag; this path logs but does not refetch the wallet.
            if (r.Key == AccountMismatch)
            {
                Debug.LogWarning($"[IAP] verify {receipt.ProductId} → bound to another account");
                return (IapVerdict.OtherAccount, null, r.Key);
            }
            Debug.LogWarning($"[IAP] verify {receipt.ProductId} → {r.Status} {r.Key}");
            return (IapVerdict.Rejected, null, r.Key);
        }

        /// <summary>
        /// Reads a verify reply into an IapGrant without side effects; missing fields keep the
        /// defaults given here, so a reply with coins but no gems yields HasBalances false and
        /// Apply leaves the wallet alone.
        /// </summary>
        internal static IapGrant Parse(Dictionary<string, object> m)
        {
            var g = new IapGrant
            {
                // The wallet is advanced only by a response that actually said how much.
                HasBalances = m.ContainsKey("coins") && m.ContainsKey("gems"),
                Coins = Fenverel.Core.Json.JsonRead.Long(m, "coins", 0),
                Gems = Fenverel.Core.Json.JsonRead.Long(m, "gems", 0),
                FirstChargeApplied = Fenverel.Core.Json.JsonRead.Bool(m, "firstChargeApplied", false),
                AlreadyGranted = Fenverel.Core.Json.JsonRead.Bool(m, "alreadyGranted", false),
            };
            var ids = Fenverel.Core.Json.JsonRead.List(m, "grantedItemIds");
            if (ids != null)
                foreach (var o in ids)
                    if (o is string s && !g.GrantedItemIds.Contains(s))
                        g.GrantedItemIds.Add(s);

            var sub = Fenverel.Core.Json.JsonRead.Obj(m, "subscription");
            if (sub is not null)
            {
                switch (Fenverel.Core.Json.JsonRead.Str(sub, "period"))
                {
                    case "week": g.Period = SubscriptionPeriod.Week; break;
                    case "month": g.Period = SubscriptionPeriod.Month; break;
                    case "year": g.Period = SubscriptionPeriod.Year; break;
                }
                var e = Fenverel.Core.Json.JsonRead.Str(sub, "expiresAt");
                // The timestamp is parsed culture-independently with its offset kept, then
                // converted to device local time; an unparseable value leaves ExpiresAt unset.
                if (e != null && DateTime.TryParse(e, CultureInfo.InvariantCulture,
                        DateTimeStyles.RoundtripKind, out var at))
                    g.ExpiresAt = at.ToLocalTime();
            }
            return g;
        }

        static void Apply(string productId, IapGrant g)
        {
            // 1) The server's balance first, so the badge is never the one coming late.
            if (g.HasBalances)
                Fenverel.Shell.Data.WalletStore.Absorb(g.Coins, g.Gems);

            // 2) Ownership into the device profile: a cosmetic, a bundle or the price offer.
            //    `grantedItemIds` already covers a re-grant; this also covers a response that
            //    came without the list.
            var productCatalogId = IapProducts.CatalogId(productId);
            // A product id with no catalog mapping leaves product null, so only the item ids the
            // server listed are granted.
            var product = productCatalogId != null ? StoreCatalog.ById(productCatalogId) : null;
            var ids = new List<string>(g.GrantedItemIds);
            // When the server reports AlreadyGranted the catalog items are not merged in. On a
            // first grant, if the server lists one frame and the catalog product lists that frame
            // plus a card back, both ids end up granted once.
            if (product != null && !g.AlreadyGranted)
                foreach (var id in product.ItemIds)
                    if (!ids.Contains(id)) ids.Add(id);
            if (ids.Count > 0) StoreProfile.Grant(ids);
            if (g.FirstChargeApplied) StoreProfile.MarkFirstChargeClaimed();

            // 3) A once-per-account product is now ALSO registered on the server — remember it
            //    here so a second Buy in this session is refused before it reaches the store,
            //    and say so for everyone (the Store re-reads the badge).
            if (product is not null && product.OncePerAccount)
            {
                // MarkOwned records the catalog id in the device profile and raises Changed before
                // Refresh refetches the server list.
                OwnedOnce.MarkOwned(product.Id);
                OwnedOnce.Refresh();
            }

            // 4) ... and everything that watches them. The server is AUTHORITATIVE for the
            //    gem/coin badge, so a 200 that came back with no balance is corrected by a
            //    refetch rather than left showing the old amount.
            Fenverel.Shell.Data.WalletStore.Refresh();
            // The ledger is refreshed on every grant, frames only when some item id was granted,
            // and the subscription only for a subscription product.
            WalletLedger.Refresh();
            if (ids.Count > 0) FramesStore.Refresh();
            if (IapProducts.IsSubscription(productId)) SubscriptionService.Refresh();
        }
    }

    /// <summary>
    /// What THIS account has bought of the once-per-account products, as the SERVER counts it
    /// (<c>iap/owned-once</c>), so a second purchase is refused before it is bought.
    /// <para>
    /// The server list is kept for the account it was fetched for, and a fetch that arrives
    /// after another account signed in is dropped.
    /// </para>
    /// </summary>
    public static class OwnedOnce
    {
        public const string Path = "/iap/owned-once";

        /// <summary>
        /// Catalog ids from the server's once-per-account list, compared ordinally; it is valid
        /// only for the user id in _for, which stays null until a fetch succeeds.
        /// </summary>
        static readonly HashSet<string> Server = new(StringComparer.Ordinal);
        static string _for;

        /// <summary>
        /// Runs at Unity's subsystem registration, so the list, owner and subscribers start empty
        /// on each play-mode entry even when statics survive between runs.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            Server.Clear();
            _for = null;
            Changed = null;
        }

        public static event Action Changed;

        /// <summary>Whether this account already holds the product (server list, device profile).</summary>
        public static bool Owns(StoreProduct product)
        {
            if (product == null || !product.OncePerAccount) return false;
            if (StoreProfile.Owns(product.Id)) return true;
            // The device profile counts for any account, while the server list counts only when it
            // was fetched for the user now signed in.
            return _for != null && _for == Fenverel.Shell.Data.Session.UserId && Server.Contains(product.Id);
        }

        /// <summary>Records a successful grant in the device profile before the list is refetched.</summary>
        public static void MarkOwned(string catalogId)
        {
            if (string.IsNullOrEmpty(catalogId)) return;
            StoreProfile.Grant(new[] { catalogId });
            Changed?.Invoke();
        }

        /// <summary>Refetches the server list. Returns false when it could not be taken over.</summary>
        public static async Awaitable<bool> Refresh()
        {
            if (!Fenverel.Shell.Data.Session.SignedInRemote) return true;
            // The user id is captured before the await; if another account signed in meanwhile,
            // the reply is dropped and false is returned.
            var owner = Fenverel.Shell.Data.Session.UserId;
            var r = await Api.Get(Path);
            if (Fenverel.Shell.Data.Session.UserId != owner) return false;

            var ids = r.Ok ? Fenverel.Core.Json.JsonRead.List(r.Map, "itemIds") : null;
            // A failed or malformed reply returns false and leaves the previous list and owner as
            // they were.
            if (ids == null) return false;

            // A good reply replaces the whole list, so ids the server no longer reports are
            // removed.
            Server.Clear();
            foreach (var o in ids)
                if (o is string s) Server.Add(s);

            _for = owner;
            Changed?.Invoke();
            return true;
        }

        public static void Forget()
        {
            Server.Clear();
            _for = null;
        }
    }
}
