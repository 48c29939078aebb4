/*
 * Builds the Sessions tab once from the game that ThemesStore reports at build time. That captured
 * game drives the switch's starting index, the gallery link and the tile list. Each tile looks up
 * its own status and picks one status pill. Taps push routes through the router, and the switch
 * only calls ThemesStore.SelectGame.
 */
namespace Fenverel.Store
{
    using Fenverel.Core.Loc;
    using Fenverel.Core.UI;
    using Fenverel.Themes;
    using UnityEngine;
    using UnityEngine.UIElements;

    // The Sessions tab: the segmented game switch, a note that sessions suit either game,
    // a link to the full gallery, and a scrolling grid of session tiles.
    public static class StoreSessionsTab
    {
        private const float TileW = 232f;
        private const float TileH = 112f;
        /// <summary>
        /// Column pitch: a 232 tile plus a 12 gap; three columns span 36 to 756.
        /// </summary>
        private const float Step = 244f;
        private const float RowStep = 122f; // 112 tile + ~10 gap
        private const float GridY = 148f;
        private const float GridH = 232f;

        public static VisualElement Build(Router router)
        {
            var root = Kk.Fill(Kk.Box("sessions-tab"));
            root.pickingMode = PickingMode.Ignore;
            // Any value other than Bint falls back to Fenverel, so the switch always starts on one of
            // its two segments.
            var game = ThemesStore.Game == ThemeGame.Bint ? ThemeGame.Bint : ThemeGame.Fenverel;
            // Segment index 0 is Fenverel and 1 is Bint in both index and onSelect, which must match
            // the label order.
            var gameSwitch = new KkSegmented(
                new[] { Loc.Tr("bint.game.fenverel"), Loc.Tr("bint.game.bint") },
                selected: game == ThemeGame.Bint ? 1 : 0,
                width: 230f, height: 30f,
                changed: i => ThemesStore.SelectGame(i == 1 ? ThemeGame.Bint : ThemeGame.Fenverel),
                fontSize: 13f);
            gameSwitch.name = "game-switch";
            KkUi.PlaceRight(gameSwitch, 44f, 104f);
            root.Add(gameSwitch);
            var anyGame = Kk.Text(Loc.Tr("themes.sessions_any_game"), 11f, KkFont.BodyMedium, KkColors.TextSecondary);
            KkUi.Place(anyGame, 170f, 106f, 392f, 34f, parentWidth: 844f);
            anyGame.style.whiteSpace = WhiteSpace.Normal;
            anyGame.style.unityTextAlign = Kk.Mirror(TextAnchor.MiddleRight);
            Kk.Fit(anyGame, minSize: 8f);
            root.Add(anyGame);
            var seeAll = ThemeUi.Pill(default, 10f, 5f, 6f,
                ThemeUi.Text(Loc.Tr("bintlook.store.see_all"), 11f, KkFont.BodySemiBold, KkColors.TextPrimary),
                KkUi.Icon("palette", 14f));
            KkUi.PlaceLeft(seeAll, 44f, 110f);
            // The gallery opens on the game captured above, not on a later switch selection.
            Kk.Tap(seeAll, () => router.Push(ThemesRoutes.Gallery(ThemeTab.Sessions, game)));
            root.Add(seeAll);
            // The grid scrolls vertically; its scrollers stay hidden.
            var grid = new ScrollView(ScrollViewMode.Vertical);
            Kk.Abs(grid, 44f, GridY, 756f, GridH);
            grid.verticalScrollerVisibility = ScrollerVisibility.Hidden;
            grid.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            grid.touchScrollBehavior = ScrollView.TouchScrollBehavior.Elastic;
            var contentBox = grid.contentContainer;
            var tiles = ThemesStore.Flow.Catalog.InTab(ThemeTab.Sessions, game);
            contentBox.style.width = 756f;
            // Three columns laid out from the right; rows stack downward.
            contentBox.style.height = ((tiles.Count + 2) / 3) * RowStep;
            for (var i = 0; i < tiles.Count; i++)
            {
                var tile = Tile(router, tiles[i], game);
                // With i = 4, the column is 1, so x = 524 - 244 = 280, and the row is 1, so y =
                // 122. Column 0 sits at 524, which ends exactly at 756.
                KkUi.Place(tile, 524f - Step * (i % 3), (i / 3) * RowStep, TileW, TileH, parentWidth: 756f);
                contentBox.Add(tile);
            }
            root.Add(grid);
            return root;
        }

