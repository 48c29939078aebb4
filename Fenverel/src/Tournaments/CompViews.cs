/*
 * Turns a CompetitionDetail snapshot into UI Toolkit element trees for the tournament screens. Small
 * builders (Row, Cell, Bullet, Heading, StateChip, NameCell) are shared by the larger panel
 * builders: the league table, rules list, setting rows, registration lists, start preview and
 * results. Each panel builder reads the competition once and returns a fresh tree. BracketView is
 * the one exception that keeps state: it holds the selected stage and rebuilds its stage pills and
 * body when a pill is tapped. Rows flip for right-to-left locales through Loc.IsRtl, and every
 * coin or fee line is left out whenever StoreEconomy.NoStakes is set.
 */
using System;
using System.Collections.Generic;
using Fenverel.Core.App;
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using Fenverel.LiveContent;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Tournaments
{
    /// <summary>League tables, the bracket tree and the registration lists, as VisualTrees.</summary>
    public static class CompViews
    {
        /// <summary>
        /// Forwards a localisation key and its format arguments to Loc.Tr; every visible string
        /// built in this class passes through here.
        /// </summary>
        private static string T(string key, params object[] args) { return Loc.Tr(key, args); }

        /// <summary>A row laid out in the reading direction, optionally with a fixed height.</summary>
        public static VisualElement Row(float height = 0f)
        {
            var r = Kk.Box();
            // Right-to-left locales reverse the flex direction, so callers can always add children
            // in reading order and the first child still lands at the reading start.
            r.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
            r.style.alignItems = Align.Center;
            // Rows never shrink, so they keep their height inside scroll views instead of being
            // squeezed by siblings.
            r.style.flexShrink = 0;
            // A height of zero or less leaves the row sized by its content.
            if (height > 0f) r.style.height = height;
            return r;
        }

        /// <summary>A fixed-width cell so columns line up across rows.</summary>
        public static Label Cell(VisualElement row, string text, float width, float size, KkFont font, Color color,
            TextAnchor anchor = TextAnchor.MiddleCenter, float height = 0f)
        {
            var l = Kk.Text(text, size, font, color, anchor);
            // With height 0, which is what every caller in this class passes, the label copies the
            // row's own style height. A cell in Row(26f) is therefore 26 tall, while a cell in a
            // row without a height gets an unset height.
            l.style.height = height > 0f ? height : row.style.height;
            // A positive width gives a fixed, non-shrinking column. Zero or a negative value such
            // as the -1f used for the name header turns the cell into a flexible column that takes
            // the leftover space.
            if (width > 0f) { l.style.width = width; l.style.flexShrink = 0f; }
            else { l.style.flexGrow = 1f; l.style.flexShrink = 1f; }
            Kk.Fit(l, 6.5f);
            row.Add(l);
            return l;
        }

        /// <summary>
        /// A wrapped paragraph with a bottom margin. The colour falls back to TextPrimary when none
        /// is passed.
        /// </summary>
        public static Label Para(string text, float size = 11.5f, Color? color = null, KkFont font = KkFont.Body)
        {
            var l = Kk.Text(text, size, font, color ?? KkColors.TextPrimary, TextAnchor.UpperRight, true);
            l.style.marginBottom = 5f;
            l.style.flexShrink = 0f;
            return l;
        }

        /// <summary>
        /// A coloured dot followed by wrapping text. The dot defaults to Gold500.
        /// </summary>
        public static VisualElement Bullet(string text, Color? dot = null)
        {
            var row = Row();
            // Aligning to the top keeps the dot beside the first line when the text wraps onto
            // several lines.
            row.style.alignItems = Align.FlexStart;
            row.style.marginBottom = 5f;
            var d = Kk.Solid(dot ?? KkColors.Gold500, 3f);
            d.style.width = 6f;
            d.style.height = 6f;
            // This 6-pixel drop sets the 6-pixel dot level with the first text line, which top
            // alignment alone would place too high.
            d.style.marginTop = 6f;
            d.style.flexShrink = 0f;
            row.Add(d);
            row.Add(KkUi.Gap(7f));
            var l = Kk.Text(text, 11.5f, KkFont.Body, KkColors.TextPrimary, TextAnchor.UpperRight, true);
            // The label grows and shrinks so the wrapped text fills whatever width the dot and gap
            // leave.
            l.style.flexGrow = 1f;
            l.style.flexShrink = 1f;
            row.Add(l);
            return row;
        }

        public static Label Heading(string text)
        {
            // A single-line gold section title with a fixed 20-pixel height and small vertical
            // margins.
            var l = Kk.Text(text, 12.5f, KkFont.Title, KkColors.Gold300, TextAnchor.MiddleRight);
            l.style.height = 20f;
            l.style.flexShrink = 0f;
            l.style.marginTop = 2f;
            l.style.marginBottom = 2f;
            Kk.Fit(l, 8f);
            return l;
        }

        /// <summary>The state chip used for a table, an entry and a bracket node.</summary>
        public static VisualElement StateChip(string text, Color color, float height = 20f)
        {
            // A corner radius of half the height gives rounded ends. The fill is the colour at 16%
            // alpha and the border at 60%, so the chip is tinted to match its own dot and text.
            var chip = Kk.Solid(KkColors.WithAlpha(color, 0.16f), height / 2f, KkColors.WithAlpha(color, 0.6f));
            chip.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
            chip.style.alignItems = Align.Center;
            chip.style.flexShrink = 0;
            chip.style.height = height;
            chip.style.paddingLeft = 8f;
            chip.style.paddingRight = 8f;
            var dot = Kk.Solid(color, 3f);
            dot.style.width = 6f;
            dot.style.height = 6f;
            chip.Add(dot);
            chip.Add(KkUi.Gap(5f));
            var l = Kk.Text(text, 10f, KkFont.BodyBold, color);
            chip.Add(l);
            return chip;
        }

        /// <summary>
        /// Maps a table status to the colour used by the bracket's status chips.
        /// </summary>
        public static Color StatusColor(TableStatus s)
        {
            switch (s)
            {
                case TableStatus.Playing: return KkColors.Gold300;
                case TableStatus.Done: return KkColors.StateSuccess;
                case TableStatus.Cancelled: return KkColors.StateDanger;
                case TableStatus.Waiting: return KkColors.TextSecondary;
            }
            // Any status not listed above, including values added later, falls back to StateInfo.
            return KkColors.StateInfo;
        }

        /// <summary>The small توسط کامپیوتر tag.</summary>
        public static VisualElement ComputerTag()
        {
            // A small pill on the locked-state colour with a localised label, appended after names
            // that include a computer player.
            var tag = Kk.Solid(KkColors.WithAlpha(KkColors.StateLocked, 0.2f), 7f, KkColors.WithAlpha(KkColors.StateLocked, 0.7f));
            tag.style.height = 14f;
            tag.style.paddingLeft = 5f;
            tag.style.paddingRight = 5f;
            tag.style.flexShrink = 0;
            tag.style.justifyContent = Justify.Center;
            tag.Add(Kk.Text(T("r22comp.computer"), 8.5f, KkFont.BodyBold, KkColors.StateLocked));
            return tag;
        }

        /// <summary>
        /// Builds one name label for a unit of one or more people, such as a solo player or a pair
        /// of partners.
        /// </summary>
        private static VisualElement NameCell(List<CompPerson> people, string me, float height, float size = 12f, Color? color = null)
        {
            var row = Row(height);
            row.style.flexGrow = 1f;
            row.style.flexShrink = 1f;
            // A single match is enough for either flag: the whole unit is highlighted if any
            // member is the viewer, and it is tagged if any member is a computer.
            bool mine = false, computer = false;
            foreach (var p in people)
            {
                // A null viewer id never matches, so nothing is highlighted when no one is signed
                // in.
                if (me != null && p.Is(me)) mine = true;
                if (p.IsComputer) computer = true;
            }
            string text = CompLabels.Unit(people, me);
            // An explicit colour wins over the gold viewer highlight. UnitLine relies on this to
            // grey out eliminated units, even the viewer's own.
            var l = Kk.Text(text, size, KkFont.BodyBold, color ?? (mine ? KkColors.Gold300 : KkColors.TextPrimary), TextAnchor.MiddleRight);
            l.style.height = height;
            l.style.flexShrink = 1f;
            Kk.Fit(l, 7f);
            row.Add(l);
            // The computer tag comes after the name, behind a 4-pixel gap.
            if (computer) { row.Add(KkUi.Gap(4f)); row.Add(ComputerTag()); }
            return row;
        }

        // ── The league table ─────────────────────────────────────────────

        public static VisualElement LeagueTable(CompetitionDetail c, string me, float width, bool animate = true)
        {
            // With no league data the box holds only an empty-state message.
            var table = c.League;
            var box = Kk.Box("league-table");
            box.style.flexGrow = 1f;
            box.style.flexShrink = 1f;
            box.style.width = width;

            if (table == null)
            {
                box.Add(CompUi.Message(T("r22comp.lt.empty")));
                return box;
            }
            bool team = c.Shape.Pairs;
            // At least one column is used, so the width division below never divides by zero.
            int cols = Math.Max(1, table.Columns);
            float name = team ? 150f : 104f;
            // The space left for match columns is the width minus 16 padding, the 22 rank, 24
            // group and 46 total columns, and the name width, shared across the columns and
            // clamped to 22–42. For example, width 480 solo gives 480−16−22−24−46−104 = 268; with
            // 6 columns that is 44.7, clamped to 42.
            float per = Mathf.Clamp((width - 16f - 22f - 24f - 46f - name) / cols, 22f, 42f);

            var head = Row(18f);
            Cell(head, "#", 22f, 9.5f, KkFont.BodyBold, KkColors.TextSecondary, height: 0f);
            // The name header is a flexible column (width -1f), so it takes up whatever the fixed
            // columns leave.
            Cell(head, T(team ? "r22comp.lt.col_team" : "r22comp.lt.col_player"), -1f, 9.5f, KkFont.BodyBold, KkColors.TextSecondary, TextAnchor.MiddleRight, 0f);
            Cell(head, T("r22comp.lt.col_group"), 24f, 9.5f, KkFont.BodyBold, KkColors.TextSecondary, height: 0f);
            for (int i = 0; i < cols; i++)
            {
                // Columns past table.Matches are extra columns, numbered from 1 and shown in
                // coral. With Matches = 4, index 4 is labelled extra 1 and index 5 extra 2.
                bool extra = i >= table.Matches;
                Cell(head, extra ? T("r22comp.lt.col_extra", i - table.Matches + 1) : T("r22comp.lt.col_match", i + 1),
                    per, 9.5f, KkFont.BodyBold, extra ? KkColors.Coral : KkColors.TextSecondary, height: 0f);
            }
            Cell(head, T("r22comp.lt.col_total"), 46f, 9.5f, KkFont.BodyBold, KkColors.Gold300, height: 0f);
            box.Add(head);

            var scroll = new KkScroll();
            scroll.style.flexGrow = 1f;
            scroll.style.flexShrink = 1f;
            box.Add(scroll);

            for (int r = 0; r < table.Rows.Count; r++)
            {
                var rowData = table.Rows[r];
                // The viewer's own row gets the stronger glass fill; a null viewer id never
                // matches.
                bool mine = me != null && rowData.Has(me);
                var row = Row(26f);
                row.style.borderBottomWidth = 1f;
                row.style.borderBottomColor = KkColors.GlassStroke;
                Kk.Radius(row, 7f);
                if (mine) row.style.backgroundColor = KkColors.GlassFillStrong;
                // Rows for which the table reports IsLeader get a gold rank number.
                bool lead = table.IsLeader(rowData);

                Cell(row, rowData.Rank.ToString(), 22f, 12f, KkFont.Title,
                    lead ? KkColors.Gold300 : KkColors.TextPrimary, height: 0f);
                row.Add(NameCell(rowData.Players, me, 26f, 12f));
                // A group of 0 or less shows a dash instead of a number.
                Cell(row, rowData.Group > 0 ? rowData.Group.ToString() : "—", 24f, 10.5f,
                    KkFont.BodyBold, KkColors.TextSecondary, height: 0f);
                for (int i = 0; i < cols; i++)
                {
                    // A per-match array shorter than the column count, or a null entry, renders as
                    // a dash. Scores of 3 or more are drawn in gold.
                    int? pts = i < rowData.PerMatch.Length ? rowData.PerMatch[i] : (int?)null;
                    Cell(row, pts.HasValue ? pts.Value.ToString() : "—", per, 11.5f,
                        pts.HasValue ? KkFont.Title : KkFont.BodyBold,
                        pts.HasValue ? (pts.Value >= 3 ? KkColors.Gold300 : KkColors.TextPrimary) : KkColors.TextSecondary,
                        height: 0f);
                }
                var total = Cell(row, rowData.Points.ToString(), 46f, 13.5f, KkFont.Number, KkColors.Gold300, height: 0f);
                // The total is forced left-to-right so the digits keep their order in
                // right-to-left layouts.
                total.languageDirection = LanguageDirection.LTR;
                // The count-up runs only when animating and only for positive totals. Its delay
                // steps up 0.03 s per row, capped at 8 rows: row 0 starts at 0.2 s, row 8 and
                // every later row at 0.44 s.
                if (animate && rowData.Points > 0)
                    KkMotion.CountUp(total, 0L, rowData.Points, 0.7f, v => v.ToString(), 0.2f + 0.03f * Mathf.Min(r, 8));
                scroll.Add(row);
                // The entrance animation uses the same capped stagger starting at 0.05 s, so long
                // tables do not keep getting slower.
                if (animate) KkMotion.Enter(row, 0.05f + 0.03f * Mathf.Min(r, 8), 8f, 0.24f);
            }

            // Footer legend.
            var legend = Kk.Text(CompLabels.PointsLine(table.PointsByPlace.Length > 0 ? table.PointsByPlace : c.Rules.LeaguePoints),
                10f, KkFont.Body, KkColors.TextSecondary, TextAnchor.MiddleRight, true);
            // The legend above uses the table's own PointsByPlace, falling back to
            // c.Rules.LeaguePoints when that array is empty.
            legend.style.marginTop = 4f;
            legend.style.flexShrink = 0f;
            box.Add(legend);

            // The tie warning appears when the table reports a lead tie, or when extra rounds have
            // been played and two or more leaders remain.
            if (table.LeadTie || (table.ExtraRounds > 0 && table.Leaders.Count >= 2))
            {
                var warn = Kk.Solid(KkColors.WithAlpha(KkColors.Coral, 0.16f), 10f, KkColors.WithAlpha(KkColors.Coral, 0.7f));
                warn.style.marginTop = 4f;
                warn.style.paddingLeft = 10f;
                warn.style.paddingRight = 10f;
                warn.style.paddingTop = 4f;
                warn.style.paddingBottom = 4f;
                warn.style.flexShrink = 0f;
                warn.Add(Kk.Text(T("r22comp.lt.lead_tie"), 11f, KkFont.Title, KkColors.TextPrimary));
                warn.Add(Kk.Text(T("r22comp.lt.lead_tie_how"), 9.5f, KkFont.Body, KkColors.TextSecondary, TextAnchor.MiddleCenter, true));
                box.Add(warn);
                // The warning pops in only when animating, after the rows have begun to appear.
                if (animate) KkMotion.Pop(warn, 0.3f, 0.85f);
            }
            return box;
        }

        // ── The bracket tree ─────────────────────────────────────────────

        private static VisualElement Champion(CompetitionDetail c, string me)
        {
            // A gold-bordered strip with a trophy icon and the champion's name. BracketView adds
            // it only when a champion exists.
            var strip = Kk.Solid(KkColors.GlassFillStrong, 12f, KkColors.Gold300);
            strip.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
            strip.style.alignItems = Align.Center;
            strip.style.height = 28f;
            strip.style.paddingLeft = 10f;
            strip.style.paddingRight = 10f;
            strip.style.marginBottom = 4f;
            strip.style.flexShrink = 0;
            strip.Add(KkUi.Icon("trophy", 16f));
            strip.Add(KkUi.Gap(6f));
            // If no entry matches the champion id, the people list stays empty and that empty list
            // is what gets passed to CompLabels.Unit.
            var entry = c.EntryOf(c.Bracket.Champion);
            var people = new List<CompPerson>();
            if (entry != null)
            {
                people.Add(entry.Person);
                // For pair events the partner is added only when the champion's entry names a
                // partner and that partner has an entry of their own.
                if (c.Shape.Pairs && entry.PartnerUserId != null && c.EntryOf(entry.PartnerUserId) != null)
                    people.Add(c.EntryOf(entry.PartnerUserId).Person);
            }
            var l = Kk.Text(T("r22comp.br.champion", CompLabels.Unit(people, me)), 12f, KkFont.Title, KkColors.Gold300, TextAnchor.MiddleRight);
            l.style.flexGrow = 1f;
            Kk.Fit(l, 7f);
            strip.Add(l);
            return strip;
        }

        // ── Rules and settings ───────────────────────────────────────────

        public static List<string> RuleLines(CompetitionDetail c)
        {
            // Builds the rule lines in display order: a league or knockout block first, then a
            // tail shared by both formats.
            var rules = c.Rules;
            var shape = c.Shape;
            var lines = new List<string>();
            if (c.IsLeague)
            {
                lines.Add(T("r22comp.rules.shape_league", shape.TableCount, CompLabels.TableSize(shape.TableSize, shape.Pairs), shape.Seats));
                lines.Add(MatchLength.RulesLeague(shape, c.LeagueMatches, c.RoundsPerMatch));
                // An empty league points list falls back to 3, 2, 1 here. The league table legend
                // falls back only to the rules list itself.
                lines.Add(CompLabels.PointsLine(rules.LeaguePoints.Length > 0 ? rules.LeaguePoints : new[] { 3, 2, 1 }));
                if (shape.Pairs) lines.Add(T("r22comp.rules.points_team"));
                lines.Add(T("r22comp.rules.groups_fixed"));
                lines.Add(T("r22comp.rules.tie_match"));
                lines.Add(T("r22comp.rules.tie_lead"));
            }
            else
            {
                lines.Add(T("r22comp.rules.shape_ko", CompLabels.TableSize(shape.TableSize, shape.Pairs), CompLabels.KnockoutSize(shape.Seats, shape.Pairs)));
                lines.Add(MatchLength.RulesKnockout(shape, c.RoundsPerMatch));
                lines.Add(T(shape.Pairs ? "r22comp.rules.qualify_pairs" : "r22comp.rules.qualify_solo"));
                lines.Add(T("r22comp.rules.ko_next"));
                lines.Add(T("r22comp.rules.tie_ko"));
            }
            lines.Add(T("r22comp.rules.qaid_zero"));
            // This extra rule line is added only when MatchLength.ToLimit reports true for the
            // shape.
            if (MatchLength.ToLimit(shape)) lines.Add(MatchLength.RulesBint(shape));
            // All fee and prize lines are skipped in no-stakes mode.
            if (!NoStakes)
            {
                lines.Add(c.PrizeEnabled ? T("r22comp.rules.prize_first", CompLabels.Coins(c.PrizeShown)) : T("r22comp.rules.no_prize"));
                // The prize cases line follows the first-prize line only when prizes are enabled.
                if (c.PrizeEnabled) lines.Add(T("r22comp.rules.prize_cases"));
                lines.Add(c.EntryFee > 0 ? T("r22comp.rules.fees", CompLabels.Coins(c.EntryFee)) : T("r22comp.rules.free"));
            }
            lines.Add(T("r22comp.rules.waiting"));
            // A configured minimum of 0 or less is replaced by CompOptions.MinReal for the table
            // size.
            lines.Add(T("r22comp.rules.min_real", rules.MinRealPerTable > 0 ? rules.MinRealPerTable : CompOptions.MinReal(shape.TableSize)));
            // The return window in seconds is formatted through CompLabels.Clock before being
            // placed in the text.
            lines.Add(T("r22comp.rules.computer", CompLabels.Clock(rules.ReturnWindowSeconds)));
            lines.Add(T("r22comp.rules.withdraw"));
            lines.Add(T("r22comp.rules.turn", Fenverel.LiveContent.TurnLength.Of(c.TurnSeconds)));
            // The scheduled-start wording needs both Scheduled mode and a StartAt value; otherwise
            // the start-now line is shown.
            lines.Add(c.ScheduleMode == ScheduleMode.Scheduled && c.StartAt.HasValue
                ? T("r22comp.rules.start_scheduled", CompetitionLabels.When(c.StartAt.Value))
                : T("r22comp.rules.start_now"));
            return lines;
        }

        /// <summary>
        /// A scrolling panel with a heading and one bullet per RuleLines entry.
        /// </summary>
        public static VisualElement Rules(CompetitionDetail c, float width)
        {
            var panel = new KkScroll();
            panel.style.flexGrow = 1f;
            panel.style.flexShrink = 1f;
            panel.style.width = width;
            panel.Add(Heading(T("r22comp.rules.title")));
            foreach (var line in RuleLines(c))
                panel.Add(Bullet(line));
            return panel;
        }

        /// <summary>
        /// Returns label/value pairs for the settings summary. Labels are localised through Kv;
        /// values are already formatted text when they arrive.
        /// </summary>
        public static List<KeyValuePair<string, string>> SettingRows(CompetitionDetail c, int minTitle, bool subscribersOnly)
        {
            var shape = c.Shape;
            var rows = new List<KeyValuePair<string, string>>
            {
                Kv("r22comp.set.game", CompLabels.Mode(shape)),
                Kv("r22comp.set.format", CompLabels.Format(c.Format)),
            };
            // The organiser row appears only for official competitions.
            if (c.Official) rows.Add(Kv("r1203.official.organiser", T("leagues.organiser_app")));
            if (c.IsLeague)
            {
                rows.Add(Kv("r22comp.set.tables", T("r22comp.set.tables_value", shape.TableCount, CompLabels.TableSize(shape.TableSize, shape.Pairs), shape.Seats)));
                rows.Add(Kv("r22comp.set.matches", MatchLength.SettingMatches(shape, c.LeagueMatches, c.RoundsPerMatch)));
            }
            else
            {
                rows.Add(Kv("r22comp.set.size", CompLabels.KnockoutSize(shape.Seats, shape.Pairs)));
                rows.Add(Kv("r22comp.set.faceoff", CompLabels.TableSize(shape.TableSize, shape.Pairs)));
                rows.Add(Kv(MatchLength.SettingRoundsKey(shape), MatchLength.SettingRounds(shape, c.RoundsPerMatch)));
            }
            // The partner row needs both a pair event and a chosen partner mode.
            if (shape.Pairs && shape.Partner.HasValue)
                rows.Add(Kv("r22comp.set.partners", CompLabels.Partner(shape.Partner.Value)));
            // With stakes, the fee and prize rows are always shown. Without stakes, the prize row
            // appears only when PrizeTextNoStakes returns text.
            if (!NoStakes)
            {
                rows.Add(Kv("r22comp.set.fee", CompLabels.Fee(c.EntryFee)));
                rows.Add(Kv("r22comp.set.prize", CompLabels.PrizeText(c)));
            }
            else
            {
                string prize = CompLabels.PrizeTextNoStakes(c);
                if (prize != null) rows.Add(Kv("r22comp.set.prize", prize));
            }
            rows.Add(Kv("r22comp.set.visibility", T(c.IsPublic ? "r22comp.set.public" : "r22comp.set.private")));
            // The title row shows the named minimum title when TitleGate.Gates accepts minTitle,
            // and open to all otherwise.
            rows.Add(Kv("r22comp.set.min_title", TitleGate.Gates(minTitle)
                ? T("title_gate.and_above", CompetitionLabels.TitleName(minTitle))
                : T("r22comp.open_to_all")));
            // The subscriber row appears only when the caller says the event is limited to
            // subscribers.
            if (subscribersOnly) rows.Add(Kv("r22comp.set.vip", T("r22comp.set.vip_only")));
            rows.Add(Kv("r22comp.set.start", c.ScheduleMode == ScheduleMode.Scheduled && c.StartAt.HasValue
                ? T("r22comp.set.start_scheduled", CompetitionLabels.When(c.StartAt.Value))
                : T("r22comp.set.start_now")));
            // The turn row passes the turn length from TurnLength.Of through
            // CompetitionLabels.Seconds.
            rows.Add(Kv("r22comp.set.turn", CompetitionLabels.Seconds(Fenverel.LiveContent.TurnLength.Of(c.TurnSeconds))));
            rows.Add(Kv("r22comp.set.computer", T("r22comp.set.computer_hard")));
            return rows;
        }

        /// <summary>
        /// Read on every access, so each build reflects the StoreEconomy setting in force at that
        /// moment.
        /// </summary>
        private static bool NoStakes
        {
            get { return StoreEconomy.NoStakes; }
        }

        /// <summary>
        /// Only the key is localised; the value is used exactly as passed.
        /// </summary>
        private static KeyValuePair<string, string> Kv(string key, string value)
        {
            return new KeyValuePair<string, string>(T(key), value);
        }

        // ── Registration ─────────────────────────────────────────────────

        public static VisualElement Registration(CompetitionDetail c, string me, float width, Action<string> onRow = null, string selected = null)
        {
            // A header with the counts, above the main list and the waiting list placed side by
            // side.
            var root = Kk.Box("registration");
            root.style.flexGrow = 1f;
            root.style.flexShrink = 1f;
            root.style.width = width;

            // The arguments are seats, registered, registered capped at seats, and waiting. With
            // 16 seats and 20 registered, the third value is 16.
            var head = Kk.Text(T("r22comp.reg.counts", c.Shape.Seats, c.Shape.Registered,
                Math.Min(c.Shape.Registered, c.Shape.Seats), c.Shape.Waiting), 11f, KkFont.BodyBold, KkColors.Gold300,
                TextAnchor.MiddleRight);
            head.style.height = 18f;
            head.style.flexShrink = 0;
            Kk.Fit(head, 7f);
            root.Add(head);

            var lists = Row();
            lists.style.flexGrow = 1f;
            lists.style.flexShrink = 1f;
            lists.style.alignItems = Align.Stretch;
            lists.style.justifyContent = Justify.SpaceBetween;
            // Each list takes half of the width minus an 8-pixel gap, and SpaceBetween puts that
            // gap between the two lists.
            float half = (width - 8f) / 2f;
            // Both lists share the same tap callback and selected id, so a tap in either list
            // reports a user id the same way.
            lists.Add(List(T("r22comp.reg.main_list"), c.MainList(), c, me, half, false, onRow, selected));
            lists.Add(List(T("r22comp.reg.waiting_list"), c.WaitingList(), c, me, half, true, onRow, selected));
            root.Add(lists);
            return root;
        }

        /// <summary>
        /// One titled glass column of entries. The waiting list uses the warning colour for its
        /// title and queue numbers.
        /// </summary>
        private static VisualElement List(string title, List<CompEntry> rows, CompetitionDetail c, string me, float w, bool waiting,
            Action<string> onRow, string selected)
        {
            var box = KkUi.Glass(12f);
            box.style.width = w;
            box.style.paddingLeft = 6f;
            box.style.paddingRight = 6f;
            box.style.paddingTop = 4f;
            box.style.paddingBottom = 4f;

            var head = Row(18f);
            var t = Kk.Text(title, 11f, KkFont.Title, waiting ? KkColors.StateWarning : KkColors.TextPrimary, TextAnchor.MiddleRight);
            t.style.flexGrow = 1f;
            Kk.Fit(t, 7f);
            head.Add(t);
            // The count shown is the number of rows passed in, not a shape field.
            head.Add(Kk.Text(rows.Count.ToString(), 11f, KkFont.Number, KkColors.Gold300, TextAnchor.MiddleRight));
            box.Add(head);

            // An empty list shows a message and returns before the scroll view is created.
            if (rows.Count == 0)
            {
                var empty = CompUi.Message(T(waiting ? "r22comp.reg.empty_waiting" : "r22comp.reg.empty_main"), 10.5f);
                empty.style.flexGrow = 1f;
                box.Add(empty);
                return box;
            }
            var scroll = new KkScroll();
            scroll.style.flexGrow = 1f;
            box.Add(scroll);

            foreach (var e in rows)
            {
                bool mine = me != null && e.Person.Is(me);
                var row = Row(24f);
                Kk.Radius(row, 6f);
                // A row is highlighted for the viewer and also for the caller's selected user id.
                if (mine || (selected != null && e.Person.Is(selected))) row.style.backgroundColor = KkColors.GlassFillStrong;

                // Waiting rows subtract the seat count so their numbers continue after the main
                // list: 16 seats and queue 17 shows 1. Main rows show Queue as it is, and any row
                // without a Queue shows 0.
                int queue = waiting && e.Queue.HasValue ? e.Queue.Value - c.Shape.Seats : e.Queue ?? 0;
                Cell(row, queue.ToString(), 20f, 10.5f, KkFont.Title, waiting ? KkColors.StateWarning : KkColors.TextSecondary, height: 0f);
                var names = new List<CompPerson> { e.Person };
                row.Add(NameCell(names, me, 24f, 11.5f));

                // The partner tag appears only in pair events when this entry names a partner.
                if (c.Shape.Pairs && e.PartnerUserId != null)
                {
                    var partner = c.PersonOf(e.PartnerUserId);
                    // The pairing counts as agreed only when the partner exists and the partner's
                    // entry names this person back. That shows ⇄ in the success colour; a one-way
                    // request shows →.
                    bool agreed = partner != null && c.EntryOf(e.PartnerUserId)?.PartnerUserId != null &&
                        e.Person.Is(c.EntryOf(e.PartnerUserId).PartnerUserId);
                    var tag = Kk.Text((agreed ? "⇄ " : "→ ") + CompLabels.Name(partner, me), 9.5f, KkFont.Body,
                        agreed ? KkColors.StateSuccess : KkColors.TextSecondary, TextAnchor.MiddleRight);
                    // The partner tag is capped at 42% of the column width so the name keeps room.
                    tag.style.maxWidth = w * 0.42f;
                    Kk.Fit(tag, 6.5f);
                    row.Add(tag);
                }
                if (onRow != null)
                {
                    // The user id is copied into a local so each row's closure reports its own
                    // entry.
                    string id = e.Person.UserId;
                    Kk.Tap(row, () => onRow(id));
                }
                scroll.Add(row);
            }
            return box;
        }

        // ── Start preview ────────────────────────────────────────────────

        public static VisualElement StartPreview(CompetitionDetail c, float width, Action<int?> decide, bool busy)
        {
            // With no preview data, only a message is shown.
            var preview = c.Preview;
            var content = new KkScroll();
            content.style.flexGrow = 1f;
            content.style.flexShrink = 1f;
            content.style.width = width;

            if (preview == null)
            {
                content.Add(CompUi.Message(T("r22comp.lobby.none"), 12f));
                return content;
            }

            // Headcount, then the reshaped table count.
            content.Add(Heading(T("r22comp.lobby.title")));
            var stats = Row();
            stats.style.flexWrap = Wrap.Wrap;
            stats.style.justifyContent = Justify.SpaceBetween;
            // Stat cards are sized for three per line (width minus 12, split three ways), and
            // wrapping moves the rest onto later lines.
            float cell = (width - 12f) / 3f;
            stats.Add(Stat(T("r22comp.lobby.participants"), preview.Participants.ToString(), cell));
            stats.Add(Stat(T("r22comp.lobby.tables"), T("r22comp.lobby.tables_of", preview.Tables, preview.ConfiguredTables), cell,
                preview.Reduced ? KkColors.StateWarning : (Color?)null));
            stats.Add(Stat(T("r22comp.lobby.computers"), preview.Computers.ToString(), cell));
            stats.Add(Stat(T("r22comp.lobby.real"), preview.RealPlayers.ToString(), cell));
            stats.Add(Stat(T("r22comp.lobby.waiting"), preview.Waiting.ToString(), cell));
            // The prize card is hidden in no-stakes mode, and a final prize of 0 shows the
            // no-prize text.
            if (!NoStakes)
                stats.Add(Stat(T("r22comp.lobby.prize"), preview.Prize.Final > 0 ? CompLabels.Coins(preview.Prize.Final) : T("r22comp.no_prize"), cell,
                    KkColors.Gold300));
            content.Add(stats);

            if (preview.Substitutions > 0) content.Add(Bullet(T("r22comp.lobby.subs", preview.Substitutions)));
            if (preview.AbsentKept > 0) content.Add(Bullet(T("r22comp.lobby.absent", preview.AbsentKept, CompLabels.Clock(c.Rules.ReturnWindowSeconds))));
            if (preview.CancelledTables > 0) content.Add(Bullet(T("r22comp.lobby.cancelled_tables", preview.CancelledTables), KkColors.StateDanger));
            if (!preview.CanStart)
                content.Add(Bullet(T("r22comp.lobby.cannot", c.MinPlayersToStart > 0 ? c.MinPlayersToStart : c.Rules.MinRealPerTable), KkColors.StateDanger));

            // The prize choice below can only appear when the table count was reduced.
            if (preview.Reduced)
            {
                content.Add(Bullet(T("r22comp.lobby.reduced", preview.ConfiguredTables, preview.Tables), KkColors.StateWarning));
                // The prize choice.
                if (c.PrizeEnabled && preview.Prize.Full > 0 && !NoStakes)
                {
                    // The viewer's own options are preferred; the preview's list is used only when
                    // the viewer has none.
                    var options = c.Me.PrizeOptions.Length > 0 ? c.Me.PrizeOptions : preview.Prize.Options;
                    // Only a viewer allowed to decide the prize sees the choice, and only when at
                    // least one option exists.
                    if (c.Me.CanDecidePrize && options.Length > 0)
                    {
                        content.Add(Heading(T("r22comp.lobby.prize_choice")));
                        var row = Row();
                        row.style.flexWrap = Wrap.Wrap;
                        // No chosen amount means the keep-full chip is the selected one.
                        var chosen = c.Shape.PrizeChosen;
                        row.Add(PrizeOption(T("r22comp.lobby.keep", CompLabels.Coins(preview.Prize.Full)),
                            (int?)null, !chosen.HasValue, decide, busy));
                        // Only options below the full prize get a chip. The label gives the lower
                        // amount and the difference: full 1000 with option 600 shows 600 and 400.
                        foreach (int o in options)
                            if (o < preview.Prize.Full)
                                row.Add(PrizeOption(T("r22comp.lobby.lower", CompLabels.Coins(o), CompLabels.Coins(preview.Prize.Full - o)),
                                    o, chosen == o, decide, busy));
                        content.Add(row);
                        content.Add(Para(T("r22comp.lobby.prize_note"), 10f, KkColors.TextSecondary, KkFont.Body));
                    }
                }
            }
            // The amount going back is listed whenever it is positive and stakes are on, whether
            // or not tables were reduced.
            if (preview.Prize.Back > 0 && !NoStakes)
                content.Add(Bullet(T("r22comp.lobby.back", CompLabels.Coins(preview.Prize.Back))));
            return content;
        }

        /// <summary>
        /// A fixed 44-pixel glass card with the value in large numerals over a small label.
        /// </summary>
        private static VisualElement Stat(string label, string value, float w, Color? color = null)
        {
            var card = KkUi.Glass(10f);
            card.style.width = w;
            card.style.height = 44f;
            card.style.marginBottom = 6f;
            card.style.justifyContent = Justify.Center;
            card.style.flexShrink = 0;
            var v = Kk.Text(value, 15f, KkFont.Number, color ?? KkColors.TextPrimary, TextAnchor.MiddleCenter);
            v.style.height = 20f;
            Kk.Fit(v, 8f);
            card.Add(v);
            var l = Kk.Text(label, 9.5f, KkFont.BodyBold, KkColors.TextSecondary, TextAnchor.MiddleCenter);
            l.style.height = 14f;
            Kk.Fit(l, 6.5f);
            card.Add(l);
            return card;
        }

        private static VisualElement PrizeOption(string text, int? amount, bool on, Action<int?> decide, bool busy)
        {
            // The selected chip uses the coral style, and the others use plain glass.
            var chip = on ? KkUi.Coral(15f) : Kk.Solid(KkColors.GlassFillStrong, 15f, KkColors.GlassStroke);
            chip.style.height = 30f;
            chip.style.paddingLeft = 12f;
            chip.style.paddingRight = 12f;
            chip.style.marginLeft = 3f;
            chip.style.marginRight = 3f;
            chip.style.marginBottom = 4f;
            chip.style.justifyContent = Justify.Center;
            chip.style.flexShrink = 0;
            chip.Add(Kk.Text(text, 11f, KkFont.Title, KkColors.TextPrimary));
            // The element name encodes the amount, such as prize-600, or prize-keep for the full
            // prize.
            chip.name = amount.HasValue ? "prize-" + amount.Value : "prize-keep";
            Kk.Tap(chip, () =>
            {
                // busy and on are captured when the chip is built. Tapping while busy, on the
                // current choice or without a callback only plays the tap cue, so the view must be
                // rebuilt for the new state to show.
                if (busy || on || decide == null) { Feedback.Play(Cue.UiTap); return; }
                // A null amount means keeping the full prize.
                decide(amount);
            });
            return chip;
        }

        // ── Results ──────────────────────────────────────────────────────

        public static VisualElement Results(CompetitionDetail c, string me, float width)
        {
            // A scrolling results panel. A cancelled event shows only its reason and any returned
            // amount.
            var panel = new KkScroll();
            panel.style.flexGrow = 1f;
            panel.style.flexShrink = 1f;
            panel.style.width = width;

            if (c.Cancelled)
            {
                panel.Add(Heading(T("r22comp.res.cancelled")));
                panel.Add(Para(CompLabels.CancelText(c.CancelReason)));
                if (c.PrizeReturned > 0) panel.Add(Bullet(T("r22comp.res.returned", CompLabels.Coins(c.PrizeReturned))));
                // The early return skips the placing list for cancelled events.
                return panel;
            }

            panel.Add(Heading(T("r22comp.res.title")));
            // The awarded line is hidden in no-stakes mode. The returned line below has no such
            // check.
            if (c.PrizeAwarded > 0 && !NoStakes) panel.Add(Bullet(T("r22comp.res.awarded", CompLabels.Coins(c.PrizeAwarded)), KkColors.Gold300));
            if (c.PrizeReturned > 0) panel.Add(Bullet(T("r22comp.res.returned", CompLabels.Coins(c.PrizeReturned))));
            var placed = new List<CompEntry>();
            foreach (var e in c.Entries)
                if (e.Place.HasValue || e.PrizeShare.HasValue) placed.Add(e);
            // Sorted by place ascending; entries without a place count as 999 and go to the end.
            placed.Sort((a, b) => (a.Place ?? 999).CompareTo(b.Place ?? 999));
            foreach (var e in placed)
            {
                var row = Row(24f);
                row.style.borderBottomWidth = 1f;
                row.style.borderBottomColor = KkColors.GlassStroke;
                Cell(row, e.Place.HasValue ? e.Place.Value.ToString() : "—", 22f, 12f, KkFont.Title,
                    e.Place == 1 ? KkColors.Gold300 : KkColors.TextPrimary, height: 0f);
                row.Add(NameCell(new List<CompPerson> { e.Person }, me, 24f, 12f));
                // A winnings cell appears only for a positive share in stakes mode, drawn
                // left-to-right so the plus sign and digits keep their order.
                if (e.PrizeShare.HasValue && e.PrizeShare.Value > 0 && !NoStakes)
                {
                    var won = Cell(row, "+" + CompLabels.Coins(e.PrizeShare.Value), 70f, 11.5f, KkFont.Number, KkColors.Gold300,
                        height: 0f);
                    won.languageDirection = LanguageDirection.LTR;
                }
                panel.Add(row);
            }
            return panel;
        }

        /// <summary>
        /// Holds the selected stage and rebuilds the stage pill row and the stage body together
        /// whenever that selection changes.
        /// </summary>
        public sealed class BracketView : VisualElement
        {
            private readonly CompetitionDetail _c;
            private readonly string _me;
            private readonly float _w;
            private int _stage;
            private readonly VisualElement _stages;
            private readonly KkScroll _body;

            public BracketView(CompetitionDetail c, string me, float width, int stage = 0)
            {
                _c = c;
                _me = me;
                _w = width;
                name = "bracket";
                style.flexGrow = 1f;
                style.flexShrink = 1f;
                style.width = width;
                // A stage of 0 or less asks DefaultStage which stage to open first.
                _stage = stage > 0 ? stage : DefaultStage(c, me);

                // The champion strip is added once at construction and is not redrawn by Paint.
                if (c.Bracket != null && c.Bracket.Champion != null)
                    Add(Champion(c, me));

                _stages = Row(28f);
                _stages.style.flexWrap = Wrap.Wrap;
                _stages.style.marginBottom = 4f;
                Add(_stages);

                _body = new KkScroll();
                _body.style.flexGrow = 1f;
                _body.style.flexShrink = 1f;
                Add(_body);
                // The first paint is animated.
                Paint(true);
            }

            /// <summary>
            /// Picks the opening stage in priority order: the viewer's table stage if positive, the
            /// last stage once a champion exists, the first playing table's stage, the competition
            /// stage, and finally 1.
            /// </summary>
            public static int DefaultStage(CompetitionDetail c, string me)
            {
                var mine = c.MeBase.MyTable;
                if (mine != null && mine.Stage > 0) return mine.Stage;
                if (c.Bracket != null && c.Bracket.Champion != null) return c.Bracket.LastStage;
                foreach (var t in c.Tables) if (t.Status == TableStatus.Playing) return t.Stage;
                return c.Stage > 0 ? c.Stage : 1;
            }

            private void Paint(bool animate)
            {
                // Both containers are cleared first, so repeated paints replace their content
                // instead of adding to it.
                _stages.Clear();
                var stages = new List<int>();
                if (_c.Bracket != null)
                    foreach (var s in _c.Bracket.Stages) stages.Add(s.Stage);
                // Stages come from the bracket plus any table stage not already collected, then
                // sorted ascending, so stages known only from tables still get pills.
                foreach (var t in _c.Tables) if (!stages.Contains(t.Stage)) stages.Add(t.Stage);
                stages.Sort();
                for (int i = 0; i < stages.Count; i++)
                {
                    int s = stages[i];
                    // An arrow between pills points in the reading direction.
                    if (i > 0)
                    {
                        var arrow = Kk.Text(Loc.IsRtl ? "←" : "→", 12f, KkFont.BodyBold, KkColors.TextSecondary);
                        arrow.style.width = 16f;
                        _stages.Add(arrow);
                    }
                    _stages.Add(StagePill(s, s == _stage));
                }

                // The body always shows _stage, which the pill taps update before repainting.
                _body.Clear();
                _body.Add(StageBody(_stage, animate));
            }

            private VisualElement StagePill(int stage, bool on)
            {
                // The dot is green when the stage has tables and all of them are done, gold when
                // any is playing, and grey otherwise.
                var tables = _c.StageTables(stage);
                int done = 0;
                bool live = false;
                foreach (var t in tables)
                {
                    if (t.Status == TableStatus.Done) done++;
                    if (t.Status == TableStatus.Playing) live = true;
                }
                var dotColor = tables.Count > 0 && done == tables.Count ? KkColors.StateSuccess
                    : live ? KkColors.Gold300 : KkColors.TextSecondary;

                // The selected pill gets a stronger fill and a 1.5-pixel coral border.
                var pill = Kk.Solid(on ? KkColors.GlassFillStrong : KkColors.GlassFill, 12f,
                    on ? KkColors.Coral : KkColors.GlassStroke, on ? 1.5f : 1f);
                pill.style.height = 24f;
                pill.style.paddingLeft = 10f;
                pill.style.paddingRight = 10f;
                pill.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
                pill.style.alignItems = Align.Center;
                pill.style.marginTop = 2f;
                pill.style.flexShrink = 0;
                var dot = Kk.Solid(dotColor, 3f);
                dot.style.width = 6f;
                dot.style.height = 6f;
                pill.Add(dot);
                pill.Add(KkUi.Gap(5f));
                pill.Add(Kk.Text(CompLabels.StageName(_c.Bracket, stage), 11f, KkFont.BodyBold,
                    on ? KkColors.TextPrimary : KkColors.TextSecondary, TextAnchor.MiddleRight));
                Kk.Tap(pill, () =>
                {
                    // Tapping the current stage does nothing. Any other stage repaints everything,
                    // since the pills themselves carry the selection styling.
                    if (_stage == stage) return;
                    _stage = stage;
                    Paint(true);
                });
                return pill;
            }

            private VisualElement StageBody(int stage, bool animate)
            {
                // The holder is named after its stage, for example stage-2.
                var holder = Kk.Box("stage-" + stage);
                holder.style.flexDirection = FlexDirection.Column;
                var tables = _c.StageTables(stage);
                int done = 0;
                foreach (var t in tables) if (t.Status == TableStatus.Done) done++;

                // The progress line reads as done tables out of the total for the stage.
                var head = Kk.Text(T("r22comp.br.progress", CompLabels.StageName(_c.Bracket, stage), done, tables.Count),
                    10.5f, KkFont.BodyBold, KkColors.TextSecondary, TextAnchor.MiddleRight);
                head.style.height = 16f;
                Kk.Fit(head, 7f);
                holder.Add(head);

                var grid = Kk.Box("grid");
                grid.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
                grid.style.flexWrap = Wrap.Wrap;
                grid.style.justifyContent = Justify.SpaceBetween;
                // Two columns when there is more than one table (width minus 8, halved); a single
                // table takes the full width.
                float w = tables.Count > 1 ? (_w - 8f) / 2f : _w;
                int i = 0;
                foreach (var t in tables)
                {
                    var card = FaceOff(t, w);
                    grid.Add(card);
                    // Cards enter with a 0.04 s step per card and no cap.
                    if (animate) KkMotion.Enter(card, 0.04f * i++, 8f, 0.24f);
                }
                holder.Add(grid);

                // Bye notes come from the bracket stage matching this number, and the box appears
                // only when that stage lists byes.
                var bracket = _c.Bracket != null ? _c.Bracket.Stages.Find(s => s.Stage == stage) : null;
                if (bracket != null && bracket.Byes.Count > 0)
                {
                    var bye = Kk.Solid(KkColors.WithAlpha(KkColors.StateInfo, 0.14f), 10f, KkColors.WithAlpha(KkColors.StateInfo, 0.6f));
                    bye.style.paddingLeft = 10f;
                    bye.style.paddingRight = 10f;
                    bye.style.paddingTop = 4f;
                    bye.style.paddingBottom = 4f;
                    bye.style.marginTop = 4f;
                    bye.Add(Kk.Text(T("r22comp.br.bye_title"), 11f, KkFont.Title, KkColors.StateInfo, TextAnchor.MiddleRight));
                    foreach (var b in bracket.Byes)
                        bye.Add(Kk.Text(T("r22comp.br.bye_line", CompLabels.Ordinal(b.Place), b.Table, b.Stage), 10.5f,
                            KkFont.Body, KkColors.TextPrimary, TextAnchor.MiddleRight, true));
                    holder.Add(bye);
                }

                // The legend text depends on whether the event is played in pairs.
                var legend = Kk.Text(T(_c.Shape.Pairs ? "r22comp.br.legend_pairs" : "r22comp.br.legend_solo"),
                    9.5f, KkFont.Body, KkColors.TextSecondary, TextAnchor.MiddleRight, true);
                legend.style.marginTop = 4f;
                holder.Add(legend);
                return holder;
            }

            private VisualElement FaceOff(CompTable t, float w)
            {
                // The card is the viewer's when the table holds the viewer or its id equals the
                // viewer's table id; a null viewer id never matches.
                bool mine = _me != null && (t.Holds(_me) || (_c.MeBase.MyTable != null && _c.MeBase.MyTable.Id == t.Id));
                var card = KkUi.Glass(12f, mine ? KkColors.GlassFillStrong : KkColors.GlassFill);
                if (mine) Kk.Border(card, KkColors.Gold500, 1.2f);
                card.style.width = w;
                card.style.marginBottom = 6f;
                card.style.paddingLeft = 8f;
                card.style.paddingRight = 8f;
                card.style.paddingTop = 5f;
                card.style.paddingBottom = 6f;
                card.style.flexShrink = 0;

                var head = Row(20f);
                var no = Kk.Text(T("r22comp.br.faceoff", t.TableNo), 11.5f, KkFont.Title, KkColors.TextPrimary, TextAnchor.MiddleRight);
                no.style.flexGrow = 1f;
                Kk.Fit(no, 7f);
                head.Add(no);
                head.Add(StateChip(CompLabels.TableStatus(t.Status), StatusColor(t.Status), 18f));
                card.Add(head);
                // A coral note shows how many extra rounds the table has played.
                if (t.ExtraRounds > 0)
                    card.Add(Kk.Text(T("r22comp.br.extra", t.ExtraRounds), 9.5f, KkFont.BodyBold, KkColors.Coral, TextAnchor.MiddleRight));

                var units = Units(t);
                // With no units built and slots present, the card lists only the slots and
                // returns.
                if (units.Count == 0 && t.Slots != null)
                {
                    foreach (var s in t.Slots) card.Add(SlotLine(s));
                    return card;
                }
                // Placed units sort by place; unplaced ones get int.MaxValue and fall to the end.
                units.Sort((a, b) => PlaceOf(t, a).CompareTo(PlaceOf(t, b)));
                foreach (var u in units) card.Add(UnitLine(t, u));

                // Tables that are not done and have slots also show the path line, with a bye
                // marker on each bye slot.
                if (t.Slots != null && t.Status != TableStatus.Done)
                {
                    var names = new List<string>();
                    foreach (var s in t.Slots) names.Add(CompLabels.Slot(s) + (s.Bye ? " · " + T("r22comp.br.bye_short") : ""));
                    var path = Kk.Text(T("r22comp.br.path", string.Join("، ", names)), 9f, KkFont.Body, KkColors.TextSecondary, TextAnchor.UpperRight, true);
                    path.style.marginTop = 2f;
                    card.Add(path);
                }
                return card;
            }

            /// <summary>
            /// Returns the place of the first member found with a placement, trying the entry id
            /// before the user id, or int.MaxValue when none is found.
            /// </summary>
            private static int PlaceOf(CompTable t, List<CompPerson> unit)
            {
                foreach (var p in unit)
                {
                    var pl = t.PlacementOf(p.EntryId) ?? t.PlacementOf(p.UserId);
                    if (pl != null) return pl.Place;
                }
                return int.MaxValue;
            }

            /// <summary>
            /// Solo events make one unit per player. Pair events take n as half the player count
            /// (integer division) and pair each seat with the one n seats later.
            /// </summary>
            private List<List<CompPerson>> Units(CompTable t)
            {
                var list = new List<List<CompPerson>>();
                if (!_c.Shape.Pairs)
                {
                    foreach (var p in t.Players) list.Add(new List<CompPerson> { p });
                    return list;
                }
                // Partners: seat i plays together with seat i+n.
                int n = t.Players.Count / 2;
                for (int i = 0; i < n; i++)
                    list.Add(new List<CompPerson> { t.Players[i], t.Players[i + n] });
                return list;
            }

            private VisualElement UnitLine(CompTable t, List<CompPerson> unit)
            {
                // The placement used is the first one found among the unit's members, by entry id
                // and then by user id.
                CompPlacement pl = null;
                foreach (var p in unit)
                {
                    pl = t.PlacementOf(p.EntryId) ?? t.PlacementOf(p.UserId);
                    if (pl != null) break;
                }
                // A unit counts as through if its placement says so, or if the bracket's table for
                // this stage lists any member's entry or user id among those going through.
                bool through = pl != null && pl.Through;
                var bt = _c.Bracket?.Stages.Find(s => s.Stage == t.Stage)?.Tables.Find(x => x.TableId == t.Id);
                if (!through && bt != null)
                {
                    foreach (var p in unit)
                        if (bt.Through.Contains(p.EntryId) || bt.Through.Contains(p.UserId)) through = true;
                }
                // A unit is marked eliminated only once its table is done and it is not through.
                bool eliminated = t.Status == TableStatus.Done && !through;

                var row = Row(21f);
                // Units without a placement show a dot; first place is drawn in gold.
                var place = Kk.Text(pl != null ? pl.Place.ToString() : "·", 11f, KkFont.Title,
                    pl != null && pl.Place == 1 ? KkColors.Gold300 : KkColors.TextSecondary, TextAnchor.MiddleCenter);
                place.style.width = 16f;
                row.Add(place);
                row.Add(NameCell(unit, _me, 21f, 11.5f, eliminated ? KkColors.TextSecondary : (Color?)null));
                if (pl != null)
                {
                    // The team total is shown when present, otherwise the individual total.
                    var points = Kk.Text(T("r22comp.br.qaid", pl.TeamTotal ?? pl.Total), 9.5f, KkFont.BodyBold,
                        KkColors.TextSecondary, TextAnchor.MiddleCenter);
                    points.style.width = 50f;
                    Kk.Fit(points, 6.5f);
                    row.Add(points);
                }
                // Through units get the champion chip on the final stage and the through chip on
                // earlier stages. Eliminated units get the out chip, and undecided units get no
                // chip.
                if (through)
                    row.Add(StateChip(T(_c.Bracket != null && _c.Bracket.IsFinal(t.Stage) ? "r22comp.br.champion_short" : "r22comp.br.through"),
                        KkColors.StateSuccess, 16f));
                else if (eliminated)
                    row.Add(StateChip(T("r22comp.br.out"), KkColors.TextSecondary, 16f));
                return row;
            }

            /// <summary>
            /// A slot with players shows their names; an empty slot shows the CompLabels.Slot text,
            /// plus a bye chip when it is a bye.
            /// </summary>
            private VisualElement SlotLine(CompSlot s)
            {
                var row = Row(20f);
                if (s.Players != null && s.Players.Count > 0)
                    row.Add(NameCell(s.Players, _me, 20f, 11.5f));
                else
                {
                    var l = Kk.Text(CompLabels.Slot(s), 10.5f, KkFont.Body, KkColors.TextSecondary, TextAnchor.MiddleRight);
                    l.style.flexGrow = 1f;
                    l.style.flexShrink = 1f;
                    Kk.Fit(l, 6.5f);
                    row.Add(l);
                }
                if (s.Bye) row.Add(StateChip(T("r22comp.br.bye_short"), KkColors.StateInfo, 16f));
                return row;
            }
        }
    }
}
