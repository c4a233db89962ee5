using System;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace ValheimEngineOptimizer.Modules
{
    /// <summary>
    /// Caches Camera.main and its six frustum planes per frame number, so repeated lookups within
    /// one frame cost one query.
    /// </summary>
    public static class VPOCameraCache
    {
        private static int _lastCameraFrame = -1;
        private static Camera _cachedCamera;

        public static Camera MainCamera
        {
            get
            {
                int frameCount = Time.frameCount;
                // Also refreshes when the cached camera is null or destroyed, so a missing camera
                // is re-queried on every call rather than once per frame.
                if (_lastCameraFrame != frameCount || _cachedCamera == null)
                {
                    _cachedCamera = Camera.main;
                    _lastCameraFrame = frameCount;
                }
                return _cachedCamera;
            }
        }

        /// <summary>
        /// One shared array is reused and overwritten each frame; callers must not keep it across
        /// frames or write into it.
        /// </summary>
        private static readonly Plane[] _cachedPlanes = new Plane[6];
        private static int _lastPlanesFrame = -1;

        public static Plane[] FrustumPlanes
        {
            get
            {
                int frameCount = Time.frameCount;
                if (_lastPlanesFrame != frameCount)
                {
                    Camera cam = MainCamera;
                    // With no camera the frame stamp is not updated, so the planes stay stale and
                    // the next call tries again.
                    if (cam != null)
                    {
                        GeometryUtility.CalculateFrustumPlanes(cam, _cachedPlanes);
                        _lastPlanesFrame = frameCount;
                    }
                }
                return _cachedPlanes;
            }
        }

        /// <summary>
        /// Setting both stamps to -1 forces a fresh lookup on the next access, since
        /// Time.frameCount is never negative.
        /// </summary>
        public static void Invalidate()
        {
            _cachedCamera = null;
            _lastCameraFrame = -1;
            _lastPlanesFrame = -1;
        }
    }

    [HarmonyPatch]
    public static class VanillaCameraCachePatches
    {
        public static bool Enabled = true;

        // 1. Optimize GetMainCamera
        [HarmonyPatch(typeof(Utils), "GetMainCamera")]
        [HarmonyPriority(Priority.High)]
        [HarmonyPrefix]
        private static bool GetMainCamera_Prefix(ref Camera __result)
        {
            if (!Enabled) return true;

            Camera cachedCam = VPOCameraCache.MainCamera;
            if (cachedCam != null)
            {
                __result = cachedCam;
                // Returning false skips the original method; with no camera the original runs
                // instead.
                return false;
            }
            return true;
        }

        // 2. Optimize GetMainCameraFrustumPlanes
        [HarmonyPatch(typeof(Utils), "GetMainCameraFrustumPlanes")]
        [HarmonyPriority(Priority.High)]
        [HarmonyPrefix]
        private static bool GetMainCameraFrustumPlanes_Prefix(ref Plane[] __result)
        {
            if (!Enabled) return true;

            Camera cachedCam = VPOCameraCache.MainCamera;
            if (cachedCam != null)
            {
                // Hands out the shared cached array, so callers of the original now all see the
                // same instance.
                __result = VPOCameraCache.FrustumPlanes;
                return false;
            }
            return true;
        }

        // 3. Optimize InsideMainCamera (BoundingSphere)
        [HarmonyPatch(typeof(Utils), "InsideMainCamera", new Type[] { typeof(BoundingSphere) })]
        [HarmonyPriority(Priority.High)]
        [HarmonyPrefix]
        private static bool InsideMainCamera_BoundingSphere_Prefix(BoundingSphere bounds, ref bool __result)
        {
            if (!Enabled) return true;

            if (VPOCameraCache.MainCamera == null) return true;

            Plane[] planes = VPOCameraCache.FrustumPlanes;
            Vector3 position = bounds.position;
            float radius = bounds.radius;

            for (int i = 0; i < 6; i++)
            {
                // A sphere is outside when its centre lies farther than its radius behind any
                // plane; otherwise it counts as visible.
                if (planes[i].GetDistanceToPoint(position) < -radius)
                {
                    __result = false;
                    return false;
                }
            }

            __result = true;
            return false;
        }

        // 4. Optimize InsideMainCamera (Bounds)
        [HarmonyPatch(typeof(Utils), "InsideMainCamera", new Type[] { typeof(Bounds) })]
        [HarmonyPriority(Priority.High)]
        [HarmonyPrefix]
        private static bool InsideMainCamera_Bounds_Prefix(Bounds bounds, ref bool __result)
        {
            if (!Enabled) return true;

            if (VPOCameraCache.MainCamera == null) return true;

            __result = GeometryUtility.TestPlanesAABB(VPOCameraCache.FrustumPlanes, bounds);
            return false;
        }

        // Invalidation hooks
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        [HarmonyPostfix]
        private static void OnPlayerSpawned_Invalidate()
        {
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
