/*
 * Finds the earned overlay texture for a frame and its animated _fx twin, using a frame_ prefix
 * rule shared by both. Framed builds a standalone element: a square Span times the photo, with the
 * face centred, the overlay on top and the FX layer above that animated by FrameFx.
 * AvatarFrameView reads Overlay, Fx and Span directly for its own layout.
 */
using UnityEngine;
using UnityEngine.UIElements;
using Fenverel.Core.UI;

namespace Fenverel.Store
{
    /// <summary>The earned frame_&lt;id&gt; overlay art and its animated _fx twin.</summary>
    public static class FrameTextures
    {
        /// <summary>The overlay's size relative to the photo it frames.</summary>
        public const float Span = 1.5f;

        /// <summary>The texture name: the id under the <c>frame_</c> prefix
        /// ("faz3a" → frame_faz3a); ids already prefixed stay as they are.</summary>
        public static string Name(string frameId) =>
            string.IsNullOrEmpty(frameId) ? null : frameId.StartsWith("frame_", System.StringComparison.Ordinal) ? frameId : "frame_" + frameId;

        /// <summary>The frame overlay texture, or null for a frame without art.</summary>
        public static Texture2D Overlay(string frameId)
        {
            // A null or empty id yields no name, so the texture lookup is skipped and null is
            // returned. A prefixed id such as frame_sadu stays unchanged rather than becoming
            // frame_frame_sadu.
            var name = Name(frameId);
            return name == null ? null : KkUi.Tex(name);
        }

        /// <summary>The animated FX twin (`frame_&lt;id&gt;_fx`), or null.</summary>
        public static Texture2D Fx(string frameId)
        {
            var name = Name(frameId);
            // The FX twin's name is the overlay name plus _fx, so an id resolves to frame_<id>_fx.
            return name == null ? null : KkUi.Tex(name + "_fx");
        }

        /// <summary>One face with its frame overlay: a square of Span times the photo, the face
        /// centered in it, the overlay on top and, when <paramref name="animate"/> is set, the
        /// animated FX layer above that.
        ///
        /// Returns null when the frame has no overlay.</summary>
        public static VisualElement Framed(string frameId, VisualElement face, float photo, bool animate = true)
        {
            var overlay = Overlay(frameId);
            // With no overlay, nothing is built. The caller must handle null and show the face
            // some other way.
            if (overlay == null) return null;

            // With photo 40, bleed is 60 and the face sits at a 10 offset on each side, so the
            // overlay extends 10 beyond the photo all round.
            var bleed = photo * Span;
            var root = Kk.Box("framed-" + frameId);
            root.pickingMode = PickingMode.Ignore;
            root.style.width = bleed;
            root.style.height = bleed;
            root.style.flexShrink = 0;
            // A null face yields the overlay alone, still sized to bleed.
            if (face != null)
                root.Add(Kk.Abs(face, (bleed - photo) / 2f, (bleed - photo) / 2f, photo, photo));

            var art = Kk.Abs(Kk.Image(overlay, ScaleMode.StretchToFill), 0, 0, bleed, bleed);
            art.pickingMode = PickingMode.Ignore;
            root.Add(art);

            // Here FX is gated only by the animate flag and by the _fx texture existing, not by
            // the frame's Animated setting.
            var fx = animate ? Fx(frameId) : null;
            if (fx != null)
            {
                var layer = Kk.Abs(Kk.Image(fx, ScaleMode.StretchToFill), 0, 0, bleed, bleed);
                layer.pickingMode = PickingMode.Ignore;
                root.Add(layer);
                FrameFx.Run(layer, frameId);
            }
            return root;
        }
    }
}
