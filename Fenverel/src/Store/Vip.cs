/*
 * Holds the membership helpers and the widget-gallery fixtures for the subscription pages. Vip is
 * the one place that reports whether the player is a member, with an override for the gallery; it
 * forwards change events to SubscriptionService and sends gated rules to the plans page. VipDev
 * maps a gallery name to a screen, usually replacing Iap with a dev store priced from a SAR table,
 * and supplies a fixed catalog and status. VipDevTab hosts the plans view inside the store tab
 * frame, and VipDevScreen opens a sheet or card over a shell page after a short delay, clearing
 * its overrides when disposed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
namespace Fenverel.Store
{
    /// <summary>Rules read through this, never a plan id.</summary>
    public static class Vip
    {
        /// <summary>Gallery override of the live status; null reads the
        /// player's own subscription.</summary>
        internal static bool? DevActive;
        /// <summary>
        /// DevActive wins whenever it is set; otherwise this is true only for a non-null status
        /// whose Active is true.
        /// </summary>
        public static bool Active => DevActive ?? (SubscriptionService.Mine is { Active: true });
        /// <summary>
        /// Handlers are added to and removed from SubscriptionService.Changed directly, so this and
        /// the service event share one handler list.
        /// </summary>
        public static event Action Changed { add => SubscriptionService.Changed += value; remove => SubscriptionService.Changed -= value; }

        /// <summary>Sends a gated rule to the plans through
        /// <see cref="UpsellHandler"/>.</summary>
        public static void Upsell(Router router, string perk)
        {
            // With a null router, both entry points return quietly instead of throwing.
            if (router == null) return;
            UpsellHandler(router, perk);
        }

        /// <summary>
        /// Replaceable; the default ignores the perk and pushes the plans page without it, unlike
        /// OpenPlans, which passes the perk on.
        /// </summary>
        public static Action<Router, string> UpsellHandler = (router, perk) => router.Push(new SubscriptionsScreen());

        /// <summary>Straight to the plans page.</summary>
        public static void OpenPlans(Router router, string perk = null)
        {
            if (router == null) return;
            router.Push(new SubscriptionsScreen(perk));
        }

        /// <summary>The two codes a VIP-only rule answers with.</summary>
        public static bool IsVipError(string code) => code == "VIP_REQUIRED" || code == "SUBSCRIPTION_REQUIRED";
    }

    /// <summary>Widget-gallery mockup fixtures for the subscription pages.</summary>
    public static class VipDev
    {
        /// <summary>The mockup's own prices, in SAR.</summary>
        private static readonly decimal[] MockupPrices = { 10.75m, 32.25m, 251.55m };
        /// <summary>The live shelf's prices, in SAR.</summary>
        private static readonly decimal[] LivePrices = { 9.99m, 29.99m, 249.99m };

        /// <summary>
        /// Unknown names return null. Each _en name builds the same screen as its plain name;
        /// MockupStore picks digits and currency text from Loc.IsRtl when the case runs.
        /// </summary>
        public static KkScreen Named(string name)
        {
            switch (name)
            {
                case "vip_upsell":
                    return new VipDevScreen(VipDevScreen.Kind.Upsell);
                case "vip_plans":
                    return new SubscriptionsScreen("double_xp", Fixture(false));
                case "vip_plans_active":
                    return new SubscriptionsScreen(null, Fixture(true));
                case "vip_plans_store":
                    // A dev store with an empty price table, marked restorable.
                    Iap.Override(new DevIapStore(new Dictionary<string, StorePrice>(), true) { Restorable = true });
                    return new SubscriptionsScreen(null, Fixture(false));
                case "vip_plans_store_active":
                    Iap.Override(new DevIapStore(new Dictionary<string, StorePrice>(), true) { Restorable = true });
                    return new SubscriptionsScreen(null, Fixture(true));
                case "vip_ended":
                case "vip_ended_en":
                    Iap.Override(MockupStore(MockupPrices));
                    return new SubscriptionsScreen(null, Fixture(Kind.Ended));
                case "vip_none":
                case "vip_none_en":
                    Iap.Override(MockupStore(MockupPrices));
                    return new SubscriptionsScreen(null, Fixture(Kind.Never));
                case "vip_member":
                case "vip_member_en":
                    Iap.Override(MockupStore(MockupPrices));
                    return new SubscriptionsScreen(null, Fixture(Kind.Member));
                case "vip_ended_live":
                    // Here the store and the catalog both take LivePrices; the other Fixture calls
                    // fall back to MockupPrices.
                    Iap.Override(MockupStore(LivePrices));
                    return new SubscriptionsScreen(null, Fixture(Kind.Ended, LivePrices));
                // The same page with the dev store out of the way.
                case "vip_ended_reference":
                    Iap.Override(null);
                    return new SubscriptionsScreen(null, Fixture(Kind.Ended));
                case "vip_ended_tab":
                    Iap.Override(MockupStore(MockupPrices));
                    return new VipDevTab(Fixture(Kind.Ended));
                case "vip_confirm":
                    return new VipDevScreen(VipDevScreen.Kind.Confirm);
                case "vip_entrance":
                    return new VipDevScreen(VipDevScreen.Kind.Entrance);
                case "vip_daily_gems":
                    return new VipDevScreen(VipDevScreen.Kind.DailyGems);
                default:
                    return null;
            }
        }

        private enum Kind { Never, Ended, Member }

        /// <summary>A dev store whose week, month and year products are priced
        /// at the given SAR figures, formatted for the current direction.</summary>
        private static DevIapStore MockupStore(decimal[] sar)
        {
            var prices = new Dictionary<string, StorePrice>();
            var periods = new[] { SubscriptionPeriod.Week, SubscriptionPeriod.Month, SubscriptionPeriod.Year };
            for (int i = 0; i < 3; i++)
            {
                // Invariant culture keeps a dot as the decimal separator whatever the device
                // locale is.
                string amount = sar[i].ToString("0.00", CultureInfo.InvariantCulture);
                string formatted = Loc.IsRtl ? DevIapStore.ArabicDigits(amount) + " ر.س.\u200F" : "SAR " + amount;
                prices[IapProducts.ForPlan(periods[i])] = new StorePrice(sar[i], "SAR", formatted);
            }
            return new DevIapStore(prices, true) { Restorable = true };
        }

        private static SubscriptionsView.Fixture Fixture(bool active) => Fixture(active ? Kind.Member : Kind.Never);
        /// <summary>
        /// Builds week, month and year plans of 7, 30 and 365 days, priced from sar by the same
        /// index as MockupStore and converted from decimal to double.
        /// </summary>
        private static SubscriptionsView.Fixture Fixture(Kind kind, decimal[] sar = null)
        {
            sar = sar ?? MockupPrices;
            var catalog = new SubscriptionCatalog { DemoPurchases = true };
            catalog.Plans.Add(new SubscriptionPlan { Id = "week", Period = SubscriptionPeriod.Week, DurationDays = 7, PriceSar = (double)sar[0] });
            catalog.Plans.Add(new SubscriptionPlan { Id = "month", Period = SubscriptionPeriod.Month, DurationDays = 30, PriceSar = (double)sar[1] });
            catalog.Plans.Add(new SubscriptionPlan { Id = "year", Period = SubscriptionPeriod.Year, DurationDays = 365, PriceSar = (double)sar[2] });
            var status = kind switch
            {
                // Ended three days ago.
                Kind.Ended => new SubscriptionStatus { Active = false, Period = SubscriptionPeriod.Month, LastExpiredAt = DateTime.Now.AddDays(-3) },
                Kind.Member => new SubscriptionStatus { Active = true, Period = SubscriptionPeriod.Month, ExpiresAt = DateTime.Now.AddDays(11.5) },
                _ => SubscriptionStatus.None,
            };
            return new SubscriptionsView.Fixture { Catalog = catalog, Status = status };
        }
    }

    /// <summary>The plans page as a pane inside the store's tab frame.</summary>
    public sealed class VipDevTab : StorePage
    {
        private readonly SubscriptionsView.Fixture _fixture;
        private SubscriptionsView _view;

        public VipDevTab(SubscriptionsView.Fixture fixture) => _fixture = fixture;

        public override void Build()
        {
            // The view is given this page and the fixture in place of live data.
            _view = new SubscriptionsView(this, 276f, null, _fixture);
            KkUi.Place(_view, 44f, 104f, 756f, 276f, 844f);
            Root.Add(_view);
            // The header is added after the view, so it comes later among Root's children.
            StoreHeader("subscriptions.title", true);
        }

        public override void OnEnter() => EnterStoreHeader();

        /// <summary>
        /// Releases the view that Build created.
        /// </summary>
        protected override void OnDispose() => _view.Dispose();
    }

    /// <summary>Gallery screen that opens one of the VIP sheets or cards over
    /// a plain shell page.</summary>
    public sealed class VipDevScreen : Fenverel.Shell.ShellScreen
    {
        public enum Kind { Upsell, Entrance, DailyGems, Confirm }

        private readonly Kind _kind;
        public VipDevScreen(Kind kind) => _kind = kind;

        public override void Build()
        {
            Header("subscriptions.title");
        }

        public override void OnEnter()
        {
            EnterHeader();
            switch (_kind)
            {
                case Kind.Upsell:
                    // Opens 300 ms after OnEnter, once the screen has entered.
                    Root.schedule.Execute(() => Router.Open(new VipUpsellSheet("double_xp"))).StartingIn(300);
                    break;
                case Kind.Confirm:
                    Root.schedule.Execute(() => Router.Open(new SubscriptionConfirmSheet(
                        new SubscriptionPlan { Id = "month", Period = SubscriptionPeriod.Month, DurationDays = 30, PriceSar = 29.99 },
                        false, (_, _) => { }))).StartingIn(300);
                    break;
                case Kind.Entrance:
                    VipEntrance.Install();
                    Root.schedule.Execute(() => VipLook.Entrance(Root, Loc.IsRtl ? "سامي نور" : "Sami Noor", true)).StartingIn(400);
                    break;
                case Kind.DailyGems:
                    // Forces membership on and seeds a claimable 20-gem state; OnDispose clears
                    // both.
                    Vip.DevActive = true;
                    VipDailyGems.DevSet(new VipDailyGemsState { CanClaim = true, Gems = 20 });
                    var pill = VipLook.Pill(100f, 34f);
                    KkUi.Place(pill, 330f, 72f, 100f, 34f, 844f);
                    Root.Add(pill);
                    var home = new VipDailyGemsCard(380f, 56f, null, null);
                    KkUi.Place(home, 232f, 320f, 380f, 56f, 844f);
                    Root.Add(home);
                    Root.schedule.Execute(() => Router.Open(new VipDailyGemsSheet())).StartingIn(300);
                    break;
            }
        }

        protected override void OnDispose()
        {
            // Only DailyGems sets these overrides, so only that kind sets them back to null.
            if (_kind == Kind.DailyGems)
            {
                Vip.DevActive = null;
                VipDailyGems.DevSet(null);
            }
        }
    }
}
