/*
 * A one-line home-page strip that shows the newest public chat message, built with Unity UI
 * Toolkit. `Start` loads the blocked players, then one chat page, shows the newest unblocked
 * message without animation and then subscribes through `ChatLive`. Live messages and resync pages
 * both go through `Show`, which drops a repeat of the last id. `Swap` replaces the single current
 * line inside the clipping viewport, either at once or with a slide. `_disposed` is checked after
 * every await and in the live handler, so results that arrive after `Dispose` are dropped.
 */
using System;
using System.Collections.Generic;
using Fenverel.Core.Audio;
using Fenverel.Core.UI;
using Fenverel.Core.Loc;
using Fenverel.Social;
using PrimeTween;
using UnityEngine;
using UnityEngine.UIElements;


namespace Fenverel.Shell.Home
{
    /// One-line global chat strip on the home page: avatar, name (gold
    /// for supporters) and text sliding up one message per new arrival.
    public sealed class HomeChatStrip : VisualElement
    {
        private const float AvatarSize = 22;

        /// <summary>
        /// The width of the pill at the right end. It is also the left edge of the message
        /// viewport.
        /// </summary>
        private const float PillW = 118;
        private const float EndW = 108;

        /// <summary>
        /// Not readonly because `Relayout` changes it.
        /// </summary>
        private float _width;
        private readonly float _height;

        private readonly VisualElement _disc;
        private readonly VisualElement _viewport;
        private readonly VisualElement _pill;
        private readonly Label _share;
        private readonly VisualElement _emoji;
        /// <summary>
        /// The element shown at the moment, either a message line or a notice. `Swap` replaces it.
        /// </summary>
        private VisualElement _line;
        private ChatLive _live;
        /// <summary>
        /// The id of the last message shown, which `Show` uses to drop repeats.
        /// </summary>
        private string _lastId;
        /// <summary>
        /// Guards `Start` against running twice. It is reset on failure so that a later `Start` can
        /// try again.
        /// </summary>
        private bool _started;
        private bool _disposed;
        /// <summary>
        /// Filled once in `Start`. Messages from these user ids are never shown.
        /// </summary>
        private readonly HashSet<string> _blocked = new HashSet<string>();

        public HomeChatStrip(float width, float height, Action onTap)
        {
            _width = width;
            _height = height;
            name = "home-chat";
            style.width = width;
            style.height = height;

            var frame = Kk.Solid(KkColors.Hex(0x0E1729, 0.94f), height / 2, KkColors.Faint(0.10f), 1);
            frame.Fill();
            Add(frame);

            // The pill is inset 3 px top and bottom. The disc inside it is inset a further 2 px:
            // with height 36 the pill is 30 tall, and the disc is a 26 px square at x = 118 − 2 −
            // 26 = 90.
            var pill = _pill = Kk.Solid(KkColors.Hex(0x16223B, 1f), (height - 6) / 2,
                KkColors.Faint(0.14f), 1);
            pill.pickingMode = PickingMode.Ignore;
            Add(pill);
            var disc = _disc = Kk.Solid(KkColors.Hex(0x0B1428, 1f), (height - 10) / 2,
                KkColors.Faint(0.20f), 1);
            disc.style.alignItems = Align.Center;
            disc.style.justifyContent = Justify.Center;
            disc.Add(KkUi.Icon("hm_bubble", 15));
            KkUi.Place(disc, PillW - 2 - (height - 10), 2, height - 10, height - 10, PillW);
            pill.Add(disc);
            var share = Kk.Text(Fenverel.Core.Loc.Loc.Tr("chat.home"), 12, KkFont.BoldKufam,
                KkColors.TextPrimary, TextAnchor.MiddleCenter);
            // The label takes the part of the pill to the left of the disc, less 6 px of spacing.
            KkUi.Place(share, 8, 0, PillW - 8 - (height - 10) - 6, height - 6, PillW);
            share.Fit();
            pill.Add(share);

            var shareLabel = _share = Kk.Text(Fenverel.Core.Loc.Loc.Tr("home.chat_tap"), 13.5f,
                KkFont.SemiBoldKufam, KkColors.TextPrimary, TextAnchor.MiddleCenter);
            shareLabel.Fit();
            Add(shareLabel);

            var icon = _emoji = KkUi.Icon("hm_smile", 18);
            icon.pickingMode = PickingMode.Ignore;
            Add(icon);

            // Clipping window for the message lines and notices.
            _viewport = Kk.Box("lines");
            // Hidden overflow clips lines while they slide in and out.
            _viewport.style.overflow = Overflow.Hidden;
            _viewport.pickingMode = PickingMode.Ignore;
            Add(_viewport);

            Layout(width);

            this.Tap(onTap);
            // Stays in place until `Start` replaces it.
            ShowNotice(Fenverel.Core.Loc.Loc.Tr("chat.loading"));
        }

