/*
 * Picks an audio file or an image and returns it as a PickedFile through an Awaitable, one request
 * at a time. On first use, Start creates a persistent FenverelPicker object, stores a completion
 * source as the single pending request, and calls Open. Every path ends in Finish, which clears
 * the pending source and completes it. On the desktop, the Windows dialog supplies a path and
 * Local turns it into a result, downscaling images to at most 800 pixels on the longer side and
 * re-encoding them as JPEG in the temporary cache. OnPicked accepts a JSON reply in the shape
 * PickedFile.FromJson parses.
 */
using System;
using System.IO;
using UnityEngine;

namespace Fenverel.Core.Platform
{
    /// <summary>What the picker handed back. `Path` is the picked file, or for images a
    /// downscaled JPEG copy in the temporary cache.</summary>
    public readonly struct PickedFile
    {
        public readonly PickStatus Status;
        public readonly string Path;
        public readonly string Name;
        public readonly long Bytes;
        public readonly string Error;

        public PickedFile(PickStatus status, string path, string name, long bytes, string error)
        { Status = status; Path = path; Name = name; Bytes = bytes; Error = error; }

        /// <summary>
        /// Cancelled and Fail build a new value on each call. Fail keeps the reason in Error and
        /// sets no path.
        /// </summary>
        public static PickedFile Cancelled => new(PickStatus.Cancelled, null, null, 0, null);
        public static PickedFile Fail(string why) => new(PickStatus.Failed, null, null, 0, why);

        public static PickedFile FromJson(string json)
        {
            // A null reply is treated as empty text, and anything that does not parse to a JSON
            // object becomes Fail("malformed").
            var d = Json.Json.TryParse(json ?? "", out var root) ? root as System.Collections.Generic.Dictionary<string, object> : null;
            if (d == null) return Fail("malformed");
            switch (Json.JsonRead.Str(d, "status"))
            {
                case "ok":
                    var path = Json.JsonRead.Str(d, "path");
                    if (string.IsNullOrEmpty(path)) return Fail("no path");
                    var name = Json.JsonRead.Str(d, "name");
                    // Name falls back to the path's file name, so
                    // {"status":"ok","path":"/tmp/a.mp3"} gives Name "a.mp3". Bytes defaults to 0
                    // when the field is absent.
                    return new PickedFile(PickStatus.Ok, path,
                        string.IsNullOrEmpty(name) ? System.IO.Path.GetFileName(path) : name,
                        Json.JsonRead.Long(d, "bytes", 0), null);
                case "cancelled": return Cancelled;
                // Any other or missing status is a failure, with the message field, or "error" if
                // it is absent, as the reason.
                default: return Fail(Json.JsonRead.Str(d, "message", "error"));
            }
        }
    }

    /// <summary>
    /// Picks an audio file or an image, or takes a photo.
    /// </summary>
    /// <remarks>
    /// One request at a time. On the desktop the OS file dialog is shown; images are
    /// downscaled to PhotoMaxSide and re-encoded as JPEG at PhotoQuality.
    /// </remarks>
    public sealed class NativePicker : MonoBehaviour
    {
        const string ObjectName = "FenverelPicker";
        public const int PhotoMaxSide = 800;
        public const int PhotoQuality = 85;

        /// <summary>
        /// Created once and kept across scenes. _pending is set by Start and cleared only by
        /// Finish.
        /// </summary>
        static NativePicker _instance;
        AwaitableCompletionSource<PickedFile> _pending;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatic() => _instance = null;

        /// <summary>
        /// False before the first request, since no instance exists yet.
        /// </summary>
        public static bool Busy => _instance != null && _instance._pending != null;

        public static Awaitable<PickedFile> PickAudio(string[] extensions) => Start(false, extensions);

        public static Awaitable<PickedFile> PickImage() => Start(true, null);

        /// <summary>The device camera; the result goes through the same downscale the picker
        /// path uses.</summary>
        public static Awaitable<PickedFile> TakePhoto() => Start(true, null, camera: true);

        static Awaitable<PickedFile> Start(bool image, string[] extensions, bool camera = false)
        {
            if (_instance == null)
            {
                var go = new GameObject(ObjectName);
                DontDestroyOnLoad(go);
                _instance = go.AddComponent<NativePicker>();
            }
            var cs = new AwaitableCompletionSource<PickedFile>();
            // A call made while a request is pending gets its own source, completed at once with
            // Fail("busy"). The first request is left untouched.
            if (_instance._pending != null) { cs.SetResult(PickedFile.Fail("busy")); return cs.Awaitable; } // single-flight
            _instance._pending = cs;
            // If Open throws synchronously, the request is completed as a failure, so the caller's
            // await still finishes.
            try { Open(image, extensions, camera); }
            catch (Exception e) { Debug.LogWarning("[NativePicker] " + e.Message); _instance.Finish(PickedFile.Fail(e.Message)); }
            return cs.Awaitable;
        }

