using System;
using System.Reflection;
using UnityEngine;
using ValheimEngineOptimizer.Modules;
using Xunit;

namespace ValheimEngineOptimizer.Tests
{
    // With GC control on, a collection asked for while the player is busy is skipped.
    [Collection("Game")]
    public class GCControlTests
    {
        public GCControlTests(GameFixture game) { game.EnterWorld(); }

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

        // The 45 s watchdog ends low-latency mode for good while the player stays busy.
        [Fact]
        public void LowLatencyModeStaysOffAfterItsTimeCapWhileThePlayerStaysBusy()
        {
            FieldInfo inLowLatency = typeof(GCPatches).GetField("_isInLowLatency", BindingFlags.NonPublic | BindingFlags.Static);
            StandInWorld world = WorldPause.AtBase();
            Player p = Player.m_localPlayer;
            try
            {
                GameFixture.Frames(1); // an idle frame rearms a watchdog that earlier tests ran out
                p.SetMoveDir(Vector3.forward);
                GameFixture.Frames(1);
                Assert.True((bool)inLowLatency.GetValue(null));
                for (int i = 0; i < 100; i++) EngineLoop.RunFrame(0.5f);
                Assert.False((bool)inLowLatency.GetValue(null));
            }
            finally
            {
                p.SetMoveDir(Vector3.zero);
                world.enabled = true;
            }
        }
    }
}
