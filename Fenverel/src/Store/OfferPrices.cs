/*
 * Holds server promotion rows and turns them into OfferPrice values for store lookups. Absorb
 * parses a JSON list into Row objects, replaces the static table wholesale and records which owner
 * it belongs to. Every price lookup goes through Of, which asks Find for a live row and falls back
 * to OfferPrice.Full when anything is missing. Find re-checks the sign-in, the owner and the end
 * time on every read, so expiry and account switches take effect without a timer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Fenverel.Core.Json;
using Fenverel.Shell.Data;

namespace Fenverel.Store
{
    /// <summary>
    /// What one store product costs right now, what it is listed at and the advertised percent, as one immutable value.
    /// </summary>
    public readonly struct OfferPrice : IEquatable<OfferPrice>
    {
        /// <summary>The listed, never-discounted price for this gift and term.</summary>
        public readonly int Listed;
        /// <summary>The price charged — equal to <see cref="Listed"/> off promotion.</summary>
        public readonly int Charged;
        /// <summary>The advertised percent reduction; <c>0</c> when nothing is on offer.</summary>
        public readonly int Percent;

        /// <summary>
        /// Nothing is checked here. OfferPrices.Of is what clamps the charged figure to the listed
        /// one.
        /// </summary>
        public OfferPrice(int listed, int charged, int percent)
        {
            Listed  = listed;
            Charged = charged;
            Percent = percent;
        }

        /// <summary>True only when a promotion is genuinely cheaper — never for an offer whose reduction rounds to nothing.</summary>
        public bool Discounted => Percent > 0 && Charged < Listed;

        /// <summary>
        /// A full price carries percent 0, so it is never Discounted.
        /// </summary>
        public static OfferPrice Full(int listed) => new(listed, listed, 0);

        public bool Equals(OfferPrice o) => Listed == o.Listed && Charged == o.Charged && Percent == o.Percent;
        public override bool Equals(object obj) => obj is OfferPrice o && Equals(o);
        /// <summary>
        /// Combines the same three fields that Equals compares, so equal values hash alike. The
        /// arithmetic wraps in the default unchecked context.
        /// </summary>
        public override int GetHashCode() => (Listed * 397 ^ Charged) * 397 ^ Percent;
    }

    /// <summary>
    /// The server-priced promotion overlay for the store's prices.
    /// <para>
    /// Rows are keyed by server id; each carries the percent, the end instant, and the coin, gem and per-term gem prices
    /// (<see cref="Coins"/>, <see cref="Gems"/>, <see cref="Term"/>).</para>
    /// <para>
    /// Reading never blocks and never guesses a charge: signed out, for another owner, after the row's end, or for a
    /// row without the asked price, every lookup returns the listed price unchanged.</para>
    /// </summary>
    public static class OfferPrices
    {
        /// <summary>
        /// The mutable parsed form of one server element. Each price stays null when the server
        /// sent none or a value that is not positive.
        /// </summary>
        sealed class Row
        {
            public int Percent;
            public long? EndsAtMillis;
            public int? Coins;
            public int? Gems;
            public Dictionary<string, int> Terms;

            public bool Same(Row o)
                => o != null && Percent == o.Percent && EndsAtMillis == o.EndsAtMillis && Coins == o.Coins
                   && Gems == o.Gems && TermsEqual(Terms, o.Terms);
            /// <summary>
            /// Two null maps match, but a null map never matches an empty one. Otherwise, equal
            /// counts plus every key of a found in b with the same value mean both maps hold the
            /// same pairs.
            /// </summary>
            static bool TermsEqual(Dictionary<string, int> a, Dictionary<string, int> b)
            {
                if (a == null || b == null) return a == b;
                if (a.Count != b.Count) return false;
                foreach (var kv in a) if (!b.TryGetValue(kv.Key, out var w) || w != kv.Value) return false;
                return true;
            }
        }

        /// <summary>
        /// Ordinal comparison matches server ids by exact character value, with no culture or case
        /// folding.
        /// </summary>
        static readonly Dictionary<string, Row> Rows = new(System.StringComparer.Ordinal);
        /// <summary>
        /// The owner captured by the last Absorb. Find refuses every row unless Owner() still
        /// returns this value.
        /// </summary>
        static string _owner;

        /// <summary>"Somebody is signed in" — rows only apply then.</summary>
        public static Func<bool> Active = () => Session.SignedInRemote;
        /// <summary>Whose rows these are, when somebody is signed in — an account switch replaces them before reading.</summary>
        public static Func<string> Owner = () => Session.UserId;

        /// <summary>
        /// Settable clock that row expiry (<see cref="Find"/>) measures against; null uses the real UTC time.
        /// </summary>
        public static long? DevNow;
        /// <summary>
        /// Milliseconds since the Unix epoch, the same unit that Millis produces.
        /// </summary>
        static long Now => DevNow ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        /// <summary>A promotion's start/end (and any price row) landed or left.</summary>
        public static event Action Changed;

        /// <summary>
        /// Server rows; every element with an <c>id</c> and a <c>discountPercent</c> &gt; 0 becomes that id's promotion,
        /// with its percent capped at 100 and only its positive prices kept. Wholesale replace; <see cref="Changed"/> fires
        /// only when the rows or their owner differ.
        /// </summary>
        public static void Absorb(List<object> items)
        {
            // A null list leaves the current rows and owner in place rather than clearing them.
            if (items == null) return;
            var next = new Dictionary<string, Row>(System.StringComparer.Ordinal);
            foreach (var raw in items)
            {
                var row = JsonRead.Obj(raw);
                var id = JsonRead.Str(row, "id", null);
                var percent = JsonRead.Int(row, "discountPercent", 0);
                // Elements without an id, or with a percent of 0 or less, are skipped. A later
                // element with the same id overwrites an earlier one.
                if (string.IsNullOrEmpty(id) || percent <= 0) continue;
                // A percent of 150 is stored as 100. A row can end up with no prices at all, and
                // then every lookup returns the listed price.
                var r = new Row
                {
                    Percent     = System.Math.Min(100, percent),
                    EndsAtMillis = Millis(JsonRead.Str(row, "discountEndsAt", null)),
                    Coins = Positive(row, "effectivePriceCoins"),
                    Gems  = Positive(row, "effectivePriceGems"),
                };
                // Term keys are kept as given and non-positive values are dropped, so this map can
                // be empty but non-null.
                var terms = JsonRead.Obj(row, "effectiveTermPricesGems");
                if (terms != null)
                {
                    r.Terms = new Dictionary<string, int>(System.StringComparer.Ordinal);
                    foreach (var kv in terms)
                    {
                        var price = Positive(terms, kv.Key);
                        if (price.HasValue) r.Terms[kv.Key] = price.Value;
                    }
                }
                next[id] = r;
            }
            var owner = Owner();
            // When the counts match, finding every new key with an identical old row proves the
            // two tables are equal.
            var changed = next.Count != Rows.Count || owner != _owner;
            // The owner is recorded even when the rows turn out unchanged.
            _owner = owner;
            if (!changed)
            {
                foreach (var kv in next)
                    if (!Rows.TryGetValue(kv.Key, out var old) || !old.Same(kv.Value)) { changed = true; break; }
            }
            if (!changed) return;                 // an account's own catalogue loaded twice is not a new promotion
            Rows.Clear();
            foreach (var kv in next) Rows[kv.Key] = kv.Value;
            Changed?.Invoke();
        }

        /// <summary>Drops every row; signals a change only when there were some.</summary>
        public static void Clear()
        {
            // _owner is kept, so rows absorbed later for the same account apply as usual.
            if (Rows.Count == 0) return;
            Rows.Clear();
            Changed?.Invoke();
        }

        /// <summary>The gift's coin price for its default term, with its current promotion — listed when none is on offer.</summary>
        public static OfferPrice Coins(string serverId, int listed)
            => Of(serverId, listed, r => r.Coins);
        /// <summary>The gift's full-term gem price, with its current promotion.</summary>
        public static OfferPrice Gems(string serverId, int listed)
            => Of(serverId, listed, r => r.Gems);
        /// <summary>A non-default term's gem price, with its current promotion — <paramref name="wireTerm"/> is the money-side <c>TermPass.Wire</c> name.</summary>
        public static OfferPrice Term(string serverId, string wireTerm, int listed)
            => Of(serverId, listed, r => r.Terms is { } t && wireTerm != null && t.TryGetValue(wireTerm, out var w) ? w : (int?)null);

        /// <summary>The server's end instant of the promotion that applies now, by server ID.</summary>
        public static long? EndsAt(string serverId) => Find(serverId)?.EndsAtMillis;

        static OfferPrice Of(string serverId, int listed, System.Func<Row, int?> pick)
        {
            // Example: listed 200 with a row Gems of 170 and percent 15 gives (200, 170, 15),
            // which shows as discounted. A row price of 250 is clamped to 200, so Charged equals
            // Listed and Discounted is false.
            var r = Find(serverId);
            int? p = r != null ? pick(r) : null;
            // A listed price of zero or less never takes a promotion.
            if (r == null || !p.HasValue || listed <= 0) return OfferPrice.Full(listed);
            return new OfferPrice(listed, System.Math.Min(listed, p.Value), r.Percent);
        }

        /// <summary>A signed-out run never shows one, rows absorbed for another owner never apply, and an expired row — ends_at has passed — is discarded at read.</summary>
        static Row Find(string serverId)
        {
            // The Active and Owner hooks are re-read on every call, so signing out or switching
            // account hides rows at once, before any new Absorb.
            if (string.IsNullOrEmpty(serverId) || !Active() || Owner() != _owner) return null;
            if (!Rows.TryGetValue(serverId, out var r)) return null;
            // An end equal to Now already counts as passed. A row with no end time never expires
            // here.
            if (r.EndsAtMillis.HasValue && r.EndsAtMillis.Value <= Now) return null;
            return r;
        }

        static int? Positive(Dictionary<string, object> j, string key)
        {
            if (j == null || !j.TryGetValue(key, out var raw) || raw == null) return null;
            // Only long, int and double values count; strings and other types give null.
            if (raw is not (long or int or double)) return null;
            // Math.Round rounds halves to even, so 12.5 becomes 12 and 13.5 becomes 14.
            var n = (int)System.Math.Round(System.Convert.ToDouble(raw, CultureInfo.InvariantCulture));
            return n > 0 ? n : null;
        }

        /// <summary>
        /// A timestamp without an offset is read as UTC. A missing or unparseable one yields null,
        /// which Find treats as having no end.
        /// </summary>
        static long? Millis(string s)
            => s != null && DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at)
                ? at.ToUnixTimeMilliseconds()
                : null;
    }
}
