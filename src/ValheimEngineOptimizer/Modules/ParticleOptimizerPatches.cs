/*
 * Throttles the particle emission of world objects by their distance from the local player. A
 * postfix on ZNetScene.CreateObject attaches VPOParticleOptimizerTag to each ParticleSystem in a
 * new object. It skips objects and systems tied to smelters, fireplaces, cooking stations, smoke
 * spawners, teleports or portal-like names. Each tag checks twice a second: beyond 80 units it
 * switches emission off, and within that range it keeps emission on and lowers the rate toward 40%
 * as distance grows. Turning Enabled off, or disabling a tag, puts back the captured original
 * emission state and rate.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace ValheimEngineOptimizer.Modules
{
    /// <summary>
    /// Tags particle systems instantiated by world objects with a camera-distance
    /// optimizer. Projectile/effect systems on gameplay pools are not tagged because
    /// pool return semantics rely on exact particle state restoration.
    /// </summary>
    public class VPOParticleOptimizerTag : MonoBehaviour
    {
        /// <summary>
        /// -1 means no rate was captured; Restore writes the rate back only when it is zero or
        /// more.
        /// </summary>
        private float _originalRateOverTime = -1f;
        /// <summary>
        /// The 80-unit radius is kept squared so distance checks avoid a square root.
        /// </summary>
        private float _maxDistanceSqr = 80f * 80f;
        private bool _originalEmissionState = true;

        private ParticleSystem _particleSystem;
        private ParticleSystem.EmissionModule _emission;
        private float _checkTimer;
        private const float CHECK_INTERVAL = 0.5f;
        private bool _culled;

        /// <summary>
        /// Captures the emission settings once, when the tag wakes; Restore writes back what was
        /// seen here.
        /// </summary>
        private void Awake()
        {
            _particleSystem = GetComponent<ParticleSystem>();
            if (_particleSystem != null)
            {
                _emission = _particleSystem.emission;
                _originalEmissionState = _emission.enabled;
                _originalRateOverTime = _emission.rateOverTimeMultiplier;
            }
        }

        private void Update()
        {
            if (_particleSystem == null)
                return;

            // Restores on every frame while the global switch is off, so turning it back on
            // resumes culling at the next check.
            if (!ParticleOptimizerPatches.Enabled)
            {
                Restore();
                return;
            }

            // Accumulated delta time limits distance checks to one every 0.5 seconds.
            _checkTimer += Time.deltaTime;
            if (_checkTimer < CHECK_INTERVAL)
                return;

            _checkTimer = 0f;

            if (Player.m_localPlayer == null)
                return;

            float distSqr = (Player.m_localPlayer.transform.position - transform.position).sqrMagnitude;

            // _culled is set only when this tag turned emission off, so a system that was
            // originally disabled is never switched on.
            if (distSqr > _maxDistanceSqr)
            {
                if (_emission.enabled)
                {
                    _emission.enabled = false;
                    _culled = true;
                }
            }
            else
            {
                if (_culled && _originalEmissionState)
                {
                    _emission.enabled = true;
                    _culled = false;
                }

                if (_emission.enabled && _originalRateOverTime > 0f)
                {
                    // The factor is the squared-distance ratio, so the falloff is gentle near the
                    // player. At 40 units it is 1600/6400 = 0.25, and the rate becomes original ×
                    // (1 − 0.6 × 0.25) = 0.85 × original; at 80 units it reaches 0.4 × original.
                    float distanceFactor = Mathf.Clamp01(distSqr / _maxDistanceSqr);
                    _emission.rateOverTimeMultiplier =
                        Mathf.Lerp(_originalRateOverTime, _originalRateOverTime * 0.4f, distanceFactor);
                }
            }
        }

        /// <summary>
        /// Undoes both changes. Emission is touched only if this tag culled it.
        /// </summary>
        private void Restore()
        {
            if (_particleSystem == null)
                return;

            if (_culled)
                _emission.enabled = _originalEmissionState;

            _culled = false;

            if (_originalRateOverTime >= 0f)
                _emission.rateOverTimeMultiplier = _originalRateOverTime;
        }

        private void OnDisable()
        {
            // Restore original emission state immediately when disabled.
            Restore();
        }
    }

    [HarmonyPatch]
    public static class ParticleOptimizerPatches
    {
        public static bool Enabled = true;

        // Objects with smelters, fireplaces, cooking stations or smoke spawners
        // are excluded from particle tagging.
        public static bool HasProductionEffects(GameObject root)
        {
            // Searches inactive children too, so a disabled fire or smelter part still excludes
            // the whole object.
            return root.GetComponentInChildren<Smelter>(true) != null
                || root.GetComponentInChildren<Fireplace>(true) != null
                || root.GetComponentInChildren<CookingStation>(true) != null
                || root.GetComponentInChildren<SmokeSpawner>(true) != null;
        }

        [HarmonyPatch(typeof(ZNetScene))]
        [HarmonyPatch("CreateObject")]
        [HarmonyPostfix]
        private static void OnObjectCreated(GameObject __result)
        {
            // Postfix on ZNetScene.CreateObject; __result is the created object.
            if (!Enabled || __result == null)
                return;

            // Never tag production-effect world objects.
            if (HasProductionEffects(__result))
                return;

            // Never tag spawned portal/teleport effects (prevents grey, non-rendering vortexes).
            if (__result.GetComponent<TeleportWorld>() != null || __result.GetComponentInChildren<TeleportWorld>(true) != null)
                return;

            // Lowercasing makes the name checks case-insensitive.
            string rootName = __result.name.ToLowerInvariant();
            if (rootName.Contains("portal") || rootName.Contains("teleport"))
                return;

            foreach (var ps in __result.GetComponentsInChildren<ParticleSystem>(true))
            {
                // Systems that already carry a tag are skipped, so a repeated pass adds no second
                // tag.
                if (ps == null || ps.GetComponent<VPOParticleOptimizerTag>() != null)
                    continue;

                // Never tag any particle inside a teleport world (portal vortex fix).
                if (ps.GetComponentInParent<TeleportWorld>() != null)
                    continue;

                // Never tag smelter/fireplace particles (preserve authentic flame & current visual state).
                if (ps.GetComponentInParent<Smelter>(true) != null || ps.GetComponentInParent<Fireplace>(true) != null)
                    continue;

                // Never tag cooking-station or smoke-spawner particles.
                if (ps.GetComponentInParent<CookingStation>(true) != null ||
                    ps.GetComponentInParent<SmokeSpawner>(true) != null)
                    continue;

                string particleName = ps.name.ToLowerInvariant();
                if (particleName.Contains("portal") || particleName.Contains("teleport") || particleName.Contains("vortex"))
                    continue;

                ps.gameObject.AddComponent<VPOParticleOptimizerTag>();
            }
        }
    }
}
