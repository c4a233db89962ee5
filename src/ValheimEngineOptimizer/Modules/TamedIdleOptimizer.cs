using UnityEngine;
using System.Collections.Generic;
using HarmonyLib;

namespace ValheimEngineOptimizer.Modules
{
    /// <summary>
    /// Puts a tamed creature inside a base to sleep by disabling its AI and animator and freezing
    /// its rigidbody, restoring the saved states on wake-up.
    /// </summary>
    public class TamedIdleOptimizer : MonoBehaviour
    {
        // Configuration
        public static bool Enabled = true;
        /// <summary>
        /// Seconds since the last attack before the creature may sleep, despite the name.
        /// </summary>
        public static float DistanceFromCombat = 5f;
        /// <summary>
        /// Radius of the sphere checked for building pieces to decide the creature is inside a
        /// base.
        /// </summary>
        public static float BaseDetectionRadius = 30f;
        public static bool DisableColliders = false;
        public static float WakeUpDistance = 7f; // Distance at which players wake up sleeping pets
        
        // Global tracking for sleeping characters (for collision prevention)
        private static readonly HashSet<Character> _sleepingCharacters = new HashSet<Character>();
        
        // Layer mask for piece detection (cached)
        private static readonly int _pieceMask = LayerMask.GetMask("piece", "piece_nonsolid");
        
        // Component references
        private Character _character;
        private BaseAI _baseAI;
        private MonsterAI _monsterAI;
        private ZNetView _nview;
        private Animator _animator;
        private Rigidbody _rigidbody;
        /// <summary>
        /// Collected once in Awake including inactive children; colliders added later are never
        /// toggled.
        /// </summary>
        private Collider[] _colliders;
        
        // State tracking
        private bool _isInIdleMode = false;
        private float _lastStateChange = 0f;
        private float _lastCombatTime = 0f;
        private float _lastCheckTime = 0f;
        
        // Original state storage
        private bool _originalAIEnabled = true;
        private bool _originalAnimatorEnabled = false;
        private float _originalAnimatorSpeed = 1f;
        private bool _originalRigidbodyKinematic = false;
        private bool _collidersDisabled = false;
        /// <summary>
        /// Index-aligned with _colliders; filled in Awake and refreshed only when colliders are
        /// disabled.
        /// </summary>
        private bool[] _originalColliderStates;
        
        // Cached results
        private bool _cachedInsideBase = false;
        private float _lastBaseCheckTime = -999f;
        private const float BASE_RECHECK_INTERVAL = 5f;
        
        // Performance settings
        private const float CHECK_INTERVAL = 1f;
        private const float STATE_CHANGE_COOLDOWN = 2f;

        /// <summary>
        /// Check if a character should skip its physics update because it's sleeping.
        /// This prevents collisions with sleeping pets.
        /// </summary>
        public static bool IsSleeping(Character character)
        {
            // The Count test skips the hash lookup when nothing sleeps, since this runs for every
            // character in every physics step.
            return _sleepingCharacters.Count > 0 && character != null && _sleepingCharacters.Contains(character);
        }

        private void Awake()
        {
            // Cache components
            _character = GetComponent<Character>();
            _baseAI = GetComponent<BaseAI>();
            _monsterAI = GetComponent<MonsterAI>();
            _nview = GetComponent<ZNetView>();
            _animator = GetComponentInChildren<Animator>();
            _rigidbody = GetComponent<Rigidbody>();
            _colliders = GetComponentsInChildren<Collider>(true);
            
            // Store original states
            if (_animator != null)
            {
                _originalAnimatorSpeed = _animator.speed;
            }
            if (_rigidbody != null)
            {
                _originalRigidbodyKinematic = _rigidbody.isKinematic;
            }
            
            // Cache collider states
            if (_colliders != null && _colliders.Length > 0)
            {
                _originalColliderStates = new bool[_colliders.Length];
                for (int i = 0; i < _colliders.Length; i++)
                {
                    _originalColliderStates[i] = _colliders[i] != null && _colliders[i].enabled;
                }
            }
            
            // Delays the first throttled check by one interval after spawning.
            _lastCheckTime = Time.time;
        }

        private void Update()
        {
            // Only run on server/owner
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner())
            {
                // A non-owner must not keep the creature frozen, since its AI and physics run
                // elsewhere after ownership moves.
                if (_isInIdleMode)
                {
                    ExitIdleMode();
                }
                return;
            }

            if (!Enabled)
            {
                if (_isInIdleMode)
                {
                    ExitIdleMode();
                }
                return;
            }

            // IMMEDIATE wake-up check every frame if sleeping (before throttle)
            if (_isInIdleMode && PlayerIsNearby())
            {
                ExitIdleMode();
                return;
            }

