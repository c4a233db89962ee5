using System.Linq;
using UnityEngine;
using ValheimEngineOptimizer.Modules;
using Xunit;

namespace ValheimEngineOptimizer.Tests
{
    // When the world's clutter system wakes, its draw distance and per-patch amounts are
    // scaled down (never below one), and every tree gets the vegetation tag.
    [Collection("Game")]
    public class ClutterAndTreeOptimizerTests
    {
        private readonly GameFixture _game;
        public ClutterAndTreeOptimizerTests(GameFixture game) { _game = game; }

        [Fact]
        public void ClutterIsThinnedAndTreesAreTagged()
        {
            _game.EnterWorld();
            ClutterSystem clutter = ClutterSystem.instance;
            Assert.Equal(40f * 0.85f, clutter.m_distance, 3);
            Assert.Equal(new[] { 19, 6 }, clutter.m_clutter.Select(c => c.m_amount));
            TreeBase[] trees = Object.FindObjectsByType<TreeBase>(FindObjectsSortMode.None);
            Assert.NotEmpty(trees);
            Assert.All(trees, t => Assert.NotNull(t.GetComponent<VegetationOptimizerTag>()));
        }
    }
}
