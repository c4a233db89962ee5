/*
 * Light culling: the lights of the scene and of spawned objects are registered here and kept
 * in a CullingGroup seen from the main camera. A light whose range sphere is off-screen, or more
 * than FarDistance beyond its range from the camera, is switched off, and back on when it returns.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimEngineOptimizer.Modules
{
    public class VPOLightCullingManager : MonoBehaviour
    {
        public static bool Enabled = true;
        public static VPOLightCullingManager Instance { get; private set; }
        public const float FarDistance = 40f;
        private readonly HashSet<Light> _known = new HashSet<Light>();
        /// <summary>
        /// Index i of these arrays is sphere i of the group; _switched marks the lights this
        /// manager turned off, the only ones it turns back on.
        /// </summary>
        private Light[] _lights = new Light[64];
        private BoundingSphere[] _spheres = new BoundingSphere[64];
        private bool[] _switched = new bool[64];
        private int _count;
        private CullingGroup _group;

        private void Awake()
        {
            Instance = this;
            _group = new CullingGroup { onStateChanged = e => Apply(e.index) };
            _group.SetBoundingSpheres(_spheres);
            _group.SetBoundingSphereCount(0);
            _group.SetBoundingDistances(new[] { FarDistance });
        }

        private void OnDestroy()
        {
            Clear();
            _group.Dispose();
            if (Instance == this) Instance = null;
        }

        public void ScanSceneLights()
        {
            foreach (Light light in FindObjectsByType<Light>(FindObjectsSortMode.None)) RegisterLight(light);
        }

        public void RegisterLight(Light light)
        {
            // A directional light (the sun) has no position to cull by.
            if (light == null || light.type == LightType.Directional || !_known.Add(light)) return;
            if (_count == _lights.Length)
            {
                Array.Resize(ref _lights, _count * 2);
                Array.Resize(ref _switched, _count * 2);
                Array.Resize(ref _spheres, _count * 2);
                _group.SetBoundingSpheres(_spheres);
            }
            _lights[_count] = light;
            _switched[_count] = false;
            _spheres[_count] = new BoundingSphere(light.transform.position, light.range);
            _group.SetBoundingSphereCount(++_count);
            Apply(_count - 1);
        }

        /// <summary>
        /// Forgets every light and switches back on those it had switched off.
        /// </summary>
        public void Clear()
        {
            for (int i = 0; i < _count; i++)
                if (_switched[i] && _lights[i] != null) _lights[i].enabled = true;
            Array.Clear(_lights, 0, _count);
            _known.Clear();
            _count = 0;
            _group?.SetBoundingSphereCount(0);
        }

        /// <summary>
        /// Follows the camera and moving lights, and drops destroyed lights by moving the last one
        /// into their slot.
        /// </summary>
        private void Update()
        {
            Camera cam = Utils.GetMainCamera();
            if (cam == null) return;
            _group.targetCamera = cam;
            _group.SetDistanceReferencePoint(cam.transform);
            for (int i = _count - 1; i >= 0; i--)
            {
                Light light = _lights[i];
                if (light == null)
                {
                    _known.Remove(light);
                    _count--;
                    _lights[i] = _lights[_count]; _switched[i] = _switched[_count]; _spheres[i] = _spheres[_count];
                    _lights[_count] = null;
                    _group.SetBoundingSphereCount(_count);
                    if (i < _count) Apply(i);
                    continue;
                }
                _spheres[i].position = light.transform.position;
                _spheres[i].radius = light.range;
            }
        }

        /// <summary>
        /// Runs after the game's own light scripts, which may have switched a culled light on.
        /// </summary>
        private void LateUpdate()
        {
            for (int i = 0; i < _count; i++) Apply(i);
        }

        private void Apply(int i)
        {
            Light light = i < _count ? _lights[i] : null;
            if (light == null) return;
            if (!_group.IsVisible(i) || _group.GetDistance(i) > 0)
            {
                if (light.enabled) { light.enabled = false; _switched[i] = true; }
            }
            else if (_switched[i]) { light.enabled = true; _switched[i] = false; }
        }
    }
}
