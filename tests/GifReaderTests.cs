/*
 * GifReader on files made by Gifs: frames and their delays, the bottom-first chains, disposal 2
 * and 3, interlacing, transparency, shrinking and thinning within the limits, a cut file, and the
 * errors. Pixels are read top-down as 0xRRGGBBAA; O is a pixel never drawn.
 */
using System;
using System.Linq;
using Xunit;
using Frame = FlagStudio.Tests.Gifs.Frame;

namespace FlagStudio.Tests
{
    public sealed class GifReaderTests
    {
        const uint R = 0xFF0000FF, G = 0x00FF00FF, B = 0x0000FFFF, W = 0xFFFFFFFF, K = 0x000000FF, O = 0;
        // Red, green, blue, white, black, yellow: six colours, padded to a table of eight.
        static readonly byte[] P = { 255, 0, 0, 0, 255, 0, 0, 0, 255, 255, 255, 255, 0, 0, 0, 255, 255, 0 };

        static Gif Read(byte[] file) { return GifReader.Read(file, 4096, long.MaxValue); }

        static uint[] Pixels(Gif g, int f)
        {
            return Enumerable.Range(0, g.width * g.height).Select(k => Gifs.At(g.frames[f], g.width, g.height, k % g.width, k / g.width)).ToArray();
        }

        [Fact]
        public void FramesBuildOnEachOtherWithTheirDelays()
        {
            // A local table replaces the global one for its frame only.
            Gif g = Read(Gifs.Make(3, 1, P,
                new Frame(0, 0, 3, 1, 0, 0, 0),
                new Frame(1, 0, 1, 1, 0) { delay = 1, palette = new byte[] { 255, 255, 255, 0, 0, 0 } },
                new Frame(2, 0, 1, 1, 2) { delay = 5 },
                new Frame(0, 0, 1, 1, 1) { delay = 123 }));
            Assert.Equal(new[] { 100, 100, 50, 1230 }, g.delays);
            Assert.Equal(new[] { R, R, R }, Pixels(g, 0));
            Assert.Equal(new[] { R, W, R }, Pixels(g, 1));
            Assert.Equal(new[] { R, W, B }, Pixels(g, 2));
            Assert.Equal(new[] { G, W, B }, Pixels(g, 3));
            Assert.Equal((3, 1, 3, 1, 4, false), (g.width, g.height, g.fromWidth, g.fromHeight, g.fromFrames, g.cut));
        }

        [Fact]
        public void ZeroScreenTakesTheFurthestEdge()
        {
            Gif g = Read(Gifs.Make(0, 0, P, new Frame(2, 1, 1, 1, 0), new Frame(0, 0, 1, 2, 1, 1)));
            Assert.Equal((3, 2), (g.width, g.height));
            Assert.Equal(new[] { G, O, O, G, O, R }, Pixels(g, 1));
        }

        [Fact]
        public void ChainStoresBottomRowFirstThenHalvedLevels()
        {
            // Red, red on top and blue, clear below; the 1 by 1 level weighs colour by alpha and
            // takes the mean alpha (765 + 2) / 4 = 191.
            byte[] canvas = { 255, 0, 0, 255, 255, 0, 0, 255, 0, 0, 255, 255, 0, 0, 0, 0 };
            Assert.Equal(new byte[] { 0, 0, 255, 255, 0, 0, 0, 0, 255, 0, 0, 255, 255, 0, 0, 255, 170, 0, 85, 191 },
                GifReader.Chain(canvas, 2, 2, 2, 2));
            // Shrunk to 1 by 1 through the box: red boxed with a clear pixel is red at alpha 128.
            Assert.Equal(new byte[] { 255, 0, 0, 128 }, GifReader.Chain(new byte[] { 255, 0, 0, 255, 0, 0, 0, 0 }, 2, 1, 1, 1));
            // Four rows red, red, blue, blue shrunk to two: the bottom one is blue.
            byte[] tall = { 255, 0, 0, 255, 255, 0, 0, 255, 0, 0, 255, 255, 0, 0, 255, 255 };
            Assert.Equal(new byte[] { 0, 0, 255, 255, 255, 0, 0, 255, 128, 0, 128, 255 }, GifReader.Chain(tall, 1, 4, 1, 2));
        }

        [Fact]
        public void Disposal2ClearsAndDisposal3Restores()
        {
            Gif g = Read(Gifs.Make(2, 1, P,
                new Frame(0, 0, 2, 1, 0, 0),
                new Frame(1, 0, 1, 1, 2) { disposal = 3 },
                new Frame(0, 0, 1, 1, 1),
                new Frame(0, 0, 1, 1, 3) { disposal = 2 },
                new Frame(1, 0, 1, 1, 2),
                new Frame(1, 0, 1, 1, 4) { disposal = 4 },
                new Frame(0, 0, 1, 1, 3)));
            Assert.Equal(new[] { R, B }, Pixels(g, 1));
            Assert.Equal(new[] { G, R }, Pixels(g, 2));
            Assert.Equal(new[] { W, R }, Pixels(g, 3));
            Assert.Equal(new[] { O, B }, Pixels(g, 4));
            // Disposal 4 is taken as 3.
            Assert.Equal(new[] { O, K }, Pixels(g, 5));
            Assert.Equal(new[] { W, B }, Pixels(g, 6));
        }

        [Fact]
        public void InterlacedRowsLandInPlace()
        {
            // Five rows come as 0, 4, 2, 1, 3; the frame starts one row down.
            Gif g = Read(Gifs.Make(1, 6, P, new Frame(0, 1, 1, 5, 0, 1, 2, 3, 4) { interlaced = true }));
            Assert.Equal(new[] { O, R, G, B, W, K }, Pixels(g, 0));
        }

