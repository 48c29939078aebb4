// Stand-in for UI Toolkit's vector drawing: MeshGenerationContext, Painter2D and FillGradient, accepted and not drawn.
using System;
using UnityEngine;

namespace UnityEngine.UIElements
{
    public enum LineCap { Butt, Round }
    public enum LineJoin { Miter, Round }
    public enum ArcDirection { Clockwise, CounterClockwise }
    public enum AddressMode { Wrap, Clamp }

    public struct Vertex
    {
        public Vector3 position;
    }

    public struct FillGradient
    {
        public Gradient gradient;
        public Vector2 start, end, focus;
        public float radius;
        public AddressMode addressMode;
        public bool radial;

        public static FillGradient MakeLinearGradient(Gradient gradient, Vector2 start, Vector2 end, AddressMode addressMode = AddressMode.Clamp)
            => new FillGradient { gradient = gradient, start = start, end = end, addressMode = addressMode };

        public static FillGradient MakeRadialGradient(Gradient gradient, Vector2 center, float radius, Vector2 focus, AddressMode addressMode = AddressMode.Clamp)
            => new FillGradient { gradient = gradient, start = center, radius = radius, focus = focus, addressMode = addressMode, radial = true };
    }

    public class MeshGenerationContext
    {
        internal MeshGenerationContext(VisualElement element) { visualElement = element; }
        public VisualElement visualElement { get; }
        public Painter2D painter2D { get; } = new Painter2D();
    }

    // Keeps the pen state the code sets; paths and fills are not rasterised.
    public class Painter2D
    {
        public float lineWidth { get; set; } = 1f;
        public Color strokeColor { get; set; } = Color.black;
        public Color fillColor { get; set; } = Color.white;
        public FillGradient fillGradient { get; set; }
        public LineCap lineCap { get; set; }
        public LineJoin lineJoin { get; set; }
        public Vector2 position { get; private set; }

        public void BeginPath() { }
        public void ClosePath() { }
        public void MoveTo(Vector2 pos) => position = pos;
        public void LineTo(Vector2 pos) => position = pos;
        /// <summary>
        /// Unity adds the arc to the current path, turning in the given direction; here startAngle
        /// and direction are ignored and the pen only moves to the point at endAngle on the circle.
        /// </summary>
        public void Arc(Vector2 center, float radius, Angle startAngle, Angle endAngle, ArcDirection direction = ArcDirection.Clockwise)
        {
            float a = endAngle.ToDegrees() * (MathF.PI / 180f);
            position = center + new Vector2(MathF.Cos(a), MathF.Sin(a)) * radius;
        }
        public void ArcTo(Vector2 p1, Vector2 p2, float radius) => position = p2;
        public void BezierCurveTo(Vector2 p1, Vector2 p2, Vector2 p3) => position = p3;
        public void Stroke() { }
        public void Fill() { }
    }
}
