// Stand-in for Unity IAP v5's orders: an order carries its cart and its order info (transaction
// id and the store's proof of payment); pending, confirmed, deferred and failed orders share that.
using System.Collections.Generic;

namespace UnityEngine.Purchasing
{
    public interface ICart
    {
        IReadOnlyList<CartItem> Items();
    }

    public sealed class CartItem
    {
        public Product Product { get; }

        public CartItem(Product product) { Product = product; }
    }

    internal sealed class Cart : ICart
    {
        private readonly CartItem[] _items;

        public Cart(params CartItem[] items) { _items = items; }

        public IReadOnlyList<CartItem> Items() => _items;
    }

    public interface IOrderInfo
    {
        string TransactionID { get; }
        IAppleOrderInfo Apple { get; }
        IGoogleOrderInfo Google { get; }
    }

    public interface IAppleOrderInfo
    {
        string jwsRepresentation { get; }
    }

    public interface IGoogleOrderInfo
    {
        string PurchaseToken { get; }
    }

    /// <summary>The stand-in's order info: no Apple document, a Google token only when paid.</summary>
    internal sealed class OrderInfo : IOrderInfo, IGoogleOrderInfo
    {
        public string TransactionID { get; }
        public string PurchaseToken { get; }
        /// <summary>
        /// The stub never gives Apple order info, and gives Google info only when a purchase token
        /// was set; on a device, Unity fills in the info for the store in use.
        /// </summary>
        public IAppleOrderInfo Apple => null;
        public IGoogleOrderInfo Google => PurchaseToken == null ? null : this;

        public OrderInfo(string transactionId, string purchaseToken)
        {
            TransactionID = transactionId;
            PurchaseToken = purchaseToken;
        }
    }

    public abstract class Order
    {
        public ICart CartOrdered { get; }
        public IOrderInfo Info { get; }

        protected Order(ICart cart, IOrderInfo info)
        {
            CartOrdered = cart;
            Info = info;
        }
    }

    public sealed class PendingOrder : Order
    {
        public PendingOrder(ICart cart, IOrderInfo info) : base(cart, info) { }
    }

    public sealed class ConfirmedOrder : Order
    {
        public ConfirmedOrder(ICart cart, IOrderInfo info) : base(cart, info) { }
    }

    public sealed class DeferredOrder : Order
    {
        public DeferredOrder(ICart cart, IOrderInfo info) : base(cart, info) { }
    }

    public sealed class FailedOrder : Order
    {
        public PurchaseFailureReason FailureReason { get; }
        public string Details { get; }

        public FailedOrder(ICart cart, IOrderInfo info, PurchaseFailureReason reason, string details) : base(cart, info)
        {
            FailureReason = reason;
            Details = details;
        }
    }

    public sealed class Orders
    {
        public IReadOnlyList<ConfirmedOrder> ConfirmedOrders { get; }

        public Orders(IReadOnlyList<ConfirmedOrder> confirmed) { ConfirmedOrders = confirmed; }
    }
}
