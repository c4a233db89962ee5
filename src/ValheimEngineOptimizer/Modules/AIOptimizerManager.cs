/*
 * AI throttling of distant non-combat creatures and the per-frame pathfinding limit (J28).
 * Declared with the members their callers use; the throttling is not written yet.
 */
namespace ValheimEngineOptimizer.Modules
{
    public static class AIOptimizerManager
    {
        /// <summary>
        /// Called once from Plugin.Awake when the setting is on; the throttling is not written yet.
        /// </summary>
        public static void Initialize() { }
    }

    /// <summary>
    /// Guard key and switch of AI throttling. It has no Harmony target yet, so it carries no patch
    /// attribute.
    /// </summary>
    public static class AIPatches
    {
        public static bool Enabled = true;
    }

    /// <summary>
    /// Guard key of the pathfinding limit; "Path Cache Distance" is bound but read by nothing yet.
    /// </summary>
    public static class PathfindingScheduler
    {
        public static int MaxRequestsPerFrame = 5;
    }
}
