/*
 * Character physics LOD (J29): full physics within NearDistance, a quarter of the fixed-step rate
 * beyond FarDistance (12.5 Hz at 50 Hz). Declared with the members its callers use.
 */
namespace ValheimEngineOptimizer.Modules
{
    /// <summary>
    /// It has no Harmony target yet, so it carries no patch attribute.
    /// </summary>
    public static class CharacterPhysicsLODPatches
    {
        public static bool Enabled = true;
        public static float NearDistance = 20f;
        public static float FarDistance = 50f;
    }
}
