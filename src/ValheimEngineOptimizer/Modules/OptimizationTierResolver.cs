/*
 * Decides which OptimizationTier a prefab gets (instancing, static batching or excluded), with
 * BatchingBlacklist as its list of non-batchable prefabs.
 */
using UnityEngine;

namespace ValheimEngineOptimizer.Modules
{
    public static class OptimizationTierResolver
    {
        /// <summary>
        /// Starts a fresh resolution: the blacklist is rebuilt from the current prefabs on its next
        /// query.
        /// </summary>
        public static void Initialize(string excludedPrefabs)
        {
            BatchingBlacklist.Clear();
        }

        /// <summary>
        /// Nothing to draw: None. A stationary building piece with no behaviour of its own (no door,
        /// fire, chest...): StaticBatching. Any other piece, a blacklisted prefab: Excluded.
        /// Other drawn props and decor: Instancing.
        /// </summary>
        public static OptimizationTier Resolve(GameObject go)
        {
            if (go == null || go.GetComponentInChildren<MeshRenderer>(true) == null) return OptimizationTier.None;
            WearNTear piece = go.GetComponent<WearNTear>();
            if (piece != null)
            {
                foreach (MonoBehaviour b in go.GetComponentsInChildren<MonoBehaviour>(true))
                    if (!(b is WearNTear || b is Piece || b is ZNetView) && b.GetType().Assembly != typeof(OptimizationTierResolver).Assembly) return OptimizationTier.Excluded;
                return piece.m_staticPosition ? OptimizationTier.StaticBatching : OptimizationTier.Excluded;
            }
            return BatchingBlacklist.IsBlacklisted(go) ? OptimizationTier.Excluded : OptimizationTier.Instancing;
        }
    }
}
