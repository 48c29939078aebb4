/*
 * Wraps the Unity IAP store controller: it connects, fetches the catalogue listed by IapProducts,
 * caches each product's price label and amount, and raises ProductsChanged. Buy waits until the
 * store is connected and the catalogue is fetched, writes the account token into the purchase,
 * starts it, and then awaits a completion source that only Finish resolves. Finish is reached from
 * the deferred and failed callbacks and from Process. Process takes each pending order, skips any
 * that is already being verified, sends its receipt to IapVerifier, and then confirms, reports or
 * holds the order according to the verdict. Held orders are re-sent by Start once the store is
 * connected. Restore asks the store to restore transactions, sets _restoring so the next purchase
 * fetch submits subscriptions, and then waits for verification to drain.
 */
using System;
using System.Collections.Generic;
using Fenverel.Shell.Data;
using UnityEngine;
using UnityEngine.Purchasing;

namespace Fenverel.Store {

    /// <summary>
    ///   App Store / Google Play. Authority is checked server side: the store's signed
    ///   proof goes to the balance, which asks the store itself whether it is genuine -
    ///   a rooted phone or forged receipt cannot change that.
    ///   Labels and currency come from the store; the prices on the screens are examples.
    /// </summary>
    public sealed class UnityIapStore: IIapStore {
        /// <summary>
        /// Bound for WaitReady: with a check every PollSeconds, 15 / 0.25 allows at most 60 waits
        /// before Buy or Restore gives up.
        /// </summary>
        private const float ConnectWaitSeconds = 15f;
        /// <summary>
        /// Bound on Restore's wait for receipts still being verified: at most 48 polls of 0.25 s,
        /// after which Restore returns true even if verification is still running.
        /// </summary>
        private const float RestoreSettleSeconds = 12f;
        private const float PollSeconds = 0.25f;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Register() {
            Iap.Factory = () => new UnityIapStore();
        }

        /// <summary>
        /// Localized price label per product id, filled only for products the store reports as
        /// available to purchase.
        /// </summary>
        private readonly Dictionary<string, string> _prices = new(StringComparer.Ordinal);
        /// <summary>
        /// Numeric price and ISO currency, stored only when the store gave a currency code, so a
        /// product can have a label here in _prices but no amount; Price and ReportPurchased both
        /// fall back when it is missing.
        /// </summary>
        private readonly Dictionary<string, (decimal Amount, string Currency)> _amounts = new(StringComparer.Ordinal);
        /// <summary>
        /// Keys (product|transaction) of orders now being verified; Process drops an order whose
        /// key is already here, and Restore polls the count.
        /// </summary>
        private readonly HashSet<string> _inflight = new(StringComparer.Ordinal);
        /// <summary>
        /// Orders whose verification must be retried; only PendingOrder instances are added, at
        /// most one per key, and RetryHeld drains the list.
        /// </summary>
        private readonly List<Order> _held = new();
        private StoreController _store;
        /// <summary>
        /// Stops Start from calling Connect a second time while a connection attempt is still
        /// awaiting.
        /// </summary>
        private bool _connecting;
        private bool _connected;
        /// <summary>
        /// Set after the first fetch, whether it succeeded or failed, and never reset.
        /// </summary>
        private bool _fetched;
        private bool _restoring;
        /// <summary>
        /// Non-null while a Buy awaits its outcome, which makes any other Buy return Busy;
        /// _buyProduct lets Finish ignore outcomes for other products.
        /// </summary>
        private AwaitableCompletionSource<IapResult> _buy;
        private string _buyProduct;
        /// <summary>
        /// Exists only during Restore's purchase fetch and is resolved by whichever fetch callback
        /// arrives.
        /// </summary>
        private AwaitableCompletionSource<bool> _restoreFetch;

        /// <summary>
        /// True only in the iOS player; Restore itself does not consult it.
        /// </summary>
        public bool CanRestore => Application.platform == RuntimePlatform.IPhonePlayer;
        public bool PricesKnown => _fetched;

        /// <summary>
        ///   Store connecting and catalogue loading settle a few seconds after launch,
        ///   and nothing else asks the screens to redraw - this announces the prices.
        /// </summary>
        public event Action ProductsChanged;

        /// <summary>
        /// Returns null for a null id or a missing or empty label; a product with a label but no
        /// cached currency yields StorePrice(0, null, label).
        /// </summary>
        public StorePrice? Price(string productId) {
            if (productId == null || !_prices.TryGetValue(productId, out string label) || string.IsNullOrEmpty(label)) {
                return null;
            }

            bool has = _amounts.TryGetValue(productId, out (decimal Amount, string Currency) amount);
            return new StorePrice(has ? amount.Amount : 0m, has ? amount.Currency : null, label);
        }