            // Throttle normal checks to avoid performance impact
            float now = Time.time;
            if (now - _lastCheckTime < CHECK_INTERVAL)
            {
                return;
            }
            _lastCheckTime = now;

            // Check for combat (update continuously while active)
            if (_character != null && _character.InAttack())
            {
                _lastCombatTime = now;
            }

            // Handle state transitions
            if (_isInIdleMode)
            {
                if (ShouldExitIdle())
                {
                    ExitIdleMode();
                }
            }
            else
            {
                if (ShouldEnterIdle())
                {
                    EnterIdleMode();
                }
            }
        }

        /// <summary>
        /// Check if the character is on a ship or a vagon
        /// </summary>
        private bool IsOnMovingPlatform()
        {
            // Check to see if we are a child of a ship or Vagon
            if (base.transform.parent != null)
            {
                // The parent is searched first so creatures carried on a ship or cart never sleep.
                if (base.transform.parent.GetComponentInParent<Ship>() != null || base.transform.parent.GetComponentInParent<Vagon>() != null)
                {
                    return true;
                }
            }

            // Check the ground we last stood on
            var lastGroundCollider = _character != null ? _character.GetLastGroundCollider() : null;
            if (lastGroundCollider != null)
            {
                // Check for Ship or Vagon
                if (lastGroundCollider.GetComponentInParent<Ship>() != null || lastGroundCollider.GetComponentInParent<Vagon>() != null)
                {
                    return true;
                }
            }
            return false;
        }

        private bool ShouldEnterIdle()
        {
            // Don't change states too frequently
            if (Time.time - _lastStateChange < STATE_CHANGE_COOLDOWN)
            {
                return false;
            }


            // Skip optimization if the creature has a target creature
            if (_baseAI != null && _baseAI.GetTargetCreature() != null)
            {
                return false;
            }

            // Don't sleep if on ship/vagon
            if (IsOnMovingPlatform())
            {
                return false;
            }

            // Character is tamed, not in combat, inside base, and no follow target
            return IsTamed() && 
                   !IsInCombat() && 
                   GetCachedInsideBase() && 
                   !HasFollowTarget() && 
                   (Time.time - _lastCombatTime > DistanceFromCombat);
        }

        private bool ShouldExitIdle()
        {
            return IsInCombat() || 
                   HasFollowTarget() || 
                   PlayerIsNearby() ||
                   IsOnMovingPlatform() ||
                   !GetCachedInsideBase();
        }

        private bool IsTamed()
        {
            return _character != null && _character.IsTamed();
        }

        private bool IsInCombat()
        {
            if (_character == null) return false;
            
            // Check if attacking or staggering directly
            if (_character.InAttack() || _character.IsStaggering()) return true;
            
            // Check BaseAI combat state
            if (_baseAI != null)
            {
                // Alerted or targeting creatures count as in combat.
                if (_baseAI.IsAlerted()) return true;
                    
                // Check if we have a target
                Character targetCreature = _baseAI.GetTargetCreature();
                if (targetCreature != null) return true;
                
                // Check HaveTarget (includes all target types including enemies)
                if (_baseAI.HaveTarget()) return true;
            }
            
            // Check MonsterAI target
            if (_monsterAI != null)
            {
                Character target = _monsterAI.GetTargetCreature();
                if (target != null && !target.IsDead()) return true;
            }

            return false;
        }

        private bool GetCachedInsideBase()
        {
            float timeSince = Time.time - _lastBaseCheckTime;
            // The sphere check is throttled to once every BASE_RECHECK_INTERVAL seconds; the
            // initial -999 forces a real check first.
            if (timeSince < BASE_RECHECK_INTERVAL)
            {
                return _cachedInsideBase;
            }

            _lastBaseCheckTime = Time.time;
            _cachedInsideBase = IsInsideBase();
            return _cachedInsideBase;
        }

        private bool IsInsideBase()
        {
            // Check for pieces (including nonsolid) within detection radius
            return Physics.CheckSphere(transform.position, BaseDetectionRadius, _pieceMask);
        }

        private bool HasFollowTarget()
        {
            return _monsterAI != null && _monsterAI.GetFollowTarget() != null;
        }

