// Stand-in for UnityEngine.Rendering (RenderPipelineManager, Volume, VolumeProfile, VolumeParameter) and URP's Tonemapping, Bloom, Vignette: plain data, no rendering.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public struct ScriptableRenderContext { }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, List<Camera>> beginContextRendering;
        public static event Action<ScriptableRenderContext, List<Camera>> endContextRendering;

        // The stand-in draws nothing; the player raises both events once a frame so listeners see a (zero-length) render.
        internal static void RaiseFrame()
        {
            var cams = new List<Camera>();
            beginContextRendering?.Invoke(default, cams);
            endContextRendering?.Invoke(default, cams);
        }
    }

    public class VolumeParameter<T>
    {
        public T value { get; set; }
        public bool overrideState { get; set; }
        public VolumeParameter() { }
        public VolumeParameter(T value, bool overrideState = false) { this.value = value; this.overrideState = overrideState; }
        public void Override(T x) { overrideState = true; value = x; }
    }

    public class ClampedFloatParameter : VolumeParameter<float>
    {
        /// <summary>
        /// min and max are ignored, so the value is never clamped, whereas Unity keeps it inside
        /// the range.
        /// </summary>
        public ClampedFloatParameter(float value, float min, float max, bool overrideState = false) : base(value, overrideState) { }
    }

    public class MinFloatParameter : VolumeParameter<float>
    {
        public MinFloatParameter(float value, float min, bool overrideState = false) : base(value, overrideState) { }
    }

    public abstract class VolumeComponent : ScriptableObject
    {
        public bool active { get; set; } = true;
    }

    public class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components { get; } = new List<VolumeComponent>();

        /// <summary>
        /// overrides is ignored here, whereas in Unity true marks every parameter of the new
        /// component as overridden.
        /// </summary>
        public T Add<T>(bool overrides = false) where T : VolumeComponent, new()
        {
            var c = new T();
            components.Add(c);
            return c;
        }

        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            component = components.Find(c => c is T) as T;
            return component != null;
        }
    }

    public class Volume : Behaviour
    {
        public bool isGlobal { get; set; } = true;
        public float priority { get; set; }
        public float weight { get; set; } = 1f;
        public VolumeProfile sharedProfile { get; set; }
        /// <summary>
        /// Getting this returns the shared profile, whereas Unity gives the volume its own copy of
        /// the profile.
        /// </summary>
        public VolumeProfile profile { get => sharedProfile; set => sharedProfile = value; }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public enum TonemappingMode { None, Neutral, ACES }

    public sealed class TonemappingModeParameter : VolumeParameter<TonemappingMode>
    {
        public TonemappingModeParameter(TonemappingMode value, bool overrideState = false) : base(value, overrideState) { }
    }

    public sealed class Tonemapping : VolumeComponent
    {
        public TonemappingModeParameter mode = new TonemappingModeParameter(TonemappingMode.None);
    }

    public sealed class Bloom : VolumeComponent
    {
        public MinFloatParameter threshold = new MinFloatParameter(0.9f, 0f);
        public MinFloatParameter intensity = new MinFloatParameter(0f, 0f);
        public ClampedFloatParameter scatter = new ClampedFloatParameter(0.7f, 0f, 1f);
    }

    public sealed class Vignette : VolumeComponent
    {
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
        public ClampedFloatParameter smoothness = new ClampedFloatParameter(0.2f, 0.01f, 1f);
    }
}
