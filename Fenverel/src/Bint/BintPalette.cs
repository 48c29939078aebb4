/*
 * Colour tokens for Wild Bint: an accent pair, three felt tones, a translucent glass tint, and a
 * card gradient built from the felt tones.
 */
using Fenverel.Core.UI;
using UnityEngine;

namespace Fenverel.Bint
{
    /// <summary>Wild Bint colour tokens.</summary>
    public static class BintPalette
    {
        public const string Mark = "♠";

        public static readonly Color Accent = KkColors.Hex(0x3FD0C0);

        public static readonly Color AccentLight = KkColors.Hex(0x9BEDE2);

        // Felt: teal → deep → navy.
        public static readonly Color Teal = KkColors.Hex(0x2BA59A);
        public static readonly Color Deep = KkColors.Hex(0x14566E);
        public static readonly Color Navy = KkColors.Hex(0x0E1B3A);
        /// <summary>
        /// A dark, near-opaque RGBA tint with alpha 0.92.
        /// </summary>
        public static readonly Color Glass = new(0.03f, 0.10f, 0.14f, 0.92f);

        /// <summary>The card stack's own vertical gradient, top to bottom: <c>Teal</c>, <c>Deep</c>, <c>Navy</c>.</summary>
        public static Color[] CardStops => new[] { Teal, Deep, Navy };
    }
}
