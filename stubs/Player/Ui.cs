// Stand-in for the player's screen and fingers: prints the visible UI Toolkit tree and taps, drags, types and presses keys on it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;
using InputKey = UnityEngine.InputSystem.Key;
using UnityEngine.UIElements;

namespace Fenverel.Player
{
    public static class Ui
    {
        static IEnumerable<VisualElement> Roots() =>
            UnityEngine.Object.FindObjectsByType<UIDocument>(FindObjectsSortMode.InstanceID)
                .Where(d => d.isActiveAndEnabled && d.rootVisualElement != null)
                .Select(d => d.rootVisualElement);

        static bool Shown(VisualElement e) =>
            e.visible && e.resolvedStyle.display != DisplayStyle.None && e.resolvedStyle.opacity > 0.01f;

        // Visible elements in paint order (a later one draws over an earlier one), with their depth.
        static IEnumerable<(VisualElement element, int depth)> Visible()
        {
            foreach (var root in Roots())
                foreach (var item in Walk(root, 0)) yield return item;
        }

        static IEnumerable<(VisualElement, int)> Walk(VisualElement e, int depth)
        {
            if (!Shown(e)) yield break;
            yield return (e, depth);
            foreach (var child in e.hierarchy.Children())
                foreach (var item in Walk(child, depth + 1)) yield return item;
        }

        static string TextOf(VisualElement e) => e switch
        {
            TextField field => field.value,
            TextElement text => text.text,
            _ => null,
        };

        // The picture an element shows, by its asset name, as a player sees an icon.
        static string ImageOf(VisualElement e)
        {
            var b = e.resolvedStyle.backgroundImage;
            return b.texture?.name ?? b.sprite?.texture?.name;
        }

        /// <summary>One line an element: type, name, text and picture, indented by depth.</summary>
        public static string Screen()
        {
            var sb = new StringBuilder();
            foreach (var (e, depth) in Visible())
            {
                sb.Append(' ', depth * 2).Append(e.GetType().Name);
                if (!string.IsNullOrEmpty(e.name)) sb.Append(" #").Append(e.name);
                var text = TextOf(e);
                if (!string.IsNullOrEmpty(text)) sb.Append(" \"").Append(text.Replace("\n", "\\n")).Append('"');
                var image = ImageOf(e);
                if (!string.IsNullOrEmpty(image)) sb.Append(" [").Append(image).Append(']');
                sb.Append('\n');
            }
            return sb.ToString();
        }

        static bool Shows(VisualElement e, string what) =>
            (TextOf(e)?.IndexOf(what, StringComparison.OrdinalIgnoreCase) ?? -1) >= 0
            || e.name.IndexOf(what, StringComparison.OrdinalIgnoreCase) >= 0
            || string.Equals(ImageOf(e), what, StringComparison.OrdinalIgnoreCase);

