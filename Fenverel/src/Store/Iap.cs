/*
 * Handles client-side real-money purchases: the outcome and grant types, the static Iap entry
 * point, the per-account purchase token, and the mapping between catalogue ids and store product
 * ids. Iap.Store builds the platform store once from Factory, or takes one through Override, and
 * forwards its price changes to PricesChanged. Iap.Buy checks store, sign-in and connectivity in
 * turn, waits for IapAccount.Ensure to supply the account's token, and then hands the purchase to
 * the store. IapProducts builds the product ids that stores list and that DevIapStore prices.
 */
using System;
using System.Collections.Generic;
using Fenverel.Core.Json;
using Fenverel.Core.Net;
using Fenverel.Shell.Data;
using UnityEngine;

namespace Fenverel.Store
{
    /// <summary>
    /// WHAT: the outcome of a store purchase, with the grant the server made when
    /// there is one.
    /// </summary>
    public readonly struct IapResult
    {
        public readonly IapOutcome Outcome;
        public readonly IapGrant Grant;
        /// <summary>
        /// Grant and Key stay null unless the caller passes them, as the Unavailable and
        /// SignInRequired results here do.
        /// </summary>
        public readonly string Key;

        public IapResult(IapOutcome outcome, IapGrant grant = null, string key = null)
        {
            Outcome = outcome;
            Grant = grant;
            Key = key;
        }
    }

    /// <summary>
    /// WHAT: a successful purchase, reported through `Iap.Purchased`.
    /// `Price` is null when no price is known.
    /// </summary>
    public readonly struct IapPurchase
    {
        public readonly string ProductId;
        /// <summary>
        /// Nullable so a listener can tell a missing price apart from a real zero.
        /// </summary>
        public readonly decimal? Price;
        public readonly string Currency;
        public readonly string TransactionId;
        public readonly bool Subscription;

        public IapPurchase(string productId, decimal? price, string currency,
                           string transactionId, bool subscription)
        {
            ProductId = productId;
            Price = price;
            Currency = currency;
            TransactionId = transactionId;
            Subscription = subscription;
        }
    }

    /// <summary>
    /// WHAT: the client's only handle on the real-money rail.
    /// </summary>
    public static class Iap
    {
        /// <summary>
        /// Creates the platform store on first use. Null leaves purchases unavailable.
        /// </summary>
        public static Func<IIapStore> Factory;

        static IIapStore _store;
        static bool _made;

        /// <summary>
        /// The store's localized prices changed.
        /// </summary>
        public static event Action PricesChanged;

        /// <summary>
        /// Every reported purchase. <see cref="IapPurchase"/>.
        /// </summary>
        public static event Action<IapPurchase> Purchased;

        /// <summary>
        /// Runs at subsystem registration, before scenes load, so the store and event listeners
        /// from an earlier play session are cleared.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            _store = null;
            _made = false;
            PricesChanged = null;
            Purchased = null;
        }

        // A throwing listener is logged, never propagated to the caller.
        public static void ReportPurchased(IapPurchase purchase)
        {
            try
            {
                // Catching here means a faulty analytics or UI listener cannot break the purchase
                // flow that reports the purchase.
                Purchased?.Invoke(purchase);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[IAP] purchase listener: " + e.Message);
            }
        }

        /// <summary>
        /// The active store, or null. Created from Factory on first access.
        /// </summary>
        public static IIapStore Store
        {
            get
            {
                if (!_made)
                {
                    // Set before Factory runs, so a null or throwing factory is tried only once
                    // and the store stays null until Override.
                    _made = true;
                    try
                    {
                        _store = Factory?.Invoke();
                    }
                    catch (Exception e)
                    {
                        Debug.LogWarning("[IAP] store unavailable: " + e.Message);
                        _store = null;
                    }
                    if (_store != null)
                    {
                        // Store price changes are forwarded, so listeners subscribe once to
                        // Iap.PricesChanged and never to a store instance.
                        _store.ProductsChanged += () => PricesChanged?.Invoke();
                    }
                }
                return _store;
            }
        }

        public static bool Enabled => Store != null;

