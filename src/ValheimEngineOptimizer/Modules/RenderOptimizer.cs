using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ValheimEngineOptimizer.Modules
{
    /// <summary>
    /// Conservative render tuning:
    /// - no custom camera culling
    /// - no Renderer.enabled = false culling
    /// - no MonoBehaviour.enabled = false culling
    /// - no ShadowCastingMode changes
    /// Only the camera's per-layer cull distance for the "Default_small" layer
    /// is adjusted. When Enabled is false, nothing is changed.
    /// </summary>
    public static class RenderOptimizer
    {
        public static bool Enabled = true;
        public static float ShadowDistanceCullingFactor = 0.85f;
        public static bool OptimizeStaticShadows = true;
        public static float DefaultLayerCullDistance = 180f;

        public static void ApplySettings()
        {
            if (!Enabled)
                return;

            ApplyCameraCullDistances(Camera.main);
        }

        public static void ApplyCameraCullDistances(Camera cam)
        {
            if (cam == null)
                return;

            // Apply this module's own fixed distance to the native "Default_small"
            // layer only, capped by the camera's far clip plane.
            float[] distances = cam.layerCullDistances;
            int smallLayer = LayerMask.NameToLayer("Default_small");
            // NameToLayer returns -1 for an unknown layer, and the array has 32 entries.
            if (smallLayer >= 0 && smallLayer < 32)
            {
                // Min with far clip: with far clip 150 the layer uses 150 instead of 180.
                distances[smallLayer] = Mathf.Min(cam.farClipPlane, DefaultLayerCullDistance);
            }
            // The array is read as a copy and only takes effect when assigned back.
            cam.layerCullDistances = distances;
            // Planar culling, measured along the view axis rather than as sphere distance.
            cam.layerCullSpherical = false;
        }
    }


    [HarmonyPatch]
    public static class RenderOptimizerPatches
    {
        /// <summary>
        /// Re-applies the module's "Default_small" cull distance after GameCamera.Awake
        /// has set up the camera. Setting Enabled to false leaves native behavior untouched.
        /// </summary>
        [HarmonyPatch(typeof(GameCamera))]
        [HarmonyPatch("Awake")]
        [HarmonyPostfix]
        private static void OnGameCameraAwake(GameCamera __instance)
        {
            if (!RenderOptimizer.Enabled || __instance == null)
                return;

            Camera cam = __instance.GetComponent<Camera>();
            if (cam != null)
                RenderOptimizer.ApplyCameraCullDistances(cam);
            // Also applies to Camera.main in case that differs from this GameCamera's camera.
            RenderOptimizer.ApplySettings();
        }

    }
}
