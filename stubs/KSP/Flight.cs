/*
 * Stands in for the game's flight scene: the active vessel, of one part carrying a flag decal
 * whose renderer shows the part's flag, and the home world (a body 600 km below the vessel, kept
 * through scene changes, as the game keeps its planets).
 */
using System.Collections.Generic;
using UnityEngine;

public static class FlightGlobals
{
    static CelestialBody home;

    /// <summary>The vessel of the scene; null (destroyed) outside flight.</summary>
    public static Vessel ActiveVessel { get; private set; }

    /// <summary>The world below: the home world in the space centre and in flight, else null.</summary>
    public static CelestialBody currentMainBody
    {
        get { return HighLogic.LoadedScene == GameScenes.SPACECENTER || HighLogic.LoadedSceneIsFlight ? GetHomeBody() : null; }
    }

    public static CelestialBody GetHomeBody()
    {
        if (home != null) return home;
        home = new GameObject("Kerbin").AddComponent<CelestialBody>();
        home.transform.position = new Vector3(0, -600000, 0);
        Object.DontDestroyOnLoad(home);
        return home;
    }

    /// <summary>Made as flight loads: a vessel of one part flying the agency's flag.</summary>
    internal static void Build()
    {
        Vessel v = new GameObject("Untitled Space Craft").AddComponent<Vessel>();
        GameObject go = new GameObject("flag");
        go.transform.SetParent(v.transform);
        Part p = go.AddComponent<Part>();
        p.flagURL = HighLogic.CurrentGame.flagURL;
        v.parts.Add(p);
        go.AddComponent<FlagDecal>().UpdateFlagTexture();
        ActiveVessel = v;
    }
}

public class CelestialBody : MonoBehaviour
{
    /// <summary>The body's centre in the world.</summary>
    public Vector3 position { get { return transform.position; } }
}

public class Vessel : MonoBehaviour
{
    public List<Part> parts = new List<Part>();
}

public class Part : MonoBehaviour
{
    public string flagURL;

    /// <summary>The part's modules (the behaviours on its object) of type T.</summary>
    public List<T> FindModulesImplementing<T>() where T : class
    {
        List<T> found = new List<T>();
        foreach (Component c in gameObject.components) if (c is PartModule && c is T t && !c.destroyed) found.Add(t);
        return found;
    }
}

/// <summary>A behaviour on a part's object.</summary>
public class PartModule : MonoBehaviour
{
    public Part part { get { return GetComponent<Part>(); } }
}

/// <summary>The flag painted on a part: a flat quad, 0.8 by 0.5, facing forward.</summary>
public class FlagDecal : PartModule
{
    MeshRenderer quad;

    void Awake()
    {
        GameObject go = new GameObject("flagTransform");
        go.transform.SetParent(transform);
        go.transform.position = transform.position;
        quad = go.AddComponent<MeshRenderer>();
        quad.sharedMaterials = new[] { new Material() };
        quad.bounds = new Bounds(go.transform.position, new Vector3(0.8f, 0.5f, 0.01f));
    }

    /// <summary>Shows the database's texture for the part's flagURL (none when it has no such texture).</summary>
    public void UpdateFlagTexture()
    {
        quad.sharedMaterials[0].mainTexture = GameDatabase.Instance?.GetTexture(part.flagURL, false);
    }
}
