/*
 * Records which game each theme or card back belongs to, and holds the offline catalog the shelf
 * and store read. ThemeGames turns ThemeGame values into wire strings and back, and decides what a
 * game filter lets through. ThemeDef and CardBackDef are plain records. ThemesConfig fills fixed
 * arrays at type initialisation through the B, Club and Session helpers, and answers id lookups by
 * linear search. Lookups return the shared array entries themselves, so code that edits an entry
 * should work on a Copy.
 */
using System.Linq;
using Fenverel.Bint;
using Fenverel.Shell.Data;
using UnityEngine;

namespace Fenverel.Themes
{
    public static class ThemeGames
    {
        public const string Fenverel = "fenverel";
        public const string Bint = "bint";

        /// <summary>
        /// Any value other than ThemeGame.Bint or ThemeGame.Fenverel is written as "both". Parse
        /// reads all three strings back, so the three named values round-trip.
        /// </summary>
        public static string Wire(ThemeGame g) => g == ThemeGame.Bint
            ? Bint
            : g == ThemeGame.Fenverel ? Fenverel : "both";

        /// <summary>
        /// Matching is exact and case-sensitive. Unknown strings, and null, return the caller's
        /// fallback instead of throwing.
        /// </summary>
        public static ThemeGame Parse(string raw, ThemeGame fallback) => raw switch
        {
            Fenverel => ThemeGame.Fenverel,
            Bint => ThemeGame.Bint,
            "both" => ThemeGame.Both,
            _ => fallback,
        };

        /// <summary>
        /// Both-games items pass every filter, and a both-games filter passes every item. For
        /// example, item Bint with filter Fenverel fails, while item Bint with filter Bint or Both
        /// passes.
        /// </summary>
        public static bool Shows(ThemeGame item, ThemeGame filter) =>
            item == ThemeGame.Both || filter == ThemeGame.Both || item == filter;

        /// <summary>The game's own slot: Bint for Bint, Fenverel otherwise.</summary>
        public static ThemeGame Slot(ThemeGame g) => g == ThemeGame.Bint ? ThemeGame.Bint : ThemeGame.Fenverel;

        /// <summary>The localisation key of the tag naming a game.</summary>
        public static string TagKey(ThemeGame g) => g switch
        {
            ThemeGame.Bint => "bint.game.bint",
            ThemeGame.Fenverel => "bint.game.fenverel",
            _ => "bintlook.store.both_games",
        };
    }

    /// <summary>A theme as the shelf and the store show it.</summary>
    public sealed class ThemeDef
    {
        /// <summary>
        /// The key for LocalTheme and IsRetired, compared by exact string.
        /// </summary>
        public string Id;
        public string NameKey;
        public string SubtitleKey;
        public string DescriptionKey;
        public string KindKey;
        public int PriceGems;
        /// <summary>
        /// The default holds one element with ThemeInclude's default value. Only the kashta entry
        /// supplies its own list.
        /// </summary>
        public ThemeInclude[] Includes = new ThemeInclude[1];
        public bool IsNew;
        public bool Trialable;

        /// <summary>The name of the theme's photo.</summary>
        public string Photo;
        /// <summary>
        /// No catalog entry sets Tab, so every theme keeps ThemeTab's default.
        /// </summary>
        public ThemeTab Tab;

        /// <summary>Whether only subscribers can use the theme.</summary>
        public bool SubscriberOnly;
        /// <summary>
        /// Entries built without Session and without an explicit Game keep ThemeGame's default
        /// value.
        /// </summary>
        public ThemeGame Game;
        /// <summary>
        /// Free means no gem price and no subscription gate. Salmani costs 0 but is
        /// subscriber-only, so it is not free.
        /// </summary>
        public bool IsFree => PriceGems == 0 && !SubscriberOnly;
        /// <summary>
        /// A shallow copy: the Includes array is shared with the original, so replace the array
        /// rather than editing its elements.
        /// </summary>
        public ThemeDef Copy() => (ThemeDef)MemberwiseClone();

        /// <summary>The perk the unlock upsell names; null when there is none.</summary>
        public string UpsellPerk;
    }

    /// <summary>A card back in the catalog: its name, price and currency,
    /// and who may use it.</summary>
    public sealed class CardBackDef
    {
        public string Id;
        public string NameKey;
        /// <summary>
        /// Read in the unit named by Currency: rimal's 4000 is gold, while neon's 120 is gems.
        /// </summary>
        public int Price;
        public CardBackPrice Currency;
        public bool SubscriberOnly;
        public bool PremiumDeck;
        public bool IsNew;
        public string DescriptionKey;
        /// <summary>
        /// Unlike themes, backs default to both games, and no catalog entry changes that.
        /// </summary>
        public ThemeGame Game = ThemeGame.Both;

