/*
 * Holds one product price as a store reported it: the amount, a currency code and the store's own
 * label.
 */
namespace Fenverel.Store
{
    /// <summary>One price in a STORE'S own currency — what <see cref="StorePlugin.Query"/> reports.</summary>
    public readonly struct StorePrice
    {
        public readonly decimal Amount;

        /// <summary>ISO 4217, upper case (<c>"SAR"</c> is the assumed root currency — §3.2).</summary>
        public readonly string Currency;

        /// <summary>The store's own label, e.g. <c>"SAR 14.99"</c>, exactly as its SDK formats it.</summary>
        public readonly string Text;

        public StorePrice(decimal amount, string currency, string text)
        {
            Amount = amount;
            // Trimmed and upper-cased so Resolve's comparison with SAR also matches " sar"; null
            // or empty becomes an empty code.
            Currency = string.IsNullOrEmpty(currency) ? "" : currency.Trim().ToUpperInvariant();
            // A null label becomes empty, so HasText is false.
            Text = text ?? "";
        }

        /// <summary>False for <c>default</c>: the sweep asked and the store had no price for that product.</summary>
        public bool HasText => !string.IsNullOrWhiteSpace(Text);
    }
}
