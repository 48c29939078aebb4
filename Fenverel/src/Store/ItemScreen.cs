/*
 * Shows one store product. On the left is a decorative preview stage. On the right is an
 * end-aligned column with the rarity, name, description, two perks, the live gem balance, a
 * disabled try button and an action slot. PaintAction refills the action slot with an equipped,
 * equip or buy button. It runs when FramesStore, StoreProfile or OfferPrices raise Changed, on
 * resume, and as the purchase sheet's callback. WalletStore.Changed keeps the balance current.
 * Build subscribes all of these handlers, and OnDispose removes them. Buy sends players who cannot
 * cover the charged price to the diamonds route.
 */
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Store
{
    /// <summary>Item detail — the preview stage beside the item's summary and its buy, equip or
    /// equipped action.</summary>
    public sealed class ItemScreen : StorePage
    {
        readonly StoreProduct _product;
        /// <summary>
        /// _actionSlot stays null until BuildInfo runs, and PaintAction checks for that.
        /// </summary>
        VisualElement _preview, _info, _actionSlot;
        Label _balance;
        /// <summary>Opens the purchase sheet shortly after entering — a development shortcut.</summary>
        public bool DevOpenConfirm;

        /// <summary>
        /// A null product falls back to the Hilal frame, so Leaf and the id lookups always have a
        /// product to use.
        /// </summary>
        public ItemScreen(StoreProduct product) => _product = product ?? StoreCatalog.HilalFrame;

        /// <summary>The detail's copy lives at `store.item.<id>.*`.</summary>
        string Leaf(string leaf) => Loc.Tr($"store.item.{_product.Id}.{leaf}");

        /// <summary>
        /// BuildInfo creates the action slot and paints it once before the subscriptions below. The
        /// Refresh comes last so that any Changed it raises finds PaintAction already subscribed.
        /// </summary>
        public override void Build()
        {
            BuildPreview();
            BuildInfo();
            StoreHeader($"store.item.{_product.Id}.name", true);
            FramesStore.Changed += PaintAction;
            StoreProfile.Changed += PaintAction;
            OfferPrices.Changed += PaintAction;
            Shell.Data.WalletStore.Changed += PaintBalance;
            FramesStore.Refresh();
        }

        /// <summary>
        /// Every handler added in Build is removed here. A handler left behind would keep calling
        /// into this screen after it has gone.
        /// </summary>
        protected override void OnDispose()
        {
            FramesStore.Changed -= PaintAction;
            OfferPrices.Changed -= PaintAction;
            StoreProfile.Changed -= PaintAction;
            Shell.Data.WalletStore.Changed -= PaintBalance;
        }

        public override void OnEnter()
        {
            EnterStoreHeader();
            KkMotion.Rise(_preview, 0.06f, 22f);
            KkMotion.RiseChildren(_info, 0.12f, 14f, 0.05f);
            // This opens the purchase sheet 500 ms after entering, passing PaintAction as its
            // callback just as Buy does.
            if (DevOpenConfirm)
                Root.schedule.Execute(() => Router.Open(new PurchaseSheet(_product, Chips, PaintAction))).StartingIn(500);
        }

        /// <summary>
        /// Ownership or the equipped frame may have changed while another page covered this one.
        /// </summary>
        public override void OnResume() => PaintAction();

        // ── the stage

        void BuildPreview()
        {
            _preview = Kk.Box("item-preview");
            KkUi.Place(_preview, 44f, 62f, 330f, 300f);

            // A pale gold card with a hairline border under the render.
            _preview.Add(Kk.Fill(new KkBox(KkColors.WithAlpha(KkColors.Gold300, 0.25f),
                KkColors.WithAlpha(KkColors.Gold300, 0f), 24f, 0f, true)));
            // This layer is transparent with a 1 px GlassStroke border. Its 24 px radius matches
            // the card beneath it.
            var boucle = Kk.Fill<VisualElement>(Kk.Solid(new Color(0f, 0f, 0f, 0f), 24f,
                KkColors.GlassStroke, 1f));
            _preview.Add(boucle);
            // The glow, medallion, portrait and crown all centre on x = 164. For example, the glow
            // gives 73 + 182/2, the medallion 89 + 150/2, the portrait 96 + 136/2, and the crown
            // 144 + 40/2.
            var glow = Kk.Abs(KkUi.Glow(KkColors.WithAlpha(KkColors.Gold500, 0.5f)), 73f, 33f, 182f, 182f);
            _preview.Add(glow);

            // The medallion: a gold ring round the portrait with a crown on top.
            var medallion = Kk.Abs(StoreUi.Gradient(143.1f, 75f,
                StoreUi.GoldFoilTop, KkColors.Gold700), 89f, 49f, 150f, 150f);
            // The 7 px padding on every side leaves room for the gold band around the portrait.
            medallion.style.paddingLeft = medallion.style.paddingRight = medallion.style.paddingTop =
                medallion.style.paddingBottom = 7f;
            _preview.Add(medallion);
            // The portrait is 136 px, which is 150 minus 2 × 7, and its 68 px radius makes it a
            // circle inside the ring.
            var portrait = Kk.Abs(Kk.Image(KkUi.Tex("supporter"), ScaleMode.ScaleAndCrop), 96f, 56f, 136f, 136f);
            Kk.Radius(portrait, 68f);
            portrait.style.overflow = Overflow.Hidden;
            _preview.Add(portrait);
            _preview.Add(Kk.Abs(KkUi.Icon("crown", 40f), 144f, 27f, 40f, 40f));

            // The 999 px radius rounds the pill's ends fully.
            var pill = Kk.Solid(KkColors.WithAlpha(KkColors.BgDeep, 0.55f), 999f);
            Kk.At(pill, 92f, 245f);
            pill.style.flexDirection = FlexDirection.Row;
            pill.style.alignItems = Align.Center;
            StoreUi.Pad(pill, 10f, 5f);
            pill.Add(Kk.Text(Loc.Tr("store.item.on_table"), 10f, KkFont.BodyBold, KkColors.TextSecondary));
            pill.Add(KkUi.Gap(6f, 0f));
            var tile = StoreUi.Gradient(143.1f, 14f, StoreUi.GoldFoilTop, KkColors.Gold700);
            // The 28 px tile with 2 px padding holds the 24 px dot, and the dot's 12 px radius
            // makes it round.
            tile.style.width = tile.style.height = 28f;
            StoreUi.Pad(tile, 2f, 2f);
            var dot = Kk.Image(KkUi.Tex("supporter"), ScaleMode.ScaleAndCrop);
            dot.style.width = dot.style.height = 24f;
            Kk.Radius(dot, 12f);
            dot.style.overflow = Overflow.Hidden;
            tile.Add(dot);
            pill.Add(tile);
            _preview.Add(pill);

            Root.Add(_preview);
        }

        // ── the summary

        /// <summary>The frame's rarity line — its registered rarity and whether it is animated —
        /// falling back to the item's own rarity copy for a frame with no catalogue entry.</summary>
        string Rarity()
        {
            // A frame with no catalogue entry falls back to this item's own store.item.<id>.rarity
            // copy.
            var def = FramesStore.Flow.Catalog.ById(_product.Id);
            if (def == null) return Leaf("rarity");
            var rarity = Loc.Tr($"store.frames.rarity.{FrameWire.Name(def.Rarity)}");
            // For an animated frame, the rarity name is passed into the animated string instead of
            // being shown alone.
            return def.Animated ? Loc.Tr("store.frames.rarity.animated", rarity) : rarity;
        }

        void BuildInfo()
        {
            _info = KkUi.Column(Align.FlexEnd);
            KkUi.Place(_info, 400f, 72f, 400f, 300f);

            var rarity = Kk.Solid(KkColors.WithAlpha(KkColors.StateLocked, 0.22f), 999f);
            rarity.style.alignSelf = KkUi.End;
            StoreUi.Pad(rarity, 10f, 2f);
            rarity.Add(Kk.Text(Rarity(), 10f, KkFont.BodyBold, KkColors.StateLocked));
            _info.Add(rarity);

            _info.Add(KkUi.Gap(0f, 10f));
            var name = Kk.Text(Leaf("full_name"), 34f, KkFont.BodyBlack, align: TextAnchor.MiddleRight);
            name.style.height = 42f;
            name.style.width = 400f;
            Kk.Fit(name, 16f);
            _info.Add(name);

            _info.Add(KkUi.Gap(0f, 10f));
            _info.Add(StoreUi.Paragraph(Leaf("desc"), 14f, 400f, KkFont.Body, align: TextAnchor.UpperRight));

            _info.Add(KkUi.Gap(0f, 10f));
            _info.Add(Perk(Leaf("perk1")));
            _info.Add(KkUi.Gap(0f, 10f));
            _info.Add(Perk(Leaf("perk2")));

            _info.Add(KkUi.Gap(0f, 10f));
            var balance = StoreUi.ReadingRow();
            balance.Add(Kk.Text(Loc.Tr("store.item.balance"), 12f, KkFont.BodyMedium,
                KkColors.TextSecondary, align: TextAnchor.MiddleRight));
            balance.Add(KkUi.Gap(10f, 0f));
            // The balance is read once here, and PaintBalance rewrites it whenever the wallet
            // changes.
            _balance = StoreUi.Ltr(StoreFormat.Amount(Shell.Data.WalletStore.Gems), 14f, KkFont.BodyBold);
            balance.Add(_balance);
            balance.Add(KkUi.Gap(4f, 0f));
            balance.Add(KkUi.Icon("gem", 14f));
            _info.Add(balance);

            // Try stays disabled for now; it keeps its slot beside the action.
            _info.Add(KkUi.Gap(0f, 10f));
            var buttons = Kk.Box("item-buttons");
            buttons.style.flexDirection = FlexDirection.Row;
            buttons.style.alignSelf = KkUi.End;
            var tryOn = new KkButton(Loc.Tr("store.item.try"), () => { },
                ButtonStyle.Secondary, 120f, 48f, 16f, 17f, KkFont.BodyHeavy);
            tryOn.Enabled = false;
            buttons.Add(tryOn);
            buttons.Add(KkUi.Gap(10f, 0f));
            // This is the container PaintAction clears and refills.
            _actionSlot = Kk.Box("item-action");
            buttons.Add(_actionSlot);
            _info.Add(buttons);

            Root.Add(_info);
            PaintAction();
        }

        static VisualElement Perk(string text)
        {
            var row = StoreUi.ReadingRow();
            row.style.alignSelf = KkUi.End;
            row.Add(KkUi.Icon("check", 14f));
            row.Add(KkUi.Gap(6f, 0f));
            row.Add(Kk.Text(text, 12f, KkFont.BodyMedium, align: TextAnchor.MiddleRight));
            return row;
        }

        // ── the action

        void PaintBalance() => _balance.text = StoreFormat.Amount(Shell.Data.WalletStore.Gems);

        void PaintAction()
        {
            // This guards against calls that arrive before BuildInfo has created the slot.
            if (_actionSlot == null) return;
            _actionSlot.Clear();
            // The checks use the product's first item id when it has one, otherwise the product's
            // own id. For example, with ItemIds ["a","b"], only "a" is checked.
            var id = _product.ItemIds.Length > 0 ? _product.ItemIds[0] : _product.Id;
            // Equipped is tested before ownership, because an equipped frame is also owned and
            // would otherwise get an equip button.
            if (FramesStore.Equipped == id)
            {
                var disabled = new KkButton(Loc.Tr("store.item.equipped"), () => { },
                    ButtonStyle.Secondary, 180f, 48f, 16f, 17f, KkFont.BodyHeavy);
                disabled.Enabled = false;
                _actionSlot.Add(disabled);
                return;
            }
            if (FramesStore.Owns(id))
            {
                _actionSlot.Add(new KkButton(Loc.Tr("store.item.equip"), () => FramesStore.Equip(id),
                    ButtonStyle.Primary, 180f, 48f, 16f, 17f, KkFont.BodyHeavy, Cue.Confirm));
                return;
            }
            _actionSlot.Add(BuyButton());
        }

        VisualElement BuyButton()
        {
            // The label and Buy both read StoreService.GemPrice, so the shown price and the
            // affordability check agree.
            var price = StoreService.GemPrice(_product);
            var buy = new KkButton(Loc.Tr("store.item.buy", StoreFormat.Amount(price.Charged)), Buy,
                ButtonStyle.Primary, 180f, 48f, 16f, 17f, KkFont.BodyHeavy);

            // The offer's pill, overhanging the button's top edge.
            if (price.Discounted)
            {
                var flag = KkUi.Row(0f, Align.Center);
                flag.name = "item-offer";
                flag.style.position = Position.Absolute;
                // Positioning at top -11 lifts the pill above the button's top edge. Ignoring
                // picking on the pill and its cap lets taps on them reach the button.
                flag.style.top = -11f;
                flag.style.left = 0f;
                flag.style.right = 0f;
                flag.style.justifyContent = Justify.Center;
                flag.pickingMode = PickingMode.Ignore;
                var cap = Kk.Solid(KkColors.WithAlpha(KkColors.BgDeep, 0.92f), 999f,
                    KkColors.Gold500, 1f);
                cap.style.flexDirection = FlexDirection.Row;
                cap.style.alignItems = Align.Center;
                cap.pickingMode = PickingMode.Ignore;
                StoreUi.Pad(cap, 4f, 1f);
                cap.Add(OfferPriceUi.Badge(price.Percent, 9f));
                cap.Add(KkUi.Gap(5f, 0f));
                cap.Add(OfferPriceUi.Struck(price.Listed, 11f, KkColors.TextSecondary));
                cap.Add(KkUi.Gap(3f, 0f));
                cap.Add(KkUi.Icon("gem", 11f));
                cap.Add(KkUi.Gap(3f, 0f));
                flag.Add(cap);
                buy.Add(flag);
            }

            buy.name = "item-buy";
            // The gem the label promises, at the button's end edge; the label sits inset to clear it.
            buy.Label.style.paddingRight = Loc.IsRtl ? 6f : 30f;
            buy.Label.style.paddingLeft = Loc.IsRtl ? 30f : 6f;
            var gem = KkUi.Icon("gem", 20f);
            gem.style.position = Position.Absolute;
            gem.style.top = 14f;
            // The gem sits 22 px from the end edge, which is the left edge in right-to-left
            // layouts.
            if (Loc.IsRtl) gem.style.left = 22f;
            else gem.style.right = 22f;
            buy.Add(gem);
            return buy;
        }

        void Buy()
        {
            var wallet = Shell.Data.WalletStore.Gems;
            // The check uses the charged price, discount included. With a charge of 100, a wallet
            // of 90 goes to the diamonds route, while a wallet of 100 opens the sheet.
            if (wallet < StoreService.GemPrice(_product).Charged)
            {
                Router.Push(StoreRoutes.Diamonds());
                return;
            }
            // PaintAction is passed to the sheet so it can repaint the action slot.
            Router.Open(new PurchaseSheet(_product, Chips, PaintAction));
        }
    }
}
