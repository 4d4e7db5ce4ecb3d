/*
 * Stands in for the Keystone settings library: a mod registers a page of settings (toggles,
 * sliders, hotkeys), its own status line and panel, and strings kept for the run. While the host
 * has a page open (Kit.Page), Keystone's own behaviour draws it in OnGUI with IMGUI, so the host's
 * queued input reaches the settings and the panel's buttons.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace Keystone
{
    public static class Kit
    {
        static readonly Dictionary<string, Mod> mods = new Dictionary<string, Mod>();
        static readonly object gate = new object();
        internal static string open;
        static Pages drawer;

        /// <summary>Makes the mod's page; a later registration under the same name replaces it but keeps its kept strings.</summary>
        public static Mod Register(string name, string version, string description)
        {
            Mod old;
            mods.TryGetValue(name, out old);
            return mods[name] = new Mod(name, version, description, old);
        }

        public static Mod Find(string name)
        {
            Mod mod;
            return mods.TryGetValue(name, out mod) ? mod : null;
        }

        /// <summary>One line, "[name] text", from any thread.</summary>
        public static void Log(string name, string text)
        {
            lock (gate) Console.Out.WriteLine("[" + name + "] " + text);
        }

        /// <summary>The host opens the mod's page, or closes it when it is open; true when it is open now.</summary>
        public static bool Page(string name)
        {
            open = open == name ? null : name;
            if (drawer == null)
            {
                GameObject go = new GameObject("Keystone");
                UnityEngine.Object.DontDestroyOnLoad(go);
                drawer = go.AddComponent<Pages>();
            }
            return open != null;
        }
    }

    /// <summary>A mod's page: its settings in order, then its status line and panel.</summary>
    public sealed class Mod
    {
        internal readonly string name, version, description;
        internal readonly List<Setting> settings = new List<Setting>();
        readonly Dictionary<string, string> kept;
        bool advanced;

        public Action Panel { get; set; }
        public Func<string> Status { get; set; }

        internal Mod(string name, string version, string description, Mod old)
        {
            this.name = name; this.version = version; this.description = description;
            kept = old != null ? old.kept : new Dictionary<string, string>();
        }

        T Add<T>(T setting) where T : Setting
        {
            setting.advanced = advanced;
            settings.Add(setting);
            return setting;
        }

        public Toggle Toggle(string key, string label, bool value, string help) { return Add(new Toggle(key, label) { Value = value }); }

        public Slider Slider(string key, string label, float value, float least, float most, string unit, int decimals, string help)
        {
            return Add(new Slider(key, label, least, most, unit, decimals) { Value = value });
        }

        /// <summary>What Keystone does with the flag is not known from the callers; it is kept unused.</summary>
        public Hotkey Hotkey(string key, string label, KeyCode value, bool always, string help) { return Add(new Hotkey(key, label) { bound = value }); }

        public void Advanced() { advanced = true; }
        public void Simple() { advanced = false; }

        public void Keep(string key, string value)
        {
            if (value == null) kept.Remove(key); else kept[key] = value;
        }

        /// <summary>The page as text, for a host with no screen: each setting, its key and value, then the status line.</summary>
        public override string ToString()
        {
            StringBuilder page = new StringBuilder(name + " " + version);
            foreach (Setting s in settings) page.Append("\n  ").Append(s.advanced ? "(advanced) " : "").Append(s.label).Append(" [").Append(s.key).Append("]: ").Append(s.Shown);
            string status = Status != null ? Status() : "";
            if (status.Length > 0) page.Append("\n  ").Append(status);
            return page.ToString();
        }

        public string Kept(string key)
        {
            string value;
            return kept.TryGetValue(key, out value) ? value : null;
        }
    }

    /// <summary>One setting on a page, drawn as its control.</summary>
    public abstract class Setting
    {
        internal readonly string key, label;
        internal bool advanced;
        internal Setting(string key, string label) { this.key = key; this.label = label; }
        internal abstract void Draw();
        internal abstract string Shown { get; }
    }

    public sealed class Toggle : Setting
    {
        internal Toggle(string key, string label) : base(key, label) { }
        public bool Value { get; set; }
        internal override string Shown { get { return Value ? "on" : "off"; } }
        internal override void Draw() { Value = GUILayout.Toggle(Value, label); }
    }

    public sealed class Slider : Setting
    {
        readonly float least, most;
        readonly string unit;
        readonly int decimals;
        float value;

        internal Slider(string key, string label, float least, float most, string unit, int decimals) : base(key, label)
        {
            this.least = least; this.most = most; this.unit = unit; this.decimals = decimals;
        }

        /// <summary>Kept within its range: 5 on a slider of 0.25 to 4 is 4.</summary>
        public float Value { get { return value; } set { this.value = Mathf.Clamp(value, least, most); } }
        internal override string Shown { get { return Value.ToString("F" + decimals, CultureInfo.InvariantCulture) + unit; } }

        internal override void Draw()
        {
            GUILayout.Label(label);
            GUILayout.BeginHorizontal();
            Value = GUILayout.HorizontalSlider(Value, least, most);
            GUILayout.Label(Shown, Host.Number);
            GUILayout.EndHorizontal();
        }
    }

    public sealed class Hotkey : Setting
    {
        internal KeyCode bound;
        internal Hotkey(string key, string label) : base(key, label) { }

        /// <summary>True in the frame its key goes down; never while it has no key.</summary>
        public bool Pressed { get { return bound != KeyCode.None && Input.GetKeyDown(bound); } }
        internal override string Shown { get { return bound == KeyCode.None ? "none" : bound.ToString(); } }

        /// <summary>A field named by the setting's key, where the name of a key, such as F8, binds it.</summary>
        internal override void Draw()
        {
            GUILayout.Label(label);
            GUI.SetNextControlName(key);
            string typed = GUILayout.TextField(bound == KeyCode.None ? "" : bound.ToString()).Trim();
            KeyCode k;
            if (typed.Length == 0) bound = KeyCode.None;
            else if (Enum.TryParse(typed, true, out k) && Enum.IsDefined(typeof(KeyCode), k)) bound = k;
        }
    }

    /// <summary>Keystone's own behaviour, which draws the open page.</summary>
    internal sealed class Pages : MonoBehaviour
    {
        void OnGUI()
        {
            Mod mod = Kit.open != null ? Kit.Find(Kit.open) : null;
            if (mod == null) return;
            GUILayout.Window(0x4B595354, new Rect(40f, 40f, 560f, 640f), id => Draw(mod), mod.name + " " + mod.version);
        }

        static void Draw(Mod mod)
        {
            GUILayout.Label(mod.description, Host.Small);
            bool was = false;
            foreach (Setting s in mod.settings)
            {
                // A run of advanced settings is headed so.
                if (s.advanced && !was) GUILayout.Label("<b>Advanced</b>", Host.Rich);
                was = s.advanced;
                s.Draw();
            }
            if (mod.Status != null) GUILayout.Label(mod.Status(), Host.Small);
            if (mod.Panel != null) mod.Panel();
        }
    }
}
