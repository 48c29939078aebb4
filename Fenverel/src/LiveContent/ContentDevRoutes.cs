/*
 * Debug routes that build a small content package on the device and load it, so that remote emotes
 * and avatars can be tested without a server. Named chooses a demo, calls Seed, then returns the
 * screen to show. Seed draws three textures with Sheet, Frame and Moon, and stores each one with
 * Write under its SHA-256 name. It then writes a manifest that points at those files and hands the
 * folder to RemoteContent.Init. Seed must run before the returned screen reads the emote store or
 * the avatar catalog.
 */
using Fenverel.Shell.Data;
using UnityEngine;

namespace Fenverel.LiveContent
{
    // Dev-only screens; an unknown route name returns null
    public static class ContentDevRoutes
    {
        public static Core.UI.KkScreen Named(string name)
        {
            switch (name)
            {
                // Exercises RemoteContent end to end on a phone that has never shipped these sprites
                case "content_emotes_demo":
                    // The emote demo always puts the avatar on the "men" shelf and then replaces
                    // the emote store with a fixture of six emote ids, all unlocked.
                    Seed("men");
                    Social.Emotes.EmoteStore.UseFixture(
                        new[] { "live_star", "g_salam", "g_salam_r", "g_welcome", "g_here", "g_chill" },
                        new[] { "live_star", "g_salam", "g_salam_r", "g_welcome", "g_here", "g_chill" });
                    // The screen opens with the seeded live_star emote selected.
                    return new Social.Emotes.EmotesScreen("live_star", false, false);
                case "content_avatars_demo":
                {
                    var current = ProfileStore.Current;
                    // The avatar is placed on the shelf of the current profile's avatar. A missing
                    // profile passes a null id, and the shelf index is clamped to 0–3 to fit the
                    // four names.
                    Seed(new[] { "men", "women", "animals", "nature" }[
                        Mathf.Clamp(AvatarCatalog.ShelfOf(current == null ? null : current.AvatarId), 0, 3)]);
                    return new Shell.Profile.EditProfileScreen(false);
                }
                default:
                    return null;
            }
        }

        // A tiny on-device manifest with two NEW entities and their own translations.
        // Writes the canonical envelope the client's own decoder consumes.
        private static void Seed(string avatarShelf)
        {
            // The demo folder lives under the temporary cache path.
            var dir = System.IO.Path.Combine(Application.temporaryCachePath, "content-demo");
            var files = System.IO.Path.Combine(dir, "files");
            // The folder is wiped and recreated on every call, so files from an earlier seed never
            // survive.
            if (System.IO.Directory.Exists(dir)) System.IO.Directory.Delete(dir, true);
            System.IO.Directory.CreateDirectory(files);

            var assets = new System.Collections.Generic.List<object>
            {
                Write(files, "emote_live_star", Sheet()),
                Write(files, "emote_live_star_icon", Frame(192, 0.75f, 0)),
                // The avatar is the MOON and the emote is the STAR — two different things,
                // so a glance tells which one the editor is actually showing
                Write(files, "live_moon", Moon(256)),
            };

            // The emote's fps, columns, frames and cellPx (12, 6, 12, 192) must match the grid
            // that Sheet draws, or the frames will be sliced wrongly.
            var manifest = new System.Collections.Generic.Dictionary<string, object>
            {
                { "rev", "devdemo00000001" },
                { "assets", assets },
                { "texts", new System.Collections.Generic.Dictionary<string, object>
                {
                    { "ar", new System.Collections.Generic.Dictionary<string, object> {
                        { "emotes.title", "التعابير (من الخادم)" } } },
                    { "en", new System.Collections.Generic.Dictionary<string, object> {
                        { "emotes.title", "Emotes (from the server)" } } }
                } },
                { "catalogs", new System.Collections.Generic.Dictionary<string, object>
                {
                    { "emotes", new System.Collections.Generic.List<object> {
                        new System.Collections.Generic.Dictionary<string, object> {
                            { "id", "live_star" }, { "game", "all" }, { "priceCoins", (long)0 },
                            { "female", false }, { "active", true }, { "sort", (long)-1 },
                            { "nameAr", "نجمة من الخادم" }, { "nameEn", "Server star" },
                            { "fps", (long)12 }, { "columns", (long)6 }, { "frames", (long)12 },
                            { "cellPx", (long)192 }, { "voiceDelay", 0.25d }
                        }
                    } },
                    { "avatars", new System.Collections.Generic.List<object> {
                        new System.Collections.Generic.Dictionary<string, object> {
                            { "id", "live_moon" }, { "shelf", avatarShelf },
                            { "female", false }, { "active", true }, { "sort", (long)-1 }
                        }
                    } }
                } }
            };
            System.IO.File.WriteAllText(System.IO.Path.Combine(dir, "manifest.json"),
                Core.Json.Json.Write(manifest));
            // RemoteContent is initialised only after the manifest and every asset file are on
            // disk.
            Core.Content.RemoteContent.Init(dir);
        }

