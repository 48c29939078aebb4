/*
 * Holds a player's cosmetic state and the rules that change it. ThemeProgress is the state: owned
 * and equipped themes for the Fenverel and Bint slots, one running trial, one retention offer, and
 * the card backs. It round-trips through ToJson and FromJson, and ThemeMine.Adopt merges a server
 * item list into a copy of it. ThemeFlow reads and changes that state against a ThemeCatalog, an
 * injected clock and a subscription check. Every change works on Copy() and returns the new
 * object, or returns the same instance untouched when the change does not apply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fenverel.Core.Json;

namespace Fenverel.Themes
{
    /// <summary>
    /// One offer per theme, offered once, counting down. Pure on the host clock.
    /// </summary>
    public sealed class RetentionOffer
    {
        public readonly string ThemeId;

        public readonly long ExpiresAtMillis;

        /// <summary>
        /// Whether the offer's teaching card has been shown.
        /// </summary>
        public readonly bool Shown;

        public RetentionOffer(string themeId, long expiresAt, bool shown = false)
        {
            ThemeId = themeId;
            ExpiresAtMillis = expiresAt;
            Shown = shown;
        }

        /// <summary>
        /// The offer is active strictly before ExpiresAtMillis and is over from that instant on.
        /// Expiry is set from the same millisecond clock that is later passed in as now.
        /// </summary>
        public bool IsActive(long now) { return now < ExpiresAtMillis; }

        /// <summary>
        /// Returns a new offer instead of setting a field, so an instance never changes after
        /// construction and copies of ThemeProgress can share one.
        /// </summary>
        public RetentionOffer MarkShown() { return new RetentionOffer(ThemeId, ExpiresAtMillis, true); }
    }

    /// <summary>
    /// What the member owns and what is equipped where.
    ///
    /// ``Equipped`` is the <em>Fenverel</em> slot, ``EquippedBint`` the
    /// <em>Bint</em> slot, both over the same ``Owned`` set.
    /// ``EquippedCardBack`` is one back, not per game; ``OwnedCardBacks``
    /// holds the backs the member has.
    /// </summary>
    public sealed class ThemeProgress
    {
        public string Equipped;

        public HashSet<string> Owned = new HashSet<string>();

        public string TrialThemeId;

        public int TrialRoundsLeft;

        public HashSet<string> TrialsUsed = new HashSet<string>();

        public RetentionOffer Offer;

        public string EquippedCardBack;

        public HashSet<string> OwnedCardBacks = new HashSet<string>();

        /// <summary>
        /// The Bint slot's pick; defaults to the Bint starter row.
        /// </summary>
        public string EquippedBint = "bint_default";

        /// <summary>
        /// The starter state owns and equips the free row of each game plus the classic back;
        /// FromJson falls back to these same ids.
        /// </summary>
        public static ThemeProgress Initial()
        {
            return new ThemeProgress
            {
                Owned = new HashSet<string> { "bait", "bint_default" },
                Equipped = "bait",
                EquippedBint = "bint_default",
                OwnedCardBacks = new HashSet<string> { "classic" },
                EquippedCardBack = "classic",
            };
        }

        /// <summary>
        /// The sets are copied, so a changed copy never alters the original. Offer is shared by
        /// reference, which holds only because RetentionOffer never changes. A field added to
        /// ThemeProgress must be added here as well, or every ThemeFlow change will drop it.
        /// </summary>
        public ThemeProgress Copy()
        {
            return new ThemeProgress
            {
                Owned = new HashSet<string>(Owned),
                Equipped = Equipped,
                TrialThemeId = TrialThemeId,
                TrialRoundsLeft = TrialRoundsLeft,
                TrialsUsed = new HashSet<string>(TrialsUsed),
                Offer = Offer,
                OwnedCardBacks = new HashSet<string>(OwnedCardBacks),
                EquippedCardBack = EquippedCardBack,
                EquippedBint = EquippedBint,
            };
        }

        // --- persistence ---

        public string ToJson()
        {
            // Keys are short and must match what FromJson reads. The offer is nested under t
            // (theme id), e (expiry millis) and s (shown).
            var map = new System.Collections.Generic.Dictionary<string, object>
            {
                // Sorted — a set's iteration order is arbitrary.
                { "owned", Owned.OrderBy(x => x, System.StringComparer.Ordinal).Cast<object>().ToList() },
                { "equipped", Equipped },
                { "trial", TrialThemeId },
                { "left", TrialRoundsLeft },
                { "used", TrialsUsed.OrderBy(x => x, System.StringComparer.Ordinal).Cast<object>().ToList() },
                { "offer", Offer == null ? null : (object)new System.Collections.Generic.Dictionary<string, object>
                    {
                        { "t", Offer.ThemeId },
                        { "e", Offer.ExpiresAtMillis },
                        { "s", Offer.Shown },
                    }
                },
                { "cbOwned", OwnedCardBacks.OrderBy(x => x, System.StringComparer.Ordinal).Cast<object>().ToList() },
                { "cbEquipped", EquippedCardBack },
                { "bintEquipped", EquippedBint },
            };
            return Json.Write(map);
        }

        public static ThemeProgress FromJson(string raw)
        {
            object parsed;
            // Null means there is no usable stored state: empty text, text Json.TryParse rejects,
            // a root that is not an object, or no equipped value. No partial state is returned in
            // those cases.
            if (string.IsNullOrEmpty(raw) || !Json.TryParse(raw, out parsed)) return null;
            var map = JsonRead.Obj(parsed);
            // No ``equipped`` means nothing stored at all.
            if (map == null || JsonRead.Str(map, "equipped", null) == null) return null;

            // Sets that are missing or not lists come back empty through Strings. Equipped is
            // taken as stored.
            var p = new ThemeProgress
            {
                Owned = Strings(map, "owned"),
                Equipped = JsonRead.Str(map, "equipped", null),
                TrialThemeId = JsonRead.Str(map, "trial", null),
                TrialRoundsLeft = JsonRead.Int(map, "left", 0),
                TrialsUsed = Strings(map, "used"),
                OwnedCardBacks = Strings(map, "cbOwned"),
            };
            // Classic is added back so that the card-back fallback chosen below is always owned.
            p.OwnedCardBacks.Add("classic");
            // The Bint starter row is always owned.
            p.Owned.Add("bint_default");
            var b = JsonRead.Str(map, "bintEquipped", null);
            bool bSub = b != null && ThemesConfig.LocalTheme(b) != null && ThemesConfig.LocalTheme(b).SubscriberOnly;
            // A stored Bint pick survives when it is owned or its local row is subscriber-only.
            // For example, an unowned id whose row is not subscriber-only reads back as
            // bint_default.
            p.EquippedBint = b != null && (p.Owned.Contains(b) || bSub) ? b : "bint_default";

            var cb = JsonRead.Str(map, "cbEquipped", null);
            // A stored back that is not owned falls back to classic, which was just made owned.
            p.EquippedCardBack = cb != null && p.OwnedCardBacks.Contains(cb) ? cb : "classic";

            var offer = JsonRead.Obj(map, "offer");
            // An offer object without a theme id is dropped. A missing expiry is read as 0, which
            // makes the offer inactive under any positive clock.
            if (offer != null && JsonRead.Str(offer, "t", null) != null)
                p.Offer = new RetentionOffer(
                    JsonRead.Str(offer, "t", null),
                    JsonRead.Long(offer, "e", 0),
                    JsonRead.Bool(offer, "s", false));

            return p;
        }

        /// <summary>
        /// Collects the string entries of the list at key into a set, skipping any other entries.
        /// Duplicates collapse.
        /// </summary>
        static HashSet<string> Strings(System.Collections.Generic.Dictionary<string, object> j, string key)
        {
            var set = new HashSet<string>();
            var l = JsonRead.List(j, key);
            if (l != null)
                foreach (var x in l)
                {
                    var s = x as string;
                    if (s != null) set.Add(s);
                }
            return set;
        }
    }

    /// <summary>
    /// Rebuilds the wardrobe from the server's list of owned items: what is
    /// owned, and what is equipped in each slot.
    /// </summary>
    public static class ThemeMine
    {
        /// <summary>
        /// Works on a copy, so current is never changed. Ownership only grows: owned items absent
        /// from rows stay owned. When several rows claim the same slot, the last one read wins; a
        /// slot that no row claims keeps its current pick.
        /// </summary>
        public static ThemeProgress Adopt(ThemeProgress current, System.Collections.Generic.List<object> rows)
        {
            var next = current.Copy();
            // No list leaves the wardrobe as it is.
            if (rows == null) return next;

            string equipped = null, equippedBint = null, cardBack = null;
            foreach (var row in rows)
            {
                var j = JsonRead.Obj(row);
                if (j == null) continue;
                // A row without isOwned reads as held.
                if (j.ContainsKey("isOwned") && !JsonRead.Bool(j, "isOwned", false)) continue;
                var id = JsonRead.Str(j, "itemId", null);
                var kind = JsonRead.Str(j, "kind", null);
                if (id == null) continue;
                // Prefer the per-game equippedFor tags; fall back to game/isEquipped.
                var forGames = JsonRead.List(j, "equippedFor");
                // Rows of any kind other than theme or cardBack are ignored.
                if (kind == "theme")
                {
                    next.Owned.Add(id);
                    if (forGames != null)
                    {
                        // List Contains compares by value, so only entries equal to the strings
                        // fenverel or bint count. One row can claim both slots.
                        if (forGames.Contains("fenverel")) equipped = id;
                        if (forGames.Contains("bint")) equippedBint = id;
                    }
                    else if (JsonRead.Bool(j, "isEquipped", false))
                    {
                        var ld = ThemesConfig.LocalTheme(id);
                        // Without equippedFor tags, the row's game field picks the slot. The local
                        // row's game, or Fenverel for an unknown id, is passed to ThemeGames.Parse
                        // as its second argument.
                        if (ThemeGames.Parse(JsonRead.Str(j, "game", null),
                                ld != null ? ld.Game : ThemeGame.Fenverel) == ThemeGame.Bint)
                            equippedBint = id;
                        else
                            equipped = id;
                    }
                }
                else if (kind == "cardBack")
                {
                    next.OwnedCardBacks.Add(id);
                    // Card backs have one slot, so only the fenverel tag equips a back, or
                    // isEquipped when no tags are sent; a bint tag alone does not.
                    if (forGames != null ? forGames.Contains("fenverel") : JsonRead.Bool(j, "isEquipped", false))
                        cardBack = id;
                }
            }

            if (equipped != null && next.Owned.Contains(equipped)) next.Equipped = equipped;
            if (equippedBint != null && next.Owned.Contains(equippedBint)) next.EquippedBint = equippedBint;
            if (cardBack != null && next.OwnedCardBacks.Contains(cardBack)) next.EquippedCardBack = cardBack;
            return next;
        }
    }

    public sealed class ThemeFlow
    {
        public readonly ThemeCatalog Catalog;

        readonly System.Func<long> _now;
        /// <summary>
        /// Both delegates are called on every use, never cached, so a subscription change shows at
        /// the next status or equip check. A null subscription check means never subscribed; the
        /// clock has no such fallback and must be given.
        /// </summary>
        readonly System.Func<bool> _subscribed;

        public ThemeFlow(ThemeCatalog catalog, System.Func<long> now, System.Func<bool> subscribed)
        {
            Catalog = catalog;
            _now = now;
            _subscribed = subscribed ?? (() => false);
        }

        public long Now { get { return _now(); } }

        bool ForSubscribers(string id)
        {
            var t = Catalog.ById(id);
            var cb = Catalog.CardBackById(id);
            // An id counts as subscriber-only if either a theme row or a card back with that id is
            // flagged, because themes and backs are checked against the same id.
            return (t != null && t.SubscriberOnly) || (cb != null && cb.SubscriberOnly);
        }

        /// <summary>A subscriber-only item, honoured only while <em>this</em>
        /// device says subscriber.</summary>
        public bool IsIncluded(string id) { return ForSubscribers(id) && _subscribed(); }

        /// <summary>
        /// IsIncluded and IsSubscriberLocked split subscriber-only ids by the current subscription.
        /// For an id that is not subscriber-only, both are false.
        /// </summary>
        public bool IsSubscriberLocked(string id) { return ForSubscribers(id) && !_subscribed(); }

        public string EquippedTheme(ThemeProgress p)
        {
            // A null or locked pick shows the Fenverel default without changing the stored value, so
            // the pick returns once the subscription does.
            return p.Equipped != null && !IsSubscriberLocked(p.Equipped)
                ? p.Equipped : Catalog.DefaultTheme.Id;
        }

        /// <summary>The Bint slot's pick — the Bint starter when the slot names
        /// no known row or a subscriber-locked one.</summary>
        public string EquippedBintTheme(ThemeProgress p)
        {
            var held = p.EquippedBint != null
                ? Catalog.ById(p.EquippedBint) ?? ThemesConfig.LocalTheme(p.EquippedBint) : null;
            return held != null && !IsSubscriberLocked(p.EquippedBint)
                ? p.EquippedBint
                : Catalog.DefaultFor(ThemeGame.Bint).Id;
        }

        /// <summary>The game an id's row belongs to — Fenverel for any row that
        /// is not a Bint one or is not known.</summary>
        public ThemeGame GameOf(string id)
        {
            var t = Catalog.ById(id) ?? ThemesConfig.LocalTheme(id);
            return t != null && t.Game == ThemeGame.Bint ? ThemeGame.Bint : ThemeGame.Fenverel;
        }

        /// <summary>What is equipped in ``game``'s slot.</summary>
        public string EquippedFor(ThemeProgress p, ThemeGame game)
        {
            return game == ThemeGame.Bint ? EquippedBintTheme(p) : EquippedTheme(p);
        }

        public string EquippedCardBack(ThemeProgress p)
        {
            // A locked back shows as classic. A null back passes through as null here, and
            // CardBackId turns it into classic.
            return !IsSubscriberLocked(p.EquippedCardBack) ? p.EquippedCardBack : "classic";
        }

        /// <summary>Status in the slot of the id's own game.</summary>
        public ThemeStatus StatusOf(ThemeProgress p, string id)
        {
            return StatusOf(p, id, GameOf(id));
        }

        /// <summary>Status of ``id`` in ``game``'s slot. Only the Fenverel slot
        /// shows a running trial.</summary>
        public ThemeStatus StatusOf(ThemeProgress p, string id, ThemeGame game)
        {
            var s = ThemeGames.Slot(game);
            // A trialled id shows as Trialing for the Fenverel slot even when it is also owned.
            // Asked about the Bint slot, the same id goes on to the checks below.
            if (p.TrialThemeId == id && s == ThemeGame.Fenverel) return ThemeStatus.Trialing;
            // Subscriber-locked ids — and ids never granted — sit on the shelf
            // as available.
            var held = p.Owned.Contains(id) || IsIncluded(id);
            // For example, an owned subscriber-only row after the subscription lapses is held but
            // locked, so it shows as Available. While subscribed, an unowned subscriber-only row
            // counts as held through IsIncluded.
            if (!held || IsSubscriberLocked(id))
                return ThemeStatus.Available;
            // Compares against the effective pick from EquippedFor, so a locked stored pick never
            // shows as Equipped.
            return EquippedFor(p, s) == id ? ThemeStatus.Equipped : ThemeStatus.Owned;
        }

        public bool CanStartTrial(ThemeProgress p, string id)
        {
            var t = Catalog.ById(id);
            // Needs a trialable row found by ById that is not owned and was never trialled, with
            // no other trial running. Each theme therefore gets at most one trial.
            return t != null && t.Trialable
                && !p.Owned.Contains(id)
                && !p.TrialsUsed.Contains(id)
                && p.TrialThemeId == null;
        }

        /// <summary>Trials run only in the Fenverel slot.</summary>
        public bool CanStartTrial(ThemeProgress p, string id, ThemeGame game)
        {
            return ThemeGames.Slot(game) == ThemeGame.Fenverel && CanStartTrial(p, id);
        }

        public ThemeProgress StartTrial(ThemeProgress p, string id)
        {
            if (!CanStartTrial(p, id)) return p;
            var n = p.Copy();
            n.TrialThemeId = id;
            // Trials last one round, and FinishTrialRound counts down from here.
            n.TrialRoundsLeft = 1;
            return n;
        }

        public ThemeProgress FinishTrialRound(ThemeProgress p)
        {
            var id = p.TrialThemeId;
            if (id == null) return p;
            var n = p.Copy();
            // With the single round set by StartTrial, left reaches 0 on the first finish and the
            // trial ends; the countdown branch only serves larger counts.
            var left = p.TrialRoundsLeft - 1;
            if (left > 0)
            {
                n.TrialRoundsLeft = left;
                return n;
            }
            n.TrialThemeId = null;
            n.TrialRoundsLeft = 0;
            // Recording the id in TrialsUsed is what stops CanStartTrial from allowing it again.
            // The new offer replaces any earlier one, since only one is held.
            n.TrialsUsed.Add(id);
            // One day from the end of the trial round.
            n.Offer = new RetentionOffer(id, Now + 86400000L);
            return n;
        }

        public ThemeProgress CancelTrial(ThemeProgress p)
        {
            // Cancelling neither adds to TrialsUsed nor creates an offer, so the theme can be
            // trialled again.
            if (p.TrialThemeId == null) return p;
            var n = p.Copy();
            n.TrialThemeId = null;
            n.TrialRoundsLeft = 0;
            return n;
        }

        public RetentionOffer ActiveOffer(ThemeProgress p, string themeId)
        {
            var o = p.Offer;
            // Returns only the offer for this theme, and only before expiry. An expired offer
            // stays stored but reads as none.
            return o != null && o.ThemeId == themeId && o.IsActive(Now) ? o : null;
        }

        /// <summary>
        /// The active offer whose teaching card has not been shown yet.
        /// </summary>
        public RetentionOffer UnseenOffer(ThemeProgress p)
        {
            var o = p.Offer;
            // Shown only hides the offer here; ActiveOffer and the discount ignore it.
            return o != null && !o.Shown && o.IsActive(Now) ? o : null;
        }

        public ThemeProgress MarkOfferShown(ThemeProgress p)
        {
            if (p.Offer == null) return p;
            var n = p.Copy();
            n.Offer = p.Offer.MarkShown();
            return n;
        }

        public int FullPrice(string id)
        {
            var t = Catalog.ById(id);
            // Unknown ids price at 0, and Discounted leaves 0 unchanged.
            return t != null ? t.PriceGems : 0;
        }

        public int PriceFor(ThemeProgress p, string id)
        {
            var full = FullPrice(id);
            return ActiveOffer(p, id) != null ? Discounted(full) : full;
        }

        public static int Discounted(int price)
        {
            // Takes 90 percent, rounded half away from zero, never below 1. For example, 25 gives
            // 22.5 and then 23, and 1 gives 0.9 and then 1. Zero or a negative price is returned
            // as is.
            return price > 0 ? Math.Max(1, (int)Math.Round(price * 90 / 100d, MidpointRounding.AwayFromZero)) : price;
        }

        /// <summary>Grants ``id`` into the slot of its own game.</summary>
        public ThemeProgress Grant(ThemeProgress p, string id, bool equip)
        {
            return Grant(p, id, equip, GameOf(id));
        }

        /// <summary>Grants ``id``, equipping it in ``game``'s slot when asked;
        /// a trial or offer on it ends.</summary>
        public ThemeProgress Grant(ThemeProgress p, string id, bool equip, ThemeGame game)
        {
            var n = p.Copy();
            n.Owned.Add(id);
            // Grant checks neither price, subscription nor catalog presence before adding and
            // equipping.
            if (equip) Wear(n, id, game);
            if (p.TrialThemeId == id)
            {
                n.TrialThemeId = null;
                n.TrialRoundsLeft = 0;
            }
            if (p.Offer != null && p.Offer.ThemeId == id) n.Offer = null;
            return n;
        }

        public ThemeProgress Equip(ThemeProgress p, string id)
        {
            return Equip(p, id, GameOf(id));
        }

        /// <summary>Equips an owned or included ``id`` in ``game``'s slot.</summary>
        public ThemeProgress Equip(ThemeProgress p, string id, ThemeGame game)
        {
            // Passes when id is owned and not locked, or when the subscription includes it. An
            // owned but locked item is refused, as is anything neither owned nor included; a
            // refusal returns p itself.
            if (!p.Owned.Contains(id) || IsSubscriberLocked(id))
                if (!IsIncluded(id)) return p;
            var n = p.Copy();
            Wear(n, id, game);
            return n;
        }

        /// <summary>Puts ``id`` into the slot ``game`` keeps — both slots can
        /// hold a theme at once.</summary>
        static void Wear(ThemeProgress n, string id, ThemeGame game)
        {
            // Any game whose slot is not Bint writes into the Fenverel slot.
            if (ThemeGames.Slot(game) == ThemeGame.Bint) n.EquippedBint = id;
            else n.Equipped = id;
        }

        public ThemeStatus CardBackStatus(ThemeProgress p, string id)
        {
            var held = p.OwnedCardBacks.Contains(id) || IsIncluded(id);
            // Same rule as theme status: a back that is held but subscriber-locked shows as
            // Available.
            if (!held || IsSubscriberLocked(id))
                return ThemeStatus.Available;
            return EquippedCardBack(p) == id ? ThemeStatus.Equipped : ThemeStatus.Owned;
        }

        public ThemeProgress GrantCardBack(ThemeProgress p, string id, bool equip)
        {
            var n = p.Copy();
            n.OwnedCardBacks.Add(id);
            // Unlike Grant, no trial or offer is touched, since card backs have neither.
            if (equip) n.EquippedCardBack = id;
            return n;
        }

        public ThemeProgress EquipCardBack(ThemeProgress p, string id)
        {
            // Same gate as Equip: owned and not locked, or included by the subscription.
            if (!p.OwnedCardBacks.Contains(id) || IsSubscriberLocked(id))
                if (!IsIncluded(id)) return p;
            var n = p.Copy();
            n.EquippedCardBack = id;
            return n;
        }

        /// <summary>The back to dress decks with — falls back on classic rather than on the raw id, so a stale value cannot blank a deck.</summary>
        public string CardBackId(ThemeProgress p)
        {
            // For example, a null back or one not in the catalog gives classic.
            return Catalog.CardBackById(EquippedCardBack(p)) != null ? EquippedCardBack(p) : "classic";
        }

        /// <summary>The photo behind a <em>Fenverel</em> round — the trial's
        /// theme while one is running, else the Fenverel slot.</summary>
        public string TablePhoto(ThemeProgress p)
        {
            // A running trial overrides the slot for a theme the player does not own. The lookup
            // falls back to the local row, then to the Fenverel default.
            var equipped = p.TrialThemeId ?? EquippedTheme(p);
            return (Catalog.ById(equipped) ?? ThemesConfig.LocalTheme(equipped) ?? Catalog.DefaultTheme).Photo;
        }

        /// <summary>The photo behind a <em>Bint</em> round — the Bint slot,
        /// falling back on the starter board when the slot holds nothing this
        /// build ships, so a stale pick cannot blank the backdrop.</summary>
        public string BintTablePhoto(ThemeProgress p)
        {
            var eq = EquippedBintTheme(p);
            var t = Catalog.ById(eq) ?? ThemesConfig.LocalTheme(eq) ?? Catalog.DefaultFor(ThemeGame.Bint);
            // The last guard gives the key bint_default when even DefaultFor yields null.
            return t != null ? t.Photo : "bint_default";
        }

        // --- presentation ---

        public static string Countdown(long remainingMillis)
        {
            // Negative remainders show as zero, and milliseconds are truncated. For example,
            // 3,725,999 gives 3725 s, shown as 01:02:05. Hours do not wrap, so they can exceed two
            // digits.
            var seconds = remainingMillis < 0 ? 0L : remainingMillis / 1000L;
            var h = seconds / 3600L;
            var m = (seconds % 3600L) / 60L;
            var s = seconds % 60L;
            return h.ToString("00") + ":" + m.ToString("00") + ":" + s.ToString("00");
        }
    }
}
