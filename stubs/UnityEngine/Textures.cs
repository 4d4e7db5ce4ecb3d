/*
 * Stands in for the Unity engine's textures: Texture2D and RenderTexture hold their RGBA pixels for
 * real, bottom row first as in Unity's raw data, whatever format they report. ImageConversion reads
 * PNG and JPG with StbImageSharp and writes them with StbImageWriteSharp; Graphics.Blit scales a
 * texture's pixels into a render texture, and CopyTexture copies them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using StbImageSharp;
using StbImageWriteSharp;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, DXT1 = 10, DXT5 = 12 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    [Flags] public enum CopyTextureSupport { None = 0, Basic = 1, Copy3D = 2, DifferentTypes = 4, TextureToRT = 8, RTToTexture = 16 }

    /// <summary>A picture's size, sampling and pixels, row 0 at the bottom.</summary>
    public class Texture : Object
    {
        internal Color32[] pixels = new Color32[0];
        public int width { get; internal set; }
        public int height { get; internal set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }

        internal void Size(int w, int h)
        {
            width = w;
            height = h;
            pixels = new Color32[w * h];
        }
    }

    public class Texture2D : Texture
    {
        bool mips;
        public TextureFormat format { get; private set; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height, format, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear) { Resize(width, height, format, mipChain); }

        /// <summary>The whole chain down to 1 by 1 when made with one: 256 by 160 has 9 levels.</summary>
        public int mipmapCount
        {
            get
            {
                int n = 1;
                for (int side = Math.Max(width, height); mips && side > 1; side >>= 1) n++;
                return n;
            }
        }

        /// <summary>Takes RGBA32 bytes of level 0; anything after it, such as the smaller levels, is left.</summary>
        public void LoadRawTextureData(byte[] data)
        {
            if (data == null || data.Length < pixels.Length * 4) throw new ArgumentException("LoadRawTextureData: not enough data provided (will result in overread).");
            for (int i = 0, at = 0; i < pixels.Length; i++, at += 4) pixels[i] = new Color32(data[at], data[at + 1], data[at + 2], data[at + 3]);
        }

        public byte[] GetRawTextureData()
        {
            byte[] data = new byte[pixels.Length * 4];
            for (int i = 0, at = 0; i < pixels.Length; i++, at += 4)
            {
                Color32 c = pixels[i];
                data[at] = c.r; data[at + 1] = c.g; data[at + 2] = c.b; data[at + 3] = c.a;
            }
            return data;
        }

        public Color32[] GetPixels32() { return (Color32[])pixels.Clone(); }

        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length != pixels.Length) throw new ArgumentException("SetPixels32 called with invalid number of pixels in the array");
            Array.Copy(colors, pixels, pixels.Length);
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = color;
        }

        /// <summary>Coordinates outside the picture are clamped to its edge.</summary>
        public Color GetPixel(int x, int y) { return pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)]; }

        // The pixels stay readable even when asked not to, since CopyTexture still copies from them.
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }

        /// <summary>A new size and format; the pixels start cleared.</summary>
        public bool Resize(int width, int height, TextureFormat format, bool hasMipMap)
        {
            if (width < 1 || height < 1) throw new ArgumentException("Texture has out of range width / height");
            Size(width, height);
            this.format = format;
            mips = hasMipMap;
            return true;
        }

        /// <summary>Only reports the block format: DXT1 for a picture without alpha, DXT5 with it.</summary>
        public void Compress(bool highQuality) { format = format == TextureFormat.RGB24 || format == TextureFormat.DXT1 ? TextureFormat.DXT1 : TextureFormat.DXT5; }

        /// <summary>Copies a rectangle of the active render texture, both counted from the bottom left.</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            RenderTexture from = RenderTexture.active;
            if (from == null) return;
            int sx = (int)source.x, sy = (int)source.y;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int fx = sx + x, fy = sy + y, tx = destX + x, ty = destY + y;
                    if (fx < 0 || fy < 0 || fx >= from.width || fy >= from.height || tx < 0 || ty < 0 || tx >= width || ty >= height) continue;
                    pixels[ty * width + tx] = from.pixels[fy * from.width + fx];
                }
        }

        internal void Load(int w, int h, byte[] rgba, TextureFormat made)
        {
            Resize(w, h, made, mips);
            // The file's top row becomes the last row, as Unity keeps it.
            for (int y = 0; y < h; y++)
                for (int x = 0, at = ((h - 1 - y) * w) * 4; x < w; x++, at += 4)
                    pixels[y * w + x] = new Color32(rgba[at], rgba[at + 1], rgba[at + 2], rgba[at + 3]);
        }

        /// <summary>RGBA bytes with the top row first, as image files hold them.</summary>
        internal byte[] TopFirst()
        {
            byte[] rgba = new byte[pixels.Length * 4];
            for (int y = 0, at = 0; y < height; y++)
                for (int x = 0; x < width; x++, at += 4)
                {
                    Color32 c = pixels[(height - 1 - y) * width + x];
                    rgba[at] = c.r; rgba[at + 1] = c.g; rgba[at + 2] = c.b; rgba[at + 3] = c.a;
                }
            return rgba;
        }
    }

    public static class ImageConversion
    {
        /// <summary>
        /// Reads a PNG (reported as ARGB32) or a JPG (RGB24) into the texture at the picture's size;
        /// other bytes give false and leave the texture as it was.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            if (tex == null || data == null || data.Length < 4) return false;
            bool png = data[0] == 0x89 && data[1] == 'P', jpg = data[0] == 0xFF && data[1] == 0xD8;
            if (!png && !jpg) return false;
            ImageResult image;
            try { image = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            if (image == null || image.Width < 1 || image.Height < 1) return false;
            tex.Load(image.Width, image.Height, image.Data, png ? TextureFormat.ARGB32 : TextureFormat.RGB24);
            return true;
        }

        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            MemoryStream file = new MemoryStream();
            new ImageWriter().WritePng(tex.TopFirst(), tex.width, tex.height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, file);
            return file.ToArray();
        }

        /// <summary>Alpha is dropped, as JPG has none.</summary>
        public static byte[] EncodeToJPG(this Texture2D tex, int quality = 75)
        {
            MemoryStream file = new MemoryStream();
            new ImageWriter().WriteJpg(tex.TopFirst(), tex.width, tex.height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, file, quality);
            return file.ToArray();
        }
    }

    /// <summary>A picture that a camera or a Blit draws into.</summary>
    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { Size(width, height); }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.ARGB32, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
        {
            return new RenderTexture(width, height, depthBuffer, format);
        }

        public static void ReleaseTemporary(RenderTexture temp) { if (temp != null) temp.Release(); }

        // As in Unity the texture stays usable after Release; only its contents are lost.
        public void Release() { Array.Clear(pixels, 0, pixels.Length); }

        internal void Fill(Color c)
        {
            Color32 k = c;
            for (int i = 0; i < pixels.Length; i++) pixels[i] = k;
        }
    }

    public static class Graphics
    {
        /// <summary>
        /// Scales the source to the target: a shrinking side averages the source pixels whose centres
        /// fall in each target pixel (as a mip level would), a growing side is interpolated, or takes
        /// the nearest pixel with Point filtering. 4 pixels shrunk to 2 average pixels 0-1 and 2-3.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (source == null || dest == null || source.width < 1 || source.height < 1) return;
            bool point = source.filterMode == FilterMode.Point;
            List<KeyValuePair<int, float>>[] across = Taps(source.width, dest.width, point), up = Taps(source.height, dest.height, point);
            Color32[] from = source.pixels;
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                {
                    float r = 0, g = 0, b = 0, a = 0;
                    foreach (var ty in up[y])
                        foreach (var tx in across[x])
                        {
                            Color32 c = from[ty.Key * source.width + tx.Key];
                            float w = ty.Value * tx.Value;
                            r += c.r * w; g += c.g * w; b += c.b * w; a += c.a * w;
                        }
                    dest.pixels[y * dest.width + x] = new Color32(Byte(r), Byte(g), Byte(b), Byte(a));
                }
        }

        static byte Byte(float v) { return (byte)Mathf.Clamp(Mathf.RoundToInt(v), 0, 255); }

        // The source pixels and weights that make each target pixel along one side.
        static List<KeyValuePair<int, float>>[] Taps(int from, int to, bool point)
        {
            var taps = new List<KeyValuePair<int, float>>[to];
            float step = (float)from / to;
            for (int i = 0; i < to; i++)
            {
                var list = taps[i] = new List<KeyValuePair<int, float>>();
                float centre = (i + 0.5f) * step - 0.5f;
                if (point) list.Add(new KeyValuePair<int, float>(Mathf.Clamp(Mathf.RoundToInt(centre), 0, from - 1), 1));
                else if (step > 1)
                {
                    int first = Mathf.CeilToInt(i * step - 0.5f), last = Math.Max(first, Mathf.CeilToInt((i + 1) * step - 0.5f) - 1);
                    for (int s = first; s <= last; s++) list.Add(new KeyValuePair<int, float>(Mathf.Clamp(s, 0, from - 1), 1f / (last - first + 1)));
                }
                else
                {
                    int low = Mathf.FloorToInt(centre);
                    float t = centre - low;
                    list.Add(new KeyValuePair<int, float>(Mathf.Clamp(low, 0, from - 1), 1 - t));
                    list.Add(new KeyValuePair<int, float>(Mathf.Clamp(low + 1, 0, from - 1), t));
                }
            }
            return taps;
        }

        /// <summary>Copies every pixel of one texture into another of the same size.</summary>
        public static void CopyTexture(Texture src, Texture dst)
        {
            if (src.width != dst.width || src.height != dst.height) { Debug.Log("Graphics.CopyTexture called with mismatching texture sizes"); return; }
            Array.Copy(src.pixels, dst.pixels, src.pixels.Length);
        }
    }

    public static class SystemInfo
    {
        public static CopyTextureSupport copyTextureSupport { get { return CopyTextureSupport.Basic; } }
    }
}
