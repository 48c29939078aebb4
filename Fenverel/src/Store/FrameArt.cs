/*
 * Picks the vector art for a cosmetic frame. Of first looks up the frame's own id in ById, then
 * tries the frame's rarity in ByRarity, and finally falls back to the Common rarity entry, so
 * every lookup ends with some art. The instances in both tables are built once and shared. Of
 * returns them directly, so every view that resolves to an entry reads the same object. Each
 * nullable or empty field switches one drawn layer off.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Fenverel.Store
{
    /// <summary>The vector art of one cosmetic frame — ring, glow, inner ring, beads, wings,
    /// plaque, the top and bottom emblems and whether side stars flank it. Frames without an
    /// entry of their own resolve through the rarity palettes, and rarities without a palette
    /// fall back to the common one.</summary>
    public sealed class FrameArt
    {
        /// <summary>
        /// Gradient stops swept once around the ring, clockwise from the top. The last stop blends
        /// back into the first, so two stops run first → second → first. Every entry in both tables
        /// sets at least one stop.
        /// </summary>
        public Color[] Ring;
        /// <summary>
        /// The alpha here is the peak opacity of the innermost glow band. Each band further out is
        /// fainter, down to about 5% of this alpha.
        /// </summary>
        public Color Glow;
        /// <summary>
        /// Null leaves the inner ring out. Wings and Plaque follow the same rule.
        /// </summary>
        public Color? InnerRing;
        /// <summary>
        /// Bead i takes Beads[i % Beads.Length], so colours repeat in order. With 14 beads and two
        /// colours they alternate. Beads are drawn only when this array is non-empty and BeadCount
        /// is above zero.
        /// </summary>
        public Color[] Beads = System.Array.Empty<Color>();
        public int BeadCount;
        public BeadShape BeadShape;
        public Color? Wings;
        public Color? Plaque;
        public string Emblem;
        /// <summary>
        /// Width and height of the top emblem as a fraction of the outer frame size. At size 50,
        /// 0.25 gives a 12.5 box.
        /// </summary>
        public float EmblemSize = 0.25f;
        /// <summary>
        /// Texture name of the bottom emblem, looked up with the same fr_ prefix as Emblem. Null
        /// draws no footer. FooterSize scales it the same way EmblemSize scales the emblem.
        /// </summary>
        public string Footer;
        public float FooterSize = 0.1875f;
        public bool SideStars;

        /// <summary>
        /// Several entries point at these same arrays, so changing an element here recolours every
        /// frame that uses them.
        /// </summary>
        private static readonly Color[] SilverRing = { Hex(0xFFF2F5F8), Hex(0xFF9AA6B2) };
        private static readonly Color[] GoldRing = { Hex(0xFFF6D79B), Hex(0xFFB98F43) };

        /// <summary>
        /// The argument is packed as AARRGGBB, with the top byte as alpha. For example, 0x80FF0000
        /// gives alpha 128/255 ≈ 0.50, red 1, green 0 and blue 0.
        /// </summary>
        private static Color Hex(uint rgb) => new Color(
            ((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f, (rgb & 0xFF) / 255f, (rgb >> 24) / 255f);

        private static readonly Dictionary<string, FrameArt> ById = new Dictionary<string, FrameArt>
        {
            ["faz3a"] = new FrameArt { Ring = SilverRing, Glow = Hex(0x40E8EEF3),
                Beads = new[] { Hex(0xFFFFFFFF) }, BeadCount = 14, Plaque = Hex(0xFFC8D2DC), Emblem = "handshake" },
            ["sheikh"] = new FrameArt { Ring = new[] { Hex(0xFF3FBF8A), Hex(0xFF0E5A3E) }, Glow = Hex(0x402E9E6B),
                InnerRing = Hex(0xFFE9BE6E), Beads = new[] { Hex(0xFFE9BE6E) }, BeadCount = 12,
                BeadShape = BeadShape.Diamond, Plaque = Hex(0xFFF3E3C3), Emblem = "glowstar", EmblemSize = 0.234f },
            ["kabeer_almajlis"] = new FrameArt { Ring = new[] { Hex(0xFF9EDCFF), Hex(0xFF2E6FA6) }, Glow = Hex(0x408FD4FF),
                Beads = new[] { Hex(0xFFFFFFFF) }, BeadCount = 24, Wings = Hex(0xFF7FC4F5),
                Plaque = Hex(0xFFBFE3FF), Emblem = "crystal", EmblemSize = 0.3125f, SideStars = true },
            ["layali_alwatan"] = new FrameArt { Ring = new[] { Hex(0xFF2E9E6B), Hex(0xFF0B4A2E) }, Glow = Hex(0x401E7A4C),
                Beads = new[] { Hex(0xFFEAF7DC) }, BeadCount = 16, Emblem = "greenheart", EmblemSize = 0.234f,
                Footer = "palm" },
            ["fanous_ramadan"] = new FrameArt { Ring = new[] { Hex(0xFF2C3FB8), Hex(0xFF0C1440) }, Glow = Hex(0x402C3FB8),
                Beads = new[] { Hex(0xFFE9BE6E), Hex(0xFFFFFFFF) }, BeadCount = 14, Emblem = "lantern",
                EmblemSize = 0.281f, Footer = "crescent", FooterSize = 0.156f },
            ["eidiyyah"] = new FrameArt { Ring = new[] { Hex(0xFFD7F5EA), Hex(0xFF7FD9C4) }, Glow = Hex(0x40CFF3E8),
                Beads = new[] { Hex(0xFFFF8FA3), Hex(0xFFF6D79B) }, BeadCount = 12, Emblem = "balloon",
                EmblemSize = 0.25f, Footer = "confetti", FooterSize = 0.234f },
            ["arda"] = new FrameArt { Ring = new[] { Hex(0xFF9A7040), Hex(0xFF4A3018) }, Glow = Hex(0x408A6236),
                Beads = new[] { Hex(0xFF6B4226), Hex(0xFFF3E3C3) }, BeadCount = 16, BeadShape = BeadShape.Diamond,
                Emblem = "swords", EmblemSize = 0.297f },
            ["taj_alosboo"] = new FrameArt { Ring = GoldRing, Glow = Hex(0x40E9BE6E), Wings = Hex(0xFFE9BE6E),
                Emblem = "crown", EmblemSize = 0.344f, Footer = "medal1", FooterSize = 0.203f },
            ["fiddat_alosboo"] = new FrameArt { Ring = SilverRing, Glow = Hex(0x40E8EEF3),
                Emblem = "glowstar", EmblemSize = 0.219f, Footer = "medal2" },
            ["bronz_alosboo"] = new FrameArt { Ring = new[] { Hex(0xFFE0A56A), Hex(0xFF8A5A2E) }, Glow = Hex(0x40E0A56A),
                Emblem = "glowstar", EmblemSize = 0.1875f, Footer = "medal3" },
            ["rafeeq_aldarb"] = new FrameArt { Ring = new[] { Hex(0xFFFF8FA3), Hex(0xFFE0405A) }, Glow = Hex(0x40FF5E5E),
                Emblem = "heart", EmblemSize = 0.203f, Footer = "handshake", FooterSize = 0.219f },
            ["falcon"] = new FrameArt { Ring = GoldRing, Glow = Hex(0x40E9BE6E), InnerRing = Hex(0xFFF6D79B),
                Beads = new[] { Hex(0xFFF6D79B), Hex(0xFFB98F43) }, BeadCount = 24, Wings = Hex(0xFFE9BE6E),
                Emblem = "falcon", EmblemSize = 0.39f, SideStars = true },
        };

        private static readonly Dictionary<FrameRarity, FrameArt> ByRarity = new Dictionary<FrameRarity, FrameArt>
        {
            [FrameRarity.Common] = new FrameArt { Ring = SilverRing, Glow = Hex(0x33E8EEF3) },
            [FrameRarity.Uncommon] = new FrameArt { Ring = GoldRing, Glow = Hex(0x33E9BE6E), Beads = new[] { Hex(0xFFF6D79B) }, BeadCount = 12 },
            [FrameRarity.Rare] = new FrameArt { Ring = new[] { Hex(0xFFFF8A80), Hex(0xFF7A2A52) }, Glow = Hex(0x33FF5E5E),
                Beads = new[] { Hex(0xFFFFD9D4) }, BeadCount = 16, Emblem = "glowstar", EmblemSize = 0.219f },
            [FrameRarity.Epic] = new FrameArt { Ring = new[] { Hex(0xFFF6D79B), Hex(0xFF9EDCFF) }, Glow = Hex(0x40F6D79B),
                InnerRing = Hex(0xFFE9BE6E), Beads = new[] { Hex(0xFFFFFFFF) }, BeadCount = 24, Wings = Hex(0xFFE9BE6E),
                Emblem = "crown", EmblemSize = 0.313f, SideStars = true },
            [FrameRarity.Silver] = new FrameArt { Ring = SilverRing, Glow = Hex(0x33E8EEF3) },
            [FrameRarity.Gold] = new FrameArt { Ring = GoldRing, Glow = Hex(0x33E9BE6E) },
            [FrameRarity.Plaque] = new FrameArt { Ring = new[] { Hex(0xFFE0A56A), Hex(0xFF8A5A2E) }, Glow = Hex(0x33E0A56A) },
            [FrameRarity.Faz3aivBest] = new FrameArt { Ring = new[] { Hex(0xFF3FBF8A), Hex(0xFF0E5A3E) }, Glow = Hex(0x332E9E6B),
                InnerRing = Hex(0xFFE9BE6E) },
            [FrameRarity.FalconsGolden] = new FrameArt { Ring = new[] { Hex(0xFF9EDCFF), Hex(0xFF2E6FA6) }, Glow = Hex(0x338FD4FF) },
            [FrameRarity.Iktashafna] = new FrameArt { Ring = new[] { Hex(0xFF2E9E6B), Hex(0xFF0B4A2E) }, Glow = Hex(0x331E7A4C) },
        };

        /// <summary>
        /// A frame id found in ById wins over its rarity. A rarity missing from ByRarity falls back
        /// to the Common entry.
        /// </summary>
        public static FrameArt Of(FrameDef def) =>
            ById.TryGetValue(def.Id, out var art) ? art
            : ByRarity.TryGetValue(def.Rarity, out var byRarity) ? byRarity : ByRarity[FrameRarity.Common];
    }
}