        /// <summary>
        ///   Connects eagerly. Nothing else could: Buy needs the store to hand it the
        ///   products, and the prices appear when it does - so a shop drawn the moment it
        ///   opens would show its examples.
        /// </summary>
        public void Start() {
            // The controller and its handlers are created once, on the first Start; later calls
            // reuse them.
            if (_store == null) {
                Create();
            }

            // When already connected, Start is the path that re-sends held receipts, and it also
            // runs from Buy and Restore; while a connection is in progress it does nothing.
            if (_connected) {
                RetryHeld();
            } else if (!_connecting) {
                Connect();
            }
        }

        private void Create() {
            // Every handler is subscribed before Connect is first called, so no callback from the
            // connection is missed.
            _store = UnityIAPServices.StoreController();
            _store.OnStoreConnected += Connected;
            _store.OnStoreDisconnected += OnDisconnected;
            _store.OnProductsFetched += OnProductsFetched;
            _store.OnProductsFetchFailed += OnProductsFetchFailed;
            _store.OnPurchasesFetched += OnPurchasesFetched;
            _store.OnPurchasesFetchFailed += OnPurchasesFetchFailed;
            _store.OnPurchasePending += OnPurchasePending;
            _store.OnPurchaseConfirmed += OnPurchaseConfirmed;
            _store.OnPurchaseFailed += OnPurchaseFailed;
            _store.OnPurchaseDeferred += OnPurchaseDeferred;
        }

        /// <summary>
        /// async void, so nothing awaits it; failures are caught and logged here, and _connecting
        /// is cleared either way so a later Start can try again.
        /// </summary>
        private async void Connect() {
            _connecting = true;
            try {
                // The products are fetched when this resolves - a separate event could
                // only ever repeat it.
                await _store.Connect();
                // Connected is also subscribed to OnStoreConnected; its _connected check turns the
                // second call into a no-op, so the catalogue is fetched once per connection.
                Connected();
            } catch (Exception exception) {
                Debug.LogWarning("[IAP] connect: " + exception.Message);
            } finally {
                _connecting = false;
            }
        }

        private void Connected() {
            if (_connected) {
                return;
            }

            _connected = true;
            // The catalogue is every consumable and subscription id from IapProducts; the answer
            // comes back through OnProductsFetched or OnProductsFetchFailed.
            List<ProductDefinition> definitions = new();
            foreach (string id in IapProducts.Consumables()) {
                definitions.Add(new ProductDefinition(id, ProductType.Consumable));
            }

            foreach (string id in IapProducts.Subscriptions()) {
                definitions.Add(new ProductDefinition(id, ProductType.Subscription));
            }

            _store.FetchProducts(definitions);
        }

        private void OnDisconnected(StoreConnectionFailureDescription failure) {
            // The package retries on its own, including when the store goes away under
            // it - and a purchase already filed is still answered afterwards, so the next
            // foreground finds it. Nothing waits here.
            _connected = false;
            Debug.LogWarning("[IAP] store disconnected: " + failure.Message);
        }

        private void OnProductsFetched(List<Product> products) {
            foreach (Product product in products) {
                // Null entries, entries without definition or metadata, and unavailable products
                // get no price, so Price returns null for them.
                if (product?.definition == null || product.metadata == null || !product.availableToPurchase) {
                    continue;
                }

                _prices[product.definition.id] = product.metadata.localizedPriceString;
                if (!string.IsNullOrEmpty(product.metadata.isoCurrencyCode)) {
                    _amounts[product.definition.id] = (product.metadata.localizedPrice, product.metadata.isoCurrencyCode);
                }
            }

            // Set even for an empty list, so WaitReady stops waiting; subscribers redraw from
            // Price.
            _fetched = true;
            ProductsChanged?.Invoke();

            // Sweep what a previous session left unfinished - consumables a crash
            // stranded between payment and filing, subscriptions the store holds but this
            // device does not know.
            _store.FetchPurchases();
        }

        private void OnProductsFetchFailed(ProductFetchFailed failure) {
            Debug.LogWarning("[IAP] products: " + failure.FailureReason);
            // A failed fetch still counts as fetched, so Buy stops waiting and relies on its own
            // product check; the purchase sweep still runs.
            _fetched = true;
            _store.FetchPurchases();
        }

