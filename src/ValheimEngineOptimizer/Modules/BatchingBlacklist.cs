/*
 * Decides whether a prefab hash or game object must be kept out of batching, by caching hashes of
 * prefabs that contain any listed gameplay component or a non-kinematic Rigidbody. UpdateBlacklist
 * scans both of ZNetScene's prefab lists and marks the cache initialized. The int overload
 * triggers that scan lazily. The GameObject overload checks and extends the same cache one object
 * at a time. Clear empties the cache and resets the flag, so the next int lookup scans again.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValheimEngineOptimizer.Modules
{
    public static class BatchingBlacklist
    {
        /// <summary>
        /// Shared by both IsBlacklisted overloads and UpdateBlacklist; it only grows until Clear is
        /// called.
        /// </summary>
        private static readonly HashSet<int> _nonBatchablePrefabHashes = new HashSet<int>();
        /// <summary>
        /// Stays false when ZNetScene is missing or the scan throws, so the int overload keeps
        /// retrying the scan on later calls.
        /// </summary>
        private static bool _initialized = false;

        /// <summary>
        /// Matched by runtime type or any of its base types, so subclasses of these types are caught
        /// too.
        /// </summary>
        private static readonly HashSet<System.Type> BlacklistTypes = new HashSet<System.Type>
        {
            typeof(Piece),
            typeof(WearNTear),
            typeof(Destructible),
            typeof(Door),
            typeof(Container),
            typeof(ZSyncTransform),
            typeof(Bed),
            typeof(Fireplace),
            typeof(SmokeSpawner),
            typeof(MineRock),
            typeof(MineRock5),
            typeof(TreeBase),
            typeof(TreeLog),
            typeof(Character),
            typeof(BaseAI),
            typeof(TeleportWorld),
            typeof(ItemDrop),
            typeof(Sign),
            typeof(CookingStation)
        };

        public static bool IsBlacklisted(int prefabHash)
        {
            // A zero hash means no prefab could be identified, and such objects are treated as
            // non-batchable.
            if (prefabHash == 0) return true;
            if (!_initialized && ZNetScene.instance != null) UpdateBlacklist();
            return _nonBatchablePrefabHashes.Contains(prefabHash);
        }

        public static bool IsBlacklisted(GameObject go)
        {
            if (go == null) return true;

            int prefabHash = 0;
            ZNetView znv = go.GetComponent<ZNetView>();
            // Prefers the networked prefab hash stored in the ZDO when the object has one.
            if (znv != null && znv.GetZDO() != null) prefabHash = znv.GetZDO().GetPrefab();
            // Falls back to the instance name without "(Clone)", so "Beech1(Clone)" hashes as
            // "Beech1", the same GetStableHashCode of the name that the prefab scan uses.
            if (prefabHash == 0) prefabHash = go.name.Replace("(Clone)", "").Trim().GetStableHashCode();

            if (_nonBatchablePrefabHashes.Contains(prefabHash)) return true;

            // Only positive results are cached, so later instances of that prefab skip the
            // component walk; negative results are re-checked on every call.
            if (IsNonBatchable(go))
            {
                _nonBatchablePrefabHashes.Add(prefabHash);
                return true;
            }
            return false;
        }

        public static void UpdateBlacklist()
        {
            try
            {
                if (ZNetScene.instance == null) return;

                if (ZNetScene.instance.m_prefabs != null)
                {
                    List<GameObject> prefabs = ZNetScene.instance.m_prefabs;
                    for (int i = 0; i < prefabs.Count; i++)
                    {
                        GameObject go = prefabs[i];
                        if (go == null) continue;

                        int hash = go.name.GetStableHashCode();
                        // Skips prefabs already marked, whether from the other list or from an
                        // earlier GameObject lookup.
                        if (_nonBatchablePrefabHashes.Contains(hash)) continue;

                        if (IsNonBatchable(go)) _nonBatchablePrefabHashes.Add(hash);
                    }
                }

                if (ZNetScene.instance.m_nonNetViewPrefabs != null)
                {
                    List<GameObject> nonNetPrefabs = ZNetScene.instance.m_nonNetViewPrefabs;
                    for (int i = 0; i < nonNetPrefabs.Count; i++)
                    {
                        GameObject go = nonNetPrefabs[i];
                        if (go == null) continue;

                        int hash = go.name.GetStableHashCode();
                        if (_nonBatchablePrefabHashes.Contains(hash)) continue;

                        if (IsNonBatchable(go)) _nonBatchablePrefabHashes.Add(hash);
                    }
                }

                // Reached only when both lists were walked without an exception.
                _initialized = true;
            }
            catch
            {
                // Ignore prefab scan exceptions during very early load
            }
        }

        private static bool IsNonBatchable(GameObject root)
        {
            if (root == null) return true;

            try
            {
                // Includes inactive children, so a disabled child holding a listed component still
                // disqualifies the prefab.
                Component[] components = root.GetComponentsInChildren<Component>(true);
                if (components == null) return false;

                for (int i = 0; i < components.Length; i++)
                {
                    Component comp = components[i];
                    if (comp == null) continue;

                    // Walks the whole base-type chain, so a subclass such as Player matches the
                    // Character entry.
                    for (System.Type type = comp.GetType(); type != null; type = type.BaseType)
                        if (BlacklistTypes.Contains(type)) return true;

                    // A physics-driven, non-kinematic Rigidbody also disqualifies the object.
                    if (comp is Rigidbody rb && !rb.isKinematic) return true;
                }
            }
            catch 
            {
                // Any failure while inspecting components counts as non-batchable rather than
                // allowing batching.
                return true;
            }

            return false;
        }

        public static void Clear()
        {
            _nonBatchablePrefabHashes.Clear();
            _initialized = false;
        }
    }
}
