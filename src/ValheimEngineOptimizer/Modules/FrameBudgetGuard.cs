/*
 * Watches frame times and, when the slowest recent frames exceed a threshold, lowers
 * Time.maximumDeltaTime for at most three seconds at a time. The cap is restored when frames
 * recover or when the guard is destroyed. FrameBudgetGuard samples unscaled frame time on every
 * Update into a 60-entry window. Every half second it computes a worst-frames mean, and
 * ApplyFrameBudget acts on that mean. The same Update drives PlayerAnimationGuardPatches, which
 * can speed up local-player locomotion animation by the ratio of real to game time. The file also
 * patches MaterialFader for water, swaps non-readable meshes for readable copies in NavMesh tile
 * builds, and releases those copies when ZNet shuts down.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using ValheimEngineOptimizer;
using UnityEngine;
using UnityEngine.AI;

namespace ValheimEngineOptimizer.Modules
{
    /// <summary>
    /// Singleton that survives scene loads; any later duplicate destroys its own GameObject in
    /// Awake.
    /// </summary>
    public class FrameBudgetGuard : MonoBehaviour
    {
        public static FrameBudgetGuard Instance { get; private set; }

        /// <summary>
        /// Last SAMPLE_CAPACITY frame times in milliseconds, oldest at the front.
        /// </summary>
        private readonly Queue<float> _frametimeQueue = new Queue<float>(SAMPLE_CAPACITY);
        /// <summary>
        /// Reused on every check so that sorting does not allocate a new list.
        /// </summary>
        private readonly List<float> _sortBuffer = new List<float>(SAMPLE_CAPACITY);

        private const int SAMPLE_CAPACITY = 60;
        
        /// <summary>
        /// Mean of the slowest frames in the window; this is the only metric ApplyFrameBudget acts
        /// on.
        /// </summary>
        private float _currentOnePercentLowMs;
        private float _averageFrameMs;
        private float _checkTimer = 0f;
        private const float CHECK_INTERVAL = 0.5f;

        public static bool Enabled = true;
        /// <summary>
        /// A worst-frames mean above 66.6 ms, roughly 15 FPS, counts as busy.
        /// </summary>
        public static float ThresholdMs = 66.6f;
        /// <summary>
        /// While throttling, one long frame advances game time by at most 0.09 s instead of the
        /// 0.12 s normal cap.
        /// </summary>
        public static float ThrottledDelta = 0.09f;
        public static float NormalDelta = 0.12f;

        /// <summary>
        /// When true, Update also runs the local player's animation catch-up on every frame.
        /// </summary>
        public static bool PlayerUnscaledAnimations = false;

        private bool _isThrottling = false;
        /// <summary>
        /// Counts busy check intervals while throttling, so throttling is lifted after 3 s even if
        /// frames stay slow.
        /// </summary>
        private float _throttleActiveSeconds = 0f;
        private const float MAX_CONTINUOUS_THROTTLE_SECONDS = 3.0f;

        private static readonly Comparison<float> _descendingComparison = 
            (a, b) => b.CompareTo(a);

        private void Awake()
        {
            // A second guard removes itself and leaves the existing Instance in place.
            if (Instance != null && Instance != this) { Destroy(gameObject); return; }
            Instance = this;
            UnityEngine.Object.DontDestroyOnLoad(gameObject);
        }

        private void Update()
        {
            // Runs before the Enabled check, but UpdateLocalPlayerAnimator returns on its own when
            // Enabled is false.
            if (PlayerUnscaledAnimations)
            {
                PlayerAnimationGuardPatches.UpdateLocalPlayerAnimator();
            }

            if (!Enabled) return;

            // Unscaled time is used so that timeScale changes and the delta cap do not distort the
            // measurement.
            float frameMs = Time.unscaledDeltaTime * 1000f;

            // Ring buffer logic
            if (_frametimeQueue.Count >= SAMPLE_CAPACITY)
                _frametimeQueue.Dequeue();
                
            // Dequeuing first keeps the window at 60 samples, which is about one second at 60 FPS.
            _frametimeQueue.Enqueue(frameMs);

            // Interval calculation
            _checkTimer += Time.unscaledDeltaTime;
            // Metrics and throttling decisions run only once per 0.5 s of real time.
            if (_checkTimer < CHECK_INTERVAL) return;
            // Reset to zero instead of subtracting the interval, so any time past 0.5 s is
            // dropped.
            _checkTimer = 0f;

            CalculateMetrics();
            ApplyFrameBudget(_currentOnePercentLowMs);
        }

        private void CalculateMetrics()
        {
            if (_frametimeQueue.Count == 0) return;

            _sortBuffer.Clear();
            float sum = 0f;

            // Copy to sort buffer
            foreach (float val in _frametimeQueue)
            {
                _sortBuffer.Add(val);
                sum += val;
            }

            if (_sortBuffer.Count == 0) return;

            _averageFrameMs = sum / _sortBuffer.Count;

            // Cached Comparison delegate instead of a new lambda allocation per sort
            _sortBuffer.Sort(_descendingComparison);

            // Takes Count/50 of the slowest frames, with a minimum of 2: a full 60-sample window
            // gives 60/50 = 1, raised to 2. The Min caps it for tiny windows, so a single sample
            // gives 1.
            int onePercentCount = Mathf.Min(Mathf.Max(2, _sortBuffer.Count / 50), _sortBuffer.Count);
            if (onePercentCount <= 0) return;

            float worstSum = 0f;
            for (int i = 0; i < onePercentCount; i++)
            {
                worstSum += _sortBuffer[i];
            }

            // For example, worst frames of 80 and 60 ms give 70 ms, which is above the 66.6 ms
            // threshold.
            _currentOnePercentLowMs = worstSum / onePercentCount;
        }

        private void ApplyFrameBudget(float worstMs)
        {
            bool isBusy = worstMs > ThresholdMs;

            if (isBusy)
            {
                // On the first busy check, tighten the cap and start the continuous-throttle timer
                // at zero.
                if (!_isThrottling)
                {
                    Time.maximumDeltaTime = ThrottledDelta;
                    _isThrottling = true;
                    _throttleActiveSeconds = 0f;
                }
                else
                {
                    // Each further busy check adds 0.5 s, so the seventh consecutive busy check (6
                    // × 0.5 = 3.0) lifts the cap. The next busy check after that throttles again.
                    _throttleActiveSeconds += CHECK_INTERVAL;
                    
                    if (_throttleActiveSeconds >= MAX_CONTINUOUS_THROTTLE_SECONDS)
                    {
                        Time.maximumDeltaTime = NormalDelta;
                        _isThrottling = false;
                        _throttleActiveSeconds = 0f;
                    }
                }
            }
            else
            {
                // Restores the normal cap as soon as the worst frames drop back under the
                // threshold.
                if (_isThrottling)
                {
                    Time.maximumDeltaTime = NormalDelta;
                    _isThrottling = false;
                    _throttleActiveSeconds = 0f;
                }
            }
        }

        /// <summary>
        /// Restores the default maximum delta time and clears the sampling state,
        /// so no throttling remains active after the mod shuts down.
        /// </summary>
        public void ResetToDefaults()
        {
            Time.maximumDeltaTime = 0.3333f;
            _isThrottling = false;
            _throttleActiveSeconds = 0f;
            _checkTimer = 0f;
            // _currentOnePercentLowMs keeps its old value until the next check recomputes it from
            // fresh samples.
            _frametimeQueue.Clear();
        }

        private void OnDestroy()
        {
            // A duplicate destroyed by Awake leaves the live guard and its throttle alone.
            if (Instance != this) return;
            ResetToDefaults();
            // Clearing Instance lets a newly created guard become the singleton in its Awake.
            Instance = null;
        }
    }

    [HarmonyPatch]
    public static class PlayerAnimationGuardPatches
    {
        /// <summary>
        /// Reads the private m_animator field of Character directly, avoiding reflection on every
        /// frame.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, Animator> _animatorRef =
            AccessTools.FieldRefAccess<Character, Animator>("m_animator");
        /// <summary>
        /// True while UpdateLocalPlayerAnimator has set a catch-up speed, so that action states can
        /// take it back.
        /// </summary>
        private static bool _catchUpApplied;

        [HarmonyPatch(typeof(Player), "OnSpawned")]
        [HarmonyPostfix]
        private static void OnPlayerSpawned(Player __instance)
        {
            // Only the local player's spawn resets animators; other players spawning are ignored.
            if (__instance != Player.m_localPlayer) return;
            ResetPlayerAnimator(__instance);
        }

        public static void ResetPlayerAnimator(Player player)
        {
            if (player == null) return;
            // Includes inactive child animators.
            Animator[] animators = player.GetComponentsInChildren<Animator>(true);
            for (int i = 0; i < animators.Length; i++)
            {
                if (animators[i] != null)
                {
                    // Normal update mode ties animation to scaled game time, and speed 1 removes
                    // any catch-up factor.
                    animators[i].updateMode = AnimatorUpdateMode.Normal;
                    animators[i].speed = 1f;
                }
            }
        }

        public static void UpdateLocalPlayerAnimator()
        {
            if (!FrameBudgetGuard.Enabled || !FrameBudgetGuard.PlayerUnscaledAnimations) return;

            Player player = Player.m_localPlayer;
            // Nothing happens while game time is paused or nearly stopped (timeScale at most
            // 0.01).
            if (player == null || Time.timeScale <= 0.01f) return;

            Animator animator = _animatorRef != null ? _animatorRef(player) : null;
            if (animator == null) return;

            // During attacks, bow draw, dodge, minor actions, stagger and block, the animation is
            // kept at speed 1.
            if (player.InAttack() || player.IsDrawingBow() || player.InDodge() || player.InMinorAction() || player.IsStaggering() || player.IsBlocking()) 
            {
                // A catch-up speed set while moving is taken back first.
                if (_catchUpApplied) { animator.speed = 1f; _catchUpApplied = false; }
                return;
            }

            if (player.CanMove())
            {
                if (player.IsRunning() || player.IsWalking() || player.IsSwimming())
                {
                    float normalDeltaTime = Time.deltaTime;
                    float unscaledDeltaTime = Time.unscaledDeltaTime;

                    // Catch-up applies only when real time ran ahead of game time, as happens when
                    // maximumDeltaTime or timeScale shortens deltaTime; the 0.0001 floor avoids
                    // dividing by a near-zero value.
                    if (normalDeltaTime > 0.0001f && unscaledDeltaTime > normalDeltaTime)
                    {
                        float speedRatio = unscaledDeltaTime / normalDeltaTime;
                        // For example, an unscaled 0.12 s against a capped 0.09 s gives 1.33,
                        // which is used as is; a ratio of 2 is clamped to 1.35.
                        animator.speed = Mathf.Clamp(speedRatio, 1f, 1.35f);
                        _catchUpApplied = true;
                        return;
                    }
                }
            }

            // Every other state falls back to speed 1. Speeds of 1.4 or higher are left untouched,
            // while speeds below 1 are reset.
            _catchUpApplied = false;
            if (animator.speed != 1f && animator.speed < 1.4f) 
            {
                animator.speed = 1f;
            }
        }
        
        /// <summary>
        /// Same effect as ResetPlayerAnimator: Normal update mode and speed 1 on every animator.
        /// </summary>
        public static void ApplyAnimatorMode(Player player)
        {
            ResetPlayerAnimator(player);
        }

        public static void RestoreVanillaAnimatorMode(Player player)
        {
            // Identical to ApplyAnimatorMode.
            ResetPlayerAnimator(player);
        }
    }

    /// <summary>
    /// Prefix on MaterialFader.FadeProperty.GetMaterialValues that acts only on water materials.
    /// </summary>
    [HarmonyPatch(typeof(MaterialFader.FadeProperty), "GetMaterialValues")]
    public static class WaterFadeCompatibility
    {
        private static readonly AccessTools.FieldRef<MaterialFader.FadeProperty, Material> Original =
            AccessTools.FieldRefAccess<MaterialFader.FadeProperty, Material>("m_originalMaterial");

        /// <summary>
        /// The water shader uses _MainTex_ST for waves. Seed it from the original
        /// material when the property block does not hold it yet.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(MaterialFader.FadeProperty __instance, MaterialPropertyBlock propertyBlock)
        {
            // Reads the fader's private original material through a field accessor.
            Material material = Original(__instance);
            // Acts only on the Custom/Water shader's _MainTex_ST property, and only when the
            // property block lacks it, so an existing value is never overwritten.
            if (material == null || material.shader == null || material.shader.name != "Custom/Water"
                || __instance.m_propertyName != "_MainTex_ST" || propertyBlock.HasProperty(__instance.m_shaderID))
                return;

            // Identity tiling (1,1) with zero offset, used when the material has no _MainTex.
            Vector4 tilingAndOffset = new Vector4(1f, 1f, 0f, 0f);
            if (material.HasTexture("_MainTex"))
            {
                Vector2 tiling = material.GetTextureScale("_MainTex");
                Vector2 offset = material.GetTextureOffset("_MainTex");
                tilingAndOffset = new Vector4(tiling.x, tiling.y, offset.x, offset.y);
            }
            // Packed as xy tiling and zw offset, the usual layout of a Unity _ST vector.
            propertyBlock.SetVector(__instance.m_shaderID, tilingAndOffset);
        }
    }

    /// <summary>
    /// Removes the strictly read-only constraint from world-generation sources while
    /// preserving vanilla terrain whenever Unity exposes readable mesh arrays.
    /// </summary>
    [HarmonyPatch(typeof(Pathfinding), "BuildTile")]
    public static class NavMeshReadabilityCompatibility
    {
        /// <summary>
        /// Meshes whose copy failed once; they are not retried until Clear.
        /// </summary>
        private static readonly HashSet<Mesh> Failed = new HashSet<Mesh>();
        /// <summary>
        /// Maps each non-readable source mesh to its readable copy, which is reused across tile
        /// builds.
        /// </summary>
        private static readonly Dictionary<Mesh, Mesh> Copies = new Dictionary<Mesh, Mesh>();
        /// <summary>
        /// Async NavMesh builds that may still read the copies; Clear waits for them before
        /// destroying anything.
        /// </summary>
        private static readonly List<AsyncOperation> Builds = new List<AsyncOperation>();

        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            // Redirects each call to NavMeshBuilder.UpdateNavMeshDataAsync inside
            // Pathfinding.BuildTile to Build. Build has the same static parameter list, so the
            // arguments already on the stack stay valid.
            MethodInfo original = AccessTools.Method(typeof(NavMeshBuilder), nameof(NavMeshBuilder.UpdateNavMeshDataAsync));
            MethodInfo replacement = AccessTools.Method(typeof(NavMeshReadabilityCompatibility), nameof(Build));
            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.Calls(original)) instruction.operand = replacement;
                yield return instruction;
            }
        }

        private static AsyncOperation Build(NavMeshData data, NavMeshBuildSettings settings, List<NavMeshBuildSource> sources, Bounds bounds)
        {
            for (int i = 0; i < sources.Count; i++)
            {
                NavMeshBuildSource source = sources[i];
                Mesh mesh = source.sourceObject as Mesh;
                // Only mesh-shaped sources whose Mesh is non-readable are replaced; every other
                // source passes through unchanged.
                if (source.shape != NavMeshBuildSourceShape.Mesh || mesh == null || mesh.isReadable) continue;

                Mesh readable = GetReadable(mesh);
                // Null means recovery failed, and the original source is kept.
                if (readable == null) continue;
                source.sourceObject = readable;
                // NavMeshBuildSource is a struct, so the modified copy has to be written back into
                // the caller's list.
                sources[i] = source;
            }

            AsyncOperation build = NavMeshBuilder.UpdateNavMeshDataAsync(data, settings, sources, bounds);
            // Prunes null and finished operations before each add, so the list holds only builds
            // that may still be running.
            Builds.RemoveAll(delegate(AsyncOperation task) { return task == null || task.isDone; });
            if (build != null) Builds.Add(build);
            return build;
        }

        /// <summary>
        /// Rebuilds a CPU-readable mesh from the GPU vertex and index buffers. A success is cached
        /// in Copies and a failure in Failed.
        /// </summary>
        private static Mesh GetReadable(Mesh mesh)
        {
            Mesh cached;
            // The null check also catches a copy that Unity has destroyed, in which case the copy
            // is rebuilt.
            if (Copies.TryGetValue(mesh, out cached) && cached != null) return cached;
            if (Failed.Contains(mesh)) return null;

            Mesh copy = null;
            try
            {
                // Only 32-bit float xyz positions can be decoded below; any other layout takes the
                // failure path.
                if (mesh.GetVertexAttributeFormat(UnityEngine.Rendering.VertexAttribute.Position) != UnityEngine.Rendering.VertexAttributeFormat.Float32
                    || mesh.GetVertexAttributeDimension(UnityEngine.Rendering.VertexAttribute.Position) != 3)
                    throw new NotSupportedException("Expected Float32 xyz positions");

                Vector3[] vertices;
                byte[] indexBytes;
                int stream = mesh.GetVertexAttributeStream(UnityEngine.Rendering.VertexAttribute.Position);
                int stride = mesh.GetVertexBufferStride(stream);
                int offset = mesh.GetVertexAttributeOffset(UnityEngine.Rendering.VertexAttribute.Position);
                // checked turns an overflowing byte count into an exception, which the catch
                // handles.
                byte[] vertexBytes = new byte[checked(mesh.vertexCount * stride)];
                using (GraphicsBuffer buffer = mesh.GetVertexBuffer(stream)) buffer.GetData(vertexBytes);
                vertices = new Vector3[mesh.vertexCount];
                for (int i = 0; i < vertices.Length; i++)
                {
                    // For example, with stride 32, offset 12 and vertex 3, x, y and z are read at
                    // bytes 108, 112 and 116.
                    int pos = i * stride + offset;
                    vertices[i] = new Vector3(BitConverter.ToSingle(vertexBytes, pos), BitConverter.ToSingle(vertexBytes, pos + 4), BitConverter.ToSingle(vertexBytes, pos + 8));
                    // Non-finite coordinates reject the whole mesh rather than feeding them to the
                    // NavMesh build.
                    if (float.IsNaN(vertices[i].x) || float.IsInfinity(vertices[i].x) || float.IsNaN(vertices[i].y) || float.IsInfinity(vertices[i].y) || float.IsNaN(vertices[i].z) || float.IsInfinity(vertices[i].z))
                        throw new InvalidOperationException("Invalid vertex data");
                }

                using (GraphicsBuffer indices = mesh.GetIndexBuffer())
                {
                    // Index buffer size in bytes is entry count times entry stride.
                    indexBytes = new byte[checked(indices.count * indices.stride)];
                    indices.GetData(indexBytes);
                }

                // The index format is copied, so meshes that need 32-bit indices keep them.
                copy = new Mesh { name = mesh.name + "_VPO_NavMesh", indexFormat = mesh.indexFormat, vertices = vertices, subMeshCount = mesh.subMeshCount };
                int entryBytes = mesh.indexFormat == UnityEngine.Rendering.IndexFormat.UInt16 ? 2 : 4;
                for (int sub = 0; sub < mesh.subMeshCount; sub++)
                {
                    UnityEngine.Rendering.SubMeshDescriptor descriptor = mesh.GetSubMesh(sub);
                    if (descriptor.topology != MeshTopology.Triangles) throw new NotSupportedException("Expected triangles");
                    int[] triangles = new int[descriptor.indexCount];
                    for (int i = 0; i < triangles.Length; i++)
                    {
                        // indexStart counts entries, so it is scaled by the entry size. baseVertex
                        // is added because the triangles are set with absolute indices.
                        int pos = (descriptor.indexStart + i) * entryBytes;
                        int index = entryBytes == 2 ? BitConverter.ToUInt16(indexBytes, pos) : checked((int)BitConverter.ToUInt32(indexBytes, pos));
                        triangles[i] = checked(index + descriptor.baseVertex);
                        // Any index outside the vertex array rejects the mesh.
                        if (triangles[i] < 0 || triangles[i] >= vertices.Length) throw new InvalidOperationException("Invalid mesh index");
                    }
                    // Bounds are not calculated here; the source mesh's bounds are assigned after
                    // all submeshes are set.
                    copy.SetTriangles(triangles, sub, false);
                }
                copy.bounds = mesh.bounds;
                Copies[mesh] = copy;
                return copy;
            }
            catch (Exception exception)
            {
                // A partly built copy is destroyed. The mesh is marked failed, so the warning is
                // logged once per mesh until Clear.
                if (copy != null) UnityEngine.Object.Destroy(copy);
                Failed.Add(mesh);
                Debug.LogWarning("[VPO NavMesh] Cannot recover readable geometry for '" + mesh.name + "': " + exception.Message + ". Keeping vanilla source.");
                return null;
            }
        }

        /// <summary>Release copies only after the complete native NavMesh task pool completed.</summary>
        public static void Clear()
        {
            // Snapshots the copies and pending builds before the collections are emptied, so the
            // deferred destroy still sees them.
            Mesh[] copies = new Mesh[Copies.Count];
            Copies.Values.CopyTo(copies, 0);
            AsyncOperation[] operations = Builds.ToArray();

            bool destroyed = false;
            // Destroys the snapshot copies once every snapshot operation is done. The flag limits
            // this to one run, although it may be called directly and from several completion
            // callbacks.
            Action tryDestroy = delegate()
            {
                if (destroyed) return;
                foreach (AsyncOperation pending in operations)
                {
                    if (pending != null && !pending.isDone) return;
                }
                destroyed = true;
                foreach (Mesh copy in copies)
                {
                    if (copy != null) UnityEngine.Object.Destroy(copy);
                }
            };

            foreach (AsyncOperation pending in operations)
            {
                if (pending == null || pending.isDone) continue;
                // Each still-running build retries the destroy when it completes, so the last one
                // to finish performs it.
                pending.completed += delegate(AsyncOperation _) { tryDestroy(); };
            }
            // This immediate attempt covers the case where no build is pending.
            tryDestroy();

            // The collections reset at once, so later builds make fresh copies and retry
            // previously failed meshes.
            Builds.Clear();
            Copies.Clear();
            Failed.Clear();
        }
    }

    /// <summary>Release retained readable mesh copies when the world could unload.</summary>
    [HarmonyPatch(typeof(ZNet), "Shutdown")]
    public static class CompatibilityCleanup
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            // Destroying the copies may be deferred until the pending NavMesh builds finish.
            NavMeshReadabilityCompatibility.Clear();
        }
    }
}
