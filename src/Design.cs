/*
 * Describes a flag as a size and an ordered list of layers, and turns it to and from the game's
 * ConfigNode text. Each Layer holds every setting any kind of layer could use. It writes numbers
 * in the invariant culture, colours as three channels, and strings in escaped form. Loading falls
 * back to a fresh layer's values for anything missing or unreadable. Key builds one string from
 * all saved settings, so a caller can tell whether a design changed before redrawing it. Start
 * builds the example designs named in Starts, at the same index.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace FlagStudio
{
    /// <summary>
    /// One thing drawn in a picture: a shape, words or a picture.
    /// </summary>
    internal sealed class Layer
    {
        public Kind kind = Kind.Shape;
        /// <summary>
        /// Begin changes the form together with the detail and count that suit it.
        /// </summary>
        public Form form = Form.Rectangle;
        /// <summary>Its place and size in the picture.</summary>
        public float x = 0.5f, y = 0.5f, w = 0.5f, h = 0.5f;
        /// <summary>Degrees turned about its centre.</summary>
        public float turn = 0f;
        public float opacity = 1f;
        /// <summary>
        /// These defaults are also what Load falls back to when a colour is missing or unreadable.
        /// </summary>
        public Color a = Color.white, b = new Color(0.784f, 0.063f, 0.18f),
                     c = new Color(0.004f, 0.129f, 0.412f), line = Color.black;
        public float outline = 0f;
        /// <summary>A measure of its own for each form.</summary>
        public float detail = 0.38f;
        /// <summary>
        /// Begin sets 5 for a star and 6 for a polygon.
        /// </summary>
        public int count = 5;
        public Colouring paint = Colouring.Plain;
        public int stripes = 3;
        /// <summary>Which way the colouring runs.</summary>
        public int run = 0;
        public bool three = false;
        public bool bold = false;
        /// <summary>A layer may be hidden without being taken out.</summary>
        public bool hidden = false;
        /// <summary>
        /// Load always sets these to a string, empty when the value is missing.
        /// </summary>
        public string text = "KERBAL", font = "", picture = "";

        /// <summary>The glyphs of the words</summary>
        [NonSerialized] public Glyphs glyphs;
        /// <summary>The picture it shows</summary>
        [NonSerialized] public Picture image;

        /// <summary>A shallow copy</summary>
        public Layer Copy() { return (Layer)MemberwiseClone(); }

        /// <summary>A word for the list of the layers</summary>
        public string Title
        {
            get
            {
                switch (kind)
                {
                    case Kind.Text:
                        // Text longer than 16 characters is cut to its first 15 plus an ellipsis,
                        // so a 20-character text shows 15 characters then '…'; 16 or fewer show
                        // whole.
                        return "Words: " + (text.Length > 16 ? text.Substring(0, 15) + "…" : text);
                    case Kind.Picture:
                    {
                        string p = picture ?? "";
                        // Shows what follows the last '/', or the whole string when there is none,
                        // because LastIndexOf gives -1: 'Flags/lion' shows 'lion'.
                        return "Picture: " + (p.Length == 0 ? "none" : p.Substring(p.LastIndexOf('/') + 1));
                    }
                    default:
                    {
                        // Indexes FormNames by the enum's number, so the order of FormNames must
                        // follow the order of Form.
                        string s = FormNames[(int)form];
                        if (paint == Colouring.Stripes) s += ", " + stripes + " stripes";
                        else if (paint == Colouring.Fade) s += ", fading";
                        return s;
                    }
                }
            }
        }

        /// <summary>The detail a form is begun with</summary>
        public void Begin(Form now)
        {
            form = now;
            // Forms without a case keep the layer's current detail and count; Polygon changes only
            // count, and Star also resets count to 5.
            switch (now)
            {
                case Form.Rectangle: detail = 0f; break;
                case Form.Star: detail = 0.38f; count = 5; break;
                case Form.Ring: detail = 0.75f; break;
                case Form.Cross:
                case Form.Saltire: detail = 0.25f; break;
                case Form.Crescent: detail = 0.8f; break;
                case Form.Polygon: count = 6; break;
                case Form.Chevron: detail = 0.35f; break;
            }
        }

        // ---- the words it is written as on disk ----

        private static string F(float v) { return v.ToString("0.####", CultureInfo.InvariantCulture); }
        /// <summary>
        /// F keeps up to four decimals with a '.' point whatever the culture: 0.123456 becomes
        /// 0.1235 and 1 becomes 1. Only red, green and blue are written; Col always loads alpha as
        /// 1.
        /// </summary>
        private static string C(Color c) { return F(c.r) + "," + F(c.g) + "," + F(c.b); }

        public ConfigNode Save()
        {
            ConfigNode n = new ConfigNode("LAYER");
            n.AddValue("kind", kind.ToString()); n.AddValue("form", form.ToString());
            n.AddValue("x", F(x)); n.AddValue("y", F(y)); n.AddValue("w", F(w)); n.AddValue("h", F(h));
            n.AddValue("turn", F(turn)); n.AddValue("opacity", F(opacity));
            n.AddValue("a", C(a)); n.AddValue("b", C(b)); n.AddValue("c", C(c)); n.AddValue("line", C(line));
            n.AddValue("outline", F(outline)); n.AddValue("detail", F(detail)); n.AddValue("count", count);
            n.AddValue("paint", paint.ToString()); n.AddValue("stripes", stripes); n.AddValue("run", run);
            // The booleans are written as True or False, the exact words Load tests for.
            n.AddValue("three", three); n.AddValue("bold", bold); n.AddValue("hidden", hidden);
            // Percent escaping stores characters such as line breaks and braces as codes, so they
            // survive the node text; Un reverses it.
            n.AddValue("text", Uri.EscapeDataString(text ?? ""));
            n.AddValue("font", Uri.EscapeDataString(font ?? ""));
            n.AddValue("picture", Uri.EscapeDataString(picture ?? ""));
            return n;
        }

        public static Layer Load(ConfigNode node)
        {
            // Starting from a new Layer gives every field a default, so a node missing some keys
            // still loads.
            Layer l = new Layer();
            l.kind = E(node, "kind", Kind.Shape); l.form = E(node, "form", Form.Rectangle);
            l.x = Fl(node, "x", l.x); l.y = Fl(node, "y", l.y); l.w = Fl(node, "w", l.w); l.h = Fl(node, "h", l.h);
            l.turn = Fl(node, "turn", 0f); l.opacity = Fl(node, "opacity", 1f);
            l.a = Col(node, "a", l.a); l.b = Col(node, "b", l.b); l.c = Col(node, "c", l.c);
            l.line = Col(node, "line", l.line); l.outline = Fl(node, "outline", 0f);
            // Whole numbers are read as floats and cut toward zero, so a stored 5.9 becomes 5.
            l.detail = Fl(node, "detail", l.detail); l.count = (int)Fl(node, "count", l.count);
            l.paint = E(node, "paint", Colouring.Plain); l.stripes = (int)Fl(node, "stripes", l.stripes);
            l.run = (int)Fl(node, "run", 0);
            // Anything but the exact text True loads as false, including a missing value.
            l.three = node.GetValue("three") == "True";
            l.bold = node.GetValue("bold") == "True";
            l.hidden = node.GetValue("hidden") == "True";
            l.text = Un(node.GetValue("text")); l.font = Un(node.GetValue("font")); l.picture = Un(node.GetValue("picture"));
            return l;
        }

        private static string Un(string v)
        {
            if (v == null) return "";
            // A string that isn't valid percent coding is kept as stored rather than failing the
            // load.
            try { return Uri.UnescapeDataString(v); } catch (Exception) { return v; }
        }
        private static T E<T>(ConfigNode node, string key, T otherwise) where T : struct
        {
            string v = node.GetValue(key);
            T t;
            // Falls back when the key is missing or its text matches no member; names are matched
            // case-sensitively.
            return v != null && Enum.TryParse(v, out t) ? t : otherwise;
        }
        private static float Fl(ConfigNode node, string key, float otherwise)
        {
            string v = node.GetValue(key);
            float f;
            // NaN and infinities count as unreadable and give the fallback.
            return v != null && float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out f)
                && !float.IsNaN(f) && !float.IsInfinity(f) ? f : otherwise;
        }
        private static Color Col(ConfigNode node, string key, Color otherwise)
        {
            string v = node.GetValue(key);
            if (v == null) return otherwise;
            string[] p = v.Split(',');
            // Fewer than three parts gives the fallback; parts beyond the third are ignored.
            if (p.Length < 3) return otherwise;
            float[] f = new float[3];
            for (int i = 0; i < 3; i++)
                if (!float.TryParse(p[i], NumberStyles.Float, CultureInfo.InvariantCulture, out f[i])) return otherwise;
            // Channels are clamped to 0..1 and alpha is always 1, so '1.5,0.2,-1' loads as (1,
            // 0.2, 0, 1).
            return new Color(Mathf.Clamp01(f[0]), Mathf.Clamp01(f[1]), Mathf.Clamp01(f[2]), 1f);
        }

        /// <summary>What a design is compared with, for drawing it only when it has changed</summary>
        public void Key(StringBuilder s)
        {
            // Every saved field goes in, with numbers through F so the string is the same in every
            // culture; glyphs and image are left out. The three booleans run together, as in
            // TrueFalseFalse, and the strings are set off by '|'.
            s.Append((int)kind).Append(',').Append((int)form).Append(',').Append(F(x)).Append(',').Append(F(y)).Append(',')
             .Append(F(w)).Append(',').Append(F(h)).Append(',').Append(F(turn)).Append(',').Append(F(opacity)).Append(',')
             .Append(C(a)).Append(',').Append(C(b)).Append(',').Append(C(c)).Append(',').Append(C(line)).Append(',')
             .Append(F(outline)).Append(',').Append(F(detail)).Append(',').Append(count).Append(',').Append((int)paint).Append(',')
             .Append(stripes).Append(',').Append(run).Append(',').Append(three).Append(bold).Append(hidden)
             .Append('|').Append(text).Append('|').Append(font).Append('|').Append(picture).Append(';');
        }

        /// <summary>The ready-made forms, for the list of them</summary>
        public static readonly string[] FormNames = { "Box", "Oval", "Star", "Triangle", "Diamond", "Ring",
            "Cross", "Saltire", "Crescent", "Polygon", "Chevron" };
    }

    /// <summary>
    /// A flag drawn in layers, one upon the other.
    /// </summary>
    internal sealed class Design
    {
        /// <summary>Flags are 1.6 times as wide as they are tall</summary>
        public const float Aspect = 1.6f;

        public string name = "";
        /// <summary>
        /// Load keeps only 512 or 256; Height gives 320 for 512 and 160 for 256.
        /// </summary>
        public int width = 512;
        /// <summary>
        /// Kept and saved in this order, the order in which the layers are stacked.
        /// </summary>
        public List<Layer> layers = new List<Layer>();

        /// <summary>How tall the pictures of this design are</summary>
        public int Height { get { return Mathf.RoundToInt(width / Aspect); } }

        public Design Copy()
        {
            // Each layer goes through Layer.Copy, so changing a setting on the copy leaves the
            // original alone, though the glyphs and picture objects are shared.
            Design d = new Design { name = name, width = width };
            foreach (Layer l in layers) d.layers.Add(l.Copy());
            return d;
        }

        public ConfigNode Save()
        {
            ConfigNode n = new ConfigNode("FLAGDESIGN");
            n.AddValue("name", Uri.EscapeDataString(name ?? ""));
            n.AddValue("width", width);
            // LAYER nodes are added in list order, so the stacking survives a save and load.
            foreach (Layer l in layers) n.AddNode(l.Save());
            return n;
        }

        public static Design Load(ConfigNode node)
        {
            // A missing node gives null rather than an empty design.
            if (node == null) return null;
            Design d = new Design();
            // A name with broken percent coding is kept as stored.
            try { d.name = Uri.UnescapeDataString(node.GetValue("name") ?? ""); } catch (Exception) { d.name = node.GetValue("name") ?? ""; }
            int wd;
            // Any stored width is snapped: 400 or more gives 512 and less gives 256, so 300 loads
            // as 256 and 1024 as 512; a missing or unreadable width keeps 512.
            if (Int32.TryParse(node.GetValue("width"), out wd)) d.width = wd >= 400 ? 512 : 256;
            foreach (ConfigNode n in node.GetNodes("LAYER")) d.layers.Add(Layer.Load(n));
            return d;
        }

        public string Key()
        {
            StringBuilder s = new StringBuilder(256);
            // The width comes first, so a change of size alone also changes the key.
            s.Append(width).Append(':');
            foreach (Layer l in layers) l.Key(s);
            return s.ToString();
        }

        // ---- starting designs ----

        private static Color Hex(string hex)
        {
            Color c;
            // An unreadable hex code gives magenta.
            return ColorUtility.TryParseHtmlString("#" + hex, out c) ? c : Color.magenta;
        }
        /// <summary>
        /// Sized Aspect by 1 and centred, the flag's own proportions, so it fills the field; detail
        /// 0 replaces the Layer default of 0.38.
        /// </summary>
        private static Layer Field(Color colour) { return new Layer { kind = Kind.Shape, form = Form.Rectangle, detail = 0f, x = 0.5f, y = 0.5f, w = Aspect, h = 1f, a = colour }; }

        /// <summary>
        /// Each name's index is the argument to Start that builds it; index 0 and any number
        /// without a case give the plain field.
        /// </summary>
        public static readonly string[] Starts = { "Plain field", "Three bands", "Nordic cross", "Star",
            "Emblem", "Saltire", "Crescent and star", "Rising stripes" };

        public static Design Start(int which)
        {
            Design d = new Design { name = "" };
            switch (which)
            {
                case 1:
                {
                    Layer l = Field(Hex("1B2A49"));
                    // A single field layer makes the bands by itself through its stripe colouring,
                    // with b and c set as its further colours.
                    l.paint = Colouring.Stripes; l.stripes = 3; l.three = true; l.run = 1;
                    l.b = Hex("D9DEE4"); l.c = Hex("F28C28");
                    d.layers.Add(l);
                    break;
                }
                case 2:
                    d.layers.Add(Field(Hex("4B2C6F")));
                    // Two gold bars cross at x 0.375, left of centre; detail 0 is set by hand
                    // because these layers skip Begin.
                    d.layers.Add(new Layer { form = Form.Rectangle, detail = 0f, x = 0.375f, y = 0.5f, w = 0.22f, h = 1f, a = Hex("F2C230") });
                    d.layers.Add(new Layer { form = Form.Rectangle, detail = 0f, x = 0.5f, y = 0.5f, w = Aspect, h = 0.22f, a = Hex("F2C230") });
                    break;
                case 3:
                    d.layers.Add(Field(Hex("0B2E59")));
                    {
                        Layer l = new Layer { x = 0.5f, y = 0.5f, w = 0.62f, h = 0.62f, a = Hex("F2C230") };
                        // Begin runs after the initialiser and sets the star's detail to 0.38 and
                        // count to 5.
                        l.Begin(Form.Star); d.layers.Add(l);
                    }
                    break;
                case 4:
                {
                    d.layers.Add(Field(Hex("102040")));
                    Layer ring = new Layer { x = 0.5f, y = 0.5f, w = 0.8f, h = 0.8f, a = Hex("E8C547") };
                    // detail is set after Begin, which would otherwise leave it at 0.75.
                    ring.Begin(Form.Ring); ring.detail = 0.86f;
                    d.layers.Add(ring);
                    Layer star = new Layer { x = 0.5f, y = 0.33f, w = 0.2f, h = 0.2f, a = Hex("E8C547") };
                    star.Begin(Form.Star);
                    d.layers.Add(star);
                    // This words layer keeps the default width of 0.5; only its height is set.
                    d.layers.Add(new Layer { kind = Kind.Text, text = "KERBAL", x = 0.5f, y = 0.58f, h = 0.15f, a = Color.white, bold = true });
                    break;
                }
                case 5:
                    d.layers.Add(Field(Hex("2B2D42")));
                    {
                        Layer l = new Layer { x = 0.5f, y = 0.5f, w = Aspect, h = 1f, a = Hex("EF8354") };
                        l.Begin(Form.Saltire);
                        // Set after Begin, replacing the 0.25 it gave.
                        l.detail = 0.2f;
                        d.layers.Add(l);
                    }
                    break;
                case 6:
                    d.layers.Add(Field(Hex("14213D")));
                    {
                        Layer moon = new Layer { x = 0.42f, y = 0.5f, w = 0.56f, h = 0.56f, a = Hex("E5E5E5"), turn = 0f };
                        moon.Begin(Form.Crescent);
                        d.layers.Add(moon);
                        Layer star = new Layer { x = 0.63f, y = 0.5f, w = 0.22f, h = 0.22f, a = Hex("FCA311"), turn = -18f };
                        star.Begin(Form.Star);
                        d.layers.Add(star);
                    }
                    break;
                case 7:
                    {
                        Layer l = Field(Hex("F2A900"));
                        // Nine stripes with b as the second colour and run 2; three stays false,
                        // unlike in case 1.
                        l.paint = Colouring.Stripes; l.stripes = 9; l.run = 2;
                        l.b = Hex("1C1C1C");
                        d.layers.Add(l);
                    }
                    break;
                default:
                    // Also reached for any number outside 1 to 7, such as a negative one.
                    d.layers.Add(Field(Hex("1B2A49")));
                    break;
            }
            return d;
        }
    }
}
