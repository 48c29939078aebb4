/*
 * Holds the store's number and price formatting, the invite milestone ladder, the route table that
 * builds store screens, the StorePage base and the tabbed StoreScreen. StoreRoutes creates fresh
 * screens and opens purchase sheets through a Router. StorePage builds a header carrying a
 * wallet-chip strip and hands those same chips to every PurchaseSheet it opens. StoreScreen builds
 * its tab bar once, then clears and rebuilds only its body when the tab changes or when an Iap
 * price, ownership, theme or offer-price event arrives. Those four events are subscribed in Build
 * and unsubscribed in OnDispose, and each handler ignores events that don't concern the visible
 * tab.
 */
using System;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using Fenverel.Shell;
using Fenverel.Themes;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Store
{
    /// <summary>
    /// Every number here is formatted with the invariant culture, so digits and separators don't
    /// follow the device locale. Amount groups thousands, so 1234567 becomes "1,234,567" and 0
    /// becomes "0". Label turns the reference price from halalas into a decimal, so 1999 becomes
    /// 19.99, and passes it to Iap as the fallback. Shown passes the localized loading and in-store
    /// texts to PriceLabel.Or. Clock pads each part to two digits, so (1, 5, 9) becomes "01:05:09",
    /// and the "00" format keeps any extra digits rather than cutting them.
    /// </summary>
    public static class StoreFormat
    {
        /// <summary>Grouped thousands for gem/coin amounts.</summary>
        public static string Amount(long v) => v.ToString("#,0", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Negative values are negated before grouping and get the Unicode minus sign instead of a
        /// hyphen, so -1500 gives "−1,500" and 250 gives "+250"; zero counts as positive and shows
        /// "+0".
        /// </summary>
        public static string Signed(long v) => v >= 0 ? "+" + Amount(v) : "−" + Amount(-v);

        /// <summary>Store price from the Iap cache, with the reference price as fallback.</summary>
        public static PriceLabel Label(StoreProduct p) => Iap.Label(IapProducts.ForCatalog(p.Id), p.ReferenceHalalas / 100m);

        /// <summary>Store price for cards, pills, CTAs.</summary>
        public static string Price(StoreProduct p) => Shown(Label(p));

        /// <summary>What a Label shows, with the loading and in-store fallbacks.</summary>
        public static string Shown(PriceLabel label) => label.Or(Loc.Tr("price.loading"), Loc.Tr("price.in_store"));

        /// <summary>Countdown read — HH:MM:SS.</summary>
        public static string Clock(int h, int m, int s)
            => h.ToString("00", System.Globalization.CultureInfo.InvariantCulture) + ":"
             + m.ToString("00", System.Globalization.CultureInfo.InvariantCulture) + ":"
             + s.ToString("00", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>Earn-by-inviting ladder shared by InviteScreen and the store's invite badge.</summary>
    public static class InviteLadder
    {
        /// <summary>
        /// Equals the last milestone's At, and Remaining never reports more than this.
        /// </summary>
        public const int Target = 10;

        /// <summary>
        /// Listed in ascending At order; StateOf depends on this order to treat the first unreached
        /// entry as the next one up.
        /// </summary>
        public static readonly (int At, string RewardKey, string Icon)[] Milestones =
        {
            (1, "store.invite.reward_1", "gem"),
            (3, "store.invite.reward_3", "ribbon"),
            (5, "store.invite.reward_5", "tent"),
            (10, "store.invite.reward_10", "crown"),
        };

        /// <summary>0 reached · 1 next up · 2 locked, for `joined` inviters so far.</summary>
        public static int StateOf(int index, int joined)
        {
            // A milestone counts as reached once joined is at least its At, whatever the other
            // milestones show.
            if (joined >= Milestones[index].At) return 0;
            // Finds the first milestone not yet reached: that one is "next up" and every later one
            // is locked. With joined = 2, index 0 (At 1) is already reached, the loop stops at i =
            // 1 (At 3), so index 1 gives 1 and indexes 2 and 3 give 2.
            for (var i = 0; i < Milestones.Length; i++)
                if (joined < Milestones[i].At) return i == index ? 1 : 2;
            return 2;
        }

        /// <summary>
        /// The count still needed for a milestone. With joined = 2 and index 2 (At 5) this is 3. A
        /// reached milestone goes negative and is clamped to 0, and the result is capped at Target.
        /// </summary>
        public static int Remaining(int index, int joined) => Mathf.Clamp(Milestones[index].At - joined, 0, Target);
    }

    /// <summary>
    /// Each factory builds a new screen on every call and leaves pushing or opening it to the
    /// caller.
    /// </summary>
    public static class StoreRoutes
    {
        public static KkScreen Offers() => new StoreScreen(StoreTab.Offers);
        public static KkScreen Diamonds() => new StoreScreen(StoreTab.Diamonds);
        public static KkScreen Gold() => new StoreScreen(StoreTab.Gold);
        public static KkScreen Store(StoreTab tab) => new StoreScreen(tab);
        public static KkScreen Wallet() => new WalletScreen();
        public static KkScreen Recharge() => new RechargeScreen();
        public static KkScreen Invite() => new InviteScreen();
        public static KkScreen SubscriptionPlans() => new SubscriptionsScreen();
        public static KkScreen SubscriberStats() => new SubscriberStatsScreen();

        /// <summary>
        /// An id that StoreCatalog.ById can't resolve falls back to the HilalFrame item, so this
        /// always returns an item screen.
        /// </summary>
        public static KkScreen Item(string productId)
            => new ItemScreen(StoreCatalog.ById(productId) ?? StoreCatalog.HilalFrame);

        public static KkScreen FrameSources() => new FrameSourcesScreen();

        /// <summary>Opens the once-ever welcome offer sheet and records that it has been
        /// shown. `chips` (optional) is the host's own wallet-chip strip, passed through
        /// to PurchaseSheet. `force` bypasses the once-ever gate. Returns whether a
        /// sheet was opened.</summary>
        public static bool OpenFirstChargeOffer(Router router, StoreWalletChips chips = null, bool force = false)
        {
            // Without force, the sheet never opens again once the offer has been seen or claimed.
            if (!force && (StoreProfile.FirstChargeSeen || StoreProfile.FirstChargeClaimed)) return false;
            // Marked before the sheet opens, so closing the sheet without buying still counts as
            // seen.
            StoreProfile.MarkFirstChargeSeen();
            // The welcome sheet receives a callback. When a product is chosen there, a
            // PurchaseSheet for it opens on the same router with the same chip strip.
            router.Open(new FirstChargeSheet(chips, p => router.Open(new PurchaseSheet(p, chips))));
            return true;
        }

        /// <summary>Opens the in-house purchase flow for a Store catalog product, passing
        /// the host's own wallet-chip strip through. No-op if the product doesn't exist
        /// or is already owned. Returns true if a sheet was opened.</summary>
        public static bool Buy(Router router, string productId, StoreWalletChips chips = null)
        {
            var p = StoreCatalog.ById(productId);
            // An unknown id or a product already owned once returns false without opening
            // anything.
            if (p == null || OwnedOnce.Owns(p)) return false;
            router.Open(new PurchaseSheet(p, chips));
            return true;
        }

        /// <summary>The subscription status line, reusable outside the store screen.
        /// `width` defaults to the price line's width.</summary>
        public static SubscriptionStatusLine ProfileSubscriptionLine(Action openPlans, float width = 234)
            => new SubscriptionStatusLine(openPlans, width);

        /// <summary>Prototype screen names (STORE.md) → store screens.</summary>
        public static KkScreen Named(string name)
        {
            // Maps a screen name to a new screen. The dev names build screens with a preset sheet,
            // fixture or unlock state, so each can be opened directly.
            switch (name)
            {
                case "store": return Offers();
                case "store_diamonds": return Diamonds();
                case "store_gold": return Gold();
                case "store_frames": return Store(StoreTab.Frames);
                case "store_subscriptions": return Store(StoreTab.Subscriptions);
                case "store_sessions": return Store(StoreTab.Sessions);
                case "store_clubs": return Store(StoreTab.Clubs);
                case "store_sessions_bint":
                    // Sets the shared ThemesStore.Game before building, and the change stays in
                    // place after this screen is gone.
                    ThemesStore.Game = ThemeGame.Bint;
                    return Store(StoreTab.Sessions);
                case "store_confirm": return new StoreScreen(StoreTab.Diamonds, devSheet: "confirm");
                case "store_success": return new StoreScreen(StoreTab.Offers, devSheet: "success");
                case "store_first_charge": return new StoreScreen(StoreTab.Offers, devSheet: "first");
                case "wallet": return Wallet();
                case "recharge": return Recharge();
                case "invite": return Invite();
                case "subscriptions": return SubscriptionPlans();
                case "subscriber_stats": return SubscriberStats();
                case "subscriber_stats_dev": return new SubscriberStatsScreen(fixture: SubscriberStatsScreen.DevFixture(false));
                case "subscriber_stats_locked_dev": return new SubscriberStatsScreen(fixture: SubscriberStatsScreen.DevFixture(true));
                case "presets_dev": return new PresetsDevScreen(canSave: true);
                case "presets_locked_dev": return new PresetsDevScreen(canSave: false);
                case "store_item": return Item("frame_hilal");
                case "store_item_confirm": return new ItemScreen(StoreCatalog.HilalFrame) { DevOpenConfirm = true };
                case "frame_sources": return FrameSources();
                case "frame_renewal_dev": return new FrameRenewalDevScreen();
                // Any other name is tried against the VIP dev routes first, then the IAP dev
                // store.
                default: return VipDev.Named(name) ?? DevIapStore.Named(name);
            }
        }
    }

    /// <summary>A store-surface screen: its header carries the wallet-chip strip.
    /// The hosting screens (store, wallet, recharge, invite, item) share it and keep
    /// their own chips for purchase sheets.</summary>
    public abstract class StorePage : ShellScreen
    {
        /// <summary>
        /// Set only when StoreHeader is called with chips; otherwise it stays null, and Buy and
        /// FirstChargeOffer pass null on to their sheets.
        /// </summary>
        protected StoreWalletChips Chips { get; private set; }

        /// <summary>
        /// Gives other code in the assembly read access to the same strip the header shows.
        /// </summary>
        internal StoreWalletChips WalletChips => Chips;

        protected KkHeader StoreHeader(string titleKey, bool chips = true)
        {
            var header = Header(titleKey);
            if (chips)
            {
                // A tap on the diamonds chip pushes the Diamonds tab, and a tap on the gold chip
                // pushes the wallet screen.
                Chips = new StoreWalletChips(
                    onGems: () => Router.Push(StoreRoutes.Diamonds()),
                    onCoins: () => Router.Push(StoreRoutes.Wallet()));
                header.Trailing.Add(Chips);
            }
            return header;
        }

        /// <summary>Title + wallet chips ease in together on enter.</summary>
        protected void EnterStoreHeader()
        {
            EnterHeader();
            // Null-conditional because a header built without chips has no strip to animate.
            Chips?.Intro();
        }

        /// <summary>
        /// Passes OnPurchaseClosed so a subclass can refresh after the sheet closes. Unlike
        /// StoreRoutes.Buy, there is no owned check here.
        /// </summary>
        protected void Buy(StoreProduct product) => Router.Open(new PurchaseSheet(product, Chips, OnPurchaseClosed));

        /// <summary>Fires when a `PurchaseSheet` opened by Buy closes. Default no-op.</summary>
        protected virtual void OnPurchaseClosed() {}

        /// <summary>Opens the first-charge sheet. `force` bypasses the once-ever gate.
        /// Returns whether a sheet was opened.</summary>
        protected bool FirstChargeOffer(bool force)
            => StoreRoutes.OpenFirstChargeOffer(Router, Chips, force);
    }

    public sealed partial class StoreScreen : StorePage
    {
        /// <summary>
        /// Sets the left-to-right order of the tab pills, and its indexes line up with _pills and
        /// _pillLabels. A StoreTab not listed here gets no pill.
        /// </summary>
        private static readonly StoreTab[] Tabs =
        {
            StoreTab.Offers, StoreTab.Diamonds, StoreTab.Gold, StoreTab.Sessions,
            StoreTab.Clubs, StoreTab.Frames, StoreTab.Subscriptions,
        };

        private StoreTab _tab;
        private readonly string _devSheet; // dev: open a PurchaseSheet on first frame
        private VisualElement _bar, _body;
        /// <summary>
        /// Exists only while the Subscriptions tab is shown; Rebuild and OnDispose dispose it.
        /// </summary>
        private SubscriptionsView _subs;
        /// <summary>
        /// Read by StartAmbient for the floating gem and glow loops, which run only while _hero is
        /// set.
        /// </summary>
        private VisualElement _heroGem, _heroGlow;
        private KkBox _hero;
        /// <summary>
        /// Filled once in BuildTabs, at the same index as the tab in Tabs, and repainted by
        /// PaintTabs.
        /// </summary>
        private readonly VisualElement[] _pills = new VisualElement[Tabs.Length];
        private readonly Label[] _pillLabels = new Label[Tabs.Length];

        public StoreScreen(StoreTab tab = StoreTab.Offers, string devSheet = null)
        {
            _tab = tab;
            _devSheet = devSheet;
        }

        public override void Build()
        {
            // The body is added to Root before the header and tab bar. The bar, added later, is
            // drawn on top of the body.
            _body = Kk.Fill(Kk.Box("body"));
            Root.Add(_body);

            StoreHeader("store.title");
            BuildTabs();
            BuildBody();

            // The handlers rebuild the body when late data arrives. Each subscription here has a
            // matching removal in OnDispose.
            Iap.PricesChanged += OnPrices;
            Iap.StartIfSignedIn();
            OwnedOnce.Changed += OnOwnedOnce;
            OwnedOnce.Refresh();  // so an already-bought bundle shows OWNED on a fresh visit
            ThemesStore.Changed += OnThemes;
            OfferPrices.Changed += OnOffers;
        }

        private void OnOffers()
        {
            // A body with no panel is no longer attached to a visible tree, so rebuilding it would
            // be wasted work.
            if (_body == null || _body.panel == null) return;
            // Offer prices feed only the frames, sessions and clubs tabs.
            if (_tab != StoreTab.Frames && _tab != StoreTab.Sessions && _tab != StoreTab.Clubs) return;
            Rebuild(animate: false); // a late price flips the group prices too
        }

        private void OnThemes()
        {
            if (_body == null || _body.panel == null) return;
            // Theme data is shown only on the sessions and clubs tabs.
            if (_tab != StoreTab.Sessions && _tab != StoreTab.Clubs) return;
            Rebuild(animate: false);
        }

        private void OnOwnedOnce()
        {
            if (_body == null || _body.panel == null) return;
            // Only the Offers tab shows an owned state, on the Majlis bundle card.
            if (_tab != StoreTab.Offers) return;
            Rebuild(animate: false); // a bought bundle flips to OWNED
        }

        private void OnPrices()
        {
            if (_body == null || _body.panel == null) return;
            // The Frames and Subscriptions tabs don't read Iap prices; every other tab rebuilds.
            if (_tab == StoreTab.Frames || _tab == StoreTab.Subscriptions) return;
            Rebuild(animate: false); // a late SKU price flips to live
        }

        /// <summary>
        /// Reloads every data source after a reconnect. The Changed events these trigger then
        /// rebuild the body through the handlers above.
        /// </summary>
        public override void OnReconnected()
        {
            _subs?.Reload();
            Iap.StartIfSignedIn();
            OwnedOnce.Refresh();
            ThemesStore.Refresh();
        }

        /// <summary>
        /// Staggered entry: the header and chips first, the tab bar drops at 0.1 s, and the body's
        /// children rise at 0.18 s.
        /// </summary>
        public override void OnEnter()
        {
            EnterStoreHeader();
            KkMotion.Drop(_bar, 0.1f);
            EnterBody(0.18f);
            if (_devSheet == null) return;
            // A dev sheet opens 500 ms later through the body's scheduler, after the entry
            // animations have started. "confirm" uses the third gem pack, so it needs at least
            // three packs.
            _body.schedule.Execute(() =>
            {
                switch (_devSheet)
                {
                    case "confirm":
                        Router.Open(new PurchaseSheet(StoreCatalog.GemPacks[2], Chips));
                        break;
                    case "success":
                        Router.Open(new PurchaseSheet(StoreCatalog.StarterBundle, Chips, startSuccess: true));
                        break;
                    case "first":
                        // Forced, so the once-ever gate doesn't block the dev preview.
                        FirstChargeOffer(force: true);
                        break;
                }
            }).StartingIn(500);
        }

        public override void OnResume()
        {
            _subs?.Reload();
            // On return to this screen, the sessions and clubs tabs are rebuilt without animation.
            if (_tab == StoreTab.Sessions || _tab == StoreTab.Clubs)
                Rebuild(animate: false);
        }

        /// <summary>
        /// Removes the four handlers added in Build. Otherwise the static events would keep calling
        /// into this disposed screen.
        /// </summary>
        protected override void OnDispose()
        {
            Iap.PricesChanged -= OnPrices;
            OwnedOnce.Changed -= OnOwnedOnce;
            ThemesStore.Changed -= OnThemes;
            OfferPrices.Changed -= OnOffers;
            _subs?.Dispose();
        }

        protected override void StartAmbient()
        {
            // Ambient loops run only on the Offers tab with a hero built; Rebuild stops them
            // before changing the body.
            if (_tab != StoreTab.Offers || _hero == null) return;
            Loop(ShellArt.Float(_heroGem, 0, 5, 2, 3.6f));
            Loop(KkMotion.Glow(_heroGlow, 0.45f, 0.9f, 0.1f, 2.8f));
        }

        // -- tabs ------------------------------------------------------------

        private void BuildTabs()
        {
            _bar = KkUi.Glass(999);
            // In right-to-left locales the row is reversed, so the first tab sits at the right
            // edge. The gap margin at the pill's leading side flips to match.
            _bar.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
            StoreUi.Pad(_bar, 3, 3);
            KkUi.PlaceRight(_bar, 54, 62);
            for (var i = 0; i < Tabs.Length; i++)
            {
                var tab = Tabs[i];
                var pill = Kk.Solid(new Color(0, 0, 0, 0), 999, new Color(0, 0, 0, 0));
                pill.style.height = 30;
                pill.style.justifyContent = Justify.Center;
                StoreUi.Pad(pill, 14, 0);
                if (i > 0)
                {
                    if (Loc.IsRtl) pill.style.marginRight = 2; else pill.style.marginLeft = 2;
                }
                // Sessions takes its label from the themes keys. Other tabs use "store.tab." plus
                // TabKey, so StoreTab.Diamonds reads "store.tab.diamonds".
                var text = Kk.Text(Loc.Tr(tab == StoreTab.Sessions ? "themes.tab_sessions" : "store.tab." + TabKey(tab)), 13, KkFont.BodyBold,
                    KkColors.TextSecondary);
                pill.Add(text);
                // Captures the per-iteration local tab, so each pill selects its own tab.
                Kk.Tap(pill, () => Select(tab));
                _pills[i] = pill;
                _pillLabels[i] = text;
                _bar.Add(pill);
            }
            Root.Add(_bar);
            // First paint has no bounce, because the screen's own entry animation covers it.
            PaintTabs(animate: false);
        }

        /// <summary>
        /// Lowercases only the first character of the enum name, so "Subscriptions" becomes
        /// "subscriptions" and any later capitals are kept.
        /// </summary>
        private static string TabKey(StoreTab t)
            => char.ToLowerInvariant(t.ToString()[0]) + t.ToString().Substring(1);

        /// <summary>
        /// Only the active pill gets the strong fill, stroke and primary text colour, and it
        /// bounces only on a user switch.
        /// </summary>
        private void PaintTabs(bool animate)
        {
            for (var i = 0; i < Tabs.Length; i++)
            {
                var active = Tabs[i] == _tab;
                _pills[i].style.backgroundColor = active ? KkColors.GlassFillStrong : new Color(0, 0, 0, 0);
                Kk.Border(_pills[i], active ? KkColors.GlassStroke : new Color(0, 0, 0, 0));
                _pillLabels[i].style.color = active ? KkColors.TextPrimary : KkColors.TextSecondary;
                if (active && animate) KkMotion.Bounce(_pills[i], 0.1f);
            }
        }

        private void Select(StoreTab tab)
        {
            // Tapping the current tab does nothing, so it neither rebuilds nor replays the
            // animation.
            if (tab == _tab) return;
            _tab = tab;
            PaintTabs(animate: true);
            Rebuild(animate: true);
        }

        /// <summary>
        /// Ambient loops and tweens on the old children stop before the body is cleared, so none
        /// keep animating removed elements. Only a user tab switch passes animate; data-driven
        /// rebuilds keep the content still.
        /// </summary>
        private void Rebuild(bool animate)
        {
            StopAmbient();
            KkMotion.StopTree(_body);
            _subs?.Dispose();
            _subs = null;
            _body.Clear();
            BuildBody();
            if (animate) EnterBody(0);
            StartAmbient();
        }

        private void EnterBody(float delay)
            => KkMotion.RiseChildren(_body, delay);

        // -- bodies ----------------------------------------------------------

        private void BuildBody()
        {
            // Cleared first, so StartAmbient never loops elements left over from the previous
            // tab's body.
            _hero = null;
            switch (_tab)
            {
                case StoreTab.Offers:
                    BuildOffers();
                    break;
                case StoreTab.Diamonds:
                    BuildDiamonds();
                    break;
                case StoreTab.Gold:
                    BuildGold();
                    break;
                case StoreTab.Subscriptions:
                    // Gets this screen so it can raise toasts through ToastText.
                    _subs = new SubscriptionsView(this, 276);
                    KkUi.Place(_subs, 44, 104, 756, 276, 844);
                    _body.Add(_subs);
                    break;
                case StoreTab.Frames:
                    _body.Add(FramesTab.Build(Router));
                    break;
                case StoreTab.Sessions:
                    _body.Add(StoreSessionsTab.Build(Router));
                    // Refreshes after building; the ThemesStore.Changed that follows repaints the
                    // tab through OnThemes.
                    ThemesStore.Refresh();
                    break;
                case StoreTab.Clubs:
                    _body.Add(StoreClubsTab.Build(Router));
                    ThemesStore.Refresh();
                    break;
                default:
                    // Any tab without a body of its own shows the "soon" panel.
                    BuildSoon();
                    break;
            }
        }

        private void BuildOffers()
        {
            _body.Add(Hero(StoreCatalog.StarterBundle));
            var majlis = StoreCatalog.MajlisBundle;
            // Once the bundle is owned, the card shows the owned label and has no tap action, so
            // it can't be bought again.
            var majlisOwned = OwnedOnce.Owns(majlis);
            var majlisCard = StoreUi.SideCard(
                majlis.Name, Loc.Tr("store.offer.majlis_caption"),
                majlisOwned ? Loc.Tr("store.iap.owned_label") : StoreFormat.Price(majlis), KkColors.Hex(0xC23B34),
                KkColors.Hex(0x5E1119), "palette", 44,
                onTap: majlisOwned ? null : () => Buy(majlis));
            KkUi.Place(majlisCard, 44, 104, 326, 126, 844);
            _body.Add(majlisCard);
            _body.Add(WeeklyGoldCard(44, 240));
        }

        /// <summary>Weekly Gold Pass as a plain buy card.</summary>
        private VisualElement WeeklyGoldCard(float x, float y)
        {
            var weekly = StoreCatalog.WeeklyGold;
            var card = StoreUi.SideCard(
                weekly.Name, Loc.Tr("store.offer.weekly_caption", StoreFormat.Amount(weekly.Coins)),
                StoreFormat.Price(weekly), KkColors.Hex(0x6B4A1C), KkColors.Hex(0x2A1A0A), "gold", 52,
                () => Buy(weekly));
            KkUi.Place(card, x, y, 326, 126, 844);
            return card;
        }

        private static VisualElement Perk(string text, string icon)
        {
            var row = StoreUi.ReadingRow(22);
            row.Add(KkUi.Icon(icon, 16));
            row.Add(KkUi.Gap(6, 0));
            row.Add(Kk.Text(text, 13, KkFont.BodyBold, align: TextAnchor.MiddleRight));
            return row;
        }

        private void BuildDiamonds()
        {
            var packs = StoreCatalog.GemPacks;
            for (var i = 0; i < packs.Length; i++)
            {
                // Three columns per row. Column x starts at 568 and moves left by 244, and rows
                // are 132 apart. Pack 4 is at col 1, row 1, so x 324 and y 234.
                int col = i % 3, row = i / 3;
                var card = PackCard(packs[i]);
                KkUi.Place(card, 568 - col * 244, 102 + row * 132, 232, 124, 844);
                _body.Add(card);
            }
            // footnote · discreet receipt line
            var footnote = StoreUi.ReadingRow(18);
            KkUi.PlaceRight(footnote, 44, 364);
            footnote.style.opacity = 0.85f;
            footnote.Add(KkUi.Icon("shield", 14));
            footnote.Add(KkUi.Gap(6, 0));
            // Fixed width with no shrink, so Kk.Fit sizes the note's text instead of the row
            // squeezing it.
            var note = Kk.Text(Loc.Tr("store.diamonds_footnote"), 10, KkFont.BodyBold, KkColors.TextSecondary, TextAnchor.MiddleRight);
            note.style.width = 640;
            note.style.flexShrink = 0;
            Kk.Fit(note, 7);
            footnote.Add(note);
            _body.Add(footnote);
        }

        private VisualElement PackCard(StoreProduct pack)
        {
            // Any badge highlights the card. MostBought gets a coral frame and BestValue a gold
            // one; other badges are highlighted but keep the normal stroke.
            var highlighted = pack.Badge != StoreBadge.None;
            var frame = pack.Badge == StoreBadge.MostBought ? KkColors.Coral
                : pack.Badge == StoreBadge.BestValue ? KkColors.Gold500 : KkColors.GlassStroke;
            var card = Kk.Solid(KkColors.GlassFill, 20, frame, highlighted ? 1.5f : 1f);
            card.style.alignItems = Align.Center;
            card.style.justifyContent = Justify.Center;
            StoreUi.Pad(card, 12, 8);

            card.Add(StoreUi.GemStack(StoreCatalog.StackCount(pack.Id)));
            var amountRow = StoreUi.ReadingRow(26);
            amountRow.Add(StoreUi.Ltr(StoreFormat.Amount(pack.Gems), 22, KkFont.Title, KkColors.TextPrimary));
            // The bonus pill appears only for a positive bonus, showing for example "+500" beside
            // the base amount.
            if (pack.BonusGems > 0)
            {
                amountRow.Add(KkUi.Gap(6, 0));
                var bonus = Kk.Solid(KkColors.Hex(0x3FBF7F, 0.2f), 999);
                bonus.style.height = 16;
                bonus.style.justifyContent = Justify.Center;
                StoreUi.Pad(bonus, 6, 0);
                bonus.Add(StoreUi.Ltr("+" + StoreFormat.Amount(pack.BonusGems), 10, KkFont.BodyBold, KkColors.StateSuccess));
                amountRow.Add(bonus);
            }
            card.Add(amountRow);
            card.Add(KkUi.Gap(0, 4));
            card.Add(StoreUi.PriceChip(StoreFormat.Price(pack), highlighted));

            // The ribbon is added only to highlighted cards, so packs without a badge never show
            // one.
            if (highlighted)
            {
                var ribbon = StoreUi.BadgeRibbon(pack.Badge);
                KkUi.PlaceRight(ribbon, 12, 8.5f);
                card.Add(ribbon);
            }
            // The whole card opens the purchase sheet; pack cards have no owned state.
            Kk.Tap(card, () => Buy(pack));
            return card;
        }

        private void BuildGold()
        {
            // The Gold tab reuses the weekly pass card from Offers at a different position.
            _body.Add(WeeklyGoldCard(474, 104));
        }

        private void BuildSoon()
        {
            // Centred placeholder panel with a sparkle icon and the localized "soon" text.
            var soon = KkUi.Glass(20);
            KkUi.Place(soon, 172, 150, 500, 120, 844);
            soon.style.alignItems = Align.Center;
            soon.style.justifyContent = Justify.Center;
            soon.Add(KkUi.Icon("icon_sparkle", 26));
            soon.Add(KkUi.Gap(0, 6));
            soon.Add(Kk.Text(Loc.Tr("home.soon"), 20, KkFont.BodyBold, KkColors.TextSecondary));
            _body.Add(soon);
        }

        /// <summary>Lets SubscriptionsView show a toast on this screen.</summary>
        internal void ToastText(string text) => Toast(text);
    }
}
