/*
 * Answers the game's main-camera and frustum queries from VPOCameraCache instead of the original
 * Utils methods. It clears that cache after a player spawns, a game camera wakes or the network
 * shuts down. Each prefix runs at high priority and falls through to the original when disabled or
 * when no cached camera exists. The visibility checks test against the cached frustum planes, so
 * their answers follow the camera and planes the cache holds.
 */
using HarmonyLib;
using UnityEngine;

namespace ValheimEngineOptimizer.Modules
{
    [HarmonyPatch]
    public static class VanillaCameraCachePatches
    {
        public static bool Enabled = true;

        // ---------------------- CACHED CAMERA REDIRECTORS ----------------------
        [HarmonyPatch(typeof(Utils), "GetMainCamera")]
        [HarmonyPriority(Priority.High)]
        [HarmonyPrefix]
        private static bool GetMainCamera_Prefix(ref Camera __result)
        {
            if (!Enabled) return true; // Fallback invoke original
            
            Camera cachedCam = VPOCameraCache.MainCamera;
            if (cachedCam != null)
            {
                __result = cachedCam;
                return false; // Skip original
            }
            return true;
        }

        [HarmonyPatch(typeof(Utils), "GetMainCameraFrustumPlanes")]
        [HarmonyPriority(Priority.High)]
        [HarmonyPrefix]
        private static bool GetMainCameraFrustumPlanes_Prefix(ref Plane[] __result)
        {
            if (!Enabled) return true;

            // Planes are served only while a camera is cached, matching the camera redirect above.
            if (VPOCameraCache.MainCamera != null)
            {
                __result = VPOCameraCache.FrustumPlanes;
                return false;
            }
            return true;
        }

        [HarmonyPatch(typeof(Utils), "InsideMainCamera", new[] { typeof(BoundingSphere) })]
        [HarmonyPriority(Priority.High)]
        [HarmonyPrefix]
        private static bool InsideMainCamera_BoundingSphere_Prefix(BoundingSphere bounds, ref bool __result)
        {
            if (!Enabled) return true;
            if (VPOCameraCache.MainCamera == null) return true;

            Plane[] planes = VPOCameraCache.FrustumPlanes;
            for (int i = 0; i < 6; i++)
            {
                // A sphere is outside when its center is more than its radius behind any plane.
                // With radius 2, a distance of −3 is outside and −1 still counts as inside.
                if (planes[i].GetDistanceToPoint(bounds.position) < -bounds.radius)
                {
                    __result = false;
                    return false;
                }
            }
            __result = true;
            return false;
        }

        [HarmonyPatch(typeof(Utils), "InsideMainCamera", new[] { typeof(Bounds) })]
        [HarmonyPriority(Priority.High)]
        [HarmonyPrefix]
        private static bool InsideMainCamera_Bounds_Prefix(Bounds bounds, ref bool __result)
        {
            if (!Enabled) return true;
            if (VPOCameraCache.MainCamera == null) return true;

            // Unity's box-against-planes test, given the cached planes instead of planes computed
            // on each call.
            __result = GeometryUtility.TestPlanesAABB(VPOCameraCache.FrustumPlanes, bounds);
            return false;
        }

        // ---------------------- EVENT INVALIDATION PATCHES ----------------------
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        [HarmonyPostfix]
        private static void OnPlayerSpawned_Invalidate()
        {
            // Clears the cached camera state after a player spawns, as the two postfixes below do
            // after a game camera's Awake and after a network shutdown.
            VPOCameraCache.Invalidate();
        }

        [HarmonyPatch(typeof(GameCamera), "Awake")]
        [HarmonyPostfix]
        private static void OnGameCameraAwake()
        {
            VPOCameraCache.Invalidate();
        }

        [HarmonyPatch(typeof(ZNet), "Shutdown")]
        [HarmonyPostfix]
        private static void OnZNetShutdown()
        {
            VPOCameraCache.Invalidate();
        }
    }
}
