using System;
using UnityEngine;
using ValheimEngineOptimizer.Modules;
using Xunit;

namespace ValheimEngineOptimizer.Tests
{
    // J10: with GC control on, a collection asked for while the player is busy is skipped.
    [Collection("Game")]
    public class J10GCControlTests
    {
        public J10GCControlTests(GameFixture game) { game.EnterWorld(); }

        private static bool Collects()
        {
            int before = GC.CollectionCount(GC.MaxGeneration);
            GC.Collect();
            return GC.CollectionCount(GC.MaxGeneration) > before;
        }

        [Fact]
        public void CollectionIsSkippedWhileThePlayerMoves()
        {
            Player p = Player.m_localPlayer;
            Vector3 dir = p.GetMoveDir();
            try
            {
                p.SetMoveDir(Vector3.forward);
                Assert.False(Collects());
                Plugin.GcControlEnabled.Value = false;
                Assert.True(Collects());
            }
            finally
            {
                Plugin.GcControlEnabled.Value = true;
                p.SetMoveDir(dir);
            }
        }
    }
}
