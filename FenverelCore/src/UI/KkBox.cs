/*
 * Paints an element as a rounded rectangle filled with a linear or radial gradient, with an
 * optional one-pixel top highlight and an inner outline. Setters store colours, stops or radius
 * and call MarkDirtyRepaint, and UI Toolkit then invokes Paint with the element's current layout
 * size. Paint builds a Unity Gradient, wraps it in a Painter2D fill, fills the path traced by
 * RoundRect, then strokes the extras on top.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Core.UI
{
	/// <summary>
	/// Paints a rounded-rect gradient surface — every gold, coral and felt button in
	/// the HTML comes from a <c>linear-gradient</c>, and none of them look right as a
	/// flat colour. The radius is caller-owned so buttons can stay perfectly circular
	/// and pills can be fully rounded; the gradient fills whatever box we're given.
	/// Optional top <see cref="Highlight"/> and 1px <see cref="Stroke"/> give controls
	/// the lifted, glassy edge the mockup puts on every primary surface.
	/// </summary>
	public sealed class KkBox : VisualElement
	{
		Color _from, _to;
		float _angle;
		bool _radial;
		float _radius;

		Color _stroke;
		float _strokeWidth;
		Color _highlight;
		/// <summary>
		/// These override _from and _to only when both are non-null, equal in length and hold at
		/// least two stops; otherwise Paint falls back to the two-colour gradient.
		/// </summary>
		Color[] _stopColors;
		float[] _stopTimes;

		public KkBox(Color from, Color to, float radius, float angleDegrees = 135f, bool radial = false)
		{
			// This element itself is never the target of pointer events.
			pickingMode = PickingMode.Ignore;
			_from = from;
			_to = to;
			_radius = radius;
			_angle = angleDegrees;
			_radial = radial;
			generateVisualContent += Paint;
		}

		public KkBox Stroke(Color color, float width = 1f)
		{
			_stroke = color; _strokeWidth = width;
			MarkDirtyRepaint();
			return this;
		}

		public KkBox Highlight(Color color)
		{
			_highlight = color;
			MarkDirtyRepaint();
			return this;
		}

		public void SetColors(Color from, Color to)
		{
			_from = from;
			_to = to;
			MarkDirtyRepaint();
		}

		/// <summary>Multi-stop gradients with their own times (Burst wallet colours).</summary>
		public KkBox Stops(Color[] colors, params float[] times)
		{
			_stopColors = colors;
			_stopTimes = times;
			MarkDirtyRepaint();
			return this;
		}

		public float Radius
		{
			get => _radius;
		}

		public void SetRadius(float radius)
		{
			_radius = radius;
			MarkDirtyRepaint();
		}

		void Paint(MeshGenerationContext ctx)
		{
			var rect = new Rect(0f, 0f, layout.width, layout.height);
			// Width is NaN before the first layout pass, and a zero-area box has nothing to draw.
			if (float.IsNaN(rect.width) || rect.width <= 0f || rect.height <= 0f) return;

			var p = ctx.painter2D;
			// Clamp so opposite corner arcs never overlap: a 40×24 box asked for radius 999 gets
			// 12, which makes a full pill.
			float radius = Mathf.Min(_radius, Mathf.Min(rect.width, rect.height) / 2f);

			var gradient = new Gradient();
			if (_stopColors != null && _stopTimes != null && _stopColors.Length == _stopTimes.Length && _stopColors.Length >= 2)
			{
				var colorKeys = new GradientColorKey[_stopColors.Length];
				var alphaKeys = new GradientAlphaKey[_stopColors.Length];
				for (int i = 0; i < colorKeys.Length; i++)
				{
					colorKeys[i] = new GradientColorKey(_stopColors[i], _stopTimes[i]);
					alphaKeys[i] = new GradientAlphaKey(_stopColors[i].a, _stopTimes[i]);
				}
				gradient.SetKeys(colorKeys, alphaKeys);
			}
			else
			{
				gradient.SetKeys(
					new GradientColorKey[] { new GradientColorKey(_from, 0f), new GradientColorKey(_to, 1f) },
					new GradientAlphaKey[] { new GradientAlphaKey(_from.a, 0f), new GradientAlphaKey(_to.a, 1f) });
			}

			if (_radial)
				p.fillGradient = FillGradient.MakeRadialGradient(
					gradient, rect.center, Mathf.Min(rect.width, rect.height) * 0.5f,
					rect.center, AddressMode.Clamp);
			else
			{
				// CSS angle 135deg: gradient line through the centre. Project the
				// half-diagonal onto the angle vector so from/to land on the box edges.
				float rad = _angle * Mathf.Deg2Rad;
				var dir = new Vector2(Mathf.Cos(rad), Mathf.Sin(rad));
				// Half the gradient line is the box's extent along dir. At 135° on a 100×60 box,
				// |cos| and |sin| are about 0.707, so half ≈ 0.5 × (70.7 + 42.4) ≈ 56.6.
				float half = 0.5f * (Mathf.Abs(dir.x) * rect.width + Mathf.Abs(dir.y) * rect.height);
				p.fillGradient = FillGradient.MakeLinearGradient(
					gradient, rect.center - dir * half, rect.center + dir * half, AddressMode.Clamp);
			}

			RoundRect(p, rect, radius);
			p.Fill();

			// The highlight is a single line half a pixel below the top edge, stopped where the
			// corner arcs begin so it stays on the flat top.
			if (_highlight.a > 0f)
			{
				p.strokeColor = _highlight;
				p.lineWidth = 1f;
				p.BeginPath();
				p.MoveTo(new Vector2(rect.xMin + radius, rect.yMin + 0.5f));
				p.LineTo(new Vector2(rect.xMax - radius, rect.yMin + 0.5f));
				p.Stroke();
			}

			if (_strokeWidth > 0f && _stroke.a > 0f)
			{
				// Strokes centre on their path, so the rect shrinks by half the width on each side
				// to keep the whole outline inside the box, and the radius shrinks by the same
				// inset to stay concentric.
				float inset = _strokeWidth / 2f;
				var strokeRect = new Rect(rect.x + inset, rect.y + inset, rect.width - _strokeWidth, rect.height - _strokeWidth);
				p.strokeColor = _stroke;
				p.lineWidth = _strokeWidth;
				RoundRect(p, strokeRect, Mathf.Max(0f, radius - inset));
				p.Stroke();
			}
		}

		/// <summary>
		/// Traces a closed path clockwise from the end of the top-left corner, with each ArcTo
		/// rounding through a corner point. Callers fill or stroke it afterwards and keep r at most
		/// half the shorter side.
		/// </summary>
		public static void RoundRect(Painter2D p, Rect rect, float r)
		{
			p.BeginPath();
			p.MoveTo(new Vector2(rect.xMin + r, rect.yMin));
			p.LineTo(new Vector2(rect.xMax - r, rect.yMin));
			p.ArcTo(new Vector2(rect.xMax, rect.yMin), new Vector2(rect.xMax, rect.yMin + r), r);
			p.LineTo(new Vector2(rect.xMax, rect.yMax - r));
			p.ArcTo(new Vector2(rect.xMax, rect.yMax), new Vector2(rect.xMax - r, rect.yMax), r);
			p.LineTo(new Vector2(rect.xMin + r, rect.yMax));
			p.ArcTo(new Vector2(rect.xMin, rect.yMax), new Vector2(rect.xMin, rect.yMax - r), r);
			p.LineTo(new Vector2(rect.xMin, rect.yMin + r));
			p.ArcTo(new Vector2(rect.xMin, rect.yMin), new Vector2(rect.xMin + r, rect.yMin), r);
			p.ClosePath();
		}
	}
}