        /// <summary>Clicks the topmost visible element whose text or name contains the given text.</summary>
        public static string Tap(string what)
        {
            if (what.Length == 0) return null;
            // Two numbers are a point of the screen, for what is drawn rather than laid out (the table's cards).
            var xy = what.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (xy.Length == 2 && float.TryParse(xy[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var x)
                && float.TryParse(xy[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var y))
                return StubInput.TapAt(new Vector2(x, y)) ? "tapped at " + x + " " + y : null;
            var shown = Visible().Select(v => v.element).ToList();
            // A text that is the element's whole text or name wins over one that only contains it.
            var target = shown.LastOrDefault(e => string.Equals(TextOf(e)?.Trim(), what, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(e.name, what, StringComparison.OrdinalIgnoreCase))
                ?? shown.LastOrDefault(e => Shows(e, what));
            if (target == null) return null;
            StubInput.Tap(target);
            return "tapped " + Describe(target);
        }

        /// <summary>A finger put down at one point of the screen, moved over ten frames to another and lifted there.</summary>
        public static string Drag(string points)
        {
            var n = points.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Select(s => float.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : float.NaN).ToArray();
            if (n.Length != 4 || n.Any(float.IsNaN)) return null;
            return StubInput.DragAt(new Vector2(n[0], n[1]), new Vector2(n[2], n[3]), 10, Program.Frame) ? "dragged from " + n[0] + " " + n[1] + " to " + n[2] + " " + n[3] : null;
        }

        /// <summary>Fills the focused text field, else the first visible one.</summary>
        public static string Type(string text)
        {
            var visible = Visible().Select(v => v.element).ToList();
            TextField field = null;
            foreach (var root in Roots())
                for (var f = root.panel?.focusController?.focusedElement as VisualElement; f != null && field == null; f = f.parent)
                    field = f as TextField;
            field ??= visible.OfType<TextField>().FirstOrDefault(f => f.enabledInHierarchy);
            if (field == null) return null;
            StubInput.TypeText(field, text);
            return "typed into " + Describe(field);
        }

        static readonly Dictionary<string, (KeyCode code, InputKey key)> keys = new Dictionary<string, (KeyCode, InputKey)>(StringComparer.OrdinalIgnoreCase)
        {
            ["escape"] = (KeyCode.Escape, InputKey.Escape), ["esc"] = (KeyCode.Escape, InputKey.Escape), ["back"] = (KeyCode.Escape, InputKey.Escape),
            ["enter"] = (KeyCode.Return, InputKey.Enter), ["return"] = (KeyCode.Return, InputKey.Enter),
            ["tab"] = (KeyCode.Tab, InputKey.Tab), ["backspace"] = (KeyCode.Backspace, InputKey.Backspace), ["space"] = (KeyCode.Space, InputKey.Space),
            ["up"] = (KeyCode.UpArrow, InputKey.UpArrow), ["down"] = (KeyCode.DownArrow, InputKey.DownArrow),
            ["left"] = (KeyCode.LeftArrow, InputKey.LeftArrow), ["right"] = (KeyCode.RightArrow, InputKey.RightArrow),
        };

        /// <summary>Presses a key: on the Input System keyboard and on the focused UI element.</summary>
        public static string Key(string name)
        {
            if (!keys.TryGetValue(name, out var k)) return null;
            Keyboard.current?.Press(k.key);
            StubInput.Key(k.code);
            return "pressed " + name.ToLowerInvariant();
        }

        /// <summary>The cards face up to the player, as the card art (which does not ship) would show them: the own hand
        /// along the bottom and the discard pile, each at its panel point.</summary>
        public static string Cards()
        {
            var sb = new StringBuilder();
            var shown = UnityEngine.Object.FindObjectsByType<SpriteRenderer>(FindObjectsSortMode.InstanceID)
                .Where(r => r.gameObject.name == "body").Select(r => r.transform.parent).Where(t => t != null && t.name.StartsWith("card-") && t.parent?.parent?.name == "Table")
                .Select(t => (id: int.Parse(t.name.Substring(5)), x: t.localPosition.x, y: -t.localPosition.y))
                .Where(c => c.y >= 250f || c.x > 440f && c.x < 500f && c.y > 130f && c.y < 200f);   // the own hand and the discard pile
            foreach (var c in shown.OrderBy(c => c.y >= 250f).ThenBy(c => c.x))
                sb.Append(Fenverel.Domain.Kc.RankLabel(c.id)).Append("♠♥♦♣"[(int)Fenverel.Domain.Kc.Suit(c.id)])
                    .Append(' ').Append(c.x.ToString("0")).Append(' ').Append(c.y.ToString("0")).Append('\n');
            return sb.ToString();
        }

        static string Describe(VisualElement e)
        {
            var text = TextOf(e);
            return e.GetType().Name + (string.IsNullOrEmpty(e.name) ? "" : " #" + e.name) + (string.IsNullOrEmpty(text) ? "" : " \"" + text + "\"");
        }
    }
}
