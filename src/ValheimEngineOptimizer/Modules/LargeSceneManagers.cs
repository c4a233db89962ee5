/*
 * Components that Plugin.Awake puts on "_VPO_LargeSceneOptimizers", driven by the
 * LargeSceneConfig entries BaseBatching/BaseBatchVertexBudget and Diagnostics.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValheimEngineOptimizer.Modules
{
    /// <summary>
    /// Base renderer batching; added only when a graphics device renders. Every few seconds the
    /// building pieces that stood through a whole interval and resolve to the static batching tier
    /// (stationary, no behaviour of their own, not blacklisted) have their renderers merged by the
    /// engine's static batching, in small groups per area and material. The engine keeps each
    /// renderer, its property blocks, the hierarchy, colliders and ZDOs; the merged copies count
    /// against "Base Batch Vertex Budget" until the next world load.
    /// </summary>
    public class BaseRendererBatchManager : MonoBehaviour
    {
        private const float ScanInterval = 5f, CellSize = 32f;
        private const int GroupRenderers = 32, GroupVertices = 64000;
        private ZNetScene _scene;
        private long _copied;
        private float _nextScan;
        private HashSet<WearNTear> _seen = new HashSet<WearNTear>(), _current = new HashSet<WearNTear>();
        private readonly HashSet<WearNTear> _done = new HashSet<WearNTear>();

        private void Update()
        {
            if (LargeSceneConfig.BaseBatching?.Value != true || ZNetScene.instance == null || Time.unscaledTime < _nextScan) return;
            _nextScan = Time.unscaledTime + ScanInterval;
            if (_scene != ZNetScene.instance) { _scene = ZNetScene.instance; _copied = 0; _seen.Clear(); _done.Clear(); }
            var groups = new Dictionary<(int, int, Material), List<MeshRenderer>>();
            _done.RemoveWhere(w => w == null);
            _current.Clear();
            foreach (WearNTear piece in FindObjectsByType<WearNTear>(FindObjectsSortMode.None))
            {
                if (_done.Contains(piece) || !_current.Add(piece) || !_seen.Contains(piece)) continue;
                _done.Add(piece);
                if (OptimizationTierResolver.Resolve(piece.gameObject) != OptimizationTier.StaticBatching) continue;
                Vector3 p = piece.transform.position;
                foreach (MeshRenderer r in piece.GetComponentsInChildren<MeshRenderer>())
                {
                    Mesh mesh = r.GetComponent<MeshFilter>()?.sharedMesh;
                    if (!r.enabled || r.isPartOfStaticBatch || mesh == null || !mesh.isReadable) continue;
                    var key = (Mathf.FloorToInt(p.x / CellSize), Mathf.FloorToInt(p.z / CellSize), r.sharedMaterial);
                    if (!groups.TryGetValue(key, out List<MeshRenderer> list)) groups[key] = list = new List<MeshRenderer>();
                    list.Add(r);
                }
            }
            (_seen, _current) = (_current, _seen);

            var chunk = new List<GameObject>();
            foreach (List<MeshRenderer> list in groups.Values)
            {
                int vertices = 0;
                for (int i = 0; i < list.Count; i++)
                {
                    int count = list[i].GetComponent<MeshFilter>().sharedMesh.vertexCount;
                    if (chunk.Count == GroupRenderers || chunk.Count > 0 && vertices + count > GroupVertices) { Combine(chunk, vertices); vertices = 0; }
                    chunk.Add(list[i].gameObject);
                    vertices += count;
                }
                Combine(chunk, vertices);
            }
        }

        /// <summary>
        /// A group that no longer fits in what is left of the budget stays as it is.
        /// </summary>
        private void Combine(List<GameObject> chunk, int vertices)
        {
            if (chunk.Count > 1 && _copied + vertices <= LargeSceneConfig.BaseBatchVertexBudget.Value)
            {
                StaticBatchingUtility.Combine(chunk.ToArray(), null);
                _copied += vertices;
            }
            chunk.Clear();
        }
    }

    /// <summary>
    /// Large scene diagnostics; added in every case, headless servers included. Every 30 s, while
    /// "Log Large Scene Diagnostics" is on, logs the counters of the large-scene caches and how
    /// much each grew since the last line.
    /// </summary>
    public class LargeSceneDiagnosticManager : MonoBehaviour
    {
        private const float Interval = 30f;
        private float _next = Interval;
        private long _skipped, _hits;

        private void Update()
        {
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + Interval;
            if (LargeSceneConfig.Diagnostics?.Value != true) return;
            long skipped = SectorSceneCachePatches.Skipped, hits = StructureOptimizerPatches.CacheHits;
            Debug.Log($"[VPO LargeScene] Sector scans skipped: {skipped} (+{skipped - _skipped}), support cache hits: {hits} (+{hits - _hits})");
            _skipped = skipped; _hits = hits;
        }
    }
}
