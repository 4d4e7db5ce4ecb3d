/*
 * Holds glyph stencil sheets whose coverage and distance field are each built once, on first use,
 * under a lock on the sheet, and a flag's raw pixel grid. The painter lays a design's shown layers,
 * shapes, words and pictures, into a flag's RGBA bytes, reading nothing but the design.
 */
using System;
using Keystone;
using UnityEngine;

namespace FlagStudio
{
    /// <summary>
    /// The glyph stencils of the overlays put on a flag: their coverage and its distance
    /// field, each filled on first use.
    /// </summary>
    internal sealed class Glyphs
    {
        public int w, h;
        float[] cover;
        float[] distances;
        /// <summary>The height of a capital letter.</summary>
        public float tall;
        /// <summary>Fills the glyph coverage when it is first needed.</summary>
        internal Func<float[]> fill;

        /// <summary>The sheet's coverage, filled on first use.</summary>
        public float[] Cover
        {
            // Locking the sheet means coverage is filled only once across threads; dropping fill
            // afterwards releases whatever it captured.
            get { lock (this) { if (cover == null) { cover = fill(); fill = null; } return cover; } }
        }

        /// <summary>The distance from the inked area, in pixels, filled on first use.</summary>
        public float[] Field
        {
            // Built from Cover, so reading Field first fills the coverage too.
            get { lock (this) { if (distances == null) distances = Painter.Distances(Cover, w, h); return distances; } }
        }
    }

    /// <summary>
    /// A flag's pixels.
    /// </summary>
    internal sealed class Picture
    {
        public int w, h;
        public Color32[] px;
    }

    /// <summary>
    /// Paints a design into a flag's pixels, reading only the design, so on any thread.
    /// </summary>
    internal static class Painter
    {
        /// <summary>Each pixel is sampled on a 4 by 4 grid, so an edge is smoothed in 17 steps.</summary>
        const int Grid = 4;

        /// <summary>
        /// w*h*4 bytes of straight RGBA, bottom row first as LoadRawTextureData takes them; shown
        /// layers go on in list order over a clear flag, the first at the bottom.
        /// </summary>
        public static byte[] Paint(Design d, int w, int h)
        {
            // Kept premultiplied and top row first while the layers go on, since "over" is then a
            // sum: half-clear red over clear is (0.5, 0, 0, 0.5), and is written as (255, 0, 0, 128).
            float[] flag = new float[w * h * 4];
            foreach (Layer l in d.layers) if (!l.hidden) Lay(l, flag, w, h);
            byte[] bytes = new byte[w * h * 4];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int from = (y * w + x) * 4, to = ((h - 1 - y) * w + x) * 4;
                    float a = flag[from + 3];
                    if (a <= 0f) continue;
                    for (int k = 0; k < 3; k++) bytes[to + k] = Byte(flag[from + k] / a);
                    bytes[to + 3] = Byte(a);
                }
            return bytes;
        }

        static byte Byte(float v) { return (byte)(Mathf.Clamp01(v) * 255f + 0.5f); }

        /// <summary>
        /// A layer's half extents for a flag height tall, in height's unit: sizes are of the flag's
        /// height both ways, so w 0.5 at height 320 gives 80. Words are as wide as their ink at the
        /// scale that makes the sheet's tall their h.
        /// </summary>
        public static void Size(Layer l, float height, out float w, out float h)
        {
            h = l.h * height / 2f;
            Glyphs g = l.kind == Kind.Text ? l.glyphs : null;
            // The sheet is padded alike on every side, so h - tall is the padding both ways: a 248
            // by 138 sheet 90 tall is inked 200 wide, and at h 45 that is 100 either side.
            w = g != null && g.tall > 0f ? (g.w - (g.h - g.tall)) * h / g.tall : l.w * height / 2f;
        }

        /// <summary>
        /// For each of the w*h cells, its distance in cells to the nearest one covered at least
        /// half, 0 on those: the exact two-pass transform, down the columns and then along the rows.
        /// </summary>
        public static float[] Distances(float[] cover, int w, int h)
        {
            double[] all = new double[w * h];
            for (int i = 0; i < all.Length; i++) all[i] = cover[i] >= 0.5f ? 0.0 : 1e20;
            int n = Math.Max(w, h);
            double[] f = new double[n], z = new double[n + 1];
            int[] v = new int[n];
            for (int x = 0; x < w; x++) Parabolas(all, x, w, h, f, v, z);
            for (int y = 0; y < h; y++) Parabolas(all, y * w, 1, w, f, v, z);
            float[] d = new float[w * h];
            for (int i = 0; i < d.Length; i++) d[i] = (float)Math.Sqrt(all[i]);
            return d;
        }

