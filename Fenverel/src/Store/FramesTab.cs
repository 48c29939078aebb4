/*
 * Builds the frames tab: one side card for the catalogue's Hilal frame, which pushes that frame's
 * item route when tapped, and a ghost button that pushes the frame-sources route. The card is
 * first built with a plain price, then AddGemToPrice swaps that price for a gem chip priced by
 * StoreService.GemPrice, so any active offer shows. GemPriceChip draws either a full-price chip or
 * a discounted one. Build ends with FramesStore.Refresh before handing the page back.
 */
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Store
{
    /// <summary>The frames tab — the frame's side card and the way to where frames come from.</summary>
    public static class FramesTab
    {
        public static VisualElement Build(Router router)
        {
            var page = Kk.Fill(Kk.Box("frames-tab"));

            var frame = StoreCatalog.HilalFrame;
            // The card starts out showing frame.PriceGems. AddGemToPrice replaces it below.
            var card = StoreUi.SideCard(frame.Name, Loc.Tr("store.item.frame_hilal.caption"),
                StoreFormat.Amount(frame.PriceGems), KkColors.Hex(0xfff1c7, 1f),
                KkColors.Hex(0xb98f43, 1f), "crown", 52f,
                () => router.Push(StoreRoutes.Item(frame.Id)));
            card.name = "frame-hilal";
            KkUi.Place(card, 474f, 104f, 326f, 126f);
            // This runs after the card is fully built, because it searches the card's existing
            // children for the price row.
            AddGemToPrice(card);
            page.Add(card);

            // Where frames come from.
            var sources = new KkButton(Loc.Tr("store.frames.sources_title"),
                () => router.Push(StoreRoutes.FrameSources()),
                ButtonStyle.Ghost, 190f, 40f, 14f, 13f, KkFont.BodyBold);
            sources.name = "frames-sources";
            KkUi.Place(sources, 610f, 262f, 190f, 40f);
            page.Add(sources);

            FramesStore.Refresh();
            return page;
        }

        /// <summary>Swaps the side card's price chip for the gem price chip, offer and all.</summary>
        private static void AddGemToPrice(VisualElement card)
        {
            VisualElement price = null;
            // The loop keeps the last direct child that has three or more children and treats it
            // as the price row. If no child qualifies, the card keeps its original price.
            foreach (var child in card.Children())
                if (child.childCount >= 3) price = child;
            if (price == null) return;
            // The row's last child is removed and the gem chip is appended, so the chip takes the
            // end position the old price held.
            price.RemoveAt(price.childCount - 1);
            // The price comes from StoreService.GemPrice rather than frame.PriceGems, so a
            // discounted offer replaces the base figure.
            price.Add(GemPriceChip(StoreService.GemPrice(StoreCatalog.HilalFrame)));
        }

        /// <summary>A full price's gem chip — the figure then a gem.</summary>
        public static VisualElement GemPriceChip(int gems) =>
            GemPriceChip(OfferPrice.Full(gems));

        /// <summary>An offer's price — the discount badge, the struck listed figure and the charged
        /// one; a full price shows the charged figure alone.</summary>
        public static VisualElement GemPriceChip(OfferPrice price)
        {
            // A full price gets 12 px of side padding. The discounted face below uses 10 px
            // because it holds more content.
            if (!price.Discounted)
            {
                var chip = Kk.Box("price");
                chip.style.height = 30f;
                chip.style.flexShrink = 0f;
                chip.style.flexDirection = FlexDirection.Row;
                chip.style.alignItems = Align.Center;
                chip.style.alignSelf = KkUi.End;
                StoreUi.Pad(chip, 12f, 0f);
                // The coral fill is added first so it sits behind everything added after it.
                var bg = Kk.Fill(KkUi.Coral(12f));
                chip.Add(bg);
                chip.Add(StoreUi.Ltr(StoreFormat.Amount(price.Charged), 13f, KkFont.BodyBold));
                chip.Add(KkUi.Gap(4f, 0f));
                chip.Add(KkUi.Icon("gem", 14f));
                return chip;
            }

            // The badge leads, then the struck listed figure, then the charged figure and its gem.
            var face = Kk.Box("price");
            face.style.height = 30f;
            face.style.flexShrink = 0f;
            face.style.flexDirection = FlexDirection.Row;
            face.style.alignItems = Align.Center;
            face.style.alignSelf = KkUi.End;
            StoreUi.Pad(face, 10f, 0f);
            var coral = Kk.Fill(KkUi.Coral(12f));
            face.Add(coral);
            face.Add(OfferPriceUi.Badge(price.Percent, 9f, KkColors.Gold300, KkColors.TextInverse));
            face.Add(KkUi.Gap(5f, 0f));
            face.Add(OfferPriceUi.Struck(price.Listed, 11f, KkColors.WithAlpha(KkColors.TextPrimary, 0.75f)));
            face.Add(KkUi.Gap(5f, 0f));
            var now = StoreUi.Ltr(StoreFormat.Amount(price.Charged), 13f, KkFont.BodyBold);
            // Naming the charged figure lets other code find it by name.
            now.name = "offer-now";
            face.Add(now);
            face.Add(KkUi.Gap(4f, 0f));
            face.Add(KkUi.Icon("gem", 14f));
            return face;
        }
    }
}
