/*
 * Stands in for the game's craft editor (scene EDITOR): EditorLogic.fetch, the craft's flag
 * (EditorLogic.FlagURL, at first the agency's) and the editor's flag button, which shows the
 * texture it is given.
 */
using KSP.UI.Screens;
using UnityEngine;

public class EditorLogic : MonoBehaviour
{
    /// <summary>The editor of the scene; null (destroyed) outside the editor.</summary>
    public static EditorLogic fetch;
    /// <summary>The craft's flag.</summary>
    public static string FlagURL;
    public FlagBrowserButton flagBrowserButton;

    /// <summary>Made as the editor loads: a new craft, whose flag is the agency's.</summary>
    internal static void Build()
    {
        FlagURL = HighLogic.CurrentGame.flagURL;
        fetch = new GameObject("EditorLogic").AddComponent<EditorLogic>();
        GameObject button = new GameObject("ButtonFlag");
        button.transform.SetParent(fetch.transform);
        fetch.flagBrowserButton = button.AddComponent<FlagBrowserButton>();
        fetch.flagBrowserButton.SetFlag(GameDatabase.Instance?.GetTexture(FlagURL, false));
    }
}

namespace KSP.UI.Screens
{
    /// <summary>The editor's button that opens the list of flags, showing the craft's flag.</summary>
    public class FlagBrowserButton : MonoBehaviour
    {
        /// <summary>The texture it shows.</summary>
        public Texture flag { get; private set; }

        public void SetFlag(Texture texture) { flag = texture; }
    }
}
