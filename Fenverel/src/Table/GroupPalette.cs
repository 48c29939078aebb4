/*
 * Holds the six meld colours and one mark shape for each, both indexed by the palette index
 * HandArrangement.Colours assigns.
 */
using UnityEngine;

namespace Fenverel.Table {
/// <summary>
/// TABLE.H4 (amended): the six meld colours, taken from the Okabe-Ito palette.
/// </summary>
public static class GroupPalette {
    /// <summary>
    /// Colours uses this as its default palette size; it equals the length of both arrays.
    /// </summary>
    public const int Size = 6;

    public static readonly Color[] Colors = {
        new Color32(0x56, 0xb4, 0xe9, 0xff),  // sky blue
        new Color32(0xcc, 0x79, 0xa7, 0xff),  // reddish purple
        new Color32(0xf0, 0xe4, 0x42, 0xff),  // yellow
        new Color32(0x00, 0x9e, 0x73, 0xff),  // bluish green
        new Color32(0xd5, 0x5e, 0x00, 0xff),  // vermillion
        new Color32(0x00, 0x72, 0xb2, 0xff),  // blue
    };

    /// <summary>One mark shape per colour, in the same order.</summary>
    public static readonly MarkShape[] Shapes = {
        MarkShape.Circle, MarkShape.Square, MarkShape.Triangle,
        MarkShape.Diamond, MarkShape.Plus, MarkShape.Pill,
    };
}
}
