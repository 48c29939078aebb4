/*
 * Turns subscription plans and their status into display strings: prices, weekly cost, savings
 * against a shorter base plan, counts in Arabic plural forms and a remaining-time countdown.
 * Prices prefer the store's charged price through SarStorePrice and fall back to the server's
 * PriceSar only when no usable store price exists. Two plans are compared only when both prices
 * come from the same source. Remaining reads the status on its server clock and reports a tone
 * alongside the text.
 */
using UnityEngine;
using Loc = Fenverel.Core.Loc;

namespace Fenverel.Store
{
    /// <summary>
    /// Turns a plan and its status into the words the screens show, and settles the active plan's
    /// remaining time on the server clock.
    /// </summary>
    public static class SubscriptionFormat
    {
        /// <summary>
        /// What the player is charged for — the store's own label for the plan's product
        /// (<see cref="Iap.Label"/>), with the server's riyal price as the fallback.
        /// </summary>
        public static PriceLabel Label(SubscriptionPlan plan)
            => Iap.Label(IapProducts.ForPlan(plan.Period), plan.PriceSar > 0 ? (decimal)plan.PriceSar : 0m);

        /// <summary>The shown price — <see cref="Label"/> put where this language says it.</summary>
        public static string Price(SubscriptionPlan plan) => StoreFormat.Shown(Label(plan));

        /// <summary>
        /// The amount and code the store charges for the plan's product.
        /// </summary>
        public static StorePrice? StorePriceOf(SubscriptionPlan plan)
            => Iap.StorePriceOf(IapProducts.ForPlan(plan.Period));

        /// <summary>
        /// Plans shorter than a week get no weekly figure. Example: a 30-day plan at 60 gives weeks
        /// = 30/7 ≈ 4.2857, which is about 14 per week.
        /// </summary>
        public static string PerWeek(SubscriptionPlan plan)
        {
            if (plan.DurationDays < 7) return null;
            decimal weeks = plan.DurationDays / 7m;
            var sar = SarStorePrice(plan);
            if (sar != null) return PriceText.WithAmount(sar.Value, sar.Value.Amount / weeks);
            // Otherwise the server's riyal price, shaped to this language.
            return plan.PriceSar > 0 ? PriceText.Riyals((decimal)plan.PriceSar / weeks, Loc.Loc.IsRtl) : null;
        }

        /// <summary>The plan's store price, when it is positive and either only charged prices count or it is in riyals.</summary>
        static StorePrice? SarStorePrice(SubscriptionPlan plan)
        {
            var store = StorePriceOf(plan);
            // A store price counts only when it is positive and either ChargedPriceOnly is set or
            // it is in SAR. Otherwise the result is null, which sends callers to the server
            // riyals.
            return store != null && store.Value.Amount > 0m && (Iap.ChargedPriceOnly || store.Value.Currency == "SAR")
                ? store
                : (StorePrice?)null;
        }

        /// <summary>Per-week cost against the lower base — whole percent, 0 when there is none.</summary>
        public static int Saving(SubscriptionPlan week, SubscriptionPlan plan)
        {
            // A weekly plan measured against itself has no saving, so this returns 0 before any
            // price lookup.
            if (week == null || plan == null || plan.Period == SubscriptionPeriod.Week) return 0;
            var base7 = SarStorePrice(week);
            var sar = SarStorePrice(plan);
            // Store amounts are used only when both plans have one. If either side lacks a store
            // price, the code falls through to the riyal comparison below.
            if (base7 != null && sar != null)
                return PriceText.Saving(base7.Value.Amount, week.DurationDays, sar.Value.Amount, plan.DurationDays);
            // No store price on both sides: compare the server's riyals.
            if (week.PriceSar <= 0 || plan.PriceSar <= 0) return 0;
            return PriceText.Saving((decimal)week.PriceSar, week.DurationDays, (decimal)plan.PriceSar, plan.DurationDays);
        }

        /// <summary>
        /// The plan this plan's price is compared against — a month against a week, a year against
        /// a month — and how many of the base make up this plan. Null for any other period.
        /// </summary>
        public static SubscriptionPeriod? SavingBase(SubscriptionPeriod period, out int count)
        {
            // count is how many base plans one plan spans: a month is measured against 4 weeks and
            // a year against 12 months.
            switch (period)
            {
                case SubscriptionPeriod.Month: count = 4; return SubscriptionPeriod.Week;
                case SubscriptionPeriod.Year: count = 12; return SubscriptionPeriod.Month;
                default: count = 0; return null;
            }
        }

