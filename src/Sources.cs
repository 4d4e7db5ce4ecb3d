/*
 * Builds and caches text masks and scaled pictures for the flag editor. Text returns a Glyphs
 * whose fill delegate later copies each letter's alpha from a CPU copy of the font's glyph atlas.
 * InkOf reads that atlas back from the graphics card and keeps it until Unity rebuilds the atlas.
 * Make measures the letters and sizes the canvas, and SetOut paints them. Image shrinks a game
 * texture and flips its rows, and Said reports the last timings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace FlagStudio
{
    internal static class Sources
    {
        /// <summary>
        /// Filled on first use and never refreshed; an empty array stands for a failed query, so
        /// the query is not repeated.
        /// </summary>
        private static string[] installed;

        public static string[] Installed
        {
            get
            {
                if (installed == null)
                {
                    try { installed = Font.GetOSInstalledFontNames(); }
                    catch (Exception) { installed = new string[0]; }
                    Array.Sort(installed, StringComparer.OrdinalIgnoreCase);
                }
                return installed;
            }
        }

        /// <summary>
        /// Keyed by requested name; a name that failed maps to the fallback font, and this
        /// dictionary is never cleared, so each name is tried only once.
        /// </summary>
        private static readonly Dictionary<string, Font> fonts = new Dictionary<string, Font>();
        private static readonly Dictionary<string, Glyphs> texts = new Dictionary<string, Glyphs>();
        private static readonly Dictionary<string, Picture> pictures = new Dictionary<string, Picture>();
        /// <summary>
        /// One atlas copy per font; Rebuilt removes an entry when Unity redraws that font's atlas.
        /// </summary>
        private static readonly Dictionary<Font, Ink> inks = new Dictionary<Font, Ink>();
        private static Font own;
        private const int Size = 96;
        private static bool watching;
        /// <summary>
        /// InkOf compares this counter before and after its requests to notice a rebuild in
        /// between.
        /// </summary>
        private static int rebuilds;
        private static string lastWords, lastFont;

        /// <summary>
        /// Requested with every atlas, so words made only of these characters reuse a kept copy
        /// instead of forcing a new read-back.
        /// </summary>
        private const string Usual = " !\"#$%&'()*+,-./0123456789:;<=>?@ABCDEFGHIJKLMNOPQRSTUVWXYZ[\\]^_`abcdefghijklmnopqrstuvwxyz{|}~";

        private static Font FontOf(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                if (own == null)
                {
                    try { own = Font.CreateDynamicFontFromOSFont("Arial", Size); }
                    catch (Exception) { own = null; }
                    if (own == null) own = Resources.GetBuiltinResource<Font>("Arial.ttf");
                }
                return own;
            }
            Font made;
            if (fonts.TryGetValue(name, out made) && made != null) return made;
            long from = Stopwatch.GetTimestamp();
            try { made = Font.CreateDynamicFontFromOSFont(name, Size); }
            catch (Exception) { made = null; }
            lastFont = name + " made in " + Ms(Stopwatch.GetTimestamp() - from) + " ms";
            if (made == null) made = FontOf("");
            fonts[name] = made;
            return made;
        }

        public static Glyphs Text(string text, string font, bool bold)
        {
            if (string.IsNullOrEmpty(text)) return null;
            string key = font + "|" + bold + "|" + text;
            Glyphs made;
            if (texts.TryGetValue(key, out made)) return made;
            if (texts.Count > 24) texts.Clear();
            // Any failure, including Make's 8192 width limit, is logged and stored as null, so the
            // same words are not drawn again.
            try { made = Make(text, FontOf(font), bold ? FontStyle.Bold : FontStyle.Normal); }
            catch (Exception e)
            {
                Keystone.Kit.Log("Flag Studio", "could not draw the words \"" + text + "\": " + e.Message);
                made = null;
            }
            texts[key] = made;
            return made;
        }

        private static Glyphs Make(string text, Font font, FontStyle style)
        {
            long from = Stopwatch.GetTimestamp();
            // "H" is requested with the words so its height can set the top line even for text
            // without capitals.
            string wanted = text + "H";
            font.RequestCharactersInTexture(wanted, Size, style);
            bool freshInk;
            // The CharacterInfo lookups come after InkOf's requests, so their UVs match the atlas
            // state that was copied.
            Ink ink = InkOf(font, wanted, style, out freshInk);
            long shaped = Stopwatch.GetTimestamp();
            int across = 0, topmost = 0, bottom = 0, left = 0, right = 0;
            CharacterInfo line;
            if (font.GetCharacterInfo('H', out line, Size, style)) topmost = line.maxY;
            var infos = new CharacterInfo[text.Length];
            var have = new bool[text.Length];
            var at = new int[text.Length];
            // Characters the font cannot supply move the pen by 32 without drawing anything.
            for (int i = 0; i < text.Length; i++)
            {
                at[i] = across;
                if (font.GetCharacterInfo(text[i], out infos[i], Size, style))
                {
                    have[i] = true;
                    CharacterInfo g = infos[i];
                    if (g.maxX > g.minX && g.maxY > g.minY)
                    {
                        topmost = Math.Max(topmost, g.maxY);
                        // Because bottom and left start at 0, the box always includes the baseline
                        // and the starting pen position.
                        bottom = Math.Min(bottom, g.minY);
                        left = Math.Min(left, across + g.minX);
                        right = Math.Max(right, across + g.maxX);
                    }
                    across += g.advance;
                }
                else across += 32;
            }
            right = Math.Max(right, across);
            int tall = Math.Max(1, topmost - bottom);
            const int Pad = 24;
            // For example, left 0, right 200, topmost 70 and bottom -20 give tall 90 and a 248 by
            // 138 canvas with a 24-pixel margin.
            int w = right - left + 2 * Pad, h = tall + 2 * Pad;
            if (w > 8192) throw new ArgumentException("too long");
            lastWords = "\"" + text + "\": " + Ms(shaped - from) + " ms for its letters (" + (freshInk ? ink.how : "kept from before") + ")";
            // Canvas rows count downward from here. With topmost 70, top is 93, and a letter's
            // highest pixel row (y 69) lands in row 24.
            int top = Pad + topmost - 1;
            int shift = Pad - left;
            // The pixels are painted only when fill is called; the closure holds this ink object
            // rather than looking it up again.
            return new Glyphs
            {
                w = w,
                h = h,
                tall = tall,
                fill = () => SetOut(ink, infos, have, at, w, h, top, shift)
            };
        }

        /// <summary>
        /// Returns w*h coverage values from 0 to 1, with row 0 at the top. Each letter pixel centre
        /// is mapped into the atlas through the uv corners: ux,uy step along the glyph's width and
        /// vx,vy along its height, so letters stored rotated are still read correctly. Sampling
        /// takes the nearest pixel, clamped to the atlas edge.
        /// </summary>
        private static float[] SetOut(Ink ink, CharacterInfo[] infos, bool[] have, int[] at, int w, int h, int top, int shift)
        {
            float[] ratio = new float[w * h];
            byte[] pixels = ink.alpha;
            int iw = ink.w, ih = ink.h;
            for (int i = 0; i < infos.Length; i++)
            {
                if (!have[i]) continue;
                CharacterInfo g = infos[i];
                int gw = g.maxX - g.minX, gh = g.maxY - g.minY;
                if (gw <= 0 || gh <= 0) continue; // spaces have no ink
                float u0 = g.uvBottomLeft.x * iw, v0 = g.uvBottomLeft.y * ih;
                float ux = (g.uvBottomRight.x - g.uvBottomLeft.x) * iw / gw, uy = (g.uvBottomRight.y - g.uvBottomLeft.y) * ih / gw;
                float vx = (g.uvTopLeft.x - g.uvBottomLeft.x) * iw / gh, vy = (g.uvTopLeft.y - g.uvBottomLeft.y) * ih / gh;
                int left = shift + at[i] + g.minX;
                for (int jy = 0; jy < gh; jy++)
                {
                    int ky = top - (g.minY + jy);
                    if (ky < 0 || ky >= h) continue;
                    float oy = jy + 0.5f;
                    for (int jx = 0; jx < gw; jx++)
                    {
                        int kx = left + jx;
                        if (kx < 0 || kx >= w) continue;
                        float ox = jx + 0.5f;
                        int bx = (int)(u0 + ux * ox + vx * oy), by = (int)(v0 + uy * ox + vy * oy);
                        if (bx < 0) bx = 0; else if (bx >= iw) bx = iw - 1;
                        if (by < 0) by = 0; else if (by >= ih) by = ih - 1;
                        float a = pixels[by * iw + bx] / 255f;
                        int cell = ky * w + kx;
                        // Overlapping letters keep the stronger coverage instead of overwriting
                        // each other.
                        if (a > ratio[cell]) ratio[cell] = a;
                    }
                }
            }
            return ratio;
        }

        private sealed class Ink
        {
            /// <summary>
            /// Each entry is char*4+style, so a character is tracked separately per FontStyle; bold
            /// 'A' is 65*4+1 = 261.
            /// </summary>
            public readonly HashSet<int> letters = new HashSet<int>();
            public byte[] alpha;
            public int w, h;
            public string how;

            public bool Has(string want, int style)
            {
                foreach (char c in want) if (!letters.Contains(c * 4 + style)) return false;
                return true;
            }

            public void Ask(Font font, string want, FontStyle style)
            {
                font.RequestCharactersInTexture(want, Size, style);
                foreach (char c in want) letters.Add(c * 4 + (int)style);
            }
        }

        /// <summary>
        /// Handler for Font.textureRebuilt. Removing the entry makes the next InkOf read the atlas
        /// again.
        /// </summary>
        private static void Rebuilt(Font f)
        {
            rebuilds++;
            inks.Remove(f);
        }

        /// <summary>
        /// Reuses the kept copy when it already holds every wanted character in this style;
        /// otherwise it requests the characters and reads the whole atlas back.
        /// </summary>
        private static Ink InkOf(Font font, string want, FontStyle style, out bool freshInk)
        {
            if (!watching)
            {
                Font.textureRebuilt += Rebuilt;
                watching = true;
            }
            Ink kept;
            inks.TryGetValue(font, out kept);
            freshInk = kept == null || !kept.Has(want, (int)style);
            if (!freshInk) return kept;
            long from = Stopwatch.GetTimestamp();
            var made = new Ink();
            bool settled = false;
            // A request can make Unity rebuild the atlas and drop earlier letters, so the requests
            // repeat until a pass ends without a rebuild, at most three times. Only the first pass
            // carries over the kept letters, since after a rebuild they may be gone.
            for (int pass = 0; pass < 3 && !settled; pass++)
            {
                int was = rebuilds;
                made.letters.Clear();
                if (kept != null && pass == 0) made.letters.UnionWith(kept.letters);
                made.Ask(font, Usual, style);
                made.Ask(font, want, style);
                settled = rebuilds == was;
            }
            Texture texture = font.material != null ? font.material.mainTexture : null;
            if (texture == null) throw new InvalidOperationException("the font has no letters drawn");
            made.w = texture.width;
            made.h = texture.height;
            // The atlas is read as linear data, not colour. GetRawTextureData gives four bytes per
            // pixel with alpha last, which the loop below picks out.
            byte[] bytes = ReadBytes(texture, made.w, made.h, false);
            int count = made.w * made.h, at = 0;
            var alpha = new byte[count];
            for (int i = 0; i < count; i++) { alpha[i] = bytes[at + 3]; at += 4; }
            made.alpha = alpha;
            made.how = "read back from the graphics card";
            made.how += ", " + made.w + " by " + made.h + ", " + Ms(Stopwatch.GetTimestamp() - from) + " ms";
            // An unsettled copy still serves this call but is not cached, so the next call reads
            // the atlas again.
            if (settled)
            {
                if (inks.Count >= 4) inks.Clear();
                inks[font] = made;
            }
            return made;
        }

        private static string Ms(long ticks)
        {
            return (ticks * 1000.0 / Stopwatch.Frequency).ToString("F1");
        }

        internal static string Said()
        {
            return (lastWords ?? "no words drawn yet") + "; " + (lastFont ?? "no font made yet");
        }

        /// <summary>
        /// Copies a texture to the CPU through a temporary render texture, which also scales it to
        /// w by h. The previous active render texture is restored and the temporaries are released
        /// even when a step throws.
        /// </summary>
        private static byte[] ReadBytes(Texture texture, int w, int h, bool colour)
        {
            RenderTexture was = RenderTexture.active;
            RenderTexture back = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32,
                colour ? RenderTextureReadWrite.Default : RenderTextureReadWrite.Linear);
            Texture2D read = null;
            try
            {
                Graphics.Blit(texture, back);
                RenderTexture.active = back;
                read = new Texture2D(w, h, TextureFormat.RGBA32, false, !colour);
                read.ReadPixels(new Rect(0, 0, w, h), 0, 0, false);
                return read.GetRawTextureData();
            }
            finally
            {
                if (read != null) UnityEngine.Object.Destroy(read);
                RenderTexture.active = was;
                RenderTexture.ReleaseTemporary(back);
            }
        }

        private static Color32[] Read(Texture texture, int w, int h, bool colour)
        {
            RenderTexture was = RenderTexture.active;
            RenderTexture back = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32,
                colour ? RenderTextureReadWrite.Default : RenderTextureReadWrite.Linear);
            Texture2D read = null;
            try
            {
                Graphics.Blit(texture, back);
                RenderTexture.active = back;
                read = new Texture2D(w, h, TextureFormat.RGBA32, false, !colour);
                read.ReadPixels(new Rect(0, 0, w, h), 0, 0, false);
                return read.GetPixels32();
            }
            finally
            {
                if (read != null) UnityEngine.Object.Destroy(read);
                RenderTexture.active = was;
                RenderTexture.ReleaseTemporary(back);
            }
        }

        /// <summary>
        /// An empty url, a missing texture or a failed read all give null, and that null is cached
        /// too until ForgetPictures or Forget is called.
        /// </summary>
        public static Picture Image(string url)
        {
            if (string.IsNullOrEmpty(url)) return null;
            Picture made;
            if (pictures.TryGetValue(url, out made)) return made;
            made = null;
            try
            {
                Texture2D picture = GameDatabase.Instance.GetTexture(url, false);
                if (picture != null)
                {
                    // The longer side is capped at 512 and pictures are never enlarged. 1024 by
                    // 300 gives shrink 0.5 and 512 by 150, while 300 by 200 keeps shrink 1.
                    float shrink = Math.Min(1f, 512f / Math.Max(picture.width, picture.height));
                    int w = Math.Max(1, Mathf.RoundToInt(picture.width * shrink)),
                        h = Math.Max(1, Mathf.RoundToInt(picture.height * shrink));
                    Color32[] source = Read(picture, w, h, true);
                    Color32[] rows = new Color32[w * h];
                    // The read-back starts with the bottom row; copying the rows in reverse puts
                    // the top row first, as in the text masks.
                    for (int y = 0; y < h; y++) Array.Copy(source, (h - 1 - y) * w, rows, y * w, w);
                    made = new Picture { w = w, h = h, px = rows };
                }
            }
            catch (Exception e) { Keystone.Kit.Log("Flag Studio", "could not read the picture " + url + ": " + e.Message); }
            pictures[url] = made;
            return made;
        }

        public static void ForgetPictures()
        {
            pictures.Clear();
        }

        /// <summary>
        /// Fonts and the installed list are kept; only masks, pictures and atlas copies are
        /// dropped.
        /// </summary>
        public static void Forget()
        {
            texts.Clear();
            pictures.Clear();
            inks.Clear();
        }
    }
}
