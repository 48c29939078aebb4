/*
 * Moves one card sprite toward a target pose, writes that pose to its Unity transform, and draws
 * the highlight overlays around it. Layout code sets the target through SetTarget and may start a
 * flight with Fly or a somersault with Somersault; then Update must be called every frame. Update
 * runs exactly one motion mode (drag hold, somersault, flight, or exponential easing) and always
 * ends in Apply, which adds the shake and landing squash and refreshes the overlays. Overlay
 * renderers are created lazily and share one sorting base. Landed fires once when a flight or
 * somersault ends and is cleared before it is invoked.
 */
using System;
using Fenverel.Core.UI;
using Fenverel.Domain;
using UnityEngine;

namespace Fenverel.Table
{
    public sealed class CardView
    {
        public readonly int Id;
        public readonly Transform Root;

        private readonly SpriteRenderer _face;
        private readonly Transform _body;

        private SpriteRenderer _halo;
        private SpriteRenderer _ring;
        private SpriteRenderer _tab;
        private SpriteRenderer _add;
        private SpriteRenderer _mark;
        private SpriteRenderer _shadow;

        /// <summary>
        /// Target pose copied in by SetTarget; the current pose fields below chase these values and
        /// never write them.
        /// </summary>
        public float Tx;
        public float Ty;
        public float TAngle;
        public bool TargetFace;
        public bool TargetVisible;

        public CardZone Zone;
        public int Priority;

        /// <summary>
        /// Current drawn pose in layout units with Angle in radians; Apply negates Y after passing
        /// it through Stage.Warp.
        /// </summary>
        public float X;
        public float Y;
        public float Angle;
        public float TScale = 1f;
        public bool ShownFace;
        public bool Shown;
        /// <summary>
        /// True while the meld-specific face sprite is shown, so a face-up card that enters or
        /// leaves the meld zone gets its sprite swapped even though ShownFace is unchanged.
        /// </summary>
        private bool _meldFace;

        public bool Selected;
        public bool Glow;
        public bool Addable;
        public int MeldId = -1;

        public float Scale = 1f;

        public bool PickedUp;
        public bool Dragging;
        private bool _wasDragging;

        /// <summary>
        /// Flight state captured by Fly; the duration and delay held here have already been
        /// multiplied by FlightScale.
        /// </summary>
        private bool _flying;
        private float _fT;
        private float _fDur;
        private float _fDelay;
        private float _fx;
        private float _fy;
        private float _fAngle;
        private float _fScale;
        private float _fLift;
        private float _fSpin;
        private bool _fFlip;
        private bool _fHideAtEnd;

        // A "gather" heads back down to the hand, so its face is already known — hold it,
        // or the card flips full-size the opposite way up on the kick.
        private bool _fFaceDuring;
        private bool _fFaceAtStart;
        private bool _fFlipped;
        private float _fSquash;
        public System.Action<CardView> Landed;

        private const float Ease = 18f;
        private const float HandEase = 28f;

        /// <summary>
        /// int.MinValue means no sorting order has been applied yet, which forces SetOrder on the
        /// next Apply.
        /// </summary>
        private int _orderBase = int.MinValue;

        /// <summary>
        /// Starts as -1 so the first comparison with a palette shape never matches.
        /// </summary>
        private MarkShape _markShape = (MarkShape)(-1);
        public int GroupColor = -1;
        /// <summary>
        /// Every Fly duration and delay is multiplied by this factor; for example, a requested 0.5
        /// s flight lasts 0.31 s.
        /// </summary>
        public const float FlightScale = 0.62f;
        /// <summary>
        /// After landing, the body is widened and flattened by up to LandPop over LandTime seconds;
        /// at 0.1 s the x scale is 1.07 and the y scale is 1/1.07.
        /// </summary>
        private const float LandTime = 0.2f;
        private const float LandPop = 0.07f;
        /// <summary>
        /// True for both flights and somersaults, so callers treat either one as busy.
        /// </summary>
        public bool Flying => _flying || _som;

        public float FlipX { get; private set; } = 1f;

        /// <summary>
        /// Shake and landing timers in seconds, with -1 meaning idle.
        /// </summary>
        private float _shake = -1f;
        private float _land = -1f;
        /// <summary>
        /// A picked-up card eases to 8 units less Y than its target. This happens only in the
        /// easing path.
        /// </summary>
        private const float PickLift = 8f;

