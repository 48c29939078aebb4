/*
 * Builds the competitions list screen, with tabs for public, private and official scopes, a code
 * box that jumps straight to one competition, and for the official scope a season strip above the
 * list. Every reload goes through Load, which stamps a generation number in _load and drops any
 * reply that returns after a newer load has started. The shared _board from the season fetch feeds
 * both the banner and the SeasonBoardSheet. SeasonBoardSheet draws the standings table, and the
 * player's own row is appended under the list when it is not among the shown rows.
 */
using System;
using System.Collections.Generic;
using Fenverel.Shell;
using Fenverel.Core.UI;
using Fenverel.Domain;
using Fenverel.Core.App;
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Tournaments
{
    /// <summary>قائمة الدوريات: تبويبات (عامة/خاصة/رسمية)، خانة كود للدخول المباشر، شريحة الموسم في
    /// الرسمية، ولائحة بطاقات الدوريات تحتها. عند الرجوع أو إعادة الاتصال يُعاد التحميل بهدوء.</summary>
    public sealed class LeaguesListScreen : ShellScreen
    {
        /// <summary>
        /// Tab index and scope are mapped through this array in both directions: Array.IndexOf
        /// gives the tab for a scope, and Order[i] gives the scope for a tab.
        /// </summary>
        static readonly LeagueScope[] Order = { LeagueScope.Public, LeagueScope.Private, LeagueScope.Official };

        readonly ICompetitionsGateway _g;
        readonly string _initialCode;
        readonly bool _openBoard;          // جاء من ترويسة الوكيل: افتح اللوحة إن كان موسم جارٍ
        LeagueScope _scope;
        KkSegmented _tabs;
        CompUi.CodeBox _code;
        VisualElement _body;
        VisualElement _banner;
        KkScroll _list;
        /// <summary>
        /// Last season board that loaded successfully. A failed league fetch clears it, but a
        /// failed season fetch leaves the previous value in place.
        /// </summary>
        SeasonBoard _board;
        /// <summary>
        /// Load generation counter. Each Load increments it and keeps its own copy, so a reply is
        /// only painted while its copy still equals this field.
        /// </summary>
        int _load;
        /// <summary>
        /// Set at the end of OnEnter, so a resume or reconnect that arrives before the first entry
        /// does not trigger a quiet reload.
        /// </summary>
        bool _entered;

        public LeaguesListScreen(ICompetitionsGateway gateway, string initialCode = null,
                                 LeagueScope scope = LeagueScope.Public, bool openBoard = false)
        {
            _g = gateway;
            _initialCode = initialCode;
            _scope = scope;
            _openBoard = openBoard;
        }

        public override void Build()
        {
            Header("leagues.title").Trailing.Add(CompUi.Pill(T("leagues.create_title"), "plus", true,
                OpenCreate, 34f, 140f, 13f));
            var names = new string[Order.Length];
            for (var i = 0; i < Order.Length; i++) names[i] = CompetitionLabels.Scope(Order[i]);
            // The initially highlighted tab comes from the constructor scope, and the callback
            // turns the tab index back into a scope.
            _tabs = new KkSegmented(names, Array.IndexOf(Order, _scope), 312f, 28f,
                i => SetScope(Order[i]), 12.5f, readingOrder: true);
            KkUi.Place(_tabs, 488f, 62f, 312f, 34f, 844f);
            Root.Add(_tabs);
            // A null initial code becomes an empty string, so the box always starts with a text
            // value.
            _code = new CompUi.CodeBox(_initialCode ?? "", "leagues.code_hint", "leagues.code_go",
                "leagues.code_missing", OpenCode);
            KkUi.Place(_code, 44f, 62f, 280f, 52f, 844f);
            Root.Add(_code);
            // جسم بعرض الشريط مكدّس: الموسم فوق قائمة الصفوف.
            _body = Kk.Box("body");
            KkUi.Place(_body, 44f, 108f, 756f, 272f, 844f);
            _body.style.flexDirection = FlexDirection.Column;
            Root.Add(_body);
            _banner = Kk.Box("season");
            // The banner keeps its natural height while the scroll list grows to fill the rest of
            // the 272-pixel body.
            _banner.style.flexShrink = 0f;
            _body.Add(_banner);
            _list = new KkScroll();
            _list.style.flexGrow = 1f;
            _body.Add(_list);
        }

        public override void OnReconnected() { if (_entered) Load(true); }

        public override void OnEnter()
        {
            EnterHeader(0f);
            KkMotion.Rise(_tabs, 0.08f, 14f, 0.34f);
            KkMotion.Rise(_code, 0.12f, 14f, 0.34f);
            // Full load with skeleton and animations. A non-empty initial code also starts a code
            // lookup, and that lookup runs alongside the list load.
            Load(false);
            if (!string.IsNullOrEmpty(_initialCode)) OpenCode(_initialCode);
            _entered = true;
        }

        // أول دخول يحمّل كاملاً؛ والعودة من الصالة تُعيد تحميل القائمة بهدوء.
        public override void OnResume() { if (_entered) Load(true); }

        void SetScope(LeagueScope scope)
        {
            // Picking the tab that is already active does not reload.
            if (scope == _scope) return;
            _scope = scope;
            Load(false);
        }

        // بعد الإنشاء يُختار التبويب الذي صار فيه الدوري.
        void ShowCreated(bool isPrivate)
        {
            // _scope is updated before Select, so if the tab control reports the change, SetScope
            // sees an equal scope and returns without loading.
            _scope = isPrivate ? LeagueScope.Private : LeagueScope.Public;
            _tabs.Select(Array.IndexOf(Order, _scope), false);
        }

        /// <summary>
        /// Paints the list for the current scope, then, for the official scope only, fetches the
        /// season board and repaints the banner. With quiet set, the skeleton, tile animations and
        /// auto-open of the board are skipped. Example: a load with token 1 is still waiting when
        /// the player switches tabs and a second load takes token 2; when the first reply arrives,
        /// 1 no longer equals _load, so it is discarded.
        /// </summary>
        async void Load(bool quiet)
        {
            var token = ++_load;
            // The scope is captured before any await, so the rows and season fetch stay tied to
            // the tab that started this load even if _scope changes meanwhile.
            var scope = _scope;
            // The banner is painted right away from whatever _board already holds, then painted
            // again after the season fetch.
            PaintBanner(scope, quiet);
            // Without a gateway, the unreachable message is shown with no create button and
            // nothing is fetched.
            if (_g == null) { Message(T("leagues.unreachable"), false); return; }
            // A quiet reload keeps the current tiles on screen until the new ones replace them.
            if (!quiet) Skeleton();
            Res<List<League>> r;
            try { r = await _g.Leagues(scope); }
            catch (Exception e) { Debug.LogWarning("[Leagues] " + e.Message); r = new Res<List<League>>("FAILED"); }
            // Stops if the screen is gone or a newer load has started during the await.
            if (!Alive || token != _load) return;
            // On failure the board is dropped and the banner hidden, so no season strip from an
            // earlier load remains.
            if (!r.Ok) { _board = null; Kk.Show(_banner, false); Message(T("leagues.unreachable"), false); return; }
            // Only official rows are reordered through OfficialShelf.Order; the other scopes keep
            // the gateway's order.
            var rows = scope == LeagueScope.Official ? OfficialShelf.Order(r.Value) : r.Value;
            if (rows.Count == 0)
                Message(T("leagues.empty_" + LeagueWire.Name(scope)), scope != LeagueScope.Official);
            else
            {
                _list.Clear();
                // One timestamp is shared by every tile, so phase and action labels are judged at
                // the same moment.
                var now = DateTime.Now; var i = 0;
                foreach (var league in rows)
                {
                    var tile = Tile(league, scope, now);
                    _list.Add(tile);
                    // Staggered entrance with delay 0.02 + 0.05 × min(i, 6): tile 0 at 0.02 s,
                    // tile 3 at 0.17 s, and tile 6 and every later tile at 0.32 s.
                    if (!quiet) KkMotion.Rise(tile, 0.02f + 0.05f * Mathf.Min(i, 6), 16f, 0.34f);
                    i++;
                }
            }
            if (scope != LeagueScope.Official) return;
            Res<SeasonBoard> s;
            // Second fetch, made only for the official scope. A failure keeps the earlier _board,
            // so the banner may still show the previous season.
            try { s = await _g.Season(null); }
            catch (Exception e) { Debug.LogWarning("[Leagues] " + e.Message); s = new Res<SeasonBoard>("FAILED"); }
            if (!Alive || token != _load) return;
            if (s.Ok) _board = s.Value;
            PaintBanner(scope, quiet);
            // وصلنا من ترويسة الوكيل مباشرةً إلى لوحة الترتيب (إن وُجد موسم فعلاً).
            if (_openBoard && _board != null && _board.Season != null && !quiet) OpenBoard();
        }

        /// <summary>
        /// Rebuilds the season strip from scratch. Running animations are stopped first, because
        /// the old row is about to be removed. Outside the official scope, or without a gateway,
        /// the strip is only hidden.
        /// </summary>
        void PaintBanner(LeagueScope scope, bool quiet)
        {
            KkMotion.StopTree(_banner);
            _banner.Clear();
            if (scope != LeagueScope.Official || _g == null) { Kk.Show(_banner, false); return; }
            Kk.Show(_banner, true);
            // With no board or no season, the row shows only the "no season" line, with no table
            // button and no rank.
            var season = _board?.Season;
            var row = KkUi.Glass(14f); row.style.height = 44f; row.style.marginBottom = 8f;
            KkUi.FigmaRow(row);
            row.style.alignItems = Align.Center;
            row.style.paddingLeft = 6f;
            row.style.paddingRight = 12f;
            if (season != null)
            {
                row.Add(CompUi.Pill(T("leagues.season_table"), "trophy", true, OpenBoard, 32f, 140f, 12f));
                row.Add(KkUi.Gap(10f));
                // A missing Me shows the unranked text; otherwise the text shows the player's rank
                // and points.
                var me = _board.Me;
                var mine = Kk.Text(me == null
                        ? T("leagues.season_unranked")
                        : T("leagues.season_mine", me.Rank, me.Points),
                    11f, KkFont.Body, KkColors.Gold300);
                row.Add(mine);
                row.Add(KkUi.Gap(10f));
            }
            // يشغل المساحة المتبقية ويُقتطع عند المنفذ الضيّق وإلا تراكب فوق الزر.
            var info = CompUi.Line(season == null
                ? T("leagues.season_none")
                : T("leagues.season_line", season.Name, CompetitionLabels.DayMonth(season.EndsAt)),
                12f, KkFont.Body, KkColors.TextPrimary, 44f, TextAnchor.MiddleRight, 7f);
            info.style.flexGrow = 1; info.style.flexShrink = 1;
            row.Add(info);
            _banner.Add(row);
            if (!quiet) KkMotion.Rise(row, 0.04f, 12f, 0.34f);
        }

        /// <summary>
        /// Refuses with a sound when no season is loaded, which is also what keeps SeasonBoardSheet
        /// from being built without a season.
        /// </summary>
        void OpenBoard()
        {
            if (_board == null || _board.Season == null)
            {
                Feedback.Play(Cue.Blocked);
                return;
            }
            Router.Open(new SeasonBoardSheet(_board));
        }

        /// <summary>هيكل عظمي مكدّس بدل الفراغ — بنفس مقاس البطاقات المحمّلة.</summary>
        void Skeleton()
        {
            _list.Clear();
            // Three placeholders whose breathing starts at offsets 0, 0.18 and 0.36 s, so they
            // pulse in turn.
            for (var i = 0; i < 3; i++)
            {
                var tile = KkUi.Glass(16f);
                tile.style.height = 64f; tile.style.marginBottom = 8f; tile.style.flexShrink = 0f;
                _list.Add(tile);
                CompUi.Breath(tile, i * 0.18f);
            }
        }

        /// <summary>
        /// Replaces everything in the list with one centred message box. When create is true, it
        /// adds a create button that runs the same action as the header pill.
        /// </summary>
        void Message(string text, bool create)
        {
            _list.Clear();
            var box = Kk.Box("empty");
            box.style.height = 200f; box.style.alignItems = Align.Center;
            box.style.justifyContent = Justify.Center;
            var label = CompUi.Message(text, 13f);
            label.style.maxWidth = 520f;
            box.Add(label);
            if (create)
            {
                var add = CompUi.Pill(T("leagues.create_title"), "plus", true, OpenCreate, 38f, 180f, 13f);
                add.style.marginTop = 12f;
                box.Add(add);
            }
            _list.Add(box);
            KkMotion.Rise(box, 0.04f, 14f, 0.34f);
        }

        /// <summary>
        /// One competition card. Building it in the order action, phase, badges, player count, then
        /// text column puts the growing text column last, so it takes whatever width remains.
        /// </summary>
        VisualElement Tile(League l, LeagueScope scope, DateTime now)
        {
            var phase = l.PhaseAt(now);
            var gate = CompetitionLabels.Eligibility(l, true);
            // A tile is blocked only when eligibility data exists and says not eligible; a null
            // eligibility counts as open. Blocked tiles get a plain fill on the action instead of
            // coral, and a danger colour on the gate line.
            var blocked = l.Eligibility != null && !l.Eligibility.Eligible;
            var tile = KkUi.Glass(16f);
            tile.style.height = 64f; tile.style.marginBottom = 8f; tile.style.flexShrink = 0f;
            KkUi.FigmaRow(tile);
            tile.style.alignItems = Align.Center;
            tile.style.paddingLeft = 12f; tile.style.paddingRight = 12f;
            var action = blocked ? Kk.Solid(KkColors.GlassFillStrong, 14f) : KkUi.Coral(14f);
            // The action pill stays between 64 and 88 pixels wide and never shrinks, whatever its
            // label length.
            action.style.minWidth = 64f; action.style.maxWidth = 88f; action.style.height = 28f;
            action.style.paddingLeft = 10f; action.style.paddingRight = 10f;
            action.style.justifyContent = Justify.Center; action.style.flexShrink = 0f;
            var actionText = Kk.Text(CompetitionLabels.Action(l, scope, now), 11f, KkFont.Body, KkColors.TextPrimary, TextAnchor.MiddleCenter);
            Kk.Fit(actionText);
            action.Add(actionText);
            tile.Add(action);
            tile.Add(KkUi.Gap(12f));
            tile.Add(CompUi.PhaseChip(phase));
            tile.Add(KkUi.Gap(8f));
            if (l.Shape.Known)
            {
                tile.Add(CompUi.Badge(CompLabels.Mode(l.Shape), KkColors.Gold300));
                tile.Add(KkUi.Gap(8f));
            }
            if (!l.IsLeague)
            {
                // Anything that is not a league gets a knockout format badge.
                tile.Add(CompUi.Badge(CompLabels.Format(TournamentFormat.Knockout), KkColors.TextPrimary));
                tile.Add(KkUi.Gap(8f));
            }
            if (l.Official || l.Visibility == LeagueVisibility.Private)
            {
                // Official takes precedence: an official private competition shows only the
                // official badge.
                tile.Add(CompUi.Badge(T(l.Official ? "leagues.badge_official" : "leagues.badge_private"),
                    KkColors.Gold300));
                tile.Add(KkUi.Gap(8f));
            }
            tile.Add(Kk.Text(T("leagues.players_of", l.Joined, l.Capacity), 11f, KkFont.Body, KkColors.TextPrimary));
            tile.Add(KkUi.Gap(12f));
            var texts = Kk.Box();
            texts.style.flexGrow = 1; texts.style.flexShrink = 1;   // يُقتطع لا يتراكب عند منفذ ضيّق
            texts.Add(CompUi.Line(l.Name, 13f, KkFont.Body, KkColors.TextPrimary, 18f, TextAnchor.MiddleRight, 7f));
            var noStakes = StoreEconomy.NoStakes;
            texts.Add(CompUi.Line(CardLine(l, noStakes), 10f, KkFont.Body, KkColors.TextSecondary,
                15f, TextAnchor.MiddleRight, 7f));
            if (gate != null) texts.Add(CompUi.Line(gate, 10f, KkFont.Body,
                blocked ? KkColors.StateDanger : KkColors.StateSuccess, 15f, TextAnchor.MiddleRight, 7f));
            tile.Add(texts);
            // Id and kind are copied into locals, so the tap handler keeps these two values rather
            // than the whole League object.
            var id = l.Id; var league = l.IsLeague;
            // Leagues open the league detail route and everything else opens the tournament detail
            // route, both given the same gateway.
            Kk.Tap(tile, () => Router.Push(league ? LeaguesRoutes.Detail(id, _g) : TournamentsRoutes.Detail(id, _g)));
            return tile;
        }

        /// <summary>السطر الثانوي للبطاقة: المنظّم أو الأعداد، ثم الجائزة والملحقات.</summary>
        public static string CardLine(League l, bool noStakes)
        {
            // Two layouts: competitions with a known shape lead with the counts, while the others
            // lead with organiser and gates. In both, noStakes replaces the prize with the
            // no-stakes wording.
            if (l.Shape.Known)
            {
                var counts = CompLabels.Counts(l.Shape);
                if (l.Official)
                    return CompetitionLabels.Organiser(l) + " · " + counts + PrizeLine.Then(PrizeLine.OfficialFor(noStakes,
                        l.PrizeEnabled, l.PrizeHostAmount > 0 ? l.PrizeHostAmount : l.PrizePotMax, l.Extras));
                if (noStakes) return counts + PrizeLine.Then(PrizeLine.NoStakes(l.Extras));
                // A disabled prize shows the no-prize text. Otherwise the shape's chosen prize is
                // used when set; failing that, the maximum pot if positive, and failing that, the
                // current pot.
                var prize = !l.PrizeEnabled
                    ? T("r22comp.no_prize")
                    : CompLabels.Prize(l.Shape.PrizeChosen ?? (l.PrizePotMax > 0 ? l.PrizePotMax : l.PrizePot));
                return counts + " · " + prize + PrizeLine.Extras(l.Extras);
            }
            var head = CompetitionLabels.Organiser(l) + " · " + CompetitionLabels.Gates(l);
            if (noStakes) return head + PrizeLine.Then(PrizeLine.NoStakes(l.Extras));
            return head + " · " + (l.Official
                ? PrizeLine.Official(l.PrizeEnabled, l.PrizeHostAmount > 0 ? l.PrizeHostAmount : l.PrizePotMax, l.Extras)
                : CompetitionLabels.Prize(l) + PrizeLine.Extras(l.Extras));
        }

        /// <summary>
        /// ShowCreated is passed as the callback, so once a competition is created the screen can
        /// switch to the tab that will list it.
        /// </summary>
        void OpenCreate() => Router.Push(LeaguesRoutes.Create(_g, ShowCreated));

        async void OpenCode(string code)
        {
            // Trimmed and upper-cased before use, so " ab12 " is looked up as "AB12".
            var clean = (code ?? "").Trim().ToUpperInvariant();
            if (_g == null || clean.Length == 0)
            {
                Feedback.Play(Cue.Blocked);
                // The shake only happens for an empty code. A missing gateway refuses with sound
                // alone.
                if (clean.Length == 0) KkMotion.Shake(_code, 6f, 3);   // رفض بالهزّ: لا مقصد فارغاً
                return;
            }
            Res<League> r;
            try { r = await _g.LeagueByCode(clean); }
            catch (Exception e) { Debug.LogWarning("[Leagues] " + e.Message); r = new Res<League>("FAILED"); }
            // Only Alive is checked here, not _load, because code lookups are not part of the list
            // load generations.
            if (!Alive) return;
            // A failed lookup shows the missing hint in the box; a successful one clears it before
            // navigating.
            if (!r.Ok) { _code.ShowMissing(true); Feedback.Play(Cue.InvalidInput); return; }
            _code.ShowMissing(false);
            Router.Push(r.Value.IsLeague ? LeaguesRoutes.Detail(r.Value.Id, _g) : TournamentsRoutes.Detail(r.Value.Id, _g));
        }
    }

    /// <summary>لوحة ترتيب الموسم: عنوان وملاحظة التأهّل، رأس أعمدة، صفوف اللاعبين مع صفّي مبرزاً،
    /// وزر إغلاق. 520×330.</summary>
    public sealed class SeasonBoardSheet : Sheet
    {
        /// <summary>
        /// Board snapshot passed in by the list screen. Build reads Season without a null check,
        /// and OpenBoard only opens this sheet when Season exists.
        /// </summary>
        readonly SeasonBoard _board;

        public SeasonBoardSheet(SeasonBoard board) => _board = board;

        protected override void Build()
        {
            // The panel is placed at a fixed offset of 162, 30 with a size of 520 × 330.
            var ox = 162f;
            var oy = 30f;
            const float pw = 520f;
            const float ph = 330f;
            Panel.Add(Kk.Shadow(ox, oy, pw, ph, 24f, 10f));
            var panel = new KkBox(KkColors.BgSurface2, KkColors.BgDeep, 24f)
                .Stroke(KkColors.GlassStroke).Highlight(KkColors.Faint(0.12f));
            Kk.Abs(panel, ox, oy, pw, ph);
            panel.pickingMode = PickingMode.Position;
            panel.style.paddingLeft = 18f;
            panel.style.paddingRight = 18f;
            panel.style.paddingTop = 14f;
            panel.style.paddingBottom = 12f;
            Panel.Add(panel);

            var s = _board.Season;
            panel.Add(CompUi.Line(Loc.Tr("leagues.season_table") + " · " + s.Name, 22f, KkFont.Body,
                KkColors.TextPrimary, 30f, TextAnchor.MiddleCenter, 12f));
            panel.Add(CompUi.Line(Loc.Tr("leagues.qualify_note", s.QualifyTop), 10f, KkFont.Body,
                KkColors.Gold300, 16f, TextAnchor.MiddleCenter, 7f));
            panel.Add(KkUi.Gap(0f, 8f));
            panel.Add(Head());
            // When Me is null, the id is null and no row is treated as the player's.
            var me = _board.Me == null ? null : _board.Me.UserId;
            var meShown = false;
            if (_board.Rows.Count == 0)
            {
                var empty = CompUi.Message(Loc.Tr("leagues.no_entries"), 12f);
                empty.style.flexGrow = 1;
                panel.Add(empty);
            }
            else
            {
                var list = new KkScroll();
                list.style.flexGrow = 1;
                panel.Add(list);
                var i = 0;
                foreach (var r in _board.Rows)
                {
                    var mine = r.UserId == me;
                    // Records whether the player's own row appeared anywhere in the list, which
                    // decides whether a separate row is added below.
                    meShown |= mine;
                    var row = Line(r, mine); list.Add(row);
                    // Entrance delay 0.12 + 0.035 × min(i, 10): row 0 at 0.12 s, and row 10 and
                    // every later row at 0.47 s.
                    KkMotion.Enter(row, 0.12f + 0.035f * Mathf.Min(i++, 10), 8f, 0.24f);
                }
            }
            // صفّي ليس بين الأوائل: يظهر منفصلاً أسفل اللائحة ولا يلغيها.
            if (_board.Me != null && !meShown)
            {
                var myRow = Line(_board.Me, true); panel.Add(myRow);
                KkMotion.Pop(myRow, 0.4f, 0.9f, 0.4f);   // صفّي: تأكيد واحد
            }
            panel.Add(KkUi.Gap(0f, 6f));
            // The button width of 484 equals the 520 panel width minus 18 pixels of padding on
            // each side.
            panel.Add(new KkButton(Loc.Tr("leagues.close"), () => Close(), ButtonStyle.Gold,
                484f, 34f, 14f, 13f));
        }

        /// <summary>رأس الجدول بنفس أعمدة الصفوف وعرضها؛ الاسم متمدّد بينها.</summary>
        static VisualElement Head()
        {
            var head = KkUi.Row(0f, Align.Center);
            // In right-to-left locales the row is reversed, so the rank column ends up at the
            // reading start.
            head.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
            head.style.height = 18f;
            head.style.flexShrink = 0;
            head.style.paddingLeft = 4f;
            head.style.paddingRight = 4f;
            // These widths (28, stretch, 56, 44, 48, then a 64 gap) must match the cells in Line,
            // or the headers drift out of line with the row values.
            Cell(head, "#", 28f, 10f, KkFont.Body, KkColors.TextSecondary);
            Cell(head, Loc.Tr("leagues.col_player"), -1f, 10f, KkFont.Body, KkColors.TextSecondary);
            Cell(head, Loc.Tr("leagues.col_leagues"), 56f, 10f, KkFont.Body, KkColors.TextSecondary);
            Cell(head, Loc.Tr("leagues.col_wins"), 44f, 10f, KkFont.Body, KkColors.TextSecondary);
            Cell(head, Loc.Tr("leagues.col_points"), 48f, 10f, KkFont.Body, KkColors.TextSecondary);
            head.Add(KkUi.Gap(64f));   // حجز عرض العلامة لمحاذاة أعمدة الرأس والصفوف
            return head;
        }

        /// <summary>صفّ الجدول: #•اسم(متمدد)•اشتراك•فوز•نقاط•علامة التأهّل؛ صفّي يُبرز بخلفية وحواف مستديرة.</summary>
        static VisualElement Line(SeasonRow r, bool mine)
        {
            // Only non-rank cells take the highlight colour; the rank is always gold.
            var color = mine ? KkColors.Gold300 : KkColors.TextPrimary;
            var row = KkUi.Row(0f, Align.Center);
            row.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
            row.style.height = 28f;
            row.style.flexShrink = 0;
            row.style.paddingLeft = 4f;
            row.style.paddingRight = 4f;
            if (mine)
            {
                row.style.backgroundColor = KkColors.GlassFillStrong;
                Kk.Radius(row, 8f);
            }
            Cell(row, r.Rank.ToString(), 28f, 12f, KkFont.Body, KkColors.Gold300);
            Cell(row, r.Name, -1f, 12f, KkFont.Body, color);
            Cell(row, r.Leagues.ToString(), 56f, 12f, KkFont.Body, color);
            Cell(row, r.Wins.ToString(), 44f, 12f, KkFont.Body, color);
            Cell(row, r.Points.ToString(), 48f, 13f, KkFont.Body, color);
            // A row that did not qualify still gets an empty 64-pixel label, so its columns stay
            // aligned with qualified rows and the header gap.
            var q = Kk.Text(r.Qualified ? Loc.Tr("leagues.qualified") : "", 10f, KkFont.Body,
                KkColors.StateSuccess, TextAnchor.MiddleCenter);
            q.style.width = 64f;
            Kk.Fit(q);
            row.Add(q);
            return row;
        }

        /// <summary>خلية: العرض -1 يملأ العمود المتمدّد، والباقي بعرض ثابت ومحاذاة يمين.</summary>
        internal static Label Cell(VisualElement row, string text, float width, float size,
            KkFont font, Color color)
        {
            var l = Kk.Text(text, size, font, color, TextAnchor.MiddleRight);
            // Height is copied from the row's style, so callers must set the row height before
            // adding cells; that gives 18 for the header and 28 for table rows.
            l.style.height = row.style.height;
            // Any width of zero or less, not just -1, makes the cell flexible.
            if (width > 0f) { l.style.width = width; l.style.flexShrink = 0; }
            else { l.style.flexGrow = 1; l.style.flexShrink = 1; }   // اللاعب: يستوعب الزيادة ويُقتطع في النهاية حصراً
            Kk.Fit(l);
            row.Add(l);
            return l;
        }
    }
}
