/*
 * Draws one card and moves it toward a goal pose. SetTarget stores the goal (Tx, Ty, TAngle,
 * TScale, face, visibility, priority). Once per frame, Update moves the current X, Y, Angle and
 * Scale toward that goal: a timed Bezier flight started by Fly, or exponential easing otherwise.
 * Apply then writes the pose to the transforms and draws the halo, ring, tab and shadow with
 * Decorate and Set. Sorting orders are reassigned only when their base changes. Landed fires when
 * a flight ends, so a caller can chain the next step.
 */
using System;
using Fenverel.Core.UI;
using Fenverel.Table;
using UnityEngine;

namespace Fenverel.Bint
{
    /// <summary>
    /// One card in the shared card registry. A card is deeper than it looks: back/face sprite, a
    /// position that glides, a lift for grabbing, a halo and ring for what the rules say about it,
    /// a shadow that says how high it's floating.
    /// </summary>
    public sealed class BintCardView
    {
        public readonly int Id;
        public readonly Transform Root;

        readonly Transform _body;
        readonly SpriteRenderer _face;
        SpriteRenderer _halo, _ring, _shadow, _tag;

        /// <summary>
        /// Goal values written by SetTarget. Angle is in radians and Y grows downward; Apply
        /// converts both for Unity.
        /// </summary>
        public float Tx, Ty, TAngle;
        public bool TargetFace, TargetVisible;
        public int Priority;

        /// <summary>
        /// Current pose, moved toward the T-values in Update. Snap copies the goal straight across.
        /// </summary>
        public float X, Y, Angle, Scale = 1;
        public float TScale = 1f;
        public bool ShownFace, Shown;
        public bool Lifted, Dim, Lit, Winner, Danger, Fresh;
        public bool Marked;
        public bool Dragging;
        public bool InHand;
        /// <summary>
        /// Lift amount from 0 to 1. Multiplied by BintLayout.SelectLift, it gives the height in units used by
        /// both Apply and Contains.
        /// </summary>
        float _lift;

        /// <summary>
        /// A value of -1 means idle. Otherwise it holds the seconds elapsed, and resets to -1 after
        /// 0.28 s (shake) or 0.20 s (landing bounce).
        /// </summary>
        float _shake = -1, _land = -1;

        bool _flying;
        /// <summary>
        /// Flight timer. _fDur is never below 0.01, so t = _fT / _fDur cannot divide by zero.
        /// </summary>
        float _fT, _fDur, _fDelay;
        float _fx, _fy, _fAngle, _fScale;
        float _fLift, _fSpin, _fSquash;
        /// <summary>
        /// _fFlipped makes the mid-flight face swap happen only once.
        /// </summary>
        bool _fFlip, _fFlipped, _fHideAtEnd;

        /// <summary>The sorting order last applied; <see cref="int.MinValue"/> forces the next one through.</summary>
        int _orderBase = int.MinValue;

        /// <summary>Fires once when a flight lands.</summary>
        public Action<BintCardView> Landed;

        /// <summary>
        /// Easing rates per second.
        /// </summary>
        const float Ease = 16f, HandEase = 24f;
        static readonly Color Gold = new Color32(233, 190, 110, 255);
        static readonly Color GoldHalo = new(0.914f, 0.745f, 0.431f, 0.55f);
        static readonly Color Coral = new Color32(0xff, 0x5e, 0x5e, 255);
        static readonly Color CoralHalo = new(0.95f, 0.30f, 0.30f, 0.85f);
        static readonly Color Green = new Color32(0x3f, 0xbf, 0x7f, 255);
        static readonly Color DimTint = new(0.55f, 0.55f, 0.62f, 1);

        public bool Flying => _flying;
        public bool Visible => Shown;

        public BintCardView(int id, Transform parent)
        {
            Id = id;
            var root = new GameObject("bint-card-" + id);
            Root = root.transform;
            Root.SetParent(parent, false);

            // A card that turns is a width that goes through zero. The body owns the width; the face
            // and its decorations are children of it, so everything that belongs to the card turns
            // with it instead of being baked out.
            var b = new GameObject("body");
            _body = b.transform;
            _body.SetParent(Root, false);
            _face = b.AddComponent<SpriteRenderer>();
            _face.sprite = CardSprites.Back;

            // The card starts inactive. Apply activates it the first time Shown becomes true.
            root.SetActive(false);
        }

