/*
 * Builds a scrolling rules reference for Bint from a set of options, showing the table's actual
 * settings wherever a rule can be switched off or changed. The constructor fixes the options,
 * whether the screen came from a live table, and which seat count's pass cycle to show. Build then
 * stacks blocks into one content container in call order: the table's changes (only from a table),
 * an unnumbered overview, then numbered sections. Every section and paragraph goes through the
 * shared builders at the bottom (Section, Text, Say, Line, Flow, Outcome). OnEnter animates
 * whatever Build placed first, so Build must run before it.
 */
using Fenverel.App;
using Fenverel.Core.UI;
using Fenverel.Table;
using Fenverel.Domain;
using Fenverel.Domain.Bint;
using Fenverel.Features.Tutorial.Bint;
using Fenverel.LiveContent;
using Fenverel.Shell;
using UnityEngine;
using UnityEngine.UIElements;
using Loc = Fenverel.Core.Loc;

namespace Fenverel.Bint
{
    /// <summary>The rules, said complete.</summary>
    /// <remarks>
    /// Pushed twice: from the intro's "Rules" page (everything declared, with a Learn button)
    /// and from a live table (topped with <see cref="TableRules"/>, exactly the rules that table
    /// changes). Toggled sections say so instead of withholding the section.
    /// </remarks>
    internal sealed class BintRulesScreen : ShellScreen
    {
        /// <summary>Width of the scrolling body.</summary>
        private const float BodyW = 756f;
        /// <summary>
        /// Prefix for every key read through Tr, so Tr("s1.p1") looks up "bint.panels.rules.s1.p1";
        /// Line and the overview title take full keys and skip this prefix.
        /// </summary>
        private const string K = "bint.panels.rules.";

        /// <summary>
        /// Every rule branch on the screen reads from this object; the constructor always sets it,
        /// so the section builders never see null.
        /// </summary>
        private readonly BintOptions _o;
        /// <summary>From a live table the header gets no Learn button: we are already in it, and
        /// "learn" would teach the code while the player is losing a hand.</summary>
        private readonly bool _table;
        /// <summary>4 or 5 when pushed from a table: the passing section then shows only that seat
        /// count's cycle. 0 shows both.</summary>
        private readonly int _seats;
        /// <summary>
        /// The scroll view's content container, set in Build; the blocks go here and OnEnter
        /// animates its first children, so both need Build to have run.
        /// </summary>
        private VisualElement _content;
        /// <summary>
        /// Running section number, incremented only by Section, so the table block and the overview
        /// take no number and the first numbered section is the deck.
        /// </summary>
        private int _count;
        private const string O = "bintlook.rules.";

        /// <summary>
        /// Passing options marks the screen as opened from a table; with no options it falls back
        /// to default BintOptions and shows the intro form.
        /// </summary>
        public BintRulesScreen(BintOptions options = null, int seats = 0)
        {
            // Only the presence of options decides table mode; the seat count plays no part, so a
            // table caller that passes seats without options still gets the Learn button.
            _table   = options != null;
            // The screen reads from the result of Clone rather than the caller's object, and a
            // null argument falls through to a fresh default set.
            _o       = options?.Clone() ?? new BintOptions();
            // Any seat count other than 4 or 5 becomes 0, meaning show both cycles; for example
            // seats 6 or 3 both give 0.
            _seats   = seats == 4 || seats == 5 ? seats : 0;
        }

        /// <summary>This screen's own copy — title, sections, table summary — read from the rules text under "screen.".</summary>
        private static string RT(string key, params object[] args)
            => BintRulesText.T("screen." + key, args);

        /// <summary>
        /// Both branches pass the same Limit; only the wording key changes with EndOnReach, for
        /// example "end_reach" with the limit when the game ends on reaching it.
        /// </summary>
        private string EndText()
            => _o.EndOnReach
                ? RT("end_reach", _o.Limit)
                : RT("end_pass", _o.Limit);

        /// <summary>
        /// True only for reach-ending with a limit of exactly 151; any other limit, or pass-ending
        /// at 151, falls back to EndText in the overview and the ending section.
        /// </summary>
        private bool BookEnd => _o.EndOnReach && _o.Limit == 151;

        /// <summary>
        /// Call order is the on-screen order and also sets the section numbers, because Section
        /// adds each block to _content and increments _count as it is created; moving a call
        /// renumbers every section after it.
        /// </summary>
        public override void Build()
        {
            var header = Header("bint.panels.rules.title");
            if (!_table) header.Trailing.Add(LearnButton());

            CardSprites.Load(FenverelApp.Instance.Assets); // before the first card face

            // Built once and shown each visit.
            var scroll = new ScrollView(ScrollViewMode.Vertical);
            // The body sits below the header with a fixed 756 by 330 area; the content scrolls
            // inside it with both scrollbars hidden.
            scroll.Abs(44f, 60f, BodyW, 330f);
            scroll.verticalScrollerVisibility   = ScrollerVisibility.Hidden;
            scroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            // Later builders add to this container, not to the ScrollView itself, so its children
            // are exactly the blocks in build order.
            _content = scroll.contentContainer;
            _content.style.alignItems = Align.Stretch;
            _content.style.paddingBottom = 28f;
            Root.Add(scroll);

            if (_table) TableRules(); // leads, above the overview: "what applies here" before "how Bint works"

            // Time is called before Computer here, so the clocks section is numbered 13 and the
            // computer section 14, whatever the method comments above them say.
            Overview();        // what the player sees on the table
            Cards();           // what is in the game
            Players();
            Dealer();
            Passing();
            Window();
            Declaration();
            Minus();
            Play();
            Scoring();
            Collection();
            Ending();
            Fasl();
            Time();            // the clocks the game runs on
            Computer();
            RoomRules();
        }

