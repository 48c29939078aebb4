/*
 * Keeps one status bar in the shared toast stack in step with connectivity. Init subscribes to
 * input, connectivity, refusal and language events. The first offline event builds the bar and
 * slides it down from the frame's top edge. When the connection returns while the bar is up, the
 * bar switches to the recovery message, bounces and leaves after 1.8 seconds. A refusal shakes a
 * visible bar and, 350 ms later, becomes a single toast if nothing took it in the meantime.
 */
namespace Fenverel.Core.UI
{
    using System;
    using Fenverel.Core.Audio;
    using Fenverel.Core.Loc;
    using Fenverel.Core.Net;
    using PrimeTween;
    using UnityEngine;
    using UnityEngine.UIElements;

    /// <summary>
    /// The shell-wide connectivity notice. There is no offline mode in this game -
    /// every result is server-computed - so instead of hiding in a corner while a
    /// screen shows a stale balance, it says plainly that the player is not
    /// connected. It is a global layer in the frame, so it reads the same on every
    /// screen, and it follows the frame's origin when the stage resizes.
    /// </summary>
    public static class OfflineBanner
    {
        /// <summary>
        /// Localization keys for the two messages that Repaint switches between.
        /// </summary>
        public const string OfflineKey = "net.offline_banner";
        public const string BackKey = "net.back_online";

        /// <summary>Tucked against the frame's top edge, hugging the cropping line.</summary>
        const float Top = 0f, Height = 18f;
        /// <summary>Height the open banner occupies, so the rooms' "now playing"
        /// strip can yield and tuck back under the bar while it is on screen
        /// instead of hiding behind it.</summary>
        public const float TabHeight = 18f;

        /// <summary>How long the recovery notice holds before it rises again.</summary>
        const float BackSeconds = 1.8f;

        /// <summary>Delay before a refusal no screen consumed is turned into a toast.</summary>
        const long SelfToastAfterMs = 350L;

        /// <summary>
        /// Shows the "no internet" toast for a refusal that no screen consumed in the meantime.
        /// </summary>
        static void StopSelfToast()
        {
            // Runs 350 ms after a refusal. Any toast shown in between has already taken the
            // pending refusal, so in that case this shows nothing.
            if (!Connectivity.TakeRefusal())
                return;
            // The root is resolved only now, and a null root drops the toast.
            var root = _toastRoot?.Invoke();
            if (root != null) KkToast.Show(root, Loc.Tr("net.no_internet"), 330);
        }

        static Stage _stage;
        static Func<VisualElement> _toastRoot;
        static VisualElement _layer;
        static VisualElement _pill, _dot;
        static Label _label;
        /// <summary>
        /// True from Enter until Leave. OnChanged and OnRefused read it to choose between entering,
        /// confirming and shaking.
        /// </summary>
        static bool _shown;
        /// <summary>
        /// The pending Leave during the recovery hold, kept so that a new drop can cancel it.
        /// </summary>
        static IVisualElementScheduledItem _hide;

        public static bool Visible => _shown;

        /// <summary>
        /// Clears every static before the scene loads, so a play session that keeps earlier static
        /// values starts unbuilt and uninitialised.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { _stage = null; _toastRoot = null; _dot = null; _pill = null; _layer = null; _label = null; _shown = false; _hide = null; }

        /// <param name="toastRoot">
        /// Where a self-toast is attached, resolved at the moment it fires, because by
        /// then the layer it would otherwise live in may have been rebuilt.
        /// </param>
        public static void Init(Stage stage, Func<VisualElement> toastRoot)
        {
            // Only the first call takes effect. Later calls, even with another stage, return
            // without subscribing again.
            if (_stage != null) return;
            _stage = stage;
            _toastRoot = toastRoot;
            // Built lazily on the first offline event, so the online path - which is the
            // whole life of a running app in practice - costs one subscription and
            // nothing per screen.
            stage.Root.RegisterCallback<PointerDownEvent>(_ => Connectivity.NoteUserInput(),
                                                         TrickleDown.TrickleDown);
            stage.Root.RegisterCallback<KeyDownEvent>(_ => Connectivity.NoteUserInput(),
                                                     TrickleDown.TrickleDown);
            Connectivity.Changed += OnChanged;
            Connectivity.Refused += OnRefused;
            // The repaint runs on the pill's scheduler and is skipped until the bar has been
            // built.
            Loc.Changed += () => { if (_pill != null) _pill.schedule.Execute(Repaint); };
            // If the app is already offline at Init, the bar is built and shown at once rather
            // than waiting for the next change.
            if (Connectivity.IsOffline) OnChanged(false);
        }

