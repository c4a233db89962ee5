/*
 * Keeps the main camera and its six frustum planes for the current Time.frameCount, so repeated
 * reads within one frame share a single lookup and a single plane calculation.
 */
using UnityEngine;

namespace ValheimEngineOptimizer.Modules
{
    /// <summary>
    /// Per-frame cached Camera and frustum planes. Prevents redundant Camera.main searches and frustum calculations.
    /// Invalidated each frame based on Time.frameCount.
    /// </summary>
    public static class VPOCameraCache
    {
        private static Camera _cachedCamera;
        private static int _lastCameraFrame = -1;

        /// <summary>
        /// One shared array is overwritten in place; every caller receives the same instance and
        /// must copy it to keep older values.
        /// </summary>
        private static readonly Plane[] _cachedPlanes = new Plane[6];
        private static int _lastPlanesFrame = -1;

        /// <summary>Cached main camera (recalculated max once per frame).</summary>
        public static Camera MainCamera
        {
            get
            {
                int currentFrame = Time.frameCount;
                // A null result is looked up again on every read, so a camera that appears
                // mid-frame is picked up.
                if (_lastCameraFrame != currentFrame || _cachedCamera == null)
                {
                    _cachedCamera = Camera.main;
                    _lastCameraFrame = currentFrame;
                }
                return _cachedCamera;
            }
        }

        /// <summary>Cached frustum planes (recalculated max once per frame).</summary>
        public static Plane[] FrustumPlanes
        {
            get
            {
                int currentFrame = Time.frameCount;
                // Without a camera the frame is not recorded and the previous planes are returned,
                // so the next read tries again.
                if (_lastPlanesFrame != currentFrame)
                {
                    Camera cam = MainCamera;
                    if (cam != null)
                    {
                        GeometryUtility.CalculateFrustumPlanes(cam, _cachedPlanes);
                        _lastPlanesFrame = currentFrame;
                    }
                }
                return _cachedPlanes;
            }
        }

        /// <summary>
        /// Forces both values to be fetched again on the next read, even within the same frame.
        /// </summary>
        public static void Invalidate()
        {
            _cachedCamera = null;
            _lastCameraFrame = -1;
            _lastPlanesFrame = -1;
        }
    }
}
