namespace ValheimEngineOptimizer.Modules
{
    using BepInEx.Configuration;
    using BepInEx.Logging;
    using HarmonyLib;
    using System;
    using System.Collections.Generic;
    using UnityEngine;

    /// <summary>
    /// Cached ZDO object scanning - reduces ZDO iteration overhead.
    /// </summary>
    [HarmonyPatch]
    public static class SectorSceneCachePatches
    {
        public static long Skipped { get; private set; }
        /// <summary>
        /// Each hook that changes sectors, ZDO state or instances bumps the revision; a scan is
        /// skipped only while the revision matches the one last seen.
        /// </summary>
        private static long _revision, _seenRevision = -1;
        private static ZNetScene _scene;
        private static Vector2s _zone;
        private static SimulationDistance _distance;
        private static bool _pending = true;
        private static float _nextAudit;
        private static float _nextCompatibilityCheck;
        private static bool _foreignControl;
        /// <summary>
        /// Field refs to the scene's working lists of near and distant objects, read after a scan
        /// to find objects not yet created.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZNetScene, List<ZDO>> Near = AccessTools.FieldRefAccess<ZNetScene, List<ZDO>>("m_tempCurrentObjects");
        private static readonly AccessTools.FieldRef<ZNetScene, List<ZDO>> Far = AccessTools.FieldRefAccess<ZNetScene, List<ZDO>>("m_tempCurrentDistantObjects");

        public static void Invalidate() => _revision++;
        [HarmonyPatch(typeof(ZDOMan), "AddToSector"), HarmonyPostfix] private static void Added() => Invalidate();
        [HarmonyPatch(typeof(ZDOMan), "RemoveFromSector"), HarmonyPostfix] private static void Removed() => Invalidate();
        [HarmonyPatch(typeof(ZDO), "SetDistant"), HarmonyPostfix] private static void DistantChanged() => Invalidate();
        [HarmonyPatch(typeof(ZDO), "SetType"), HarmonyPostfix] private static void TypeChanged() => Invalidate();
        [HarmonyPatch(typeof(ZDO), "SetPrefab"), HarmonyPostfix] private static void PrefabChanged() => Invalidate();
        [HarmonyPatch(typeof(ZNetScene), "AddInstance"), HarmonyPostfix] private static void Instanced() => Invalidate();
        [HarmonyPatch(typeof(ZNetScene), "Destroy"), HarmonyPostfix] private static void Destroyed() => Invalidate();

        [HarmonyPatch(typeof(ZNetScene), "CreateDestroyObjects"), HarmonyPrefix]
        private static bool BeforeScan(ZNetScene __instance, out bool __state)
        {
            // The state tells the postfix whether the original scan ran under this cache, so
            // skipped or uncached calls do not change the pending flag.
            __state = false;
            if (LargeSceneConfig.SectorCache?.Value != true || ZNet.instance == null || ZoneSystem.instance == null)
                return true;

            // Checking whether another patch controls the scan is costly, so it runs at most every
            // five seconds; while one does, caching stays off.
            if (Time.unscaledTime >= _nextCompatibilityCheck)
            {
                _nextCompatibilityCheck = Time.unscaledTime + 5f;
                _foreignControl = LargeSceneCompatibility.HasForeignControl(typeof(ZNetScene), "CreateDestroyObjects");
            }
            if (_foreignControl)
                return true;

            var zone = ZoneSystem.GetZone(ZNet.instance.GetReferencePosition());
            var distance = ZNet.instance.GetSyncedSimulationDistance();
            float now = Time.unscaledTime;
            // Skipping needs the same scene, no pending objects, no invalidation, same zone and
            // simulation distance, and a scan within the last 0.25 s, so at least four scans run
            // per second.
            bool stable = __instance == _scene && !_pending && _seenRevision == _revision && zone.Equals(_zone) && distance.Equals(_distance) && now < _nextAudit;
            if (stable)
            {
                Skipped++;
                return false;
            }
            _scene = __instance; _zone = zone; _distance = distance;
            _seenRevision = _revision; _nextAudit = now + .25f; __state = true;
            return true;
        }

        [HarmonyPatch(typeof(ZNetScene), "CreateDestroyObjects"), HarmonyPostfix]
        private static void AfterScan(ZNetScene __instance, bool __state)
        {
            if (!__state) return;
            // Objects still not created mean the next scan has work to do, so caching waits until
            // all of them exist.
            _pending = HasPending(Near(__instance)) || HasPending(Far(__instance));
            // While the active area is still loading, scans keep running each frame.
            if (ZoneSystem.instance != null && !ZoneSystem.instance.IsActiveAreaLoaded())
                _pending = true;
        }

        private static bool HasPending(List<ZDO> objects)
        {
            for (int i = 0; i < objects.Count; i++)
                if (objects[i] != null && !objects[i].Created) return true;
            return false;
        }

        [HarmonyPatch(typeof(ZNetScene), "OnDestroy"), HarmonyPostfix]
        private static void Reset() { _scene = null; _seenRevision = -1; _pending = true; Invalidate(); }
    }
}
