/*
 * Builds the on-table widgets as UI Toolkit elements and feeds them game state on demand.
 * BintSeatBadges and BintPileCounter are created once, then refreshed by repeated Set calls that
 * compare against current visibility or a cached count, so only real changes animate. BintTurnRing
 * paints a fixed open arc once, through generateVisualContent. BintSpecialFx keeps one overlay
 * layer and, per Play call, adds a self-contained burst that schedules its own removal.
 * BintSocialArgs only carries values and runs no logic.
 */
using Fenverel.Core.Audio;
using Fenverel.Core.UI;
using Fenverel.Domain.Bint;
using Fenverel.Table;
using PrimeTween;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Bint
{
    /// <summary>
    /// One seat's corner badges.
    ///
    /// MINIS — the revealed Q♠ / 10♦, small and face-up side by side, shown while
    /// the card is still out of the trick log.
    ///
    /// PILLS — −10, READY, PASSED, AUTO and AWAY, each a small capsule sized to
    /// the words inside it.
    /// </summary>
    public sealed class BintSeatBadges : VisualElement
    {
        /// <summary>
        /// Pill fills used for the minus, ready and auto capsules; the other pills take their
        /// colours from KkColors.
        /// </summary>
        static readonly Color Red = new Color32(0xE0, 0x48, 0x3E, 0xFF);
        static readonly Color Green = new Color32(0x3F, 0xBF, 0x7F, 0xFF);
        static readonly Color Amber = new Color32(0xF2, 0xA3, 0x3C, 0xFF);

        /// <summary>
        /// _minis is the row holding both mini card faces; the remaining fields are single pills.
        /// </summary>
        readonly VisualElement _minis;
        readonly VisualElement _queen;
        readonly VisualElement _ten;
        readonly VisualElement _minus;
        readonly VisualElement _ready;
        readonly VisualElement _passed;
        readonly VisualElement _auto;
        readonly VisualElement _away;

        /// <summary>
        /// row==true: a single row of badges.
        /// row==false: a vertical stack of a fixed column width.
        /// </summary>
        public BintSeatBadges(BintLayout.BadgeSpot spot, bool row)
        {
            // Ignore keeps every badge out of pointer picking, so taps reach whatever lies beneath
            // the seat.
            pickingMode = PickingMode.Ignore;
            style.position = Position.Absolute;
            // a right-aligned stack is placed against a fixed right edge —
            // its WIDTH is the column, so every badge shares one right margin.
            style.left = row || !spot.Right ? spot.X : spot.X - Col;
            style.top = spot.Y;
            if (row)
            {
                style.flexDirection = FlexDirection.Row;
                style.alignItems = Align.Center;
            }
            else
            {
                style.width = Col;
                style.flexDirection = FlexDirection.Column;
                style.alignItems = spot.Right ? Align.FlexEnd : Align.FlexStart;
            }

            // the revealed Q/10 sit first, as two mini faces in one lane
            _minis = H.Row();
            _queen = H.CardFace(Bc.QueenOfSpades, 24);
            _ten = H.CardFace(Bc.TenOfDiamonds, 24);
            _minis.Add(_queen);
            _minis.Add(H.Gap(4));
            _minis.Add(_ten);
            Add(_minis);

            _minus = Pill(H.T("bint.table.badge_minus"), Red, Color.white);
            _ready = Pill(H.T("bint.table.badge_ready"), Green, KkColors.TextInverse);
            _passed = Pill(H.T("bint.table.badge_passed"), KkColors.Gold500, KkColors.TextInverse);
            _auto = Pill(H.T("bint.table.badge_auto"), Amber, KkColors.TextInverse);
            _away = Pill(H.T("bint.table.badge_away"), KkColors.StateLocked, Color.white);
            // Insertion order sets the on-screen order: minis, then ready, passed, minus, auto and
            // away, which differs from the field order.
            Add(_ready);
            Add(_passed);
            Add(_minus);
            Add(_auto);
            Add(_away);

            // every badge starts hidden; Set decides what shows
            foreach (var e in new VisualElement[] { _minis, _minus, _ready, _passed, _auto, _away })
                Kk.Show(e, false);
            Kk.Show(_queen, false);
            Kk.Show(_ten, false);
        }

        /// <summary>One badge: a padded capsule with its text.</summary>
        VisualElement Pill(string text, Color fill, Color ink)
        {
            var plate = H.Capsule(fill);
            H.Pad(plate, 7, 1, 7, 2);
            plate.style.marginTop = 3;
            plate.style.marginLeft = 3;
            plate.Add(H.Text(text, 10f, KkFont.BodyMedium, ink));
            return plate;
        }

        /// <summary>
        /// Parsed as (display != None) == on, so it returns when the inline display already matches
        /// the requested state; H.Pop therefore runs only when a badge goes from not shown to
        /// shown, not on every Set.
        /// </summary>
        static void Toggle(VisualElement e, bool on)
        {
            if (e.style.display != DisplayStyle.None == on) return;
            Kk.Show(e, on);
            if (on) H.Pop(e);
        }

        // the column is a fixed width on the stacked layout so it right-aligns to ONE
        // margin
        const float Col = 86f;

        /// <summary>
        /// Safe to call every frame or update: each badge is derived afresh from v, and Toggle
        /// skips unchanged ones.
        /// </summary>
        public void Set(BintView v, int seat, bool auto, bool away)
        {
            var cap = v.LogCards;
            // A revealed queen shows only at the revealing seat, only while it is absent from
            // LogCards, and never for the local seat; e.g. QRev = 2, seat = 2, Me = 0 and no queen
            // in the log gives q = true.
            bool q = v.QRev == seat && System.Array.IndexOf(cap, Bc.QueenOfSpades) < 0 && seat != v.Me;
            bool t = v.TRev == seat && System.Array.IndexOf(cap, Bc.TenOfDiamonds) < 0 && seat != v.Me;
            Toggle(_queen, q); Toggle(_ten, t);
            // the mini lane shows only when one of its cards does
            Toggle(_minis, q || t);
            bool passing = v.Phase == BintPhase.Pass;
            bool playing = v.Phase == BintPhase.Play;
            // The minus pill follows v.Minus in every phase except Result and Rematch.
            Toggle(_minus, v.Minus[seat]
                && v.Phase != BintPhase.RoundOver
                && v.Phase != BintPhase.GameOver);
            // READY is limited to the Play phase and PASSED to Passing, so a stale flag from
            // another phase stays hidden.
            Toggle(_ready, playing && v.Ready[seat]);
            Toggle(_passed, passing && v.PassConfirmed[seat]);
            Toggle(_auto, auto);
            Toggle(_away, away);
        }
    }

    /// <summary>
    /// The trick pile's tally — "3 TRICKS". Hidden while the pile is empty.
    /// </summary>
    public sealed class BintPileCounter : VisualElement
    {
        const float Width = 80f;

        readonly VisualElement _chip;
        readonly Label _text;
        /// <summary>
        /// Starting at −1 makes the first Set always pass the equality check, and the _count &gt;=
        /// 0 test keeps that first value from popping.
        /// </summary>
        int _count = -1;

        public BintPileCounter(Vector2 at, bool beside)
        {
            pickingMode = PickingMode.Ignore;
            style.position = Position.Absolute;
            style.top = at.y;
            style.flexDirection = FlexDirection.Row;
            if (beside)
                style.left = at.x;
            else
            {
                // sits CENTRED on the given point rather than left-aligned from it
                style.left = at.x - Width * .5f;
                style.width = Width;
                style.justifyContent = Justify.Center;
            }

            _chip = H.Glass(999f, KkColors.GlassDark, KkColors.GlassStroke);
            H.Pad(_chip, 6, 1, 7, 2);
            _text = H.Text("", 10f, KkFont.BodyMedium, KkColors.TextPrimary);
            _chip.Add(_text);
            Add(_chip);
            Kk.Show(this, false);
        }

        public void Set(int count)
        {
            if (count == _count) return;
            // Only a rise from a real earlier count pops: 0 → 1 pops, −1 → 3 and 3 → 2 do not.
            bool up = count > _count && _count >= 0;
            _count = count;
            Kk.Show(this, count > 0);
            // A zero or negative count hides the counter and leaves the old text in place.
            if (count <= 0) return;
            H.SetText(_text, H.T("bint.table.tricks", count));
            if (up) H.Pop(_chip);
        }
    }

    /// <summary>The turn ring — a faint open arc around the felt with a small
    /// arrowhead at its end.</summary>
    public sealed class BintTurnRing : VisualElement
    {
        public BintTurnRing()
        {
            pickingMode = PickingMode.Ignore;
            style.position = Position.Absolute;
            style.left = 0;
            style.top = 0;
            // The ring covers a fixed 844 × 390 area from the parent's top-left corner, and
            // positions come from BintLayout.RingCentre.
            style.width = 844;
            style.height = 390;
            generateVisualContent += Paint;
        }

        /// <summary>
        /// Maps an angle to an ellipse with radii 138 × 70 around RingCentre; a = 0 gives the point
        /// straight below the centre, since UI y grows downward.
        /// </summary>
        static Vector2 At(float a)
        {
            var c = BintLayout.RingCentre;
            return new Vector2(
                c.x + Mathf.Sin(a) * BintLayout.RingRx,
                c.y + Mathf.Cos(a) * BintLayout.RingRy);
        }

        void Paint(MeshGenerationContext ctx)
        {
            var p = ctx.painter2D;
            p.strokeColor = new Color(1f, 1f, 1f, 0.16f);
            p.lineWidth = 2f;
            p.lineCap = LineCap.Round;
            p.BeginPath();
            // the ellipse is left open at the bottom
            p.MoveTo(At(.35f));
            // 5.9331856 equals 2π − 0.35, so the 48 segments run from 0.35 rad right of the
            // bottom, up the right side, over the top and down the left, leaving a symmetric 0.7
            // rad gap at the bottom.
            for (int i = 1; i <= 48; i++)
                p.LineTo(At(Mathf.Lerp(.35f, 5.9331856f, i / 48f)));
            p.Stroke();

            // the arrowhead at the arc's end, pointing along it
            var head = At(5.9331856f);
            // Direction comes from a point 0.14 rad earlier on the arc; the triangle reaches 7 px
            // past the end and its base sits 3 px back, 12 px wide.
            var behind = At(5.9331856f - .14f);
            var tangent = (head - behind).normalized;
            var across = new Vector2(-tangent.y, tangent.x);
            p.fillColor = new Color(1f, 1f, 1f, 0.22f);
            p.BeginPath();
            p.MoveTo(head + tangent * 7f);            // the tip
            p.LineTo(head - tangent * 3f + across * 6f);
            p.LineTo(head - tangent * 3f - across * 6f);
            p.ClosePath();
            p.Fill();
        }
    }

    /// <summary>Everything the social panels need, so the host passes one bundle
    /// instead of a parameter list.</summary>
    public sealed class BintSocialArgs
    {
        /// <summary>
        /// Plain public fields with no defaults; any field the host leaves unset stays null, zero
        /// or false.
        /// </summary>
        public VisualElement Root;
        public int Seats;
        public System.Func<int, int> RelOf;
        public System.Func<SeatProfile[]> Cast;
        public string MatchId;
        public string DevState;
        public bool Spectator;
        public IBintOnline Online;
        public VisualElement Panels;
        public System.Action<VisualElement> AddBarButton;
    }

    /// <summary>A special card in the trick. The suit glyph blooms over a glow —
    /// gold for Q♠, coral for 10♦ — with shock rings and sparks. Reduced motion
    /// drops the rise, the rings and the streak.</summary>
    public sealed class BintSpecialFx
    {
        const float Size = 136f;
        const float Show = 1.5f;

        readonly VisualElement _layer;
        readonly Social.FxParticles _sparks;

        public BintSpecialFx(VisualElement parent)
        {
            // One shared overlay under the given parent holds every burst, ring and spark this
            // instance makes.
            _layer = Kk.Fill(Kk.Box("bint-special"));
            _layer.pickingMode = PickingMode.Ignore;
            parent.Add(_layer);
            _sparks = new Social.FxParticles(_layer);
        }

        public static bool IsSpecial(int card)
        {
            // Only these two cards trigger an effect; Play returns at once for any other value.
            return card == Bc.QueenOfSpades || card == Bc.TenOfDiamonds;
        }

        // Each part is its own full-bleed copy of the art, inset by 16 and grown
        // by `grow` on every side, tinted per part.
        static VisualElement Layer(string tex, Color tint, float grow)
        {
            var e = Kk.Box();
            e.pickingMode = PickingMode.Ignore;
            e.style.position = Position.Absolute;
            // Insets of 16 − grow: grow 6 gives a 10 px inset (116 px art inside the 136 box),
            // grow 0 gives 16 px (104 px).
            e.style.left = 16 - grow;
            e.style.right = 16 - grow;
            e.style.top = 16 - grow;
            e.style.bottom = 16 - grow;
            e.style.backgroundImage = new StyleBackground(KkUi.Tex(tex));
            e.style.backgroundSize = new StyleBackgroundSize(
                new BackgroundSize(BackgroundSizeType.Contain));
            e.style.unityBackgroundImageTintColor = tint;
            return e;
        }

        static string Suit(bool spade) => spade ? "spade" : "diamond";

        public void Play(int card, Vector2 at)
        {
            if (!IsSpecial(card)) return;
            bool spade = card == Bc.QueenOfSpades;

            var box = Kk.Box("special-symbol");
            box.pickingMode = PickingMode.Ignore;
            box.style.position = Position.Absolute;
            // Centres the 136-square box on at, e.g. at.x = 400 gives left = 332.
            box.style.left = at.x - Size * .5f;
            box.style.top = at.y - Size * .5f;
            box.style.width = Size;
            box.style.height = Size;
            box.style.transformOrigin = new StyleTransformOrigin(
                new TransformOrigin(Length.Percent(50), Length.Percent(50)));

            // the glow bed in the suit's colour, well outside the box, with a
            // softer white glow just around it
            var bed = KkUi.Glow(KkColors.WithAlpha(
                spade ? KkColors.Gold500 : KkColors.CoralLight, 1f));
            bed.style.position = Position.Absolute;
            // The bed reaches 0.6 × 136 = 81.6 px beyond each side, a 299.2 px square; the soak
            // below reaches 20.4 px out, 176.8 px square.
            bed.style.left = -Size * .6f;
            bed.style.right = -Size * .6f;
            bed.style.top = -Size * .6f;
            bed.style.bottom = -Size * .6f;
            box.Add(bed);
            var soak = KkUi.Glow(KkColors.WithAlpha(Color.white, 0.75f));
            soak.style.position = Position.Absolute;
            soak.style.left = -Size * .15f;
            soak.style.right = -Size * .15f;
            soak.style.top = -Size * .15f;
            soak.style.bottom = -Size * .15f;
            box.Add(soak);
            // Children draw in insertion order: bed, soak, the two tinted fx copies, then the
            // plain suit art on top; the streak is added last so it covers all of them.
            box.Add(Layer("fx_suit_" + Suit(spade), KkColors.Gold300, 6f));
            box.Add(Layer("fx_suit_" + Suit(spade), KkColors.Hex(0x8A5A10), 2f));
            // Uses the bare suit name as its texture, not the fx_suit_ one.
            box.Add(Layer(Suit(spade), Color.white, 0f));

            // a white streak over the glyph, faded in and out once
            var streak = Layer("fx_suit_" + Suit(spade), Color.white, 0f);
            streak.style.opacity = 0f;
            box.Add(streak);

            _layer.Add(box);
            bool calm = KkMotion.Reduced;

            box.style.opacity = 0f;
            KkMotion.Opacity(box, 0f, 1f, .14f, 0f);
            // With reduced motion the scale runs 1 → 1, so only the 0.14 s fade-in remains; the
            // streak then stays at opacity 0 for the whole effect.
            KkMotion.ScaleTo(box, calm ? 1f : 0.30f, 1f, .42f, 0f, Ease.OutBack);
            if (!calm)
            {
                KkMotion.Translate(box, new Vector2(0, 16f), Vector2.zero, .42f);
                KkMotion.Glow(bed, .70f, 1f, .12f, .60f);
                // bell-curved: up and back down over its life
                PrimeTween.Tween.Custom(streak, 0f, 1f, .45f,
                    (e, t) => e.style.opacity = UnityEngine.Mathf.Sin(t * Mathf.PI) * .50f,
                    ease: Ease.Linear, startDelay: .40f);
                // two rings expanding behind the symbol
                Shockwave(at, spade, .05f);
                Shockwave(at, spade, .30f);
            }

            // Both spark bursts fire in every motion mode, at 180 ms and 520 ms, after the box
            // starts its 0.42 s scale-in.
            _layer.schedule.Execute(() => _sparks.Burst(at, 56, 280f, false))
                .StartingIn(180);
            _layer.schedule.Execute(() => _sparks.Burst(at, 30, 170f, false))
                .StartingIn(520);

            // Fade-out and final scale-up share a 1.15 s delay and 0.35 s length, ending at 1.5 s.
            KkMotion.Opacity(box, 1f, 0f, .35f, 1.15f, Ease.OutCubic);
            KkMotion.ScaleTo(box, 1f, 1.15f, .35f, 1.15f, Ease.InCubic);

            // Cleanup at 1560 ms lands just after the fade ends; StopTree halts tweens on the box
            // and its children before it is detached.
            _layer.schedule.Execute(() =>
            {
                KkMotion.StopTree(box);
                box.RemoveFromHierarchy();
            }).StartingIn(1560);
            // The haptic fires once per special card, whether or not motion is reduced.
            Feedback.Buzz(Haptic.Medium);
        }

        /// <summary>A ring that grows out of the symbol and fades — gold for Q♠,
        /// coral for 10♦.</summary>
        void Shockwave(Vector2 at, bool spade, float delay)
        {
            var ring = Kk.Box("special-ring");
            ring.pickingMode = PickingMode.Ignore;
            ring.style.position = Position.Absolute;
            // The ring is 149.6 px, 1.1 × Size, centred on at, with a radius of half its width so
            // it draws as a circle.
            ring.style.left = at.x - 74.8f;
            ring.style.top = at.y - 74.8f;
            ring.style.width = 149.6f;
            ring.style.height = 149.6f;
            Kk.Radius(ring, 74.8f);
            Kk.Border(ring, KkColors.WithAlpha(
                spade ? KkColors.Gold300 : KkColors.CoralLight, .9f), 4f);
            ring.style.transformOrigin = new StyleTransformOrigin(
                new TransformOrigin(Length.Percent(50), Length.Percent(50)));
            ring.style.opacity = 0f;
            // Index 0 places the ring behind every child already in _layer, including the symbol
            // box added just before.
            _layer.Insert(0, ring);
            KkMotion.ScaleTo(ring, .40f, 1.6f, .70f, delay);
            // peak early (15% of the life), then out
            PrimeTween.Tween.Custom(ring, 0f, 1f, .70f,
                (e, t) => e.style.opacity = t < .15f
                    ? t / .15f : 1f - (t - .15f) / .85f,
                ease: Ease.Linear, startDelay: delay);
            // Removal comes 0.1 s after the 0.7 s tweens: 850 ms for the 0.05 delay, 1100 ms for
            // 0.30.
            _layer.schedule.Execute(() =>
            {
                KkMotion.StopAll(ring);
                ring.RemoveFromHierarchy();
            }).StartingIn((long)((delay + .8f) * 1000f));
        }
    }
}