        /// <summary>
        /// Tells the card where it should eventually be. <paramref name="priority"/> is what decides
        /// who draws over whom — a sort order is a number, and numbers override each other when two
        /// cards want the same one.
        /// </summary>
        public void SetTarget(float x, float y, float angle, float scale, bool faceUp, bool visible, int priority)
        {
            Tx = x; Ty = y; TAngle = angle; TScale = scale;
            TargetFace = faceUp; TargetVisible = visible; Priority = priority;
            // During a flight only the goal is updated, so the landing spot can move. Pose and
            // face stay under the flight's control.
            if (_flying) return;

            // A card that becomes visible appears at its goal instead of gliding in from a stale
            // position.
            if (visible && !Shown)
            {
                X = Tx; Y = Ty; Angle = TAngle; Scale = TScale;
                Shown = true;
            }
            // Outside a flight, the face changes at once with no turn animation.
            if (ShownFace != faceUp) SetFace(faceUp);
        }

        /// <summary>Puts the card where it belongs with no motion and no flip.</summary>
        public void Snap()
        {
            _flying = false;
            X = Tx; Y = Ty; Angle = TAngle; Scale = TScale;
            Shown = TargetVisible;
            _lift = Lifted ? 1f : 0f;
            SetFace(TargetFace);
            Apply(1f);
        }

        void SetFace(bool up)
        {
            ShownFace = up;
            _face.sprite = up ? CardSprites.Face(Id) : CardSprites.Back;
        }

        /// <summary>
        /// <paramref name="hideAtEnd"/>: at its destination, just disappear.
        /// </summary>
        public void Fly(float fromX, float fromY, float fromAngle, float fromScale, bool fromFace,
                        float duration, float delay = 0, float lift = 30, float spin = 0,
                        bool hideAtEnd = false, float squash = 0.06f)
        {
            _flying = true;
            _fT = 0; _fDur = Mathf.Max(0.01f, duration); _fDelay = delay;
            _fx = fromX; _fy = fromY; _fAngle = fromAngle; _fScale = fromScale;
            _fLift = lift; _fSpin = spin;
            // The flip is judged against the TargetFace already stored, so call SetTarget before
            // Fly.
            _fFlip = fromFace != TargetFace; _fFlipped = false;
            _fHideAtEnd = hideAtEnd;
            _fSquash = squash;
            // The card is shown at its start pose at once, even while a delay is still counting
            // down.
            X = fromX; Y = fromY; Angle = fromAngle; Scale = fromScale;
            Shown = true;
            SetFace(fromFace);
            Apply(1f);
        }

        /// <summary>A card that refused to be played: shaken sideways, where it stands.</summary>
        public void Shake() { _shake = 0; }

