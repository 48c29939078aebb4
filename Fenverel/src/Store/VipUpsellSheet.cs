/*
 * Builds two shop pieces for the premium membership: a sheet pitching it to non-members, and a
 * card for the members' daily gem reward. The sheet is opened through Open, which sends current
 * members straight to the plan list instead. Build lays out a hero column and a content column on
 * one card. It then fills in the starting price from the cached subscription catalog, loading it
 * if the cache is empty and repainting whenever store prices change until the sheet closes. The
 * card rebuilds itself from scratch on every membership or reward-state change. Its claim flow
 * keeps a result note that persists across those rebuilds.
 */
using System;
using System.Linq;
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using PrimeTween;
using UnityEngine;
using UnityEngine.UIElements;
using Object = UnityEngine.Object;
using Action = System.Action;

namespace Fenverel.Store
{
    // Premium subscription pitch: a hero showing the perk that brought you here, the rest of the
    // club as chips, the starting price and a join button.
    //
    // Skipped while entitled: a member goes straight to the plans.
    public sealed class VipUpsellSheet : Sheet
    {
        /// <summary>
        /// Card width and height and the hero column's width; the hero sits flush against the
        /// card's right edge at x = 600 - 176 = 424.
        /// </summary>
        const float W = 600f;
        const float H = 318f;
        const float Hero = 176f;

        /// <summary>
        /// Always a perk key that VipPerks.Get recognised at construction, or "badge"; every icon,
        /// title and body lookup in the sheet uses it.
        /// </summary>
        readonly string _perk;
        VisualElement _card;
        Label _price;

        public VipUpsellSheet(string perk)
        {
            // An empty key, or one VipPerks.Get returns null for, falls back to "badge", so the
            // hero never looks up an unknown perk.
            _perk = string.IsNullOrEmpty(perk) || VipPerks.Get(perk) == null ? "badge" : perk;
        }

        public static void Open(Router router, string perk)
        {
            // A null router makes this a silent no-op rather than an exception.
            if (router == null) return;
            // Members skip the pitch entirely, and the perk is still passed on so the plan list
            // gets the same context.
            if (Vip.Active) { Vip.OpenPlans(router, perk); return; }
            router.Open(new VipUpsellSheet(perk));
        }


        static float X { get { return 122f; } }
        static float Y { get { return 86f; } }

        protected override void Build()
        {
            // The shadow is sized with H (318) while the card below is given 348 high; both share
            // the same X and Y origin.
            Panel.Add(Kk.Shadow(X, Y, W, H, 28f, 10f));
            _card = VipLook.Card(26f);
            Kk.Abs(_card, X, Y, W, 348f);
            _card.pickingMode = PickingMode.Position;
            // Hidden overflow clips the glow, which is placed partly above the card's top edge.
            _card.style.overflow = Overflow.Hidden;
            Panel.Add(_card);

            // A plum glow behind the card, so the sheet reads as an invitation by the VIP door
            // rather than a plain dialog.
            var glow = KkUi.Glow(VipLook.FoilMid.WithAlpha(0.22f));
            // This works out to x 354 and y -90. The glow starts 90 above the card and runs 230
            // into it, so only its lower part shows.
            KkUi.Place(glow, -40f + 394f, -90f + 0f, 336f, 320f, W);
            _card.Add(glow);

            BuildHero();
            BuildContent();

            var close = new KkIconButton("close", 13f, () => Close());
            KkUi.PlaceLeft(close, 12f, 12f);
            _card.Add(close);

            // Perk data is refreshed after the layout is built, so the hero and chips use whatever
            // VipPerks held at build time.
            VipPerks.Refresh();
            // The first Price call shows the cached price if there is one; otherwise it shows the
            // loading fallback copy until LoadPrice or PricesChanged repaints it.
            Price();
            if (SubscriptionService.Cached == null) LoadPrice();
            // OnClose removes this handler again, so a closed sheet no longer repaints on price
            // changes.
            Iap.PricesChanged += Price;
        }

        protected override void OnClose() => Iap.PricesChanged -= Price;

