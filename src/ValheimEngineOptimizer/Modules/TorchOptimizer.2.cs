using System;
using HarmonyLib;
using UnityEngine;

namespace ValheimEngineOptimizer.Modules
{
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    public static class TorchOptimizer
    {
        public static bool Enabled = true;
        public static float TorchParticleLifetime = 0.7f;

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
            "piece_hearth"
        };

        [HarmonyPostfix]
        [HarmonyPriority(200)]
        public static void Postfix(ZNetScene __instance)
        {
            // Returns before touching prefabs when disabled, so they keep their stock particle
            // settings.
            if (!Enabled || __instance == null) return;

            try
            {
                // Edits shared prefabs, so every torch placed afterwards inherits the change;
                // names not found in this scene are skipped.
                foreach (string prefabName in TargetPrefabs)
                {
                    GameObject prefab = __instance.GetPrefab(prefabName);
                    if (prefab == null) continue;

                    // Passing true includes inactive children, so systems switched off at load
                    // time are trimmed too.
                    ParticleSystem[] particleSystems = prefab.GetComponentsInChildren<ParticleSystem>(true);
                    foreach (ParticleSystem ps in particleSystems)
                    {
                        if (ps == null) continue;

                        // Matching is on lowercase substrings, so any system whose name merely
                        // contains one of these words is silenced, not only sparks.
                        string psName = ps.name.ToLowerInvariant();

                        // Detect spark/ember/glow/dot particle systems and completely cut out emission and max particles
                        if (psName.Contains("spark") || psName.Contains("ember") || psName.Contains("glow") || psName.Contains("dot") || psName.Contains("puff"))
                        {
                            // Both emission and the particle cap are zeroed, so the system renders
                            // nothing even if something re-enables emission.
                            var emission = ps.emission;
                            emission.enabled = false;
                            
                            var main = ps.main;
                            main.maxParticles = 0;
                        }
                        else
                        {
                            // Fire and Flame systems optimization: reduce lifetime and gravity
                            var main = ps.main;
                            // Every remaining flame system gets the same fixed lifetime, 0.7
                            // seconds by default, whatever it had before.
                            main.startLifetime = TorchParticleLifetime;
                            main.gravityModifier = 0.0f;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogError("[TorchOptimizer] Exception: " + ex.Message);
            }
        }
    }
}
