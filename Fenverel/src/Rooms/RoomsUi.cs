/*
 * Builds the room lobby's reusable UI Toolkit pieces. There are static factories plus three small
 * element classes. Each factory creates an element, sizes it with inline styles and returns it for
 * the caller to place, and none of them keeps state. WalletChips is the one piece tied to shared
 * data: it reads WalletStore once when built, and listens to its Changed event only while it sits
 * on a panel. Spinner draws a still arc that Spin turns with an endless PrimeTween, and Chip keeps
 * its own selection flag so that only a real change to selected plays a bounce.
 */
using System;
using PrimeTween;
using UnityEngine;
using UnityEngine.UIElements;
using Fenverel.Core;
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using Fenverel.Shell.Data;

namespace Fenverel.Rooms
{
    /// <summary>The Plaza's widgets.</summary>
    public static class RoomsUi
    {
        /// <summary>A room photo, cover to fill: the majlis under a theme wash.</summary>
        public static VisualElement Photo(float w, float h, float radius = 16f)
        {
            // The base is a rounded solid, and the hidden overflow below clips both the image and
            // the wash to its corners.
            var photo = Kk.Solid(KkColors.BgDeep, radius);
            photo.style.width = w;
            photo.style.height = h;
            photo.style.overflow = Overflow.Hidden;
            // ScaleAndCrop fills the whole box at the image's own aspect, cropping the excess
            // instead of leaving bars.
            var img = Kk.Fill(Kk.Image(KkUi.Tex("majlis"), ScaleMode.ScaleAndCrop));
            photo.Add(img);
            // A four-stop gradient at 45% and 55% alpha on the two ends, fully clear between 0.18
            // and 0.72, so only the edges darken.
            var wash = new KkBox(Color.clear, Color.clear, 0, 90)
                .Stops(new[] { KkColors.Hex(0x0d0805, 0.45f), KkColors.Hex(0x0d0805, 0), KkColors.Hex(0x0d0805, 0), KkColors.Hex(0x0d0805, 0.55f) },
                    new[] { 0f, 0.18f, 0.72f, 1f });
            // Added after the image, the filled wash lies over it across the whole photo.
            Kk.Fill(wash);
            photo.Add(wash);
            return photo;
        }

        /// <summary>A player's face; a glass disc with a user icon when there is no avatar.</summary>
        public static VisualElement Face(string avatarId, float size = 32f)
        {
            // Null and empty ids both get the placeholder; any other id goes to AvatarImages
            // unchecked.
            if (string.IsNullOrEmpty(avatarId))
            {
                // A radius of half the size makes a circle; at size 40 the icon is 22.
                var blank = Kk.Solid(KkColors.GlassFillStrong, size / 2, KkColors.GlassStroke);
                blank.style.width = size; blank.style.height = size;
                blank.style.flexShrink = 0;
                blank.style.alignItems = Align.Center;
                blank.style.justifyContent = Justify.Center;
                blank.Add(KkUi.Icon("user", size * 0.55f));
                return blank;
            }
            return AvatarImages.Face(avatarId, size);
        }

        /// <summary>The state pill on a room's cover — its colour is its whole meaning.</summary>
        public static VisualElement StatusPill(RoomStatus status)
        {
            string key; Color color;
            // Any status other than Full or Private, whatever its value, shows as open in the
            // success colour.
            switch (status)
            {
                case RoomStatus.Full: key = "rooms.status_full"; color = KkColors.StateWarning; break;
                case RoomStatus.Private: key = "rooms.status_private"; color = KkColors.StateLocked; break;
                default: key = "rooms.status_open"; color = KkColors.StateSuccess; break;
            }
            // A radius of 999 fully rounds the 20-high pill; the fill is the status colour at 18%
            // alpha under text in the full colour.
            var pill = Kk.Solid(KkColors.WithAlpha(color, 0.18f), 999);
            pill.style.flexShrink = 0;
            pill.style.paddingLeft = 8; pill.style.paddingRight = 8;
            pill.style.height = 20;
            pill.style.justifyContent = Justify.Center;
            pill.Add(Kk.Text(Loc.Tr(key), 10, KkFont.BodyBold, color));
            return pill;
        }

