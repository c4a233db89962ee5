using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;
using HarmonyLib;
using UnityEngine;

namespace ValheimEngineOptimizer.Modules
{
    /// <summary>
    /// Static switches read once per call; with either flag false the thread priority is left
    /// untouched.
    /// </summary>
    public static class ThreadBudgetManager
    {
        public static bool Enabled = true;
        public static bool OptimizeWorkerPriorities = true;

        public static void ApplyThreadPriorities()
        {
            if (!Enabled || !OptimizeWorkerPriorities) return;

            // Setting priority can throw on some platforms, so failure is logged as a warning and
            // startup goes on at normal priority.
            try
            {
                // Raise the main thread's scheduling priority
                Thread.CurrentThread.Priority = ThreadPriority.AboveNormal;
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[ThreadBudgetManager] Could not set main thread priority: " + ex.Message);
            }
        }
    }

    [HarmonyPatch]
    public static class ThreadBudgetPatches
    {
        // FejdStartup awakes early during game load
        [HarmonyPatch(typeof(FejdStartup), "Awake")]
        [HarmonyPostfix]
        private static void OnStartupAwake()
        {
            // Runs on the thread that calls FejdStartup.Awake, which is the thread whose priority
            // gets raised.
            ThreadBudgetManager.ApplyThreadPriorities();
        }
    }
}
