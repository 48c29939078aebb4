/*
 * Builds two table overlays with UI Toolkit and PrimeTween. HandCallOverlay reads the finished
 * FenverelState once in its constructor and lays out the pieces in order: it finds the winning seat,
 * works out credit and penalty from the config, then adds a looping glow, an optional card fan,
 * the animated ending word, a subtitle and, for the local player only, two score chips.
 * FinishChoicePanel keeps the current Kan/Shofoh choice in _kan. Tapping a card goes through Pick,
 * which restyles both cards and relabels the confirm button, and Confirm sends the choice to
 * TableController. A poll every 200 ms repaints the countdown badge from the controller's clock.
 */
using PrimeTween;
using UnityEngine;
using UnityEngine.UIElements;
using Fenverel.Core.Audio;
using Fenverel.Core.UI;
using Fenverel.Domain;

namespace Fenverel.Table
{
    /// <summary>The six ending ceremonies: a glow burst, the name spoken
    /// large, then the credit/penalty floating up.</summary>
    public sealed class HandCallOverlay
    {
        public readonly VisualElement Root;

        /// <param name="mine">Whether the local player ends the hand — the
        /// payment reveal shows only then.</param>
        public HandCallOverlay(FenverelState g, HandEnding ending, bool mine = true)
        {
            Root = Kk.Box("hand-call").Fill();

            var cfg = g.Config;
            bool shofoh = ending is HandEnding.Shofoh or HandEnding.ShofohColor or HandEnding.ShofohSuit;
            // Shofoh endings credit the seat that called Shofoh, and every other ending credits
            // the round winner. If that seat is null, GetValueOrDefault falls back to seat 0.
            int winner = (shofoh ? g.ShofohSeat : g.RoundWinner).GetValueOrDefault();
            var caller = SeatCast.At(cfg.SeatCount, winner);
            var tier = g.ShofohTier ?? HandTier.Plain;
            // t is the tier implied by a Hand ending (Color, Suit, otherwise Plain). It is used only
            // by the branch below where a Shofoh was called but the hand ended otherwise.
            var t = ending == HandEnding.HandColor ? HandTier.Color
                : ending == HandEnding.HandSuit ? HandTier.Suit : HandTier.Plain;
            int credit, penalty;
            // When a Shofoh seat exists but the ending is not Shofoh, the amounts use the Shofoh
            // tables at tier t and the credit is doubled. For example, HandColor gives credit = 2 ×
            // ShofohCredit(Color). Every other case reads the table for its own ending.
            if (!shofoh && g.ShofohSeat != null) { credit = 2 * cfg.ShofohCredit(t); penalty = cfg.ShofohNeverDescendedPenalty(t); }
            else switch (ending)
                {
                    case HandEnding.Kan: credit = cfg.KanCredit; penalty = cfg.KanNeverDescendedPenalty; break;
                    case HandEnding.Hand: credit = cfg.HandCredit(HandTier.Plain); penalty = cfg.HandNeverDescendedPenalty(HandTier.Plain); break;
                    case HandEnding.HandColor: credit = cfg.HandCredit(HandTier.Color); penalty = cfg.HandNeverDescendedPenalty(HandTier.Color); break;
                    case HandEnding.HandSuit: credit = cfg.HandCredit(HandTier.Suit); penalty = cfg.HandNeverDescendedPenalty(HandTier.Suit); break;
                    // Only Shofoh endings reach this branch. They use the recorded ShofohTier,
                    // which defaults to Plain when null.
                    default: credit = cfg.ShofohCredit(tier); penalty = cfg.ShofohNeverDescendedPenalty(tier); break;
                }

            string kind = ending switch
            {
                HandEnding.Kan => "kan",
                HandEnding.Hand => "hand",
                HandEnding.HandColor => "hand_lon",
                HandEnding.HandSuit => "hand_zat",
                HandEnding.Shofoh => "shofoh",
                HandEnding.ShofohColor => "shofoh_lon",
                _ => "shofoh_zat",
            };
            // kind keeps the tier suffix for the large word's text key. name folds all three
            // Shofoh endings into "shofoh", so they share one subtitle key.
            string name = shofoh ? "shofoh" : kind;

            // pulsing glow behind the name
            var glow = KkUi.Glow(KkColors.WithAlpha(KkColors.Gold300, 0.55f));
            glow.Abs(142, 20, 560, 320);
            Root.Add(glow);
            KkMotion.Opacity(glow, 0, 1, 0.24f);
            // The scale swings 0.9 → 1.08 → 0.9 every 0.8 s. A cycle count of -1 with Yoyo repeats
            // the swing without end.
            H.Loop(glow, Tween.Custom(glow, 0.9f, 1.08f, 0.8f, (e, v) => e.style.scale = new Scale(new Vector2(v, v)),
                Ease.InOutSine, -1, CycleMode.Yoyo));

            // The fan takes its suit from the winner's first laid card, so it needs at least one
            // laid card. The Count check skips the fan when there is none.
            if (ending == HandEnding.HandSuit && g.Laid[winner].Count > 0)
            {
                int suit = (int)Kc.Suit(g.Laid[winner][0]);
                // fan the suit's cards out in an arc above the name
                for (int k = 0; k < 14; k++)
                {
                    // Index 13 maps back to rank 0, so both ends of the arc show the same rank.
                    // The card id is suit × 13 + rank.
                    int rank = k == 13 ? 0 : k;
                    var face = H.CardFace(suit * 13 + rank, 40, false);
                    // The x position runs from 102 at k = 0 to 702 at k = 13, in equal steps of
                    // 600/13.
                    float left = 122 + 600f * k / 13f - 20;
                    // The parabola is about 36 at the centre (k = 6.5) and drops to 66 at both
                    // ends, which makes the arc.
                    float top = 36 + 30 * Mathf.Pow((k - 6.5f) / 6.5f, 2);
                    face.At(left, top);
                    // The tilt is about 0.045 rad per step from the centre. The end cards sit at
                    // ±0.29 rad, close to ±17°.
                    face.Rotate((k - 6.5f) * 0.045f * Mathf.Rad2Deg);
                    Root.Add(face);
                    // Each card's entrance starts 0.03 s after the one before it, so the fan
                    // sweeps in from left to right.
                    KkMotion.Enter(face, 0.03f * k, 40);
                }
            }

            var word = Kk.Text(H.T("game.call_" + kind), 76, KkFont.Serif800, KkColors.Gold300).Abs(0, 120, 844, 110);
            word.style.textShadow = new TextShadow { offset = Vector2.zero, blurRadius = 24, color = new Color(0.85f, 0.64f, 0.25f, 0.8f) };
            // The origin is set to the centre so that the scale and tilt below turn around the
            // middle of the text, not its corner.
            word.style.transformOrigin = new TransformOrigin(Length.Percent(50), Length.Percent(50));
            Root.Add(word);
            // Grouped tweens run together: a 0.18 s fade, and a 0.55 s OutBack scale from 0.35 and
            // untilt from -6° that slightly overshoot before settling.
            var seq = Sequence.Create();
            seq.Group(KkMotion.Opacity(word, 0, 1, 0.18f));
            seq.Group(KkMotion.ScaleTo(word, 0.35f, 1f, 0.55f, 0f, Ease.OutBack));
            seq.Group(Tween.Custom(word, -6, 0, 0.55f, (w, v) => w.style.rotate = new Rotate(new Angle(v, AngleUnit.Degree)), Ease.OutBack));
            TableTweens.Track(seq);

            // The subtitle key adds the caller's G value. The caller's display name is passed
            // along as the text argument.
            var sub = Kk.Text(H.T("game.call_" + name + "_body_" + caller.G, caller.DisplayName), 16, KkFont.BodyBold,
                KkColors.TextPrimary).Abs(0, 228, 844, 30);
            Root.Add(sub);
            KkMotion.Enter(sub, 0.25f, 14);

            // payment only concerns you when you end the hand
            if (!mine) return;

            var pays = H.Row(Align.Center);
            // Penalty chips carry "+" and the others label, and credit chips carry "−" and the
            // owner label. FinishChoicePanel uses the same sign rule for its cards.
            pays.Add(ScoreChip("+" + penalty, KkColors.StateDanger, H.T("game.call_others")));
            pays.Add(H.Gap(12));
            pays.Add(ScoreChip("−" + credit, KkColors.StateSuccess, H.T("game.call_owner")));
            var pill = H.CenterAt(270, pays);
            Root.Add(pill);
            KkMotion.Pop(pays, 0.35f, 0.7f, 0.24f);
        }

