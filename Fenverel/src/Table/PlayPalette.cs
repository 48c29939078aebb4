/*
 * Holds the play rail's colours, all fully opaque, as static readonly fields, because a Color
 * cannot be a const.
 */
using UnityEngine;

namespace Fenverel.Table
{
    /// The timing and status colours used on the play rail, kept together so a colour change is
    /// one line.
    public static class PlayPalette
    {
        /// Ready, refused and take chips: sky blue, rust and amber.
        public static readonly Color Ready = new Color32(0x56, 0xB4, 0xE9, 0xFF);
        public static readonly Color Refused = new Color32(0xD5, 0x5E, 0x00, 0xFF);
        public static readonly Color Take = new Color32(0xF5, 0xC2, 0x2B, 0xFF);

        /// Timer bar — three states: above the warning line, at or below it, and the grace window.
        public static readonly Color TimerGo = new Color32(0x20, 0xC9, 0x97, 0xFF);
        public static readonly Color TimerLow = new Color32(0xF5, 0xA6, 0x23, 0xFF);
        /// <summary>
        /// TimerGrace has the same value as Ready, but the two are separate fields, so changing one
        /// leaves the other as it is.
        /// </summary>
        public static readonly Color TimerGrace = new Color32(0x56, 0xB4, 0xE9, 0xFF);

        /// The slot that is currently acting: a cream ring around that seat's card.
        public static readonly Color ActiveRing = new Color32(0xF6, 0xD7, 0x9B, 0xFF);

        /// A card that stands for a further addition it may join.
        public static readonly Color Addable = new Color32(0xF2, 0xF2, 0xF2, 0xFF);
    }
}
