/*
 * Decodes a GIF from its bytes in two passes. Count first walks the blocks to learn how many
 * pictures there are and how far they reach, which fixes the output size and how many pictures to
 * skip. The main loop then decodes each picture with Lzw, clears or restores the previous
 * picture's area, and draws onto one full-screen RGBA canvas. That canvas is copied into a shrunk
 * chain of halved levels. The canvas, the restore snapshot and the Lzw buffers are shared by every
 * frame, so each picture builds on the one before.
 */
using System;

namespace FlagStudio
{
    internal static class GifReader
    {
        private const int MostFrames = 2000;

        /// <summary>
        /// largest caps the longer output side (never below 16) and mostBytes caps all kept chains
        /// together; output is never larger than the screen. FormatException comes from a bad
        /// header, no readable picture, a picture with no colour table, or a code size out of
        /// range.
        /// </summary>
        public static Gif Read(byte[] b, int largest, long mostBytes)
        {
            if (b.Length < 13 || b[0] != 'G' || b[1] != 'I' || b[2] != 'F')
                throw new FormatException("is not a GIF");

            int screenW = b[6] | b[7] << 8;
            int screenH = b[8] | b[9] << 8;
            int packed = b[10];
            int at = 13;

            byte[] global = null;
            int globalCount = 0;
            if ((packed & 0x80) != 0)
            {
                // The low three bits n give 2 << n entries, so 0 gives 2 colours and 7 gives 256.
                globalCount = 2 << (packed & 7);
                if (at + globalCount * 3 > b.Length)
                    throw new FormatException("ends in its colours");
                global = new byte[globalCount * 3];
                Buffer.BlockCopy(b, at, global, 0, global.Length);
                at += global.Length;
            }

            int neededWide = 0, neededHigh = 0;
            int countPass = Count(b, at, ref neededWide, ref neededHigh);
            if (countPass == 0) throw new FormatException("has no pictures in it");
            // A zero screen size is replaced by the furthest right and bottom edge that any
            // picture reaches.
            if (screenW == 0 || screenH == 0) { screenW = Math.Max(1, neededWide); screenH = Math.Max(1, neededHigh); }
            if ((long)screenW * screenH > 64L * 1024 * 1024)
                throw new FormatException("is too big (" + screenW + " by " + screenH + ")");

            // For an 800 by 600 screen and largest 256, shrink is 0.32, giving 256 by 192; a
            // screen already within the limit keeps its size.
            double shrink = Math.Min(1, (double)Math.Max(16, largest) / Math.Max(screenW, screenH));
            int wide = Math.Max(1, (int)Math.Round(screenW * shrink));
            int high = Math.Max(1, (int)Math.Round(screenH * shrink));
            // For 256 by 192 this is 262140 bytes: the full level plus every halved level down to
            // 1 by 1.
            long bytes = ChainBytes(wide, high);
            int paint = Math.Min(countPass, MostFrames);
            if (bytes * paint > mostBytes)
            {
                int bigger = Math.Max(wide, high);
                // The sides are scaled by the square root of the overshoot, since bytes grow with
                // area. The longer side is never brought under 128 (or under its own size if
                // already smaller), so the limit can still be missed here; thinning below then
                // makes up the rest.
                int shrunk = Math.Max(Math.Min(128, bigger), (int)(bigger * Math.Sqrt(mostBytes / ((double)bytes * paint))));
                wide = Math.Max(1, (int)Math.Round(wide * (double)shrunk / bigger));
                high = Math.Max(1, (int)Math.Round(high * (double)shrunk / bigger));
                bytes = ChainBytes(wide, high);
            }
            int thin = 1;
            // This finds the smallest step that fits. With 40 pictures of 1000000 bytes and
            // mostBytes 10000000, step 3 still keeps 14 pictures, while step 4 keeps 10, which
            // fits.
            while (thin < countPass && (bytes * ((countPass + thin - 1) / thin) > mostBytes || (countPass + thin - 1) / thin > MostFrames))
                thin++;

            Gif g = new Gif { width = wide, height = high, fromWidth = screenW, fromHeight = screenH, fromFrames = countPass };

            // RGBA at full screen size, starting fully transparent; every picture is drawn over
            // what the ones before left.
            byte[] canvas = new byte[screenW * screenH * 4];
            byte[] before = null;
            byte[] local = new byte[3 * 256];
            Lzw lzw = new Lzw();

            // These come from a graphic control block and apply to the next picture only; they are
            // reset after each picture.
            int method = 0, delay = 0, transparent = -1;
            int prevMethod = 0, prevX = 0, prevY = 0, prevW = 0, prevH = 0;
            int picture = 0;      // pictures drawn so far in all, kept or thrown away
            try {
            while (at < b.Length)
            {
                int sign = b[at++];
                if (sign == 0x3B) break; // the end, said in a word
                if (sign == 0x21)        // another word about the pictures
                {
                    if (at >= b.Length) { g.cut = true; break; }
                    // Only a graphic control block whose body is at least four bytes is read; any
                    // other block is skipped whole. Disposal 4 is handled like 3.
                    if (b[at++] == 0xF9 && at + 5 <= b.Length && b[at] >= 4)
                    {
                        byte flag = b[at + 1];
                        int howToClear = (flag >> 2) & 7;
                        method = howToClear == 4 ? 3 : howToClear;
                        delay = b[at + 2] | b[at + 3] << 8;
                        transparent = (flag & 1) != 0 ? b[at + 4] : -1;
                    }
                    // Whichever block this was, at now points at its first sub-block length.
                    at = Skip(b, at);
                    continue;
                }
                if (sign != 0x2C) { g.cut = true; break; } // not a picture at all
                if (at + 9 > b.Length) { g.cut = true; break; }

                int ix = b[at] | b[at + 1] << 8;
                int iy = b[at + 2] | b[at + 3] << 8;
                int iw = b[at + 4] | b[at + 5] << 8;
                int ih = b[at + 6] | b[at + 7] << 8;
                int flags = b[at + 8];
                at += 9;
                if ((long)iw * ih > (long)screenW * screenH) { g.cut = true; break; } // more than the screen holds

                int count = globalCount;
                byte[] colours = global;
                if ((flags & 0x80) != 0)
                {
                    count = 2 << (flags & 7);
                    if (at + count * 3 > b.Length) { g.cut = true; break; }
                    Buffer.BlockCopy(b, at, local, 0, count * 3);
                    colours = local;
                    at += count * 3;
                }
                // Only index errors are caught below, so this throws out of the whole read even
                // after frames were kept.
                if (colours == null) throw new FormatException("has a frame without colours");

                if (at >= b.Length) { g.cut = true; break; }
                int least = b[at++];
                // Join leaves at just past the zero-length block that ends the data.
                int length = Join(b, ref at, lzw);

                int want = iw * ih;
                int got = want > 0 ? lzw.Decode(least, length, want) : 0;
                // A short picture is still drawn and kept with the part that decoded, and the loop
                // stops after it.
                if (got < want) g.cut = true;

                // The previous picture's area is cleared or restored first. The snapshot for a
                // method 3 picture is then taken before it draws, so restoring after it brings
                // back the canvas as it stood.
                Dispose(canvas, screenW, screenH, prevMethod, prevX, prevY, prevW, prevH, before);
                if (method == 3)
                {
                    if (before == null) before = new byte[canvas.Length];
                    Buffer.BlockCopy(canvas, 0, before, 0, canvas.Length);
                }
                Draw(canvas, screenW, screenH, lzw.output, got, ix, iy, iw, ih, (flags & 0x40) != 0, colours, count, transparent);

                // The delay is in hundredths of a second: 5 gives 50 milliseconds, while 0 or 1
                // gives 100.
                int milliseconds = delay <= 1 ? 100 : delay * 10;
                // With thin 3, pictures 0, 3 and 6 are kept. The delays of pictures 1 and 2 are
                // added to picture 0's, so the total play time stays the same; past the frame cap,
                // all remaining time goes to the last kept frame.
                if (picture % thin == 0 && g.frames.Count < MostFrames) { g.frames.Add(Chain(canvas, screenW, screenH, wide, high)); g.delays.Add(milliseconds); }
                else if (g.delays.Count > 0) g.delays[g.delays.Count - 1] += milliseconds;
                picture++;

                prevMethod = method;
                prevX = ix; prevY = iy; prevW = iw; prevH = ih;
                method = 0;
                delay = 0;
                transparent = -1;

                if (got < want) break;

            }
            } catch (IndexOutOfRangeException) {
                // Any read past the end of b stops the loop here, and the frames already added are
                // kept.
                g.cut = true;
            }

            if (g.frames.Count == 0) throw new FormatException("has no picture that could be read");
            return g;
        }

