/*
 * The Offers tab's hero: one bundle as a large card with a floating gem over a glow, its name, a
 * perk row for each thing it grants and its live price. It sets the fields StartAmbient animates.
 */
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Store
{
    public sealed partial class StoreScreen
    {
        /// <summary>
        /// An owned once-per-account bundle shows the owned label and has no tap, like the Majlis
        /// card; otherwise the whole card opens the purchase sheet.
        /// </summary>
        private VisualElement Hero(StoreProduct product)
        {
            var owned = OwnedOnce.Owns(product);
            _hero = StoreUi.Gradient(143.1f, 24f, KkColors.Hex(0x7A2A52), KkColors.Hex(0x2A0A1E));
            KkUi.Place(_hero, 380, 104, 420, 262, 844);

            _heroGlow = KkUi.Glow(KkColors.Gold500.WithAlpha(0.6f));
            _heroGlow.Abs(20f, 51f, 160f, 160f);
            _hero.Add(_heroGlow);
            _heroGem = KkUi.Icon("gem", 96);
            _heroGem.Abs(52f, 83f, 96f, 96f);
            _hero.Add(_heroGem);

            var column = KkUi.Column(Align.FlexEnd);
            KkUi.Place(column, 190, 18, 206, 226, 420);
            column.style.justifyContent = Justify.Center;
            var title = Kk.Text(product.Name, 22, KkFont.Title, KkColors.TextPrimary, TextAnchor.MiddleRight);
            title.style.height = 30;
            title.style.width = 206;
            Kk.Fit(title, 12);
            column.Add(title);
            column.Add(KkUi.Gap(0, 8));
            if (product.Gems > 0) column.Add(Perk(StoreFormat.Amount(product.TotalGems), "gem"));
            if (product.Coins > 0) column.Add(Perk(StoreFormat.Amount(product.Coins), "gold"));
            foreach (var id in product.ItemIds) column.Add(Perk(Loc.Tr("store.frames." + id), "crown"));
            column.Add(KkUi.Gap(0, 10));

            var price = StoreUi.ReadingRow(30);
            price.Add(owned ? StoreUi.PriceChip(Loc.Tr("store.iap.owned_label"), false)
                : StoreUi.LivePrice(StoreUi.PriceChip(StoreFormat.Price(product)), () => StoreFormat.Price(product)));
            // The discount pill shows only when the catalogue gives one.
            if (product.DiscountPercent > 0)
            {
                price.Add(KkUi.Gap(8, 0));
                price.Add(StoreUi.GoldPill("-" + product.DiscountPercent + "%"));
            }
            column.Add(price);
            _hero.Add(column);

            if (owned) _hero.style.opacity = StoreUi.OwnedOpacity;
            else Kk.Tap(_hero, () => Buy(product));
            return _hero;
        }
    }
}