        /// <summary>
        /// Squared distances along one line of n cells, step apart from start: each cell's least
        /// (q - p)^2 + all[p], from the lower envelope of the parabolas rooted at every p.
        /// </summary>
        static void Parabolas(double[] all, int start, int step, int n, double[] f, int[] v, double[] z)
        {
            for (int q = 0; q < n; q++) f[q] = all[start + q * step];
            int k = 0;
            v[0] = 0; z[0] = double.NegativeInfinity; z[1] = double.PositiveInfinity;
            for (int q = 1; q < n; q++)
            {
                // Where q's parabola meets the last kept one; kept ones it passes under are dropped.
                double s;
                for (; ; k--)
                {
                    s = ((f[q] + q * q) - (f[v[k]] + v[k] * v[k])) / (2.0 * (q - v[k]));
                    if (s > z[k]) break;
                }
                k++; v[k] = q; z[k] = s; z[k + 1] = double.PositiveInfinity;
            }
            k = 0;
            for (int q = 0; q < n; q++)
            {
                while (z[k + 1] < q) k++;
                all[start + q * step] = (q - v[k]) * (q - v[k]) + f[v[k]];
            }
        }

        /// <summary>Lays one layer on, looking only within its turned box grown by the outline.</summary>
        static void Lay(Layer l, float[] flag, int W, int H)
        {
            float w, h;
            Size(l, H, out w, out h);
            if (w <= 0f || h <= 0f || l.opacity <= 0f) return;
            Func<float, float, float> ink = Ink(l, w, h);
            if (ink == null) return;
            Glyphs g = l.kind == Kind.Text ? l.glyphs : null;
            Picture pic = l.kind == Kind.Picture ? l.image : null;
            float line = pic == null && l.outline > 0.0005f ? l.outline * H : 0f;
            float cx = l.x * W, cy = l.y * H, t = l.turn * Mathf.Deg2Rad, co = Mathf.Cos(t), si = Mathf.Sin(t);
            // The flag is grown by the outline too, so the distances see ink just off its edge.
            int m = Mathf.CeilToInt(line) + 2;
            float ex = Math.Abs(w * co) + Math.Abs(h * si) + m, ey = Math.Abs(w * si) + Math.Abs(h * co) + m;
            int x0 = Mathf.FloorToInt(Mathf.Max(-m, cx - ex)), x1 = Mathf.CeilToInt(Mathf.Min(W + m, cx + ex));
            int y0 = Mathf.FloorToInt(Mathf.Max(-m, cy - ey)), y1 = Mathf.CeilToInt(Mathf.Min(H + m, cy + ey));
            int rw = x1 - x0, rh = y1 - y0, N = Grid * Grid;
            if (rw <= 0 || rh <= 0) return;
            // The grid's offsets from a pixel's centre, turned into the layer's frame once.
            float[] du = new float[N], dv = new float[N];
            for (int s = 0; s < N; s++)
            {
                float ox = (s % Grid + 0.5f) / Grid - 0.5f, oy = (s / Grid + 0.5f) / Grid - 0.5f;
                du[s] = ox * co + oy * si; dv[s] = -ox * si + oy * co;
            }
            float[] cover = new float[rw * rh], paint = new float[rw * rh * 3];
            for (int y = 0; y < rh; y++)
                for (int x = 0; x < rw; x++)
                {
                    // Taken into the layer's frame as Designer.Inside takes a point, y down.
                    float rx = x0 + x + 0.5f - cx, ry = y0 + y + 0.5f - cy, u = rx * co + ry * si, v = -rx * si + ry * co;
                    float r = 0f, gr = 0f, b = 0f, a = 0f;
                    for (int s = 0; s < N; s++)
                    {
                        float su = u + du[s], sv = v + dv[s], c = ink(su, sv);
                        if (c <= 0f) continue;
                        Color k = pic != null ? Pixel(pic, (su + w) / (2f * w), (sv + h) / (2f * h)) : Colour(l, su / w, sv / h);
                        c *= k.a; r += k.r * c; gr += k.g * c; b += k.b * c; a += c;
                    }
                    int i = y * rw + x;
                    cover[i] = a / N; paint[i * 3] = r / N; paint[i * 3 + 1] = gr / N; paint[i * 3 + 2] = b / N;
                }
            float[] field = line <= 0f ? null : g != null ? g.Field : Distances(cover, rw, rh);
            float o = Mathf.Clamp01(l.opacity), kg = g != null ? 2f * h / g.tall : 1f;
            for (int y = Math.Max(0, -y0); y < rh && y0 + y < H; y++)
                for (int x = Math.Max(0, -x0); x < rw && x0 + x < W; x++)
                {
                    int i = y * rw + x, at = ((y0 + y) * W + x0 + x) * 4;
                    float a = cover[i], r = paint[i * 3], gr = paint[i * 3 + 1], b = paint[i * 3 + 2];
                    if (field != null)
                    {
                        float rx = x0 + x + 0.5f - cx, ry = y0 + y + 0.5f - cy;
                        float e = g == null ? field[i]
                            : Far(g, field, (rx * co + ry * si) / kg + g.w / 2f, (-rx * si + ry * co) / kg + g.h / 2f);
                        // A cell's centre is half a cell from the edge of the ink beside it, so
                        // e is the distance from that edge in pixels: 1.5 cells at scale 2 is 2.
                        e = (e - 0.5f) * kg;
                        float la = Mathf.Clamp01(line + 0.5f - e) * l.line.a * (1f - a);
                        r += l.line.r * la; gr += l.line.g * la; b += l.line.b * la; a += la;
                    }
                    if (a <= 0f) continue;
                    float keep = 1f - a * o;
                    flag[at] = r * o + flag[at] * keep; flag[at + 1] = gr * o + flag[at + 1] * keep;
                    flag[at + 2] = b * o + flag[at + 2] * keep; flag[at + 3] = a * o + flag[at + 3] * keep;
                }
        }

