/*
 * Runtime LOD generation. Once the game's prefabs exist, every prefab renderer whose mesh has
 * at least MinVertexCount vertices gets LOD1/LOD2 meshes, read from AssetCache's disk cache or
 * simplified in background and saved there; the prefab then gets a LODGroup with the original,
 * LOD1 and LOD2.
 */
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using HarmonyLib;
using UnityEngine;
using ValheimEngineOptimizer.Modules.Cache;

namespace ValheimEngineOptimizer.Modules
{
    public static class LODGenerator
    {
        public static bool Enabled = true;
        public static float LOD1Quality = 0.5f;
        public static float LOD2Quality = 0.15f;
        /// <summary>
        /// Meshes with fewer vertices keep a single level; a 299-vertex mesh is skipped, and one
        /// with 300 vertices gets LODs.
        /// </summary>
        public static int MinVertexCount = 300;
        /// <summary>
        /// Stays null until SetupManager runs, and ProcessPrefabs then does nothing, since the
        /// generation coroutine needs a MonoBehaviour to run on.
        /// </summary>
        private static LODGeneratorManager _manager;

        /// <summary>
        /// Called once from Plugin.Awake when the setting is on: creates the object that runs the
        /// generation, so nothing is generated when the setting was off at start.
        /// </summary>
        public static void SetupManager()
        {
            if (_manager != null) return;
            GameObject go = new GameObject("_VPO_LODGenerator");
            Object.DontDestroyOnLoad(go);
            _manager = go.AddComponent<LODGeneratorManager>();
        }

        public static void ProcessPrefabs(List<GameObject> prefabs)
        {
            if (!Enabled || _manager == null || prefabs == null) return;
            // The coroutine walks its own copy, so later changes to the caller's list do not reach
            // it.
            _manager.StartCoroutine(Generate(new List<GameObject>(prefabs)));
        }

        private static IEnumerator Generate(List<GameObject> prefabs)
        {
            // Mesh data is read on the main thread; loading or simplifying runs on worker threads.
            var jobs = new List<KeyValuePair<GameObject, Task<DecimationResult>>>();
            // These values are captured here on the main thread; the worker tasks use these
            // copies, so a quality change made while jobs run does not affect them.
            string gameVersion = Application.version;
            float q1 = LOD1Quality, q2 = LOD2Quality;
            foreach (GameObject prefab in prefabs)
            {
                // A prefab that already has a LODGroup, from the game or an earlier pass, is left
                // alone.
                if (prefab == null || prefab.GetComponent<LODGroup>() != null) continue;
                var data = new List<RendererMeshData>();
                foreach (MeshFilter filter in prefab.GetComponentsInChildren<MeshFilter>(true))
                {
                    Renderer renderer = filter.GetComponent<MeshRenderer>();
                    Mesh mesh = filter.sharedMesh;
                    // Unreadable meshes are skipped because their vertex data cannot be read from
                    // script to build the SerializableMesh.
                    if (renderer == null || mesh == null || !mesh.isReadable || mesh.vertexCount < MinVertexCount) continue;
                    data.Add(new RendererMeshData { Renderer = renderer, RelativePath = PathFrom(prefab.transform, filter.transform), OriginalMesh = new SerializableMesh(mesh) });
                }
                if (data.Count == 0) continue;
                string name = prefab.name;
                // The name is read here rather than inside the task, because GameObject members
                // belong on the main thread.
                jobs.Add(new KeyValuePair<GameObject, Task<DecimationResult>>(prefab, Task.Run(() => LoadOrSimplify(name, gameVersion, data, q1, q2))));
            }

            // Results are applied in list order, so a finished job can wait a few frames behind an
            // earlier, slower one.
            foreach (var job in jobs)
            {
                while (!job.Value.IsCompleted) yield return null;
                // If generation is switched off meanwhile, the remaining results are dropped
                // without adding any group.
                if (!Enabled) yield break;
                if (job.Key != null && job.Value.Status == TaskStatus.RanToCompletion && job.Value.Result != null) AddLODGroup(job.Key, job.Value.Result);
            }
        }