        // The badge of the perk that sent you here, under the crown and over a sky of rays.
        void BuildHero()
        {
            var hero = Kk.Box("hero");
            hero.pickingMode = PickingMode.Ignore;
            // The hero is full card height and ignores picking, so taps fall through to the card
            // beneath it.
            KkUi.Place(hero, W - Hero, 0f, Hero, H, W);
            _card.Add(hero);
            hero.Add(VipLook.SpinningRays(88f, 112f, 250f, 18f));

            var badge = new KkBox(KkColors.Hex(0x5A3416), KkColors.Hex(0x24100A), radius: 46f)
                .Stroke(VipLook.FoilLow, 2f)
                .Highlight(VipLook.FoilTop.WithAlpha(0.5f));
            badge.name = "perk-disc";
            // Centers the 92-wide disc in the 176 hero: (176 - 92) / 2 = 42.
            Kk.Abs(badge, (Hero - 92f) / 2f, 66f, 92f, 92f);
            badge.style.alignItems = Align.Center;
            badge.style.justifyContent = Justify.Center;
            var icon = KkUi.Icon(VipPerks.Icon(_perk), 48f);
            badge.Add(icon);
            hero.Add(badge);

            var crown = VipLook.Crown(54f);
            crown.name = "crown";
            Kk.Abs(crown, (Hero - 54f) / 2f, 26f, 54f, 54f);
            hero.Add(crown);

            // The title is pinned left-to-right so the Latin "VIP" is not reordered inside
            // right-to-left layout.
            var vip = Kk.Text("VIP", 30f, KkFont.Rozha, VipLook.FoilMid, TextAnchor.MiddleCenter);
            vip.languageDirection = LanguageDirection.LTR;
            Kk.Abs(vip, 0, 166f, Hero, 36f);
            hero.Add(vip);

            var laurel = VipLook.Laurel();
            Kk.Abs(laurel, (Hero - 140f) / 2f, 202f, 140f, 22f);
            hero.Add(laurel);

            // Twinkles, each on its own period and delay.
            var dots = new[] { (26f, 92f, 16f), (138f, 62f, 12f), (146f, 142f, 14f), (40f, 156f, 10f) };
            // di staggers the twinkles. Periods run 1.6, 1.9, 2.2 and 2.5 s, and delays run 0,
            // 0.25, 0.5 and 0.75 s.
            var di = 0;
            foreach (var (x, y, s) in dots)
            {
                var sp = KkUi.Icon("sparkle", s);
                // Each tuple gives the sparkle's center, so it is offset by half its size. The
                // first one spans 18 to 34 on x, around 26.
                Kk.Abs(sp, x - s / 2f, y - s / 2f, s, s);
                sp.pickingMode = PickingMode.Ignore;
                hero.Add(sp);
                KkMotion.Twinkle(sp, 1.6f + 0.3f * di, 0.25f * di);
                di++;
            }
        }

