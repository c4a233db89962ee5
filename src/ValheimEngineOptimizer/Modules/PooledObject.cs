/*
 * Sits on each pooled instance: its prefab hash, whether it is handed out, and the components that
 * ObjectPoolManager stops and restarts when the instance is returned and reused.
 */
using UnityEngine;

namespace ValheimEngineOptimizer.Modules
{
    public class PooledObject : MonoBehaviour
    {
        public int PrefabHash { get; private set; }
        public bool IsInUse { get; private set; }
        public GameObject CachedGameObject { get; private set; }
        public Transform CachedTransform { get; private set; }
        public ZNetView CachedZNetView { get; private set; }
        public Rigidbody[] CachedRigidbodies { get; private set; }
        public ParticleSystem[] CachedParticles { get; private set; }
        public AudioSource[] CachedAudios { get; private set; }
        public TrailRenderer[] CachedTrails { get; private set; }
        private TimedDestruction[] _timedDestructions;

        private void Awake() { Cache(); }

        /// <summary>
        /// A component added to an inactive prewarmed copy gets no Awake until its first use, and
        /// Initialize runs before that Awake, so every entry point fills the caches once.
        /// </summary>
        private void Cache()
        {
            if (CachedGameObject != null) return;
            CachedGameObject = gameObject;
            CachedTransform = transform;
            CachedZNetView = GetComponentInChildren<ZNetView>(true);
            CachedRigidbodies = GetComponentsInChildren<Rigidbody>(true);
            CachedParticles = GetComponentsInChildren<ParticleSystem>(true);
            CachedAudios = GetComponentsInChildren<AudioSource>(true);
            CachedTrails = GetComponentsInChildren<TrailRenderer>(true);
            _timedDestructions = GetComponentsInChildren<TimedDestruction>(true);
        }

        /// <summary>
        /// A prewarmed instance waits in its pool queue, not handed out.
        /// The self-destruct timers its copy started are dropped; reuse starts them again.
        /// </summary>
        public void PrewarmSetup(int prefabHash) { Cache(); PrefabHash = prefabHash; IsInUse = false; CancelTimedDestruction(); }

        public void Initialize(int prefabHash) { Cache(); PrefabHash = prefabHash; IsInUse = true; }

        public void MarkAsAvailable() { IsInUse = false; }

        /// <summary>
        /// Drops the pending self-destruct timers, so a parked instance is not destroyed.
        /// </summary>
        public void CancelTimedDestruction()
        {
            foreach (TimedDestruction timed in _timedDestructions)
                if (timed != null) timed.CancelInvoke();
        }

        /// <summary>
        /// Starts the self-destruct timers again for the reused instance, as a fresh spawn would.
        /// </summary>
        public void RestartTimedDestruction()
        {
            foreach (TimedDestruction timed in _timedDestructions)
                if (timed != null && timed.m_timeout > 0f) timed.Invoke(nameof(TimedDestruction.DestroyNow), timed.m_timeout);
        }
    }
}
