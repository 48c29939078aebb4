/*
 * Combines a fixed table of perks with texts and order fetched from the server. Local gives each
 * perk its key, group and icon; the Server dictionary, filled by Refresh, overrides titles and
 * bodies in the current language and reorders the groups. Without a server entry, texts come from
 * localization keys built from the perk key. Refresh is throttled, guarded against overlapping
 * calls, and raises Changed only after a successful load, so screens should read again on that
 * event.
 */
using System;
using System.Collections.Generic;
using Fenverel.Core.Json;
using Fenverel.Core.Loc;
using Fenverel.Core.Net;
using Fenverel.Shell.Data;
using UnityEngine;

namespace Fenverel.Store
{
    /// <summary>
    /// The perk as the app knows it. <c>BuiltIn</c> benefits are implemented
    /// in this binary.
    /// </summary>
    public sealed class VipPerkDef
    {
        public readonly string Key;
        public readonly VipGroup Group;
        public readonly string Icon;
        public readonly bool BuiltIn;
        public VipPerkDef(string key, VipGroup group, string icon, bool builtIn)
        { Key = key; Group = group; Icon = icon; BuiltIn = builtIn; }
    }

    /// <summary>
    /// The subscriber benefits. Texts and order are fetched from
    /// <c>GET /subscriptions/perks</c>, with a built-in fallback so a member is
    /// never shown an empty list.
    /// </summary>
    public static class VipPerks
    {
        /// <summary>
        /// Everything the app can deliver, in display order, with an icon per
        /// perk.
        /// </summary>
        public static readonly VipPerkDef[] Local =
        {
            new VipPerkDef("badge", VipGroup.Look, "crown", true),
            new VipPerkDef("gold_name", VipGroup.Look, "star", true),
            new VipPerkDef("entrance_effect", VipGroup.Look, "sparkler", true),
            new VipPerkDef("chat_bubble", VipGroup.Look, "chat", true),
            new VipPerkDef("avatars_frames", VipGroup.Look, "ribbon", true),
            new VipPerkDef("photo", VipGroup.Look, "user", true),
            new VipPerkDef("table_look", VipGroup.Look, "palette", true),
            new VipPerkDef("double_xp", VipGroup.Play, "fire", true),
            new VipPerkDef("stats", VipGroup.Play, "medal1", true),
            new VipPerkDef("presets", VipGroup.Play, "slider", true),
            new VipPerkDef("voice_packs", VipGroup.Play, "mic", true),
            new VipPerkDef("vip_gifts", VipGroup.Majalis, "gift_falcon", true),
            new VipPerkDef("priority_mic", VipGroup.Majalis, "headset", true),
            new VipPerkDef("vip_sessions", VipGroup.Majalis, "tent", true),
            new VipPerkDef("daily_gems", VipGroup.Rewards, "gem", true),
            new VipPerkDef("reward", VipGroup.Rewards, "gold", true),
        };

        /// <summary>The headline order every surface leads with.</summary>
        public static readonly string[] Headline =
        {
            "double_xp", "daily_gems", "badge", "entrance_effect", "gold_name", "table_look",
        };

        /// <summary>
        /// One server entry; Order is its sortOrder, or its position among the kept entries when
        /// sortOrder is absent.
        /// </summary>
        sealed class ServerPerk
        {
            public string TitleAr, TitleEn, BodyAr, BodyEn;
            public int Order;
        }

        /// <summary>
        /// Ordinal keys, so matching is case-sensitive; the whole dictionary is replaced on each
        /// successful load.
        /// </summary>
        static readonly Dictionary<string, ServerPerk> Server = new Dictionary<string, ServerPerk>(StringComparer.Ordinal);
        /// <summary>
        /// -1 means never loaded; otherwise the realtimeSinceStartup of the last successful load.
        /// </summary>
        static float _loadedAt = -1f;
        static bool _loading;

        public static event Action Changed;

        public static VipPerkDef Get(string key)
        {
            // A linear scan of Local; an unknown or null key gives null.
            foreach (var p in Local) if (p.Key == key) return p;
            return null;
        }

        public static bool Available(string key)
        {
            var p = Get(key);
            // && binds before ||, so a key is available when it is a built-in local perk or the
            // server lists it; a null key is looked up as the empty string.
            return p != null && p.BuiltIn || Server.ContainsKey(key ?? "");
        }

