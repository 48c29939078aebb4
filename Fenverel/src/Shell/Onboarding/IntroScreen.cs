// Three intro pages behind one Background: a different art plate per page, with the picture
// drifting slowly while it is on screen so the room never sits still. The headline, rule and
// copy stand straight on the art.

using Fenverel.App;
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using Fenverel.Shell;
using PrimeTween;
using UnityEngine;
using UnityEngine.UIElements;
using VisualElement = UnityEngine.UIElements.VisualElement;

namespace Fenverel.Shell.Onboarding
{
	public sealed class IntroScreen : ShellScreen
	{
		// Column pieces are placed through Col(): in left-to-right layouts their offset is measured
		// from the page's right edge (x=1208), in Arabic it is used as given, which mirrors them.
		const float ColX = 420f;             // text column left offset from page left
		/// <summary>
		/// Column width shared by the text slot, the copy box built in BuildText, and the title and
		/// body widths, so all four stay the same size.
		/// </summary>
		const float ColW = 368f;
		const float TitleY = 136f;           // text column top offset
		const float RowY = 306f;             // CTA row top offset
		const float CtaW = 156f;

		/// <summary>
		/// Index into both Art and Sections; the constructor clamps it, and Go only ever moves it
		/// by one step within that range.
		/// </summary>
		int _page;
		VisualElement _artLayer, _art;       // artLayer crops the plate (overflow hidden)
		/// <summary>
		/// The one looping drift tween; it is stopped before any replacement starts, so two drifts
		/// never run on the same plate.
		/// </summary>
		Tween _drift;
		VisualElement _textSlot, _text;      // textSlot holds the crossfading copy
		VisualElement _logo, _rule;
		/// <summary>
		/// Parallel arrays with one entry per Art plate: the dot track and the gold fill inside it.
		/// </summary>
		VisualElement[] _dots, _dotFill;
		KkButton _next, _skip;

		/// <summary>
		/// Set on pointer-down on the swipe surface and read on pointer-up; _swiping makes a
		/// release count only after a press that landed on this surface.
		/// </summary>
		Vector2 _swipeStart;
		bool _swiping;

		/// <summary>
		/// Out-of-range pages are pulled into range: with three plates, page 5 opens on page 2 and
		/// page -1 opens on page 0.
		/// </summary>
		public IntroScreen(int page = 0) => _page = Mathf.Clamp(page, 0, Art.Length - 1);

