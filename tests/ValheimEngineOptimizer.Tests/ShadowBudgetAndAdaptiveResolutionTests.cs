using System.Linq;
using UnityEngine;
using ValheimEngineOptimizer.Modules;
using Xunit;

namespace ValheimEngineOptimizer.Tests
{
    // In the world the shadow budget caps shadow distance and shadow-casting point lights and
    // hands both back when switched off; adaptive resolution leaves the resolution alone because the
    // engine reports no GPU frame time.
    [Collection("Game")]
    public class ShadowBudgetAndAdaptiveResolutionTests
    {
        private readonly GameFixture _game;
        public ShadowBudgetAndAdaptiveResolutionTests(GameFixture game) { _game = game; }

        [Fact]
        public void ShadowsAreCappedAndHandedBackWhileResolutionWaitsForGpuTimings()
        {
            _game.EnterWorld();
            GameFixture.Frames(130);
            Assert.Equal(80f, QualitySettings.shadowDistance);
            Assert.Equal(2, LightLod.m_shadowLimit);
            Assert.InRange(Object.FindObjectsByType<Light>(FindObjectsSortMode.None).Count(l => l.shadows != LightShadows.None), 0, 2);
            Assert.False(SceneGpuBudgetManager.GpuTimingsAvailable);

            try
            {
                LargeSceneConfig.ShadowBudget.Value = false;
                GameFixture.Frames(1);
                Assert.Equal(150f, QualitySettings.shadowDistance);
                Assert.Equal(8, LightLod.m_shadowLimit);
            }
            finally { LargeSceneConfig.ShadowBudget.Value = true; }
        }
    }
}
