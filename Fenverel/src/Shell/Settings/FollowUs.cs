/*
 * Builds the Settings row of social-network link discs from remote content. Links filters the
 * content against a fixed network table, keeping table order and https URLs only. Row turns each
 * kept entry into a tappable disc that opens its URL, and returns null when nothing survives the
 * filter.
 */
using System;
using System.Collections.Generic;
using Fenverel.Core.Audio;
using Fenverel.Core.Content;
using Fenverel.Core.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Shell.Settings
{
    /// <summary>Settings → Follow — icon-only social discs from the remote <c>links.follow</c> content,
    /// in product order. A network without an https URL simply isn't shown, so nothing dead,
    /// placeholder, or protocol-smuggled ever renders. Each glyph sits centered on its brand-colored
    /// disc under a thin ring.</summary>
    public static class FollowUs
    {
        /// <summary>Fixed brand/disc color per network (edit-local, never user content).</summary>
        private static readonly (string key, int hex)[] Networks =
        {
            ("instagram", 0xE1306C), ("x", 0x111111), ("tiktok", 0x111111),
            ("snapchat", 0xF7C600), ("youtube", 0xFF0000), ("whatsapp", 0x25D366),
            ("facebook", 0x1877F2), ("telegram", 0x26A5E4),
        };

        /// <summary>Test seam: Links() reads this when set.</summary>
        public static Dictionary<string, object> DevLinks;

        /// <summary>The shippable links, in product order, https only.</summary>
        public static List<(string key, int hex, string url)> Links()
        {
            // Always returns a list, empty when the content is missing or has no usable entry.
            var all = new List<(string, int, string)>();
            // DevLinks wins when set. Otherwise remote content that is not a string-keyed
            // dictionary becomes null here.
            var d = DevLinks ?? RemoteContent.Json("links.follow") as Dictionary<string, object>;
            if (d == null) return all;
            // Iterating Networks rather than the content fixes the output order and ignores any
            // key not in the table.
            foreach (var n in Networks)
            {
                if (!d.TryGetValue(n.key, out object v)) continue;
                if (v is string s && s.StartsWith("https://", StringComparison.Ordinal))
                    all.Add((n.key, n.hex, s));   // only https ever opens — never a protocol smuggled through edit
            }
            return all;
        }

        /// <summary>The centered row of icon discs, or null when no network has a shippable URL
        /// (the caller then shows the find-us line instead).</summary>
        public static VisualElement Row()
        {
            var links = Links();
            // A null return lets the caller choose its own fallback instead of showing an empty
            // row.
            if (links.Count == 0) return null;
            var row = KkUi.Row(0, Align.Center);
            row.style.justifyContent = Justify.Center;      // centered, whatever the count
            row.style.flexWrap = Wrap.Wrap;                  // …and wraps when there are many networks
            foreach ((string key, int hex, string url) in links)
            {
                // A 42-by-42 disc with radius 21 renders as a circle.
                var disc = Kk.Solid(KkColors.Hex(hex), 21, KkColors.GlassStroke);
                disc.style.width = 42; disc.style.height = 42;
                disc.style.flexShrink = 0;                   // a long network list overflows; discs don't squash
                disc.style.alignItems = Align.Center; disc.style.justifyContent = Justify.Center;
                disc.style.marginLeft = 6; disc.style.marginRight = 6;
                // A per-network element name, e.g. "follow-youtube".
                disc.name = "follow-" + key;
                disc.Add(KkUi.Icon("social_" + key, 22));    // vendored brand mark, centered on its brand color
                string target = url;                         // one closure per icon — never share the loop variable
                // Each disc opens its own captured URL through the system browser.
                Kk.Tap(disc, () => Application.OpenURL(target), Cue.UiToggle);
                row.Add(disc);
            }
            return row;
        }
    }
}