        void BuildContent()
        {
            var content = Kk.Box("content");
            content.pickingMode = PickingMode.Ignore;
            // The content column is 390 wide starting at x 26, and its children are aligned with
            // KkUi.End.
            KkUi.Place(content, 26f, 26f, 390f, H - 40f, W);
            content.style.alignItems = KkUi.End;
            _card.Add(content);

            var title = KkUi.Row(0f);
            KkUi.FigmaRow(title);
            title.Add(VipLook.Badge(16f, true));
            title.Add(KkUi.Gap(8f, 0));
            var vip = Kk.Text(Loc.Tr("vip.upsell.title"), 20f, KkFont.Fredoka, VipLook.FoilMid, TextAnchor.MiddleRight);
            vip.style.height = 28f;
            vip.style.maxWidth = 310f;
            // Kk.Fit with a floor argument is used on every fixed-size label here; the title is
            // capped at 310 so it fits beside the 16 badge and 8 gap.
            Kk.Fit(vip, 12f);
            title.Add(vip);
            content.Add(title);

            content.Add(KkUi.Gap(0f, 8f));

            var perk = Kk.Text(VipPerks.Title(_perk), 15f, KkFont.NunitoBold, KkColors.TextPrimary, TextAnchor.MiddleRight);
            perk.style.width = 390f;
            perk.style.height = 22f;
            Kk.Fit(perk, 10f);
            content.Add(perk);
            content.Add(StoreUi.Paragraph(VipPerks.Body(_perk), 12f, 390f, KkFont.Nunito,
                KkColors.TextSecondary, TextAnchor.UpperRight));

            content.Add(KkUi.Gap(0f, 10f));

            // The rest of the club, each chip naming its own perk.
            var others = Kk.Text(Loc.Tr("vip.upsell.also"), 10.5f, KkFont.NunitoBold, VipLook.FoilLow, TextAnchor.MiddleRight);
            others.style.height = 16f;
            content.Add(others);
            content.Add(KkUi.Gap(0f, 4f));

            var chips = KkUi.Row(0f);
            KkUi.FigmaRow(chips);
            chips.style.width = 390f;
            chips.style.justifyContent = Justify.SpaceBetween;
            const float chipW = 126f;
            // At most three other perks, each 126 wide. The row uses space-between over 390, so
            // three chips leave two 6-wide gaps.
            foreach (var key in VipPerks.Others(_perk, 3))
                chips.Add(Chip(key, chipW));
            content.Add(chips);

            content.Add(KkUi.Gap(0f, 10f));

            // Starts empty; Price fills it once the label exists.
            _price = Kk.Text("", 12f, KkFont.NunitoSemi, KkColors.TextSecondary, TextAnchor.MiddleRight);
            _price.style.width = 390f;
            _price.style.height = 18f;
            Kk.Fit(_price, 8f);
            content.Add(_price);

            content.Add(KkUi.Gap(0f, 8f));
            var row = KkUi.Row(0f);
            KkUi.FigmaRow(row);
            var join = VipLook.GoldButton(Loc.Tr("vip.join"), Join, 230f, 46f, 16f);
            join.name = "vip-join";
            row.Add(join);
            row.Add(KkUi.Gap(12f, 0f));
            // "Later" just closes the sheet, with the close sound cue.
            var later = new KkButton(Loc.Tr("vip.later"), () => Close(), ButtonStyle.Ghost, 110f, 46f, 16f, 13f, KkFont.NunitoSemi, Cue.PanelClose);
            row.Add(later);
            content.Add(row);
        }

        // One of the rest of the club: icon and title in a faint gold-edged pill.
        static VisualElement Chip(string key, float w)
        {
            var c = Kk.Solid(KkColors.Faint(0.1f), 12f, VipLook.FoilLow.WithAlpha(0.35f));
            c.style.width = w;
            c.style.height = 34f;
            KkUi.FigmaRow(c);
            c.style.alignItems = Align.Center;
            c.style.paddingLeft = c.style.paddingRight = 7f;
            c.Add(KkUi.Icon(VipPerks.Icon(key), 20f));
            c.Add(KkUi.Gap(5f, 0));
            var label = Kk.Text(VipPerks.Title(key), 10.5f, KkFont.NunitoSemi, KkColors.TextPrimary, TextAnchor.MiddleRight);
            label.style.flexShrink = 1f;
            // Leaves room for the 20 icon, the 5 gap and the 7 + 7 padding. For a 126 chip the
            // label can use at most 87 before it shrinks toward 7.
            label.style.maxWidth = w - 20f - 5f - 14f;
            Kk.Fit(label, 7f);
            c.Add(label);
            return c;
        }

        void Price()
        {
            // Returns until BuildContent has created the label.
            if (_price == null) return;
            var plan = Cheapest(SubscriptionService.Cached);
            // "From X · Cancel any time" once prices are in; the plural copy is only the fallback
            // while they are still loading, or when the server could not be reached.
            _price.text = plan != null && SubscriptionFormat.Label(plan).Known
                ? Loc.Tr("vip.upsell.from", SubscriptionFormat.Price(plan)) + " · " + Loc.Tr("vip.upsell.cancel_any")
                : Loc.Tr("vip.upsell.plans");
        }

        /// <summary>
        /// Async void, so the try/catch is what stops a failed load from escaping; a failure is
        /// only logged, and the fallback copy stays.
        /// </summary>
        async void LoadPrice()
        {
            try { await SubscriptionService.Load(); }
            catch (Exception e) { Debug.LogWarning("[VipUpsell] " + e.Message); }
            // The sheet may have closed while loading; once the card is off its panel nothing is
            // touched.
            if (_card == null || _card.panel == null) return;
            Price();
            // The price fades in only if the load actually produced a catalog.
            if (SubscriptionService.Cached != null) KkMotion.Opacity(_price, 0f, 1f, 0.24f, 0f, Ease.OutCubic);
        }

