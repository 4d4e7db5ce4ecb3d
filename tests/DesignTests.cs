/*
 * Design and Layer saved to a .cfg file and loaded back through ConfigNode, the fallbacks for
 * missing or bad values, the width snap, and Designer.Clean, which makes file names of design
 * names.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace FlagStudio.Tests
{
    public sealed class DesignTests
    {
        /// <summary>
        /// Every public instance field of Layer except those marked NonSerialized, so a field added
        /// to Layer is checked by both the default test and the round trip with no change here;
        /// values are compared through object.Equals on their boxed forms.
        /// </summary>
        static readonly FieldInfo[] Saved = Array.FindAll(typeof(Layer).GetFields(), f => !f.IsStatic && !f.IsDefined(typeof(NonSerializedAttribute)));

        /// <summary>
        /// The file name carries a fresh Guid so runs never share a file, and the finally deletes
        /// it even when Load throws; the node is read back by the name FLAGDESIGN, so Save must
        /// give that name for Load to get anything but null.
        /// </summary>
        static Design RoundTrip(Design d)
        {
            string path = Path.Combine(Path.GetTempPath(), "flagstudio-design-" + Guid.NewGuid() + ".cfg");
            ConfigNode root = new ConfigNode();
            root.AddNode(d.Save());
            root.Save(path);
            try { return Design.Load(ConfigNode.Load(path).GetNode("FLAGDESIGN")); }
            finally { File.Delete(path); }
        }

        /// <summary>
        /// Pairs are read as name then value, so an odd count throws at pairs[k + 1].
        /// </summary>
        static ConfigNode Node(string name, params string[] pairs)
        {
            ConfigNode n = new ConfigNode(name);
            for (int k = 0; k < pairs.Length; k += 2) n.AddValue(pairs[k], pairs[k + 1]);
            return n;
        }

        [Fact]
        public void SaveAndLoadKeepEveryField()
        {
            // The text and name carry braces, equals signs, a newline and a double slash, which
            // cfg syntax uses itself, and the picture has a bare percent sign, so Save must encode
            // them for them to come back whole.
            Layer l = new Layer
            {
                kind = Kind.Text, form = Form.Star, x = 0.1f, y = -0.2f, w = 1.6f, h = 0.4f, turn = -18.5f, opacity = 0.25f,
                a = new Color(0.1f, 0.2f, 0.3f), b = new Color(0.4f, 0.5f, 0.6f), c = new Color(0.7f, 0.8f, 0.9f), line = new Color(1f, 0.5f, 0f),
                outline = 0.05f, detail = 0.6f, count = 7, paint = Colouring.Stripes, stripes = 4, run = 2,
                three = true, bold = true, hidden = true,
                text = "a {b} = c\nd } // e", font = "Serif Bold", picture = "Flags/lion%"
            };
            Layer fresh = new Layer();
            // Every saved field is set away from its default, so a field Save or Load misses fails.
            foreach (FieldInfo f in Saved) Assert.False(Equals(f.GetValue(fresh), f.GetValue(l)), f.Name);

            Design d = new Design { name = "Lion {1} = x\ny", width = 256 };
            d.layers.Add(l);
            // These two layers differ from a fresh one in only one or two fields, so default
            // values must round trip too, and comparing by index checks that the layer order is
            // kept.
            d.layers.Add(new Layer { kind = Kind.Picture, picture = "second" });
            d.layers.Add(new Layer { form = Form.Ring });
            Design back = RoundTrip(d);

            Assert.Equal((d.name, 256, 3), (back.name, back.width, back.layers.Count));
            for (int k = 0; k < 3; k++)
                foreach (FieldInfo f in Saved) Assert.True(Equals(f.GetValue(d.layers[k]), f.GetValue(back.layers[k])), k + " " + f.Name);
        }

        [Fact]
        public void LoadFallsBackForMissingOrBadValues()
        {
            ConfigNode n = Node("FLAGDESIGN", "name", "50%zz", "width", "wide");
            // Each value is unreadable or out of range: lower-case star and stripes still fall
            // back, so enum names must match in case; 1e40 overflows a float and falls back to 0.
            n.AddNode(Node("LAYER", "kind", "Blob", "form", "star", "x", "NaN", "y", "Infinity", "w", "half", "turn", "1e40",
                "a", "1.5,0.2,-1", "b", "red", "c", "0.5,0.5", "count", "5.9", "paint", "stripes",
                "three", "true", "bold", "False", "text", "100%", "picture", "%E0%A4%A"));
            Design d = Design.Load(n);
            Assert.Equal(("50%zz", 512, 1), (d.name, d.width, d.layers.Count));
            Layer l = d.layers[0], fresh = new Layer();
            Assert.Equal((Kind.Shape, Form.Rectangle, Colouring.Plain), (l.kind, l.form, l.paint));
            Assert.Equal((0.5f, 0.5f, 0.5f, 0.5f, 0f, 1f), (l.x, l.y, l.w, l.h, l.turn, l.opacity));
            // Channels are clamped; a colour with a bad or missing part keeps the fresh layer's.
            Assert.Equal(new Color(1f, 0.2f, 0f), l.a);
            Assert.Equal((fresh.b, fresh.c, Color.black), (l.b, l.c, l.line));
            // Count 5.9 loads as 5, not 6; the missing stripes, run, detail and outline take 3, 0,
            // 0.38 and 0.
            Assert.Equal((5, 3, 0, 0.38f, 0f), (l.count, l.stripes, l.run, l.detail, l.outline));
            Assert.Equal((false, false, false), (l.three, l.bold, l.hidden));
            // Broken percent coding is kept as stored, and a missing string is empty.
            Assert.Equal(("100%", "", "%E0%A4%A"), (l.text, l.font, l.picture));
            // A null node gives a null design instead of throwing.
            Assert.Null(Design.Load(null));
        }

        [Fact]
        public void WidthSnapsTo512Or256()
        {
            int Width(params string[] v) { return Design.Load(Node("FLAGDESIGN", v)).width; }
            // With no width at all, 512 is used; 300 and 399 give 256, while 400 and 1024 both
            // give 512, so nothing wider than 512 is kept.
            Assert.Equal((256, 256, 512, 512, 512), (Width("width", "300"), Width("width", "399"), Width("width", "400"), Width("width", "1024"), Width()));
        }

        [Fact]
        public void CleanKeepsLettersDigitsSpacesHyphensUnderscores()
        {
            // Clean is private and static, so it is reached by reflection and invoked with a null
            // target.
            MethodInfo m = typeof(Designer).GetMethod("Clean", BindingFlags.NonPublic | BindingFlags.Static);
            string Clean(string s) { return (string)m.Invoke(null, new object[] { s }); }
            Assert.Equal("Flag One", Clean("  Flag: One! "));
            // Slashes, backslashes and dots are dropped, so a name cannot reach outside its
            // folder.
            Assert.Equal("evilname", Clean("../..\\evil/name."));
            // Letters outside ASCII are kept.
            Assert.Equal("Größe_3-b", Clean("Größe_3-b"));
            // The cut at 40 leaves a trailing space, which is trimmed again.
            Assert.Equal(new string('a', 39), Clean(new string('a', 39) + " bcd"));
            Assert.Equal(40, Clean(new string('x', 50)).Length);
            // Null gives an empty string rather than throwing.
            Assert.Equal("", Clean(null));
        }
    }
}
