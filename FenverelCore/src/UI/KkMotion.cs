/*
 * Provides the interface's animation vocabulary as static helpers that start PrimeTween tweens on
 * UI Toolkit style properties. The primitives Opacity, ScaleTo and Translate write their start
 * value immediately, so an element never shows its final state during a delay, then tween toward
 * the target through Soft's easing. Composite effects start several primitives with the same delay
 * on one element and return the last one, while the stagger helpers space entrances across a
 * parent's children. Looping effects run until StopAll or StopTree cancels every tween targeting
 * an element.
 */
using System;
using PrimeTween;
using UnityEngine;
using UnityEngine.UIElements;
namespace Fenverel.Core.UI
{
	/// <summary>
	/// The mockup's motion language, mapped onto PrimeTween. The elements are generic
	/// VisualElements, so the tweens drive <c>style.opacity / translate / scale</c>
	/// directly — no list boxing per frame.
	///
	/// Durations and easings are the CSS ones: most of the app moves on
	/// <c>cubic-bezier(.2,.8,.25,1)</c> (a soft standard deceleration), the
	/// springier overlays use <c>cubic-bezier(.34,1.56,.64,1)</c> (a back-out with
	/// the little overshoot the mockup's motif bounces and pops have).
	///
	/// Notes on porting from CSS to Unity UI Toolkit:
	///  - CSS easings aren't the cubic-bezier PrimeTween accepts directly, so the
	///    curves are approximated with the closest built-in ease.
	///  - CSS `transform-origin` is fixed at the element centre here. Keep new
	///    scale/shake/pulse targets anchored the same way.
	///  - <see cref="StaggerChildren"/> replaces CSS's per-sibling
	///    `animation-delay` nth-child selectors. Because they're applied to the
	///    common parent, they count children from index 0 — don't nest tweened
	///    decoration containers that share a parent with rising content.
	/// </summary>
	public static class KkMotion
	{
		// Durations (CSS: 140ms / 240ms / 360ms)
		public const float Fast = 0.14f;
		public const float Medium = 0.24f;
		public const float Slow = 0.36f;

		// Per-child delays in CSS are i*0.03s but cap at ~0.4s (nth-child(9)+ share
		// one delay) — so long lists don't keep stretching the intro.
		public const float Stagger = 0.03f;
		public const float StaggerCap = 0.4f;

		public const float PressScale = 0.95f;
		public const float RouteTravel = 56f;   // .28s heroIn
		public const float RouteIn = 0.26f;
		public const float RouteOut = 0.18f;

		// HTML .kg-stat-card .kg-shine sweep cadence (2.8s).
		public const float ShimmerEvery = 2.8f;
		// CSS caps count-up via animation-delay; a Unity counter must not crawl for
		// 1.5s on a screen that no longer matters by then.
		public const float MaxCountUp = 0.8f;

		/// <summary>
		/// When true, ScaleTo and Translate start at their targets; Opacity, Shake and the looping
		/// effects ignore it.
		/// </summary>
		public static bool Reduced { get; private set; } // @media (prefers-reduced-motion)

		/// <summary>
		/// Cached once so Opacity, ScaleTo and Breathe hand PrimeTween the same delegate on every
		/// call instead of allocating a new one.
		/// </summary>
		static readonly Action<VisualElement, float> SetOpacity = (e, v) => e.style.opacity = v;
		static readonly Action<VisualElement, float> SetScale = (e, v) => e.style.scale = new Scale(new Vector2(v, v));

		/// <summary>
		/// Shrinks the per-child delay so the last child starts no more than StaggerCap after the
		/// first. For example, 21 children give min(0.03, 0.4 / 20) = 0.02 s, while 5 children keep
		/// 0.03 s. Zero or one child returns step unchanged.
		/// </summary>
		static float Step(VisualElement parent, float step)
		{
			int n = parent.childCount;
			return n <= 1 ? step : Mathf.Min(step, StaggerCap / (n - 1));
		}