        // The monthly plan when there is one, otherwise the plan with the lowest authored SAR price.
        internal static SubscriptionPlan Cheapest(SubscriptionCatalog c)
        {
            // A null catalog or an empty plan list gives null, which Price turns into the fallback
            // copy.
            if (c == null || c.Plans.Count == 0) return null;
            // The first monthly plan in list order wins regardless of price.
            foreach (var p in c.Plans) if (p.Period == SubscriptionPeriod.Month) return p;
            var best = c.Plans[0];
            // Strict less-than keeps the earliest plan on ties. With plans priced 30, 20 and 20
            // and no monthly one, the first 20 is returned.
            foreach (var p in c.Plans) if (p.PriceSar < best.PriceSar) best = p;
            return best;
        }

        void Join()
        {
            // Router and perk are read before Close, and those values are what OpenPlans receives.
            var router = Router;
            var perk = _perk;
            Close();
            Vip.OpenPlans(router, perk);
        }

        protected override void OnEnter()
        {
            // The shadow fades in; the card rises into place and its parts each arrive on their own
            // beat, so the eye is led in rather than taking the whole sheet at once.
            foreach (var child in Panel.Children())
                if (child.name == "shadow") KkMotion.Opacity(child, 0f, 1f, 0.24f, 0f, Ease.OutCubic);
                else
                {
                    KkMotion.Opacity(child, 0f, 1f, 0.2f, 0f, Ease.OutCubic);
                    KkMotion.Translate(child, new Vector2(0f, 160f), Vector2.zero, 0.42f, 0f, Ease.OutBack);
                }

            // The crown pops in, then rocks gently from side to side unless motion is reduced.
            var crown = _card.Q("crown");
            if (crown != null)
            {
                KkMotion.Pop(crown, 0.28f, 0.3f, 0.5f);
                // With reduced motion the crown still pops but does not rock. Otherwise it swings
                // between -5 and 5 degrees forever, yoyoing every 1.6 s after a 0.8 s delay.
                if (!KkMotion.Reduced)
                    Tween.Custom(crown, -5f, 5f, 1.6f,
                        (e, v) => e.style.rotate = new StyleRotate(new Rotate(new Angle(v))),
                        Ease.InOutSine, -1, CycleMode.Yoyo, 0.8f);
            }
            var disc = _card.Q("perk-disc");
            if (disc != null) KkMotion.Pop(disc, 0.18f, 0.6f, 0.45f);

            var content = _card.Q("content");
            // The content rows rise in one after another, 0.04 s apart.
            if (content != null) KkMotion.RiseChildren(content, 0.16f, 12f, 0.04f);
        }
    }

    // The VIP daily reward, as a claim button rather than a shop row. A non-member sees it as what
    // the subscription buys, a member sees it as something to collect.
    public sealed class VipDailyGemsCard : VisualElement
    {
        /// <summary>
        /// Width and height shape the whole layout: the disc is height - 14 across, and widths
        /// under 340 switch to the narrow layout.
        /// </summary>
        readonly float _w;
        readonly float _h;
        /// <summary>
        /// Called when a non-member taps the card; when null the locked card is not tappable.
        /// </summary>
        readonly System.Action _onLocked;
        /// <summary>
        /// Receives the card's world-space center, and only after a successful claim.
        /// </summary>
        readonly System.Action<UnityEngine.Vector2> _claimed;
        /// <summary>
        /// True while a claim request is in flight; it blocks repeat claims and swaps the button to
        /// a loading label.
        /// </summary>
        bool _claiming;
        /// <summary>
        /// A result key from the last claim. Only Claim clears it, so it survives every repaint
        /// triggered by events.
        /// </summary>
        string _note;
        public bool PlainText;
        /// <summary>
        /// PlainText routes all copy through VipText.T instead of Loc.Tr, with the same keys and
        /// arguments.
        /// </summary>
        string Tr(string key, params object[] args) => PlainText ? VipText.T(key, args) : Loc.Tr(key, args);