        static VisualElement ScoreChip(string value, Color color, string label)
        {
            var chip = H.Glass(999, null, null, 1);
            H.Pad(chip, 14, 5, 14, 6);
            var v = H.Text(value, 22, KkFont.RoundedBold, color);
            // Forcing left-to-right keeps the sign in front of the digits even when the UI
            // language is right-to-left.
            v.languageDirection = LanguageDirection.LTR;
            chip.Add(v);
            chip.Add(H.Gap(6));
            chip.Add(H.Text(label, 12, KkFont.BodyBold, KkColors.TextSecondary));
            return chip;
        }
    }

    /// <summary>Lets the local player choose between declaring Kan and
    /// Shofoh: each option shows its credit and penalty with a radio, plus a
    /// confirm button and the turn countdown.</summary>
    public sealed class FinishChoicePanel
    {
        public readonly VisualElement Root;
        readonly TableController _c;
        readonly VisualElement _kanCard, _shofohCard, _secs;
        readonly KkButton _confirm;
        readonly Label _secsText;
        /// <summary>
        /// The panel opens with Kan chosen. The constructor ends with Pick(true) so the cards and
        /// button match this value.
        /// </summary>
        bool _kan = true;
        /// <summary>
        /// -1 never equals a real second count, so the first visible paint always writes the text.
        /// </summary>
        int _shownSecs = -1;

