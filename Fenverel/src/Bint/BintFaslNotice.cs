/*
 * Builds a self-closing overlay that lists the affected seats, each with avatar, name and signed
 * total, in a panel that fades and scales in. The local Close is reached both from the scrim tap
 * and from a delay of Seconds. A captured done flag limits onDone to a single call, whichever
 * comes first.
 */
using System;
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
    /// A Bint round announcement (ADR-0056) naming the seats it applies to with
    /// their totals. It closes by itself after a few seconds, or on a tap.
    /// </summary>
    internal sealed class BintFaslNotice
    {
        /// <summary>
        /// Time after Build before Close runs without a tap.
        /// </summary>
        private const float Seconds = 2.6f;

        public static VisualElement Build(BintView v, SeatProfile[] cast, Action onDone)
        {
            var root = BintPanelUi.Overlay("bint-fasl");
            // Shared by the scrim callback and the timer, so whichever fires second does nothing.
            bool done = false;
            void Close()
            {
                if (done)
                {
                    return;
                }
                done = true;
                onDone?.Invoke();
            }
            var scrim = H.Scrim(new Color(0.043f, 0.012f, 0.027f, 0.78f), Close);
            root.Add(scrim);
            KkMotion.Opacity(scrim, 0f, 1f, 0.14f);

            // Falls back to a single seat when FaslSeats is empty: the winner, or seat 0 when
            // Winner is negative.
            int[] who = v.FaslSeats.Length > 0 ? v.FaslSeats : new[] { v.Winner >= 0 ? v.Winner : 0 };

            var panel = H.Panel(172f, 86f, 500f, 218f, KkColors.Gold500);
            var rim = H.Surface(panel);
            rim.style.alignItems = Align.Center;
            H.Pad(rim, 22f, 16f, 22f, 14f);

            var title = Kk.Text(BintPanelUi.T("fasl.title"), 30f, KkFont.BodyBold, KkColors.Gold300, TextAnchor.MiddleCenter);
            title.style.height = 38f;
            title.style.width = 440f;
            Kk.Fit(title, 14f);
            rim.Add(title);
            var rule = Kk.Text(BintPanelUi.T("fasl.rule"), 14f, KkFont.BodySemiBold, KkColors.TextPrimary, TextAnchor.MiddleCenter);
            rule.style.height = 22f;
            rule.style.width = 440f;
            Kk.Fit(rule, 9f);
            rim.Add(rule);
            rim.Add(H.Gap(0f, 12f));

            var row = BintPanelUi.RowRead(Align.FlexStart);
            for (int i = 0; i < who.Length; i++)
            {
                int p = who[i];
                var prof = BintPanelUi.Prof(cast, v.N, p);
                var col = H.Column(Align.Center);
                col.style.width = 96f;

                var av = Kk.Solid(new Color(0f, 0f, 0f, 0f), 28f, KkColors.Gold500, 2f);
                av.style.width = 56; av.style.height = 56;
                av.style.alignItems = Align.Center; av.style.justifyContent = Justify.Center;
                av.Add(H.Avatar(prof.Avatar, 48f));
                col.Add(av);

                var nl = H.Text(prof.DisplayName, 12f, KkFont.BodySemiBold, KkColors.TextPrimary);
                nl.style.maxWidth = 92f;
                nl.style.marginTop = 4f;
                Kk.Fit(nl, 8f);
                col.Add(nl);
                // Indexes Totals by seat number, so every entry in who must be a valid seat.
                col.Add(H.Text(H.Signed(v.Totals[p]), 15f, KkFont.Mono, KkColors.Gold300));
                row.Add(col);
                // Columns pop in one after another, the first at 0.2 s and each next one 0.1 s
                // later.
                KkMotion.Pop(col, 0.2f + 0.1f * i, 0.6f, 0.5f);
            }
            rim.Add(row);
            rim.Add(BintPanelUi.Spacer());

            var sub = Kk.Text(BintPanelUi.T("fasl.sub"), 11f, KkFont.Body, KkColors.TextSecondary, TextAnchor.MiddleCenter);
            sub.style.height = 16f;
            sub.style.width = 440f;
            Kk.Fit(sub, 7f);
            rim.Add(sub);

            root.Add(panel);
            // Over 0.36 s, opacity reaches 1 at t = 0.625 (1.6 x 0.625) and is clamped there,
            // while scale goes from 0.9 to 1. OutBack lets t briefly pass 1, so the scale
            // overshoots slightly.
            Tween.Custom(panel, 0f, 1f, 0.36f, (e, t) =>
            {
                e.style.opacity = Mathf.Clamp01(t * 1.6f);
                float s = 0.9f + 0.1f * t;
                e.style.scale = new Scale(new Vector2(s, s));
            }, Ease.OutBack);
            KkMotion.Enter(title, 0.1f, 8f, 0.24f);
            Feedback.Play(Cue.Reward);

            // Targets root like the other tweens and closes through the same guarded path as a
            // tap.
            Tween.Delay(root, Seconds).OnComplete(root, _ => Close());
            return root;
        }
    }
}
