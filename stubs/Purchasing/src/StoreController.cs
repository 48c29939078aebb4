// Stand-in for Unity IAP v5's StoreController and UnityIAPServices: it connects at once, fetches
// the products it is given with a plain price, and answers every purchase unpaid (a FailedOrder).
// Only a test's own call to TestPayNextPurchase makes the next purchase a paid PendingOrder.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace UnityEngine.Purchasing
{
    public static class UnityIAPServices
    {
        public static StoreController StoreController() => new StoreController();
    }

    public sealed class StoreController
    {
        private const string Unpaid = "unpaid: the stand-in store takes no payment";

        /// <summary>Set only by a test: the purchase token the next purchase is paid with.</summary>
        private static string _paidToken;
        private static int _transactions;

        private readonly List<Product> _products = new List<Product>();
        private readonly List<ConfirmedOrder> _confirmed = new List<ConfirmedOrder>();

        public event Action OnStoreConnected;
        public event Action<StoreConnectionFailureDescription> OnStoreDisconnected;
        public event Action<List<Product>> OnProductsFetched;
        public event Action<ProductFetchFailed> OnProductsFetchFailed;
        public event Action<Orders> OnPurchasesFetched;
        public event Action<PurchasesFetchFailureDescription> OnPurchasesFetchFailed;
        public event Action<PendingOrder> OnPurchasePending;
        public event Action<Order> OnPurchaseConfirmed;
        public event Action<FailedOrder> OnPurchaseFailed;
        public event Action<DeferredOrder> OnPurchaseDeferred;

        /// <summary>The stand-in is neither the App Store nor Google Play.</summary>
        public IAppleStoreExtendedService AppleStoreExtendedService => null;
        public IGooglePlayStoreExtendedService GooglePlayStoreExtendedService => null;

        /// <summary>Test hook: the next purchase (on any controller) is paid with this token.</summary>
        public static void TestPayNextPurchase(string purchaseToken)
        {
            _paidToken = purchaseToken;
        }

        public Task Connect()
        {
            OnStoreConnected?.Invoke();
            return Task.CompletedTask;
        }

        public void FetchProducts(List<ProductDefinition> definitions)
        {
            _products.Clear();
            foreach (var definition in definitions)
                _products.Add(new Product(definition, new ProductMetadata("$0.99", 0.99m, "USD"), true));
            OnProductsFetched?.Invoke(new List<Product>(_products));
        }

        public void FetchPurchases()
        {
            OnPurchasesFetched?.Invoke(new Orders(_confirmed.ToArray()));
        }

        public Product GetProductById(string productId)
        {
            return _products.Find(p => p.definition.id == productId);
        }

        public async void PurchaseProduct(Product product)
        {
            // Like a real store, the answer comes after the call, on a later frame.
            await Awaitable.NextFrameAsync();
            var cart = new Cart(new CartItem(product));
            var token = _paidToken;
            _paidToken = null;
            if (product == null || token == null)
            {
                OnPurchaseFailed?.Invoke(new FailedOrder(cart, new OrderInfo(null, null), PurchaseFailureReason.PaymentDeclined, Unpaid));
                return;
            }
            OnPurchasePending?.Invoke(new PendingOrder(cart, new OrderInfo("standin." + (++_transactions), token)));
        }

        public void ConfirmPurchase(PendingOrder order)
        {
            var confirmed = new ConfirmedOrder(order.CartOrdered, order.Info);
            _confirmed.Add(confirmed);
            OnPurchaseConfirmed?.Invoke(confirmed);
        }

        public void RestoreTransactions(Action<bool, string> callback)
        {
            callback?.Invoke(true, null);
        }
    }
}
