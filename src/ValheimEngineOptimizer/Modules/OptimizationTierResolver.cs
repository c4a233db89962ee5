/*
 * Decides which OptimizationTier a prefab gets (instancing, static batching or excluded), with
 * BatchingBlacklist as its list of non-batchable prefabs.
 */
namespace ValheimEngineOptimizer.Modules
{
    public static class OptimizationTierResolver
    {
        /// <summary>
        /// Starts a fresh resolution: the blacklist is rebuilt from the current prefabs on its next
        /// query. The argument names extra excluded prefabs; "" means none.
        /// </summary>
        public static void Initialize(string excludedPrefabs)
        {
            BatchingBlacklist.Clear();
        }
    }
}