		/// <summary>Leaves reduced motion off: the UI Toolkit runtime exposes no such OS setting.</summary>
		public static void ReadSystemSetting()
		{
		}

		/// <summary>
		/// CSS `cubic-bezier(.34,1.56,.64,1)` — the overshooting back-out behind
		/// overlays, chips popping in, CTA focus pulses and decoration twinkles.
		/// Punches past the target and settles back.
		/// </summary>
		public static Easing Soft(Ease ease)
			=> ease == Ease.OutBack ? Easing.Overshoot(0.45f) : Easing.Standard(ease);

		// ----------------------------------------------------------------- primitives

		public static Tween Opacity(VisualElement e, float from, float to, float duration, float delay = 0f, Ease ease = Ease.OutCubic)
		{
			e.style.opacity = from;
			return Tween.Custom(e, from, to, duration, SetOpacity, Soft(ease), 1, CycleMode.Restart, delay);
		}

		public static Tween ScaleTo(VisualElement e, float from, float to, float duration = Fast, float delay = 0f, Ease ease = Ease.OutBack)
		{
			if (Reduced) from = to; // prefers-reduced-motion
			e.style.scale = new Scale(new Vector2(from, from));
			return Tween.Custom(e, from, to, duration, SetScale, Soft(ease), 1, CycleMode.Restart, delay);
		}

		public static Tween Translate(VisualElement e, Vector2 from, Vector2 to, float duration, float delay = 0f, Ease ease = Ease.OutCubic)
		{
			if (Reduced) from = to; // prefers-reduced-motion
			// Pixel-space offset (CSS translate).
			e.style.translate = new Translate(from.x, from.y);
			// Tweens a 0–1 progress and lerps the vectors in the callback. LerpUnclamped lets an
			// OutBack overshoot carry past the target rather than stopping at it. The lambda
			// captures from and to, so it allocates on each call.
			return Tween.Custom(e, 0f, 1f, duration,
				(el, t) =>
				{
					var p = Vector2.LerpUnclamped(from, to, t);
					el.style.translate = new Translate(p.x, p.y);
				},
				Soft(ease), 1, CycleMode.Restart, delay);
		}

		// -------------------------------------------------------------- entrance / exit

		/// <summary>CSS `riseIn`/`fadeIn`: 14px rise + fade on the standard soft curve.</summary>
		public static Tween Enter(VisualElement e, float delay = 0f, float rise = 14f, float duration = Medium)
		{
			// The fade and the rise share delay and duration. Only the translate tween is
			// returned, so stopping the result leaves the fade running.
			Opacity(e, 0f, 1f, duration, delay, Ease.OutCubic);
			return Translate(e, new Vector2(0f, rise), Vector2.zero, duration, delay, Ease.OutQuint);
		}

		/// <summary>CSS `modalIn` / `popIn` / `medalPop` / `winPop`: scale 92%→100% on the springy overshoot curve (the HTML's cubic-bezier(.34,1.56,.64,1) settle), fading in a touch faster.</summary>
		public static Tween Pop(VisualElement e, float delay = 0f, float from = 0.92f, float duration = 0.26f)
		{
			e.style.transformOrigin = new TransformOrigin(Length.Percent(50f), Length.Percent(50f));
			// The fade takes 70% of the scale time, so 0.26 s gives about 0.18 s.
			Opacity(e, 0f, 1f, duration * 0.7f, delay, Ease.OutCubic);
			return ScaleTo(e, from, 1f, duration, delay, Ease.OutBack);
		}

		/// <summary>Reverse of <see cref="Pop"/> for overlay dismissal (CSS fade out plus a small scale down).</summary>
		public static Tween PopOut(VisualElement e, float duration = Fast)
		{
			// Starts from the resolved opacity, so dismissing a half-faded element doesn't jump
			// back to fully visible first.
			Opacity(e, e.resolvedStyle.opacity, 0f, duration);
			return ScaleTo(e, 1f, 0.94f, duration, ease: Ease.InCubic);
		}

