using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Fenverel.Core.UI;
using UnityEngine;

namespace Fenverel.Store
{
    /// <summary>
    /// WHAT: a preview IAP store — a catalogue of fake localized prices per
    /// storefront, never a way to buy.
    /// WHY: price labels can be checked as a shopper in each storefront would see
    /// them. `Buy` can never succeed.
    /// </summary>
    public sealed class DevIapStore : IIapStore
    {
        /// <summary>Which storefront's prices to preview.</summary>
        public enum Storefront { Saudi, Egypt, Emirates, Loading }

        readonly Dictionary<string, StorePrice> _prices = new Dictionary<string, StorePrice>(StringComparer.Ordinal);
        /// <summary>
        /// Backs PricesKnown; false stands for the gap before a real store has answered with
        /// prices.
        /// </summary>
        readonly bool _answered;

        /// <param name="front">Which storefront's prices to preview.</param>
        public DevIapStore(Storefront front)
        {
            _answered = front != Storefront.Loading;
            // The Loading storefront leaves the price table empty, so every Price lookup returns
            // null.
            if (!_answered)
            {
                // No prices yet — the gap before the store answers.
                return;
            }
            foreach (string key in IapProducts.Consumables())
            {
                // The store key is turned back into a catalogue id to find the product, and
                // products missing from the catalogue get no price.
                StoreProduct p = StoreCatalog.ById(IapProducts.CatalogId(key));
                if (p != null)
                {
                    // Reference prices are stored in halalas, so 999 becomes 9.99 SAR.
                    decimal sar = (decimal)p.ReferenceHalalas / 100m;
                    Put(key, front, sar);
                }
            }
            // Subscription plans have no catalogue entry, so fixed SAR amounts are passed to Put
            // and converted like the others.
            Put(IapProducts.ForPlan(SubscriptionPeriod.Week), front, 9.99m);
            Put(IapProducts.ForPlan(SubscriptionPeriod.Month), front, 29.99m);
            Put(IapProducts.ForPlan(SubscriptionPeriod.Year), front, 249.99m);
        }

        /// <summary>
        /// Explicit prices per product.
        /// </summary>
        /// <param name="answered">False models the window before the native call answers.</param>
        public DevIapStore(System.Collections.Generic.IDictionary<string, StorePrice> prices, bool answered = true)
        {
            _answered = answered;
            foreach (var kv in prices)
            {
                // Entries are copied, so changes made later to the given dictionary do not reach
                // this store.
                _prices[kv.Key] = kv.Value;
            }
        }

        // Display price with the storefront's currency text.
        void Put(string id, Storefront front, decimal sar)
        {
            switch (front)
            {
                case Storefront.Saudi:
                    // Saudi labels use Arabic-Indic digits, with a no-break space keeping the
                    // number beside its currency text.
                    _prices[id] = new StorePrice(sar, "SAR", ArabicDigits(Plain(sar)) + "\u00A0ر.س.\u200F");
                    break;
                case Storefront.Egypt:
                    // For example, 9.99 SAR becomes 129.87, is floored to 129 and gets 0.99 added,
                    // giving 129.99 EGP.
                    decimal egp = Math.Floor(sar * 13m) + 0.99m;
                    _prices[id] = new StorePrice(egp, "EGP", ArabicDigits(Plain(egp)) + "\u00A0ج.م.\u200F");
                    break;
                case Storefront.Emirates:
                    // The SAR amount is reused unconverted and shown with western digits after the
                    // AED code.
                    _prices[id] = new StorePrice(sar, "AED", "AED\u00A0" + Plain(sar));
                    break;
            }
        }

        /// <summary>
        /// Invariant culture fixes the separators, so 1234.5 becomes "1,234.50" on every device.
        /// </summary>
        static string Plain(decimal v) => v.ToString("#,0.00", CultureInfo.InvariantCulture);

