using UnityEngine;
using Xunit;

namespace ValheimEngineOptimizer.Tests
{
    // With "Vanilla Camera Caching" the game's camera and frustum queries are answered from
    // one lookup per frame; off, every call computes them afresh.
    [Collection("Game")]
    public class CameraCacheTests
    {
        public CameraCacheTests(GameFixture game) { game.EnterWorld(); }

        [Fact]
        public void FrustumPlanesAreComputedOncePerFrame()
        {
            var sphere = new BoundingSphere(Camera.main.transform.position + Camera.main.transform.forward * 10f, 1f);
            Plane[] planes = Utils.GetMainCameraFrustumPlanes();
            Assert.Same(planes, Utils.GetMainCameraFrustumPlanes());
            Assert.Same(Camera.main, Utils.GetMainCamera());
            Assert.True(Utils.InsideMainCamera(sphere));
            try
            {
                Plugin.VanillaCameraCacheEnabled.Value = false;
                Assert.NotSame(Utils.GetMainCameraFrustumPlanes(), Utils.GetMainCameraFrustumPlanes());
            }
            finally { Plugin.VanillaCameraCacheEnabled.Value = true; }
        }
    }
}
