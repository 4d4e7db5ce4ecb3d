/*
 * Stands in for the game's scenes and its running game: HighLogic (the scene loaded, the current
 * Game, the GUI skin), the host's call that loads a scene, GameEvents with the two flag events,
 * and GameSettings.UI_SCALE.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>The game's scenes, with the game's numbers.</summary>
public enum GameScenes { LOADING = 0, LOADINGBUFFER = 1, MAINMENU = 2, SPACECENTER = 5, EDITOR = 6, FLIGHT = 7 }

/// <summary>A saved game: only the agency's flag.</summary>
public class Game
{
    public string flagURL = "Squad/Flags/default";
}

public static class HighLogic
{
    /// <summary>LOADING until the host loads another scene.</summary>
    public static GameScenes LoadedScene { get; private set; }
    public static bool LoadedSceneIsEditor { get { return LoadedScene == GameScenes.EDITOR; } }
    public static bool LoadedSceneIsFlight { get { return LoadedScene == GameScenes.FLIGHT; } }
    /// <summary>Null until the space centre, the editor or flight is first loaded.</summary>
    public static Game CurrentGame { get; set; }
    public static GUISkin Skin { get; set; } = new GUISkin();

    /// <summary>
    /// The host's scene change: the objects not kept are destroyed, the scene's own objects are
    /// made (the game's interface in a game scene, the editor's in EDITOR, the active vessel in
    /// FLIGHT), then the EveryScene addons.
    /// </summary>
    public static void LoadScene(GameScenes scene)
    {
        Frames.Unload();
        LoadedScene = scene;
        bool inGame = scene == GameScenes.SPACECENTER || scene == GameScenes.EDITOR || scene == GameScenes.FLIGHT;
        if (inGame && CurrentGame == null) CurrentGame = new Game();
        if (inGame) KSP.UI.UIMasterController.Build();
        if (scene == GameScenes.EDITOR) EditorLogic.Build();
        if (scene == GameScenes.FLIGHT) FlightGlobals.Build();
        AddonLoader.Make(KSPAddon.Startup.EveryScene);
    }
}

/// <summary>An event with one argument: Fire calls every listener added and not removed.</summary>
public class EventData<T>
{
    public delegate void OnEvent(T data);
    readonly List<OnEvent> listeners = new List<OnEvent>();

    public void Add(OnEvent evt) { listeners.Add(evt); }
    public void Remove(OnEvent evt) { listeners.Remove(evt); }

    /// <summary>Calls a copy of the list, so a listener may remove itself.</summary>
    public void Fire(T data) { foreach (OnEvent e in listeners.ToArray()) e(data); }
}

public static class GameEvents
{
    /// <summary>The agency's flag was chosen: its url.</summary>
    public static readonly EventData<string> onFlagSelect = new EventData<string>();
    /// <summary>The craft's flag was chosen in the editor: its url.</summary>
    public static readonly EventData<string> onMissionFlagSelect = new EventData<string>();
}

public static class GameSettings
{
    public static float UI_SCALE = 1f;
}
