/*
 * Turns typed requests and demo names into the shop's router screens. Gallery and Preview write
 * the tab, game or back collection into ThemesStore's shared static state before building a
 * screen, so each screen reads what was set just before it. Preview and CardBackPreview look an id
 * up in the flow catalog first, then in ThemesConfig's local data, and fall back to a gallery when
 * neither source has it. Named maps a demo name to a screen; demos that need owned themes, used
 * trials, equipped looks or an offer first reset the store with a seeded ThemeProgress. Two static
 * actions send the store and plans exits to a coming-soon sheet.
 */
using System.Collections.Generic;
using UnityEngine;
using Fenverel.App;
using Fenverel.Core.UI;
using Fenverel.Shell;
using Fenverel.Shell.Profile;

namespace Fenverel.Themes
{
    // The themes & card-backs shop as router screens (one thing per screen):
    //   themes  → the gallery (ThemesGalleryScreen).
    //   preview → a ThemePreviewScreen for one theme, or a CardBackPreviewScreen for one back.
    public static class ThemesRoutes
    {
        /// <summary>
        /// Sets only the tab and leaves ThemesStore.Game unchanged, so the gallery keeps whichever
        /// game was chosen last.
        /// </summary>
        public static KkScreen Gallery(ThemeTab tab = ThemeTab.Sessions)
        {
            ThemesStore.Tab = tab;
            return new ThemesGalleryScreen();
        }

        public static KkScreen Gallery(ThemeTab tab, ThemeGame game)
        {
            ThemesStore.Tab = tab;
            // Any game value other than Bint is stored as Fenverel, so only these two values ever
            // reach the store.
            ThemesStore.Game = game == ThemeGame.Bint ? ThemeGame.Bint : ThemeGame.Fenverel;
            return new ThemesGalleryScreen();
        }

        public static KkScreen Preview(string themeId)
        {
            // Uses the game already held in ThemesStore. For example, after Gallery(tab,
            // ThemeGame.Bint), this overload previews under Bint.
            return Preview(themeId, ThemesStore.Game);
        }

        public static KkScreen Preview(string themeId, ThemeGame game)
        {
            // The catalog result wins, and local data is consulted only when the catalog returns
            // null.
            var theme = ThemesStore.Flow.Catalog.ById(themeId) ?? ThemesConfig.LocalTheme(themeId);
            // An id that neither source knows opens the gallery instead of a preview, with the
            // store's tab and game left as they were.
            if (theme == null) return new ThemesGalleryScreen();
            // Opens with state 0; Named passes 1 for the confirm demo and 2 for the equipped
            // demos.
            return new ThemePreviewScreen(theme, game, 0);
        }

        public static KkScreen CardBackPreview(string backId)
        {
            var back = ThemesStore.Flow.Catalog.CardBackById(backId) ?? ThemesConfig.LocalBack(backId);
            // Unlike Preview, an unknown back sets the tab to CardBacks before opening the
            // gallery.
            if (back == null) return Gallery(ThemeTab.CardBacks);
            return new CardBackPreviewScreen(back);
        }

