/*
 * Builds a modal standings sheet for one competition and a small trophy button that opens it.
 * Build lays out a fixed-size card, subscribes to live updates and presence, then starts Load.
 * Load fetches league or tournament detail from the gateway, converts it to CompetitionStandings,
 * and keeps any known competition payload. PaintBody rebuilds the body from scratch whenever data arrives
 * or the tab changes, showing either the competition views or the generic table and rules. OnClose sets
 * _closed so that a fetch finishing after the sheet is gone leaves the UI alone.
 */
using System;
using System.Collections.Generic;
using Fenverel.App;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Tournaments
{
    /// <summary>
    /// A Sheet whose body is always a fresh copy of the current state. It is painted from _data,
    /// _error, _competition and _tab, so any change to them must be followed by PaintBody to become
    /// visible.
    /// </summary>
    public sealed class TableStandingsPanel : Sheet
    {
        /// <summary>
        /// Card size in panel units. Inner widths are W - 36 (18 padding on each side), so the body
        /// and close button are 668 wide.
        /// </summary>
        const float W = 704f, H = 352f;
        readonly CompetitionTableInfo _info;
        /// <summary>
        /// Resolved once in the constructor and compared with each row's UserId to highlight the
        /// local player.
        /// </summary>
        readonly string _me;
        VisualElement _card, _body;
        Label _sub;
        KkSegmented _tabs;
        /// <summary>
        /// Last successful standings. A failed refresh leaves this in place, so stale data beats an
        /// error message.
        /// </summary>
        CompetitionStandings _data;
        /// <summary>
        /// Shown only while _data is null; once any load succeeds, later failures never surface.
        /// </summary>
        string _error;
        /// <summary>
        /// _loading stops overlapping fetches; _closed stops a fetch that resolves after close from
        /// painting.
        /// </summary>
        bool _closed, _loading;
        int _tab;                                       // 0 standings / 1 rules
        IDisposable _watch, _presence;
        /// <summary>
        /// Set only when the response carries a Known competition payload, and never cleared by later
        /// loads, so once present it keeps overriding the generic views.
        /// </summary>
        CompetitionDetail _competition;                           // bracket + league standings
        Label _title;
        /// <summary>
        /// Fixed widths of the rank and total columns; the player column takes whatever width
        /// remains.
        /// </summary>
        const float RankW = 26f, TotalW = 52f;

        public TableStandingsPanel(CompetitionTableInfo info, int tab = 0)
        {
            _info = info;
            _tab = tab;
            // Same fallback as the Gateway property, so _me matches the gateway used for loading.
            var gateway = info.Gateway ?? Competitions.Gateway;
            _me = Competitions.UserIdFor(gateway);
        }

        /// <summary>
        /// Re-reads the shared fallback on every access instead of capturing it.
        /// </summary>
        ICompetitionsGateway Gateway => _info.Gateway ?? Competitions.Gateway;

        protected override void Build()
        {
            float x = 70f, y = 19f;
            Panel.Add(Kk.Shadow(x, y, W, H, 24f, 10f, 0.6f));
            _card = new KkBox(KkColors.BgSurface2, KkColors.BgDeep, 24f, 90f)
                .Stroke(KkColors.GlassStroke).Highlight(KkColors.Faint(0.12f));
            Kk.Abs(_card, x, y, W, H);
            // Makes the card itself a pick target for pointer events.
            _card.pickingMode = PickingMode.Position;
            _card.style.paddingLeft = 18f; _card.style.paddingRight = 18f;
            _card.style.paddingTop = 12f; _card.style.paddingBottom = 12f;
            Panel.Add(_card);

            var head = KkUi.Row(0, Align.Center);
            // Under right-to-left locales the header row is reversed, so the icon sits at the
            // reading start.
            head.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
            head.style.height = 30f; head.style.flexShrink = 0f;
            head.style.alignItems = Align.Center;
            head.Add(KkUi.Icon("trophy", 20f));
            head.Add(KkUi.Gap(8f, 0f));
            var title = Kk.Text(Loc.Tr("comp_watch.st_title"), 20f, KkFont.Hebrew800, KkColors.TextPrimary,
                TextAnchor.MiddleRight);
            // Kept so PaintBody can swap in the competition panel title.
            _title = title;
            title.style.flexGrow = 1f;
            title.style.flexShrink = 1f;
            title.style.height = 30f;
            Kk.Fit(title, 10f);
            head.Add(title);
            _card.Add(head);

            _sub = CompUi.Line("", 11f, KkFont.Hebrew400, KkColors.Gold300, 16f, TextAnchor.MiddleRight, 8f);
            _card.Add(_sub);
            _card.Add(KkUi.Gap(0, 4f));

            // Tab index 0 is the standings or knockout view and 1 is the rules, whatever the
            // labels say.
            var labels = _info.IsLeague
                ? new[] { Loc.Tr("comp_watch.st_tab_rank"), Loc.Tr("comp_watch.st_tab_rules") }
                : new[] { Loc.Tr("r22comp.match.button_ko"), Loc.Tr("r22comp.tab.rules") };
            // Switching tabs only repaints from cached data; it never refetches.
            _tabs = CompUi.Tabs(labels, _tab, i => { _tab = i; PaintBody(); }, 120f);
            _card.Add(_tabs);
            _card.Add(KkUi.Gap(0, 6f));

            _body = Kk.Box("standings-body");
            _body.style.flexGrow = 1; _body.style.flexShrink = 1;
            _card.Add(_body);
            _card.Add(KkUi.Gap(0, 6f));
            _card.Add(new KkButton(Loc.Tr("leagues.close"), () => Close(), ButtonStyle.Ghost,
                W - 36f, 34f, 14f, 13f));

            // Only live gateways push updates. Each push calls Load, which drops the call if a
            // fetch is already running.
            if (Competitions.IsLive(Gateway))
                _watch = CompetitionWatch.Watch(_info.Id, Load);
            // The predicate is evaluated by the tracker, so it sees whatever _competition holds at that
            // moment, not at subscription time.
            _presence = CompetitionPresence.Track(_info.Id, Gateway,
                () => _competition != null && _competition.MeBase.Joined && _competition.Running);
            // Load runs synchronously up to its first await, so the PaintBody after it normally
            // draws the loading message while _data is still null.
            Load();
            PaintBody();
        }

        protected override void OnClose()
        {
            // Set before disposing the subscriptions so an in-flight Load sees the sheet as
            // closed.
            _closed = true;
            _watch?.Dispose();
            _presence?.Dispose();
        }

        /// <summary>
        /// Async void, so every failure has to be caught here; nothing awaits this method.
        /// </summary>
        async void Load()
        {
            var gateway = Gateway;
            // Checked before the _loading guard, so a missing gateway reports failure on every
            // call.
            if (gateway == null) { _error = Loc.Tr("comp_watch.st_failed"); PaintBody(); return; }
            // A live update that arrives during a fetch is dropped, not queued.
            if (_loading) return;
            _loading = true;
            try
            {
                CompetitionStandings fresh = null;
                if (_info.IsLeague)
                {
                    var res = await gateway.League(_info.Id);
                    if (res.Ok)
                    {
                        fresh = CompetitionStandings.FromLeague(res.Value);
                        if (res.Value.Competition != null && res.Value.Competition.Known) _competition = res.Value.Competition;
                    }
                }
                else
                {
                    var res = await gateway.Detail(_info.Id);
                    if (res.Ok)
                    {
                        fresh = CompetitionStandings.FromTournament(res.Value);
                        if (res.Value.Competition != null && res.Value.Competition.Known) _competition = res.Value.Competition;
                    }
                }
                // Returning here still runs the finally block, which clears _loading, and skips
                // the paint below.
                if (_closed) return;
                // Only a successful result replaces data and clears the error. A failed refresh
                // after an earlier success changes nothing visible.
                if (fresh != null)
                {
                    _data = fresh;
                    _error = null;
                }
                else if (_data == null)
                {
                    _error = Loc.Tr("comp_watch.st_failed");
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[TableStandings] " + e.Message);
                // The _data check keeps an exception during a refresh from hiding standings that
                // already loaded.
                if (!_closed && _data == null) _error = Loc.Tr("comp_watch.st_failed");
            }
            finally { _loading = false; }
            if (!_closed) PaintBody();
        }

        void PaintBody()
        {
            // Guards calls made before Build has created the body, such as an early tab callback.
            if (_body == null) return;
            // Running animations on old children are stopped before they are removed.
            KkMotion.StopTree(_body);
            _body.Clear();

            if (_data == null)
            {
                _sub.text = "";
                _body.Add(CompUi.Message(_error ?? Loc.Tr("comp_watch.st_loading"), 12f));
                return;
            }
            _sub.text = Subtitle(_data);
            // Competition data takes priority over the generic table. The subtitle still comes from _data,
            // and the title is switched but never switched back.
            if (_competition != null)
            {
                _title.text = Loc.Tr("r22comp.match.panel_title");
                float wr = W - 36f;
                if (_tab == 0)
                    _body.Add(_competition.IsLeague
                        ? CompViews.LeagueTable(_competition, _me, wr, true)
                        : (VisualElement)new CompViews.BracketView(_competition, _me, wr));
                else _body.Add(CompViews.Rules(_competition, wr));
                return;
            }
            _body.Add(_tab == 0 ? Table(_data) : Rules(_data));
        }

        /// <summary>
        /// Example: an unfinished league named Spring at stage 2 of 5 gives "Spring · " plus the
        /// stage text with 2 and 5. A finished competition always gets the done text, whatever its
        /// stage.
        /// </summary>
        static string Subtitle(CompetitionStandings d)
        {
            if (d.Finished) return d.Name + " · " + Loc.Tr("comp_watch.st_done");
            if (d.IsLeague && d.StageCount > 0 && d.CurrentStage > 0)
                return d.Name + " · " + Loc.Tr("comp_watch.st_sub_league", d.CurrentStage, d.StageCount);
            if (!d.IsLeague && d.CurrentStage > 0)
                return d.Name + " · " + Loc.Tr("comp_watch.st_sub_ko", d.CurrentStage);
            return d.Name;
        }

        VisualElement Table(CompetitionStandings d)
        {
            var host = Kk.Box("table");
            host.style.flexGrow = 1; host.style.flexShrink = 1;
            // At least one stage column is always drawn. Each column shares 400 units, clamped to
            // 30–64: 4 stages give 64, 10 give 40, and 20 would give 20 but are raised to 30.
            int stages = Mathf.Max(d.StageCount, 1);
            float cellW = Mathf.Clamp(400f / stages, 30f, 64f);

            var head = Row(18f);
            Cell(head, "#", RankW, 10f, KkFont.Hebrew400, KkColors.TextSecondary, TextAnchor.MiddleCenter);
            // Width -1 tells Cell to let this column grow and shrink to fill the row.
            Cell(head, Loc.Tr("comp_watch.st_col_player"), -1f, 10f, KkFont.Hebrew400, KkColors.TextSecondary, TextAnchor.MiddleRight);
            for (int s = 1; s <= stages; s++)
                Cell(head, Loc.Tr(d.IsLeague ? "comp_watch.st_stage_league" : "comp_watch.st_stage_ko", s),
                    cellW, 10f, KkFont.Hebrew400,
                    s == d.CurrentStage && d.Running ? KkColors.Gold300 : KkColors.TextSecondary,
                    TextAnchor.MiddleCenter);
            Cell(head, Loc.Tr(d.IsLeague ? "comp_watch.st_col_points" : "comp_watch.st_col_qaid"), TotalW, 10f,
                KkFont.Hebrew400, KkColors.TextSecondary, TextAnchor.MiddleCenter);
            host.Add(head);

            // The header still shows above the empty message, so the column layout stays visible.
            if (d.Rows.Count == 0)
            {
                var none = CompUi.Message(Loc.Tr("tournaments.no_entries"), 12f);
                none.style.flexGrow = 1;
                host.Add(none);
                return host;
            }

            var scroll = new KkScroll();
            scroll.style.flexGrow = 1;
            host.Add(scroll);
            int i = 0;
            foreach (var row in d.Rows)
            {
                // Rows are matched to the local player by user id, not by name.
                bool me = row.UserId == _me;
                var r = Row(28f);
                r.style.borderBottomWidth = 1f;
                r.style.borderBottomColor = KkColors.GlassStroke;
                if (me)
                {
                    r.style.backgroundColor = KkColors.GlassFillStrong;
                    Kk.Radius(r, 8f);
                }
                Cell(r, row.Rank.ToString(), RankW, 12f, KkFont.Hebrew700,
                    row.Rank == 1 ? KkColors.Gold300 : KkColors.TextPrimary, TextAnchor.MiddleCenter);
                string name = me ? row.Name + " · " + Loc.Tr("league_flow.you") : row.Name;
                Cell(r, name, -1f, 13f, KkFont.Hebrew400,
                    me ? KkColors.Gold300 : row.Eliminated ? KkColors.TextSecondary : KkColors.TextPrimary,
                    TextAnchor.MiddleRight);
                for (int s = 1; s <= stages; s++)
                {
                    string cell = d.Cell(row, s);
                    bool has = row.Stage(s) != null;
                    // A stage cell counts as leading when league points were earned or the player
                    // placed first in a knockout stage.
                    bool lead = has && (d.IsLeague ? row.Stage(s).Points > 0 : row.Stage(s).Place == 1);
                    Cell(r, cell, cellW, 12f, has ? KkFont.Hebrew700 : KkFont.Hebrew400,
                        lead ? KkColors.Gold300 : has ? KkColors.TextPrimary : KkColors.TextSecondary,
                        TextAnchor.MiddleCenter);
                }
                // Leagues total by Points, other competitions by Total.
                int total = d.IsLeague ? row.Points : row.Total;
                var sum = Cell(r, total.ToString(), TotalW, 14f, KkFont.Hebrew900, KkColors.Gold300,
                    TextAnchor.MiddleCenter);
                // Forces left-to-right so the number keeps its digit order inside right-to-left
                // layouts.
                sum.languageDirection = LanguageDirection.LTR;
                scroll.Add(r);
                // Entry delays step by 0.03 per row and stop growing after row 8: row 0 starts at
                // 0.04 and row 8 onward at 0.28.
                KkMotion.Enter(r, 0.04f + 0.03f * Mathf.Min(i++, 8), 8f, 0.24f);
            }

            if (d.Running)
            {
                var note = CompUi.Line(Loc.Tr("comp_watch.st_playing_note"), 10f, KkFont.Hebrew500,
                    KkColors.TextSecondary, 16f, TextAnchor.MiddleRight, 7f);
                host.Add(note);
            }
            return host;
        }

        /// <summary>
        /// Builds a fixed-height row that does not shrink and follows the locale's reading
        /// direction.
        /// </summary>
        static VisualElement Row(float height)
        {
            var r = Kk.Box();
            r.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
            r.style.alignItems = Align.Center;
            r.style.height = height;
            r.style.flexShrink = 0f;
            r.style.paddingLeft = 4f; r.style.paddingRight = 4f;
            return r;
        }

        static Label Cell(VisualElement row, string text, float width, float size, KkFont font,
            Color color, TextAnchor anchor)
        {
            var l = Kk.Text(text, size, font, color, anchor);
            // Copies the row's height so text centres vertically inside the row.
            l.style.height = row.style.height;
            // A positive width gives a fixed column; zero or negative makes the cell fill the
            // remaining space.
            if (width > 0f)
            {
                l.style.width = width;
                l.style.flexShrink = 0f;
            }
            else
            {
                l.style.flexGrow = 1f;
                l.style.flexShrink = 1f;
            }
            Kk.Fit(l, 7f);
            row.Add(l);
            return l;
        }

        VisualElement Rules(CompetitionStandings d)
        {
            var host = new KkScroll();
            host.style.flexGrow = 1;
            var s = d.Scoring;
            // Unknown scoring shows only a message, with no partial rules.
            if (!s.Known)
            {
                host.Add(CompUi.Message(Loc.Tr("comp_watch.rules_unknown"), 12f));
                return host;
            }
            if (d.IsLeague)
            {
                host.Add(Para(Loc.Tr("comp_watch.rules_points_head"), true));
                var chips = Kk.Box();
                chips.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
                chips.style.flexWrap = Wrap.Wrap;
                chips.style.marginBottom = 6f;
                // One chip per scoring place, then one chip for every lower place at 0 points.
                // PlacePoints {5,3,1} gives places 1–3 and a "4 and below" chip.
                for (int i = 0; i < s.PlacePoints.Length; i++)
                    chips.Add(Chip(Loc.Tr("comp_watch.rules_place", i + 1), Loc.Tr("comp_watch.rules_pts", s.PlacePoints[i])));
                chips.Add(Chip(Loc.Tr("comp_watch.rules_place_rest", s.PlacePoints.Length + 1), Loc.Tr("comp_watch.rules_pts", 0)));
                host.Add(chips);
                host.Add(Para(Loc.Tr("comp_watch.rules_place_def")));
                host.Add(Para(Loc.Tr("comp_watch.rules_total")));
                host.Add(Para(TieText(s)));
            }
            else
            {
                host.Add(Para(Loc.Tr("comp_watch.rules_ko_head"), true));
                host.Add(Para(Loc.Tr("comp_watch.rules_ko_advance")));
                host.Add(Para(Loc.Tr("comp_watch.rules_place_def")));
                host.Add(Para(TieText(s)));
            }
            return host;
        }

        static string TieText(CompetitionScoring s)
        {
            var parts = new List<string>();
            // Each tie-break token selects its own localisation key, so new tokens need matching
            // entries.
            foreach (var t in s.TieBreak) parts.Add(Loc.Tr("comp_watch.tie_" + t));
            // With no tie-breaks the rule falls back to the plain total text.
            if (parts.Count == 0) return Loc.Tr("comp_watch.rules_total");
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < parts.Count; i++)
            {
                // The separator goes only between parts: A, then A + then + B, and so on.
                if (i > 0) sb.Append(Loc.Tr("comp_watch.tie_then"));
                sb.Append(parts[i]);
            }
            return Loc.Tr("comp_watch.rules_tie", sb.ToString());
        }

        /// <summary>
        /// Heading paragraphs are larger, bolder and gold; body paragraphs wrap and anchor to the
        /// upper right.
        /// </summary>
        static Label Para(string text, bool heading = false)
        {
            var p = Kk.Text(text, heading ? 13 : 12, heading ? KkFont.Hebrew700 : KkFont.Hebrew500,
                heading ? KkColors.Gold300 : KkColors.TextPrimary,
                TextAnchor.UpperRight, true);
            p.style.marginBottom = 6f;
            return p;
        }

        static VisualElement Chip(string place, string points)
        {
            var c = Kk.Solid(KkColors.GlassDark, 12f, KkColors.GlassStroke, 1f);
            c.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
            c.style.alignItems = Align.Center;
            c.style.height = 28f;
            c.style.paddingLeft = 10f; c.style.paddingRight = 10f;
            c.style.marginRight = 6f; c.style.marginBottom = 6f;
            c.Add(Kk.Text(place, 11f, KkFont.Hebrew400, KkColors.TextSecondary, TextAnchor.MiddleRight));
            c.Add(KkUi.Gap(8f, 0f));
            c.Add(Kk.Text(points, 12f, KkFont.Hebrew700, KkColors.Gold300, TextAnchor.MiddleRight));
            return c;
        }
    }

    public static class TableStandingsHook
    {
        /// <summary>
        /// Does nothing without a running app or competition info, so callers need not check.
        /// </summary>
        public static void Open(CompetitionTableInfo info)
        {
            var app = FenverelApp.Instance;
            if (app == null || info == null) return;
            app.Router.Open(new TableStandingsPanel(info));
        }

        /// <summary>
        /// Accepts null info: the label falls back to the knockout text, and tapping then does
        /// nothing because Open rejects null.
        /// </summary>
        public static VisualElement Button(CompetitionTableInfo info)
        {
            var b = Kk.Solid(KkColors.GlassDark, 16f, KkColors.Gold500, 1f);
            b.name = "competition-standings";
            b.style.height = 32f;
            b.style.paddingLeft = 10f; b.style.paddingRight = 12f;
            b.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
            b.style.alignItems = Align.Center;
            b.style.flexShrink = 0f;
            b.Add(KkUi.Icon("trophy", 16f));
            b.Add(KkUi.Gap(5f, 0f));
            var l = Kk.Text(Loc.Tr(info != null && info.IsLeague ? "r22comp.match.button_league" : "r22comp.match.button_ko"),
                11.5f, KkFont.Hebrew700, KkColors.Gold300, TextAnchor.MiddleCenter);
            b.Add(l);
            Kk.Tap(b, () => Open(info));
            return b;
        }
    }
}