        public VipDailyGemsCard(float width, float height, System.Action onLocked,
            System.Action<UnityEngine.Vector2> claimed = null)
        {
            _w = width;
            _h = height;
            _onLocked = onLocked;
            _claimed = claimed;
            name = "vip-daily-gems";
            style.width = width;
            style.height = height;
            // In a horizontal scrollview a flexible child shrinks to fit instead of scrolling.
            style.flexShrink = 0f;
            // Event handlers are wired only while the card is on a panel and removed on detach, so
            // a detached card does not repaint.
            RegisterCallback<AttachToPanelEvent>(_ =>
            {
                VipDailyGems.Changed += Paint;
                Vip.Changed += OnVip;
                Paint();
                // Opening the drawer / page is the refresh trigger; a signed-out player gets nothing.
                VipDailyGems.Refresh();
            });
            RegisterCallback<DetachFromPanelEvent>(_ =>
            {
                VipDailyGems.Changed -= Paint;
                Vip.Changed -= OnVip;
            });
            // Painted once in the constructor so the card has content even before it is attached.
            Paint();
        }

        // Entitlement can go either way after the card is up (a purchase that lands, a sign-out), so the
        // card asks the server again rather than trusting the one read it made while signed out.
        void OnVip()
        {
            Paint();
            VipDailyGems.Refresh();
        }

        void Paint()
        {
            // Running tweens on the old children are stopped before Clear discards them; every
            // repaint rebuilds the whole card.
            KkMotion.StopTree(this);
            Clear();
            var entitled = Vip.Active;
            var state = VipDailyGems.State;

            // The gold frame is the Pass drawer's card language; grey means "you don't have this",
            // which in this drawer is honest — the reward is the reason the sheet is worth opening.
            var card = entitled ? VipLook.Card(14f) : Kk.Solid(KkColors.Faint(0.08f), 14f, VipLook.FoilLow.WithAlpha(0.45f));
            Kk.Fill(card);
            card.pickingMode = PickingMode.Position;
            Add(card);

            var row = Kk.Fill(Kk.Box("row"));
            row.pickingMode = PickingMode.Ignore;
            KkUi.FigmaRow(row);
            row.style.alignItems = Align.Center;
            row.style.paddingLeft = row.style.paddingRight = 10f;
            card.Add(row);

            var disc = new KkBox(KkColors.Hex(0x5A3416), KkColors.Hex(0x24100A), radius: (_h - 14f) / 2f)
                .Stroke(VipLook.FoilLow, 1.2f);
            disc.style.width = disc.style.height = _h - 14f;
            disc.style.flexShrink = 0f;
            disc.style.alignItems = Align.Center;
            disc.style.justifyContent = Justify.Center;
            disc.Add(KkUi.Icon("gem", (_h - 14f) * 0.6f));
            row.Add(disc);
            row.Add(KkUi.Gap(8f, 0));

            // The text column takes what the tile and the action column leave. Below 340 wide the
            // action column narrows and the note under the title may wrap instead of shrinking.
            bool tiny = _w < 340f;
            float right = tiny ? 78f : 100f;
            // Subtracts the row padding (10 + 10), the disc, the two 8 gaps and the action column.
            // With width 400 and height 64 that is 400 - 20 - 50 - 16 - 100 = 214.
            float textW = _w - 20f - (_h - 14f) - 8f - 8f - right;
            var copy = KkUi.Column(Align.FlexEnd);
            copy.style.alignItems = KkUi.End;    // start edge beside the tile; these lines read RTL
            copy.style.width = textW;
            var title = Kk.Text(Tr("vip.daily.title"), 12f, KkFont.NunitoBold, VipLook.FoilMid, TextAnchor.MiddleRight);
            title.style.width = textW;
            title.style.height = 17f;
            Kk.Fit(title, 8f);
            copy.Add(title);

            string line;
            var tint = KkColors.TextSecondary;
            // A claim note overrides every state line. "done" is tinted as success and any other
            // note as a warning; the other lines keep the secondary tint.
            if (_note != null) { line = Tr(_note); tint = _note == "vip.daily.done" ? KkColors.StateSuccess : KkColors.StateWarning; }
            else if (!entitled) line = Tr("vip.daily.locked", VipDailyGems.Gems);
            else if (state == null) line = Tr("vip.daily.locked", VipDailyGems.Gems);   // signed out: same as not having it
            else if (state.CanClaim) line = Tr("vip.daily.ready", VipDailyGems.Gems);
            else if (state.NextAt.HasValue && state.NextAt.Value > DateTime.Now)
                line = Tr("vip.daily.next", Until(state.NextAt.Value - DateTime.Now));
            else line = Tr("vip.daily.claimed");

            // The narrow layout passes tiny to Kk.Text and skips the fixed height and Fit, so the
            // line can wrap.
            var sub = Kk.Text(line, 10f, KkFont.NunitoSemi, tint, TextAnchor.MiddleRight, tiny);
            sub.style.width = textW;
            if (!tiny) { sub.style.height = 15f; Kk.Fit(sub, 7f); }
            copy.Add(sub);
            row.Add(copy);
            row.Add(KkUi.Gap(8f, 0));

            if (entitled && state != null && state.CanClaim)
            {
                // While claiming, the button has no handler and shows the loading label, so a
                // second tap cannot start another claim.
                var cta = VipLook.GoldButton(
                    Tr(_claiming ? "subscriptions.loading" : "vip.daily.claim", VipDailyGems.Gems),
                    _claiming ? null : (System.Action)Claim, right, _h - 18f, 12f);
                row.Add(cta);
                KkMotion.Breathe(cta, 0.03f, 1.8f);
            }
            else if (!entitled)
            {
                var locked = KkUi.Row(0f, Align.Center);
                KkUi.FigmaRow(locked);
                locked.style.width = right;
                locked.style.justifyContent = Justify.Center;
                locked.Add(KkUi.Icon("lock", 14f));
                locked.Add(KkUi.Gap(4f, 0));
                locked.Add(VipLook.Badge(16f));
                row.Add(locked);
                // The tap handler is added to the freshly built card on each repaint, since Clear
                // discards the previous card.
                if (_onLocked != null) Kk.Tap(card, _onLocked);
            }
            else
            {
                var done = Kk.Text("✓", 18f, KkFont.NunitoBold, VipLook.FoilMid, TextAnchor.MiddleCenter);
                done.style.width = right;
                row.Add(done);
            }
        }