        public void Relayout(float width)
        {
            // Skips a layout pass when the width has not changed.
            if (Mathf.Approximately(width, _width)) return;
            Layout(width);
        }

        private void Layout(float width)
        {
            _width = width;
            style.width = width;
            KkUi.Place(_pill, width - 3 - PillW, 3, PillW, _height - 6, width);
            KkUi.Place(_share, 12, 0, 58, _height, width);
            KkUi.Place(_emoji, 84, (_height - 18) / 2, 18, 18, width);
            // The viewport runs from the pill width up to 14 px before the right pill. With width
            // 360 the right edge is 360 − 3 − 118 − 14 = 225, so the viewport is 107 wide.
            var left = PillW;
            var right = width - 3 - PillW - 14;
            KkUi.Place(_viewport, left, 0, right - left, _height, width);
            // A line already on screen gets the new cap. Lines built later read it through
            // `ViewportWidth`.
            if (_line != null) _line.style.maxWidth = right - left;
        }

        /// How wide a line can be. At a 0 max-width the shrink rules collapse the line.
        private float ViewportWidth => _viewport.style.width.value.value;

        public async void Start()
        {
            if (_started) return;
            _started = true;
            // Without the social API only a sign-in notice is shown. `_started` stays true, so
            // later calls return at once.
            if (!SocialApi.Available)
            {
                ShowNotice(Fenverel.Core.Loc.Loc.Tr("chat.sign_in"));
                return;
            }

            try
            {
                var blocked = await SocialApi.Blocked();
                if (_disposed) return;
                // If the blocked list fails to load, the set stays empty and loading goes on.
                if (blocked.Ok)
                {
                    foreach (var b in blocked.Value) _blocked.Add(b.UserId);
                }

                var page = await SocialApi.ChatPage(null);
                if (_disposed) return;
                if (!page.Ok)
                {
                    ShowNotice(Fenverel.Core.Loc.Loc.Tr("chat.unreachable"));
                    // Cleared so that a later `Start` can try again after the unreachable notice.
                    _started = false;
                    return;
                }
                var newest = Newest(page.Value);
                if (newest != null) Show(newest, false);
                else ShowNotice(Fenverel.Core.Loc.Loc.Tr("chat.empty"));

                Listen();
            }
            catch (Exception e)
            {
                Debug.LogWarning("[HomeChat] " + e.Message);
                _started = false;
            }
        }

        /// <summary>
        /// Because of `&gt;=`, the later of two messages with the same time wins. Returns null for
        /// an empty page or one where every sender is blocked.
        /// </summary>
        private ChatMessage Newest(List<ChatMessage> lines)
        {
            ChatMessage newest = null;
            foreach (var m in lines)
            {
                if (_blocked.Contains(m.UserId)) continue;
                if (newest == null || m.CreatedAt >= newest.CreatedAt) newest = m;
            }
            return newest;
        }

        private void Listen()
        {
            // Only one live subscription is ever made, even if this is called again.
            if (_live != null) return;
            _live = new ChatLive();
            _live.Message += m =>
            {
                if (!_disposed && !_blocked.Contains(m.UserId)) Show(m, true);
            };
            _live.Resync += Resync;
            _live.Start();
        }

        /// <summary>
        /// Reloads the first page and slides in its newest message. `Show` drops it if it is the
        /// one already on screen.
        /// </summary>
        private async void Resync()
        {
            try
            {
                var page = await SocialApi.ChatPage(null);
                if (_disposed || !page.Ok) return;
                var newest = Newest(page.Value);
                if (newest != null) Show(newest, true);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[HomeChat] resync: " + e.Message);
            }
        }

        public void Dispose()
        {
            // Set first so that awaits still pending in `Start` or `Resync` drop their results.
            _disposed = true;
            if (_live == null) return;
            _live.Dispose();
            _live = null;
        }

        /// <summary>
        /// A notice spans the whole viewport and always swaps in without animation. It leaves
        /// `_lastId` as it is.
        /// </summary>
        private void ShowNotice(string text)
        {
            var l = Kk.Text(text, 11f, KkFont.Kufam, KkColors.TextSecondary, TextAnchor.MiddleRight);
            l.style.position = Position.Absolute;
            l.style.left = 0;
            l.style.right = 0;
            l.style.top = 0;
            l.style.height = _height;
            l.Fit();
            Swap(l, false);
        }