        private static System.Collections.Generic.Dictionary<string, object> Write(
            string dir, string key, Texture2D tex)
        {
            // Write takes ownership of the texture and destroys it after encoding, so callers must
            // not reuse it.
            var bytes = tex.EncodeToPNG();
            Object.Destroy(tex);
            // Named by its real sha
            var digest = System.IO.Path.Combine(dir, key + ".tmp");
            System.IO.File.WriteAllBytes(digest, bytes);
            var sha = Core.Content.RemoteContent.Sha256Of(digest);
            System.IO.File.Move(digest, System.IO.Path.Combine(dir, sha + ".png"));
            // The returned entry describes the asset for the manifest: its key, its content URL
            // under the hash, the hash itself and its byte length.
            return new System.Collections.Generic.Dictionary<string, object>
            {
                { "key", key }, { "kind", "image" }, { "ext", "png" },
                { "url", "/files/content/" + sha + ".png" },
                { "sha256", sha }, { "bytes", (long)bytes.Length }
            };
        }

        // 6x2 grid of 192px cells, one animation frame per cell
        private static Texture2D Sheet()
        {
            // A 6-by-2 grid of 192 px cells gives a 1152 by 384 sheet with 12 frames.
            const int px = 192, cols = 6, rows = 2, n = cols * rows;
            var sheet = new Texture2D(cols * px, rows * px, TextureFormat.RGBA32, false);
            var colors = new Color32[sheet.width * sheet.height];
            for (var c = 0; c < n; c++)
            {
                // The star grows with each frame: radius 0.45 + 0.04c runs from 0.45 at c = 0 to
                // 0.89 at c = 11.
                var f = Frame(px, 0.45f + 0.04f * c, c);
                var cells = f.GetPixels32();
                Object.Destroy(f);
                var x = (c % cols) * px;
                // y from the BOTTOM of the sheet: the first row of frames sits at the top
                var y = sheet.height - ((c / cols) + 1) * px;
                for (var r = 0; r < px; r++)
                    System.Array.Copy(cells, r * px, colors, (y + r) * sheet.width + x, px);
            }
            sheet.SetPixels32(colors);
            sheet.Apply();
            return sheet;
        }

        private static Texture2D Frame(int size, float radius, int frame)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            var px = new Color32[size * size];
            // The colour blends from blue at frame 0 to gold at frame 11.
            var hue = Color.Lerp(new Color(0.55f, 0.75f, 1f), new Color(1f, 0.80f, 0.30f), frame / 11f);
            var spin = frame * 0.12f;
            for (var y = 0; y < size; y++)
            for (var x = 0; x < size; x++)
            {
                // Pixel centres are mapped to −1..1, so that r is the distance from the middle in
                // units of half the texture.
                float dx = (x + 0.5f) / size * 2f - 1f, dy = (y + 0.5f) / size * 2f - 1f;
                float r = Mathf.Sqrt(dx * dx + dy * dy);
                float ang = Mathf.Atan2(dy, dx) + spin;
                // |cos(2.5·ang)| repeats five times per turn, giving five points. The edge swings
                // between 62% and 100% of the radius, and spin rotates it by 0.12 rad per frame.
                float edge = radius * (0.62f + 0.38f * Mathf.Abs(Mathf.Cos(ang * 2.5f)));
                Color col = new Color(0.07f, 0.04f, 0.12f, 1f);
                // Inside the star the colour fades towards white near the centre, by up to 50%. A
                // band 0.04 wide just outside is a darker outline, and everything else is the dark
                // background.
                if (r < edge) col = Color.Lerp(hue, Color.white, Mathf.Clamp01(1f - r / edge) * 0.5f);
                else if (r < edge + 0.04f) col = hue * 0.6f;
                px[y * size + x] = col;
            }
            tex.SetPixels32(px);
            tex.Apply();
            return tex;
        }

        private static Texture2D Moon(int size)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            var px = new Color32[size * size];
            for (var y = 0; y < size; y++)
            for (var x = 0; x < size; x++)
            {
                float u = (x + 0.5f) / size, v = (y + 0.5f) / size;
                // The sky blends from dark blue at the bottom to purple at the top.
                var sky = Color.Lerp(new Color(0.05f, 0.08f, 0.25f), new Color(0.20f, 0.10f, 0.35f), v);
                float moon = Vector2.Distance(new Vector2(u, v), new Vector2(0.5f, 0.52f));
                float bite = Vector2.Distance(new Vector2(u, v), new Vector2(0.62f, 0.6f));
                // The crescent is the disk of radius 0.3 centred at (0.5, 0.52), minus a second
                // disk of radius 0.26 centred at (0.62, 0.6).
                if (moon < 0.3f && bite > 0.26f) sky = new Color(1f, 0.86f, 0.45f);
                px[y * size + x] = sky;
            }
            tex.SetPixels32(px);
            tex.Apply();
            return tex;
        }
    }
}
