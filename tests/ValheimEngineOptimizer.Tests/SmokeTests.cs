using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace ValheimEngineOptimizer.Tests
{
    // With smoke optimization on, the hearth's smoke puffs get a light, damped body, and the
    // plug-in's own update ages them and removes them once their lifetime and fade are over.
    [Collection("Game")]
    public class SmokeTests
    {
        private readonly GameFixture _game;
        public SmokeTests(GameFixture game) { _game = game; }

        [Fact]
        public void SmokeIsLightAndDampedAndGoesAwayAfterItsLifetime()
        {
            _game.EnterWorld();
            GameFixture.Frames(60);
            Smoke puff = Smoke.GetAllSmoke().Last();
            Rigidbody body = puff.GetComponent<Rigidbody>();
            Assert.Equal(0.05f, body.mass);
            Assert.Equal(1.2f, body.linearDamping);

            Traverse.Create(puff).Field<float>("m_ttl").Value = 0.5f;
            GameFixture.Frames(240);
            Assert.True(puff == null, "the puff outlived its lifetime and fade");
        }
    }
}
