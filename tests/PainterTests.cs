/*
 * Tests of Painter alone, with no engine frames and no mod state: first each of the eight starts
 * painted at 512 by 320 as Designer.Save paints it, read at a few telling pixels; then the rules
 * the painting rests on: the forms, colourings and runs, outline, turn, opacity, stacking, words,
 * pictures, Size and Distances. Pixels are read at fractions of the flag from its top left.
 */
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;
using Xunit;

namespace FlagStudio.Tests
{
    public sealed class PainterTests
    {
        static readonly Color Red = new Color(1f, 0f, 0f), Green = new Color(0f, 1f, 0f), Blue = new Color(0f, 0f, 1f);

        /// <summary>
        /// Paints a design and reads it as "RRGGBBAA" at fractions from the top left; the bytes are
        /// bottom row first, so (0, 0) is the first pixel of the last row.
        /// </summary>
        static Func<float, float, string> Flag(Design d, int w = 320, int h = 200)
        {
            byte[] p = Painter.Paint(d, w, h);
            return (fx, fy) => BitConverter.ToString(p, ((h - 1 - (int)(fy * h)) * w + (int)(fx * w)) * 4, 4).Replace("-", "");
        }

        static Func<float, float, string> Flag(params Layer[] ls)
        {
            Design d = new Design();
            d.layers.AddRange(ls);
            return Flag(d);
        }

        /// <summary>A layer the size of the flag, so it covers it.</summary>
        static Layer Field(Color a) { return new Layer { w = Design.Aspect, h = 1f, a = a, detail = 0f }; }

        /// <summary>
        /// A layer alone at the middle of the 320 by 200 flag, read at points given from its centre
        /// in its half extents, y down: '1' fully inked, '0' clear, '~' partly.
        /// </summary>
        static string Ink(Layer l, params float[] at)
        {
            var read = Flag(l);
            string s = "";
            for (int k = 0; k < at.Length; k += 2)
            {
                string a = read(0.5f + at[k] * l.w * 100f / 320f, 0.5f + at[k + 1] * l.h / 2f).Substring(6);
                s += a == "FF" ? '1' : a == "00" ? '0' : '~';
            }
            return s;
        }

        static Layer Shape(Form f, float w = 0.8f, float h = 0.8f)
        {
            Layer l = new Layer { w = w, h = h };
            l.Begin(f);
            return l;
        }

        /// <summary>A pixel's red in eighths: a quarter of the way from black to white is 2.</summary>
        static int Tone(string px) { return (int)Math.Round(Convert.ToInt32(px.Remove(2), 16) * 8 / 255.0); }

        /// <summary>
        /// A sheet 12 by 8 cells padded 2 all round (tall 4, so 8 inked wide): a block 3 wide and 4
        /// tall at the left, one 3 wide and 2 tall at the top right, which tells up from down.
        /// </summary>
        static Glyphs Sheet()
        {
            return new Glyphs
            {
                w = 12, h = 8, tall = 4f,
                fill = () =>
                {
                    float[] s = new float[96];
                    for (int y = 2; y < 6; y++) for (int x = 2; x < 5; x++) s[y * 12 + x] = 1f;
                    for (int y = 2; y < 4; y++) for (int x = 7; x < 10; x++) s[y * 12 + x] = 1f;
                    return s;
                }
            };
        }

