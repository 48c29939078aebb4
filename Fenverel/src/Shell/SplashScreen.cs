/*
 * Splash screen. Build lays out the glow, dust, burst, logo with its glint sweep, three sparkles,
 * tagline, loading bar, version and two tilted cards at fixed coordinates. OnEnter plays a
 * one-shot entrance cascade and a whoosh cue, and StartAmbient starts the looping motion. Tick
 * fills the bar from elapsed time alone over Duration seconds. When auto-leave is on, Tick calls
 * ShellFlow.LeaveSplash exactly once. OnEnter, StartAmbient and Tick all use elements that Build
 * assigns, so Build must run first.
 */
using Fenverel.App;
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;
using Fenverel.Core.UI;
using PrimeTween;
using UnityEngine;
using UnityEngine.UIElements;
using Loc = Fenverel.Core.Loc.Loc;

namespace Fenverel.Shell
{
    public sealed class SplashScreen : ShellScreen
    {
        /// <summary>
        /// Seconds for the bar to reach 100%, which is also when an auto-leaving splash moves on.
        /// </summary>
        const float Duration = 1.6f;
        VisualElement _logo, _logoSweep, _sweepGlint;
        /// <summary>
        /// Width of the visible glint strip. The strip starts wholly left of the logo, at
        /// -SweepWidth.
        /// </summary>
        const float SweepWidth = 54f;
        VisualElement _burst;
        KkDust _dust;
        VisualElement _glow;
        Label _tag;
        VisualElement _loader, _fill;
        Label _percent, _version;
        VisualElement _cardA, _cardK;

        /// <summary>
        /// When false, the splash stays on screen after the bar completes.
        /// </summary>
        readonly bool _autoLeave;
        public SplashScreen(bool autoLeave = true) { _autoLeave = autoLeave; }

        float _t;
        /// <summary>
        /// Set on the first completed Tick, so the leave and the cue stop happen only once even
        /// though Tick keeps running at p = 1.
        /// </summary>
        bool _left;

        public override void Build()
        {
            var assets = FenverelApp.Instance.Assets;
            _glow = KkUi.Glow(KkColors.WithAlpha(KkColors.Coral, 0.28f));
            _glow.Abs(162, 14, 520, 300);
            Root.Add(_glow);

            _dust = new KkDust(12, 0, 3);
            Backdrop.Add(_dust);

            _burst = KkUi.Glow(KkColors.WithAlpha(KkColors.Gold300, 0.5f));
            _burst.Abs(252, 44, 340, 240);
            _burst.style.opacity = 0f;
            Root.Add(_burst);

            _logo = Kk.Image(assets.Texture("logo"), ScaleMode.ScaleToFit).Abs(258.13f, 78, 327.75f, 172);
            Root.Add(_logo);

            // The glint travels across the mark, clipped to its silhouette —
            // one line, played once as the mark lands (a sweep, not a loop).
            var sweepLayer = Kk.Box("sweep").Abs(258.13f, 78, 327.75f, 172);
            sweepLayer.pickingMode = PickingMode.Ignore;
            var glint = assets.Texture("logo_glint");
            // A clipped window that slides across the logo. The glint image inside it is
            // counter-offset, so only the revealed stretch moves.
            _logoSweep = Kk.Box("window").Abs(-SweepWidth, 0, SweepWidth, 172);
            _logoSweep.style.overflow = Overflow.Hidden;
            _logoSweep.style.opacity = 0.6f;
            // When the glint texture is missing, _sweepGlint stays null and OnEnter skips the
            // sweep.
            if (glint != null)
            {
                // Starting at SweepWidth inside a window at -SweepWidth puts the image at 0 in the
                // layer, aligned with the logo.
                _sweepGlint = Kk.Image(glint, ScaleMode.ScaleToFit).Abs(SweepWidth, 0, 327.75f, 172);
                _logoSweep.Add(_sweepGlint);
            }
            sweepLayer.Add(_logoSweep);
            Root.Add(sweepLayer);

            // Positions and sizes are indexed in step with the three-slot _sparkles array.
            var sp = new[] { new Vector2(250, 92), new Vector2(578, 84), new Vector2(560, 222) };
            var sizes = new[] { 16f, 22f, 13f };
            for (var i = 0; i < _sparkles.Length; i++)
            {
                _sparkles[i] = KkUi.Icon("icon_sparkle", sizes[i]);
                _sparkles[i].Abs(sp[i].x, sp[i].y, sizes[i], sizes[i]);
                _sparkles[i].style.opacity = 0f;
                Root.Add(_sparkles[i]);
            }

            _tag = Kk.Text(Loc.Tr("splash.tagline"), 20, KkFont.Title, KkColors.TextSecondary, TextAnchor.MiddleCenter);
            _tag.Abs(0, 254, 844, 30);
            Root.Add(_tag);

            _loader = Kk.Box("loader").Abs(292, 300, 260, 34);
            // The out parameter hands back the fill element whose width Tick drives.
            var loaderTrack = KkUi.Bar(260, 6, out _fill);
            _loader.Add(loaderTrack);

            _percent = Kk.Text(Loc.Tr("splash.loading", 0), 12, KkFont.Body, KkColors.TextSecondary, TextAnchor.MiddleCenter);
            _percent.Abs(0, 12, 260, 20);
            _loader.Add(_percent);
            Root.Add(_loader);

            _version = Kk.Text(Loc.Tr("splash.version", Application.version), 10, KkFont.Title, KkColors.TextSecondary, TextAnchor.MiddleCenter);
            _version.Abs(0, 360, 844, 18);
            Root.Add(_version);

            // Keeps the rigs: OnEnter slides them in, and StartAmbient sways their inner wrappers.
            _cardA = ShellArt.TiltedCard(Root, 30, 220.33f, 133.02f, 158.06f, "A", "spade", 96, -18);
            _cardK = ShellArt.TiltedCard(Root, 692.79f, 270, 129.49f, 156.23f, "K", "diamond", 96, 16);
        }