        /// <summary>A fee stamp: `٠` free, otherwise the number and the coin.</summary>
        public static VisualElement Fee(int amount)
        {
            var fee = KkUi.Row(0, Align.Center);
            fee.style.flexShrink = 0;
            var n = Kk.Text(RoomsText.Fee(amount), 14, KkFont.BodyBold, KkColors.Gold300);
            // Only a positive amount is forced left-to-right and gets the coin; zero or a negative
            // amount shows the RoomsText.Fee text alone.
            if (amount > 0) n.languageDirection = LanguageDirection.LTR;
            fee.Add(n);
            if (amount > 0)
            {
                fee.Add(KkUi.Gap(4));
                fee.Add(KkUi.Icon("gold", 16));
            }
            return fee;
        }
        /// <summary>A settings row: the control at one end, its label at the other.</summary>
        public static VisualElement SettingRow(string label, VisualElement control, float width)
        {
            var row = KkUi.Row(0, Align.Center);
            row.style.width = width;
            row.style.height = 36;
            row.style.justifyContent = Justify.SpaceBetween;
            // The control goes first and the label last, so SpaceBetween pushes them to opposite
            // ends; the label has a fixed 96 width and is anchored right.
            row.Add(control);
            var l = Kk.Text(label, 13, KkFont.BodyBold, KkColors.TextSecondary, TextAnchor.MiddleRight);
            l.style.width = 96;
            Kk.Fit(l, 8);
            row.Add(l);
            return row;
        }
        /// <summary>Put a room code on the device clipboard, so a player can share it
        /// through any other app. True when there was a code to put there.</summary>
        public static bool CopyCode(string code)
        {
            // Without a code the clipboard is left as it was.
            if (string.IsNullOrEmpty(code)) return false;
            GUIUtility.systemCopyBuffer = code;
            return true;
        }

        /// <summary>A loading spinner: an arc, turning.</summary>
        public static VisualElement Spinner(float size = 24f)
        {
            var s = Kk.Box("spinner");
            s.style.width = size;
            s.style.height = size;
            s.style.flexShrink = 0;
            // The radius is half the smaller side less 2, so the 2.5 stroke stays inside the box
            // (size 24 gives radius 10); the arc's missing quarter is what makes the turning
            // visible.
            s.generateVisualContent += ctx =>
            {
                var rect = ctx.visualElement.contentRect;
                var p = ctx.painter2D;
                p.strokeColor = KkColors.Coral;
                p.lineWidth = 2.5f;
                p.lineCap = LineCap.Round;
                p.BeginPath();
                p.Arc(rect.center, Mathf.Min(rect.width, rect.height) / 2 - 2, Angle.Degrees(0), Angle.Degrees(270));
                p.Stroke();
            };
            return s;
        }
        public static Tween Spin(VisualElement e)
        {
            // Turns once every 0.9 s at constant speed, and cycles -1 repeats forever, so the
            // returned tween is the caller's only handle for stopping it.
            return Tween.Custom(e, 0, 360, 0.9f, (x, d) => KkUi.Rotate(x, d), ease: Ease.Linear, cycles: -1);
        }
        /// <summary>The two currencies, read from the wallet store and repainted whenever it
        /// changes while the chips are on a panel.</summary>
        public sealed class WalletChips : VisualElement
        {
            public readonly KkCurrencyChip Gems, Coins;

            /// <summary>
            /// Both chips share the one tap callback.
            /// </summary>
            public WalletChips(Action onTap)
            {
                style.flexDirection = FlexDirection.Row;
                style.alignItems = Align.Center;
                pickingMode = PickingMode.Ignore; // children catch their own taps
                Gems = new KkCurrencyChip(true, onTap);
                Coins = new KkCurrencyChip(false, onTap);
                Add(Gems);
                Add(KkUi.Gap(8));
                Add(Coins);
                // The first values are set without animation; only later store changes animate.
                Gems.Set(WalletStore.Gems);
                Coins.Set(WalletStore.Coins);
                // The store holds Paint only while the chips are on a panel, and a chip row that
                // is detached and then reattached subscribes again.
                RegisterCallback<AttachToPanelEvent>(_ =>
                    WalletStore.Changed += Paint);
                RegisterCallback<DetachFromPanelEvent>(_ =>
                    WalletStore.Changed -= Paint);
            }