        /// <summary>
        /// Builds a root with a child body that holds the face renderer. Overlays are later
        /// parented to the root, not the body, so the landing squash leaves them alone. The root
        /// stays inactive until Apply first shows it.
        /// </summary>
        public CardView(int id, Transform parent)
        {
            Id = id;
            var root = new GameObject("card-" + id);
            Root = root.transform;
            Root.SetParent(parent, false);

            var body = new GameObject("body");
            _body = body.transform;
            _body.SetParent(Root, false);
            _face = body.AddComponent<SpriteRenderer>();
            _face.sprite = CardSprites.Back;
            root.SetActive(false);
        }

        public bool Visible => Shown;

        /// <summary>
        /// Always copies the whole pose, but during a flight or somersault it leaves the current
        /// pose and face to that motion, which reads Tx, Ty and TargetFace as its destination when
        /// it ends.
        /// </summary>
        public void SetTarget(CardPose p)
        {
            Tx = p.X;
            Ty = p.Y;
            TAngle = p.Angle;
            TScale = p.Scale;
            TargetFace = p.FaceUp;
            TargetVisible = p.Visible;

            Selected = p.Selected;
            Glow = p.Glow;
            Addable = p.Addable;
            // Index; shown = GroupPalette.Colors[this % 6] (colour) plus GroupPalette.Shapes[this % 6] (shape, hand only).
            GroupColor = p.GroupColor;
            Zone = p.Zone;
            MeldId = p.MeldId;
            Priority = p.Priority;

            if (_flying || _som)
                return;

            // On first becoming visible the card jumps straight to its target instead of easing in
            // from stale coordinates.
            if (TargetVisible && !Shown)
            {
                X = Tx;
                Y = Ty;
                Angle = TAngle;
                Scale = TScale;
                Shown = true;
            }
            // The face is also refreshed when only the zone changes, such as a face-up card moving
            // into the meld zone.
            if (ShownFace != TargetFace || _meldFace != (TargetFace && Zone == CardZone.Meld))
                SetFace(TargetFace);
        }

        /// <summary>
        /// Cancels any flight or somersault and jumps to the target. Apply(1f) also removes any
        /// flip squeeze, but running shake or landing timers keep going.
        /// </summary>
        public void Snap()
        {
            _flying = false;
            _som = false;
            X = Tx;
            Y = Ty;
            Angle = TAngle;
            Scale = TScale;
            Shown = TargetVisible;
            SetFace(TargetFace);
            Apply(1f);
        }

        /// <summary>
        /// Picks one of three sprites: the back, the meld face when face up in the meld zone, or
        /// the normal face.
        /// </summary>
        private void SetFace(bool up)
        {
            var meldFace = up && Zone == CardZone.Meld;
            ShownFace = up;
            _meldFace = meldFace;
            _face.sprite = !up ? CardSprites.Back
                : meldFace ? CardSprites.MeldFace(Id) : CardSprites.Face(Id);
        }

        /// <summary>
        /// Flies from the given pose to the current target. TargetFace must already be set, because
        /// the mid-flight flip is decided here from fromFace against TargetFace. The duration is
        /// clamped to at least 0.01 s after scaling, so progress never divides by zero.
        /// </summary>
        public void Fly(float fromX, float fromY, float fromAngle, float fromScale, bool fromFace,
            float duration, float delay = 0f, float lift = 40f, float spin = 0f,
            bool faceDuring = false, bool hideAtEnd = false, float squash = 0.08f)
        {
            _som = false;
            _flying = true;
            _fT = 0f;
            _fDur = Mathf.Max(0.01f, duration * FlightScale);
            _fDelay = delay * FlightScale;
            _fx = fromX;
            _fy = fromY;
            _fAngle = fromAngle;
            _fScale = fromScale;
            _fLift = lift;
            _fSpin = spin;
            _fFaceAtStart = fromFace;
            _fFaceDuring = faceDuring;
            // With faceDuring the card keeps its shown face all the way and only takes the target
            // face on landing, so it never flips mid-air.
            _fFlip = !faceDuring && fromFace != TargetFace;
            _fFlipped = false;
            _fHideAtEnd = hideAtEnd;
            _fSquash = squash;
            X = fromX;
            Y = fromY;
            Angle = fromAngle;
            Scale = fromScale;
            Shown = true;
            SetFace(faceDuring || fromFace);
            Apply(1f);
        }