        static string Until(System.TimeSpan left)
        {
            // The time left is rounded up, so 90 minutes shows as 2 hours and 59 minutes shows as
            // 59′.
            if (left.TotalHours >= 1) return SubscriptionFormat.Hours((int)System.Math.Ceiling(left.TotalHours));
            // The Max keeps the shortest countdown at 1′ rather than 0′.
            return System.Math.Max(1, (int)System.Math.Ceiling(left.TotalMinutes)) + "′";
        }

        async void Claim()
        {
            if (_claiming) return;
            _claiming = true;
            _note = null;
            // Repaints at once so the button shows the loading state before the request is
            // awaited.
            Paint();
            var result = await VipDailyGems.Claim();
            _claiming = false;
            // If the card was detached during the request, it stops here with _claiming already
            // reset and the note unchanged.
            if (panel == null) return;
            switch (result.Item1)
            {
                case VipGemsClaim.Claimed:
                    _note = "vip.daily.done";
                    Feedback.Play(Cue.Reward);
                    break;
                case VipGemsClaim.NotDue:
                    // Opened twice, or the button was still live when the member collected elsewhere —
                    // say the same true thing "before first claim" says, and do not celebrate gems
                    // that did not move (verify-before-celebrate).
                    _note = "vip.daily.claimed";
                    Feedback.Play(Cue.InvalidInput);
                    break;
                default:
                    _note = "vip.daily.failed";
                    Feedback.Play(Cue.InvalidInput);
                    break;
            }
            Paint();
            KkMotion.Bounce(this, 0.06f, 0.4f);
            // The callback fires only for a real claim. A not-due or failed claim gets the invalid
            // cue and no celebration.
            if (result.Item1 == VipGemsClaim.Claimed)
                _claimed?.Invoke(worldBound.center);
        }
    }
}