        /// <summary>
        /// Each start as saved, read at "x y RRGGBB" points. Sources isn't run in a pure test, so
        /// the emblem's words have no glyphs and paint nothing.
        /// </summary>
        [Theory]
        // The plain field, out to its corners.
        [InlineData(0, ".01 .01 1B2A49, .5 .5 1B2A49, .99 .99 1B2A49")]
        // Three bands one above the other, each right across.
        [InlineData(1, ".02 .15 1B2A49, .98 .15 1B2A49, .5 .5 D9DEE4, .5 .85 F28C28")]
        // Gold bars crossing at x .375, left of centre, the field on either side of the upright.
        [InlineData(2, ".375 .1 F2C230, .25 .2 4B2C6F, .5 .2 4B2C6F, .9 .5 F2C230, .375 .5 F2C230, .9 .9 4B2C6F")]
        // Point up: gold above the centre, the field as far below it, between the lower points.
        [InlineData(3, ".5 .5 F2C230, .5 .3 F2C230, .5 .7 0B2E59, .579 .674 F2C230, .421 .674 F2C230, .1 .1 0B2E59")]
        // The ring's band left and at the top, its hole, the star above the middle, no words at y .58.
        [InlineData(4, ".5 .128 E8C547, .268 .5 E8C547, .656 .5 102040, .5 .33 E8C547, .5 .5 102040, .5 .58 102040, .05 .5 102040")]
        // The saltire in all four corners and the middle; the middles of the sides are the field.
        [InlineData(5, ".02 .02 EF8354, .98 .02 EF8354, .02 .98 EF8354, .98 .98 EF8354, .5 .5 EF8354, .5 .02 2B2D42, .02 .5 2B2D42")]
        // The crescent thick to the left, bitten on the right, its horns up and down; the star.
        [InlineData(6, ".28 .5 E5E5E5, .42 .5 14213D, .5 .5 14213D, .421 .23 E5E5E5, .421 .77 E5E5E5, .63 .5 FCA311")]
        // Stripes alternating up the rising diagonal; the falling diagonal is all the middle one.
        [InlineData(7, ".056 .944 F2A900, .167 .833 1C1C1C, .278 .722 F2A900, .389 .611 1C1C1C, .944 .056 F2A900, .02 .02 F2A900, .98 .98 F2A900")]
        public void StartsPaintAsNamed(int start, string points)
        {
            var at = Flag(Design.Start(start), 512, 320);
            foreach (string p in points.Split(','))
            {
                string[] q = p.Trim().Split(' ');
                float x = float.Parse(q[0], CultureInfo.InvariantCulture), y = float.Parse(q[1], CultureInfo.InvariantCulture);
                Assert.Equal(p.Trim() + "FF", q[0] + " " + q[1] + " " + at(x, y));
            }
        }

        [Fact]
        public void FormsInkTheirShapes()
        {
            // A 240 by 160 box rounded by half its smaller half side keeps its sides, loses its corner.
            Layer box = Shape(Form.Rectangle, 1.2f);
            Assert.Equal("11", Ink(box, .95f, .95f, 0f, 0f));
            box.detail = .5f;
            Assert.Equal("11110", Ink(box, 0f, 0f, .95f, 0f, 0f, .95f, .85f, .85f, .95f, .95f));
            Assert.Equal("11110", Ink(Shape(Form.Ellipse, 1.2f), 0f, 0f, .9f, 0f, 0f, .9f, .65f, .65f, .75f, .75f));
            // The first point up; straight down lies between two points, a lower tip is in, and the notch
            // beside the top point is clear from its inner corner at .38 out: at .5 it is clear.
            Assert.Equal("11010", Ink(Shape(Form.Star), 0f, 0f, 0f, -.9f, 0f, .9f, .47f, .647f, .294f, -.405f));
            Assert.Equal("111100", Ink(Shape(Form.Triangle), 0f, -.9f, 0f, .9f, .9f, .9f, .3f, -.2f, .6f, -.2f, -.6f, -.2f));
            Assert.Equal("11110", Ink(Shape(Form.Diamond), 0f, 0f, .9f, 0f, 0f, -.9f, .4f, .4f, .6f, .6f));
            Assert.Equal("001110", Ink(Shape(Form.Ring), 0f, 0f, .5f, 0f, .85f, 0f, 0f, -.85f, .65f, .65f, .75f, .75f));
            // Bars 40 px thick both ways (a quarter of 160): 16.8 and 16 px off the middle in, 24 out.
            Assert.Equal("1111000", Ink(Shape(Form.Cross, 1.2f), 0f, -.9f, .9f, 0f, .14f, .9f, .9f, .2f, .2f, .9f, .9f, .3f, -.9f, -.8f));
            // Both diagonals, bars 40 px thick: on the upright through the middle, 16 px off them is in, 24 out.
            Assert.Equal("11111100", Ink(Shape(Form.Saltire, 1.2f), .9f, .9f, -.9f, .9f, .9f, -.9f, -.9f, -.9f, 0f, 0f, 0f, .24f, 0f, .36f, .8f, 0f));
            // Thick at the left, bitten at the middle and right, a horn just under the top; thinner at .9.
            Layer moon = Shape(Form.Crescent);
            Assert.Equal("100111", Ink(moon, -.8f, 0f, 0f, 0f, .9f, 0f, 0f, -.97f, 0f, .97f, -.7f, 0f));
            moon.detail = .9f;
            Assert.Equal("0", Ink(moon, -.7f, 0f));
            // Six sides, corners up and down, so flat sides .87 out at left and right.
            Assert.Equal("1110", Ink(Shape(Form.Polygon), 0f, -.95f, 0f, .95f, .8f, 0f, .9f, 0f));
            // A band 56 px thick under the sides to the top middle; the hollow below it and outside are clear.
            Assert.Equal("111000", Ink(Shape(Form.Chevron, 1.2f), 0f, -.9f, -.3f, .2f, .9f, .9f, 0f, .5f, 0f, .9f, .6f, -.5f));
        }

