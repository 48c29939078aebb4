/*
 * Builds the champion chip as UI Toolkit elements and, through With, places it before another
 * badge in a row. Chip, trophy and row all ignore picking, so pointer events go to whatever lies
 * behind them.
 */
using Fenverel.Core.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Tournaments
{
    /// <summary>
    /// The champion chip: a filled circle with a gold rim and a trophy, defined once so every screen asks it.
    /// </summary>
    public static class ChampionLook
    {
        // Rim and fill of the chip.
        public static readonly Color Rim  = KkColors.Hex(0xF2C14E, 1f);
        public static readonly Color Fill = KkColors.Hex(0x14254A, 1f);

        /// <summary>The standalone chip: rimmed circle with a trophy. 14px by default.</summary>
        public static VisualElement Badge(float size = 14f)
        {
            // A corner radius of half the size makes a full circle. The rim is 7% of the size but
            // at least 0.8: size 14 gives 0.98, and size 10 gives 0.8.
            var chip = Kk.Solid(Fill, size / 2f, Rim, Mathf.Max(0.8f, size * 0.07f));
            chip.name = "champion-badge";
            chip.pickingMode = PickingMode.Ignore;
            chip.style.width = size;
            chip.style.height = size;
            chip.style.flexShrink = 0f;                      // never squash in a tight row
            chip.style.alignItems = Align.Center;
            chip.style.justifyContent = Justify.Center;
            // The trophy fills 72% of the chip, about 10px at the default 14.
            var glyph = KkUi.Icon("trophy", size * 0.72f);
            glyph.pickingMode = PickingMode.Ignore;
            chip.Add(glyph);
            return chip;
        }

        /// <summary>An existing badge with a champion chip before it, 4px apart. Returns <paramref name="badge"/>
        /// unchanged when not champion, and the chip alone when there is no badge.</summary>
        public static VisualElement With(VisualElement badge, bool champion, float size)
        {
            // A non-champion gets back exactly what was passed in, even null.
            if (!champion) return badge;
            var chip = Badge(size);
            if (badge == null) return chip;
            var row = KkUi.Row(0f, Align.Center);
            row.name = "badges";
            row.pickingMode = PickingMode.Ignore;
            row.style.flexShrink = 0f;
            row.Add(chip);
            row.Add(KkUi.Gap(4f));
            row.Add(badge);
            return row;
        }
    }
}
