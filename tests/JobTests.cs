/*
 * One short test for each job the mod offers (shared/JOBS.md), run through the mod as the example
 * host joins it: the stand-in engine's frames, the game's database, Studio made by the addon
 * loader, and the host's input queued for the page, the designer and the button beside the
 * game's flag browser. The starts' paintings are tested in PainterTests.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace FlagStudio.Tests
{
    [Collection("Game")]
    public sealed class JobTests
    {
        static readonly Color32 Green = Game.Green, Red = Game.Red, Blue = new Color32(0, 0, 230, 255);

        static bool Same(Color32 a, Color32 b) { return Math.Abs(a.r - b.r) < 4 && Math.Abs(a.g - b.g) < 4 && Math.Abs(a.b - b.b) < 4 && Math.Abs(a.a - b.a) < 4; }

        static string Designs { get { return Path.Combine(Game.GameData, "FlagStudio", "PluginData", "Designs"); } }

        /// <summary>The designer open on a fresh design of the given start.</summary>
        static void Designing(int start)
        {
            Studio.Probe("open");
            Designer.Test("start " + start);
            Game.Frames(1);
        }

        [Fact]
        public void ThePageSettingsReachTheCodeAndItsButtonReadsAgain()
        {
            Assert.Same(Studio.mod, Keystone.Kit.Find(Studio.Name));
            Assert.True(Keystone.Kit.Page(Studio.Name));
            try
            {
                Game.Click("How fast they play", "2");
                Game.Click("Largest side of a moving flag", "256");
                Game.Click("Most memory one moving flag may take", "32");
                Game.Click("Animated GIF flags");
                Assert.Equal(2f, Studio.Speed);
                Assert.Equal(256, Studio.Largest);
                Assert.Equal(32L * 1048576, Studio.MostBytes);
                Assert.False(Studio.Playing);
                int before = Live.Reloaded;
                Game.Click("Read every flag again");
                Assert.True(Game.Until(() => Live.Reloaded > before));
                Assert.Contains("changed since the game started", Studio.mod.Status());
            }
            finally
            {
                Game.Click("How fast they play", "1");
                Game.Click("Largest side of a moving flag", "512");
                Game.Click("Most memory one moving flag may take", "96");
                if (!Studio.Playing) Game.Click("Animated GIF flags");
                Keystone.Kit.Page(Studio.Name);
            }
        }

        [Fact]
        public void APictureSavedIntoAFlagFolderIsPutIntoTheGame()
        {
            string path = Game.Drop("Pack/Flags/Green.png", Game.Png(64, 40, Green));
            Assert.True(Game.Until(() => Game.Texture("Pack/Flags/Green") != null));
            Texture2D shown = Game.Texture("Pack/Flags/Green");
            Assert.Equal(64, shown.width);
            Assert.True(Same(Green, Game.Pixel(shown, 10, 10)));
            // A change is loaded into the same texture, so whatever shows it shows the new one.
            File.WriteAllBytes(path, Game.Png(64, 40, Red));
            Assert.True(Game.Until(() => Same(Red, Game.Pixel(shown, 10, 10))));
            Assert.Same(shown, Game.Texture("Pack/Flags/Green"));
        }

        [Fact]
        public void AGifPlaysItsFramesAtTheirDelays()
        {
            byte[] palette = { 220, 0, 0, 0, 0, 230 };
            Game.Drop("Pack/Flags/Wave.gif", Gifs.Make(4, 4, palette,
                new Gifs.Frame(0, 0, 4, 4, new byte[16]) { delay = 10 },
                new Gifs.Frame(0, 0, 4, 4, Gifs.Fill(16, 1)) { delay = 20 }));
            Assert.True(Game.Until(() => Moving.Plays("Pack/Flags/Wave")));
            Texture2D shown = Game.Texture("Pack/Flags/Wave");
            Time.captureDeltaTime = 0.05f;
            Keystone.Kit.Page(Studio.Name);
            try
            {
                // Off and on again: the GIF rests on its first frame, at its start.
                Game.Click("Animated GIF flags");
                Game.Click("Animated GIF flags");
                // 50 ms frames against delays of 100 and 200 ms: frame 0 for two steps, frame 1 for four.
                Game.Frames(1);
                Assert.True(Same(Red, Game.Pixel(shown, 0, 0)));
                Game.Frames(1);
                Assert.True(Same(Blue, Game.Pixel(shown, 0, 0)));
                Game.Frames(3);
                Assert.True(Same(Blue, Game.Pixel(shown, 0, 0)));
                Game.Frames(1);
                Assert.True(Same(Red, Game.Pixel(shown, 0, 0)));
            }
            finally
            {
                Time.captureDeltaTime = 0;
                Keystone.Kit.Page(Studio.Name);
            }
        }

        [Fact]
        public void TheDesignerOpensFromEachPlaceAndKeepsItsWork()
        {
            Studio.Probe("close");
            // The page's button, then the preview painted off the frame.
            Keystone.Kit.Page(Studio.Name);
            Game.Click("Open the flag designer");
            Assert.True(Designer.Open);
            Assert.True(Game.Until(() => !Designer.Test("").Contains("painted 7 ")));
            Game.Click("Close the flag designer");
            Assert.False(Designer.Open);
            Assert.True(File.Exists(Path.Combine(Designs, "_working.cfg")));
            Assert.Matches(new Regex(@"^\d+,\d+$"), Studio.mod.Kept("window"));
            // The hotkey bound on the page.
            Game.Click("designer", "F8");
            Keystone.Kit.Page(Studio.Name);
            Input.Press(KeyCode.F8);
            Game.Frames(1);
            Assert.True(Designer.Open);
            Game.Click("Close");
            Assert.False(Designer.Open);
            // The button beside the game's flag browser, while its lock is held.
            InputLockManager.SetControlLock(ControlTypes.All, "FlagBrowser");
            try { Game.Click("Design a flag (Flag Studio)"); }
            finally { InputLockManager.RemoveControlLock("FlagBrowser"); }
            Assert.True(Designer.Open);
            Assert.Equal("the designer is closed", Studio.Probe("close"));
        }

        [Fact]
        public void APressOfAddShapeAddsALayerAndUndoTakesItAway()
        {
            Designing(0);
            Game.Click("+ Shape");
            Assert.Equal("Box; *Star; ", Designer.Test("layers"));
            Game.Click("Undo");
            Assert.Equal("*Box; ", Designer.Test("layers"));
            Studio.Probe("close");
        }

        [Fact]
        public void SaveWritesTheFlagAndItsDesignAndPutsItIntoTheGame()
        {
            Designing(1);
            Game.Click("flagstudio:name", "A banded: flag!");
            Game.Click("Save");
            string png = Path.Combine(Game.GameData, "FlagStudio", "Flags", "A banded flag.png"), cfg = Path.Combine(Designs, "A banded flag.cfg");
            Assert.True(File.Exists(png));
            Assert.True(File.Exists(cfg));
            Texture2D shown = Game.Texture("FlagStudio/Flags/A banded flag");
            Assert.Equal(512, shown.width);
            // Start 1's top band is dark blue, its bottom one orange.
            Assert.True(Same(new Color32(0x1B, 0x2A, 0x49, 255), Game.Pixel(shown, 256, 300)));
            Assert.True(Same(new Color32(0xF2, 0x8C, 0x28, 255), Game.Pixel(shown, 256, 20)));
            // The watcher does not read back what the mod wrote, even once it has walked the new
            // FlagStudio/Flags, which it does every twenty seconds.
            StringWriter log = new StringWriter();
            TextWriter was = Console.Out;
            Console.SetOut(log);
            try
            {
                Assert.True(Game.Until(() => Live.Describe().StartsWith("Watching 3 flag folders"), 25f));
                Game.Wait(1.5f);
            }
            finally { Console.SetOut(was); }
            Assert.DoesNotContain("A banded flag changed", log.ToString());
            // Opened again from the list, then forgotten (first in the list, so its Forget is the
            // first one): its flag stays.
            Designing(0);
            Game.Click("New, open…");
            Game.Frames(1);
            Game.Click("A banded flag");
            Game.Frames(1);
            Assert.StartsWith("Box, 3 stripes", Designer.Test("layers").TrimStart('*'));
            Game.Click("New, open…");
            Game.Frames(1);
            Game.Click("Forget");
            Game.Click("Sure?");
            Assert.False(File.Exists(cfg));
            Assert.True(File.Exists(png));
            Studio.Probe("close");
        }

        [Fact]
        public void WordsArePaintedFromAnInstalledFont()
        {
            // Start 4's words, KERBAL in white, 0.58 of the way down.
            Designing(4);
            Assert.Equal("the font is DejaVu Serif", Designer.Test("font DejaVu Serif"));
            Game.Click("flagstudio:name", "Emblem");
            Game.Click("Save");
            Texture2D shown = Game.Texture("FlagStudio/Flags/Emblem");
            int white = 0, row = 319 - (int)(0.58f * 320);
            for (int x = 0; x < 512; x++) if (Same(new Color32(255, 255, 255, 255), Game.Pixel(shown, x, row))) white++;
            Assert.InRange(white, 20, 250);
            Studio.Probe("close");
        }

        [Fact]
        public void TheAgencyTheCraftAndTheVesselTakeTheFlag()
        {
            string fired = null;
            EventData<string>.OnEvent heard = url => fired = url;
            GameEvents.onFlagSelect.Add(heard);
            try
            {
                Designing(2);
                Game.Click("flagstudio:name", "Used");
                Game.Click("Use as agency flag");
                Assert.Equal("FlagStudio/Flags/Used", HighLogic.CurrentGame.flagURL);
                Assert.Equal("FlagStudio/Flags/Used", fired);
                Texture2D flag = Game.Texture("FlagStudio/Flags/Used");

                HighLogic.LoadScene(GameScenes.EDITOR);
                Game.Click("Use on this craft");
                Assert.Equal("FlagStudio/Flags/Used", EditorLogic.FlagURL);
                Assert.Same(flag, EditorLogic.fetch.flagBrowserButton.flag);

                HighLogic.LoadScene(GameScenes.FLIGHT);
                Game.Click("Use on this vessel");
                Part part = FlightGlobals.ActiveVessel.parts[0];
                Assert.Equal("FlagStudio/Flags/Used", part.flagURL);
                Assert.Same(flag, UnityEngine.Object.FindObjectOfType<MeshRenderer>().sharedMaterials[0].mainTexture);
            }
            finally
            {
                GameEvents.onFlagSelect.Remove(heard);
                HighLogic.LoadScene(GameScenes.SPACECENTER);
                Studio.Probe("close");
            }
        }

        [Fact]
        public void TheShieldCoversTheWindow()
        {
            // The game's flag browser, 600 by 400 in the middle of the scene's canvas, under the
            // middle of the screen where the window opens.
            Studio.Probe("close");
            FlagBrowser.Open();
            try
            {
                // The button beside sits 6 points below the browser's foot at 740, so its 64
                // points end 270 pixels from the bottom.
                Assert.True(Game.Until(() => Blocker.Said().StartsWith("1 kept from the game's interface (pixels from the bottom left): [800, 270, 320 x 64]")));
                Designing(0);
                Game.Frames(3);
                // The 960 by 656 window centred on a 1920 by 1080 screen, over every flag's button.
                Match said = Regex.Match(Designer.Test("blocker"), @"^1 kept from the game's interface \(pixels from the bottom left\): \[480, 212, 960 x 656\]; the pointer over the interface: False; (\d+) of the game's controls under them, (\d+) of those kept from clicks$");
                Assert.True(said.Success);
                Assert.NotEqual("0", said.Groups[1].Value);
                Assert.Equal(said.Groups[1].Value, said.Groups[2].Value);
                // Closed, the browser lets its lock go, and nothing is covered.
                FlagBrowser.Close();
                Studio.Probe("close");
                Game.Frames(3);
                Assert.StartsWith("0 kept", Blocker.Said());
                Assert.False(InputLockManager.lockStack.ContainsKey("FlagBrowser"));
            }
            finally
            {
                FlagBrowser.Close();
                Studio.Probe("close");
            }
        }

        [Fact]
        public void APressOnThePreviewPicksTheLayerUnderItAndADragMovesIt()
        {
            // Start 3: the field, and over it the star, chosen, whose 0.62-high box is 99.2 points
            // either way of the preview's middle, at 736, 372 on the screen. Turned 45 degrees, a
            // point 90 right and 90 down of its middle is in the upright box but not the turned
            // one, so the press there picks the field, and 51.2 points across 512 move it 0.1.
            Designing(3);
            Game.Click("Turned", "45");
            try
            {
                Input.Drag(new Vector2(826, 462), new Vector2(877.2f, 462));
                Game.Frames(3);
                Assert.Equal("*Box; Star; ", Designer.Test("layers"));
                Studio.Probe("close");
                Design kept = Design.Load(ConfigNode.Load(Path.Combine(Designs, "_working.cfg")).GetNode("FLAGDESIGN"));
                Assert.Equal(0.6f, kept.layers[0].x, 3);
                Assert.Equal(0.5f, kept.layers[1].x, 3);
            }
            finally
            {
                Input.mousePosition = Vector3.zero;
                Studio.Probe("close");
            }
        }

        [Fact]
        public void EachConsoleVerbAnswers()
        {
            string folder = Path.Combine(Game.Root, "film");
            // The vessel in flight flies the agency's flag.
            Assert.Equal("the agency's flag is Squad/Flags/default", Studio.Probe("agency Squad/Flags/default"));
            HighLogic.LoadScene(GameScenes.FLIGHT);
            try
            {
                string photo = Path.Combine(Game.Root, "look.png");
                Assert.StartsWith("a picture of Squad/Flags/default on flagTransform", Studio.Probe("look Squad/Flags/default " + photo));
                Assert.True(File.Exists(photo));
                Assert.StartsWith("filming 3 frames", Studio.Probe("film Squad/Flags/default " + folder + " 3"));
                Game.Frames(4);
                Assert.True(File.Exists(Path.Combine(folder, "f00002.jpg")));
                Assert.Equal(3, File.ReadAllLines(Path.Combine(folder, "times.txt")).Length);
                // A URL with a space and no count keeps the 90 frames.
                GameDatabase.TextureInfo spaced = new GameDatabase.TextureInfo(null, Game.Texture("Squad/Flags/default"), false, true, false) { name = "Squad/Flags/the default" };
                GameDatabase.Instance.databaseTexture.Add(spaced);
                Assert.StartsWith("filming 90 frames of Squad/Flags/the default on", Studio.Probe("film Squad/Flags/the default " + folder));
                GameDatabase.Instance.databaseTexture.Remove(spaced);
                Assert.Equal("nothing shows Nowhere/Flags/none here", Studio.Probe("look Nowhere/Flags/none x.png"));
                Assert.Equal("the test lens looks from the player's camera", Studio.Probe("lensfrom player"));
                Assert.Equal("the test lens looks from the side the flag faces", Studio.Probe("lensfrom"));
                Assert.Matches(new Regex(@"^Squad/Flags/default: 256 by 160, \w+, 9 mips$"), Studio.Probe("has Squad/Flags/default"));
                Assert.Equal("no texture Nowhere/Flags/none", Studio.Probe("has Nowhere/Flags/none"));
                Assert.Matches(new Regex(@"^\d+ flags; Flag Studio's: "), Studio.Probe("flags"));
                Assert.Equal("the designer is open", Studio.Probe("open"));
                Assert.Equal("words added", Studio.Probe("design words HELLO"));
                Assert.Equal("the designer is closed", Studio.Probe("close"));
                Assert.StartsWith("last 599 frames: Update mean", Studio.Probe("costs"));
                Assert.StartsWith("FLIGHT; designer closed; Watching", Studio.Probe("what"));
            }
            finally
            {
                HighLogic.LoadScene(GameScenes.SPACECENTER);
            }
        }
    }
}
