/*
 * AI throttling of distant non-combat creatures, the per-frame pathfinding limit and the path
 * cache.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ValheimEngineOptimizer.Modules
{
    public static class AIOptimizerManager
    {
        private static bool _initialized;

        /// <summary>
        /// Called once from Plugin.Awake when the setting is on: the throttling and path cache
        /// state is dropped whenever a scene loads, so nothing of a left world is kept.
        /// </summary>
        public static void Initialize()
        {
            if (_initialized) return;
            _initialized = true;
            SceneManager.sceneLoaded += (scene, mode) => { AIPatches.Clear(); PathfindingScheduler.Clear(); };
        }
    }

    /// <summary>
    /// A creature beyond FullRateDistance from every player, not alerted, without a target and not
    /// attacking, runs its AI update every FarInterval frames with the time of the skipped frames.
    /// </summary>
    [HarmonyPatch(typeof(BaseAI), "UpdateAI")]
    public static class AIPatches
    {
        public static bool Enabled = true;
        public const float FullRateDistance = 40f;
        public const int FarInterval = 4;

        private static ConditionalWeakTable<BaseAI, SkippedTime> _pending = new ConditionalWeakTable<BaseAI, SkippedTime>();

        internal static void Clear() => _pending = new ConditionalWeakTable<BaseAI, SkippedTime>();

        [HarmonyPrefix]
        private static bool Prefix(BaseAI __instance, ref float dt)
        {
            if (!Enabled || __instance == null) return true;
            Character character = __instance.GetComponent<Character>();
            bool busy = __instance.IsAlerted() || __instance.HaveTarget() || (character != null && character.InAttack());
            bool far = !busy && CharacterPhysicsLODPatches.DistanceToNearestPlayer(__instance.transform.position) > FullRateDistance;
            return _pending.GetOrCreateValue(__instance).Run(far ? FarInterval : 1, ref dt);
        }
    }

    /// <summary>
    /// Runs at most MaxRequestsPerFrame path searches a frame; a request over the limit fails this
    /// frame and the creature asks again later. A creature's last found path is reused while its
    /// start and goal stay within "Path Cache Distance" of the cached ones. Gated by the AI
    /// throttling switch, as the guard maps both classes to it.
    /// </summary>
    [HarmonyPatch(typeof(Pathfinding), "FindPath")]
    public static class PathfindingScheduler
    {
        public static int MaxRequestsPerFrame = 5;

        private class CachedPath { public Vector3 From, To; public readonly List<Vector3> Points = new List<Vector3>(); }
        private static ConditionalWeakTable<List<Vector3>, CachedPath> _cache = new ConditionalWeakTable<List<Vector3>, CachedPath>();
        private static int _frame = -1, _searches;

        internal static void Clear() => _cache = new ConditionalWeakTable<List<Vector3>, CachedPath>();

        [HarmonyPrefix]
        private static bool Prefix(Vector3 from, Vector3 to, List<Vector3> path, ref bool __result, out CachedPath __state)
        {
            __state = null;
            if (!AIPatches.Enabled || path == null) return true;
            float reuse = Plugin.PathCacheDistance != null ? Plugin.PathCacheDistance.Value : 2f;
            if (_cache.TryGetValue(path, out CachedPath cached) && Vector3.Distance(cached.From, from) <= reuse && Vector3.Distance(cached.To, to) <= reuse)
            {
                path.Clear();
                path.AddRange(cached.Points);
                __result = true;
                return false;
            }
            if (_frame != Time.frameCount) { _frame = Time.frameCount; _searches = 0; }
            if (_searches >= MaxRequestsPerFrame)
            {
                path.Clear();
                __result = false;
                return false;
            }
            _searches++;
            __state = _cache.GetOrCreateValue(path);
            __state.From = from;
            __state.To = to;
            __state.Points.Clear();
            return true;
        }

        [HarmonyPostfix]
        private static void Postfix(List<Vector3> path, bool __result, CachedPath __state)
        {
            if (__state == null) return;
            if (__result) __state.Points.AddRange(path);
            else _cache.Remove(path);
        }
    }
}
