/*
 * Components that Plugin.Awake puts on "_VPO_LargeSceneOptimizers" (J37, J38), to be driven by the
 * LargeSceneConfig entries BaseBatching/BaseBatchVertexBudget and Diagnostics (not written yet).
 */
using UnityEngine;

namespace ValheimEngineOptimizer.Modules
{
    /// <summary>
    /// Base renderer batching; added only when a graphics device renders.
    /// </summary>
    public class BaseRendererBatchManager : MonoBehaviour { }

    /// <summary>
    /// Large scene diagnostics; added in every case, headless servers included.
    /// </summary>
    public class LargeSceneDiagnosticManager : MonoBehaviour { }
}
