/*
 * Builds three particle systems and one flash sprite under the table transform in the constructor,
 * then fires bursts on demand: Sparkle at one point, Shower and Confetti over fixed table-local
 * regions, and Flash as a timed wash. Particles come only from single Emit calls whose EmitParams
 * set position, velocity, lifetime and size, so the systems never emit on their own. Every effect
 * draws from one seeded random generator, so the burst sequence repeats from run to run. Clear
 * drops live particles and Stop cancels the flash tween. A small static hook builds an optional UI
 * Toolkit element.
 */
using System;
using PrimeTween;
using UnityEngine;

namespace Fenverel.Table
{
    /// <summary>World-space bursts parented to the play table: sparks and stars for a declared
    /// meld, confetti and a full-table flash for a win.</summary>
    public sealed class TableFx
    {
        /// <summary>
        /// Sorting order of the spark layer. Stars and confetti sit just above it, and the flash at
        /// 9490 sits below all three, so particles draw over the wash.
        /// </summary>
        public const int SparkOrder = 9500;
        private readonly ParticleSystem _sparks, _stars, _confetti;
        private readonly SpriteRenderer _flash;
        /// <summary>
        /// The fixed seed 7 gives the same sequence of positions, sizes and colors every time a
        /// TableFx is created.
        /// </summary>
        private readonly System.Random _rng = new System.Random(7);
        /// <summary>
        /// Confetti picks one of these per piece. The confetti material is tinted plain white, so
        /// these colors show as given.
        /// </summary>
        private static readonly Color[] ConfettiColors =
        {
            new Color32(255, 94, 94, 255), new Color32(233, 190, 110, 255), new Color32(246, 215, 155, 255),
            new Color32(63, 191, 127, 255), new Color32(63, 169, 245, 255), new Color32(155, 107, 255, 255),
            new Color32(255, 255, 255, 255),
        };

