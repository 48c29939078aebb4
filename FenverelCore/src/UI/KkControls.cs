/*
 * Four themed input controls built from plain visual elements and tweens. KkSwitch flips its state
 * through a press manipulator, then animates a sliding knob and a coral layer. KkSlider captures
 * one pointer and maps its x position to a clamped 0–1 value. KkSegmented lays out equal-width
 * items and moves an absolute coral indicator to the selected item's layout rect once layout is
 * known. KkTextInput wraps a TextField in a glass box whose border follows focus and error state.
 * Its static StyleInput restyles any TextField to match the theme. Each control's programmatic
 * setters (Apply, Set, Select without notify, Value) update the visuals without raising its change
 * callback.
 */
using System;
using PrimeTween;
using UnityEngine;
using UnityEngine.UIElements;
using Fenverel.Core.Audio;
using Fenverel.Core.Loc;

namespace Fenverel.Core.UI
{
    // Animated pill switch.
    public sealed class KkSwitch : VisualElement
    {
        /// <summary>
        /// Coral layer above the grey pill; its opacity, 0 or 1, shows the on state.
        /// </summary>
        readonly KkBox _on;
        readonly VisualElement _knob;
        bool _value;
        readonly Action<bool> _changed;
        readonly KkPress _press;

        public KkSwitch(bool value, Action<bool> changed)
        {
            _changed = changed;
            style.width = 44; style.height = 26; style.flexShrink = 0;
            style.backgroundColor = KkColors.GlassFillStrong;
            Kk.Radius(this, 13);
            _on = KkUi.Coral(13f);
            Kk.Fill(_on);
            Add(_on);
            _knob = Kk.Solid(Color.white, 10f);
            Kk.Abs(_knob, 3, 3, 20, 20);
            Add(_knob);
            _press = new KkPress(Toggle, Cue.UiToggle);
            // Position picking lets the pill itself receive the pointer events the press
            // manipulator needs.
            pickingMode = PickingMode.Position;
            this.AddManipulator(_press);
            // Initial state is set without animation and without invoking the callback.
            Apply(value, false);
        }

        public bool Value => _value;
        /// <summary>
        /// Reads and writes the press manipulator's flag; the switch keeps no copy of it.
        /// </summary>
        public bool Enabled { get => _press.Enabled; set => _press.Enabled = value; }

        void Toggle()
        {
            Apply(!_value, true);
            // The state is applied before notifying, so the callback sees the new Value.
            _changed?.Invoke(_value);
        }

        public void Apply(bool value, bool animate = true)
        {
            _value = value;
            // The knob sits at left 3 when off and at left 21 when on. With a 20-wide knob in the
            // 44-wide pill, that leaves a 3 px inset on either side.
            float toX = value ? 21 : 3;
            float toOn = value ? 1 : 0;
            if (!animate)
            {
                _knob.style.left = toX;
                _on.style.opacity = toOn;
                return;
            }
            // Starting from the resolved position lets an interrupted toggle reverse from wherever
            // the knob currently is. StopAll then ends the earlier knob tween.
            float fromX = _knob.resolvedStyle.left;
            Tween.StopAll(_knob);
            // The knob stretches mid-travel and settles (squash & stretch), riding Soft's brief overshoot.
            Tween.Custom(_knob, 0f, 1f, 0.24f, (k, t) =>
            {
                // At t = 0.5, pulse is 1: the knob is 28×17, its top is 4.5 and it sits 4 px left
                // of the lerped x. Clamp01 keeps pulse at 0 when the OutBack easing overshoots
                // past 1.
                float pulse = Mathf.Sin(Mathf.Clamp01(t) * Mathf.PI);
                float w = 20f + 8 * pulse, h = 20f - 3 * pulse;
                k.style.width = w;
                k.style.height = h;
                k.style.top = 3 + (20 - h) * 0.5f;
                // The clamp keeps the knob between 1 and 43 − w, so neither the stretch nor the
                // overshoot can poke outside the pill.
                k.style.left = Mathf.Clamp(Mathf.LerpUnclamped(fromX, toX, t) - (w - 20) * 0.5f, 1, 43 - w);
            }, KkMotion.Soft(Ease.OutBack));
            // Fades from the current opacity, so a rapid re-toggle does not jump.
            Tween.Custom(_on, _on.resolvedStyle.opacity, toOn, 0.15f,
                (k, v) => k.style.opacity = v);
        }
    }

