/*
 * Stands in for Keystone's drawing helpers for a mod's own IMGUI: its styles, a colour mixer and
 * a colour swatch, built on the engine's GUILayout.
 */
using UnityEngine;

namespace Keystone
{
    public static class Host
    {
        public static readonly GUIStyle Small = new GUIStyle();
        public static readonly GUIStyle Rich = new GUIStyle { richText = true };
        public static readonly GUIStyle Number = new GUIStyle();

        /// <summary>
        /// A field named name holding the colour's six hex digits; the colour typed there when it
        /// parses ("FF8000" or "#FF8000" is orange), the colour given otherwise.
        /// </summary>
        public static Color Mixer(Color colour, string name)
        {
            string hex = ColorUtility.ToHtmlStringRGB(colour);
            GUI.SetNextControlName(name);
            string typed = GUILayout.TextField(hex, 7).Trim().TrimStart('#');
            Color c;
            return typed != hex && ColorUtility.TryParseHtmlString("#" + typed, out c) ? c : colour;
        }

        /// <summary>A swatch of the colour: a button tinted with it, labelled with its hex digits; true when pressed.</summary>
        public static bool Pick(Color colour, float width, float height)
        {
            Color was = GUI.color;
            GUI.color = colour;
            bool pressed = GUILayout.Button(ColorUtility.ToHtmlStringRGB(colour), GUILayout.Width(width), GUILayout.Height(height));
            GUI.color = was;
            return pressed;
        }
    }
}