        public void Update(float dt)
        {
            if (_shake >= 0)
            {
                _shake += dt;
                if (_shake > 0.28f) _shake = -1;
            }
            if (_land >= 0)
            {
                _land += dt;
                if (_land > 0.20f) _land = -1;
            }

            float flipX = 1f; // scale.x for the 3D-ish turn

            // While dragging, only the lift is eased here. The flight and goal easing are both
            // skipped.
            if (Dragging)
            {
                _lift = Mathf.Lerp(_lift, 1f, 1f - Mathf.Exp(-30 * dt));
            }
            else if (_flying)
            {
                // During the delay the card holds its start pose at full width, and the lift
                // easing below is skipped.
                if (_fDelay > 0)
                {
                    _fDelay -= dt;
                    Apply(1f);
                    return;
                }
                _fT += dt;
                float t = Mathf.Clamp01(_fT / _fDur);
                // Ease-out cubic. For example, t = 0.5 gives e = 0.875, so most of the travel
                // happens early.
                float e = 1f - Mathf.Pow(1f - t, 3f);

                // The quadratic Bezier control point is the midpoint raised by _fLift. From (0,0)
                // to (100,0) with lift 30, the control point is (50,-30) and e = 0.5 puts the card
                // at (50,-15).
                float midX = (_fx + Tx) * 0.5f;
                float midY = (_fy + Ty) * 0.5f - _fLift;
                float omt = 1f - e;
                X = omt * omt * _fx + 2 * omt * e * midX + e * e * Tx;
                Y = omt * omt * _fy + 2 * omt * e * midY + e * e * Ty;
                // Spin is extra rotation that unwinds to zero as e reaches 1.
                Angle = TAngle + (_fAngle - TAngle) * omt + _fSpin * omt;
                // The sine adds a bump peaking at t = 0.5 of _fSquash × TScale. It is zero at both
                // ends.
                Scale = _fScale + (TScale - _fScale) * e + Mathf.Sin(t * Mathf.PI) * _fSquash * TScale;

                if (_fFlip)
                {
                    // the turn at the middle of the flight
                    flipX = Mathf.Abs(1f - 2f * t);
                    if (!_fFlipped && t >= 0.5f) { _fFlipped = true; SetFace(TargetFace); }
                }

                if (t >= 1f)
                {
                    _flying = false;
                    flipX = 1f;
                    if (ShownFace != TargetFace) SetFace(TargetFace);
                    if (!TargetVisible || _fHideAtEnd) Shown = false;
                    _land = 0;
                    // Landed is cleared before it is invoked. A handler can set a new Landed (for
                    // example, for another Fly) without it being wiped, and each one fires once.
                    var cb = Landed; Landed = null; cb?.Invoke(this);
                }
            }
            else
            {
                // Easing independent of frame rate. At dt = 1/60, k ≈ 0.23 with Ease and ≈ 0.33
                // with HandEase.
                float k = 1f - Mathf.Exp(-((InHand ? HandEase : Ease)) * dt);
                X += (Tx - X) * k;
                Y += (Ty - Y) * k;
                Angle += (TAngle - Angle) * k;
                Scale += (TScale - Scale) * k;

                // A card heading to hidden stays drawn until it is within 1 unit of its goal on
                // both axes, so it glides out before vanishing.
                if (!TargetVisible && Shown && Mathf.Abs(Tx - X) < 1f && Mathf.Abs(Ty - Y) < 1f)
                    Shown = false;
            }

            if (!Dragging)
                _lift = Mathf.Lerp(_lift, Lifted ? 1f : 0f, 1f - Mathf.Exp(-26 * dt));

            Apply(flipX);
        }

        void Apply(float flipX)
        {
            var go = Root.gameObject;
            // The active state is touched only when it differs from Shown.
            if (go.activeSelf != Shown) go.SetActive(Shown);
            if (!Shown) return;

            float shake = 0;
            if (_shake >= 0)
            {
                float t = _shake / 0.28f;
                // Three sine cycles over 0.28 s, 6 units wide, with the amplitude fading to 60% by
                // the end.
                shake = 6f * Mathf.Sin(t * 3f * 2f * Mathf.PI) * (1f - t * 0.4f);
            }
            // X is stretched and Y divided by up to 1.05, peaking 0.10 s after landing.
            float land = _land >= 0 ? 1f + 0.05f * Mathf.Sin(_land / 0.20f * Mathf.PI) : 1f;
            float lift = _lift * BintLayout.SelectLift;

            // Y and Angle are negated because Unity's y axis points up. The lift is added after
            // Stage.Warp, raising the card by up to 24 units.
            Root.localPosition = new Vector3(X + shake, -(Stage.Warp(Y) - lift), 0);
            Root.localRotation = Quaternion.Euler(0, 0, -Angle * Mathf.Rad2Deg);

            // A fully lifted card grows by 5%.
            float scale = Scale * (1f + 0.05f * _lift);
            _body.localScale = new Vector3(scale * flipX * land, scale / land, 1);

            // Only face-up cards take the dim tint.
            _face.color = Dim && ShownFace ? DimTint : Color.white;

            Decorate(scale, flipX);
            // Flying or dragged cards use 900 so they draw above resting cards. The ×8 leaves room
            // for the decoration offsets: priority 5 gives 40 (shadow 37, halo 38, ring 41, tab
            // 42), and priority 6 starts at 48.
            int order = (_flying || Dragging ? 900 : Priority) * 8;
            if (order != _orderBase) SetOrder(order);
        }

        /// <summary>
        /// The same key as the order in Apply, without the ×8.
        /// </summary>
        public int SortKey => _flying || Dragging ? 900 : Priority;