        /// <summary>"Learn" opens the tutorial from the rules.</summary>
        private static VisualElement LearnButton()
        {
            // Builds a rounded chip with a cards icon, a gap and the localised label; it appears
            // only when the screen was opened without options.
            var b = Kk.Solid(BintPalette.Deep, 999f, BintPalette.Accent, 1.2f);
            b.style.height = 32f;
            b.style.paddingLeft = 12f;
            b.style.paddingRight = 12f;
            // In right-to-left languages the row is reversed, so the icon stays at the reading
            // start of the label.
            b.style.flexDirection = Loc.Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
            b.style.alignItems = Align.Center;
            b.Add(KkUi.Icon("cards", 16f));
            b.Add(KkUi.Gap(6f, 0f));
            b.Add(Kk.Text(Loc.Loc.Tr("bint_tutorial.rules_entry"), 12f, KkFont.Title, BintPalette.AccentLight, TextAnchor.MiddleCenter));
            // Tapping hands control to the tutorial route; nothing on this screen changes.
            Kk.Tap(b, BintTutorialRoutes.Open);
            return b;
        }

        /// <summary>
        /// Plays the header entry first, then animates only the first five blocks in _content;
        /// blocks further down appear without the rise.
        /// </summary>
        public override void OnEnter()
        {
            EnterHeader();
            // The first five children settle in with a staggered rise.
            int i = 0;
            // From a table the five are the table block, the overview and sections 1 to 3; from
            // the intro they are the overview and sections 1 to 4.
            foreach (var child in _content.Children())
            {
                if (i >= 5) break;

                // Each block starts 0.07 s after the one before, from 0.08 s: the fifth (i = 4)
                // starts at 0.08 + 0.28 = 0.36 s.
                KkMotion.Rise(child, 0.08f + 0.07f * i);
                i++;
            }
        }

        /// <summary>The whole game in one passage — what a player sees, what a hand is worth, and
        /// where the game ends — before the numbered sections.</summary>
        private void Overview()
        {
            // Built by hand rather than through Section, so it takes no number and leaves _count
            // untouched; the accent border sets it apart from the numbered sections.
            var sec = Kk.Solid(BintPalette.Glass, 16f, KkColors.WithAlpha(BintPalette.Accent, 0.70f), 1.5f);
            sec.style.flexShrink = 0;
            sec.style.marginBottom = 8f;
            sec.style.alignItems = Align.Stretch;
            sec.Pad(14f, 10f, 14f, 12f);

            var head = BintPanelUi.RowRead(Align.Center);
            head.style.height = 28f;
            var bullet = Kk.Solid(BintPalette.Deep, 12f, BintPalette.Accent);
            bullet.style.width = 24f;                  // same presentation as the other sections' number
            bullet.style.height = 24f;
            bullet.style.flexShrink = 0;
            bullet.style.alignItems = Align.Center;
            bullet.style.justifyContent = Justify.Center;
            bullet.Add(H.Text("♠", 14f, KkFont.Number, Color.white));
            head.Add(bullet);
            head.Add(H.Gap(10f, 0f));
            var title = Kk.Text(Loc.Loc.Tr("bintlook.rules.overview_title"), 17f, KkFont.Title,
                BintPalette.AccentLight, TextAnchor.MiddleRight);
            title.style.height = 26f;
            title.Fit();
            head.Add(title);
            sec.Add(head);
            sec.Add(H.Gap(0f, 4f));

            // These lines use full keys under "bintlook.rules." through Line, not the
            // "bint.panels.rules." prefix that Text applies.
            Line(sec, "bintlook.rules.overview_players");
            Line(sec, "bintlook.rules.overview_goal");
            Line(sec, "bintlook.rules.overview_values");

            // Real card faces for the values the lines name.
            var ex = BintPanelUi.RowRead(Align.Center);
            ex.style.marginTop = 4f;
            ex.style.marginBottom = 4f;
            // Three card faces, each followed by a chip whose localised text gives that card's
            // value, laid out in reading order by RowRead.
            ex.Add(H.CardFace(Bc.QueenOfSpades, 30f));
            ex.Add(H.Gap(6f, 0f));
            ex.Add(BintPanelUi.Chip(Loc.Loc.Tr("bintlook.rules.overview_q"),
                KkColors.WithAlpha(BintPalette.Accent, 0.22f), BintPalette.AccentLight, 12f, BintPalette.Accent));
            ex.Add(H.Gap(16f, 0f));
            ex.Add(H.CardFace(Bc.TenOfDiamonds, 30f));
            ex.Add(H.Gap(6f, 0f));
            ex.Add(BintPanelUi.Chip(Loc.Loc.Tr("bintlook.rules.overview_t"),
                KkColors.WithAlpha(BintPalette.Accent, 0.22f), BintPalette.AccentLight, 12f, BintPalette.Accent));
            ex.Add(H.Gap(16f, 0f));
            ex.Add(H.CardFace(Kc.Make(Suit.Heart, 7, 0), 30f));
            ex.Add(H.Gap(6f, 0f));
            ex.Add(BintPanelUi.Chip(Loc.Loc.Tr("bintlook.rules.overview_h"),
                KkColors.WithAlpha(BintPalette.Accent, 0.22f), BintPalette.AccentLight, 12f, BintPalette.Accent));
            sec.Add(ex);

            // Shows the fixed end line only for the exact BookEnd case; otherwise EndText speaks
            // the table's own limit and end mode.
            if (BookEnd)
            {
                // The book's own end has its fixed line; any other end is said with its limit.
                Line(sec, "bintlook.rules.overview_end");
            }
            else
            {
                Say(sec, EndText());
            }
            // Closes the overview on every path, after whichever end line was chosen.
            Line(sec, "bintlook.rules.overview_not_fenverel");
            _content.Add(sec);
        }