        /// <summary>The collection the back belongs to (see <see cref="ThemesConfig.ClubsCollection"/>);
        /// null for the plain set.</summary>
        public string Collection;
        /// <summary>
        /// A null Collection never equals the clubs string. So backs priced like clubs but built by
        /// B, such as hail and asir, are not clubs.
        /// </summary>
        public bool IsClub => Collection == ThemesConfig.ClubsCollection;
        /// <summary>
        /// Same rule as for themes: classic is free, sub_pearl is not.
        /// </summary>
        public bool IsFree => Price == 0 && !SubscriberOnly;

        /// <summary>The name of the back's art.</summary>
        public string Texture => "card_back_" + Id;
        /// <summary>
        /// Every field is a value type or a string, so the copy can be changed without touching the
        /// catalog entry.
        /// </summary>
        public CardBackDef Copy() => (CardBackDef)MemberwiseClone();
    }

    /// <summary>The local catalog of themes and card backs.</summary>
    public static class ThemesConfig
    {
        public const string PrefsProgress = "themes.v1";
        public const string DefaultThemeId = "bait";

        /// <summary>The Bint game's free default theme.</summary>
        public const string BintDefaultThemeId = "bint_default";
        public const int TrialRounds = 1;
        public const int RetentionDiscountPercent = 10;
        /// <summary>
        /// 24 × 60 × 60 × 1000 = 86,400,000 ms, one day. The L suffix makes the last multiply, and
        /// the constant, a long.
        /// </summary>
        public const long RetentionWindowMillis = 24 * 60 * 60 * 1000L;
        public const float PreviewDragRange = 28f;
        public const string DefaultCardBackId = "classic";
        public const string RoyalDeckId = "deck_malaki";

        /// <summary>The clubs collection and its flat gem price.</summary>
        public const string ClubsCollection = "clubs";
        public const int ClubBackPriceGems = 150;

        /// <summary>
        /// Goes through B for the club price, new flag and derived keys, then marks the collection.
        /// For example, Club("club_zaeem") gives NameKey "themes.cb_club_zaeem" and DescriptionKey
        /// "themes.cb_club_zaeem_desc".
        /// </summary>
        private static CardBackDef Club(string id)
        {
            var back = B(id, "themes.cb_" + id, ClubBackPriceGems, isNew: true, desc: "themes.cb_" + id + "_desc");
            back.Collection = ClubsCollection;
            return back;
        }

        /// <summary>The ids of the club card backs.</summary>
        public static readonly string[] ClubBackIds =
        {
            "club_zaeem", "club_alaalami", "club_alameed", "club_alraqi", "club_allaith",
            "club_faris_dahna", "club_sukkari", "club_namouthaji", "club_burtuqali", "club_aldana",
            "club_wusta", "club_fakhr_rass", "club_faris_sharqiya", "club_alsumood", "club_annabi_sudair",
            "club_zaeem_janoub", "club_suqoor_shamal", "club_alawja",
        };

