/*
 * Draws one playing card as a fixed element tree: a shadow, a bordered white body, and inside the
 * body the rank, a small suit icon and a large suit icon. Every size and offset is laid out on a
 * 64-wide, 90-tall grid and multiplied by one scale factor.
 */
namespace Fenverel.Core.UI
{
    using UnityEngine;
    using UnityEngine.UIElements;

    /// <summary>Vector card face: white body, drop shadow, corner index (rank above suit) plus a large center icon.</summary>
    public sealed class KkCardFace : VisualElement
    {
        public KkCardFace(string rank, string suit, float width)
        {
            // A width of 128 gives a scale of 2 and a height of 180. Every later offset uses the
            // same factor, so the proportions never change.
            float scale = width / 64f;
            float height = 90f * scale;

            style.width = width;
            style.height = height;

            // Soft drop shadow behind the card.
            Add(Kk.Shadow(0, 0, width, height, radius: 6 * scale, offsetY: 4 * scale,
                          opacity: 0.45f, blur: 8 * scale));

            // White card body with a thin dark border.
            var face = Kk.Solid(KkColors.CardFace, 8 * scale, KkColors.SuitBlack, Mathf.Max(1f, scale));
            // The body covers the whole card, and its hidden overflow clips the corner index and
            // icons to the body.
            Kk.Abs(face, 0, 0, width, height);
            face.style.overflow = Overflow.Hidden;
            Add(face);

            // Only the exact strings heart and diamond are drawn red. Any other suit string,
            // including an unknown one, is drawn black.
            var color = (suit == "heart" || suit == "diamond") ? KkColors.SuitRed : KkColors.SuitBlack;

            // Rank, top-left.
            var rankLabel = Kk.Text(rank, 20 * scale, KkFont.NumberHeavy, color,
                                    TextAnchor.UpperLeft);
            // Numerals are ASCII regardless of loc; RTL would reorder them
            rankLabel.languageDirection = LanguageDirection.LTR;
            rankLabel.style.unityTextAlign = TextAnchor.UpperLeft;
            // Any rank longer than one character, such as 10, gets negative letter spacing.
            if (rank.Length > 1)
                rankLabel.style.letterSpacing = -1f * scale;  // keep "10" tight
            Kk.Abs(rankLabel, 5 * scale, 1 * scale, 40 * scale, 26 * scale);
            face.Add(rankLabel);

            // Small corner suit icon, just below the rank.
            var corner = KkUi.Icon(suit, 12 * scale);
            Kk.Abs(corner, 5f * scale, 25f * scale, 12 * scale, 12 * scale);
            face.Add(corner);

            // Large center suit icon.
            var center = KkUi.Icon(suit, 30 * scale);
            Kk.Abs(center, 21f * scale, 45f * scale, 30 * scale, 30 * scale);
            face.Add(center);
        }
    }
}
