using System.Text.RegularExpressions;
using ValheimEngineOptimizer.Modules;
using Xunit;

namespace ValheimEngineOptimizer.Tests
{
    // J38: with "Log Large Scene Diagnostics" on, the counters are logged every 30 s.
    [Collection("Game")]
    public class J38LargeSceneDiagnosticsTests
    {
        private readonly GameFixture _game;
        public J38LargeSceneDiagnosticsTests(GameFixture game) { _game = game; }

        private static int Lines() => Regex.Matches(GameFixture.Log(), @"Sector scans skipped: [1-9]\d* .*support cache hits: \d+").Count;

        [Fact]
        public void CountersAreLoggedEveryThirtySecondsOnlyWhileOn()
        {
            _game.EnterWorld();
            bool was = LargeSceneConfig.Diagnostics.Value;
            try
            {
                LargeSceneConfig.Diagnostics.Value = false;
                int before = Lines();
                GameFixture.Frames(1900);
                Assert.Equal(before, Lines());
                LargeSceneConfig.Diagnostics.Value = true;
                GameFixture.Frames(1900);
                Assert.Equal(before + 1, Lines());
            }
            finally { LargeSceneConfig.Diagnostics.Value = was; }
        }
    }
}
