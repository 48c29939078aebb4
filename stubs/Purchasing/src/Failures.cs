// Stand-in for Unity IAP v5's failure reasons and descriptions; the stand-in store only ever
// fails a purchase as unpaid (PaymentDeclined).
namespace UnityEngine.Purchasing
{
    public enum PurchaseFailureReason
    {
        UserCancelled,
        ExistingPurchasePending,
        PaymentDeclined,
    }

    public sealed class StoreConnectionFailureDescription
    {
        public string Message { get; }

        public StoreConnectionFailureDescription(string message) { Message = message; }
    }

    public sealed class ProductFetchFailed
    {
        public string FailureReason { get; }

        public ProductFetchFailed(string reason) { FailureReason = reason; }
    }

    public sealed class PurchasesFetchFailureDescription
    {
        public string FailureReason { get; }
        public string Message { get; }

        public PurchasesFetchFailureDescription(string reason, string message)
        {
            FailureReason = reason;
            Message = message;
        }
    }
}
