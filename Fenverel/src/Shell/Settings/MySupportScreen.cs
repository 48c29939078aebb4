/*
 * Shows the user's own support messages in a scrolling glass panel, each with the admin's reply or
 * a waiting note. Build lays out the panel, the header and a button that opens SupportSheet,
 * paints placeholders and starts Load, and OnReconnected runs Load again. Load takes DevMessages
 * when they are set, or else fetches "/feedback/mine" and turns each entry into a MyMessage. It
 * hands the result to Paint, which always clears the panel and then draws placeholders, a single
 * note or one card per message.
 */
using Fenverel.Core.UI;
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.Net;
using PrimeTween;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Shell.Settings
{
    /// <summary>My support messages with the admin's replies.</summary>
    public sealed class MySupportScreen : ShellScreen
    {
        /// <summary>
        /// The scroll view's content container, which Paint empties and refills on every call.
        /// </summary>
        private VisualElement _content;
        private ScrollView _scroll;
        private const float PanelW = 540f, PanelH = 318f;

        public override void Build()
        {
            _scroll = new ScrollView { mode = ScrollViewMode.Vertical };
            KkUi.Place(_scroll, 152f, 62f, PanelW, PanelH, 844f);
            _scroll.style.backgroundColor = KkColors.GlassFill;
            Kk.Radius(_scroll, 18f);
            Kk.Border(_scroll, KkColors.GlassStroke);
            _scroll.verticalScrollerVisibility = ScrollerVisibility.Hidden;
            _scroll.touchScrollBehavior = ScrollView.TouchScrollBehavior.Clamped;
            _scroll.contentContainer.style.paddingLeft = 16f;
            _scroll.contentContainer.style.paddingRight = 16f;
            _scroll.contentContainer.style.paddingTop = 12f;
            _scroll.contentContainer.style.paddingBottom = 12f;
            _content = _scroll.contentContainer;
            Root.Add(_scroll);
            Header("support.mine_title");
            var add = new KkButton(T("support.new"), () => SupportSheet.Open(Router, Toast));
            KkUi.Place(add, 16f, 18f, 128f, 34f, 844f);
            Root.Add(add);
            // Shows the loading placeholders until Load's result arrives; with loading true, Paint
            // returns before it reads the list, so null is accepted here.
            Paint(null, true);
            Load();
        }

        public override void OnEnter()
        {
            EnterHeader();
            KkMotion.Rise(_scroll, 0.08f);
        }

        /// <summary>
        /// Fetching again after a reconnect lets a panel that shows the unreachable note be filled
        /// with messages.
        /// </summary>
        public override void OnReconnected() => Load();

        private async void Load()
        {
            // When DevMessages is set, it is painted directly and no request is made.
            if (DevMessages != null) { Paint(DevMessages, false); return; }
            ApiResult r;
            // On an exception the method only logs and returns, so the placeholders stay on screen
            // and keep pulsing.
            try { r = await Api.Get("/feedback/mine"); }
            catch (Exception exception) { Debug.LogException(exception); return; }
            // After the await, nothing is painted if Alive is false.
            if (!Alive) return;
            var list = new List<MyMessage>();
            // Entries that are not dictionaries, or that MyMessage.From turns into null, are
            // dropped, so the list can be shorter than r.List.
            if (r.Ok && r.List != null) foreach (var o in r.List) { var m = MyMessage.From(o as Dictionary<string, object>); if (m != null) list.Add(m); }
            // A failed request passes null, which Paint shows as the unreachable note; a
            // successful request with no usable entries shows the empty note.
            Paint(r.Ok ? list : null, false);
        }

        public static List<MyMessage> DevMessages;

        private void Paint(List<MyMessage> list, bool loading)
        {
            // Stopping the tweens before Clear ends the endlessly repeating placeholder pulses
            // together with their elements.
            foreach (var c in _content.Children()) Tween.StopAll(c);
            _content.Clear();
            if (loading)
            {
                for (var i = 0; i < 3; i++)
                {
                    var sk = KkUi.Glass(14f);
                    sk.style.height = 64f;
                    sk.style.marginBottom = 8f;
                    sk.style.flexShrink = 0f;
                    _content.Add(sk);
                    var phase = i * 0.18f;
                    // Each pass of t from 0 to 1 takes 1.2 s and covers one full sine period, so
                    // opacity swings between 0.20 and 0.70. The phases 0, 0.18 and 0.36 keep the
                    // three bars out of step, and -1 makes the pulse repeat without end.
                    Tween.Custom(sk, 0f, 1f, 1.2f, (e, t) => e.style.opacity = 0.45f + 0.25f * Mathf.Sin((t + phase) * Mathf.PI * 2f), Ease.Linear, -1);
                }
                return;
            }
            if (list == null || list.Count == 0)
            {
                // A null list means the request failed, and an empty one means the user has no
                // messages yet.
                var empty = Kk.Text(T(list == null ? "social.unreachable" : "support.mine_empty"), 13f, KkFont.BodySemiBold, KkColors.TextSecondary, TextAnchor.MiddleCenter, wrap: true);
                empty.style.marginTop = 110f;
                empty.style.alignSelf = Align.Stretch;
                _content.Add(empty);
                return;
            }
            var d = 0;
            foreach (var m in list)
            {
                var card = Kk.Solid(KkColors.Faint(0.05f), 14f);
                card.style.marginBottom = 8f;
                card.style.paddingLeft = 12f;
                card.style.paddingRight = 12f;
                card.style.paddingTop = 8f;
                card.style.paddingBottom = 8f;
                var head = KkUi.Row(0f, Align.Center);
                KkUi.FigmaRow(head);
                head.Add(Kk.Text(Fenverel.Shell.Profile.EditProfileScreen.NameDate(m.At), 10f, KkFont.BodyMedium, KkColors.TextSecondary, TextAnchor.MiddleRight));
                // This spacer grows to fill the row, which pushes the kind pill to the far end
                // away from the date.
                var spring = new VisualElement();
                spring.style.flexGrow = 1f;
                head.Add(spring);
                // Only the kind "support" gets the coral tint; every other kind gets the neutral
                // fill.
                var pill = Kk.Solid(m.Kind == "support" ? KkColors.WithAlpha(KkColors.Coral, 0.25f) : KkColors.Faint(0.1f), 9f);
                pill.style.paddingLeft = 8f;
                pill.style.paddingRight = 8f;
                pill.style.height = 20f;
                pill.style.justifyContent = Justify.Center;
                pill.Add(Kk.Text(m.Label, 10f, KkFont.BodySemiBold, KkColors.TextPrimary, TextAnchor.MiddleCenter));
                head.Add(pill);
                card.Add(head);
                // For right-to-left languages the text is anchored to the right.
                var msg = Kk.Text(m.Text, 12f, KkFont.BodyMedium, KkColors.TextPrimary, Loc.IsRtl ? TextAnchor.UpperRight : TextAnchor.UpperLeft, wrap: true);
                msg.style.marginTop = 6f;
                msg.style.alignSelf = Align.Stretch;
                card.Add(msg);
                // the admin's answer box — or the wait note
                var reply = Kk.Solid(m.Reply != null ? KkColors.WithAlpha(KkColors.StateSuccess, 0.14f) : KkColors.Faint(0.04f), 10f);
                reply.style.marginTop = 8f;
                reply.style.paddingLeft = 10f;
                reply.style.paddingRight = 10f;
                reply.style.paddingTop = 6f;
                reply.style.paddingBottom = 6f;
                var h2 = Kk.Text(T(m.Reply != null ? "support.reply_from" : "support.waiting"), 10f, KkFont.BodySemiBold, m.Reply != null ? KkColors.StateSuccess : KkColors.TextSecondary, Loc.IsRtl ? TextAnchor.UpperRight : TextAnchor.UpperLeft);
                h2.style.alignSelf = Align.Stretch;
                reply.Add(h2);
                // The reply body is added only when a reply exists; otherwise the box holds just
                // the waiting heading.
                if (m.Reply != null)
                {
                    var body = Kk.Text(m.Reply, 12f, KkFont.BodyMedium, KkColors.TextPrimary, Loc.IsRtl ? TextAnchor.UpperRight : TextAnchor.UpperLeft, wrap: true);
                    body.style.marginTop = 3f;
                    body.style.alignSelf = Align.Stretch;
                    reply.Add(body);
                }
                card.Add(reply);
                _content.Add(card);
                // d staggers the card entrances by 0.05 s each, so the first card starts at 0 and
                // the third at 0.10.
                KkMotion.Enter(card, 0.05f * d++);
            }
        }
    }
}
