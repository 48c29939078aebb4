/*
 * Clips a Content element and scrolls it by translating it, driven by the mouse wheel and pointer
 * drags. Pointer events are caught during trickle-down, so a drag is recognised before the rows
 * underneath react. Past an 8-pixel slop, the pointer is captured and the offset follows the
 * finger, stretched beyond either edge. On release, a 16 ms scheduled tick either coasts with the
 * measured velocity or springs back to the nearest edge. Every offset change goes through Apply,
 * which moves the content and sizes the thumb; geometry changes re-clamp the offset into the new
 * range.
 */
using Fenverel.Core.UI;
using PrimeTween;
using Fenverel.Core.Loc;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Tournaments
{
    /// <summary>A scroller that scrolls. ScrollView's own wheel scroll didn't fire on panel-settings documents, so content
    /// lived below the clip with no way to reach it. This implements wheel and drag itself.</summary>
    public sealed class KkScroll : VisualElement
    {
        /// <summary>
        /// Vertical travel, in panel pixels, that a press must exceed before it counts as a drag.
        /// </summary>
        private const float Slop = 8f;

        /// <summary>
        /// contentContainer returns this, so children added to the scroller land inside it.
        /// </summary>
        public readonly VisualElement Content;
        private readonly VisualElement _thumb;
        /// <summary>
        /// -1 means no pointer is being tracked.
        /// </summary>
        private int _pointer = -1;
        private bool _dragging;
        /// <summary>
        /// _offset is the scroll distance in pixels, 0 at the top. _velocity is in pixels per
        /// second, and positive values scroll toward the end. The start and last fields anchor the
        /// drag and feed the velocity estimate.
        /// </summary>
        private float _startY, _startOffset, _lastY, _lastT, _offset, _velocity;

        /// <summary>Momentum and the rubber band past an edge. Momentum AND bounce: clamping offsets gave a finger nothing to
        /// pull against at the ends, and a throw-and-release rolled to a dead stop the instant content ran out.</summary>
        const float Friction = 4.5f, Rubber = 0.45f;
        /// <summary>The drift rides a scheduled tick callback.</summary>
        IVisualElementScheduledItem _fling;

        /// <summary>The thumb's opacity between gestures.</summary>
        float _restThumb;

        /// <summary>Keeps the thumb faintly visible between gestures instead of fading it out.</summary>
        public bool ThumbAtRest
        {
            get => _restThumb > 0f;
            set
            {
                // Stopping the thumb's tweens first keeps a running fade from overwriting the new
                // resting opacity.
                _restThumb = value ? 0.55f : 0f;
                Tween.StopAll(_thumb);
                _thumb.style.opacity = _restThumb;
            }
        }

        public KkScroll()
        {
            // Hidden overflow is what clips the translated content.
            style.overflow = Overflow.Hidden;
            pickingMode = PickingMode.Position;
            Content = Kk.Box("scroll-content");
            // Absolute positioning with only top, left and right set lets Content take its own
            // height, which Max compares with the host's.
            Content.style.position = Position.Absolute;
            Content.style.left = Content.style.right = Content.style.top = 0;
            Content.style.flexDirection = FlexDirection.Column;
            // hierarchy.Add bypasses contentContainer, which would otherwise route the content
            // into itself.
            hierarchy.Add(Content);
            _thumb = Kk.Solid(KkColors.Faint(0.35f), 1.5f);
            _thumb.style.position = Position.Absolute;
            _thumb.style.width = 3;
            _thumb.style.top = 0;
            _thumb.style.height = 0;
            // In right-to-left layouts, the thumb sits on the left.
            if (Loc.IsRtl) _thumb.style.left = 1; else _thumb.style.right = 1;
            _thumb.style.opacity = 0;
            hierarchy.Add(_thumb);

            // The trickle-down phase lets the scroller see a press before the rows under it.
            RegisterCallback<PointerDownEvent>(OnDown, TrickleDown.TrickleDown);
            RegisterCallback<PointerMoveEvent>(OnMove, TrickleDown.TrickleDown);
            RegisterCallback<PointerUpEvent>(OnUp, TrickleDown.TrickleDown);
            RegisterCallback<PointerCancelEvent>(_ => End());
            RegisterCallback<WheelEvent>(OnWheel);
            // Either size changing re-clamps the offset, so shrinking content never leaves the
            // view past its end.
            RegisterCallback<GeometryChangedEvent>(_ => Apply(Mathf.Clamp(_offset, 0, Max)));
            Content.RegisterCallback<GeometryChangedEvent>(_ => Apply(Mathf.Clamp(_offset, 0, Max)));
        }

        public void Clear() => Clear(false);

        /// <summary>Clear without snapping to the top — the Auto-Start drain switches to an empty state every tick and must not undo a
        /// scroll the user is in the middle of.</summary>
        public void Clear(bool keepOffset)
        {
            KkMotion.StopTree(Content);
            Content.Clear();
            // Stops any drift so it doesn't keep moving empty content.
            StopFling();
            // With keepOffset set, the offset stays as it is; the Content geometry callback clamps
            // it once the new size is known.
            if (!keepOffset) Apply(0);
        }

        public override VisualElement contentContainer => Content;

        float Max
        {
            get
            {
                float c = Content.layout.height, v = layout.height;
                // Before the first layout, the heights are NaN and the range is 0. With 1200 px of
                // content in a 500 px host, Max is 700.
                return float.IsNaN(c) || float.IsNaN(v) ? 0 : Mathf.Max(0, c - v);
            }
        }

        void OnDown(PointerDownEvent e)
        {
            // A press catches a coasting list immediately.
            StopFling();
            _pointer = e.pointerId;
            _dragging = false;
            _startY = this.WorldToLocal(e.position).y;
            _lastY = _startY;
            _lastT = Time.unscaledTime;
            _startOffset = _offset;
            _velocity = 0;
        }

        void OnMove(PointerMoveEvent e)
        {
            if (e.pointerId != _pointer) return;
            float y = this.WorldToLocal(e.position).y;
            if (!_dragging)
            {
                // Small movements stay taps; with nothing to scroll, a drag never starts and the
                // rows keep the press.
                if (Mathf.Abs(y - _startY) < Slop || Max <= 0) return;
                _dragging = true;
                this.CapturePointer(_pointer);
                // Drag means scroll, not tap: the rows were claiming this gesture, so pages could take the wheel but not a finger.
                ShowThumb(true);
            }

            float now = Time.unscaledTime;
            // Moves within the same frame are folded into the next frame's sample.
            float dt = Mathf.Max(0.001f, now - _lastT);
            // Each new sample is averaged half-and-half with the old velocity. A finger moving up
            // 20 px in 16 ms samples 1250 px/s toward the end.
            if (now > _lastT)
            {
                _velocity = Mathf.Lerp(_velocity, -(y - _lastY) / dt, 0.5f);
                _lastY = y;
                _lastT = now;
            }
            // Follows the total travel since the press. From offset 0, a finger pulled down 100 px
            // gives a raw offset of -100, stretched to -45.
            Apply(Stretch(_startOffset - (y - _startY)));
            e.StopPropagation();
        }

        /// <summary>Past an edge the finger is stretching an elastic band — the offset may go beyond the clamp, resisted, and
        /// snaps back on release.</summary>
        float Stretch(float o)
        {
            float max = Max; // re-read: a GeometryChanged between frames must not hold a stale edge
            // With Max 700, a raw 800 becomes 745 and a raw -100 becomes -45.
            if (o < 0) return o * Rubber;
            if (o > max) return max + (o - max) * Rubber;
            return o;
        }

        /// <summary>A press that became a drag must not click whatever row it started on.</summary>
        void OnUp(PointerUpEvent e)
        {
            if (e.pointerId != _pointer) return;
            // Stopping propagation keeps the release of a drag from reaching the row it began on.
            if (_dragging) e.StopPropagation();
            End();
        }

        /// <summary>Release: carry the last gesture's momentum, or bounce back if stretched past an edge.</summary>
        void End()
        {
            bool wasDrag = _dragging;
            if (_pointer >= 0 && this.HasPointerCapture(_pointer)) this.ReleasePointer(_pointer);
            _pointer = -1;
            _dragging = false;
            // A tap that never dragged, inside the range, starts no fling.
            if (wasDrag || _offset < 0 || _offset > Max) StartFling();
        }

        void OnWheel(WheelEvent e)
        {
            StopFling();
            // Each wheel unit moves 24 px, clamped hard with no rubber band; the thumb then fades
            // after 0.6 s.
            Apply(Mathf.Clamp(_offset + e.delta.y * 24f, 0, Max));
            ShowThumb(true);
            ShowThumb(false, 0.6f);
            e.StopPropagation();
        }

        public void ScrollToEnd()
        {
            StopFling();
            Apply(Max);
        }

        void StartFling()
        {
            StopFling();
            // Resets the clock so the first step's dt measures from release, not from the last
            // move.
            _lastT = Time.unscaledTime;
            _fling = schedule.Execute(FlingStep).Every(16);
        }

        void StopFling()
        {
            _fling?.Pause();
            _fling = null;
        }

        /// <summary>Exponential approach per frame: momentum inside the range, a pull back to the nearest edge outside it, and never both
        /// at once — friction stops at the edge instead of pushing past it, the spring starts there instead of at the velocity's cut-off.</summary>
        void FlingStep()
        {
            float now = Time.unscaledTime;
            // Capped at 50 ms so a frame hitch can't make the list jump.
            float dt = Mathf.Clamp(now - _lastT, 0.001f, 0.05f);
            _lastT = now;
            float max = Max;
            float next = _offset;
            if (_offset < 0 || _offset > max)
            {
                float edge = _offset < 0 ? 0 : max;
                // Closes 1 - e^(-14·dt) of the gap each tick, about 20% at 16 ms, and snaps the
                // last half pixel.
                next = Mathf.Lerp(_offset, edge, 1 - Mathf.Exp(-14 * dt));
                _velocity = 0;
                if (Mathf.Abs(next - edge) < 0.5f) next = edge;
            }
            else
            {
                // 1000 px/s over 16 ms moves 16 px, and friction leaves about 930 px/s.
                next += _velocity * dt;
                _velocity *= Mathf.Exp(-Friction * dt);
                // Crossing an edge keeps 30% of the velocity; the next tick is outside the range
                // and springs back.
                if (next < 0 || next > max) _velocity *= 0.3f;
            }
            Apply(next);
            // Stops only once the velocity is under 8 px/s and the offset is inside the range.
            if (Mathf.Abs(_velocity) < 8f && next >= 0 && next <= max)
            {
                StopFling();
                ShowThumb(false, 0.4f);
            }
        }

        void Apply(float offset)
        {
            _offset = offset;
            // A positive offset shifts the content up.
            Content.style.translate = new Translate(0, -offset);
            float max = Max;
            float host = layout.height;
            // The thumb is left as it is when nothing scrolls or the host has no layout yet.
            if (max <= 0 || float.IsNaN(host)) return;
            // The thumb's height is host² / (host + max), at least 18. With a 500 px host and Max
            // 700, that is about 208.
            float thumb = Mathf.Max(18, host * host / (host + max));
            _thumb.style.height = thumb;
            // Clamp01 pins the thumb at the track's ends while the content is stretched past an
            // edge.
            _thumb.style.top = Mathf.Clamp01(offset / max) * (host - thumb);
        }

        void ShowThumb(bool on, float delay = 0f)
        {
            // Each tween starts from the resolved opacity: 0.12 s to fade in fully, 0.3 s to fade
            // to the resting opacity.
            Tween.StopAll(_thumb);
            Tween.Custom(_thumb, _thumb.resolvedStyle.opacity, on ? 1f : _restThumb, on ? 0.12f : 0.3f,
                (t, v) => t.style.opacity = v, startDelay: delay);
        }
    }
}