        private readonly VisualElement[] _sparkles = new VisualElement[3];

        /// <summary>
        /// Moving the window by x and the image by -x keeps the glint image fixed at 0 in the
        /// layer, so the glint is revealed in place rather than dragged along.
        /// </summary>
        private void MoveSweep(float x)
        {
            _logoSweep.style.left = x;
            _sweepGlint.style.left = -x;
        }

        public override void OnEnter()
        {
            KkMotion.Opacity(_glow, 0, 1, 1.2f, delay: 0.1f, ease: Ease.OutCubic);
            KkMotion.Pop(_logo, delay: 0.05f, from: 0.7f, duration: 0.75f);
            KkMotion.Translate(_logo, new Vector2(0, 14), Vector2.zero, 0.75f, 0.05f, Ease.OutBack);

            _burst.style.transformOrigin = new StyleTransformOrigin(
                new TransformOrigin(Length.Percent(50), Length.Percent(50)));
            KkMotion.ScaleTo(_burst, 0.3f, 1.5f, 0.9f, delay: 0.18f);
            // Opacity follows sin(πt)·0.9. It is 0 at the start, 0.9 halfway and back to 0 at the
            // end, so the burst flashes once.
            Tween.Custom(_burst, 0f, 1f, 0.9f, (e, t) => e.style.opacity = Mathf.Sin(t * Mathf.PI) * 0.9f, Ease.Linear, startDelay: 0.18f);
            // The light raking the emblem: one slow pass, late in the cascade.
            if (_sweepGlint != null)
                Tween.Custom<VisualElement>(_logoSweep, -SweepWidth, 327.75f, 0.9f,
                    (_, x) => MoveSweep(x), Ease.InOutSine, startDelay: 0.5f);

            KkMotion.Enter(_tag, 0.4f, 12, 0.24f);
            KkMotion.Enter(_loader, 0.5f, 8, 0.24f);
            KkMotion.Opacity(_version, 0, 0.6f, 0.36f, delay: 0.6f, ease: Ease.OutCubic);
            // The cards rise from below and outward, the ace from the left and the king from the
            // right, 0.1 s apart.
            KkMotion.Translate(_cardA, new Vector2(-60, 90), Vector2.zero, 0.7f, 0.15f, Ease.OutBack);
            KkMotion.Translate(_cardK, new Vector2(60, 90), Vector2.zero, 0.7f, 0.25f, Ease.OutBack);

            Feedback.Play(Cue.SceneWhoosh);
        }

        /// <summary>
        /// Fades the whoosh out if the screen is disposed before Tick has stopped it.
        /// </summary>
        protected override void OnDispose() => Feedback.Stop(Cue.SceneWhoosh, 0.18f);

        protected override void StartAmbient()
        {
            _dust.Start(Loop);
            Loop(KkMotion.Breathe(_glow, 0.06f, 2.6f));
            // Sways rig[0], the inner wrapper, so it does not fight the entrance translation on
            // the rig. Phases 0 and 0.4 keep the two cards out of step.
            Loop(ShellArt.Float(_cardA[0], 0f, 3f, 1.5f, 3.6f));
            Loop(ShellArt.Float(_cardK[0], 0.4f, 3f, 1.5f, 3.6f));
            for (var i = 0; i < _sparkles.Length; i++)
                Loop(KkMotion.Twinkle(_sparkles[i], 1.5f + 0.4f * i, 0.3f * i));
        }

        public override void Tick(float dt)
        {
            _t += dt;
            // Clamped at 1, so the bar and the label stop at full.
            var p = Mathf.Clamp01(_t / Duration);
            // An ease-out curve, 1 − (1 − p)^2.2. At 0.8 s, p = 0.5 gives about 0.78, so the bar
            // is about 203 px wide and reads 78%.
            var eased = 1f - Mathf.Pow(1f - p, 2.2f);
            _fill.style.width = 260 * eased;
            _percent.text = Loc.Tr("splash.loading", Mathf.RoundToInt(eased * 100));
            if (p >= 1f && !_left && _autoLeave) { _left = true; Feedback.Stop(Cue.SceneWhoosh, 0.18f); ShellFlow.LeaveSplash(); }
        }
    }
}
