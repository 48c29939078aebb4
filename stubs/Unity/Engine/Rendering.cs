// Stand-in for UnityEngine's rendering types: Camera, Renderer, SpriteRenderer, RenderTexture, Graphics, GL, ScreenCapture, Gradient, AnimationCurve (plain data; nothing is drawn).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum SpriteDrawMode { Simple, Sliced, Tiled }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7, RGB565 = 4, R8 = 16 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    public class Camera : Behaviour
    {
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public Color backgroundColor { get; set; } = Color.black;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public int cullingMask { get; set; } = -1;
        public float depth { get; set; }
        public RenderTexture targetTexture { get; set; }
        /// <summary>
        /// These are always taken from Screen, even when targetTexture is set, whereas Unity gives
        /// the size of the camera's own pixel rect on its target.
        /// </summary>
        public float aspect => Screen.height > 0 ? (float)Screen.width / Screen.height : 1f;
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public Material sharedMaterial { get; set; }
        /// <summary>
        /// Getting this returns the shared material, whereas Unity hands the renderer its own copy
        /// of the material on first access.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        /// <summary>
        /// Here this only checks that the renderer is enabled and its object is active, whereas
        /// Unity reports whether any camera actually sees the renderer.
        /// </summary>
        public bool isVisible => enabled && gameObject.activeInHierarchy;
    }

    public class SpriteRenderer : Renderer
    {
        public SpriteRenderer() { sharedMaterial = new Material(Shader.Find("Sprites/Default")) { name = "Sprites-Default" }; }
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        public bool flipY { get; set; }
        public SpriteDrawMode drawMode { get; set; }
        Vector2? sizeField;
        public Vector2 size
        {
            get => sizeField ?? (sprite != null ? new Vector2(sprite.rect.width / sprite.pixelsPerUnit, sprite.rect.height / sprite.pixelsPerUnit) : Vector2.zero);
            set => sizeField = value;
        }
    }

    public class RenderTexture : Texture
    {
        internal Color32[] pixels;
        static readonly List<RenderTexture> pool = new List<RenderTexture>();
        public static RenderTexture active { get; set; }
        public RenderTextureFormat format { get; set; }
        public int depth { get; set; }
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; }
        public int antiAliasing { get; set; } = 1;

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth, format, RenderTextureReadWrite.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            this.width = Math.Max(1, width); this.height = Math.Max(1, height); this.depth = depth; this.format = format;
        }

        public bool IsCreated() => pixels != null;
        public bool Create() { pixels ??= new Color32[width * height]; return true; }
        public void Release() => pixels = null;
        public void DiscardContents() { }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default)
        {
            var rt = pool.Find(r => r.width == width && r.height == height && r.format == format);
            if (rt != null) pool.Remove(rt); else rt = new RenderTexture(width, height, depthBuffer, format);
            rt.Create();
            return rt;
        }

        public static void ReleaseTemporary(RenderTexture temp) { if (temp != null && !pool.Contains(temp)) pool.Add(temp); }
    }

    public static class Graphics
    {
        // Copies the source's pixels into the destination, scaled by nearest sample.
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (dest == null) return;
            dest.Create();
            Color32[] src = source is Texture2D t2 ? t2.RawPixels : (source as RenderTexture)?.pixels;
            if (src == null || source.width <= 0 || source.height <= 0) return;
            for (int y = 0; y < dest.height; y++)
            {
                int sy = y * source.height / dest.height;
                for (int x = 0; x < dest.width; x++)
                    dest.pixels[y * dest.width + x] = src[sy * source.width + x * source.width / dest.width];
            }
        }
    }

    public static class GL
    {
        /// <summary>
        /// clearDepth is ignored because this stub keeps no depth buffer, whereas Unity also clears
        /// depth when it is asked to.
        /// </summary>
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor)
        {
            var rt = RenderTexture.active;
            if (!clearColor || rt == null) return;
            rt.Create();
            Array.Fill(rt.pixels, (Color32)backgroundColor);
        }
    }

    public static class ScreenCapture
    {
        // Nothing is drawn, so the screen reads back blank (opaque black) at the screen's size.
        public static Texture2D CaptureScreenshotAsTexture()
        {
            var tex = new Texture2D(Screen.width, Screen.height, TextureFormat.RGBA32, false);
            var px = tex.RawPixels;
            Array.Fill(px, new Color32(0, 0, 0, 255));
            return tex;
        }

        /// <summary>
        /// The file is written at once during the call, whereas Unity captures it later, at the end
        /// of the frame.
        /// </summary>
        public static void CaptureScreenshot(string filename) => System.IO.File.WriteAllBytes(filename, CaptureScreenshotAsTexture().EncodeToPNG());
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public enum GradientMode { Blend, Fixed, PerceptualBlend }

    public class Gradient
    {
        public GradientColorKey[] colorKeys { get; set; } = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        public GradientAlphaKey[] alphaKeys { get; set; } = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
        public GradientMode mode { get; set; }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }

        /// <summary>
        /// PerceptualBlend is blended like Blend here, whereas Unity blends that mode in a
        /// perceptual colour space.
        /// </summary>
        public Color Evaluate(float time)
        {
            var c = Sample(colorKeys, k => k.time, k => k.color, time, (a, b, t) => Color.LerpUnclamped(a, b, t));
            c.a = Sample(alphaKeys, k => k.time, k => k.alpha, time, Mathf.LerpUnclamped);
            return c;
        }

        T Sample<K, T>(K[] keys, Func<K, float> at, Func<K, T> val, float time, Func<T, T, float, T> lerp)
        {
            if (keys == null || keys.Length == 0) return default;
            if (time <= at(keys[0])) return val(keys[0]);
            for (int i = 1; i < keys.Length; i++)
                if (time <= at(keys[i]))
                {
                    if (mode == GradientMode.Fixed) return val(keys[i]);
                    float span = at(keys[i]) - at(keys[i - 1]);
                    return lerp(val(keys[i - 1]), val(keys[i]), span > 0f ? (time - at(keys[i - 1])) / span : 1f);
                }
            return val(keys[keys.Length - 1]);
        }
    }

    public struct Keyframe
    {
        public float time, value, inTangent, outTangent;
        public Keyframe(float time, float value) { this.time = time; this.value = value; inTangent = outTangent = 0f; }
        public Keyframe(float time, float value, float inTangent, float outTangent) { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
    }

    public class AnimationCurve
    {
        public Keyframe[] keys { get; set; }
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys ?? Array.Empty<Keyframe>(); }
        public int length => keys.Length;
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            float slope = timeEnd != timeStart ? (valueEnd - valueStart) / (timeEnd - timeStart) : 0f;
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, slope), new Keyframe(timeEnd, valueEnd, slope, 0f));
        }
        public static AnimationCurve Constant(float timeStart, float timeEnd, float value) => Linear(timeStart, value, timeEnd, value);

        // Cubic Hermite between neighbouring keys, as Unity evaluates curves.
        public float Evaluate(float time)
        {
            if (keys.Length == 0) return 0f;
            if (time <= keys[0].time) return keys[0].value;
            for (int i = 1; i < keys.Length; i++)
            {
                var a = keys[i - 1]; var b = keys[i];
                if (time > b.time) continue;
                float dt = b.time - a.time;
                if (dt <= 0f) return b.value;
                float t = (time - a.time) / dt, t2 = t * t, t3 = t2 * t;
                return (2 * t3 - 3 * t2 + 1) * a.value + (t3 - 2 * t2 + t) * dt * a.outTangent + (-2 * t3 + 3 * t2) * b.value + (t3 - t2) * dt * b.inTangent;
            }
            return keys[keys.Length - 1].value;
        }
    }
}
