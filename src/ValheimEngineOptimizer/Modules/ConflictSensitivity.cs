/*
 * Lists three sensitivity levels: conservative, aggressive and known-only.
 */
namespace ValheimEngineOptimizer.Modules
{
    public enum ConflictSensitivity
    {
        Conservative,
        Aggressive,
        KnownOnly
    }
}
