/*
 * Stands in for the Unity engine's frame loop, its clock, its input and its screen. The host calls
 * Frames.Run once a frame: it advances Time, takes the pointer's next step, sends Update to every
 * active, enabled behaviour, then OnGUI once for each IMGUI pass (Layout, the queued input's event
 * if there is one, the pointer's if it moved or pressed, Repaint), then
 * LateUpdate, then resumes the coroutines waiting for the end of the frame. The messages are found
 * by reflection, private ones too, as Unity finds them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>Finds and sends a behaviour's messages (Awake, Update, OnGUI, ...) by name.</summary>
    internal static class Messages
    {
        static readonly Dictionary<KeyValuePair<Type, string>, MethodInfo> found = new Dictionary<KeyValuePair<Type, string>, MethodInfo>();

        internal static void Send(Component c, string message)
        {
            MethodInfo m = Find(c.GetType(), message);
            if (m == null) return;
            try { m.Invoke(c, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        internal static MethodInfo Find(Type type, string message)
        {
            var key = new KeyValuePair<Type, string>(type, message);
            MethodInfo m;
            if (found.TryGetValue(key, out m)) return m;
            // Private messages are declared on each class, so every class up the chain is asked.
            for (Type t = type; t != null && m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return found[key] = m;
        }
    }

    /// <summary>The host's frame loop, and the coroutines it resumes.</summary>
    public static class Frames
    {
        static readonly List<Coroutine> running = new List<Coroutine>();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine c = new Coroutine { routine = routine, owner = owner };
            // As in Unity, a coroutine runs at once up to its first yield.
            if (Step(c)) running.Add(c);
            return c;
        }

        // Moves a coroutine on to its next yield; false when it has finished or its owner is gone.
        static bool Step(Coroutine c)
        {
            if (c.owner == null || !c.routine.MoveNext()) return false;
            c.atEnd = c.routine.Current is WaitForEndOfFrame;
            return true;
        }

        static void Resume(bool atEnd)
        {
            foreach (Coroutine c in running.ToArray())
                if (c.atEnd == atEnd && !Step(c)) running.Remove(c);
        }

        static List<Behaviour> Live()
        {
            List<Behaviour> list = new List<Behaviour>();
            foreach (GameObject go in GameObject.all.ToArray())
                foreach (Component c in go.components.ToArray())
                    if (c is MonoBehaviour b) list.Add(b);
            return list;
        }

        static void SendAll(List<Behaviour> list, string message)
        {
            foreach (Behaviour b in list) if (b.isActiveAndEnabled) Messages.Send(b, message);
        }

        /// <summary>Runs one frame.</summary>
        public static void Run()
        {
            Time.Advance();
            Input.BeginFrame();
            SendAll(Live(), "Update");
            Resume(false);
            foreach (Event pass in Event.Passes())
            {
                Event.current = pass;
                SendAll(Live(), "OnGUI");
            }
            Event.current = null;
            SendAll(Live(), "LateUpdate");
            Resume(true);
            Input.EndFrame();
        }

        /// <summary>A scene change: every object not kept by DontDestroyOnLoad is destroyed.</summary>
        public static void Unload() { GameObject.Unload(); }
    }

    /// <summary>The engine's clock.</summary>
    public static class Time
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();
        static double lastReal;

        public static int frameCount { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float timeScale { get; set; } = 1f;
        /// <summary>When above 0, every frame is this many seconds long, whatever the real clock says.</summary>
        public static float captureDeltaTime { get; set; }
        public static float realtimeSinceStartup { get { return (float)clock.Elapsed.TotalSeconds; } }

        internal static void Advance()
        {
            double now = clock.Elapsed.TotalSeconds;
            float step = captureDeltaTime > 0 ? captureDeltaTime : (float)(now - lastReal);
            lastReal = now;
            frameCount++;
            unscaledDeltaTime = step;
            unscaledTime += step;
            deltaTime = step * timeScale;
            time += deltaTime;
        }
    }

    /// <summary>The keys and the pointer: the host presses a key for one frame, and drags the pointer over three.</summary>
    public static class Input
    {
        static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        // The pointer's steps to come, one a frame: where it goes, in pixels from the top left,
        // and what it does there.
        static readonly Queue<KeyValuePair<Vector2, EventType>> steps = new Queue<KeyValuePair<Vector2, EventType>>();
        /// <summary>In pixels from the bottom left, as Unity counts: a pointer 100 pixels from the top of a 1080-pixel screen is at y 980.</summary>
        public static Vector3 mousePosition { get; set; }
        /// <summary>What the pointer does this frame (MouseDown, MouseDrag or MouseUp), or null while it rests.</summary>
        internal static EventType? pointer;
        /// <summary>Where the pointer is this frame, in pixels from the top left.</summary>
        internal static Vector2 pointerAt;

        /// <summary>The host presses a key; it is down in the next frame only.</summary>
        public static void Press(KeyCode key) { down.Add(key); }

        /// <summary>
        /// The host drags the pointer, in pixels from the top left: it presses the left button at
        /// from in the next frame, moves to to with the button held in the frame after, and lets go
        /// there in the third. From a point to the same point, it is a click.
        /// </summary>
        public static void Drag(Vector2 from, Vector2 to)
        {
            steps.Enqueue(new KeyValuePair<Vector2, EventType>(from, EventType.MouseDown));
            steps.Enqueue(new KeyValuePair<Vector2, EventType>(to, EventType.MouseDrag));
            steps.Enqueue(new KeyValuePair<Vector2, EventType>(to, EventType.MouseUp));
        }

        public static bool GetKeyDown(KeyCode key) { return key != KeyCode.None && down.Contains(key); }
        /// <summary>True in the frame of the left button's press only.</summary>
        public static bool GetMouseButtonDown(int button) { return button == 0 && pointer == EventType.MouseDown; }

        // The pointer's next step, taken as the frame begins, before Update.
        internal static void BeginFrame()
        {
            pointer = null;
            if (steps.Count == 0) return;
            KeyValuePair<Vector2, EventType> step = steps.Dequeue();
            pointerAt = step.Key;
            pointer = step.Value;
            mousePosition = new Vector3(step.Key.x, Screen.height - step.Key.y, 0f);
        }

        internal static void EndFrame() { down.Clear(); }
    }

    /// <summary>The screen: 1920 by 1080 unless the host sets it.</summary>
    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    /// <summary>The engine's log, written to standard error.</summary>
    public static class Debug
    {
        public static void Log(object message) { Console.Error.WriteLine(message); }
        public static void LogException(Exception e) { Console.Error.WriteLine(e); }
    }

    /// <summary>The keys, with Unity's numbers.</summary>
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }
}