        private bool PlayerIsNearby()
        {
            // Check distance to all players
            Vector3 myPosition = transform.position;
            // Squared distances avoid a square root; with the 7 default the threshold is 49.
            float wakeUpDistanceSqr = WakeUpDistance * WakeUpDistance;
            
            // Check local player first
            if (Player.m_localPlayer != null)
            {
                Vector3 playerPos = Player.m_localPlayer.transform.position;
                float sqrMag = (playerPos - myPosition).sqrMagnitude;
                if (sqrMag < wakeUpDistanceSqr)
                {
                    return true; // Player is very close, wake up
                }
            }
            
            // Check all players (for multiplayer)
            List<Player> allPlayers = Player.GetAllPlayers();
            // With a single player the list holds only the local player, already checked above.
            if (allPlayers != null && allPlayers.Count > 1)
            {
                for (int i = 0; i < allPlayers.Count; i++)
                {
                    Player player = allPlayers[i];
                    if (player == null) continue;
                    
                    Vector3 playerPos = player.transform.position;
                    float sqrMag = (playerPos - myPosition).sqrMagnitude;
                    if (sqrMag < wakeUpDistanceSqr)
                    {
                        return true; // Player is very close, wake up
                    }
                }
            }
            
            return false;
        }

        /// <summary>
        /// Force immediate wake-up (called from RPC_Damage patch when sleeping pet takes damage)
        /// </summary>
        public void WakeUp()
        {
            if (_isInIdleMode)
            {
                ExitIdleMode();
            }
        }

        private void EnterIdleMode()
        {
            if (_isInIdleMode) return;

            // Never sleep on a moving vehicle
            if (IsOnMovingPlatform())
            {
                return;
            }

            // Register sleeping character first
            if (_character != null)
            {
                // Registered before anything is disabled so the fixed-update prefix starts
                // skipping this character immediately.
                _sleepingCharacters.Add(_character);
            }

            // Stop AI movement/updates
            if (_baseAI != null)
            {
                _originalAIEnabled = _baseAI.enabled;
                _baseAI.enabled = false;
                _baseAI.StopMoving();
                // The follow target is cleared, so the creature does not resume following after
                // waking.
                _monsterAI?.SetFollowTarget(null);
            }

            // Stop animator
            if (_animator != null)
            {
                // Animator state is stored here rather than in Awake so later changes are restored
                // on wake-up.
                _originalAnimatorSpeed = _animator.speed;
                _originalAnimatorEnabled = _animator.enabled;
                _animator.speed = 0f;
                _animator.enabled = false;
            }

            // Disable colliders only when configured
            _collidersDisabled = DisableColliders && _colliders != null;
            if (_collidersDisabled)
            {
                for (int i = 0; i < _colliders.Length; i++)
                {
                    Collider col = _colliders[i];
                    if (col != null)
                    {
                        // Collider states are refreshed just before disabling so ExitIdleMode puts
                        // back what was current.
                        _originalColliderStates[i] = col.enabled;
                        col.enabled = false;
                    }
                }
            }

            // Keep kinematic for stability; the current state is what wake-up puts back.
            if (_rigidbody != null) _originalRigidbodyKinematic = _rigidbody.isKinematic;
            if (_rigidbody != null && !_rigidbody.isKinematic)
            {
                _rigidbody.linearVelocity = Vector3.zero;
                _rigidbody.angularVelocity = Vector3.zero;
                _rigidbody.isKinematic = true;
            }

            _isInIdleMode = true;
            _lastStateChange = Time.time;
        }

        private void ExitIdleMode()
        {
            if (!_isInIdleMode) return;

            // Remove from sleeping characters immediately so collision detection works again
            if (_character != null)
            {
                // Removed first so the character's physics update resumes as the rest is restored.
                _sleepingCharacters.Remove(_character);
            }

            // Restore physics; colliders only if sleep disabled them
            if (_collidersDisabled && _originalColliderStates != null)
            {
                for (int i = 0; i < _colliders.Length; i++)
                {
                    Collider col = _colliders[i];
                    // Both arrays come from Awake and share length; the bound check guards against
                    // a mismatch.
                    if (col != null && i < _originalColliderStates.Length)
                    {
                        col.enabled = _originalColliderStates[i];
                    }
                }
            }
            
            // Restore rigidbody
            if (_rigidbody != null)
            {
                _rigidbody.isKinematic = _originalRigidbodyKinematic;
            }

            // Restore AI
            if (_baseAI != null)
            {
                _baseAI.enabled = _originalAIEnabled;
            }

            // Restore animator
            if (_animator != null)
            {
                _animator.enabled = _originalAnimatorEnabled;
                _animator.speed = _originalAnimatorSpeed;
            }

            _isInIdleMode = false;
            _lastStateChange = Time.time;
        }

        private void OnDisable()
        {
            // Disabling or destroying the component while asleep must restore state and
            // unregister, or the static set would keep skipping this character.
            if (_isInIdleMode)
            {
                ExitIdleMode();
            }
        }

        private void OnDestroy()
        {
            if (_isInIdleMode)
            {
                ExitIdleMode();
            }
        }
    }
}
