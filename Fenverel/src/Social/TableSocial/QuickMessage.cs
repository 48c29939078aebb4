/*
 * Keeps the quick-phrase catalogue: a fixed bundled list that works offline, which ApplyRemote can
 * replace with remote rows merged over the bundle, filling both the ordered list behind All and
 * the wire-id index behind FromWire. These two static fields are the shared state; a null list
 * means the bundle is in force, and a null index is rebuilt from the bundle on the next FromWire
 * call. Incoming phrases resolve through FromWire with Unknown as the fallback, and Allowed gates
 * sending by pack and subscription.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Fenverel.Core.Json;
using Fenverel.Core.Loc;

namespace Fenverel.Social.TableSocial
{
    /// <summary>
    /// Bundled default phrase record. See spec § 3.2 (Wire ids) & § 3.3 (Voice Packs).
    /// </summary>
    public sealed class QuickMessage
    {
        /// <summary>
        /// Tail of LabelKey and SpokenKey and the ToString text; a remote row with no bundled match
        /// uses its wire id.
        /// </summary>
        public readonly string Name; // L10n key: social.quick.{Name}
        /// <summary>
        /// Id carried in say payloads and the key of the wire index; ApplyRemote and Unknown only
        /// accept WirePattern matches.
        /// </summary>
        public readonly string Wire;
        public readonly VoicePack Pack;
        public readonly bool Active;
        /// <summary>
        /// Set only by Unknown; an unlisted row's Label is always the UnlistedKey copy.
        /// </summary>
        public readonly bool Unlisted;

        private QuickMessage(string name, string wire, VoicePack pack = VoicePack.Basic, bool active = true,
            bool unlisted = false)
        {
            Name = name;
            Wire = wire;
            Pack = pack;
            Active = active;
            Unlisted = unlisted;
        }

        /// <summary>Spec § 10 security mitigation precondition: does the sender need to be a subscriber to send?</summary>
        public bool SubscriberOnly => Pack != VoicePack.Basic;

        /// <summary>L10n key path. Unreachable if Unlisted.</summary>
        public string LabelKey => "social.quick." + Name;

        /// <summary>L10n Key path for Spoken Aliases. Unreachable if Unlisted.</summary>
        public string SpokenKey => "social.quick_spoken." + Name;

        /// <summary>Resolved string. Falls back to Unlisted when Unlisted.</summary>
        public string Label
        {
            get
            {
                // Tries the label copy, then the spoken alias, then the unlisted notice; an
                // unlisted row skips both of its own keys.
                if (!Unlisted && Loc.Has(LabelKey))
                {
                    return Loc.Tr(LabelKey);
                }

                // Spec § 3.6.2 (Spoken Aliases when bundle is silent): remote defines the phrase with a spoken_key
                // but no copy for it here. say the phrase, not the unlisted notice.
                return !Unlisted && Loc.Has(SpokenKey) ? Loc.Tr(SpokenKey) : Loc.Tr(UnlistedKey);
            }
        }


        // MARK: — Bundled phrases -----------------------------------------------

        /// <summary>
        ///     Phrases shipped inside the binary so the table works offline (and for code paths whose copy must never
        ///     depend on a download).
        ///     Keys are the "quick." suffix of the social.quick.* L10n entries.
        /// </summary>
        public static readonly IReadOnlyList<QuickMessage> Bundled = new[]
        {
            // Both bundles ship in the binary, so the table works with no link, no cache and no row.
            new QuickMessage("playFast", "play_fast"),
            new QuickMessage("hero", "hero"),
            new QuickMessage("goodbye", "goodbye"),
            new QuickMessage("forcedDescent", "forced_descent"),
            new QuickMessage("okay", "okay"),
            new QuickMessage("firstMine", "first_mine"),
            new QuickMessage("kafu", "kafu"),
            new QuickMessage("takeHand", "take_hand"),
            new QuickMessage("drawHard", "draw_hard"),
            new QuickMessage("slowPlay", "slow_play"),
            new QuickMessage("welcomeAll", "welcome_all", VoicePack.Majlis),
            new QuickMessage("goodLuck", "good_luck", VoicePack.Majlis),
            new QuickMessage("wellPlayed", "well_played", VoicePack.Majlis),
            new QuickMessage("niceHand", "nice_hand", VoicePack.Majlis),
            new QuickMessage("patience", "patience", VoicePack.Majlis),
            new QuickMessage("oneMore", "one_more", VoicePack.Majlis),
            new QuickMessage("closeGame", "close_game", VoicePack.Majlis),
            new QuickMessage("thanksAll", "thanks_all", VoicePack.Majlis)
        };

        // MARK: — Catalogue lookup -----------------------------------------------

        private static IReadOnlyList<QuickMessage> _all;

        /// <summary>
        /// Wire id to row. Built lazily from Bundled by FromWire, replaced by ApplyRemote with
        /// every remote and bundled row, and nulled by an empty response.
        /// </summary>
        private static Dictionary<string, QuickMessage> _byWire;

        /// <summary>
        ///     Every phrase the table picker offers, in remote sort order, with the bundled rows as the floor.
        /// </summary>
        public static IReadOnlyList<QuickMessage> All => _all ?? Bundled;

        /// <summary>Spec § 3.4. The phrases a pack adds; Basic is this whole list.</summary>
        public static List<QuickMessage> Of(VoicePack pack)
        {
            // Filters All in its current order, so a remote sort carries through; only active rows
            // of exactly this pack are kept, so Of(Majlis) holds no Basic phrase.
            List<QuickMessage> o = new List<QuickMessage>();
            foreach (QuickMessage m in All)
            {
                if (m.Pack == pack && m.Active)
                {
                    o.Add(m);
                }
            }

            return o;
        }

        // MARK: — Util -----------------------------------------------------------

        /// <summary>Spec § 3.4. The phrases a pack adds; Basic is just this list.</summary>
        public static IReadOnlyList<QuickMessage> Basic => Of(VoicePack.Basic);

        /// <summary>
        /// Server wire (`play_fast`) → the one QuickMessage row, for a peer's message arriving. null for an
        /// unrecognised wire — e.g. one a newer client sent.
        /// </summary>
        public static QuickMessage FromWire(string id)
        {
            // A null key would make the dictionary lookup below throw.
            if (id == null)
            {
                return null;
            }

            if (_byWire == null)
            {
                Dictionary<string, QuickMessage> byWire = new Dictionary<string, QuickMessage>();
                foreach (QuickMessage m in Bundled)
                {
                    byWire[m.Wire] = m;
                }

                _byWire = byWire;
            }

            // Inactive rows still resolve here, so a retired phrase from a peer still shows.
            return _byWire.TryGetValue(id, out QuickMessage r) ? r : null;
        }

        /// <summary>Spec § 5.3: a newer peer's message still names who is talking, in the one line every client can render.</summary>
        public static QuickMessage Unknown(string id)
        {
            // GameServer guards the same way: only a canonical wire id becomes metadata, else keep none.
            if (id == null || !WirePattern.IsMatch(id))
            {
                // A malformed id gives no row, so the bubble Said builds carries no message
                // instead of the raw string.
                return null;
            }

            // Name and Wire are both the id and Unlisted is set, so Label shows the UnlistedKey
            // copy; the row is never added to the catalogue.
            return new QuickMessage(id, id, VoicePack.Basic, true, true);
        }

        /// <summary>
        /// Build the catalogue from a remote response. A row whose wire id matches a bundled one keeps the bundled
        /// name, and its Pack unless the row names one. Rows are ordered by sort key, ties keeping the response's own
        /// sequence; bundled phrases the response does not name follow. An empty response restores the bundle.
        /// </summary>
        public static void ApplyRemote(IReadOnlyList<Dictionary<string, object>> rows)
        {
            // Clearing both fields makes All fall back to Bundled and FromWire rebuild its index
            // from the bundle.
            if (rows == null || rows.Count == 0)
            {
                _all = null;
                _byWire = null;
                return;
            }

            // wire id → the bundled row: the local copy of its content; known ids keep their Pack from it.
            Dictionary<string, QuickMessage> bundledByWire = new Dictionary<string, QuickMessage>();
            foreach (QuickMessage m in Bundled)
            {
                bundledByWire[m.Wire] = m;
            }

            // Every remote row (a bundled wire keeps its local Pack, others fall back) and the spellings claimed.
            Dictionary<string, QuickMessage> claimed = new Dictionary<string, QuickMessage>();
            // Each entry keeps its row index as a tiebreak, because List.Sort is not a stable
            // sort.
            List<(long SortKey, int Index, QuickMessage Row)> sorted = new List<(long SortKey, int Index, QuickMessage Row)>();

            for (int i = 0; i < rows.Count; i++)
            {
                Dictionary<string, object> row = rows[i];
                string wire = JsonRead.Str(row, "id");
                // A backstop: only a canonical, unclaimed wire id is taken.
                if (wire == null || !WirePattern.IsMatch(wire) || claimed.ContainsKey(wire))
                {
                    // On duplicate ids the first row wins; later ones are dropped.
                    continue;
                }

                bundledByWire.TryGetValue(wire, out QuickMessage bundled);
                // A recognised pack string wins; otherwise a bundled wire keeps its bundled pack
                // and a new wire becomes Basic. Active defaults to true, and remote rows are never
                // Unlisted.
                VoicePack pack = PackOf(JsonRead.Str(row, "pack"), bundled?.Pack ?? VoicePack.Basic);
                QuickMessage built = new QuickMessage(bundled?.Name ?? wire, wire, pack, JsonRead.Bool(row, "active", true));
                claimed[wire] = built;
                // An absent sort falls back to the index i. Example: rows a (sort 5), b (no sort,
                // i=1) and c (sort 1) get keys 5, 1 and 1, and the sort below gives b, then c (tie
                // broken by index 1 < 2), then a.
                sorted.Add((JsonRead.Long(row, "sort", i), i, built));
            }

            // Remote order first (an absent sort key takes the row's position, and ties keep the list's own sequence).
            sorted.Sort((x, y) => x.SortKey != y.SortKey ? x.SortKey.CompareTo(y.SortKey) : x.Index.CompareTo(y.Index));
            List<QuickMessage> all = new List<QuickMessage>();
            foreach ((long SortKey, int Index, QuickMessage Row) s in sorted)
            {
                all.Add(s.Row);
            }

            // Then the rest, as bundled.
            foreach (QuickMessage m in Bundled)
            {
                // Bundled wires the response skipped are appended in bundled order and indexed
                // too, so FromWire still knows every bundled phrase.
                if (!claimed.ContainsKey(m.Wire))
                {
                    claimed[m.Wire] = m;
                    all.Add(m);
                }
            }

            _all = all;
            _byWire = claimed;
        }

        /// <summary>The remote row's pack, else the fallback.</summary>
        public static VoicePack PackOf(string wire, VoicePack fallback)
        {
            // Only these exact lowercase strings map; null or any other spelling keeps the
            // fallback.
            return wire == "basic"
                ? VoicePack.Basic
                : wire == "majlis"
                    ? VoicePack.Majlis
                    : fallback;
        }

        /// <summary>Whether a sender may send this phrase.</summary>
        public static bool Allowed(QuickMessage m, bool subscriber)
        {
            // Null is never allowed; Basic phrases are open to anyone, and any other pack only to
            // subscribers.
            return m != null && !(m.SubscriberOnly && !subscriber);
        }

        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// A lowercase letter then 1 to 40 lowercase letters, digits or underscores, so 2 to 41
        /// characters: "hero" passes, while "a" and "Play_fast" fail.
        /// </summary>
        private static readonly Regex WirePattern = new Regex("^[a-z][a-z0-9_]{1,40}$", RegexOptions.CultureInvariant);
        public const string UnlistedKey = "content.quick_unlisted";
    }
}
