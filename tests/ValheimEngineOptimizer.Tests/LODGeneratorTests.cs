using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using ValheimEngineOptimizer.Modules;
using ValheimEngineOptimizer.Modules.Cache;
using Xunit;

namespace ValheimEngineOptimizer.Tests
{
    // Once the world's prefabs exist, heavy prefab meshes get LOD1/LOD2 from the disk cache or
    // from the simplifier, and the prefab a LODGroup with the three levels.
    [Collection("Game")]
    public class LODGeneratorTests
    {
        private readonly GameFixture _game;
        public LODGeneratorTests(GameFixture game) { _game = game; }

        internal static LODGroup WaitForLODGroup(GameObject prefab)
        {
            // The simplifier runs on a worker thread: wait for it in real time, not in frames.
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (clock.Elapsed.TotalSeconds < 30 && prefab.GetComponent<LODGroup>() == null) { GameFixture.Frames(1); System.Threading.Thread.Sleep(1); }
            return prefab.GetComponent<LODGroup>();
        }

        private static int Triangles(Renderer r) => r.GetComponent<MeshFilter>().sharedMesh.triangles.Length / 3;

        private static string CacheFile(string prefab) => AssetCache.GetCacheFilePath(prefab, Plugin.ModVersion, Application.version);

        private static GameObject Prefab(string name, Mesh mesh)
        {
            GameObject prefab = EngineLoop.NewPrefab(name);
            var model = new GameObject("model");
            model.transform.SetParent(prefab.transform, false);
            model.AddComponent<MeshFilter>().sharedMesh = mesh;
            model.AddComponent<MeshRenderer>();
            return prefab;
        }

        [Fact]
        public void WorldPrefabOverVertexThresholdGetsThreeLODLevelsAndACacheFile()
        {
            _game.EnterWorld();
            GameObject pine = ZNetScene.instance.GetPrefab("Pine");
            Assert.True(pine.GetComponentInChildren<MeshFilter>(true).sharedMesh.vertexCount >= Plugin.LODMinVertexCount.Value);
            LODGroup group = WaitForLODGroup(pine);
            Assert.NotNull(group);
            LOD[] lods = group.GetLODs();
            Assert.Equal(3, lods.Length);
            int t0 = Triangles(lods[0].renderers[0]), t1 = Triangles(lods[1].renderers[0]), t2 = Triangles(lods[2].renderers[0]);
            Assert.InRange(t1, t0 * Plugin.LOD1Quality.Value * 0.8f, t0 * Plugin.LOD1Quality.Value);
            Assert.InRange(t2, 4, t0 * Plugin.LOD2Quality.Value);
            Assert.True(t2 < t1);
            Assert.True(File.Exists(Path.Combine(GameFixture.Root, "BepInEx", "cache", "VPO", $"LOD_v4_Pine_{Plugin.ModVersion}_{Application.version}.bin")));
            // A light prefab stays as it is.
            Assert.Null(ZNetScene.instance.GetPrefab("wood_floor").GetComponent<LODGroup>());
        }

        // A cached file is used as it is, a missing or foreign one is replaced by fresh LODs, and a
        // mesh below the vertex threshold gets no LOD at all.
        [Fact]
        public void CachedLODsAreReusedAndMissingOrForeignFilesRegenerated()
        {
            _game.EnterWorld();
            Mesh heavy = ZNetScene.instance.GetPrefab("Pine").GetComponentInChildren<MeshFilter>(true).sharedMesh;
            GameObject cached = Prefab("lod_cached", heavy), missing = Prefab("lod_missing", heavy), foreign = Prefab("lod_foreign", heavy);
            GameObject light = Prefab("lod_light", ZNetScene.instance.GetPrefab("wood_floor").GetComponentInChildren<MeshFilter>(true).sharedMesh);
            var tiny = new SerializableMesh { Name = "tiny", Vertices = new[] { Vector3.zero, Vector3.up, Vector3.right }, SubMeshTriangles = new[] { new[] { 0, 1, 2 } } };
            var data = new RendererMeshData { Renderer = cached.GetComponentInChildren<MeshRenderer>(true), RelativePath = "model" };
            AssetCache.SaveLODsToCache("lod_cached", Plugin.ModVersion, Application.version, new DecimationResult { DecimatedData = new List<DecimatedRendererData> { new DecimatedRendererData { OriginalData = data, LOD1Mesh = tiny, LOD2Mesh = tiny } } });
            File.WriteAllText(CacheFile("lod_foreign"), "not a cache file");
            byte[] cachedBytes = File.ReadAllBytes(CacheFile("lod_cached"));

            LODGenerator.ProcessPrefabs(new List<GameObject> { cached, missing, foreign, light });

            Assert.Equal(1, Triangles(WaitForLODGroup(cached).GetLODs()[1].renderers[0]));
            Assert.Equal(cachedBytes, File.ReadAllBytes(CacheFile("lod_cached")));
            foreach (GameObject fresh in new[] { missing, foreign })
            {
                Assert.InRange(Triangles(WaitForLODGroup(fresh).GetLODs()[1].renderers[0]), 2, heavy.triangles.Length / 3 * Plugin.LOD1Quality.Value);
                Assert.NotNull(AssetCache.LoadLODsFromCache(fresh.name, Plugin.ModVersion, Application.version, new List<RendererMeshData>()));
            }
            Assert.Null(light.GetComponent<LODGroup>());
            Assert.False(File.Exists(CacheFile("lod_light")));
        }

        // An n x n grid of unit quads whose height follows x; returns the simplified grid's area
        // seen from above and how many of its faces turned over.
        private static float SimplifiedArea(int n, Func<float, float> height, float quality, out int turned)
        {
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            for (int z = 0; z <= n; z++) for (int x = 0; x <= n; x++) vertices.Add(new Vector3(x, height(x), z));
            for (int z = 0; z < n; z++) for (int x = 0; x < n; x++) { int a = z * (n + 1) + x; triangles.AddRange(new[] { a, a + n + 1, a + 1, a + 1, a + n + 1, a + n + 2 }); }
            SerializableMesh result = MeshSimplifier.Simplify(new SerializableMesh { Name = "grid", Vertices = vertices.ToArray(), SubMeshTriangles = new[] { triangles.ToArray() } }, quality);
            int[] t = result.SubMeshTriangles[0];
            Vector3[] v = result.Vertices;
            float area = 0f;
            turned = 0;
            for (int i = 0; i < t.Length; i += 3)
            {
                float up = Vector3.Cross(v[t[i + 1]] - v[t[i]], v[t[i + 2]] - v[t[i]]).y;
                area += up / 2f;
                if (up < -1e-4f) turned++;
            }
            return area;
        }

        // The simplifier keeps an open border where it is and turns no face over.
        [Fact]
        public void SimplifiedGridKeepsItsBorderAndTurnsNoFaceOver()
        {
            Assert.InRange(SimplifiedArea(12, x => 0f, 0.25f, out _), 0.95f * 144f, 144.01f);
            SimplifiedArea(12, x => -Math.Abs(x - 6f) * 1.5f, 0.1f, out int turned);
            Assert.Equal(0, turned);
        }
    }
}