        /// <summary>
        /// How much of a point in the layer's frame (pixels from its centre, y down) is inked, 0 to
        /// 1; null when there is nothing to paint. Words are their sheet scaled so tall spans 2h,
        /// its middle on the centre.
        /// </summary>
        static Func<float, float, float> Ink(Layer l, float w, float h)
        {
            if (l.kind == Kind.Text)
            {
                Glyphs g = l.glyphs;
                if (g == null || g.tall <= 0f) return null;
                float[] sheet = g.Cover;
                float k = 2f * h / g.tall;
                return (u, v) => Smooth(sheet, g.w, g.h, u / k + g.w / 2f, v / k + g.h / 2f);
            }
            if (l.kind == Kind.Picture && l.image == null) return null;
            Func<float, float, bool> inside = l.kind == Kind.Picture ? (u, v) => true : Shape(l, w, h);
            return (u, v) => Math.Abs(u) <= w && Math.Abs(v) <= h && inside(u, v) ? 1f : 0f;
        }

        /// <summary>Whether a point already in the box is in the layer's form.</summary>
        static Func<float, float, bool> Shape(Layer l, float w, float h)
        {
            float d = l.detail, least = Math.Min(w, h), half = d * least;
            int n = Math.Max(3, l.count);
            switch (l.form)
            {
                case Form.Rectangle:
                {
                    // Rounded by d of the smaller half side: 0.5 on a 100 by 60 box gives radius 15.
                    float r = Mathf.Clamp01(d) * least;
                    return (u, v) =>
                    {
                        float p = Math.Abs(u) - w + r, q = Math.Abs(v) - h + r;
                        return p <= 0f || q <= 0f || p * p + q * q <= r * r;
                    };
                }
                case Form.Ellipse: return (u, v) => Oval(u / w, v / h) <= 1f;
                case Form.Ring: return (u, v) => { float s = Oval(u / w, v / h); return s <= 1f && s >= d * d; };
                case Form.Crescent:
                {
                    // The box is 2 wide in these units, so a thinness of 0.8 bites with an oval
                    // 0.4 to the right.
                    float shift = 2f * (1f - d);
                    return (u, v) => Oval(u / w, v / h) <= 1f && Oval(u / w - shift, v / h) > 1f;
                }
                case Form.Star: return Spike(w, h, n, d);
                // A star whose inner corners lie on its sides: cos 30 degrees for six sides.
                case Form.Polygon: return Spike(w, h, n, Mathf.Cos(Mathf.PI / n));
                case Form.Diamond: return (u, v) => Math.Abs(u / w) + Math.Abs(v / h) <= 1f;
                // Under both sides from the top middle to the bottom corners, scaled by w.
                case Form.Triangle: return (u, v) => w * h - 2f * h * Math.Abs(u) + w * v >= 0f;
                case Form.Chevron:
                {
                    // Within 2 * half of a side; e is that distance scaled by the sides' length
                    // over w.
                    float thick = 2f * half * Mathf.Sqrt(w * w + 4f * h * h);
                    return (u, v) => { float e = w * h - 2f * h * Math.Abs(u) + w * v; return e >= 0f && e <= thick; };
                }
                case Form.Cross: return (u, v) => Math.Abs(u) <= half || Math.Abs(v) <= half;
                case Form.Saltire:
                {
                    // Within half of either diagonal, scaled by the diagonal's length as the sides are.
                    float reach = half * Mathf.Sqrt(w * w + h * h);
                    return (u, v) => Math.Abs(u * h - v * w) <= reach || Math.Abs(u * h + v * w) <= reach;
                }
            }
            return (u, v) => true;
        }

