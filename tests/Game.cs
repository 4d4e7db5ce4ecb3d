/*
 * Runs the mod as the example host does, for the tests that need it: one game folder made for the
 * whole run, its pictures loaded into the game's database, the mod's addons made by the loader and
 * the space centre entered. The helpers step frames, wait for a condition, queue the host's input
 * and make pictures. The mod keeps static state, so every test that runs it is in one collection
 * and no tests run in parallel.
 */
using System;
using System.IO;
using System.Threading;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FlagStudio.Tests
{
    [CollectionDefinition("Game")]
    public sealed class GameCollection : ICollectionFixture<Game> { }

    public sealed class Game : IDisposable
    {
        public static readonly Color32 Green = new Color32(0, 200, 0, 255), Red = new Color32(220, 0, 0, 255);
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "flagstudio-tests-" + Environment.ProcessId);
        public static string GameData { get { return Path.Combine(Root, "GameData"); } }

        public Game()
        {
            // The watcher walks the folders again only every twenty seconds, so the tests' flag
            // folder is there from the start.
            Directory.CreateDirectory(Path.Combine(GameData, "Squad", "Flags"));
            Directory.CreateDirectory(Path.Combine(GameData, "Pack", "Flags"));
            File.WriteAllBytes(Path.Combine(GameData, "Squad", "Flags", "default.png"), Png(256, 160, new Color32(20, 40, 160, 255)));
            KSPUtil.ApplicationRootPath = Root;
            GameDatabase.Load();
            AddonLoader.Start(typeof(Studio).Assembly);
            HighLogic.LoadScene(GameScenes.SPACECENTER);
            Frames(2);
        }

        public void Dispose()
        {
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }

        public static void Frames(int count)
        {
            for (int i = 0; i < count; i++) UnityEngine.Frames.Run();
        }

        /// <summary>Runs frames until done says so, for at most the given real seconds.</summary>
        public static bool Until(Func<bool> done, float seconds = 15f)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!done())
            {
                if (DateTime.UtcNow > end) return false;
                UnityEngine.Frames.Run();
                Thread.Sleep(10);
            }
            return true;
        }

        /// <summary>Runs frames for the given real seconds.</summary>
        public static void Wait(float seconds) { Until(() => false, seconds); }

        /// <summary>The host's input for one frame: a press of text, or a value for a slider or a field.</summary>
        public static void Click(string text, string value = null)
        {
            GUI.Queue(text, value);
            UnityEngine.Frames.Run();
            Assert.False(GUI.Unused, "nothing took " + text);
        }

        public static byte[] Png(int w, int h, Color32 colour)
        {
            Texture2D t = new Texture2D(w, h, TextureFormat.RGBA32, false);
            Color32[] px = new Color32[w * h];
            for (int i = 0; i < px.Length; i++) px[i] = colour;
            t.SetPixels32(px);
            return t.EncodeToPNG();
        }

        /// <summary>Writes a file into GameData and gives its path.</summary>
        public static string Drop(string relative, byte[] bytes)
        {
            string path = Path.Combine(GameData, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, bytes);
            return path;
        }

        public static Texture2D Texture(string url)
        {
            GameDatabase.TextureInfo info = GameDatabase.Instance.GetTextureInfo(url);
            return info != null ? info.texture : null;
        }

        /// <summary>The pixel at x, y counted from the bottom left, as Unity counts.</summary>
        public static Color32 Pixel(Texture2D t, int x, int y) { return t.GetPixels32()[y * t.width + x]; }
    }
}