        /// <summary>One short bulleted line from a full localisation key.</summary>
        private static void Line(VisualElement body, string fullKey)
        {
            // Same bullet row as Say but takes a full localisation key; the row aligns to the top
            // so the bullet sits by the first line of a long paragraph.
            var row = BintPanelUi.RowRead(Align.FlexStart);
            row.style.marginTop = 3f;
            var bullet = Kk.Solid(BintPalette.Accent, 3f);
            bullet.style.width = 5f;
            bullet.style.height = 5f;
            bullet.style.flexShrink = 0;
            bullet.style.marginTop = 7f;                         // against the first text line, not the row's middle
            row.Add(bullet);
            row.Add(H.Gap(9f, 0f));
            // Zero basis with grow and shrink of 1 makes the text take the row's remaining width
            // after the 5-pixel bullet and 9-pixel gap.
            var text = Paragraph(Loc.Loc.Tr(fullKey), 13f, KkColors.TextPrimary);
            text.style.flexGrow = 1f;
            text.style.flexShrink = 1f;
            text.style.flexBasis = 0f;
            row.Add(text);
            body.Add(row);
        }

        // 1) The deck.
        /// <summary>The deck — thirteen ranks high to low as tiles, then the four suits as icons
        /// with their names.</summary>
        private void Cards()
        {
            // Section adds the block to _content and returns its body; the paragraphs and rows
            // below fill that body.
            var body = Section("s1");
            Text(body, "s1.p1");
            Text(body, "s1.rank");

            var rank = Flow();
            // Thirteen ranks from high to low; the loop colours index 0 (the ace) gold and the
            // other twelve plain.
            string[] ranks = { "A", "K", "Q", "J", "10", "9", "8", "7", "6", "5", "4", "3", "2" };
            for (int i = 0; i < ranks.Length; i++)
            {
                // The ace in gold, the rest plain.
                var t = BintPanelUi.Chip(ranks[i],
                    i == 0 ? KkColors.Gold500 : KkColors.GlassFillStrong,
                    i == 0 ? KkColors.TextInverse : KkColors.TextPrimary, 12f);
                t.style.marginRight = 5f;
                t.style.marginBottom = 4f;
                rank.Add(t);
            }
            body.Add(rank);

            Text(body, "s1.suits");
            var suits = Flow();
            // Parallel arrays: the loop runs over icons' length and reads keys at the same index,
            // so both must keep the same length and order.
            string[] icons = { "spade", "heart", "diamond", "club" };
            string[] keys  = { "spade", "heart", "diamond", "club" };
            for (int i = 0; i < icons.Length; i++)
            {
                var row = BintPanelUi.RowRead(Align.Center);
                row.style.marginRight = 16f;
                row.Add(KkUi.Icon(icons[i], 18f));
                row.Add(H.Gap(6f, 0f));
                row.Add(H.Text(Tr("suit." + keys[i]), 13f, KkFont.Title, KkColors.TextPrimary));
                suits.Add(row);
            }
            body.Add(suits);
        }

        // 2) Players.
        /// <summary>Four or five players; the five-player variant shows the cards it removes.</summary>
        private void Players()
        {
            // Both player counts are shown side by side whatever _seats is; only the passing
            // section narrows to one count.
            var body = Section("s2");

            var cols = BintPanelUi.RowRead(Align.Stretch);
            cols.style.flexShrink = 1;
            cols.Add(Variant("s2.four", "s2.four_body", null));
            cols.Add(H.Gap(10f, 0f));
            // Only the five-player card receives cards to show; the four-player card passes null
            // and so gets no card row.
            cols.Add(Variant("s2.five", "s2.five_body",
                new[] { Kc.Make(Suit.Diamond, 2, 0), Kc.Make(Suit.Club, 2, 0) }));
            body.Add(cols);

            body.Add(H.Gap(0f, 6f));
            Text(body, "s2.p1");
            Text(body, "s2.p2");
            Say(body, RT("s2_across"));
        }

