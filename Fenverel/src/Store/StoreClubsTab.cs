/*
 * Builds the clubs section of the store: a title, a hint, a see-all pill that opens the card-back
 * gallery on the clubs collection, and a horizontally scrolling row with one tile per club card
 * back. Tiles are laid out from the right edge of the content, so the first back in the catalog
 * sits at the right end. In right-to-left locales the view is scrolled to that end after building.
 * Each tile reads its back's status from ThemesStore to choose its border, action pill and badges,
 * and tapping any tile opens that back's preview.
 */
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using Fenverel.Themes;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Store
{
    public static class StoreClubsTab
    {
        /// <summary>
        /// Layout sizes in pixels; Gap is the spacing between tiles and is also reused below as an
        /// inset and a size argument.
        /// </summary>
        const float RowX = 44f, RowY = 142f, RowW = 756f, TileW = 116f, TileH = 236f, Gap = 10f;

        public static VisualElement Build(Router router)
        {
            var root = Kk.Fill(Kk.Box("clubs-tab"));
            root.pickingMode = PickingMode.Ignore;

            var title = ThemeUi.Text(Loc.Tr("themes.cb_clubs_title"), 15,
                KkFont.BodyBold, KkColors.TextPrimary);
            KkUi.Place(title, 470, 102, 330, 20);
            title.style.unityTextAlign = Kk.Mirror(TextAnchor.MiddleRight);
            Kk.Fit(title, 9);
            root.Add(title);

            var hint = Kk.Text(Loc.Tr("themes.cb_clubs_hint"), 10.5f, KkFont.Body,
                KkColors.TextSecondary, TextAnchor.MiddleRight);
            KkUi.Place(hint, 210, 120, 590, 20);
            hint.style.unityTextAlign = Kk.Mirror(TextAnchor.MiddleRight);
            Kk.Fit(hint, 7);
            root.Add(hint);

            var see = ThemeUi.Pill(null, Gap, 5, 6,
                ThemeUi.Text(Loc.Tr("themes.cb_clubs_see_all"), 11, KkFont.BodyBold,
                    KkColors.TextPrimary), KkUi.Icon("palette", 14));
            KkUi.PlaceLeft(see, RowX, 106);
            // Records the clubs collection in ThemesStore, then pushes the gallery route opened on
            // card backs.
            Kk.Tap(see, () =>
            {
                ThemesStore.BackCollection = "clubs";
                router.Push(ThemesRoutes.Gallery(ThemeTab.CardBacks));
            });
            root.Add(see);

            var backs = ThemesStore.Flow.Catalog.BacksIn("clubs");
            var sv = new ScrollView(ScrollViewMode.Horizontal);
            Kk.Abs(sv, RowX, RowY, RowW, TileH + 10);
            sv.verticalScrollerVisibility = ScrollerVisibility.Hidden;
            sv.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            sv.touchScrollBehavior = ScrollView.TouchScrollBehavior.Elastic;
            sv.mouseWheelScrollSize = 40;

            var content = sv.contentContainer;
            // Content is at least as wide as the row, so short lists still fill it: 8 backs give
            // 8*116 + 7*10 = 998, while 3 backs give 368 and use 756 instead. Max(0, Count-1)
            // keeps an empty catalog at 756 rather than subtracting a gap.
            float contentW = Mathf.Max(RowW, backs.Count * TileW + Mathf.Max(0, backs.Count - 1) * Gap);
            content.style.width = contentW;
            content.style.height = TileH + 10;

            for (int i = 0; i < backs.Count; i++)
            {
                var tile = Tile(router, backs[i]);
                // Places tiles from the right: tile i starts at contentW - 116 - i*126, so with
                // contentW 998 tile 0 is at 882 and tile 7 at 0. With contentW 756 and 3 tiles
                // they sit at 640, 514 and 388, leaving the empty space on the left.
                KkUi.Place(tile, contentW - TileW - i * (TileW + Gap), 8, TileW, TileH - 8, contentW);
                content.Add(tile);
            }
            root.Add(sv);

            // In right-to-left layouts the start of the list is the right end, so the view is
            // scrolled there: the offset is 998 - 756 = 242 for 8 backs and zero when everything
            // fits.
            if (Loc.IsRtl)
            {
                var offset = new Vector2(Mathf.Max(0, contentW - RowW), 0);
                // Run through the scheduler rather than set directly, so the offset is applied
                // after Build has returned the tree to its caller.
                sv.schedule.Execute(() => sv.scrollOffset = offset).StartingIn(1);
            }

            return root;
        }

        static VisualElement Tile(Router router, CardBackDef def)
        {
            var status = ThemesStore.CardBackStatusOf(def.Id);
            // Any status other than Available counts as owned, so an equipped back is also owned.
            bool equipped = status == ThemeStatus.Equipped, owned = status != ThemeStatus.Available;

            var tile = Kk.Solid(KkColors.GlassFill, 18,
                equipped ? KkColors.StateSuccess : KkColors.GlassStroke, equipped ? 1.5f : 1);
            tile.name = "club-" + def.Id;

            var card = Kk.Box("art");
            Kk.Abs(card, Gap, 8, 96, 120);
            card.Add(ThemeUi.CardImage(def.Texture, 6, 0, 71.68f, -8));
            card.Add(ThemeUi.CardImage(def.Texture, 9.46f, 4, 71.68f, 6));
            tile.Add(card);

            var name = Kk.Text(Loc.Tr(def.NameKey), 12.5f, KkFont.BodyBold,
                KkColors.TextPrimary, TextAnchor.MiddleCenter);
            Kk.Abs(name, 6, 140, 104, 22);
            Kk.Fit(name, 7);
            tile.Add(name);

            VisualElement pill;
            // Only the equipped case sets a fill; when it stays null the pill box gets the strong
            // glass fill with a stroke, and a set fill is drawn with no stroke.
            System.Nullable<Color> pillFill = null;
            if (equipped)
            {
                pillFill = KkColors.Hex(0x3FBF7F, 0.18f);
                pill = KkUi.Row(0);
                pill.Add(Kk.Text(Loc.Tr("themes.equipped_pill"), 13, KkFont.BodyBold,
                    KkColors.StateSuccess, TextAnchor.MiddleCenter));
                pill.Add(KkUi.Gap(4));
                pill.Add(KkUi.Icon("check", 14));
            }
            else if (owned)
            {
                pill = Kk.Text(Loc.Tr("themes.cb_equip"), 13, KkFont.BodyBold,
                    KkColors.TextPrimary, TextAnchor.MiddleCenter);
            }
            else
            {
                // Unowned backs show the current offer price; the flag after the colour marks
                // gold-priced backs.
                var offer = ThemesStore.CardBackOffer(def);
                pill = OfferPriceUi.Amount(offer, 13, 12, KkColors.TextPrimary,
                    def.Currency == CardBackPrice.Gold, false);
            }

            var pillBox = Kk.Solid(pillFill ?? KkColors.GlassFillStrong, 12,
                pillFill == null ? (System.Nullable<Color>)KkColors.GlassStroke : null, 1);
            Kk.Abs(pillBox, Gap, 186, 96, 30);
            pillBox.style.alignItems = Align.Center;
            pillBox.style.justifyContent = Justify.Center;
            pillBox.Add(pill);
            tile.Add(pillBox);

            // The NEW badge appears only on backs not yet owned.
            if (def.IsNew && !owned)
            {
                var badge = Kk.Solid(KkColors.Coral, 8);
                badge.style.position = Position.Absolute;
                badge.style.right = 4; badge.style.top = 4; badge.style.height = 17;
                badge.style.paddingLeft = 6; badge.style.paddingRight = 6;
                badge.style.justifyContent = Justify.Center;
                var bl = Kk.Text(Loc.Tr("themes.new_badge"), Gap, KkFont.TitleBlack,
                    KkColors.TextPrimary, TextAnchor.MiddleCenter);
                Kk.Fit(bl, 7);
                badge.Add(bl);
                tile.Add(badge);
            }
            if (!owned)
            {
                // Only unowned backs can carry an offer badge, and a null result adds nothing.
                var offerBadge = OfferPriceUi.CornerBadge(ThemesStore.CardBackOffer(def), 4, 177);
                if (offerBadge != null) tile.Add(offerBadge);
            }

            // Every tile opens the preview whatever its status; no purchase or equip happens from
            // the tile itself.
            Kk.Tap(tile, () => router.Push(ThemesRoutes.CardBackPreview(def.Id)));
            return tile;
        }
    }
}