		/// <summary>
		/// Rises every direct child of <paramref name="parent"/> in turn — the
		/// `cXIn` delay pattern. Skips named "shadow" siblings so the HTML's
		/// duplicated title/number text-shadow layers can't double up the delays.
		/// Call once per parent.
		/// </summary>
		public static void StaggerChildren(VisualElement parent, float startDelay = 0.05f, float rise = 12f)
		{
			// i advances only for entered children, so skipped "shadow" elements leave no gap in
			// the delay sequence.
			int i = 0;
			float step = Step(parent, Stagger);
			foreach (var child in parent.Children())
			{
				if (child.name == "shadow") continue;
				Enter(child, startDelay + (step * i++), rise: rise, duration: Medium);
			}
		}

		/// <summary>
		/// Horizontal shake — invalid answer, error hint or wrong LCP guess (HTML
		/// `invalidShake`: three ±6px beats with a damped envelope; `lcpShake`/
		/// `nameShake`: four ±5px beats). Tune <paramref name="amplitude"/> and
		/// <paramref name="times"/> to port the stronger variants.
		/// </summary>
		public static Tween Shake(VisualElement e, float amplitude = 6f, int times = 3, float duration = 0.36f)
		{
			// The sine completes the given number of full cycles while the envelope falls linearly
			// to zero, so the element ends at x = 0. With defaults the first beat peaks near 5.5px
			// and later beats shrink. Because it overwrites translate, any Translate tween on the
			// same element competes with it.
			return Tween.Custom(e, 0f, 1f, duration,
				(el, t) =>
				{
					float damping = 1f - t;
					float x = Mathf.Sin(t * Mathf.PI * 2f * times) * amplitude * damping;
					el.style.translate = new Translate(x, 0f); // pixel offset (CSS translateX)
				},
				Ease.Linear, 1);
		}

		/// <summary>Ambient breathing — CSS `pulse`/`pulseLite` (2.6s) and `CTAFocusPulse` (1.6s). Infinite; stop with the element or via <see cref="StopAll"/>.</summary>
		public static Tween Breathe(VisualElement e, float amount = 0.035f, float period = 1.6f)
		{
			e.style.transformOrigin = new TransformOrigin(Length.Percent(50f), Length.Percent(50f));
			// Cycles −1 loops forever and Yoyo reverses each cycle, so scale goes 1 → 1 + amount
			// and back. The default 1.6 s period means 0.8 s each way.
			return Tween.Custom(e, 1f, 1f + amount, period / 2f, SetScale, Ease.InOutSine, -1, CycleMode.Yoyo);
		}

		/// <summary>Balance/counter count-up — CSS `bcTip`/`pbcStTip` (tooltip reveal) and `cntIn` (1.5s) space their count-ups out via animation-delay. Ticks only when the rounded value actually changes.</summary>
		public static Tween CountUp(this Label label, long from, long to, float duration, Func<long, string> format, float delay = 0f)
		{
			// shown lives in the closure across frames, so format runs only when the rounded value
			// changes rather than on every frame.
			long shown = from;
			label.text = format(from);
			duration = Mathf.Min(duration, MaxCountUp); // no 1.5s crawl in a one-shot UI
			return Tween.Custom(label, 0f, 1f, duration,
				(l, t) =>
				{
					// Counting 100 to 200, t = 0.25 gives 125. Math.Round rounds midpoints to
					// even, so 2.5 shows as 2.
					long cur = (long)Math.Round(from + ((to - from) * t));
					if (cur == shown) return;
					shown = cur;
					l.text = format(cur);
				},
				Ease.OutCubic, 1, CycleMode.Restart, delay);
		}

