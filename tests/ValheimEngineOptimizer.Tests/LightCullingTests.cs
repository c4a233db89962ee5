using UnityEngine;
using ValheimEngineOptimizer.Modules;
using Xunit;

namespace ValheimEngineOptimizer.Tests
{
    // The manager made at the local player's spawn switches off lights that are off-screen or
    // far away, switches them on when they return, and Clear restores what it switched off.
    [Collection("Game")]
    public class LightCullingTests
    {
        private readonly GameFixture _game;
        public LightCullingTests(GameFixture game) { _game = game; }

        private static bool LitAt(Light light, float forward)
        {
            for (int i = 0; i < 3; i++)
            {
                Transform cam = Camera.main.transform;
                light.transform.position = cam.position + cam.forward * forward;
                GameFixture.Frames(1);
            }
            return light.enabled;
        }

        [Fact]
        public void OffScreenAndDistantLightsAreSwitchedOffUntilTheyReturn()
        {
            _game.EnterWorld();
            // A (re)spawn of the local player makes the manager if a session shutdown removed it.
            Player.m_localPlayer.OnSpawned();
            VPOLightCullingManager manager = VPOLightCullingManager.Instance;
            Assert.NotNull(manager);
            var go = new GameObject("test light");
            Light light = go.AddComponent<Light>();
            light.range = 4f;
            try
            {
                manager.ScanSceneLights();
                Assert.True(LitAt(light, 10f));
                Assert.False(LitAt(light, -10f));
                Assert.True(LitAt(light, 10f));
                Assert.False(LitAt(light, VPOLightCullingManager.FarDistance + 10f));
                manager.Clear();
                Assert.True(light.enabled);
                Assert.True(LitAt(light, -10f));
            }
            finally
            {
                Object.Destroy(go);
                manager.ScanSceneLights();
            }
        }
    }
}