        [Fact]
        public void TransparentIndexLeavesPixelsAsTheyWere()
        {
            // Index 9 lies past the table of eight, so it is left too; transparency lasts one frame.
            Gif g = Read(Gifs.Make(3, 1, P,
                new Frame(0, 0, 3, 1, 1, 0, 1) { transparent = 1 },
                new Frame(0, 0, 3, 1, 1, 2, 9) { transparent = 1 },
                new Frame(0, 0, 3, 1, 1, 1, 9)));
            Assert.Equal(new[] { O, R, O }, Pixels(g, 0));
            Assert.Equal(new[] { O, B, O }, Pixels(g, 1));
            Assert.Equal(new[] { G, G, O }, Pixels(g, 2));
        }

        [Fact]
        public void ShrinksToLargestNeverBelow16()
        {
            // 32 by 16 with largest 8 gives 16 by 8, each pixel a 2 by 2 box: red in one corner of
            // its box gives alpha (255 + 2) / 4 = 64.
            byte[] i = Gifs.Fill(32 * 16, 5);
            i[0] = 0;
            for (int y = 0; y < 16; y++) for (int x = 16; x < 32; x++) i[y * 32 + x] = 2;
            Gif g = GifReader.Read(Gifs.Make(32, 16, P, new Frame(0, 0, 32, 16, i) { transparent = 5 }), 8, long.MaxValue);
            Assert.Equal((16, 8, 32, 16), (g.width, g.height, g.fromWidth, g.fromHeight));
            uint[] p = Pixels(g, 0);
            Assert.Equal((0xFF000040u, O, B, B), (p[0], p[1], p[8], p[16 * 8 - 1]));
        }

        [Fact]
        public void MostBytesShrinksThenThins()
        {
            // Each frame paints the 4 by 4 corner, which still fills the corner pixel at 128 wide.
            Frame[] f = new Frame[5];
            for (int k = 0; k < 5; k++) f[k] = new Frame(0, 0, 4, 4, Gifs.Fill(16, (byte)k)) { delay = 10 * (k + 1) };
            byte[] file = Gifs.Make(400, 200, P, f);

            // Half the bytes halves the sides: 200 by 100 fits, so no frame is dropped.
            Gif g = GifReader.Read(file, 4096, GifReader.ChainBytes(400, 200) * 5 / 4);
            Assert.Equal((200, 100, 5), (g.width, g.height, g.frames.Count));

            // The sides stop at 128 by 64, and then every second frame is kept; the kept frames
            // take the dropped ones' delays.
            g = GifReader.Read(file, 4096, GifReader.ChainBytes(128, 64) * 3);
            Assert.Equal((128, 64, 5), (g.width, g.height, g.fromFrames));
            Assert.Equal(new[] { 300, 700, 500 }, g.delays);
            Assert.Equal(new[] { R, B, K }, new[] { 0, 1, 2 }.Select(k => Gifs.At(g.frames[k], 128, 64, 0, 0)));
        }

        [Fact]
        public void CutFileKeepsTheFramesBefore()
        {
            Frame[] f = { new Frame(0, 0, 8, 8, Gifs.Fill(64, 0)), new Frame(0, 0, 1, 1, 1), new Frame(0, 0, 8, 8, Gifs.Fill(64, 2)) };
            byte[] two = Gifs.Make(8, 8, P, f[0], f[1]), file = Gifs.Make(8, 8, P, f);
            // Cut inside the third descriptor: two frames.
            Gif g = Read(file.Take(two.Length + 4).ToArray());
            Assert.Equal((2, true), (g.frames.Count, g.cut));
            Assert.Equal(G, Pixels(g, 1)[0]);
            // Cut halfway through the third frame's data: its decoded rows are drawn and kept.
            g = Read(file.Take(two.Length - 1 + 10 + 2 + 19).ToArray());
            Assert.Equal((3, true), (g.frames.Count, g.cut));
            Assert.Equal((B, B, R), (Pixels(g, 2)[0], Pixels(g, 2)[8], Pixels(g, 2)[63]));
            // A picture whose data ends early is drawn as far as it goes, and nothing after it is read.
            g = Read(Gifs.Make(2, 2, P, new Frame(0, 0, 2, 2, 0, 0, 1), new Frame(0, 0, 1, 1, 2)));
            Assert.Equal((1, true), (g.frames.Count, g.cut));
            Assert.Equal(new[] { R, R, G, O }, Pixels(g, 0));
        }

        [Fact]
        public void ThrowsForFilesItCannotRead()
        {
            string Why(byte[] file) { return Assert.Throws<FormatException>(() => Read(file)).Message; }
            Assert.Contains("not a GIF", Why(new byte[20]));
            Assert.Contains("not a GIF", Why(Gifs.Make(1, 1, P).Take(12).ToArray()));
            Assert.Contains("no pictures", Why(Gifs.Make(1, 1, P)));
            Assert.Contains("ends in its colours", Why(Gifs.Make(1, 1, P).Take(20).ToArray()));
            // Thrown even after a frame with its own table was read.
            Assert.Contains("without colours", Why(Gifs.Make(1, 1, null, new Frame(0, 0, 1, 1, 0) { palette = P }, new Frame(0, 0, 1, 1, 0))));
            // The code size byte follows the header, the table of eight and the descriptor.
            foreach (byte least in new byte[] { 1, 12 })
            {
                byte[] file = Gifs.Make(1, 1, P, new Frame(0, 0, 1, 1, 0));
                file[13 + 24 + 10] = least;
                Assert.Contains("codes cannot be read", Why(file));
            }
        }
    }
}
