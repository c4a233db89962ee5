/*
 * Pauses per-frame simulation of tamed creatures and wakes them when they are hit. A
 * TamedIdleOptimizer is attached to tamed characters that have a BaseAI, the CustomFixedUpdate
 * prefix asks it whether the character is sleeping, and the damage prefix wakes it. Two attach
 * points are needed because a creature may already be tamed at Awake or may become tamed later
 * through the RPC.
 */
using HarmonyLib;
using UnityEngine;

namespace ValheimEngineOptimizer.Modules
{
    // ====================================================================================
    // TAMED IDLE OPTIMIZATION PATCHES
    // Suspends idle pathfinding, physics, and state simulation for Tamed creatures.
    // ====================================================================================
    [HarmonyPatch]
    public static class TamedIdlePatches
    {
        [HarmonyPatch(typeof(BaseAI), "Awake")]
        [HarmonyPostfix]
        private static void BaseAI_Awake_Postfix(BaseAI __instance)
        {
            Character character = __instance.GetComponent<Character>();
            // Creatures not yet tamed at Awake get nothing here, and
            // Character_RPC_SetTamed_Postfix covers them once they are tamed.
            if (character != null && character.IsTamed())
            {
                if (__instance.GetComponent<TamedIdleOptimizer>() == null)
                {
                    __instance.gameObject.AddComponent<TamedIdleOptimizer>();
                }
            }
        }

        [HarmonyPatch(typeof(Character), "RPC_SetTamed")]
        [HarmonyPostfix]
        private static void Character_RPC_SetTamed_Postfix(Character __instance, bool tamed)
        {
            // Untaming is ignored, so an optimizer that is already attached stays on the creature.
            if (tamed && __instance != null)
            {
                if (__instance.GetComponent<BaseAI>() != null && __instance.GetComponent<TamedIdleOptimizer>() == null)
                {
                    __instance.gameObject.AddComponent<TamedIdleOptimizer>();
                }
            }
        }

        [HarmonyPatch(typeof(Character), "CustomFixedUpdate")]
        [HarmonyPrefix]
        private static bool Character_CustomFixedUpdate_Prefix(Character __instance)
        {
            // Harmony skips the original method when a prefix returns false. Because this runs
            // every physics step, the creature stays frozen for as long as IsSleeping returns
            // true.
            if (TamedIdleOptimizer.IsSleeping(__instance))
            {
                // Completely skip this frame's physics and state simulation
                return false;
            }

            return true; // Proceed with simulation
        }

        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        [HarmonyPrefix]
        private static void Character_RPC_Damage_Prefix(Character __instance)
        {
            // Instantly wake up when taking damage
            if (__instance != null && TamedIdleOptimizer.IsSleeping(__instance))
            {
                // Being a prefix, this runs before the original RPC_Damage processes the hit.
                TamedIdleOptimizer opt = __instance.GetComponent<TamedIdleOptimizer>();
                if (opt != null)
                {
                    opt.WakeUp();
                }
            }
        }
    }
}
