using System.Linq;
using UnityEngine;
using ValheimEngineOptimizer.Modules;
using Xunit;

namespace ValheimEngineOptimizer.Tests
{
    // J26: particle systems of world objects the scene creates are tagged; beyond 80 m from the
    // player they stop emitting, nearer they keep emitting at a rate that falls with distance.
    [Collection("Game")]
    public class J26DistantParticleEmissionTests
    {
        private readonly GameFixture _game;
        public J26DistantParticleEmissionTests(GameFixture game) { _game = game; }

        [Fact]
        public void DistantTreeLeavesStopEmittingAndNearOnesKeepGoing()
        {
            _game.EnterWorld();
            StandInWorld world = WorldPause.AtBase();
            Vector3 at = Player.m_localPlayer.transform.position;
            ZDO near = ZDOMan.instance.CreateNewZDO(StandInGame.Ground(at + new Vector3(40f, 0f, 0f)), "Beech1".GetStableHashCode());
            ZDO far = ZDOMan.instance.CreateNewZDO(StandInGame.Ground(at + new Vector3(-110f, 0f, 0f)), "Beech1".GetStableHashCode());
            try
            {
                GameFixture.Frames(45);
                ParticleSystem nearLeaves = Leaves(near), farLeaves = Leaves(far);
                Assert.NotNull(nearLeaves.GetComponent<VPOParticleOptimizerTag>());
                Assert.False(farLeaves.emission.enabled);
                Assert.True(nearLeaves.emission.enabled);
                Assert.InRange(nearLeaves.emission.rateOverTimeMultiplier, 4f, 9.9f);
            }
            finally
            {
                world.enabled = true;
                foreach (TreeBase t in Object.FindObjectsByType<TreeBase>(FindObjectsSortMode.None))
                    if (t.GetComponent<ZNetView>().GetZDO() == near || t.GetComponent<ZNetView>().GetZDO() == far) ZNetScene.instance.Destroy(t.gameObject);
            }
        }

        private static ParticleSystem Leaves(ZDO zdo) => Object.FindObjectsByType<TreeBase>(FindObjectsSortMode.None)
            .Single(t => t.GetComponent<ZNetView>().GetZDO() == zdo).GetComponentInChildren<ParticleSystem>();
    }
}
