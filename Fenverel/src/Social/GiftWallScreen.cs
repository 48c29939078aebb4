/*
 * Shows a player's gift wall and, on the player's own wall, tabs for received and sent history.
 * Build lays out the gold total bar, the tabs and the scroll list once. OnEnter and every tab
 * change call Load, which numbers each request so that a reply arriving after a newer Load is
 * dropped. Load uses fixture data or the wall and history APIs, then renders through Wall or
 * History. Both of these rewrite the total label and fill the list, and any failure becomes one
 * status line through Fail.
 */
using System;
using System.Collections.Generic;
using Fenverel.Core.Loc;
using Fenverel.Core.Net;
using Fenverel.Core.UI;
using Fenverel.Shell;
using Fenverel.Shell.Data;
using Fenverel.Store;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Social
{
    /// <summary>
    /// Majlis 2 — the gift wall plus the gift and sent histories, through the real one
    /// ('Majlis_2_Gift_Wall'). The COLLECTION is the client's to arrange (empty tiles look
    /// of the catalog), its COUNTS are the server's. An unsupported answer says so,
    /// anything else reads as the network — and a newer load supersedes the open ask.
    /// </summary>
    public sealed class GiftWallScreen : ShellScreen
    {
        /// <summary>
        /// With tabs the list runs from 104 to 380 (104 + 276). Without them it runs from 64 to 380
        /// (64 + 316), so both layouts end at the same bottom.
        /// </summary>
        const float ListY = 104f, ListH = 276f;     // the strip under the tabs, not the Figma 184 under nothing

        readonly string _userId, _name;
        readonly bool _fixture;
        /// <summary>
        /// _tab is 0 for the wall, 1 for received and 2 for sent. _ask counts Load calls.
        /// </summary>
        int _tab, _ask;
        Label _total;
        ScrollView _list;
        KkSegmented _tabs;

        /// <summary>userId empty → my own wall with the received/sent tabs.</summary>
        public GiftWallScreen(string userId = null, string name = null, bool fixture = false)
        {
            // An empty userId falls back to the session user. If that is empty too, Mine is still
            // true and Load shows the unreachable status.
            _userId = string.IsNullOrEmpty(userId) ? Session.UserId : userId; _name = name; _fixture = fixture;
        }

        bool Mine => string.IsNullOrEmpty(_userId) || _userId == Session.UserId;

        public override void Build()
        {
            var header = Header(Mine ? "majlis2.wall.title" : "majlis2.wall.title_of");
            // Another player's wall formats the title with that player's name.
            if (!Mine) header.Title.text = T("majlis2.wall.title_of", SocialUi.PlayerName(_name));

            // Total received, under the header, gold.
            var total = KkColors.WithAlpha(KkColors.Gold500, 0.16f);
            var bar = Kk.Solid(total, 15f, KkColors.WithAlpha(KkColors.Gold500, 0.6f), 1f);
            KkUi.FigmaRow(bar);
            bar.style.alignItems = Align.Center;
            bar.style.height = 30; bar.style.paddingLeft = bar.style.paddingRight = 10;
            _total = Kk.Text("—", 13, KkFont.SC500, KkColors.Gold300, TextAnchor.MiddleRight);
            // Forcing LTR keeps the digits in order in right-to-left locales.
            _total.languageDirection = LanguageDirection.LTR;
            bar.Add(_total);
            bar.Add(KkUi.Gap(5)); bar.Add(KkUi.Icon("gem", 16));
            bar.Add(KkUi.Gap(6));
            bar.Add(Kk.Text(T("majlis2.wall.total"), 11, KkFont.SC400, KkColors.TextSecondary, TextAnchor.MiddleRight));
            header.Trailing.Add(bar);

            if (Mine)
            {
                // Starts on index 0, the wall. Picking a tab stores the index before reloading, so
                // Load reads the new tab.
                _tabs = new KkSegmented(new[] { T("majlis2.wall.tab_wall"), T("majlis2.wall.tab_received"), T("majlis2.wall.tab_sent") },
                    0, 380, 30, i => { _tab = i; Load(); }, 12);
                KkUi.Place(_tabs, 420, 60, 380, 36);
                Root.Add(_tabs);
            }

            // The list is 756 wide, the same width as every status line and the wall grid.
            _list = SocialUi.List(44, Mine ? ListY : 64, 756, Mine ? ListH : 316);
            Root.Add(_list);
        }

        public override void OnEnter()
        {
            EnterHeader();
            if (_tabs != null) KkMotion.Pop(_tabs, 0.1f, 0.9f, 0.26f);
            Load();
        }

        async void Load()
        {
            // The captured number is compared to _ask after each await. Tapping tab 1 then tab 2
            // quickly gives asks 1 and 2, and the tab-1 reply is ignored.
            int ask = ++_ask;
            KkMotion.StopTree(_list.contentContainer);  // before the wipe (motion-and-states rule 6)
            _list.Clear();
            // Fixture data is synchronous, so no stale-reply check is needed. Tab 2 selects the
            // sent history.
            if (_fixture)
            {
                if (_tab == 0) Wall(SocialFixture.SampleWall());
                else History(SocialFixture.SampleHistory(_tab == 2), _tab == 2);
                return;
            }
            if (!SocialApi.Available || string.IsNullOrEmpty(_userId))
            {
                _list.Add(SocialUi.Status(T("social.unreachable"), 756));
                return;
            }
            // This placeholder is cleared only once a current reply arrives.
            _list.Add(SocialUi.Status(T("social.rooms_loading"), 756));
            try
            {
                if (_tab == 0)
                {
                    // The wall joins the gift catalog's names — one open, before the numbers.
                    if (GiftCatalog.Current.Items.Count < 9) await SocialApi.GiftCatalog();
                    var wall = await MajlisApi.Wall(_userId);
                    // A closed screen or a newer Load leaves the list untouched.
                    if (!Alive || ask != _ask) return;
                    _list.Clear();
                    if (!wall.Ok) { Fail(wall.Key); return; }
                    Wall(wall.Value);
                }
                else
                {
                    var sent = _tab == 2;
                    var rows = await MajlisApi.History(sent);
                    if (!Alive || ask != _ask) return;
                    _list.Clear();
                    if (!rows.Ok) { Fail(rows.Key); return; }
                    History(rows.Value, sent);
                }
            }
            catch (Exception e) { Debug.LogWarning("[GiftWall] " + e.Message); }
        }

        /// <summary>
        /// Only the server's NOT_IMPLEMENTED gets its own message. Every other failure reads as unreachable.
        /// </summary>
        void Fail(string key) => _list.Add(SocialUi.Status(T(key == "NOT_IMPLEMENTED" ? "majlis2.unsupported" : "social.unreachable"), 756));

        void Wall(GiftWall w)
        {
            // Counts the label up from 0 over 0.8 seconds.
            KkMotion.CountUp(_total, 0, w.TotalReceivedGems, 0.8f, v => Loc.Number(v));
            var counts = new Dictionary<string, int>();
            foreach (var it in w.Items) counts[it.Key] = it.Value;
            // tier order, then every OTHER gift gem at ×0 — the empty tile is "not yet", not "unknown".
            var order = new List<string>();
            // The server's items come first, in the order received, followed by catalog gifts the
            // player lacks. For example, a server answer of rose:3 with a catalog of rose, car and
            // ring gives rose ×3, car ×0 and ring ×0.
            foreach (var it in w.Items) order.Add(it.Key);
            foreach (var g in GiftCatalog.Current.Items) if (!counts.ContainsKey(g.Id)) order.Add(g.Id);

            var box = Kk.Box("grid");
            // Reversing the row keeps the first gift on the reading side in right-to-left locales.
            box.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
            box.style.flexWrap = Wrap.Wrap;
            box.style.width = 756;
            int n = 0;
            foreach (var id in order)
            {
                // Catalog-only gifts leave c at 0, which draws the locked tile.
                counts.TryGetValue(id, out var c);
                var tile = Tile(GiftCatalog.Current.Resolve(id), c);
                // Each tile's delay grows by 0.025 s and is capped at 0.4 s, so the 17th tile (n =
                // 16) and later all pop together.
                box.Add(tile); KkMotion.Pop(tile, Mathf.Min(0.4f, 0.025f * n++), 0.8f, 0.3f);
            }
            _list.Add(box);
            // The empty message is inserted above the grid, and the grid still shows every catalog
            // gift at ×0.
            if (w.Items.Count == 0)
            {
                var l = SocialUi.Status(T(Mine ? "majlis2.wall.empty_mine" : "majlis2.wall.empty"), 756, 40);
                _list.Insert(0, l);
            }
        }

        static VisualElement Tile(GiftDef g, int count)
        {
            // Any count of 1 or more shows the gold, fully opaque look.
            bool owned = count > 0;
            var t = owned
                ? new KkBox(KkColors.WithAlpha(KkColors.Gold700, 0.28f), KkColors.WithAlpha(KkColors.Plum, 0.5f), 14, 90, false)
                    .Stroke(KkColors.WithAlpha(KkColors.Gold500, 0.6f), 1f)
                : Kk.Solid(KkColors.GlassFill, 14, KkColors.GlassStroke, 1f);
            // Each tile takes 108 px with its margins, so seven fit across the 756 px grid.
            t.style.width = 100; t.style.height = 118; t.style.marginLeft = t.style.marginRight = 4; t.style.marginBottom = 8;
            t.style.alignItems = Align.Center; t.style.paddingTop = 8;
            // Locked = emoji-first but muted (feedback.md §4's one rule).
            var icon = KkUi.Icon(Gifts.Art(g.Id), 58);
            icon.style.opacity = owned ? 1f : 0.3f;
            t.Add(icon);
            var name = Kk.Text(g.Name, 11, KkFont.SC400, owned ? KkColors.TextPrimary : KkColors.TextSecondary, TextAnchor.MiddleCenter);
            name.style.width = 92; name.style.height = 17; name.style.marginTop = 4; Kk.Fit(name, 7);
            t.Add(name);
            var n = Kk.Text("×" + Loc.Number(count), 14, KkFont.SC700, owned ? KkColors.Gold300 : KkColors.WithAlpha(KkColors.TextSecondary, 0.6f), TextAnchor.MiddleCenter);
            n.languageDirection = LanguageDirection.LTR; t.Add(n);
            // The VIP badge sits in the leading top corner: right in right-to-left locales, left
            // otherwise.
            if (g.VipOnly) { var vb = VipLook.Badge(11); vb.style.position = Position.Absolute; vb.style.top = 5;
                if (Loc.IsRtl) vb.style.right = 5; else vb.style.left = 5; t.Add(vb); }
            return t;
        }

        void History(List<GiftHistoryRow> rows, bool sent)
        {
            // In the history tabs the label shows the sum of the listed rows, not the wall total,
            // and it is set without a count-up.
            long gems = 0;
            foreach (var r in rows) gems += r.GemsSpent;
            _total.text = Loc.Number(gems);

            if (rows.Count == 0)
            {
                _list.Add(SocialUi.Status(T(sent ? "majlis2.wall.none_sent" : "majlis2.wall.none_received"), 756));
                return;
            }
            int n = 0;
            foreach (var r in rows)
            {
                var g = GiftCatalog.Current.Resolve(r.GiftId);
                var line = SocialUi.Row();
                // left to right: gem cost · date · sentence · gift · avatar.
                var prize = KkUi.Row(0, Align.Center);
                var cost = Kk.Text(Loc.Number(r.GemsSpent), 13, KkFont.SC500, KkColors.Gold300, TextAnchor.MiddleRight);
                cost.languageDirection = LanguageDirection.LTR;
                prize.Add(cost); prize.Add(KkUi.Gap(4)); prize.Add(KkUi.Icon("gem", 14));
                line.Add(prize); line.Add(KkUi.Gap(14));
                var when = Kk.Text(Ago(r.At), 10, KkFont.SC400, KkColors.TextSecondary, TextAnchor.MiddleRight);
                when.style.width = 90; line.Add(when); line.Add(SocialUi.Spacer());
                // A row with no other player still gets the PlayerName fallback and a null avatar
                // id.
                var who = r.Other != null ? SocialUi.PlayerName(r.Other.Name) : SocialUi.PlayerName(null);
                var said = T(sent ? "majlis2.wall.sent_line" : "majlis2.wall.received_line", g.Name, who, r.Quantity);
                var txt = KkUi.Column(Align.FlexEnd);
                txt.style.width = 340;
                // Inside the 65%-tall host the line must not be taller than its box.
                var say = Kk.Text(said, 13, KkFont.SC400, KkColors.TextPrimary, TextAnchor.MiddleRight);
                say.style.width = 340; say.style.height = 20; Kk.Fit(say, 8);
                txt.Add(say);
                line.Add(txt); line.Add(KkUi.Gap(8));
                line.Add(KkUi.Icon(Gifts.Art(g.Id), 36)); line.Add(KkUi.Gap(6));
                line.Add(SocialUi.Avatar(r.Other != null ? r.Other.AvatarId : null, 32));
                _list.Add(line);
                // Rows rise 0.03 s apart, capped at 0.4 s, so row index 13 starts at 0.39 s and
                // every later row at 0.4 s.
                KkMotion.Rise(line, Mathf.Min(0.4f, 0.03f * n++), 12f, 0.34f);
            }
        }

        /// <summary>
        /// A null time gives an empty string. Otherwise the elapsed time since local now is
        /// truncated to whole units, so 90 minutes reads as 1 hour. Times in the future give a
        /// negative span and read as now.
        /// </summary>
        static string Ago(DateTime? at)
        {
            if (at == null) return "";
            var span = DateTime.Now - at.Value;
            if (span.TotalMinutes < 1) return Loc.Tr("majlis2.ago.now");
            if (span.TotalHours < 1) return Loc.Tr("majlis2.ago.minutes", (int)span.TotalMinutes);
            if (span.TotalDays < 1) return Loc.Tr("majlis2.ago.hours", (int)span.TotalHours);
            return Loc.Tr("majlis2.ago.days", (int)span.TotalDays);
        }
    }
}
