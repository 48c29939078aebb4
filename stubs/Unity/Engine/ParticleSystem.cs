// Stand-in for UnityEngine.ParticleSystem and its modules: plain settings data; emitted particles are counted and age out by their lifetimes.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum ParticleSystemRenderSpace { View, World, Local, Facing, Velocity }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public ParticleSystemRenderSpace alignment { get; set; }
    }

    public sealed class ParticleSystem : Component
    {
        readonly List<float> deaths = new List<float>();
        bool playing;

        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constant, constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;
            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; this.constant = constant; constantMax = constant; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public Color color;
            public Gradient gradient;
            public MinMaxGradient(Color color) { this.color = color; gradient = null; }
            public MinMaxGradient(Gradient gradient) { color = Color.white; this.gradient = gradient; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct EmitParams
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startLifetime { get; set; }
            public float startSize { get; set; }
            public Vector3 startSize3D { get; set; }
            public Color32 startColor { get; set; }
            public float rotation { get; set; }
            public bool applyShapeToPosition { get; set; }
        }

        public sealed class MainModule
        {
            public bool playOnAwake { get; set; } = true;
            public bool loop { get; set; } = true;
            public float duration { get; set; } = 5f;
            public int maxParticles { get; set; } = 1000;
            public ParticleSystemSimulationSpace simulationSpace { get; set; }
            public MinMaxCurve startSpeed { get; set; } = 5f;
            public MinMaxCurve startLifetime { get; set; } = 5f;
            public MinMaxCurve startSize { get; set; } = 1f;
            public MinMaxGradient startColor { get; set; } = Color.white;
            public ParticleSystemScalingMode scalingMode { get; set; }
            public MinMaxCurve gravityModifier { get; set; } = 0f;
        }

        public sealed class EmissionModule { public bool enabled { get; set; } = true; public MinMaxCurve rateOverTime { get; set; } = 10f; }
        public sealed class ShapeModule { public bool enabled { get; set; } = true; }

        public sealed class ForceOverLifetimeModule
        {
            public bool enabled { get; set; }
            public ParticleSystemSimulationSpace space { get; set; }
            public MinMaxCurve x { get; set; }
            public MinMaxCurve y { get; set; }
            public MinMaxCurve z { get; set; }
        }

        public sealed class LimitVelocityOverLifetimeModule
        {
            public bool enabled { get; set; }
            public float dampen { get; set; }
            public MinMaxCurve limit { get; set; } = 1f;
        }

        public sealed class RotationOverLifetimeModule { public bool enabled { get; set; } public MinMaxCurve z { get; set; } }
        public sealed class ColorOverLifetimeModule { public bool enabled { get; set; } public MinMaxGradient color { get; set; } = Color.white; }
        public sealed class SizeOverLifetimeModule { public bool enabled { get; set; } public MinMaxCurve size { get; set; } = 1f; }

        public MainModule main { get; } = new MainModule();
        public EmissionModule emission { get; } = new EmissionModule();
        public ShapeModule shape { get; } = new ShapeModule();
        public ForceOverLifetimeModule forceOverLifetime { get; } = new ForceOverLifetimeModule();
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime { get; } = new LimitVelocityOverLifetimeModule();
        public RotationOverLifetimeModule rotationOverLifetime { get; } = new RotationOverLifetimeModule();
        public ColorOverLifetimeModule colorOverLifetime { get; } = new ColorOverLifetimeModule();
        public SizeOverLifetimeModule sizeOverLifetime { get; } = new SizeOverLifetimeModule();

        internal override void OnAdded()
        {
            if (gameObject.GetComponent<ParticleSystemRenderer>() == null) gameObject.AddComponent<ParticleSystemRenderer>();
            playing = main.playOnAwake;
        }

        public bool isPlaying => playing;
        public bool isStopped => !playing && particleCount == 0;
        public bool IsAlive() => playing || particleCount > 0;

        public int particleCount
        {
            get
            {
                deaths.RemoveAll(d => d <= Time.time);
                return deaths.Count;
            }
        }

        /// <summary>
        /// Playing only sets a flag in this stub, and no particles are ever emitted over time.
        /// Unity spawns them at the emission rate while playing.
        /// </summary>
        public void Play() => playing = true;
        /// <summary>
        /// The withChildren argument is ignored here and in the Clear overload, unlike Unity, which
        /// also acts on child particle systems.
        /// </summary>
        public void Play(bool withChildren) => Play();
        /// <summary>
        /// In this stub, pausing is the same as stopping emission, and the counted particles keep
        /// ageing by Time.time. In Unity, a paused system freezes its particles and is not reported
        /// as stopped.
        /// </summary>
        public void Pause() => playing = false;
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            playing = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) Clear();
        }
        public void Clear() => deaths.Clear();
        public void Clear(bool withChildren) => Clear();

        /// <summary>
        /// Only the constant field is read here. A lifetime set by two constants therefore gives 0
        /// in this stub, so those particles die at once, unlike Unity, which picks a lifetime
        /// between min and max.
        /// </summary>
        public void Emit(int count) => Emit(new EmitParams { startLifetime = main.startLifetime.constant }, count);

        public void Emit(EmitParams emitParams, int count)
        {
            for (int i = 0; i < count && particleCount < main.maxParticles; i++) deaths.Add(Time.time + emitParams.startLifetime);
        }
    }
}
