/*
 * Edits the particle systems on a fixed list of fire prefabs once ZNetScene has registered them.
 * Every instance spawned afterwards carries the reduced effects.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace ValheimEngineOptimizer.Modules
{
    /// <summary>
    /// Lowers particle load from torches, braziers and hearths.
    /// Spark, ember, glow, dot and puff particle systems are switched off; the remaining ones get a shorter lifetime and no gravity.
    /// Runs as a postfix on ZNetScene.Awake so the prefabs are adjusted once they are registered.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    public static class TorchOptimizer
    {
        public static bool Enabled = true;
        public static float TorchParticleLifetime = 0.7f; // seconds

        // Target prefab identifiers
        private static readonly string[] TargetPrefabs = new string[]
        {
            "piece_groundtorch",
            "piece_walltorch",
            "piece_brazier",
            "piece_groundtorch_green",
            "piece_groundtorch_blue",
            "piece_groundtorch_mist",
            "piece_walltorch_mist",
            "piece_groundtorch_wood",
            "piece_walltorch_wood",
            "piece_jackoturnip",
            "piece_hearth",
        };

        /// <summary>
        /// Low priority makes this postfix run after higher-priority postfixes on the same Awake.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Low)]
        public static void Postfix(ZNetScene __instance)
        {
            if (!Enabled || __instance == null)
                return;

            try
            {
                // Names that are missing from the scene's prefab table are skipped.
                for (int p = 0; p < TargetPrefabs.Length; p++)
                {
                    GameObject prefab = __instance.GetPrefab(TargetPrefabs[p]);
                    if (prefab == null)
                        continue;

                    // Go through every particle system of the prefab, including inactive children
                    ParticleSystem[] allParticles = prefab.GetComponentsInChildren<ParticleSystem>(true);
                    for (int i = 0; i < allParticles.Length; i++)
                    {
                        ParticleSystem ps = allParticles[i];
                        if (ps == null) continue;

                        // Matching is a lower-case substring test, so systems named "Embers" or
                        // "sparks_big" are switched off, while one named "flames" is shortened
                        // instead; any name that merely contains "dot" also matches.
                        string psName = ps.name.ToLowerInvariant();
                        
                        if (psName.Contains("spark") || psName.Contains("ember") || psName.Contains("glow") || psName.Contains("dot") || psName.Contains("puff"))
                        {
                            // Disable secondary emission sources in torches to cut VFX particle overhead
                            var emission = ps.emission;
                            emission.enabled = false;

                            var main = ps.main;
                            main.maxParticles = 0; // stop any residual particles
                        }
                        else
                        {
                            var main = ps.main;
                            // The values are set on the prefab itself, so running again on a later
                            // Awake writes the same values rather than compounding them.
                            main.startLifetime = TorchParticleLifetime;
                            main.gravityModifier = 0.0f; 
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception stops the remaining prefabs from being processed, while prefabs
                // already handled keep their changes.
                Debug.LogError("[TorchOptimizer] Exception: " + ex.Message);
            }
        }
    }
}
