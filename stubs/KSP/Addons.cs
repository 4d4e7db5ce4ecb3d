/*
 * Stands in for the game's addon loader: the KSPAddon mark, and the loader that makes the marked
 * behaviours of the mod's assembly (named by the host) at start and at each scene load. Also the
 * game's folder, KSPUtil.ApplicationRootPath, which the host sets.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

/// <summary>Marks a behaviour the game makes by itself, and when.</summary>
[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute
{
    public enum Startup { Instantly = -2, EveryScene = -1 }

    public readonly Startup startup;
    /// <summary>True: made only the first time its moment comes.</summary>
    public readonly bool once;

    public KSPAddon(Startup startup, bool once) { this.startup = startup; this.once = once; }
}

/// <summary>Makes the addons of the mod's assembly, each on a new GameObject named after its class.</summary>
public static class AddonLoader
{
    static Assembly mod;
    static readonly HashSet<Type> made = new HashSet<Type>();

    /// <summary>The host's call as the game starts: every Startup.Instantly addon of the assembly is made.</summary>
    public static void Start(Assembly assembly)
    {
        mod = assembly;
        Make(KSPAddon.Startup.Instantly);
    }

    /// <summary>Makes the addons marked for this moment, leaving out those marked once and already made.</summary>
    internal static void Make(KSPAddon.Startup when)
    {
        if (mod == null) return;
        foreach (Type t in mod.GetTypes())
        {
            KSPAddon mark = (KSPAddon)Attribute.GetCustomAttribute(t, typeof(KSPAddon), false);
            if (mark == null || mark.startup != when || t.IsAbstract || !typeof(MonoBehaviour).IsAssignableFrom(t)) continue;
            if (!made.Add(t) && mark.once) continue;
            new GameObject(t.Name).AddComponent(t);
        }
    }
}

public static class KSPUtil
{
    /// <summary>The game's folder, the one holding GameData.</summary>
    public static string ApplicationRootPath { get; set; } = "";
}
