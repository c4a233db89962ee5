using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimEngineOptimizer.Modules
{
    [HarmonyPatch(typeof(ZoneSystem), "PlaceVegetation")]
    public static class ZoneSystemPlaceVegetationPatch
    {
        public static bool Enabled = true;
        public static float MaxBudgetMs = 3.5f;

        [HarmonyPrepare]
        private static bool Prepare()
        {
            // Returning false from Prepare means Harmony never applies this patch; the prefix
            // below stays unused.
            return false;
        }

        [HarmonyPrefix]
        private static bool PlaceVegetation_Prefix(
            ZoneSystem __instance,
            Vector2s zoneID,
            Vector3 zoneCenterPos,
            Transform parent,
            ref Heightmap hmap,
            object clearAreas,
            ZoneSystem.SpawnMode mode,
            List<GameObject> spawnedObjects)
        {
            // Ghost mode and missing prerequisites fall through to the original placement.
            if (!Enabled || FrameBudgetScheduler.Instance == null || !VegetationSpawnTask.DelegatesReady || mode == ZoneSystem.SpawnMode.Ghost)
            {
                return true;
            }

            if (hmap == null)
            {
                hmap = Heightmap.FindHeightmap(zoneCenterPos);
            }

            // Extract clear areas into cached fast structs
            FastClearArea[] fastClearAreas = null;
            // Slots for null items stay default, a zero-size area whose strict bounds contain no
            // point.
            if (clearAreas is System.Collections.IList list && list.Count > 0 && VegetationSpawnTask.GetClearAreaCenter != null && VegetationSpawnTask.GetClearAreaRadius != null)
            {
                fastClearAreas = new FastClearArea[list.Count];
                for (int i = 0; i < list.Count; i++)
                {
                    var item = list[i];
                    if (item != null)
                    {
                        Vector3 center = VegetationSpawnTask.GetClearAreaCenter(item);
                        float radius = VegetationSpawnTask.GetClearAreaRadius(item);
                        fastClearAreas[i] = new FastClearArea(center, radius);
                    }
                }
            }

            // The spawnedObjects list is not passed on, so objects placed by the task are not
            // added to it.
            VegetationSpawnTask task = new VegetationSpawnTask(
                __instance,
                zoneID,
                zoneCenterPos,
                parent,
                hmap,
                fastClearAreas,
                mode,
                __instance.m_vegetation
            );

            FrameBudgetScheduler.Instance.EnqueueTask(task);

            // Skips the original; vegetation then appears over later frames instead of at once.
            return false;
        }
    }
}
