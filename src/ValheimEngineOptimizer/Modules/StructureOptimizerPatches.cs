/*
 * Lets structural support updates be skipped per building piece. When a WearNTear wakes up it gets
 * one WearNTearOptimizationTag, and each later UpdateSupport call asks that tag whether to run.
 * The shared Enabled flag gates both steps.
 */
using HarmonyLib;
using UnityEngine;

namespace ValheimEngineOptimizer.Modules
{
    // ====================================================================================
    // STRUCTURE & WEAR-N-TEAR OPTIMIZER PATCHES
    // Throttles extremely heavy, synchronous structural support and WearNTear evaluation.
    // ====================================================================================
    [HarmonyPatch]
    public static class StructureOptimizerPatches
    {
        /// <summary>
        /// Read on every hook call, so a change takes effect at once. Pieces created while it is
        /// false get no tag, and they keep running full support updates after it is set back to
        /// true.
        /// </summary>
        public static bool Enabled = true;

        [HarmonyPatch(typeof(WearNTear), "Awake")]
        [HarmonyPostfix]
        private static void WearNTear_Awake_Postfix(WearNTear __instance)
        {
            if (!Enabled || __instance == null)
            {
                return;
            }

            if (__instance.GetComponent<WearNTearOptimizationTag>() == null)
            {
                __instance.gameObject.AddComponent<WearNTearOptimizationTag>();
            }
        }

        [HarmonyPatch(typeof(WearNTear), "UpdateSupport")]
        [HarmonyPrefix]
        private static bool WearNTear_UpdateSupport_Prefix(WearNTear __instance)
        {
            if (!Enabled || __instance == null)
            {
                return true;
            }

            WearNTearOptimizationTag tag = __instance.GetComponent<WearNTearOptimizationTag>();
            // Returning false from a Harmony prefix skips the original UpdateSupport for this
            // call, and a piece without a tag always runs it.
            if (tag != null && tag.ShouldThrottleCalculation())
            {
                return false; // Skip recursive/flood-fill support calculation
            }

            return true;
        }
    }
}