        static float Oval(float x, float y) { return x * x + y * y; }

        /// <summary>
        /// A star of n points reaching the box's oval, the first up, its inner corners at inner of
        /// that: a point is folded beside its nearest tip (0 to 36 degrees for five) and tested
        /// against the one edge there.
        /// </summary>
        static Func<float, float, bool> Spike(float w, float h, int n, float inner)
        {
            float half = Mathf.PI / n, px = inner * Mathf.Cos(half) - 1f, py = inner * Mathf.Sin(half);
            return (u, v) =>
            {
                float x = u / w, y = -v / h, a = Mathf.Atan2(x, y), r = Mathf.Sqrt(x * x + y * y);
                a = Math.Abs(a - 2f * half * (float)Math.Round(a / (2f * half)));
                return px * r * Mathf.Sin(a) - py * (r * Mathf.Cos(a) - 1f) >= 0f;
            };
        }

        /// <summary>
        /// A layer's colour at a point of its box, x and y from -1 to 1, y down. Fades and stripes
        /// run from 0 to 1: Rising from the bottom left corner to the top right, so its bands lie
        /// along the other diagonal.
        /// </summary>
        static Color Colour(Layer l, float x, float y)
        {
            if (l.paint == Colouring.Plain) return l.a;
            int run = Mathf.Clamp(l.run, 0, 3);
            float t = run == 0 ? (x + 1f) / 2f : run == 1 ? (y + 1f) / 2f : run == 2 ? (x - y + 2f) / 4f : (x + y + 2f) / 4f;
            if (l.paint == Colouring.Fade)
            {
                Color a = l.a, b = l.b;
                t = Mathf.Clamp01(t);
                return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
            }
            // Nine stripes put t 0.5 in the fifth, which is a again: floor(4.5) is 4, counting from 0.
            int s = Math.Max(1, l.stripes), i = Mathf.Clamp(Mathf.FloorToInt(t * s), 0, s - 1);
            return l.three ? (i % 3 == 0 ? l.a : i % 3 == 1 ? l.b : l.c) : i % 2 == 0 ? l.a : l.b;
        }

        /// <summary>
        /// A picture at fractions of its width and height, rows top first, blended from its four
        /// nearest pixels by their alpha, so the colour of a clear pixel doesn't bleed in.
        /// </summary>
        static Color Pixel(Picture p, float fx, float fy)
        {
            float x = Mathf.Clamp(fx * p.w - 0.5f, 0f, p.w - 1), y = Mathf.Clamp(fy * p.h - 0.5f, 0f, p.h - 1);
            int i = (int)x, j = (int)y;
            float r = 0f, g = 0f, b = 0f, a = 0f;
            for (int k = 0; k < 4; k++)
            {
                Color32 c = p.px[Math.Min(j + (k >> 1), p.h - 1) * p.w + Math.Min(i + (k & 1), p.w - 1)];
                float s = ((k & 1) == 0 ? 1f - (x - i) : x - i) * ((k >> 1) == 0 ? 1f - (y - j) : y - j) * c.a;
                r += s * c.r; g += s * c.g; b += s * c.b; a += s;
            }
            return a <= 0f ? Color.clear : new Color(r / a / 255f, g / a / 255f, b / a / 255f, a / 255f);
        }

        /// <summary>A sheet read between its cells' centres at (x, y) in cells, clamped to its edge.</summary>
        static float Smooth(float[] s, int w, int h, float x, float y)
        {
            x = Mathf.Clamp(x - 0.5f, 0f, w - 1); y = Mathf.Clamp(y - 0.5f, 0f, h - 1);
            int i = (int)x, j = (int)y, i1 = Math.Min(i + 1, w - 1), j1 = Math.Min(j + 1, h - 1);
            float top = s[j * w + i] + (s[j * w + i1] - s[j * w + i]) * (x - i);
            float under = s[j1 * w + i] + (s[j1 * w + i1] - s[j1 * w + i]) * (x - i);
            return top + (under - top) * (y - j);
        }

        /// <summary>The sheet's distance field at (x, y); off it, at its edge plus the way there.</summary>
        static float Far(Glyphs g, float[] field, float x, float y)
        {
            float ix = Mathf.Clamp(x, 0f, g.w), iy = Mathf.Clamp(y, 0f, g.h);
            return Smooth(field, g.w, g.h, ix, iy) + Mathf.Sqrt((x - ix) * (x - ix) + (y - iy) * (y - iy));
        }
    }

}
