/*
 * Component that the TreeBase postfix adds to tree objects; on Awake it caches the object's
 * LODGroup and starts its timer at a random point within one interval.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace ValheimEngineOptimizer.Modules
{
    public class VegetationOptimizerTag : MonoBehaviour
    {
        private LODGroup _lodGroup;
        private float _checkTimer;
        private const float CHECK_INTERVAL = 1.0f;

        private void Awake()
        {
            _lodGroup = GetComponent<LODGroup>();
            _checkTimer = UnityEngine.Random.Range(0f, CHECK_INTERVAL);
        }
    }
}
