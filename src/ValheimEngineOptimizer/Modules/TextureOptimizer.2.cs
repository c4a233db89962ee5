using HarmonyLib;
using UnityEngine;

namespace ValheimEngineOptimizer.Modules
{
    /// <summary>
    /// Texture memory optimization for Valheim.
    /// Uses streaming mipmaps to reduce texture memory with minimal quality impact.
    /// </summary>
    public static class TextureOptimizer
    {
        // Config values
        public static bool MipmapStreamingEnabled = true;
        /// <summary>
        /// Auto budget: below 4096 MB of VRAM gives 256 MB, up to 8192 gives 512, above gives 1024.
        /// </summary>
        public static int MipmapStreamingBudgetMB = 0; // 0 = auto (based on VRAM)
        public static int MipmapStreamingMaxLevelReduction = 2;
        public static bool TextureOptimizationEnabled = false;
        public static float TextureDownscaleMultiplier = 0.5f;

        /// <summary>
        /// Apply texture quality settings to Unity.
        /// Enables streaming mipmaps which load high-res only when visible.
        /// </summary>
        public static void ApplyTextureQuality()
        {
            if (MipmapStreamingEnabled)
            {
                // Enable streaming mipmaps - loads high-res only when visible
                QualitySettings.streamingMipmapsActive = true;
                QualitySettings.streamingMipmapsAddAllCameras = true;
                // Clamped to 0..4 levels of mip reduction under memory pressure.
                QualitySettings.streamingMipmapsMaxLevelReduction = Mathf.Clamp(MipmapStreamingMaxLevelReduction, 0, 4);
                QualitySettings.streamingMipmapsRenderersPerFrame = 512;
                
                // Budget for mipmap streaming (auto = chosen by VRAM size)
                int budgetMB = MipmapStreamingBudgetMB;
                if (budgetMB <= 0)
                {
                    int gpuMemory = SystemInfo.graphicsMemorySize;
                    if (gpuMemory < 4096)
                        budgetMB = 256;
                    else if (gpuMemory <= 8192)
                        budgetMB = 512;
                    else
                        budgetMB = 1024;
                }
                QualitySettings.streamingMipmapsMemoryBudget = (float)budgetMB;
                
                // Keep globalTextureMipmapLimit = 0 for full quality when visible
                QualitySettings.globalTextureMipmapLimit = 0;
            }
            else
            {
                // If streaming is off, allow global quality downscaling
                QualitySettings.streamingMipmapsActive = false;

                if (!TextureOptimizationEnabled)
                {
                    QualitySettings.globalTextureMipmapLimit = 0;
                    return;
                }

                float downscale = TextureDownscaleMultiplier;
                int mipLimit = 0;
                // Each mip level halves width and height: below 0.35 drops two levels, below 0.85
                // one level.
                if (downscale < 0.35f)
                    mipLimit = 2; // 1/16 resolution
                else if (downscale < 0.85f)
                    mipLimit = 1; // 1/4 resolution
                else
                    mipLimit = 0; // Full resolution

                QualitySettings.globalTextureMipmapLimit = mipLimit;
            }
        }
    }

    /// <summary>
    /// Harmony patches to apply the texture quality settings.
    /// </summary>
    [HarmonyPatch]
    public static class TexturePatches
    {
        /// <summary>
        /// Patch ZNetScene.Awake to apply texture quality when the scene starts.
        /// ZNetScene is created when a server or client starts, making it an ideal hook point.
        /// </summary>
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        [HarmonyPostfix]
        private static void OnZNetSceneAwake()
        {
            // Runs again on each scene start, so config changes made before a new session take
            // effect.
            TextureOptimizer.ApplyTextureQuality();
        }
    }
}
