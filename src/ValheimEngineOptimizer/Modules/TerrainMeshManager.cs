using HarmonyLib;
using UnityEngine;

namespace ValheimEngineOptimizer.Modules
{
    /// <summary>
    /// Manages terrain mesh and rendering settings.
    /// Patches camera clip plane and terrain LOD transition via Heightmap.
    /// </summary>
    public static class TerrainMeshManager
    {
        // Config values
        public static bool Enabled = true;
        /// <summary>
        /// Default far clip distance in world units, applied only in GameCamera.Awake.
        /// </summary>
        public static float CameraFarClip = 2000f;
        public static float LodTransitionMultiplier = 1f;
        public static float FogDistanceMultiplier = 1f;

        /// <summary>
        /// Apply camera far clip plane setting
        /// </summary>
        public static void ApplyCameraSettings(Camera cam)
        {
            if (cam == null || !Enabled) return;
            cam.farClipPlane = CameraFarClip;
        }

        /// <summary>
        /// Refresh terrain LOD settings on all heightmaps.
        /// Call this after changing LodTransitionMultiplier at runtime.
        /// </summary>
        public static void RefreshTerrainLODSettings()
        {
            if (!Enabled) return;
            // Heightmap recomputes its settings, which calls GetLodHideDistance again and picks up
            // the current multiplier.
            Heightmap.ApplySettingsOnAll();
        }
    }

    /// <summary>
    /// Harmony patches for terrain mesh and rendering settings
    /// </summary>
    [HarmonyPatch]
    public static class TerrainMeshPatches
    {
        /// <summary>
        /// Patch GameCamera.Awake to adjust far clip plane
        /// </summary>
        [HarmonyPatch(typeof(GameCamera), "Awake")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Low)]
        private static void GameCamera_Awake_Postfix(GameCamera __instance)
        {
            if (!TerrainMeshManager.Enabled || __instance == null) return;
            
            var cam = __instance.GetComponent<Camera>();
            if (cam != null)
            {
                TerrainMeshManager.ApplyCameraSettings(cam);
            }
        }

        /// <summary>
        /// Patch Heightmap.GetLodHideDistance to adjust terrain LOD transition distance.
        /// Higher values make high-poly terrain show longer.
        /// </summary>
        [HarmonyPatch(typeof(Heightmap), "GetLodHideDistance")]
        [HarmonyPostfix]
        private static void Heightmap_GetLodHideDistance_Postfix(ref float __result)
        {
            if (!TerrainMeshManager.Enabled) return;
            
            float multiplier = TerrainMeshManager.LodTransitionMultiplier;
            // Only values above 1 are applied; the multiplier can extend but never shorten the LOD
            // distance.
            if (multiplier > 1f)
            {
                __result *= multiplier;
            }
        }

        /// <summary>
        /// Patch EnvMan.SetEnv to compensate fog after visibility changes.
        /// </summary>
        [HarmonyPatch(typeof(EnvMan), "SetEnv")]
        [HarmonyPostfix]
        private static void EnvMan_SetEnv_Postfix()
        {
            if (!TerrainMeshManager.Enabled) return;
            
            float multiplier = TerrainMeshManager.FogDistanceMultiplier;
            // Divides fog density, so a multiplier of 2 halves it; the floor keeps at least
            // 0.00003.
            if (multiplier > 1f)
            {
                // This runs after every SetEnv, which is relied on to set the density fresh each
                // time so the division does not build up.
                RenderSettings.fogDensity = Mathf.Max(RenderSettings.fogDensity / multiplier, 0.00003f);
            }
        }
    }
}
