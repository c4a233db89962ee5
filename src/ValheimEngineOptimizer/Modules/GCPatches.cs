/*
 * Switches the .NET GC to low-latency mode while the local player is airborne, swimming,
 * teleporting, moving or attacking. It returns to interactive mode when the player is idle or
 * after 45 s of continuous low latency. TickGCMode holds this state machine and must be called
 * repeatedly. It relies on IsPlayerBusy, whose field and method accessors the static constructor
 * binds. Idle ticks also call Resources.UnloadUnusedAssets at most every 300 s, and the end of a
 * teleport does the same. A prefix on the parameterless GC.Collect cancels explicit collections
 * while the player is busy.
 */
using System;
using System.Runtime;
using HarmonyLib;
using ValheimEngineOptimizer;
using UnityEngine;

namespace ValheimEngineOptimizer.Modules
{
    /// <summary>
    /// GCPatches: Context-Aware Latency and Asset Unloading Protection.
    /// </summary>
    [HarmonyPatch]
    public static class GCPatches
    {
        public static bool Enabled = true;

        /// <summary>
        /// Bound in the static constructor; stays null if binding fails.
        /// </summary>
        private static AccessTools.FieldRef<Character, Vector3> _getMoveDirFast;
        private static InAttackDelegate _inAttackFast;
        /// <summary>
        /// Without both accessors, TickGCMode only leaves low latency, and the GC.Collect prefix
        /// never blocks.
        /// </summary>
        private static bool _delegatesInitialized = false;

        // Watchdog duration that limits how long low-latency GC mode may stay active
        private const float MAX_LOW_LATENCY_SECONDS = 45.0f;
        /// <summary>
        /// -1 while not in low-latency mode.
        /// </summary>
        private static float _lowLatencyStartTime = -1f;
        private static bool _isInLowLatency = false;
        // Set when the watchdog ends a busy period, so low latency is not entered again until the
        // player has been idle.
        private static bool _lowLatencyCapReached = false;

        // Heartbeat tracking to unload unused assets in the background
        private static float _lastProactiveUnloadTime = 0f;
        private const float PROACTIVE_UNLOAD_INTERVAL = 300f; // 5 minutes

        /// <summary>
        /// The local player's teleport state from the previous call, used to detect when a teleport
        /// ends.
        /// </summary>
        private static bool _wasTeleporting = false;

        static GCPatches()
        {
            // A missing member or failed binding leaves the accessors off instead of throwing from
            // the type initializer.
            try
            {
                var moveDirField = AccessTools.Field(typeof(Character), "m_moveDir");
                var inAttackMethod = AccessTools.Method(typeof(Player), nameof(Player.InAttack));

                if (moveDirField != null && inAttackMethod != null)
                {
                    _getMoveDirFast = AccessTools.FieldRefAccess<Character, Vector3>(moveDirField);
                    _inAttackFast = (InAttackDelegate)Delegate.CreateDelegate(typeof(InAttackDelegate), inAttackMethod);
                    _delegatesInitialized = true;
                }
            }
            catch { _delegatesInitialized = false; }
        }

        [HarmonyPatch(typeof(Player), "UpdateTeleport")]
        [HarmonyPostfix]
        private static void OnTeleportTracking(Player __instance)
        {
            if (!Enabled || __instance != Player.m_localPlayer) return;
            bool isCurrentlyTeleporting = __instance.IsTeleporting();
            
            // Fires once, on the call where a teleport has just ended.
            if (_wasTeleporting && !isCurrentlyTeleporting)
            {
                TriggerSafeAssetUnload();
            }
            _wasTeleporting = isCurrentlyTeleporting;
        }

        public static void TriggerSafeAssetUnload()
        {
            // Skipped while busy, and the unload timer is then not reset, so TickGCMode retries on
            // a later idle tick.
            if (IsPlayerBusy()) return;
            Resources.UnloadUnusedAssets();
            _lastProactiveUnloadTime = Time.unscaledTime;
        }

        public static void TickGCMode()
        {
            if (!Enabled || !_delegatesInitialized)
            {
                if (_isInLowLatency) ExitLowLatency();
                return;
            }

            bool isPlayerBusy = IsPlayerBusy();

            // Low latency is entered once per busy period. After the watchdog fires,
            // _lowLatencyCapReached blocks re-entry until an idle tick clears it.
            if (isPlayerBusy && !_isInLowLatency && !_lowLatencyCapReached)
            {
                try
                {
                    // If the runtime rejects the mode, the state stays unchanged and the next tick
                    // tries again.
                    GCSettings.LatencyMode = GCLatencyMode.LowLatency;
                    _isInLowLatency = true;
                    _lowLatencyStartTime = Time.unscaledTime;
                }
                catch { }
            }
            else if (!isPlayerBusy && _isInLowLatency)
            {
                ExitLowLatency();
            }
            else if (_isInLowLatency && Time.unscaledTime - _lowLatencyStartTime > MAX_LOW_LATENCY_SECONDS)
            {
                ExitLowLatency();
                _lowLatencyCapReached = true;
            }

            // While the player is idle the watchdog is rearmed, and periodic unloads run at most
            // once every 300 s.
            if (!isPlayerBusy)
            {
                _lowLatencyCapReached = false;
                // _lastProactiveUnloadTime starts at 0, so the first idle tick after 300 s of
                // unscaled time unloads.
                if (Time.unscaledTime - _lastProactiveUnloadTime >= PROACTIVE_UNLOAD_INTERVAL)
                {
                    TriggerSafeAssetUnload();
                }
            }
        }

        private static void ExitLowLatency()
        {
            try { GCSettings.LatencyMode = GCLatencyMode.Interactive; } catch { }
            _isInLowLatency = false;
            _lowLatencyStartTime = -1f;
        }

        /// <summary>
        /// Returns false when the accessors failed to bind, so GC.Collect is never blocked in that
        /// case.
        /// </summary>
        public static bool IsPlayerBusyProxy() => _delegatesInitialized && IsPlayerBusy();

        public static bool IsPlayerBusy()
        {
            Player player = Player.m_localPlayer;
            // A missing or dead player counts as idle.
            if (player == null || player.IsDead()) return false;
            try
            {
                if (!player.IsOnGround() || player.IsSwimming() || player.IsTeleporting()) return true;
                // A movement vector with squared length above 0.01 (length above 0.1) counts as
                // moving.
                if (_getMoveDirFast != null && _getMoveDirFast(player).sqrMagnitude > 0.01f) return true;
                if (_inAttackFast != null && _inAttackFast(player)) return true;
            }
            catch { return false; }
            return false;
        }

        private delegate bool InAttackDelegate(Player player);
    }

    /// <summary>
    /// Patches only the parameterless GC.Collect overload.
    /// </summary>
    [HarmonyPatch(typeof(GC), nameof(GC.Collect), new Type[0])]
    public static class GCCollectPatch
    {
        [HarmonyPrefix]
        private static bool PreventGCWhenPlayerIsBusy()
        {
            if (!GCPatches.Enabled) return true;
            // Returning false skips the original method, so a collection requested while busy is
            // dropped, not postponed.
            return !GCPatches.IsPlayerBusyProxy();
        }
    }
}