        static void Open(bool image, string[] extensions, bool camera)
        {
            // Development builds only: a file named by an environment variable stands in for
            // the dialog.
            var fixture = DevBuild.Allowed ? Environment.GetEnvironmentVariable(image ? "KK_PICK_IMAGE" : "KK_PICK_AUDIO") : null;
            if (!string.IsNullOrEmpty(fixture)) { _instance.Finish(Local(fixture, image)); return; }

            DesktopOpen(image, extensions);
        }

        // Fire-and-forget, so an exception is logged here rather than lost.
        static async void DesktopOpen(bool image, string[] extensions)
        {
            string path = null;
            try { path = await DesktopFilePicker.Open(image, extensions); }
            catch (Exception e) { Debug.LogWarning("[NativePicker] " + e.Message); }
            // The picker object may be gone by the time the dialog returns.
            if (_instance == null) return;
            // A null or empty path from the dialog is reported as a cancel.
            _instance.Finish(string.IsNullOrEmpty(path) ? PickedFile.Cancelled : Local(path, image));
        }

        // A file on the local disk, in the same shape the native arm hands back.
        static PickedFile Local(string path, bool image)
        {
            try
            {
                if (!File.Exists(path)) return PickedFile.Fail("missing");
                // Audio is returned as the original file with its size; only images are copied.
                if (!image) return new PickedFile(PickStatus.Ok, path, Path.GetFileName(path), new FileInfo(path).Length, null);

                // 2x2 is only a starting size, because LoadImage resizes the texture to the
                // decoded image.
                var src = new Texture2D(2, 2);
                if (!ImageConversion.LoadImage(src, File.ReadAllBytes(path))) return PickedFile.Fail("not an image");

                var small = Downscale(src, PhotoMaxSide);
                var jpg = small.EncodeToJPG(PhotoQuality);
                // Downscale may return the source itself, so small is destroyed only when it is a
                // separate texture. Both textures are released before the file is written.
                if (small != src) Destroy(small); Destroy(src);

                // temporaryCachePath rather than persistent: the resize only has to exist until
                // the request that uploads it completes.
                var name = Path.Combine(Application.temporaryCachePath, "kk_photo_" + DateTime.UtcNow.Ticks + ".jpg");
                File.WriteAllBytes(name, jpg);
                return new PickedFile(PickStatus.Ok, name, Path.GetFileName(name), jpg.Length, null);
            }
            catch (Exception e) { return PickedFile.Fail(e.Message); }
        }

        static Texture2D Downscale(Texture2D tex, int maxSide)
        {
            var w = tex.width; var h = tex.height;
            // Scale is capped at 1, so smaller images pass through unchanged. A 1600x1200 photo
            // with maxSide 800 gets scale 0.5 and becomes 800x600, while a 640x480 one returns the
            // same texture.
            var scale = Mathf.Min(1f, (float)maxSide / Mathf.Max(w, h));
            if (scale >= 1f) return tex;

            // Max(1, …) keeps a very thin image from rounding to zero: a 4000x2 image becomes
            // 800x1, not 800x0.
            var tw = Mathf.Max(1, Mathf.RoundToInt(w * scale));
            var th = Mathf.Max(1, Mathf.RoundToInt(h * scale));
            var rt = RenderTexture.GetTemporary(tw, th, 0, RenderTextureFormat.ARGB32);
            // Blit scales the image into the smaller render texture on the GPU. ReadPixels then
            // copies it from the active render texture into a CPU-readable texture without alpha.
            Graphics.Blit(tex, rt);
            var prev = RenderTexture.active;
            RenderTexture.active = rt;
            var small = new Texture2D(tw, th, TextureFormat.RGB24, false);
            small.ReadPixels(new Rect(0, 0, tw, th), 0, 0);
            small.Apply();
            // Restores the previously active render texture before the temporary one is released.
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
            return small;
        }

        /// <summary>
        /// Target for a native reply message: parses the JSON and completes the pending request.
        /// </summary>
        void OnPicked(string json) => Finish(PickedFile.FromJson(json));

        void Finish(PickedFile result)
        {
            // _pending is taken and cleared before it is completed, so a continuation that calls
            // Start again finds the picker free, and a second Finish does nothing.
            var cs = _pending; _pending = null;
            cs?.SetResult(result);
        }
    }
}
