/*
 * Checks that the plug-in's texture settings drive Unity's QualitySettings: by default mipmap
 * streaming is on with the configured memory budget and no global mip limit, while streaming off
 * with texture optimization on switches to a global mipmap limit that follows the downscale
 * multiplier.
 */
using UnityEngine;
using Xunit;

namespace ValheimEngineOptimizer.Tests
{
    // Mipmap streaming with its budget, or with streaming off a static downscale whose
    // multiplier, changed while running, sets the global mipmap limit.
    [Collection("Game")]
    public class TextureQualityTests
    {
        public TextureQualityTests(GameFixture game) { game.EnterWorld(); }

        [Fact]
        public void StreamingOrStaticDownscaleFollowTheSettings()
        {
            // These first asserts expect the default config, with streaming on and optimization
            // off.
            Assert.True(QualitySettings.streamingMipmapsActive);
            Assert.Equal(Plugin.MipmapStreamingBudgetMB.Value, QualitySettings.streamingMipmapsMemoryBudget);
            Assert.Equal(0, QualitySettings.globalTextureMipmapLimit);
            try
            {
                // No frames pass between each change and its assert, so the test expects each
                // setting to apply at once.
                Plugin.MipmapStreamingEnabled.Value = false;
                Plugin.TextureOptimizationEnabled.Value = true;
                Assert.False(QualitySettings.streamingMipmapsActive);
                Assert.Equal(1, QualitySettings.globalTextureMipmapLimit);
                Plugin.TextureDownscaleMultiplier.Value = 0.3f;
                Assert.Equal(2, QualitySettings.globalTextureMipmapLimit);
            }
            finally
            {
                Plugin.TextureDownscaleMultiplier.Value = 0.5f;
                Plugin.TextureOptimizationEnabled.Value = false;
                Plugin.MipmapStreamingEnabled.Value = true;
            }
        }
    }
}
