/*
 * Turns custom: avatar Ids into textures. Painting an element records which Id it wants and starts
 * at most one download per Id; when the download ends, only elements that still want that Id are
 * painted. A successful download is decoded, saved on the device and kept in memory for the
 * session. When no answer comes (offline, connection error or exception), the saved copy is used
 * instead. An Id the server did answer for without a usable image is marked failed and not
 * requested again until the static state is reset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using Fenverel.Core.Net;
using Fenverel.Core.UI;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UIElements;
using Object = UnityEngine.Object;
using Path = System.IO.Path;

namespace Fenverel.Shell.Data
{
    /// <summary>Pictures for the <c>custom:</c> Ids: downloaded from the API host, saved on the device for when there is no connection, and cached for the session.</summary>
    public static class AvatarImages
    {
        /// <summary>
        /// Ids are matched on this exact text with ordinal comparison, so a different case is not
        /// custom.
        /// </summary>
        public const string CustomPrefix = "custom:";

        /// <summary>
        /// Decoded pictures for the session, by full Id; once an Id is here, Track no longer starts
        /// downloads for it.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> Loaded = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Elements waiting on an Id whose download is running; the presence of a key is what marks
        /// a download as in flight. Weak references let a removed element be collected while the
        /// download still runs.
        /// </summary>
        private static readonly Dictionary<string, List<WeakReference<VisualElement>>> Waiting = new Dictionary<string, List<WeakReference<VisualElement>>>();
        /// <summary>What each element wants, keyed weakly: a holder that is painted again with another Id must not be written into by an older download.</summary>
        private static readonly ConditionalWeakTable<VisualElement, string> Wanted = new ConditionalWeakTable<VisualElement, string>();
        /// <summary>
        /// Ids the server answered for without a usable image; never retried until ResetStatic.
        /// </summary>
        private static readonly HashSet<string> Failed = new HashSet<string>();
        /// <summary>
        /// Built on first use, because Application.persistentDataPath is not read in a static
        /// initializer.
        /// </summary>
        private static string _diskRoot;

        /// <summary>
        /// Runs before scene load, so state from an earlier play session in the same domain does
        /// not carry over.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatic()
        {
            Loaded.Clear(); Waiting.Clear(); Failed.Clear(); _diskRoot = null;
        }

        private static string DiskPath(string id)
        {
            if (_diskRoot == null) _diskRoot = Path.Combine(Application.persistentDataPath, "avatars");
            // Callers pass only custom Ids, so the prefix is present to cut off.
            var name = id.Substring(CustomPrefix.Length);
            var safe = new StringBuilder(name.Length);
            // Every character other than a letter, digit, '.', '-' or '_' becomes '_', so
            // "custom:ab/c d.png" is saved as "ab_c_d.png" directly inside the avatars folder.
            foreach (var c in name) safe.Append(char.IsLetterOrDigit(c) || c == '.' || c == '-' || c == '_' ? c : '_');
            return Path.Combine(_diskRoot, safe.ToString());
        }

        /// <summary>The image itself, from the downloaded bytes or a saved copy; <c>null</c> for anything that is not an image.</summary>
        private static Texture2D Decode(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0) return null;
            // The 2×2 size is only a start: LoadImage resizes the texture to the image it reads.
            var t = new Texture2D(2, 2, TextureFormat.RGBA32, true);
            // The last argument marks the texture non-readable, which drops the CPU copy after
            // upload.
            if (ImageConversion.LoadImage(t, bytes, true)) return t;
            // A texture that failed to load is destroyed here, or it would stay alive with nothing
            // referring to it.
            Object.Destroy(t);
            return null;
        }

        private static void Keep(string path, byte[] bytes)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                var tmp = path + ".tmp";
                // Written to a temporary file first, so a write that is cut off never replaces the last saved picture.
                File.WriteAllBytes(tmp, bytes);
                // File.Move throws when the target exists, so the old copy is deleted first.
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
            }
            catch (Exception e) { Debug.LogWarning("[AvatarImages] keep: " + e.Message); }
        }

        private static Texture2D FromDisk(string path)
        {
            // Any read or decode error counts as no saved copy.
            try { return File.Exists(path) ? Decode(File.ReadAllBytes(path)) : null; }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// The bare prefix "custom:" is not custom: a name must follow it.
        /// </summary>
        public static bool IsCustom(string id) =>
            !string.IsNullOrEmpty(id) && id.StartsWith(CustomPrefix, StringComparison.Ordinal) && id.Length > CustomPrefix.Length;

        /// <summary>Server path of a custom Id: the part after the prefix is the file name that gets served.</summary>
        public static string CustomPath(string id) => "/files/avatars/" + id.Substring(CustomPrefix.Length);
        public static string CustomUrl(string id) => ApiConfig.FileUrl(CustomPath(id));

        /// <summary>The picture a custom Id names, without starting anything: only the cache is tested.</summary>
        public static Texture2D Cached(string id) =>
            IsCustom(id) && Loaded.TryGetValue(id, out var t) && t != null ? t : null;

        /// <summary>A round portrait for the given app Id – the custom picture when the Id is one, a vector mark otherwise and while the picture is still coming.</summary>
        public static VisualElement Face(string id, float size)
        {
            // Track runs after the element exists, so a download that finishes later can find it.
            var face = KkUi.Avatar(AvatarCatalog.Texture(id), size);
            Track(face, id);
            return face;
        }

        /// <summary>Sets a holder's picture and keeps it right: a custom Id finishes downloading after the holder was painted, and the same holder may be painted again with another Id before that happens — it must end up with the last one, never with whichever download came back later.</summary>
        public static void Paint(VisualElement e, string id)
        {
            if (e == null) return;
            // The catalog texture is set at once; a custom picture still downloading replaces it
            // later in Fetch.
            e.style.backgroundImage = new StyleBackground(AvatarCatalog.Texture(id));
            Track(e, id);
        }

        private static void Track(VisualElement e, string id)
        {
            // ConditionalWeakTable.Add throws on an existing key, so the old wish is removed
            // first. This runs even for non-custom Ids, so painting a catalog Id cancels a custom
            // one still downloading for the same element.
            Wanted.Remove(e);
            // A null Id is stored as "", which never equals a custom Id in Fetch.
            Wanted.Add(e, id ?? "");
            // Nothing to wait for: the Id is not custom, is already loaded, or failed earlier this
            // session.
            if (!IsCustom(id) || Cached(id) != null || Failed.Contains(id)) return;
            if (!Waiting.TryGetValue(id, out var list))
            {
                list = new List<WeakReference<VisualElement>>();
                Waiting[id] = list;
                list.Add(new WeakReference<VisualElement>(e));
                // Only the first waiter for an Id starts the download; later ones join the same
                // list.
                Fetch(id);
                return;
            }
            list.Add(new WeakReference<VisualElement>(e));
        }

        /// <summary>
        /// Called once per Id while its Waiting entry exists. It decides between downloaded bytes,
        /// the saved copy and a failure, then hands the picture to Loaded and to the waiting
        /// elements.
        /// </summary>
        private static async void Fetch(string id)
        {
            Texture2D tex = null;
            var noAnswer = false; // No answer may only fall back to the saved copy; an answer "there is nothing" is what makes the picture wrong.
            var disk = DiskPath(id);
            // No point waiting out a request timeout when the connection is known to be down: the saved copy is what keeps the portrait up.
            if (!Connectivity.IsOffline)
            {
                try
                {
                    using (var request = UnityWebRequest.Get(CustomUrl(id)))
                    {
                        // Seconds; a request past this ends as an error without a response code,
                        // which counts as no answer.
                        request.timeout = 20;
                        var op = request.SendWebRequest();
                        while (!op.isDone) await Awaitable.NextFrameAsync();
                        // Bytes are saved only after they decode, so the saved copy is always an
                        // image that loaded once.
                        if (request.result == UnityWebRequest.Result.Success)
                        {
                            // The raw bytes are what gets saved for later offline use.
                            var bytes = request.downloadHandler.data;
                            tex = Decode(bytes);
                            if (tex != null) Keep(disk, bytes);
                        }
                        else noAnswer = request.result == UnityWebRequest.Result.ConnectionError || request.responseCode == 0;
                    }
                }
                catch (Exception e) { noAnswer = true; Debug.LogWarning("[AvatarImages] " + id + ": " + e.Message); }
            }
            else noAnswer = true;
            // A server answer without a usable image never falls back to disk, so a picture the
            // server no longer has is not shown from an old copy.
            if (tex == null && noAnswer) tex = FromDisk(disk);

            // The entry is removed even on failure, so a later Track for a retryable Id starts a
            // new download.
            Waiting.TryGetValue(id, out var list);
            Waiting.Remove(id);
            if (tex == null)
            {
                // Example: a 404 has a response code and is not a connection error, so noAnswer
                // stays false and the Id is marked failed; a timeout leaves it retryable.
                if (!noAnswer) Failed.Add(id); // A missing picture is a rare case, not something to retry on every paint.
                return;
            }
            tex.wrapMode = TextureWrapMode.Clamp; // The picture is clipped to a circle; clamping keeps the filter from reading across the edge.
            Loaded[id] = tex;
            if (list == null) return;
            // Elements that were collected, or repainted with another Id meanwhile, are skipped.
            foreach (var w in list)
                if (w.TryGetTarget(out var e) && Wanted.TryGetValue(e, out var want) && want == id)
                    e.style.backgroundImage = new StyleBackground(tex);
        }
    }
}