        /// <summary>
        /// Built only from constants and static helpers, so it does not depend on ClubBackIds.
        /// Nothing links the two lists; the Club entries here and the ids there stay in step only
        /// by editing both. Order here is the order lookups scan.
        /// </summary>
        public static readonly CardBackDef[] CardBacks =
        {
            B("neon", "themes.cb_neon", price: 120),
            B("rimal", "themes.cb_rimal", price: 4000, currency: CardBackPrice.Gold),
            B("sadu", "themes.cb_sadu", price: 90),
            B("zumurrud", "themes.cb_zumurrud", price: 90),
            B("lail_riyadh", "themes.cb_lail_riyadh", price: 60),
            B(DefaultCardBackId, "themes.cb_classic"),
            B(RoyalDeckId, "themes.deck_malaki_name", price: 600, deck: true, isNew: true, desc: "themes.deck_malaki_desc"),

            B("alula", "themes.cb_alula", price: 180, isNew: true, desc: "themes.cb_alula_desc"),
            B("hail", "themes.cb_hail", price: ClubBackPriceGems, isNew: true, desc: "themes.cb_hail_desc"),
            B("jeddah", "themes.cb_jeddah", price: 180, isNew: true, desc: "themes.cb_jeddah_desc"),
            B("riyadh", "themes.cb_riyadh", price: 180, isNew: true, desc: "themes.cb_riyadh_desc"),
            B("red_sea", "themes.cb_red_sea", price: ClubBackPriceGems, isNew: true, desc: "themes.cb_red_sea_desc"),
            B("ruya", "themes.cb_ruya", price: ClubBackPriceGems, isNew: true, desc: "themes.cb_ruya_desc"),
            B("khuzama", "themes.cb_khuzama", price: 5000, currency: CardBackPrice.Gold, isNew: true, desc: "themes.cb_khuzama_desc"),
            B("ahsa", "themes.cb_ahsa", price: ClubBackPriceGems, isNew: true, desc: "themes.cb_ahsa_desc"),
            B("asir", "themes.cb_asir", price: ClubBackPriceGems, isNew: true, desc: "themes.cb_asir_desc"),

            // The clubs collection.
            Club("club_zaeem"),
            Club("club_alaalami"),
            Club("club_alameed"),
            Club("club_alraqi"),
            Club("club_allaith"),
            Club("club_faris_dahna"),
            Club("club_sukkari"),
            Club("club_namouthaji"),
            Club("club_burtuqali"),
            Club("club_aldana"),
            Club("club_wusta"),
            Club("club_fakhr_rass"),
            Club("club_faris_sharqiya"),
            Club("club_alsumood"),
            Club("club_annabi_sudair"),
            Club("club_zaeem_janoub"),
            Club("club_suqoor_shamal"),
            Club("club_alawja"),

            // The subscriber card backs.
            B("sub_ebony_gold", "themes.cb_sub_ebony_gold", sub: true),
            B("sub_pearl", "themes.cb_sub_pearl", sub: true),
        };

        /// <summary>The current catalog; both games' themes, told apart by Game.</summary>
        public static readonly ThemeDef[] Catalog =
        {
            new ThemeDef { Id = DefaultThemeId, NameKey = "themes.bait_name", Photo = "majlis" },
            Session("salmani", 0, ThemeGame.Fenverel, sub: true),
            new ThemeDef
            {
                Id = "kashta", NameKey = "themes.kashta_name", SubtitleKey = "themes.kashta_sub",
                DescriptionKey = "themes.kashta_desc", KindKey = "themes.kashta_kind",
                PriceGems = 180, Trialable = true, Photo = "kashta",
                Includes = new[] { ThemeInclude.Session, ThemeInclude.CardBack, ThemeInclude.EntryEffect, ThemeInclude.Sticker },
            },
            new ThemeDef { Id = "rabee", NameKey = "themes.rabee_name", SubtitleKey = "themes.rabee_sub", PriceGems = 160, Trialable = true, Photo = "rabee" },
            Session("mazraa", 220, ThemeGame.Fenverel, trial: true),
            Session("khuzami", 200, ThemeGame.Fenverel, trial: true),
            new ThemeDef
            {
                Id = "red_sea_deck", NameKey = "themes.red_sea_deck_name", SubtitleKey = "themes.red_sea_deck_sub",
                DescriptionKey = "themes.red_sea_deck_desc", KindKey = "themes.red_sea_deck_kind",
                PriceGems = 300, Trialable = true, Photo = "red_sea_deck",
            },
            Session("riyadh_view", 260, ThemeGame.Fenverel, trial: true),
            Session(BintDefaultThemeId, 0, ThemeGame.Bint, isNew: false),
            Session("bint_royal", 0, ThemeGame.Bint, sub: true),
            Session("bint_qimma", 220, ThemeGame.Bint),
            Session("bint_waha", 180, ThemeGame.Bint),
            Session("bint_najdi", 160, ThemeGame.Bint),
        };

