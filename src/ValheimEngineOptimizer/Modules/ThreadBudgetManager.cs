/*
 * Raises the priority of the thread that runs the FejdStartup Awake postfix to AboveNormal when
 * both flags are on, and logs a warning if the runtime refuses.
 */
using HarmonyLib;
using System;
using System.Threading;
using UnityEngine;
using ThreadPriority = System.Threading.ThreadPriority;

namespace ValheimEngineOptimizer.Modules
{
    public static class ThreadBudgetManager
    {
        public static bool Enabled = true;
        public static bool OptimizeWorkerPriorities = true;

        public static void ApplyThreadPriorities()
        {
            if (!Enabled || !OptimizeWorkerPriorities) return;

            try
            {
                // Elevate main thread timing priority so Unity's frame loop doesn't get starved by workers
                Thread.CurrentThread.Priority = ThreadPriority.AboveNormal;
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[ThreadBudgetManager] Could not set main thread priority: {ex.Message}");
            }
        }
    }

    [HarmonyPatch]
    public static class ThreadBudgetPatches
    {
        /// <summary>
        /// Awake is called on Unity's main thread, so Thread.CurrentThread here is that thread.
        /// </summary>
        [HarmonyPatch(typeof(FejdStartup), "Awake")]
        [HarmonyPostfix]
        private static void OnStartupAwake()
        {
            ThreadBudgetManager.ApplyThreadPriorities();
        }
    }
}
