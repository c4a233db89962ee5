/*
 * Async world saving (J12): the world save runs off the main thread; guard key on ZNet.SaveWorld.
 * Declared with the members its callers use; it has no Harmony target yet, so it carries no patch
 * attribute.
 */
namespace ValheimEngineOptimizer.Modules
{
    public static class AsyncSavePatches
    {
        public static bool Enabled = true;
    }
}