        /// <summary>
        ///   Answers the open Awaitable a restore waits on, so the restore knows when the
        ///   store has returned what it holds.
        /// </summary>
        private void OnPurchasesFetched(Orders orders) {
            // Only a restore submits what arrives here.
            if (_restoring) {
                // Only subscriptions: a restore leaves no consumable pending.
                foreach (ConfirmedOrder order in orders.ConfirmedOrders) {
                    // A ConfirmedOrder goes to Process; it is verified but never held or confirmed
                    // again, because those steps apply only to PendingOrder.
                    if (IapProducts.IsSubscription(ProductIdOf(order))) {
                        Process(order);
                    }
                }
            }

            // Outside a restore, _restoreFetch is null and this does nothing.
            _restoreFetch?.TrySetResult(true);
        }

        private void OnPurchasesFetchFailed(PurchasesFetchFailureDescription failure) {
            Debug.LogWarning("[IAP] purchases: " + failure.FailureReason + " " + failure.Message);
            _restoreFetch?.TrySetResult(false);
        }

        public async Awaitable<IapResult> Buy(string productId, Guid accountToken) {
            // Only one purchase may be open at a time.
            if (_buy != null) {
                return new IapResult(IapOutcome.Busy);
            }

            // A purchase requires remote sign-in before the store is even touched.
            if (!Session.SignedInRemote) {
                return new IapResult(IapOutcome.Unavailable);
            }

            Start();
            // False after ConnectWaitSeconds without both a connection and a catalogue.
            if (!await WaitReady()) {
                return new IapResult(IapOutcome.Unavailable);
            }

            Product product = _store.GetProductById(productId);
            // An id missing from the catalogue, or one the store marks unavailable, fails without
            // opening a purchase.
            if (product == null || !product.availableToPurchase) {
                return new IapResult(IapOutcome.Unavailable);
            }

            if (_buy != null) {
                return new IapResult(IapOutcome.Busy);
            }

            // The account the server grants to is written into the signed transaction
            // itself - what comes back cannot be switched afterwards, and a webhook for a
            // transaction bound elsewhere never finds this account.
            BindAccount(accountToken);

            // Set before PurchaseProduct, so an outcome callback raised during the call already
            // finds the source and the product.
            _buy = new AwaitableCompletionSource<IapResult>();
            _buyProduct = productId;
            _store.PurchaseProduct(product);
            return await _buy.Awaitable;
        }

        private void BindAccount(Guid accountToken) {
            IAppleStoreExtendedService apple = _store.AppleStoreExtendedService;
            // Only the services the controller exposes are set; Google receives the token in the
            // hyphenated "D" form, e.g. 8-4-4-4-12 hex digits.
            apple?.SetAppAccountToken(accountToken);

            IGooglePlayStoreExtendedService google = _store.GooglePlayStoreExtendedService;
            google?.SetObfuscatedAccountId(accountToken.ToString("D"));
        }

        /// <summary>
        ///   Connection and the one-time catalogue fetch. A purchase attempted before
        ///   either has nothing to charge.
        /// </summary>
        private async Awaitable<bool> WaitReady() {
            // The condition is checked before each wait, so a store that is already ready returns
            // with no delay.
            for (float elapsed = 0f; !(_connected && _fetched) && elapsed < ConnectWaitSeconds;
                 elapsed += PollSeconds) {
                await Awaitable.WaitForSecondsAsync(PollSeconds);
            }

            return _connected && _fetched;
        }

        /// <summary>
        ///   Resolves the sheet Buy opened - but only when the outcome is about that
        ///   product. Receipt verification is slow, and a pending order from a previous
        ///   launch finishing during it must not answer a purchase that never happened.
        /// </summary>
        private void Finish(string productId, IapResult result) {
            // An outcome with no readable product (null id) still resolves the open Buy; one
            // naming a different product is ignored.
            if (_buy == null || (productId != null && productId != _buyProduct)) {
                return;
            }

            AwaitableCompletionSource<IapResult> buy = _buy;
            // Cleared before TrySetResult, so a continuation that immediately calls Buy again is
            // not turned away as Busy.
            _buy = null;
            _buyProduct = null;
            buy.TrySetResult(result);
        }

        private void OnPurchasePending(PendingOrder order) {
            Process(order);
        }

        private void OnPurchaseDeferred(DeferredOrder order) {
            // A deferred order answers Pending and is not held, because only Process holds orders.
            Finish(ProductIdOf(order), new IapResult(IapOutcome.Pending));
        }