        public FinishChoicePanel(TableController c)
        {
            _c = c;
            var g = c.Game;
            var cfg = g.Config;
            var tier = g.EndingTier;
            string suffix = tier == HandTier.Color ? "_lon" : tier == HandTier.Suit ? "_zat" : "";
            // This line decides the suffix: Color gives "_lon", Plain gives "", and any other tier
            // gives "_zat".
            suffix = tier == HandTier.Color ? "_lon" : tier == HandTier.Plain ? "" : "_zat";

            Root = Kk.Box("finish").Fill();
            var scrim = H.Scrim(H.ScrimColor, null);
            Root.Add(scrim);
            KkMotion.Opacity(scrim, 0, 1, 0.14f);

            var panel = H.Panel(142, 50, 560, 0);
            var sheet = H.Surface(panel);
            sheet.style.alignItems = Align.Center;
            H.Pad(sheet, 26, 16, 26, 16);
            sheet.Add(H.Text(H.T("game.finish_title"), 26, KkFont.SerifBlack, KkColors.TextPrimary));
            sheet.Add(H.Gap(0, 10));
            var options = H.Row(Align.FlexStart);
            _shofohCard = Card(H.T("game.finish_shofoh" + suffix),
                "−" + cfg.ShofohCredit(tier), "+" + cfg.ShofohNeverDescendedPenalty(tier),
                H.T("game.finish_shofoh_body" + suffix), () => Pick(false));
            options.Add(_shofohCard);
            options.Add(H.Gap(14));
            // The Kan title changes when the player descended during this turn. Credit and penalty
            // come from the fixed Kan config whatever the tier.
            _kanCard = Card(H.T(g.DescendedThisTurn ? "game.finish_kan_direct" : "game.finish_kan"),
                "−" + cfg.KanCredit, "+" + cfg.KanNeverDescendedPenalty, H.T("game.finish_kan_body"), () => Pick(true));
            options.Add(_kanCard);
            sheet.Add(options);
            sheet.Add(H.Gap(0, 10));
            _confirm = new KkButton(H.T("game.finish_declare_kan"), Confirm, ButtonStyle.Primary, 508, 48, 16, 17,
                KkFont.RoundedBold, Cue.Confirm);
            sheet.Add(_confirm);

            // countdown badge, shown while the local seat's clock runs
            _secs = Kk.Solid(KkColors.Coral, 17, KkColors.BgDeep, 2).Abs(18, 18, 34, 34);
            _secsText = Kk.Text("", 16, KkFont.MonoBold, Color.white).Fill();
            _secs.Add(_secsText);
            panel.Add(_secs);
            // Painting once right away sets the badge's visibility before the first 200 ms poll
            // runs.
            PaintSeconds();
            Root.schedule.Execute(PaintSeconds).Every(200);

            Root.Add(panel);
            KkMotion.Pop(panel, 0.05f, 0.92f, 0.26f);
            KkMotion.StaggerChildren(options, 0.15f, 14);
            Pick(true, animate: false);
        }

