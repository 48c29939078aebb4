/*
 * Paints a white right-pointing arrow at a fixed pixel size, centred on the element's content
 * rect, with UI Toolkit's vector painter; the element takes no pointer input.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Table
{
    // “→” as three stroked line segments for fonts that don’t ship the arrow
    internal sealed class ArrowGlyph : VisualElement
    {
        public ArrowGlyph()
        {
            pickingMode = PickingMode.Ignore;
            generateVisualContent += Paint;
        }

        private void Paint(MeshGenerationContext ctx)
        {
            Painter2D p = ctx.painter2D;
            Vector2 c = contentRect.center;
            p.strokeColor = Color.white;
            p.lineWidth = 2.2f;
            p.lineCap = LineCap.Round;
            p.lineJoin = LineJoin.Round;
            p.BeginPath();
            // The shaft spans 12 px through the centre, and both head strokes meet its right tip
            // from 4.5 px back and 4.5 px off-axis.
            p.MoveTo(c + new Vector2(-6f, 0f));
            p.LineTo(c + new Vector2(6f, 0f));
            p.MoveTo(c + new Vector2(1.5f, -4.5f));
            p.LineTo(c + new Vector2(6f, 0f));
            p.LineTo(c + new Vector2(1.5f, 4.5f));
            p.Stroke();
        }
    }
}
