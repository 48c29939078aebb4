/*
 * Builds a modal panel on the stage's overlay layer and animates it in and out. The router
 * attaches it through Router.Open and learns of its removal through Router.Closed. Attach sets up
 * the scrim, places the panel on the design frame, then calls the subclass's Build and OnEnter in
 * that order. Close undoes all of it once.
 */
using System;
using PrimeTween;
using UnityEngine;
using UnityEngine.UIElements;
using Fenverel.Core.Audio;
using KkLoc = Fenverel.Core.Loc.Loc;

namespace Fenverel.Core.UI
{
    // A modal panel over a dimmed scrim. The panel is laid out on the design
    // frame and follows it when the stage resizes; tapping the scrim closes
    // the sheet when it is dismissible.
    public abstract class Sheet
    {
        Router _router;
        /// <summary>
        /// Set on the first Close, so later calls from back, scrim taps or CloseSheets do nothing.
        /// </summary>
        bool _closed;

        public VisualElement Scrim { get; } = new VisualElement();
        /// <summary>
        /// The panel ignores picking, so a tap on empty space inside it lands on the scrim and
        /// closes a dismissible sheet; only pickable children keep a tap.
        /// </summary>
        public VisualElement Panel { get; } = new VisualElement { pickingMode = PickingMode.Ignore };
        protected Stage Stage { get; private set; }
        protected Router Router { get { return _router; } }
        public virtual bool Dismissible { get { return true; } }
        protected virtual float ScrimAlpha { get { return 0.6f; } }

        public event Action Closed;

        protected abstract void Build();

        internal void Attach(Router router, Stage stage)
        {
            _router = router;
            Stage = stage;

            Kk.Fill(Scrim);
            Scrim.style.backgroundColor = new Color(0.03f, 0.01f, 0.02f, ScrimAlpha);
            Scrim.pickingMode = PickingMode.Position;
            Scrim.RegisterCallback<PointerDownEvent>(
                delegate (PointerDownEvent e)
                {
                    // Only a press aimed at the scrim itself closes; presses on panel children
                    // bubble here and are just stopped, so none reach the screen underneath.
                    if (e.target == Scrim && Dismissible)
                    {
                        Feedback.Play(Cue.PanelClose);
                        Close();
                    }
                    e.StopPropagation();
                },
                TrickleDown.NoTrickleDown);
            stage.Overlay.Add(Scrim);

            // Placed at the frame origin with the design size so children can use design
            // coordinates.
            Kk.Abs(Panel, stage.FrameOrigin.x, stage.FrameOrigin.y, Stage.DesignWidth, Stage.DesignHeight);
            Scrim.Add(Panel);
            stage.Resized += Reposition;

            // Build runs once the panel is in place and before OnEnter, which animates whatever
            // children Build added.
            Build();

            KkMotion.Opacity(Scrim, 0f, 1f, 0.14f, 0f, Ease.OutCubic);
            Feedback.Play(Cue.PanelOpen);
            OnEnter();
        }

        void Reposition()
        {
            Panel.style.left = Stage.FrameOrigin.x;
            Panel.style.top = Stage.FrameOrigin.y;
        }

        protected virtual void OnEnter()
        {
            int index = 0;
            foreach (VisualElement child in Panel.Children())
            {
                if (child.name == "shadow")
                {
                    KkMotion.Opacity(child, 0f, 1f, 0.24f, 0f, Ease.OutCubic);
                    continue;
                }
                // Non-shadow children are staggered 25 ms apart in order: the first starts at
                // once, the third after 0.05 s.
                float delay = 0.025f * index++;
                // Each child pops and rises in shortly after the one before.
                KkMotion.Pop(child, delay, 0.9f, 0.3f);
                KkMotion.Translate(child, new Vector2(0f, 14f), Vector2.zero, 0.3f, delay, Ease.OutBack);
            }
        }

        public virtual void Tick(float dt) { }

        public void Close(bool immediate = false)
        {
            // A sheet that was never attached has no router and can't close.
            if (_closed || _router == null) return;
            _closed = true;
            Stage.Resized -= Reposition;
            _router.Closed(this);
            OnClose();

            // Immediate removal is what CloseSheets uses before a stack change.
            if (immediate)
            {
                Scrim.RemoveFromHierarchy();
                KkMotion.StopTree(Scrim);
            }
            else
            {
                // The scrim stops taking input at once, so taps during the fade pass through.
                Scrim.pickingMode = PickingMode.Ignore;
                PrimeTween.Tween.StopAll(Scrim);
                foreach (VisualElement child in Panel.Children())
                {
                    KkMotion.StopTree(child);
                    child.style.transformOrigin = new TransformOrigin(Length.Percent(50f), Length.Percent(50f));
                    PrimeTween.Tween.Custom(child, child.resolvedStyle.opacity, 0f, 0.14f, delegate (VisualElement e, float v) { e.style.opacity = v; }, Ease.InQuad);
                    if (child.name != "shadow") KkMotion.ScaleTo(child, 1f, 0.9f, 0.14f, 0f, Ease.InCubic);
                }
                // Children shrink to 0.9 and fade over 0.14 s; the scrim starts 0.03 s later and
                // is removed when its fade completes.
                PrimeTween.Tween fade = PrimeTween.Tween.Custom(Scrim, Scrim.resolvedStyle.opacity, 0f, 0.14f, delegate (VisualElement e, float v) { e.style.opacity = v; }, Ease.InOutSine, startDelay: 0.03f);
                fade.OnComplete(Scrim, delegate (VisualElement sc)
                {
                    sc.RemoveFromHierarchy();
                    KkMotion.StopTree(sc);
                });
            }

            // Closed fires straight away, before any fade finishes.
            if (Closed != null) Closed();
        }

        protected virtual void OnClose() { }
    }
}
