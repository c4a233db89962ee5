using HarmonyLib;
using UnityEngine;

namespace ValheimEngineOptimizer.Modules
{
    /// <summary>
    /// Patches for the Tamed Pet Idle Optimization module.
    /// Automatically adds TamedIdleOptimizer component to tamed creatures.
    /// </summary>
    [HarmonyPatch]
    public static class TamedIdlePatches
    {
        // Trigger 1: patch BaseAI Awake (safe because BaseAI only exists on actual creatures)
        [HarmonyPatch(typeof(BaseAI), "Awake")]
        [HarmonyPostfix]
        private static void BaseAI_Awake_Postfix(BaseAI __instance)
        {
            // Check if this is a tamed creature
            Character character = __instance.GetComponent<Character>();
            // Covers creatures already tamed when loaded; newly tamed ones are handled by the
            // RPC_SetTamed patch.
            if (character != null && character.IsTamed())
            {
                // Add component if not already present
                if (__instance.GetComponent<TamedIdleOptimizer>() == null)
                {
                    __instance.gameObject.AddComponent<TamedIdleOptimizer>();
                }
            }
        }

        // Trigger 2: patch Character.RPC_SetTamed postfix (when tame state is applied)
        [HarmonyPatch(typeof(Character), "RPC_SetTamed")]
        [HarmonyPostfix]
        private static void Character_RPC_SetTamed_Postfix(Character __instance, bool tamed)
        {
            // Untaming does not remove the component; a sleeping creature still wakes through its
            // own checks.
            if (!tamed || __instance == null)
            {
                return;
            }

            // Check if this is a tamed creature (has BaseAI)
            BaseAI baseAI = __instance.GetComponent<BaseAI>();
            if (baseAI != null)
            {
                // Add component if not already present
                if (__instance.GetComponent<TamedIdleOptimizer>() == null)
                {
                    __instance.gameObject.AddComponent<TamedIdleOptimizer>();
                }
            }
        }

        /// <summary>
        /// Prevent sleeping characters from running their physics update.
        /// </summary>
        [HarmonyPatch(typeof(Character), "CustomFixedUpdate")]
        [HarmonyPrefix]
        private static bool Character_CustomFixedUpdate_Prefix(Character __instance)
        {
            // Returning false skips Character.CustomFixedUpdate entirely for sleeping creatures.
            if (TamedIdleOptimizer.IsSleeping(__instance))
            {
                return false; // Skip physics update for sleeping characters
            }
            return true;
        }

        /// <summary>
        /// Wake up sleeping pets immediately when they take damage.
        /// </summary>
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        [HarmonyPrefix]
        private static void Character_RPC_Damage_Prefix(Character __instance)
        {
            // Runs as a prefix so the creature is awake before the damage is applied.
            if (__instance != null && TamedIdleOptimizer.IsSleeping(__instance))
            {
                TamedIdleOptimizer optimizer = __instance.GetComponent<TamedIdleOptimizer>();
                if (optimizer != null)
                {
                    optimizer.WakeUp();
                }
            }
        }
    }
}
