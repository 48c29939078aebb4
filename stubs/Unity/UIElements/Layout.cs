// Stand-in for UI Toolkit's panel update: the panel, pointer capture, scheduler ticks, a plain flexbox layout, geometry events and repaint calls.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine.UIElements
{
    internal sealed class Panel : IPanel
    {
        internal static readonly List<Panel> All = new List<Panel>();
        readonly Dictionary<int, VisualElement> captures = new Dictionary<int, VisualElement>();
        internal Func<Vector2> size;
        internal int laidOutVersion = -1;
        internal Vector2 laidOutSize;

        public VisualElement visualTree { get; }
        public FocusController focusController { get; } = new FocusController();

        internal Panel(VisualElement root, Func<Vector2> size)
        {
            visualTree = root;
            this.size = size;
            root.ownPanel = this;
            All.Add(this);
            UiLoop.Hook();
            root.Attached(this);
        }

        internal VisualElement Captured(int pointerId) => captures.TryGetValue(pointerId, out var e) ? e : null;

        internal void Capture(int pointerId, VisualElement e)
        {
            var old = Captured(pointerId);
            if (old == e) return;
            if (e == null) captures.Remove(pointerId); else captures[pointerId] = e;
            // Unity also sends a PointerCaptureEvent to the element that takes the capture; this
            // stub only sends PointerCaptureOutEvent to the element that loses it.
            if (old != null) EventDispatch.Send(old, new PointerCaptureOutEvent { pointerId = pointerId });
        }

        internal void ReleaseAll(VisualElement e)
        {
            foreach (var kv in new List<KeyValuePair<int, VisualElement>>(captures))
                if (kv.Value == e) Capture(kv.Key, null);
        }
    }

    internal static class UiLoop
    {
        static bool hooked;
        internal static readonly HashSet<VisualElement> Repaint = new HashSet<VisualElement>();

        internal static void Hook()
        {
            if (hooked) return;
            hooked = true;
            StubLoop.Tick += Update;
        }

        internal static void Update()
        {
            foreach (var item in ScheduledItem.All.ToArray()) item.Update();
            foreach (var p in Panel.All.ToArray()) UpdatePanel(p);
        }

        // Lays a panel out until no geometry handler changes anything more (at most a few passes), then repaints.
        internal static void UpdatePanel(Panel p)
        {
            for (int pass = 0; pass < 4; pass++)
            {
                var sz = p.size();
                if (p.laidOutVersion == FlexLayout.Version && p.laidOutSize == sz) break;
                p.laidOutVersion = FlexLayout.Version;
                p.laidOutSize = sz;
                var before = new Dictionary<VisualElement, Rect>();
                foreach (var e in p.visualTree.SelfAndDescendants()) before[e] = e.layoutRect;
                new FlexLayout().Root(p.visualTree, sz.x, sz.y);
                bool changed = false;
                foreach (var kv in before)
                {
                    var e = kv.Key;
                    if (Same(kv.Value, e.layoutRect) || e.panel != p) continue;
                    changed = true;
                    e.repaintDirty = true;
                    // Only newRect is filled in here, while Unity's GeometryChangedEvent also
                    // carries the element's old rect.
                    EventDispatch.Send(e, new GeometryChangedEvent { newRect = e.layoutRect });
                }
                if (!changed) break;
            }
            foreach (var e in new List<VisualElement>(Repaint))
            {
                if (e.panel == null) Repaint.Remove(e);
                if (e.panel != p) continue;
                Repaint.Remove(e);
                e.repaintDirty = false;
                if (e.generateVisualContent == null || e.resolvedStyle.display == DisplayStyle.None) continue;
                try { e.generateVisualContent(new MeshGenerationContext(e)); }
                catch (Exception ex) { Debug.LogException(ex); }
            }
        }

        static bool Same(Rect a, Rect b) => Eq(a.x, b.x) && Eq(a.y, b.y) && Eq(a.width, b.width) && Eq(a.height, b.height);
        static bool Eq(float a, float b) => a == b || (float.IsNaN(a) && float.IsNaN(b));
    }

    // A plain flexbox: explicit and percent sizes, measured content, grow/shrink, justify, align, wrap and absolute offsets.
    internal sealed class FlexLayout
    {
        internal static int Version;
        readonly Dictionary<(VisualElement, float, float, float, float), Vector2> cache = new Dictionary<(VisualElement, float, float, float, float), Vector2>();

        /// <summary>
        /// Every size, margin and flex setting this layout uses is read from the element's inline
        /// style alone; in Unity, values from style sheets also feed layout, so a size given only
        /// in USS does not count here.
        /// </summary>
        internal void Root(VisualElement root, float w, float h)
        {
            root.layoutRect = new Rect(0f, 0f, w, h);
            Arrange(root);
        }

        static bool Set(StyleLength v) => v.keyword == StyleKeyword.Undefined;
        static float Len(StyleLength v, float basis)
        {
            if (!Set(v)) return float.NaN;
            return v.value.unit == LengthUnit.Percent ? (float.IsNaN(basis) ? float.NaN : basis * v.value.value / 100f) : v.value.value;
        }
        static float Zero(StyleLength v, float basis) { float f = Len(v, basis); return float.IsNaN(f) ? 0f : f; }
        static float Fl(StyleFloat v, float initial) => v.keyword == StyleKeyword.Undefined ? v.value : initial;
        static bool Flow(VisualElement c) => c.resolvedStyle.display != DisplayStyle.None && c.resolvedStyle.position != Position.Absolute;
        static float Clamp(float v, StyleLength min, StyleLength max, float basis)
        {
            float hi = Len(max, basis), lo = Len(min, basis);
            if (!float.IsNaN(hi) && v > hi) v = hi;
            if (!float.IsNaN(lo) && v < lo) v = lo;
            return v;
        }

        struct Box { public float l, t, r, b; }
        static Box Insets(VisualElement e, float basis)
        {
            var s = e.inline;
            return new Box
            {
                l = Zero(s.paddingLeft, basis) + Fl(s.borderLeftWidth, 0f), r = Zero(s.paddingRight, basis) + Fl(s.borderRightWidth, 0f),
                t = Zero(s.paddingTop, basis) + Fl(s.borderTopWidth, 0f), b = Zero(s.paddingBottom, basis) + Fl(s.borderBottomWidth, 0f),
            };
        }
        static Box Margins(VisualElement e, float basis)
        {
            var s = e.inline;
            return new Box { l = Zero(s.marginLeft, basis), r = Zero(s.marginRight, basis), t = Zero(s.marginTop, basis), b = Zero(s.marginBottom, basis) };
        }

        // Border-box size of e; w or h are used as given when known.
        Vector2 Measure(VisualElement e, float w, float h, float availW, float availH)
        {
            var s = e.inline;
            if (float.IsNaN(w)) w = Len(s.width, availW);
            if (float.IsNaN(h)) h = Len(s.height, availH);
            if (!float.IsNaN(w) && !float.IsNaN(h)) return new Vector2(Clamp(w, s.minWidth, s.maxWidth, availW), Clamp(h, s.minHeight, s.maxHeight, availH));
            var key = (e, w, h, availW, availH);
            if (cache.TryGetValue(key, out var hit)) return hit;
            {
                var pad = Insets(e, availW);
                float innerW = float.IsNaN(w) ? availW - pad.l - pad.r : w - pad.l - pad.r;
                float innerH = float.IsNaN(h) ? availH - pad.t - pad.b : h - pad.t - pad.b;
                Vector2 content;
                if (e is TextElement te) content = te.EstimateSize(te.text, float.IsNaN(w) ? innerW : w - pad.l - pad.r, true, !float.IsNaN(w));
                else content = Content(e, innerW, innerH);
                if (float.IsNaN(w)) w = content.x + pad.l + pad.r;
                if (float.IsNaN(h)) h = content.y + pad.t + pad.b;
            }
            var r = new Vector2(Clamp(w, s.minWidth, s.maxWidth, availW), Clamp(h, s.minHeight, s.maxHeight, availH));
            cache[key] = r;
            return r;
        }

        Vector2 Content(VisualElement e, float innerW, float innerH)
        {
            // A scroll view with no size of its own is as large as what it holds.
            if (e is ScrollView sv) return Measure(sv.contentContainer, float.NaN, float.NaN, innerW, innerH);
            bool row = e.inline.flexDirection.keyword == StyleKeyword.Undefined && e.inline.flexDirection.value != FlexDirection.Column;
            float main = 0f, cross = 0f;
            foreach (var c in e.children)
            {
                if (!Flow(c)) continue;
                var m = Margins(c, innerW);
                var sz = Measure(c, float.NaN, float.NaN, innerW, innerH);
                float cw = sz.x + m.l + m.r, ch = sz.y + m.t + m.b;
                if (row) { main += cw; cross = MathF.Max(cross, ch); }
                else { main += ch; cross = MathF.Max(cross, cw); }
            }
            return row ? new Vector2(main, cross) : new Vector2(cross, main);
        }

        sealed class Item { public VisualElement c; public Box m; public float main, cross, grow, shrink; public bool crossAuto; }

        void Arrange(VisualElement e)
        {
            var r = e.layoutRect;
            var pad = Insets(e, r.width);
            float iw = MathF.Max(0f, r.width - pad.l - pad.r), ih = MathF.Max(0f, r.height - pad.t - pad.b);
            var s = e.inline;
            var dir = s.flexDirection.keyword == StyleKeyword.Undefined ? s.flexDirection.value : FlexDirection.Column;
            bool row = dir != FlexDirection.Column;
            float innerMain = row ? iw : ih, innerCross = row ? ih : iw;
            var alignItems = s.alignItems.keyword == StyleKeyword.Undefined ? s.alignItems.value : Align.Stretch;
            var justify = s.justifyContent.keyword == StyleKeyword.Undefined ? s.justifyContent.value : Justify.FlexStart;
            bool wrap = s.flexWrap.keyword == StyleKeyword.Undefined && s.flexWrap.value == Wrap.Wrap;

            var lines = new List<List<Item>> { new List<Item>() };
            float used = 0f;
            foreach (var c in e.children)
            {
                var cs = c.inline;
                if (c.resolvedStyle.display == DisplayStyle.None) { c.layoutRect = new Rect(0f, 0f, 0f, 0f); continue; }
                if (!Flow(c)) continue;
                var it = new Item { c = c, m = Margins(c, iw), grow = Fl(cs.flexGrow, 0f), shrink = Fl(cs.flexShrink, 1f) };
                var align = cs.alignSelf.keyword == StyleKeyword.Undefined ? cs.alignSelf.value : alignItems;
                float mainM = row ? it.m.l + it.m.r : it.m.t + it.m.b, crossM = row ? it.m.t + it.m.b : it.m.l + it.m.r;
                float crossFixed = Len(row ? cs.height : cs.width, innerCross);
                it.crossAuto = float.IsNaN(crossFixed);
                // Stretch applies only when the container does not wrap; Unity's Yoga layout also
                // stretches items in wrapped lines to the cross size of their line, which this
                // stub does not.
                if (it.crossAuto && align == Align.Stretch && !wrap) crossFixed = innerCross - crossM;
                float basis = Len(cs.flexBasis, innerMain);
                var sz = row ? Measure(c, float.NaN, crossFixed, iw, ih) : Measure(c, crossFixed, float.NaN, iw, ih);
                it.main = float.IsNaN(basis) ? (row ? sz.x : sz.y) : basis;
                it.cross = row ? sz.y : sz.x;
                if (wrap && lines[lines.Count - 1].Count > 0 && used + it.main + mainM > innerMain + 0.01f) { lines.Add(new List<Item>()); used = 0f; }
                lines[lines.Count - 1].Add(it);
                used += it.main + mainM;
            }

            float crossPos = 0f;
            foreach (var line in lines)
            {
                float total = 0f, growSum = 0f, shrinkSum = 0f, lineCross = 0f;
                foreach (var it in line)
                {
                    total += it.main + (row ? it.m.l + it.m.r : it.m.t + it.m.b);
                    growSum += it.grow; shrinkSum += it.shrink * it.main;
                }
                float free = float.IsNaN(innerMain) ? 0f : innerMain - total;
                foreach (var it in line)
                {
                    var cs = it.c.inline;
                    // Free space is shared out in one pass, with shrink weighted by each item's
                    // base size: with 30 spare and grow values of 1 and 2, the items gain 10 and
                    // 20. When a min or max clamp then bites, the space it frees or lacks is not
                    // handed to the siblings, as Yoga's layout does.
                    if (free > 0f && growSum > 0f) it.main += free * it.grow / growSum;
                    else if (free < 0f && shrinkSum > 0f) it.main = MathF.Max(0f, it.main + free * it.shrink * it.main / shrinkSum);
                    it.main = row ? Clamp(it.main, cs.minWidth, cs.maxWidth, iw) : Clamp(it.main, cs.minHeight, cs.maxHeight, ih);
                    if (it.crossAuto)
                    {
                        var sz = row ? Measure(it.c, it.main, float.NaN, iw, ih) : Measure(it.c, float.NaN, it.main, iw, ih);
                        var align = cs.alignSelf.keyword == StyleKeyword.Undefined ? cs.alignSelf.value : alignItems;
                        float crossM = row ? it.m.t + it.m.b : it.m.l + it.m.r;
                        it.cross = align == Align.Stretch && !wrap ? innerCross - crossM : (row ? sz.y : sz.x);
                        it.cross = row ? Clamp(it.cross, cs.minHeight, cs.maxHeight, ih) : Clamp(it.cross, cs.minWidth, cs.maxWidth, iw);
                    }
                    lineCross = MathF.Max(lineCross, it.cross + (row ? it.m.t + it.m.b : it.m.l + it.m.r));
                }
                if (!wrap) lineCross = innerCross;
                float sum = 0f;
                foreach (var it in line) sum += it.main + (row ? it.m.l + it.m.r : it.m.t + it.m.b);
                float rest = float.IsNaN(innerMain) ? 0f : MathF.Max(0f, innerMain - sum), pos = 0f, gap = 0f;
                if (justify == Justify.Center) pos = rest / 2f;
                else if (justify == Justify.FlexEnd) pos = rest;
                else if (justify == Justify.SpaceBetween && line.Count > 1) gap = rest / (line.Count - 1);
                else if (justify == Justify.SpaceAround && line.Count > 0) { gap = rest / line.Count; pos = gap / 2f; }
                foreach (var it in line)
                {
                    var cs = it.c.inline;
                    var align = cs.alignSelf.keyword == StyleKeyword.Undefined ? cs.alignSelf.value : alignItems;
                    float mStart = row ? it.m.l : it.m.t, mEnd = row ? it.m.r : it.m.b, cStart = row ? it.m.t : it.m.l, cEnd = row ? it.m.b : it.m.r;
                    float lc = float.IsNaN(lineCross) ? it.cross + cStart + cEnd : lineCross;
                    float off = align == Align.Center ? (lc - it.cross - cStart - cEnd) / 2f : align == Align.FlexEnd ? lc - it.cross - cEnd - cStart : 0f;
                    float mainAt = pos + mStart, crossAt = crossPos + cStart + off;
                    if (dir == FlexDirection.RowReverse) mainAt = iw - mainAt - it.main;
                    it.c.layoutRect = row
                        ? new Rect(pad.l + mainAt, pad.t + crossAt, it.main, it.cross)
                        : new Rect(pad.l + crossAt, pad.t + mainAt, it.cross, it.main);
                    pos += mStart + it.main + mEnd + gap;
                }
                crossPos += lineCross;
            }

            float bl = Fl(s.borderLeftWidth, 0f), bt = Fl(s.borderTopWidth, 0f), br = Fl(s.borderRightWidth, 0f), bb = Fl(s.borderBottomWidth, 0f);
            float pw = r.width - bl - br, ph = r.height - bt - bb;
            foreach (var c in e.children)
            {
                if (c.resolvedStyle.display == DisplayStyle.None || c.resolvedStyle.position != Position.Absolute) continue;
                var cs = c.inline;
                var m = Margins(c, pw);
                float left = Len(cs.left, pw), right = Len(cs.right, pw), top = Len(cs.top, ph), bottom = Len(cs.bottom, ph);
                float w = Len(cs.width, pw), h = Len(cs.height, ph);
                if (float.IsNaN(w) && !float.IsNaN(left) && !float.IsNaN(right)) w = pw - left - right - m.l - m.r;
                if (float.IsNaN(h) && !float.IsNaN(top) && !float.IsNaN(bottom)) h = ph - top - bottom - m.t - m.b;
                var sz = Measure(c, w, h, pw, ph);
                float x = !float.IsNaN(left) ? bl + left + m.l : !float.IsNaN(right) ? r.width - br - right - m.r - sz.x : pad.l + m.l;
                float y = !float.IsNaN(top) ? bt + top + m.t : !float.IsNaN(bottom) ? r.height - bb - bottom - m.b - sz.y : pad.t + m.t;
                c.layoutRect = new Rect(x, y, sz.x, sz.y);
            }

            foreach (var c in e.children)
                if (c.resolvedStyle.display != DisplayStyle.None) Arrange(c);
        }
    }
}
