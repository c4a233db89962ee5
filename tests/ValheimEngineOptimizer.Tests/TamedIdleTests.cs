using System.Linq;
using UnityEngine;
using ValheimEngineOptimizer.Modules;
using Xunit;

namespace ValheimEngineOptimizer.Tests
{
    // A tamed creature in a base, out of combat and away from players, falls asleep (AI off,
    // physics step skipped) and wakes as soon as a player comes close.
    [Collection("Game")]
    public class TamedIdleTests
    {
        private readonly GameFixture _game;
        public TamedIdleTests(GameFixture game) { _game = game; }

        [Fact]
        public void TamedCreatureSleepsWhenIdleInBaseAndWakesWhenThePlayerComes()
        {
            _game.EnterWorld();
            // The world's raids keep the wolves fighting: pause it and clear the raiders.
            StandInWorld world = WorldPause.AtBase();
            try
            {
                foreach (Character c in Character.GetAllCharacters().Where(c => c.GetComponent<MonsterAI>() != null && !c.IsTamed()).ToList())
                    ZNetScene.instance.Destroy(c.gameObject);
                // A rigidbody made kinematic since spawn is what wake-up puts back.
                foreach (Character c in Character.GetAllCharacters().Where(c => c.IsTamed()))
                    c.GetComponent<Rigidbody>().isKinematic = true;
                Player player = Player.m_localPlayer;
                player.transform.position = StandInGame.Ground(world.m_base + new Vector3(0f, 0f, 20f));
                Character wolf = null;
                for (int i = 0; i < 1200 && wolf == null; i++)
                {
                    GameFixture.Frames(1);
                    wolf = Character.GetAllCharacters().FirstOrDefault(TamedIdleOptimizer.IsSleeping);
                }
                Assert.NotNull(wolf);
                Assert.False(wolf.GetComponent<BaseAI>().enabled);

                player.transform.position = wolf.transform.position + Vector3.right * 2f;
                GameFixture.Frames(1);
                Assert.False(TamedIdleOptimizer.IsSleeping(wolf));
                Assert.True(wolf.GetComponent<BaseAI>().enabled);
                Assert.True(wolf.GetComponent<Rigidbody>().isKinematic);
            }
            finally
            {
                foreach (Character c in Character.GetAllCharacters().Where(c => c.IsTamed()))
                    c.GetComponent<Rigidbody>().isKinematic = false;
                world.enabled = true;
            }
        }
    }
}