        public TableFx(Transform parent, Material spriteMaterial)
        {
            // Spark and star tints go above 1 in each channel, so those particles render brighter
            // than the texture. Only confetti gets a downward force, of 260.
            _sparks = Make(parent, "fx-sparks", spriteMaterial, CardSprites.SparkTexture, new Color(3.2f, 2.5f, 1.4f), SparkOrder, 0f);
            _stars = Make(parent, "fx-stars", spriteMaterial, CardSprites.StarTexture, new Color(3.6f, 3.0f, 1.8f), 9501, 0f);
            _confetti = Make(parent, "fx-confetti", spriteMaterial, CardSprites.White, Color.white, 9502, 260f);

            var go = new GameObject("fx-flash");
            go.transform.SetParent(parent, false);
            _flash = go.AddComponent<SpriteRenderer>();
            var tex = CardSprites.White;
            // A pixels-per-unit value of 1/500 makes each texel span 500 units, so even a small
            // texture covers a wide area at the fixed local position set below.
            _flash.sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height),
                new Vector2(0.5f, 0.5f), 1f / 500f);
            _flash.sortingOrder = 9490;
            // The sprite starts at alpha 0 and inactive. Flash drives only the alpha and keeps
            // these warm RGB values.
            _flash.color = new Color(1.3f, 1.08f, 0.62f, 0f);
            go.transform.localPosition = new Vector3(422f, -195f, 0f);
            go.SetActive(false);
        }

        private static ParticleSystem Make(Transform parent, string name, Material baseMaterial, Texture tex,
            Color tint, int order, float gravity)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            // The object is created inactive so that adding the ParticleSystem does not start it
            // before the settings below are in place.
            go.SetActive(false);
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            // Emit-only; nothing ticks between bursts, so the awake autostart buys no animation.
            var main = ps.main;
            main.playOnAwake = false;
            main.loop = false;
            main.duration = 1f;
            main.maxParticles = 600;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startSpeed = 0f;
            main.startLifetime = 1f;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;  // sizes are in play units
            main.gravityModifier = 0f;
            // With emission and shape turned off, particles appear only through the Emit calls.
            // The startSpeed and startLifetime set above are overridden for each particle.
            var emission = ps.emission; emission.enabled = false;
            var shape = ps.shape; shape.enabled = false;
            // Only confetti passes a gravity value. It gets a constant downward world force, a
            // speed cap of 140 with light damping so the fall levels off, and a random spin rate.
            if (gravity > 0f)
            {
                var force = ps.forceOverLifetime;
                force.enabled = true;
                force.space = ParticleSystemSimulationSpace.World;
                force.x = 0f; force.y = new ParticleSystem.MinMaxCurve(-gravity); force.z = 0f;
                var limit = ps.limitVelocityOverLifetime;
                limit.enabled = true;
                limit.dampen = 0.06f;
                limit.limit = new ParticleSystem.MinMaxCurve(140f);
                var rot = ps.rotationOverLifetime;
                rot.enabled = true;
                rot.z = new ParticleSystem.MinMaxCurve(-6f, 6f);
            }
            var color = ps.colorOverLifetime;
            color.enabled = true;
            // Color stays white, and alpha holds at 1 until 60% of a particle's life and then
            // fades to 0, so each particle's startColor is what shows.
            var grad = new Gradient();
            grad.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 0.6f), new GradientAlphaKey(0f, 1f) });
            color.color = grad;
            var size = ps.sizeOverLifetime;
            size.enabled = true;
            // Confetti shrinks linearly to 80% of its size. Sparks and stars grow from 30% to full
            // size by 15% of their life, then shrink to nothing.
            size.size = new ParticleSystem.MinMaxCurve(1f, gravity > 0f
                ? AnimationCurve.Linear(0f, 1f, 1f, 0.8f)
                : new AnimationCurve(new Keyframe(0f, 0.3f), new Keyframe(0.15f, 1.0f), new Keyframe(1f, 0f)));

            var renderer = go.GetComponent<ParticleSystemRenderer>();
            // Each system gets its own copy of the material, so setting its texture and tint
            // leaves baseMaterial unchanged.
            var mat = new Material(baseMaterial) { name = name + "-mat" };
            mat.mainTexture = tex;
            mat.color = tint;                                 // HDR bloom
            renderer.sharedMaterial = mat;
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.sortingOrder = order;
            renderer.alignment = ParticleSystemRenderSpace.View;
            go.SetActive(true);
            // With emission off, Play only starts the simulation, so particles from later Emit
            // calls move and age.
            ps.Play();
            return ps;
        }

        /// <summary>
        /// Returns a uniform float in [a, b) from the shared generator. Every call advances the
        /// generator, so adding or removing a call shifts all later values.
        /// </summary>
        private float Rand(float a, float b) { return a + (float)_rng.NextDouble() * (b - a); }

        /// <summary>A meld formed: bright bursts at the meld center (table-local coords).</summary>
        public void Sparkle(float x, float y, int count = 7, float spread = 70f)
        {
            // Emits count sparks within 8 units of the point, each in a random direction at
            // 30–100% of spread plus 20 upward. The y value is negated, so callers pass y growing
            // downward.
            var ep = new ParticleSystem.EmitParams { applyShapeToPosition = false };
            for (int i = 0; i < count; i++)
            {
                var angle = Rand(0f, Mathf.PI * 2f);
                var speed = Rand(spread * 0.3f, spread);
                ep.position = new Vector3(x + Rand(-8f, 8f), -y + Rand(-8f, 8f), -1f);
                ep.velocity = new Vector3(Mathf.Cos(angle) * speed, Mathf.Sin(angle) * speed + 20f, 0f);
                ep.startLifetime = Rand(0.35f, 0.75f);
                ep.startSize = Rand(5f, 11f);
                ep.startColor = Color.white;
                _sparks.Emit(ep, 1);
            }
            // One star stays still at the exact center with a random tilt. It is emitted even when
            // count is 0.
            var star = new ParticleSystem.EmitParams { applyShapeToPosition = false };
            star.position = new Vector3(x, -y, -1f);
            star.velocity = Vector3.zero;
            star.startLifetime = 0.45f;
            star.startSize = Rand(18f, 26f);
            star.rotation = Rand(0f, 45f);
            star.startColor = Color.white;
            _stars.Emit(star, 1);
        }

        /// <summary>A win scatters sparks and stars across the table.</summary>
        public void Shower(int count = 60)
        {
            var ep = new ParticleSystem.EmitParams { applyShapeToPosition = false };
            for (int i = 0; i < count; i++)
            {
                // Sparks land anywhere in the fixed table-local box of x 120–724 and y 40–300, and
                // drift mostly upward.
                var x = Rand(120f, 724f);
                var y = Rand(40f, 300f);
                ep.position = new Vector3(x, -y, -1f);
                ep.velocity = new Vector3(Rand(-20f, 20f), Rand(10f, 60f), 0f);
                ep.startLifetime = Rand(0.6f, 1.4f);
                ep.startSize = Rand(4f, 10f);
                ep.startColor = Color.white;                  // HDR tint carries the gold
                _sparks.Emit(ep, 1);
            }
            // The star count is count / 6 with integer division: 60 gives 10, and anything under 6
            // gives none. ep keeps the white startColor set in the loop above.
            for (int i = 0; i < count / 6; i++)
            {
                ep.position = new Vector3(Rand(140f, 700f), -Rand(50f, 290f), -1f);
                ep.velocity = Vector3.zero;
                ep.startLifetime = Rand(0.5f, 1.1f);
                ep.startSize = Rand(16f, 30f);
                ep.rotation = Rand(0f, 45f);
                _stars.Emit(ep, 1);
            }
        }

        /// <summary>Two cannon bursts from the table corners.</summary>
        public void Confetti(int count = 140)
        {
            var ep = new ParticleSystem.EmitParams { applyShapeToPosition = false };
            for (int i = 0; i < count; i++)
            {
                // Even indices fire from the left and odd indices from the right, so an odd count
                // gives the left side one extra piece.
                var left = (i & 1) == 0;
                var x = left ? Rand(150f, 260f) : Rand(584f, 694f);
                ep.position = new Vector3(x, -Rand(300f, 360f), -2f);
                // Left angles of 55–85 degrees aim up and to the right, and right angles of 95–125
                // degrees aim up and to the left, so both streams head toward the middle.
                var angle = (left ? Rand(55f, 85f) : Rand(95f, 125f)) * Mathf.Deg2Rad;
                var speed = Rand(260f, 460f);
                ep.velocity = new Vector3(Mathf.Cos(angle) * speed, Mathf.Sin(angle) * speed, 0f);
                ep.startLifetime = Rand(1.8f, 2.8f);
                // The non-uniform 3D size makes rectangular strips rather than squares.
                ep.startSize3D = new Vector3(Rand(5f, 8f), Rand(8f, 13f), 1f);
                ep.rotation = Rand(0f, 360f);
                ep.startColor = ConfettiColors[_rng.Next(ConfettiColors.Length)];
                _confetti.Emit(ep, 1);
            }
        }

        /// <summary>A warm gold wash across the table: it rises over the first 18% of the
        /// duration, then fades out.</summary>
        public void Flash(float peak = 0.34f, float duration = 0.75f)
        {
            // Activates the sprite and stops any running flash first, so repeated calls never
            // stack two tweens on the same color.
            var go = _flash.gameObject;
            go.SetActive(true);
            Tween.StopAll(_flash);
            var seq = Tween.Custom(_flash, 0f, 1f, duration, (r, t) =>
            {
                // Alpha envelope: it rises linearly to peak at t = 0.18, then falls to 0 at t = 1.
                // With peak 0.34, t = 0.09 gives 0.5 × 0.34 = 0.17, and t = 0.59 also gives 0.17.
                var fade = t < 0.18f ? t / 0.18f : 1f - (t - 0.18f) / 0.82f;
                var c = r.color; c.a = Mathf.Clamp01(fade) * peak; r.color = c;
            }, Ease.Linear);
            // Hides the sprite once the tween ends, when alpha is back at 0.
            seq.OnComplete(go, g => g.SetActive(false));
        }

        public void Stop()
        {
            // Cancels the flash tween and hides the wash, so particles already in flight keep moving.
            Tween.StopAll(_flash);
            var c = _flash.color; c.a = 0f; _flash.color = c;
            _flash.gameObject.SetActive(false);
        }

        public void Clear()
        {
            // Removes live particles at once. The flash is left as it is.
            _sparks.Clear();
            _stars.Clear();
            _confetti.Clear();
        }
    }

    /// <summary>Optional hook that builds a UI Toolkit element. Returns null when no builder is
    /// set or when the builder throws.</summary>
    public static class TableHostHook
    {
        /// <summary>
        /// A static builder shared by the whole app. Assigning a new one replaces any earlier one.
        /// </summary>
        public static System.Func<UnityEngine.UIElements.VisualElement> Entry;

        public static UnityEngine.UIElements.VisualElement Build()
        {
            if (Entry == null) return null;
            // Runs the builder fresh on each call. An exception is logged and turned into null, so
            // callers handle a single failure outcome.
            try { return Entry(); }
            catch (Exception e) { UnityEngine.Debug.LogException(e); return null; }
        }
    }
}
