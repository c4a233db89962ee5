/*
 * Shrinks ground clutter and marks trees as their components wake. The clutter postfix runs after
 * the clutter system's Awake. It reads the private draw distance and clutter list through
 * reflection fields resolved once, then scales both down by the two public factors. The tree
 * postfix adds a marker component to each tree at most once. Both postfixes do nothing while
 * Enabled is false.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ValheimEngineOptimizer;

namespace ValheimEngineOptimizer.Modules
{
    [HarmonyPatch]
    public static class VegetationOptimizerPatches
    {
        public static bool Enabled = true;

        /// <summary>
        /// Scales the clutter draw distance once per clutter system Awake; 0.85 turns a distance of
        /// 100 into 85.
        /// </summary>
        public static float ClutterDistanceScale = 0.85f;
        /// <summary>
        /// Scales each clutter entry's amount, rounded, with a floor of 1: an amount of 10 becomes
        /// round(8.0) = 8, and an amount of 1 gives round(0.8) = 1.
        /// </summary>
        public static float ClutterAmountScale = 0.8f;

        /// <summary>
        /// Both fields are resolved once when the class loads; a field that is not found stays null
        /// and its step is skipped.
        /// </summary>
        private static readonly FieldInfo _fDistance = AccessTools.Field(typeof(ClutterSystem), "m_distance");
        private static readonly FieldInfo _fClutter = AccessTools.Field(typeof(ClutterSystem), "m_clutter");

        [HarmonyPatch(typeof(ClutterSystem), "Awake")]
        [HarmonyPostfix]
        private static void OptimizeClutterSystem_Postfix(ClutterSystem __instance)
        {
            if (!Enabled || __instance == null) return;

            try
            {
                if (_fDistance != null)
                {
                    float currentDistance = (float)_fDistance.GetValue(__instance);
                    _fDistance.SetValue(__instance, currentDistance * ClutterDistanceScale);
                }

                if (_fClutter != null)
                {
                    // Cast to the non-generic IList so entries can be walked without naming their
                    // element type; a value that is not a list gives null and is skipped.
                    var clutterArray = _fClutter.GetValue(__instance) as IList;
                    if (clutterArray != null)
                    {
                        foreach (var entry in clutterArray)
                        {
                            if (entry == null) continue;
                            // Looked up per entry from its runtime type, because the element type
                            // is only known here.
                            FieldInfo fAmount = AccessTools.Field(entry.GetType(), "m_amount");
                            if (fAmount != null)
                            {
                                int currentAmount = (int)fAmount.GetValue(entry);
                                // Mathf.Max keeps at least one item per entry, so no clutter type
                                // is scaled to zero.
                                int newAmount = Mathf.Max(1, Mathf.RoundToInt(currentAmount * ClutterAmountScale));
                                fAmount.SetValue(entry, newAmount);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed cast or reflection call, such as m_amount not being an int, only logs a
                // warning; values already changed before the failure stay changed.
                Debug.LogWarning("[VegetationOptimizer] Clutter optimization failed: " + ex.Message);
            }
        }

        [HarmonyPatch(typeof(TreeBase), "Awake")]
        [HarmonyPostfix]
        private static void TreeBase_Awake_Postfix(TreeBase __instance)
        {
            if (!Enabled || __instance == null) return;

            // The check keeps a repeated Awake from stacking duplicate tags on one tree.
            if (__instance.GetComponent<VegetationOptimizerTag>() == null)
            {
                __instance.gameObject.AddComponent<VegetationOptimizerTag>();
            }
        }
    }

    public class VegetationOptimizerTag : MonoBehaviour
    {
        private LODGroup _lodGroup;
        private float _checkTimer = 0f;
        private const float CHECK_INTERVAL = 1.0f;

        private void Awake()
        {
            _lodGroup = GetComponent<LODGroup>();
            _checkTimer = UnityEngine.Random.Range(0f, CHECK_INTERVAL); 
        }
    }
}
