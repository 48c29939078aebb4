/*
 * Decides which avatar ids exist, which shelf and price each has, whether it is female or
 * subscriber-only, and which texture draws it. Bundled id lists built when the type loads are the
 * defaults. ApplyRemote swaps in server rows held in _rows, _shelves and _vip, and each query
 * checks those first, falling back to the bundled lists while they are null. Retired ids never
 * reach a shelf and are redirected through Current before drawing. PickerShelves caches the
 * shelves plus the subscriber shelf, and ApplyRemote clears that cache.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Fenverel.Core.Json;
using Fenverel.Core.UI;
using UnityEngine;

namespace Fenverel.Shell.Data
{
    /// <summary>
    /// Profile avatars. Two kinds, by where the art lives.
    /// </summary>
    public static class AvatarCatalog
    {
        /// <summary>
        /// Every id in Photos, CastOnly and Cartoons has an entry in Retired, so these ids are
        /// still known and drawable but always render as their replacement.
        /// </summary>
        public static readonly string[] Photos = { "salman", "khaled", "fahd", "abdullah", "reem", "nora", "sara" };
        public static readonly string[] CastOnly = { "nawal", "mashael" };

        /// <summary>
        /// Used as the gender answer when the server sent no row for an id, and as the default for
        /// a server row's "female" field.
        /// </summary>
        private static readonly string[] Female = {
            "reem", "nora", "sara", "nawal", "mashael",
            "cartoon_03", "cartoon_04", "cartoon_11", "cartoon_12", "cartoon_13", "cartoon_14",
            "premium_03", "premium_05",
            "p_free_06", "p_free_07", "p_free_08", "p_free_09",
            "p_paid_08", "p_paid_09", "p_paid_10", "p_paid_11", "p_paid_12",
            "p_vip_02", "p_vip_05"
        };

        /// <summary>
        /// Also matched by BundledKnown, so these ids still count as known.
        /// </summary>
        public static readonly string[] Cartoons =
        {
            "cartoon_01", "cartoon_02", "cartoon_03", "cartoon_04", "cartoon_05", "cartoon_06", "cartoon_07", "cartoon_08",
            "cartoon_09", "cartoon_10", "cartoon_11", "cartoon_12", "cartoon_13", "cartoon_14", "cartoon_15", "cartoon_16",
            "cartoon_17", "cartoon_18", "cartoon_19", "cartoon_20", "cartoon_21", "cartoon_22", "cartoon_23", "cartoon_24",
            "cartoon_25"
        };

        // Price in gems of every paid avatar.
        public const int PaidPriceGems = 60;

        // Each shelf lists its free avatars first, then the paid ones.
        public static readonly string[] Men   = Join(Ids("p_free", 1, 5), Ids("p_paid", 1, 7));   // 12
        public static readonly string[] Women = Join(Ids("p_free", 6, 9), Ids("p_paid", 8, 12));  // 9

        public static readonly string[] Animals = Join(Ids("p_free", 14, 17), Ids("p_paid", 19, 25)); // 11
        /// <summary>
        /// The paid ranges across the four shelves (men 1–7, women 8–12, nature 13–18, animals
        /// 19–25) cover p_paid_01 to p_paid_25 exactly once, matching Paid.
        /// </summary>
        public static readonly string[] Nature  = Join(Ids("p_free", 10, 13), Ids("p_paid", 13, 18)); // 10

        // Every priced avatar.
        public static readonly string[] Paid = Ids("p_paid", 1, 25);

        // Subscribers only. The legacy ids still count as subscriber-only.
        public static readonly string[] Subscriber = Ids("p_vip", 1, 6);

        /// <summary>
        /// Matched by IsSubscriberOnly only while no server row names the id; Retired maps every
        /// one of them to a p_vip id.
        /// </summary>
        static readonly string[] SubscriberLegacy =
            { "premium_01", "premium_02", "premium_03", "premium_04", "premium_05", "premium_06" };

        /// <summary>
        /// Order matters: ApplyRemote reads tag keys by index 0 to 3 in this order, and ShelfOf
        /// returns indices into whichever shelf array is current.
        /// </summary>
        public static readonly (string tagKey, string[] ids)[] BundledShelves =
        {
            ("profile.editor.shelf_men",     Men),
            ("profile.editor.shelf_women",   Women),
            ("profile.editor.shelf_animals", Animals),
            ("profile.editor.shelf_nature",  Nature)
        };

        /// <summary>
        /// Cached result of PickerShelves and the Shelves array it was built from; it is reused
        /// only while Shelves returns that same array reference.
        /// </summary>
        static (string tagKey, string[] ids)[] _picker;
        static (string tagKey, string[] ids)[] _pickerFrom;

        /// <summary>
        /// Builds zero-padded, inclusive ranges: Ids("p_free", 1, 5) gives p_free_01 through
        /// p_free_05. Numbers of 100 or more print with three digits.
        /// </summary>
        static string[] Ids(string prefix, int from, int to)
        {
            var a = new string[to - from + 1];
            for (int i = 0; i < a.Length; i++) a[i] = prefix + "_" + (from + i).ToString("00");
            return a;
        }

        /// <summary>
        /// New array with a's items followed by b's; this keeps each shelf's free ids ahead of its
        /// paid ones.
        /// </summary>
        static string[] Join(string[] a, string[] b)
        {
            var c = new string[a.Length + b.Length];
            a.CopyTo(c, 0);
            b.CopyTo(c, a.Length);
            return c;
        }

        public static bool IsFemale(string id)
        {
            if (string.IsNullOrEmpty(id)) return false;
            // A server row's female flag wins over the bundled list, even when it contradicts it.
            return _rows != null && _rows.TryGetValue(id, out var r) ? r.Female : Array.IndexOf(Female, id) >= 0;
        }

        public static bool IsPaid(string id)
        {
            // Purely a prefix test, so any server id starting with p_paid_ is priced at
            // PaidPriceGems.
            return !string.IsNullOrEmpty(id) && id.StartsWith("p_paid_", StringComparison.Ordinal);
        }

        public static int PriceOf(string id)
        {
            return IsPaid(id) ? PaidPriceGems : 0;
        }

        public static bool IsSubscriberOnly(string id)
        {
            // With server rows loaded, a listed id is subscriber-only exactly when its shelf is
            // "vip". Retired ids never get a row, so legacy premium ids reach the bundled check
            // below.
            if (id != null && _rows != null && _rows.TryGetValue(id, out var r)) return r.Shelf == ShelfVip;
            return Array.IndexOf(Subscriber, id) >= 0 || Array.IndexOf(SubscriberLegacy, id) >= 0;
        }

        // The server's shelves once ApplyRemote has run, the bundled lists otherwise.
        // PickerShelves adds the subscriber shelf.
        public static (string tagKey, string[] ids)[] Shelves => _shelves ?? BundledShelves;
        /// <summary>
        /// Server vip shelf once ApplyRemote has rows, the bundled p_vip_01–06 otherwise.
        /// </summary>
        public static string[] SubscriberShelf => _vip ?? Subscriber;

        public static (string tagKey, string[] ids)[] PickerShelves
        {
            get
            {
                var s = Shelves;
                // Comparing references detects an ApplyRemote that replaced _shelves, because that
                // always builds a new array.
                if (_picker != null && _pickerFrom == s) return _picker;
                var all = new (string tagKey, string[] ids)[s.Length + 1];
                Array.Copy(s, all, s.Length);
                // The subscriber shelf is always appended last, after the regular shelves.
                all[s.Length] = ("profile.editor.shelf_subscriber", SubscriberShelf);
                _picker = all;
                _pickerFrom = s;
                return all;
            }
        }

        // Old ids that now draw as a newer avatar.
        public static IEnumerable<string> RetiredIds => Retired.Keys;

        // Current maps a retired id to its replacement; any other id comes back unchanged.
        public static bool IsRetired(string id) => !string.IsNullOrEmpty(id) && Retired.ContainsKey(id);
        /// <summary>
        /// One lookup is enough: every replacement is a p_free or p_vip id that is not itself a key
        /// in Retired.
        /// </summary>
        public static string Current(string id) => id != null && Retired.TryGetValue(id, out var r) ? r : id;

        // Bundled ids, or ids the server catalog holds.
        public static bool IsKnown(string id)
        {
            if (string.IsNullOrEmpty(id)) return false;
            // _rows holds inactive rows too, so an id the server marks inactive still counts as
            // known.
            return BundledKnown(id) || (_rows != null && _rows.ContainsKey(id));
        }

        /// <summary>
        /// A lowercase letter, then 1 to 40 lowercase letters, digits or underscores, so ids are 2
        /// to 41 characters long.
        /// </summary>
        static readonly Regex IdPattern = new Regex("^[a-z][a-z0-9_]{1,40}$", RegexOptions.CultureInvariant);

        // Retired id → the avatar that replaces it.
        static readonly Dictionary<string, string> Retired = new Dictionary<string, string>
        {
            { "abdullah", "p_free_01" }, { "salman", "p_free_02" }, { "fahd", "p_free_03" }, { "khaled", "p_free_04" },
            { "nawal", "p_free_06" }, { "reem", "p_free_07" }, { "sara", "p_free_08" }, { "mashael", "p_free_09" },
            { "nora", "p_free_06" },

            { "cartoon_01", "p_free_01" }, { "cartoon_02", "p_free_02" },
            { "cartoon_15", "p_free_05" }, { "cartoon_16", "p_free_03" }, { "cartoon_17", "p_free_04" },
            { "cartoon_18", "p_free_01" }, { "cartoon_19", "p_free_05" }, { "cartoon_20", "p_free_02" },

            { "cartoon_03", "p_free_06" }, { "cartoon_04", "p_free_07" }, { "cartoon_11", "p_free_08" },
            { "cartoon_12", "p_free_09" }, { "cartoon_13", "p_free_06" }, { "cartoon_14", "p_free_07" },

            { "cartoon_05", "p_free_15" }, { "cartoon_06", "p_free_17" }, { "cartoon_07", "p_free_16" },
            { "cartoon_08", "p_free_17" }, { "cartoon_09", "p_free_16" }, { "cartoon_10", "p_free_14" },
            { "cartoon_21", "p_free_16" }, { "cartoon_22", "p_free_16" }, { "cartoon_23", "p_free_14" },
            { "cartoon_24", "p_free_17" }, { "cartoon_25", "p_free_15" },

            { "nature_01", "p_free_10" }, { "nature_02", "p_free_11" }, { "nature_03", "p_free_11" }, { "nature_04", "p_free_12" }, { "nature_05", "p_free_13" },
            { "nature_06", "p_free_11" }, { "nature_07", "p_free_12" }, { "nature_08", "p_free_10" }, { "nature_09", "p_free_13" }, { "nature_10", "p_free_12" },

            { "premium_01", "p_vip_01" }, { "premium_02", "p_vip_04" }, { "premium_03", "p_vip_02" },
            { "premium_04", "p_vip_01" }, { "premium_05", "p_vip_05" }, { "premium_06", "p_vip_04" },
        };

        sealed class Row
        {
            /// <summary>
            /// Shelf is one of the Shelf constants; Active decides whether the id is placed on its
            /// shelf at all.
            /// </summary>
            public string Shelf; public bool Female; public bool Active;
        }

        /// <summary>
        /// Null until ApplyRemote receives rows; null sends every query to the bundled lists.
        /// </summary>
        static Dictionary<string, Row> _rows;
        static (string tagKey, string[] ids)[] _shelves;
        static string[] _vip;

        const string ShelfMen = "men";
        const string ShelfWomen = "women";
        const string ShelfAnimals = "animals";
        const string ShelfNature = "nature";
        const string ShelfVip = "vip";

        // Adopts the server's catalog rows; null or empty falls back to the bundled lists.
        // Rows with a bad or duplicate id, an unknown shelf, no art or a retired id are skipped.
        // Active rows lead each shelf by their sort value, then the bundled ids the server didn't name.
        public static void ApplyRemote(IReadOnlyList<Dictionary<string, object>> rows)
        {
            // The cache is cleared on both paths so PickerShelves rebuilds from the new Shelves.
            _picker = null;
            if (rows == null || rows.Count == 0)
            {
                _rows = null;
                _shelves = null;
                _vip = null;
                return;
            }
            var byId = new Dictionary<string, Row>();
            // Per shelf: (sort value, row index, id), where the row index breaks ties.
            var lists = new Dictionary<string, List<(long, int, string)>>
            {
                { ShelfMen, new List<(long, int, string)>() }, { ShelfWomen, new List<(long, int, string)>() },
                { ShelfAnimals, new List<(long, int, string)>() }, { ShelfNature, new List<(long, int, string)>() },
                { ShelfVip, new List<(long, int, string)>() }
            };
            // Builds a shelf from the server's active ids in sorted order, then bundled ids no
            // server row named. An inactive row or one placed on another shelf therefore removes a
            // bundled id here. Example: men rows p_free_03 (sort 1) and inactive p_paid_02 give
            // p_free_03, p_free_01, p_free_02, p_free_04, p_free_05, p_paid_01, p_paid_03 …
            // p_paid_07.
            string[] Merge(string shelf, string[] bundled)
            {
                var ids = new List<string>();
                foreach (var l in lists[shelf]) ids.Add(l.Item3);
                foreach (var id in bundled)
                    if (!byId.ContainsKey(id) && !ids.Contains(id)) ids.Add(id);
                return ids.ToArray();
            }
            for (int i = 0; i < rows.Count; i++)
            {
                var row = rows[i];
                var id = JsonRead.Str(row, "id", null);
                var shelf = JsonRead.Str(row, "shelf", null);
                // The first row for an id wins; later duplicates are dropped even when the first
                // row was inactive.
                if (id == null || !IdPattern.IsMatch(id) || byId.ContainsKey(id) || shelf == null || !lists.ContainsKey(shelf)) continue;
                // Ids outside the bundled patterns are kept only when HasArt finds a texture for
                // them.
                if (!BundledKnown(id) && !HasArt(id)) continue;
                if (IsRetired(id)) continue;
                // Missing fields default to bundled gender and to active.
                var r = new Row { Shelf = shelf, Female = JsonRead.Bool(row, "female", Array.IndexOf(Female, id) >= 0), Active = JsonRead.Bool(row, "active", true) };
                byId[id] = r;
                // A missing sort value falls back to the row's position, so unsorted rows keep
                // server order.
                if (r.Active) lists[shelf].Add((JsonRead.Long(row, "sort", i), i, id));
            }
            foreach (var list in lists.Values)
                list.Sort((a, b) => a.Item1 != b.Item1 ? a.Item1.CompareTo(b.Item1) : a.Item2.CompareTo(b.Item2));
            _rows = byId;
            // Tag keys come from BundledShelves, so the server can reorder and fill shelves but
            // cannot rename or add them.
            _shelves = new[]
            {
                (BundledShelves[0].tagKey, Merge(ShelfMen, Men)), (BundledShelves[1].tagKey, Merge(ShelfWomen, Women)),
                (BundledShelves[2].tagKey, Merge(ShelfAnimals, Animals)), (BundledShelves[3].tagKey, Merge(ShelfNature, Nature))
            };
            _vip = Merge(ShelfVip, Subscriber);
        }

        // The index of the shelf holding an avatar; 0 when none does.
        public static int ShelfOf(string id)
        {
            // Searches only the regular shelves, so subscriber avatars and unshelved ids both give
            // 0.
            var shelves = Shelves;
            for (int i = 0; i < shelves.Length; i++)
                if (Array.IndexOf(shelves[i].ids, id) >= 0) return i;
            return 0;
        }

        public static bool IsCustom(string id) => AvatarImages.IsCustom(id);
        public static bool IsDrawable(string id) => IsKnown(id) || IsCustom(id);

        static bool BundledKnown(string id)
        {
            // Prefix matches accept any number after the prefix, not just the ranges built above.
            return Array.IndexOf(Photos, id) >= 0 || Array.IndexOf(CastOnly, id) >= 0 ||
                Array.IndexOf(Cartoons, id) >= 0 || id.StartsWith("nature_", StringComparison.Ordinal) ||
                id.StartsWith("premium_", StringComparison.Ordinal) || id.StartsWith("p_free_", StringComparison.Ordinal) ||
                id.StartsWith("p_paid_", StringComparison.Ordinal) || id.StartsWith("p_vip_", StringComparison.Ordinal);
        }

        public static Texture2D Texture(string id)
        {
            id = Current(id); // retired ids draw as their replacement
            // Known ids come from bundled art; anything else goes to the custom image cache. Any
            // missing texture becomes p_free_01.
            var tex = IsKnown(id) ? KkUi.Tex(id) : AvatarImages.Cached(id);
            return tex != null ? tex : KkUi.Tex("p_free_01");
        }

        // Whether art exists for an id that isn't bundled.
        public static Func<string, bool> HasArt = id => KkUi.HasTex(id);
    }
}