        /// <summary>
        /// What this plan saves against its period's base, as display text, with the percentage.
        /// False means <b>draw nothing</b>: no base plan, no comparable prices, or no saving.
        /// </summary>
        public static bool Saved(SubscriptionCatalog catalog, SubscriptionPlan plan, out string saved, out int percent)
        {
            saved = null;
            percent = 0;
            if (catalog == null || plan == null) return false;
            var basePeriod = SavingBase(plan.Period, out int count);
            if (basePeriod == null) return false;
            SubscriptionPlan baseline = null;
            // The loop does not stop early, so if the catalogue holds several plans of the base
            // period, the last one becomes the baseline.
            foreach (var p in catalog.Plans)
                if (p.Period == basePeriod.Value) baseline = p;
            if (baseline == null) return false;

            var baseSar = SarStorePrice(baseline);
            var shownSar = SarStorePrice(plan);
            // Goes on only when both sides have a usable store price or neither does. Mixing a
            // store price with server riyals returns false.
            if (baseSar != null != (shownSar != null)) return false;
            if (baseSar != null)
            {
                // Amounts in different currencies cannot be compared, so nothing is drawn.
                if (baseSar.Value.Currency != shownSar.Value.Currency) return false;
                if (!PriceText.SavedAgainst(baseSar.Value.Amount, count, shownSar.Value.Amount,
                    out var storeSave, out percent)) return false;
                // If the store price cannot be shaped and the currency is SAR, the riyal formatter
                // is used instead. Any other currency with no text returns false.
                saved = PriceText.WithAmount(shownSar.Value, storeSave)
                    ?? (shownSar.Value.Currency == "SAR"
                        ? PriceText.Riyals(storeSave, Loc.Loc.IsRtl)
                        : null);
                return saved != null;
            }

            // No store price: riyals on both sides.
            if (baseline.PriceSar <= 0 || plan.PriceSar <= 0) return false;
            if (!PriceText.SavedAgainst((decimal)baseline.PriceSar, count, (decimal)plan.PriceSar,
                out var sarSave, out percent)) return false;
            saved = PriceText.Riyals(sarSave, Loc.Loc.IsRtl);
            return true;
        }


        /// <summary>An integer with its day label, in Arabic's plural forms.</summary>
        public static string Days(int n)
        {
            // CLDR number form by tens AND hundreds: 101–110 is few where 1–10 is, 111–199 is many
            // where 11–99 is.
            int mod = n % 100;
            // Examples: 0 is zero and 2 is two. 103 has mod 3 and is few, 111 has mod 11 and is
            // many, and 100 has mod 0 and falls to other.
            string form =
                n == 0 ? "zero"
                : n == 1 ? "one"
                : n == 2 ? "two"
                : mod is >= 3 and <= 10 ? "few"
                : mod >= 11 ? "many" : "other";
            return Loc.Loc.Tr("subscriptions.days." + form, n);
        }

        /// <summary>One- and two-unit remaining-time nouns use Arabic's dual/singular words.</summary>
        static string Form(int n)
        {
            // Unlike Days, 0 and 100 land in many here, because any mod outside 3–10 is many
            // unless n is exactly 1 or 2. 13 is many, 101 is many and 105 is few.
            int mod = n % 100;
            if (n == 1) return "one";
            if (n == 2) return "two";
            if (mod < 3 || mod > 10) return "many";
            return "few";
        }

        public static string RemainingDays(int n) => Loc.Loc.Tr("subscriptions.remaining.day." + Form(n), n);
        public static string Hours(int n) => Loc.Loc.Tr("subscriptions.remaining.hour." + Form(n), n);

        /// <summary>
        /// Uses the enum name lowercased, so Month gives month in every localisation key built from
        /// it.
        /// </summary>
        public static string PeriodKey(SubscriptionPeriod p) => p.ToString().ToLowerInvariant();

        public static string Period(SubscriptionPeriod p) => Loc.Loc.Tr("subscriptions.period." + PeriodKey(p));

        /// <summary>The plan's term as "period · duration", for the chips and the summary lines.</summary>
        public static string Duration(SubscriptionPlan p)
            => Loc.Loc.Tr("subscriptions.per." + PeriodKey(p.Period)) + " · " + Days(p.DurationDays);

        /// <summary>d/m/yyyy.</summary>
        public static string Date(System.DateTime? d)
            => d == null ? "—" : d.Value.Day + "/" + d.Value.Month + "/" + d.Value.Year;

        /// <summary>
        /// How long the active plan has left, on the server's clock.
        /// </summary>
        public static string Remaining(SubscriptionStatus s, System.DateTime deviceNow, out int tone)
        {
            // tone is 0 when there is nothing to count down, 1 when under a day remains and 2 once
            // the plan has ended.
            tone = 0;
            if (s == null) return null;
            // Expiry is measured against this server-adjusted time rather than against deviceNow
            // directly.
            var now = s.ServerNow(deviceNow);

            if (s.Active && s.ExpiresAt.HasValue)
            {
                var left = s.ExpiresAt.Value - now;
                // Zero or negative time left counts as ended, even while Active is still set.
                if (left <= System.TimeSpan.Zero) { tone = 2; return Ended; }
                // Under a day it counts in whole hours, otherwise in whole days, both rounded up.
                if (left < System.TimeSpan.FromHours(24))
                {
                    tone = 1;
                    // Example: 3 hours 30 minutes left rounds up to 4 hours.
                    return Loc.Loc.Tr("subscriptions.remaining.today", Hours(Ceil(left, System.TimeSpan.FromHours(1))));
                }
                // Example: 25 hours left is 1 whole day plus a remainder, so it shows 2 days,
                // while exactly 48 hours also shows 2.
                return Loc.Loc.Tr("subscriptions.remaining.days", RemainingDays(Ceil(left, System.TimeSpan.FromHours(24))));
            }

            // A status that is inactive or has no expiry shows ended only if it has expired
            // before, and otherwise shows nothing.
            if (s.LastExpiredAt.HasValue) { tone = 2; return Ended; }

            // Nothing to count down.
            return null;
        }

        static string Ended => Loc.Loc.Tr("subscriptions.remaining.ended") + " · " + Loc.Loc.Tr("subscriptions.remaining.renew");

        static int Ceil(System.TimeSpan left, System.TimeSpan unit)
        {
            // Integer tick division floors the result, and any remainder adds one, so positive
            // spans round up to the next whole unit.
            long whole = left.Ticks / unit.Ticks;
            return (int)(left.Ticks % unit.Ticks == 0 ? whole : whole + 1);
        }
    }
}
