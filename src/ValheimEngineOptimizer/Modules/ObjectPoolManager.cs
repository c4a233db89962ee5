/*
 * Keeps a cache of inactive GameObject copies of whitelisted, non-networked prefabs so they can be
 * reused instead of being instantiated and destroyed. InstantiateFromPool resolves a prefab to a
 * name hash, then either takes a queued copy through TryGetObject or builds a new tracked one.
 * TryReturnObject quiets a tracked copy, deactivates it under the container and re-queues it, up
 * to MAX_POOL_SIZE per hash. All state is static: the hash-keyed queues, the map of handed-out
 * copies, a master set of every created copy, and a per-prefab hash cache. Initialize must run
 * before pooling, Clear tears everything down, and a MonoBehaviour on the container runs
 * PerformMaintenance every 30 seconds.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ValheimEngineOptimizer;

namespace ValheimEngineOptimizer.Modules
{
    /// <summary>
    /// Unity GameObject instance cache for frequently created/destroyed native effects and projectiles.
    ///
    /// Key rules:
    /// - Prefabs containing a ZNetView are never pooled; they fall back to normal instantiation.
    /// - Callers receive the GameObject; no pooled component is returned because
    ///   Projectile, TimedDestruction and EffectList all operate on GameObjects.
    /// </summary>
    public sealed class ObjectPoolManager : MonoBehaviour
    {
        /// <summary>
        /// Global switch. When it is false, InstantiateFromPool always instantiates normally and
        /// PerformMaintenance does nothing.
        /// </summary>
        public static bool Enabled = true;
        /// <summary>
        /// Component on the pool container; its only work is running the maintenance timer.
        /// </summary>
        public static ObjectPoolManager Instance { get; private set; }

        /// <summary>
        /// Upper bound on queued copies per prefab hash, for both prewarming and returns; a
        /// returned copy beyond it is destroyed.
        /// </summary>
        public const int MAX_POOL_SIZE = 50;
        private const float POOL_MAINTENANCE_INTERVAL = 30f;

        /// <summary>
        /// Available copies per prefab hash. A queue may still hold destroyed entries until
        /// TryGetObject or PerformMaintenance skips them.
        /// </summary>
        private static readonly Dictionary<int, Queue<PooledObject>> _pools = new Dictionary<int, Queue<PooledObject>>(32);
        /// <summary>
        /// Copies currently handed out. Membership here is what lets TryReturnObject accept an
        /// object.
        /// </summary>
        private static readonly Dictionary<GameObject, PooledObject> _activeObjects = new Dictionary<GameObject, PooledObject>(128);
        /// <summary>
        /// Every copy the pool has created, whether queued or active, so Clear can destroy them all
        /// and maintenance can find orphaned ones.
        /// </summary>
        private static readonly HashSet<PooledObject> _allPooledObjects = new HashSet<PooledObject>();
        /// <summary>
        /// Memoized hash per prefab instance ID; the value 0 marks a prefab already found not
        /// poolable.
        /// </summary>
        private static readonly Dictionary<int, int> _prefabInstanceIdToHash = new Dictionary<int, int>(64);
        /// <summary>
        /// Scratch lists reused by PerformMaintenance, because a collection can't be changed while
        /// it is being enumerated.
        /// </summary>
        private static readonly List<PooledObject> _maintenanceOrphaned = new List<PooledObject>(32);
        private static readonly List<int> _maintenanceNullKeys = new List<int>(16);
        private static readonly List<GameObject> _maintenanceDeadActiveKeys = new List<GameObject>(32);
        /// <summary>
        /// Uses Unity's overloaded equality, so destroyed components count as null.
        /// </summary>
        private static readonly Predicate<PooledObject> _isNullPooledObjectPredicate = obj => obj == null;
        /// <summary>
        /// Pool container transform. Non-null means Initialize has run and pooling is live.
        /// </summary>
        private static Transform _poolParent;

        private void Awake()
        {
            // Keeps a single instance: a second component destroys its own GameObject and stops
            // there.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }

            Instance = this;
            DontDestroyOnLoad(gameObject);
            StartMaintenanceTimer();
        }

        private void OnDestroy()
        {
            // Only the registered instance clears the singleton, so destroying a duplicate leaves
            // the real one in place.
            if (Instance == this)
            {
                StopMaintenanceTimer();
                Instance = null;
            }
        }

        private void StartMaintenanceTimer()
        {
            // Cancelling first keeps repeated starts from stacking. The first tick comes 30
            // seconds after the start, then one follows every 30 seconds.
            CancelInvoke(nameof(MaintenanceTick));
            InvokeRepeating(nameof(MaintenanceTick), POOL_MAINTENANCE_INTERVAL, POOL_MAINTENANCE_INTERVAL);
        }

        private void StopMaintenanceTimer()
        {
            CancelInvoke(nameof(MaintenanceTick));
        }

        private void MaintenanceTick()
        {
            PerformMaintenance();
        }

        public static void Initialize()
        {
            // Creates the persistent container only once; later calls return at once until Clear
            // has set _poolParent back to null.
            if (_poolParent != null)
                return;

            GameObject poolObj = new GameObject("_VPO_ProjectilePool");
            _poolParent = poolObj.transform;
            DontDestroyOnLoad(poolObj);

            // Anchor the static singleton on the same persistent container.
            if (Instance == null)
                poolObj.AddComponent<ObjectPoolManager>();
            else
                Instance.StartMaintenanceTimer();

            // The index dictionaries are emptied so no entries survive from an earlier session.
            _pools.Clear();
            _activeObjects.Clear();
            _allPooledObjects.Clear();
            _prefabInstanceIdToHash.Clear();
        }

        /// <summary>
        /// Destroys every copy in the master set, queued or active, empties all indices, destroys
        /// the container and drops the singleton. Pooling resumes after the next Initialize call.
        /// </summary>
        public static void Clear()
        {
            if (Instance != null)
                Instance.StopMaintenanceTimer();

            foreach (PooledObject obj in _allPooledObjects)
            {
                if (obj != null && obj.CachedGameObject != null)
                    Destroy(obj.CachedGameObject);
            }
            _allPooledObjects.Clear();
            _activeObjects.Clear();

            foreach (var queue in _pools.Values)
                queue.Clear();
            _pools.Clear();
            _prefabInstanceIdToHash.Clear();
            _maintenanceOrphaned.Clear();
            _maintenanceNullKeys.Clear();
            _maintenanceDeadActiveKeys.Clear();

            if (_poolParent != null)
            {
                Destroy(_poolParent.gameObject);
                _poolParent = null;
            }

            Instance = null;
        }

        /// <summary>
        /// Creates inactive, non-networked prefab copies under the pool container,
        /// up to the requested count (capped at MAX_POOL_SIZE).
        /// </summary>

        public static void PrewarmPool(string prefabName, int count)
        {
            // Needs both the scene's prefab registry and an initialized container; otherwise
            // nothing is created.
            if (ZNetScene.instance == null || _poolParent == null) return;

            GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
            if (prefab == null) return;

            // Networked prefabs are never pooled.
            if (prefab.GetComponent<ZNetView>() != null) return;

            // The prefab's instance ID is mapped to this hash so InstantiateFromPool skips the
            // whitelist lookup. The runtime hash comes from GetCleanHashCode, so the two must
            // agree for prewarmed copies to be reused.
            int prefabHash = prefabName.GetStableHashCode();
            _prefabInstanceIdToHash[prefab.GetInstanceID()] = prefabHash;

            if (!_pools.TryGetValue(prefabHash, out Queue<PooledObject> queue))
            {
                queue = new Queue<PooledObject>(count);
                _pools[prefabHash] = queue;
            }

            // Tops the queue up rather than adding count. With count 15 and 4 already queued, 11
            // are made; a count of 80 is capped to 50; a full queue gets none.
            int toCreate = Mathf.Min(count, MAX_POOL_SIZE) - queue.Count;
            if (toCreate <= 0)
                return;

            for (int i = 0; i < toCreate; i++)
            {
                // Parented under the container, renamed to drop the clone suffix, and deactivated
                // so TryGetObject treats it as available.
                GameObject newObj = Instantiate(prefab, _poolParent);
                newObj.name = prefab.name;
                newObj.SetActive(false);

                PooledObject pooled = newObj.AddComponent<PooledObject>();
                pooled.PrewarmSetup(prefabHash);

                queue.Enqueue(pooled);
                _allPooledObjects.Add(pooled);
            }
        }

        /// <summary>
        /// Stands in for the GameObject Instantiate calls rewritten by ObjectPoolingPatches. A null
        /// original gives null.
        /// </summary>
        public static GameObject InstantiateFromPool(GameObject original, Vector3 position, Quaternion rotation)
        {
            if (original == null)
                return null;

            // Only prefabs without any ZNetView in their hierarchy are pooled, and
            // only when their clean name hash is on the whitelist. The hash is
            // memoized per prefab instance ID. Everything else is instantiated normally.
            if (Enabled && original.GetComponentInChildren<ZNetView>(true) == null)
            {
                // Sets the pool up on demand when nothing has initialized it yet.
                if (_poolParent == null)
                    Initialize();

                int originalId = original.GetInstanceID();
                if (!_prefabInstanceIdToHash.TryGetValue(originalId, out int prefabHash))
                {
                    if (ObjectPoolingPatches.TryGetCleanHash(original.name, out prefabHash))
                        _prefabInstanceIdToHash[originalId] = prefabHash;
                    else
                        _prefabInstanceIdToHash[originalId] = 0; // Negative cache; bypass future lookups.
                }

                // A hash of 0, whether cached or from a failed whitelist match, skips pooling and
                // ends in the plain Instantiate below.
                if (prefabHash != 0)
                {
                    // A reused copy is moved before activation, then ResetObjectState restarts its
                    // effects at the new spot.
                    if (TryGetObject(prefabHash, out PooledObject instance))
                    {
                        instance.CachedTransform.SetPositionAndRotation(position, rotation);
                        instance.CachedGameObject.SetActive(true);
                        ResetObjectState(instance);
                        return instance.CachedGameObject;
                    }

                    // With no queued copy, a new one is made under the container and registered as
                    // active, so returning it later fills the queue. The pool therefore grows
                    // through use as well as through prewarming.
                    GameObject created = Instantiate(original, position, rotation, _poolParent);
                    created.name = original.name;

                    // If the newly added component found a ZNetView, the copy is handed out
                    // untracked, and a later return falls back to native destruction.
                    PooledObject pooled = created.AddComponent<PooledObject>();

                    // Do not track the instance if it somehow carries a ZNetView.
                    if (pooled.CachedZNetView != null)
                        return created;

                    pooled.Initialize(prefabHash);
                    _activeObjects[created] = pooled;
                    _allPooledObjects.Add(pooled);
                    return created;
                }
            }

            // Disabled pooling, a networked hierarchy and a non-whitelisted name all end here.
            return Instantiate(original, position, rotation);
        }


        /// <summary>
        /// Dequeues until it finds a live, inactive copy. Destroyed entries, and copies whose
        /// GameObject is still active, are dequeued and not put back. The copy found is registered
        /// in _activeObjects before it is handed out.
        /// </summary>
        private static bool TryGetObject(int prefabHash, out PooledObject instance)
        {
            instance = null;
            if (_pools.TryGetValue(prefabHash, out Queue<PooledObject> queue))
            {
                while (queue.Count > 0)
                {
                    PooledObject pooled = queue.Dequeue();
                    if (pooled == null || pooled.CachedGameObject == null)
                        continue;

                    GameObject go = pooled.CachedGameObject;
                    if (!go.activeSelf)
                    {
                        _activeObjects[go] = pooled;
                        pooled.Initialize(prefabHash);
                        instance = pooled;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns true when the pool has taken responsibility for the object, either by
        /// re-queueing it or by destroying it because the queue is full; the Harmony prefixes then
        /// skip native destruction. It returns false for an untracked object, or when the pool is
        /// not set up, in which case the object is destroyed here.
        /// </summary>
        public static bool TryReturnObject(GameObject instance)
        {
            if (instance == null)
                return false;

            if (_poolParent == null)
            {
                Destroy(instance);
                return false;
            }

            if (!_activeObjects.TryGetValue(instance, out PooledObject pooled))
                return false;   // Untracked: fall through to native destruction.

            // Removal comes first, so a second return of the same object is treated as untracked.
            _activeObjects.Remove(instance);
            CleanupObjectState(pooled);

            instance.SetActive(false);
            // SetParent with worldPositionStays false keeps local coordinates, so the world pose
            // may shift; InstantiateFromPool sets position and rotation again on reuse.
            if (pooled.CachedTransform.parent != _poolParent)
                pooled.CachedTransform.SetParent(_poolParent, false);

            pooled.MarkAsAvailable();

            // A copy built in InstantiateFromPool for a hash that was never prewarmed has no queue
            // yet, so one is made here.
            int hash = pooled.PrefabHash;
            if (!_pools.TryGetValue(hash, out Queue<PooledObject> queue))
            {
                queue = new Queue<PooledObject>(MAX_POOL_SIZE);
                _pools.Add(hash, queue);
            }

            // At 50 queued copies the returned one is destroyed and dropped from the master set,
            // yet the method still reports success.
            if (queue.Count < MAX_POOL_SIZE)
            {
                queue.Enqueue(pooled);
            }
            else
            {
                // Real destruction; drop this object from the master index.
                _allPooledObjects.Remove(pooled);
                Destroy(instance);
            }

            return true;
        }

        public static void ReturnObject(GameObject instance)
        {
            // An object the pool does not take is destroyed, as the caller asked to be rid of it.
            if (!TryReturnObject(instance) && instance != null) Destroy(instance);
        }

        /// <summary>
        /// Quiets a copy before it goes back into the queue: it cancels timed destruction, zeroes
        /// velocities and sleeps non-kinematic bodies, stops and clears particles, stops audio and
        /// clears trails. Null array entries are skipped.
        /// </summary>
        private static void CleanupObjectState(PooledObject pooled)
        {
            if (pooled == null)
                return;

            pooled.CancelTimedDestruction();

            if (pooled.CachedRigidbodies != null)
            {
                for (int i = 0; i < pooled.CachedRigidbodies.Length; i++)
                {
                    Rigidbody rb = pooled.CachedRigidbodies[i];
                    if (rb != null && !rb.isKinematic)
                    {
                        rb.linearVelocity = Vector3.zero;
                        rb.angularVelocity = Vector3.zero;
                        rb.Sleep();
                    }
                }
            }

            if (pooled.CachedParticles != null)
            {
                for (int i = 0; i < pooled.CachedParticles.Length; i++)
                {
                    ParticleSystem ps = pooled.CachedParticles[i];
                    // StopEmittingAndClear also removes live particles, so none remain when the
                    // copy is shown again. The false argument keeps the call from cascading to
                    // child systems.
                    if (ps != null)
                        ps.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                }
            }

            if (pooled.CachedAudios != null)
            {
                for (int i = 0; i < pooled.CachedAudios.Length; i++)
                {
                    AudioSource audio = pooled.CachedAudios[i];
                    if (audio != null)
                        audio.Stop();
                }
            }

            if (pooled.CachedTrails != null)
            {
                for (int i = 0; i < pooled.CachedTrails.Length; i++)
                {
                    TrailRenderer trail = pooled.CachedTrails[i];
                    if (trail != null)
                        trail.Clear();
                }
            }
        }

        /// <summary>
        /// Runs after the copy has been moved and activated. It wakes non-kinematic bodies, clears
        /// trails so nothing from the earlier use remains, restarts each particle system from
        /// empty, and restarts timed destruction through the PooledObject.
        /// </summary>
        private static void ResetObjectState(PooledObject pooled)
        {
            if (pooled == null)
                return;

            if (pooled.CachedRigidbodies != null)
            {
                for (int i = 0; i < pooled.CachedRigidbodies.Length; i++)
                {
                    Rigidbody rb = pooled.CachedRigidbodies[i];
                    if (rb != null && !rb.isKinematic)
                        rb.WakeUp();
                }
            }

            if (pooled.CachedTrails != null)
            {
                for (int i = 0; i < pooled.CachedTrails.Length; i++)
                {
                    TrailRenderer trail = pooled.CachedTrails[i];
                    if (trail != null)
                        trail.Clear();
                }
            }

            if (pooled.CachedParticles != null)
            {
                for (int i = 0; i < pooled.CachedParticles.Length; i++)
                {
                    ParticleSystem ps = pooled.CachedParticles[i];
                    if (ps != null)
                    {
                        ps.Clear(false);
                        ps.Play(false);
                    }
                }
            }

            pooled.RestartTimedDestruction();
        }

        /// <summary>
        /// Performs periodic maintenance to:
        /// 1. Clean up null references
        /// 2. Return orphaned objects to pool
        /// 3. Drop destroyed entries from the pool queues
        /// </summary>
        public static void PerformMaintenance()
        {
            if (!Enabled)
                return;

            // Drops master-set entries whose component has been destroyed.
            _allPooledObjects.RemoveWhere(_isNullPooledObjectPredicate);

            // Dead keys are collected first because a Dictionary can't be modified while it is
            // being enumerated.
            _maintenanceDeadActiveKeys.Clear();
            foreach (var pair in _activeObjects)
            {
                if (pair.Key == null || pair.Value == null)
                    _maintenanceDeadActiveKeys.Add(pair.Key);
            }

            for (int i = 0; i < _maintenanceDeadActiveKeys.Count; i++)
                _activeObjects.Remove(_maintenanceDeadActiveKeys[i]);
            _maintenanceDeadActiveKeys.Clear();

            // An orphan is a copy still flagged as in use whose GameObject has been deactivated.
            // TryReturnObject re-queues it only if it is still in _activeObjects.
            _maintenanceOrphaned.Clear();
            foreach (PooledObject obj in _allPooledObjects)
            {
                if (obj == null || obj.CachedGameObject == null)
                    continue;

                if (obj.IsInUse && !obj.CachedGameObject.activeSelf)
                    _maintenanceOrphaned.Add(obj);
            }

            for (int i = 0; i < _maintenanceOrphaned.Count; i++)
            {
                PooledObject obj = _maintenanceOrphaned[i];
                if (obj != null && obj.CachedGameObject != null)
                    TryReturnObject(obj.CachedGameObject);
            }
            _maintenanceOrphaned.Clear();

            // This first pass only detects which queues hold a dead entry, stopping at the first
            // one found in each queue.
            _maintenanceNullKeys.Clear();
            foreach (var pair in _pools)
            {
                foreach (PooledObject obj in pair.Value)
                {
                    if (obj == null || obj.CachedGameObject == null)
                    {
                        _maintenanceNullKeys.Add(pair.Key);
                        break;
                    }
                }
            }

            for (int i = 0; i < _maintenanceNullKeys.Count; i++)
            {
                int key = _maintenanceNullKeys[i];
                // Example: a queue of 5 with 2 dead entries is dequeued 5 times and ends with the
                // 3 live ones, still in their original order.
                if (_pools.TryGetValue(key, out Queue<PooledObject> queue))
                {
                    // One full rotation over the original count, re-enqueuing only valid objects.
                    for (int n = queue.Count; n > 0; n--)
                    {
                        PooledObject obj = queue.Dequeue();
                        if (obj != null && obj.CachedGameObject != null)
                            queue.Enqueue(obj);
                    }
                }
            }
            _maintenanceNullKeys.Clear();
        }
        /// <summary>
        /// Reports only handed-out copies; queued copies and anything never pooled give false.
        /// </summary>
        public static bool IsTracked(GameObject instance)
        {
            return instance != null && _activeObjects.ContainsKey(instance);
        }
    }
}
