/*
 * Turns a UI Toolkit element into a pressable control. Pointer down captures the pointer, tweens
 * the element's scale down and fades in a white overlay child. Dragging past a fixed radius, a
 * system cancel or a capture loss springs it back early. Pointer up fires the cue and callback
 * only if the press is still live and the pointer is over the element. The overlay's rect and
 * corner radii come from Resolve, which tries a SetShape hint, then the element's own styling,
 * then the largest shaped descendant, then a generic rounded fallback; hints live in a static weak
 * table keyed by element.
 */
using Fenverel.Core.Audio;
using PrimeTween;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Core.UI
{
    /// 按下动画 + 点击判定。
    /// 按下：缩放到 0.95 + 一层白闪。拖出取消；松开命中才触发。
    ///
    /// 白闪贴在目标元素的本地坐标系里，所以目标的 scale 动画会把闪光和元素一起
    /// 带着走 —— 不会出现"按钮缩了、光没缩"，也不会漏出圆角外面。
    public sealed class KkPress : PointerManipulator
    {
        /// <summary>
        /// When false, a new press plays Cue.Blocked and starts nothing; a press already in
        /// progress is not affected.
        /// </summary>
        public bool Enabled { get; set; } = true;

        /// <summary>
        /// When false, or when the target is a TextElement, no overlay is created or changed; the
        /// scale animation still runs.
        /// </summary>
        public bool Highlight { get; set; } = true;

        /// <summary>
        /// Compared squared against squared movement, so no square root is needed: moving 6 right
        /// and 8 down gives 36+64=100, not above 100, so the press holds; 7 and 8 gives 113 and
        /// cancels.
        /// </summary>
        private const float Slop = 10f;
        private readonly System.Action _onTap;
        private readonly Cue _cue;

        /// <summary>
        /// Id of the pointer holding the press, or -1 when idle; only one pointer is tracked, so
        /// others are ignored until release.
        /// </summary>
        private int _pointer = -1;
        private Vector2 _start;
        private bool _cancelled;
        /// <summary>
        /// Kept so the next Animate call can stop the running scale tween before starting its own.
        /// </summary>
        private Tween _scale;

        private const string FlashName = "press-flash";
        private const float FlashAlpha = 0.16f;
        private Tween _flashTween;
        /// <summary>
        /// Created lazily on the first visible flash and reused for the life of the manipulator.
        /// </summary>
        private VisualElement _flash;

        /// <summary>
        /// onTap may be null; it is invoked with ?. only on a successful tap, right after the cue.
        /// </summary>
        public KkPress(System.Action onTap, Cue cue = Cue.UiTap)
        {
            _onTap = onTap;
            _cue = cue;
        }

        /// 调试用：截屏时给所有按钮挂一块白色遮罩，让截屏能看到按钮的真实形状。
        private static System.Collections.Generic.List<KkPress> _tracked;

        /// <summary>
        /// Only manipulators attached after this call add themselves to the list; calling it again
        /// keeps the existing list, and entries are never removed.
        /// </summary>
        public static void TrackForCapture() { _tracked ??= new System.Collections.Generic.List<KkPress>(); }

        /// <summary>
        /// Sets every tracked overlay to a fixed alpha at once, stopping any running fade; elements
        /// detached from a panel, or with no overlay yet when alpha is 0, are skipped.
        /// </summary>
        public static void DebugFlashAll(float alpha)
        {
            if (_tracked == null) return;
            foreach (var m in _tracked)
            {
                var target = m.target;
                if (target == null || target.panel == null) continue;
                if (!m.Highlight || target is TextElement) continue;

                if (m._flash == null)
                {
                    if (alpha <= 0f) continue;
                    m._flash = MakeFlash(target);
                }
                // Reattaches the overlay if it was removed from the target, then raises it above
                // any children added since.
                if (m._flash.parent != target) target.hierarchy.Add(m._flash);
                m._flash.BringToFront();

                // With a visible alpha and no resolvable shape (layout not ready), the overlay is
                // left as it was.
                if (alpha > 0f && !Fit(m._flash, target)) continue;
                if (m._flashTween.isAlive) m._flashTween.Stop();
                m._flash.style.display = DisplayStyle.Flex;
                m._flash.style.backgroundColor = new Color(1f, 1f, 1f, alpha);
            }
        }

        protected override void RegisterCallbacksOnTarget()
        {
            if (_tracked != null && !_tracked.Contains(this)) _tracked.Add(this);
            target.RegisterCallback<PointerDownEvent>(OnDown);
            target.RegisterCallback<PointerMoveEvent>(OnMove);
            target.RegisterCallback<PointerUpEvent>(OnUp);
            target.RegisterCallback<PointerCancelEvent>(OnCancel);
            target.RegisterCallback<PointerCaptureOutEvent>(OnCaptureOut);
        }

        protected override void UnregisterCallbacksFromTarget()
        {
            target.UnregisterCallback<PointerDownEvent>(OnDown);
            target.UnregisterCallback<PointerMoveEvent>(OnMove);
            target.UnregisterCallback<PointerUpEvent>(OnUp);
            target.UnregisterCallback<PointerCancelEvent>(OnCancel);
            target.UnregisterCallback<PointerCaptureOutEvent>(OnCaptureOut);
        }

        private void OnDown(PointerDownEvent e)
        {
            // A second pointer during a press is ignored outright, without the blocked cue.
            if (_pointer >= 0) return;

            if (!Enabled)
            {
                Feedback.Play(Cue.Blocked);
                return;
            }

            _pointer = e.pointerId;
            _start = e.position;
            _cancelled = false;

            // 捕获：即使拖出元素范围，后续事件也照常送过来。
            target.CapturePointer(_pointer);

            // Press: scale to 0.95 over 0.06 s, overlay to alpha 0.16 over 0.05 s.
            Animate(0.95f, 0.06f, Ease.OutQuad);
            Flash(FlashAlpha, 0.05f);

            // Keeps ancestors from handling the same press.
            e.StopPropagation();
        }

        private void OnMove(PointerMoveEvent e)
        {
            if (e.pointerId != _pointer || _cancelled) return;

            // Example: with Slop 10, the threshold is 100 squared pixels.
            if (((Vector2)e.position - _start).sqrMagnitude > Slop * Slop)
            {
                _cancelled = true;
                // Release springs the button back immediately, so a drift reads as cancelled
                // before the finger lifts.
                Release();
            }
        }

        private void OnUp(PointerUpEvent e)
        {
            if (e.pointerId != _pointer) return;

            // Tested in the element's local space, so a lift just off the element is a miss even
            // within Slop.
            bool inside = target.ContainsPoint(target.WorldToLocal(e.position));
            bool hit = !_cancelled && inside;
            // Runs on hit and miss alike, so the button always springs back, and it does so before
            // the callback runs.
            Release();

            if (!hit) return;

            Feedback.Play(_cue);
            _onTap?.Invoke();

            // Only a hit stops propagation; a miss lets the up event reach ancestors.
            e.StopPropagation();
        }

        private void OnCancel(PointerCancelEvent e)
        {
            if (e.pointerId == _pointer) Release();
        }

        private void OnCaptureOut(PointerCaptureOutEvent e)
        {
            // 捕获被系统抢走（弹窗遮罩、场景切换等）：直接弹回，避免卡在压下状态。
            if (_pointer >= 0) Release();
        }

        /// <summary>
        /// Clearing _pointer before ReleasePointer matters: releasing capture can raise a
        /// capture-out event, and OnCaptureOut would otherwise call Release a second time.
        /// </summary>
        private void Release()
        {
            int id = _pointer;
            _pointer = -1;

            // Only releases capture this element still holds.
            if (id >= 0 && target.HasPointerCapture(id))
            {
                target.ReleasePointer(id);
            }

            // Spring back to 1 over 0.2 s with OutBack, which overshoots; the overlay fades to 0
            // over 0.22 s.
            Animate(1f, 0.2f, Ease.OutBack);
            Flash(0f, 0.22f);
        }

        /// 从当前值过渡，由 PrimeTween 管理：可被新目标打断，从当前值续接，不跳帧。
        private void Animate(float to, float duration, Ease ease)
        {
            // The pivot is set to the center on every call, so the shrink stays symmetric whatever
            // the stylesheet says.
            target.style.transformOrigin = new TransformOrigin(Length.Percent(50), Length.Percent(50));

            // Only x is read; SetScale always writes equal x and y.
            float from = target.resolvedStyle.scale.value.x;
            if (_scale.isAlive) _scale.Stop();

            _scale = Tween.Custom(target, from, to, duration, SetScale, KkMotion.Soft(ease));
        }

        /// 白闪永远贴在 target 里面（本地坐标），这样 target 被缩放时它跟着一起缩放。
        /// 首次白闪时创建；hierarchy.Add 会把它排到最后，正好落在所有子节点之上。
        private void Flash(float to, float duration)
        {
            if (!Highlight || target is TextElement) return;

            if (_flash == null)
            {
                // 从未白闪过 → 不为这个元素造任何东西（纯展示 UI 不应被牵连）。
                if (to <= 0f) return;
                // MakeFlash already adds the overlay to the target, hence the else branches below.
                _flash = MakeFlash(target);
            }
            else if (_flash.parent != target)
            {
                target.hierarchy.Add(_flash);
            }
            else
            {
                _flash.BringToFront();
            }

            // The shape is only refitted when fading in; a fade-out keeps the last geometry. If no
            // shape resolves, the overlay is hidden and no tween starts.
            if (to > 0f && !Fit(_flash, target))
            {
                _flash.style.display = DisplayStyle.None;
                return;
            }
            _flash.style.display = DisplayStyle.Flex;

            if (_flashTween.isAlive) _flashTween.Stop();
            // Starting from the current alpha lets a release during the fade-in fade out from the
            // partial value.
            float from = _flash.resolvedStyle.backgroundColor.a;
            _flashTween = Tween.Custom(_flash, from, to, duration, SetFlash, Ease.OutQuad);
        }

        /// <summary>
        /// PickingMode.Ignore keeps the overlay from taking pointer events away from the target; it
        /// starts fully transparent.
        /// </summary>
        private static VisualElement MakeFlash(VisualElement target)
        {
            var flash = new VisualElement
            {
                name = FlashName,
                pickingMode = PickingMode.Ignore,
                style =
                {
                    position = Position.Absolute,
                    backgroundColor = new Color(1f, 1f, 1f, 0f),
                }
            };
            target.hierarchy.Add(flash);
            return flash;
        }

        /// 闪光的形状：铺在 Rect 里，四角按 TopLeft/TopRight/BottomRight/BottomLeft 取圆角。
        public struct Shape
        {
            public Rect Rect;
            public float TopLeft, TopRight, BottomRight, BottomLeft;

            public Shape(Rect rect, float tl, float tr, float br, float bl)
            {
                Rect = rect;
                TopLeft = tl; TopRight = tr; BottomRight = br; BottomLeft = bl;
            }

            /// <summary>
            /// Same radius on all four corners.
            /// </summary>
            public Shape(Rect rect, float r) : this(rect, r, r, r, r) { }
        }

        // 弱表：条目随元素一起被垃圾回收。
        private sealed class Hint
        {
            public bool HasRect;               // false：只给半径，矩形取元素自己的边界
            public Rect Rect;
            public float Radius;
        }

        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<VisualElement, Hint> Hints
            = new System.Runtime.CompilerServices.ConditionalWeakTable<VisualElement, Hint>();

        /// 给 e 指定闪光圆角半径，覆盖一切启发式；矩形取元素自己的边界。
        public static void MarkShape(VisualElement e, float radius) { SetHint(e, false, default, radius); }

        /// 指定闪光矩形（target 本地坐标）和圆角半径。
        public static void SetShape(VisualElement target, Rect rect, float radius) { SetHint(target, true, rect, radius); }

        private static void SetHint(VisualElement e, bool hasRect, Rect rect, float radius)
        {
            // Add 不会更新已存在的键，先移除旧条目。
            Hints.Remove(e);
            // The last call wins, so MarkShape replaces an earlier SetShape and vice versa.
            Hints.Add(e, new Hint { HasRect = hasRect, Rect = rect, Radius = radius });
        }

        /// <summary>
        /// Returns false without touching the overlay's styles when Resolve fails.
        /// </summary>
        private static bool Fit(VisualElement flash, VisualElement target)
        {
            Shape s;
            if (!Resolve(target, out s)) return false;

            // 形状按边框盒量，而 Absolute 的 left/top 从边框内侧量起，所以减去边框宽。
            var rs = target.resolvedStyle;
            // Example: a 3 px left border makes Own's rect start at x=3, so left = 3-3 = 0, the
            // inner border edge.
            flash.style.left = s.Rect.x - rs.borderLeftWidth;
            flash.style.top = s.Rect.y - rs.borderTopWidth;
            flash.style.width = s.Rect.width;
            flash.style.height = s.Rect.height;
            flash.style.borderTopLeftRadius = s.TopLeft;
            flash.style.borderTopRightRadius = s.TopRight;
            flash.style.borderBottomRightRadius = s.BottomRight;
            flash.style.borderBottomLeftRadius = s.BottomLeft;
            return true;
        }

        /// 解析 target 的闪光形状：SetShape 给的矩形优先；其次元素自己的样式；
        /// 再其次子树里足够大的有形子元素；都没有就回退到 Soft。
        /// layout 尚未解析或尺寸为零时返回 false。
        public static bool Resolve(VisualElement target, out Shape shape)
        {
            shape = default;
            Vector2 size = target.layout.size;
            // Layout is NaN before the first layout pass and zero for collapsed elements.
            if (float.IsNaN(size.x) || float.IsNaN(size.y) || size.x <= 0 || size.y <= 0) return false;
            // The element's own box at the origin, in the target's local coordinates.
            var worldRect = new Rect(Vector2.zero, size);

            Hint hint;
            // A hint with a rect beats all styling; its radius is clamped against that rect, not
            // the element.
            if (Hints.TryGetValue(target, out hint) && hint.HasRect)
            { shape = new Shape(hint.Rect, Clamp(hint.Radius, hint.Rect)); return true; }

            if (Own(target, worldRect, out shape)) return true;

            // A child must cover at least a quarter of the element to count: a 200x80 button needs
            // 4000 square pixels.
            float best = 0.25f * size.x * size.y;
            if (Search(target, Vector2.zero, worldRect, 0, ref best, ref shape)) return true;

            shape = Soft(worldRect);
            return true;
        }

        /// 元素自己画的形状：MarkShape 的半径、KkBox 的半径，或者按样式读出的圆角。
        /// 有圆角或可见填充时，矩形 = 边框内侧，每角 = 圆角半径减去相邻边框宽；
        /// 只有背景图而无圆角时退回 Soft。什么都不画时返回 false。
        private static bool Own(VisualElement e, Rect worldRect, out Shape shape)
        {
            Hint hint;
            // A radius-only hint applies to whatever rect is passed, including a child's rect
            // during Search.
            if (Hints.TryGetValue(e, out hint) && !hint.HasRect)
            { shape = new Shape(worldRect, Clamp(hint.Radius, worldRect)); return true; }

            var custom = e as KkBox;
            if (custom != null) { shape = new Shape(worldRect, Clamp(custom.Radius, worldRect)); return true; }

            var rs = e.resolvedStyle;
            bool rounded = Rounded(rs);
            bool paints = Painted(rs);
            // Drawing nothing returns false, so Resolve moves on to the children.
            if (!rounded && !paints) { shape = default; return false; }

            // Image-only and unrounded: the image's outline is unknown, so the generic fallback is
            // used.
            if (!rounded && !Filled(rs)) { shape = Soft(worldRect); return true; }

            var rect = new Rect(
                worldRect.x + rs.borderLeftWidth, worldRect.y + rs.borderTopWidth,
                worldRect.width - rs.borderLeftWidth - rs.borderRightWidth,
                worldRect.height - rs.borderTopWidth - rs.borderBottomWidth);
            // Example: radius 12 with left border 2 and top border 3 gives a top-left corner of
            // 12-3 = 9.
            shape = new Shape(rect,
                Inset(rs.borderTopLeftRadius,     Mathf.Max(rs.borderLeftWidth,  rs.borderTopWidth)),
                Inset(rs.borderTopRightRadius,    Mathf.Max(rs.borderRightWidth, rs.borderTopWidth)),
                Inset(rs.borderBottomRightRadius, Mathf.Max(rs.borderRightWidth, rs.borderBottomWidth)),
                Inset(rs.borderBottomLeftRadius,  Mathf.Max(rs.borderLeftWidth,  rs.borderBottomWidth)));
            return true;
        }

        /// 元素本身画不出形状时才去读子树（最多下钻三层）：
        /// 跳过文字、闪光和装饰层，以及隐藏或几乎透明的子元素；
        /// 只收落在 bounds 内（容差 2px）、面积不小于当前最优的有形子元素，取面积最大的那块。
        private static bool Search(VisualElement e, Vector2 offset, Rect bounds, int depth, ref float best, ref Shape shape)
        {
            bool found = false;
            var kids = e.hierarchy;
            for (int i = 0; i < kids.childCount; i++)
            {
                var child = kids[i];
                if (child is TextElement) continue;    // 图标字符由字体绘制，不算轮廓
                string cname = child.name;
                if (cname == FlashName || cname == "shadow" || cname == "glow") continue;  // 装饰层不带轮廓
                var crs = child.resolvedStyle;
                if (crs.display == DisplayStyle.None || crs.opacity < 0.05f) continue;

                var l = child.layout;
                if (float.IsNaN(l.width) || float.IsNaN(l.height)) continue;

                // Offsets accumulate parent layout positions, so child rects are expressed in the
                // target's coordinates.
                var pos = offset + l.position;
                var cb = new Rect(pos, l.size);
                // Bounds are allowed 2 px of slack; a later child with equal area replaces an
                // earlier one.
                if (cb.xMin >= bounds.xMin - 2f && cb.yMin >= bounds.yMin - 2f
                    && cb.xMax <= bounds.xMax + 2f && cb.yMax <= bounds.yMax + 2f
                    && cb.width * cb.height >= best)
                {
                    Shape s;
                    Hint hint;
                    if ((child is KkBox || Rounded(crs) || Painted(crs) || Hints.TryGetValue(child, out hint))
                        && Own(child, cb, out s))
                    { best = cb.width * cb.height; shape = s; found = true; }
                }
                // Descends into every child, shaped or not, while depth is below 3; best is
                // shared, so deeper children must beat shallower ones by area.
                if (depth < 3 && Search(child, pos, bounds, depth + 1, ref best, ref shape)) found = true;
            }
            return found;
        }

        /// 没有可用形状时的回退：方正的小图标用圆，其余用圆角矩形。
        private static Shape Soft(Rect rect)
        {
            float short_ = Mathf.Min(rect.width, rect.height);
            float aspect = rect.width / rect.height;
            // 方正的小图标（长边 ≤ 64px）用圆，其余用圆角 14（不超过短边一半）。
            bool circle = Mathf.Max(rect.width, rect.height) <= 64f && aspect > 0.75f && aspect < 1.34f;
            return new Shape(rect, circle ? short_ / 2f : Mathf.Min(short_ / 2f, 14f));
        }

        /// 半径钳到 [0, 短边 / 2]。
        private static float Clamp(float radius, Rect rect)
        {
            // Example: radius 30 on a 40x20 rect becomes 10; a negative radius becomes 0.
            return Mathf.Max(0f, Mathf.Min(radius, Mathf.Min(rect.width, rect.height) / 2f));
        }

        /// 从角半径里减掉边框宽，闪光才能贴合边框内侧。
        private static float Inset(float radius, float border)
        {
            return Mathf.Max(0f, radius - border);
        }

        private static bool Rounded(IResolvedStyle rs)
        {
            // Radii at or below 0.5 px are treated as square corners.
            return rs.borderTopLeftRadius > 0.5f || rs.borderTopRightRadius > 0.5f
                || rs.borderBottomRightRadius > 0.5f || rs.borderBottomLeftRadius > 0.5f;
        }

        /// 自己有可见的填充：背景色，或可见的左/上边框。
        private static bool Filled(IResolvedStyle rs)
        {
            return rs.backgroundColor.a > 0.01f
                || (rs.borderLeftWidth > 0f && rs.borderLeftColor.a > 0.01f)
                || (rs.borderTopWidth > 0f && rs.borderTopColor.a > 0.01f);
        }

        /// 画了东西：可见填充，或有背景图。
        private static bool Painted(IResolvedStyle rs)
        {
            return Filled(rs) || HasImage(rs);
        }

        private static bool HasImage(IResolvedStyle rs)
        {
            var bg = rs.backgroundImage;
            // Any of the four background image kinds counts.
            return bg.texture != null || bg.sprite != null || bg.renderTexture != null || bg.vectorImage != null;
        }

        /// <summary>
        /// Static delegates are reused across tweens instead of allocating a new one per Animate
        /// call.
        /// </summary>
        private static readonly System.Action<VisualElement, float>
            SetScale = (e, v) => e.style.scale = new Scale(new Vector2(v, v));

        /// <summary>
        /// Writes alpha only; the overlay stays white.
        /// </summary>
        private static readonly System.Action<VisualElement, float>
            SetFlash = (e, v) => e.style.backgroundColor = new Color(1f, 1f, 1f, v);
    }
}
