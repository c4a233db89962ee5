using System.Collections;
using UnityEngine;
namespace VPO_WATER.Modules.ENGINE {
    public class SceneLODOptimizer : MonoBehaviour {
        private float _lastCheckTime = 0f;
        private const float Interval = 1.5f; // Sprawdzaj LOD co 1.5 sekundy zamiast przy każdej klatce
        private Camera _mainCam;
        public static float FarDistance = 110f; // Odległość Culling Obiektów

        private void Update() {
            // Runs at most once every 1.5 seconds of game time rather than every frame.
            if (Time.time - _lastCheckTime < Interval) return;
            _lastCheckTime = Time.time;

            // Re-resolves the camera when the cached one is destroyed or disabled, for example
            // after a scene change.
            if (_mainCam == null || !_mainCam.isActiveAndEnabled) {
                _mainCam = Camera.main;
                if (_mainCam == null) return;
            }

            StartCoroutine(ProcessLODsRoutine(_mainCam.transform.position));
        }

        private IEnumerator ProcessLODsRoutine(Vector3 camPos) {
            // Find na żądanie gdy minie 1.5s
            LODGroup[] lods = Object.FindObjectsByType<LODGroup>(FindObjectsSortMode.None);
            if (lods == null || lods.Length == 0) yield break;

            // Squared distances avoid a square root per group; 110 gives 12100.
            float farSqr = FarDistance * FarDistance;
            for (int i = 0; i < lods.Length; i++) {
                LODGroup lod = lods[i];
                if (lod == null) continue;

                // Zamiast SetActive() na odległych obiektach wymuszamy ForceLOD do najniższej rozdzielczości LOD
                float sqrDist = (lod.transform.position - camPos).sqrMagnitude;
                if (sqrDist > farSqr) {
                    // Only enabled groups are forced, so each group is switched once per crossing,
                    // not every pass.
                    if (lod.enabled) {
                        lod.ForceLOD(lod.lodCount - 1); // Ostatni (najprostszy) poziom LOD
                        lod.enabled = false; // Wyłączenie LODGroup, obiekt zostaje na ostatnim meshu
                    }
                }
                else {
                    if (!lod.enabled) {
                        lod.enabled = true; // Przywrócenie automatycznego wyboru LOD
                        // Minus one hands level selection back to the group.
                        lod.ForceLOD(-1);
                    }
                }

                // Yields on indices 0, 400, 800 and so on, spreading large scenes across frames.
                if (i % 400 == 0) yield return null; // Rozłożenie pracy na kolejne klatki
            }
        }
    }
}
