/*
 * Rebuilds the lesson table from a LessonSession on every Paint call. It stops running motion,
 * clears the root, then redraws seats, piles, status chips, melds or a card tray, the score
 * ledger, the action buttons, the focus and mark rings, and the learner's hand. The board only
 * reads the session's step, marks, selection and hand order, and sends every tap or gesture to the
 * ILessonActions it was built with. MeldsView records each meld's rectangle in _meldRects so that
 * a later drag release can be hit-tested against it. Each hand card carries a HandDrag
 * manipulator, which calls back into TapHand for a tap or Drop for a release after a drag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fenverel.Core.Audio;
using Fenverel.Core.UI;
using Fenverel.Domain;
using Fenverel.Shell.Data;
using Fenverel.Table;
using UnityEngine;
using UnityEngine.UIElements;
using Loc = Fenverel.Core.Loc.Loc;

namespace Fenverel.Tutorial
{
    /// The felted table, laid out once in a fixed design area
    /// (LessonLayout) so every step looks the same on every phone.
    public sealed class LessonBoard
    {
        /// <summary>
        /// Longest gap in seconds, as measured by Time.realtimeSinceStartup, between two taps on
        /// the same hand card for the second tap to count as a double tap.
        /// </summary>
        const float DoubleTap = 0.32f;

        readonly VisualElement _root;
        readonly ILessonActions _a;
        LessonSession _s;
        /// <summary>
        /// Each meld paired with the rectangle it was drawn in, refilled whenever MeldsView runs;
        /// Drop uses these rectangles to decide whether a released card lands on a meld.
        /// </summary>
        readonly List<(Meld, Rect)> _meldRects = new();
        /// <summary>
        /// -1 means no first tap is waiting; TapHand resets it to -1 after a double tap so that a
        /// third tap starts a new pair.
        /// </summary>
        int _lastTapId = -1;
        /// <summary>
        /// Starts at -10 seconds so that the very first tap can never fall inside the DoubleTap
        /// window.
        /// </summary>
        float _lastTapAt = -10f;

        public LessonBoard(VisualElement root, ILessonActions actions)
        {
            _root = root;
            _a = actions;
        }

        /// <summary>
        /// The game of the session last passed to Paint; it can be null, and every drawing path
        /// checks for that before using it.
        /// </summary>
        FenverelState G => _s.Game;

        public void Paint(LessonSession s)
        {
            _s = s;
            // Motion on the old elements is stopped before they are removed, so every Paint starts
            // from an empty root with nothing still animating.
            KkMotion.StopTree(_root);
            _root.Clear();

            var step = s.Step;
            var game = G;
            var cards = Tray(step);
            var showLedger = LedgerShown(step) && game != null;
            // Spots the step focuses on get a faint ring only while the step is unfinished; once
            // it is done, or when there is no step, the set is empty and no faint rings are drawn.
            var pending = s.StepDone || step == null
                ? new HashSet<TableSpot>()
                : step.Focus;

            if (game != null)
            {
                // Seats 1–3 are added first and seat 0, the learner, last, so the learner's seat
                // is drawn above the others where they overlap.
                for (var seat = 1; seat < 4; seat++) SeatView(game, seat);
                SeatView(game, 0);

                // The piles are left out whenever a card tray or the ledger is on screen, so only
                // one of the three fills the middle of the table.
                if (cards.Count == 0 && !showLedger)
                {
                    StockView(game);
                    DiscardView(game);
                }
                // Both chips show seat 0's figures: the descent bar that applies to the learner
                // and the learner's running total.
                Chip(LessonLayout.Bar, TableSpot.DescentBar,
                    Loc.Tr("tutorial.lesson.bar", game.DescentBarFor(0)));
                Chip(LessonLayout.Ledger, TableSpot.Ledger,
                    Loc.Tr("tutorial.lesson.ledger", game.Totals[0]));
                if (!showLedger) MeldsView(game);
            }

            if (cards.Count > 0) TrayView(cards);

            if (showLedger)
            {
                // The null-forgiving operator holds because showLedger already requires game to be
                // non-null; the second argument is true for every step except a ResultStep.
                var ledger = ScoreTable.Build(game!, step is not ResultStep);
                Abs(ledger, LessonLayout.Panel);
                _root.Add(ledger);
                KkMotion.Pop(ledger, 0.05f, 0.94f, 0.40f);
            }

            Buttons();

            // A focus spot that already carries a good or bad mark gets only its mark ring, not
            // the faint one as well.
            foreach (var spot in pending)
                if (!s.Marks.GoodSpots.Contains(spot) &&
                    !s.Marks.BadSpots.Contains(spot))
                    Ring(spot, new Color(1, 1, 1, 0.5f), 1.5f, false);
            // Good rings are added after the faint rings and bad rings after the good ones, so
            // when spots overlap the red ring sits on top.
            foreach (var spot in s.Marks.GoodSpots)
                Ring(spot, KkColors.Gold500, 3f, true);
            foreach (var spot in s.Marks.BadSpots)
                Ring(spot, KkColors.StateDanger, 3f, true);

            // The hand is added last, so the cards and their drag manipulators sit above every
            // ring, chip and pile.
            Hand();
        }

        static void Abs(VisualElement e, Rect r) =>
            e.Abs(r.x, r.y, r.width, r.height);

        /// <summary>
        /// A ResultStep always shows the ledger, an InfoStep only when its Ledger flag is set, and
        /// a QuizStep only once more than one round is recorded in the game history.
        /// </summary>
        bool LedgerShown(LessonStep? st)
            => st is ResultStep ||
               (st is InfoStep info && info.Ledger) ||
               (G != null && G.RoundHistory.Count > 1 && st is QuizStep);

        /// <summary>
        /// Card ids for the tray; any other kind of step gives an empty list, which lets Paint draw
        /// the piles and melds instead.
        /// </summary>
        static IReadOnlyList<int> Tray(LessonStep? st) => st switch
        {
            InfoStep info => info.Cards,
            JudgeStep judge => judge.Cards,
            QuizStep quiz => quiz.Cards,
            _ => Array.Empty<int>(),
        };

        /// <summary>
        /// Attaches the tap handler with the standard tap sound cue and returns the same element,
        /// so it can be used inline.
        /// </summary>
        VisualElement Tappable(VisualElement e, Action onTap)
        {
            e.Tap(onTap, Cue.UiTap);
            return e;
        }

        /// A player's seat: their portrait with their name beneath it.
        /// The turn is engraved into the disc as a coral ring and a warm
        /// glow, not a drawn pip above it.
        void SeatView(FenverelState game, int seat)
        {
            var pos = LessonLayout.Seats[seat];
            var profile = SeatCast.At(4, seat);
            var turn = game.CurrentSeat == seat && game.Phase !=
                TurnPhase.RoundOver && game.Phase != TurnPhase.MatchOver;
            var holder = Kk.Box("seat" + seat);
            // The holder is 80 wide and centred on the seat position; for a seat at (200, 100) it
            // spans x 160–240 and y 74–148.
            holder.Abs(pos.x - 40, pos.y - 22 - 4f, 80, 74);
            holder.style.alignItems = Align.Center;

            var avatar = Kk.Solid(Color.clear, 26f,
                turn ? KkColors.Coral : KkColors.GlassStroke,
                turn ? 3f : 1.5f);
            avatar.style.width = 52;
            avatar.style.height = 52;
            avatar.style.alignItems = Align.Center;
            avatar.style.justifyContent = Justify.Center;
            avatar.Add(KkUi.Avatar(AvatarCatalog.Texture(profile.Avatar), 44f));
            if (turn)
            {
                var glow = KkUi.Glow(KkColors.WithAlpha(KkColors.Coral, 0.5f));
                // The glow is 76 square at offset −12, so it extends 12 beyond the 52-wide disc on
                // every side (−12 + 76 = 64 = 52 + 12). Inserting it at index 0 puts it behind the
                // portrait.
                glow.Abs(-12, -12, 76, 76);
                avatar.Insert(0, glow);
                KkMotion.Glow(glow, 0.5f, 1f, 0.08f, 1.6f);
            }
            holder.Add(avatar);

            holder.Add(KkUi.Gap(0, 2f));
            holder.Add(Name(profile.DisplayName, 10f, KkColors.TextPrimary));

            Tappable(holder, () => _a.TapSpot(TableSpots.SeatAt(seat)));
            _root.Add(holder);
        }

        /// A name on its own plate, readable on any deal-time background.
        static VisualElement Name(string text, float size, Color color)
        {
            // A corner radius of 999 turns the plate into a full pill at any height; the height is
            // the font size plus 6, so a 10-point name sits on a 16-high plate.
            var chip = Kk.Solid(KkColors.GlassDark, 999f,
                KkColors.GlassStroke, 1f);
            chip.style.paddingLeft = 8f;
            chip.style.paddingRight = 8f;
            chip.style.height = size + 6f;
            chip.style.maxWidth = 100f;
            chip.style.justifyContent = Justify.Center;
            var label = Kk.Text(text, size, KkFont.BodySemiBold, color,
                TextAnchor.MiddleCenter, false);
            label.Fit(7);
            chip.Add(label);
            return chip;
        }

        void PileLabel(Vector2 c, string text)
        {
            var run = Kk.Box();
            // The label is 100 wide and centred on the pile's x position, and it starts 37.5 below
            // the pile's y position so it sits under the cards.
            run.Abs(c.x - 50, c.y + 33.5f + 4f, 100, 18);
            run.style.alignItems = Align.Center;
            run.Add(Name(text, 10, KkColors.TextSecondary));
            _root.Add(run);
        }

        void StockView(FenverelState game)
        {
            var c = LessonLayout.Pile(LessonLayout.Stock);
            var back = "card_back_" + EquippedLook.CardBack;
            // If the equipped card back has no texture, the classic back is used so the stock
            // never draws blank.
            if (KkUi.Tex(back) == null) back = "card_back_classic";

            // The loop runs from layer 2 down to 0, so layer 0 is added last and is on top. Each
            // deeper layer shifts 4 further left, and the tilt works out to 0°, 1.8° and −3° for
            // layers 0, 1 and 2. Every card is 66 × 85.5, which is 88 × 114 scaled by 0.75.
            for (var layer = 2; layer >= 0; layer--)
            {
                var scale = 0.75f;
                var card = Kk.Image(KkUi.Tex(back), ScaleMode.StretchToFill);
                card.Abs(c.x - layer * 4 - 12f * scale, c.y - 12f * scale,
                    88f * scale, 114f * scale);
                KkUi.Rotate(card, ((layer % 2 == 0 ? -1.5f : 1.8f)) * layer);
                _root.Add(card);
            }

            var tap = Kk.Box("stock");
            // The tap target is the pile rectangle grown by 6 on every side, giving a larger hit
            // area than the drawn cards.
            tap.Abs(c.x - 6, c.y - 6, c.width + 12, c.height + 12);
            Tappable(tap, () => _a.TapSpot(TableSpot.Stock));
            _root.Add(tap);
            PileLabel(LessonLayout.Stock,
                $"{Loc.Tr("tutorial.lesson.stock")} · {game.Stock.Count}");
        }

        void DiscardView(FenverelState game)
        {
            var c = LessonLayout.Pile(LessonLayout.Discard);
            var discard = game.Discard;
            // With two or more cards, the one beneath the top card is drawn first, tilted −8° and
            // nudged slightly, so it peeks out from under the top card.
            if (discard.Count > 1)
            {
                var under = TutorialUi.Face(discard[discard.Count - 2], 48f);
                under.Abs(c.x - 2, c.y + 1f, c.width, c.height);
                KkUi.Rotate(under, -8f);
                _root.Add(under);
            }
            if (discard.Count == 0)
            {
                // The pile is empty: the outlined slot is the pile itself.
                var slot = Kk.Solid(Color.clear, 6f,
                    KkColors.GlassStroke, 1f);
                Abs(slot, c);
                _root.Add(slot);
            }
            else
            {
                var top = TutorialUi.Face(discard[discard.Count - 1], 48f);
                top.Abs(c.x, c.y, c.width, c.height);
                _root.Add(top);
            }

            var tap = Kk.Box("discard");
            tap.Abs(c.x - 6, c.y - 6, c.width + 12, c.height + 12);
            Tappable(tap, () => _a.TapSpot(TableSpot.Discard));
            _root.Add(tap);
            var from = game.DiscardFromSeat;
            // The label names the seat that threw the top card only when the pile has cards and
            // DiscardFromSeat is 0 or more; otherwise it shows the plain discard caption.
            PileLabel(LessonLayout.Discard, discard.Count > 0 && from >= 0
                ? Loc.Tr("tutorial.lesson.from", TutorialUi.SeatName(from))
                : Loc.Tr("tutorial.lesson.discard"));
        }

        void Chip(Rect r, TableSpot spot, string text)
        {
            // The status bars read like pills over the felt: a dark glass
            // plate with gold type, so the numbers hold up on any green.
            var card = Kk.Solid(KkColors.GlassDark, 999f,
                KkColors.GlassStroke, 1f);
            Abs(card, r);
            card.style.justifyContent = Justify.Center;
            card.style.paddingLeft = 10f;
            card.style.paddingRight = 10f;
            var label = Kk.Text(text, 12f, KkFont.BodySemiBold, KkColors.Gold300,
                TextAnchor.MiddleCenter, false);
            label.Fit(8);
            card.Add(label);
            Tappable(card, () => _a.TapSpot(spot));
            _root.Add(card);
        }

        void MeldsView(FenverelState game)
        {
            _meldRects.Clear();
            var area = LessonLayout.Melds;
            var holder = Kk.Box("melds");
            // The holder covers the whole meld area and is added before the meld groups, so taps
            // on empty felt go to TapSpot(MyMelds) while taps on a meld reach that meld's own
            // group.
            Abs(holder, area);
            Tappable(holder, () => _a.TapSpot(TableSpot.MyMelds));
            _root.Add(holder);

            var melds = game.Melds;
            if (melds.Count == 0) return;
            var total = melds.Sum(m => m.Cards.Count);
            // From the area width, this subtracts 12 for each gap between melds and 40 for each
            // meld's first card; what remains is shared by the overlapping cards. With a 400-wide
            // area and two melds of 3 and 4 cards: 400 − 12 − 80 = 308, and 308 / (7 − 2) = 61.6,
            // capped to 22.
            var width = area.width - (melds.Count - 1) * 12f -
                melds.Count * 40f;
            // The spacing between overlapping cards is never more than 22. Max(1, …) keeps the
            // divisor at least 1 when every meld has a single card.
            var step = Mathf.Min(22f,
                width / Mathf.Max(1, total - melds.Count));
            var x = area.x;
            foreach (var meld in melds)
            {
                // Continuing the example above, the melds are 40 + 2·22 = 84 and 40 + 3·22 = 106
                // wide, and the second one starts 96 to the right of the first.
                var cardsWidth = 40f + step * (meld.Cards.Count - 1);
                var rect = new Rect(x, area.y + 14f, cardsWidth, 56f);
                _meldRects.Add((meld, rect));
                MeldView(meld, rect);
                x += cardsWidth + 12f;
            }
        }

        void MeldView(Meld m, Rect r)
        {
            // The spacing is worked back out of the rectangle's width, so it matches the spacing
            // MeldsView used; a single-card meld has nothing to spread and gets 0.
            var step = m.Cards.Count < 2
                ? 0f
                : (r.width - 40f) / (m.Cards.Count - 1);
            // A marked meld is already reasoned about — a gold ring stays
            // round it so the guide does not ask the same question twice.
            var good = _s.Marks.GoodMelds.Contains(m.Id);
            var bad = _s.Marks.BadMelds.Contains(m.Id);

            var group = Kk.Box("meld" + m.Id);
            // The group starts 14 above the meld rectangle to leave a 13-high strip for the
            // owner's name, which is why the cards are placed at y 14.
            group.Abs(r.x, r.y - 14f, r.width, r.height + 14f);
            var owner = Kk.Text(TutorialUi.SeatName(m.Owner), 9f,
                KkFont.BodySemiBold, KkColors.TextSecondary, TextAnchor.MiddleLeft,
                false);
            owner.Abs(0, 0, r.width, 13f);
            owner.Fit(6);
            group.Add(owner);
            for (var index = 0; index < m.Cards.Count; index++)
            {
                var view = TutorialUi.Face(m.Cards[index], 40f);
                view.Abs(index * step, 14f, 40f, 56f);
                group.Add(view);
            }
            if (good || bad)
            {
                // A bad mark takes precedence: a meld marked both good and bad gets the red ring.
                var marked = Kk.Solid(Color.clear, 7f,
                    bad ? KkColors.StateDanger : KkColors.Gold500, 2.5f);
                marked.Abs(-3, 11f, r.width + 6, r.height + 6f);
                group.Add(marked);
                KkMotion.Pop(marked, 0f, 0.9f, 0.30f);
            }
            // The meld id is copied into a local variable before the tap closure captures it.
            var meldId = m.Id;
            Tappable(group, () =>
            {
                // With nothing selected, tapping a meld counts as tapping the learner's meld spot;
                // with a selection, it asks to add to this particular meld.
                if (_s.Selected.Count == 0) _a.TapSpot(TableSpot.MyMelds);
                else _a.AddToMeld(meldId);
            });
            _root.Add(group);
        }

        /// The cards a step asks about, laid out in a row with their
        /// good/bad marks.
        void TrayView(IReadOnlyList<int> cards)
        {
            // Cards are 60 wide with 8 between them, a stride of 68, so three cards take 196; the
            // row is centred in the tray both across and down. 84.375 is the height of a 60-wide
            // card at the 90:64 ratio.
            var width = cards.Count * 60f + (cards.Count - 1) * 8f;
            var area = LessonLayout.Tray;
            var left = area.x + (area.width - width) / 2f;
            var y = area.y + (area.height - 84.375f) / 2f;
            for (var index = 0; index < cards.Count; index++)
            {
                var view = FaceWithRing(cards[index], 60f, false);
                view.At(left + index * 68f, y);
                _root.Add(view);
                // The pop-in is staggered by 0.04 seconds per card, so the cards appear from left
                // to right.
                KkMotion.Pop(view, 0.040f * index, 0.8f, 0.40f);
            }
        }

        VisualElement FaceWithRing(int id, float width, bool selected)
        {
            var iv = Kk.Box("card" + id);
            iv.style.width = width;
            // Cards keep a 64:90 aspect ratio, so a 58-wide hand card is about 81.6 high; the
            // ring's corner radius also scales from 8 at width 64.
            iv.style.height = width * 90f / 64f;
            iv.Add(TutorialUi.Face(id, width));
            // The ring says WHY a card earned its render: chosen is gold,
            // a good card keeps the gold, a bad one goes red.
            var good = _s.Marks.GoodCards.Contains(id);
            var bad = _s.Marks.BadCards.Contains(id);
            // Red for bad wins over everything else; gold is used for good or selected; with
            // neither, no ring is drawn.
            var ring = bad
                ? KkColors.StateDanger
                : (good || selected ? KkColors.Gold500 : (Color?)null);
            if (ring is Color c)
            {
                var stroke = Kk.Solid(Color.clear, 8f * width / 64f,
                    c, 2.5f);
                stroke.Abs(0, 0, width, width * 90f / 64f);
                iv.Add(stroke);
            }
            return iv;
        }

        void Buttons()
        {
            var game = G;
            // The buttons appear only during an unfinished MoveStep, after seat 0 has drawn on its
            // own turn.
            if (game == null || _s.Step is not MoveStep || _s.StepDone) return;
            if (game.Phase != TurnPhase.Act || game.CurrentSeat != 0)
                return;
            // The hand button is offered only when HandPlanFor finds a plan for the current hand
            // order and the learner has not yet descended.
            if (LessonSession.HandPlanFor(game, _s.HandOrder) != null &&
                !game.Descended[0])
                TableButton(LessonLayout.HandButton,
                    Loc.Tr("tutorial.lesson.hand"), _a.DeclareHand, true);
            // The lay button is always drawn in this state. It is highlighted only when cards are
            // selected or the hand order already contains at least one arranged meld.
            TableButton(LessonLayout.LayButton,
                Loc.Tr("tutorial.lesson.lay"), _a.LayDown,
                _s.Selected.Count > 0 ||
                ArrangedMelds.Find(_s.HandOrder).Count > 0);
        }

        void TableButton(Rect r, string label, Action onTap, bool hot)
        {
            // A highlighted button gets the coral fill, a gold stroke and a breathing pulse; a
            // plain button is a glass plate. Both play no sound cue, unlike elements set up
            // through Tappable.
            var card = hot
                ? KkUi.Coral(16f).Stroke(KkColors.Gold300, 2f)
                : Kk.Solid(KkColors.GlassFillStrong, 16f,
                    KkColors.GlassStroke, 1f);
            Abs(card, r);
            card.style.justifyContent = Justify.Center;
            var text = Kk.Text(label, 17f, KkFont.BodyBold,
                KkColors.TextPrimary, TextAnchor.MiddleCenter, false);
            text.Fit(10);
            card.Add(text);
            card.Tap(onTap, Cue.None);
            _root.Add(card);
            if (hot) KkMotion.Breathe(card, 0.03f, 1.4f);
        }

        void Ring(TableSpot spot, Color color, float width, bool animate)
        {
            var r = LessonLayout.Spot(spot);
            var seat = TableSpots.Seat(spot) >= 0;
            // Seat spots get a circle, with a radius of half the grown width; every other spot
            // gets a rectangle with 14-rounded corners. Either way the ring extends 5 beyond the
            // spot on each side.
            var ring = Kk.Solid(Color.clear,
                seat ? (r.width + 10f) / 2f : 14f, color,
                width);
            ring.Abs(r.x - 5f, r.y - 5f, r.width + 10f,
                r.height + 10f);
            if (animate) KkMotion.Pop(ring, 0, 1.12f, 0.35f);
            _root.Add(ring);
        }

        // ---- the hand, which the player drags about -------------------

        void Hand()
        {
            var ids = _s.HandOrder;
            if (ids.Count == 0) return;
            // HandSlots supplies the x position of the first card and the spacing between cards
            // for this number of cards; both are passed on to every HandDrag so that Drop can turn
            // a release position back into a slot.
            LessonLayout.HandSlots(ids.Count, out var left, out var step);
            // Cards in a finished meld get a gold underline.
            var inMeld = new HashSet<int>(
                ArrangedMelds.Find(ids).SelectMany(x => x));

            for (var index = 0; index < ids.Count; index++)
            {
                var id = ids[index];
                var picked = _s.Selected.Contains(id);
                var x = left + index * step;
                // Hand cards sit at y 304, and a selected card is lifted 12 higher.
                var y = 304f - (picked ? 12f : 0f);
                var card = FaceWithRing(id, 58f, picked);
                card.Abs(x, y, 58f, 82f);
                if (inMeld.Contains(id))
                {
                    var meld = Kk.Solid(KkColors.Gold500, 2f);
                    // The underline sits at y 82, directly below the 82-high card, and is inset 4
                    // on each side.
                    meld.Abs(4, 82f, 50f, 3f);
                    card.Add(meld);
                }
                // The card takes its own pointer events, so its drag
                // manipulator sees both the taps and the drags.
                card.pickingMode = PickingMode.Position;
                // The manipulator captures the card's id, index, left and step as they were at
                // paint time.
                card.AddManipulator(new HandDrag(this, id, index, left, step));
                _root.Add(card);
            }
        }

        void TapHand(int id)
        {
            // The fixed-layout board has no CardView, so double tap throw is
            // done here: a second tap on the same card inside DoubleTap
            // discards it instead of adding it to the selection.
            var now = Time.realtimeSinceStartup;
            // With a window of 0.32, taps on the same card at 5.00 and 5.20 make a double tap; a
            // tap at 5.40 after that starts a new pair, because _lastTapId was reset.
            var thrown = _lastTapId == id && now - _lastTapAt < DoubleTap;
            _lastTapId = thrown ? -1 : id;
            _lastTapAt = now;
            switch (_s.Step)
            {
                // During a TapSpotStep, any hand card counts as tapping the hand spot itself.
                case TapSpotStep:
                    _a.TapSpot(TableSpot.Hand);
                    break;
                // A double tap throws the card only when the move step expects a discard; in every
                // other case a double tap falls through to an ordinary card tap.
                case MoveStep { Expect: var expect }
                    when thrown && expect.Contains(MoveKind.Discard):
                    _a.ThrowCard(id);
                    break;
                default:
                    _a.TapCard(id);
                    break;
            }
        }

        /// Where a dragged card lands: back into the hand at its new slot,
        /// over a meld, or away from the hand as a throw.
        void Drop(int id, int index, float left, float step, Vector2 delta)
        {
            // The card's centre at release: 29 is half the 58 card width, and 345 is roughly 304
            // plus half the 82 card height.
            var center = new Vector2(left + index * step + 29f +
                delta.x, 345f + delta.y);
            // A release well above the hand adds to a meld under it, or
            // else throws; view space is y-down, so "above" is a negative
            // local delta.
            if (delta.y < -49.2f && G != null)
            {
                foreach (var (meld, rect) in _meldRects)
                {
                    // Each meld rectangle is grown by 12 on every side, so a release near a meld
                    // still lands on it.
                    var grown = new Rect(rect.x - 12f,
                        rect.y - 12f, rect.width + 24f,
                        rect.height + 24f);
                    if (grown.Contains(center))
                    {
                        _a.AddToMeld(meld.Id, id);
                        return;
                    }
                }
                // A release high enough that hits no meld throws the card.
                _a.ThrowCard(id);
                return;
            }
            // A non-positive step leaves no slots to reorder into, and it also protects the
            // division below.
            if (step <= 0f) return;
            var count = _s.HandOrder.Count;
            // This works out to index + delta.x / step, rounded and then clamped to the hand. For
            // example, with step 40, index 2 and delta.x 55: 2 + 1.375 rounds to 3, so
            // MoveCard(id, 3) is called.
            var slot = Mathf.Clamp(
                Mathf.RoundToInt((center.x - 29f - left) / step),
                0, count - 1);
            if (slot != index) _a.MoveCard(id, slot);
        }

        /// One hand card's gestures. A pointer that stays inside its slot is
        /// a tap (selection, or a throw on a double tap); a pointer that
        /// travels follows the finger, and the release commits where the
        /// card lands.
        sealed class HandDrag : PointerManipulator
        {
            /// <summary>
            /// Distance in root-local units the pointer must travel before a press turns into a
            /// drag.
            /// </summary>
            const float Slop = 8f;

            readonly LessonBoard _b;
            readonly int _id, _index;
            readonly float _left, _step;
            Vector2 _start;
            bool _dragging;
            /// <summary>
            /// -1 means no pointer is being tracked; only one pointer at a time can drive a card.
            /// </summary>
            int _pointer = -1;

            public HandDrag(LessonBoard b, int id, int index, float left,
                float step)
            {
                _b = b;
                _id = id;
                _index = index;
                _left = left;
                _step = step;
            }

            protected override void RegisterCallbacksOnTarget()
            {
                target.RegisterCallback<PointerDownEvent>(Down);
                target.RegisterCallback<PointerMoveEvent>(Move);
                target.RegisterCallback<PointerUpEvent>(Up);
                target.RegisterCallback<PointerCancelEvent>(Cancel);
            }

            protected override void UnregisterCallbacksFromTarget()
            {
                target.UnregisterCallback<PointerDownEvent>(Down);
                target.UnregisterCallback<PointerMoveEvent>(Move);
                target.UnregisterCallback<PointerUpEvent>(Up);
                target.UnregisterCallback<PointerCancelEvent>(Cancel);
            }

            /// <summary>
            /// Positions are converted into root-local space, so deltas are in the same units as
            /// the layout and as Drop's thresholds.
            /// </summary>
            Vector2 Local(Vector3 world) =>
                _b._root.WorldToLocal((Vector2)world);

            void Down(PointerDownEvent e)
            {
                // A second finger pressing while one is already tracked is ignored.
                if (_pointer >= 0) return;
                _pointer = e.pointerId;
                _start = Local(e.position);
                _dragging = false;
                // Capturing the pointer keeps move and up events coming to this card even after
                // the finger leaves it; stopping propagation keeps the press from reaching parent
                // elements.
                target.CapturePointer(_pointer);
                e.StopPropagation();
            }

            void Move(PointerMoveEvent e)
            {
                if (e.pointerId != _pointer) return;
                var delta = Local(e.position) - _start;
                // Once past the slop, the card is raised above its siblings and enlarged slightly,
                // and from then on it follows the pointer.
                if (!_dragging && delta.magnitude > Slop)
                {
                    _dragging = true;
                    target.BringToFront();
                    target.style.scale = new Scale(new Vector2(1.06f, 1.06f));
                }
                if (_dragging)
                    target.style.translate =
                        new Translate(delta.x, delta.y);
            }

            void Up(PointerUpEvent e)
            {
                if (e.pointerId != _pointer) return;
                target.ReleasePointer(_pointer);
                _pointer = -1;
                var delta = Local(e.position) - _start;
                // The card's offset and scale are reset before Drop runs, so the card is back at
                // its slot whatever action Drop triggers.
                if (_dragging)
                {
                    target.style.translate = new Translate(0, 0);
                    target.style.scale = new Scale(Vector2.one);
                    _b.Drop(_id, _index, _left, _step, delta);
                }
                else
                {
                    _b.TapHand(_id);
                }
            }

            /// <summary>
            /// A cancelled pointer only resets the card's look and triggers no action, so neither a
            /// tap nor a drop is reported.
            /// </summary>
            void Cancel(PointerCancelEvent e)
            {
                if (e.pointerId != _pointer) return;
                _pointer = -1;
                target.style.translate = new Translate(0, 0);
                target.style.scale = new Scale(Vector2.one);
            }
        }
    }
}