		public override void Build()
		{
			_artLayer = Kk.Fill(Kk.Box("intro-art"));
			_artLayer.style.overflow = Overflow.Hidden;
			Backdrop.Add(_artLayer);
			OnboardingArt.Scrims(Backdrop, darkRight: true);

			// Swipe surface: sits over the plate but under every control, so the logo, text and the
			// buttons are added after it and win the pick for taps; drags on bare art land here.
			// Taps (no drift past the pixel slop) are ignored.
			var swipe = Kk.Fill(Kk.Box("swipe"));
			// Position picking lets the bare full-size box receive pointer events on its own.
			swipe.pickingMode = PickingMode.Position;
			swipe.RegisterCallback<PointerDownEvent>(e => { _swipeStart = e.position; _swiping = true; });
			swipe.RegisterCallback<PointerUpEvent>(e =>
			{
				if (!_swiping) return;
				_swiping = false;
				float dx = e.position.x - _swipeStart.x;
				// Drags shorter than 50 units, scaled by the stage's pixels per unit, are not
				// treated as swipes.
				if (Mathf.Abs(dx) < 50f * FenverelApp.Instance.Stage.PixelsPerUnit) return;
				// In LTR a leftward drag (dx < 0) gives false == false, so it moves forward; in
				// Arabic a rightward drag moves forward. The opposite direction calls Previous.
				bool forward = (dx > 0f) == Loc.IsRtl;   // screen-space swipe direction, as text flows
				if (forward) Next(); else Previous();
			});
			Root.Add(swipe);

			// Logomark at the top, its right edge level with the text column's.
			_logo = Kk.Abs(Kk.Image(KkUi.Tex("logo"), ScaleMode.ScaleToFit), 676f, 24f, 112f, 58.77651f);
			_logo.name = "logo";
			Root.Add(_logo);

			// Skip goes straight to Finish from any page.
			_skip = new KkButton(Loc.Tr("onboarding.skip"), Finish, ButtonStyle.Ghost, 92f, 36f, radius: 18f,
				cue: Cue.UiTap);
			_skip.name = "skip";
			Kk.Abs(_skip, 28f, 26f, 92f, 36f);
			Root.Add(_skip);

			// Rule: a short gold tick just above the headline, mirrored in Arabic.
			_rule = Kk.Abs(Kk.Solid(KkColors.Gold500, 1.5f), Col(740f, 48f), 122f, 48f, h: 3f);
			Root.Add(_rule);

			_textSlot = Kk.Abs(Kk.Box("text"), ColX, TitleY, ColW, 158f);
			Root.Add(_textSlot);

			_next = Cta(Loc.Tr(IsLast ? "onboarding.start" : "onboarding.next"), Next, width: CtaW);
			// Col(632, 156) in LTR also gives 420, so the button lines up with the text column in
			// both directions.
			Kk.Abs(_next, Col(632f, CtaW), RowY, CtaW, 48f);
			Root.Add(_next);

			var dots = Kk.Box("dots");
			Kk.Abs(dots, Col(560f, 50f), 326f, 50f, 8f);
			// Flow items follow writing direction just as the copy does: dot _0 is leftmost in
			// LTR and rightmost in Arabic.
			dots.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
			_dots = new VisualElement[Art.Length];
			_dotFill = new VisualElement[Art.Length];
			for (int i = 0; i < _dots.Length; i++)
			{
				var dot = Kk.Solid(KkColors.Faint(0.32f), 4f);
				dot.style.height = 8; dot.style.width = 8; dot.style.overflow = Overflow.Hidden;
				// The 6-pixel gap goes on the side that faces the previous dot, which flips when
				// the row is reversed in Arabic.
				if (i > 0) dot.style.marginRight = Loc.IsRtl ? 6 : 0;
				if (i > 0) dot.style.marginLeft  = Loc.IsRtl ? 0 : 6;
				// Every fill starts hidden, and PaintDots then shows only the current page's fill.
				var fill = Kk.Fill(Kk.Solid(KkColors.Gold500, 4f)); fill.style.opacity = 0f;
				dot.Add(fill);
				dots.Add(dot);
				_dots[i] = dot;
				_dotFill[i] = fill;
			}
			Root.Add(dots);

			// Picture can return null, and every later use of _art checks for that.
			_art = OnboardingArt.Picture(Art[_page]);
			if (_art != null) _artLayer.Add(_art);
			_text = BuildText(_page);
			_textSlot.Add(_text);
			// The first paint is instant, so the dots open already sized for the starting page.
			PaintDots(false);
		}

		bool IsLast => _page == Art.Length - 1;
		// Column left offset for a piece of width w (LTR: measured from the right edge at 1208).
		static float Col(float x, float w) => Loc.IsRtl ? x : IntroScreen_Right - x - w;
		const float IntroScreen_Right = 1208f;

		public override void OnEnter()
		{
			// Photo eases in first (slow), then type packs in over the tail of it.
			if (_art != null) KkMotion.Opacity(_art, 0f, 1f, 0.7f);
			KkMotion.Pop(_logo, 0.05f, 0.8f, 0.55f);
			// Rule wipes in from the text side (mirrored in Arabic).
			KkMotion.Translate(_rule, new Vector2(Loc.IsRtl ? 30f : -30f, 0f), Vector2.zero, 0.5f, delay: 0.12f);
			KkMotion.Opacity(_rule, 0f, 1f, 0.24f, delay: 0.12f);
			KkMotion.Enter(_text, delay: 0.16f);
			// The dot delays step by 0.05 s: 0.30, 0.35 and 0.40 for three dots.
			for (int i = 0; i < _dots.Length; i++)
				KkMotion.Pop(_dots[i], 0.30f + 0.05f * i, 0.30f, 0.4f);
			KkMotion.PopButton(_next, 0.34f);
			KkMotion.Opacity(_skip, 0f, 1f, 0.24f, delay: 0.45f);
		}

