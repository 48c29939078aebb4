/*
 * Builds a fixed-size glass tile with a centred icon from KkUi.Icon that runs the given action,
 * with an audio cue, when tapped.
 */
using System;
using Fenverel.Core.Audio;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Core.UI
{
    /// <summary>
    /// Square tappable icon on a glass tile.
    /// </summary>
    public sealed class KkIconButton : VisualElement
    {
        /// <summary>
        /// Public so callers can restyle or swap the icon after construction; it is the tile's only
        /// child.
        /// </summary>
        public readonly VisualElement Icon;

        public KkIconButton(string icon, float iconSize, Action onTap,
            float size = 40f, float radius = 14f,
            Cue cue = Cue.UiTap)
        {
            style.width = size;
            style.height = size;
            style.flexShrink = 0f;
            style.backgroundColor = KkColors.GlassFill;
            Kk.Radius(this, radius);
            Kk.Border(this, KkColors.GlassStroke);
            style.alignItems = Align.Center;
            style.justifyContent = Justify.Center;
            Icon = KkUi.Icon(icon, iconSize);
            Add(Icon);
            Kk.Tap(this, onTap, cue);
        }
    }
}
