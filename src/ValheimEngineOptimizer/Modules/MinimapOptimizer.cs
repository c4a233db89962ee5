/*
 * Minimap pin optimizer (J32): lower update rate of dynamic map pins. Declared with the members
 * its callers use; it has no Harmony target yet, so it carries no patch attribute.
 */
namespace ValheimEngineOptimizer.Modules
{
    public static class MinimapOptimizer
    {
        public static bool Enabled = true;
    }
}
