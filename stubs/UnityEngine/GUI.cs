/*
 * Stands in for Unity's immediate-mode GUI (IMGUI): GUI, GUILayout, GUIUtility, GUILayoutUtility,
 * styles, skins and Event. Nothing is drawn and nothing is laid out: every control returns what it
 * was given, except for the one input the host queues with GUI.Queue. That input is sent in the
 * frame's OnGUI passes (Layout, then the input's event, then Repaint), and during its event the
 * first enabled control showing its text takes it, once. A frame in which the host's pointer
 * (Input.Drag) presses, drags or lets go has a pass of that event too, at the pointer's place; a
 * window's DragWindow moves it.
 */
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseDrag = 3, KeyDown = 4, Repaint = 7, Layout = 8, Used = 12 }
    public enum FocusType { Keyboard = 1, Passive = 2 }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    /// <summary>What OnGUI is called for: a layout, a paint or an input.</summary>
    public sealed class Event
    {
        public static Event current { get; set; }
        public EventType type { get; set; }
        public int button { get; set; }
        public Vector2 mousePosition { get; set; }

        public void Use() { type = EventType.Used; }
        public EventType GetTypeForControl(int controlID) { return type; }

        /// <summary>
        /// The frame's passes; lazily, so the Layout pass can tell whether the queued text names a
        /// field, which is typed into (KeyDown), or anything else, which is pressed (MouseDown).
        /// </summary>
        internal static IEnumerable<Event> Passes()
        {
            string asked = GUI.asked;
            GUI.asked = null;
            GUI.typing = GUI.Unused = false;
            yield return Pass(EventType.Layout, asked);
            if (asked != null)
            {
                Event input = Pass(GUI.typing ? EventType.KeyDown : EventType.MouseDown, asked);
                GUI.input = input;
                yield return input;
                GUI.Unused = GUI.input != null;
                GUI.input = null;
            }
            if (Input.pointer != null)
            {
                // At the pointer, in pixels from the top left; a window's function gets it in its
                // own points.
                Event moved = Pass(Input.pointer.Value, null);
                moved.mousePosition = Input.pointerAt;
                yield return moved;
            }
            yield return Pass(EventType.Repaint, null);
        }

        static Event Pass(EventType type, string asked)
        {
            GUI.Begin(asked);
            // Outside every rect, so the press lands on no area: only on the control of its text.
            return new Event { type = type, mousePosition = new Vector2(-10000f, -10000f) };
        }
    }

    public sealed class RectOffset
    {
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public class GUIStyle
    {
        public static GUIStyle none { get; } = new GUIStyle();
        public bool richText { get; set; }
        public RectOffset margin { get; set; } = new RectOffset();
    }

    /// <summary>The styles the controls are drawn with; a button has Unity's margin of 4.</summary>
    public sealed class GUISkin : Object
    {
        public GUIStyle button { get; set; } = new GUIStyle { margin = new RectOffset(4, 4, 4, 4) };
        public GUIStyle verticalScrollbar { get; set; } = new GUIStyle();
    }

    /// <summary>A width or height asked of the layout, which lays nothing out.</summary>
    public sealed class GUILayoutOption { internal GUILayoutOption() { } }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        static GUISkin used = new GUISkin();
        /// <summary>Never null: set to null, it is a default skin again, as in Unity.</summary>
        public static GUISkin skin { get { return used; } set { used = value ?? new GUISkin(); } }
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static Color color { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;

        internal static string asked, given;       // the queued input: a text, and a value or null
        internal static bool typing;               // the Layout pass met a field of that name
        internal static Event input;               // the input's event until a control takes it
        static string asking, value, before, next;
        internal static string focus;

        /// <summary>
        /// The host queues the next frame's input: a press of the control showing text, or with a
        /// value, a slide of the slider after the Label text, or typing into the field named text.
        /// </summary>
        public static void Queue(string text, string value = null) { asked = text; given = value; }

        /// <summary>True when the input queued for the last frame reached no control.</summary>
        public static bool Unused { get; internal set; }

        // Each pass starts afresh: no label before, no name pending, control ids from the start.
        internal static void Begin(string text)
        {
            asking = text;
            value = given;
            before = next = null;
            GUIUtility.ids = 0;
        }

        /// <summary>
        /// Whether the input lands on a control of this text: a press (no value) lands on buttons,
        /// toggles and tabs, a value on sliders and fields, so "Across" can be both.
        /// </summary>
        internal static bool Takes(string text, bool valued)
        {
            before = next = null;
            if (input == null || Event.current != input || input.type == EventType.Used || !enabled) return false;
            if (text != asking || (value != null) != valued) return false;
            input = null;
            return true;
        }

        internal static void Labelled(string text) { before = text; }

        internal static float Slider(float at, float least, float most)
        {
            float v;
            if (!Takes(before, true) || !float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return at;
            return Mathf.Clamp(v, Mathf.Min(least, most), Mathf.Max(least, most));
        }

        internal static string Field(string text, int maxLength)
        {
            string name = next;
            if (name != null && name == asking && value != null && Event.current != null && Event.current.type == EventType.Layout) typing = true;
            if (!Takes(name, true)) return text;
            FocusControl(name);
            return maxLength >= 0 && value.Length > maxLength ? value.Substring(0, maxLength) : value;
        }

        public static void SetNextControlName(string name) { next = name; }
        public static string GetNameOfFocusedControl() { return focus ?? ""; }

        public static void FocusControl(string name)
        {
            focus = string.IsNullOrEmpty(name) ? null : name;
            GUIUtility.keyboardControl = focus == null ? 0 : 1;
        }

        internal static int drawing;        // the id of the window being drawn
        internal static Rect placed;        // its rect, as DragWindow moves it
        static int dragged;                 // the window a press on its strip holds, 0 for none
        static Vector2 held;                // the point of it held, in its points

        /// <summary>
        /// A left press in position (in the window's points) holds the window being drawn; the
        /// drag that follows moves it so that the point held stays under the pointer, and the
        /// release lets it go. GUILayout.Window returns the rect moved.
        /// </summary>
        public static void DragWindow(Rect position)
        {
            Event e = Event.current;
            if (e.type == EventType.MouseDown && e.button == 0 && position.Contains(e.mousePosition))
            {
                dragged = drawing;
                held = e.mousePosition;
                e.Use();
            }
            else if (e.type == EventType.MouseDrag && dragged == drawing)
            {
                // Held 10 points from the window's left and dragged to 110, the window moves 100.
                placed.x += e.mousePosition.x - held.x;
                placed.y += e.mousePosition.y - held.y;
                e.Use();
            }
            else if (e.type == EventType.MouseUp && dragged == drawing)
            {
                dragged = 0;
                e.Use();
            }
        }
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }
    }

    public static class GUIUtility
    {
        internal static int ids;
        static int keyboard;

        /// <summary>In the order asked within a pass, so a control has the same id in every pass.</summary>
        public static int GetControlID(int hint, FocusType focus, Rect position) { return ++ids; }
        public static int hotControl { get; set; }

        /// <summary>Not 0 while a field has the keys; set to 0, no field has them.</summary>
        public static int keyboardControl
        {
            get { return keyboard; }
            set { keyboard = value; if (value == 0) GUI.focus = null; }
        }
    }

    public static class GUILayoutUtility
    {
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) { return new Rect(0, 0, width, height); }
    }

    public static class GUILayout
    {
        static readonly GUILayoutOption option = new GUILayoutOption();
        public static GUILayoutOption Width(float width) { return option; }
        public static GUILayoutOption Height(float height) { return option; }
        public static GUILayoutOption ExpandWidth(bool expand) { return option; }

        /// <summary>
        /// Runs the window's function with the pointer in the window's points: through the
        /// matrix's scale, less the window's place, so at scale 1.5 the screen's pixel 900 is
        /// point 600, and 100 in a window at 500. Gives the rect as DragWindow left it.
        /// </summary>
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options)
        {
            Event e = Event.current;
            Vector2 screen = e.mousePosition;
            e.mousePosition = new Vector2(screen.x / GUI.matrix.m00 - screenRect.x, screen.y / GUI.matrix.m11 - screenRect.y);
            GUI.drawing = id;
            GUI.placed = screenRect;
            func(id);
            e.mousePosition = screen;
            return GUI.placed;
        }

        public static void BeginArea(Rect screenRect) { }
        public static void EndArea() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) { return scrollPosition; }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar, params GUILayoutOption[] options) { return scrollPosition; }
        public static void EndScrollView() { }

        public static void Label(string text, params GUILayoutOption[] options) { GUI.Labelled(text); }
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { GUI.Labelled(text); }

        public static bool Button(string text, params GUILayoutOption[] options) { return GUI.Takes(text, false); }
        /// <summary>A picture's button is pressed by the texture's name.</summary>
        public static bool Button(Texture image, params GUILayoutOption[] options) { return GUI.Takes(image != null ? image.name : null, false); }

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) { return GUI.Takes(text, false) ? !value : value; }
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) { return GUI.Takes(text, false) ? !value : value; }

        public static int Toolbar(int selected, string[] texts, params GUILayoutOption[] options) { return Entry(selected, texts); }
        public static int SelectionGrid(int selected, string[] texts, int xCount, params GUILayoutOption[] options) { return Entry(selected, texts); }

        // The index of the entry pressed, or the one that was selected.
        static int Entry(int selected, string[] texts)
        {
            for (int i = 0; i < texts.Length; i++) if (GUI.Takes(texts[i], false)) return i;
            return selected;
        }

        /// <summary>Takes the value when the Label drawn just before it shows the queued text.</summary>
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options) { return GUI.Slider(value, leftValue, rightValue); }

        public static string TextField(string text, params GUILayoutOption[] options) { return GUI.Field(text, -1); }
        /// <summary>A typed value longer than maxLength is cut: "Kerbin" at 3 gives "Ker".</summary>
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options) { return GUI.Field(text, maxLength); }
    }
}
