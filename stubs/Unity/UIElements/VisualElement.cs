// Stand-in for UI Toolkit's VisualElement tree: hierarchy, classes, callbacks, focus, pointer capture, scheduling and coordinates.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Imitates UI Toolkit's element tree. Each element keeps a child list and a parent, and passes
    /// child edits on to its content container. An element finds its panel by walking up to the
    /// nearest ancestor that owns one, and attach, detach and focus events go out through
    /// EventDispatch as elements join or leave a panel. Scheduled items join a shared static list
    /// and hook UiLoop while they are active. Points convert between spaces by applying, at each
    /// ancestor, its scale, translate, scroll shift and layout offset.
    /// </summary>
    public enum PickingMode { Position, Ignore }
    public enum LanguageDirection { Inherit, LTR, RTL }

    public interface IEventHandler { }

    public abstract class CallbackEventHandler : IEventHandler
    {
        internal readonly List<(Type type, Delegate callback, bool trickle)> callbacks = new List<(Type, Delegate, bool)>();

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where TEventType : EventBase<TEventType>, new()
        {
            bool trickle = useTrickleDown == TrickleDown.TrickleDown;
            foreach (var c in callbacks)
                if (c.type == typeof(TEventType) && c.trickle == trickle && Equals(c.callback, callback)) return;
            callbacks.Add((typeof(TEventType), callback, trickle));
        }

        public void UnregisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where TEventType : EventBase<TEventType>, new()
        {
            bool trickle = useTrickleDown == TrickleDown.TrickleDown;
            int i = callbacks.FindIndex(c => c.type == typeof(TEventType) && c.trickle == trickle && Equals(c.callback, callback));
            if (i >= 0) callbacks.RemoveAt(i);
        }

        internal void Invoke(EventBase e, bool trickle)
        {
            if (callbacks.Count == 0) return;
            var type = e.GetType();
            foreach (var c in callbacks.ToArray())
            {
                if (c.type != type || c.trickle != trickle) continue;
                if (e.isImmediatePropagationStopped) return;
                c.callback.DynamicInvoke(e);
            }
        }
    }

    public abstract class Focusable : CallbackEventHandler
    {
        public virtual bool focusable { get; set; }
        public FocusController focusController => (this as VisualElement)?.panelImpl?.focusController;
        internal bool canGrabFocus => focusable && this is VisualElement ve && ve.panel != null && ve.enabledInHierarchy && ve.visibleInHierarchy;
        public virtual void Focus() { if (this is VisualElement ve && canGrabFocus) ve.panelImpl.focusController.SetFocus(ve); }
        public virtual void Blur() { if (this is VisualElement ve && ve.panelImpl?.focusController.focusedElement == ve) ve.panelImpl.focusController.SetFocus(null); }
    }

    public class FocusController
    {
        public Focusable focusedElement { get; private set; }

        internal void SetFocus(VisualElement e)
        {
            var old = focusedElement as VisualElement;
            if (old == e) return;
            focusedElement = e;
            // Only FocusOutEvent and FocusInEvent are sent here, whereas Unity also sends a
            // BlurEvent to the element losing focus and a FocusEvent to the one gaining it.
            if (old != null) EventDispatch.Send(old, new FocusOutEvent());
            if (e != null) EventDispatch.Send(e, new FocusInEvent());
        }
    }

    public interface IPanel
    {
        VisualElement visualTree { get; }
        FocusController focusController { get; }
    }

    public interface IVisualElementScheduledItem
    {
        void Resume();
        void Pause();
        IVisualElementScheduledItem StartingIn(long delayMs);
        IVisualElementScheduledItem Every(long intervalMs);
    }

    public interface IVisualElementScheduler
    {
        IVisualElementScheduledItem Execute(Action timerUpdateEvent);
    }

    // Scheduled items run on the player loop while their element is in a panel.
    internal sealed class ScheduledItem : IVisualElementScheduledItem
    {
        internal static readonly List<ScheduledItem> All = new List<ScheduledItem>();
        static long Now => (long)(Time.unscaledTime * 1000.0);

        readonly Action action;
        long delay, interval = -1, start, last = -1;
        readonly VisualElement element;
        bool isActive;

        internal ScheduledItem(VisualElement element, Action action) { this.element = element; this.action = action; Resume(); }

        public void Resume()
        {
            if (isActive) return;
            isActive = true; start = Now; last = -1;
            All.Add(this);
            UiLoop.Hook();
        }

        public void Pause() { if (!isActive) return; isActive = false; All.Remove(this); }
        public IVisualElementScheduledItem StartingIn(long delayMs) { delay = delayMs; return this; }
        public IVisualElementScheduledItem Every(long intervalMs) { interval = intervalMs; return this; }

        internal void Update()
        {
            if (!isActive || element.panel == null) return;
            long now = Now;
            if (last < 0 ? now < start + delay : interval < 0 || now < last + Math.Max(interval, 0)) return;
            last = now;
            if (interval < 0) Pause();
            try { action(); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }

    public class VisualElement : Focusable
    {
        public enum MeasureMode { Undefined, Exactly }

        internal readonly List<VisualElement> children = new List<VisualElement>();
        readonly HashSet<string> classes = new HashSet<string>();
        internal readonly InlineStyle inline;
        readonly ResolvedStyle resolved;
        internal Panel ownPanel;
        internal Rect layoutRect = new Rect(0f, 0f, float.NaN, float.NaN);
        bool repaintDirtyField;
        internal bool repaintDirty { get => repaintDirtyField; set { repaintDirtyField = value; if (value) UiLoop.Repaint.Add(this); } }
        bool enabledSelfField = true;
        string nameField;

        public VisualElement()
        {
            inline = new InlineStyle(this);
            repaintDirty = true;
            resolved = new ResolvedStyle(this);
            focusable = false;
        }

        public string name { get => nameField ?? ""; set => nameField = value; }
        public object userData { get; set; }
        public PickingMode pickingMode { get; set; } = PickingMode.Position;
        public LanguageDirection languageDirection { get; set; }
        public Action<MeshGenerationContext> generateVisualContent { get; set; }
        public IStyle style => inline;
        public IResolvedStyle resolvedStyle => resolved;
        internal Vector2 transformPosition;   // the scroll shift a ScrollView gives its content
        public IVisualElementScheduler schedule => new Scheduler(this);

        public bool visible
        {
            // Reads the inline style only, and an unset visibility counts as visible, whereas
            // Unity's getter reads resolvedStyle.visibility.
            get => inline.visibility.keyword != StyleKeyword.Undefined || inline.visibility.value == Visibility.Visible;
            set => inline.visibility = value ? Visibility.Visible : Visibility.Hidden;
        }
        internal bool visibleInHierarchy
        {
            get
            {
                for (var e = this; e != null; e = e.parent)
                    if (!e.visible || e.resolvedStyle.display == DisplayStyle.None) return false;
                return true;
            }
        }

        public bool enabledSelf => enabledSelfField;
        public bool enabledInHierarchy => enabledSelfField && (parent == null || parent.enabledInHierarchy);
        public void SetEnabled(bool value) => enabledSelfField = value;

        // ---- hierarchy
        public VisualElement parent { get; private set; }
        public virtual VisualElement contentContainer => this;
        public Hierarchy hierarchy => new Hierarchy(this);
        public int childCount => contentContainer == this ? children.Count : contentContainer.childCount;
        public VisualElement this[int index] => contentContainer == this ? children[index] : contentContainer[index];
        public IEnumerable<VisualElement> Children() => contentContainer == this ? children.ToArray() : contentContainer.Children();
        public VisualElement ElementAt(int index) => this[index];
        public int IndexOf(VisualElement element) => contentContainer == this ? children.IndexOf(element) : contentContainer.IndexOf(element);
        public bool Contains(VisualElement child)
        {
            for (var e = child; e != null; e = e.parent) if (e == this) return true;
            return false;
        }

        public void Add(VisualElement child)
        {
            if (contentContainer == this) hierarchy.Add(child); else contentContainer?.Add(child);
        }

        public void Insert(int index, VisualElement element)
        {
            if (contentContainer == this) hierarchy.Insert(index, element); else contentContainer?.Insert(index, element);
        }

        public void Remove(VisualElement element)
        {
            if (contentContainer == this) hierarchy.Remove(element); else contentContainer?.Remove(element);
        }

        public void RemoveAt(int index)
        {
            if (contentContainer == this) hierarchy.RemoveAt(index); else contentContainer?.RemoveAt(index);
        }

        public void Clear()
        {
            if (contentContainer == this) hierarchy.Clear(); else contentContainer?.Clear();
        }

        public void Sort(Comparison<VisualElement> comp)
        {
            if (contentContainer == this) hierarchy.Sort(comp); else contentContainer?.Sort(comp);
        }

        public void RemoveFromHierarchy() => parent?.hierarchy.Remove(this);

        public void BringToFront()
        {
            if (parent == null) return;
            parent.children.Remove(this);
            parent.children.Add(this); FlexLayout.Version++;
        }




        public struct Hierarchy
        {
            readonly VisualElement owner;
            internal Hierarchy(VisualElement owner) { this.owner = owner; }
            public VisualElement parent => owner.parent;
            public int childCount => owner.children.Count;
            public VisualElement this[int index] => owner.children[index];
            public IEnumerable<VisualElement> Children() => owner.children.ToArray();
            public int IndexOf(VisualElement e) => owner.children.IndexOf(e);
            public VisualElement ElementAt(int index) => owner.children[index];
            public void Add(VisualElement child) => Insert(owner.children.Count, child);

            public void Insert(int index, VisualElement child)
            {
                if (child == null) throw new ArgumentException("Cannot insert null child");
                if (child == owner) throw new ArgumentException("Cannot insert element as its own child");
                if (child.parent == owner)
                {
                    int at = owner.children.IndexOf(child);
                    owner.children.RemoveAt(at);
                    if (at < index) index--;
                    owner.children.Insert(Math.Min(index, owner.children.Count), child);
                    FlexLayout.Version++;
                    return;
                }
                child.RemoveFromHierarchy();
                owner.children.Insert(index, child);
                child.parent = owner;
                FlexLayout.Version++;
                if (owner.panel != null) child.Attached(owner.panelImpl);
            }

            public void Remove(VisualElement child)
            {
                if (child == null || child.parent != owner) throw new ArgumentException("This VisualElement is not my child");
                var p = child.panelImpl;
                if (p != null) child.Detaching(p);
                owner.children.Remove(child);
                child.parent = null;
                FlexLayout.Version++;
            }

            public void RemoveAt(int index) => Remove(owner.children[index]);

            public void Clear()
            {
                foreach (var c in owner.children.ToArray()) Remove(c);
            }

            public void Sort(Comparison<VisualElement> comp) { owner.children.Sort(comp); FlexLayout.Version++; }
        }

        // ---- panel
        public IPanel panel => panelImpl;
        internal Panel panelImpl
        {
            get
            {
                for (var e = this; e != null; e = e.parent) if (e.ownPanel != null) return e.ownPanel;
                return null;
            }
        }

        internal void Detaching(Panel old)
        {
            if (old.focusController.focusedElement is VisualElement f && Contains(f)) old.focusController.SetFocus(null);
            foreach (var e in SelfAndDescendants())
            {
                old.ReleaseAll(e);
                EventDispatch.Send(e, new DetachFromPanelEvent());
            }
        }

        internal void Attached(Panel p)
        {
            foreach (var e in SelfAndDescendants())
            {
                e.repaintDirty = true;
                EventDispatch.Send(e, new AttachToPanelEvent());
            }
        }

        internal List<VisualElement> SelfAndDescendants()
        {
            var all = new List<VisualElement>();
            var stack = new Stack<VisualElement>();
            stack.Push(this);
            while (stack.Count > 0)
            {
                var e = stack.Pop();
                all.Add(e);
                for (int i = e.children.Count - 1; i >= 0; i--) stack.Push(e.children[i]);
            }
            return all;
        }

        // ---- classes
        public void AddToClassList(string className) => classes.Add(className);
        public void RemoveFromClassList(string className) => classes.Remove(className);
        public bool ClassListContains(string className) => classes.Contains(className);

        // ---- drawing
        public void MarkDirtyRepaint() => repaintDirty = true;

        // ---- manipulators and pointer capture
        public void AddManipulator(IManipulator manipulator) { if (manipulator != null) manipulator.target = this; }

        public void CapturePointer(int pointerId) => panelImpl?.Capture(pointerId, this);
        public bool HasPointerCapture(int pointerId) => panelImpl != null && panelImpl.Captured(pointerId) == this;
        public void ReleasePointer(int pointerId) { if (HasPointerCapture(pointerId)) panelImpl.Capture(pointerId, null); }

        // ---- geometry (from the simple layout in Layout.cs)
        public Rect layout => layoutRect;
        public Rect contentRect
        {
            get
            {
                var r = resolvedStyle;
                float l = r.borderLeftWidth + Pad(inline.paddingLeft), t = r.borderTopWidth + Pad(inline.paddingTop);
                float w = layoutRect.width - l - r.borderRightWidth - Pad(inline.paddingRight);
                float h = layoutRect.height - t - r.borderBottomWidth - Pad(inline.paddingBottom);
                return new Rect(l, t, w, h);
            }
        }
        float Pad(StyleLength v) => v.keyword == StyleKeyword.Undefined ? v.value.Resolve(layoutRect.width) : 0f;

        public Rect worldBound
        {
            get
            {
                var a = LocalToWorld(Vector2.zero);
                var b = LocalToWorld(new Vector2(layoutRect.width, layoutRect.height));
                return Rect.MinMaxRect(MathF.Min(a.x, b.x), MathF.Min(a.y, b.y), MathF.Max(a.x, b.x), MathF.Max(a.y, b.y));
            }
        }

        // Local point to parent space: scale about the transform origin, then translate, then the layout offset.
        Vector2 ToParent(Vector2 p)
        {
            float w = Num(layoutRect.width), h = Num(layoutRect.height);
            var s = resolvedStyle.scale.value;
            var o = inline.transformOrigin.keyword == StyleKeyword.Undefined ? inline.transformOrigin.value : TransformOrigin.Initial();
            var origin = new Vector2(o.x.Resolve(w), o.y.Resolve(h));
            var tr = resolvedStyle.translate;
            var tp = transformPosition;
            // The rotate style is never applied in this stub, unlike Unity, whose element
            // transform also rotates about the transform origin.
            return new Vector2(origin.x + (p.x - origin.x) * s.x + tr.x + tp.x + Num(layoutRect.x), origin.y + (p.y - origin.y) * s.y + tr.y + tp.y + Num(layoutRect.y));
        }

        Vector2 FromParent(Vector2 p)
        {
            float w = Num(layoutRect.width), h = Num(layoutRect.height);
            var s = resolvedStyle.scale.value;
            var o = inline.transformOrigin.keyword == StyleKeyword.Undefined ? inline.transformOrigin.value : TransformOrigin.Initial();
            var origin = new Vector2(o.x.Resolve(w), o.y.Resolve(h));
            var tr = resolvedStyle.translate;
            var tp = transformPosition;
            float x = p.x - Num(layoutRect.x) - tr.x - tp.x, y = p.y - Num(layoutRect.y) - tr.y - tp.y;
            return new Vector2(origin.x + (x - origin.x) / (s.x == 0f ? 1f : s.x), origin.y + (y - origin.y) / (s.y == 0f ? 1f : s.y));
        }

        static float Num(float f) => float.IsNaN(f) ? 0f : f;

        public Vector2 LocalToWorld(Vector2 p)
        {
            for (var e = this; e != null; e = e.parent) p = e.ToParent(p);
            return p;
        }

        public Vector2 WorldToLocal(Vector2 p)
        {
            var chain = new List<VisualElement>();
            for (var e = this; e != null; e = e.parent) chain.Add(e);
            for (int i = chain.Count - 1; i >= 0; i--) p = chain[i].FromParent(p);
            return p;
        }



        public Vector2 ChangeCoordinatesTo(VisualElement dest, Vector2 point) => dest.WorldToLocal(LocalToWorld(point));

        public virtual bool ContainsPoint(Vector2 localPoint) => localPoint.x >= 0f && localPoint.y >= 0f && localPoint.x <= layoutRect.width && localPoint.y <= layoutRect.height;

        public override string ToString() => GetType().Name + (string.IsNullOrEmpty(name) ? "" : " " + name);

        sealed class Scheduler : IVisualElementScheduler
        {
            readonly VisualElement owner;
            internal Scheduler(VisualElement owner) { this.owner = owner; }
            public IVisualElementScheduledItem Execute(Action timerUpdateEvent) => new ScheduledItem(owner, timerUpdateEvent);
        }
    }
}
