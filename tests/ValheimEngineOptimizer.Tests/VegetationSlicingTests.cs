/*
 * Checks that vegetation slicing moves a fully spawned zone's objects into later frames, while
 * Ghost-mode spawns and spawns with slicing off place them at once. Each case uses its own zone,
 * so no case's objects are counted in another's.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace ValheimEngineOptimizer.Tests
{
    // With "Vegetation Spawn Slicing" on, a zone's vegetation is placed over later frames by the
    // plug-in's task; off, the game places it at once.
    [Collection("Game")]
    public class VegetationSlicingTests
    {
        public VegetationSlicingTests(GameFixture game) { game.EnterWorld(); }

        /// <summary>
        /// Counts only the ZDOs in the zone's own sector (an area of 0 around it); the second list
        /// is discarded.
        /// </summary>
        private static int Spawned(Vector2s zone)
        {
            var near = new List<ZDO>();
            ZDOMan.instance.FindSectorObjects(zone, 0, 0, near, new List<ZDO>());
            return near.Count;
        }

        [Fact]
        public void SlicingDefersAZonesVegetationToLaterFrames()
        {
            // Kept so the finally block can put back the setting the run started with.
            bool was = Plugin.VegetationSpawnOptimized.Value;
            GameObject slicedRoot = null, directRoot = null;
            try
            {
                Plugin.VegetationSpawnOptimized.Value = true;
                var sliced = new Vector2s(40, 40);
                ZoneSystem.instance.SpawnZone(sliced, ZoneSystem.SpawnMode.Full, out slicedRoot);
                // Zero right after SpawnZone shows the placement was deferred; the loop then
                // allows it up to 30 frames.
                Assert.Equal(0, Spawned(sliced));
                int frames = 0;
                while (Spawned(sliced) == 0 && frames < 30) { GameFixture.Frames(1); frames++; }
                Assert.True(Spawned(sliced) > 0, "sliced vegetation never placed");
                // Pregeneration (Ghost mode) keeps no zone objects to place into later: it runs at once.
                var ghost = new Vector2s(41, 40);
                ZoneSystem.instance.SpawnZone(ghost, ZoneSystem.SpawnMode.Ghost, out GameObject _);
                Assert.True(Spawned(ghost) > 0, "ghost placement deferred");

                // With slicing off, the zone must already hold objects when SpawnZone returns,
                // with no frame waited.
                Plugin.VegetationSpawnOptimized.Value = false;
                var direct = new Vector2s(40, 41);
                ZoneSystem.instance.SpawnZone(direct, ZoneSystem.SpawnMode.Full, out directRoot);
                Assert.True(Spawned(direct) > 0, "vanilla placement deferred");
            }
            finally
            {
                Plugin.VegetationSpawnOptimized.Value = was;
                Object.Destroy(slicedRoot);
                Object.Destroy(directRoot);
            }
        }
    }
}