        private void OnPurchaseFailed(FailedOrder order) {
            // Example: UserCancelled gives Cancelled and is not logged; any reason not listed
            // gives Unavailable and is logged.
            IapOutcome outcome = order.FailureReason switch
                                 {
                                     PurchaseFailureReason.ExistingPurchasePending => IapOutcome.Pending,
                                     PurchaseFailureReason.UserCancelled => IapOutcome.Cancelled,
                                     _ => IapOutcome.Unavailable,
                                 };

            if (outcome == IapOutcome.Unavailable) {
                Debug.LogWarning("[IAP] purchase failed: " + order.FailureReason + " " + order.Details);
            }

            Finish(ProductIdOf(order), new IapResult(outcome));
        }

        // Confirmed arrives for orders the package completed or failed itself - the
        // real outcome reaches Process, this only has something to say about trouble.
        private void OnPurchaseConfirmed(Order order) {
            // Only a FailedOrder is logged; other confirmed orders need nothing here.
            if (order is FailedOrder failed) {
                Debug.LogWarning("[IAP] confirm failed: " + failed.FailureReason + " " + failed.Details);
            }
        }

        private async void Process(Order order) {
            string productId = ProductIdOf(order);
            // The key is derived from the order each time, so the same transaction delivered twice
            // yields the same string.
            string key = KeyOf(order, productId);

            // The same order arrives several times - pending here and pending in the
            // restore fetch, a delayed duplicate - and a second pass has nothing to say
            // the first did not.
            if (!_inflight.Add(key)) {
                return;
            }

            try {
                (IapVerdict verdict, IapGrant grant, string error) = await IapVerifier.Verify(ReceiptOf(order, productId));

                switch (verdict) {
                    case IapVerdict.Granted:
                        // Removes any held copy so RetryHeld does not submit a settled order
                        // again.
                        Release(key);
                        if (order is PendingOrder settled) {
                            // Only a PendingOrder can be confirmed; orders from a restore arrive
                            // already confirmed.
                            _store.ConfirmPurchase(settled);
                        }

                        // Reported only when the server made a new grant; a repeat delivery with
                        // AlreadyGranted true, or a null grant, is not reported twice.
                        if (grant is { AlreadyGranted: false }) {
                            ReportPurchased(order, productId);
                        }

                        Finish(productId, new IapResult(IapOutcome.Granted, grant));

                        break;
                    case IapVerdict.SignedOut:
                        // SignedOut and Offline both keep the order for retry; they differ only in
                        // the outcome the buyer sees, SignInRequired versus Offline.
                        Hold(order, key);
                        Finish(productId, new IapResult(IapOutcome.SignInRequired));
                        break;
                    case IapVerdict.Offline:
                        Hold(order, key);
                        Finish(productId, new IapResult(IapOutcome.Offline));
                        break;
                    case IapVerdict.Rejected:
                        // The server proved it invalid - retrying the same proof changes
                        // nothing - but a consumable still has to leave the queue: left
                        // pending, the store redelivers it every launch and every restore.
                        Release(key);
                        if (order is PendingOrder rejected) {
                            _store.ConfirmPurchase(rejected);
                        }

                        Finish(productId, new IapResult(IapOutcome.Rejected, null, error));
                        break;
                    // The remaining verdict, OtherAccount (the account that paid holds it), leaves
                    // the order neither held nor confirmed.
                    default:
                        Release(key);
                        Finish(productId, new IapResult(IapOutcome.OtherAccount, null, error));
                        break;
                }
            } catch (Exception exception) {
                Debug.LogWarning("[IAP] verify: " + exception.Message);
                // A thrown verification is treated like Offline: the order is held and the buyer
                // sees Offline.
                Hold(order, key);
                Finish(productId, new IapResult(IapOutcome.Offline));
            } finally {
                // Runs after Hold as well, so a later RetryHeld can process the same key again.
                _inflight.Remove(key);
            }
        }

        private void ReportPurchased(Order order, string productId) {
            IOrderInfo info = order.Info;
            (decimal Amount, string Currency) money = default;
            // Amount and currency come from the catalogue cache; when none is cached, both are
            // reported as null.
            bool has = productId != null && _amounts.TryGetValue(productId, out money);
            Iap.ReportPurchased(new IapPurchase(
                productId,
                has ? money.Amount : null,
                has ? money.Currency : null,
                info?.TransactionID,
                IapProducts.IsSubscription(productId)));
        }

