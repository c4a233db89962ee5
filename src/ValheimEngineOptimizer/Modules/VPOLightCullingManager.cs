/*
 * Light culling (J27): the lights of the scene and of spawned objects are registered here, to be
 * culled off-screen and at distance through a CullingGroup (not written yet).
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValheimEngineOptimizer.Modules
{
    public class VPOLightCullingManager : MonoBehaviour
    {
        public static bool Enabled = true;
        public static VPOLightCullingManager Instance { get; private set; }
        private readonly HashSet<Light> _lights = new HashSet<Light>();

        private void Awake() { Instance = this; }
        private void OnDestroy() { if (Instance == this) Instance = null; }

        public void ScanSceneLights()
        {
            foreach (Light light in FindObjectsByType<Light>(FindObjectsSortMode.None)) RegisterLight(light);
        }

        public void RegisterLight(Light light)
        {
            if (light != null) _lights.Add(light);
        }

        public void Clear() { _lights.Clear(); }
    }
}