        /// <summary>
        /// Sums each level down to 1 by 1, halving each side with floor but never below 1. For 4 by
        /// 2 that is 32 + 8 + 4 = 44 bytes.
        /// </summary>
        internal static long ChainBytes(int w, int h)
        {
            long bytes = 0;
            while (true)
            {
                bytes += (long)w * h * 4;
                if (w == 1 && h == 1) return bytes;
                w = Math.Max(1, w >> 1);
                h = Math.Max(1, h >> 1);
            }
        }

        /// <summary>
        /// Level 0 comes first at w by h, with each halved level right after it in the same array.
        /// Rows are stored bottom row first, so output row y comes from canvas row sh - 1 - y.
        /// </summary>
        internal static byte[] Chain(byte[] canvas, int sw, int sh, int w, int h)
        {
            byte[] pixels = new byte[ChainBytes(w, h)];
            if (w == sw && h == sh)
            {
                for (int y = 0; y < h; y++)
                    Buffer.BlockCopy(canvas, (sh - 1 - y) * sw * 4, pixels, y * w * 4, w * 4);
            }
            else
            {
                for (int y = 0; y < h; y++)
                {
                    // Each output pixel averages a box of canvas pixels covering at least one row
                    // and one column. Shrinking 3 rows to 2 gives rows 0 to 1 and rows 1 to 3
                    // (ends exclusive).
                    int a = (int)((long)y * sh / h), b = Math.Max(a + 1, (int)((long)(y + 1) * sh / h));
                    for (int x = 0; x < w; x++)
                    {
                        int p = (int)((long)x * sw / w), q = Math.Max(p + 1, (int)((long)(x + 1) * sw / w));
                        long r = 0, g = 0, bl = 0, al = 0;
                        int taken = 0;
                        for (int v = a; v < b; v++)
                        {
                            int at = (v * sw + p) * 4;
                            for (int u = p; u < q; u++, at += 4)
                            {
                                int alpha = canvas[at + 3];
                                r += canvas[at] * alpha; g += canvas[at + 1] * alpha;
                                bl += canvas[at + 2] * alpha; al += alpha; taken++;
                            }
                        }
                        int to = ((h - 1 - y) * w + x) * 4;
                        // Colour is weighted by alpha, so clear pixels add nothing. An opaque red
                        // pixel boxed with a clear one gives red at alpha (255 + 1) / 2 = 128. A
                        // fully clear box stays all zero.
                        if (al > 0)
                        {
                            pixels[to] = (byte)(r / al);
                            pixels[to + 1] = (byte)(g / al);
                            pixels[to + 2] = (byte)(bl / al);
                            pixels[to + 3] = (byte)((al + taken / 2) / taken);
                        }
                    }
                }
            }

            // Each level is halved from the one just written before it, until 1 by 1.
            int level = 0, cw = w, ch = h;
            while (cw > 1 || ch > 1)
            {
                int nw = Math.Max(1, cw >> 1), nh = Math.Max(1, ch >> 1);
                Half(pixels, level, cw, ch, level + cw * ch * 4, nw, nh);
                level += cw * ch * 4;
                cw = nw; ch = nh;
            }
            return pixels;
        }