    // Coral drag slider.
    public sealed class KkSlider : VisualElement
    {
        readonly VisualElement _fill;
        readonly VisualElement _knob;
        readonly float _width;
        readonly Action<float> _changed;
        float _value;
        /// <summary>
        /// -1 means no drag. Otherwise this holds the captured pointer id, and only that pointer's
        /// move and up events are handled.
        /// </summary>
        int _pointer = -1;
        /// <summary>
        /// Checked only when a press starts; a drag already in progress continues if this is
        /// cleared.
        /// </summary>
        public bool Enabled = true;

        public KkSlider(float value, float width, Action<float> changed)
        {
            _width = width;
            _changed = changed;
            style.width = width; style.height = 26; style.flexShrink = 0;
            pickingMode = PickingMode.Position;

            var track = Kk.Solid(KkColors.GlassFillStrong, 3f);
            Kk.Abs(track, 0, 10, width, 6);
            Add(track);
            _fill = KkUi.Coral(3f);
            Kk.Abs(_fill, 0, 10, 0, 6);
            Add(_fill);
            _knob = Kk.Solid(KkColors.TextSecondary, 11f, Color.white, 2f);
            Kk.Abs(_knob, 0, 2, 22, 22);
            Add(_knob);
            // The initial value is drawn without invoking the change callback.
            Set(value);

            // Grow around the thumb's center while dragging — a gentle physical "lift" (Disney-style anticipation).
            _knob.style.transformOrigin = new TransformOrigin(Length.Percent(50), Length.Percent(50));
            RegisterCallback<PointerDownEvent>(e =>
            {
                if (!Enabled) return;
                _pointer = e.pointerId;
                // Capture keeps move and up events coming when the finger leaves the control.
                this.CapturePointer(_pointer);
                // A press jumps the value straight to the touch point and notifies.
                Drag(e.localPosition.x);
                Thumb(1.3f, Ease.OutBack);   // lifts in with a spring
                e.StopPropagation();
            });
            RegisterCallback<PointerMoveEvent>(e =>
            {
                if (e.pointerId == _pointer) Drag(e.localPosition.x);
            });
            RegisterCallback<PointerUpEvent>(e =>
            {
                if (e.pointerId != _pointer) return;
                _pointer = -1;
                // Capture may already be gone, so the release is guarded.
                if (this.HasPointerCapture(e.pointerId)) this.ReleasePointer(e.pointerId);
                Thumb(1f, Ease.OutBack);     // settles
                Fenverel.Core.Audio.Feedback.Play(Cue.UiToggle);
            });
        }

        void Thumb(float to, Ease ease)
        {
            Tween.StopAll(_knob);
            // Starts from the current scale, so a release during the lift settles smoothly.
            float from = _knob.resolvedStyle.scale.value.x;
            Tween.Custom(_knob, from, to, 0.16f, (k, v) => k.style.scale = new Scale(new Vector2(v, v)),
                KkMotion.Soft(ease));
        }

        // The knob rides on the fill's right edge, so mapping spans knob-center range.
        void Drag(float x)
        {
            // Example: with a width of 200, x = 11 gives 0, x = 189 gives 1 and x = 100 gives
            // 89/178 = 0.5. The callback runs on every move, even when the value repeats.
            float v = Mathf.Clamp01((x - 11f) / (_width - 22f));
            Set(v);
            _changed?.Invoke(v);
        }

        public void Set(float value)
        {
            _value = Mathf.Clamp01(value);
            // Example: width 200 and value 0.5 give knobX 89 and a fill width of 100. Set clamps
            // its input but never notifies.
            float knobX = _value * (_width - 22f);
            _knob.style.left = knobX;
            // Fill ends at knob center: knob is 22 wide starting at knobX → center at knobX + 11.
            _fill.style.width = knobX + 11f;
        }

        public float Value => _value;
    }

