// Stand-in for Unity IAP v5's product types: a definition (id and type), its store metadata
// (price label, amount and currency) and whether it can be bought.
namespace UnityEngine.Purchasing
{
    /// <summary>
    /// Unity has three product types (Consumable = 0, NonConsumable = 1, Subscription = 2); this
    /// stub has no NonConsumable, so Subscription is 1 here.
    /// </summary>
    public enum ProductType
    {
        Consumable,
        Subscription,
    }

    public sealed class ProductDefinition
    {
        public string id { get; }
        public ProductType type { get; }

        public ProductDefinition(string id, ProductType type)
        {
            this.id = id;
            this.type = type;
        }
    }

    public sealed class ProductMetadata
    {
        public string localizedPriceString { get; }
        public decimal localizedPrice { get; }
        public string isoCurrencyCode { get; }

        public ProductMetadata(string localizedPriceString, decimal localizedPrice, string isoCurrencyCode)
        {
            this.localizedPriceString = localizedPriceString;
            this.localizedPrice = localizedPrice;
            this.isoCurrencyCode = isoCurrencyCode;
        }
    }

    public sealed class Product
    {
        public ProductDefinition definition { get; }
        public ProductMetadata metadata { get; }
        public bool availableToPurchase { get; }

        public Product(ProductDefinition definition, ProductMetadata metadata, bool availableToPurchase)
        {
            this.definition = definition;
            this.metadata = metadata;
            this.availableToPurchase = availableToPurchase;
        }
    }
}