        /// <summary>
        /// Averages each 2 by 2 block, weighted by alpha, into the next level. An odd or 1-wide
        /// side repeats its last row or column, and the result's alpha is the rounded mean of the
        /// four alphas.
        /// </summary>
        private static void Half(byte[] p, int from, int sw, int sh, int to, int dw, int dh)
        {
            for (int y = 0; y < dh; y++)
            {
                int a0 = Math.Min(sh - 1, y * 2), a1 = Math.Min(sh - 1, y * 2 + 1);
                for (int x = 0; x < dw; x++)
                {
                    int x0 = Math.Min(sw - 1, x * 2), x1 = Math.Min(sw - 1, x * 2 + 1);
                    int q00 = from + (a0 * sw + x0) * 4, q01 = from + (a0 * sw + x1) * 4;
                    int q10 = from + (a1 * sw + x0) * 4, q11 = from + (a1 * sw + x1) * 4;
                    int w00 = p[q00 + 3], w01 = p[q01 + 3], w10 = p[q10 + 3], w11 = p[q11 + 3];
                    int ws = w00 + w01 + w10 + w11;
                    int o = to + (y * dw + x) * 4;
                    if (ws == 0) { p[o] = p[o + 1] = p[o + 2] = p[o + 3] = 0; continue; }
                    for (int k = 0; k < 3; k++)
                        p[o + k] = (byte)((p[q00 + k] * w00 + p[q01 + k] * w01 + p[q10 + k] * w10 + p[q11 + k] * w11 + ws / 2) / ws);
                    p[o + 3] = (byte)((ws + 2) >> 2);
                }
            }
        }

