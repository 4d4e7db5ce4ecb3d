/*
 * Covers the add-on's window with invisible click-catching pads each frame and reports how well
 * they work. The window's drawing code calls Begin, then Cover once for each screen rectangle the
 * window takes, then End. Cover reuses a pooled pad for each rectangle, and End hides the pads not
 * used this frame. The pads live on one overlay canvas made on first use. A behaviour on that
 * canvas hides every pad once a frame goes by without End, so a closed window leaves nothing
 * behind. Said and Check build a text report by raycasting at the game's own controls under the
 * pads.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace FlagStudio
{
    // Keeps clicks on the window from reaching the game's own interface: while the window is
    // drawn, transparent pads that take raycasts are put over it on a canvas above the others.
    internal static class Blocker
    {
        /// <summary>
        /// Made by Make on the first Cover and kept across scene loads; Check treats everything
        /// under it as the window's own.
        /// </summary>
        private static GameObject canvas;
        /// <summary>
        /// Pool of pads, reused from frame to frame and never destroyed; only the first used of
        /// them are placed in the current frame.
        /// </summary>
        private static readonly List<GameObject> pads = new List<GameObject>();
        /// <summary>
        /// putAt is the frame of the last End; starting it at -10 lets the Keeper hide pads at once
        /// if End has never run.
        /// </summary>
        private static int putAt = -10, used;

        // Called at the start of drawing the window in a frame
        internal static void Begin() { used = 0; }

        // Pixels from the top left
        internal static void Cover(Rect r)
        {
            // Rectangles under a pixel in either direction take no pad.
            if (r.width < 1f || r.height < 1f) return;
            if (canvas == null) Make();
            // The pool grows only when every pad is already placed this frame.
            if (used == pads.Count) pads.Add(Pad());
            GameObject go = pads[used++];
            RectTransform tr = (RectTransform)go.transform;
            // Flips top-left pixels to bottom-left ones: on a 1080-pixel-high screen, a rect at y
            // 100 with height 200 has yMax 300, so its bottom edge sits at 780.
            tr.anchoredPosition = new Vector2(r.x, Screen.height - r.yMax);
            tr.sizeDelta = new Vector2(r.width, r.height);
            if (!go.activeSelf) go.SetActive(true);
        }

        // Called at the end of drawing the window in a frame
        internal static void End()
        {
            putAt = Time.frameCount;
            // Pads left over from a frame that needed more rectangles than this one are turned
            // off.
            Hide(used);
        }

        // Hides all the pads
        internal static void Clear()
        {
            // Resetting the count first makes End hide every pad, while still marking this frame
            // as drawn.
            used = 0;
            End();
        }

        private static void Hide(int from)
        {
            for (int i = from; i < pads.Count; i++)
                if (pads[i] != null && pads[i].activeSelf) pads[i].SetActive(false);
        }

        // What the pads cover, in pixels from the bottom left, whether the pointer is over the
        // interface, and whether the pads keep clicks from the game's controls under them
        internal static string Said()
        {
            StringBuilder sb = new StringBuilder();
            int kept = 0;
            foreach (GameObject go in pads)
            {
                if (go == null || !go.activeSelf) continue;
                kept++;
                RectTransform tr = (RectTransform)go.transform;
                sb.Append(" [").Append(tr.anchoredPosition.x.ToString("F0")).Append(", ")
                  .Append(tr.anchoredPosition.y.ToString("F0")).Append(", ")
                  .Append(tr.sizeDelta.x.ToString("F0")).Append(" x ")
                  .Append(tr.sizeDelta.y.ToString("F0")).Append(']');
            }
            bool over = EventSystem.current != null && EventSystem.current.IsPointerOverGameObject();
            return kept + " kept from the game's interface (pixels from the bottom left):" + sb +
                   "; the pointer over the interface: " + over + "; " + Check();
        }

        // Whether the pads of the window keep clicks from the game's own interface: each of the
        // game's buttons and scrollers whose middle is under a pad, and whether the event system
        // finds a pad first there
        private static string Check()
        {
            EventSystem es = EventSystem.current;
            if (es == null) return "no event system";
            if (canvas == null) return "nothing kept yet";
            int under = 0, kept = 0;
            StringBuilder other = new StringBuilder();
            List<RaycastResult> results = new List<RaycastResult>();
            Vector3[] corners = new Vector3[4];
            List<Behaviour> targets = new List<Behaviour>();
            targets.AddRange(UnityEngine.Object.FindObjectsOfType<Selectable>());
            targets.AddRange(UnityEngine.Object.FindObjectsOfType<ScrollRect>());
            foreach (Behaviour b in targets)
            {
                RectTransform r = b.transform as RectTransform;
                if (r == null || !b.isActiveAndEnabled) continue;
                if (b.transform.IsChildOf(canvas.transform)) continue; // the window's own pads
                Canvas c = b.GetComponentInParent<Canvas>();
                if (c == null) continue;
                c = c.rootCanvas;
                // An overlay canvas needs a null camera for WorldToScreenPoint.
                Camera cam = c.renderMode == RenderMode.ScreenSpaceOverlay ? null : c.worldCamera;
                r.GetWorldCorners(corners);
                // Corners 0 and 2 are opposite corners, so their mean is the control's middle in
                // bottom-left screen pixels, the same space the pads use.
                Vector2 mid = (RectTransformUtility.WorldToScreenPoint(cam, corners[0]) +
                               RectTransformUtility.WorldToScreenPoint(cam, corners[2])) * 0.5f;
                if (!Covered(mid)) continue;
                under++;
                results.Clear();
                PointerEventData ped = new PointerEventData(es) { position = mid };
                es.RaycastAll(ped, results);
                GameObject first = results.Count > 0 ? results[0].gameObject : null;
                // Counted as kept only when the frontmost raycast hit is one of the pads.
                if (first != null && first.transform.IsChildOf(canvas.transform)) kept++;
                else other.Append(' ').Append(b.name).Append(first != null
                    ? " (" + first.name + " first)"
                    : " (nothing found)");
            }
            return under + " of the game's controls under them, " + kept + " of those kept from clicks" +
                   (other.Length > 0 ? "; not kept:" + other : "");
        }

        private static bool Covered(Vector2 p)
        {
            foreach (GameObject go in pads)
            {
                if (go == null || !go.activeSelf) continue;
                RectTransform tr = (RectTransform)go.transform;
                Vector2 og = tr.anchoredPosition, size = tr.sizeDelta;
                // Edges count as inside; anchoredPosition is the pad's bottom left corner because
                // Pad sets anchors and pivot to zero.
                if (p.x >= og.x && p.x <= og.x + size.x && p.y >= og.y && p.y <= og.y + size.y) return true;
            }
            return false;
        }

        private static void Make()
        {
            canvas = new GameObject("FlagStudio clicks kept");
            UnityEngine.Object.DontDestroyOnLoad(canvas);
            Canvas c = canvas.AddComponent<Canvas>();
            c.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order puts this overlay above game canvases with lower orders.
            c.sortingOrder = 32000;
            // Without a GraphicRaycaster the event system would never hit the pads' Images.
            canvas.AddComponent<GraphicRaycaster>();
            canvas.AddComponent<Keeper>();
        }

        // Transparent but raycastable, so a click on it reaches no control of the game's
        private static GameObject Pad()
        {
            GameObject go = new GameObject("window", typeof(RectTransform));
            go.transform.SetParent(canvas.transform, false);
            RectTransform tr = (RectTransform)go.transform;
            tr.anchorMin = tr.anchorMax = tr.pivot = Vector2.zero;
            Image img = go.AddComponent<Image>();
            // Alpha zero shows nothing, while raycastTarget still lets the pad catch the pointer.
            img.color = new Color(0f, 0f, 0f, 0f);
            img.raycastTarget = true;
            go.SetActive(false);
            return go;
        }

        // Hides the pads once a frame passes without the window being drawn
        private sealed class Keeper : MonoBehaviour
        {
            private void LateUpdate()
            {
                // With End at frame 100, pads stay through frame 101; at frame 102 the difference
                // is 2, so all are hidden and the count is reset.
                if (Time.frameCount - putAt > 1) { used = 0; Hide(0); }
            }
        }
    }
}
