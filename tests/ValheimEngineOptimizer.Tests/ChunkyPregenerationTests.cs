/*
 * Teleports the player 2000 m to fresh ground, then drives frames by hand. Each frame it watches
 * the zones up to four away from the player's zone but outside m_activeArea. Step records each
 * newly generated zone in order and asserts at most one appears per frame. Slow frames must add
 * nothing, then fast frames must add several, nearest first. The player is teleported home in
 * finally.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ValheimEngineOptimizer.Modules;
using Xunit;

namespace ValheimEngineOptimizer.Tests
{
    // In a new area, the zones beyond the game's own active area get generated one by one,
    // nearest first, one every GenDelay seconds, and not while the frame rate is under MinFPS.
    [Collection("Game")]
    public class ChunkyPregenerationTests
    {
        private readonly GameFixture _game;
        public ChunkyPregenerationTests(GameFixture game) { _game = game; }

        static void Teleport(Player p, Vector3 pos)
        {
            p.TeleportTo(pos, Quaternion.identity, true);
            // Waits up to 600 frames for the teleport to finish.
            for (int i = 0; i < 600 && p.IsTeleporting(); i++) GameFixture.Frames(1);
        }

        [Fact]
        public void ZonesAroundThePlayerAreGeneratedOneByOneNearestFirstAndPausedUnderMinFps()
        {
            _game.EnterWorld();
            Player player = Player.m_localPlayer;
            Vector3 home = player.transform.position;
            Teleport(player, home + new Vector3(2000f, 0f, 0f));
            try
            {
                Vector3 spot = player.transform.position;
                Vector2s c = ZoneSystem.GetZone(spot);
                var outer = new List<Vector2s>();
                for (int dy = -4; dy <= 4; dy++)
                    for (int dx = -4; dx <= 4; dx++)
                        if (Math.Max(Math.Abs(dx), Math.Abs(dy)) > ZoneSystem.instance.m_activeArea) outer.Add(new Vector2s(c.x + dx, c.y + dy));
                // Zones already generated before any frame sit at the front of order.
                var order = outer.FindAll(id => ZoneSystem.instance.IsZoneGenerated(id));
                // The player is pinned to spot every frame so c stays the centre of generation.
                Action<float> frame = dt => { player.transform.position = spot; EngineLoop.RunFrame(dt); };
                Func<int> step = () =>
                {
                    int before = order.Count;
                    foreach (Vector2s id in outer) if (!order.Contains(id) && ZoneSystem.instance.IsZoneGenerated(id)) order.Add(id);
                    Assert.InRange(order.Count - before, 0, 1);
                    return order.Count;
                };
                // Five slow frames before the baseline; anything they add counts toward start, not
                // against the pause.
                for (int i = 0; i < 5; i++) { frame(1f / 20f); step(); }
                int start = order.Count;
                // 90 frames at 20 fps, 4.5 s, must generate nothing.
                for (int i = 0; i < 90; i++) { frame(1f / 20f); step(); }
                Assert.Equal(start, order.Count);
                // 180 frames at 60 fps, 3 s, must generate 5 to 9 zones.
                for (int i = 0; i < 180; i++) { frame(1f / 60f); step(); }
                Assert.InRange(order.Count - start, 5, 9);
                // Starts after start, since the earlier entries include zones generated before the
                // test.
                for (int i = start + 1; i < order.Count; i++)
                    Assert.True(Dist2(order[i], c) >= Dist2(order[i - 1], c), "nearest first");
            }
            finally { Teleport(player, home); }
        }

        /// <summary>
        /// Squared distance in zone units is enough for ordering.
        /// </summary>
        static int Dist2(Vector2s a, Vector2s c) => (a.x - c.x) * (a.x - c.x) + (a.y - c.y) * (a.y - c.y);
    }
}
