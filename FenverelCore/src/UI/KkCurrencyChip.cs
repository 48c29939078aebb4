/*
 * Shows a currency balance as a label between a wallet button and a currency icon, and animates
 * changes to it. Set either writes the number at once or starts a count-up tween with a bounce, a
 * colour flash and, on gains, an icon pulse. A stored value of -1 means nothing has been shown
 * yet, so the first Set never animates. Intro reveals a known amount by counting up from zero
 * after a delay. Both methods stop the running count-up before starting a new one, so only one
 * tween ever writes the label.
 */
using System;
using PrimeTween;
using UnityEngine;
using UnityEngine.UIElements;
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;

namespace Fenverel.Core.UI
{
    // Glass currency chip: wallet icon + animatable amount + round coin medallion.
    // `night` = dark variant: reversed row, wallet drawn as a dark disc.
    public sealed class KkCurrencyChip : VisualElement
    {
        readonly Label _amount;
        readonly VisualElement _icon;
        /// <summary>
        /// -1 marks "never set": Set then counts from 0 and writes the first value without
        /// animation.
        /// </summary>
        long _value = -1;
        /// <summary>
        /// Kept so a newer Set or Intro can stop it; two live count-ups would fight over the label
        /// text.
        /// </summary>
        Tween _roll;

        // The currency icon — used as the flight destination.
        public VisualElement IconElement => _icon;

        public KkCurrencyChip(bool gem, Action onTap = null, bool night = false)
        {
            // RowReverse puts the wallet at the right end and the currency icon at the left end in
            // the night variant.
            style.flexDirection = night ? FlexDirection.RowReverse : FlexDirection.Row;
            style.alignItems = Align.Center;
            style.height = night ? 36 : 32;
            style.flexShrink = 0;
            style.paddingLeft = night ? 5 : 4;
            style.paddingRight = night ? 9 : 8;
            style.backgroundColor = night ? KkColors.Hex(0x111B30, 0.92f) : KkColors.GlassFill;
            Kk.Radius(this, night ? 18f : 16f);
            Kk.Border(this, night ? KkColors.Faint(0.1f) : KkColors.GlassStroke);

            var wallet = night
                ? Kk.Solid(KkColors.Hex(0x1E2A44), 13f, KkColors.Faint(0.12f))
                : KkUi.Disc(22, true, KkUi.Icon("plus", 14));
            // The night wallet is a plain solid, so it needs its own size, centring and plus icon;
            // the day disc is built with its icon already inside.
            if (night)
            {
                wallet.style.width = 26; wallet.style.height = 26; wallet.style.flexShrink = 0;
                wallet.style.alignItems = Align.Center; wallet.style.justifyContent = Justify.Center;
                wallet.Add(KkUi.Icon("plus", 13));
            }
            Add(wallet);
            Add(KkUi.Gap(night ? 8 : 6));
            _amount = Kk.Text("—", night ? 15 : 14, night ? KkFont.BodyBold : KkFont.Title, KkColors.TextPrimary, TextAnchor.MiddleCenter);
            // Forced left-to-right so digit groups keep their order under a right-to-left locale.
            _amount.languageDirection = LanguageDirection.LTR;
            _amount.style.unityTextAlign = TextAnchor.MiddleCenter;
            _amount.style.minWidth = 26;
            Add(_amount);
            Add(KkUi.Gap(night ? 8 : 6));
            _icon = KkUi.Icon(gem ? "gem" : "gold", night ? 24 : 20);
            Add(_icon);
            if (onTap != null) Kk.Tap(this, onTap, Cue.UiTap);
        }

        public long Value => _value;

        public void Set(long value, bool roll = true)
        {
            // An unchanged balance returns early and does not restart the bounce or the flash.
            if (value == _value) return;
            // Example: first Set(500) finds _value -1, so from is 0, animate is false, and "500"
            // appears at once. A later Set(650) counts 500→650 over 0.9 s with a 0.12 bounce, a
            // gold flash and Bump. Set(600) gets a 0.07 bounce and a coral flash but no Bump.
            long from = _value < 0 ? 0 : _value;
            bool animate = roll && _value >= 0;
            _value = value;
            if (_roll.isAlive) _roll.Stop();
            if (!animate)
            {
                _amount.text = Loc.Loc.Number(value);
                return;
            }
            _roll = KkMotion.CountUp(_amount, from, value, 0.9f, Loc.Loc.Number, 0f);
            KkMotion.Bounce(this, value > from ? 0.12f : 0.07f, 0.36f);
            Tint(value > from ? KkColors.Gold300 : KkColors.CoralLight);
            if (value > from) Bump();
        }

        // Entrance reveal: count up from 0 with a small delay (used by the remount intro).
        public void Intro(long value, float delay = 0f)
        {
            // There is no equality check, so Intro always restarts. A later Set compares against
            // this target value, not against the number currently on screen.
            _value = value;
            if (_roll.isAlive) _roll.Stop();
            _amount.text = Loc.Loc.Number(0);
            _roll = KkMotion.CountUp(_amount, 0, value, 1.1f, Loc.Loc.Number, delay);
        }

        void Tint(Color flash)
        {
            // Fades the label from the flash colour back to the primary text colour over 0.7 s.
            // InQuad holds the flash near full strength early in the fade.
            Tween.Custom(_amount, 0f, 1f, 0.7f,
                (l, t) => l.style.color = Color.Lerp(flash, KkColors.TextPrimary, t), Ease.InQuad);
        }

        // Coin icon pulse when the target's currency changes.
        public void Bump()
        {
            // Public so callers can pulse the icon without changing the amount.
            KkMotion.ScaleTo(_icon, 1.3f, 1f, 0.28f);
        }
    }
}
