using HarmonyLib;
using UnityEngine;
using Xunit;

namespace ValheimEngineOptimizer.Tests
{
    // A revisited, unedited terrain tile takes its mesh from the cache instead of being built
    // again; a poked (edited) one, or any once the cache is switched off, is built again.
    [Collection("Game")]
    public class TerrainMeshCacheTests
    {
        private static int s_builds;
        private static void CountBuild() => s_builds++;

        public TerrainMeshCacheTests(GameFixture game) { game.EnterWorld(); }

        private static Heightmap Tile(Vector3 pos)
        {
            var go = new GameObject("tile");
            go.transform.position = pos;
            Heightmap hm = go.AddComponent<Heightmap>();
            hm.Regenerate();
            return hm;
        }

        [Fact]
        public void RevisitedTileReusesItsMeshAndPokedTileRebuilds()
        {
            var harmony = new Harmony("tests.terrain_mesh_cache");
            harmony.Patch(AccessTools.Method(typeof(Heightmap), "Generate"), prefix: new HarmonyMethod(typeof(TerrainMeshCacheTests), nameof(CountBuild)));
            Heightmap first = null, again = null;
            try
            {
                var pos = new Vector3(64f * 50, 0f, 64f * 52);
                first = Tile(pos);
                Vector3[] built = first.GetComponent<MeshFilter>().sharedMesh.vertices;
                Object.DestroyImmediate(first.gameObject);
                int builds = s_builds;

                again = Tile(pos);
                Assert.Equal(builds, s_builds);
                Assert.Equal(built, again.GetComponent<MeshFilter>().sharedMesh.vertices);

                again.Poke(0, false);
                Assert.Equal(builds + 1, s_builds);

                // Switched off while running, the cache is passed by: a revisited tile is built again.
                GameFixture.WithSettingsRestored(() =>
                {
                    Plugin.TerrainMeshCacheEnabled.Value = false;
                    var other = pos + new Vector3(64f * 4, 0f, 0f);
                    Object.DestroyImmediate(Tile(other).gameObject);
                    Object.DestroyImmediate(Tile(other).gameObject);
                    Assert.Equal(builds + 3, s_builds);
                });
            }
            finally
            {
                harmony.UnpatchAll("tests.terrain_mesh_cache");
                if (again != null) Object.DestroyImmediate(again.gameObject);
            }
        }
    }
}