    // Segmented control with a sliding coral indicator.
    public sealed class KkSegmented : VisualElement
    {
        readonly VisualElement _track;
        readonly VisualElement[] _items;
        readonly Label[] _labels;
        readonly KkBox _indicator;
        readonly Action<int> _changed;
        readonly float _height;
        int _selected;
        /// <summary>
        /// False until the first valid layout. The first placement snaps the indicator and fades it
        /// in instead of sliding it.
        /// </summary>
        bool _placed;
        /// <summary>
        /// The indicator's unstretched position, used as the start point of the next slide.
        /// </summary>
        float _left, _width;

        public KkSegmented(string[] labels, int selected, float width, float height, Action<int> changed,
            float fontSize = 13f, bool readingOrder = true)
        {
            _changed = changed;
            _height = height;
            style.width = width;
            style.height = height + 6;
            style.flexShrink = 0;
            style.paddingLeft = style.paddingRight = style.paddingTop = style.paddingBottom = 2;
            style.backgroundColor = KkColors.Faint(0.04f);
            style.overflow = Overflow.Hidden;
            Kk.Radius(this, (height + 6) * 0.5f);
            Kk.Border(this, KkColors.GlassStroke);

            _track = Kk.Box("track");
            _track.style.flexGrow = 1;
            // In right-to-left reading order the first label appears on the right. The indicator
            // reads item layout rects, so it follows without extra handling.
            _track.style.flexDirection = readingOrder && Loc.Loc.IsRtl ? FlexDirection.RowReverse : FlexDirection.Row;
            Add(_track);

            // Absolute positioning keeps the indicator out of the flex row. It stays invisible
            // until first placed.
            _indicator = KkUi.Coral(height * 0.5f);
            _indicator.style.position = Position.Absolute;
            _indicator.style.top = 0;
            _indicator.style.height = height;
            _indicator.style.opacity = 0;
            _track.Add(_indicator);

            _items = new VisualElement[labels.Length];
            _labels = new Label[labels.Length];
            for (int i = 0; i < labels.Length; i++)
            {
                // Copied per iteration: the for-loop variable is shared, so capturing i would make
                // every tap select labels.Length.
                int index = i;
                var item = Kk.Box(null);
                item.style.flexGrow = 1;
                // Zero basis with equal grow gives every item the same width, whatever its label
                // length.
                item.style.flexBasis = 0;
                item.style.height = height;
                Kk.Radius(item, height * 0.5f);
                var lab = Kk.Text(labels[i], fontSize, KkFont.BodyBold, KkColors.TextSecondary, TextAnchor.MiddleCenter);
                Kk.Fill(lab);
                lab.style.paddingLeft = 4;
                lab.style.paddingRight = 4;
                Kk.Fit(lab);
                item.Add(lab);
                Kk.Tap(item, () => Select(index, true), Cue.UiToggle);
                _items[i] = item;
                _labels[i] = lab;
                _track.Add(item);
            }
            // Set before Select so that call sees no change, and neither animates nor invokes the
            // callback.
            _selected = selected;
            // Before layout, Place returns early; this callback places the indicator once real
            // sizes exist and again on resize.
            _track.RegisterCallback<GeometryChangedEvent>(_ => Place(false));
            Select(selected, false);
        }

        public int Selected => _selected;

        public void SetLabel(int index, string text)
        {
            // Out-of-range indices are ignored.
            if (index >= 0 && index < _labels.Length) _labels[index].text = text;
        }

        public void Select(int index, bool notify)
        {
            bool changed = index != _selected;
            _selected = index;
            for (int i = 0; i < _items.Length; i++)
                _labels[i].style.color = i == index ? KkColors.TextPrimary : KkColors.TextSecondary;
            // Animation and the callback happen only for a real change that was requested with
            // notify. Tapping the current item just re-places the indicator.
            if (notify && changed)
            {
                Place(true);
                // Selection settles with a spring and the label taps — the control responds as a unit.
                KkMotion.ScaleTo(_labels[index], 0.86f, 1f, 0.26f, 0.03f);
                _changed?.Invoke(index);
            }
            else Place(false);
        }

