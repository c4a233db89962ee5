/*
 * Counts how often the fixed-step loop runs probe characters held at set distances behind the
 * player, and how much time they receive. Run creates the probes at the player, moves them to
 * their distances on every one of 60 frames, then destroys them. The tests compare step counts and
 * summed dt between near and far probes, and with the module off.
 */
using UnityEngine;
using ValheimEngineOptimizer.Modules;
using Xunit;

namespace ValheimEngineOptimizer.Tests
{
    // The game's fixed-step loop steps a creature far from the player a quarter as often,
    // with the skipped time handed on; one near the player steps every time.
    [Collection("Game")]
    public class CharacterPhysicsLODTests
    {
        private readonly GameFixture _game;
        public CharacterPhysicsLODTests(GameFixture game) { _game = game; }

        /// <summary>
        /// Overriding UpdateCharacter makes every step visible: Steps counts calls and Time sums
        /// the dt handed in, so time carried over from skipped steps shows up here.
        /// </summary>
        public class StepProbe : Character
        {
            public int Steps;
            public float Time;
            protected override void UpdateCharacter(float dt) { Steps++; Time += dt; }
        }

        internal static StepProbe Probe(Vector3 pos)
        {
            var go = new GameObject("probe");
            go.transform.position = pos;
            go.AddComponent<ZNetView>();
            var probe = go.AddComponent<StepProbe>();
            probe.m_faction = Character.Faction.AnimalsVeg; // nobody fights it
            return probe;
        }

        // Runs one second (50 fixed steps) with probes at the given distances from the player.
        internal static StepProbe[] Run(params float[] distances)
        {
            var probes = new StepProbe[distances.Length];
            for (int i = 0; i < probes.Length; i++) probes[i] = Probe(Player.m_localPlayer.transform.position);
            // The callback runs each frame and puts every probe back at its distance, along -z
            // from wherever the player is now.
            StandInGame.RunFrames(60, _ =>
            {
                for (int i = 0; i < probes.Length; i++)
                    probes[i].transform.position = Player.m_localPlayer.transform.position + new Vector3(0f, 0f, -distances[i]);
            });
            foreach (StepProbe p in probes) ZNetScene.instance.Destroy(p.gameObject);
            return probes;
        }

        [Fact]
        public void DistantCreatureStepsAtAQuarterRateWithTheSkippedTime()
        {
            _game.EnterWorld();
            StepProbe[] p = Run(2f, 100f);
            // One second of 0.02 s steps is 50; the range allows for frame timing at the edges.
            Assert.InRange(p[0].Steps, 48, 51);
            // A quarter of 50 is 12.5.
            Assert.InRange(p[1].Steps, 11, 14);
            // The skipped time arrives with the next step, so the far total may trail by at most
            // the last three skipped steps: 3 × 0.02 = 0.06 s, inside the 0.07 margin.
            Assert.InRange(p[1].Time, p[0].Time - 0.07f, p[0].Time + 0.01f);
        }

        [Fact]
        public void RateFallsInProportionBetweenNearAndFarAndNotWhenOff()
        {
            _game.EnterWorld();
            // At 32 m about half the near rate, 25 of 50.
            Assert.InRange(Run(32f)[0].Steps, 23, 27);
            CharacterPhysicsLODPatches.Enabled = false;
            // With the module off even a probe at 100 m must step every time.
            try { Assert.InRange(Run(100f)[0].Steps, 48, 51); }
            finally { CharacterPhysicsLODPatches.Enabled = true; }
        }
    }
}
