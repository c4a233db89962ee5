/*
 * Character physics LOD (J29): full physics within NearDistance, a quarter of the fixed-step rate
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

        private class Pending { public int Steps; public float Time; }
        private static readonly ConditionalWeakTable<Character, Pending> _pending = new ConditionalWeakTable<Character, Pending>();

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
            int interval = Mathf.RoundToInt(Mathf.Lerp(1f, 4f, t));
            Pending p = _pending.GetOrCreateValue(__instance);
            p.Time += fixedDeltaTime;
            if (++p.Steps < interval) return false;
            fixedDeltaTime = p.Time;
            p.Steps = 0;
            p.Time = 0f;
            return true;
        }
    }
}