        /// <summary>
        /// Restarts a 0.3 s horizontal wobble. It is independent of motion mode.
        /// </summary>
        public void Shake() => _shake = 0f;

        public bool Somersaulting => _som;

        /// <summary>
        /// Starts a scripted somersault that always begins face up. With reduced set, it is only a
        /// short drop onto the target. The duration is clamped to at least 0.1 s.
        /// </summary>
        public void Somersault(float fromX, float fromY, float fromAngle, float fromScale,
            float duration, bool reduced)
        {
            _flying = false;
            _som = true;
            _somShort = reduced;
            _sT = 0f;
            _sDur = Mathf.Max(0.1f, duration);
            _sx = fromX;
            _sy = fromY;
            _sAngle = fromAngle;
            _sScale = fromScale;
            X = fromX;
            Y = fromY;
            Angle = fromAngle;
            Scale = fromScale;
            Shown = true;
            SetFace(true);
            Apply(1f);
        }

        private bool _som;
        private bool _somShort;
        private float _sT;
        private float _sDur;
        private float _sx;
        private float _sy;
        private float _sAngle;
        private float _sScale;
        /// <summary>
        /// When set, the card is hidden for the whole somersault while its state still advances.
        /// </summary>
        public bool Mirrored;
        /// <summary>
        /// Peak somersault size as a multiple of the target scale.
        /// </summary>
        private const float SomBig = 3.5f;

        /// <summary>
        /// Advances the somersault by progress p and returns the width factor for Apply. The phases
        /// are: 0–0.2 wind-up, 0.2–0.25 hold at a lifted point at 3.5× scale, 0.25–0.82 ease-out
        /// arc toward a fixed peak while spinning, and 0.82–1 ease-in onto the target. Apart from
        /// the target terms, the positions are fixed layout coordinates, not offsets from the
        /// start.
        /// </summary>
        private float SomersaultStep(float dt)
        {
            _sT += dt;
            const float anticipate = 0.2f;
            const float liftX = 170f;
            const float liftY = -220f;
            const float peakX = 422f;
            const float flight = 0.57f;
            float p = Mathf.Clamp01(_sT / _sDur);
            float big = TScale * SomBig;
            float flipX = 1f;

            if (_somShort)
            {
                // Quadratic ease-in from 70 units short of the target at 1.5× scale. At p = 0.5, v
                // = 0.25, which gives Y = Ty − 52.5 and scale 1.375·TScale.
                float v = p * p;
                X = Tx;
                Y = Mathf.Lerp(Ty - 70f, Ty, v);
                Scale = Mathf.Lerp(TScale * 1.5f, TScale, v);
                Angle = TAngle;
            }
            else if (p < anticipate)
            {
                float k = p / anticipate;
                float e = k * k;
                X = Mathf.Lerp(_sx, _sx + 40f, e);
                Y = Mathf.Lerp(_sy, -150f, e);
                Scale = Mathf.Lerp(_sScale, _sScale * 1.25f, e);
                Angle = _sAngle + e * Mathf.PI * 1.2f;
            }
            else if (p < 0.25f)
            {
                X = Tx + liftX;
                Y = liftY;
                Scale = big;
            }
            else if (p < 0.25f + flight)
            {
                float k = (p - 0.25f) / flight;
                // Cubic ease-out, so most of the travel happens early in the arc.
                float e = 1f - (1f - k) * (1f - k) * (1f - k);
                X = Mathf.Lerp(Tx + liftX, peakX + 40f, e);
                Y = Mathf.Lerp(liftY + 50f, 168f, e);
                Scale = Mathf.Lerp(big, big * 0.82f, e);
                // cos(e·3π) crosses zero at e = 1/6, 1/2 and 5/6. The card shows its face while
                // cos ≤ 0 and its back otherwise, so it turns three half-turns.
                float cos = Mathf.Cos(e * Mathf.PI * 3f);
                // The width bottoms out at 0.06 instead of zero at the edge-on moment, which is
                // also when the face swaps.
                flipX = Mathf.Max(0.06f, Mathf.Abs(cos));
                bool faceUp = cos <= 0f;
                if (faceUp != ShownFace)
                    SetFace(faceUp);
                Angle = (1f - e) * 0.9f - 0.12f * Mathf.Sin(e * Mathf.PI);
            }
            else
            {
                if (!ShownFace)
                    SetFace(true);
                // Remaps the last 18% of the time to k from 0 to 1.
                float k = (p - 0.25f - flight) / (1f - 0.25f - flight);
                float e = k * k * k;
                X = Mathf.Lerp(peakX + 40f, Tx, e);
                Y = Mathf.Lerp(168f, Ty, e);
                Scale = Mathf.Lerp(big * 0.82f, TScale, e);
                Angle = Mathf.Lerp(-0.05f, TAngle, e);
            }

            // At the end the card snaps exactly onto the target, takes the target face, starts the
            // landing bounce and fires Landed once.
            if (p >= 1f)
            {
                _som = false;
                X = Tx;
                Y = Ty;
                Scale = TScale;
                Angle = TAngle;
                if (ShownFace != TargetFace)
                    SetFace(TargetFace);
                _land = 0f;
                var cb = Landed;
                Landed = null;
                cb?.Invoke(this);
                return 1f;
            }
            return flipX;
        }