        private VisualElement Variant(string titleKey, string bodyKey, int[] removed)
        {
            // A column card with grow 1 and basis 0, so the two variants in a row split the width
            // equally regardless of text length.
            var card = Kk.Solid(KkColors.GlassFill, 12f, KkColors.GlassStroke);
            card.style.flexGrow = 1;
            card.style.flexBasis = 0;
            card.style.alignItems = Loc.Loc.IsRtl ? Align.FlexEnd : Align.FlexStart;
            card.Pad(12f, 8f, 12f, 9f);
            card.Add(Kk.Text(Tr(titleKey), 15f, KkFont.Number, KkColors.Gold300, TextAnchor.MiddleRight));
            card.Add(Paragraph(Tr(bodyKey), 12f, KkColors.TextPrimary));

            if (removed != null)
            {
                // The removed cards, shown dimmed.
                var ex = BintPanelUi.RowRead(Align.Center);
                ex.style.marginTop = 6f;
                // Each removed card is drawn at 55% opacity, with a 6-pixel gap after it.
                foreach (var id in removed)
                {
                    var c = H.CardFace(id, 28f);
                    c.style.opacity = 0.55f;
                    c.style.marginRight = 6f;
                    ex.Add(c);
                }
                card.Add(ex);
            }
            return card;
        }

        // 3) The dealer.
        private void Dealer()
        {
            var body = Section("s3");
            Text(body, "s3.p1");
            Text(body, "s3.p2");
            Text(body, "s3.p3");
        }

        // 4) The pass.
        /// <summary>Whether and how many cards pass, then the pass cycle for each seat count
        /// shown, then the clockwise and fasl notes.</summary>
        private void Passing()
        {
            // When passing is off the section holds only the off line and returns, so counts,
            // cycles and fasl notes are never shown.
            var body = Section("s4");
            if (!_o.Passing)
            {
                Say(body, RT("pass_off"));
                return;
            }

            // A PassCount of 0 keeps the book paragraph; any other value is spoken with its
            // number, for example 2 gives "pass_count" with 2.
            if (_o.PassCount == 0) Text(body, "s4.p1");
            else Say(body, RT("pass_count", _o.PassCount));

            // The cycles: both seat counts from the intro, only the table's own from a live table.
            bool clockwise = _o.Cycle == PassCycle.Standard;
            // _seats of 0 shows both cycles; 4 skips the five-seat one and 5 skips the four-seat
            // one. The clockwise cycle keeps its book label, and any other cycle uses the screen's
            // own label.
            if (_seats != 5) body.Add(Cycle(clockwise ? Tr("s4.cycle4") : RT("cycle4"), Steps(4)));
            if (_seats != 4) body.Add(Cycle(clockwise ? Tr("s4.cycle5") : RT("cycle5"), Steps(5)));

            Text(body, "s4.p2");
            if (clockwise) Text(body, "s4.p3");

            // The fasl note is either the book paragraph or the screen line saying fasl hands do
            // not pass.
            if (_o.FaslPassing) Text(body, "s4.p4");
            else Say(body, RT("fasl_no_pass"));
        }

        /// <summary>The pass direction of each hand in one cycle at <paramref name="seats"/> seats.</summary>
        private PassDir[] Steps(int seats)
        {
            // Hands per cycle: clockwise gives 4 at four seats and 3 at five; counter-clockwise
            // gives 3 and 2; any other cycle gives a single hand.
            int n = seats == 4 ? 4 : 3; // clockwise
            if (_o.Cycle == PassCycle.NoHold) n = seats == 4 ? 3 : 2;
            else if (_o.Cycle != PassCycle.Standard) n = 1;

            var steps = new PassDir[n];
            // Hands are numbered from 1, so entry hand-1 holds BintRules.Direction for that hand;
            // five seats counter-clockwise yields two entries, for hands 1 and 2.
            for (int hand = 1; hand <= n; hand++)
                steps[hand - 1] = BintRules.Direction(seats, hand, _o.Cycle);
            return steps;
        }

        /// <summary>One cycle with its numbers: each hand with its pass direction, in reading order.</summary>
        private VisualElement Cycle(string label, PassDir[] steps)
        {
            // The label sits above a row of chips, aligned to the reading start in both
            // directions.
            var block = H.Column(Loc.Loc.IsRtl ? Align.FlexEnd : Align.FlexStart);
            block.style.marginTop = 4f;
            block.style.marginBottom = 4f;
            block.Add(Kk.Text(label, 12f, KkFont.Body, KkColors.TextSecondary, TextAnchor.MiddleRight));

            var row = BintPanelUi.RowRead(Align.Center);
            row.style.marginTop = 3f;
            // Each chip reads the 1-based hand number and the localised direction; Keep is drawn
            // in the secondary colour so hands that pass stand out.
            for (int i = 0; i < steps.Length; i++)
            {
                // Every chip is followed by an arrow, except the last, which gets ↻ to show the
                // cycle starting again.
                var chip = BintPanelUi.Chip((i + 1) + " · " + BintPanelUi.T(BintPanelUi.DirKey(steps[i])),
                    KkColors.GlassFillStrong,
                    steps[i] == PassDir.None ? KkColors.TextSecondary : KkColors.TextPrimary, 12f, KkColors.GlassStroke);
                row.Add(chip);
                row.Add(H.Gap(6f, 0f));
                // An arrow between hands, RTL-mirrored, and a return mark after the last.
                row.Add(H.Text(i == steps.Length - 1 ? "↻" : Loc.Loc.IsRtl ? "‹" : "›",
                    14f, KkFont.Title, KkColors.Gold300));
                row.Add(H.Gap(6f, 0f));
            }
            block.Add(row);
            return block;
        }

