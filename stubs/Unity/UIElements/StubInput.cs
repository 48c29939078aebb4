// Stand-in for the touch screen and keyboard of a player: taps, typing and key presses sent into UI Toolkit panels.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace UnityEngine.UIElements
{
    public static class StubInput
    {
        const int TouchId = 1;

        // The panels that are live, topmost (last made) first.
        static IEnumerable<VisualElement> Roots => Panel.All.Select(p => p.visualTree).Reverse().ToArray();

        // The element a touch at this panel point lands on: the last-drawn pickable visible element under it.
        static VisualElement Pick(VisualElement root, Vector2 point)
        {
            if (root == null || !root.visible || root.resolvedStyle.display == DisplayStyle.None) return null;
            for (int i = root.hierarchy.childCount - 1; i >= 0; i--)
            {
                var hit = Pick(root.hierarchy[i], point);
                if (hit != null) return hit;
            }
            if (root.pickingMode == PickingMode.Ignore) return null;
            return root.ContainsPoint(root.WorldToLocal(point)) ? root : null;
        }

        // A finger put down on the element's centre and lifted there: pointer down, then up, dispatched to
        // whatever is under that point (or holds the capture), bubbling up its parents.
        public static void Tap(VisualElement element)
        {
            var panel = element?.panelImpl;
            if (panel == null) return;
            UiLoop.UpdatePanel(panel);
            var at = element.worldBound.center;
            var hit = Pick(panel.visualTree, at);
            if (hit == null || !element.Contains(hit) && !hit.Contains(element)) hit = element;
            Touch(panel, hit, at, at);
        }

        // A finger put down and lifted at a point of the topmost panel, on whatever is drawn there.
        public static bool TapAt(Vector2 at) => DragAt(at, at, 0, null);

        // A finger put down at a point of the topmost panel, moved to another over the given frames (running
        // frame between moves) and lifted there; moves and the lift go to what holds the capture, else to what is under it.
        public static bool DragAt(Vector2 from, Vector2 to, int moves, System.Action frame)
        {
            var root = Roots.FirstOrDefault();
            if (root == null) return false;
            UiLoop.UpdatePanel(root.panelImpl);
            var hit = Pick(root, from);
            if (hit == null) return false;
            Touch(root.panelImpl, hit, from, to, moves, frame);
            return true;
        }

        static void Touch(Panel panel, VisualElement hit, Vector2 at, Vector2 to, int moves = 0, System.Action frame = null)
        {
            Pointer(panel, hit, new PointerDownEvent { pointerId = TouchId, position = at });
            var focus = hit;
            while (focus != null && !focus.canGrabFocus) focus = focus.parent;
            if (focus != null) focus.Focus(); else (panel.focusController.focusedElement as VisualElement)?.Blur();
            for (int i = 1; i <= moves; i++)
            {
                frame?.Invoke();
                var p = Vector2.Lerp(at, to, (float)i / moves);
                Pointer(panel, Pick(panel.visualTree, p) ?? hit, new PointerMoveEvent { pointerId = TouchId, position = p });
            }
            Pointer(panel, to == at ? hit : Pick(panel.visualTree, to) ?? hit, new PointerUpEvent { pointerId = TouchId, position = to });
            panel.Capture(TouchId, null);
            for (var e = hit; e != null; e = e.parent) EventDispatch.Send(e, new PointerLeaveEvent { pointerId = TouchId, position = to });
        }

        static void Pointer<T>(Panel panel, VisualElement hit, PointerEventBase<T> e) where T : PointerEventBase<T>, new()
        {
            var target = panel.Captured(e.pointerId) ?? hit;
            if (!target.enabledInHierarchy) return;
            EventDispatch.Send(target, e);
        }

        // Typing into a field: its value becomes the text and a ChangeEvent is raised.
        public static void TypeText(TextField field, string text)
        {
            if (field == null) return;
            if (field.focusable && field.panel != null) field.Focus();
            field.value = text;
        }

        // A key press: KeyDownEvent to the focused element, else to the topmost panel's root.
        public static void Key(KeyCode key)
        {
            var root = Roots.FirstOrDefault();
            if (root == null) return;
            var target = root.panelImpl.focusController.focusedElement as VisualElement ?? root;
            EventDispatch.Send(target, new KeyDownEvent { keyCode = key });
        }
    }
}
