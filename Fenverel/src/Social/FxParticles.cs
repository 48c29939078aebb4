/*
 * Animates short-lived sparks, confetti and hearts over a given layer, using a fixed ring of
 * pre-made elements beside a parallel array of particle state. The public emitters call Spawn,
 * which claims the next ring slot, styles its element and resumes one 16 ms scheduled Step. Step
 * applies drag and gravity, retires expired particles and pauses itself when none remain. Apply
 * maps each particle's age to position, rotation, opacity and scale.
 */
using Fenverel.Core.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace Fenverel.Social
{
    // A small particle pool over an FX layer: pooled visual
    // elements driven by ONE scheduled tick. Sparks, confetti
    // bursts, confetti rain and floating hearts.
    public sealed class FxParticles
    {
        enum Kind { Spark, Confetti, Heart, Coin }
        /// <summary>
        /// Per-particle state in layer pixels and seconds: Vy is positive downward, Vr is in
        /// degrees per second, and Age runs from 0 up to Life. Sway and Phase add a sideways wobble
        /// that only Apply uses.
        /// </summary>
        struct P { public bool Alive; public Kind Kind; public float X, Y, Vx, Vy, Rot, Vr, Age, Life, Size, Gravity, Drag, Sway, Phase; }

        static readonly Color[] Confetti = { KkColors.Gold500, KkColors.Gold300, KkColors.Coral, KkColors.CoralLight, Color.white, KkColors.Hex(0xB86BD9), KkColors.Hex(0x7FD9C4) };

        readonly VisualElement _layer;
        readonly VisualElement[] _els;
        readonly P[] _ps;
        readonly IVisualElementScheduledItem _tick;
        float _last;
        int _next, _alive;

        public FxParticles(VisualElement layer, int capacity = 96)
        {
            _layer = layer; _els = new VisualElement[capacity]; _ps = new P[capacity];
            for (var i = 0; i < capacity; i++)
            {
                // Every element is created once and hidden, and picking is ignored so particles
                // never block input on the layer.
                var el = new VisualElement { pickingMode = PickingMode.Ignore };
                el.style.position = Position.Absolute; el.style.left = 0; el.style.top = 0;
                el.style.display = DisplayStyle.None;
                el.style.transformOrigin = new StyleTransformOrigin(new TransformOrigin(Length.Percent(50), Length.Percent(50)));
                layer.Add(el); _els[i] = el;
            }
            _tick = layer.schedule.Execute(Step).Every(16);
            // Paused from the start; Spawn resumes it and Step pauses it again once no particle is
            // alive.
            _tick.Pause();
        }

        /// <summary>
        /// Slots are reused in ring order, so past capacity the oldest slot is overwritten even if
        /// it is still alive, and _alive only grows when the reused slot was dead. With capacity
        /// 96, the 97th spawn reuses slot 0.
        /// </summary>
        int Take() { var i = _next; _next = (_next + 1) % _ps.Length; if (!_ps[i].Alive) _alive++; return i; }

        void Spawn(Kind kind, float x, float y, float vx, float vy, float size, float life, float gravity, float drag, Color tint, string tex)
        {
            var id = Take();
            _ps[id] = new P { Alive = true, Kind = kind, X = x, Y = y, Vx = vx, Vy = vy,
                Rot = Random.Range(0f, 360f), Vr = Random.Range(-360f, 360f), Age = 0, Life = life, Size = size,
                Gravity = gravity, Drag = drag, Sway = kind == Kind.Confetti ? Random.Range(20f, 60f) : 0f, Phase = Random.Range(0f, 6.28f) };
            var el = _els[id];
            el.style.width = size; el.style.height = kind == Kind.Confetti ? size * .55f : size;
            if (tex != null)
            {
                el.style.backgroundImage = new StyleBackground(KkUi.Tex(tex));
                el.style.unityBackgroundImageTintColor = tint;
                el.style.backgroundColor = new StyleColor(new Color(0, 0, 0, 0));
                el.Radius(0);
            }
            else
            {
                el.style.backgroundImage = new StyleBackground(StyleKeyword.None);
                el.style.backgroundColor = tint;
                el.Radius(kind == Kind.Coin ? size / 2 : 1.5f);
            }
            el.style.display = DisplayStyle.Flex;
            Apply(id);
            // Resetting _last before resuming keeps the first Step from counting the whole idle
            // gap as its time step.
            if (_alive > 0) { _last = Time.realtimeSinceStartup; _tick.Resume(); }
        }

        /// <summary>A radial burst of sparks (and confetti).</summary>
        public void Burst(Vector2 at, int count, float speed, bool confetti = true)
        {
            // Reduced motion keeps a third of the particles by integer division, so a count of 2
            // spawns none.
            if (KkMotion.Reduced) count = count / 3;
            for (var i = 0; i < count; i++)
            {
                var a = Random.Range(0f, Mathf.PI * 2);
                var s = speed * Random.Range(.45f, 1f);
                // With confetti on, every third particle (i = 0, 3, 6…) is confetti with an extra
                // upward kick of 60 and strong gravity. The rest are textured sparks alternating
                // gold and white.
                if (confetti && i % 3 == 0)
                    Spawn(Kind.Confetti, at.x, at.y, Mathf.Cos(a) * s, Mathf.Sin(a) * s - 60, Random.Range(7f, 11f), Random.Range(1.1f, 1.7f), 260, 1.6f, Confetti[Random.Range(0, Confetti.Length)], null);
                else
                    Spawn(Kind.Spark, at.x, at.y, Mathf.Cos(a) * s, Mathf.Sin(a) * s, Random.Range(10f, 22f), Random.Range(.6f, 1.1f), 40, 2.2f, i % 2 == 0 ? KkColors.Gold300 : Color.white, "gfx_spark");
            }
        }

        /// <summary>Confetti falling from above a width.</summary>
        public void Rain(int count, float width, float top = -10)
        {
            if (KkMotion.Reduced) count = count / 3;
            for (var i = 0; i < count; i++)
            {
                var x = Random.Range(0f, width);
                Spawn(Kind.Confetti, x, top - Random.Range(0f, 160f), Random.Range(-30f, 30f), Random.Range(60f, 140f), Random.Range(7f, 12f), Random.Range(2.4f, 3.6f), 60, .4f, Confetti[Random.Range(0, Confetti.Length)], null);
            }
        }

        /// <summary>One short-lived spark.</summary>
        public void Trail(Vector2 at)
        {
            Spawn(Kind.Spark, at.x, at.y, Random.Range(-20f, 20f), Random.Range(-20f, 20f), Random.Range(8f, 14f), .45f, 0, 3f, KkColors.Gold300, "gfx_spark");
        }

        /// <summary>A heart floating up.</summary>
        public void Float(Vector2 at, Color tint, string tex = "gfx_heart", float size = 26)
        {
            Spawn(Kind.Heart, at.x, at.y, Random.Range(-18f, 18f), Random.Range(-120f, -80f), size * Random.Range(.85f, 1.2f), Random.Range(1.3f, 1.8f), -10, .6f, tint, tex);
            // Spawn has already advanced _next, so the slot just filled is one behind it: with
            // capacity 96 and _next at 0, this gives 95.
            _ps[(_next + _ps.Length - 1) % _ps.Length].Vr = Random.Range(-40f, 40f);
            _ps[(_next + _ps.Length - 1) % _ps.Length].Rot = Random.Range(-15f, 15f);
            _ps[(_next + _ps.Length - 1) % _ps.Length].Sway = 14;
        }

        void Step()
        {
            var now = Time.realtimeSinceStartup;
            // dt is capped at 0.05 s so a hitch does not make particles jump far in one step.
            var dt = Mathf.Min(.05f, now - _last); _last = now;
            for (var i = 0; i < _ps.Length; i++)
            {
                if (!_ps[i].Alive) continue;
                ref var p = ref _ps[i];
                p.Age += dt;
                if (p.Age >= p.Life) { p.Alive = false; _alive--; _els[i].style.display = DisplayStyle.None; continue; }
                // Damping scales with dt: drag 1.6 at dt 0.016 keeps about 97.5% of the speed.
                // Gravity is added to Vy only, so the negative gravity of hearts pulls them
                // upward.
                var damp = Mathf.Exp(-p.Drag * dt);
                p.Vx *= damp; p.Vy = p.Vy * damp + p.Gravity * dt;
                p.X += p.Vx * dt; p.Y += p.Vy * dt; p.Rot += p.Vr * dt;
                Apply(i);
            }
            if (_alive <= 0) { _alive = 0; _tick.Pause(); }
        }

        void Apply(int i)
        {
            ref var p = ref _ps[i];
            var el = _els[i];
            var t = p.Age / p.Life;
            var sway = p.Sway > 0 ? Mathf.Sin(p.Phase + p.Age * 5) * p.Sway * .25f : 0;
            // Offset by half the size so the stored position is the element's centre; the sway is
            // added on x only.
            el.style.translate = new Translate(p.X + sway - p.Size / 2, p.Y - p.Size / 2);
            el.style.rotate = new Rotate(new Angle(p.Rot, AngleUnit.Degree));
            float alpha;
            float scale;
            // Hearts fade and grow in over the first 15% of life (0.4 + 4 × 0.15 reaches scale
            // 1.0) and fade out over the last 40%. Sparks fade as 1 − t² and shrink to 0.4. Other
            // kinds fade only in the last 20%.
            switch (p.Kind)
            {
                case Kind.Spark: alpha = 1 - t * t; scale = 1 - .6f * t; break;
                case Kind.Heart: alpha = t < .15f ? t / .15f : 1 - Mathf.Max(0, (t - .6f) / .4f); scale = t < .15f ? .4f + 4 * t : 1; break;
                default: alpha = t < .8f ? 1 : 1 - (t - .8f) / .2f; scale = 1; break;
            }
            el.style.opacity = alpha;
            el.style.scale = new Scale(new Vector2(scale, scale));
        }

        public void Clear()
        {
            for (var i = 0; i < _ps.Length; i++) { _ps[i].Alive = false; _els[i].style.display = DisplayStyle.None; }
            _alive = 0; _tick.Pause();
        }

        public VisualElement Layer => _layer;
    }
}
