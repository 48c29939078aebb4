// Stand-in for Texture2D.EncodeToJPG: a plain baseline JPEG writer (4:4:4, one flat quantiser, fixed-length Huffman codes).
using System;
using System.IO;

namespace UnityEngine
{
    internal static class ImageConversionJpeg
    {
        static readonly int[] zigzag = MakeZigzag();

        static int[] MakeZigzag()
        {
            var z = new int[64];
            int i = 0;
            for (int s = 0; s < 15; s++)
            {
                int lo = Math.Max(0, s - 7), hi = Math.Min(s, 7);
                if (s % 2 == 1) for (int r = lo; r <= hi; r++) z[i++] = r * 8 + (s - r);
                else for (int r = hi; r >= lo; r--) z[i++] = r * 8 + (s - r);
            }
            return z;
        }

        // AC symbols: EOB, ZRL, then run/size pairs; each gets an 8-bit code equal to its index.
        static readonly byte[] acSymbols = MakeAcSymbols();
        static readonly int[] acCode = new int[256];

        static byte[] MakeAcSymbols()
        {
            var list = new System.Collections.Generic.List<byte> { 0x00, 0xF0 };
            for (int r = 0; r < 16; r++) for (int s = 1; s <= 10; s++) list.Add((byte)(r << 4 | s));
            return list.ToArray();
        }

        static readonly double[,] cos = MakeCos();
        static double[,] MakeCos()
        {
            var c = new double[8, 8];
            for (int u = 0; u < 8; u++) for (int x = 0; x < 8; x++) c[u, x] = (u == 0 ? Math.Sqrt(0.125) : 0.5) * Math.Cos((2 * x + 1) * u * Math.PI / 16);
            return c;
        }

        public static byte[] Encode(Texture2D tex, int quality)
        {
            for (int i = 0; i < acSymbols.Length; i++) acCode[acSymbols[i]] = i;
            int w = tex.width, h = tex.height;
            // Quality becomes one quantiser step shared by every coefficient of every component:
            // quality 75 gives Math.Round(13.5) = 14, and quality 100 gives 1, so file size and
            // look differ from Unity's output at the same quality.
            int q = Math.Clamp((int)Math.Round((100 - Math.Clamp(quality, 1, 100)) * 0.5 + 1), 1, 255);
            var px = tex.RawPixels;
            var ms = new MemoryStream();
            void U16(int v) { ms.WriteByte((byte)(v >> 8)); ms.WriteByte((byte)v); }
            ms.Write(new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 0, 16, (byte)'J', (byte)'F', (byte)'I', (byte)'F', 0, 1, 1, 0, 0, 1, 0, 1, 0, 0 });
            ms.Write(new byte[] { 0xFF, 0xDB, 0, 67, 0 });
            for (int i = 0; i < 64; i++) ms.WriteByte((byte)q);
            ms.Write(new byte[] { 0xFF, 0xC0, 0, 17, 8 }); U16(h); U16(w);
            ms.Write(new byte[] { 3, 1, 0x11, 0, 2, 0x11, 0, 3, 0x11, 0 });
            // DHT: DC table 0 has 12 symbols of 4 bits; AC table 0 has 162 symbols of 8 bits.
            U16(0xFFC4); U16(2 + 17 + 12 + 17 + acSymbols.Length);
            ms.WriteByte(0x00); for (int l = 1; l <= 16; l++) ms.WriteByte((byte)(l == 4 ? 12 : 0)); for (int i = 0; i < 12; i++) ms.WriteByte((byte)i);
            ms.WriteByte(0x10); for (int l = 1; l <= 16; l++) ms.WriteByte((byte)(l == 8 ? acSymbols.Length : 0)); ms.Write(acSymbols);
            ms.Write(new byte[] { 0xFF, 0xDA, 0, 12, 3, 1, 0x00, 2, 0x00, 3, 0x00, 0, 63, 0 });

            var bits = new BitWriter(ms);
            var prevDc = new int[3];
            var block = new double[3][] { new double[64], new double[64], new double[64] };
            var tmp = new double[64];
            for (int by = 0; by < h; by += 8)
                for (int bx = 0; bx < w; bx += 8)
                {
                    for (int y = 0; y < 8; y++)
                        for (int x = 0; x < 8; x++)
                        {
                            int sx = Math.Min(bx + x, w - 1), sy = Math.Min(by + y, h - 1);
                            var c = px[(h - 1 - sy) * w + sx];
                            block[0][y * 8 + x] = 0.299 * c.r + 0.587 * c.g + 0.114 * c.b - 128;
                            block[1][y * 8 + x] = -0.168736 * c.r - 0.331264 * c.g + 0.5 * c.b;
                            block[2][y * 8 + x] = 0.5 * c.r - 0.418688 * c.g - 0.081312 * c.b;
                        }
                    for (int comp = 0; comp < 3; comp++)
                    {
                        var b = block[comp];
                        bool flat = true;
                        for (int k = 1; k < 64 && flat; k++) flat = b[k] == b[0];
                        if (flat) { double d = b[0] * 8; Array.Clear(b); b[0] = d; }
                        else
                        for (int y = 0; y < 8; y++)
                            for (int u = 0; u < 8; u++) { double s = 0; for (int x = 0; x < 8; x++) s += cos[u, x] * b[y * 8 + x]; tmp[y * 8 + u] = s; }
                        if (!flat)
                        for (int u = 0; u < 8; u++)
                            for (int v = 0; v < 8; v++) { double s = 0; for (int y = 0; y < 8; y++) s += cos[v, y] * tmp[y * 8 + u]; b[v * 8 + u] = s; }
                        int dc = (int)Math.Round(b[0] / q);
                        Put(bits, dc - prevDc[comp], true);
                        prevDc[comp] = dc;
                        int run = 0;
                        for (int k = 1; k < 64; k++)
                        {
                            int v = (int)Math.Round(b[zigzag[k]] / q);
                            if (v == 0) { run++; continue; }
                            while (run > 15) { bits.Write(acCode[0xF0], 8); run -= 16; }
                            Put(bits, v, false, run);
                            run = 0;
                        }
                        if (run > 0) bits.Write(acCode[0x00], 8);
                    }
                }
            bits.Flush();
            ms.WriteByte(0xFF); ms.WriteByte(0xD9);
            return ms.ToArray();
        }

        static void Put(BitWriter bits, int v, bool dc, int run = 0)
        {
            int a = Math.Abs(v), size = 0;
            while (a > 0) { size++; a >>= 1; }
            size = Math.Min(size, dc ? 11 : 10);
            if (dc) bits.Write(size, 4); else bits.Write(acCode[run << 4 | size], 8);
            if (size > 0) bits.Write(v < 0 ? v + (1 << size) - 1 : v, size);
        }

        sealed class BitWriter
        {
            readonly Stream s;
            int acc, n;
            public BitWriter(Stream s) { this.s = s; }
            public void Write(int value, int count)
            {
                for (int i = count - 1; i >= 0; i--)
                {
                    acc = acc << 1 | (value >> i & 1);
                    if (++n == 8) Emit();
                }
            }
            void Emit() { s.WriteByte((byte)acc); if (acc == 0xFF) s.WriteByte(0); acc = 0; n = 0; }
            public void Flush() { while (n != 0) { acc = acc << 1 | 1; if (++n == 8) Emit(); } }
        }
    }
}
