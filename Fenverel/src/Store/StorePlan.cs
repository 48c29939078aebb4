/*
 * Works out, before payment, everything one purchase deposits: a list of currency credits with
 * their transaction titles, plus the item ids to grant. Gem packs get a doubled deposit while the
 * first-charge offer is still open. Current balances are read from WalletStore to show what the
 * wallet will hold afterwards.
 */
using System.Collections.Generic;
using Fenverel.Shell.Data;

namespace Fenverel.Store
{
    // What one purchase will grant.
    public readonly struct PurchaseCredit
    {
        public readonly Currency Currency;
        public readonly int Amount;
        public readonly string TitleKey;
        public readonly string[] Args;

        public PurchaseCredit(Currency c, int amount, string titleKey, string[] args = null)
        { Currency = c; Amount = amount; TitleKey = titleKey; Args = args ?? System.Array.Empty<string>(); }
    }

    public sealed class PurchasePlan
    {
        public readonly StoreProduct Product;
        public readonly bool FirstChargeApplied;
        public readonly List<PurchaseCredit> Credits = new List<PurchaseCredit>();
        public readonly List<string> ItemIds = new List<string>();

        public PurchasePlan(StoreProduct product, bool firstChargeAvailable)
        {
            Product = product;
            // The first-charge offer applies only to gem packs, even while it is still available.
            FirstChargeApplied = firstChargeAvailable && product.Kind == ProductKind.GemPack;

            // For a pack of 300 gems with 30 bonus and the offer open, the credits are 300, 30 and
            // a first-charge 330, so Gained(Gems) is 660, twice the total.
            if (product.Gems > 0) Credits.Add(new PurchaseCredit(Currency.Gems, product.Gems, product.TxTitleKey, product.TxArgs));
            if (product.BonusGems > 0) Credits.Add(new PurchaseCredit(Currency.Gems, product.BonusGems, "wallet.tx.pack_bonus"));
            // Doubles the totals above, including the bonus, as one deposit.
            if (FirstChargeApplied) Credits.Add(new PurchaseCredit(Currency.Gems, product.TotalGems, "wallet.tx.first_charge"));
            if (product.Coins > 0) Credits.Add(new PurchaseCredit(Currency.Coins, product.Coins, product.TxTitleKey, product.TxArgs));

            ItemIds.AddRange(product.ItemIds);
            if (FirstChargeApplied) ItemIds.Add(StoreConfig.FirstChargeItemId);
        }

        /// <summary>
        /// The offer counts as available until the profile records a claim; building a plan never
        /// marks it claimed.
        /// </summary>
        public static PurchasePlan For(StoreProduct product) => new PurchasePlan(product, !StoreProfile.FirstChargeClaimed);

        public long Gained(Currency c)
        {
            long sum = 0;
            // Summed as long so several large credits cannot overflow an int.
            foreach (var p in Credits) if (p.Currency == c) sum += p.Amount;
            return sum;
        }

        /// <summary>
        /// Gems whenever the plan grants any, otherwise coins, even for a plan that grants only
        /// items.
        /// </summary>
        public Currency HeadlineCurrency => Gained(Currency.Gems) > 0 ? Currency.Gems : Currency.Coins;
        public long BalanceAfter(Currency c) => (c == Currency.Gems ? WalletStore.Gems : WalletStore.Coins) + Gained(c);
    }
}
