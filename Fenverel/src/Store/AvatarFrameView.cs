/*
 * Builds an avatar element: a round photo with a cosmetic frame drawn around it. FrameWire maps
 * the frame id to its server spelling and FrameTextures looks up earned overlay art for it. If
 * that art exists, the photo, overlay, optional animated FX layer from FrameFx and the lock
 * dimming are added, and construction stops there. Otherwise the vector layers from FrameArt are
 * stacked in order: wings behind, then photo, ring, emblems, side stars and the lock wash.
 * Children added later draw on top of earlier ones.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;
using Fenverel.Core.UI;
using Fenverel.Shell.Data;

namespace Fenverel.Store
{
    /// <summary>The avatar with its frame around it. The photo sits at ~71.9% of the outer
    /// diameter. A frame with earned <c>frame_&lt;id&gt;</c> art shows that overlay (plus its
    /// animated FX layer when the frame is animated); otherwise the vector art paints a
    /// 10-layer glow and 72 sweep segments around that radius, with the optional inner ring,
    /// beads, plaque, emblems, wings and side stars.</summary>
    public sealed class AvatarFrameView : VisualElement
    {
        /// <summary>The photo's diameter as a fraction of the outer size.</summary>
        public const float PhotoFraction = 0.71875f;

        /// <summary>
        /// Size is the outer diameter. Everything inside is laid out as a fraction of it, so the
        /// element looks the same at any size.
        /// </summary>
        public AvatarFrameView(FrameDef def, float size = 50f, bool locked = false, string photo = "p_free_01")
        {
            var art = FrameArt.Of(def);
            // The element ignores the pointer itself.
            pickingMode = PickingMode.Ignore;
            KkPress.MarkShape(this, size / 2f);
            style.width = size;
            style.height = size;
            style.flexShrink = 0;
            // Earned frame art: the photo, the overlay at Span times the photo, centered.
            var overlay = FrameTextures.Overlay(FrameWire.ServerId(def.Id));
            // The overlay branch returns early, so earned art and vector art never draw together.
            if (overlay != null)
            {
                // At size 50 the photo is 35.9375 wide with an inset of about 7.03. The overlay is
                // 1.5 times the photo, 53.9, so bleedInset is about -1.95 and the overlay spills
                // just past the element's edges.
                var canvas = size * PhotoFraction;
                var inset = (size - canvas) / 2f;
                // A null photo leaves only the overlay. The vector branch below has no such check.
                if (photo != null)
                {
                    var face = Kk.Abs(Kk.Image(AvatarCatalog.Texture(photo), ScaleMode.ScaleAndCrop), inset, inset, canvas, canvas);
                    Kk.Radius(face, canvas / 2f);
                    face.style.overflow = Overflow.Hidden;
                    Add(face);
                }

                var bleed = canvas * FrameTextures.Span;
                var bleedInset = (size - bleed) / 2f;
                var frame = Kk.Abs(Kk.Image(overlay, ScaleMode.StretchToFill), bleedInset, bleedInset, bleed, bleed);
                frame.pickingMode = PickingMode.Ignore;
                Add(frame);

                // The animated FX layer covers the same rect as the overlay.
                var fx = def.Animated ? FrameTextures.Fx(FrameWire.ServerId(def.Id)) : null;
                // FX needs both def.Animated and an existing _fx texture. FrameFx.Run gets the
                // local id, not the server spelling.
                if (fx != null)
                {
                    var fxBox = Kk.Abs(Kk.Image(fx, ScaleMode.StretchToFill), bleedInset, bleedInset, bleed, bleed);
                    fxBox.pickingMode = PickingMode.Ignore;
                    Add(fxBox);
                    FrameFx.Run(fxBox, def.Id);
                }

                // When locked, the overlay is greyed through its tint, and a translucent disc
                // covers only the photo circle, not the whole element.
                if (locked)
                {
                    frame.style.unityBackgroundImageTintColor = new StyleColor(new UnityEngine.Color(0.55f, 0.55f, 0.55f, 1f));
                    Add(Kk.Abs(Kk.Solid(KkColors.WithAlpha(KkColors.BgDeep, 0.45f), canvas / 2f), inset, inset, canvas, canvas));
                }
                return;
            }

            // The wing strip is 1.56 × size wide and starts at -0.28 × size, so its centre, -0.28
            // + 0.78 = 0.5, lines up with the frame's centre. It is added first so the photo and
            // ring cover the wing roots.
            if (art.Wings.HasValue)
            {
                // Wing feathers rake out behind the frame.
                var wings = Kk.Abs(Kk.Box("wings"), -size * 0.28f, size * 0.18f, size * 1.56f, size * 0.42f);
                var wc = art.Wings.Value;
                // The colour is copied into a local so the draw callback does not reach back into
                // art on every repaint.
                wings.generateVisualContent += ctx => DrawWings(ctx.painter2D, size * 1.56f, size * 0.42f, wc);
                Add(wings);
            }

            var photoSize = size * PhotoFraction;
            var o = (size - photoSize) / 2f;
            var face2 = Kk.Abs(Kk.Image(AvatarCatalog.Texture(photo), ScaleMode.ScaleAndCrop), o, o, photoSize, photoSize);
            Kk.Radius(face2, photoSize / 2f);
            face2.style.overflow = Overflow.Hidden;
            Add(face2);

            var ringLayer = Kk.Abs(Kk.Box("ring"), 0, 0, size, size);
            // The ring is redrawn from art and size on every repaint, with no cached geometry.
            ringLayer.generateVisualContent += ctx => DrawRing(ctx.painter2D, size, art);
            Add(ringLayer);
            // The top emblem's box starts 0.047 × size above the element's top edge, so it rides
            // over the ring.
            if (art.Emblem != null)
                Add(Emblem(art.Emblem, art.EmblemSize, size, -size * 0.047f));   // top
            // The footer's top sits at size × (1 − FooterSize) − 0.17 × size. At size 50 with
            // FooterSize 0.1875, that is 40.625 − 8.5 = 32.125, and a 9.375 box ends at 41.5.
            if (art.Footer != null)
                Add(Emblem(art.Footer, art.FooterSize, size, size * (1f - art.FooterSize) - size * 0.17f));   // bottom
            if (art.SideStars)
            {
                // The two stars sit at the same height, 0.70 × size, mirrored about the centre:
                // 0.09 + 0.10 on the left and 0.81 + 0.10 = 0.91 on the right.
                Add(Kk.Abs(Kk.Image(KkUi.Tex("fr_glowstar"), ScaleMode.ScaleToFit), size * 0.09f, size * 0.70f, size * 0.10f, size * 0.10f));
                Add(Kk.Abs(Kk.Image(KkUi.Tex("fr_glowstar"), ScaleMode.ScaleToFit), size * 0.81f, size * 0.70f, size * 0.10f, size * 0.10f));
            }

            // The locked wash is added last, so it dims every vector layer, including the emblems
            // and stars.
            if (locked)
            {
                // Circular deep-navy wash over the whole frame.
                var wash = Kk.Abs(Kk.Solid(KkColors.WithAlpha(KkColors.BgDeep, 0.45f), size / 2f), 0, 0, size, size);
                Add(wash);
            }
        }

        /// <summary>One emblem image, centered horizontally at the given top.</summary>
        private static VisualElement Emblem(string name, float fraction, float size, float top)
        {
            // The box is square and centred horizontally. Only the vertical position comes from
            // the caller.
            var box = size * fraction;
            return Kk.Abs(Kk.Image(KkUi.Tex("fr_" + name), ScaleMode.ScaleToFit), (size - box) / 2f, top, box, box);
        }

        /// <summary>Ring = 10 concentric glow layers + 72 sweep segments, then the inner ring,
        /// beads and plaque.</summary>
        private static void DrawRing(Painter2D p, float s, FrameArt art)
        {
            // Radii are fractions of s. At s = 50 the ring centreline is at 21.5 and the stroke is
            // 3.75 wide, covering about 19.6 to 23.4.
            var c = new UnityEngine.Vector2(s / 2f, s / 2f);
            var outer = s * 0.43f;
            var strokeTop = s * 0.075f;
            var glowMid = s * 0.31f;
            // The glow covers radii 0.31s to 0.5s in ten bands, each 0.019s wide: 0.95 at s = 50.
            var step = (s * 0.5f - glowMid) / 10f;
            for (var i = 0; i < 10; i++)
            {
                // t runs 0.05 … 0.95, so band alpha falls from 95% to 5% of Glow's alpha moving
                // outward. The extra 0.5 in line width makes neighbouring bands overlap slightly,
                // leaving no gaps.
                var t = (i + 0.5f) / 10f;
                p.strokeColor = KkColors.WithAlpha(art.Glow, art.Glow.a * (1f - t));
                p.lineWidth = step + 0.5f;
                p.BeginPath();
                p.Arc(c, glowMid + step * (i + 0.5f), Angle.Degrees(0), Angle.Degrees(360), ArcDirection.Clockwise);
                p.Stroke();
            }

            var ring = art.Ring;
            for (var i = 0; i < 72; i++)
            {
                var t = i / 72f;
                p.strokeColor = Sweep(ring, t);
                p.lineWidth = strokeTop;
                p.lineCap = LineCap.Butt;
                p.BeginPath();
                // Segments start at -90°, which is the top, and step 5° clockwise. Each extends
                // 0.8° past its 5° share so butt-capped neighbours overlap and meet with no gap.
                var a = -90f + 360f * t;
                p.Arc(c, outer, Angle.Degrees(a), Angle.Degrees(a + 360f / 72f + 0.8f), ArcDirection.Clockwise);
                p.Stroke();
            }

            if (art.InnerRing.HasValue)
            {
                p.strokeColor = art.InnerRing.Value;
                p.lineWidth = s * 0.022f;
                p.BeginPath();
                // The inner ring's radius is 0.43s − 0.0465s = 0.3835s, just inside the ring
                // stroke's inner edge at 0.3925s.
                p.Arc(c, outer - strokeTop * 0.62f, Angle.Degrees(0), Angle.Degrees(360), ArcDirection.Clockwise);
                p.Stroke();
            }

            if (art.Beads.Length > 0 && art.BeadCount > 0)
            {
                var beadSize = s * (art.BeadShape == BeadShape.Diamond ? 0.028f : 0.020f);
                for (var i = 0; i < art.BeadCount; i++)
                {
                    // Beads start at the top and are evenly spaced on the ring's centreline. With
                    // 12 beads they sit 30° apart.
                    var a = -UnityEngine.Mathf.PI / 2f + i * 2f * UnityEngine.Mathf.PI / art.BeadCount;
                    var at = c + new UnityEngine.Vector2(UnityEngine.Mathf.Cos(a), UnityEngine.Mathf.Sin(a)) * outer;
                    p.fillColor = art.Beads[i % art.Beads.Length];
                    p.BeginPath();
                    if (art.BeadShape == BeadShape.Diamond)
                    {
                        // r ≈ 0.99 × beadSize is the half-diagonal of the diamond. At s = 50 that
                        // is about 1.39, against a 1.0 radius for round beads.
                        var r = beadSize * 1.4f * 0.7071f * 1f;
                        p.MoveTo(at + new UnityEngine.Vector2(0, -r));
                        p.LineTo(at + new UnityEngine.Vector2(r, 0));
                        p.LineTo(at + new UnityEngine.Vector2(0, r));
                        p.LineTo(at + new UnityEngine.Vector2(-r, 0));
                        p.ClosePath();
                    }
                    else
                    {
                        p.Arc(at, beadSize, Angle.Degrees(0), Angle.Degrees(360), ArcDirection.Clockwise);
                    }
                    p.Fill();
                }
            }

            if (art.Plaque.HasValue)
            {
                // The plaque hangs under the ring as a pill, s×0.34 wide and s×0.11 tall.
                var pw = s * 0.34f;
                var ph = s * 0.11f;
                var x = c.x - pw / 2f;
                // The pill's top edge is 0.2 × its height above the ring's lowest point. At s = 50
                // it spans y 45.4 to 50.9, so it reaches past the element's bottom edge.
                var y = c.y + outer - ph * 0.2f;
                var pr = ph / 2f;
                p.fillColor = art.Plaque.Value;
                p.BeginPath();
                p.MoveTo(new UnityEngine.Vector2(x + pr, y));
                p.LineTo(new UnityEngine.Vector2(x + pw - pr, y));
                p.Arc(new UnityEngine.Vector2(x + pw - pr, y + pr), pr, Angle.Degrees(-90), Angle.Degrees(90), ArcDirection.Clockwise);
                p.LineTo(new UnityEngine.Vector2(x + pr, y + ph));
                p.Arc(new UnityEngine.Vector2(x + pr, y + pr), pr, Angle.Degrees(90), Angle.Degrees(270), ArcDirection.Clockwise);
                p.ClosePath();
                p.Fill();
            }
        }

        /// <summary>
        /// Maps t in [0, 1) to a colour by splitting the circle into one span per stop. Each span
        /// blends stop i into stop i + 1, and the last span wraps back to stop 0.
        /// </summary>
        private static UnityEngine.Color Sweep(UnityEngine.Color[] stops, float t)
        {
            var n = stops.Length;
            var f = t * n;
            var i = UnityEngine.Mathf.Clamp(UnityEngine.Mathf.FloorToInt(f), 0, n - 1);
            // With two stops: t = 0.25 gives f = 0.5, i = 0, halfway from stop 0 to stop 1. t =
            // 0.75 gives i = 1, halfway from stop 1 back to stop 0. The colour at the top
            // therefore matches on both sides of the seam.
            return UnityEngine.Color.Lerp(stops[i], stops[(i + 1) % n], f - i);
        }

        /// <summary>Wing feathers = six rounded strokes per side, raking from the roots to
        /// staggered tips.</summary>
        private static void DrawWings(Painter2D p, float w, float h, UnityEngine.Color color)
        {
            // Feather roots sit at the vertical middle of the strip. Side 0 roots at 0.66w and
            // fans right, side 1 at 0.34w and fans left.
            var root = h * 0.5f;
            p.lineCap = LineCap.Round;
            for (var side = 0; side < 2; side++)
            {
                var dir = side == 0 ? 1f : -1f;
                var rootX = dir > 0 ? w * 0.66f : w * 0.34f;
                for (var i = 0; i < 6; i++)
                {
                    // Each later feather reaches 0.026w further out and rises 0.11h higher. It is
                    // also fainter, alpha 0.95 down to 0.60, and thinner, 0.16h down to 0.10h.
                    var tipX = w * (0.06f + i * 0.026f);
                    var tipY = root - i * h * 0.11f;
                    p.strokeColor = KkColors.WithAlpha(color, 0.95f - i * 0.07f);
                    p.lineWidth = h * (0.16f - i * 0.012f);
                    p.BeginPath();
                    p.MoveTo(new UnityEngine.Vector2(rootX, root));
                    p.LineTo(new UnityEngine.Vector2(rootX + dir * tipX, tipY));
                    p.Stroke();
                }
            }
        }
    }
}