        // 5) The bint window.
        private void Window()
        {
            var body = Section("s5");
            Text(body, "s5.p1");
            Text(body, "s5.p2");
        }

        // 6) The bint declaration.
        /// <summary>The declaration, the pair in the picture, and the per-state values as one
        /// table; closes with the hearts rule.</summary>
        private void Declaration()
        {
            var body = Section("s6");
            // With doubling off the section says so and returns before the card pair, the values
            // table and the hearts paragraphs.
            if (!_o.Doubling)
            {
                Say(body, RT("double_off"));
                return;
            }
            Text(body, "s6.p1");

            // The pair, shown.
            var pair = BintPanelUi.RowRead(Align.Center);
            pair.style.marginTop = 2f;
            pair.style.marginBottom = 4f;
            pair.Add(H.CardFace(Bc.QueenOfSpades, 30f));
            pair.Add(H.Gap(10f, 0f));
            pair.Add(H.CardFace(Bc.TenOfDiamonds, 30f));
            body.Add(pair);

            // A header row and five state rows; see ValuesTable for how each value is chosen.
            body.Add(ValuesTable());

            body.Add(H.Gap(0f, 6f));
            Text(body, "s6.p2");
            Text(body, "s6.p3");
            // The hearts paragraph here follows the same option as the last table row, so the text
            // and the 2-or-1 cell agree.
            if (_o.DoubleHearts) Text(body, "s6.p4");
            else Say(body, RT("hearts_fixed"));
        }

        private VisualElement ValuesTable()
        {
            var tab = H.Column(Align.Stretch);
            // Header row: the head flag gives it the smaller, gold, display-font style and the
            // gold-tinted background.
            tab.Add(ValuesRow(Tr("s6.col_state"), Tr("s6.col_q"), Tr("s6.col_t"), Tr("s6.col_h"), true, false));

            // Each state's value for the queen, the ten and the hearts; the hearts column of the
            // last row doubles only with double hearts.
            string[,] rows =
            {
                { "s6.r_none", "13", "10", "1" },
                { "s6.r_q",    "26", "10", "1" },
                { "s6.r_t",    "13", "20", "1" },
                { "s6.r_both", "26", "20", "1" },
                { "s6.r_same", "26", "20", _o.DoubleHearts ? "2" : "1" },
            };
            // Rows 0, 2 and 4 are shaded (i % 2 == 0), so shading alternates starting with the
            // first body row.
            for (int i = 0; i < rows.GetLength(0); i++)
                tab.Add(ValuesRow(Tr(rows[i, 0]), rows[i, 1], rows[i, 2], rows[i, 3], false, shaded: i % 2 == 0));
            return tab;
        }

        private static VisualElement ValuesRow(string state, string q, string t, string h, bool head, bool shaded)
        {
            var row = BintPanelUi.RowRead(Align.Center);
            // Body rows a little taller than the head.
            row.style.height = head ? 24f : 28f;
            row.Pad(10f, 0, 10f, 0);
            row.Radius(8f);
            // Header gets a gold tint, shaded body rows a faint fill, and the rest a fully
            // transparent colour.
            row.style.backgroundColor = head
                ? KkColors.WithAlpha(KkColors.Gold500, 0.22f)
                : shaded ? KkColors.Faint(0.06f) : new Color(0f, 0f, 0f, 0f); // alternate rows

            // State takes the remaining width; the three number columns keep theirs.
            var stateLabel = Kk.Text(state, head ? 11 : 12,
                head ? KkFont.Title : KkFont.Body,
                head ? KkColors.Gold300 : KkColors.TextPrimary, TextAnchor.MiddleRight);
            // Grow and shrink let the state label take whatever width the three fixed 84-pixel
            // cells leave, and Fit keeps it on one line.
            stateLabel.style.flexGrow = 1;
            stateLabel.style.flexShrink = 1;
            stateLabel.style.height = 24f;
            stateLabel.Fit(7f);
            row.Add(stateLabel);

            // Header and body differ only in ink, size and font; the per-cell checks below then
            // swap in gold for particular values.
            var ink = head ? KkColors.Gold300 : KkColors.TextPrimary;
            var digits = head ? 11f : 14f;
            var mono = head ? KkFont.Title : KkFont.Number;
            // Gold only on a doubled value.
            row.Add(BintPanelUi.Cell(q, 84f, digits, mono,
                !head && q == "26" ? KkColors.Gold300 : ink));
            row.Add(BintPanelUi.Cell(t, 84f, digits, mono,
                !head && t == "20" ? KkColors.Gold300 : ink));
            row.Add(BintPanelUi.Cell(h, 84f, digits, mono,
                !head && h == "2" ? KkColors.Gold300 : ink));
            return row;
        }