        public static string Title(string key)
//@cover:off defensive-fallbacks
        {
            ServerPerk s;
            // The server text for the current language wins when non-empty, otherwise the
            // localization key "vip.perk.<key>.title" is used; a null key yields
            // "vip.perk..title".
            if (key != null && Server.TryGetValue(key, out s))
            {
                string t = Loc.IsRtl ? s.TitleAr : s.TitleEn;
                if (!string.IsNullOrEmpty(t)) return t;
            }
            return Loc.Tr("vip.perk." + key + ".title");
        }
//@cover:on
        public static string Body(string key)
//@cover:off defensive-fallbacks
        {
            ServerPerk s;
            if (key != null && Server.TryGetValue(key, out s))
            {
                // Same precedence as Title, falling back to the ".body" key.
                string t = Loc.IsRtl ? s.BodyAr : s.BodyEn;
                if (!string.IsNullOrEmpty(t)) return t;
            }
            return Loc.Tr("vip.perk." + key + ".body");
        }
//@cover:on
        public static string Icon(string key)
        {
            var p = Get(key);
            // Keys outside the local table get the crown icon.
            return p != null ? p.Icon : "crown";
        }

        /// <summary>
        /// E.g. VipGroup.Majalis gives "vip.group.majalis".
        /// </summary>
        public static string GroupKey(VipGroup g)
            => "vip.group." + g.ToString().ToLowerInvariant();

        /// <summary>
        /// The built-in perks of one VIP group, in the built-in order, or in
        /// the server's order once the server's list has been loaded.
        /// </summary>
        public static List<VipPerkDef> InGroup(VipGroup g)
        {
            var all = new List<VipPerkDef>();
            foreach (var p in Local) if (p.Group == g) all.Add(p);
            // Until the server list has loaded the group keeps the local table order.
            if (Server.Count > 0)
                all.Sort((a, b) => Order(a).CompareTo(Order(b)));
            return all;
        }

        /// <summary>The display order for a perk: its server position when
        /// listed, its built-in position otherwise (unlisted perks sort last).</summary>
        static int Order(VipPerkDef p)
        {
            ServerPerk s;
            // E.g. the server gives "stats" sortOrder 2, while an unlisted "presets" at local
            // index 9 gets 1009 and so sorts after every listed perk with a smaller order.
            return Server.TryGetValue(p.Key, out s) ? s.Order : 1000 + Array.IndexOf(Local, p);
        }

        /// <summary>The number of built-in perks.</summary>
        public static int Count => Local.Length;

        /// <summary>
        /// Up to <paramref name="n"/> headline perks other than
        /// <paramref name="except"/>, headline-first.
        /// </summary>
        public static List<string> Others(string except, int n)
        {
            var list = new List<string>();
            foreach (var key in Headline)
            {
                // A non-positive n gives an empty list; e.g. Others("badge", 3) gives double_xp,
                // daily_gems, entrance_effect.
                if (list.Count >= n) break;
                if (key != except) list.Add(key);
            }
            return list;
        }

        /// <summary>Fetches the server's list, at most once every ten minutes.
        /// Never throws: the fallback is a complete product.</summary>
        public static async void Refresh()
        {
            // A call made while a fetch is in flight is dropped, not queued.
            if (_loading) return;
            // Within 600 s of a successful load nothing is fetched; a failed load never sets
            // _loadedAt, so the next call retries.
            if (_loadedAt >= 0f && Time.realtimeSinceStartup - _loadedAt < 600f) return;
            _loading = true;
            try
            {
                var r = await Api.Get("/subscriptions/perks");
#pragma warning disable CA1508
                // The response may be a bare array or an object holding the array under "perks"; a
                // failed call yields null.
                var perks = r.Ok ? (r.List ?? JsonRead.List(r.Map, "perks")) : null;
#pragma warning restore CA1508
                // On failure the earlier server entries stay, and the finally block still clears
                // _loading.
                if (perks == null) return;
                // Cleared before refilling, so a key the server no longer lists loses its server
                // text and order.
                Server.Clear();
                int order = 0;
                foreach (var o in perks)
                {
                    var m = o as Dictionary<string, object>;
                    string key = JsonRead.Str(m, "key");
                    // Entries without a key are skipped and do not advance the position counter.
                    if (string.IsNullOrEmpty(key)) continue;
#pragma warning disable CA1308
                    Server[key] = new ServerPerk
                    {
                        TitleAr = JsonRead.Str(m, "titleAr"),
                        TitleEn = JsonRead.Str(m, "titleEn"),
                        BodyAr = JsonRead.Str(m, "bodyAr"),
                        BodyEn = JsonRead.Str(m, "bodyEn"),
                        Order = JsonRead.Int(m, "sortOrder", order),
                    };
#pragma warning restore CA1308
                    order++;
                }
                // Stamped only after a full successful parse, which is what the throttle measures
                // from.
                _loadedAt = Time.realtimeSinceStartup;
                Changed?.Invoke();
            }
//@cover:off defensive-fallbacks
            catch (Exception e)
            {
                // Errors are only logged; the method is async void, so nothing may escape it, and
                // the previous list stays in use.
                Debug.LogWarning("[VipPerks] " + e.Message);
            }
//@cover:on
            finally { _loading = false; }
        }
    }
}