        void Place(bool animate)
        {
            var rect = _items[_selected].layout;
            // Items have no valid layout before the first layout pass, so placement waits for the
            // geometry callback.
            if (float.IsNaN(rect.width) || rect.width <= 0) return;
            if (!animate || !_placed)
            {
                // Never stop a running move just because geometry re-reported the same spot.
                if (_placed && !animate && Mathf.Approximately(_left, rect.x) && Mathf.Approximately(_width, rect.width)) return;
                // A snap cancels any slide, and the fade-in runs only while the indicator is not
                // yet fully visible.
                Tween.StopAll(_indicator);
                _placed = true;
                SetIndicator(rect.x, rect.width);
                if (_indicator.resolvedStyle.opacity < 1f)
                    KkMotion.Opacity(_indicator, 0f, 1f, 0.24f);
                return;
            }
            // Slide with a liquid stretch: left edge leads and the pill lengthens mid-travel, settling back —
            // the indicator reads as elastic, not a card on a rail.
            float fromL = _left, fromW = _width;
            float toL = rect.x, toW = rect.width;
            // Example: sliding from left 0 to left 100 gives a stretch of 22. At t = 0.5 the pill
            // is 22 wider and starts 11 px left of the lerped edge; by t = 1 the sine is 0.
            float stretch = Mathf.Abs(toL - fromL) * 0.22f;
            Tween.StopAll(_indicator);
            Tween.Custom(_indicator, 0f, 1f, 0.3f, (e, t) =>
            {
                float s = stretch * Mathf.Sin(Mathf.Clamp01(t) * Mathf.PI);
                SetIndicator(Mathf.LerpUnclamped(fromL, toL, t) - s * 0.5f, Mathf.LerpUnclamped(fromW, toW, t) + s);
                // Overwrites the stretched values SetIndicator just stored, so an interrupting
                // slide or geometry check uses the unstretched position.
                _left = Mathf.LerpUnclamped(fromL, toL, t);
                _width = Mathf.LerpUnclamped(fromW, toW, t);
            }, KkMotion.Soft(Ease.OutBack)).OnComplete(this, seg => seg.SetIndicator(toL, toW));
        }

        void SetIndicator(float left, float width)
        {
            _left = left; _width = width;
            _indicator.style.left = left;
            _indicator.style.width = width;
        }
    }

    // Glass animated input with helper text.
    public sealed class KkTextInput : VisualElement
    {
        /// <summary>
        /// Public so callers can reach the underlying field directly.
        /// </summary>
        public readonly TextField Field;
        readonly VisualElement _box;
        readonly Label _helper;
        /// <summary>
        /// Default helper text, restored when SetError is called without a helper string.
        /// </summary>
        readonly string _helperText;
        bool _focused;
        /// <summary>
        /// Keeps the coral border after focus leaves, while an error is set.
        /// </summary>
        bool _error;

        public event Action Changed;
        public event Action Submitted;

        public KkTextInput(string label, string helper, string hint, float width = 320,
            bool ltrInput = false, int maxLength = 64, TouchScreenKeyboardType keyboard = TouchScreenKeyboardType.Default)
        {
            _helperText = helper;
            style.width = width;
            style.height = 80;
            style.flexShrink = 0;

            var lab = Kk.Text(label, 12f, KkFont.BodyMedium, KkColors.TextSecondary, TextAnchor.MiddleRight);
            KkUi.Place(lab, 0, 0, width, 20, width);
            Add(lab);

            _box = Kk.Solid(KkColors.GlassFill, 12f, KkColors.GlassStroke);
            Kk.Abs(_box, 0, 23, width, 44);
            Add(_box);

            Field = new TextField { maxLength = maxLength };
            Field.textEdition.placeholder = hint;
            // The hint stays visible while the field is focused and still empty.
            Field.textEdition.hidePlaceholderOnFocus = false;
            Field.keyboardType = keyboard;
            Kk.Abs(Field, 10f, 0, width - 20, 44);
            Field.style.marginLeft = 0; Field.style.marginRight = 0;
            Field.style.marginTop = 0; Field.style.marginBottom = 0;
            _box.Add(Field);
            // Styled after being added to the box, using the same helper other themed inputs use.
            StyleInput(Field, 14f, ltrInput);

            _helper = Kk.Text(helper, 10f, KkFont.BodyBold, KkColors.TextSecondary, TextAnchor.MiddleRight);
            KkUi.Place(_helper, 0, 71, width, 16, width);
            Kk.Fit(_helper);
            Add(_helper);

            Field.RegisterCallback<FocusInEvent>(_ => { _focused = true; Paint(); });
            Field.RegisterCallback<FocusOutEvent>(_ => { _focused = false; Paint(); });
            // Raised for user edits; the Value setter uses SetValueWithoutNotify, so programmatic
            // writes do not raise Changed.
            Field.RegisterValueChangedCallback(_ => Changed?.Invoke());
            // Registered for the trickle-down phase, so Enter is seen before the field handles the
            // key. The event is not stopped, so the field still receives it.
            Field.RegisterCallback<KeyDownEvent>(e =>
            {
                if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter) Submitted?.Invoke();
            }, TrickleDown.TrickleDown);
        }