        public static KkScreen Named(string name)
        {
            // The active session's equipped look, published BEFORE the demo so the table opens
            // retinted (sess_k_<themeId> / sess_b4_ or sess_b5_<themeId>).
            if (name != null && name.StartsWith("sess_k_"))
            {
                // Substring(7) drops the seven-character prefix, so sess_k_kashta publishes kashta
                // together with the current card back before the table demo opens.
                Table.EquippedLook.Publish(name.Substring(7), Table.EquippedLook.CardBack);
                return Table.TableDevRoutes.Named("table");
            }
            if (name != null && (name.StartsWith("sess_b4_") || name.StartsWith("sess_b5_")))
            {
                // Both Bint prefixes are eight characters long, so sess_b5_bint_waha publishes
                // bint_waha; the prefix then chooses between bint_play and bint_play5.
                Table.EquippedLook.PublishBint(name.Substring(8));
                return Bint.BintRoutes.Named(name.StartsWith("sess_b4_") ? "bint_play" : "bint_play5");
            }
            // Opens the profile edit sheet directly on a paid avatar.
            if (name == "profile_edit_buy") return new Fenverel.Shell.Profile.EditProfileScreen("p_paid_09");
            // Names that no prefix check matched land here, and a null name reaches default.
            switch (name)
            {
                case "themes": return Gallery(ThemeTab.Sessions);
                case "themes_backs": return Gallery(ThemeTab.CardBacks);
                case "themes_seasons": return Gallery(ThemeTab.Seasons);
                case "themes_fresh":
                    // Resets with null instead of a seeded ThemeProgress, as the seeded demos
                    // below pass.
                    ThemesStore.DevReset(null);
                    return Gallery(ThemeTab.Sessions);
                case "theme_preview": return Preview("kashta", ThemeGame.Fenverel);
                case "theme_preview_rabee": return Preview("rabee", ThemeGame.Fenverel);
                case "theme_preview_courtyard": return Preview("red_sea_deck", ThemeGame.Fenverel);
                case "theme_preview_layali": return Preview("salmani", ThemeGame.Fenverel);
                case "theme_preview_owned":
                    // Seeds only ownership onto the initial progress, and resets the store before
                    // the preview is built so the screen reads that progress.
                    var owned = ThemeProgress.Initial();
                    owned.Owned.Add("kashta");
                    ThemesStore.DevReset(owned);
                    return Preview("kashta", ThemeGame.Fenverel);
                case "theme_preview_cross_bint":
                case "theme_preview_cross_fenverel":
                    var cross = ThemeProgress.Initial();
                    cross.Owned.Add("mazraa");
                    cross.Owned.Add("bint_qimma");
                    ThemesStore.DevReset(cross);
                    // Both names share one seeded progress; cross_bint previews mazraa under Bint,
                    // and cross_fenverel previews bint_qimma under Fenverel.
                    return Preview(name == "theme_preview_cross_bint" ? "mazraa" : "bint_qimma",
                        name == "theme_preview_cross_bint" ? ThemeGame.Bint : ThemeGame.Fenverel);
                case "themes_cross_fenverel":
                case "themes_cross_bint":
                    // Each game equipping a theme owned from the other game's side; opens that
                    // game's Sessions grid.
                    var eq = ThemeProgress.Initial();
                    eq.Owned.Add("mazraa");
                    eq.Owned.Add("bint_qimma");
                    // The equipped looks are set crosswise: Bint equips mazraa and Fenverel equips
                    // bint_qimma, each owned above.
                    eq.EquippedBint = "mazraa";
                    eq.Equipped = "bint_qimma";
                    ThemesStore.DevReset(eq);
                    return Gallery(ThemeTab.Sessions,
                        name == "themes_cross_bint" ? ThemeGame.Bint : ThemeGame.Fenverel);
                case "theme_offer":
                    var sale = ThemeProgress.Initial();
                    sale.TrialsUsed.Add("kashta");
                    // The offer expires 86400000 ms (24 hours) after the current Unix time in
                    // milliseconds, and the kashta trial is marked used alongside it.
                    sale.Offer = new RetentionOffer("kashta",
                        System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 86400000L, true);
                    ThemesStore.DevReset(sale);
                    return Preview("kashta", ThemeGame.Fenverel);
                // Built straight from local data, which skips Preview's catalog lookup, its null
                // fallback and any store reset.
                case "theme_confirm": return new ThemePreviewScreen(ThemesConfig.LocalTheme("kashta"), ThemeGame.Fenverel, 1);
                case "theme_equipped": return new ThemePreviewScreen(ThemesConfig.LocalTheme("kashta"), ThemeGame.Fenverel, 2);
                // — Baloot Bint context demos —
                case "themes_bint": return Gallery(ThemeTab.Sessions, ThemeGame.Bint);
                case "themes_bint_fresh":
                    ThemesStore.DevReset(null);
                    return Gallery(ThemeTab.Sessions, ThemeGame.Bint);
                case "theme_preview_bint": return Preview("bint_waha", ThemeGame.Bint);
                case "theme_preview_bint_vip": return Preview("bint_royal", ThemeGame.Bint);
                case "theme_preview_bint_owned":
                    var bo = ThemeProgress.Initial();
                    bo.Owned.Add("bint_qimma");
                    ThemesStore.DevReset(bo);
                    return Preview("bint_qimma", ThemeGame.Bint);
                case "theme_equipped_bint": return new ThemePreviewScreen(ThemesConfig.LocalTheme("bint_najdi"), ThemeGame.Bint, 2);
                case "card_back_preview": return CardBackPreview("alula");
                case "themes_backs_clubs":
                    // Nothing here clears BackCollection afterwards, so it stays clubs for later
                    // galleries until other code changes it.
                    ThemesStore.BackCollection = "clubs";
                    return Gallery(ThemeTab.CardBacks);
                case "club_back_preview": return CardBackPreview("club_zaeem");
                case "club_back_preview_lion": return CardBackPreview("club_allaith");
                case "royal_deck_preview": return CardBackPreview("deck_malaki");
                // Unknown names and null both return null instead of a screen.
                default: return null;
            }
        }

        // The two exits: the store catalogue and the plans comparison. Both open the
        // coming-soon sheet.
        public static System.Action OpenStore = () => FenverelApp.Instance.Router.Open(new SoonSheet("home.nav_store"));
        public static System.Action OpenPlans = () => FenverelApp.Instance.Router.Open(new SoonSheet("subscriptions.title"));

        // The demo names served by Named.
        public static readonly IReadOnlyList<string> DevNames = new[]
        { "themes", "themes_backs", "themes_seasons", "themes_fresh", "theme_preview", "theme_preview_owned",
          "theme_offer", "theme_confirm", "theme_equipped", "card_back_preview", "royal_deck_preview",
          "themes_backs_clubs", "club_back_preview", "club_back_preview_lion",
          "themes_bint", "themes_bint_fresh", "theme_preview_bint", "theme_preview_bint_vip",
          "theme_preview_bint_owned", "theme_equipped_bint", "theme_preview_cross_bint",
          "theme_preview_cross_fenverel", "themes_cross_bint", "themes_cross_fenverel" };
    }
}
