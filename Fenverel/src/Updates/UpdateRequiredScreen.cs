/*
 * Builds a full-screen gate telling the player this build must be updated, with a single button
 * that opens a store page. Build lays out every element in absolute pixel coordinates: a glow, the
 * logo, a shadowed panel, and inside the panel a badge, title, body and button. OnEnter then
 * animates those elements in, and StartAmbient starts endless loops on the same fields. Build must
 * therefore run before OnEnter and StartAmbient. OnBack swallows the back action, so the store
 * button is the only way out.
 */
using Fenverel.Shell;
using FenverelCore = Fenverel.Core;
using UIElements = UnityEngine.UIElements;

namespace Fenverel.Updates
{
    /// <summary>
    /// The installed build can no longer play. There is no skip and no back exit, only the store link.
    /// </summary>
    public sealed class UpdateRequiredScreen : ShellScreen
    {
        /// <summary>
        /// Passed unchanged to StoreLink.Open each time the button is pressed; the screen never
        /// checks it, and the update_required preview route passes null here.
        /// </summary>
        private readonly string _storeUrl;
        private readonly string _message;

        /// <summary>
        /// Kept as fields because OnEnter and StartAmbient animate these elements after Build has
        /// created them; they are null until Build runs.
        /// </summary>
        private UIElements.VisualElement _glow, _logo, _badge;
        private FenverelCore.UI.KkButton _update;

        /// <param name="storeUrl">Store page the button opens.</param>
        /// <param name="message">Server copy; null uses the localized default.</param>
        public UpdateRequiredScreen(string storeUrl, string message)
        {
            _storeUrl = storeUrl;
            _message = message;
        }

        public override void Build()
        {
            var a = App.FenverelApp.Instance.Assets;

            _glow = FenverelCore.UI.KkUi.Glow(FenverelCore.UI.KkColors.WithAlpha(FenverelCore.UI.KkColors.Coral, 0.30f));
            FenverelCore.UI.Kk.Abs(_glow, 182, 40, 480, 260);
            Root.Add(_glow);

            _logo = FenverelCore.UI.Kk.Abs(FenverelCore.UI.Kk.Image(a.Texture("logo"), UnityEngine.ScaleMode.ScaleToFit), 327, 28, 190, 100);
            Root.Add(_logo);

            // The shadow uses the same rectangle as the panel (202, 140, 440, 206) and is added
            // first, so it sits directly beneath the panel.
            Root.Add(FenverelCore.UI.Kk.Shadow(202, 140, 440, 206, 24, 10, 0.6f));
            var panel = new FenverelCore.UI.KkBox(FenverelCore.UI.KkColors.BgSurface2, FenverelCore.UI.KkColors.BgDeep,
                    22, 90, radial: false)
                .Stroke(FenverelCore.UI.KkColors.GlassStroke).Highlight(FenverelCore.UI.KkColors.Faint(0.12f));
            FenverelCore.UI.Kk.Abs(panel, 202, 140, 440, 206);
            // With Position picking, pointer events over the panel's area land on the panel
            // instead of on whatever lies beneath it.
            panel.pickingMode = UIElements.PickingMode.Position;
            Root.Add(panel);

            _badge = FenverelCore.UI.KkUi.Disc(46, true, FenverelCore.UI.KkUi.Icon("icon_sparkle", 24));
            // An x of 197 is (440 - 46) / 2, which centres the 46-wide badge on the panel. A y of
            // -23 is half its height, so the badge straddles the panel's top edge.
            FenverelCore.UI.Kk.Abs(_badge, 197, -23, 46, 46);
            panel.Add(_badge);

            var title = FenverelCore.UI.Kk.Text(FenverelCore.Loc.Loc.Tr("update.required.title"), 22, FenverelCore.UI.KkFont.Title, FenverelCore.UI.KkColors.TextPrimary);
            FenverelCore.UI.Kk.Abs(title, 24, 30, 392, 32);
            FenverelCore.UI.Kk.Fit(title, 12);
            panel.Add(title);

            // A non-null server message always wins over the localized default body.
            var body = FenverelCore.UI.Kk.Text(_message ?? FenverelCore.Loc.Loc.Tr("update.required.body"), 13, FenverelCore.UI.KkFont.Body, FenverelCore.UI.KkColors.TextSecondary, UnityEngine.TextAnchor.MiddleCenter, true);
            FenverelCore.UI.Kk.Abs(body, 28, 66, 384, 62);
            FenverelCore.UI.Kk.Fit(body, 9);
            panel.Add(body);

            _update = new FenverelCore.UI.KkButton(
                FenverelCore.Loc.Loc.Tr("update.required.cta"),
                () => StoreLink.Open(_storeUrl),
                FenverelCore.UI.ButtonStyle.Primary, 220, 44, 14, 15, FenverelCore.UI.KkFont.BodyBold, FenverelCore.Audio.Cue.UiTap);
            // An x of 110 is (440 - 220) / 2, which centres the 220-wide button in the panel.
            FenverelCore.UI.Kk.Abs(_update, 110, 142, 220, 44);
            panel.Add(_update);
        }

        public override void OnEnter()
        {
            FenverelCore.UI.KkMotion.Opacity(_glow, 0f, 1f, 1, delay: 0.05f);
            FenverelCore.UI.KkMotion.Pop(_logo, delay: 0.05f, from: 0.7f, duration: 0.6f);
            // The button was added to the panel in Build, so its parent is the panel and the whole
            // panel animates in, not just the button.
            FenverelCore.UI.KkMotion.Enter(_update.parent, delay: 0.15f, duration: 0.24f);
            FenverelCore.UI.KkMotion.Pop(_badge, delay: 0.35f, from: 0.4f, duration: 0.5f);
            FenverelCore.Audio.Feedback.Play(FenverelCore.Audio.Cue.Notice);
        }

        protected override void StartAmbient()
        {
            Loop(FenverelCore.UI.KkMotion.Breathe(_glow, 0.06f, period: 2.6f));
            Loop(_update.Shimmer(every: 2.6f));

            // Centring the transform origin makes the rotation below pivot around the middle of
            // the badge instead of a corner.
            _badge.style.transformOrigin = new UIElements.StyleTransformOrigin(
                new UIElements.TransformOrigin(UIElements.Length.Percent(50), UIElements.Length.Percent(50)));
            // t runs from 0 to 1 over 2.4 s, so Sin(t·2π)·6 swings from 0 up to +6, down to -6 and
            // back to 0. Because it ends where it starts, cycles: -1 repeats it without a jump.
            Loop(PrimeTween.Tween.Custom(_badge, 0f, 1f, 2.4f, (e, t) => FenverelCore.UI.KkUi.Rotate(e, UnityEngine.Mathf.Sin(t * UnityEngine.Mathf.PI * 2) * 6f), ease: PrimeTween.Ease.Linear, cycles: -1));
        }

        // Nothing to fall back to; the only way forward is the store.
        public override bool OnBack() => true;
    }
}
