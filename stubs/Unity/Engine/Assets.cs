// Stand-in for UnityEngine asset types: Texture, Texture2D, Sprite, Font, Material, TextAsset and their enums.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R8 = 63, BGRA32 = 14, RGBAHalf = 17, RGBAFloat = 20 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum SpriteMeshType { FullRect, Tight }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; }
    }

    public class Texture2D : Texture
    {
        Color32[] pixels;
        public TextureFormat format { get; private set; }
        /// <summary>
        /// Always true here; in Unity it is false when the texture was imported without Read/Write
        /// or was made non-readable by Apply or LoadImage.
        /// </summary>
        public bool isReadable => true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            Init(width, height);
            format = textureFormat;
        }

        void Init(int w, int h)
        {
            base.width = Math.Max(0, w);
            base.height = Math.Max(0, h);
            pixels = new Color32[base.width * base.height];
        }

        public override int width { get => base.width; set { } }
        public override int height { get => base.height; set { } }

        public bool Reinitialize(int width, int height) { Init(width, height); return true; }
        public bool Reinitialize(int width, int height, TextureFormat format, bool hasMipMap) { Init(width, height); this.format = format; return true; }

        /// <summary>
        /// Out-of-range coordinates are always clamped to the edge here, whatever wrapMode is set,
        /// while Unity clamps or repeats them according to wrapMode; for example, on a 4x4 texture
        /// GetPixel(5, -1) reads pixel (3, 0).
        /// </summary>
        public Color GetPixel(int x, int y) => pixels[Index(x, y)];
        public void SetPixel(int x, int y, Color color) => pixels[Index(x, y)] = color;
        int Index(int x, int y) => Math.Clamp(y, 0, height - 1) * width + Math.Clamp(x, 0, width - 1);

        public Color[] GetPixels() { var r = new Color[pixels.Length]; for (int i = 0; i < r.Length; i++) r[i] = pixels[i]; return r; }
        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        public void SetPixels(Color[] colors) { for (int i = 0; i < pixels.Length && i < colors.Length; i++) pixels[i] = colors[i]; }
        public void SetPixels32(Color32[] colors) { Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length)); }
        /// <summary>
        /// Does nothing, because the pixels live only in this managed array and there is no GPU
        /// copy to upload as there is in Unity.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        internal Color32[] RawPixels => pixels;

        // Copies a rectangle of the active render texture (what was last drawn there) into this texture.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            var rt = RenderTexture.active;
            if (rt?.pixels == null) return;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (sx < 0 || sy < 0 || sx >= rt.width || sy >= rt.height || dx < 0 || dy < 0 || dx >= width || dy >= height) continue;
                    pixels[dy * width + dx] = rt.pixels[sy * rt.width + sx];
                }
        }

        public byte[] EncodeToPNG() => ImageConversion.EncodeToPNG(this);
        public byte[] EncodeToJPG() => ImageConversion.EncodeToJPG(this);
        public byte[] EncodeToJPG(int quality) => ImageConversion.EncodeToJPG(this, quality);

        public bool LoadImage(byte[] data) => ImageConversion.LoadImage(this, data);
        public bool LoadImage(byte[] data, bool markNonReadable) => ImageConversion.LoadImage(this, data, markNonReadable);
    }

    public static class ImageConversion
    {
        static readonly uint[] crcTable = MakeCrcTable();

        static uint[] MakeCrcTable()
        {
            var t = new uint[256];
            for (uint n = 0; n < 256; n++) { uint c = n; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1; t[n] = c; }
            return t;
        }

        // A plain PNG writer: 8-bit RGBA, filter 0, zlib stream. Rows go top-down, Unity's rows bottom-up.
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            int w = tex.width, h = tex.height;
            var raw = new byte[(w * 4 + 1) * h];
            var px = tex.RawPixels;
            for (int row = 0; row < h; row++)
            {
                int src = (h - 1 - row) * w, dst = row * (w * 4 + 1) + 1;
                for (int x = 0; x < w; x++)
                {
                    var c = px[src + x];
                    raw[dst++] = c.r; raw[dst++] = c.g; raw[dst++] = c.b; raw[dst++] = c.a;
                }
            }
            using var ms = new MemoryStream();
            ms.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var ihdr = new byte[13];
            BE(ihdr, 0, (uint)w); BE(ihdr, 4, (uint)h); ihdr[8] = 8; ihdr[9] = 6;
            Chunk(ms, "IHDR", ihdr);
            using (var z = new MemoryStream())
            {
                using (var zs = new ZLibStream(z, CompressionLevel.Fastest, true)) zs.Write(raw);
                Chunk(ms, "IDAT", z.ToArray());
            }
            Chunk(ms, "IEND", Array.Empty<byte>());
            return ms.ToArray();
        }

        public static byte[] EncodeToJPG(this Texture2D tex, int quality = 75) => ImageConversionJpeg.Encode(tex, quality);

        static void BE(byte[] b, int at, uint v) { b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v; }

        static void Chunk(Stream s, string type, byte[] data)
        {
            var head = new byte[8];
            BE(head, 0, (uint)data.Length);
            for (int i = 0; i < 4; i++) head[4 + i] = (byte)type[i];
            s.Write(head);
            s.Write(data);
            uint crc = 0xFFFFFFFF;
            for (int i = 4; i < 8; i++) crc = crcTable[(crc ^ head[i]) & 0xFF] ^ (crc >> 8);
            foreach (var b in data) crc = crcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
            var tail = new byte[4];
            BE(tail, 0, crc ^ 0xFFFFFFFF);
            s.Write(tail);
        }

        // Reads PNG (8-bit gray/RGB/RGBA/gray-alpha/palette, non-interlaced) fully; other images get their size only when it can be read, pixels blank.
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            // markNonReadable is ignored, so the texture stays readable; Unity drops its readable
            // copy when it is true.
            if (data == null || data.Length < 8) return false;
            if (data[0] == 137 && data[1] == 80 && data[2] == 78 && data[3] == 71) return LoadPng(tex, data);
            if (data[0] == 0xFF && data[1] == 0xD8 && JpegSize(data, out int jw, out int jh)) { tex.Reinitialize(jw, jh); return true; }
            return false;
        }

        static uint RBE(byte[] b, int at) => (uint)(b[at] << 24 | b[at + 1] << 16 | b[at + 2] << 8 | b[at + 3]);

        static bool LoadPng(Texture2D tex, byte[] data)
        {
            int w = 0, h = 0, depth = 0, colorType = 0, interlace = 0;
            byte[] palette = null, trns = null;
            var idat = new MemoryStream();
            int at = 8;
            while (at + 8 <= data.Length)
            {
                int len = (int)RBE(data, at);
                string type = System.Text.Encoding.ASCII.GetString(data, at + 4, 4);
                int body = at + 8;
                if (body + len > data.Length) return false;
                if (type == "IHDR") { w = (int)RBE(data, body); h = (int)RBE(data, body + 4); depth = data[body + 8]; colorType = data[body + 9]; interlace = data[body + 12]; }
                else if (type == "PLTE") palette = data.AsSpan(body, len).ToArray();
                else if (type == "tRNS") trns = data.AsSpan(body, len).ToArray();
                else if (type == "IDAT") idat.Write(data, body, len);
                else if (type == "IEND") break;
                at = body + len + 4;
            }
            if (w <= 0 || h <= 0) return false;
            // Reinitialize keeps the texture's old format, whereas Unity switches a texture to
            // ARGB32 after loading a PNG and to RGB24 after a JPG.
            tex.Reinitialize(w, h);
            if (depth != 8 || interlace != 0) return true;
            int channels = colorType switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => 0 };
            if (channels == 0) return true;
            int stride = w * channels;
            var raw = new byte[(stride + 1) * h];
            idat.Position = 0;
            using (var zs = new ZLibStream(idat, CompressionMode.Decompress))
            {
                int read = 0, n;
                while (read < raw.Length && (n = zs.Read(raw, read, raw.Length - read)) > 0) read += n;
            }
            var prev = new byte[stride];
            var cur = new byte[stride];
            var px = tex.RawPixels;
            for (int y = 0; y < h; y++)
            {
                int filter = raw[y * (stride + 1)];
                Array.Copy(raw, y * (stride + 1) + 1, cur, 0, stride);
                for (int i = 0; i < stride; i++)
                {
                    int a = i >= channels ? cur[i - channels] : 0, b = prev[i], c = i >= channels ? prev[i - channels] : 0;
                    int p = filter switch { 1 => a, 2 => b, 3 => (a + b) / 2, 4 => Paeth(a, b, c), _ => 0 };
                    cur[i] = (byte)(cur[i] + p);
                }
                int dst = (h - 1 - y) * w;
                for (int x = 0; x < w; x++)
                {
                    int s = x * channels;
                    px[dst + x] = colorType switch
                    {
                        0 => new Color32(cur[s], cur[s], cur[s], 255),
                        2 => new Color32(cur[s], cur[s + 1], cur[s + 2], 255),
                        3 => palette != null && cur[s] * 3 + 2 < palette.Length
                            ? new Color32(palette[cur[s] * 3], palette[cur[s] * 3 + 1], palette[cur[s] * 3 + 2], trns != null && cur[s] < trns.Length ? trns[cur[s]] : (byte)255)
                            : new Color32(0, 0, 0, 255),
                        4 => new Color32(cur[s], cur[s], cur[s], cur[s + 1]),
                        _ => new Color32(cur[s], cur[s + 1], cur[s + 2], cur[s + 3]),
                    };
                }
                (prev, cur) = (cur, prev);
            }
            return true;
        }

        static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }

        static bool JpegSize(byte[] d, out int w, out int h)
        {
            w = h = 0;
            int i = 2;
            while (i + 9 < d.Length)
            {
                if (d[i] != 0xFF) { i++; continue; }
                byte m = d[i + 1];
                int len = d[i + 2] << 8 | d[i + 3];
                if (m >= 0xC0 && m <= 0xCF && m != 0xC4 && m != 0xC8 && m != 0xCC)
                {
                    h = d[i + 5] << 8 | d[i + 6];
                    w = d[i + 7] << 8 | d[i + 8];
                    return w > 0 && h > 0;
                }
                i += 2 + len;
            }
            return false;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        public Vector4 border { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) => Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
            => new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit, border = border, name = texture != null ? texture.name : "" };
    }

    public sealed class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }
        public string path { get; set; }
    }

    public class Shader : Object
    {
        /// <summary>
        /// Always returns a new shader, even for an unknown name, whereas Unity returns null when
        /// no shader of that name is found.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
        public static int PropertyToID(string name) => name.GetHashCode();
    }

    public class Material : Object
    {
        readonly System.Collections.Generic.Dictionary<string, object> props = new System.Collections.Generic.Dictionary<string, object>();
        public Shader shader { get; set; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get; set; }
        public int renderQueue { get; set; }
        public Material(Shader shader) { this.shader = shader; }
        /// <summary>
        /// Copies the shader and the named properties only, so mainTexture and renderQueue start at
        /// their defaults; Unity's copy keeps every property.
        /// </summary>
        public Material(Material source) { shader = source.shader; foreach (var kv in source.props) props[kv.Key] = kv.Value; }
        public void SetColor(string name, Color value) => props[name] = value;
        public Color GetColor(string name) => props.TryGetValue(name, out var v) && v is Color c ? c : Color.white;
        public void SetFloat(string name, float value) => props[name] = value;
        public float GetFloat(string name) => props.TryGetValue(name, out var v) && v is float f ? f : 0f;
        public void SetTexture(string name, Texture value) => props[name] = value;
        /// <summary>
        /// Textures go into the same name table, kept apart from mainTexture, so
        /// SetTexture("_MainTex", t) does not change mainTexture as it would in Unity.
        /// </summary>
        public void SetVector(string name, Vector4 value) => props[name] = value;
        /// <summary>
        /// True only for names set on this material; Unity answers from the shader's declared
        /// properties, whether they are set or not.
        /// </summary>
        public bool HasProperty(string name) => props.ContainsKey(name);
    }

    public class TextAsset : Object
    {
        readonly byte[] data;
        public TextAsset() : this("") { }
        public TextAsset(string text) { data = System.Text.Encoding.UTF8.GetBytes(text ?? ""); }
        public TextAsset(byte[] bytes, string name) { data = bytes ?? Array.Empty<byte>(); this.name = name; }
        public string text => System.Text.Encoding.UTF8.GetString(data);
        public byte[] bytes => data;
        public long dataSize => data.Length;
        public override string ToString() => text;
    }
}