        // 7) The minus action — both outcomes.
        private void Minus()
        {
            // With the minus rule off, only its off line is shown and the section returns.
            var body = Section("s7");
            if (!_o.Minus)
            {
                Say(body, RT("minus_off"));
                return;
            }
            Text(body, "s7.p1");
            Text(body, "s7.p2");
            // The success chip prefixes the reward with a minus sign: a reward of 13 shows "−13".
            Outcome(body, Tr("s7.ok"), "−" + _o.MinusReward, KkColors.StateSuccess);
            // A penalty of 10 keeps the book wording; any other penalty is spoken with its number,
            // for example 15 passes 15 to "minus_fail_value".
            Outcome(body, Tr("s7.fail"), _o.MinusPenalty == 10 ? Tr("s7.fail_value") : RT("minus_fail_value", _o.MinusPenalty), KkColors.StateDanger);
            Text(body, "s7.p3");
        }

        // 8) The play.
        private void Play()
        {
            var body = Section("s8");
            Text(body, "s8.p1");
            Text(body, "s8.p2");
            Text(body, "s8.p3");
        }

        // 9) Scoring.
        /// <summary>Five numbered scoring lines, each with its body as this table sets it.</summary>
        private void Scoring()
        {
            // Five items follow the intro, each a coral number badge beside a title and its body;
            // the closing paragraph follows them.
            var body = Section("s9");
            Text(body, "s9.intro");
            // The item number i picks both the title key "s9.i{i}" and the body through
            // ScoringBody, so the two must stay in step.
            for (int i = 1; i <= 5; i++)
            {
                var item = BintPanelUi.RowRead(Align.FlexStart);
                item.style.marginTop = 4f;
                var num = Kk.Solid(KkColors.Coral, 10f);
                num.style.width = 20f;
                num.style.height = 20f;
                num.style.flexShrink = 0;
                num.style.alignItems = Align.Center;
                num.style.justifyContent = Justify.Center;
                // The badge shows the item's own number i, separate from the section count in
                // _count.
                num.Add(H.Text(i.ToString(), 11f, KkFont.Number, Color.white));
                item.Add(num);
                item.Add(H.Gap(10f, 0f));
                var lines = Kk.Box();
                lines.style.flexGrow = 1;
                lines.style.flexShrink = 1;
                lines.style.flexBasis = 0;
                lines.style.alignItems = Loc.Loc.IsRtl ? Align.FlexEnd : Align.FlexStart;
                lines.Add(Kk.Text(Tr("s9.i" + i), 13f, KkFont.Title, KkColors.TextPrimary, TextAnchor.MiddleRight));
                lines.Add(Paragraph(ScoringBody(i), 12f, KkColors.TextSecondary));
                item.Add(lines);
                body.Add(item);
            }
            body.Add(H.Gap(0f, 4f));
            Text(body, "s9.p");
        }

        /// <summary>The reading for a scoring line as this table sets it: the book's wording when
        /// the values are the defaults, the table's numbers otherwise, and its off line when the
        /// rule is off.</summary>
        private string ScoringBody(int i)
        {
            // A fresh default set is the baseline: a value equal to its default keeps the book
            // wording, and any other value gets the numbered line.
            var d = new BintOptions();
            switch (i)
            {
                // Collection off gives its off line; a changed point count is passed twice, once
                // per place the wording uses it.
                case 1:
                    if (!_o.FullCollection) return RT("s9_collection_off");
                    return _o.CollectionPoints == d.CollectionPoints
                        ? Tr("s9.i1_body")
                        : RT("s9_collection", _o.CollectionPoints, _o.CollectionPoints);
                case 2:
                    // The book wording is kept only when both the reward and the penalty match
                    // their defaults; if either differs, both numbers are given.
                    if (!_o.Minus) return RT("s9_minus_off");
                    return _o.MinusReward == d.MinusReward && _o.MinusPenalty == d.MinusPenalty
                        ? Tr("s9.i2_body")
                        : RT("s9_minus", _o.MinusReward, _o.MinusPenalty);
                case 3:
                    // A no-trick bonus of 0 counts as off; otherwise the bonus is compared with
                    // its default like the others.
                    if (_o.NoTrickBonus == 0) return RT("s9_no_trick_off");

                    return _o.NoTrickBonus == d.NoTrickBonus
                        ? Tr("s9.i3_body")
                        : RT("s9_no_trick", _o.NoTrickBonus);
                // Items 4 and 5 have no option behind them and always use their book body.
                default:
                    return Tr("s9.i" + i + "_body");
            }
        }

