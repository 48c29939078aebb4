/*
 * Builds a two-pane rules screen: a search box above a scrollable list of section tiles, and a
 * detail pane with the chosen section's title and translated body. Build creates both panes once,
 * then BuildIndex fills the list and Show fills the detail. Each keystroke in the search box
 * rebuilds the list, and tapping a tile calls Show. Mark highlights the tile for the shared
 * _section field, so Show sets that field before marking. The endings section also gets a fixed
 * scoring table built from the Endings rows.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Fenverel.Core.Audio;
using Fenverel.Core.UI;
using Fenverel.LiveContent;

namespace Fenverel.Table
{
    /// <summary>Rules screen: a searchable section index beside the section's detail, with a scoring table for the endings.</summary>
    public sealed class RulesScreen : KkScreen
    {
        /// <summary>
        /// Array order is tile order; each id forms the keys "rules.sections.&lt;id&gt;" for the
        /// label and "rules.body.&lt;id&gt;" for the text.
        /// </summary>
        static readonly string[] Sections = { "setup", "kasho", "melds", "cardValues", "descent", "lock", "takeAfter", "endings", "penalties", "sharra", "matchEnd", "pairs" };
        /// <summary>
        /// Loss and gain strings are shown as they stand; a multiplier of "value" is replaced by
        /// the rules.cards_value text, and one beginning with × is drawn gold.
        /// </summary>
        static readonly (string Ending, string Lose, string Gain, string Mult)[] Endings =
        {
            ("kan_after", "−30", "+100", "value"),
            ("kan_direct", "−30", "+100", "value"),
            ("hand", "−60", "+200", "×2"),
            ("hand_suit", "−120", "+400", "×4"),
            ("hand_zat", "−240", "+800", "×8"),
            ("shufuh", "−20", "+200", "—"),
            ("shufuh_suit", "−40", "+400", "—"),
            ("shufuh_zat", "−80", "+800", "—"),
        };

        /// <summary>
        /// Maps section id to tile and is refilled on every BuildIndex with only the tiles that
        /// pass the filter, so Mark can highlight only a visible section.
        /// </summary>
        readonly System.Collections.Generic.Dictionary<string, VisualElement> _tiles = new();
        /// <summary>
        /// Can name a section the filter has hidden; then no tile is highlighted but the detail
        /// pane keeps showing it.
        /// </summary>
        string _section;
        VisualElement _index, _content;
        string _query = "";

        /// <summary>
        /// The id is not checked against Sections; an unknown id still builds a title and body from
        /// its lookup keys.
        /// </summary>
        public RulesScreen(string section = "endings") { _section = section; }

        public override void Build()
        {
            KkBackground.Apply(Backdrop);
            // The header's back action pops only when a screen lies beneath; at the root it does
            // nothing.
            var header = new KkHeader(H.T("rules.title"), () => { if (Router.Depth > 1) Router.Pop(); });
            Root.Add(header);

            var body = H.Glass(18, H.RowFill);
            body.Abs(610, 62, 190, 316);
            body.style.flexDirection = FlexDirection.Column;
            body.style.alignItems = Align.Stretch;
            H.Pad(body, 8, 8, 8, 8);

            var search = new TextField { name = "rules-search" };
            KkTextInput.StyleInput(search);
            search.textEdition.placeholder = H.T("rules.search");
            search.style.height = 30;
            // A null value becomes an empty string, so the Trim in BuildIndex never sees null.
            search.RegisterValueChangedCallback(e => { _query = e.newValue ?? ""; BuildIndex(); });
            var sbox = H.Glass(999, KkColors.GlassFillStrong);
            H.Pad(sbox, 10, 0, 10, 0);
            sbox.style.height = 32;
            search.style.flexGrow = 1;
            sbox.Add(search);
            body.Add(sbox);
            var scroll = new ScrollView(ScrollViewMode.Vertical);
            scroll.style.flexGrow = 1;
            scroll.verticalScrollerVisibility = ScrollerVisibility.Hidden;
            _index = scroll.contentContainer;
            body.Add(scroll);
            Root.Add(body);

            var content = H.Glass(18, H.RowFill);
            content.Abs(44, 62, 556, 316);
            content.style.flexDirection = FlexDirection.Column;
            content.style.alignItems = Align.Stretch;
            H.Pad(content, 16, 12, 16, 12);
            _content = content;
            Root.Add(content);

            // The index must exist before Show so Mark finds tiles to highlight; the first Show is
            // not animated.
            BuildIndex();
            Show(_section, false);
        }

        void BuildIndex()
        {
            _index.Clear();
            _tiles.Clear();
            // Matching uses string.Contains, which is ordinal and case-sensitive; a query of only
            // spaces trims to empty and shows every section.
            var q = _query.Trim();
            var any = false;
            foreach (var s in Sections)
            {
                var label = H.T("rules.sections." + s);
                // A section stays if its label contains the query or, for every section but
                // endings, its body text does; a match found only in the endings body drops that
                // tile.
                if (q.Length > 0 && !label.Contains(q)
                    && !(s != "endings" && RuleNumbers.Tr("rules.body." + s).Contains(q))) continue;
                any = true;
                var tile = Kk.Box();
                tile.style.marginTop = 2;
                H.Pad(tile, 10, 4, 10, 5);
                Kk.Radius(tile, 10);
                // The coral layer is child 0 and the label child 1; Mark relies on this order to
                // fade the layer and recolour the label.
                var active = KkUi.Coral(10);
                Kk.Fill(active);
                tile.Add(active);
                var l = Kk.Text(label, 12, KkFont.Body, KkColors.TextSecondary, align: TextAnchor.MiddleRight);
                l.style.height = 20;
                Kk.Fit(l, 7);
                tile.Add(l);
                var secId = s;
                Kk.Tap(tile, () => Show(secId, true), Cue.UiTap);
                _index.Add(tile);
                _tiles[s] = tile;
            }
            // When the filter removes every section, a no-match message stands in for the list.
            if (!any)
            {
                var none = Kk.Text(H.T("rules.no_match"), 12, KkFont.Body, KkColors.TextSecondary, align: TextAnchor.MiddleCenter);
                none.style.marginTop = 10;
                _index.Add(none);
            }
            Mark();
        }

        /// <summary>
        /// Shows the coral layer at full opacity and the primary text colour on the tile whose key
        /// equals _section; every other tile gets a hidden layer and secondary text.
        /// </summary>
        void Mark()
        {
            foreach (var kv in _tiles)
            {
                var act = kv.Key == _section;
                kv.Value[0].style.opacity = act ? 1f : 0f;
                ((Label)kv.Value[1]).style.color = act ? KkColors.TextPrimary : KkColors.TextSecondary;
            }
        }

        /// <summary>
        /// Re-marks first, then clears and rebuilds the whole detail pane, so showing the same
        /// section twice still leaves one copy.
        /// </summary>
        void Show(string section, bool animate)
        {
            _section = section;
            Mark();
            _content.Clear();
            var title = Kk.Text(H.T("rules.sections." + section), 20, KkFont.Title, KkColors.TextPrimary, align: TextAnchor.MiddleRight);
            title.style.height = 28;
            _content.Add(title);
            _content.Add(H.Gap(0, 6));

            var scroll = new ScrollView(ScrollViewMode.Vertical);
            scroll.style.flexGrow = 1;
            scroll.verticalScrollerVisibility = ScrollerVisibility.Hidden;
            scroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            // Only endings gets the scoring table, placed above its body text with a 10-point gap.
            if (section == "endings") scroll.Add(EndingsTable());
            string body = RuleNumbers.Tr("rules.body." + section);
            var text = Kk.Text(body, 13, KkFont.Body, KkColors.TextPrimary, align: TextAnchor.UpperRight, wrap: true);
            text.style.marginTop = section == "endings" ? 10 : 0;
            scroll.Add(text);
            _content.Add(scroll);
            if (animate)
            {
                KkMotion.Enter(title, delay: 0, rise: 8, duration: 0.14f);
                KkMotion.Enter(scroll, delay: 0.03f, rise: 8, duration: 0.14f);
            }
        }

        /// <summary>
        /// Stacks an info note, a header row, one row per Endings entry with 6-point gaps, and a
        /// footnote, all aligned to the right.
        /// </summary>
        static VisualElement EndingsTable()
        {
            var box = H.Column(Align.FlexEnd);
            var note = H.Glass(12, H.RowFill);
            H.Pad(note, 12, 8, 12, 9);
            note.style.flexDirection = FlexDirection.Row;
            var noteLabel = Kk.Text(H.T("rules.endings_note"), 12, KkFont.Body, KkColors.TextSecondary, align: TextAnchor.MiddleRight, wrap: true);
            noteLabel.style.flexShrink = 1;
            note.Add(noteLabel);
            note.Add(H.Gap(8, 0));
            note.Add(KkUi.Icon("info", 16));
            box.Add(note);
            box.Add(H.Gap(0, 6));
            box.Add(Row(new[] { H.T("rules.col_descended"), H.T("rules.col_not_descended"), H.T("rules.col_finisher"), H.T("rules.col_state") }, null, false, true));
            for (var i = 0; i < Endings.Length; i++)
            {
                var e = Endings[i];
                box.Add(H.Gap(0, 6));
                // Cells run multiplier, gain, loss, ending name, under the four header columns;
                // the colour array parallels the cells, and rows 0, 2, 4 and 6 are shaded.
                box.Add(Row(
                    new[] { e.Mult == "value" ? H.T("rules.cards_value") : e.Mult, e.Gain, e.Lose, H.T("rules.endings." + e.Ending) },
                    new[] { e.Mult.StartsWith("×") ? KkColors.Gold300 : KkColors.TextSecondary, KkColors.StateDanger, KkColors.StateSuccess, KkColors.TextPrimary },
                    i % 2 == 0, false));
            }
            box.Add(H.Gap(0, 6));
            box.Add(Kk.Text(H.T("rules.endings_foot"), 10, KkFont.Title, KkColors.TextSecondary, align: TextAnchor.MiddleRight));
            return box;
        }

        /// <summary>
        /// Expects exactly four cells; colors may be null, and a header row ignores it and uses
        /// secondary text at size 10.
        /// </summary>
        static VisualElement Row(string[] cells, Color[] colors, bool shaded, bool head)
        {
            var row = H.Row(Align.Center);
            if (shaded) row.style.backgroundColor = KkColors.Faint(0.06f);
            Kk.Radius(row, 8);
            H.Pad(row, 8, head ? 2 : 3, 8, head ? 4 : 3);
            // Widths follow cell order: 186 for the multiplier, 86 each for the two scores, 150
            // for the name.
            var widths = new[] { 186f, 86f, 86f, 150f };
            for (var i = 0; i < 4; i++)
            {
                // Data rows use the size 14 heading font for the three value cells and the size 12
                // body font for the name cell.
                var l = Kk.Text(cells[i], head ? 10 : i == 3 ? 12 : 14, !head && i == 3 ? KkFont.Body : KkFont.Title,
                    head || colors == null ? KkColors.TextSecondary : colors[i], align: TextAnchor.MiddleRight);
                H.Direction(l, cells[i]);
                l.style.unityTextAlign = TextAnchor.MiddleRight;
                l.style.width = widths[i];
                Kk.Fit(l, 7);
                row.Add(l);
            }
            return row;
        }

        /// <summary>
        /// Always reports the press as handled, so at the root it is consumed with no sound and no
        /// pop.
        /// </summary>
        public override bool OnBack()
        {
            if (Router.Depth > 1) { Feedback.Play(Cue.UiBack); Router.Pop(); }
            return true;
        }
    }
}
