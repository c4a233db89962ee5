/*
 * Creates two Beech1 ZDOs on the ground, 40 m east and 110 m west of the player, and lets 45
 * frames pass so the scene builds their trees. It then picks those trees out by ZDO. The near
 * tree's leaves must carry the tag and emit at a reduced rate; the far tree's must not emit. World
 * and trees are cleaned up in finally.
 */
using System.Linq;
using UnityEngine;
using ValheimEngineOptimizer.Modules;
using Xunit;

namespace ValheimEngineOptimizer.Tests
{
    // Particle systems of world objects the scene creates are tagged; beyond 80 m from the
    // player they stop emitting, nearer they emit at a rate that falls with distance.
    [Collection("Game")]
    public class DistantParticleEmissionTests
    {
        private readonly GameFixture _game;
        public DistantParticleEmissionTests(GameFixture game) { _game = game; }

        [Fact]
        public void DistantTreeLeavesStopEmittingAndNearOnesKeepGoing()
        {
            _game.EnterWorld();
            StandInWorld world = WorldPause.AtBase();
            Vector3 at = Player.m_localPlayer.transform.position;
            ZDO near = ZDOMan.instance.CreateNewZDO(StandInGame.Ground(at + new Vector3(40f, 0f, 0f)), "Beech1".GetStableHashCode());
            ZDO far = ZDOMan.instance.CreateNewZDO(StandInGame.Ground(at + new Vector3(-110f, 0f, 0f)), "Beech1".GetStableHashCode());
            // Frames for the scene to instantiate objects for the new ZDOs and for the emission
            // logic to run.
            GameFixture.Frames(45);
            // Matching by ZDO ignores every other tree already in the world.
            TreeBase[] trees = Object.FindObjectsByType<TreeBase>(FindObjectsSortMode.None).Where(t => t.m_nview.GetZDO() == near || t.m_nview.GetZDO() == far).ToArray();
            try
            {
                ParticleSystem nearLeaves = trees.Single(t => t.m_nview.GetZDO() == near).GetComponentInChildren<ParticleSystem>();
                Assert.NotNull(nearLeaves.GetComponent<VPOParticleOptimizerTag>());
                Assert.True(nearLeaves.emission.enabled);
                // At 40 m, half the 80 m cutoff, the leaves still emit, at a scaled rate inside
                // this band.
                Assert.InRange(nearLeaves.emission.rateOverTimeMultiplier, 4f, 9.9f);
                Assert.False(trees.Single(t => t.m_nview.GetZDO() == far).GetComponentInChildren<ParticleSystem>().emission.enabled);
            }
            finally
            {
                world.enabled = true;
                foreach (TreeBase t in trees) ZNetScene.instance.Destroy(t.gameObject);
            }
        }
    }
}