        /// <summary>Starts the store when signed in and a store is available.</summary>
        public static void StartIfSignedIn()
        {
            if (Session.SignedInRemote && Enabled)
            {
                Store.Start();
            }
        }

        /// <summary>
        /// WHAT: buy a real-money product and wait for its outcome. Needs a store,
        /// a signed-in account, a connection and the account's token.
        /// </summary>
        public static async Awaitable<IapResult> Buy(string productId)
        {
            // Checks run from cheapest to costliest, so no token request is made when the outcome
            // is already known.
            if (!Enabled)
            {
                return new IapResult(IapOutcome.Unavailable);
            }
            if (!Session.SignedInRemote)
            {
                return new IapResult(IapOutcome.SignInRequired);
            }
            if (Connectivity.IsOffline)
            {
                // Records that an action was refused while offline before the Unreachable result
                // is returned.
                Connectivity.NoteRefused();
                return new IapResult(IapOutcome.Unreachable);
            }
            // Resolve the account token before opening payments.
            Guid? account = await IapAccount.Ensure();
            // Sign-in is checked again after the await: a sign-out during the token request gives
            // SignInRequired, and any other failure gives Unreachable.
            if (account == null)
            {
                return new IapResult(Session.SignedInRemote
                    ? IapOutcome.Unreachable : IapOutcome.SignInRequired);
            }
            // The token is passed with the purchase so the store can tie the charge to this
            // account.
            return await Store.Buy(productId, account.Value);
        }

        /// <summary>
        /// The localized price for a product, or null when the device has not (yet)
        /// heard one.
        /// </summary>
        public static StorePrice? StorePriceOf(string productId) =>
            Enabled ? Store.Price(productId) : null;

        /// <summary>
        /// WHAT: a shelf row's price, fully resolved.
        /// </summary>
        public static PriceLabel Label(string productId, decimal referenceSar) =>
            PriceText.Resolve(Enabled, Enabled && Store.PricesKnown,
                StorePriceOf(productId), referenceSar, Fenverel.Core.Loc.Loc.IsRtl, ChargedPriceOnly);

        /// <summary>True when running on iOS.</summary>
        public static bool ChargedPriceOnly => Application.platform == RuntimePlatform.IPhonePlayer;

        /// <summary>Replace the store, e.g. with a DevIapStore preview.</summary>
        public static void Override(IIapStore store)
        {
            // Null clears _made, so the next Store access runs Factory again; a non-null store
            // stops Factory from ever running.
            _store = store;
            _made = store != null;
            if (_store != null)
            {
                _store.ProductsChanged += () => PricesChanged?.Invoke();
            }
        }

