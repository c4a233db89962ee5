using System.Linq;
using HarmonyLib;
using ValheimEngineOptimizer.Modules;
using Xunit;

namespace ValheimEngineOptimizer.Tests
{
    // With "Structure Dependency Cache" on, WearNTear.UpdateSupport is skipped while a piece and
    // its neighbours are unchanged, and runs again once a neighbour changes.
    [Collection("Game")]
    public class StructureSupportCacheTests
    {
        private readonly GameFixture _game;
        public StructureSupportCacheTests(GameFixture game) { _game = game; }

        [Fact]
        public void SupportIsReusedWhileNeighboursAreUnchangedAndRecomputedAfterAChange()
        {
            _game.EnterWorld();
            StandInWorld world = WorldPause.AtBase();
            var all = WearNTear.GetAllInstances().ToList();
            try
            {
                long hits = StructureOptimizerPatches.CacheHits;
                GameFixture.Frames(90);
                Assert.True(StructureOptimizerPatches.CacheHits > hits, "no support result was reused");

                // A piece resting on others loses its support once they stop carrying load.
                WearNTear carried = all.First(w => w.GetSupport() > 0f && w.GetSupport() < w.GetMaxSupport());
                foreach (WearNTear w in all) if (w != carried) w.m_supports = false;
                GameFixture.Frames(45);
                Assert.Equal(0f, Traverse.Create(carried).Field<float>("m_support").Value);
            }
            finally
            {
                foreach (WearNTear w in all) if (w != null) w.m_supports = true;
                world.enabled = true;
            }
        }
    }
}
