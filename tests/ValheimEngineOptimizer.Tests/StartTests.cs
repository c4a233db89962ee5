/*
 * Checks, without entering a world, what startup left behind: the initialization line and the
 * patch summary in the log, plus sections and the default hotkey in the written config file.
 */
using System.IO;
using Xunit;

namespace ValheimEngineOptimizer.Tests
{
    // The loader creates Plugin, which binds its settings, saves them and patches the game.
    [Collection("Game")]
    public class StartTests
    {
        private readonly GameFixture _game;
        public StartTests(GameFixture game) { _game = game; }

        [Fact]
        public void LoaderStartsPluginWhichSavesItsSettingsAndPatchesTheGame()
        {
            string log = GameFixture.Log();
            Assert.Contains("v8.3.4 initializing", log);
            // Requires a positive patch count with no leading zero, and 0 in the parenthesized
            // field.
            Assert.Matches(@"применены: [1-9]\d* \(Изолировано: 0\)", log);
            string cfg = File.ReadAllText(GameFixture.ConfigPath);
            Assert.Contains("[2. UI & General]", cfg);
            Assert.Contains("Settings Menu Hotkey = F8", cfg);
            Assert.Contains("[11. Large Scene Optimizations]", cfg);
        }
    }
}
