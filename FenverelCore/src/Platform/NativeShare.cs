/*
 * Shares text through the OS share sheet when one exists, and otherwise copies it to the clipboard
 * and shows a toast. Text always returns false on this build, so TextOrCopy always copies.
 * Fraction converts a UI element's bounds into fractions of its window.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Core.Platform
{
    /// <summary>
    /// The native share sheet wrapper. `Available` is false on this build, so sharing falls
    /// back to the clipboard.
    /// </summary>
    public static class NativeShare
    {
        public static bool Available => false;

        public static bool Text(string text, VisualElement anchor = null)
        {
            if (string.IsNullOrEmpty(text) || !Available) return false;
            try
            {
                return false;
            }
            catch (System.Exception e) { Debug.LogWarning("[Share] " + e.Message); return false; }
        }

        /// <summary>Shares, or else copies to the clipboard and shows a toast. `toastRoot` may be
        /// omitted to skip the toast.</summary>
        public static void TextOrCopy(string text, VisualElement anchor, VisualElement toastRoot, string copied, float toastY = 330f)
        {
            if (Text(text, anchor)) return;
            // Null text sets the clipboard to empty instead of leaving the previous contents.
            GUIUtility.systemCopyBuffer = text ?? "";
            if (toastRoot != null && !string.IsNullOrEmpty(copied)) Fenverel.Core.UI.KkToast.Show(toastRoot, copied, toastY);
        }

        /// <summary>Where <paramref name="anchor"/> sits inside the window this panel belongs to,
        /// measured from its TOP edge, in [0,1] of the window on both axes. Negative width for a
        /// detached or unmeasured anchor.</summary>
        public static Rect Fraction(VisualElement anchor)
        {
            // Returns width -1 for a null or detached anchor, an empty window, or an anchor whose
            // width is zero or NaN.
            if (anchor == null || anchor.panel == null) return new Rect(0, 0, -1, -1);
            var window = anchor.panel.visualTree.worldBound;
            var at = anchor.worldBound;
            if (window.width <= 0 || window.height <= 0 || float.IsNaN(at.width) || at.width <= 0) return new Rect(0, 0, -1, -1);
            // Each value is divided by the window's size. An anchor at x 100, y 600, 200 wide and
            // 50 high, in a 1000x1200 window at the origin, gives (0.1, 0.5, 0.2, 0.0417).
            return new Rect((at.x - window.x) / window.width, (at.y - window.y) / window.height, at.width / window.width, at.height / window.height);
        }
    }
}