        static void Build()
        {
            // Rebuilds only when there is no layer or the old layer has left its panel; otherwise
            // the existing bar is reused.
            if (_layer != null && _layer.panel != null) return;
            _layer = Kk.Box("offline-banner");
            _layer.style.position = Position.Absolute;
            _layer.style.width = Stage.DesignWidth;
            _layer.style.height = Height;
            // Centred rather than pinned to a corner: a corner banner is exactly what the
            // lobby's cached coin balance hides behind.
            _layer.style.alignItems = Align.Center;
            _layer.style.paddingTop = Top;
            _stage.Toasts.Add(_layer);  // the global stack: on top of every screen, clipped to the frame
            Place();
            // Follows the frame whenever the stage resizes.
            _stage.Resized += Place;

            _pill = Kk.Solid(KkColors.WithAlpha(KkColors.BgDeep, 0.92f), 0, KkColors.GlassStroke);
            // A bar hanging off the edge, square at the top, not a pill floating in the
            // middle of it.
            _pill.style.borderTopWidth = 0;
            _pill.style.borderBottomLeftRadius  = 9;
            _pill.style.borderBottomRightRadius = 9;
            _pill.style.height = Height;
            _pill.style.alignItems = Align.Center;
            _pill.style.paddingLeft  =
            _pill.style.paddingRight = 12;
            // A single clear line, not a banner in caps across the top of every screen.
            _pill.style.maxWidth = 420;
            // Scales from the top centre, so the recovery bounce grows downward, away from the
            // frame edge.
            _pill.style.transformOrigin = new TransformOrigin(Length.Percent(50), Length.Percent(0));

            _dot = Kk.Solid(KkColors.StateWarning, 3, null, 1);
            _dot.style.width = 6;
            _dot.style.height = 6;
            _dot.style.flexShrink = 0;
            _pill.Add(_dot);

            // BodyBold, not Header: the banner is a one-line notice that must stay
            // legible at a small size.
            _label = Kk.Text("", 9.5f, KkFont.BodyBold, KkColors.TextPrimary, TextAnchor.MiddleCenter);
            _label.style.height = Height;
            _label.style.flexShrink = 1;
            _pill.Add(_label);

            _layer.Add(_pill);
            // Starts transparent; only Enter fades it in.
            _pill.style.opacity = 0f;
            Repaint();
        }

        static void Place()
        {
            if (_layer == null || _stage == null) return;
            // The layer is absolutely positioned inside the toast stack, so it is offset by the
            // frame origin to sit on the frame's top edge.
            _layer.style.left = _stage.FrameOrigin.x;
            _layer.style.top  = _stage.FrameOrigin.y;
        }

        static void Repaint()
        {
            if (_pill == null) return;
            bool o = Connectivity.IsOffline;
            // The dot leads the notice: Row for left-to-right, RowReverse for RTL.
            _pill.style.flexDirection = Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
            // The spacing lives on the label edge that faces the dot in each direction.
            _label.style.marginLeft  = Loc.IsRtl ? 0 : 6;
            _label.style.marginRight = Loc.IsRtl ? 6 : 0;

            _label.text = Loc.Tr(o ? OfflineKey : BackKey);
            _dot.style.backgroundColor = o ? KkColors.StateWarning : KkColors.StateSuccess;
            // A hairline in the state colour on the sides and bottom; the top edge stays
            // open against the frame.
            Kk.Border(_pill, o ? KkColors.WithAlpha(KkColors.StateWarning, 0.45f)
                               : KkColors.WithAlpha(KkColors.StateSuccess, 0.50f), 1f);
            _pill.style.borderTopWidth = 0;
        }

        /// <summary>
        /// Cancels any pending Leave first, then repaints for the current state. When offline, the
        /// bar enters unless it is already shown. When online with the bar up, it bounces and
        /// schedules Leave after 1800 ms. When online with the bar down, only the repaint happens.
        /// A drop during the recovery hold cancels the Leave, and because the bar is still shown,
        /// it just switches back to the offline text.
        /// </summary>
        static void OnChanged(bool online)
        {
            if (_stage == null) return;
            Build();

            _hide?.Pause(); _hide = null;
            Repaint();
            if (!online)
            {
                if (!_shown) Enter();
                return;
            }
            // Back. Only worth saying if the notice was actually up: a flicker that
            // recovered before it was ever seen has nothing to confirm.
            if (!_shown) return;
            KkMotion.Bounce(_pill, 0.08f, 0.36f);
            _hide = _pill.schedule.Execute(Leave).StartingIn(1800);
        }

        static void Enter()
        {
            _shown = true;
            KkMotion.StopAll(_pill);  // do not stack rises if the network flickers
            KkMotion.Opacity  (_pill, 0f, 1f, 0.14f, 0);
            // Starts one bar height above its place, past the frame's top edge, and drops in with
            // an overshoot.
            KkMotion.Translate(_pill, new Vector2(0, -Height), Vector2.zero, 0.34f, 0, Ease.OutBack);
            KkMotion.StopAll(_dot);
            KkMotion.Glow(_dot, 0.45f, 1f, 0.10f, BackSeconds);
        }

        static void Leave()
        {
            _hide = null;
            // A Leave that fires after the bar is already down, or before it was built, does
            // nothing.
            if (!_shown || _pill == null) return;
            _shown = false;
            // The glow stops wherever it happens to be, so the dot's opacity is reset for the next
            // entrance.
            KkMotion.StopAll(_dot); _dot.style.opacity = 1f;
            KkMotion.StopAll(_pill);
            KkMotion.Opacity  (_pill, 1f, 0f, 0.14f, 0);
            // Leaves the way it came, rising one bar height over 0.14 seconds.
            KkMotion.Translate(_pill, Vector2.zero, new Vector2(0, -Height), 0.14f, 0, Ease.InCubic);
        }

        /// <summary>
        /// One visible "no", however many requests the player queued.
        /// </summary>
        /// <remarks>
        /// The bar shakes when it is on screen, and after a short delay a refusal that
        /// no screen consumed in the meantime becomes a single toast.
        /// </remarks>
        static void OnRefused()
        {
            // Refusals that arrive before Init are ignored.
            if (_stage == null) return;
            // Only shake the bar when the player can see it.
            if (_shown && _pill != null)
                KkMotion.Shake(_pill, 4f, 2, 0.28f);
            // Each refusal schedules its own check. After a burst, the first check that finds a
            // refusal still pending shows the toast, and the others find none.
            _stage.Toasts.schedule.Execute(StopSelfToast)
                  // Long enough that the dying tail of the mash has settled first.
                  .StartingIn(SelfToastAfterMs);
        }
    }
}