        void SetOrder(int order)
        {
            _orderBase = order;
            _face.sortingOrder = order;                  // the card draws over everything that is under it,
            if (_shadow) _shadow.sortingOrder = order - 3; // its shadow and halo under that,
            if (_halo) _halo.sortingOrder = order - 2;
            if (_ring) _ring.sortingOrder = order + 1;   // and its selection ring and tab over the card.
            if (_tag) _tag.sortingOrder = order + 2;
        }

        /// <summary>The shadow tells the player how high a card is floating. The halo says what the rules say about it.</summary>
        void Decorate(float s, float flipX)
        {
            // Halo, ring and tab appear only on face-up cards that are not flying. The shadow
            // depends on lift alone.
            bool visible = ShownFace && !_flying;
            // Based on unscaled time, so the pulse keeps going when the time scale changes. It
            // ranges from 0.4 to 1.0.
            float pulse = 0.7f + 0.3f * Mathf.Sin(Time.unscaledTime * 5.0f);

            // The first matching state wins: Danger, then Winner, Lifted, Lit, Fresh.
            Color? halo = null, ring = null;
            if (visible && Danger) { halo = Alpha(CoralHalo, CoralHalo.a * pulse); ring = Coral; }
            else if (visible && Winner) { halo = Alpha(GoldHalo, 0.5f + 0.4f * pulse); ring = Gold; }
            else if (visible && Lifted) { halo = GoldHalo; ring = Gold; }
            else if (visible && Lit) { halo = Alpha(GoldHalo, 0.22f + 0.1f * pulse); }
            else if (visible && Fresh) { halo = Alpha(GoldHalo, 0.3f + 0.3f * pulse); ring = Green; }

            Set(ref _halo, CardSprites.Halo, halo, s, flipX, Vector2.zero);
            Set(ref _ring, CardSprites.Ring, ring, s, flipX, Vector2.zero);
            Set(ref _tag, CardSprites.Tab, visible && Marked ? Gold : null, s, flipX, new Vector2(1, 45));

            // The shadow appears once lift passes 0.02. It darkens from 0.18 to 0.48 alpha and
            // drops from -6 to -14 as the lift grows.
            Color? shadow = _lift > 0.02f ? new Color(0, 0, 0, 0.18f + 0.30f * _lift) : null;
            Set(ref _shadow, CardSprites.Shadow, shadow, s, flipX, new Vector2(0, -6 - 8 * _lift));
        }

        void Set(ref SpriteRenderer r, Sprite sprite, Color? color, float s, float flipX, Vector2 offset)
        {
            // A null colour hides the renderer but keeps it for reuse.
            if (color == null)
            {
                if (r && r.enabled) r.enabled = false;
                return;
            }
            if (r == null)
            {
                // Decorations are created lazily under Root and mirrored through their own scale.
                // Resetting _orderBase makes the next order check assign an order to the new
                // renderer.
                var go = new GameObject(sprite.name);
                go.transform.SetParent(Root, false);
                r = go.AddComponent<SpriteRenderer>();
                r.sprite = sprite;
                _orderBase = int.MinValue;
            }
            if (!r.enabled) r.enabled = true;
            r.color = color.Value;

            var t = r.transform;
            // The offset is scaled and mirrored with flipX so it follows the card's turn.
            t.localPosition = new Vector3(offset.x * s * flipX, offset.y * s, 0);
            t.localScale = new Vector3(s * flipX, s, 1);
        }

        static Color Alpha(Color c, float a) { c.a = a; return c; }

        /// <summary>
        /// Hit test in the card's own X/Y space. The point is moved up by the lift, rotated by
        /// -Angle into the card's frame, then checked against a 64×90 box scaled by Scale (±32 by
        /// ±45 at scale 1).
        /// </summary>
        public bool Contains(float x, float y)
        {
            if (!Shown) return false;
            float lift = _lift * BintLayout.SelectLift;
            float rx = x - X, ry = y - (Y - lift);
            float cos = Mathf.Cos(-Angle), sin = Mathf.Sin(-Angle);
            float lx = rx * cos - ry * sin, ly = rx * sin + ry * cos;
            return Mathf.Abs(lx) <= 64f * Scale / 2f
                && Mathf.Abs(ly) <= 90f * Scale / 2f;
        }
    }
}
