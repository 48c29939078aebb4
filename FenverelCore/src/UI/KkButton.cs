/*
 * Implements the shared call-to-action button: a coral gradient layer, an optional shine layer and
 * a fitted label stacked inside a fixed-size rounded element. Taps go through a KkPress
 * manipulator that carries an audio cue. SetStyle recolours the background, border and label for
 * each ButtonStyle and shows the gradient only for Primary; it runs at the end of construction and
 * may be called again at any time. Shimmer builds a clipped, tilted highlight the first time and
 * returns an endless PrimeTween sweep. SetText can crossfade the label, and Enabled both gates
 * presses and fades opacity.
 */
using System;
using Fenverel.Core.Audio;
using PrimeTween;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Core.UI
{
    /// <summary>
    /// Every CTA in the design system — one component, restyled on State swap.
    /// </summary>
    public sealed class KkButton : VisualElement
    {
        private readonly KkBox _gradient;
        private readonly Label _label;
        private readonly KkPress _press;
        private readonly float _width, _height, _radius;
        private VisualElement _shineClip;
        private KkBox _shine;
        /// <summary>
        /// The last style passed to SetStyle; Shimmer reads it once to pick the highlight colour.
        /// </summary>
        private ButtonStyle _style;

        /// <summary>The inner label — for callers that need to tint it post-construction.</summary>
        public Label Label => _label;

        public KkButton(string text, Action onTap = null,
            ButtonStyle kind = ButtonStyle.Primary,
            float width = 120f, float height = 40f, float radius = 14f,
            float fontSize = 13f, KkFont font = KkFont.BodyBold,
            Cue cue = Cue.UiTap)
        {
            _width = width; _height = height; _radius = radius;
            style.width = width;
            style.height = height;
            style.flexShrink = 0f;
            Kk.Radius(this, radius);

            // The gradient is added first and the label last, so the text draws above every
            // background layer.
            _gradient = KkUi.Coral(radius);
            Kk.Fill(_gradient);
            Add(_gradient);

            _label = Kk.Text(text, fontSize, font, KkColors.TextPrimary);
            Kk.Fill(_label);
            // Side padding of 6 keeps the fitted text off the rounded corners.
            _label.style.paddingLeft = _label.style.paddingRight = 6;
            Kk.Fit(_label, 7f);
            Add(_label);

            _press = new KkPress(onTap, cue);
            // Position picking makes the whole button rect hit-testable for the press manipulator.
            pickingMode = PickingMode.Position;
            this.AddManipulator(_press);

            SetStyle(kind);
        }

        public ButtonStyle Style => _style;

        /// <summary>
        /// Repeating shine sweep across the button: starts after <paramref name="delay"/>
        /// seconds and pauses <paramref name="every"/> seconds between sweeps.
        /// </summary>
        public Tween Shimmer(float every = 2.8f, float delay = 0.9f)
        {
            // Built only on the first call; later calls reuse the layer and its colour, so a style
            // swap after the first shimmer keeps the original highlight tint.
            if (_shineClip == null)
            {
                _shineClip = Kk.Fill(Kk.Box("shine"));
                Kk.Radius(_shineClip, _radius);
                _shineClip.style.overflow = Overflow.Hidden;
                // White buttons get a pink highlight, since a white sweep would not show against a
                // white fill.
                var hi = _style == ButtonStyle.White
                    ? new Color(1f, 0.62f, 0.62f) : Color.white;
                _shine = new KkBox(KkColors.WithAlpha(hi, 0), KkColors.WithAlpha(hi, 0),
                    0, 0)
                    .Stops(new[] { KkColors.WithAlpha(hi, 0), KkColors.WithAlpha(hi, 0.42f),
                        KkColors.WithAlpha(hi, 0) },
                        new[] { 0f, .5f, 1f });
                // A 34-wide strip that starts 60 left of the button and overhangs 12 above and
                // below, so after the 18° tilt it still covers the full height.
                Kk.Abs(_shine, -60, -12, 34, _height + 24);
                KkUi.Rotate(_shine, 18f);
                _shineClip.Add(_shine);
                // Inserted just below the label, so the sweep passes behind the text but over the
                // gradient.
                Insert(IndexOf(_label), _shineClip);
            }
            // Reset so that a repeated call starts off the left edge. Example: a 120-wide button
            // sweeps from -60 to 150 in 0.65 s, starting and ending clear of the clip.
            _shine.style.left = -60f;
            var start = -60f;
            var end = _width + 30f;
            // With cycles set to -1 the tween never ends on its own, so the caller must stop the
            // returned tween.
            return PrimeTween.Tween.Custom(_shine, start, end, 0.65f,
                (e, x) => e.style.left = x, Ease.InOutSine,
                cycles: -1, cycleMode: CycleMode.Restart,
                startDelay: delay, endDelay: every);
        }

        /// <summary>
        /// Swap the visual per the design's background/label/border pairs.
        /// The gradient is only shown for Primary.
        /// </summary>
        public void SetStyle(ButtonStyle s)
        {
            _style = s;
            bool primary = s == ButtonStyle.Primary;
            Kk.Show(_gradient, primary);

            // Primary, Ghost and DangerOutline fall to the transparent default, so Primary shows
            // only its gradient and the outline styles show only their border.
            style.backgroundColor = s switch
            {
                ButtonStyle.Danger => KkColors.StateDanger,
                ButtonStyle.White => Color.white,
                ButtonStyle.Secondary => KkColors.GlassFillStrong,
                ButtonStyle.Gold => KkColors.Gold500,
                ButtonStyle.Success => KkColors.StateSuccess,
                _ => new Color(0, 0, 0, 0),
            };
            switch (s)
            {
                case ButtonStyle.Ghost: Kk.Border(this, KkColors.Gold500, 1.5f); break;
                case ButtonStyle.DangerOutline: Kk.Border(this, KkColors.StateDanger, 1.5f); break;
                case ButtonStyle.Secondary: case ButtonStyle.White:
                    // White keeps a transparent border and Secondary takes the glass stroke.
                    Kk.Border(this, s == ButtonStyle.White ? new Color(1, 1, 1, 0)
                        : KkColors.GlassStroke);
                    break;
                // Every other style clears the border to zero width, which removes any outline
                // left by a previous style.
                default: Kk.Border(this, new Color(0, 0, 0, 0), 0); break;
            }

            _label.style.color = s switch
            {
                ButtonStyle.DangerOutline => KkColors.StateDanger,
                ButtonStyle.White or ButtonStyle.Gold => KkColors.Plum,
                ButtonStyle.Ghost => KkColors.Gold300,
                _ => KkColors.TextPrimary,
            };
        }

        /// <summary>The text a crossfade under way swaps in, until it does.</summary>
        private string _fadingTo;

        public void SetText(string text, bool crossfade = false)
        {
            // The text shown, or the one a crossfade under way swaps in, is a no-op in both modes,
            // so repeated calls don't restart a fade.
            if ((_fadingTo ?? _label.text) == text) return;
            // Stopping the label's tweens first means an interrupted crossfade never reaches its
            // completion callback, so only the newest text is applied, even the one still shown.
            if (_fadingTo != null) { PrimeTween.Tween.StopAll(_label); _label.style.opacity = 1f; _fadingTo = null; }
            if (!crossfade || _label.text == text) { _label.text = text; return; }
            PrimeTween.Tween.StopAll(_label);
            _fadingTo = text;
            // Fades out over 0.098 s, swaps the text while the label is invisible, then fades back
            // in over 0.14 s.
            PrimeTween.Tween.Custom(_label, 1f, 0f, 0.098f,
                (l, v) => l.style.opacity = v).OnComplete(_label, l =>
            {
                _fadingTo = null;
                l.text = text;
                PrimeTween.Tween.Custom(l, 0f, 1f, 0.14f,
                    (x, v) => x.style.opacity = v);
            });
        }

        private bool _enabled = true;
        /// <summary>
        /// Disabled buttons fade to half opacity and stop reacting to presses.
        /// </summary>
        public bool Enabled
        {
            get => _enabled;
            set
            {
                // The early return keeps an unchanged value from restarting the fade.
                if (_enabled == value) return;
                _enabled = value;
                _press.Enabled = value;
                // The fade starts from the currently resolved opacity, so toggling mid-fade
                // carries on from where it is toward 1 or 0.5.
                KkMotion.Opacity(this, resolvedStyle.opacity, value ? 1f : .5f, 0.140f, 0f, Ease.OutCubic);
            }
        }
    }
}