        public string Value
        {
            // A null value is read as an empty string.
            get => Field.value ?? string.Empty;
            set => Field.SetValueWithoutNotify(value ?? string.Empty);
        }

        public void SetError(bool error, string helper = null)
        {
            _error = error;
            // A null helper restores the default text. Every call with error true shakes the box
            // again.
            _helper.text = helper ?? _helperText;
            _helper.style.color = error ? KkColors.CoralLight : KkColors.TextSecondary;
            Paint();
            if (error) KkMotion.Shake(_box);
        }

        void Paint()
        {
            // Focus or error gives a 1.5-wide coral border; otherwise the border is the 1-wide
            // glass stroke.
            bool active = _focused || _error;
            Kk.Border(_box, active ? KkColors.Coral : KkColors.GlassStroke, active ? 1.5f : 1f);
        }

        // The TextField's default USS styling renders as an opaque dark-blue edit box with
        // its own border, sitting on top of our glass container. This strips all that,
        // descends into the translucent inner input, and replaces the uncolourable
        // virtual-keyboard caret with a visible coral one. Shared by every themed input.
        public static void StyleInput(TextField field, float size = 14f, bool ltr = false)
        {
            // Finds the inner input element by its USS class. If none is found, only the outer
            // field styles below are applied.
            var input = field.Q(null, TextField.inputUssClassName);
            field.style.backgroundColor = new Color(0, 0, 0, 0);
            if (input != null)
            {
                input.style.backgroundColor = new Color(0, 0, 0, 0);
                Kk.Border(input, new Color(0, 0, 0, 0), 0);
                input.style.paddingLeft = 4;
                input.style.paddingRight = 4;
                input.style.marginLeft = 0;
                input.style.marginRight = 0;
                input.style.height = Length.Percent(100);
                input.style.unityFontDefinition = KkFonts.Get(KkFont.Body);
                input.style.fontSize = size;
                input.style.color = KkColors.TextPrimary;
                // The text is right-aligned whenever the locale is right-to-left, whether or not
                // ltr is set, and left-aligned otherwise. The ltr flag changes only
                // languageDirection.
                input.style.unityTextAlign = Loc.Loc.IsRtl && !ltr
                    ? TextAnchor.MiddleRight
                    : (ltr && Loc.Loc.IsRtl ? TextAnchor.MiddleRight : TextAnchor.MiddleLeft);
                input.style.unityTextGenerator = TextGeneratorType.Advanced;
                // ltr forces left-to-right text, as for codes or numbers; otherwise the direction
                // follows the locale.
                input.languageDirection = ltr ? LanguageDirection.LTR
                    : (Loc.Loc.IsRtl ? LanguageDirection.RTL : LanguageDirection.LTR);
            }
            // These drive the font and the ON-SCREEN keyboard's caret — the three settings
            // that otherwise leave the keyboard drawing a theme-less blue square.
            field.style.unityFontDefinition = KkFonts.Get(KkFont.Body);
            field.style.fontSize = size;
            field.style.color = KkColors.TextPrimary;
            // The cursor and selection colours are set on the field, not on the inner input; the
            // selection uses coral at 0.35 alpha.
            field.textSelection.cursorColor = KkColors.Coral;
            field.textSelection.selectionColor = KkColors.WithAlpha(KkColors.Coral, 0.35f);
        }
    }
}