        /// <summary>
        /// Advances the shake and landing timers first, then exactly one motion mode. While
        /// Dragging, the pose fields are left as they are.
        /// </summary>
        public void Update(float dt)
        {
            if (_shake >= 0f)
            {
                _shake += dt;
                if (_shake > 0.3f) _shake = -1f;
            }
            if (_land >= 0f)
            {
                _land += dt;
                if (_land > LandTime) _land = -1f;
            }

            float flipX = 1f;
            if (Dragging)
            {
                _wasDragging = true;
            }
            else if (_som)
            {
                flipX = SomersaultStep(dt);
            }
            else if (_flying)
            {
                // During the delay the card is held and drawn at its start pose, and flight
                // progress does not advance.
                if (_fDelay > 0f)
                {
                    _fDelay -= dt;
                    Apply(1f);
                    return;
                }

                _fT += dt;
                float p = Mathf.Clamp01(_fT / _fDur);
                // Ease-out with exponent 3.4; at p = 0.5, e ≈ 0.905, so most of the distance is
                // covered early.
                float e = 1f - Mathf.Pow(1f - p, 3.4f);

                // The Bezier control point is the midpoint of start and target, shifted by −_fLift
                // in Y.
                float mx = (_fx + Tx) * 0.5f;
                float my = (_fy + Ty) * 0.5f - _fLift;

                float a = 1f - e;
                // Quadratic Bezier from the start through the control point to the target.
                X = a * a * _fx + 2f * a * e * mx + e * e * Tx;
                Y = a * a * _fy + 2f * a * e * my + e * e * Ty;
                // Both the start-angle offset and the extra spin decay linearly in a, so the angle
                // equals TAngle on landing.
                Angle = TAngle + (_fAngle - TAngle) * a + _fSpin * a;
                // A sine bump adds up to _fSquash·TScale at mid-flight, for example 0.08·TScale
                // with the default.
                Scale = _fScale + (TScale - _fScale) * e + Mathf.Sin(p * Mathf.PI) * _fSquash * TScale;

                if (_fFlip)
                {
                    // Width runs 1→0→1 linearly, and the face swaps at p = 0.5, when the card is
                    // edge-on.
                    flipX = Mathf.Abs(1f - 2f * p);
                    if (!_fFlipped && p >= 0.5f)
                    {
                        _fFlipped = true;
                        SetFace(TargetFace);
                    }
                }

                if (p >= 1f)
                {
                    _flying = false;
                    flipX = 1f;
                    // faceDuring flights held a face that may not be the target face, so landing
                    // always applies TargetFace.
                    if (_fFaceDuring || ShownFace != TargetFace)
                        SetFace(TargetFace);
                    if (!TargetVisible)
                        Shown = false;
                    _land = 0f;
                    var cb = Landed;
                    Landed = null;
                    cb?.Invoke(this);
                }
            }
            else
            {
                // Frame-rate-independent exponential smoothing. At dt = 1/60, k ≈ 0.26 with Ease
                // 18 and ≈ 0.37 with HandEase 28.
                float ease = Zone == CardZone.Hand ? HandEase : Ease;
                float k = 1f - Mathf.Exp(-ease * dt);
                float lift = PickedUp ? PickLift : 0f;
                X += (Tx - X) * k;
                Y += (Ty - lift - Y) * k;
                Angle += (TAngle - Angle) * k;
                Scale += (TScale - Scale) * k;

                // Off-table cards are hidden only once they come within 1 unit of their target.
                // Hand cards are never hidden here.
                if (!TargetVisible && Shown && Zone != CardZone.Hand && Mathf.Abs(Tx - X) < 1f && Mathf.Abs(Ty - Y) < 1f)
                    Shown = false;
            }

            Apply(flipX);
        }

