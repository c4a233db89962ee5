/*
 * Static batching of settled base geometry (J18) and the base anchors of the batch hotkey (J6).
 * Declared with the members its callers use; the batching work itself is not written yet.
 */
using UnityEngine;

namespace ValheimEngineOptimizer.Modules
{
    public class StaticBatchingManager : MonoBehaviour
    {
        public static bool Enabled = true;
        public static bool AutoRun = false;
        public static float SettleCooldown = 2f;
        public static int MaxPerFrame = 1;
        /// <summary>
        /// The "Saved Base Anchors" text as stored in the config file.
        /// </summary>
        public static string SavedBatchPoints = "";
        public static StaticBatchingManager Instance { get; private set; }

        private void Awake() { Instance = this; }
        private void OnDestroy() { if (Instance == this) Instance = null; }

        /// <summary>
        /// Undoes the batches built so far; none are built yet, so there is nothing to undo.
        /// </summary>
        public void ClearAll() { }

        /// <summary>
        /// Adds or removes the anchor at the local player's position (J6, not written yet).
        /// </summary>
        public void ToggleAnchorAtPlayerPosition() { }
    }

    /// <summary>
    /// Guard key of static batching: ModConflictGuard isolates it on WearNTear/Piece.UpdateSupport
    /// conflicts. It has no Harmony target yet, so it carries no patch attribute.
    /// </summary>
    public static class StaticBatchingPatches { }
}
