// Stand-in for UI Toolkit's style system: IStyle, IResolvedStyle, the Style* value types and the style enums.
using System;
using UnityEngine;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Unity's StyleKeyword also has Initial, which is missing here.
    /// </summary>
    public enum StyleKeyword { Undefined, Null, Auto, None }
    public enum LengthUnit { Pixel, Percent }
    /// <summary>
    /// Unity's AngleUnit also has Gradian, Radian and Turn; here every angle is held as degrees.
    /// </summary>
    public enum AngleUnit { Degree }
    /// <summary>
    /// Unity's Align starts with Auto, so default(Align) there is Auto; here it is FlexStart.
    /// </summary>
    public enum Align { FlexStart, Center, FlexEnd, Stretch }
    public enum Justify { FlexStart, Center, FlexEnd, SpaceBetween, SpaceAround }
    /// <summary>
    /// Unity's FlexDirection also has ColumnReverse, which is missing here.
    /// </summary>
    public enum FlexDirection { Column, Row, RowReverse }
    /// <summary>
    /// Unity's Wrap also has WrapReverse, which is missing here.
    /// </summary>
    public enum Wrap { NoWrap, Wrap }
    public enum Position { Relative, Absolute }
    public enum Overflow { Visible, Hidden }
    public enum DisplayStyle { Flex, None }
    public enum Visibility { Visible, Hidden }
    public enum WhiteSpace { Normal, NoWrap }
    public enum TextOverflow { Clip, Ellipsis }
    public enum TextGeneratorType { Standard, Advanced }
    public enum TextAutoSizeMode { None, BestFit }
    public enum BackgroundSizeType { Length, Cover, Contain }
    public enum BackgroundPositionKeyword { Center, Top, Bottom, Left, Right }
    public enum Repeat { NoRepeat, Repeat }

    public struct Length : IEquatable<Length>
    {
        public float value;
        public LengthUnit unit;
        public Length(float value) : this(value, LengthUnit.Pixel) { }
        public Length(float value, LengthUnit unit) { this.value = value; this.unit = unit; }
        public static Length Percent(float value) => new Length(value, LengthUnit.Percent);
        public static implicit operator Length(float value) => new Length(value);
        public static bool operator ==(Length a, Length b) => a.Equals(b);
        public static bool operator !=(Length a, Length b) => !a.Equals(b);
        public bool Equals(Length o) => value == o.value && unit == o.unit;
        public override bool Equals(object o) => o is Length l && Equals(l);
        public override int GetHashCode() => HashCode.Combine(value, unit);
        public override string ToString() => unit == LengthUnit.Percent ? value + "%" : value + "px";
        internal float Resolve(float basis) => unit == LengthUnit.Percent ? basis * value / 100f : value;
    }

    public struct Angle
    {
        float degrees;
        public Angle(float value) { degrees = value; }
        /// <summary>
        /// The unit argument is not read; it can only be Degree in this stub.
        /// </summary>
        public Angle(float value, AngleUnit unit) { degrees = value; }
        public static Angle Degrees(float value) => new Angle(value);
        public float value => degrees;
        public AngleUnit unit => AngleUnit.Degree;
        public float ToDegrees() => degrees;
        public static implicit operator Angle(float value) => new Angle(value);
    }

    public struct Translate
    {
        public Length x, y;
        public float z;
        public Translate(Length x, Length y) { this.x = x; this.y = y; z = 0f; }
        public Translate(Length x, Length y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    public struct Rotate
    {
        public Angle angle;
        public Vector3 axis;
        public Rotate(Angle angle) { this.angle = angle; axis = new Vector3(0f, 0f, 1f); }
    }

    public struct Scale
    {
        public Vector3 value;
        public Scale(Vector2 scale) { value = new Vector3(scale.x, scale.y, 1f); }
        public Scale(Vector3 scale) { value = scale; }
        public static Scale None() => new Scale(Vector3.one);
    }

    public struct TransformOrigin
    {
        public Length x, y;
        public float z;
        public TransformOrigin(Length x, Length y) { this.x = x; this.y = y; z = 0f; }
        public TransformOrigin(Length x, Length y, float z) { this.x = x; this.y = y; this.z = z; }
        public static TransformOrigin Initial() => new TransformOrigin(Length.Percent(50), Length.Percent(50));
    }

    public struct TextShadow
    {
        public Vector2 offset;
        public float blurRadius;
        public Color color;
    }

    public struct Background
    {
        public Texture2D texture;
        public Sprite sprite;
        public RenderTexture renderTexture;
        public VectorImage vectorImage;
    }

    public sealed class VectorImage : Object { }

    public struct BackgroundSize
    {
        public BackgroundSizeType sizeType;
        public Length x, y;
        public BackgroundSize(Length x, Length y) { sizeType = BackgroundSizeType.Length; this.x = x; this.y = y; }
        public BackgroundSize(BackgroundSizeType type) { sizeType = type; x = default; y = default; }
    }

    public struct BackgroundPosition
    {
        public BackgroundPositionKeyword keyword;
        public Length offset;
        public BackgroundPosition(BackgroundPositionKeyword keyword) { this.keyword = keyword; offset = default; }
        public BackgroundPosition(BackgroundPositionKeyword keyword, Length offset) { this.keyword = keyword; this.offset = offset; }
    }

    public struct BackgroundRepeat
    {
        public Repeat x, y;
        public BackgroundRepeat(Repeat x, Repeat y) { this.x = x; this.y = y; }
    }

    public struct FontDefinition
    {
        public Font font;
        public static FontDefinition FromFont(Font f) => new FontDefinition { font = f };
    }

    public struct TextAutoSize
    {
        public TextAutoSizeMode mode;
        public Length minSize, maxSize;
        public TextAutoSize(TextAutoSizeMode mode, Length minSize, Length maxSize) { this.mode = mode; this.minSize = minSize; this.maxSize = maxSize; }
    }

    // The Style* wrappers: a value, or a keyword when none was given.
    public struct StyleLength
    {
        public Length value; public StyleKeyword keyword;
        public StyleLength(float v) : this(new Length(v)) { }
        public StyleLength(Length v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleLength(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleLength(float v) => new StyleLength(v);
        public static implicit operator StyleLength(Length v) => new StyleLength(v);
        public static implicit operator StyleLength(StyleKeyword k) => new StyleLength(k);
    }

    public struct StyleFloat
    {
        public float value; public StyleKeyword keyword;
        public StyleFloat(float v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleFloat(StyleKeyword k) { value = 0f; keyword = k; }
        public static implicit operator StyleFloat(float v) => new StyleFloat(v);
        public static implicit operator StyleFloat(StyleKeyword k) => new StyleFloat(k);
    }

    public struct StyleInt
    {
        public int value; public StyleKeyword keyword;
        public StyleInt(int v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleInt(StyleKeyword k) { value = 0; keyword = k; }
        public static implicit operator StyleInt(int v) => new StyleInt(v);
        public static implicit operator StyleInt(StyleKeyword k) => new StyleInt(k);
    }

    public struct StyleColor
    {
        public Color value; public StyleKeyword keyword;
        public StyleColor(Color v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleColor(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleColor(Color v) => new StyleColor(v);
        public static implicit operator StyleColor(StyleKeyword k) => new StyleColor(k);
    }

    public struct StyleEnum<T> where T : struct, IConvertible
    {
        public T value; public StyleKeyword keyword;
        public StyleEnum(T v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleEnum(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T>(v);
        public static implicit operator StyleEnum<T>(StyleKeyword k) => new StyleEnum<T>(k);
        public static bool operator ==(StyleEnum<T> a, StyleEnum<T> b) => a.keyword == b.keyword && a.value.Equals(b.value);
        public static bool operator !=(StyleEnum<T> a, StyleEnum<T> b) => !(a == b);
        public override bool Equals(object o) => o is StyleEnum<T> s && this == s;
        public override int GetHashCode() => HashCode.Combine(keyword, value);
    }

    public struct StyleBackground
    {
        public Background value; public StyleKeyword keyword;
        public StyleBackground(Background v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleBackground(Texture2D v) : this(new Background { texture = v }) { }
        public StyleBackground(Sprite v) : this(new Background { sprite = v }) { }
        public StyleBackground(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleBackground(Background v) => new StyleBackground(v);
        public static implicit operator StyleBackground(Texture2D v) => new StyleBackground(v);
        public static implicit operator StyleBackground(StyleKeyword k) => new StyleBackground(k);
    }

    public struct StyleBackgroundSize
    {
        public BackgroundSize value; public StyleKeyword keyword;
        public StyleBackgroundSize(BackgroundSize v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleBackgroundSize(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleBackgroundSize(BackgroundSize v) => new StyleBackgroundSize(v);
        public static implicit operator StyleBackgroundSize(StyleKeyword k) => new StyleBackgroundSize(k);
    }

    public struct StyleBackgroundPosition
    {
        public BackgroundPosition value; public StyleKeyword keyword;
        public StyleBackgroundPosition(BackgroundPosition v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleBackgroundPosition(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleBackgroundPosition(BackgroundPosition v) => new StyleBackgroundPosition(v);
        public static implicit operator StyleBackgroundPosition(StyleKeyword k) => new StyleBackgroundPosition(k);
    }

    public struct StyleBackgroundRepeat
    {
        public BackgroundRepeat value; public StyleKeyword keyword;
        public StyleBackgroundRepeat(BackgroundRepeat v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleBackgroundRepeat(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleBackgroundRepeat(BackgroundRepeat v) => new StyleBackgroundRepeat(v);
        public static implicit operator StyleBackgroundRepeat(StyleKeyword k) => new StyleBackgroundRepeat(k);
    }

    public struct StyleTransformOrigin
    {
        public TransformOrigin value; public StyleKeyword keyword;
        public StyleTransformOrigin(TransformOrigin v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleTransformOrigin(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleTransformOrigin(TransformOrigin v) => new StyleTransformOrigin(v);
        public static implicit operator StyleTransformOrigin(StyleKeyword k) => new StyleTransformOrigin(k);
    }

    public struct StyleTranslate
    {
        public Translate value; public StyleKeyword keyword;
        public StyleTranslate(Translate v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleTranslate(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleTranslate(Translate v) => new StyleTranslate(v);
        public static implicit operator StyleTranslate(StyleKeyword k) => new StyleTranslate(k);
    }

    public struct StyleRotate
    {
        public Rotate value; public StyleKeyword keyword;
        public StyleRotate(Rotate v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleRotate(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleRotate(Rotate v) => new StyleRotate(v);
        public static implicit operator StyleRotate(StyleKeyword k) => new StyleRotate(k);
    }

    public struct StyleScale
    {
        public Scale value; public StyleKeyword keyword;
        public StyleScale(Scale v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleScale(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleScale(Scale v) => new StyleScale(v);
        public static implicit operator StyleScale(StyleKeyword k) => new StyleScale(k);
    }

    public struct StyleTextShadow
    {
        public TextShadow value; public StyleKeyword keyword;
        public StyleTextShadow(TextShadow v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleTextShadow(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleTextShadow(TextShadow v) => new StyleTextShadow(v);
        public static implicit operator StyleTextShadow(StyleKeyword k) => new StyleTextShadow(k);
    }

    public struct StyleFontDefinition
    {
        public FontDefinition value; public StyleKeyword keyword;
        public StyleFontDefinition(FontDefinition v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleFontDefinition(Font f) : this(FontDefinition.FromFont(f)) { }
        public StyleFontDefinition(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleFontDefinition(FontDefinition v) => new StyleFontDefinition(v);
        public static implicit operator StyleFontDefinition(StyleKeyword k) => new StyleFontDefinition(k);
    }

    public struct StyleTextAutoSize
    {
        public TextAutoSize value; public StyleKeyword keyword;
        public StyleTextAutoSize(TextAutoSize v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleTextAutoSize(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleTextAutoSize(TextAutoSize v) => new StyleTextAutoSize(v);
        public static implicit operator StyleTextAutoSize(StyleKeyword k) => new StyleTextAutoSize(k);
    }

    public interface IStyle
    {
        StyleLength width { get; set; }
        StyleLength height { get; set; }
        StyleLength minWidth { get; set; }
        StyleLength minHeight { get; set; }
        StyleLength maxWidth { get; set; }
        StyleLength maxHeight { get; set; }
        StyleLength left { get; set; }
        StyleLength top { get; set; }
        StyleLength right { get; set; }
        StyleLength bottom { get; set; }
        StyleLength marginLeft { get; set; }
        StyleLength marginTop { get; set; }
        StyleLength marginRight { get; set; }
        StyleLength marginBottom { get; set; }
        StyleLength paddingLeft { get; set; }
        StyleLength paddingTop { get; set; }
        StyleLength paddingRight { get; set; }
        StyleLength paddingBottom { get; set; }
        StyleLength flexBasis { get; set; }
        StyleLength fontSize { get; set; }
        StyleLength letterSpacing { get; set; }
        StyleLength borderTopLeftRadius { get; set; }
        StyleLength borderTopRightRadius { get; set; }
        StyleLength borderBottomLeftRadius { get; set; }
        StyleLength borderBottomRightRadius { get; set; }
        StyleFloat flexGrow { get; set; }
        StyleFloat flexShrink { get; set; }
        StyleFloat opacity { get; set; }
        StyleFloat borderLeftWidth { get; set; }
        StyleFloat borderTopWidth { get; set; }
        StyleFloat borderRightWidth { get; set; }
        StyleFloat borderBottomWidth { get; set; }
        StyleFloat unityTextOutlineWidth { get; set; }
        StyleFloat unitySliceScale { get; set; }
        StyleInt unitySliceLeft { get; set; }
        StyleInt unitySliceTop { get; set; }
        StyleInt unitySliceRight { get; set; }
        StyleInt unitySliceBottom { get; set; }
        StyleColor color { get; set; }
        StyleColor backgroundColor { get; set; }
        StyleColor borderLeftColor { get; set; }
        StyleColor borderTopColor { get; set; }
        StyleColor borderRightColor { get; set; }
        StyleColor borderBottomColor { get; set; }
        StyleColor unityBackgroundImageTintColor { get; set; }
        StyleColor unityTextOutlineColor { get; set; }
        StyleEnum<Align> alignItems { get; set; }
        StyleEnum<Align> alignSelf { get; set; }
        StyleEnum<Justify> justifyContent { get; set; }
        StyleEnum<FlexDirection> flexDirection { get; set; }
        StyleEnum<Wrap> flexWrap { get; set; }
        StyleEnum<Position> position { get; set; }
        StyleEnum<Overflow> overflow { get; set; }
        StyleEnum<DisplayStyle> display { get; set; }
        StyleEnum<Visibility> visibility { get; set; }
        StyleEnum<WhiteSpace> whiteSpace { get; set; }
        StyleEnum<TextOverflow> textOverflow { get; set; }
        StyleEnum<TextAnchor> unityTextAlign { get; set; }
        StyleEnum<TextGeneratorType> unityTextGenerator { get; set; }
        StyleBackground backgroundImage { get; set; }
        StyleBackgroundSize backgroundSize { get; set; }
        StyleBackgroundRepeat backgroundRepeat { get; set; }
        StyleBackgroundPosition backgroundPositionX { get; set; }
        StyleBackgroundPosition backgroundPositionY { get; set; }
        StyleTransformOrigin transformOrigin { get; set; }
        StyleTranslate translate { get; set; }
        StyleRotate rotate { get; set; }
        StyleScale scale { get; set; }
        StyleTextShadow textShadow { get; set; }
        StyleFontDefinition unityFontDefinition { get; set; }
        StyleTextAutoSize unityTextAutoSize { get; set; }
    }

    public interface IResolvedStyle
    {
        float width { get; }
        float height { get; }
        float left { get; }
        float top { get; }
        float marginTop { get; }
        float marginBottom { get; }
        float fontSize { get; }
        float opacity { get; }
        float borderLeftWidth { get; }
        float borderTopWidth { get; }
        float borderRightWidth { get; }
        float borderBottomWidth { get; }
        float borderTopLeftRadius { get; }
        float borderTopRightRadius { get; }
        float borderBottomLeftRadius { get; }
        float borderBottomRightRadius { get; }
        Color backgroundColor { get; }
        Color color { get; }
        Color unityBackgroundImageTintColor { get; }
        Visibility visibility { get; }
        Color borderLeftColor { get; }
        Color borderTopColor { get; }
        Background backgroundImage { get; }
        DisplayStyle display { get; }
        Position position { get; }
        WhiteSpace whiteSpace { get; }
        TextAnchor unityTextAlign { get; }
        Scale scale { get; }
        Vector3 translate { get; }
    }

    // What an element's style holds: each property keeps what was set, undefined until then.
    internal sealed class InlineStyle : IStyle
    {
        internal readonly VisualElement owner;
        internal InlineStyle(VisualElement owner) { this.owner = owner; }
        static bool Same<T>(T a, T b) => System.Collections.Generic.EqualityComparer<T>.Default.Equals(a, b);
        StyleLength _width = StyleKeyword.Null;
        public StyleLength width { get => _width; set { if (!Same(_width, value)) FlexLayout.Version++; _width = value; } }
        StyleLength _height = StyleKeyword.Null;
        public StyleLength height { get => _height; set { if (!Same(_height, value)) FlexLayout.Version++; _height = value; } }
        StyleLength _left = StyleKeyword.Null;
        public StyleLength left { get => _left; set { if (!Same(_left, value)) FlexLayout.Version++; _left = value; } }
        StyleLength _top = StyleKeyword.Null;
        public StyleLength top { get => _top; set { if (!Same(_top, value)) FlexLayout.Version++; _top = value; } }
        StyleLength _right = StyleKeyword.Null;
        public StyleLength right { get => _right; set { if (!Same(_right, value)) FlexLayout.Version++; _right = value; } }
        StyleLength _bottom = StyleKeyword.Null;
        public StyleLength bottom { get => _bottom; set { if (!Same(_bottom, value)) FlexLayout.Version++; _bottom = value; } }
        StyleEnum<DisplayStyle> _display = StyleKeyword.Null;
        public StyleEnum<DisplayStyle> display { get => _display; set { if (!Same(_display, value)) FlexLayout.Version++; _display = value; } }
        StyleEnum<Position> _position = StyleKeyword.Null;
        public StyleEnum<Position> position { get => _position; set { if (!Same(_position, value)) FlexLayout.Version++; _position = value; } }
        StyleLength _minWidth = StyleKeyword.Null;
        public StyleLength minWidth { get => _minWidth; set { if (!Same(_minWidth, value)) FlexLayout.Version++; _minWidth = value; } }
        StyleLength _minHeight = StyleKeyword.Null;
        public StyleLength minHeight { get => _minHeight; set { if (!Same(_minHeight, value)) FlexLayout.Version++; _minHeight = value; } }
        StyleLength _maxWidth = StyleKeyword.Null;
        public StyleLength maxWidth { get => _maxWidth; set { if (!Same(_maxWidth, value)) FlexLayout.Version++; _maxWidth = value; } }
        StyleLength _maxHeight = StyleKeyword.Null;
        public StyleLength maxHeight { get => _maxHeight; set { if (!Same(_maxHeight, value)) FlexLayout.Version++; _maxHeight = value; } }
        StyleLength _marginLeft = StyleKeyword.Null;
        public StyleLength marginLeft { get => _marginLeft; set { if (!Same(_marginLeft, value)) FlexLayout.Version++; _marginLeft = value; } }
        StyleLength _marginTop = StyleKeyword.Null;
        public StyleLength marginTop { get => _marginTop; set { if (!Same(_marginTop, value)) FlexLayout.Version++; _marginTop = value; } }
        StyleLength _marginRight = StyleKeyword.Null;
        public StyleLength marginRight { get => _marginRight; set { if (!Same(_marginRight, value)) FlexLayout.Version++; _marginRight = value; } }
        StyleLength _marginBottom = StyleKeyword.Null;
        public StyleLength marginBottom { get => _marginBottom; set { if (!Same(_marginBottom, value)) FlexLayout.Version++; _marginBottom = value; } }
        StyleLength _paddingLeft = StyleKeyword.Null;
        public StyleLength paddingLeft { get => _paddingLeft; set { if (!Same(_paddingLeft, value)) FlexLayout.Version++; _paddingLeft = value; } }
        StyleLength _paddingTop = StyleKeyword.Null;
        public StyleLength paddingTop { get => _paddingTop; set { if (!Same(_paddingTop, value)) FlexLayout.Version++; _paddingTop = value; } }
        StyleLength _paddingRight = StyleKeyword.Null;
        public StyleLength paddingRight { get => _paddingRight; set { if (!Same(_paddingRight, value)) FlexLayout.Version++; _paddingRight = value; } }
        StyleLength _paddingBottom = StyleKeyword.Null;
        public StyleLength paddingBottom { get => _paddingBottom; set { if (!Same(_paddingBottom, value)) FlexLayout.Version++; _paddingBottom = value; } }
        StyleLength _flexBasis = StyleKeyword.Null;
        public StyleLength flexBasis { get => _flexBasis; set { if (!Same(_flexBasis, value)) FlexLayout.Version++; _flexBasis = value; } }
        StyleLength _fontSize = StyleKeyword.Null;
        public StyleLength fontSize { get => _fontSize; set { if (!Same(_fontSize, value)) FlexLayout.Version++; _fontSize = value; } }
        StyleLength _letterSpacing = StyleKeyword.Null;
        public StyleLength letterSpacing { get => _letterSpacing; set { if (!Same(_letterSpacing, value)) FlexLayout.Version++; _letterSpacing = value; } }
        public StyleLength borderTopLeftRadius { get; set; } = StyleKeyword.Null;
        public StyleLength borderTopRightRadius { get; set; } = StyleKeyword.Null;
        public StyleLength borderBottomLeftRadius { get; set; } = StyleKeyword.Null;
        public StyleLength borderBottomRightRadius { get; set; } = StyleKeyword.Null;
        StyleFloat _flexGrow = StyleKeyword.Null;
        public StyleFloat flexGrow { get => _flexGrow; set { if (!Same(_flexGrow, value)) FlexLayout.Version++; _flexGrow = value; } }
        StyleFloat _flexShrink = StyleKeyword.Null;
        public StyleFloat flexShrink { get => _flexShrink; set { if (!Same(_flexShrink, value)) FlexLayout.Version++; _flexShrink = value; } }
        public StyleFloat opacity { get; set; } = StyleKeyword.Null;
        StyleFloat _borderLeftWidth = StyleKeyword.Null;
        public StyleFloat borderLeftWidth { get => _borderLeftWidth; set { if (!Same(_borderLeftWidth, value)) FlexLayout.Version++; _borderLeftWidth = value; } }
        StyleFloat _borderTopWidth = StyleKeyword.Null;
        public StyleFloat borderTopWidth { get => _borderTopWidth; set { if (!Same(_borderTopWidth, value)) FlexLayout.Version++; _borderTopWidth = value; } }
        StyleFloat _borderRightWidth = StyleKeyword.Null;
        public StyleFloat borderRightWidth { get => _borderRightWidth; set { if (!Same(_borderRightWidth, value)) FlexLayout.Version++; _borderRightWidth = value; } }
        StyleFloat _borderBottomWidth = StyleKeyword.Null;
        public StyleFloat borderBottomWidth { get => _borderBottomWidth; set { if (!Same(_borderBottomWidth, value)) FlexLayout.Version++; _borderBottomWidth = value; } }
        public StyleFloat unityTextOutlineWidth { get; set; } = StyleKeyword.Null;
        public StyleFloat unitySliceScale { get; set; } = StyleKeyword.Null;
        public StyleInt unitySliceLeft { get; set; } = StyleKeyword.Null;
        public StyleInt unitySliceTop { get; set; } = StyleKeyword.Null;
        public StyleInt unitySliceRight { get; set; } = StyleKeyword.Null;
        public StyleInt unitySliceBottom { get; set; } = StyleKeyword.Null;
        public StyleColor color { get; set; } = StyleKeyword.Null;
        public StyleColor backgroundColor { get; set; } = StyleKeyword.Null;
        public StyleColor borderLeftColor { get; set; } = StyleKeyword.Null;
        public StyleColor borderTopColor { get; set; } = StyleKeyword.Null;
        public StyleColor borderRightColor { get; set; } = StyleKeyword.Null;
        public StyleColor borderBottomColor { get; set; } = StyleKeyword.Null;
        public StyleColor unityBackgroundImageTintColor { get; set; } = StyleKeyword.Null;
        public StyleColor unityTextOutlineColor { get; set; } = StyleKeyword.Null;
        StyleEnum<Align> _alignItems = StyleKeyword.Null;
        public StyleEnum<Align> alignItems { get => _alignItems; set { if (!Same(_alignItems, value)) FlexLayout.Version++; _alignItems = value; } }
        StyleEnum<Align> _alignSelf = StyleKeyword.Null;
        public StyleEnum<Align> alignSelf { get => _alignSelf; set { if (!Same(_alignSelf, value)) FlexLayout.Version++; _alignSelf = value; } }
        StyleEnum<Justify> _justifyContent = StyleKeyword.Null;
        public StyleEnum<Justify> justifyContent { get => _justifyContent; set { if (!Same(_justifyContent, value)) FlexLayout.Version++; _justifyContent = value; } }
        StyleEnum<FlexDirection> _flexDirection = StyleKeyword.Null;
        public StyleEnum<FlexDirection> flexDirection { get => _flexDirection; set { if (!Same(_flexDirection, value)) FlexLayout.Version++; _flexDirection = value; } }
        StyleEnum<Wrap> _flexWrap = StyleKeyword.Null;
        public StyleEnum<Wrap> flexWrap { get => _flexWrap; set { if (!Same(_flexWrap, value)) FlexLayout.Version++; _flexWrap = value; } }
        public StyleEnum<Overflow> overflow { get; set; } = StyleKeyword.Null;
        public StyleEnum<Visibility> visibility { get; set; } = StyleKeyword.Null;
        StyleEnum<WhiteSpace> _whiteSpace = StyleKeyword.Null;
        public StyleEnum<WhiteSpace> whiteSpace { get => _whiteSpace; set { if (!Same(_whiteSpace, value)) FlexLayout.Version++; _whiteSpace = value; } }
        public StyleEnum<TextOverflow> textOverflow { get; set; } = StyleKeyword.Null;
        public StyleEnum<TextAnchor> unityTextAlign { get; set; } = StyleKeyword.Null;
        public StyleEnum<TextGeneratorType> unityTextGenerator { get; set; } = StyleKeyword.Null;
        public StyleBackground backgroundImage { get; set; } = StyleKeyword.Null;
        public StyleBackgroundSize backgroundSize { get; set; } = StyleKeyword.Null;
        public StyleBackgroundRepeat backgroundRepeat { get; set; } = StyleKeyword.Null;
        public StyleBackgroundPosition backgroundPositionX { get; set; } = StyleKeyword.Null;
        public StyleBackgroundPosition backgroundPositionY { get; set; } = StyleKeyword.Null;
        public StyleTransformOrigin transformOrigin { get; set; } = StyleKeyword.Null;
        public StyleTranslate translate { get; set; } = StyleKeyword.Null;
        public StyleRotate rotate { get; set; } = StyleKeyword.Null;
        public StyleScale scale { get; set; } = StyleKeyword.Null;
        public StyleTextShadow textShadow { get; set; } = StyleKeyword.Null;
        StyleFontDefinition _unityFontDefinition = StyleKeyword.Null;
        public StyleFontDefinition unityFontDefinition { get => _unityFontDefinition; set { if (!Same(_unityFontDefinition, value)) FlexLayout.Version++; _unityFontDefinition = value; } }
        StyleTextAutoSize _unityTextAutoSize = StyleKeyword.Null;
        public StyleTextAutoSize unityTextAutoSize { get => _unityTextAutoSize; set { if (!Same(_unityTextAutoSize, value)) FlexLayout.Version++; _unityTextAutoSize = value; } }
    }

    // The computed style: what was set, else the inherited or initial value; sizes come from the layout.
    internal sealed class ResolvedStyle : IResolvedStyle
    {
        readonly VisualElement e;
        internal ResolvedStyle(VisualElement e) { this.e = e; }
        /// <summary>
        /// Only inline values are read, from this element or, for inherited properties, from its
        /// ancestors; in Unity the resolved style also takes values from style sheets.
        /// </summary>
        InlineStyle S => e.inline;
        static bool Has(StyleKeyword k) => k == StyleKeyword.Undefined;
        static float F(StyleFloat v, float initial) => Has(v.keyword) ? v.value : initial;
        static float L(StyleLength v, float basis) => Has(v.keyword) ? v.value.Resolve(basis) : 0f;
        float ParentWidth => e.parent?.layout.width ?? e.layout.width;

        public float width => e.layout.width;
        public float height => e.layout.height;
        public float left => e.layout.x;
        public float top => e.layout.y;
        public float marginTop => L(S.marginTop, ParentWidth);
        public float marginBottom => L(S.marginBottom, ParentWidth);
        public float fontSize
        {
            get
            {
                for (var p = e; p != null; p = p.parent)
                    if (Has(p.inline.fontSize.keyword))
                        return p.inline.fontSize.value.Resolve(p.parent != null ? p.parent.resolvedStyle.fontSize : 12f);
                return 12f;
            }
        }
        public float opacity => F(S.opacity, 1f);
        public float borderLeftWidth => F(S.borderLeftWidth, 0f);
        public float borderTopWidth => F(S.borderTopWidth, 0f);
        public float borderRightWidth => F(S.borderRightWidth, 0f);
        public float borderBottomWidth => F(S.borderBottomWidth, 0f);
        public float borderTopLeftRadius => L(S.borderTopLeftRadius, e.layout.width);
        public float borderTopRightRadius => L(S.borderTopRightRadius, e.layout.width);
        public float borderBottomLeftRadius => L(S.borderBottomLeftRadius, e.layout.width);
        public float borderBottomRightRadius => L(S.borderBottomRightRadius, e.layout.width);
        public Color backgroundColor => Has(S.backgroundColor.keyword) ? S.backgroundColor.value : Color.clear;
        public Color color
        {
            get
            {
                for (var p = e; p != null; p = p.parent)
                    if (Has(p.inline.color.keyword)) return p.inline.color.value;
                return Color.black;
            }
        }
        public Color unityBackgroundImageTintColor => Has(S.unityBackgroundImageTintColor.keyword) ? S.unityBackgroundImageTintColor.value : Color.white;
        public Visibility visibility
        {
            get
            {
                for (var p = e; p != null; p = p.parent)
                    if (Has(p.inline.visibility.keyword)) return p.inline.visibility.value;
                return Visibility.Visible;
            }
        }
        public Color borderLeftColor => Has(S.borderLeftColor.keyword) ? S.borderLeftColor.value : Color.clear;
        public Color borderTopColor => Has(S.borderTopColor.keyword) ? S.borderTopColor.value : Color.clear;
        public Background backgroundImage => Has(S.backgroundImage.keyword) ? S.backgroundImage.value : default;
        public DisplayStyle display => Has(S.display.keyword) ? S.display.value : DisplayStyle.Flex;
        public Position position => Has(S.position.keyword) ? S.position.value : Position.Relative;
        public WhiteSpace whiteSpace
        {
            get
            {
                for (var p = e; p != null; p = p.parent)
                    if (Has(p.inline.whiteSpace.keyword)) return p.inline.whiteSpace.value;
                return WhiteSpace.Normal;
            }
        }
        public TextAnchor unityTextAlign
        {
            get
            {
                for (var p = e; p != null; p = p.parent)
                    if (Has(p.inline.unityTextAlign.keyword)) return p.inline.unityTextAlign.value;
                return TextAnchor.UpperLeft;
            }
        }
        public Scale scale => Has(S.scale.keyword) ? S.scale.value : Scale.None();
        public Vector3 translate
        {
            get
            {
                var t = S.translate;
                if (!Has(t.keyword)) return Vector3.zero;
                return new Vector3(t.value.x.Resolve(e.layout.width), t.value.y.Resolve(e.layout.height), t.value.z);
            }
        }
    }
}