        /// <summary>
        /// WHAT: western numerals and separators → Arabic-Indic ones
        /// (٠–٩, decimal ٫, thousands ٬).
        /// </summary>
        internal static string ArabicDigits(string western)
        {
            StringBuilder sb = new StringBuilder(western.Length);
            foreach (char c in western)
            {
                if (c >= '0' && c <= '9')
                {
                    // The Arabic-Indic digits are consecutive code points, so the offset from '0'
                    // selects the right one: '7' maps to the code point 7 places after '٠'.
                    sb.Append((char)('٠' + (c - '0')));
                }
                else
                {
                    sb.Append(c == '.' ? '٫' : c == ',' ? '٬' : c);
                }
            }
            return sb.ToString();
        }

        public event Action ProductsChanged;

        public bool CanRestore => Restorable;

        /// <summary>
        /// What CanRestore reports for this preview store; restore itself never grants.
        /// </summary>
        public bool Restorable;
        public bool PricesKnown => _answered;

        /// <summary>Nothing to load — the catalogue is local and instant.</summary>
        public void Start()
        {
        }

        /// <summary>
        /// The null check comes first because Dictionary.TryGetValue throws on a null key.
        /// </summary>
        public StorePrice? Price(string productId) =>
            productId != null && _prices.TryGetValue(productId, out StorePrice p) ? p : (StorePrice?)null;

        /// <summary>Never completes a purchase — a dev build cannot sell.</summary>
        public Awaitable<IapResult> Buy(string productId, Guid accountToken)
        {
            // Completes at once with Unavailable, whatever product or token is given.
            var cs = new AwaitableCompletionSource<IapResult>();
            IapResult unavailable = new IapResult(IapOutcome.Unavailable);
            cs.SetResult(unavailable);
            return cs.Awaitable;
        }

        public Awaitable<bool> Restore()
        {
            var cs = new AwaitableCompletionSource<bool>();
            bool answered = false;
            // Always reports that nothing was restored.
            cs.SetResult(answered);
            return cs.Awaitable;
        }

        internal void Changed() => ProductsChanged?.Invoke();

        /// <summary>
        /// WHAT: the named target `price_&lt;storefront&gt;_&lt;screen&gt;`, e.g.
        /// `price_sa_offers`. Sets the storefront — `price_none_...` removes the
        /// preview store — and routes to the screen showing the prices.
        /// </summary>
        public static KkScreen Named(string name)
        {
            // Names that are not price targets return null before the current store is touched.
            if (name == null || !name.StartsWith("price_", StringComparison.Ordinal))
            {
                return null;
            }
            string[] parts = name.Split('_');
            // Exactly three parts are required, so "price_sa_vip_plans" splits into four and is
            // rejected.
            if (parts.Length != 3)
            {
                return null;
            }
            // The storefront is installed before the screen part is checked, so an unknown screen
            // still leaves the new store in place.
            switch (parts[1])
            {
                case "sa": Iap.Override(new DevIapStore(Storefront.Saudi)); break;
                case "eg": Iap.Override(new DevIapStore(Storefront.Egypt)); break;
                case "ae": Iap.Override(new DevIapStore(Storefront.Emirates)); break;
                case "loading": Iap.Override(new DevIapStore(Storefront.Loading)); break;
                // Null removes the override, so the next access to Iap.Store calls Factory again.
                case "none": Iap.Override(null); break;
                default: return null;
            }
            switch (parts[2])
            {
                case "offers": return StoreRoutes.Named("store");
                case "diamonds": return StoreRoutes.Named("store_diamonds");
                case "recharge": return StoreRoutes.Named("recharge");
                case "confirm": return StoreRoutes.Named("store_confirm");
                case "first": return StoreRoutes.Named("store_first_charge");
                case "vip": return VipDev.Named("vip_plans");
                case "upsell": return VipDev.Named("vip_upsell");
                default: return null;
            }
        }
    }
}
