/*
 * Components that Plugin.Awake puts on "_VPO_LargeSceneOptimizers" (J37, J38), driven by the
 * LargeSceneConfig entries BaseBatching/BaseBatchVertexBudget and Diagnostics.
 */
using UnityEngine;

namespace ValheimEngineOptimizer.Modules
{
    /// <summary>
    /// Base renderer batching; added only when a graphics device renders.
    /// </summary>
    public class BaseRendererBatchManager : MonoBehaviour { }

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
