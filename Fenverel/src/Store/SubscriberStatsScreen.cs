/*
 * Shows a subscriber's match statistics in two side-by-side glass panels: a numbers column with
 * the basic card and then the detailed card or a locked upsell card, and a paged history list.
 * Build paints a loading placeholder. OnEnter either applies a dev Fixture directly or calls
 * Fetch, which requests basic, detailed and the first history page and hands them to Apply. Apply
 * stores the results and Paint rebuilds the whole body from the shared fields. LoadMore appends
 * further pages and repaints only the history list through PaintHistory.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using Fenverel.Shell;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Store
{
    /// <summary>
    /// Subscriber statistics. Recording is owned by the server, so this screen
    /// paints nothing it cannot verify: the basic card is always real, the
    /// detailed card is the paid layer, and history is the only list the player
    /// can grow.
    /// </summary>
    public sealed class SubscriberStatsScreen : ShellScreen
    {
        // The body, beneath the header the shell already draws.
        const float BodyX = 44f, BodyY = 62f, BodyW = 756f, BodyH = 318f, Gap = 12f;
        /// <summary>
        /// Together with Gap these fill the body exactly: 334.8 + 12 + 409.2 = 756 = BodyW, with
        /// history on the left and numbers after the gap.
        /// </summary>
        static readonly float LeftW = 334.8f;
        static readonly float RightW = 409.2f;

        /// <summary>
        /// Every history row fetched so far, in arrival order; LoadMore passes its count as the
        /// next request's first argument.
        /// </summary>
        readonly List<HistoryMatch> _history = new List<HistoryMatch>();
        readonly Fixture _fixture;

        /// <summary>
        /// Starts at Loading so the first Paint from Build shows the loading text; only Apply moves
        /// it to Ready.
        /// </summary>
        Load _load = Load.Loading;
        BasicMatchStats _basic;
        DetailedMatchStats _detailed;
        /// <summary>
        /// Comes from the server's Forbidden answer on the detailed call and alone decides whether
        /// the upsell card replaces the missing detailed stats.
        /// </summary>
        bool _detailedLocked;

        /// <summary>
        /// Tier depth shown in the history heading and the limit notice; 10 is also Apply's
        /// fallback when there is no page.
        /// </summary>
        int _depth = 10;
        /// <summary>
        /// The server's count of reachable matches; CanLoadMore compares the held rows against it.
        /// </summary>
        int _total;
        bool _olderHidden;
        /// <summary>
        /// Blocks a second LoadMore while one is awaiting and switches the more row to the loading
        /// text.
        /// </summary>
        bool _loadingMore;

        /// <summary>
        /// Replaced by every Paint; _historyList stays null until the first Ready paint, which
        /// keeps PaintHistory a no-op before then.
        /// </summary>
        VisualElement _body, _numbers, _historyPanel, _historyList;

        const string None = "—";

        /// <summary>Dev only: forced numbers, so the screen can be judged without a server.</summary>
        public SubscriberStatsScreen(Fixture fixture = null) { _fixture = fixture; }

        /// <summary>
        /// With 20 held of a total of 45 the more row shows; it disappears once the count reaches
        /// the total.
        /// </summary>
        bool CanLoadMore => _history.Count < _total;

        public override void Build()
        {
            Header("subscriptions.stats.title");

            _body = Kk.Abs(Kk.Box("stats-body"), BodyX, BodyY, BodyW, BodyH);
            Root.Add(_body);

            Paint();
        }

        public override void OnEnter()
        {
            EnterHeader(0);
            KkMotion.Rise(_body, 0.08f, 18f, 0.5f);

            // A fixture skips the network and is applied at once, so the screen is Ready as soon
            // as it is entered.
            if (_fixture != null)
            {
                Apply(_fixture.Basic, _fixture.Detailed, _fixture.Locked, _fixture.History);
                return;
            }
            Fetch();
        }

        async void Fetch()
        {
            if (!SubscriberPerksApi.Available) { _load = Load.Unavailable; Paint(); return; }

            try
            {
                // All three requests are issued before the first await, so the later two are not
                // held back behind the basic result.
                var basicCall = SubscriberPerksApi.Basic();
                var detailedCall = SubscriberPerksApi.Detailed();
                var pageCall = SubscriberPerksApi.History(0, 20);

                var basic = await basicCall;
                var detailed = await detailedCall;
                var page = await pageCall;
                // The player may have left while the requests ran; a screen that is gone is not
                // painted.
                if (!Alive) return;

                // Only a basic failure makes the whole screen unavailable; a failed detailed or
                // history call still shows the basic card.
                if (!basic.Ok) { _load = Load.Unavailable; Paint(); return; }

                // A failed detailed call passes null, with Forbidden telling a refusal apart from
                // other failures; a failed page passes null, which Apply treats as an empty
                // history.
                Apply(basic.Value,
                      detailed.Ok ? detailed.Value : null,
                      detailed.Forbidden,
                      page.Ok ? page.Value : null);
            }
            catch (Exception e)
            {
                // The awaits are network calls and can throw as well as fail
                // softly. An unwatched void would take this screen down.
                Debug.LogWarning("[SubscriberStats] " + e.Message);
                if (!Alive) return;
                _load = Load.Unavailable;
                Paint();
            }
        }

        void Apply(BasicMatchStats basic, DetailedMatchStats detailed, bool locked, HistoryPage page)
        {
            _load = Load.Ready;
            _basic = basic;
            _detailed = detailed;
            _detailedLocked = locked;

            // The history is replaced, not merged, so a second Apply never duplicates rows.
            _history.Clear();
            if (page != null) _history.AddRange(page.Matches);
            // Without a page Apply uses depth 10, total 0 and no hidden-older flag, so only the
            // no-matches label is painted.
            _depth = page != null ? page.Depth : 10;
            _total = page != null ? page.Total : 0;
            _olderHidden = page != null && page.More;

            Paint();
            // The rises follow Paint because Paint replaces both panels.
            KkMotion.Rise(_numbers, 0.02f, 14f, 0.4f);
            if (_historyPanel != null) KkMotion.Rise(_historyPanel, 0.08f, 14f, 0.4f);
        }

        async void LoadMore()
        {
            // Re-entry, a full list and fixture mode all return without a request; a fixture's
            // page is all the history there is.
            if (_loadingMore || !CanLoadMore || _fixture != null) return;
            _loadingMore = true;
            // Repainting with the flag set shows the loading text in the more row while the
            // request runs.
            PaintHistory();

            try
            {
                var r = await SubscriberPerksApi.History(_history.Count, 20);
                if (!Alive) return;

                // The flag clears whether or not the call succeeded; on failure the list is unchanged
                // and the more row returns for another tap.
                _loadingMore = false;
                if (r.Ok)
                {
                    _history.AddRange(r.Value.Matches);
                    // An empty page caps the total at the held count: with 20 held and a reported
                    // total of 25, a page of zero gives a total of 20, so the more row goes away.
                    _total = r.Value.Matches.Count == 0 ? _history.Count : r.Value.Total;
                    _olderHidden = r.Value.More;
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[SubscriberStats] " + e.Message);
                if (!Alive) return;
                _loadingMore = false;
            }
            PaintHistory();
        }

        // -- Painting -------------------------------------------------------

        void Paint()
        {
            // Clearing the panel references with the body keeps Apply from animating elements from
            // the previous paint.
            _body.Clear();
            _numbers = null;
            _historyPanel = null;

            if (_load != Load.Ready)
            {
                // One panel in the page's column, so a reload fades it rather
                // than a layout that has not arrived yet.
                var panel = Kk.Fill(KkUi.Glass());
                panel.style.alignItems = Align.Center;
                panel.style.justifyContent = Justify.Center;
                panel.Add(Kk.Text(T(_load == Load.Loading
                    ? "subscriptions.loading" : "subscriptions.unreachable"),
                    15f, KkFont.BodyBold, KkColors.TextSecondary));
                _body.Add(panel);
                _numbers = panel;
                return;
            }

            // Numbers sit in the right-hand panel, after the history panel and the gap; history
            // takes the left panel at offset 0.
            _numbers = Panel(Kk.Dx(LeftW + Gap, RightW, BodyW), RightW, 18f);
            ScrollView numbers = Scroller(_numbers, 14f, 10f);
            FillNumbers(numbers.contentContainer, RightW - 28f);
            _body.Add(_numbers);

            _historyPanel = Panel(Kk.Dx(0, LeftW, BodyW), LeftW, 18f);
            _historyPanel.style.paddingLeft = Gap;
            _historyPanel.style.paddingRight = Gap;
            _historyPanel.style.paddingTop = 10;
            _historyPanel.style.paddingBottom = 8;
            _historyPanel.Add(Heading(T("subscriptions.stats.history", _depth)));
            _historyList = Kk.Box("history-list");
            _historyList.style.flexGrow = 1;
            _historyPanel.Add(_historyList);
            _body.Add(_historyPanel);

            PaintHistory();
        }

        static VisualElement Panel(float x, float w, float radius)
        {
            // Each panel spans the full body height from the top, and hidden overflow keeps
            // scrolled content inside the rounded glass.
            VisualElement panel = Kk.Abs(KkUi.Glass(radius), x, 0f, w, BodyH);
            panel.style.overflow = Overflow.Hidden;
            panel.style.alignItems = Align.Stretch;
            return panel;
        }

        static ScrollView Scroller(VisualElement host, float padH, float padV)
        {
            // A vertical scroller with hidden bars, a 2-unit top inset, an 8-unit bottom inset and
            // 40 units per wheel step.
            var scroller = new ScrollView(ScrollViewMode.Vertical);
            Kk.Fill(scroller);
            scroller.style.top = 2;
            scroller.style.bottom = 8;
            scroller.verticalScrollerVisibility = ScrollerVisibility.Hidden;
            scroller.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            // Touch glides too, and elastic overscroll reads as snapping back.
            scroller.touchScrollBehavior = ScrollView.TouchScrollBehavior.Clamped;
            scroller.mouseWheelScrollSize = 40f;

            VisualElement inner = scroller.contentContainer;
            inner.style.paddingLeft = padH;
            inner.style.paddingRight = padH;
            inner.style.paddingTop = padV;
            inner.style.paddingBottom = padV;
            inner.style.alignItems = Align.Stretch;

            host.Add(scroller);
            return scroller;
        }

        void FillNumbers(VisualElement c, float inner)
        {
            c.Add(Heading(T("subscriptions.stats.basic")));
            // Without basic stats only the heading is shown.
            if (_basic != null)
            {
                // Row order follows the design's Basic preview: played, won,
                // rounds, then average Qaid as the closer.
                c.Add(Line(T("subscriptions.stats.played"), N(_basic.MatchesPlayed)));
                c.Add(Line(T("subscriptions.stats.won"),
                    N(_basic.MatchesWon) + " · " + Percent(_basic.WinRate)));
                c.Add(Line(T("subscriptions.stats.rounds"), N(_basic.RoundsPlayed)));
                c.Add(Line(T("subscriptions.stats.avg_qaid"), Decimal(_basic.AverageQaid)));
            }

            c.Add(KkUi.Gap(0f, 8));

            // Three outcomes: real detailed numbers, the upsell card when the server refused them,
            // or nothing when the detailed call failed for another reason.
            if (_detailed != null)
            {
                FillDetailed(c, _detailed);
            }
            else if (_detailedLocked)
            {
                c.Add(Locked());
            }
        }

        void FillDetailed(VisualElement c, DetailedMatchStats d)
        {
            c.Add(Heading(T("subscriptions.stats.detailed")));
            c.Add(Line(T("subscriptions.stats.recent", d.RecentWindowDays),
                PlayedWon(d.RecentPlayed, d.RecentWon)));

            foreach (ModeStats mode in d.ByMode)
                c.Add(Line(ModeName(mode.Mode), PlayedWon(mode.Played, mode.Won)
                    + " · " + Decimal(mode.AverageQaid)));

            foreach (SeatStats seats in d.BySeats)
                c.Add(Line(T("subscriptions.stats.seats", seats.Seats),
                    PlayedWon(seats.Played, seats.Won)));

            // Places appear in the order the collection yields them, each as a localized place and
            // count, joined by middle dots.
            if (d.Placements.Count > 0)
            {
                var places = new List<string>();
                foreach (KeyValuePair<int, int> p in d.Placements)
                    places.Add(T("subscriptions.stats.place", p.Key, p.Value));
                c.Add(Line(T("subscriptions.stats.places"), string.Join(" · ", places)));
            }

            c.Add(Line(T("subscriptions.stats.avg_round"), Decimal(d.AverageRoundQaid)));
            c.Add(Line(T("subscriptions.stats.best_match"), Signed(d.BestMatchQaid)));
            c.Add(Line(T("subscriptions.stats.worst_match"), Signed(d.WorstMatchQaid)));
            c.Add(Line(T("subscriptions.stats.coins"), N(d.CoinsEarned)));
        }

        VisualElement Locked()
        {
            var card = Kk.Solid(KkColors.WithAlpha(KkColors.Gold500, 0.12f), Gap,
                KkColors.WithAlpha(KkColors.Gold500, 0.5f));
            card.name = "stats-locked";
            card.style.paddingLeft = card.style.paddingRight = 10;
            card.style.paddingTop = card.style.paddingBottom = 8;
            card.style.alignItems = Align.Stretch;

            card.Add(Kk.Text(T("subscriptions.stats.locked_title"), 12.5f,
                KkFont.BodyBold, KkColors.Gold300, TextAnchor.MiddleRight, true));
            card.Add(Kk.Text(T("subscriptions.stats.locked_body"), 10.5f,
                KkFont.Body, KkColors.TextSecondary, TextAnchor.UpperRight, true));
            // The whole card is the tap target; it passes the router and the source tag stats to
            // Vip.Upsell.
            Kk.Tap(card, () => Vip.Upsell(Router, "stats"));
            return card;
        }

        void PaintHistory()
        {
            if (_historyList == null) return;
            _historyList.Clear();

            // With no rows only the no-matches label is shown, so neither the more row nor the
            // limit notice can appear.
            if (_history.Count == 0)
            {
                Label empty = Kk.Fill(Kk.Text(T("subscriptions.stats.no_matches"),
                    Gap, KkFont.BodyBold, KkColors.TextSecondary));
                _historyList.Add(empty);
                return;
            }

            VisualElement rows = Scroller(_historyList, 0f, 0f).contentContainer;
            foreach (HistoryMatch match in _history)
            {
                // Reads mode · seats, plus · date only when the match has a finish time.
                string head = ModeName(match.Mode) + " · "
                    + T("subscriptions.stats.seats", match.Seats)
                    + (match.FinishedAt.HasValue ? " · " + SubscriptionFormat.Date(match.FinishedAt) : "");
                // Place or dash, then the signed Qaid: place 2 and Qaid 86 give #2 · +86.
                rows.Add(Line(head, (match.Place.HasValue ? "#" + match.Place.Value : None)
                    + " · " + Signed(match.Qaid)));
            }

            // Loading more comes first; the depth notice shows only once every reachable match is
            // held and the server reports older ones.
            if (CanLoadMore)
            {
                Label more = Kk.Text(T(_loadingMore ? "subscriptions.loading" : "subscriptions.stats.more"),
                    11.5f, KkFont.BodyBold, KkColors.Gold300);
                more.name = "history-more";
                more.style.height = 32;
                Kk.Tap(more, LoadMore);
                rows.Add(more);
            }
            else if (_olderHidden)
            {
                // Older matches exist on the server but are past this tier's
                // depth. The limit is named, not hinted at.
                Label limit = Kk.Text(T("subscriptions.stats.older_hidden", _depth),
                    10.5f, KkFont.BodyBold, KkColors.TextSecondary, TextAnchor.MiddleCenter, true);
                limit.name = "history-limit";
                limit.style.paddingTop = limit.style.paddingBottom = 8;
                rows.Add(limit);
            }
        }

        // -- Formatting -----------------------------------------------------

        static readonly System.Text.RegularExpressions.Regex Arabic
            = new System.Text.RegularExpressions.Regex(@"[؀-ۿ]");

        static string N(long v) { return v.ToString(CultureInfo.InvariantCulture); }

        static string Decimal(double? v)
        {
            // Always one decimal: 121.7 stays 121.7, 175 becomes 175.0, and no value becomes the
            // dash.
            return v.HasValue ? v.Value.ToString("0.0", CultureInfo.InvariantCulture) : None;
        }

        static string Signed(int? v)
        {
            if (!v.HasValue) return None;
            // Only positives gain a sign: 155 gives +155, -60 stays -60 and 0 stays 0.
            return (v.Value > 0 ? "+" : "") + v.Value.ToString(CultureInfo.InvariantCulture);
        }

        static string Percent(double ratio)
        {
            // Takes a 0 to 1 ratio: 0.375 becomes 37.5, which rounds away from zero to 38%.
            return Math.Round(ratio * 100.0, MidpointRounding.AwayFromZero) + "%";
        }

        static string PlayedWon(int played, int won)
        {
            return Loc.Tr("subscriptions.stats.played_won", played, won);
        }

        /// <summary>
        /// An unknown mode, or any mode on a build that omits the key, falls
        /// back to the raw value rather than a spelling invented here.
        /// </summary>
        static string ModeName(string mode)
        {
            // Mode quick, for example, looks up subscriptions.stats.mode.quick.
            string key = "subscriptions.stats.mode." + mode;
            return Loc.Has(key) ? Loc.Tr(key) : mode;
        }

        static VisualElement Heading(string text)
        {
            Label head = Kk.Text(text, 13f, KkFont.BodyBold,
                KkColors.Gold300, TextAnchor.MiddleRight, true);
            head.style.marginBottom = 4;
            head.style.flexShrink = 0;
            return head;
        }

        static VisualElement Line(string label, string value)
        {
            // The value comes first and keeps its width; the label after the 8-unit gap grows into
            // the remaining space and is the part that shrinks.
            VisualElement line = Kk.Box("stats-line");
            KkUi.FigmaRow(line);
            line.style.alignItems = Align.FlexStart;
            line.style.marginBottom = 3;
            line.style.flexShrink = 0;

            Label v = Kk.Text(value, Gap, KkFont.BodyBold, KkColors.TextPrimary,
                TextAnchor.UpperLeft, false);
            // A value containing any character the Arabic pattern matches is laid out right to
            // left, and every other value left to right.
            v.languageDirection = Arabic.IsMatch(value) ? LanguageDirection.RTL : LanguageDirection.LTR;
            v.style.flexShrink = 0;
            line.Add(v);
            line.Add(KkUi.Gap(8f, 0f));

            Label l = Kk.Text(label, 11.5f, KkFont.BodyBold,
                KkColors.TextSecondary, TextAnchor.UpperRight, true);
            l.style.flexGrow = 1;
            l.style.flexShrink = 1;
            line.Add(l);
            return line;
        }

        // -- Development ----------------------------------------------------

        /// <summary>Dev only: numbers to judge the layout by without a server.</summary>
        internal static Fixture DevFixture(bool locked)
        {
            // Locked gives depth 10 with More set, so the limit notice shows; unlocked gives depth
            // 100 and no notice. Total 14 equals the 14 rows, so the more row never appears.
            var history = new HistoryPage
            {
                Depth = locked ? 10 : 100,
                Total = 14,
                More = locked
            };
            var modes = new[] { "quick", "room", "tournament" };
            for (int i = 0; i < 14; i++)
            {
                // Fields cycle with i: i = 5 gives tournament, 6 seats, place 2 and Qaid 40 + 23 ×
                // 5 = 155, while i = 0, 4, 8 and 12 score -60.
                history.Matches.Add(new HistoryMatch
                {
                    Id = "m" + i,
                    Mode = modes[i % 3],
                    Seats = 4 + (i % 3),
                    Place = 1 + (i % 4),
                    Qaid = i % 4 == 0 ? -60 : 40 + 23 * i,
                    FinishedAt = new DateTime(2026, 10, 6).AddDays(-i)
                });
            }

            var detailed = new DetailedMatchStats
            {
                RecentWindowDays = 30,
                RecentPlayed = 41,
                RecentWon = 16,
                AverageRoundQaid = 18.4,
                BestMatchQaid = -240,
                WorstMatchQaid = 610,
                CoinsEarned = 18400
            };
            detailed.ByMode.Add(new ModeStats { Mode = "quick", Played = 96, Won = 37, AverageQaid = 112.5 });
            detailed.ByMode.Add(new ModeStats { Mode = "room", Played = 31, Won = 12, AverageQaid = 140.2 });
            detailed.ByMode.Add(new ModeStats { Mode = "tournament", Played = 9, Won = 2, AverageQaid = 175.0 });
            detailed.BySeats.Add(new SeatStats { Seats = 4, Played = 102, Won = 41 });
            detailed.BySeats.Add(new SeatStats { Seats = 5, Played = 23, Won = 7 });
            detailed.Placements[1] = 51; detailed.Placements[2] = 38;
            detailed.Placements[3] = 29; detailed.Placements[4] = 18;

            // A locked fixture carries no detailed stats, so FillNumbers shows the upsell card in
            // their place.
            return new Fixture
            {
                Basic = new BasicMatchStats
                {
                    MatchesPlayed = 136,
                    MatchesWon = 51,
                    RoundsPlayed = 612,
                    AverageQaid = 121.7,
                    BestWinStreak = 6
                },
                Detailed = locked ? null : detailed,
                Locked = locked,
                History = history
            };
        }

        public sealed class Fixture
        {
            public BasicMatchStats Basic;
            public DetailedMatchStats Detailed;
            public bool Locked;
            public HistoryPage History;
        }

        /// <summary>
        /// Unavailable covers a missing API, a failed basic call and any thrown exception.
        /// </summary>
        enum Load { Loading, Ready, Unavailable }
    }
}