        [Fact]
        public void ColouringsFollowTheirRun()
        {
            Layer l = Field(Red);
            l.b = Blue; l.c = Green;
            Func<Func<float, float, string>, string> across = at => string.Join(" ", new[] { .125f, .375f, .625f, .875f }.Select(x => at(x, .5f).Remove(6)));
            Assert.Equal("FF0000 FF0000 FF0000 FF0000", across(Flag(l)));
            l.paint = Colouring.Stripes; l.stripes = 4;
            Assert.Equal("FF0000 0000FF FF0000 0000FF", across(Flag(l)));
            l.three = true;
            Assert.Equal("FF0000 0000FF 00FF00 FF0000", across(Flag(l)));
            // Black to white in eighths at the quarter points, top left, top right, bottom left, bottom
            // right: Across, Down, Rising from the bottom left, Falling from the top left.
            string[] want = { "2626", "2266", "4624", "2446" };
            for (int run = 0; run < 4; run++)
            {
                Layer f = Field(Color.black);
                f.b = Color.white; f.paint = Colouring.Fade; f.run = run;
                var at = Flag(f);
                Assert.Equal(want[run], "" + Tone(at(.25f, .25f)) + Tone(at(.75f, .25f)) + Tone(at(.25f, .75f)) + Tone(at(.75f, .75f)));
            }
        }

        [Fact]
        public void OutlineIsABandOfLineRoundTheInk()
        {
            // An 80 px box, pixels 120 to 199 across, outlined .05 of 200 px: its band is the 10 pixels
            // 200 to 209, in red, and 210 is clear; round at the corner, (5, 6) px off is 7.1 away, in
            // it, and (10, 11) is 14.9, out.
            var at = Flag(new Layer { w = .4f, h = .4f, detail = 0f, outline = .05f, line = Red });
            Assert.Equal("FFFFFFFF FF0000FF FF0000FF 00000000 FF0000FF 00000000",
                string.Join(" ", at(.61f, .5f), at(.64f, .5f), at(209.5f / 320, .5f), at(210.5f / 320, .5f), at(.64f, .725f), at(.656f, .75f)));
        }

        [Fact]
        public void TurnSwapsExtentsTheWayOutlineTurns()
        {
            // A bar 160 by 40 px: 60 px right of its centre is in it, 60 px below is not; turned, the reverse.
            Layer bar = new Layer { w = .8f, h = .2f };
            Assert.Equal("10", Ink(bar, .75f, 0f, 0f, 3f));
            bar.turn = 90f;
            Assert.Equal("01", Ink(bar, .75f, 0f, 0f, 3f));
            // Designer.Outline takes a layer's top to its right at 90 degrees: the triangle points right.
            Layer tri = Shape(Form.Triangle);
            tri.turn = 90f;
            Assert.Equal("11100", Ink(tri, .875f, 0f, -.875f, .75f, -.875f, -.75f, .875f, .75f, .875f, -.75f));
            // Its colouring turns with it: stripes across become stripes down.
            var at = Flag(new Layer { turn = 90f, a = Red, b = Blue, paint = Colouring.Stripes, stripes = 2 });
            Assert.Equal("FF0000FF 0000FFFF", at(.5f, .3f) + " " + at(.5f, .7f));
        }

