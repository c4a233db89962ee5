using System.Collections.Generic;
using UnityEngine;
using ValheimEngineOptimizer.Modules;
using Xunit;

namespace ValheimEngineOptimizer.Tests
{
    // The game's per-frame AI update runs less often for a creature far from the player that
    // is idle, every frame near the player or when alerted; path searches are limited per frame
    // and a creature's last path is reused.
    [Collection("Game")]
    public class AIThrottlingTests
    {
        private readonly GameFixture _game;
        public AIThrottlingTests(GameFixture game) { _game = game; }

        /// <summary>
        /// Counts Think calls and sums their dt, so throttling shows as fewer calls that still add
        /// up to about the same total time.
        /// </summary>
        public class ThinkProbe : BaseAI
        {
            public int Thinks;
            public float Time;
            protected override void Think(float dt) { Thinks++; Time += dt; }
        }

        [Fact]
        public void DistantIdleCreatureThinksLessOftenThanNearOrAlertedOnes()
        {
            _game.EnterWorld();
            float[] distances = { 2f, 100f, 100f };
            var probes = new ThinkProbe[3];
            for (int i = 0; i < 3; i++) probes[i] = CharacterPhysicsLODTests.Probe(Player.m_localPlayer.transform.position).gameObject.AddComponent<ThinkProbe>();
            // Reapplied every frame, so the probes stay 2, 100 and 100 units along negative z from
            // the player, with the last one alerted.
            StandInGame.RunFrames(60, _ =>
            {
                probes[2].SetAlerted(true);
                for (int i = 0; i < 3; i++) probes[i].transform.position = Player.m_localPlayer.transform.position + new Vector3(0f, 0f, -distances[i]);
            });
            // Destroyed before the asserts, so a failing assert leaves no probes behind.
            foreach (ThinkProbe p in probes) ZNetScene.instance.Destroy(p.gameObject);
            Assert.Equal(60, probes[0].Thinks);
            // 15 of 60 frames is about every fourth frame, and the check on summed dt shows that
            // the skipped time is passed on rather than lost.
            Assert.InRange(probes[1].Thinks, 14, 16);
            Assert.InRange(probes[1].Time, probes[0].Time - 0.06f, probes[0].Time + 0.001f);
            Assert.Equal(60, probes[2].Thinks);
        }

        [Fact]
        public void SearchesOverTheFrameLimitFailWhileCachedPathsAreStillReused()
        {
            _game.EnterWorld();
            Vector3 from = Player.m_localPlayer.transform.position, to = from + new Vector3(0.5f, 0f, 0.5f);
            for (int i = 0; i < 300 && !Pathfinding.instance.FindPath(from, to, new List<Vector3>(), Pathfinding.AgentType.Humanoid); i++) GameFixture.Frames(1);
            int limit = PathfindingScheduler.MaxRequestsPerFrame;
            // This limit is a static shared by all tests, so it is restored in finally even if an
            // assert fails.
            PathfindingScheduler.MaxRequestsPerFrame = 20;
            try
            {
                GameFixture.Frames(1);
                var found = new List<List<Vector3>>();
                for (int i = 0; i < 30; i++)
                {
                    var path = new List<Vector3>();
                    if (Pathfinding.instance.FindPath(from, to, path, Pathfinding.AgentType.Humanoid)) found.Add(path);
                }
                Assert.InRange(found.Count, 10, 20);
                // found[0] already holds a path, so a start 1 unit away still succeeds after the
                // frame's budget is spent, while a start 3 units away does not.
                Assert.True(Pathfinding.instance.FindPath(from + Vector3.right, to, found[0], Pathfinding.AgentType.Humanoid));
                Assert.NotEmpty(found[0]);
                Assert.False(Pathfinding.instance.FindPath(from + Vector3.right * 3f, to, found[0], Pathfinding.AgentType.Humanoid));
                GameFixture.Frames(1);
                Assert.True(Pathfinding.instance.FindPath(from, to, new List<Vector3>(), Pathfinding.AgentType.Humanoid));
            }
            finally { PathfindingScheduler.MaxRequestsPerFrame = limit; }
        }
    }
}