		/// <summary>
		/// The HTML cubic-bezier(.35,1.5,.55,1) entrance: 14px rise with a small
		/// back-out settle.
		/// </summary>
		public static Tween Rise(VisualElement e, float delay = 0f, float rise = 14f, float duration = 0.34f)
		{
			e.style.transformOrigin = new TransformOrigin(Length.Percent(50f), Length.Percent(50f));
			// All three tweens share the delay. Opacity finishes at half the duration, while the
			// 0.96 → 1 scale and the rise run the full time on the overshoot curve; the translate
			// is the one returned.
			Opacity(e, 0f, 1f, duration * 0.5f, delay, Ease.OutCubic);
			ScaleTo(e, 0.96f, 1f, duration, delay, Ease.OutBack);
			return Translate(e, new Vector2(0f, rise), Vector2.zero, duration, delay, Ease.OutBack);
		}

		/// <summary>
		/// Valid answer dropping onto its target — HTML `chipDrop`/`dcDrop` first
		/// half (from translateY(−18px)).
		/// </summary>
		public static Tween Drop(VisualElement e, float delay = 0f)
		{
			Opacity(e, 0f, 1f, Medium, delay, Ease.OutCubic);
			// Negative y is upward, so the element falls 18px into place over Slow while the fade
			// ends over Medium, 0.12 s before it lands.
			return Translate(e, new Vector2(0f, -18f), Vector2.zero, Slow, delay, Ease.OutBack);
		}

		/// <summary>CSS `hubBtnPop`: icon buttons and trigger buttons land slightly overshooting (0.70 → 1 on the back-out).</summary>
		public static Tween PopButton(VisualElement e, float delay = 0f)
		{
			// Starting at 0.7 over 0.34 s gives a larger swell than Pop's defaults, and the fade
			// lasts about 0.24 s.
			return Pop(e, delay, 0.7f, 0.34f);
		}

		/// <summary>
		/// Cascade of rising decoration containers, the shared `cXIn` delay
		/// pattern: <paramref name="startDelay"/> initial, then consecutive
		/// <paramref name="step"/>-second delays (CSS `sectionIn` 16px rise).
		/// The recipe behind Home's sections, Mollam's journey and
		/// Settings' sections — factored out so those screens can't drift apart.
		/// </summary>
		public static void RiseChildren(VisualElement parent, float startDelay = 0.05f, float rise = 16f, float step = 0.035f)
		{
			int i = 0;
			// Uses the same cap as StaggerChildren: 12 children keep the 0.035 s step since 0.4 /
			// 11 ≈ 0.036, while 15 children drop it to 0.4 / 14 ≈ 0.029.
			step = Step(parent, step);
			foreach (var child in parent.Children())
			{
				if (child.name == "shadow") continue;
				Rise(child, startDelay + (step * i++), rise, duration: 0.34f);
			}
		}

		/// <summary>Animates a progress bar's width from <paramref name="from"/> to <paramref name="to"/> — CSS `xpIn`/`barIn` (cubic-bezier(.6,-.2,.3,1)), minus the back-out undershoot (a bar can't go negative meaningfully).</summary>
		public static Tween Fill(VisualElement fill, float from, float to, float duration = 0.6f, float delay = 0f)
		{
			// CSS with-units mixing (e.g. a stock-strip bar max(10%, 108px))
			// belongs at construction, not in the animator (width wants pixels).
			fill.style.width = from;
			// Width is written in pixels every frame, replacing any percentage or auto width the
			// element had.
			return Tween.Custom(fill, from, to, duration, (e, v) => e.style.width = v,
				Ease.OutCubic, 1, CycleMode.Restart, delay);
		}

