/*
 * Checks the config against the module statics it drives. A value saved under an old translated
 * section and key reaches the English entry and TorchOptimizer. Presets, applied directly or
 * chosen through SelectedPreset, rewrite the entries they cover. Changing an entry updates its
 * module at once. Tests that change settings run inside WithSettingsRestored, and the checks after
 * it show the values came back.
 */
using ValheimEngineOptimizer.Modules;
using ValheimEngineOptimizer.Modules.AutoProfile;
using Xunit;

namespace ValheimEngineOptimizer.Tests
{
    // Localized names and migration, presets, live settings.
    [Collection("Game")]
    public class ConfigTests
    {
        public ConfigTests(GameFixture game) { }

        [Fact]
        public void ValueSavedUnderTranslatedNameReachesEnglishEntry()
        {
            // GameFixture seeded the config file with the Russian section and key.
            Assert.Equal(1.5f, Plugin.TorchParticleLifetime.Value);
            Assert.Equal(1.5f, TorchOptimizer.TorchParticleLifetime);
        }

        [Fact]
        public void PresetWritesItsTableAndChoice()
        {
            GameFixture.WithSettingsRestored(() =>
            {
                AutoOptimizationManager.ApplyPreset(OptimizationPreset.Potato, saveAsync: false);
                Assert.Equal(OptimizationPreset.Potato, AutoOptimizationManager.SelectedPreset.Value);
                Assert.Equal(2, Plugin.MaxPathRequestsPerFrame.Value);
                Assert.Equal(0.4f, Plugin.TorchParticleLifetime.Value);
                Assert.Equal(0.4f, TorchOptimizer.TorchParticleLifetime);
                // Switching straight from Potato to High shows a preset overwrites values another
                // preset set.
                AutoOptimizationManager.ApplyPreset(OptimizationPreset.High, saveAsync: false);
                Assert.Equal(8, Plugin.MaxPathRequestsPerFrame.Value);
            });
            // Restored to the 1.5 the fixture seeded, not left at Potato's 0.4.
            Assert.Equal(1.5f, Plugin.TorchParticleLifetime.Value);
        }

        [Fact]
        public void ChangedSettingReachesItsModuleWhileRunning()
        {
            GameFixture.WithSettingsRestored(() =>
            {
                Plugin.SkipIntro.Value = false;
                Assert.False(SceneLoaderPatch.SkipIntro);
                Plugin.MaxPathRequestsPerFrame.Value = 3;
                Assert.Equal(3, PathfindingScheduler.MaxRequestsPerFrame);
                // Choosing a preset in the file applies its table.
                AutoOptimizationManager.SelectedPreset.Value = OptimizationPreset.Potato;
                Assert.Equal(2, Plugin.MaxPathRequestsPerFrame.Value);
            });
            // Restoring the entry also pushes true back into the module static.
            Assert.True(SceneLoaderPatch.SkipIntro);
        }
    }
}