		protected override void StartAmbient()
		{
			// The picture drifts and the CTA shimmers for as long as the screen is up.
			StartDrift();
			Loop(_next.Shimmer());
		}

		// The picture breathes: one slow climb and settle for as long as it is on screen, carried
		// by the art layer so the drift crops against its edges rather than showing behind them.
		void StartDrift()
		{
			if (_art == null) return;
			// Go also calls this after a page change, so any drift still running is stopped first.
			if (_drift.isAlive) _drift.Stop();
			_drift = Loop(OnboardingArt.Drift(_art));
		}

		public override bool OnBack()
		{
			// On the first page the back press is not consumed and false is returned; on any later
			// page it steps back one page.
			if (_page == 0) return false;
			Previous();
			return true;
		}

		void Next()
		{
			// On the last page, Next leaves for login instead of paging.
			if (IsLast) { Finish(); return; }
			Go(_page + 1, +1);
		}

		void Previous()
		{
			if (_page == 0) return;
			Feedback.Play(Cue.UiBack);
			Go(_page - 1, -1);
		}

		void Finish() => Router.Push(AppRoutes.Login());

		// Copy motion is *directional*: the copy and rule travel from the side that the next
		// piece lands on to the side it leaves from (mirrored in Arabic).
		void Go(int page, int direction)
		{
			_page = page;
			// back is the side the outgoing copy leaves toward. Going forward in LTR gives -1, so
			// the old copy slides 28 left and the new copy enters from 28 right; Arabic flips
			// both.
			float back = (Loc.IsRtl ? 1f : -1f) * direction;

			// Outgoing art stays under the new one while that fades in, then is removed.
			var oldArt = _art;
			// The drift is stopped before the plate changes, so it cannot keep scaling the
			// outgoing picture.
			if (_drift.isAlive) _drift.Stop();
			_art = OnboardingArt.Picture(Art[page]);
			if (_art != null)
			{
				_artLayer.Add(_art);
				KkMotion.Opacity(_art, 0f, 1f, 0.6f, ease: Ease.OutQuad);
				// Slight settle in as it lands — a push-in that ends exactly where the drift begins.
				Tween.Custom(_art, 1.08f, 1f, 0.9f, (e, s) => e.style.scale = new Scale(new Vector2(s, s)), Ease.OutCubic);
				// The drift starts at 0.92 s, just after the 0.9 s push-in has reached scale 1, so
				// the two motions never fight over scale.
				Loop(Tween.Delay(_art, 0.92f, _ => StartDrift()));
			}
			if (oldArt != null)
			{
				Tween.StopAll(oldArt);   // halt its entrance: settling or fading back in over a departing plate reads as a glitch
				// The old plate is removed at 0.62 s, just after the new plate's 0.6 s fade, so no
				// bare background shows in between.
				Tween.Delay(oldArt, 0.62f, o => o.RemoveFromHierarchy());
			}

			// The copy is rebuilt in the text slot. While both pieces are on screen the old one
			// sits at 0,0, exactly on top of the new one.
			Swap(_text, back * 28f);
			_text = BuildText(page);
			_textSlot.Add(_text);
			// The 0.12 s delay lets the outgoing copy's 0.14 s fade mostly finish before the new
			// copy appears.
			KkMotion.Opacity(_text, 0f, 1f, 0.24f, delay: 0.12f);
			KkMotion.Translate(_text, new Vector2(-back * 28f, 0f), Vector2.zero, 0.36f, delay: 0.12f, ease: Ease.OutQuint);
			// Rule tracks with the headline rather than waiting for the whole copy block.
			KkMotion.Translate(_rule, new Vector2(-back * 18f, 0f), Vector2.zero, 0.36f, delay: 0.08f, ease: Ease.OutQuint);

			// The label switches to "start" on arriving at the last page and back to "next" on
			// leaving it.
			_next.SetText(Loc.Tr(IsLast ? "onboarding.start" : "onboarding.next"), true);
			PaintDots(true);
			Feedback.Play(Cue.SceneWhoosh);
		}