		/// <summary>Infinite gold-light pulse — CSS `goldGlow`/`pGlow` (1.8–2s cycles). Scale 1→1.08 plus an opacity shimmer.</summary>
		public static Tween Glow(VisualElement e, float low = 0.55f, float high = 1f, float grow = 0.08f, float period = 2.2f)
		{
			e.style.transformOrigin = new TransformOrigin(Length.Percent(50f), Length.Percent(50f));
			return Tween.Custom(e, 0f, 1f, period,
				(el, t) =>
				{
					// A raised cosine takes w from 0 up to 1 at mid-period and back to 0. Opacity
					// and scale therefore meet their starting values at the loop seam, and the
					// restart doesn't jump.
					float w = 0.5f - (0.5f * Mathf.Cos(t * Mathf.PI * 2f));
					el.style.opacity = Mathf.Lerp(low, high, w);
					float s = 1f + (grow * w);
					el.style.scale = new Scale(new Vector2(s, s));
				},
				Ease.Linear, -1);
		}

		/// <summary>Tiny infinite twinkle scale on the same beat; the HTML's 8–18px sparkle glyphs and diamond shines (2.1s / 2s).</summary>
		public static Tween Twinkle(VisualElement e, float period = 1.8f, float phase = 0f)
		{
			e.style.transformOrigin = new TransformOrigin(Length.Percent(50f), Length.Percent(50f));
			// The HTML also rotates sparkle glyphs / spins diamond shines with this
			// beat; a gentle tilt stands in for it here.
			return Tween.Custom(e, 0f, 1f, period,
				(el, t) =>
				{
					// phase offsets the sine so twinkles sharing a period can run out of step.
					// With w in 0–1, scale spans 0.7–1.05, opacity 0.35–1 and tilt 0–25 degrees.
					float w = 0.5f + (0.5f * Mathf.Sin((t + phase) * Mathf.PI * 2f));
					float s = 0.7f + (0.35f * w);
					el.style.scale = new Scale(new Vector2(s, s));
					el.style.opacity = 0.35f + (0.65f * w);
					el.style.rotate = new Rotate(new Angle(w * 25f));
				},
				Ease.Linear, -1);
		}

		/// <summary>
		/// Damped bounce on arrival — the mollam "Arrived at ..." message
		/// (HTML `taxiBounce`: scale 1 → ±14%/6% five times over 1.8s, written as a
		/// damped sine here).
		/// </summary>
		public static Tween Bounce(VisualElement e, float amount = 0.14f, float duration = 0.36f)
		{
			e.style.transformOrigin = new TransformOrigin(Length.Percent(50f), Length.Percent(50f));
			// Damped sine over one and a quarter cycles; the vertical axis moves
			// 60% as far as the horizontal one.
			return Tween.Custom(e, 0f, 1f, duration,
				(el, t) =>
				{
					// 2.5π over the run is 1.25 cycles and (1 − t) ends at zero, so scale returns
					// to 1. With defaults, the first peak at t = 0.2 has w = 0.8, giving a scale
					// of 1.112 × 1.067.
					float w = Mathf.Sin(t * Mathf.PI * 2.5f) * (1f - t);
					el.style.scale = new Scale(new Vector2(1f + (amount * w), 1f + (amount * 0.6f * w)));
				},
				Ease.Linear, 1);
		}

		// ---------------------------------------------------------- screen composites

		/// <summary>
		/// Stops every tween on <paramref name="root"/> and all its descendants, so
		/// infinite tweens (arrowFlow, goldGlow...) don't keep running on a screen
		/// that is being closed.
		/// </summary>
		public static void StopTree(VisualElement root)
		{
			if (root == null) return;
			// Walks hierarchy rather than Children(), so elements outside the content container
			// are reached too. Each level stops only the tweens targeting that exact element.
			Tween.StopAll(root);
			int n = root.hierarchy.childCount;
			for (int i = 0; i < n; i++) StopTree(root.hierarchy[i]);
		}

		/// <summary>
		/// Stops only this element's own tweens and leaves its descendants running; StopTree covers
		/// the whole subtree.
		/// </summary>
		public static void StopAll(VisualElement e) => Tween.StopAll(e);
	}
}
