/*
 * Stands in for the game's UI and input locks: InputLockManager and ControlTypes, and the plain
 * FlagBrowser, PopupDialog and UIMasterController, which the stand-in never makes itself.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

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
}

public class PopupDialog : MonoBehaviour { }

namespace KSP.UI
{
    /// <summary>The game's UI root, with the camera its canvases are drawn by.</summary>
    public class UIMasterController : MonoBehaviour
    {
        public static UIMasterController Instance { get; private set; }
        public Camera uiCamera;

        void Awake() { Instance = this; }
    }
}
