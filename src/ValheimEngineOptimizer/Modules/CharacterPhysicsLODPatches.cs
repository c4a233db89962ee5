/*
 * Character physics LOD: full physics within NearDistance, a quarter of the fixed-step rate
 * beyond FarDistance (12.5 Hz at 50 Hz), in proportion between. A throttled step is given the time
 * of the steps it skipped. Players are never throttled.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace ValheimEngineOptimizer.Modules
{
    [HarmonyPatch(typeof(Character), "CustomFixedUpdate")]
    public static class CharacterPhysicsLODPatches
    {
        public static bool Enabled = true;
        public static float NearDistance = 20f;
        public static float FarDistance = 50f;

        private static readonly ConditionalWeakTable<Character, SkippedTime> _pending = new ConditionalWeakTable<Character, SkippedTime>();

        /// <summary>
        /// Distance from a point to the nearest player; MaxValue when there is none.
        /// </summary>
        internal static float DistanceToNearestPlayer(Vector3 point)
        {
            float best = float.MaxValue;
            List<Player> players = Player.GetAllPlayers();
            for (int i = 0; i < players.Count; i++)
                if (players[i] != null) best = Mathf.Min(best, Vector3.Distance(players[i].transform.position, point));
            return best;
        }

        [HarmonyPrefix]
        private static bool Prefix(Character __instance, ref float fixedDeltaTime)
        {
            if (!Enabled || __instance == null || __instance.IsPlayer()) return true;
            float t = (DistanceToNearestPlayer(__instance.transform.position) - NearDistance) / Mathf.Max(FarDistance - NearDistance, 0.01f);
            return _pending.GetOrCreateValue(__instance).Run(Mathf.RoundToInt(Mathf.Lerp(1f, 4f, t)), ref fixedDeltaTime);
        }
    }

    /// <summary>
    /// Counts the updates of one throttled object; the one that runs is given the time of those
    /// skipped before it (shared by the physics LOD and the AI throttling).
    /// </summary>
    internal sealed class SkippedTime
    {
        private int _count;
        private float _time;

        /// <summary>
        /// True on every interval-th call, with dt then covering the skipped calls too.
        /// </summary>
        public bool Run(int interval, ref float dt)
        {
            _time += dt;
            if (++_count < interval) return false;
            dt = _time;
            _count = 0;
            _time = 0f;
            return true;
        }
    }
}
