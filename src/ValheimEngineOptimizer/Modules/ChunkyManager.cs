/*
 * Zone pregeneration around the player (J33), paced by GenDelay and paused below MinFPS.
 * Declared with the members its callers use; the pregeneration is not written yet.
 */
using UnityEngine;

namespace ValheimEngineOptimizer.Modules
{
    public class ChunkyManager : MonoBehaviour
    {
        public static bool Enabled = true;
        public static float GenDelay = 0.4f;
        public static int MinFPS = 35;
        public static ChunkyManager Instance { get; private set; }

        private void Awake() { Instance = this; }
        private void OnDestroy() { if (Instance == this) Instance = null; }

        /// <summary>
        /// Stops the pregeneration in progress; none is started yet.
        /// </summary>
        public void StopPregeneration() { }
    }

    /// <summary>
    /// Guard key of zone pregeneration. It has no Harmony target yet, so it carries no patch
    /// attribute.
    /// </summary>
    public static class ChunkyPatches { }
}
