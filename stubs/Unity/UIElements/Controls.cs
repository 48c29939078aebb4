// Stand-in for UI Toolkit's controls: TextElement, Label, Image, BaseField, TextInputBaseField, TextField, ScrollView and Scroller.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Imitates a few UI Toolkit controls without text rendering. Text elements estimate their size
    /// from character counts. BaseField stores a value and, once attached to a panel, sends a
    /// ChangeEvent through EventDispatch when the value changes. TextField clips its value to
    /// maxLength and mirrors it into an inner TextElement. ScrollView nests its content in a
    /// viewport and shifts it by the two scrollers' values, clamped to how far the content
    /// overflows.
    /// </summary>
    public enum ScrollViewMode { Vertical, Horizontal }
    public enum ScrollerVisibility { Auto, Hidden }

    public class TextElement : VisualElement
    {
        string textField = "";

        public virtual string text
        {
            get => textField;
            set { if (textField == (value ?? "")) return; textField = value ?? ""; FlexLayout.Version++; MarkDirtyRepaint(); }
        }

        public Action<GlyphsEnumerable> PostProcessTextVertices { get; set; }

        public void MarkDirtyText() => MarkDirtyRepaint();

        public Vector2 MeasureTextSize(string textToMeasure, float width, MeasureMode widthMode, float height, MeasureMode heightMode)
        {
            // Only an Exactly width wraps here, and AtMost or Undefined widths measure each line
            // unwrapped, whereas Unity wraps text to an AtMost width too.
            var size = EstimateSize(textToMeasure, width, widthMode == MeasureMode.Exactly, widthMode == MeasureMode.Exactly);
            if (heightMode == MeasureMode.Exactly) size.y = height;
            return size;
        }

        static readonly Regex Tags = new Regex("<[^>]*>");

        // Monospaced estimate: each character is 0.55 em wide and each line 1.2 em tall; text wraps when a width is given.
        internal Vector2 EstimateSize(string s, float width, bool bounded, bool exact)
        {
            s = s ?? "";
            if (s.IndexOf('<') >= 0) s = Tags.Replace(s, "");
            float fontSize = resolvedStyle.fontSize, charW = fontSize * 0.55f, lineH = fontSize * 1.2f;
            bool wrap = resolvedStyle.whiteSpace == WhiteSpace.Normal && bounded && !float.IsNaN(width) && width > 0f;
            float maxW = 0f; int lines = 0;
            foreach (var line in s.Split('\n'))
            {
                float w = line.Length * charW;
                int n = wrap && w > width ? (int)MathF.Ceiling(w / width) : 1;
                lines += n;
                maxW = MathF.Max(maxW, n > 1 ? width : w);
            }
            if (exact) maxW = width;
            return new Vector2(maxW, MathF.Max(1, lines) * lineH);
        }

        public struct Glyph
        {
            public Vertex[] vertices;
        }

        // The glyphs of the laid-out text; nothing is rasterised here, so there are none.
        public struct GlyphsEnumerable : IEnumerable<Glyph>
        {
            public IEnumerator<Glyph> GetEnumerator() { yield break; }
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        }
    }

    public class Label : TextElement
    {
        public Label() { }
        public Label(string text) { this.text = text; }
    }

    public class Image : VisualElement
    {
        public Texture image { get; set; }
        public Sprite sprite { get; set; }
        public VectorImage vectorImage { get; set; }
        public Rect sourceRect { get; set; }
        public ScaleMode scaleMode { get; set; } = ScaleMode.ScaleToFit;
    }

    public abstract class BaseField<TValueType> : VisualElement, INotifyValueChanged<TValueType>
    {
        TValueType valueField;
        /// <summary>
        /// Only stores the string; unlike Unity's BaseField, setting label adds no Label element to
        /// the field.
        /// </summary>
        public string label { get; set; }

        public virtual TValueType value
        {
            get => valueField;
            set
            {
                if (EqualityComparer<TValueType>.Default.Equals(valueField, value)) return;
                SetValueWithoutNotify(value);
                if (panel != null) EventDispatch.Send(this, new ChangeEvent<TValueType> { newValue = valueField });
            }
        }

        public virtual void SetValueWithoutNotify(TValueType newValue) => valueField = newValue;
    }

    public interface ITextEdition
    {
        string placeholder { get; set; }
        bool hidePlaceholderOnFocus { get; set; }
    }

    public interface ITextSelection
    {
        Color selectionColor { get; set; }
        Color cursorColor { get; set; }
    }

    public abstract class TextInputBaseField<TValueType> : BaseField<TValueType>, ITextEdition, ITextSelection
    {
        internal readonly VisualElement input = new VisualElement();
        internal readonly TextElement textView = new TextElement { pickingMode = PickingMode.Ignore };

        protected TextInputBaseField()
        {
            focusable = true;
            input.AddToClassList(TextField.inputUssClassName);
            input.pickingMode = PickingMode.Ignore;
            hierarchy.Add(input);
            input.hierarchy.Add(textView);
        }

        public int maxLength { get; set; } = -1;
        public bool multiline { get; set; }
        public TouchScreenKeyboardType keyboardType { get; set; }
        public ITextEdition textEdition => this;
        public ITextSelection textSelection => this;
        string ITextEdition.placeholder { get; set; }
        bool ITextEdition.hidePlaceholderOnFocus { get; set; }
        Color ITextSelection.selectionColor { get; set; }
        Color ITextSelection.cursorColor { get; set; }
        /// <summary>
        /// When the value is empty the inner view holds the placeholder, so text returns the
        /// placeholder here, whereas Unity's text gives the field's own text.
        /// </summary>
        public string text => textView.text;
    }

    public class TextField : TextInputBaseField<string>
    {
        public static readonly string inputUssClassName = "unity-text-field__input";

        public TextField() { SetValueWithoutNotify(""); }

        public override string value
        {
            get => base.value;
            set => base.value = Clip(value);
        }

        string Clip(string v)
        {
            v = v ?? "";
            return maxLength >= 0 && v.Length > maxLength ? v.Substring(0, maxLength) : v;
        }

        public override void SetValueWithoutNotify(string newValue)
        {
            base.SetValueWithoutNotify(Clip(newValue));
            string v = base.value;
            textView.text = v.Length == 0 ? ((ITextEdition)this).placeholder ?? "" : v;
        }
    }

    public class Scroller : VisualElement
    {
        float valueField;
        public float highValue { get; set; }
        public event Action<float> valueChanged;

        public float value
        {
            get => valueField;
            set
            {
                float v = Math.Clamp(value, 0f, MathF.Max(0f, highValue));
                if (v == valueField) return;
                valueField = v;
                valueChanged?.Invoke(v);
            }
        }
    }

    public class ScrollView : VisualElement
    {
        public enum TouchScrollBehavior { Unrestricted, Elastic, Clamped }
        public static readonly string viewportUssClassName = "unity-scroll-view__content-viewport";

        readonly VisualElement content = new VisualElement { name = "unity-content-container" };
        ScrollViewMode modeField;

        public ScrollView() : this(ScrollViewMode.Vertical) { }

        public ScrollView(ScrollViewMode scrollViewMode)
        {
            contentViewport = new VisualElement { name = "unity-content-viewport" };
            contentViewport.AddToClassList(viewportUssClassName);
            contentViewport.style.flexGrow = 1f;
            contentViewport.style.overflow = Overflow.Hidden;
            hierarchy.Add(contentViewport);
            contentViewport.hierarchy.Add(content);
            hierarchy.Add(verticalScroller);
            hierarchy.Add(horizontalScroller);
            foreach (var s in new[] { verticalScroller, horizontalScroller })
            {
                s.style.position = Position.Absolute;
                // Both scrollers stay hidden whatever the visibility settings, whereas Unity shows
                // a scroller in Auto mode once the content overflows.
                s.style.display = DisplayStyle.None;
            }
            verticalScroller.valueChanged += v => Apply();
            horizontalScroller.valueChanged += v => Apply();
            content.RegisterCallback<GeometryChangedEvent>(_ => Limits());
            contentViewport.RegisterCallback<GeometryChangedEvent>(_ => Limits());
            mode = scrollViewMode;
            RegisterCallback<WheelEvent>(e => { scrollOffset += (Vector2)e.delta * mouseWheelScrollSize; e.StopPropagation(); });
        }

        public override VisualElement contentContainer => content;
        public VisualElement contentViewport { get; }
        public Scroller verticalScroller { get; } = new Scroller();
        public Scroller horizontalScroller { get; } = new Scroller();
        public ScrollerVisibility verticalScrollerVisibility { get; set; }
        public ScrollerVisibility horizontalScrollerVisibility { get; set; }
        public TouchScrollBehavior touchScrollBehavior { get; set; } = TouchScrollBehavior.Clamped;
        public float mouseWheelScrollSize { get; set; } = 18f;

        public ScrollViewMode mode
        {
            get => modeField;
            set
            {
                modeField = value;
                // The content sizes to what it holds along the scrolling axis and fills the viewport across it.
                content.style.position = Position.Absolute;
                content.style.left = 0f; content.style.top = 0f;
                if (value == ScrollViewMode.Vertical) { content.style.right = 0f; content.style.bottom = StyleKeyword.Null; content.style.flexDirection = FlexDirection.Column; }
                else { content.style.bottom = 0f; content.style.right = StyleKeyword.Null; content.style.flexDirection = FlexDirection.Row; }
            }
        }

        public Vector2 scrollOffset
        {
            get => new Vector2(horizontalScroller.value, verticalScroller.value);
            set
            {
                Limits();
                horizontalScroller.value = value.x;
                verticalScroller.value = value.y;
                Apply();
            }
        }

        public void ScrollTo(VisualElement child)
        {
            if (child == null || !content.Contains(child)) return;
            Limits();
            var at = child.ChangeCoordinatesTo(content, Vector2.zero);
            float viewH = contentViewport.layout.height, viewW = contentViewport.layout.width;
            var o = scrollOffset;
            if (at.y < o.y) o.y = at.y; else if (at.y + child.layout.height > o.y + viewH) o.y = at.y + child.layout.height - viewH;
            if (at.x < o.x) o.x = at.x; else if (at.x + child.layout.width > o.x + viewW) o.x = at.x + child.layout.width - viewW;
            scrollOffset = o;
        }

        void Limits()
        {
            float ch = content.layout.height, vh = contentViewport.layout.height, cw = content.layout.width, vw = contentViewport.layout.width;
            verticalScroller.highValue = float.IsNaN(ch) || float.IsNaN(vh) ? 0f : MathF.Max(0f, ch - vh);
            horizontalScroller.highValue = float.IsNaN(cw) || float.IsNaN(vw) ? 0f : MathF.Max(0f, cw - vw);
            verticalScroller.value = verticalScroller.value;
            horizontalScroller.value = horizontalScroller.value;
        }

        void Apply() => content.transformPosition = new Vector2(-horizontalScroller.value, -verticalScroller.value);
    }
}
