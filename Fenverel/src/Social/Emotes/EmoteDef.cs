/*
 * Defines the emote catalogue: each EmoteDef is an immutable line with its game, price, animation
 * framing, names and the opener it replies to. The fixed Bundled array is the built-in catalogue.
 * ApplyRemote merges remote JSON rows over it and replaces both the offered list (_all) and the id
 * index (_byId). A null or empty row list resets both, so bundled data is used again. All, ById,
 * ReplyFor and DefaultSlots read whichever state is current, so calls made before ApplyRemote see
 * bundled data and later calls see the merged result.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Fenverel.Core.Json;
using Fenverel.Core.UI;

namespace Fenverel.Social.Emotes
{
    /// <summary>
    /// One line the player can play. This is the unit of content.
    /// </summary>
    public sealed class EmoteDef
    {
        public readonly string Id;
        /// <summary>
        /// Number of slots a player fills; DefaultSlots never returns more ids than this.
        /// </summary>
        public const int Slots = 6;
        public readonly EmoteGame Game;
        public readonly int PriceCoins;
        public readonly bool Female;
        public readonly bool Active;
        public readonly int Fps;
        public readonly int Columns;
        public readonly int CellPx;
        public readonly int Frames;
        public readonly float VoiceDelay;
        public readonly string NameAr;
        public readonly string NameEn;
        public readonly string ReplyTo;

        /// <summary>
        /// Short form used by the bundled list: 12 fps, 6 columns, 192 px cells, a 0.25 s voice
        /// delay, the frame count from EmoteSheets.Frames, and no display names.
        /// </summary>
        private EmoteDef(string id, EmoteGame game, int price, bool female, bool active, string replyTo)
            : this(id, game, price, female, active,
                12, 6, 192, EmoteSheets.Frames(id), 0.25f,
                null, null, replyTo) { }

        private EmoteDef(string id, EmoteGame game, int price, bool female, bool active,
            int fps, int columns, int cellPx, int frames, float voiceDelay,
            string nameAr, string nameEn, string replyTo)
        {
            this.Id = id; this.Game = game; this.PriceCoins = price;
            this.Female = female; this.Active = active;
            this.Fps = fps; this.Columns = columns; this.CellPx = cellPx;
            this.Frames = frames; this.VoiceDelay = voiceDelay;
            this.NameAr = nameAr; this.NameEn = nameEn; this.ReplyTo = replyTo;
        }

        /// <summary>
        /// Def builds an active, non-female line. Retired builds an inactive one with no reply, so
        /// ById still resolves its id while All does not offer it.
        /// </summary>
        private static EmoteDef Def(string id, EmoteGame game, int price, string replyTo = null)
        { return new EmoteDef(id, game, price, false, true, replyTo); }
        private static EmoteDef Retired(string id, EmoteGame game, int price, bool female = false)
        { return new EmoteDef(id, game, price, female, false, null); }

        /// <summary>
        /// A price of zero or below counts as free; ApplyRemote clamps prices to 0 or more.
        /// </summary>
        public bool Free { get { return PriceCoins <= 0; } }

        /// <summary>Display name key (never sent - the wire sends Id).</summary>
        public string LabelKey { get { return "emotes.line." + Id; } }

        /// <summary>The Resources sheet.</summary>
        public string Sheet { get { return "emote_" + Id; } }
        public string Icon { get { return "emote_" + Id + "_icon"; } }
        public string Voice { get { return "ve_" + Id; } }

        /// <summary>Whether this line may be played at a table of the given game.</summary>
        public bool PlayableAt(EmoteGame table)
        {
            // A line for All plays everywhere; otherwise the table's game decides.
            if (Game == EmoteGame.All) return true;
            switch (table)
            {
                // A Pairs table also accepts Fenverel lines, but a Fenverel table does not accept
                // Pairs lines. Example: Game Fenverel at a Pairs table gives true; Game Pairs at a
                // Fenverel table gives false.
                case EmoteGame.Pairs: return Game == EmoteGame.Fenverel || Game == EmoteGame.Pairs;
                case EmoteGame.Fenverel: return Game == EmoteGame.Fenverel;
                case EmoteGame.Bint: return Game == EmoteGame.Bint;
                // A table value of All, or any unlisted value, accepts every line.
                default: return true;
            }
        }

        /// <summary>The offered lines: the remote list when applied, else the active bundled ones.</summary>
        public static IReadOnlyList<EmoteDef> All { get { return _all ?? ActiveBundled; } }

        /// <summary>
        /// This order is the offered order when no remote list applies, and the order of the tail
        /// ApplyRemote appends. An entry with a reply id names the opener it answers; ReplyFor
        /// follows that link.
        /// </summary>
        public static readonly IReadOnlyList<EmoteDef> Bundled = new EmoteDef[]
        {
            // Free lines, playable at any table.
            Def("g_salam", EmoteGame.All, 0),   // السلام عليكم - hello
            Def("g_salam_r", EmoteGame.All, 0, "g_salam"),
            Def("g_welcome", EmoteGame.All, 0),   // أهلا وسهلا - welcome
            Def("g_welcome_r", EmoteGame.All, 0, "g_welcome"),
            Def("g_here", EmoteGame.All, 0),   // هأنذا - here I am
            Def("g_here_r", EmoteGame.All, 0, "g_here"),
            Def("g_chill", EmoteGame.All, 0),     // مبسوط - easy, relax
            Def("g_chill_r", EmoteGame.All, 0, "g_chill"),
            Def("g_session", EmoteGame.All, 0),   // سهرة - good session
            Def("g_session_r", EmoteGame.All, 0, "g_session"),
            Def("g_fman", EmoteGame.All, 0),     // فمان
            Def("g_fman_r", EmoteGame.All, 0, "g_fman"),
            Def("g_table", EmoteGame.All, 0),     // طاولة - the table
            Def("g_table_r", EmoteGame.All, 0, "g_table"),
            Def("g_tired", EmoteGame.All, 0),     // تعبنا - we're exhausted
            Def("g_tired_r", EmoteGame.All, 0, "g_tired"),

            // Fenverel lines.
            Def("k_qum", EmoteGame.Fenverel, 0),       // قوم - go on!
            Def("k_pros", EmoteGame.Fenverel, 0),
            Def("k_draw", EmoteGame.Fenverel, 0),
            Def("k_kafu", EmoteGame.Fenverel, 500),
            Def("k_kafu_r", EmoteGame.Fenverel, 0, "k_kafu"),
            Def("k_youfriend", EmoteGame.Fenverel, 500),  // ياصاحبي - my friend
            Def("k_color", EmoteGame.Fenverel, 500),
            Def("k_zat", EmoteGame.Fenverel, 500),
            Def("k_dare", EmoteGame.Fenverel, 500),
            Def("k_tilt", EmoteGame.Fenverel, 500),
            Def("k_scatter", EmoteGame.Fenverel, 500),
            Def("k_who", EmoteGame.Fenverel, 500),
            Def("k_who_r", EmoteGame.Fenverel, 0, "k_who"),
            Def("k_rival", EmoteGame.Fenverel, 500),
            Def("k_rival_r", EmoteGame.Fenverel, 0, "k_rival"),
            Def("k_doctor", EmoteGame.Fenverel, 500),
            Def("k_fast", EmoteGame.Fenverel, 500),
            Def("k_hurry", EmoteGame.Fenverel, 500),

            // Bint lines.
            Def("b_minus", EmoteGame.Bint, 0),      // ناقص
            Def("b_girl", EmoteGame.Bint, 0),      // بنت
            Def("b_diman", EmoteGame.Bint, 0),
            Def("b_double", EmoteGame.Bint, 500),     // دبل - doubled
            Def("b_play", EmoteGame.Bint, 500),    // العب - play
            Def("b_play_r", EmoteGame.Bint, 0, "b_play"),
            Def("b_lucky", EmoteGame.Bint, 500),     // حظ - luck
            Def("b_blame", EmoteGame.Bint, 500),
            Def("b_lib", EmoteGame.Bint, 500),
            Def("b_lib_r", EmoteGame.Bint, 0, "b_lib"),
            Def("b_slow", EmoteGame.Bint, 500),

            // Shipped earlier; the clips stay registered so their progress and
            // history are not orphaned, but the remote list can still override one.
            Retired("hala", EmoteGame.All, 0),
            Retired("afa", EmoteGame.All, 0),
            Retired("yalla", EmoteGame.All, 0),
            Retired("kafu", EmoteGame.All, 0),
            Retired("rahat", EmoteGame.All, 0),
            Retired("afya", EmoteGame.All, 0, true),
            Retired("hand_coming", EmoteGame.Fenverel, 1000),
            Retired("my_card", EmoteGame.Fenverel, 750),
            Retired("shofoh", EmoteGame.Fenverel, 1000),
            Retired("partner_go", EmoteGame.Pairs, 750),
            Retired("partner_trust", EmoteGame.Pairs, 750),
            Retired("partner_gold", EmoteGame.Pairs, 1000, true),
            Retired("bint_coming", EmoteGame.Bint, 1000),
            Retired("minus", EmoteGame.Bint, 750),
            Retired("doubled", EmoteGame.Bint, 1000),
            Retired("hearts", EmoteGame.Bint, 750, true),
        };

        /// <summary>
        /// Public and replaceable; ApplyRemote uses it to drop a new id that has neither a sheet
        /// texture nor an icon texture.
        /// </summary>
        public static Func<string, bool> HasArt = (id) => KkUi.HasTex("emote_" + id) || KkUi.HasTex("emote_" + id + "_icon");

        /// <summary>The starter free lines, in slot order.</summary>
        static readonly string[] DefaultIds = new[] { "g_salam", "g_salam_r", "g_welcome", "g_here", "g_chill", "g_session" };

        /// <summary>
        /// Ids and reply targets must be a lowercase letter followed by 1 to 30 lowercase letters,
        /// digits or underscores, so 2 to 31 characters. Example: "g_salam" passes; "G1" and "x"
        /// fail.
        /// </summary>
        static readonly Regex IdPattern = new Regex("^[a-z][a-z0-9_]{1,30}$", RegexOptions.CultureInvariant);

        /// <summary>
        /// Stays null until ApplyRemote gets a non-empty list; until then All falls back to
        /// ActiveBundled.
        /// </summary>
        static IReadOnlyList<EmoteDef> _all;
        static IReadOnlyList<EmoteDef> _activeBundled;
        /// <summary>
        /// Built lazily from Bundled by ById, or replaced by ApplyRemote. Unlike _all, it also
        /// holds inactive lines.
        /// </summary>
        static Dictionary<string, EmoteDef> _byId;

        static IReadOnlyList<EmoteDef> ActiveBundled
        {
            get
            {
                // Built once on first read; Bundled never changes, so the cache cannot go stale.
                if (_activeBundled == null)
                {
                    var active = new List<EmoteDef>();
                    foreach (var e in Bundled) if (e.Active) active.Add(e);
                    _activeBundled = active;
                }
                return _activeBundled;
            }
        }

        public static EmoteDef ById(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            // Rebuilt from Bundled whenever it is null, which is also the state after ApplyRemote
            // gets an empty list.
            if (_byId == null)
            {
                _byId = new Dictionary<string, EmoteDef>();
                // Index assignment means a later duplicate id replaces an earlier one instead of
                // throwing.
                foreach (var e in Bundled) _byId[e.Id] = e;
            }
            return _byId.TryGetValue(id, out var d) ? d : null;
        }

        /// <summary>
        /// OVERRIDES the bundled defs, then ADDS what it names.
        ///
        /// A remote row wins over the bundled def with the same id; a new id is
        /// only taken when it has art. An empty list restores the bundled defs.
        /// </summary>
        public static void ApplyRemote(IReadOnlyList<Dictionary<string, object>> rows)
        {
            // Clearing both fields returns All and ById to the bundled data.
            if (rows == null || rows.Count == 0) { _all = null; _byId = null; return; }

            var bundledById = new Dictionary<string, EmoteDef>();
            foreach (var e in Bundled) bundledById[e.Id] = e;

            // Each entry holds the row's sort key, the original row index as tie-breaker, and the
            // built def.
            var staged = new List<(int sort, int order, EmoteDef def)>();
            var merged = new Dictionary<string, EmoteDef>();

            for (int i = 0; i < rows.Count; i++)
            {
                var row = rows[i];
                var id = JsonRead.Str(row, "id");
                // A row is skipped when its id is missing, fails the pattern, or was already seen,
                // so the first row for an id wins.
                if (id == null || !IdPattern.IsMatch(id) || merged.ContainsKey(id)) continue;

                // b is the bundled def with the same id, or null. Every field the row omits falls
                // back to b, or to the built-in defaults when b is null.
                bundledById.TryGetValue(id, out var b);
                // A row with no art and no bundled clip is junk.
                if (b == null && !HasArt(id)) continue;

                // Numbers are clamped: price 0..1000000, fps 1..30, columns 1..12, cellPx 32..512,
                // voiceDelay 0..3 s. Example: a row with fps 60 and no bundled match gets fps 30;
                // a row with no fps gets 12. A new id with no active field is active, and a
                // bundled id keeps its own flag.
                var def = new EmoteDef(
                    id,
                    GameOf(JsonRead.Str(row, "game"), b != null ? b.Game : EmoteGame.All),
                    Clamp(JsonRead.Int(row, "priceCoins", b != null ? b.PriceCoins : 0), 0, 1000000),
                    JsonRead.Bool(row, "female", b != null && b.Female),
                    JsonRead.Bool(row, "active", b == null || b.Active),
                    Clamp(JsonRead.Int(row, "fps", b != null ? b.Fps : 12), 1, 30),
                    Clamp(JsonRead.Int(row, "columns", b != null ? b.Columns : 6), 1, 12),
                    Clamp(JsonRead.Int(row, "cellPx", b != null ? b.CellPx : 192), 32, 512),
                    FramesOf(JsonRead.Int(row, "frames", 0), b),
                    UnityEngine.Mathf.Clamp((float)JsonRead.Num(row, "voiceDelay", b != null ? b.VoiceDelay : 0.25f), 0f, 3f),
                    Name(JsonRead.Str(row, "nameAr")),
                    Name(JsonRead.Str(row, "nameEn")),
                    ReplyOf(row, b));
                merged[id] = def;
                // A row without sort uses its row index, so unsorted rows keep their list order.
                staged.Add((JsonRead.Int(row, "sort", i), i, def));
            }

            // Sorts by sort key, then by row index, which keeps the order stable. Example: rows
            // with sort 5, 1, 5 at indexes 0, 1, 2 come out in the order 1, 0, 2.
            staged.Sort((a, b) => a.sort != b.sort ? a.sort.CompareTo(b.sort) : a.order.CompareTo(b.order));
            var all = new List<EmoteDef>();
            // Inactive merged lines stay in the index for ById but are not offered.
            foreach (var s in staged) if (s.def.Active) all.Add(s.def);

            // A bundled line the remote list did not mention still exists and
            // is appended at the end, in the .cs order.
            foreach (var e in Bundled)
                if (!merged.ContainsKey(e.Id)) { merged[e.Id] = e; if (e.Active) all.Add(e); }

            // Both fields are assigned only after the merge is complete.
            _all = all;
            _byId = merged;
        }

        /// <summary>
        /// A positive row count wins (clamped); otherwise the bundled count.
        /// </summary>
        static int FramesOf(int row, EmoteDef bundled)
        { return row > 0 ? Clamp(row, 1, 240) : (bundled != null ? bundled.Frames : 0); }

        /// <summary>
        /// Absent or null means inherit. Present-and-empty or unsafe clears the reply.
        /// </summary>
        static string ReplyOf(Dictionary<string, object> row, EmoteDef bundled)
        {
            // A missing key or a null value inherits the bundled reply; only a present string can
            // change it.
            if (row == null || !row.ContainsKey("replyTo")) return bundled != null ? bundled.ReplyTo : null;
            var raw = JsonRead.Str(row, "replyTo");
            if (raw == null) return bundled != null ? bundled.ReplyTo : null;
            raw = raw.Trim();
            // After trimming, an empty string or a value that fails the id pattern gives no reply.
            return raw.Length > 0 && IdPattern.IsMatch(raw) ? raw : null;
        }

        /// <summary>The offered line that answers the given opener, if any.</summary>
        public static EmoteDef ReplyFor(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            // Searches only the offered list and returns the first match, so when several lines
            // reply to one opener, the earliest offered one wins.
            foreach (var e in All) if (e.ReplyTo == id) return e;
            return null;
        }

        /// <summary>
        /// Blank names become null, so a caller can tell the name was never set.
        /// </summary>
        static string Name(string s) { return string.IsNullOrWhiteSpace(s) ? null : s.Trim(); }
        static int Clamp(int v, int min, int max) { return v < min ? min : (v > max ? max : v); }

        /// <summary>
        /// An unknown or null wire string returns the fallback. ApplyRemote passes the bundled
        /// game, or All for a new id.
        /// </summary>
        public static EmoteGame GameOf(string wire, EmoteGame fallback)
        {
            switch (wire)
            {
                case "all": return EmoteGame.All;
                case "fenverel": return EmoteGame.Fenverel;
                case "pairs": return EmoteGame.Pairs;
                case "bint": return EmoteGame.Bint;
                default: return fallback;
            }
        }

        /// <summary>Starter ids that are free, active and offered, then any other free line, up to six.</summary>
        public static List<string> DefaultSlots()
        {
            var slots = new List<string>();
            // The first pass keeps starter ids in their listed order. It skips any id that is
            // unknown, inactive, paid or not currently offered.
            foreach (var id in DefaultIds)
            {
                var e = ById(id);
                if (e != null && e.Active && e.Free && IsOffered(e) && slots.Count < Slots)
                    slots.Add(id);
            }
            // The second pass tops up from the offered list, in its order, with free lines not yet
            // chosen. Example: if a remote row marks g_chill inactive, the other five starters
            // come first and the first other free offered line fills slot six.
            foreach (var e in All)
                if (e.Free && slots.Count < Slots && !slots.Contains(e.Id))
                    slots.Add(e.Id);
            // May hold fewer than Slots ids when fewer free lines are offered.
            return slots;
        }

        static bool IsOffered(EmoteDef e)
        {
            // Scans the offered list by id, not by reference.
            foreach (var d in All) if (d.Id == e.Id) return true;
            return false;
        }

        public static string GameKey(EmoteGame g)
        {
            switch (g)
            {
                case EmoteGame.Fenverel: return "emotes.game_fenverel";
                case EmoteGame.Pairs: return "emotes.game_pairs";
                case EmoteGame.Bint: return "emotes.game_bint";
                // All, and any other value, map to the shared key.
                default: return "emotes.game_all";
            }
        }
    }
}