        // 10) Collection.
        private void Collection()
        {
            // Collection off shows its off line and returns before the example row.
            var body = Section("s10");
            if (!_o.FullCollection)
            {
                Say(body, RT("collection_off"));
                return;
            }
            // The same n appears as the collector's "−n" and the others' "+n" below, so the
            // example always uses the table's value.
            int n = _o.CollectionPoints;
            // The event as a line: the pair, the hearts, and what each side gets.
            var ex = BintPanelUi.RowRead(Align.Center);
            ex.style.marginBottom = 4f;
            ex.Add(H.CardFace(Bc.QueenOfSpades, 30f));
            ex.Add(H.Gap(8f, 0f));
            ex.Add(H.CardFace(Bc.TenOfDiamonds, 30f));
            ex.Add(H.Gap(10f, 0f));
            ex.Add(KkUi.Icon("heart", 22f));
            ex.Add(H.Gap(4f, 0f));
            ex.Add(H.Text("× 13", 16f, KkFont.Number, KkColors.TextPrimary));
            ex.Add(H.Gap(16f, 0f));
            // For example, n = 26 gives a gold "−26" chip for the collector and a red "+26" chip
            // for the others.
            ex.Add(BintPanelUi.Chip("−" + n, KkColors.Gold500, KkColors.TextInverse, 13f));
            ex.Add(H.Gap(6f, 0f));
            ex.Add(BintPanelUi.Chip("+" + n + " " + Tr("s10.others"),
                KkColors.WithAlpha(KkColors.StateDanger, 0.25f), KkColors.StateDanger, 12f, KkColors.StateDanger));
            body.Add(ex);

            // Only n = 26 keeps the book paragraph; any other count is spoken with its number,
            // passed twice.
            if (n == 26) Text(body, "s10.p1");
            else Say(body, RT("collection", n, n));
            Text(body, "s10.p2");
        }

        // 11) Ending — the book's end gets its own line, any other end is said with its limit.
        private void Ending()
        {
            var body = Section("s11");
            // The book end keeps its own paragraph; otherwise EndText gives the table's limit and
            // end mode, the same choice the overview makes.
            if (BookEnd) Text(body, "s11.p1");
            else Say(body, EndText());
            Text(body, "s11.p2");
            Text(body, "s11.p3");
        }

        // 12) Fasl.
        /// <summary>The path, then what it scores, then what it does not change.</summary>
        private void Fasl()
        {
            var body = Section("s12");
            Text(body, "s12.p1");
            // With FaslScoresAll set, the screen line replaces the book paragraph; the path and
            // the closing note are shown either way.
            if (_o.FaslScoresAll) Say(body, RT("fasl_all"));
            else Text(body, "s12.p2");
            Text(body, "s12.p3");
        }

        // 13) The computer.
        private void Computer()
        {
            // Fixed paragraphs with no option behind them; Build calls this after Time, so it
            // takes the fourteenth number.
            var body = Section("s13");
            Text(body, "s13.p1");
            Text(body, "s13.p2");
            Text(body, "s13.p3");
        }

        /// <summary>The rules this particular table runs — leading the document on a live table,
        /// so the seat reads what applies before the general reference. One chip per change from
        /// <see cref="BintRulesText.Changes"/>, or the book line when there are none.</summary>
        private void TableRules()
        {
            // Changes returns the wording for each rule this table sets differently; only its
            // count and items are used here.
            var changes = BintRulesText.Changes(_o);
            var body = Kk.Solid(KkColors.WithAlpha(KkColors.Gold500, 0.12f), 16f,
                KkColors.WithAlpha(KkColors.Gold500, 0.8f), 1.5f);
            // The name labels the table block in the UI tree; it is built like the overview,
            // unnumbered, with gold tones.
            body.name = "bint-table-rules";
            body.style.flexShrink = 0;
            body.style.marginBottom = 8f; // the overview's own gap below
            body.style.alignItems = Align.Stretch;
            body.Pad(14f, 10f, 14f, 12f);

            var head = Kk.Text(RT("table_title"), 17f, KkFont.Title, KkColors.Gold300, TextAnchor.MiddleRight);
            head.style.height = 26f;
            head.Fit();
            body.Add(head);

            // An empty list shows the book line alone; otherwise an intro line is followed by one
            // chip per change, wrapping across lines.
            if (changes.Count == 0)
                Say(body, RT("table_book"));
            else
            {
                Say(body, RT("table_body"));
                var flow = Flow();
                // Chips keep equal left and right margins, so spacing stays the same when Flow
                // reverses direction for right-to-left text.
                foreach (var c in changes)
                {
                    var chip = BintPanelUi.Chip(c, KkColors.WithAlpha(KkColors.Gold500, 0.20f),
                        KkColors.Gold300, 12f, KkColors.Gold500);
                    chip.style.marginRight = 6f;
                    chip.style.marginLeft = 6f;
                    chip.style.marginBottom = 5f;
                    flow.Add(chip);
                }
                body.Add(flow);
            }
            _content.Add(body);
        }

        // 14) The clocks the game runs on.
        /// <summary>Numbers from the live settings, so a changed constant reports itself.</summary>
        private void Time()
        {
            // Passing a title means key is null and unused; Section reads "{key}.title" only when
            // no title is given.
            var body = Section(null, RT("s14_title"));
            // Pass and window seconds come from this table's options, while the turn length is
            // read from TurnLength.Seconds.
            Say(body, RT("s14_clocks", _o.PassSeconds, _o.WindowSeconds, TurnLength.Seconds));
            Say(body, RT("s14_expiry"));
            Say(body, RT("s14_away"));
            Say(body, RT("s14_rooms"));
        }

