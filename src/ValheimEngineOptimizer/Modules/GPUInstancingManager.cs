/*
 * GPU instancing of static props and decor: the materials of prefabs that
 * OptimizationTierResolver puts in the instancing tier get instancing turned on.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimEngineOptimizer.Modules
{
    public static class GPUInstancingManager
    {
        public static bool Enabled = true;
        private static readonly HashSet<GameObject> _processed = new HashSet<GameObject>();
        /// <summary>
        /// Materials whose instancing was turned on here (not those that had it already).
        /// </summary>
        private static readonly HashSet<Material> _enabledMaterials = new HashSet<Material>();

        public static void ProcessPrefabs(List<GameObject> prefabs)
        {
            if (!Enabled || prefabs == null) return;
            foreach (GameObject prefab in prefabs)
            {
                if (prefab == null || !_processed.Add(prefab)) continue;
                if (OptimizationTierResolver.Resolve(prefab) != OptimizationTier.Instancing) continue;
                foreach (Renderer r in prefab.GetComponentsInChildren<MeshRenderer>(true))
                    foreach (Material m in r.sharedMaterials)
                        if (m != null && !m.enableInstancing) { m.enableInstancing = true; _enabledMaterials.Add(m); }
            }
        }

        /// <summary>
        /// Forgets the processed prefabs and turns instancing off again where it was turned on.
        /// </summary>
        public static void ClearCache()
        {
            foreach (Material m in _enabledMaterials) if (m != null) m.enableInstancing = false;
            _enabledMaterials.Clear();
            _processed.Clear();
        }
    }

    /// <summary>
    /// Guard key of GPU instancing: hands ZNetScene's prefabs to ProcessPrefabs once they exist.
    /// </summary>
    [HarmonyPatch]
    public static class GPUInstancingPatches
    {
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        [HarmonyPostfix]
        private static void ProcessScenePrefabs(ZNetScene __instance)
        {
            if (GPUInstancingManager.Enabled) GPUInstancingManager.ProcessPrefabs(__instance.m_prefabs);
        }
    }
}