        private void Show(ChatMessage m, bool live)
        {
            // A message with a null id is never treated as a repeat.
            if (m.Id != null && m.Id == _lastId) return;
            _lastId = m.Id;
            Swap(Line(m), live);
            if (!live) return;
            // Only live arrivals bounce the chat disc; the first load stays still.
            KkMotion.Bounce(_disc, 0.18f, 0.36f);
        }

        private VisualElement Line(ChatMessage m)
        {
            var line = Kk.Box(null);
            // In RTL the avatar, name and bubble run right to left, anchored to the right edge.
            line.style.flexDirection = Fenverel.Core.Loc.Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
            line.style.alignItems = Align.Center;
            line.style.position = Position.Absolute;
            line.style.top = 0;
            line.style.height = _height;
            if (Fenverel.Core.Loc.Loc.IsRtl) line.style.right = 0; else line.style.left = 0;
            // Caps the line at the viewport width read when the line is built. `Layout` updates it
            // for the current line.
            line.style.maxWidth = ViewportWidth;

            var ava = Fenverel.Shell.Data.AvatarImages.Face(m.AvatarId, AvatarSize);
            line.Add(ava);
            line.Add(KkUi.Gap(7, 0));

            // Name + ":" keep their full width, the bubble takes whatever is left and
            // clips a long message instead of squashing it out.
            var name = Kk.Text(m.Name + " :", 12f, KkFont.BoldKufam,
                m.Subscriber ? KkColors.Gold500 : KkColors.Hex(0xF5C84C),
                TextAnchor.MiddleCenter);
            name.style.flexShrink = 0;
            name.style.maxWidth = 120;
            name.style.overflow = Overflow.Hidden;
            line.Add(name);
            line.Add(KkUi.Gap(8, 0));

            var bubble = Kk.Solid(KkColors.Hex(0x1B2740, 0.95f), (_height - 8) / 2,
                KkColors.Faint(0.08f), 1);
            bubble.style.height = _height - 8;
            // Shrinking and a zero min-width let the bubble get narrower than its text, so a long
            // message is cut instead of pushing the name out.
            bubble.style.flexShrink = 1;
            bubble.style.minWidth = 0;
            bubble.style.justifyContent = Justify.Center;
            bubble.style.paddingLeft = 12;
            bubble.style.paddingRight = 12;
            bubble.style.overflow = Overflow.Hidden;
            var text = Kk.Text(m.Text ?? "", 11.5f, KkFont.Kufam, KkColors.TextPrimary,
                TextAnchor.MiddleRight);
            text.style.flexShrink = 1;
            text.style.overflow = Overflow.Hidden;
            text.style.textOverflow = TextOverflow.Ellipsis;
            // Keeps the message on one line and ends cut text with an ellipsis.
            text.style.whiteSpace = WhiteSpace.NoWrap;
            bubble.Add(text);
            line.Add(bubble);
            return line;
        }

        /// Old line slides up and out, the new one slides up into place.
        private void Swap(VisualElement next, bool animate)
        {
            // The new element is added at once. The old one is removed right away, or after its
            // fade when animating.
            var old = _line;
            _line = next;
            _viewport.Add(next);
            if (!animate)
            {
                if (old != null) old.RemoveFromHierarchy();
                return;
            }

            // Starts 80% of the height below its place, for example 28.8 px at height 36, and
            // slides up with a slight overshoot.
            KkMotion.Translate(next, new Vector2(0, _height * 0.8f), Vector2.zero,
                0.42f, 0f, Ease.OutBack);
            KkMotion.Opacity(next, 0, 1, 0.30f, 0f, Ease.OutCubic);
            if (old == null) return;
            // Stops any slide-in still running on the old line, so it does not fight the
            // slide-out.
            KkMotion.StopAll(old);
            KkMotion.Translate(old, Vector2.zero, new Vector2(0, -_height * 0.8f),
                0.30f, 0f, Ease.InCubic);
            // Removal is tied to the 0.26 s fade, which ends before the 0.30 s slide.
            var fade = KkMotion.Opacity(old, 1, 0, 0.26f, 0f, Ease.OutCubic);
            fade.OnComplete(old, e => e.RemoveFromHierarchy(), true);
        }
    }
}
