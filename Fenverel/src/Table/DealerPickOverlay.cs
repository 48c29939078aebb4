/*
 * Builds a full-screen overlay that replays how the dealer was chosen: each seat's held card flips
 * face up, ties are settled by redraws, and the seat that deals is marked. The constructor lays
 * out the fixed scene once and then calls Refresh. Refresh shows the draws up to the controller's
 * current DealerStage, using the table's DealerCards and DealerRedraws. Each stage turns over only
 * the seats that drew again and dims the seats that are out. Once every redraw stage has been
 * shown, the dealer gets a badge, a glowing halo and a result line. Releasing a pointer anywhere
 * on the overlay hands control back through ConfirmDealer.
 */
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using Fenverel.Domain;
using PrimeTween;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Table
{
    // Shows how the dealer is picked: each seat's card, the redraws that break a tie,
    // and finally the seat that deals.
    public sealed class DealerPickOverlay
    {
        public readonly VisualElement Root;
        readonly TableController _c;
        /// <summary>
        /// One entry per seat, indexed by seat number. Refresh empties and refills each holder, so
        /// every flip starts from a fresh back and face.
        /// </summary>
        readonly VisualElement[] _cards;
        readonly VisualElement[] _cardHolders;
        readonly VisualElement _dealerTag;
        readonly Label _result, _glyph;
        readonly VisualElement _resultRow;
        readonly Label _dot;
        /// <summary>
        /// The value -1 means nothing has been shown yet. It keeps the first Refresh from matching
        /// any real stage, and that first call flips every seat.
        /// </summary>
        int _stage = -1;

        public DealerPickOverlay(TableController c)
        {
            _c = c;
            var g = c.Game;
            Root = Kk.Fill(Kk.Box("dealer-pick"));
            // Bleed and recentre, so no edge ever shows on a skewed display.
            float over = Stage.Slack;
            Root.style.top = -over;
            Root.style.bottom = -over;
            Root.pickingMode = PickingMode.Position;
            // Any pointer release on the overlay confirms the dealer, including one that lands on
            // the title or the cards.
            Root.RegisterCallback<PointerUpEvent>(
                e => _c.ConfirmDealer(), TrickleDown.NoTrickleDown);

            // When the root is stretched past the screen, the image is cropped rather than
            // squashed to fit the taller box.
            var bg = Kk.Fill(Kk.Image(H.Tex("majlis"), over > 0.01f ? ScaleMode.ScaleAndCrop : ScaleMode.StretchToFill));
            Root.Add(bg);

            var tint = Kk.Fill(Kk.Box());
            // The gradient darkens only the top 18% and the bottom 28% of the scene and leaves the
            // middle clear.
            tint.style.backgroundImage = new StyleBackground(CardSprites.Gradient(new[]
            {
                new Color(0.051f, 0.031f, 0.020f, 0.45f),
                new Color(0.051f, 0.031f, 0.020f, 0f),
                new Color(0.051f, 0.031f, 0.020f, 0f),
                new Color(0.051f, 0.031f, 0.020f, 0.55f),
            }, new[] { 0f, 0.18f, 0.72f, 1f }, 64));
            tint.style.backgroundSize = new BackgroundSize(Length.Percent(100), Length.Percent(100));
            Root.Add(tint);

            var content = Kk.Fill(Kk.Box("dealer-pick-content"));
            // Insets the content by the same slack the root bleeds, so layout coordinates match
            // the unstretched stage.
            content.style.top = Stage.Slack;
            content.style.bottom = Stage.Slack;
            // The content box takes no pointer events of its own, so a tap on empty space still
            // reaches the root's release handler.
            content.pickingMode = PickingMode.Ignore;
            Root.Add(content);
            StageZones.Attach(content);

            var topBar = Kk.Abs(Kk.Box("top-bar"), 44, 8, 756, 40);
            topBar.style.flexDirection = FlexDirection.Row;
            topBar.style.justifyContent = Justify.FlexEnd;
            topBar.style.alignItems = Align.Center;
            topBar.Add(TableHud.Chip(g.DescentBarFor(0).ToString(), H.T("game.bar_label"), out _, null));
            topBar.Add(H.Gap(8, 0)); topBar.Add(TableHud.Chip(g.Totals[0].ToString(), H.T("game.my_score"), out _, null));
            topBar.Add(H.Gap(8, 0)); topBar.Add(TableHud.Chip(g.Round + " / " + g.Config.Rounds,
                H.T("game.round"), out _, null));
            content.Add(topBar);

            int n = g.Config.SeatCount;
            var seats = SeatCast.Seats(n);
            var origins = SeatCast.Origins(n);
            _cards = new VisualElement[n];
            _cardHolders = new VisualElement[n];
            for (int i = 0; i < n; i++)
            {
                const float photo = 60, ring = 64, card = 40;
                var holder = Kk.Abs(Kk.Box(), origins[i].x, origins[i].y, 100, 92);
                var photoRing = new RingElement(photo, photo / 2 - 1);
                photoRing.style.left = 20;
                photoRing.Set(KkColors.GlassStroke, 2f, 1f, default(Color));
                holder.Add(photoRing);
                var av = H.Avatar(seats[i].Avatar, photo - 8);
                Kk.Abs(av, 24, 4, photo - 8, photo - 8);
                holder.Add(av);
                var tag = H.Glass(999); H.Pad(tag, 8, 3, 9, 4);
                var nm = H.Text(seats[i].DisplayName, 11, KkFont.BodyBold, KkColors.TextPrimary);
                nm.style.fontSize = H.FitSize(seats[i].DisplayName, 11, 64, 7);
                tag.Add(nm);
                var tagWrap = H.CenterAt(ring, tag);
                // Both sides come out at -10, which widens the centring box past the holder so a
                // long name has room.
                tagWrap.style.left = 10 - 20;
                tagWrap.style.right = 10 - 20;
                holder.Add(tagWrap);
                content.Add(holder);
                // Settled beneath the photo, not on a count of pixels: a count comes
                // out wrong the day the badge does, and the name falls back onto it.
                StageZones.Pin(holder, origins[i].y + SeatCast.PhotoCentre.y);
                KkMotion.Enter(holder, 0.04f * i, 10);

                // The held card, where the round starts, before anyone reveals it.
                var card_ = Kk.Abs(Kk.Box(), SeatCast.DealerCard(n, i).x, SeatCast.DealerCard(n, i).y, card, card * 1.4f);
                content.Add(card_);
                _cardHolders[i] = card_;
            }

            var deck = Kk.Abs(Kk.Box(), 490, 150, 56, 76);
            // Three backs are stacked at (2,10), (5,7) and (8,4), so each card sits 3 px up and to
            // the right of the one below.
            for (int i = 0; i < 3; i++)
            {
                var c2 = H.CardBack(40f);
                Kk.At(c2, 2 + i * 3, 10 - i * 3);
                deck.Add(c2);
            }
            content.Add(deck);

            _dealerTag = H.Capsule(KkColors.Gold500);
            _dealerTag.style.flexDirection = FlexDirection.Row;
            _dealerTag.style.justifyContent = Justify.Center;
            _dealerTag.style.width = 42;
            H.Pad(_dealerTag, 0, 1, 0, 2);
            _dealerTag.style.position = Position.Absolute;
            _dealerTag.Add(H.Text(H.T("game.dealer_tag"), 10, KkFont.BodyBold, KkColors.TextInverse));
            // Stays hidden until Refresh finds the last stage, then moves under the dealer's card.
            Kk.Show(_dealerTag, false);
            content.Add(_dealerTag);

            var title = Kk.Text(H.T("game.dealer_pick"), 26, KkFont.Title, KkColors.TextPrimary, TextAnchor.MiddleCenter, false);
            Kk.Abs(title, 0, 252, 844, 40);
            title.style.textShadow = new TextShadow
                { offset = new Vector2(0, 2), blurRadius = 8, color = new Color(0.07f, 0.02f, 0.05f, 0.5f) };
            content.Add(title);
            KkMotion.Enter(title, 0.15f, 14);

            var note = H.Glass(999, KkColors.GlassDark, KkColors.Gold500, 1.5f);
            H.Pad(note, 15, 5, 15, 6);
            note.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
            note.Add(H.Text(H.T("game.dealer_rule"), 11, KkFont.Body, KkColors.TextSecondary));
            _dot = H.Text("·", 11, KkFont.Body, KkColors.TextSecondary);
            _dot.style.marginLeft = 6; _dot.style.marginRight = 6;
            Kk.Show(_dot, false);
            note.Add(_dot);
            _resultRow = H.Row();
            _resultRow.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
            _result = H.Text("", 12, KkFont.BodyBold, KkColors.Gold300);
            _resultRow.Add(_result);
            _glyph = H.Text("", 12, KkFont.BodyBold, KkColors.Gold300);
            _resultRow.Add(_glyph);
            note.Add(_resultRow);
            var pill = H.CenterAt(300, note);
            content.Add(pill);
            KkMotion.Enter(pill, 0.25f, 14);

            Refresh();
        }

        /// <summary>
        /// Finds the latest card the seat holds by the given stage. It walks the redraw rounds
        /// before that stage from newest to oldest and takes the first non-negative entry, or the
        /// original draw if there is none. For example, if DealerRedraws is [[-1,7],[-1,-1]], then
        /// at stage 2 seat 1 holds card 7 and seat 0 keeps DealerCards[0].
        /// </summary>
        int CardOf(FenverelState g, int seat, int stage)
        {
            for (int k = stage - 1; k >= 0; k--)
                if (g.DealerRedraws[k][seat] >= 0) return g.DealerRedraws[k][seat];
            return g.DealerCards[seat];
        }
        /// <summary>
        /// At stage 0 every seat is in. After that, only the seats that drew in the round before
        /// are still in.
        /// </summary>
        bool Running(FenverelState g, int seat, int stage)
            => stage == 0 || g.DealerRedraws[stage - 1][seat] >= 0;

        public void Refresh()
        {
            var g = _c.Game;
            int stage = _c.DealerStage;
            // Repeated calls for a stage already shown do nothing, so flips and glows are not
            // replayed.
            if (stage == _stage) return;
            bool first = _stage < 0;
            _stage = stage;
            // The final stage is one past the last redraw round.
            bool done = stage >= g.DealerRedraws.Count;
            int n = g.Config.SeatCount;
            for (int i = 0; i < n; i++)
            {
                int card = CardOf(g, i, stage);
                var holder = _cardHolders[i];
                // A seat with no card has its holder emptied and hidden.
                if (card < 0) { holder.Clear(); holder.style.opacity = 0; continue; }
                // A card turns over when the overlay first shows, and again for a seat
                // that drew a new one in the last stage.
                if (first || stage > 0 && g.DealerRedraws[stage - 1][i] >= 0)
                {
                    holder.Clear();
                    var back = H.CardBack(40);
                    var face = H.CardFace(card, 40);
                    holder.Add(face); holder.Add(back);
                    // Flips are staggered 0.22 s per seat. On first show, seat 2 starts at 0.35 +
                    // 0.44 = 0.79 s. A later redraw starts sooner, with a 0.1 s base.
                    Flip(back, face, (first ? 0.35f : 0.1f) + 0.22f * i);
                }
                // A seat that is no longer in the running is dimmed.
                holder.style.opacity = Running(g, i, stage) ? 1 : 0.4f;
            }
            if (done)
            {
                int d = g.Dealer;
                var tag = SeatCast.DealerCard(n, d);
                _dealerTag.style.left = tag.x - 1;
                // The badge goes 60 px below the top of the card, just under its 56 px height.
                _dealerTag.style.top = tag.y + 60;
                Kk.Show(_dealerTag, true);
                // The timing always uses the first-show base and the full seat count. With 4 seats
                // the badge pops at 0.35 + 0.88 = 1.23 s.
                KkMotion.Pop(_dealerTag, 0.35f + 0.22f * n, 0.5f, 0.36f);

                // The winner stays marked, after every reveal has played.
                var led = _cardHolders[d];
                var glow = KkUi.Glow(KkColors.WithAlpha(KkColors.Gold500, 0.9f));
                glow.style.position = Position.Absolute;
                glow.style.left = glow.style.top = glow.style.right = glow.style.bottom = -18;
                // Inserted at index 0 so the halo draws behind the card. The -18 insets let it
                // spill 18 px past every edge.
                led.Insert(0, glow);
                KkMotion.Opacity(glow, 0f, 1f, 0.36f, 0.35f + 0.22f * n, Ease.OutCubic);
                // Pulses between scale 0.8 and 1.1 with no end, starting 0.25 s after the fade-in.
                H.Loop(glow, Tween.Custom(glow, 0.8f, 1.1f, 0.9f,
                    (e, v) => e.style.scale = new Scale(new Vector2(v, v)), Ease.InOutSine, -1, CycleMode.Yoyo, 0.6f + 0.22f * n));

                int topCard = CardOf(g, d, stage);
                bool red = SuitX.IsRed(Kc.Suit(topCard));
                _result.text = H.T("game.dealer_result", SeatCast.At(n, d).DisplayName, Kc.RankLabel(topCard));
                // The lookup relies on the suit values being 0 to 3 in this order.
                _glyph.text = new[] { "♠", "♥", "♦", "♣" }[(int)Kc.Suit(topCard)];
                Kk.Show(_dot, true);
                _glyph.style.color = red ? KkColors.SuitRed : KkColors.TextPrimary;
                KkMotion.Pop(_resultRow, 0.35f + 0.22f * n, 0.7f, 0.24f);
            }
            else
            {
                // While redraws remain, the line announces a tie instead of a result.
                _result.text = H.T("game.dealer_tie");
                _glyph.text = "";
                Kk.Show(_dot, true);
            }
        }

        // The held card turns over where it lies. The backs go first, seat by seat,
        // and what they hide is shown once the back has gone.
        static void Flip(VisualElement back, VisualElement face, float delay)
        {
            // Scaling around the centre makes each card close and open about its middle instead of
            // its left edge.
            back.style.transformOrigin = new TransformOrigin(Length.Percent(50), Length.Percent(50));
            face.style.transformOrigin = new TransformOrigin(Length.Percent(50), Length.Percent(50));
            // The face starts collapsed to zero width. It was added before the back, so the back
            // covers it until the back's own tween finishes.
            face.style.scale = new Scale(new Vector2(0f, 1f));
            back.style.scale = new Scale(Vector2.one);
            var down = Tween.Custom(back, 1f, 0f, 0.14f,
                (e, v) => e.style.scale = new Scale(new Vector2(v, 1f)),
                Ease.InQuad, 1, CycleMode.Restart, delay);
            down.OnComplete(face, f =>
            {
                Feedback.Play(Cue.BintReveal);
                // The face opens over 0.18 s and swells up to 8% taller at the halfway point,
                // since sin(π·0.5) = 1.
                Tween.Custom(f, 0f, 1f, 0.18f,
                    (e, v) => e.style.scale = new Scale(new Vector2(v, 1f + 0.08f * Mathf.Sin(v * Mathf.PI))),
                    Ease.OutBack, 1, CycleMode.Restart, 0f);
            });
        }
    }
}
