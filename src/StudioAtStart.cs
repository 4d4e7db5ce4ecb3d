/*
 * Runs once as the game starts: calls Studio.Setup, then destroys its own object.
 */
using KSP.UI.Screens;
using UnityEngine;

namespace FlagStudio
{
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public sealed class StudioAtStart : MonoBehaviour
    {
        private void Awake()
        {
            Studio.Setup();
            Destroy(gameObject);
        }
    }
}