        /// <summary>
        /// Counts image descriptors without decoding them and widens wide and high to the furthest
        /// edge reached. It stops at the trailer, an unknown byte or a cut descriptor, and it skips
        /// pictures that the main loop might still refuse.
        /// </summary>
        private static int Count(byte[] b, int at, ref int wide, ref int high)
        {
            int n = 0;
            while (at < b.Length)
            {
                int sign = b[at++];
                if (sign == 0x3B) break;
                // at + 1 steps over the extension label to its sub-blocks.
                if (sign == 0x21) { if (at >= b.Length) break; at = Skip(b, at + 1); continue; }
                if (sign != 0x2C || at + 9 > b.Length) break;
                int into = b[at] | b[at + 1] << 8, down = b[at + 2] | b[at + 3] << 8;
                int w = b[at + 4] | b[at + 5] << 8, h = b[at + 6] | b[at + 7] << 8;
                int flags = b[at + 8];
                at += 9;
                wide = Math.Max(wide, into + w); high = Math.Max(high, down + h);
                if ((flags & 0x80) != 0) at += 3 * (2 << (flags & 7));
                // This steps over the code size byte that comes before the image data.
                at++;
                if (at > b.Length) break;
                at = Skip(b, at);
                n++;
            }
            return n;
        }

        /// <summary>
        /// Sub-blocks are length-prefixed and end with a zero length. If the last block is cut
        /// short, the returned position can lie past the end of b, which stops the callers' loops.
        /// </summary>
        private static int Skip(byte[] b, int at)
        {
            while (at < b.Length)
            {
                int n = b[at++];
                if (n == 0) break;
                at += n;
            }
            return at;
        }

        /// <summary>
        /// Joins the data sub-blocks of one picture into into.data, which is reused and grows by
        /// doubling. A final block cut short is taken as far as b goes. The return value is the
        /// joined length.
        /// </summary>
        private static int Join(byte[] b, ref int at, Lzw into)
        {
            int n = 0;
            while (at < b.Length)
            {
                int length = b[at++];
                if (length == 0) break;
                length = Math.Min(length, b.Length - at);
                if (n + length > into.data.Length) Array.Resize(ref into.data, Math.Max(into.data.Length * 2, n + length));
                Buffer.BlockCopy(b, at, into.data, n, length);
                n += length;
                at += length;
            }
            return n;
        }

        /// <summary>
        /// Method 2 clears the previous picture's area to transparent, and method 3 copies it back
        /// from the snapshot. Any other method leaves the canvas as it is. The area is clipped to
        /// the screen.
        /// </summary>
        private static void Dispose(byte[] canvas, int sw, int sh, int how, int x, int y, int w, int h, byte[] before)
        {
            if (how != 2 && (how != 3 || before == null)) return;
            int x0 = Math.Max(0, x), x1 = Math.Min(sw, x + w), y0 = Math.Max(0, y), y1 = Math.Min(sh, y + h);
            if (x1 <= x0 || y1 <= y0) return;
            for (int row = y0; row < y1; row++)
            {
                int at = (row * sw + x0) * 4, length = (x1 - x0) * 4;
                if (how == 2) Array.Clear(canvas, at, length);
                else Buffer.BlockCopy(before, at, canvas, at, length);
            }
        }

