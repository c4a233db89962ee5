/*
 * Replaces the game's vegetation placement with a VegetationSpawnTask queued on
 * FrameBudgetScheduler, so the work is spread across later calls instead of done at once. The
 * prefix lets the original method run when disabled, when no scheduler exists, when the task's
 * delegates failed to bind, and in Ghost mode.
 */
using System.Collections.Generic;
using System.Linq.Expressions;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ValheimEngineOptimizer;

namespace ValheimEngineOptimizer.Modules
{
    [HarmonyPatch(typeof(ZoneSystem), "PlaceVegetation")]
    public static class ZoneSystemPlaceVegetationPatch
    {
        public static bool Enabled = true;
        public static float MaxBudgetMs = 3.5f;

        [HarmonyPrefix]
        private static bool PlaceVegetation_Prefix(ZoneSystem __instance, Vector2s zoneID, Vector3 zoneCenterPos,
                                                   Transform parent, ref Heightmap hmap, object clearAreas,
                                                   ZoneSystem.SpawnMode mode, List<GameObject> spawnedObjects)
        {
            if (!Enabled || FrameBudgetScheduler.Instance == null || !VegetationSpawnTask.DelegatesReady)
                return true;

            if (mode == ZoneSystem.SpawnMode.Ghost)
                return true;

            // Resolved here if possible; if it is still null, the task keeps looking it up on each
            // Step.
            if (hmap == null)
                hmap = Heightmap.FindHeightmap(zoneCenterPos);

            // The task holds a reference to the live m_vegetation list.
            var task = new VegetationSpawnTask(__instance, zoneID, zoneCenterPos, parent, hmap, clearAreas, mode,
                                               spawnedObjects, __instance.m_vegetation);

            FrameBudgetScheduler.Instance.EnqueueTask(task);
            return false; // Skip vanilla execution
        }
    }
}
