/*
 * Builds the subscriber presets chip, or nothing when neither the perk nor the test switch is
 * available. Availability is checked only when the chip is built, so a chip already shown stays
 * until its page rebuilds it. A tap opens a PresetsSheet through the app router and hands it the
 * kind and the composer's read and apply callbacks unchanged.
 */
using System;
using System.Collections.Generic;
using Fenverel.App;
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using UnityEngine;
using UnityEngine.UIElements;
using static Fenverel.Core.UI.Kk;

namespace Fenverel.Store
{
    /// <summary>
    /// The presets affordance — a button that opens the presets sheet for a composer, reading its current
    /// selections and applying a chosen preset through the composer's own callbacks. Hidden while presets are not
    /// available rather than offering an affordance that can only fail.
    /// </summary>
    public static class SubscriberPresets
    {
        /// <summary>
        /// Test switch — shows the button without the subscriber perk being available.
        /// </summary>
        public static bool DevAvailable;

        /// <summary>The shared slot — one chip button, one behaviour, on every page that offers it; null while unavailable.</summary>
        public static VisualElement Button(PresetKind kind, Func<Dictionary<string, object>> current,
            Action<Dictionary<string, object>> apply)
        {
            // Callers must handle the null return by adding nothing in its place.
            if (!SubscriberPerksApi.Available && !DevAvailable) return null;   // "exists only while available"
            var chip = Fenverel.Core.UI.Kk.Solid(KkColors.WithAlpha(KkColors.BgDeep, 0.55f), 14f, KkColors.GlassStroke);
            chip.name               = "presets-button";
            chip.style.height       = 34;
            chip.style.paddingLeft  = 12;
            chip.style.paddingRight = 12;
            chip.style.justifyContent = Justify.Center;
            chip.style.flexShrink   = 0;
            chip.Add(Fenverel.Core.UI.Kk.Text(Loc.Tr("subscriptions.presets.button"), 12f, KkFont.BodyBold,
                KkColors.Gold300, TextAnchor.MiddleCenter, false));
            // A new sheet is built on every tap, and the Cue.UiTap cue accompanies it.
            chip.Tap(() => FenverelApp.Instance.Router.Open(new PresetsSheet(kind, current, apply)), Cue.UiTap);
            return chip;
        }
    }
}
