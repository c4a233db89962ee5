/*
 * Every 1.5 seconds, samples the main camera position and starts a coroutine over all scene
 * LODGroups. Groups beyond FarDistance are forced to their last level and stay enabled, so they
 * still cull their other levels. Nearer groups forced here are returned to automatic selection.
 * The camera is cached and fetched again only when it is lost or inactive.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace VPO_WATER.Modules.ENGINE
{
    public class SceneLODOptimizer : MonoBehaviour
    {
        private float _lastCheckTime;
        private const float Interval = 1.5f;
        public static float FarDistance = 110f;
        private Camera _mainCam;
        private readonly HashSet<LODGroup> _forced = new HashSet<LODGroup>();

        private void Update()
        {
            if (Time.time - _lastCheckTime < Interval) return;
            _lastCheckTime = Time.time;

            if (_mainCam == null || !_mainCam.isActiveAndEnabled)
            {
                _mainCam = Camera.main;
                if (_mainCam == null) return;
            }

            StartCoroutine(ProcessLODsRoutine(_mainCam.transform.position));
        }

        private IEnumerator ProcessLODsRoutine(Vector3 camPos)
        {
            var lods = FindObjectsByType<LODGroup>(FindObjectsSortMode.None);
            if (lods == null || lods.Length == 0) yield break;
            _forced.RemoveWhere(g => g == null);

            // Comparing squared distances avoids a square root per object. At the default of 110,
            // the threshold is 12100.
            float farSqr = FarDistance * FarDistance;

            for (int i = 0; i < lods.Length; i++)
            {
                LODGroup lod = lods[i];
                if (lod == null) continue;

                float distSq = (lod.transform.position - camPos).sqrMagnitude;

                if (distSq > farSqr)
                {
                    if (_forced.Add(lod))
                    {
                        lod.ForceLOD(lod.lodCount - 1);
                    }
                }
                else
                {
                    if (_forced.Remove(lod))
                    {
                        lod.ForceLOD(-1);
                    }
                }

                // Yields a frame at indices 0, 400, 800 and so on, which spreads large scenes
                // across frames. The camera position stays the one captured when the routine
                // started.
                if (i % 400 == 0) yield return null;
            }
        }
    }
}
