/*
 * A custom-drawn ring that repaints only when its look changes. Set stores colour, width, fraction
 * and glow and marks the element dirty; Paint then draws an optional full glow circle followed by
 * the stroke, either whole or as an arc starting at the top. The radius is fixed at construction,
 * and the element ignores picking so presses pass through it.
 */
using UnityEngine;
using UnityEngine.UIElements;
using Fenverel.Core.UI;

namespace Fenverel.Table;

/// <summary>Ring around a seat: a stroke with an optional glow, drawn whole or as a clockwise
/// arc from the top for the fraction given.</summary>
public sealed class RingElement : VisualElement
{
    public RingElement(float size, float radius)
    {
        // Ignoring picking leaves presses to the seat underneath.
        pickingMode = PickingMode.Ignore;
        style.position = Position.Absolute;
        style.width = size;
        style.height = size;
        _radius = radius;
        generateVisualContent += Paint;
        KkPress.MarkShape(this, size / 2);
    }

    Color _color;
    float _width,
        _radius;
    Color _glow;
    float _fraction = 1;

    public void Set(Color color, float width, float fraction = 1, Color glow = default)
    {
        // Fraction changes under 0.002 are ignored, so a timer feeding small steps repaints less
        // often.
        if (
            color == _color
            && Mathf.Approximately(width, _width)
            && Mathf.Abs(fraction - _fraction) < 0.002f
            && glow == _glow
        )
            return;
        _color = color;
        _width = width;
        _fraction = fraction;
        _glow = glow;
        MarkDirtyRepaint();
    }

    void Paint(MeshGenerationContext ctx)
    {
        // Nothing is drawn for a near-empty fraction or a fully transparent colour, even when a
        // glow is set.
        if (_fraction <= 0.001f || _color.a <= 0)
            return;
        var p = ctx.painter2D;
        Vector2 c = contentRect.center;
        // Glow first: a wider full circle under the stroke.
        if (_glow.a > 0)
        {
            p.strokeColor = _glow;
            // The glow is 4 wider than the stroke, which adds 2 on each side.
            p.lineWidth = _width + 4;
            p.BeginPath();
            p.Arc(c, _radius, Angle.Degrees(0), Angle.Degrees(360), ArcDirection.Clockwise);
            p.Stroke();
        }
        p.strokeColor = _color;
        p.lineWidth = _width;
        p.lineCap = LineCap.Round;
        p.BeginPath();
        // At 0.999 or above a full circle is drawn, so no round-capped seam shows at the top.
        if (_fraction >= 0.999f)
        {
            p.Arc(c, _radius, Angle.Degrees(0), Angle.Degrees(360), ArcDirection.Clockwise);
        }
        else
        {
            // 0deg is east in this space; start at twelve o'clock and sweep clockwise.
            p.Arc(
                c,
                _radius,
                Angle.Degrees(-90),
                Angle.Degrees(-90 + 360 * _fraction),
                ArcDirection.Clockwise
            );
        }
        p.Stroke();
    }
}
