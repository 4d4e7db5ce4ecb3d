/*
 * Stands in for the Unity engine's objects: Object, GameObject, Component, Behaviour,
 * MonoBehaviour and Transform. A destroyed object compares equal to null, as in Unity. Every live
 * GameObject is kept in one list, so FindObjectsOfType can look through their components and a
 * scene change can destroy those not kept by DontDestroyOnLoad.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>The base of everything the engine holds: a name, and whether it was destroyed.</summary>
    public class Object
    {
        public string name { get; set; } = "";
        internal bool destroyed;

        static bool Dead(Object o) { return (object)o == null || o.destroyed; }

        public static bool operator ==(Object a, Object b)
        {
            // A destroyed object and null are the same thing, as in Unity.
            if (Dead(a) || Dead(b)) return Dead(a) && Dead(b);
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return !Dead(o); }
        public override bool Equals(object other) { return other is Object o ? this == o : other == null && destroyed; }
        public override int GetHashCode() { return base.GetHashCode(); }
        public override string ToString() { return name; }

        /// <summary>Destroys at once: a game object with its components and children, or a component alone.</summary>
        public static void Destroy(Object o)
        {
            if (Dead(o)) return;
            if (o is GameObject go) { go.Kill(); return; }
            if (o is Component c) { c.gameObject.components.Remove(c); c.Kill(); return; }
            o.destroyed = true;
        }

        public static void DestroyImmediate(Object o) { Destroy(o); }

        /// <summary>Keeps an object's topmost game object through scene changes.</summary>
        public static void DontDestroyOnLoad(Object o)
        {
            GameObject go = o as GameObject ?? (o as Component)?.gameObject;
            if (go == null) return;
            while (go.transform.parent != null) go = go.transform.parent.gameObject;
            go.kept = true;
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            T[] all = FindObjectsOfType<T>();
            return all.Length > 0 ? all[0] : null;
        }

        /// <summary>The live components of type T on active game objects.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            List<T> found = new List<T>();
            foreach (GameObject go in GameObject.all.ToArray())
            {
                if (!go.activeInHierarchy) continue;
                if (go is T self) found.Add(self);
                foreach (Component c in go.components) if (c is T t && !c.destroyed) found.Add(t);
            }
            return found.ToArray();
        }
    }

    /// <summary>A thing in the scene: a name, a transform and its components.</summary>
    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool kept;
        bool active = true;

        public Transform transform { get; private set; }
        public int layer { get; set; }

        public GameObject() : this("New Game Object") { }

        /// <summary>Made with typeof(RectTransform) among its types, its transform is a RectTransform.</summary>
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            all.Add(this);
            bool rect = Array.IndexOf(components, typeof(RectTransform)) >= 0;
            transform = rect ? new RectTransform() : new Transform();
            transform.gameObject = this;
            this.components.Add(transform);
            foreach (Type t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public bool activeSelf { get { return active; } }

        public bool activeInHierarchy
        {
            get { return !destroyed && active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        public void SetActive(bool value) { active = value; }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        /// <summary>Makes the component and runs its Awake before returning it, as Unity does.</summary>
        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            Messages.Send(c, "Awake");
            return c;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (Component c in components) if (c is T t && !c.destroyed) return t;
            return null;
        }

        internal void Kill()
        {
            if (destroyed) return;
            foreach (Transform child in transform.children.ToArray()) child.gameObject.Kill();
            foreach (Component c in components.ToArray()) c.Kill();
            destroyed = true;
            all.Remove(this);
            if (transform.parent != null) transform.parent.children.Remove(transform);
        }

        /// <summary>A scene change: every top object not kept by DontDestroyOnLoad is destroyed.</summary>
        internal static void Unload()
        {
            foreach (GameObject go in all.ToArray())
                if (!go.destroyed && go.transform.parent == null && !go.kept) go.Kill();
        }
    }

    /// <summary>A part of a game object.</summary>
    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }

        public new string name { get { return gameObject.name; } set { gameObject.name = value; } }

        public T GetComponent<T>() where T : class { return gameObject.GetComponent<T>(); }

        /// <summary>The first T on this object or on the objects above it.</summary>
        public T GetComponentInParent<T>() where T : class
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return null;
        }

        internal void Kill()
        {
            if (destroyed) return;
            Messages.Send(this, "OnDestroy");
            destroyed = true;
        }
    }

    /// <summary>A component that can be turned off.</summary>
    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled { get { return !destroyed && enabled && gameObject.activeInHierarchy; } }
    }

    /// <summary>A behaviour of the game's or a mod's, whose messages the frame loop sends.</summary>
    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) { return Frames.Start(this, routine); }
    }

    /// <summary>A place in the scene, and the parent and children that make the hierarchy.</summary>
    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 position { get; set; }
        // The transform's axes in the world: a plain basis stands in for Unity's rotation.
        Vector3 right = new Vector3(1, 0, 0), up = new Vector3(0, 1, 0);
        public Vector3 forward { get; private set; } = new Vector3(0, 0, 1);

        public Vector3 TransformDirection(Vector3 d) { return right * d.x + up * d.y + forward * d.z; }

        public void LookAt(Vector3 target, Vector3 worldUp)
        {
            Vector3 ahead = target - position;
            if (ahead.sqrMagnitude < 1e-12f) return;
            forward = ahead.normalized;
            Vector3 side = Vector3.Cross(worldUp, forward);
            right = side.sqrMagnitude > 1e-12f ? side.normalized : right;
            up = Vector3.Cross(forward, right);
        }

        public void SetParent(Transform next) { SetParent(next, true); }

        public void SetParent(Transform next, bool worldPositionStays)
        {
            if (parent != null) parent.children.Remove(this);
            parent = next;
            if (next != null) next.children.Add(this);
        }

        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t.parent) if (t == other) return true;
            return false;
        }
    }

    /// <summary>What StartCoroutine returns.</summary>
    public sealed class Coroutine { internal IEnumerator routine; internal MonoBehaviour owner; internal bool atEnd; }

    /// <summary>A coroutine waiting on this goes on after the frame's LateUpdate.</summary>
    public sealed class WaitForEndOfFrame { }
}
