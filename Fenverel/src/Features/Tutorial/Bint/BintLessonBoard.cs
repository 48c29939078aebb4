/*
 * Rebuilds the whole lesson table from a lesson session on every Paint call, then routes every tap
 * on a seat, chip, button or hand card back through IBintLessonActions as a spot or a card id.
 * Paint stores the session in _s before any helper runs, and the helpers read the game, the marks
 * and the selected cards from it. Elements are added to one root in a fixed order: seats, value
 * chips, the middle or score table, controls, rings and finally the hand. Because later children
 * draw above earlier ones, the hand always sits on top.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Fenverel.Bint;
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using Fenverel.Domain;
using Fenverel.Domain.Bint;
using Fenverel.Tutorial;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UIElements;

namespace Fenverel.Features.Tutorial.Bint
{
    /// <summary>
    /// The lesson board. It reads the engine's own state, through Bint's own
    /// face painter and chip styles. Painted fresh each step, so nothing done
    /// on one step survives into the next.
    /// </summary>
    public sealed partial class BintLessonBoard
    {
        /// <summary>
        /// Prefix shared by every localisation key here, as in K + "tricks".
        /// </summary>
        private const string K = "bint_tutorial.board.";
        /// <summary>The user is always bottom seat.</summary>
        private const int Me = 0;

        /// <summary>
        /// Every element the board draws is a child of this root, which Paint empties first.
        /// </summary>
        private readonly VisualElement _root;
        /// <summary>
        /// Receives every tap: TapSpot for table spots and buttons, TapCard for hand cards.
        /// </summary>
        private readonly IBintLessonActions _a;

        /// <summary>
        /// Set at the start of each Paint; the helpers that read it only work after Paint has run
        /// once.
        /// </summary>
        private BintLessonSession _s;

        /// <summary>
        /// Draws nothing; the board stays empty until Paint is called.
        /// </summary>
        public BintLessonBoard(VisualElement root, IBintLessonActions actions)
        {
            _root = root;
            _a = actions;
        }

        /// <summary>
        /// Null when the session has no game, which is why most helpers check g before using it.
        /// </summary>
        private BintState G => _s.Game;

        public void Paint(BintLessonSession s)
        {
            _s = s;
            // Motion on the old tree is stopped before Clear drops those elements.
            KkMotion.StopTree(_root);
            _root.Clear();

            var step = s.Step;
            var g = G;
            // The score table replaces the play surface only when the step is a result step and
            // the game has a Last; otherwise even a result step gets the normal board.
            var result = step is BintResultStep && g != null && g.Last != null;
            // Once the step is done, or there is no step, the focus set is empty, so the faint
            // white hint rings show only while the step is open.
            var focus = s.StepDone || step == null ? new HashSet<BintSpot>()
                : new HashSet<BintSpot>(step.Focus);

            // scorePhase swaps the whole play surface out: there is no trick
            // left. Painting it anyway left the final trick's cards in the
            // middle of the result table.
            if (!result)
            {
                // The user's seat is added after the other three, so it draws above them.
                for (int rel = 1; rel < 4; rel++) SeatView(rel, step);
                SeatView(Me, step);
            }
            // Chips are drawn in both modes, so the values, trick count and ledger stay visible
            // over the score table.
            Chips(g);

            if (result)
            {
                var table = BintScoreTable.Build(g);
                Abs(table, BintLessonLayout.Panel);
                _root.Add(table);
                KkMotion.Pop(table, 0.05f, 0.94f, 0.4f);
            }
            else Middle(step, g);

            Controls(step, g);
            // A focus spot already marked good or bad is skipped here, so it gets only the thick
            // coloured ring and not a white one beneath it.
            foreach (var spot in focus)
                if (!s.Marks.GoodSpots.Contains(spot) && !s.Marks.BadSpots.Contains(spot))
                    Ring(spot, new Color(1, 1, 1, 0.5f), 1.5f, false);
            foreach (var spot in s.Marks.GoodSpots) Ring(spot, KkColors.Gold500, 3f, true);
            // Bad rings are added after good ones, so a spot in both sets shows the danger colour
            // on top.
            foreach (var spot in s.Marks.BadSpots) Ring(spot, KkColors.StateDanger, 3f, true);
            // The hand is added last so its cards draw above rings, banners and buttons.
            Hand(g);
        }

        private static void Abs(VisualElement e, Rect r) => e.Abs(r.x, r.y, r.width, r.height);

        /// <summary>Only move steps ask the user to act.</summary>
        private static bool Asking(BintStep step) => step is BintMoveStep;

        /// <summary>
        /// Builds a seat's badge row; Sep puts a 3px gap before every chip but the first. For
        /// example, in Play with Minus set, the row reads tricks chip, gap, minus chip.
        /// </summary>
        private static VisualElement Badges(BintState g, int seat)
        {
            var row = Kk.Box();

            void Sep(VisualElement e)
            {
                if (row.childCount > 0) row.Add(KkUi.Gap(3f));
                row.Add(e);
            }

            row.style.flexDirection = Loc.IsRtl
                ? FlexDirection.RowReverse : FlexDirection.Row;
            row.style.alignItems = Align.Center;
            // The trick count appears only in the Play and RoundOver phases.
            if (g.Phase == BintPhase.Play || g.Phase == BintPhase.RoundOver)
                Sep(BintPanelUi.Chip(Loc.Tr(K + "tricks", g.TricksWon[seat]),
                        BintPalette.Glass, KkColors.TextPrimary, 9));
            if (g.Minus[seat])
                Sep(BintPanelUi.Chip(Loc.Tr(K + "minus"), KkColors.Hex(0x51121a),
                    KkColors.CoralLight, 9, KkColors.Coral));
            // Ready shows only during the Window, and passed only during Pass once that seat's
            // PassChoice is set.
            if (g.Phase == BintPhase.Window && g.Ready[seat])
                Sep(BintPanelUi.Chip(Loc.Tr(K + "ready"), BintPalette.Deep,
                    BintPalette.AccentLight, 9));
            if (g.Phase == BintPhase.Pass && g.PassChoice[seat] != null)
                Sep(BintPanelUi.Chip(Loc.Tr(K + "passed"), BintPalette.Deep,
                    BintPalette.AccentLight, 9));
            if (g.QueenRevealer == seat)
                Sep(TutorialUi.Chip(Bc.QueenOfSpades, 10));
            if (g.TenRevealer == seat)
                Sep(TutorialUi.Chip(Bc.TenOfDiamonds, 10));
            return row;
        }

        private static VisualElement Pill(string text, float size, Color color)
        {
            // A 999 corner radius turns the box into a capsule. Its height is the text size plus 6
            // (11 gives 17), and its width is capped at 100.
            var pill = Kk.Solid(KkColors.GlassDark, 999f, KkColors.GlassStroke, 1f);
            pill.style.paddingLeft = 8f;
            pill.style.paddingRight = 8f;
            pill.style.height = size + 6f;
            pill.style.maxWidth = 100f;
            pill.style.justifyContent = Justify.Center;
            var label = Kk.Text(text, size, KkFont.MusticaSemibold, color);
            label.Fit(7f);
            pill.Add(label);
            return pill;
        }

        /// <summary>
        /// The values chip is always drawn; the trick count and ledger chips need a live game.
        /// </summary>
        private void Chips(BintState g)
        {
            // With no game, the values chip reads the Book's.
            var values = g ?? BintScenario.Book();

            var points = Chip(BintLessonLayout.Values, BintSpot.Values);
            var row = Kk.Box();

            // A dot goes before every value except the first; the number turns gold when doubled
            // is true.
            void Value(VisualElement mark, int n, bool doubled)
            {
                if (row.childCount > 0) row.Add(Dot());
                row.Add(mark);
                var number = Kk.Text(n.ToString(), 13f, KkFont.NumberBold,
                    doubled ? KkColors.Gold300 : KkColors.TextPrimary);
                number.style.marginLeft = 3f;
                number.style.marginRight = 3f;
                row.Add(number);
            }

            row.style.flexDirection = Loc.IsRtl
                ? FlexDirection.RowReverse : FlexDirection.Row;
            row.style.alignItems = Align.Center;
            row.style.justifyContent = Justify.Center;
            // The queen and ten values are gold once any seat has revealed them (revealer >= 0),
            // and hearts are gold whenever their value is above 1.
            Value(TutorialUi.Chip(Bc.QueenOfSpades, 11f), BintRules.QueenValue(values), values.QueenRevealer >= 0);
            Value(TutorialUi.Chip(Bc.TenOfDiamonds, 11f), BintRules.TenValue(values), values.TenRevealer >= 0);
            Value(KkUi.Icon("heart", 13f), BintRules.HeartValue(values), BintRules.HeartValue(values) > 1);
            points.Add(row);

            if (g == null) return;

            // Clamped so that after the final trick, with a hand size of 13 and TrickNo 13, it
            // reads 13 / 13 rather than 14 / 13.
            var trick = Math.Min(g.TrickNo + 1, g.Config.HandSize);
            Label(Chip(BintLessonLayout.TrickCount, BintSpot.TrickCount),
                Loc.Tr(K + "trick"), $"{trick} / {g.Config.HandSize}");
            // Totals[0] is the user's seat; invariant culture keeps the digits in one fixed
            // format.
            Label(Chip(BintLessonLayout.Ledger, BintSpot.Ledger),
                Loc.Tr(K + "my_ledger"), g.Totals[0].ToString(CultureInfo.InvariantCulture));
        }

        private static VisualElement Dot()
        {
            var dot = Kk.Text("·", 13f, KkFont.MusticaSemibold, KkColors.TextSecondary);
            dot.style.marginLeft = 4f;
            dot.style.marginRight = 4f;
            return dot;
        }

        /// <summary>
        /// Each corner chip is itself tappable and reports its spot; callers fill the returned chip
        /// with content.
        /// </summary>
        private VisualElement Chip(Rect r, BintSpot spot)
        {
            var chip = Kk.Solid(BintPalette.Glass, 999f,
                KkColors.WithAlpha(BintPalette.Accent, 0.45f), 1f);
            Abs(chip, r);
            chip.style.justifyContent = Justify.Center;
            chip.style.paddingLeft = 10f;
            chip.style.paddingRight = 10f;
            chip.Tap(() => _a.TapSpot(spot), cue: Cue.UiTap);
            _root.Add(chip);
            return chip;
        }

        /// <summary>The status box in the corner: word on the left, number on the right.</summary>
        private static void Label(VisualElement chip, string text, string number)
        {
            var row = Kk.Box();
            row.style.flexDirection = Loc.IsRtl
                ? FlexDirection.RowReverse : FlexDirection.Row;
            row.style.alignItems = Align.Center;
            row.style.justifyContent = Justify.Center;
            var word = Kk.Text(text, 12f, KkFont.MusticaSemibold, BintPalette.AccentLight);
            row.Add(word);
            row.Add(KkUi.Gap(6f));
            var value = Kk.Text(number, 14f, KkFont.NumberBold, KkColors.TextPrimary);
            // Forced left to right so a value like "3 / 13" keeps its order in right-to-left
            // languages.
            value.languageDirection = LanguageDirection.LTR;
            row.Add(value);
            chip.Add(row);
        }

        /// <summary>
        /// Only the first source that matches is drawn: the step's tray cards, then the step's
        /// per-seat cards, then the step's scripted trick, and last the live game by phase.
        /// </summary>
        private void Middle(BintStep step, BintState g)
        {
            // The empty slot is added first; the trick cards on it ignore picking, so taps
            // anywhere over them reach this slot.
            var slot = Kk.Box("trick");
            Abs(slot, BintLessonLayout.Spot(BintSpot.Trick));
            slot.Tap(() => _a.TapSpot(BintSpot.Trick), cue: Cue.UiTap);
            _root.Add(slot);

            if (step is { Cards: { Count: > 0 } })
            {
                Tray(step.Cards);
                return;
            }

            if (step is { SeatCards: { } seats })
            {
                for (var seat = 0; seat < seats.Count; seat++)
                {
                    var id = seats[seat];
                    // A negative id leaves that seat's place empty.
                    if (id < 0) continue;
                    // The winner ring appears only after the step is done and the quiz answer
                    // equals this seat, so the answer is not shown early.
                    var winner = _s.StepDone && step is BintQuizStep q && q.Answer() == seat;
                    // Cards pop in one after another, 0.06s apart per seat.
                    TrickCard(seat, id, winner, 0.06f * seat);
                }
                return;
            }

            if (step is { Trick: { } show })
            {
                for (var i = 0; i < show.Cards.Count; i++)
                    TrickCard(show.Seats[i], show.Cards[i], _s.StepDone && show.Seats[i] == show.Winner,
                        0.08f * i);
                // The led suit is taken from the first card of the scripted trick.
                Caption(Loc.Tr(K + "led", Loc.Tr(BintDiagnosis.SuitKey(Kc.Suit(show.Cards[0])))));
                return;
            }

            if (g == null) return;
            switch (g.Phase)
            {
                case BintPhase.Pass:
                    // The banner appears only while the user has not passed on an asking step. It
                    // names the pass direction and target seat, plus the number of cards selected
                    // out of PassCount.
                    if (g.PassChoice[0] == null && Asking(step))
                        Banner(Loc.Tr(K + "pass_title", Loc.Tr(BintDiagnosis.DirKey(g.Dir))),
                            Loc.Tr(K + "pass_sub", BintTutorialUi.SeatName(
                                BintRules.PassTarget(g.Seats, 0, g.Dir)),
                                _s.Selected.Count, g.Config.PassCount));
                    return;
                case BintPhase.Window:
                    if (!g.Ready[0] && Asking(step))
                        Banner(Loc.Tr(K + "window_title"), Loc.Tr(K + "window_sub"));
                    return;
                default:
                    // The current trick is drawn if it has cards. Otherwise the last trick is
                    // drawn with its winner ringed and a gold caption. If no trick has been won
                    // yet (LastTrickWinner < 0), nothing is drawn.
                    if (g.TrickCards.Count > 0)
                    {
                        for (var i = 0; i < g.TrickCards.Count; i++)
                            TrickCard(g.TrickSeats[i], g.TrickCards[i], false, 0f);
                        Caption(Loc.Tr(K + "led", Loc.Tr(BintDiagnosis.SuitKey(g.LedSuit.Value))));
                    }
                    else if (g.LastTrickWinner >= 0)
                    {
                        for (var i = 0; i < g.LastTrickCards.Length; i++)
                            TrickCard(g.LastTrickSeats[i], g.LastTrickCards[i],
                                g.LastTrickSeats[i] == g.LastTrickWinner, 0f);
                        Caption(Loc.Tr(K + "taken_by", BintTutorialUi.SeatName(g.LastTrickWinner)), gold: true);
                    }
                    break;
            }
        }

        /// <summary>
        /// The card is about centred on its seat slot: 46 wide and 46 * 90 / 64 ≈ 64.7 tall,
        /// shifted by -23 and -32. Every caller passes a delay of 0 or more, so it always pops in.
        /// </summary>
        private void TrickCard(int seat, int id, bool winner, float delay)
        {
            var home = BintLessonLayout.Slot(seat);
            var card = FaceWithRing(id, 46f, false, winner);
            card.At(home.x - 23f, home.y - 32f);
            card.pickingMode = PickingMode.Ignore;
            _root.Add(card);
            if (delay >= 0) KkMotion.Pop(card, delay, 0.85f, 0.3f);
        }

        private void Caption(string text, bool gold = false)
        {
            var box = Kk.Box();
            // A 240 by 22 box centred horizontally on Centre and placed 74 below it.
            box.Abs(BintLessonLayout.Centre.x - 120f, BintLessonLayout.Centre.y + 74f,
                240f, 22f);
            box.style.alignItems = Align.Center;
            box.pickingMode = PickingMode.Ignore;
            box.Add(BintPanelUi.Chip(text, BintPalette.Glass,
                gold ? KkColors.Gold300 : BintPalette.AccentLight, 11f,
                gold ? KkColors.Gold500 : KkColors.WithAlpha(BintPalette.Accent, 0.5f)));
            _root.Add(box);
        }

        private void Banner(string title, string sub)
        {
            var banner = Kk.Solid(BintPalette.Glass, 16f,
                KkColors.WithAlpha(BintPalette.Accent, 0.6f), 1f);
            // A 320 by 56 banner centred on Centre.x at a fixed top of 134; it ignores picking so
            // taps pass through.
            banner.Abs(BintLessonLayout.Centre.x - 160f, 134f, 320f, 56f);
            banner.style.alignItems = Align.Center;
            banner.style.justifyContent = Justify.Center;
            banner.pickingMode = PickingMode.Ignore;
            var heading = Kk.Text(title, 15f, KkFont.MusticaBlack, KkColors.Gold300);
            heading.style.height = 22f;
            heading.style.width = 300f;
            heading.Fit(9f);
            banner.Add(heading);
            var note = Kk.Text(sub, 11f, KkFont.MusticaRegular, KkColors.TextSecondary);
            note.style.height = 18f;
            note.style.width = 300f;
            note.Fit(7f);
            banner.Add(note);
            _root.Add(banner);
            KkMotion.Pop(banner, 0f, 0.9f, 0.3f);
        }

        private void Tray(IReadOnlyList<int> cards)
        {
            var count = cards.Count;
            // Total row width centres the cards. For example, 3 cards give 3 * 60 + 2 * 8 = 196,
            // and the 84.375 card height is centred vertically in the tray rect.
            var width = count * 60f + (count - 1) * 8f;
            var r = BintLessonLayout.Tray;
            var left = r.x + (r.width - width) / 2f;
            var top = r.y + (r.height - 60f * 90f / 64f) / 2f;
            for (var i = 0; i < count; i++)
            {
                var card = FaceWithRing(cards[i], 60f, false, false);
                card.At(left + i * (60 + 8), top);
                card.pickingMode = PickingMode.Ignore;
                _root.Add(card);
                KkMotion.Pop(card, 0.04f * i, 0.8f, 0.4f);
            }
        }

        private VisualElement FaceWithRing(int id, float width, bool selected, bool winner)
        {
            // The 64:90 card ratio sets the height. A bad mark wins over gold, and gold covers
            // good, selected or winning cards. The outline's corner radius scales as 8 per 64 of
            // width.
            var box = Kk.Box("card" + id);
            box.style.width = width;
            box.style.height = width * 90f / 64f;
            box.Add(BintPanelUi.Face(id, width));
            var good = _s.Marks.GoodCards.Contains(id);
            var ring = _s.Marks.BadCards.Contains(id) ? KkColors.StateDanger
                : good || selected || winner ? KkColors.Gold500 : (Color?)null;
            if (ring is { } color)
            {
                var outline = Kk.Solid(Color.clear, 8f * width / 64f, color, 2.5f);
                outline.Abs(0, 0, width, width * 90f / 64f);
                box.Add(outline);
            }
            return box;
        }

        private void Controls(BintStep step, BintState g)
        {
            // Buttons exist only for an open move step with a live game.
            if (g == null || step is not BintMoveStep || _s.StepDone) return;

            if (g.Phase == BintPhase.Pass && g.PassChoice[0] == null)
            {
                // The pass button is always enabled but glows (hot) only once exactly PassCount
                // cards are selected.
                var ready = _s.Selected.Count == g.Config.PassCount;
                Button(BintLessonLayout.PassButton, Loc.Tr(K + "pass_confirm"),
                    BintSpot.PassButton, ready, true);
                return;
            }

            if (g.Phase == BintPhase.Window && !g.Ready[0])
            {
                var mine = g.Hands[0];
                // Queen and ten buttons look enabled only if the user holds that card and nobody
                // has revealed it. Minus looks enabled until it is set, and ready is always hot.
                Button(BintLessonLayout.RevealQueen, Loc.Tr(K + "reveal_queen"),
                    BintSpot.RevealQueen, false,
                    mine.Contains(Bc.QueenOfSpades) && g.QueenRevealer < 0);
                Button(BintLessonLayout.RevealTen, Loc.Tr(K + "reveal_ten"),
                    BintSpot.RevealTen, false,
                    mine.Contains(Bc.TenOfDiamonds) && g.TenRevealer < 0);
                Button(BintLessonLayout.MinusButton, Loc.Tr(K + "minus_button"),
                    BintSpot.MinusButton, false, !g.Minus[0]);
                Button(BintLessonLayout.ReadyButton, Loc.Tr(K + "ready_button"),
                    BintSpot.ReadyButton, true, true);
            }
        }

        private void Button(Rect r, string label, BintSpot spot, bool hot, bool enabled)
        {
            VisualElement button = hot
                ? new KkBox(BintPalette.Teal, BintPalette.Deep, 14f, 90f, false).Stroke(
                    BintPalette.AccentLight, 1.5f)
                : Kk.Solid(KkColors.Hex(0x0b2430, 0.95f), 14f,
                    KkColors.WithAlpha(BintPalette.Accent, 0.55f), 1f);
            button.Abs(r.x, r.y, r.width, r.height);
            button.style.justifyContent = Justify.Center;
            button.style.paddingLeft = 6f;
            button.style.paddingRight = 6f;
            // enabled only dims the button to 0.55 opacity; the tap is still wired and reported.
            button.style.opacity = enabled ? 1f : 0.55f;
            var text = Kk.Text(label, 12.5f, KkFont.MusticaBold, KkColors.TextPrimary);
            text.Fit(8f);
            button.Add(text);
            button.Tap(() => _a.TapSpot(spot), cue: Cue.UiTap);
            _root.Add(button);
            // Only a button that is both hot and enabled breathes.
            if (hot && enabled) KkMotion.Breathe(button, 0.03f, 1.4f);
        }

        /// <summary>Outlines a spot: round around seats, rounded corners elsewhere.</summary>
        private void Ring(BintSpot spot, Color color, float width, bool animate)
        {
            // The outline grows the spot's rect by 5 on each side. Seat spots (Seat >= 0) get a
            // radius of half the grown width, so a square seat becomes a circle; every other spot
            // gets a radius of 14.
            var r = BintLessonLayout.Spot(spot);
            var circle = BintSpots.Seat(spot) >= 0;
            var outline = Kk.Solid(Color.clear, circle ? (r.width + 10f) / 2f : 14f, color, width);
            outline.Abs(r.x - 5f, r.y - 5f, r.width + 10, r.height + 10);
            outline.pickingMode = PickingMode.Ignore;
            if (animate) KkMotion.Pop(outline, 0f, 1.12f, 0.35f);
            _root.Add(outline);
        }

        private void Hand(BintState g)
        {
            if (g == null) return;
            // Seat 0 is the user's hand; with no cards nothing is drawn.
            var mine = g.Hands[0];
            if (mine.Count == 0) return;
            BintLessonLayout.HandSlots(mine.Count, out var slot, out var x);
            for (var i = 0; i < mine.Count; i++)
            {
                var id = mine[i];
                var selected = _s.Selected.Contains(id);
                var leftF = slot + i * x;
                // A selected card is raised 14 px, from a top of 304 to 290.
                var topF = 304f - (selected ? 14f : 0f);
                var card = FaceWithRing(id, 58f, selected, false);
                // 82 is the rounded height for a 58-wide card (58 * 90 / 64 ≈ 81.6).
                card.Abs(leftF, topF, 58, 82);
                // A revealed Q♠ or 10♦ wears the accent strip.
                if ((id == Bc.QueenOfSpades && g.QueenRevealer == Me)
                    || (id == Bc.TenOfDiamonds && g.TenRevealer == Me))
                {
                    var strip = Kk.Solid(BintPalette.Accent, 2, null, 1);
                    strip.Abs(4, 82, 50, 3);
                    card.Add(strip);
                }
                // Unlike trick and tray cards, hand cards take picking so each tap reports its
                // card id.
                card.pickingMode = PickingMode.Position;
                card.Tap(() => _a.TapCard(id), cue: Cue.UiTap);
                _root.Add(card);
            }
        }
    }
}
