/*
 * Shows a modal card that asks the player to confirm or take back a pending plus-fifty discard.
 * The controller's ConfirmPendingDiscard and CancelPendingDiscard are wired to the two buttons.
 * The entry pop, the icon shake and the prompt sound start in the constructor, so each new
 * instance plays them again.
 */
using System;
using Fenverel.Core.Audio;
using Fenverel.Core.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Table
{
    // A plus-fifty throw is held behind a confirmation, so it can be taken back.
    public sealed class PlusFiftyOverlay
    {
        public readonly VisualElement Root;
        public PlusFiftyOverlay(TableController c)
        {
            Root = Kk.Fill(Kk.Box("plus-fifty"));
            const float w = 400f;
            // The panel is 400 px wide and has the warning colour as a 1.5 px border.
            var card = H.Panel(222f, 46.5f, w, 0f, KkColors.StateWarning, 1.5f);
            var body = H.Surface(card);
            body.style.alignItems = Align.Center;
            H.Pad(body, 26, 22, 26, 22);

            var ic = Kk.Solid(KkColors.StateWarning, 28, null);
            ic.style.width = 56; ic.style.height = 56;
            ic.style.alignItems = Align.Center; ic.style.justifyContent = Justify.Center;
            ic.Add(KkUi.Icon("hand", 28f));
            body.Add(ic); body.Add(H.Gap(0, 12));

            body.Add(H.Text(H.T("game.plus_fifty.title"), 26, KkFont.Title, KkColors.TextPrimary));
            body.Add(H.Gap(0, 12));
            var sub = Kk.Text(H.T("game.plus_fifty.body"), 13, KkFont.Body, KkColors.TextSecondary, TextAnchor.MiddleCenter, true);
            // The 340 px body fits inside the 348 px left by the 400 px panel minus 26 px of
            // padding on each side.
            sub.style.width = 340;
            body.Add(sub);
            body.Add(H.Gap(0, 12));

            var counts = H.Capsule(new Color(0.95f, 0.64f, 0.24f, 0.18f));
            counts.style.flexDirection = FlexDirection.Row;
            H.Pad(counts, 12, 4, 12, 5);
            counts.Add(H.Text("+50", 14, KkFont.BodyBold, KkColors.StateWarning));
            counts.Add(H.Gap(6, 0));
            counts.Add(H.Text(H.T("game.plus_fifty.counted"), 13, KkFont.BodyBold, KkColors.StateWarning));
            body.Add(counts);
            body.Add(H.Gap(0, 12));

            var row = H.Row();
            // The throw button comes first and is wider, with the action style. Both buttons call
            // the controller directly, and the overlay does not close itself.
            row.Add(new KkButton(H.T("game.plus_fifty.throw"), c.ConfirmPendingDiscard, ButtonStyle.Primary, 150, 40, 14, 13, KkFont.BodyBold, Cue.UiTap));
            row.Add(H.Gap(10, 0));
            row.Add(new KkButton(H.T("game.plus_fifty.undo"), c.CancelPendingDiscard, ButtonStyle.Secondary, 120, 40, 14, 13, KkFont.BodyBold, Cue.UiTap));
            body.Add(row);

            Root.Add(card);
            KkMotion.Pop(card, 0f, 0.9f, 0.26f);
            // Shakes only the warning icon, so the text stays still and readable.
            KkMotion.Shake(ic, 4f, 3, 0.4f);
            Feedback.Play(Cue.Notice);
        }
    }
}