        /// <summary>
        /// Writes the current pose and overlays to the scene graph. It runs even when nothing
        /// moved, so pulses and timers stay animated.
        /// </summary>
        private void Apply(float flipX)
        {
            FlipX = flipX;

            var go = Root.gameObject;
            bool show = Shown && !(Mirrored && _som);
            if (go.activeSelf != show) go.SetActive(show);
            // Hidden cards skip all transform, overlay and order work.
            if (!Shown) return;

            float shakeX = 0f;
            if (_shake >= 0f)
            {
                float k = _shake / 0.3f;
                // Three oscillations over 0.3 s, with the amplitude of 6 fading to 60% by the end.
                shakeX = 6f * Mathf.Sin(k * 3f * 2f * Mathf.PI) * (1f - k * 0.4f);
            }

            float dragLift = Dragging ? 1.06f : 1f;
            float land = _land >= 0f ? 1f + LandPop * Mathf.Sin((_land / LandTime) * Mathf.PI) : 1f;

            Root.localPosition = new Vector3(X + shakeX, -Stage.Warp(Y), 0f);
            Root.localRotation = Quaternion.Euler(0f, 0f, -Angle * Mathf.Rad2Deg);

            float s = Scale * dragLift;
            // The landing squash widens x and narrows y by the same factor, so the area stays
            // constant.
            _body.localScale = new Vector3(s * flipX * land, s / land, 1f);

            Decorate(s, flipX);

            // Multiplying by 8 leaves room for the overlay offsets −3 to +4 without overlapping a
            // neighbouring card's range. Flying and dragged cards sort as 900 and somersaults as
            // 960, above ordinary priorities below those values.
            int order = (_som ? 960 : _flying || Dragging ? 900 : Priority) * 8;
            if (order != _orderBase)
                SetOrder(order);
        }

        private void SetOrder(int order)
        {
            _orderBase = order;
            _face.sortingOrder = order;
            if (_shadow != null) _shadow.sortingOrder = order - 3;
            if (_halo != null) _halo.sortingOrder = order - 2;
            if (_ring != null) _ring.sortingOrder = order + 1;
            if (_tab != null) _tab.sortingOrder = order + 2;
            if (_add != null) _add.sortingOrder = order + 3;
            if (_mark != null) _mark.sortingOrder = order + 4;
        }

        private static readonly Color Gold = new Color32(233, 190, 110, 255);
        private static readonly Color GoldHalo = new Color(0.914f, 0.745f, 0.431f, 0.55f);
        private static readonly Color TakeRing = PlayPalette.Take;
        private static readonly Color TakeHalo = new Color(PlayPalette.Take.r, PlayPalette.Take.g, PlayPalette.Take.b, 0.85f);