        /// <summary>
        /// Raises PricesChanged so listeners re-read the prices already held.
        /// </summary>
        public static void NotifyPricesChanged() => PricesChanged?.Invoke();
    }

    /// <summary>
    /// WHAT: the signed-in account's purchase token, fetched from the server once
    /// per user and kept for the process.
    /// WHY: forgotten on reset so one process never charges a second account
    /// with the first's token.
    /// </summary>
    public static class IapAccount
    {
        public const string Path = "/iap/account-token";

        /// <summary>
        /// The user id the cached token belongs to; a token is reused only while this matches
        /// Session.UserId.
        /// </summary>
        static string _for;
        static Guid? _token;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => Forget();

        /// <summary>
        /// The signed-in account's token, resolving it on first use. Null when
        /// signed out or when the request fails — failure is retried on the next
        /// call, never cached.
        /// </summary>
        public static async Awaitable<Guid?> Ensure()
        {
            if (!Session.SignedInRemote)
            {
                return null;
            }
            string who = Session.UserId;
            // A cached token is returned only for the same user, so switching accounts forces a
            // new request.
            if (_token != null && _for == who)
            {
                return _token;
            }
            ApiResult r = await Api.Get(Path);
            // The user is checked again after the await, so an answer meant for a user who has
            // since signed out or switched is dropped and not cached.
            if (!Session.SignedInRemote || Session.UserId != who)
            {
                // Signed out mid-flight; nothing to key an answer to.
                return null;
            }
            string t = r.Ok ? JsonRead.Str(r.Map, "token") : null;
            // An empty GUID counts as unreadable and is never cached.
            if (t == null || !Guid.TryParse(t, out Guid g) || g == Guid.Empty)
            {
                // A failed request is not logged here, only a successful answer without a usable
                // token.
                if (r.Ok)
                {
                    Debug.LogWarning("[IAP] account token: unreadable answer");
                }
                return null;
            }
            // Only a valid token is stored, so a failure is retried on the next call.
            _for = who;
            _token = g;
            return g;
        }

        /// <summary>Fetch the token ahead of a purchase; never blocks.</summary>
        public static void Prefetch()
        {
            if (Iap.Enabled)
            {
                // Not awaited; any token that arrives goes into the cache, ready for the next Buy.
                Ensure();
            }
        }

        public static void Forget()
        {
            _for = null;
            _token = null;
        }
    }

    /// <summary>
    /// WHAT: maps catalogue ids and subscription plans to store product ids and back.
    /// </summary>
    public static class IapProducts
    {
        public const string Prefix = "com.pelrira.fenverel.";
        const string SubPrefix = "sub_";

        /// <summary>WHAT: a catalogue id's store product id.</summary>
        public static string ForCatalog(string catalogId) => Prefix + catalogId;

        /// <summary>WHAT: a plan's store product id.</summary>
        public static string ForPlan(SubscriptionPeriod period) =>
            Prefix + SubPrefix + SubscriptionFormat.PeriodKey(period);

        /// <summary>
        /// WHAT: the inverse, for a store that reports only its own product id. Null
        /// for anything that is not one of ours, and for subscriptions.
        /// </summary>
        public static string CatalogId(string productId)
        {
            // Null, empty and foreign ids all give null, with no exception.
            if (string.IsNullOrEmpty(productId) || !productId.StartsWith(Prefix, StringComparison.Ordinal))
            {
                return null;
            }
            string rest = productId.Substring(Prefix.Length);
            // Subscription ids share the prefix, so they are ruled out by their sub-prefix and
            // give null.
            return rest.StartsWith(SubPrefix, StringComparison.Ordinal) ? null : rest;
        }

        /// <summary>
        /// Checks the combined prefix, so only ids built by ForPlan are counted as subscriptions.
        /// </summary>
        public static bool IsSubscription(string productId) =>
            productId != null && productId.StartsWith(Prefix + SubPrefix, StringComparison.Ordinal);

        /// <summary>The consumable SKUs a storefront must list.</summary>
        public static List<string> Consumables()
        {
            var ids = new List<string>();
            // Gem packs come first in catalogue order, then the three bundles, and this is the
            // order DevIapStore prices them in.
            foreach (var p in StoreCatalog.GemPacks)
            {
                ids.Add(ForCatalog(p.Id));
            }
            ids.Add(ForCatalog(StoreCatalog.StarterBundle.Id));
            ids.Add(ForCatalog(StoreCatalog.MajlisBundle.Id));
            ids.Add(ForCatalog(StoreCatalog.WeeklyGold.Id));
            return ids;
        }

        /// <summary>
        /// WHAT: the three plan product ids.
        /// </summary>
        public static List<string> Subscriptions() => new List<string>
        {
            ForPlan(SubscriptionPeriod.Week),
            ForPlan(SubscriptionPeriod.Month),
            ForPlan(SubscriptionPeriod.Year),
        };
    }

    /// <summary>One store charge's proof of payment. Opaque to us beyond storing it.</summary>
    public readonly struct IapReceipt
    {
        public readonly IapPlatform Platform;
        public readonly string ProductId;
        public readonly string Token;

        public IapReceipt(IapPlatform platform, string productId, string token)
        {
            Platform = platform;
            ProductId = productId;
            Token = token;
        }
    }

    /// <summary>
    /// The decoded terms the server granted for a store purchase.
    /// </summary>
    public sealed class IapGrant
    {
        public bool HasBalances;
        public long Coins;
        public long Gems;
        public bool FirstChargeApplied;
        public SubscriptionPeriod? Period;
        public DateTime? ExpiresAt;
        public bool AlreadyGranted;
        /// <summary>
        /// Readonly and created with the object, so the list is never null and callers add to it
        /// instead of replacing it.
        /// </summary>
        public readonly List<string> GrantedItemIds = new List<string>();
    }
}
