/*
 * Stands in for Unity's UI: canvases, rect transforms, images and the event system's raycast.
 * Nothing is drawn. A rect transform's place is worked out from its parent's in screen pixels,
 * an overlay canvas covering the screen, so that RaycastAll finds the images whose rect holds a
 * point, the topmost canvas first.
 */
using System.Collections.Generic;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public Camera worldCamera { get; set; }

        /// <summary>The topmost canvas above this one, or this one.</summary>
        public Canvas rootCanvas
        {
            get
            {
                Canvas top = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    Canvas c = t.gameObject.GetComponent<Canvas>();
                    if (c != null) top = c;
                }
                return top;
            }
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);

        /// <summary>The rect in screen pixels from the bottom left.</summary>
        internal Rect Placed
        {
            get
            {
                // A canvas at the top covers the screen, and so does a parent that is no rect.
                Rect p = new Rect(0, 0, Screen.width, Screen.height);
                RectTransform up = parent as RectTransform;
                if (parent == null || up == null && GetComponent<Canvas>() != null) return p;
                if (up != null) p = up.Placed;
                // Anchors at one point give a rect of sizeDelta; spread anchors add sizeDelta to
                // the part of the parent between them.
                float x0 = p.x + anchorMin.x * p.width, x1 = p.x + anchorMax.x * p.width;
                float y0 = p.y + anchorMin.y * p.height, y1 = p.y + anchorMax.y * p.height;
                float w = x1 - x0 + sizeDelta.x, h = y1 - y0 + sizeDelta.y;
                float cx = x0 + (x1 - x0) * pivot.x + anchoredPosition.x, cy = y0 + (y1 - y0) * pivot.y + anchoredPosition.y;
                return new Rect(cx - pivot.x * w, cy - pivot.y * h, w, h);
            }
        }

        /// <summary>Bottom left, top left, top right, bottom right, as Unity gives them.</summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = Placed;
            corners[0] = new Vector3(r.xMin, r.yMin, 0);
            corners[1] = new Vector3(r.xMin, r.yMax, 0);
            corners[2] = new Vector3(r.xMax, r.yMax, 0);
            corners[3] = new Vector3(r.xMax, r.yMin, 0);
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>World places are screen pixels already here, with a camera or without.</summary>
        public static Vector2 WorldToScreenPoint(Camera camera, Vector3 world) { return new Vector2(world.x, world.y); }
    }
}

namespace UnityEngine.UI
{
    public class GraphicRaycaster : Behaviour { }

    public class Image : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
    }

    public class Selectable : Behaviour { }

    public class ScrollRect : Behaviour { }
}

namespace UnityEngine.EventSystems
{
    public class PointerEventData
    {
        public PointerEventData(EventSystem system) { }
        public Vector2 position { get; set; }
    }

    public struct RaycastResult
    {
        public GameObject gameObject;
    }

    public class EventSystem : Behaviour
    {
        /// <summary>Null until one is made.</summary>
        public static EventSystem current { get; set; }

        void Awake() { current = this; }

        /// <summary>The images that take raycasts under the point, on canvases with a raycaster, the highest sorting order first.</summary>
        public void RaycastAll(PointerEventData data, List<RaycastResult> results)
        {
            List<KeyValuePair<int, GameObject>> hits = new List<KeyValuePair<int, GameObject>>();
            foreach (Image image in Object.FindObjectsOfType<Image>())
            {
                if (!image.isActiveAndEnabled || !image.raycastTarget || !(image.transform is RectTransform rect)) continue;
                Canvas canvas = image.GetComponentInParent<Canvas>();
                if (canvas == null || canvas.rootCanvas.GetComponent<GraphicRaycaster>() == null) continue;
                if (rect.Placed.Contains(data.position)) hits.Add(new KeyValuePair<int, GameObject>(canvas.rootCanvas.sortingOrder, image.gameObject));
            }
            hits.Sort((a, b) => b.Key.CompareTo(a.Key));
            foreach (var hit in hits) results.Add(new RaycastResult { gameObject = hit.Value });
        }

        public bool IsPointerOverGameObject()
        {
            List<RaycastResult> results = new List<RaycastResult>();
            RaycastAll(new PointerEventData(this) { position = Input.mousePosition }, results);
            return results.Count > 0;
        }
    }
}
