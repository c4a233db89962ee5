using HarmonyLib;
using UnityEngine;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace ValheimEngineOptimizer.Modules
{
    [HarmonyPatch]
    public static class SceneLoaderPatch
    {
        // Skip intro videos
        public static bool SkipIntro = true;

        [HarmonyPatch(typeof(SceneLoader), "Start")]
        [HarmonyPrefix]
        private static void SceneLoader_Start_Prefix(SceneLoader __instance)
        {
            // Runs before Start reads these fields, so the logo, save notification and health
            // warning screens are skipped.
            if (!SkipIntro || __instance == null) return;
            
            // Set backing fields to false to prevent SceneLoader from playing intro videos
            var t = Traverse.Create(__instance);
            t.Field("_showLogos").SetValue(false);
            t.Field("_showSaveNotification").SetValue(false);
            t.Field("_showHealthWarning").SetValue(false);
        }

        [HarmonyPatch(typeof(FejdStartup), "Start")]
        [HarmonyPrefix]
        private static void FejdStartup_Start_Prefix()
        {
            // Marking the game as started once and clearing the startup intro stops the intro
            // cinematic on the main menu.
            if (!SkipIntro) return;
            
            // Force Valheim to think the intro has already played once
            Game.m_hasStartedOnce = true;
            if (CinematicsManager.s_instance != null)
            {
                CinematicsManager.s_instance.m_introOnStartup = false;
            }
        }
    }
}