        void PaintSeconds()
        {
            var clock = _c.Clock;
            // The badge shows only when a clock exists, belongs to seat 0 and has a positive
            // total.
            bool on = clock is { Seat: 0 } && clock.Value.Total > 0;
            H.Display(_secs, on);
            if (!on) return;
            // The remaining time is clamped at 0 and rounded up, so 4.2 s shows as 5 and any
            // overrun shows as 0.
            int secs = Mathf.CeilToInt(Mathf.Max(0, clock!.Value.RemainingAt(_c.Now)));
            // Polling runs five times a second, but the text changes and the pop fires only when
            // the whole second changes. In the last five seconds that means one pop per tick.
            if (secs == _shownSecs) return;
            _shownSecs = secs;
            _secsText.text = secs.ToString();
            if (secs <= 5) H.Pop(_secs, 0f, 1.25f, 0.14f);
        }

        static VisualElement Card(string title, string you, string others, string body, System.Action onTap)
        {
            var card = Kk.Solid(H.RowFill, 20, KkColors.GlassStroke);
            card.style.width = 236;
            card.style.flexDirection = FlexDirection.Column;
            card.style.alignItems = Align.FlexEnd;
            H.Pad(card, 18, 12, 18, 12);
            var head = H.Row(Align.Center);
            head.Add(H.Text(title, 20, KkFont.BodyBlack, KkColors.TextPrimary));
            head.Add(H.Gap(8, 0));
            // Style later finds this box as card[0][2]: the head row is the card's first child and
            // the radio is its third. Reordering these adds breaks that lookup.
            head.Add(Kk.Box("radio"));
            card.Add(head);
            card.Add(H.Gap(0, 8));
            card.Add(Value(you, KkColors.StateSuccess, 22, H.T("game.finish_you")));
            card.Add(H.Gap(0, 8));
            card.Add(Value(others, KkColors.StateDanger, 14, H.T("game.finish_others")));
            card.Add(H.Gap(0, 8));
            var bodyText = Kk.Text(body, 10, KkFont.BodyBlack, KkColors.TextSecondary, TextAnchor.UpperRight, true);
            bodyText.style.width = 200;
            card.Add(bodyText);
            card.Tap(onTap);
            return card;
        }

        static VisualElement Value(string v, Color c, float size, string label)
        {
            var r = H.Row(Align.Center);
            // Numbers larger than 20 pt, here the player's own value at 22, use the rounded face.
            // The 14 pt value for others uses the body face.
            var num = H.Text(v, size, size > 20 ? KkFont.RoundedBold : KkFont.BodyBlack, c);
            num.languageDirection = LanguageDirection.LTR;
            r.Add(num);
            r.Add(H.Gap(8, 0));
            r.Add(H.Text(label, 12, KkFont.BodyBold, KkColors.TextSecondary));
            return r;
        }

        void Pick(bool kan, bool animate = true)
        {
            // Confirm reads this field, so the last tapped card decides the declaration.
            _kan = kan;
            Style(_kanCard, kan, animate);
            Style(_shofohCard, !kan, animate);
            _confirm.SetText(H.T(kan ? "game.finish_declare_kan" : "game.finish_declare_shofoh"), animate);
        }

        static void Style(VisualElement card, bool on, bool animate)
        {
            card.style.backgroundColor = on ? new Color(1f, 0.37f, 0.37f, 0.12f) : H.RowFill;
            card.Border(on ? KkColors.Coral : KkColors.GlassStroke, on ? 2 : 1);
            // The radio box is cleared and refilled with a fresh radio each time, so the box holds
            // only one indicator.
            var r = card[0][2];
            r.Clear();
            r.Add(H.Radio(on));
            // The pop runs only for the card being turned on and only when animate is true. This
            // keeps the first selection, made from the constructor, still.
            if (on && animate) KkMotion.Pop(card, 0f, 0.96f, 0.14f);
        }

        void Confirm() { if (_kan) _c.DeclareKan(); else _c.DeclareShofoh(); }
    }
}
