/*
 * Minimap pin optimizer: the dynamic map pins are updated every UpdateInterval seconds
 * instead of every frame, with the time that passed since their last update.
 */
using HarmonyLib;

namespace ValheimEngineOptimizer.Modules
{
    [HarmonyPatch(typeof(Minimap), "UpdateDynamicPins")]
    public static class MinimapOptimizer
    {
        public static bool Enabled = true;
        public const float UpdateInterval = 0.25f;
        private static float _pending;

        [HarmonyPrefix]
        private static bool Prefix(ref float dt)
        {
            _pending += dt;
            if (Enabled && _pending < UpdateInterval) return false;
            dt = _pending;
            _pending = 0f;
            return true;
        }
    }
}