            /// <summary>Paint the wallet as the store holds it just now.</summary>
            private void Paint()
            {
                Gems.Set(WalletStore.Gems, roll: true);
                Coins.Set(WalletStore.Coins, roll: true);
            }

            /// <summary>Play the chips' intro, from the wallet as it reads now.</summary>
            public void Intro(float delay = 0.3f)
            {
                Gems.Intro(WalletStore.Gems, delay);
                // Coins start 0.05 s after gems for a small stagger.
                Coins.Intro(WalletStore.Coins, delay + 0.05f);
            }
        }

        /// <summary>One option pill, used by the plaza's pickers.</summary>
        public sealed class Chip : VisualElement
        {
            readonly Label _label;
            /// <summary>
            /// Starts false, and the constructor's Paint then sets it to the given state.
            /// </summary>
            bool _selected;

            public Chip(string label, bool selected, Action onTap, float height = 28f, float fontSize = 12f)
            {
                style.height = height;
                style.flexShrink = 0;
                style.paddingLeft = 12; style.paddingRight = 12;
                style.justifyContent = Justify.Center;
                // Half the height as radius makes the chip a pill.
                Kk.Radius(this, height / 2);
                _label = Kk.Text(label, fontSize, KkFont.BodyMedium, KkColors.TextSecondary);
                Add(_label);
                Kk.Tap(this, onTap, Cue.UiTap);
                Paint(selected, animate: false);
            }

            /// <summary>Change the label, keep its styling — for one chip repainting its own
            /// text without rebuilding the row around it.</summary>
            public void SetText(string text) { _label.text = text; }

            public void Paint(bool selected, bool animate = true)
            {
                // The bounce plays only when animation is asked for, the state actually changed,
                // and the new state is selected; deselecting or repainting the same state just
                // restyles.
                bool changed = selected != _selected;
                _selected = selected;
                style.backgroundColor = selected ? KkColors.WithAlpha(KkColors.Coral, 0.18f) : KkColors.GlassFill;
                Kk.Border(this, selected ? KkColors.Coral : KkColors.GlassStroke, 1);
                _label.style.color = selected ? KkColors.TextPrimary : KkColors.TextSecondary;
                if (animate && changed && selected) KkMotion.Bounce(this, 0.1f, 0.4f);
            }
        }

        /// <summary>The ring an avatar waits in: a glass disc with a dashed ring round it.</summary>
        public sealed class DashedCircle : VisualElement
        {
            public DashedCircle(float size)
            {
                style.width = size;
                style.height = size;
                style.flexShrink = 0;
                pickingMode = PickingMode.Ignore;
                // Paint is static and reads everything from the context, so every ring shares the
                // one method.
                generateVisualContent += Paint;
                KkPress.MarkShape(this, size / 2);
            }

            private static void Paint(MeshGenerationContext ctx)
            {
                var rect = ctx.visualElement.contentRect;
                var p = ctx.painter2D;
                var c = rect.center;
                // At size 48, r = (48 - 1.5) / 2 = 23.25.
                float r = (Mathf.Min(rect.width, rect.height) - 1.5f) / 2f; // inset by the stroke width
                p.fillColor = KkColors.GlassFill;
                p.BeginPath();
                p.Arc(c, r, Angle.Degrees(0), Angle.Degrees(360));
                p.Fill();
                p.strokeColor = KkColors.GlassStroke;
                p.lineWidth = 1.5f;
                // 24 slots of 15° each; every dash covers 55% of its slot, 8.25°, leaving a 6.75°
                // gap.
                const int n = 24;
                float seg = 360f / n;
                for (int i = 0; i < n; i++) // n dashes, an even gap between each pair
                {
                    p.BeginPath();
                    p.Arc(c, r, Angle.Degrees(i * seg), Angle.Degrees(i * seg + seg * 0.55f));
                    p.Stroke();
                }
            }
        }
    }
}
