/*
 * JIT warm-up (J11): pre-compiles combat and GUI methods at start. Declared with the members its
 * callers use; it has no Harmony target yet, so it carries no patch attribute.
 */
namespace ValheimEngineOptimizer.Modules
{
    public static class JitPatches
    {
        public static bool Enabled = true;
    }
}
