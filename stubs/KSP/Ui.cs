/*
 * Stands in for the game's UI and input locks: InputLockManager and ControlTypes, the game's
 * interface as each game scene makes it (an event system, the UI root UIMasterController with its
 * camera, and the canvas the game's windows go on), and the game's flag browser, a FlagBrowser
 * whose PopupDialog window holds a button for each flag and which the host opens and closes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>What a lock keeps from the game, one bit each; the mod casts its own masks.</summary>
[Flags]
public enum ControlTypes : ulong { None = 0, All = ulong.MaxValue }

public static class InputLockManager
{
    /// <summary>Every lock, by name.</summary>
    public static Dictionary<string, ControlTypes> lockStack = new Dictionary<string, ControlTypes>();

    /// <summary>Sets or replaces the lock of that name.</summary>
    public static void SetControlLock(ControlTypes types, string lockID) { lockStack[lockID] = types; }

    public static void RemoveControlLock(string lockID) { lockStack.Remove(lockID); }

    /// <summary>True while any lock shares a bit with types.</summary>
    public static bool IsLocked(ControlTypes types)
    {
        foreach (ControlTypes held in lockStack.Values) if ((held & types) != 0) return true;
        return false;
    }
}

/// <summary>The game's list of flags; its window lies in dialog.</summary>
public class FlagBrowser : MonoBehaviour
{
    public PopupDialog dialog;

    /// <summary>
    /// The host opens the list, when it is not open and the scene has the game's interface: a
    /// window of 600 by 400 pixels in the middle of the game's canvas, so 340 pixels stay under it
    /// on a 1080-pixel screen, with a 110 by 70 button for each flag in the game's flag folders,
    /// five a row from its top left. It holds the lock "FlagBrowser" while it is open.
    /// </summary>
    public static void Open()
    {
        KSP.UI.UIMasterController ui = KSP.UI.UIMasterController.Instance;
        if (ui == null || FindObjectOfType<FlagBrowser>() != null) return;
        GameObject window = new GameObject("FlagBrowser", typeof(RectTransform));
        window.transform.SetParent(ui.windows.transform, false);
        ((RectTransform)window.transform).sizeDelta = new Vector2(600, 400);
        FlagBrowser browser = window.AddComponent<FlagBrowser>();
        browser.dialog = window.AddComponent<PopupDialog>();
        int n = 0;
        foreach (GameDatabase.TextureInfo info in GameDatabase.Instance.databaseTexture)
        {
            // The folder is the last one in the url: "Squad/Flags/default" is in Flags.
            string[] path = info.name.Split('/');
            if (path.Length < 2 || Array.IndexOf(new[] { "Flags", "FlagsAgency", "FlagsOrganization" }, path[path.Length - 2]) < 0) continue;
            GameObject button = new GameObject(info.name, typeof(RectTransform), typeof(Selectable), typeof(Image));
            button.transform.SetParent(window.transform, false);
            RectTransform place = (RectTransform)button.transform;
            place.anchorMin = place.anchorMax = place.pivot = new Vector2(0, 1);
            place.sizeDelta = new Vector2(110, 70);
            place.anchoredPosition = new Vector2(10 + n % 5 * 118, -10 - n / 5 * 78);
            n++;
        }
        InputLockManager.SetControlLock(ControlTypes.All, "FlagBrowser");
    }

    /// <summary>The host closes the list, if it is open.</summary>
    public static void Close() { Destroy(FindObjectOfType<FlagBrowser>()?.gameObject); }

    // Closed, or gone with its scene, it lets the lock go.
    void OnDestroy() { InputLockManager.RemoveControlLock("FlagBrowser"); }
}

public class PopupDialog : MonoBehaviour { }

namespace KSP.UI
{
    /// <summary>The game's UI root, with the camera its canvases are drawn by.</summary>
    public class UIMasterController : MonoBehaviour
    {
        public static UIMasterController Instance { get; private set; }
        public Camera uiCamera;
        /// <summary>The canvas the game's windows go on, drawn by uiCamera.</summary>
        internal Canvas windows;

        void Awake() { Instance = this; }

        /// <summary>Made as a game scene loads, and gone with it: the event system, the UI root with its camera, and the game's canvas.</summary>
        internal static void Build()
        {
            new GameObject("EventSystem").AddComponent<EventSystem>();
            UIMasterController ui = new GameObject("UIMaster").AddComponent<UIMasterController>();
            GameObject camera = new GameObject("UICamera");
            camera.transform.SetParent(ui.transform);
            ui.uiCamera = camera.AddComponent<Camera>();
            GameObject canvas = new GameObject("MainCanvas", typeof(RectTransform));
            canvas.transform.SetParent(ui.transform);
            ui.windows = canvas.AddComponent<Canvas>();
            ui.windows.renderMode = RenderMode.ScreenSpaceCamera;
            ui.windows.worldCamera = ui.uiCamera;
            canvas.AddComponent<GraphicRaycaster>();
        }
    }
}