        private void Hold(Order order, string key) {
            // Only pending orders are held; a ConfirmedOrder from a restore is not retried.
            if (order is not PendingOrder) {
                return;
            }

            foreach (Order held in _held) {
                // Compares by recomputed key, so a redelivered copy of an already held order is
                // not added twice.
                if (KeyOf(held, ProductIdOf(held)) == key) {
                    return;
                }
            }

            _held.Add(order);
        }

        private void Release(string key) {
            // Iterates backwards so that RemoveAt does not skip the element after a removed one.
            for (int index = _held.Count - 1; index >= 0; index--) {
                if (KeyOf(_held[index], ProductIdOf(_held[index])) == key) {
                    _held.RemoveAt(index);
                }
            }
        }

        /// <summary>
        ///   A held receipt retries when the account shows up, not only at the next store
        ///   notification - which may be a whole launch away.
        /// </summary>
        private void RetryHeld() {
            // Without remote sign-in the held orders stay where they are until a later Start.
            if (_held.Count == 0 || !Session.SignedInRemote) {
                return;
            }

            // The list is copied and cleared first; orders that fail again are re-added by Hold
            // while the copy is still being walked.
            var pending = new List<Order>(_held);
            _held.Clear();
            foreach (Order order in pending) {
                Process(order);
            }
        }

        public async Awaitable<bool> Restore() {
            // Restore, like Buy, needs remote sign-in and a ready store.
            if (!Session.SignedInRemote) {
                return false;
            }

            Start();
            if (!await WaitReady()) {
                return false;
            }

            AwaitableCompletionSource<bool> restored = new();
            // The callback reports only whether the store accepted the restore; the restored
            // subscriptions arrive later, through the purchase fetch below.
            _store.RestoreTransactions((ok, error) => {
                if (!ok) {
                    Debug.LogWarning("[IAP] restore: " + error);
                }

                restored.TrySetResult(ok);
            });
            if (!await restored.Awaitable) {
                return false;
            }

            // The store returns subscriptions it still holds through OnPurchasesFetched;
            // their receipts are submitted from there.
            _restoring = true;
            _restoreFetch = new AwaitableCompletionSource<bool>();
            AwaitableCompletionSource<bool> fetch = _restoreFetch;
            _store.FetchPurchases();
            // The fetch result is not checked, so a failed fetch still goes on to the wait below
            // and returns true.
            await fetch.Awaitable;
            _restoring = false;
            _restoreFetch = null;

            // Waits, bounded, for the submitted receipts still being verified.
            for (float elapsed = 0f; _inflight.Count > 0 && elapsed < RestoreSettleSeconds; elapsed += PollSeconds) {
                await Awaitable.WaitForSecondsAsync(PollSeconds);
            }

            // True means the restore ran to the end, not that anything was granted.
            return true;
        }

        /// <summary>
        ///   An order carries its cart - the product rides inside it, reached through
        ///   the CartItem members. A missing piece returns null here, never throws.
        /// </summary>
        private static string ProductIdOf(Order order) {
            // Only the first cart item is read, and any missing link in the chain yields null.
            IReadOnlyList<CartItem> items = order?.CartOrdered?.Items();
            if (items == null || items.Count == 0 || items[0] == null) {
                return null;
            }

            return items[0].Product?.definition?.id;
        }

        private static IapReceipt ReceiptOf(Order order, string productId) {
            IOrderInfo info = order.Info;

            // iOS sends the StoreKit 2 per-transaction document; everything else goes
            // as a Google receipt with its purchase token.
            if (info?.Apple is { } apple) {
                // StoreKit 2 signed transaction (JWS) whenever the order carries Apple info.
                return new IapReceipt(IapPlatform.Apple, productId, apple.jwsRepresentation);
            }

            IGoogleOrderInfo google = info?.Google;
            // Google purchase token when present, otherwise the transaction id; with neither, the
            // token is null.
            return new IapReceipt(IapPlatform.Google, productId, google != null ? google.PurchaseToken : info?.TransactionID);
        }

        /// <summary>
        ///   Identifies an order by product and transaction id, falling back to the
        ///   receipt token when the store has not assigned an id.
        /// </summary>
        private static string KeyOf(Order order, string productId) {
            IOrderInfo info = order.Info;
            string id = info?.TransactionID;
            if (string.IsNullOrEmpty(id)) {
                id = ReceiptOf(order, productId).Token;
            }

            // Example: product "p1" with transaction "t9" gives "p1|t9"; with neither a product
            // nor an id the key is "?|?", so all such orders share one key.
            return (productId ?? "?") + "|" + (id ?? "?");
        }
    }
}
