/*
 * Builds a modal coming-soon card with an optional custom title and a single OK that closes it,
 * and animates it on entry. Build places the shadow, card, coral glow, sparkle badge, title, body
 * and button at fixed coordinates. OnEnter starts the badge pop, a pulsing glow, an endless sway
 * on the sparkle and a shimmer on the button.
 */
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using PrimeTween;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Shell
{
    /// <summary>
    /// "Coming soon" — a one-off with a line of copy and a single OK; no state worth a controller.
    /// </summary>
    public sealed class SoonSheet : Sheet
    {
        private readonly string _titleKey;
        private VisualElement _card, _sparkle, _glow;
        private KkButton _ok;

        public SoonSheet(string titleKey = null) { _titleKey = titleKey; }

        protected override void Build()
        {
            // Card origin. Children of the 360-wide card are centred by hand: the 58-wide sparkle
            // sits at (360 - 58) / 2 = 151 and the 160-wide button at 100.
            const float cx = 242, cy = 88;
            Panel.Add(Kk.Shadow(cx, cy, 360, 214, 24, 10, 0.6f));
            _card = new KkBox(KkColors.BgSurface2, KkColors.BgDeep, 22, 90).Stroke(KkColors.GlassStroke).Highlight(KkColors.Faint(0.12f));
            _card.Abs(cx, cy, 360, 214);
            _card.pickingMode = PickingMode.Position;
            Panel.Add(_card);

            // soft coral blush behind the sparkle — a little "look forward to this" energy
            _glow = KkUi.Glow(KkColors.WithAlpha(KkColors.Coral, 0.45f));
            // The negative y lets the glow extend above the card's top edge.
            _glow.Abs(110, -10, 140, 110);
            _card.Add(_glow);

            _sparkle = KkUi.Disc(58, coral: true, KkUi.Icon("icon_sparkle", 30));
            _sparkle.Abs(151, 22, 58, 58);
            _card.Add(_sparkle);

            // With no title key, the title falls back to the generic home.soon string.
            var title = Kk.Text(_titleKey != null ? Loc.Tr(_titleKey) : Loc.Tr("home.soon"),
                22, KkFont.RajdhaniBold, color: KkColors.TextPrimary);
            title.Abs(20, 88, 320, 32);
            Kk.Fit(title, 12);
            _card.Add(title);

            var body = Kk.Text(Loc.Tr("soon_screen.body"), 13, KkFont.Rajdhani,
                color: KkColors.TextSecondary);
            body.Abs(20, 120, 320, 24);
            Kk.Fit(body, 9);
            _card.Add(body);

            _ok = new KkButton(Loc.Tr("guide.ok"), () => Close(), ButtonStyle.Success, 160, 40, 14, 14, KkFont.RajdhaniSemiBold, Cue.UiBack);
            _ok.Abs(100, 156, 160, 40);
            _card.Add(_ok);
        }

        protected override void OnEnter()
        {
            base.OnEnter();
            KkMotion.Pop(_sparkle, 0.12f, 0.4f, 0.5f);
            KkMotion.Glow(_glow, low: 0.6f, high: 1f, grow: 0.12f, period: 2f);
            // Each cycle takes 2.4 s as t goes from 0 to 1. The sine turns the sparkle between +6
            // and -6, passing zero at t = 0, 0.5 and 1. cycles: -1 repeats it indefinitely.
            Tween.Custom(_sparkle, 0f, 1f, 2.4f, (e, t) => KkUi.Rotate(e, Mathf.Sin(t * Mathf.PI * 2f) * 6f),
                Ease.Linear, cycles: -1);
            _ok.Shimmer(2.6f, 0.6f);
        }
    }
}
