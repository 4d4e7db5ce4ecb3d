/*
 * Makes real GIF files for test data: a screen with an optional global colour table, then per
 * frame an optional graphic control block, the descriptor, an optional local table and the indices
 * LZW-coded with literal codes only, in sub-blocks of at most 255 bytes. Interlaced frames take
 * top-down rows and write them in the four-pass order.
 */
using System;
using System.Collections.Generic;

namespace FlagStudio.Tests
{
    internal static class Gifs
    {
        /// <summary>
        /// One picture; palette is its local table, null for none. The control block is written
        /// only when delay, disposal or transparent differ from 0, 0, -1.
        /// </summary>
        internal sealed class Frame
        {
            public int x, y, w, h;
            public byte[] indices;
            public int delay, disposal, transparent = -1;
            public bool interlaced;
            public byte[] palette;

            public Frame(int x, int y, int w, int h, params byte[] indices)
            {
                this.x = x; this.y = y; this.w = w; this.h = h; this.indices = indices;
            }
        }

        /// <summary>palette is the global table as RGB triples, null for none.</summary>
        public static byte[] Make(int w, int h, byte[] palette, params Frame[] frames)
        {
            List<byte> o = new List<byte>();
            foreach (char c in "GIF89a") o.Add((byte)c);
            Short(o, w); Short(o, h);
            o.Add(palette == null ? (byte)0 : (byte)(0xF0 | Bits(palette)));
            o.Add(0); o.Add(0);
            Table(o, palette);
            foreach (Frame f in frames)
            {
                if (f.delay != 0 || f.disposal != 0 || f.transparent >= 0)
                {
                    o.Add(0x21); o.Add(0xF9); o.Add(4);
                    o.Add((byte)(f.disposal << 2 | (f.transparent >= 0 ? 1 : 0)));
                    Short(o, f.delay); o.Add((byte)Math.Max(0, f.transparent)); o.Add(0);
                }
                o.Add(0x2C);
                Short(o, f.x); Short(o, f.y); Short(o, f.w); Short(o, f.h);
                o.Add((byte)((f.palette != null ? 0x80 | Bits(f.palette) : 0) | (f.interlaced ? 0x40 : 0)));
                Table(o, f.palette);
                // The code size covers the table in use and every index given.
                byte[] used = f.palette ?? palette;
                int top = used == null ? 2 : 2 << Bits(used);
                foreach (byte i in f.indices) top = Math.Max(top, i + 1);
                int least = 2;
                while (1 << least < top) least++;
                o.Add((byte)least);
                byte[] data = Lzw(least, Rows(f));
                for (int at = 0; at < data.Length; at += 255)
                {
                    int n = Math.Min(255, data.Length - at);
                    o.Add((byte)n);
                    for (int k = 0; k < n; k++) o.Add(data[at + k]);
                }
                o.Add(0);
            }
            o.Add(0x3B);
            return o.ToArray();
        }

        /// <summary>n indices of one colour, a frame of a single colour.</summary>
        public static byte[] Fill(int n, byte i) { byte[] b = new byte[n]; for (int k = 0; k < n; k++) b[k] = i; return b; }

        /// <summary>Pixel (x, y) of a chain's full level, y from the top, as 0xRRGGBBAA.</summary>
        public static uint At(byte[] chain, int w, int h, int x, int y)
        {
            int o = ((h - 1 - y) * w + x) * 4;
            return (uint)(chain[o] << 24 | chain[o + 1] << 16 | chain[o + 2] << 8 | chain[o + 3]);
        }

        private static void Short(List<byte> o, int v) { o.Add((byte)v); o.Add((byte)(v >> 8)); }

        /// <summary>The size field n of a table, which holds 2 << n entries: 3 colours give 1.</summary>
        private static int Bits(byte[] palette)
        {
            int n = 0;
            while (2 << n < palette.Length / 3) n++;
            return n;
        }

        /// <summary>Writes the table padded with black up to its 2 << n entries.</summary>
        private static void Table(List<byte> o, byte[] palette)
        {
            if (palette == null) return;
            o.AddRange(palette);
            for (int k = palette.Length; k < 3 * (2 << Bits(palette)); k++) o.Add(0);
        }

        /// <summary>For 5 rows the interlaced order is 0, 4, 2, 1, 3.</summary>
        private static byte[] Rows(Frame f)
        {
            if (!f.interlaced) return f.indices;
            List<byte> r = new List<byte>();
            int[] start = { 0, 4, 2, 1 }, step = { 8, 8, 4, 2 };
            for (int p = 0; p < 4; p++)
                for (int y = start[p]; y < f.h; y += step[p])
                    for (int x = 0; x < f.w; x++) r.Add(f.indices[y * f.w + x]);
            return r.ToArray();
        }

        /// <summary>
        /// After a clear the reader adds an entry with each code but the first, and widens once
        /// clear - 1 codes came; so a clear goes before every clear - 2 literals (2 for least 2).
        /// </summary>
        private static byte[] Lzw(int least, byte[] indices)
        {
            List<byte> o = new List<byte>();
            int clear = 1 << least, size = least + 1, stash = 0, held = 0, run = clear - 2;
            Action<int> put = code =>
            {
                stash |= code << held;
                for (held += size; held >= 8; held -= 8) { o.Add((byte)stash); stash >>= 8; }
            };
            foreach (byte i in indices)
            {
                if (run == clear - 2) { put(clear); run = 0; }
                put(i); run++;
            }
            put(clear + 1);
            if (held > 0) o.Add((byte)stash);
            return o.ToArray();
        }
    }
}
