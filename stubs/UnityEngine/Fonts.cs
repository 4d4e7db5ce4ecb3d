/*
 * Stands in for the Unity engine's dynamic fonts, drawn for real by StbTrueTypeSharp from the
 * TrueType files under /usr/share/fonts. A font rasterises the characters asked of it into its
 * atlas (white, with the glyph's coverage in alpha); an atlas that fills up is made again bigger
 * and Font.textureRebuilt is raised. A family no file has falls back to DejaVu Sans, as an OS does.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using static StbTrueTypeSharp.StbTrueType;

namespace UnityEngine
{
    public enum FontStyle { Normal = 0, Bold = 1, Italic = 2, BoldAndItalic = 3 }

    /// <summary>Where a character sits in the atlas and how it stands on the baseline, in pixels (y up).</summary>
    public struct CharacterInfo
    {
        public int advance, minX, maxX, minY, maxY;
        public Vector2 uvBottomLeft, uvBottomRight, uvTopLeft, uvTopRight;
    }

    public sealed class Font : Object
    {
        // One installed face: its family (name id 1), its style (name id 2) and its file.
        sealed class Face { public string family, style, path; }

        // A drawn character: its coverage, top row first, and its place in the atlas, from the bottom left.
        sealed class Glyph { public CharacterInfo info; public byte[] coverage; public int w, h, x, y; }

        static List<Face> faces;
        static readonly Dictionary<string, stbtt_fontinfo> loaded = new Dictionary<string, stbtt_fontinfo>();
        readonly List<Face> family;
        readonly int size;
        readonly Dictionary<long, Glyph> glyphs = new Dictionary<long, Glyph>();
        readonly Texture2D atlas = new Texture2D(256, 256, TextureFormat.Alpha8, false);

        public static event Action<Font> textureRebuilt;
        public Material material { get; } = new Material();

        Font(string name, List<Face> family, int size)
        {
            this.name = name;
            this.family = family;
            this.size = size;
            atlas.name = "Font Texture";
            Clear();
            material.mainTexture = atlas;
        }

        static unsafe List<Face> Faces()
        {
            if (faces != null) return faces;
            faces = new List<Face>();
            if (!Directory.Exists("/usr/share/fonts")) return faces;
            foreach (string path in Directory.GetFiles("/usr/share/fonts", "*", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal))
            {
                if (!path.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase)) continue;
                stbtt_fontinfo info;
                try { info = CreateFont(File.ReadAllBytes(path), 0); }
                catch (Exception) { continue; }
                if (info == null) continue;
                string family = Named(info, 1), style = Named(info, 2);
                info.Dispose();
                if (!string.IsNullOrEmpty(family)) faces.Add(new Face { family = family, style = style ?? "", path = path });
            }
            return faces;
        }

        // A name from the file's names table: the Windows (UTF-16) entry, else the Mac (Roman) one.
        static unsafe string Named(stbtt_fontinfo info, int id)
        {
            int length;
            sbyte* text = stbtt_GetFontNameString(info, &length, 3, 1, 0x409, id);
            if (text != null) return Encoding.BigEndianUnicode.GetString((byte*)text, length);
            text = stbtt_GetFontNameString(info, &length, 1, 0, 0, id);
            return text != null ? Encoding.ASCII.GetString((byte*)text, length) : null;
        }

        /// <summary>The family names of the installed fonts, each once, sorted.</summary>
        public static string[] GetOSInstalledFontNames()
        {
            return Faces().Select(f => f.family).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToArray();
        }

        /// <summary>A font of that family; a family no file has gets DejaVu Sans (or any font there is).</summary>
        public static Font CreateDynamicFontFromOSFont(string fontname, int size)
        {
            List<Face> of = Faces().Where(f => string.Equals(f.family, fontname, StringComparison.OrdinalIgnoreCase)).ToList();
            if (of.Count == 0) of = Faces().Where(f => f.family == "DejaVu Sans").ToList();
            if (of.Count == 0) of = Faces().Take(1).ToList();
            return new Font(fontname, of, size);
        }

        // The face for a style: the one whose style name says bold and italic as asked, and says
        // little else ("Bold" before "Condensed Bold"), else the family's first.
        stbtt_fontinfo FaceFor(FontStyle style)
        {
            Face best = null;
            int bestScore = -1;
            foreach (Face f in family)
            {
                string s = f.style.ToLowerInvariant();
                bool bold = s.Contains("bold"), italic = s.Contains("italic") || s.Contains("oblique");
                int score = (bold == ((style & FontStyle.Bold) != 0) && italic == ((style & FontStyle.Italic) != 0) ? 2 : 0)
                    + (Regex.Replace(s, "bold|italic|oblique|regular|book|normal|roman|\\s", "") == "" ? 1 : 0);
                if (score > bestScore) { best = f; bestScore = score; }
            }
            if (best == null) return null;
            stbtt_fontinfo info;
            if (!loaded.TryGetValue(best.path, out info)) loaded[best.path] = info = CreateFont(File.ReadAllBytes(best.path), 0);
            return info;
        }

        static long Key(char c, int size, FontStyle style) { return (long)size << 20 | (long)style << 16 | c; }

        /// <summary>Draws the characters not drawn yet into the atlas, at size pixels to the em.</summary>
        public void RequestCharactersInTexture(string characters, int size = 0, FontStyle style = FontStyle.Normal)
        {
            if (size <= 0) size = this.size;
            stbtt_fontinfo face = FaceFor(style);
            if (face == null || characters == null) return;
            bool fits = true;
            foreach (char c in characters)
            {
                long key = Key(c, size, style);
                if (glyphs.ContainsKey(key)) continue;
                Glyph g = Draw(face, c, size);
                if (g == null) continue;
                glyphs[key] = g;
                if (fits && (fits = Place(g))) Put(g);
            }
            if (fits) return;
            // Each rebuild doubles the shorter side, 256 by 256 to 512 by 256 to 512 by 512, until
            // every character drawn so far fits, tallest first.
            do
            {
                if (atlas.width > 16384) throw new InvalidOperationException("the font atlas cannot hold so many characters");
                atlas.Resize(atlas.height < atlas.width ? atlas.width : atlas.width * 2, atlas.height < atlas.width ? atlas.height * 2 : atlas.height, TextureFormat.Alpha8, false);
                Clear();
            }
            while (!glyphs.Values.OrderByDescending(g => g.h).All(Place));
            foreach (Glyph g in glyphs.Values) Put(g);
            textureRebuilt?.Invoke(this);
        }

        public bool GetCharacterInfo(char ch, out CharacterInfo info, int size = 0, FontStyle style = FontStyle.Normal)
        {
            Glyph g;
            if (!glyphs.TryGetValue(Key(ch, size <= 0 ? this.size : size, style), out g)) { info = default(CharacterInfo); return false; }
            info = g.info;
            float left = (float)g.x / atlas.width, right = (float)(g.x + g.w) / atlas.width;
            float bottom = (float)g.y / atlas.height, top = (float)(g.y + g.h) / atlas.height;
            info.uvBottomLeft = new Vector2(left, bottom);
            info.uvBottomRight = new Vector2(right, bottom);
            info.uvTopLeft = new Vector2(left, top);
            info.uvTopRight = new Vector2(right, top);
            return true;
        }

        // Rasterises one character; null when the face has no glyph for it.
        static unsafe Glyph Draw(stbtt_fontinfo face, char c, int size)
        {
            int index = stbtt_FindGlyphIndex(face, c);
            if (index == 0) return null;
            float scale = stbtt_ScaleForMappingEmToPixels(face, size);
            int advance, bearing, x0, y0, x1, y1;
            stbtt_GetGlyphHMetrics(face, index, &advance, &bearing);
            stbtt_GetGlyphBitmapBox(face, index, scale, scale, &x0, &y0, &x1, &y1);
            Glyph g = new Glyph { w = Math.Max(0, x1 - x0), h = Math.Max(0, y1 - y0) };
            g.coverage = new byte[g.w * g.h];
            if (g.w > 0 && g.h > 0) fixed (byte* p = g.coverage) stbtt_MakeGlyphBitmap(face, p, g.w, g.h, g.w, scale, scale, index);
            // stb counts y downward from the baseline; Unity counts it upward.
            g.info = new CharacterInfo { advance = (int)Math.Round(advance * scale), minX = x0, maxX = x1, minY = -y1, maxY = -y0 };
            return g;
        }

        // The atlas is filled shelf by shelf from the bottom left, a pixel kept between glyphs.
        int penX, penY, shelf;

        void Clear()
        {
            penX = penY = shelf = 0;
            for (int i = 0; i < atlas.pixels.Length; i++) atlas.pixels[i] = new Color32(255, 255, 255, 0);
        }

        bool Place(Glyph g)
        {
            if (g.w == 0 || g.h == 0) return true;
            if (penX + g.w > atlas.width) { penX = 0; penY += shelf + 1; shelf = 0; }
            if (g.w > atlas.width || penY + g.h > atlas.height) return false;
            g.x = penX;
            g.y = penY;
            penX += g.w + 1;
            shelf = Math.Max(shelf, g.h);
            return true;
        }

        // Copies a glyph's coverage into the atlas; its top row goes into the glyph's highest row.
        void Put(Glyph g)
        {
            for (int r = 0; r < g.h; r++)
                for (int c = 0; c < g.w; c++)
                    atlas.pixels[(g.y + g.h - 1 - r) * atlas.width + g.x + c] = new Color32(255, 255, 255, g.coverage[r * g.w + c]);
        }
    }

    public static class Resources
    {
        /// <summary>Only "Arial.ttf", which is the OS's fallback font here.</summary>
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            return path == "Arial.ttf" ? Font.CreateDynamicFontFromOSFont("Arial", 16) as T : null;
        }
    }
}