        private static DecimationResult LoadOrSimplify(string prefabName, string gameVersion, List<RendererMeshData> data, float q1, float q2)
        {
            // A cache hit skips simplifying entirely; on a miss, both levels are built from the
            // same original and then stored for the next start.
            DecimationResult result = AssetCache.LoadLODsFromCache(prefabName, Plugin.ModVersion, gameVersion, data);
            if (result != null) return result;
            result = new DecimationResult { DecimatedData = new List<DecimatedRendererData>() };
            foreach (RendererMeshData d in data)
                result.DecimatedData.Add(new DecimatedRendererData { OriginalData = d, LOD1Mesh = MeshSimplifier.Simplify(d.OriginalMesh, q1), LOD2Mesh = MeshSimplifier.Simplify(d.OriginalMesh, q2) });
            AssetCache.SaveLODsToCache(prefabName, Plugin.ModVersion, gameVersion, result);
            return result;
        }

        private static void AddLODGroup(GameObject prefab, DecimationResult result)
        {
            // Index 0 holds the originals, 1 the LOD1 copies and 2 the LOD2 copies; each renderer
            // adds one entry to all three lists, so they stay the same length.
            var levels = new[] { new List<Renderer>(), new List<Renderer>(), new List<Renderer>() };
            foreach (DecimatedRendererData d in result.DecimatedData)
            {
                Renderer original = d.OriginalData.Renderer;
                if (original == null) continue;
                levels[0].Add(original);
                levels[1].Add(AddLevelRenderer(original, d.LOD1Mesh, "_LOD1"));
                levels[2].Add(AddLevelRenderer(original, d.LOD2Mesh, "_LOD2"));
            }
            // When every original renderer was destroyed during the wait, no group is added.
            if (levels[0].Count == 0) return;
            LODGroup group = prefab.AddComponent<LODGroup>();
            // Screen-height thresholds: the original draws above 50%, LOD1 from 50% down to 20%,
            // LOD2 from 20% down to 5%, and below 5% nothing draws.
            group.SetLODs(new[] { new LOD(0.5f, levels[0].ToArray()), new LOD(0.2f, levels[1].ToArray()), new LOD(0.05f, levels[2].ToArray()) });
            group.RecalculateBounds();
        }

        private static Renderer AddLevelRenderer(Renderer original, SerializableMesh mesh, string suffix)
        {
            // Parenting without keeping world position puts the copy exactly on the original, and
            // the same layer keeps camera culling masks treating both alike.
            GameObject go = new GameObject(original.name + suffix) { layer = original.gameObject.layer };
            go.transform.SetParent(original.transform, false);
            // The Mesh object is created here because Unity meshes can only be built on the main
            // thread.
            go.AddComponent<MeshFilter>().sharedMesh = mesh.ToMesh();
            MeshRenderer renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterials = original.sharedMaterials;
            return renderer;
        }

        private static string PathFrom(Transform root, Transform t)
        {
            string path = t.name;
            // For a filter at prefab/A/B this yields "A/B"; the walk stops at the root, so the
            // root's own name is never included.
            for (Transform p = t.parent; p != null && p != root; p = p.parent) path = p.name + "/" + path;
            return t == root ? "" : path;
        }
    }

    /// <summary>
    /// Runs the generation coroutines; lives across scene loads.
    /// </summary>
    public class LODGeneratorManager : MonoBehaviour { }

    /// <summary>
    /// Guard key of LOD generation: starts it once the game's prefabs are registered.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    public static class LODGeneratorInitPatch
    {
        /// <summary>
        /// Runs on every ZNetScene.Awake, so each world load offers the prefabs again; those
        /// already given a group are skipped.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(ZNetScene __instance) => LODGenerator.ProcessPrefabs(__instance.m_prefabs);
    }

    public class DecimationResult
    {
        public List<DecimatedRendererData> DecimatedData;
    }

    public class DecimatedRendererData
    {
        public RendererMeshData OriginalData;
        public SerializableMesh LOD1Mesh;
        public SerializableMesh LOD2Mesh;
    }
}
