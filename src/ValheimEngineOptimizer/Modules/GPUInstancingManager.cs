/*
 * GPU instancing of static props and decor (J17). Declared with the members its callers use.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValheimEngineOptimizer.Modules
{
    public static class GPUInstancingManager
    {
        public static bool Enabled = true;
        private static readonly HashSet<GameObject> _processed = new HashSet<GameObject>();

        /// <summary>
        /// Records the prefabs handed over; turning on instancing for their materials is not
        /// written yet.
        /// </summary>
        public static void ProcessPrefabs(List<GameObject> prefabs)
        {
            if (!Enabled || prefabs == null) return;
            foreach (GameObject prefab in prefabs)
                if (prefab != null) _processed.Add(prefab);
        }

        public static void ClearCache() { _processed.Clear(); }
    }

    /// <summary>
    /// Guard key of GPU instancing. It has no Harmony target yet, so it carries no patch attribute.
    /// </summary>
    public static class GPUInstancingPatches { }
}
