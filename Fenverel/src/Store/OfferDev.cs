/*
 * Builds discount rows for every priced cosmetic, card back and frame and feeds them to
 * OfferPrices as if the server had sent them, after forcing OfferPrices to report an active offer
 * for a fixed owner.
 */
using System;
using System.Collections.Generic;
using Fenverel.Themes;

namespace Fenverel.Store
{
    /// <summary>
    /// Development aid: lets the offer surfaces be seen when no offer row is active. One pass
    /// gives every priced cosmetic, card back and frame a discount with explicit effective
    /// prices and an end three days out, and hands the rows to <see cref="OfferPrices"/> as if
    /// the server had sent them.
    /// </summary>
    public static class OfferDev
    {
        public const string Prefix = "r28offer_";

        /// <summary>The discount percent each next row takes, in turn.</summary>
        static readonly int[] Ladder = { 25, 0, 40, 0, 15, 0, 30, 0 };

        /// <summary>The discounted price, rounded half away from zero and never below 1.</summary>
        static int Cut(int amount, int percent) => Math.Max(1, (int)Math.Round(amount * (100 - percent) / 100d, MidpointRounding.AwayFromZero));

        public static void Install()
        {
            OfferPrices.Active = () => true;
            OfferPrices.Owner = () => "dev-offers";

            var rows = new List<object>();

            var i = 0;
            foreach (var t in ThemesConfig.Catalog) // cosmetics: gem prices, explicit amounts
            {
                if (t.SubscriberOnly || t.PriceGems <= 0) continue;
                // The counter advances only for rows that take the ladder, so the kashta row does
                // not shift the percents of the others.
                var percent = t.Id == "kashta" ? 25 : Ladder[i++ % Ladder.Length];
                rows.Add(Row(t.Id, percent, null, Cut(t.PriceGems, percent), null));
            }

            i = 0;
            foreach (var b in ThemesConfig.CardBacks)
            {
                if (b.SubscriberOnly || b.Price <= 0) continue;
                var percent = Ladder[i++ % Ladder.Length];
                var coins = b.Currency == CardBackPrice.Gold;
                // Gold card backs get an effective coin price and no gem price; every other
                // currency is treated as gems.
                rows.Add(Row(b.Id, percent, coins ? Cut(b.Price, percent) : null, coins ? null : Cut(b.Price, percent), null));
            }

            foreach (var f in FramesConfig.Catalog) // frames: per-term prices, cheapest as the row's price
            {
                if (f.Prices == null || f.Prices.Count == 0) continue;
                var terms = new Dictionary<string, object>();
                var cheapest = int.MaxValue;
                foreach (var kv in f.Prices)
                {
                    // Every term is cut by 20 percent, while the row's price is the cut of the
                    // cheapest undiscounted term.
                    terms[FrameWire.Name(kv.Key)] = (long)Cut(kv.Value, 20);
                    cheapest = Math.Min(cheapest, kv.Value);
                }
                rows.Add(Row(FrameWire.ServerId(f.Id), 20, null, Cut(cheapest, 20), terms));
            }

            OfferPrices.Absorb(rows);
        }

        /// <summary>
        /// The end time is three days from each call, in round-trip ISO form; absent prices are
        /// stored as null values rather than left out.
        /// </summary>
        static Dictionary<string, object> Row(string id, int percent, int? coins, int? gems, Dictionary<string, object> terms)
            => new()
            {
                ["id"] = id,
                ["discountPercent"] = (long)percent,
                ["discountEndsAt"] = DateTimeOffset.UtcNow.AddDays(3).ToString("o"),
                ["effectivePriceCoins"] = coins.HasValue ? (long)coins.Value : (object)null,
                ["effectivePriceGems"] = gems.HasValue ? (long)gems.Value : (object)null,
                ["effectiveTermPricesGems"] = terms,
            };
    }
}