        private static VisualElement Tile(Router router, ThemeDef def, ThemeGame game)
        {
            // Equipped also counts as owned, so both cases skip the subscriber and price pills.
            var status = ThemesStore.StatusOf(def.Id, game);
            var equipped = status == ThemeStatus.Equipped;
            var owned = equipped || status == ThemeStatus.Owned;
            var tile = Kk.Box("session-" + def.Id);
            // Hidden overflow keeps the photo and fade inside the tile's box.
            tile.style.overflow = Overflow.Hidden;
            tile.style.backgroundColor = KkColors.BgDeep;
            Kk.Radius(tile, 16f);
            var photo = ThemeUi.Photo(def.Photo);
            Kk.Fill(photo);
            tile.Add(photo);
            // The gradient is clear up to 35% and darkens to 0.9 alpha at the end, behind the name
            // and the pill.
            tile.Add(Kk.Fill(ThemeUi.VFade(
                new[] { new Color(0.03f, 0.01f, 0.02f, 0f), new Color(0.03f, 0.01f, 0.02f, 0.9f) },
                new[] { 0.35f, 1f })));
            // The tag says this session plays in both games.
            var gameTag = ThemeUi.GameTag(ThemeGame.Both, 9f);
            KkUi.PlaceRight(gameTag, 8f, 8f);
            tile.Add(gameTag);
            var name = ThemeUi.Text(Loc.Tr(def.NameKey), 15f, KkFont.BodySemiBold, KkColors.TextPrimary, shadow: true);
            // Right-aligned, so a long name keeps clear of the status pill.
            KkUi.Place(name, 92f, 78f, 130f, 24f, parentWidth: TileW);
            name.style.unityTextAlign = Kk.Mirror(TextAnchor.MiddleRight);
            Kk.Fit(name, minSize: 9f);
            tile.Add(name);
            VisualElement status_pill;
            // The order sets priority: equipped, then owned, then subscriber-only, then price. An
            // owned subscriber session shows "owned".
            if (equipped)
            {
                status_pill = ThemeUi.Pill(default, 8f, 3f, 4f,
                    ThemeUi.Text(Loc.Tr("themes.equipped_pill"), 11f, KkFont.BodySemiBold, KkColors.StateSuccess),
                    KkUi.Icon("check", 12f));
            }
            else if (owned)
            {
                status_pill = ThemeUi.Pill(default, 8f, 3f, 4f,
                    ThemeUi.Text(Loc.Tr("themes.owned"), 11f, KkFont.BodySemiBold, KkColors.TextPrimary));
            }
            else if (def.SubscriberOnly)
            {
                // Subscriber-only sessions show a subscriber pill instead of a price.
                status_pill = ThemeUi.SubscriberPill();
            }
            else
            {
                // Only unowned, non-subscriber sessions reach here, so only they ask ThemesStore
                // for an offer.
                status_pill = ThemeUi.Pill(default, 8f, 3f, 4f,
                    OfferPriceUi.Amount(ThemesStore.OfferOf(def.Id), 12f, 12f, KkColors.TextPrimary));
            }
            KkUi.PlaceLeft(status_pill, 8f, 80f);
            tile.Add(status_pill);
            // Added last, the border draws above the photo and pills. Equipped tiles get a 2px
            // success stroke, and others get a 1px glass stroke.
            var border = Kk.Fill(Kk.Solid(
                Color.clear, 16f, equipped ? KkColors.StateSuccess : KkColors.GlassStroke, equipped ? 2f : 1f));
            tile.Add(border);
            // The preview opens for this theme under the game the tab was built with.
            Kk.Tap(tile, () => router.Push(ThemesRoutes.Preview(def.Id, game)));
            return tile;
        }
    }
}
