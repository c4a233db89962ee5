/*
 * Harmony postfixes shrink clutter settings and tag tree objects, all gated by the shared static
 * Enabled flag and driven by the public scale fields. After ClutterSystem.Awake, reflection scales
 * the private m_distance float by ClutterDistanceScale and each m_clutter entry's m_amount int by
 * ClutterAmountScale. After TreeBase.Awake, a VegetationOptimizerTag is added if the object has
 * none. New settings affect only instances whose Awake runs afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace ValheimEngineOptimizer.Modules
{
    [HarmonyPatch]
    public static class VegetationOptimizerPatches
    {
        public static bool Enabled = true;
        public static float ClutterDistanceScale = 0.85f;
        public static float ClutterAmountScale = 0.80f;

        /// <summary>
        /// Resolved once when the class initializes; a null result skips that step instead of
        /// failing.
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
                    var clutterObj = _fClutter.GetValue(__instance);
                    if (clutterObj is System.Collections.IList clutterList)
                    {
                        foreach (var item in clutterList)
                        {
                            if (item == null) continue;

                            // Looked up per item because the element type is known only at
                            // runtime; entries without m_amount are left unchanged.
                            var fAmount = AccessTools.Field(item.GetType(), "m_amount");
                            if (fAmount != null)
                            {
                                int currentAmount = (int)fAmount.GetValue(item);
                                // Example: amount 3 at scale 0.80 gives 2.4, rounded to 2; amount
                                // 1 at scale 0.30 gives 0.3, rounded to 0, and Max raises it back
                                // to 1.
                                fAmount.SetValue(item, Mathf.Max(1, Mathf.RoundToInt(currentAmount * ClutterAmountScale)));
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure skips the remaining entries, but values already written, including the
                // scaled distance, stay in place.
                Debug.LogWarning("[VegetationOptimizer] Clutter optimization failed: " + ex.Message);
            }
        }

        [HarmonyPatch(typeof(TreeBase), "Awake")]
        [HarmonyPostfix]
        private static void TreeBase_Awake_Postfix(TreeBase __instance)
        {
            if (!Enabled || __instance == null) return;

            if (__instance.GetComponent<VegetationOptimizerTag>() == null)
            {
                __instance.gameObject.AddComponent<VegetationOptimizerTag>();
            }
        }
    }
}
