// Stand-in for UI Toolkit's events: EventBase and the pointer, keyboard, wheel, focus, panel, geometry and change events, their dispatch, and manipulators.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Imitates UI Toolkit's event types and dispatch. EventDispatch.Send collects the target's
    /// parents and runs trickle-down callbacks from the root toward the target. It then runs the
    /// target's own callbacks and bubbles back up through the parents, and the parent stages halt
    /// once StopPropagation is called. Panel, geometry and pointer-leave events reach only the
    /// target. A manipulator re-registers its callbacks whenever its target changes.
    /// </summary>
    public delegate void EventCallback<in TEventType>(TEventType evt);
    public enum TrickleDown { NoTrickleDown, TrickleDown }

    public abstract class EventBase : IDisposable
    {
        public IEventHandler target { get; internal set; }
        public IEventHandler currentTarget { get; internal set; }
        internal bool isPropagationStopped { get; private set; }
        /// <summary>
        /// Unlike UI Toolkit, this stub has no StopImmediatePropagation, so this flag stays false
        /// and the target's bubble-phase callbacks always run.
        /// </summary>
        internal bool isImmediatePropagationStopped { get; private set; }
        internal virtual bool bubbles => true;
        internal virtual bool tricklesDown => true;
        public void StopPropagation() => isPropagationStopped = true;
        public void Dispose() { }
    }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new() { }

    public abstract class PointerEventBase<T> : EventBase<T> where T : PointerEventBase<T>, new()
    {
        public int pointerId { get; internal set; }
        public Vector3 position { get; internal set; }
        public Vector3 localPosition => currentTarget is VisualElement ve ? (Vector3)ve.WorldToLocal((Vector2)position) : position;
    }

    public sealed class PointerDownEvent : PointerEventBase<PointerDownEvent> { }
    public sealed class PointerMoveEvent : PointerEventBase<PointerMoveEvent> { }
    public sealed class PointerUpEvent : PointerEventBase<PointerUpEvent> { }
    public sealed class PointerCancelEvent : PointerEventBase<PointerCancelEvent> { }
    public sealed class PointerLeaveEvent : PointerEventBase<PointerLeaveEvent>
    {
        internal override bool bubbles => false;
        internal override bool tricklesDown => false;
    }

    public sealed class PointerCaptureOutEvent : EventBase<PointerCaptureOutEvent>
    {
        public int pointerId { get; internal set; }
    }

    public abstract class KeyboardEventBase<T> : EventBase<T> where T : KeyboardEventBase<T>, new()
    {
        public KeyCode keyCode { get; internal set; }
    }

    public sealed class KeyDownEvent : KeyboardEventBase<KeyDownEvent> { }

    public sealed class WheelEvent : EventBase<WheelEvent>
    {
        public Vector3 delta { get; internal set; }
    }

    public sealed class GeometryChangedEvent : EventBase<GeometryChangedEvent>
    {
        public Rect newRect { get; internal set; }
        internal override bool bubbles => false;
        internal override bool tricklesDown => false;
    }

    public sealed class AttachToPanelEvent : EventBase<AttachToPanelEvent>
    {
        internal override bool bubbles => false;
        internal override bool tricklesDown => false;
    }

    public sealed class DetachFromPanelEvent : EventBase<DetachFromPanelEvent>
    {
        internal override bool bubbles => false;
        internal override bool tricklesDown => false;
    }

    public sealed class FocusInEvent : EventBase<FocusInEvent> { }
    public sealed class FocusOutEvent : EventBase<FocusOutEvent> { }

    public sealed class ChangeEvent<T> : EventBase<ChangeEvent<T>>
    {
        public T newValue { get; internal set; }
    }

    public interface INotifyValueChanged<T>
    {
        T value { get; set; }
        void SetValueWithoutNotify(T newValue);
    }

    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (!(control is CallbackEventHandler h)) return false;
            h.RegisterCallback(callback);
            return true;
        }

    }

    // Trickles from the root down to the target, runs the target's callbacks, then bubbles back up its parents.
    internal static class EventDispatch
    {
        internal static void Send(VisualElement target, EventBase e)
        {
            if (target == null || e == null) return;
            e.target = target;
            var path = new List<VisualElement>();
            if (e.bubbles || e.tricklesDown)
                for (var p = target.parent; p != null; p = p.parent) path.Add(p);
            try
            {
                if (e.tricklesDown)
                    for (int i = path.Count - 1; i >= 0 && !e.isPropagationStopped; i--) Run(path[i], e, true);
                if (!e.isPropagationStopped) Run(target, e, true);
                if (!e.isImmediatePropagationStopped) Run(target, e, false);
                if (e.bubbles)
                    for (int i = 0; i < path.Count && !e.isPropagationStopped; i++) Run(path[i], e, false);
            }
            finally { e.currentTarget = null; }
        }

        static void Run(VisualElement at, EventBase e, bool trickle)
        {
            e.currentTarget = at;
            try { at.Invoke(e, trickle); }
            catch (System.Reflection.TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); }
        }
    }

    public interface IManipulator
    {
        VisualElement target { get; set; }
    }

    public abstract class Manipulator : IManipulator
    {
        VisualElement targetField;
        protected abstract void RegisterCallbacksOnTarget();
        protected abstract void UnregisterCallbacksFromTarget();

        public VisualElement target
        {
            get => targetField;
            set
            {
                if (targetField != null) UnregisterCallbacksFromTarget();
                targetField = value;
                if (targetField != null) RegisterCallbacksOnTarget();
            }
        }
    }

    public abstract class PointerManipulator : Manipulator { }
}