        // 15) Rooms.
        private void RoomRules()
        {
            // Like the clocks section, its title and paragraphs all come from the screen's own
            // "screen." keys, not the "s15" key set.
            var body = Section(null, RT("s15_title"));
            Say(body, RT("s15_p1"));
            Say(body, RT("s15_p2"));
            Say(body, RT("s15_p3"));
        }

        // ---- section builders ----

        private static string Tr(string key) => Loc.Loc.Tr(K + key);

        /// <summary>A numbered section titled <c>{key}.title</c>, or by <paramref name="title"/>
        /// when given; the number counts every section built so far.</summary>
        private VisualElement Section(string key, string title = null)
        {
            // Every numbered section shares this glass card; the block is added to _content before
            // it is returned, so its position is set when Section is called, not when the body is
            // filled.
            var body = Kk.Solid(KkColors.GlassFill, 16f, KkColors.GlassStroke);
            body.style.flexShrink = 0;
            body.style.marginBottom = 8f;
            body.style.alignItems = Align.Stretch;
            body.Pad(14f, 10f, 14f, 12f);

            var head = BintPanelUi.RowRead(Align.Center);
            head.style.height = 28f;
            // The increment comes before the badge text, so the first section shows 1; the table
            // block and the overview never call Section and so take no number.
            _count++;
            var num = Kk.Solid(BintPalette.Deep, 12f, BintPalette.Accent);
            num.style.width = 24f;
            num.style.height = 24f;
            num.style.flexShrink = 0;
            num.style.alignItems = Align.Center;
            num.style.justifyContent = Justify.Center;
            num.Add(H.Text(_count.ToString(), 12f, KkFont.Number, Color.white));
            head.Add(num);
            head.Add(H.Gap(10f, 0f));
            // An explicit title wins; otherwise the heading key is built from key, for example
            // "s4" reads "bint.panels.rules.s4.title".
            var text = Kk.Text(title ?? Tr(key + ".title"), 17f, KkFont.Title, KkColors.TextPrimary, TextAnchor.MiddleRight);
            // The heading fits rather than wrapping.
            text.style.flexShrink = 1;
            text.style.height = 26f;
            text.Fit();
            head.Add(text);
            body.Add(head);
            body.Add(H.Gap(0f, 4f));

            _content.Add(body);
            return body;
        }

        /// <summary>
        /// Text applies the K prefix through Tr and then goes through Say, so prefixed paragraphs
        /// and pre-worded RT lines look the same.
        /// </summary>
        private static void Text(VisualElement body, string key) => Say(body, Tr(key));

        /// <summary>One paragraph with a bullet — the style the sections share.</summary>
        private static void Say(VisualElement body, string text)
        {
            // Same layout as Line, but it takes finished text, so it can show lines already filled
            // in with a table's numbers.
            var row = BintPanelUi.RowRead(Align.FlexStart);
            row.style.marginTop = 3f;
            var bullet = Kk.Solid(BintPalette.Accent, 3f);
            bullet.style.width = 5f;
            bullet.style.height = 5f;
            bullet.style.flexShrink = 0;
            bullet.style.marginTop = 7f;                         // against the first text line, not the row's middle
            row.Add(bullet);
            row.Add(H.Gap(9f, 0f));
            var t = Paragraph(text, 13f, KkColors.TextPrimary);
            // Grow and shrink together, so the paragraph takes the row's remaining width.
            t.style.flexGrow = 1;
            t.style.flexShrink = 1;
            t.style.flexBasis = 0;
            row.Add(t);
            body.Add(row);
        }

        /// <summary>
        /// Shared paragraph label in body font, anchored to the upper right; shrink lets it narrow
        /// inside its row.
        /// </summary>
        private static Label Paragraph(string text, float size, Color color)
        {
            var t = Kk.Text(text, size, KkFont.Body, color, TextAnchor.UpperRight, true);
            t.style.flexShrink = 1;
            return t;
        }

        /// <summary>
        /// A wrapping row for chips; in right-to-left languages it runs row-reverse, so the first
        /// chip sits at the right.
        /// </summary>
        private static VisualElement Flow()
        {
            var box = Kk.Box();
            box.style.flexDirection = Loc.Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
            box.style.flexWrap = Wrap.Wrap;
            box.style.marginTop = 3f;
            box.style.marginBottom = 3f;
            return box;
        }

        /// <summary>
        /// One outcome line: the value as a chip, then what happened. Same row look as
        /// <see cref="Say"/>, with the value made visible.
        /// </summary>
        private static void Outcome(VisualElement body, string label, string value, Color color)
        {
            // Rows centre vertically, unlike Say's top-aligned rows, so the chip sits level with
            // the one-line label; the chip's fill, text and border all come from the given colour.
            var row = BintPanelUi.RowRead(Align.Center);
            row.style.marginTop = 4f;
            var chip = BintPanelUi.Chip(value, KkColors.WithAlpha(color, 0.22f), color, 12f, color);
            row.Add(chip);
            row.Add(H.Gap(10f, 0f));
            var t = Kk.Text(label, 13f, KkFont.Body, KkColors.TextPrimary, TextAnchor.MiddleRight);
            t.style.flexShrink = 1;
            row.Add(t);
            body.Add(row);
        }
    }
}
