/*
 * Reads a near terrain tile's LOD hide distance and the current fog density. It then changes far
 * clip, LOD multiplier and fog multiplier in a running world and checks each takes effect. Finally
 * it resets them to 2000, 1 and 1.
 */
using UnityEngine;
using Xunit;

namespace ValheimEngineOptimizer.Tests
{
    // The game camera gets the configured far clip, terrain tiles keep detail out to the LOD
    // multiplier, and the weather's fog is thinned by the fog multiplier.
    [Collection("Game")]
    public class DistantTerrainTests
    {
        public DistantTerrainTests(GameFixture game) { game.EnterWorld(); }

        [Fact]
        public void FarClipLodDistanceAndFogFollowTheSettings()
        {
            // A tile that is not a distant LOD, since the multiplier is checked on near tiles.
            Heightmap tile = Heightmap.GetAllHeightmaps().Find(h => !h.m_isDistantLod);
            // Read while the multiplier is still 1, so the expected value is exactly 1.5 times
            // this.
            float lod = tile.GetLodHideDistance();
            try
            {
                Assert.Equal(Plugin.CameraFarClipDistance.Value, Camera.main.farClipPlane);
                Plugin.CameraFarClipDistance.Value = 1500f;
                Assert.Equal(1500f, Camera.main.farClipPlane);

                Plugin.LodTransitionDistanceMult.Value = 1.5f;
                Assert.Equal(lod * 1.5f, tile.GetLodHideDistance(), 3);

                // A frame first so the baseline is the density weather set; after doubling the
                // multiplier, another frame applies it and the density should halve, e.g. 0.01 to
                // 0.005.
                GameFixture.Frames(1);
                float fog = RenderSettings.fogDensity;
                Plugin.FogDistanceMultiplier.Value = 2f;
                GameFixture.Frames(1);
                Assert.InRange(RenderSettings.fogDensity, fog / 2f - 0.0001f, fog / 2f + 0.0001f);
            }
            finally
            {
                Plugin.CameraFarClipDistance.Value = 2000f;
                Plugin.LodTransitionDistanceMult.Value = 1f;
                Plugin.FogDistanceMultiplier.Value = 1f;
            }
        }
    }
}
