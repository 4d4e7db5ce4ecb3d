/*
 * A single component is created in every scene; it registers the settings once and, each frame,
 * drives the live flags, the moving flags and the designer in that order. Fields are static so
 * that they outlast the component, which each scene makes anew; Awake points the settings page and
 * the status line back at this code. The test console in Probe finds the renderer showing a
 * texture with Showing, then photographs it with one hidden camera in Picture, or many times
 * through the Film coroutine on the current component. Spent records how long Update and OnGUI
 * take, and Costs reads those records back. The tile enums used by the designer are declared at
 * the end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace FlagStudio
{
    /// <summary>
    /// The mod's main part, present in every scene. It registers the settings and shows them on
    /// the mod's page. Each frame it drives the live flags, the moving flags and the designer.
    /// It also answers a test console.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.EveryScene, false)]
    public sealed class Studio : MonoBehaviour
    {
        /// <summary>The mod's version.</summary>
        public const string Version = "0.1.0";

        /// <summary>The mod's name, as it is registered with Keystone.</summary>
        internal const string Name = "Flag Studio";

        /// <summary>
        /// Static, so it outlasts scene changes; Setup compares it with what Keystone finds under
        /// Name to decide whether to register again.
        /// </summary>
        internal static Keystone.Mod mod;
        private static Keystone.Toggle on;
        private static Keystone.Toggle gifs;
        private static Keystone.Slider speed;
        private static Keystone.Slider largest;
        private static Keystone.Slider memory;
        private static Keystone.Hotkey opener;

        /// <summary>
        /// Marks the settings registered after it as advanced (true), or as simple again (false).
        /// </summary>
        private static void Fine(bool fine)
        {
            // Advanced and Simple sit in separate methods that are never inlined. A member missing
            // from Keystone therefore fails only when one of them is compiled at its call, inside
            // this try, and Fine itself still runs.
            try { if (fine) { Advanced(mod); } else { Simple(mod); } }
            catch (Exception) { /* Keystone's older: the page keeps whatever it showed at first */ }
        }

        /// <summary>No inlining: Keystone may not have the two methods on its page, or not at all.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void Advanced(Keystone.Mod page) { page.Advanced(); }

        /// <summary>No inlining: Keystone may not have the two methods on its page, or not at all.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void Simple(Keystone.Mod page) { page.Simple(); }

        // The settings' values. Until Setup has made the settings, each one gives its default.
        internal static bool Watching { get { return on == null || on.Value; } }
        internal static bool Playing { get { return gifs == null || gifs.Value; } }
        internal static float Speed { get { return speed == null ? 1f : speed.Value; } }
        /// <summary>
        /// The slider holds a float, so a value such as 511.6 becomes 512.
        /// </summary>
        internal static int Largest { get { return largest == null ? 512 : Mathf.RoundToInt(largest.Value); } }
        /// <summary>
        /// Megabytes to bytes: the default 96 gives 96 × 1048576 = 100,663,296, and the slider's
        /// top of 512 gives 536,870,912, well within a long.
        /// </summary>
        internal static long MostBytes { get { return (long)((memory != null ? memory.Value : 96f) * 1048576f); } }

        /// <summary>
        /// Registers the mod and its settings. If the registration still stands, it does nothing.
        /// </summary>
        public static void Setup()
        {
            // When Keystone no longer holds this registration, everything below runs again, and
            // the static settings are replaced by the new objects.
            if (mod != null && Keystone.Kit.Find(Name) == mod) { return; }
            mod = Keystone.Kit.Register(Name, Version,
                "Flags you can change while the game runs: save a picture into a flag folder and it is on the flag pole, your craft and the list of flags at once. GIFs there are flags that move. And a flag designer, in the game.");
            on = mod.Toggle("on", "Flags change as you save them", true,
                "Watch every folder named Flags, FlagsAgency or FlagsOrganization in GameData: a picture saved there (PNG, JPG or GIF), new or changed, is shown at once wherever that flag is, on the flag pole, on your craft, on the flags planted on other worlds and in the game's list of flags. Off: the flags are as the game loaded them when it started.");
            gifs = mod.Toggle("gifs", "Animated GIF flags", true,
                "A GIF in a flag folder is a flag that moves, wherever the flag is shown. A GIF and a picture with the same name: the GIF is the flag (and the picture again if the GIF is taken away). Off: they stand still on their first frame.");
            speed = mod.Slider("speed", "How fast they play", 1f, 0.25f, 4f, "x", 2,
                "1: as fast as the GIF says, as a web browser plays it. They stop while the game is paused.");
            opener = mod.Hotkey("designer", "Open the designer", KeyCode.None, true,
                "A key for the flag designer. The designer is also on this page, and in a row of buttons beside the game's own list of flags.");
            // Only the two sliders between Fine(true) and Fine(false) are marked advanced;
            // settings registered before or after stay simple.
            Fine(true);
            largest = mod.Slider("largest", "Largest side of a moving flag", 512f, 128f, 1024f, " px", 0,
                "A bigger GIF is made smaller as it is read, to this many points on its longest side. The game's own flags are 256 by 160.");
            memory = mod.Slider("memory", "Most memory one moving flag may take", 96f, 16f, 512f, " MB", 0,
                "On the graphics card, every frame of it together. A longer GIF is made smaller still, then has frames left out (each shown longer), to keep within this.");
            Fine(false);
        }

        /// <summary>
        /// Returns the enabled, active renderer with the largest bounds that has the texture at url
        /// as a material's main texture, or null when the texture or any such renderer is missing.
        /// With two matches of bounds size 2 and 5, the one of size 5 is returned.
        /// </summary>
        private static Renderer Showing(string url)
        {
            Texture2D asked = GameDatabase.Instance.GetTexture(url, false);
            if (asked == null) { return null; }
            Renderer found = null;
            float biggest = 0;
            foreach (Renderer r in FindObjectsOfType<Renderer>())
            {
                if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) { continue; }
                foreach (Material material in r.sharedMaterials)
                {
                    if (material == null || !material.HasProperty("_MainTex") || material.mainTexture != asked) { continue; }
                    float size = r.bounds.size.magnitude;
                    // All of a renderer's materials share its size, so whether or not this one is
                    // bigger, the rest of its materials need not be checked.
                    if (size <= biggest) { break; }
                    biggest = size;
                    found = r;
                    break;
                }
            }
            return found;
        }

        // The test lens, its render target and the texture its pictures are read into.
        private static Camera lens;
        private static bool lensFromPlayer;
        private static RenderTexture lensTarget;
        private static Texture2D lensRead;

        /// <summary>
        /// Takes a picture of a renderer from the side that its mesh faces, or from the player's
        /// camera when lensFromPlayer is set.
        /// </summary>
        private static Texture2D Picture(Renderer r, int w, int h)
        {
            Bounds all = r.bounds;
            Vector3 side = Vector3.zero;
            Mesh shape = r is SkinnedMeshRenderer skinned ? skinned.sharedMesh
                : r.GetComponent<MeshFilter>() != null ? r.GetComponent<MeshFilter>().sharedMesh : null;
            if (shape != null && shape.isReadable)
            {
                // Adding up the normals gives the mesh's overall facing. On a flat flag every
                // normal points the same way.
                foreach (Vector3 n in shape.normals) { side += n; }
            }
            // When the sum cancels out, as with normals pointing both ways, or the mesh can't be
            // read, the transform's forward direction is used instead.
            side = side.sqrMagnitude > 1e-6f ? r.transform.TransformDirection(side).normalized : r.transform.forward;
            // A skinned mesh is seen from the main camera's side.
            Camera main = Camera.main;
            if (r is SkinnedMeshRenderer && main != null && Vector3.Dot(main.transform.position - all.center, side) < 0)
            {
                side = -side;
            }
            // This overrides every choice above, unless the camera sits almost at the centre of
            // the bounds.
            if (lensFromPlayer && main != null)
            {
                Vector3 away = main.transform.position - all.center;
                if (away.sqrMagnitude > 1e-4f) { side = away.normalized; }
            }
            // Made once and kept across scenes. It stays disabled so that it draws only when
            // Render is called below.
            if (lens == null)
            {
                lens = new GameObject("Flag Studio's test lens").AddComponent<Camera>();
                lens.enabled = false;
                DontDestroyOnLoad(lens.gameObject);
            }
            // Both textures are made again only when the size changes, for example when a 640 by
            // 400 look follows a 384 by 240 film; the old pair is destroyed so none pile up.
            if (lensTarget == null || lensTarget.width != w || lensTarget.height != h)
            {
                if (lensTarget != null) { lensTarget.Release(); Destroy(lensTarget); Destroy(lensRead); }
                lensTarget = new RenderTexture(w, h, 24, RenderTextureFormat.ARGB32);
                lensRead = new Texture2D(w, h, TextureFormat.RGB24, false);
            }
            // The radius of the bounding box, at least 0.05, so that a tiny or flat renderer still
            // gets a sensible distance and clip range.
            float span = Mathf.Max(all.extents.magnitude, 0.05f);
            lens.fieldOfView = 30;
            lens.aspect = (float)w / h;
            lens.nearClipPlane = Mathf.Max(0.005f, span * 0.05f);
            lens.farClipPlane = span * 400;
            lens.clearFlags = CameraClearFlags.SolidColor;
            lens.backgroundColor = new Color(0.42f, 0.47f, 0.52f);
            // The renderer's own layer is added to the fixed set of layers, so the target is
            // always drawn whatever layer it is on.
            lens.cullingMask = 753665 | (1 << r.gameObject.layer);
            // A 30° field of view has a half angle of 15°, so span / tan 15° fits the bounding
            // sphere in height. The factor 1.15 adds a margin: a span of 1 puts the lens about
            // 4.29 away.
            lens.transform.position = all.center + side * (span / Mathf.Tan(15 * Mathf.Deg2Rad) * 1.15f);
            CelestialBody world = HighLogic.LoadedSceneIsEditor ? null : (FlightGlobals.currentMainBody ?? FlightGlobals.GetHomeBody());
            // Outside the editor, up points away from the body's centre, so the picture is upright
            // against that world's surface.
            lens.transform.LookAt(all.center, world != null ? (all.center - world.position).normalized : Vector3.up);
            lens.targetTexture = lensTarget;
            lens.Render();
            RenderTexture previous = RenderTexture.active;
            // ReadPixels copies from whichever render texture is active, so the target is made
            // active for the copy and the previous one is put back afterwards.
            RenderTexture.active = lensTarget;
            lensRead.ReadPixels(new Rect(0, 0, w, h), 0, 0, false);
            lensRead.Apply(false);
            RenderTexture.active = previous;
            lens.targetTexture = null;
            // The same texture is returned on every call and overwritten by the next one, so
            // callers encode it at once.
            return lensRead;
        }

        /// <summary>
        /// Saves a picture of the renderer at the end of each frame into the folder. Each frame's
        /// time and length are written to times.txt.
        /// </summary>
        private static System.Collections.IEnumerator Film(Renderer r, string folder, int frames)
        {
            // Each pass waits until rendering has finished and then saves f00000.jpg, f00001.jpg
            // and so on. The loop ends early when the renderer is destroyed. times.txt is written
            // only once the loop ends, one line per frame with the seconds since the start and
            // that frame's length, to four decimals.
            System.IO.Directory.CreateDirectory(folder);
            StringBuilder times = new StringBuilder();
            float began = Time.unscaledTime;
            for (int i = 0; i < frames && r != null; i++)
            {
                yield return new WaitForEndOfFrame();
                System.IO.File.WriteAllBytes(System.IO.Path.Combine(folder, "f" + i.ToString("D5") + ".jpg"), Picture(r, 384, 240).EncodeToJPG(92));
                times.Append((Time.unscaledTime - began).ToString("F4", CultureInfo.InvariantCulture)).Append(' ').Append(Time.unscaledDeltaTime.ToString("F4", CultureInfo.InvariantCulture)).Append('\n');
            }
            System.IO.File.WriteAllText(System.IO.Path.Combine(folder, "times.txt"), times.ToString());
        }

        private static Studio here;

        /// <summary>
        /// Each scene's new component takes over here and the page callbacks, so Film coroutines
        /// start on a living component.
        /// </summary>
        private void Awake()
        {
            here = this;
            Setup();
            mod.Panel = Panel;
            mod.Status = Say;
        }

        private void OnDestroy()
        {
            if (here == this) { here = null; }
            // Delegates made from the same static method compare equal, so the page callbacks are
            // cleared only when they still point at this code.
            if (mod != null && mod.Panel == new Action(Panel)) { mod.Panel = null; }
            if (mod != null && mod.Status == new Func<string>(Say)) { mod.Status = null; }
            Designer.SceneEnds();
        }

        private void Update()
        {
            // Nothing is stepped until the game database is ready and a loading scene is over.
            if (GameDatabase.Instance == null || !GameDatabase.Instance.IsReady()) { return; }
            if (HighLogic.LoadedScene == GameScenes.LOADING || HighLogic.LoadedScene == GameScenes.LOADINGBUFFER) { return; }

            long began = Stopwatch.GetTimestamp();
            Live.Step();
            Moving.Step();
            // The hotkey is checked after the flags are stepped and before Designer.Step, so a
            // toggle takes effect in the same frame.
            if (opener != null && opener.Pressed) { Designer.Toggle(); }
            Designer.Step();
            Spent(false, began);
        }

        private void OnGUI()
        {
            if (HighLogic.LoadedScene == GameScenes.LOADING || HighLogic.LoadedScene == GameScenes.LOADINGBUFFER) { return; }
            long began = Stopwatch.GetTimestamp();
            Designer.Draw();
            Designer.Beside();
            Spent(true, began);
        }

        // A ring holding the time that Update and OnGUI spent in each of the last frames.
        private const int Frames = 600;
        private static readonly double[] updates = new double[Frames];
        private static readonly double[] guis = new double[Frames];
        private static int frameNow = -1;

        // Adds the time since began to this frame's count for Update or OnGUI.
        internal static void Spent(bool gui, long began)
        {
            // Each frame has one slot in a ring of 600: frame 1203 uses slot 3. The first call in
            // a new frame zeroes that slot, and later calls add to it, including repeated OnGUI
            // calls within that frame.
            int frame = UnityEngine.Time.frameCount;
            int slot = frame % Frames;
            if (frame != frameNow)
            {
                frameNow = frame;
                updates[slot] = 0;
                guis[slot] = 0;
            }
            double ms = (Stopwatch.GetTimestamp() - began) * 1000.0 / Stopwatch.Frequency;
            if (gui) { guis[slot] += ms; } else { updates[slot] += ms; }
        }

        private static string Costs()
        {
            double meanUpdate = 0, meanGui = 0, worstUpdate = 0, worstGui = 0, worstBoth = 0;
            // The current frame's slot is skipped, so 599 frames are counted. Slots not yet
            // written since the game started hold zero and pull the means down.
            int now = UnityEngine.Time.frameCount % Frames, counted = 0;
            for (int i = 0; i < Frames; i++)
            {
                if (i == now) { continue; }   // that frame's counts are part way: half one frame against one full frame
                counted++;
                meanUpdate += updates[i];
                meanGui += guis[i];
                worstUpdate = Math.Max(worstUpdate, updates[i]);
                worstGui = Math.Max(worstGui, guis[i]);
                worstBoth = Math.Max(worstBoth, updates[i] + guis[i]);
            }
            return string.Format(CultureInfo.InvariantCulture,
                "last {0} frames: Update mean {1:F3} ms, worst {2:F3}; OnGUI mean {3:F3} ms, worst {4:F3}; both worst {5:F3}",
                counted, meanUpdate / counted, worstUpdate, meanGui / counted, worstGui, worstBoth);
        }

        // The test console. It takes pictures or films of a flag as the game shows it and
        // describes textures and flags. It also sets the agency's flag, opens or closes the
        // designer and reports the costs.
        public static string Probe(string text)
        {
            // The text is split at its first space into a verb and the rest. Null or empty input
            // gives an empty verb, which reaches the default case.
            string[] split = (text ?? "").Trim().Split(new char[] { ' ' }, 2);
            string verb = split[0].ToLowerInvariant();
            string rest = split.Length > 1 ? split[1].Trim() : "";
            switch (verb)
            {
                case "look":
                case "film":
                {
                    List<string> words = new List<string>(rest.Split(new char[] { ' ' }));
                    int frames = 90;
                    // A frame count is taken only from a third or later word. "film Some/Flag out
                    // 120" films 120 frames into out, while "film Some/Flag out" keeps 90.
                    if (verb == "film" && words.Count > 2 && Int32.TryParse(words[words.Count - 1], out int counted)) { frames = counted; words.RemoveAt(words.Count - 1); }
                    if (words.Count < 2) { return verb + " URL PATH" + (verb == "film" ? " FRAMES" : ""); }
                    string path = words[words.Count - 1];
                    // The path is always the last word, so it can't hold spaces. Everything before
                    // it joins back into the URL, which may.
                    string url = string.Join(" ", words.GetRange(0, words.Count - 1).ToArray());
                    Renderer drawn = Showing(url);
                    if (drawn == null) { return "nothing shows " + url + " here"; }
                    if (verb == "look")
                    {
                        System.IO.File.WriteAllBytes(path, Picture(drawn, 640, 400).EncodeToPNG());
                        return "a picture of " + url + " on " + drawn.name + " (" + drawn.GetType().Name + ") in " + path;
                    }
                    if (here == null) { return "no scene"; }
                    // Film is given between 2 and 2000 frames, whatever number the message
                    // reports.
                    here.StartCoroutine(Film(drawn, path, Mathf.Clamp(frames, 2, 2000)));
                    return "filming " + frames + " frames of " + url + " on " + drawn.name + " into " + path;
                }
                case "lensfrom":
                    // Any word other than "player", or none, returns the lens to the side the flag
                    // faces.
                    lensFromPlayer = rest == "player";
                    return "the test lens looks from " + (lensFromPlayer ? "the player's camera" : "the side the flag faces");
                case "agency":
                    if (HighLogic.CurrentGame == null) { return "no game"; }
                    HighLogic.CurrentGame.flagURL = rest;
                    // Besides storing the URL, the game's flag-select event is fired so that
                    // listeners take up the new flag.
                    GameEvents.onFlagSelect.Fire(rest);
                    return "the agency's flag is " + rest;
                case "design":
                    return Designer.Test(rest);
                case "has":
                {
                    GameDatabase.TextureInfo sought = GameDatabase.Instance.GetTextureInfo(rest);
                    if (sought == null || sought.texture == null) { return "no texture " + rest; }
                    Texture2D seen = sought.texture;
                    // The texture is described as the database holds it now, so a moving flag
                    // shows the size and format of its current texture.
                    return rest + ": " + seen.width + " by " + seen.height + ", " + seen.format + ", " + seen.mipmapCount + " mips" + (Moving.Plays(rest) ? ", moving" : "");
                }
                case "flags":
                {
                    int saw = 0;
                    StringBuilder ours = new StringBuilder();
                    foreach (GameDatabase.TextureInfo info in GameDatabase.Instance.databaseTexture)
                    {
                        if (info == null || info.name == null) { continue; }
                        // The folder is the last directory in the texture's name:
                        // "Squad/Flags/default" gives "Flags". A name without a directory gives an
                        // empty folder.
                        string folder = System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(info.name.Replace('/', System.IO.Path.DirectorySeparatorChar)) ?? "");
                        if (!Live.IsFlagFolder(folder)) { continue; }
                        saw++;
                        if (info.name.StartsWith("FlagStudio/", StringComparison.OrdinalIgnoreCase)) { ours.Append(info.name).Append("; "); }
                    }
                    return saw + " flags; Flag Studio's: " + ours;
                }
                default:
                    // Any unknown verb, including none at all, returns a one-line summary of the
                    // scene, the designer, the live and moving flags, and the agency's flag.
                    return HighLogic.LoadedScene + "; designer " + (Designer.Open ? "open" : "closed") + "; " + Live.Describe() + " "
                        + Moving.Describe() + (HighLogic.CurrentGame != null ? "; agency flag " + HighLogic.CurrentGame.flagURL : "");
                case "open":
                    if (!Designer.Open) { Designer.Toggle(); }
                    return "the designer is open";
                case "close":
                    if (Designer.Open) { Designer.Toggle(); }
                    return "the designer is closed";
                case "costs":
                    return Costs();
            }
        }

        // A line of what is going on, for the mod's status. It is worked out again at most once a second.
        private static string said = "";
        private static float sayAt = -1f;

        private static string Say()
        {
            // sayAt starts at -1, so the first call always works the line out. Later calls within
            // a second return the stored text.
            if (Time.unscaledTime < sayAt) { return said; }
            sayAt = Time.unscaledTime + 1f;
            int moving = Moving.Count;
            string text = moving == 1 ? "1 flag moving" : moving > 1 ? moving + " flags moving" : "";
            int changed = Live.Reloaded + Live.Added;
            // For example, two moving flags and three reloaded or added flags give "2 flags
            // moving; 3 flags changed since the game started".
            if (changed > 0) { text += (text.Length > 0 ? "; " : "") + changed + (changed == 1 ? " flag changed" : " flags changed") + " since the game started"; }
            if (!Watching) { text = text.Length > 0 ? text + "; not watching" : "not watching the flag folders"; }
            return said = text;
        }

        /// <summary>
        /// Drawn by Keystone on the mod's page below the settings: two buttons in one row, then
        /// Live.Describe's line, then Moving.Describe's line when it is not empty.
        /// </summary>
        private static void Panel()
        {
            GUILayout.Space(4);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(Designer.Open ? "Close the flag designer" : "Open the flag designer", GUILayout.Width(200)))
            {
                Designer.Toggle();
            }
            if (GUILayout.Button("Read every flag again", GUILayout.Width(170)))
            {
                Live.Again();
            }
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            GUILayout.Label(Live.Describe(), Keystone.Host.Small);
            string playing = Moving.Describe();
            if (playing.Length > 0) { GUILayout.Label(playing, Keystone.Host.Small); }
        }
    }

    /// <summary>Which kind of picture a tile is made of.</summary>
    internal enum Kind { Shape, Text, Picture }

    /// <summary>Which shape of a shape tile.</summary>
    internal enum Form
    {
        Rectangle, Ellipse, Star, Triangle, Diamond, Ring, Cross, Saltire, Crescent, Polygon, Chevron
    }

    /// <summary>How a tile is coloured: plain, fading across, or striped.</summary>
    internal enum Colouring { Plain, Fade, Stripes }
}
