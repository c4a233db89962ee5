using System.Text.RegularExpressions;
using UnityEngine;
using ValheimEngineOptimizer.Modules;
using Xunit;

namespace ValheimEngineOptimizer.Tests
{
    // With "Log Large Scene Diagnostics" on, the counters are logged every 30 s.
    [Collection("Game")]
    public class LargeSceneDiagnosticsTests
    {
        private readonly GameFixture _game;
        public LargeSceneDiagnosticsTests(GameFixture game) { _game = game; }

        // Four slow frames of 10 s each: 40 s of real time, little of the game's.
        private static void FortySeconds() { for (int i = 0; i < 4; i++) EngineLoop.RunFrame(10f); }

        private static int Lines() => Regex.Matches(GameFixture.Log(), @"Sector scans skipped: \d+ .*support cache hits: \d+").Count;

        [Fact]
        public void CountersAreLoggedEveryThirtySecondsOnlyWhileOn()
        {
            _game.EnterWorld();
            bool was = LargeSceneConfig.Diagnostics.Value;
            try
            {
                LargeSceneConfig.Diagnostics.Value = false;
                int before = Lines();
                FortySeconds();
                Assert.Equal(before, Lines());
                LargeSceneConfig.Diagnostics.Value = true;
                FortySeconds();
                Assert.Equal(before + 1, Lines());
            }
            finally { LargeSceneConfig.Diagnostics.Value = was; }
        }
    }
}