        /// <summary>
        /// Draws decoded colour indices onto the canvas. Only the got indices that decoded are
        /// drawn, and the parts of the picture off the screen are skipped.
        /// </summary>
        private static void Draw(byte[] canvas, int sw, int sh, byte[] index, int got, int fx, int fy, int fw, int fh,
            bool interlaced, byte[] colours, int count, int clear)
        {
            if (fw <= 0 || fh <= 0) return;
            int[] order = new int[fh];
            // Interlaced rows arrive in four passes. For fh 5 the order is 0, 4, 2, 1, 3, so the
            // decoded row at position row lands on order[row].
            if (interlaced)
            {
                int n = 0;
                for (int y = 0; y < fh; y += 8) order[n++] = y;
                for (int y = 4; y < fh; y += 8) order[n++] = y;
                for (int y = 2; y < fh; y += 4) order[n++] = y;
                for (int y = 1; y < fh; y += 2) order[n++] = y;
            }
            else
            {
                for (int y = 0; y < fh; y++) order[y] = y;
            }

            for (int row = 0; row < fh; row++)
            {
                int start = row * fw;
                if (start >= got) break;
                int y = fy + order[row];
                if (y < 0 || y >= sh) continue;
                int len = Math.Min(fw, got - start);
                for (int col = 0; col < len; col++)
                {
                    int x = fx + col;
                    if (x >= sw) break;
                    int i = index[start + col];
                    if (i == clear || i >= count) continue; // left as it was, however it was left
                    int o = (y * sw + x) * 4;
                    canvas[o] = colours[i * 3];
                    canvas[o + 1] = colours[i * 3 + 1];
                    canvas[o + 2] = colours[i * 3 + 2];
                    canvas[o + 3] = 255;
                }
            }
        }

        /// <summary>
        /// Holds the joined data and the decoded indices, reused across pictures, plus a code table
        /// of at most 4096 entries.
        /// </summary>
        private sealed class Lzw
        {
            public byte[] data = new byte[65536];
            public byte[] output = new byte[0];
            private readonly short[] prefix = new short[4096];
            private readonly byte[] suffix = new byte[4096];
            private readonly byte[] stack = new byte[4096 + 1];

            /// <summary>
            /// Decodes up to count indices into output and returns how many it made. It stops early
            /// at the end of the data, the end code, or a code it cannot place.
            /// </summary>
            public int Decode(int least, int length, int count)
            {
                if (least < 2 || least > 11)
                    throw new FormatException("has a frame whose codes cannot be read (" + least + ")");
                if (output.Length < count) output = new byte[count];

                // For least 2, codes 0 to 3 stand for themselves, 4 resets the table, 5 ends the
                // data, and new entries start at 6 using 3-bit codes.
                int clear = 1 << least;
                int over = clear + 1;
                int size = least + 1;
                int mask = (1 << size) - 1;
                int known = clear + 2;
                // Only the single-index roots are reset; entries above them are written again
                // before use.
                for (int i = 0; i < clear && i < 4096; i++) { prefix[i] = -1; suffix[i] = (byte)i; }

                int previous = -1;
                byte first = 0;
                int stash = 0, held = 0, at = 0, n = 0;

                while (n < count)
                {
                    // Bits are taken lowest first, with each new byte placed above the bits
                    // already held.
                    while (held < size)
                    {
                        if (at >= length) return n;
                        stash |= data[at++] << held;
                        held += 8;
                    }
                    int code = stash & mask;
                    stash >>= size;
                    held -= size;

                    if (code == clear)
                    {
                        size = least + 1;
                        mask = (1 << size) - 1;
                        known = clear + 2;
                        previous = -1;
                        continue;
                    }
                    if (code == over) return n;

                    // The first code after a reset must be a root, which is output as it is.
                    if (previous == -1)
                    {
                        if (code >= clear) return n;
                        output[n++] = (byte)code;
                        previous = code;
                        first = (byte)code;
                        continue;
                    }

                    int sp = 0;
                    int c = code;
                    // A code equal to the next free entry means the previous string followed by
                    // its own first index, so that index is pushed last and the previous string is
                    // unwound before it.
                    if (c >= known)
                    {
                        if (c > known) return n;
                        stack[sp++] = first;
                        c = previous;
                    }
                    while (c >= clear)
                    {
                        // This bounds the unwinding, so a chain of entries that loops cannot run
                        // past the stack.
                        if (sp >= 4096) return n;
                        stack[sp++] = suffix[c];
                        c = prefix[c];
                    }
                    first = (byte)c;
                    stack[sp++] = first;

                    // With least 2, adding entries 6 and 7 makes known 8, which is above mask 7,
                    // so codes widen to 4 bits. Codes never widen past 12, and the table stops
                    // growing at 4096.
                    if (known < 4096)
                    {
                        prefix[known] = (short)previous;
                        suffix[known] = first;
                        known++;
                        if (known > mask && size < 12) { size++; mask = (1 << size) - 1; }
                    }

                    while (sp > 0 && n < count) output[n++] = stack[--sp];
                    // The string just output becomes the prefix of the next table entry.
                    previous = code;
                }
                return n;
            }
        }
    }
}
