/*
 * Fits the fixed design frame to the device and converts between screen, design and world
 * coordinates. Refresh measures the screen and safe area, scales the UI panel, centres the frame
 * on the safe area and raises Resized. It must run before anything reads PixelsPerUnit,
 * FrameOrigin, Slack or Cover. Warp and Unwarp turn spare safe-area height into vertical offsets
 * by band, and StageZones applies those offsets to positioned elements on a layer on a timer.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Core.UI
{
    // The game is laid out in an 844 x 390 design frame, scaled uniformly to
    // fit the safe area and centred on it. PanelSettings' scale is set here
    // once the real screen is known.
    //
    // Backdrop, overlay and toasts are full-panel layers under the root; the
    // frame sits between them at the design size so screens can position
    // things relative to it.
    public sealed class Stage
    {
        public const float DesignWidth = 844f;
        public const float DesignHeight = 390f;
        readonly PanelSettings _panel;
        /// <summary>
        /// Last measured screen size and safe area; Refresh skips its work when neither changed.
        /// </summary>
        Vector2Int _lastScreen;
        Rect _lastSafe;

        public VisualElement Backdrop { get; }
        public VisualElement Frame { get; }
        public VisualElement Overlay { get; }
        public VisualElement Toasts { get; }
        public VisualElement Root { get; }
        public Vector2 FrameOrigin { get; private set; }
        public Vector2 PanelSize { get; private set; }
        public event Action Resized;
        public float PixelsPerUnit { get; private set; } = 1f;

        // When the safe area is taller than the design, the extra height (the slack) is shared out by band of design y:
        //
        //   0 .. 80      moves up by the whole slack
        //   80 .. 150    ramps from the full upward shift to none
        //   150 .. 245   stays put
        //   245 .. 315   ramps from none to the full downward shift
        //   315 ..       moves down by the whole slack
        const float WarpTop = 80f;
        const float WarpTopEnd = 150f;
        const float WarpBottomStart = 245f;
        const float WarpBottom = 315f;

        // The extra reach, in design units, above and below the frame when the safe area is taller than the design.
        public static float Slack { get; private set; }

        /// <summary>
        /// Returns -1 for a full upward shift, 0 for none and +1 for a full downward one, linear in
        /// the ramps: y = 115 gives -1 + 35/70 = -0.5, so with slack 10 Warp(115) is 110; y = 280
        /// gives 0.5 and Warp is 285.
        /// </summary>
        static float Zone(float y)
        {
            if (y <= WarpTop) return -1f;
            if (y < WarpTopEnd) return -1f + (y - WarpTop) / (WarpTopEnd - WarpTop);
            if (y <= WarpBottomStart) return 0f;
            if (y < WarpBottom) return (y - WarpBottomStart) / (WarpBottom - WarpBottomStart);
            return 1f;
        }

        public static float Warp(float y) { return Warp(y, Slack); }
        /// <summary>
        /// Warp always rises with y, since the ramps only add slack/70 per unit on top of y itself,
        /// which is what lets Unwarp bisect.
        /// </summary>
        public static float Warp(float y, float slack) { return y + slack * Zone(y); }

        // Scale and slack both come from the safe area, so anything sized from them matches the frame.
        public static void Fit(Vector2 screen, Rect safe, out float pixelsPerUnit, out float slack)
        {
            // E.g. a 2400 × 1170 safe area gives min(2.844, 3.0) = 2.844 pixels per unit; 1170 /
            // 2.844 is about 411.4 units tall, so slack is (411.4 - 390) / 2, about 10.7.
            pixelsPerUnit = Mathf.Min(safe.width / DesignWidth, safe.height / DesignHeight);
            // Half the safe area's height beyond the design, in design units.
            slack = Mathf.Max(0f, (safe.height / pixelsPerUnit - DesignHeight) * 0.5f);
        }

        // The inverse of Warp, found by bisection.
        public static float Unwarp(float drawn)
        {
            // A slack of 0.01 or less is treated as no warp.
            if (Slack <= 0.01f) return drawn;
            // Warp moves y by at most Slack, so the answer lies within Slack of drawn, plus one
            // unit of margin each side; 24 halvings shrink that range about 16.7 million times.
            float low = drawn - Slack - 1f;
            float high = drawn + Slack + 1f;
            for (int i = 0; i < 24; i++)
            {
                float mid = (low + high) * 0.5f;
                if (Warp(mid) < drawn) low = mid; else high = mid;
            }
            return (low + high) * 0.5f;
        }

        public static Vector2 Unwarp(Vector2 drawn) { return new Vector2(drawn.x, Unwarp(drawn.y)); }

        public Stage(UIDocument document, PanelSettings panel)
        {
            _panel = panel;
            Root = document.rootVisualElement;
            Root.style.flexGrow = 1f;
            Root.pickingMode = PickingMode.Ignore;
            Root.style.unityTextGenerator = TextGeneratorType.Advanced;

            // Layers are added in this order, so later ones draw above: backdrop, frame, overlay,
            // toasts.
            Backdrop = Layer("backdrop");

            Frame = new VisualElement { name = "frame", pickingMode = PickingMode.Ignore };
            Frame.style.position = Position.Absolute;
            Frame.style.width = DesignWidth;
            Frame.style.height = DesignHeight;
            Root.Add(Frame);

            Overlay = Layer("overlay");
            Toasts = Layer("toasts");

            // Forced so the first layout is always applied.
            Refresh(force: true);
        }

        VisualElement Layer(string name)
        {
            VisualElement e = new VisualElement { name = name, pickingMode = PickingMode.Ignore };
            e.style.position = Position.Absolute;
            // All four edges at zero stretch the layer over the whole root.
            e.style.left = 0; e.style.top = 0;
            e.style.right = 0; e.style.bottom = 0;
            Root.Add(e);
            return e;
        }

        public void Refresh(bool force = false)
        {
            Vector2Int screen = new Vector2Int(UnityEngine.Screen.width, UnityEngine.Screen.height);
            Rect safe = UnityEngine.Screen.safeArea;

            // Called repeatedly; nothing happens unless the screen size or safe area changed or
            // force is set.
            if (!force && screen == _lastScreen && safe == _lastSafe) return;
            _lastScreen = screen;
            _lastSafe = safe;

            // A zero-sized screen leaves the previous layout in place.
            if (screen.x <= 0 || screen.y <= 0) return;

            // With no notch or home bar safeArea equals the screen (unless the
            // player turned Safe Area off), and in the editor safeArea can be
            // empty -- both mean "use all of it".
            if (safe.width <= 0f || safe.height <= 0f) safe = new Rect(0f, 0f, screen.x, screen.y);

            // The panel is scaled so the design frame fits the safe area.
            float ppu;
            float slack;
            Fit(screen, safe, out ppu, out slack);
            PixelsPerUnit = ppu;

            // Constant pixel size with the scale set to pixels per unit makes one panel unit one
            // design unit.
            _panel.scaleMode = PanelScaleMode.ConstantPixelSize;
            _panel.scale = PixelsPerUnit;

            // Panel size in design units, larger than 844 × 390 on whichever axis the screen
            // reaches past the fitted frame.
            PanelSize = new Vector2(screen.x / PixelsPerUnit, screen.y / PixelsPerUnit);

            Slack = slack;

            float focusX = safe.center.x / PixelsPerUnit;
            // The safe area is measured from the bottom, so its centre is flipped to a top-down
            // panel y.
            float focusY = (screen.y - safe.center.y) / PixelsPerUnit;
            // Rounded so the frame's edges land on whole panel units.
            FrameOrigin = new Vector2(
                Mathf.Round(focusX - DesignWidth * 0.5f),
                Mathf.Round(focusY - DesignHeight * 0.5f));

            Frame.style.left = FrameOrigin.x;
            Frame.style.top = FrameOrigin.y;

            // How far a frame-centred layer must be scaled to reach the
            // farthest panel edge, never below 1, with a small margin.
            float halfW = FrameOrigin.x + DesignWidth * 0.5f;            // frame centre x in panel units
            float halfH = FrameOrigin.y + DesignHeight * 0.5f;           // frame centre y in panel units
            float farX = Mathf.Max(halfW, PanelSize.x - halfW);
            float farY = Mathf.Max(halfH, PanelSize.y - halfH);
            // E.g. a 900 × 411 panel with the frame centred gives 2 × 450 / 844 ≈ 1.066 and 2 ×
            // 205.5 / 390 ≈ 1.054, so Cover is 1.066 × 1.005 ≈ 1.072.
            Cover = Mathf.Max(1f, 2f * farX / DesignWidth, 2f * farY / DesignHeight) * 1.005f;

            // Open sheets move their panels from here.
            if (Resized != null) Resized();
        }

        // Design space has +Y down and world space has +Y up, so the two
        // conversions flip Y.
        public static Vector3 DesignToWorld(float x, float y, float z = 0f) { return new Vector3(x, -y, z); }
        public static Vector2 WorldToDesign(Vector3 world) { return new Vector2(world.x, -world.y); }

        // Fits the orthographic camera so one world unit is one design unit
        // and world (0,0) is the frame's top-left corner.
        // Orthographic size = half the panel height in design units.
        public void FitCamera(Camera camera)
        {
            camera.orthographic = true;
            camera.orthographicSize = PanelSize.y * 0.5f;
            // The camera centre is the panel centre measured from the frame origin, with y negated
            // for world space; the camera sits at z -100.
            float cx = PanelSize.x * 0.5f - FrameOrigin.x;
            float cy = PanelSize.y * 0.5f - FrameOrigin.y;
            camera.transform.position = new Vector3(cx, -cy, -100f);
        }

        /// <summary>
        /// Divides by PixelsPerUnit and subtracts FrameOrigin, so the frame's top-left corner maps
        /// to (0, 0); the result is not unwarped.
        /// </summary>
        public Vector2 ScreenToDesign(Vector2 screen)
        {
            // Screen positions start bottom-left; the design starts top-left.
            return new Vector2(
                screen.x / PixelsPerUnit - FrameOrigin.x,
                (UnityEngine.Screen.height - screen.y) / PixelsPerUnit - FrameOrigin.y);
        }

        // Scale a frame-centred layer needs to cover the whole panel.
        public static float Cover { get; private set; } = 1f;
    }
}

namespace Fenverel.Core.UI
{
    /// <summary>
    /// Shifts positioned children of chosen layers by the stage warp, either repeatedly through a
    /// sweep or once through Pin.
    /// </summary>
    public static class StageZones
    {
        // The layer is swept every 300ms, and once shortly after it is attached.
        const long SweepMs = 300;
        /// <summary>
        /// Delay of the first sweep after Attach, in milliseconds.
        /// </summary>
        const long FirstSweepMs = 30;
        const float Settle = 0.01f;

        // Marks an element placed by Pin, which the sweep leaves alone.
        sealed class Fixed { }

        // Keeps the absolutely positioned children of a layer shifted by the
        // warp of their vertical centre.
        public static void Attach(VisualElement layer)
        {
            // Both sweeps check layer.panel, so a sweep that runs before the layer joins a panel
            // does nothing.
            layer.schedule.Execute(delegate () { Sweep(layer); }).Every(SweepMs);
            layer.schedule.Execute(delegate () { Sweep(layer); }).StartingIn(FirstSweepMs);
        }

        // Shifts an element once by the warp at the given anchor and keeps
        // the sweep from touching it afterwards.
        public static void Pin(VisualElement e, float anchorY)
        {
            // The marker replaces userData, which is how Sweep recognises a pinned element.
            e.userData = new Fixed();
            // The shift goes into marginTop, leaving top at its design value.
            e.style.marginTop = Stage.Warp(anchorY) - anchorY;
        }

        /// <summary>
        /// The same offset Pin applies, returned without touching any element: anchor 280 with
        /// slack 10 gives 5.
        /// </summary>
        public static float Shift(float anchorY) { return Stage.Warp(anchorY) - anchorY; }

        static void Sweep(VisualElement layer)
        {
            // Skipped while the layer is not in a panel.
            if (layer.panel == null) return;
            float slack = Stage.Slack;

            for (int i = 0; i < layer.childCount; i++)
            {
                VisualElement e = layer[i];
                if (e.userData is Fixed) continue;
                if (e.style.position.value != Position.Absolute) continue;

                // Only elements placed by `top` are carried; bottom-anchored
                // ones are left alone.
                if (e.style.top.keyword != StyleKeyword.Undefined) continue;
                // A keyword of Undefined means an explicit value is set, so these two checks keep
                // elements with a set top and no set bottom.
                if (e.style.bottom.keyword == StyleKeyword.Undefined) continue;

                float h = e.resolvedStyle.height;
                // Elements not yet laid out, or with no height, are skipped until they have one.
                if (float.IsNaN(h) || h <= 0f) continue;

                // The centre comes from the unshifted top, since the shift lives in marginTop, so
                // repeated sweeps don't compound it.
                float mid = e.style.top.value.value + h * 0.5f;
                // At a slack of 0.01 or below the target is 0, which pulls shifted elements back
                // once the safe area loses its spare height.
                float target = slack <= Settle ? 0f : Stage.Warp(mid) - mid;
                float current = e.style.marginTop.keyword == StyleKeyword.Undefined ? e.style.marginTop.value.value : 0f;
                // Changes under half a unit are ignored, so a steady layout isn't rewritten every
                // 300 ms.
                if (Mathf.Abs(current - target) > 0.5f) e.style.marginTop = target;
            }
        }
    }
}
