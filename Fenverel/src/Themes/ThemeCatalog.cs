/*
 * Answers catalog questions over two lists that are fixed once the catalog is built: theme rows
 * and card backs. Each list comes from the constructor or, when that argument is null, from
 * ThemesConfig. Lookups walk the lists in order and return the first match, so catalog order
 * decides which row wins a duplicate id and how shelves are sorted.
 */
using System.Collections.Generic;
using System.Linq;

namespace Fenverel.Themes
{
    /// <summary>
    /// The theme and card-back catalog: lookups by id, the free default of
    /// each game and the rows shown on each shelf.
    /// </summary>
    public sealed class ThemeCatalog
    {
        public readonly IReadOnlyList<ThemeDef> All;

        public readonly IReadOnlyList<CardBackDef> CardBacks;

        public ThemeCatalog(
            IReadOnlyList<ThemeDef> all = null,
            IReadOnlyList<CardBackDef> backs = null)
        {
            // A null argument falls back to the ThemesConfig list. An empty list passed in is kept
            // as given, which leaves the catalog with no rows.
            All = all != null ? all : ThemesConfig.Catalog;
            CardBacks = backs != null ? backs : ThemesConfig.CardBacks;
        }

        /// <summary>
        /// Any row the app knows by id — the live catalog or, for a retired
        /// one, the retired set.
        /// </summary>
        public ThemeDef ById(string id)
        {
            foreach (var t in All) if (t.Id == id) return t;
            // Retired rows are found here but never appear in All. Shelves built by InTab
            // therefore skip them, while saved ids still resolve. An id in neither set gives null.
            return ThemesConfig.Retired.FirstOrDefault(t => t.Id == id);
        }

        /// <summary>
        /// The free row of the Fenverel game.
        /// </summary>
        public ThemeDef DefaultTheme { get { return DefaultFor(ThemeGame.Fenverel); } }

        public ThemeDef DefaultFor(ThemeGame game)
        {
            foreach (var t in All)
                if (t.IsFree && t.Game == game) return t;
            // When All has no free row for the game, the local row named for that game stands in.
            return ThemesConfig.LocalTheme(
                game == ThemeGame.Bint ? "bint_default" : "bait");
        }

        /// <summary>Every row in a tab, in catalog order.</summary>
        public List<ThemeDef> InTab(ThemeTab tab)
        {
            return All.Where(t => t.Tab == tab).ToList();
        }

        /// <summary>
        /// Every row in a tab, the rows ``game`` shows first; each group keeps
        /// its catalog order.
        /// </summary>
        public List<ThemeDef> InTab(ThemeTab tab, ThemeGame game)
        {
            // Rows for which ThemeGames.Shows holds get sort key 0 and all others get key 1.
            return All.Where(t => t.Tab == tab)
                .OrderBy(t => ThemeGames.Shows(t.Game, game) ? 0 : 1)
                .ToList();
        }

        public List<CardBackDef> BacksIn(string collection)
        {
            return CardBacks.Where(c => c.Collection == collection).ToList();
        }

        /// <summary>
        /// The backs of ``collection``, or every back when it is null.
        /// </summary>
        public List<CardBackDef> BacksFor(string collection)
        {
            return collection != null ? BacksIn(collection) : CardBacks.ToList();
        }

        public CardBackDef CardBackById(string id)
        {
            foreach (var c in CardBacks) if (c.Id == id) return c;
            // A miss gives null, and CardBackId turns that into the classic back.
            return null;
        }
    }
}
