/*
 * Builds the `?` button for the two-against-two rules and the modal panel it opens. Button only
 * wires a tap to Show; Show adds a new overlay to the given frame root on each call, and closing
 * removes it again.
 */
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Table
{
    /// How two-against-two differs and how the partners are found, kept off the felt behind a
    /// `?` button.
    public static class PairsHelp
    {
        /// The number of rule lines, one localised line each.
        public const int Lines = 5;

        public static VisualElement Button(VisualElement frameRoot)
        {
            var b = Kk.Solid(KkColors.GlassFill, 13, KkColors.GlassStroke, 1);
            b.name = "pairs-help";
            b.style.width = 26;
            b.style.height = 26;
            // Keeps its 26-by-26 size when the row it sits in runs short of room.
            b.style.flexShrink = 0;
            var q = Kk.Text("?", 14, KkFont.BodyBold, KkColors.Gold300, TextAnchor.MiddleCenter);
            Kk.Fill(q);
            b.Add(q);
            Kk.Tap(b, () => Show(frameRoot));
            return b;
        }

        public static void Show(VisualElement frameRoot)
        {
            var root = Kk.Fill(Kk.Box("pairs-help-panel"));
            // The full-size overlay takes pointer input itself, so taps do not fall through to the
            // table beneath while the panel is open.
            root.pickingMode = PickingMode.Position;
            // Shared by the scrim and the close button, so both play the cancel cue and remove the
            // whole overlay.
            void close()
            {
                Feedback.Play(Cue.UiBack);
                root.RemoveFromHierarchy();
            }
            root.Add(H.Scrim(H.ScrimColor, close));

            var panel = H.Panel(212, 60, 420, 270);
            var sheet = H.Surface(panel);
            H.Pad(sheet, 20, 16, 20, 16);
            sheet.style.alignItems = Align.Stretch;

            var head = H.Row();
            head.style.justifyContent = Justify.SpaceBetween;
            head.Add(new KkIconButton("close", 16, close, 30));
            head.Add(H.Text(H.T("pairs.help_title"), 20, KkFont.Title, KkColors.TextPrimary));
            sheet.Add(head);
            sheet.Add(H.Gap(0, 8));

            // Keys run from pairs.help_1 to pairs.help_5; adding a rule means raising Lines and
            // adding its key.
            for (int i = 1; i <= Lines; i++)
            {
                var line = Kk.Text("• " + H.T("pairs.help_" + i), 12, KkFont.BodyMedium, KkColors.TextSecondary, TextAnchor.UpperRight, wrap: true);
                line.style.marginBottom = 6;
                sheet.Add(line);
            }

            root.Add(panel);
            frameRoot.Add(root);
            KkMotion.Pop(panel);
        }
    }
}
