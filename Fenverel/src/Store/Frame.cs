/*
 * Defines the frame catalog and the player's owned copies, and applies the store's ownership rules
 * as pure transformations over lists. FramesConfig builds the fixed catalog once, and
 * FramesCatalog wraps it for lookups and sorted views. FrameFlow takes the owned list and returns
 * a new list for each grant, upgrade, extension, reminder latch or sweep, without changing its
 * input. All time comes from the clock function handed to FrameFlow. OwnedFrame round-trips
 * through a short-keyed dictionary for storage, and callers must persist the lists they get back
 * themselves.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Fenverel.Store
{
    /// <summary>
    /// One frame offer — what the store knows about it. Where it can be bought
    /// and at what price is data, and only data (§6.7).
    ///
    /// Prices are per term because a purchase is chosen per term: a seven-day
    /// ساندة is 60 gems, the same ساندة for a month is 180, for good is 450.
    /// </summary>
    public sealed class FrameDef
    {
        /// <summary>
        /// Key for catalog lookups and owned copies; store frames also build NameKey from it.
        /// </summary>
        public string Id;
        public string NameKey;
        public string ObtainKey;
        /// <summary>Arguments for the obtain line, such as the level it asks for.</summary>
        public string[] ObtainArgs = new string[0];
        public FrameCategory Category;
        public FrameRarity Rarity;
        public bool Animated;
        /// <summary>Buyable frames: what each term costs. A trophy has none.</summary>
        public Dictionary<FrameTerm, int> Prices = new Dictionary<FrameTerm, int>();
        /// <summary>The term a granted frame comes with.</summary>
        public FrameTerm? GrantedTerm;
        /// <summary>
        /// Catalog entries set at most one of these three. FramesCatalog sorts generosity frames by
        /// level and rank frames by place, treating null as 0.
        /// </summary>
        public int? GenerosityLevel;
        public int? RankPlace;
        public int? SeasonLevel;
        /// <summary>Worn with a friend (§6.7 رفيق).</summary>
        public bool SharedWithFriend;

        /// <summary>
        /// True when any term has a price, so a season frame priced only for Permanent or the duo
        /// frame priced only for ThirtyDays still counts as buyable.
        /// </summary>
        public bool IsBuyable => Prices.Count > 0;

        /// <summary>
        /// Null rather than 0 for a term the frame doesn't sell, so callers can tell "not sold"
        /// from "free".
        /// </summary>
        public int? PriceOf(FrameTerm term) =>
            Prices.TryGetValue(term, out var p) ? p : (int?)null;
    }

    /// <summary>
    /// What the player keeps. An expiry exists only for the timed terms;
    /// a permanent copy has none. Time is carried in; nothing reads the clock here.
    /// </summary>
    public sealed class OwnedFrame : IEquatable<OwnedFrame>
    {
        /// <summary>
        /// All fields are readonly; every change goes through With, which builds a new copy.
        /// </summary>
        public readonly string Id;
        public readonly FrameTerm Term;
        /// <summary>
        /// Null means permanent; IsPermanent reads this field, not Term.
        /// </summary>
        public readonly long? ExpiresAtMillis;
        /// <summary>Gems this copy's purchases paid, summed across renewals and
        /// extensions. Permanent's price is discounted by it (§6.7 رصيد مدفوع).</summary>
        public readonly int PaidGems;
        /// <summary>The reminder's once-per-frame latch (§6.7).</summary>
        public readonly bool Reminded;

        public OwnedFrame(string id, FrameTerm term, long? expiresAtMillis = null,
            int paidGems = 0, bool reminded = false)
        {
            Id = id;
            Term = term;
            ExpiresAtMillis = expiresAtMillis;
            PaidGems = paidGems;
            Reminded = reminded;
        }

        /// <summary>
        /// Permanence is judged by the missing expiry alone.
        /// </summary>
        public bool IsPermanent => ExpiresAtMillis == null;

        /// <summary>Permanent never dies (§6.9).</summary>
        public bool IsActive(long nowMillis) =>
            IsPermanent || nowMillis < ExpiresAtMillis.Value;

        /// <summary>
        /// -1 for permanent; for a timed copy this can be zero or negative once lapsed, e.g. expiry
        /// 1000 and now 1500 gives -500.
        /// </summary>
        public long MillisLeft(long nowMillis) =>
            IsPermanent ? -1 : ExpiresAtMillis.Value - nowMillis;

        /// <summary>
        /// A null argument means "keep the current value", so passing null cannot remove an expiry;
        /// clearExpiry does that and wins over expiresAtMillis.
        /// </summary>
        public OwnedFrame With(FrameTerm? term = null, long? expiresAtMillis = null,
            bool clearExpiry = false, int? paidGems = null, bool? reminded = null) =>
            new OwnedFrame(Id, term ?? Term,
                clearExpiry ? null : (expiresAtMillis ?? ExpiresAtMillis),
                paidGems ?? PaidGems, reminded ?? Reminded);

        /// <summary>
        /// Keys are kept short for storage. A permanent copy writes a null "e", and FromJson reads
        /// that back as permanent.
        /// </summary>
        public Dictionary<string, object> ToJson() => new Dictionary<string, object>
        {
            ["i"] = Id,
            ["t"] = FrameWire.Name(Term),
            ["e"] = ExpiresAtMillis,
            ["p"] = PaidGems,
            ["r"] = Reminded,
        };

        /// <summary>
        /// Returns null instead of throwing when a record can't be read, so the caller decides
        /// whether to drop it.
        /// </summary>
        public static OwnedFrame FromJson(Dictionary<string, object> j)
        {
            // A missing dictionary, a missing "i" or a non-string id all reject the record.
            if (j == null || !j.TryGetValue("i", out var idRaw) || !(idRaw is string id)) return null;
            var term = FrameWire.Term(j.TryGetValue("t", out var t) ? t as string : null);
            // A term name that FrameWire.Term can't resolve rejects the record rather than
            // guessing a term.
            if (term == null) return null;
            long? exp = null;
            // Convert.ToInt64 accepts any boxed numeric type, so a parser that yields long or
            // double both work.
            if (j.TryGetValue("e", out var e) && e != null) exp = Convert.ToInt64(e);
            // A missing or null "p" counts as nothing paid.
            int paid = j.TryGetValue("p", out var p) && p != null ? Convert.ToInt32(p) : 0;
            // Only a real boxed bool true sets the latch; any other value reads as not reminded.
            bool reminded = j.TryGetValue("r", out var r) && r is bool rb && rb;
            return new OwnedFrame(id, term.Value, exp, paid, reminded);
        }

        /// <summary>
        /// Compares all five fields, so two copies differing only in the reminder latch are
        /// unequal.
        /// </summary>
        public bool Equals(OwnedFrame o) =>
            o != null && o.Id == Id && o.Term == Term
            && o.ExpiresAtMillis == ExpiresAtMillis
            && o.PaidGems == PaidGems && o.Reminded == Reminded;

        public override bool Equals(object obj) => Equals(obj as OwnedFrame);
        /// <summary>
        /// Hashes only Id and Term. Both are part of Equals, so equal copies still hash alike.
        /// </summary>
        public override int GetHashCode() => (Id ?? "").GetHashCode() * 31 + (int)Term;
    }

    /// <summary>
    /// The terms and rules as constants (§6.7). Prices stay with each frame
    /// definition; the terms, the duration rules, and the reminder lead are
    /// fixed here.
    /// </summary>
    public static class FramesConfig
    {
        /// <summary>
        /// Day counts per timed term; DaysOf maps terms to these.
        /// </summary>
        public const int SevenDays = 7;
        public const int ThirtyDays = 30;

        /// <summary>The reminder lead: within 2 days left, announced once
        /// (§6.7 تذكير الانتهاء).</summary>
        public const int ReminderLeadDays = 2;

        /// <summary>The announcement carries a once-per-frame flag; ignoring
        /// it resends after a restart and violates the rule (§6.7).</summary>
        public const bool ReminderOncePerFrame = true;

        /// <summary>An upgrade credits what the copy already paid — the price
        /// never goes below zero (§6.7).</summary>
        public const bool CreditPaidOnUpgrade = true;

        /// <summary>
        /// Thirty days, the same term Extend grants and ExtendPrice prices.
        /// </summary>
        public const FrameTerm ReminderExtendTerm = FrameTerm.ThirtyDays;

        /// <summary>Rank frames renew on Sunday and last seven days.</summary>
        public const DayOfWeek RankRenewalWeekday = DayOfWeek.Sunday;
        /// <summary>
        /// Rank frames run to the next Sunday renewal rather than a fixed seven days from the
        /// grant.
        /// </summary>
        public const FrameTerm RankTerm = FrameTerm.SevenDays;
        public const bool GenerosityPermanent = true;

        /// <summary>Every frame there is (dataframes.jsx FRAMES).</summary>
        public static readonly IReadOnlyList<FrameDef> Catalog = BuildCatalog();

        /// <summary>
        /// Null means no expiry. ExpiryOf relies on this to return null for Permanent and any other
        /// term without days.
        /// </summary>
        public static int? DaysOf(FrameTerm term)
        {
            switch (term)
            {
                case FrameTerm.SevenDays: return SevenDays;
                case FrameTerm.ThirtyDays: return ThirtyDays;
                default: return null;
            }
        }

        /// <summary>
        /// Builds a full three-term price table from arguments in the order seven, thirty,
        /// permanent.
        /// </summary>
        static Dictionary<FrameTerm, int> P(int seven, int thirty, int permanent) =>
            new Dictionary<FrameTerm, int>
            {
                [FrameTerm.SevenDays] = seven,
                [FrameTerm.ThirtyDays] = thirty,
                [FrameTerm.Permanent] = permanent,
            };

        /// <summary>
        /// Factory for store-sold frames. NameKey comes from the id, e.g. "sadu" gives
        /// "store.frames.sadu", and the obtain key defaults to the plain store line.
        /// </summary>
        static FrameDef Store(string id, FrameRarity r, Dictionary<FrameTerm, int> prices,
            bool animated = false, string obtain = "store.frames.obtain.store") =>
            new FrameDef { Id = id, NameKey = "store.frames." + id,
                Category = FrameCategory.Store, Rarity = r, Prices = prices,
                Animated = animated, ObtainKey = obtain };

        /// <summary>
        /// Catalog order here is the order All returns and InCategory keeps.
        /// </summary>
        static List<FrameDef> BuildCatalog()
        {
            // In the entries below, the "Prices = { [...] = n }" initializer adds to the
            // dictionary FrameDef already creates instead of replacing it, so unpriced terms stay
            // absent.
            var c = new List<FrameDef>
            {
                // Sold in the store
                Store("sadu", FrameRarity.Common, P(60, 180, 450)),
                Store("nakhla", FrameRarity.Common, P(60, 180, 450)),
                Store("finjan", FrameRarity.Common, P(60, 180, 450)),
                // Also sold as part of a bundle (§6.7 الترتيب السعري)
                Store("frame_hilal", FrameRarity.Rare, P(120, 360, 900),
                    obtain: "store.frames.obtain.store_bundle"),
                Store("dallah", FrameRarity.Rare, P(120, 360, 900)),
                Store("ward_taifi", FrameRarity.Rare, P(120, 360, 900)),
                Store("falcon", FrameRarity.Epic, P(250, 750, 1900), animated: true),
                Store("nar_kashta", FrameRarity.Epic, P(250, 750, 1900), animated: true),
                Store("nujum_albarr", FrameRarity.Epic, P(250, 750, 1900), animated: true),
                Store("arsh_almajlis", FrameRarity.Legendary, P(500, 1500, 3900),
                    animated: true),
                Store("sama_alriyadh", FrameRarity.Legendary, P(500, 1500, 3900),
                    animated: true),

                // The buildings of generosity — granted, never sold (§6.7)
                new FrameDef { Id = "faz3a", NameKey = "store.frames.faz3a",
                    Category = FrameCategory.Generosity, Rarity = FrameRarity.Silver,
                    GrantedTerm = FrameTerm.Permanent, GenerosityLevel = 10,
                    ObtainKey = "store.frames.obtain.generosity", ObtainArgs = new[] { "10" } },
                new FrameDef { Id = "sheikh", NameKey = "store.frames.sheikh",
                    Category = FrameCategory.Generosity, Rarity = FrameRarity.GoldEmerald,
                    GrantedTerm = FrameTerm.Permanent, GenerosityLevel = 20,
                    ObtainKey = "store.frames.obtain.generosity", ObtainArgs = new[] { "20" } },
                new FrameDef { Id = "kabeer_almajlis", NameKey = "store.frames.kabeer_almajlis",
                    Category = FrameCategory.Generosity, Rarity = FrameRarity.Diamond,
                    GrantedTerm = FrameTerm.Permanent, GenerosityLevel = ThirtyDays,
                    Animated = true,
                    ObtainKey = "store.frames.obtain.generosity", ObtainArgs = new[] { "30" } },

                // Seasons (§6.7 إطارات مواسم العربيات)
                new FrameDef { Id = "layali_alwatan", NameKey = "store.frames.layali_alwatan",
                    Category = FrameCategory.Season, Rarity = FrameRarity.Seasonal,
                    GrantedTerm = FrameTerm.Permanent, SeasonLevel = 20,
                    ObtainKey = "store.frames.obtain.season_level",
                    ObtainArgs = new[] { "20" } },
                new FrameDef { Id = "fanous_ramadan", NameKey = "store.frames.fanous_ramadan",
                    Category = FrameCategory.Season, Rarity = FrameRarity.Seasonal,
                    Prices = { [FrameTerm.Permanent] = 900 },
                    ObtainKey = "store.frames.obtain.ramadan" },
                new FrameDef { Id = "eidiyyah", NameKey = "store.frames.eidiyyah",
                    Category = FrameCategory.Season, Rarity = FrameRarity.Seasonal,
                    Prices = { [FrameTerm.Permanent] = 600 },
                    ObtainKey = "store.frames.obtain.eid" },
                new FrameDef { Id = "arda", NameKey = "store.frames.arda",
                    Category = FrameCategory.Season, Rarity = FrameRarity.Seasonal,
                    Prices = { [FrameTerm.Permanent] = 750 },
                    ObtainKey = "store.frames.obtain.founding" },

                // The ladder's three — won on Sunday and kept for a week (§6.7 لوحة المجلس)
                new FrameDef { Id = "taj_alosboo", NameKey = "store.frames.taj_alosboo",
                    Category = FrameCategory.Rank, Rarity = FrameRarity.Gold,
                    GrantedTerm = RankTerm, RankPlace = 1,
                    ObtainKey = "store.frames.obtain.rank1" },
                new FrameDef { Id = "fiddat_alosboo", NameKey = "store.frames.fiddat_alosboo",
                    Category = FrameCategory.Rank, Rarity = FrameRarity.Silver,
                    GrantedTerm = RankTerm, RankPlace = 2,
                    ObtainKey = "store.frames.obtain.rank2" },
                new FrameDef { Id = "bronz_alosboo", NameKey = "store.frames.bronz_alosboo",
                    Category = FrameCategory.Rank, Rarity = FrameRarity.Bronze,
                    GrantedTerm = RankTerm, RankPlace = 3,
                    ObtainKey = "store.frames.obtain.rank3" },

                // رفيق الدرب — worn with a friend (§6.7)
                new FrameDef { Id = "rafeeq_aldarb", NameKey = "store.frames.rafeeq_aldarb",
                    Category = FrameCategory.Duo, Rarity = FrameRarity.Rare,
                    Prices = { [FrameTerm.ThirtyDays] = 600 },
                    ObtainKey = "store.frames.obtain.friend", SharedWithFriend = true },
            };
            // Built once into FramesConfig.Catalog. The list isn't copied, so changing a FrameDef
            // changes it for every FramesCatalog that shares the default.
            return c;
        }
    }

    /// <summary>
    /// The catalog as the store sees it. Generosity frames are sorted by level
    /// and rank frames by place (§6.7).
    /// </summary>
    public sealed class FramesCatalog
    {
        /// <summary>
        /// All lookups scan this list in order.
        /// </summary>
        public readonly IReadOnlyList<FrameDef> All;

        /// <summary>
        /// Null falls back to the shared catalog; any other list can be passed in instead.
        /// </summary>
        public FramesCatalog(IReadOnlyList<FrameDef> all = null)
        {
            All = all ?? FramesConfig.Catalog;
        }

        /// <summary>
        /// Linear scan. The first match wins if ids repeat, and an unknown id gives null.
        /// </summary>
        public FrameDef ById(string id) => All.FirstOrDefault(f => f.Id == id);

        /// <summary>
        /// Builds a new list on each call, in catalog order.
        /// </summary>
        public List<FrameDef> InCategory(FrameCategory c) =>
            All.Where(f => f.Category == c).ToList();

        /// <summary>
        /// Recomputed on every access. Levels 10, 20 and 30 put faz3a, sheikh and kabeer_almajlis
        /// in that order.
        /// </summary>
        public List<FrameDef> Generosity =>
            InCategory(FrameCategory.Generosity).OrderBy(f => f.GenerosityLevel ?? 0).ToList();

        /// <summary>
        /// Place 1, 2, 3 order. GrantRank searches this list by place.
        /// </summary>
        public List<FrameDef> Ranks =>
            InCategory(FrameCategory.Rank).OrderBy(f => f.RankPlace ?? 0).ToList();
    }

    /// <summary>
    /// Ownership, the term prices, upgrades and extensions, the reminder rule,
    /// and weekly expiry (§6.7). Pure: time is carried in through a clock
    /// function, nothing here touches PlayerPrefs.
    /// </summary>
    public sealed class FrameFlow
    {
        public readonly FramesCatalog Catalog;
        /// <summary>
        /// Read at the start of each operation, so results depend only on the owned list and this
        /// clock.
        /// </summary>
        public readonly Func<long> NowMillis;

        /// <summary>
        /// 24 × 60 × 60 × 1000. It is a long, so day arithmetic is done in long and cannot overflow
        /// int.
        /// </summary>
        const long DayMillis = 86_400_000L;

        public FrameFlow(Func<long> nowMillis, FramesCatalog catalog = null)
        {
            NowMillis = nowMillis;
            Catalog = catalog ?? new FramesCatalog();
        }

        /// <summary>
        /// Grant, GrantUntil and GrantRank remove every copy with the id before adding one, which
        /// keeps at most one copy per id.
        /// </summary>
        public OwnedFrame Find(IReadOnlyList<OwnedFrame> owned, string id) =>
            owned.FirstOrDefault(f => f.Id == id);

        /// <summary>
        /// Reads the clock once, so every copy is judged against the same instant.
        /// </summary>
        public List<OwnedFrame> Active(IReadOnlyList<OwnedFrame> owned)
        {
            long now = NowMillis();
            return owned.Where(f => f.IsActive(now)).ToList();
        }

        /// <summary>Holding a copy is not holding a frame while it is not
        /// active.</summary>
        public bool Holds(IReadOnlyList<OwnedFrame> owned, string id)
        {
            var f = Find(owned, id);
            return f != null && f.IsActive(NowMillis());
        }

        /// <returns>Null for permanent — it never dies.</returns>
        public long? ExpiryOf(FrameTerm term, long? fromMillis = null)
        {
            // Permanent has no day count, so it gets no expiry.
            int? days = FramesConfig.DaysOf(term);
            if (days == null) return null;
            // From 0 with SevenDays this gives 604,800,000.
            return (fromMillis ?? NowMillis()) + days.Value * DayMillis;
        }

        /// <summary>Gain a frame for a term. Re-buying a live timed copy extends
        /// from its expiry; re-buying an expired one restarts from now.</summary>
        public List<OwnedFrame> Grant(IReadOnlyList<OwnedFrame> owned, FrameDef def,
            FrameTerm term, int paidGems = 0)
        {
            // One clock read is used for both the liveness check and a restart.
            long now = NowMillis();
            var existing = Find(owned, def.Id);
            // A lapsed copy is treated as if absent: no extension and no carried-over gems.
            bool liveNow = existing != null && existing.IsActive(now);
            if (liveNow && existing.IsPermanent) term = FrameTerm.Permanent;
            // Example: a live copy with 3 days left, re-bought for seven days, ends 10 days from
            // now. A lapsed one ends 7 days from now. A live permanent copy also falls back to
            // now, though a permanent grant ignores the start.
            long fromExpiry = liveNow && !existing.IsPermanent
                ? existing.ExpiresAtMillis.Value
                : now;
            // Paid gems add up only across live copies, so the upgrade discount restarts after a
            // lapse. The reminder latch is cleared so the new term can be reminded once again.
            var next = new OwnedFrame(
                def.Id,
                term,
                term == FrameTerm.Permanent ? null : ExpiryOf(term, fromExpiry),
                paidGems + (liveNow ? existing.PaidGems : 0),
                reminded: false);
            // The replaced copy is removed and the new one appended, so its position in the list
            // moves to the end.
            var rest = owned.Where(f => f.Id != def.Id).ToList();
            rest.Add(next);
            return rest;
        }

        /// <summary>Grant with an expiry given by the caller. Same merge as
        /// Grant except expiresAtMillis names the expiry.</summary>
        public List<OwnedFrame> GrantUntil(IReadOnlyList<OwnedFrame> owned,
            string id, FrameTerm term, long? expiresAtMillis, int paidGems = 0)
        {
            // Unlike Grant, the caller's expiry is used as given with no extension from the old
            // one. Null makes the copy permanent, and the latch starts cleared.
            var existing = Find(owned, id);
            long now = NowMillis();
            var rest = owned.Where(f => f.Id != id).ToList();
            rest.Add(new OwnedFrame(id, term, expiresAtMillis,
                paidGems + (existing != null && existing.IsActive(now) ? existing.PaidGems : 0)));
            return rest;
        }

        /// <summary>The price to make a held copy permanent: the permanent price
        /// less what the copy already paid (§6.7). Null when the frame is unknown,
        /// not held, has no permanent price, or is already permanent.</summary>
        public int? UpgradePrice(IReadOnlyList<OwnedFrame> owned, string id)
        {
            // Liveness isn't checked, so a lapsed timed copy still gets a price.
            var def = Catalog.ById(id);
            var held = Find(owned, id);
            var permPrice = def?.PriceOf(FrameTerm.Permanent);
            if (def == null || held == null || permPrice == null || held.IsPermanent)
                return null;
            // Example: sadu held for seven days with 60 paid costs 450 − 60 = 390; with 500 paid
            // it costs 0, never less.
            return Math.Max(0, permPrice.Value - held.PaidGems);
        }

        /// <summary>The thirty-day price, used for an extension (§6.7).</summary>
        public int? ExtendPrice(string id) => Catalog.ById(id)?.PriceOf(FrameTerm.ThirtyDays);

        /// <summary>
        /// Works on any held copy, live or lapsed. It adds the payment to PaidGems and sets the
        /// reminder latch so no expiry reminder can follow.
        /// </summary>
        public List<OwnedFrame> MakePermanent(IReadOnlyList<OwnedFrame> owned, string id, int paid = 0)
        {
            // Returns a copy even when nothing changes, so callers always get a list they own.
            if (Find(owned, id) == null) return owned.ToList();
            return owned.Select(f => f.Id == id
                    ? f.With(term: FrameTerm.Permanent, clearExpiry: true,
                        paidGems: f.PaidGems + paid, reminded: true)
                    : f)
                .ToList();
        }

        /// <summary>Extends a held timed copy by thirty days (§6.7). Unknown,
        /// missing or permanent copies are left as they are.</summary>
        public List<OwnedFrame> Extend(IReadOnlyList<OwnedFrame> owned, string id, int paid = 0)
        {
            // Delegates to Grant. A live copy gains thirty days from its expiry, a lapsed one
            // restarts from now, and the paid gems are added to what a live copy held.
            var existing = Find(owned, id);
            var def = Catalog.ById(id);
            if (existing == null || def == null || existing.IsPermanent) return owned.ToList();
            return Grant(owned, def, FrameTerm.ThirtyDays, paid);
        }

        /// <summary>The reminder (§6.7): a non-permanent copy within two days of
        /// ending, reminded once, most imminent first. Paying is the operator's
        /// to perform; the latch is the operator's to set.</summary>
        public OwnedFrame DueReminder(IReadOnlyList<OwnedFrame> owned)
        {
            // Returns null when nothing is due. It only picks a copy; MarkReminded must be called
            // afterwards, or the same copy comes back next time.
            long now = NowMillis();
            // Two days is 172,800,000 ms.
            long leadMillis = FramesConfig.ReminderLeadDays * DayMillis;
            OwnedFrame soonest = null;
            foreach (var f in owned)
            {
                // Permanent, lapsed and already-reminded copies are never candidates.
                if (f.IsPermanent || !f.IsActive(now) || f.Reminded) continue;
                // With 1.5 days left a copy qualifies; with 3 days left it waits.
                if (f.MillisLeft(now) > leadMillis) continue;
                // Strict less-than, so on a tie the copy earlier in the list is kept.
                if (soonest == null || f.MillisLeft(now) < soonest.MillisLeft(now))
                    soonest = f;
            }
            return soonest;
        }

        /// <summary>
        /// Sets the latch on every copy with the id and leaves the rest untouched. An unknown id
        /// returns an unchanged copy of the list.
        /// </summary>
        public List<OwnedFrame> MarkReminded(IReadOnlyList<OwnedFrame> owned, string id) =>
            owned.Select(f => f.Id == id ? f.With(reminded: true) : f).ToList();

        /// <summary>Days left for the sheet's line; -1 for a forever frame.</summary>
        public int DaysLeft(OwnedFrame f)
        {
            // -1 matches MillisLeft's marker for a forever frame.
            if (f.IsPermanent) return -1;
            long left = f.MillisLeft(NowMillis());
            // Rounds up: 1 ms left shows 1 day, 1.5 days shows 2, and a lapsed copy shows 0, never
            // negative.
            return left <= 0 ? 0 : (int)Math.Ceiling(left / (double)DayMillis);
        }

        // ───── Ranks (§6.7 لوحة المجلس) ─────

        /// <summary>The next Sunday 00:00 local after <paramref name="from"/> —
        /// the rank frame runs to exactly then.</summary>
        public static DateTime NextRankRenewal(DateTime from)
        {
            // Midnight at the start of the given day, keeping its Kind.
            var d = from.Date;
            // Days forward to Sunday. From a Wednesday (3): (0 − 3 + 7) % 7 = 4.
            int add = ((int)FramesConfig.RankRenewalWeekday - (int)d.DayOfWeek + 7) % 7;
            // On a Sunday the result is the following Sunday, never the same day, so the frame
            // always gets a future end.
            if (add == 0) add = 7;
            // From a Saturday this adds just 1, so a rank frame won late in the week lasts about a
            // day.
            return d.AddDays(add);
        }

        /// <summary>Local wall-clock time as Unix milliseconds.</summary>
        public static long LocalMillis(DateTime local) =>
            new DateTimeOffset(DateTime.SpecifyKind(local, DateTimeKind.Local)).ToUnixTimeMilliseconds();

        /// <summary>Grants the rank frame for a place, running to the next
        /// Sunday renewal. Returns the owned list unchanged when the place has
        /// no frame to grant.</summary>
        public List<OwnedFrame> GrantRank(IReadOnlyList<OwnedFrame> owned, int place)
        {
            // Only places that have a rank frame in the catalog (1 to 3 in the default one) can be
            // granted.
            var def = Catalog.Ranks.FirstOrDefault(f => f.RankPlace == place);
            if (def == null) return owned.ToList();
            // Turns now into local wall time, finds the next Sunday midnight there, and turns it
            // back into Unix milliseconds, so the end follows the device's time zone.
            long to = LocalMillis(NextRankRenewal(DateTimeOffset.FromUnixTimeMilliseconds(NowMillis()).LocalDateTime));
            // Replaces any existing copy of this frame outright, with no carried-over gems and the
            // latch cleared.
            var rest = owned.Where(f => f.Id != def.Id).ToList();
            rest.Add(new OwnedFrame(def.Id, FrameTerm.SevenDays, to));
            return rest;
        }

        /// <summary>The weekly sweep: lapsed copies leave (§6.7).</summary>
        public List<OwnedFrame> DropExpired(IReadOnlyList<OwnedFrame> owned)
        {
            // Same test as Active. A removed copy's paid gems go with it, so a later re-grant
            // starts from nothing.
            long now = NowMillis();
            return owned.Where(f => f.IsActive(now)).ToList();
        }
    }
}
