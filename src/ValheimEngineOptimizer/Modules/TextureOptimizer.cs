/*
 * Sets Unity's texture quality settings each time ZNetScene wakes. It turns on either mipmap
 * streaming with a memory budget, or, when streaming is off, a fixed global mipmap limit derived
 * from a downscale multiplier.
 */
using HarmonyLib;
using System;
using UnityEngine;

namespace ValheimEngineOptimizer.Modules
{
    public static class TextureOptimizer
    {
        public static bool MipmapStreamingEnabled = true;
        /// <summary>
        /// Zero or less picks a budget from the reported video memory.
        /// </summary>
        public static int MipmapStreamingBudgetMB = 0;
        public static int MipmapStreamingMaxLevelReduction = 2;
        public static bool TextureOptimizationEnabled = false;
        public static float TextureDownscaleMultiplier = 0.5f;

        public static void ApplyTextureQuality()
        {
            if (MipmapStreamingEnabled)
            {
                QualitySettings.streamingMipmapsActive = true;
                QualitySettings.streamingMipmapsAddAllCameras = true;
                // Clamped to 0..4 levels of mip reduction under memory pressure.
                QualitySettings.streamingMipmapsMaxLevelReduction = Mathf.Clamp(MipmapStreamingMaxLevelReduction, 0, 4);
                QualitySettings.streamingMipmapsRenderersPerFrame = 512;

                int budgetMB = MipmapStreamingBudgetMB;
                if (budgetMB <= 0)
                {
                    // Example: 3072 MB gives 256, while 6144 MB and exactly 8192 MB give 512, and
                    // 12288 MB gives 1024.
                    int vramMB = SystemInfo.graphicsMemorySize;
                    if (vramMB < 4096)
                        budgetMB = 256;
                    else if (vramMB <= 8192)
                        budgetMB = 512;
                    else
                        budgetMB = 1024;
                }
                QualitySettings.streamingMipmapsMemoryBudget = budgetMB;

                // With streaming enabled, we usually set the limit to 0 (full resolution) 
                // to let the streaming system handle it based on budget.
                QualitySettings.globalTextureMipmapLimit = 0;
                return;
            }

            // Reached only with streaming off; the limit is then either reset to full resolution
            // or derived from the multiplier.
            QualitySettings.streamingMipmapsActive = false;

            if (!TextureOptimizationEnabled)
            {
                QualitySettings.globalTextureMipmapLimit = 0;
                return;
            }

            // Example: 0.5 maps to limit 1, 0.3 maps to 2, and 0.9 maps to 0.
            float multiplier = TextureDownscaleMultiplier;
            int limit = 0;

            if (multiplier < 0.35f)
            {
                limit = 2; // Quarter resolution
            }
            else if (multiplier < 0.85f)
            {
                limit = 1; // Half resolution
            }
            else
            {
                limit = 0; // Full resolution
            }

            QualitySettings.globalTextureMipmapLimit = limit;
        }
    }

    [HarmonyPatch]
    public static class TexturePatches
    {
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        [HarmonyPostfix]
        private static void OnZNetSceneAwake()
        {
            TextureOptimizer.ApplyTextureQuality();
        }
    }
}