        /// <summary>
        /// Overlays appear only for face-up cards at rest, with a group colour as the one
        /// exception. Precedence is selection, then glow, then group colour; for the ring, addable
        /// comes last.
        /// </summary>
        private void Decorate(float s, float flipX)
        {
            bool faceUp = ShownFace && !_flying && !_som;

            // The group index wraps at 6; for example, GroupColor 8 uses palette entry 2.
            int groupColorIndex = faceUp && GroupColor >= 0 ? GroupColor % 6 : -1;
            Color? groupColor = groupColorIndex >= 0 ? GroupPalette.Colors[groupColorIndex] : null;

            // Swings between 0.5 and 1.0 on unscaled time, so the glow keeps pulsing even when the
            // time scale is 0.
            float pulse = 0.75f + 0.25f * Mathf.Sin(Time.unscaledTime * 4f);

            Color? halo = null;
            if (faceUp && Selected) halo = GoldHalo;
            else if (faceUp && Glow) halo = Alpha(TakeHalo, TakeHalo.a * pulse);
            else if (groupColor.HasValue) halo = Alpha(groupColor.Value, 0.55f);
            Set(ref _halo, CardSprites.Halo, halo, s, flipX, Vector2.zero);

            Color? ring = null;
            if (faceUp && Selected) ring = Gold;
            else if (faceUp && Glow) ring = Alpha(TakeRing, 0.7f + 0.3f * pulse);
            else if (groupColor.HasValue) ring = groupColor.Value;
            else if (faceUp && Addable) ring = PlayPalette.Addable;
            Set(ref _ring, CardSprites.Ring, ring, s, flipX, Vector2.zero);

            Set(ref _tab, CardSprites.Tab, groupColor, s, flipX, new Vector2(1f, 45f));
            Set(ref _add, CardSprites.Add, faceUp && Addable ? Color.white : null, s, flipX,
                new Vector2(23f, 36f));

            // The shape mark is drawn only for hand cards; elsewhere the group shows by colour
            // alone.
            if (groupColorIndex >= 0 && Zone == CardZone.Hand)
            {
                var shape = GroupPalette.Shapes[groupColorIndex];
                // When an existing mark's shape changes, only its sprite is replaced.
                if (_mark != null && shape != _markShape)
                    _mark.sprite = CardSprites.Mark(shape);

                if (_mark == null)
                    Set(ref _mark, CardSprites.Mark(shape), groupColor, s, flipX, MarkAt);
                else
                    Set(ref _mark, _mark.sprite, groupColor, s, flipX, MarkAt);

                _markShape = shape;
            }
            else
            {
                Set(ref _mark, null, null, s, flipX, MarkAt);
            }

            // The shadow appears only while the card is dragged or picked up.
            Color? shadow = Dragging || PickedUp ? new Color(0f, 0f, 0f, 0.45f) : null;
            Set(ref _shadow, CardSprites.Shadow, shadow, s, flipX, new Vector2(0f, -8f));
        }

        private static readonly Vector2 MarkAt = new Vector2(-21f, -31f);

        /// <summary>
        /// A null colour disables an existing renderer and never creates one. The first non-null
        /// colour creates a child renderer and resets _orderBase; because Decorate runs before the
        /// order check in Apply, the new renderer gets its sorting offset in the same frame.
        /// Offsets scale with s, and x offsets also scale with flipX.
        /// </summary>
        private void Set(ref SpriteRenderer r, Sprite sprite, Color? color, float s, float flipX, Vector2 offset)
        {
            if (color == null)
            {
                if (r != null && r.enabled)
                    r.enabled = false;
                return;
            }

            if (r == null)
            {
                var go = new GameObject(sprite.name);
                go.transform.SetParent(Root, false);
                r = go.AddComponent<SpriteRenderer>();
                r.sprite = sprite;
                _orderBase = int.MinValue;
            }
            if (!r.enabled) r.enabled = true;
            r.color = color.Value;

            var t = r.transform;
            t.localPosition = new Vector3(offset.x * s * flipX, offset.y * s, 0f);
            t.localScale = new Vector3(s * flipX, s, 1f);
        }

        /// <summary>
        /// Rotates the point into the card's local frame and compares it with the half-extents,
        /// plus any slack. Meld cards are 34×68 and others 64×90 before scaling, so a hand card at
        /// scale 1 accepts |lx| ≤ 32 and |ly| ≤ 45. Hidden cards never match.
        /// </summary>
        public bool Contains(float x, float y, float slack = 0f)
        {
            if (!Shown) return false;
            float dx = x - X;
            float dy = y - Y;
            float c = Mathf.Cos(-Angle);
            float si = Mathf.Sin(-Angle);
            float lx = dx * c - dy * si;
            float ly = dx * si + dy * c;
            float halfW = (Zone == CardZone.Meld ? 34f : 64f) * Scale / 2f + slack;
            float halfH = (Zone == CardZone.Meld ? 68f : 90f) * Scale / 2f + slack;
            return Mathf.Abs(lx) <= halfW && Mathf.Abs(ly) <= halfH;
        }

        private static Color Alpha(Color c, float a) => new Color(c.r, c.g, c.b, a);

        /// <summary>
        /// The same base that Apply multiplies by 8 for sorting.
        /// </summary>
        public int SortKey => _som ? 960 : _flying || Dragging ? 900 : Priority;
    }
}
