/*
 * Runs the dealer-pick overlay as a chain of delayed steps. The constructor builds one column per
 * seat and calls Run, which lays card backs and schedules Reveal for round 0 of _v.DealerReveals.
 * Each Reveal flips the listed seats and then schedules one of two steps. Tie dims everyone
 * outside the lowest group and reveals the next round for that group only; Crown marks _v.Dealer
 * and schedules Finish. Every step is queued through After and returns early once _finished is
 * set, so onDone fires once; a pointer-up anywhere runs Skip, which stops motion, shows each
 * seat's last card and crowns instantly.
 */
using System;
using System.Collections.Generic;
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
    /// العشوائي (ADR-0056): every seat's secret card flips on an empty table,
    /// strict rotation from seat 0, and the crown lands on whoever drew the
    /// lowest value (tied seats reveal again until one name is left).
    /// </summary>
    internal sealed class BintDealerPick
    {
        /// <summary>
        /// Width of one seat column; the name label inside it is capped at SlotW - 24 = 94 px.
        /// </summary>
        private const float SlotW = 118f;
        /// <summary>
        /// Card width; the height is always CardW * 1.40625, so a card is 70 x 98.4375 px.
        /// </summary>
        private const float CardW = 70f;
        /// <summary>
        /// Seconds for the back to shrink to zero width; the face then grows for FlipIn, so one
        /// flip takes 0.27 s after its stagger delay.
        /// </summary>
        private const float FlipOut = 0.11f;
        private const float FlipIn = 0.16f;

        private readonly BintView _v;
        private readonly SeatProfile[] _cast;
        /// <summary>
        /// Called once, from Finish.
        /// </summary>
        private readonly Action _onDone;

        private readonly VisualElement _root;
        private readonly Slot[] _slots;
        private readonly Label _result;
        /// <summary>
        /// Set only in Finish; every scheduled step checks it and does nothing after it is set.
        /// </summary>
        private bool _finished;
        /// <summary>
        /// Lets Skip run at most once.
        /// </summary>
        private bool _skipped;

        /// <summary>
        /// Callers receive only the overlay element; the instance is reached afterwards through the
        /// pointer callback and the tweens registered in the constructor.
        /// </summary>
        public static VisualElement Build(BintView v, SeatProfile[] cast, Action onDone)
            => new BintDealerPick(v, cast, onDone)._root;

        private BintDealerPick(BintView v, SeatProfile[] cast, Action onDone)
        {
            _v = v;
            _cast = cast;
            _onDone = onDone;

            _root = BintPanelUi.Overlay("bint-dealer-pick");
            var scrim = H.Scrim(BintPanelUi.Scrim);
            _root.Add(scrim);
            KkMotion.Opacity(scrim, 0f, 1f, 0.14f);

            // A misclick during the deal must never strand the player (ADR-0054).
            _root.RegisterCallback<PointerUpEvent>(_ => Skip());

            var title = Kk.Text(BintPanelUi.T("dealer.title"), 28f, KkFont.BodyBold, KkColors.TextPrimary);
            Kk.Abs(title, 0f, 22f, 844f, 40f);
            Kk.Fit(title, 14f);
            _root.Add(title);
            KkMotion.Enter(title, 0.02f, 10f, 0.14f);

            var rule = H.Glass(999f, KkColors.GlassDark, KkColors.Gold500);
            H.Pad(rule, 16f, 5f, 16f, 6f);
            rule.Add(H.Text(BintPanelUi.T("dealer.rule"), 12f, KkFont.BodySemiBold, KkColors.Gold300));
            rule.Add(H.Gap(8f));
            rule.Add(H.Text("·", 12f, KkFont.Body, KkColors.TextSecondary));
            rule.Add(H.Gap(8f));
            rule.Add(H.Text(BintPanelUi.T("dealer.ace"), 12f, KkFont.Body, KkColors.TextSecondary));
            var rulePad = H.CenterAt(66f, rule);
            _root.Add(rulePad);
            KkMotion.Enter(rulePad, 0.06f, 8f, 0.14f);

            // One column per seat 0..N-1, so _slots indices match seat numbers and the indices of
            // each DealerReveals row.
            int n = v.N;
            var row = BintPanelUi.RowRead(Align.FlexStart);
            Kk.Abs(row, 0f, 118f, 844f, 200f);
            row.style.justifyContent = Justify.Center;
            _slots = new Slot[n];
            for (int p = 0; p < n; p++)
            {
                _slots[p] = MakeSlot(p);
                row.Add(_slots[p].Col);
            }
            _root.Add(row);

            _result = Kk.Text("", 17f, KkFont.BodySemiBold, KkColors.Gold300);
            Kk.Abs(_result, 0f, 322f, 844f, 28f);
            Kk.Fit(_result, 10f);
            _root.Add(_result);

            var hint = Kk.Text(BintPanelUi.T("dealer.skip"), 10f, KkFont.Body, KkColors.TextSecondary);
            Kk.Abs(hint, 0f, 360f, 844f, 16f);
            _root.Add(hint);

            // Starts the sequence only after every slot exists, since Run and Skip index _slots by
            // seat.
            Run();
        }

        private Slot MakeSlot(int seat)
        {
            var p = BintPanelUi.Prof(_cast, _v.N, seat);
            var s = new Slot { Col = H.Column(Align.Center) };
            s.Col.style.width = SlotW;
            s.Col.style.height = 200f;

            // 40 px avatar box. The crown badge sits absolutely inside it at left -14 with width
            // 68, spanning -14..54, so its centre (20) matches the avatar's centre; it is raised
            // 16 px above the box.
            var av = Kk.Box();
            av.style.width = 40; av.style.height = 40; av.style.flexShrink = 0;
            av.Add(H.Avatar(p.Avatar, 40f));
            s.Badge = H.Capsule(KkColors.Gold500, null, 1f);
            s.Badge.style.flexDirection = FlexDirection.Row;
            s.Badge.style.position = Position.Absolute;
            s.Badge.style.top = -16f; s.Badge.style.left = -14f; s.Badge.style.width = 68f;
            s.Badge.style.justifyContent = Justify.Center;
            H.Pad(s.Badge, 0f, 1f, 0f, 2f);
            s.Badge.Add(KkUi.Icon("crown", 11f));
            s.Badge.Add(H.Gap(3f));
            s.Badge.Add(H.Text(BintPanelUi.T("dealer.tag"), 11f, KkFont.Mono, KkColors.TextInverse));
            // Hidden until Crown shows it on the dealer's slot.
            Kk.Show(s.Badge, false);
            av.Add(s.Badge);
            s.Col.Add(av);
            s.Col.Add(H.Gap(0f, 8f));

            var spot = Kk.Box();
            spot.style.width = CardW; spot.style.height = CardW * 1.40625f; spot.style.flexShrink = 0;
            s.Glow = KkUi.Glow(KkColors.WithAlpha(KkColors.Gold500, 0.9f));
            // The glow extends 22 px past the card on every side, making it 114 x 142.4375 px.
            Kk.Abs(s.Glow, -22f, -22f, CardW + 44f, CardW * 1.40625f + 44f);
            Kk.Show(s.Glow, false);
            spot.Add(s.Glow);
            // Card holder whose children Stack replaces on every flip.
            s.Card = Kk.Box();
            Kk.Fill(s.Card);
            spot.Add(s.Card);
            s.Col.Add(spot);
            s.Col.Add(H.Gap(0f, 8f));

            var nb = H.Glass(999f, null, null, 1f);
            H.Pad(nb, 10f, 3f, 10f, 4f);
            var nl = H.Text(p.DisplayName, 12f, KkFont.BodySemiBold, KkColors.TextPrimary);
            nl.style.maxWidth = SlotW - 24f;
            Kk.Fit(nl, 8f);
            nb.Add(nl);
            s.Col.Add(nb);

            s.Status = Kk.Text("", 11f, KkFont.BodySemiBold, KkColors.Gold300);
            s.Status.style.height = 16f;
            s.Status.style.width = SlotW;
            s.Status.style.marginTop = 4f;
            s.Col.Add(s.Status);
            s.Col.style.marginLeft = 0f;
            return s;
        }

        /// <summary>
        /// Every seat first gets a back, and the rise is staggered 0.03 s per seat.
        /// </summary>
        private void Run()
        {
            Feedback.Play(Cue.BintReveal);
            // One relaxed beat: everyone's backs, then flips in strict order 0..N-1.
            for (int i = 0; i < _slots.Length; i++)
            {
                KkMotion.Rise(_slots[i].Col, 0.03f * i, 16f, 0.4f);
                var back = H.CardBack(CardW);
                Stack(_slots[i], back, null);
            }

            // With no recorded reveals there is nothing to flip, so the crown goes straight to
            // _v.Dealer without its entrance animation.
            if (_v.DealerReveals.Count == 0)
            {
                After(0.35f, () => Crown(true));
                return;
            }
            // The first round flips every seat.
            After(0.34f, () => Reveal(0, FullRow()));
        }

        private List<int> FullRow()
        {
            var all = new List<int>(_v.N);
            for (int p = 0; p < _v.N; p++)
            {
                all.Add(p);
            }
            return all;
        }

        /// <summary>
        /// Flips the given seats' cards from round r, staggered 0.095 s apart, and clears any tie
        /// marks that Tie left on them. The lowest group is taken over the whole row, so a seat
        /// with a negative entry in this round never counts. The wait before the next step covers
        /// the last flip plus a 0.32 s pause; with four seats it is 0.38 + 0.11 + 0.16 + 0.32 =
        /// 0.97 s.
        /// </summary>
        private void Reveal(int r, List<int> seats)
        {
            if (_finished)
            {
                return;
            }
            var row = _v.DealerReveals[r];
            int k = 0;
            foreach (int seat in seats)
            {
                var slot = _slots[seat];
                slot.Status.text = "";
                slot.Glow.style.display = DisplayStyle.None;
                slot.Col.style.opacity = 1f;
                Flip(slot, row[seat], 0.095f * k++);
            }
            var tied = Lowest(row);
            float spent = 0.095f * seats.Count + FlipOut + FlipIn + 0.32f;
            // A tie leads to another round only if DealerReveals has one. Otherwise, and whenever
            // a single seat is lowest, the row ends in Crown, which marks _v.Dealer rather than
            // the seat found here.
            if (tied.Count > 1 && r + 1 < _v.DealerReveals.Count)
            {
                After(spent, () => Tie(r, tied));
                return;
            }
            After(spent, () => Crown(false));
        }

        /// <summary>
        /// Returns every seat whose card has the minimum Bc.Power, skipping negative entries. If
        /// seats 0, 1 and 2 have powers 4, 2 and 2 and seat 3 has a negative entry, it returns
        /// seats 1 and 2. If every entry is negative, the list is empty and Reveal treats that as
        /// no tie.
        /// </summary>
        private List<int> Lowest(int[] row)
        {
            int lo = int.MaxValue;
            for (int p = 0; p < row.Length; p++)
            {
                if (row[p] >= 0)
                {
                    lo = Math.Min(lo, Bc.Power(row[p]));
                }
            }
            var tied = new List<int>();
            for (int p = 0; p < row.Length; p++)
            {
                if (row[p] >= 0 && Bc.Power(row[p]) == lo)
                {
                    tied.Add(p);
                }
            }
            return tied;
        }

        /// <summary>
        /// Dims seats outside the tied group to 0.38 opacity, then labels and glows the tied ones.
        /// After 0.7 s it reveals round r + 1 for only those seats, so the others keep showing
        /// their earlier card.
        /// </summary>
        private void Tie(int r, List<int> tied)
        {
            if (_finished)
            {
                return;
            }
            for (int p = 0; p < _slots.Length; p++)
            {
                bool raise = tied.Contains(p);
                var slot = _slots[p];
                // Starts from the resolved opacity, so a seat already dimmed by an earlier tie
                // fades from its current value.
                KkMotion.Opacity(slot.Col, slot.Col.resolvedStyle.opacity, raise ? 1f : 0.38f, 0.24f);
                if (raise)
                {
                    slot.Status.text = BintPanelUi.T("dealer.tied");
                    KkMotion.Pop(slot.Status, 0f, 0.7f, 0.24f);
                    slot.Glow.style.display = DisplayStyle.Flex;
                    KkMotion.Opacity(slot.Glow, 0f, 1f, 0.24f);
                }
            }
            _result.text = BintPanelUi.T("dealer.tie");
            KkMotion.Pop(_result, 0f, 0.85f, 0.24f);
            Feedback.Play(Cue.Notice);
            After(0.7f, () => Reveal(r + 1, tied));
        }

        /// <summary>
        /// Marks _v.Dealer as the winner: only that seat keeps full opacity, the glow and the
        /// badge, while the rest drop to 0.4. With instant set, as from Skip or an empty reveal
        /// list, the badge appears without the pop, bounce and glow pulse. Finish follows after 0.9
        /// s when instant and 1 s otherwise.
        /// </summary>
        private void Crown(bool instant)
        {
            if (_finished)
            {
                return;
            }
            int dealer = _v.Dealer;
            for (int p = 0; p < _slots.Length; p++)
            {
                var slot = _slots[p];
                bool mine = p == dealer;
                slot.Status.text = "";
                slot.Glow.style.display = mine ? DisplayStyle.Flex : DisplayStyle.None;
                slot.Col.style.opacity = mine ? 1f : 0.4f;
                if (mine)
                {
                    Kk.Show(slot.Badge, true);
                    if (!instant)
                    {
                        KkMotion.Pop(slot.Badge, 0f, 0.5f, 0.36f);
                        KkMotion.Opacity(slot.Glow, 0f, 1f, 0.36f);
                        KkMotion.Bounce(slot.Card, 0.1f, 0.5f);
                        // Pulses the glow between 0.85 and 1.1 scale, 0.9 s each way; cycles: -1
                        // with Yoyo repeats it back and forth without end.
                        Tween.Custom(slot.Glow, 0.85f, 1.1f, 0.9f, (e, x) => e.style.scale = new Scale(new Vector2(x, x)),
                            Ease.InOutSine, cycles: -1, cycleMode: CycleMode.Yoyo);
                    }
                }
            }
            _result.text = BintPanelUi.T("dealer.result", BintPanelUi.Name(_cast, _v.N, dealer));
            KkMotion.Pop(_result, 0f, 0.8f, 0.36f);
            Feedback.Play(Cue.Notice);
            After(instant ? 0.9f : 1f, Finish);
        }

        /// <summary>
        /// Guarded so onDone fires once even when Finish is scheduled more than once.
        /// </summary>
        private void Finish()
        {
            if (_finished)
            {
                return;
            }
            _finished = true;
            _onDone?.Invoke();
        }

        /// <summary>
        /// Stops running motion under _root and resets every column's opacity, offset and scale. It
        /// then replaces each card with the face from that seat's last non-negative reveal, with no
        /// back, and crowns instantly. Seats that never drew keep whatever their holder already
        /// shows.
        /// </summary>
        private void Skip()
        {
            if (_finished || _skipped)
            {
                return;
            }
            _skipped = true;
            KkMotion.StopTree(_root);
            for (int p = 0; p < _slots.Length; p++)
            {
                var slot = _slots[p];
                slot.Col.style.opacity = 1f;
                slot.Col.style.translate = new Translate(0f, 0f);
                slot.Col.style.scale = new Scale(Vector2.one);
                int last = LastCard(p);
                if (last >= 0)
                {
                    Stack(slot, null, H.CardFace(last, CardW, false));
                }
            }
            _result.style.opacity = 1f;
            _result.style.scale = new Scale(Vector2.one);
            Crown(true);
        }

        /// <summary>
        /// Scans rounds from the newest back. A seat that had -1 in round 1 but drew 5 in round 0
        /// returns 5, and a seat that never drew returns -1.
        /// </summary>
        private int LastCard(int seat)
        {
            for (int r = _v.DealerReveals.Count - 1; r >= 0; r--)
            {
                if (_v.DealerReveals[r][seat] >= 0)
                {
                    return _v.DealerReveals[r][seat];
                }
            }
            return -1;
        }

        /// <summary>
        /// Puts a fresh back over a fresh face, both pivoting on their centre. After the given
        /// delay the back shrinks horizontally to zero over FlipOut. When that completes, a sound
        /// cue plays and the face, which starts at zero width, grows over FlipIn. The face's height
        /// swells by 0.08 * sin(x * pi), reaching about 1.08 midway, so it reads as a turning card.
        /// </summary>
        private void Flip(Slot slot, int card, float delay)
        {
            var back = H.CardBack(CardW);
            var face = H.CardFace(card, CardW, false);
            Stack(slot, back, face);
            slot.Shown = card;
            var pivot = new TransformOrigin(Length.Percent(50f), Length.Percent(50f));
            back.style.transformOrigin = pivot;
            face.style.transformOrigin = pivot;
            face.style.scale = new Scale(new Vector2(0f, 1f));
            Tween roll = Tween.Custom(back, 1f, 0f, FlipOut, (c, x) => c.style.scale = new Scale(new Vector2(x, 1f)),
                Ease.InQuad, 1, CycleMode.Restart, delay);
            roll.OnComplete(face, f =>
            {
                Feedback.Play(Cue.CardSelect);
                Tween.Custom(f, 0f, 1f, FlipIn, (c, x) => c.style.scale =
                    new Scale(new Vector2(x, 1f + 0.08f * Mathf.Sin(x * Mathf.PI))),
                    Ease.OutBack, 1, CycleMode.Restart);
            });
        }

        /// <summary>
        /// Replaces the holder's content, and either element may be null. Both are pinned to the
        /// top-left, and the face is added first, so the later back is drawn over it until it
        /// shrinks away.
        /// </summary>
        private static void Stack(Slot slot, VisualElement back, VisualElement face)
        {
            slot.Card.Clear();
            if (face != null)
            {
                Absolute(face);
            }
            if (back != null)
            {
                Absolute(back);
            }
            if (face != null)
            {
                slot.Card.Add(face);
            }
            if (back != null)
            {
                slot.Card.Add(back);
            }
        }

        private static void Absolute(VisualElement e)
        {
            e.style.position = Position.Absolute;
            e.style.left = 0f;
            e.style.top = 0f;
        }

        /// <summary>
        /// Schedules a step as a PrimeTween delay with _root as its target; every step of the
        /// sequence is queued through here.
        /// </summary>
        private void After(float seconds, Action then)
        {
            Tween.Delay(_root, seconds).OnComplete(_root, _ => then());
        }

        /// <summary>
        /// Holds the parts of one seat's column that later steps change: Card holds the back/face
        /// pair, Glow and Badge mark a tie or the dealer, and Status shows the tie label.
        /// </summary>
        private sealed class Slot
        {
            public VisualElement Col;
            public VisualElement Card;
            public VisualElement Glow;
            public VisualElement Badge;
            public Label Status;
            public int Shown = -1;
        }
    }
}
