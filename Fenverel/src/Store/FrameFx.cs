/*
 * Animates the FX layer that sits over earned frame art by rewriting its opacity, scale and, for
 * one frame, rotation on a repeating schedule. Time is measured from when Run is called. A known
 * frame id picks its own curve, and any other id gets a default pulse. With reduced motion on,
 * nothing is scheduled and the layer keeps its static look.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;
using Fenverel.Core.UI;

namespace Fenverel.Store
{
    /// <summary>The animated light layer over an earned frame overlay: a per-frame opacity,
    /// scale and rotation modulation, skipped when reduced motion is on.</summary>
    public static class FrameFx
    {
        /// <summary>
        /// About 33.3 ms per tick. The cast below truncates it to 33 ms.
        /// </summary>
        private const double FrameMs = 1000.0 / 30.0;

        /// <summary>Runs the frame's modulation on a ~30fps schedule, driven off Time.time.</summary>
        public static void Run(VisualElement fx, string frameId)
        {
            if (KkMotion.Reduced) return;

            // The frame_ prefix (6 characters) is removed so that ids like frame_falcon and falcon
            // choose the same curve.
            var id = frameId != null && frameId.StartsWith("frame_", StringComparison.Ordinal) ? frameId.Substring(6) : frameId;
            // Scale and rotation pivot on the layer's centre, so the glow breathes in place and
            // does not drift toward a corner.
            fx.style.transformOrigin = new TransformOrigin(Length.Percent(50), Length.Percent(50));
            var start = Time.time;
            fx.schedule.Execute(() =>
            {
                var t = Time.time - start;
                float alpha = 1, scale = 1, spin = 0;
                // Matching is exact and case-sensitive. Unknown and null ids fall to the default
                // case.
                switch (id)
                {
                    case "nujum_albarr":
                        spin = t * 360f / 48f;                                            // one turn per 48s
                        // Opacity ranges from 0.5 to 1.0.
                        alpha = 0.75f + 0.25f * Mathf.Sin(t * Mathf.PI * 2f / 2.4f);      // 2.4s pulse
                        break;
                    case "falcon":
                        alpha = 0.6f + 0.4f * Mathf.Sin(t * Mathf.PI * 2f / 2.4f);        // 2.4s pulse
                        scale = 1f + 0.02f * Mathf.Sin(t * Mathf.PI * 2f / 2.4f);         // 1.02 breathing
                        break;
                    case "nar_kashta":                                                    // flicker of three out-of-phase sines
                        // The sines add up to 0.37 … 1.03 around 0.7. The clamp caps the top at 1.
                        alpha = Mathf.Clamp01(0.7f + 0.15f * Mathf.Sin(t * 13f)
                                                   + 0.10f * Mathf.Sin(t * 7.3f + 1f)
                                                   + 0.08f * Mathf.Sin(t * 2.1f));
                        scale = 1f + 0.015f * Mathf.Sin(t * 9f);
                        break;
                    case "arsh_almajlis":
                        alpha = 0.55f + 0.45f * (0.5f + 0.5f * Mathf.Sin(t * Mathf.PI * 2f / 3f)); // 3s sweep, never below 55%
                        break;
                    case "sama_alriyadh":                                                 // 2.6s twinkle
                        // Abs gives a full 0.5 → 1 → 0.5 cycle every 2.6 s, because sin(πt/2.6)
                        // repeats its absolute value with that period.
                        alpha = 0.5f + 0.5f * Mathf.Abs(Mathf.Sin(t * Mathf.PI / 2.6f));
                        break;
                    default:
                        // Opacity swings 0.2 … 1.0. This is also the curve for any id not listed
                        // above.
                        alpha = 0.6f + 0.4f * Mathf.Sin(t * Mathf.PI * 2f / 2.2f);        // 2.2s pulse
                        scale = 1f + 0.015f * Mathf.Sin(t * Mathf.PI * 2f / 2.2f);
                        break;
                }
                fx.style.opacity = alpha;
                fx.style.scale = new Scale(new Vector2(scale, scale));
                // Rotation is only written while spin is non-zero, so frames other than
                // nujum_albarr never get a rotate style.
                if (spin != 0) fx.style.rotate = new Rotate(new Angle(spin));
            }).Every((long)FrameMs);
        }
    }
}
