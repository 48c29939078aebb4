/*
 * Shows the top-up page: a two-column grid of gem pack tiles, a banner for doubled gems on the
 * first purchase, and the store header. Build subscribes Repaint to StoreProfile.Changed and
 * OnDispose removes it, so the tiles and the banner's dimming follow the first-charge state.
 * OnEnter plays the entry animations, and StartAmbient loops the floating gem and the pulsing
 * multiplier.
 */
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using Fenverel.Shell;
using PrimeTween;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Store
{
    /// <summary>Top-up.</summary>
    public sealed class RechargeScreen : StorePage
    {
        private VisualElement _banner, _bannerGem;
        private Label _times;
        private VisualElement _tiles;

        public override void Build()
        {
            _tiles = Kk.Fill(Kk.Box("tiles"));
            Root.Add(_tiles);
            BuildTiles();
            BuildBanner();
            StoreHeader("store.recharge.title", chips: true);
            StoreProfile.Changed += Repaint;
        }

        protected override void OnDispose() => StoreProfile.Changed -= Repaint;

        public override void OnEnter()
        {
            EnterStoreHeader();
            KkMotion.Rise(_banner, 0.08f, 22f);
            KkMotion.RiseChildren(_tiles, 0.14f, rise: 16f, step: 0.05f);
            KkMotion.Pop(_times, 0.4f, 0.4f, 0.6f);
        }

        protected override void StartAmbient()
        {
            Loop(ShellArt.Float(_bannerGem, 0.3f, 5f, 2f, 3.4f));
            LoopAfter(1f, () => KkMotion.Breathe(_times, 0.06f, 1.8f));
        }

        /// <summary>Rebuilds the tiles and dims the banner when the store profile changes.</summary>
        private void Repaint()
        {
            // Skips work when the page is no longer alive, since the profile event can fire at any
            // time while subscribed.
            if (!Alive) return;
            // Stops the tweens on the old tiles before they are removed and rebuilt.
            KkMotion.StopTree(_tiles);
            _tiles.Clear();
            BuildTiles();
            // Once the first charge is claimed, the banner stays visible at half opacity.
            _banner.style.opacity = StoreProfile.FirstChargeClaimed ? 0.5f : 1f;
        }

        private void BuildTiles()
        {
            // Every tile shows doubled amounts until the first charge is claimed.
            var doubled = !StoreProfile.FirstChargeClaimed;
            var packs = StoreCatalog.GemPacks;
            for (var i = 0; i < packs.Length; i++)
            {
                var tile = Tile(packs[i], doubled);
                // Even indexes go to the column at x 270 and odd ones to x 44, and each pair moves
                // down 98; for example, index 3 is placed at x 44, y 160. That leaves 8 between
                // 90-high rows.
                KkUi.Place(tile, i % 2 == 0 ? 270f : 44f, 62 + 98f * (i / 2), w: 218f, h: 90f);
                _tiles.Add(tile);
            }
        }

        private VisualElement Tile(StoreProduct pack, bool doubled)
        {
            var card = KkUi.Glass(16f);
            card.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
            card.style.alignItems = Align.Center;
            StoreUi.Pad(card, 10f, 8f);

            card.Add(KkUi.Icon("gem", 30f));
            card.Add(KkUi.Gap(4f, 0f));

            var body = KkUi.Column(Align.FlexEnd);
            body.style.flexGrow = 1f;
            body.style.justifyContent = Justify.Center;
            // The struck-through line shows pack.Gems, while the large figure doubles TotalGems.
            if (doubled)
            {
                body.Add(StoreUi.Ltr("<s>" + StoreFormat.Amount(pack.Gems) + "</s>", 10f, KkFont.BodyBold,
                    KkColors.TextSecondary));
            }

            var total = StoreUi.Ltr(
                StoreFormat.Amount(doubled ? pack.TotalGems * 2 : pack.TotalGems),
                22f, KkFont.Title, KkColors.Gold300);
            total.style.maxWidth = 90f;
            Kk.Fit(total, 12f);
            body.Add(total);
            card.Add(body);

            card.Add(KkUi.Gap(4f, 0f));
            // The chip starts from the current price, and the getter lets LivePrice read the price
            // again later.
            card.Add(StoreUi.LivePrice(
                StoreUi.PriceChip(StoreFormat.Price(pack), false, 8f, 0f),
                () => StoreFormat.Price(pack)));
            Kk.Tap(card, () => Buy(pack));
            return card;
        }

        private void BuildBanner()
        {
            var box = StoreUi.Gradient(144.1f, 22f, KkColors.Hex(0xFF6B6B), KkColors.Hex(0x8E1E4E), KkColors.Hex(0x2A0A1E));
            KkUi.Place(box, 500f, 62f, w: 300f, h: 290f);
            box.style.overflow = Overflow.Hidden;

            _bannerGem = KkUi.Icon("gem", 110f);
            KkUi.Place(_bannerGem, 20f, 150f, 110f, 110f, 300f);
            box.Add(_bannerGem);

            // The multiplier is this fixed "×2" label; it is kept in a field for the entry pop and
            // the breathing loop.
            _times = StoreUi.Ltr("×" + 2, 64f, KkFont.Number, KkColors.Gold300);
            KkUi.Place(_times, 150f, 172f, 90f, 80f, 300f);
            box.Add(_times);

            var copy = KkUi.Column(Align.FlexEnd);
            KkUi.Place(copy, 20f, 16f, 260f, 130f, 300f);
            copy.Add(StoreUi.GoldPill(Loc.Tr("store.recharge.once")));
            copy.Add(KkUi.Gap(0f, 6f));
            var title = Kk.Text(Loc.Tr("store.recharge.banner_title"), 34f, KkFont.Number, default, TextAnchor.MiddleRight);
            title.style.width = 260f;
            title.style.height = 40f;
            Kk.Fit(title, 14f);
            copy.Add(title);
            copy.Add(KkUi.Gap(0f, 6f));
            copy.Add(StoreUi.Paragraph(Loc.Tr("store.recharge.banner_body"), 12f, 260f));
            box.Add(copy);

            // Sets the starting dim state here, and Repaint keeps it up to date; a tap still opens
            // the offer after the charge is claimed.
            box.style.opacity = StoreProfile.FirstChargeClaimed ? 0.5f : 1f;
            Kk.Tap(box, () => FirstChargeOffer(true));
            _banner = box;
            Root.Add(box);
        }
    }
}