		// Outgoing copy: in its original position, fading and sliding out behind the new copy.
		static void Swap(VisualElement old, float travel)
		{
			Tween.StopAll(old);   // halts the pop's entrance so it cannot settle after we fade it out
			// The fade (0.14 s) ends before the slide (0.24 s); removal hangs off the slide's
			// completion, so the element leaves only once both are done.
			Tween.Custom(old, 1f, 0f, 0.14f, (e, v) => e.style.opacity = v);
			var t = KkMotion.Translate(old, Vector2.zero, new Vector2(travel, 0f), 0.24f, ease: Ease.InCubic);
			t.OnComplete(old, o => o.RemoveFromHierarchy());
		}

		void PaintDots(bool animate)
		{
			for (int i = 0; i < _dots.Length; i++)
			{
				bool on = i == _page;
				// The current page's dot widens to 22 and shows its fill; all other dots go back
				// to 8 with the fill hidden.
				float w = on ? 22f : 8f, fill = on ? 1f : 0f;
				if (!animate) { _dots[i].style.width = w; _dotFill[i].style.opacity = fill; continue; }
				// Tweens start from the resolved width and opacity, so a page turn during a
				// running animation carries on from the current values instead of jumping.
				float from = _dots[i].resolvedStyle.width;
				Tween.Custom(_dots[i], from, w, 0.24f, (d, v) => d.style.width = v, Ease.OutCubic);
				Tween.Custom(_dotFill[i], _dotFill[i].resolvedStyle.opacity, fill, 0.24f, (d, v) => d.style.opacity = v);
			}
		}

		/// <summary>
		/// Sections picks the localization keys for each page; it is indexed with the same page as
		/// Art, so it needs at least as many entries.
		/// </summary>
		static readonly string[] Sections = { "a", "b", "c" };
		/// <summary>
		/// The length of this array sets the page count, the number of dots, and the clamp range.
		/// </summary>
		static readonly string[] Art = { "intro_a", "intro_b", "intro_c" };

		VisualElement BuildText(int page)
		{
			string s = Sections[page];
			var col = Kk.Box("copy-text");
			Kk.Abs(col, 0, 0, ColW, 158f);
			// Title over body.
			col.style.flexDirection = FlexDirection.Column;
			// Headline on one line at 36, fitted to the column width.
			var title = Kk.Text(Loc.Tr("onboarding.intro." + s + "_title"), 36f, KkFont.BodyBlack,
				KkColors.TextPrimary, TextAnchor.MiddleRight);
			title.style.height = 48f;
			title.style.width = ColW;
			// The headline size can go down as far as 20 so the title fits on one line at the
			// column width.
			Kk.Fit(title, 20f);
			OnboardingArt.Shade(title, 14f, 0.75f);
			col.Add(title);
			col.Add(KkUi.Gap(0f, 12f));
			var body = Kk.Text(LiveContent.RuleNumbers.Tr("onboarding.intro." + s + "_body"), 16f,
				KkFont.Body, KkColors.WithAlpha(KkColors.TextPrimary, 0.86f),
				TextAnchor.UpperRight, wrap: true);
			body.style.width = ColW;
			OnboardingArt.Shade(body, 8f, 0.6f);
			col.Add(body);
			return col;
		}
	}
}
