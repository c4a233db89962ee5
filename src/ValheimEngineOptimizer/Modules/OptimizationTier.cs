/*
 * Lists the tiers: none, instancing, static batching or excluded.
 */
namespace ValheimEngineOptimizer.Modules
{
    public enum OptimizationTier
    {
        None,
        Instancing,
        StaticBatching,
        Excluded,
    }
}
