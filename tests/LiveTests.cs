/*
 * The choices the live flags rest on, run through the watcher in the game: a file is read only
 * once it has stopped changing, a half-written picture is tried again and then given up, a GIF
 * takes the place of a still of the same name and the still comes back when the GIF goes,
 * PluginData is left out, and with "on" off nothing is read.
 */
using System;
using System.IO;
using System.Threading;
using UnityEngine;
using Xunit;

namespace FlagStudio.Tests
{
    [Collection("Game")]
    public sealed class LiveTests
    {
        static readonly Color32 Green = Game.Green, Red = Game.Red;

        [Fact]
        public void AFileIsReadOnlyOnceItStopsChanging()
        {
            string path = Game.Drop("Pack/Flags/Busy.png", Game.Png(8, 8, Green));
            // Written again every 150 ms for two seconds: never half a second unchanged.
            for (int i = 0; i < 14; i++)
            {
                Game.Wait(0.15f);
                File.WriteAllBytes(path, Game.Png(8 + i % 2, 8, Green));
                Assert.Null(Game.Texture("Pack/Flags/Busy"));
            }
            Assert.True(Game.Until(() => Game.Texture("Pack/Flags/Busy") != null, 5f));
        }

        [Fact]
        public void AHalfWrittenPictureIsTriedAgainThenGivenUpUntilItChanges()
        {
            byte[] whole = Game.Png(8, 8, Red);
            int failed = Live.Failed;
            string path = Game.Drop("Pack/Flags/Half.png", whole.AsSpan(0, whole.Length - 12).ToArray());
            // Five tries, about a second apart.
            Game.Wait(2.5f);
            Assert.Equal(failed, Live.Failed);
            Assert.True(Game.Until(() => Live.Failed > failed, 8f));
            Assert.Contains("Half.png is not a whole PNG or JPG", Live.Describe());
            Assert.Null(Game.Texture("Pack/Flags/Half"));
            File.WriteAllBytes(path, whole);
            Assert.True(Game.Until(() => Game.Texture("Pack/Flags/Half") != null));
        }

        [Fact]
        public void AGifTakesAStillsPlaceAndTheStillComesBackWhenItGoes()
        {
            Game.Drop("Pack/Flags/Duo.png", Game.Png(8, 8, Green));
            Assert.True(Game.Until(() => Game.Texture("Pack/Flags/Duo") != null));
            Texture2D shown = Game.Texture("Pack/Flags/Duo");
            string gif = Game.Drop("Pack/Flags/Duo.gif", Gifs.Make(4, 4, new byte[] { 220, 0, 0, 0, 0, 230 },
                new Gifs.Frame(0, 0, 4, 4, new byte[16]), new Gifs.Frame(0, 0, 4, 4, new byte[16])));
            Assert.True(Game.Until(() => Moving.Plays("Pack/Flags/Duo")));
            Assert.Equal(Red, Game.Pixel(Game.Texture("Pack/Flags/Duo"), 0, 0));
            File.Delete(gif);
            Assert.True(Game.Until(() => !Moving.Plays("Pack/Flags/Duo")));
            Assert.Same(shown, Game.Texture("Pack/Flags/Duo"));
            Assert.Equal(8, shown.width);
            Assert.Equal(Green, Game.Pixel(shown, 0, 0));
        }

        [Fact]
        public void PluginDataIsLeftOutAndWithOnOffNothingIsRead()
        {
            Game.Drop("Pack/PluginData/Flags/Kept.png", Game.Png(8, 8, Green));
            Game.Drop("Pack/Flags/Seen.png", Game.Png(8, 8, Green));
            Assert.True(Game.Until(() => Game.Texture("Pack/Flags/Seen") != null));
            Game.Wait(1.5f);
            Assert.Null(Game.Texture("Pack/PluginData/Flags/Kept"));

            Keystone.Kit.Page(Studio.Name);
            try
            {
                Game.Click("Flags change as you save them");
                Assert.False(Studio.Watching);
                Game.Drop("Pack/Flags/Off.png", Game.Png(8, 8, Green));
                Game.Wait(2.5f);
                Assert.Null(Game.Texture("Pack/Flags/Off"));
                Assert.StartsWith("Not watching the flag folders.", Live.Describe());
            }
            finally
            {
                if (!Studio.Watching) Game.Click("Flags change as you save them");
                Keystone.Kit.Page(Studio.Name);
            }
            // A watcher is started again at most every ten seconds.
            Assert.True(Game.Until(() => Game.Texture("Pack/Flags/Off") != null, 15f));
        }
    }
}