        /// <summary>Retired themes, kept only for their owners and left off
        /// every shelf and store.</summary>
        public static readonly ThemeDef[] Retired =
        {
            new ThemeDef
            {
                // Retired entries keep their prices and keys. In this code only IsRetired and
                // LocalTheme read this array.
                Id = "diwaniya", NameKey = "themes.diwaniya_name", SubtitleKey = "themes.diwaniya_sub",
                PriceGems = 220, Photo = "diwaniya",
            },
            new ThemeDef
            {
                Id = "modern_diwan", NameKey = "themes.modern_diwan_name", SubtitleKey = "themes.modern_diwan_sub",
                DescriptionKey = "themes.modern_diwan_desc", KindKey = "themes.modern_diwan_kind",
                PriceGems = 260, Trialable = true, Photo = "modern_diwan",
            },
            new ThemeDef
            {
                Id = "layali", NameKey = "themes.layali_name", SubtitleKey = "themes.layali_sub",
                DescriptionKey = "themes.layali_desc", Photo = "layali", SubscriberOnly = true,
            },
            new ThemeDef
            {
                Id = "bint_qahwa", NameKey = "bintlook.sessions.qahwa_name",
                SubtitleKey = "bintlook.sessions.qahwa_sub",
                DescriptionKey = "bintlook.sessions.qahwa_desc",
                KindKey = "bintlook.sessions.kind",
                PriceGems = 180, Photo = "bint_qahwa", Game = ThemeGame.Bint,
            },
            new ThemeDef
            {
                Id = "bint_bahar", NameKey = "bintlook.sessions.bahar_name",
                SubtitleKey = "bintlook.sessions.bahar_sub",
                DescriptionKey = "bintlook.sessions.bahar_desc",
                KindKey = "bintlook.sessions.kind",
                PriceGems = 220, Photo = "bint_bahar", Game = ThemeGame.Bint,
            },
            new ThemeDef
            {
                Id = "bint_nakheel", NameKey = "bintlook.sessions.nakheel_name",
                SubtitleKey = "bintlook.sessions.nakheel_sub",
                DescriptionKey = "bintlook.sessions.nakheel_desc",
                KindKey = "bintlook.sessions.kind",
                PriceGems = 160, Photo = "bint_nakheel", Game = ThemeGame.Bint,
            },
            new ThemeDef
            {
                Id = "bint_vip_layl", NameKey = "bintlook.sessions.vip_name",
                SubtitleKey = "bintlook.sessions.vip_sub",
                DescriptionKey = "bintlook.sessions.vip_desc",
                KindKey = "bintlook.sessions.kind_vip",
                Photo = "bint_vip_layl", SubscriberOnly = true, Game = ThemeGame.Bint,
                UpsellPerk = "vip_sessions",
            },
        };

        /// <summary>Whether an id is a retired theme.</summary>
        public static bool IsRetired(string id) => Retired.Any(t => t.Id == id);

        /// <summary>
        /// Catalog is searched first, so an id present in both arrays resolves to the current
        /// entry. An unknown id gives null.
        /// </summary>
        public static ThemeDef LocalTheme(string id) =>
            Catalog.FirstOrDefault(t => t.Id == id) ?? Retired.FirstOrDefault(t => t.Id == id);

        /// <summary>
        /// Card backs have no retired list. An unknown id returns null, so callers must handle a
        /// missing back.
        /// </summary>
        public static CardBackDef LocalBack(string id) =>
            CardBacks.FirstOrDefault(c => c.Id == id);

        /// <summary>
        /// With only id and name given, the result is a free, gem-priced, non-subscriber, non-deck
        /// plain back with no description.
        /// </summary>
        private static CardBackDef B(string id, string name, int price = 0,
            CardBackPrice currency = CardBackPrice.Gems, bool sub = false, bool deck = false,
            bool isNew = false, string desc = null)
        {
            // Collection and Game stay at their field defaults: null and ThemeGame.Both.
            return new CardBackDef
            {
                Id = id, NameKey = name, Price = price,
                Currency = currency, SubscriberOnly = sub, PremiumDeck = deck, IsNew = isNew, DescriptionKey = desc,
            };
        }

        /// <summary>
        /// Keys follow from the id. For example, Session("bint_qimma", 220, ThemeGame.Bint) gives
        /// NameKey "sessions2.bint_qimma_name", KindKey "r22home.bint_kind" and Photo "bint_qimma",
        /// new and not trialable.
        /// </summary>
        private static ThemeDef Session(string id, int price, ThemeGame game, string photo = null,
            bool sub = false, bool isNew = true, bool trial = false)
        {
            // Subscriber sessions add "_vip" to this kind key and name the "vip_sessions" upsell
            // perk. Other sessions get a null perk.
            var kindBase = game == ThemeGame.Bint ? "r22home.bint_kind" : "sessions2.kind";
            // Includes is not set, so every session keeps the one-element default list.
            return new ThemeDef
            {
                Id = id,
                NameKey = $"sessions2.{id}_name",
                SubtitleKey = $"sessions2.{id}_sub",
                DescriptionKey = $"sessions2.{id}_desc",
                KindKey = $"{kindBase}{(sub ? "_vip" : "")}",
                PriceGems = price,
                SubscriberOnly = sub,
                IsNew = isNew,
                Trialable = trial,
                Photo = photo ?? id,
                Game = game,
                UpsellPerk = sub ? "vip_sessions" : null,
            };
        }
    }
}