        [Fact]
        public void OpacityMultipliesAlpha()
        {
            // Half white over clear, over black, and of a half-clear white.
            Assert.Equal("FFFFFF80", Flag(new Layer { opacity = .5f })(.5f, .5f));
            Assert.Equal("808080FF", Flag(Field(Color.black), new Layer { opacity = .5f })(.5f, .5f));
            Assert.Equal("FFFFFF40", Flag(new Layer { opacity = .5f, a = new Color(1f, 1f, 1f, .5f) })(.5f, .5f));
        }

        [Fact]
        public void LayersStackInOrderSkippingHidden()
        {
            Layer field = Field(Red), square = new Layer { a = Blue };
            var at = Flag(field, square);
            Assert.Equal("0000FFFF FF0000FF", at(.5f, .5f) + " " + at(.1f, .1f));
            Assert.Equal("FF0000FF", Flag(square, field)(.5f, .5f));
            square.hidden = true;
            Assert.Equal("FF0000FF", Flag(field, square)(.5f, .5f));
            field.hidden = true;
            Assert.Equal("00000000", Flag(field, square)(.5f, .5f));
        }

        [Fact]
        public void WordsAreTheirSheetScaledToTheirHeight()
        {
            // h .4 of 200 px makes 4 cells 80 px, 20 a cell; centred at (192, 100) the left block's
            // middle column is x 142, the right one's 242, the ink's top y 60 and its bottom 140.
            Layer l = new Layer { kind = Kind.Text, x = .6f, h = .4f, a = Red, glyphs = Sheet() };
            var at = Flag(l);
            Assert.Equal("FF0000FF FF0000FF FF0000FF 00000000 00000000",
                string.Join(" ", at(142 / 320f, .4f), at(142 / 320f, .6f), at(242 / 320f, .4f), at(242 / 320f, .6f), at(.6f, .5f)));
            // Outlined .15 of the height, 30 px, from the sheet's field: 20 px above the ink is line.
            l.outline = .15f;
            Assert.Equal("000000FF", Flag(l)(142 / 320f, .2f));
        }

        [Fact]
        public void PictureStretchesOverItsBox()
        {
            // 2 by 2, top row first: red, green, then blue, clear; over the box 80 to 240 by 20 to 180.
            Picture pic = new Picture { w = 2, h = 2, px = new[] { new Color32(255, 0, 0, 255), new Color32(0, 255, 0, 255), new Color32(0, 0, 255, 255), new Color32(255, 255, 255, 0) } };
            var at = Flag(new Layer { kind = Kind.Picture, w = .8f, h = .8f, image = pic });
            Assert.Equal("FF0000FF 00FF00FF 0000FFFF 00000000 00000000",
                string.Join(" ", at(.28125f, .15f), at(.71875f, .15f), at(.28125f, .85f), at(.71875f, .85f), at(.2f, .5f)));
            // Between blue and clear it is blue, fading out, the clear pixel's white not bleeding in.
            Assert.StartsWith("0000FF", at(.5f, .85f));
        }

        [Fact]
        public void SizeIsHalfExtentsInTheHeightsUnit()
        {
            float w, h;
            Painter.Size(new Layer { w = .5f, h = .25f }, 320f, out w, out h);
            Assert.Equal((80f, 40f), (w, h));
            // Words as wide as their ink: 8 of the sheet's 12 cells, 20 px each at h .4 of 200.
            Painter.Size(new Layer { kind = Kind.Text, h = .4f, glyphs = Sheet() }, 200f, out w, out h);
            Assert.Equal((80f, 40f), (w, h));
            Painter.Size(new Layer { kind = Kind.Text, w = .5f, h = .4f }, 200f, out w, out h);
            Assert.Equal((50f, 40f), (w, h));
        }

        [Fact]
        public void DistancesReachTheNearestInkedCell()
        {
            // 5 by 4, rows top first: inked at (0, 0) and, at exactly a half, (4, 2); (0, 3) at .4 is not.
            float[] c = new float[20];
            c[0] = 1f; c[14] = .5f; c[15] = .4f;
            float[] d = Painter.Distances(c, 5, 4);
            Assert.Equal(new[] { 0f, 0f, 1f, 2f, 3f, (float)Math.Sqrt(5), (float)Math.Sqrt(2) }, new[] { d[0], d[14], d[1], d[4], d[15], d[7], d[18] });
        }
    }
}
