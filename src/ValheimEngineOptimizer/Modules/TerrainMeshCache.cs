/*
 * Skips the game's terrain rebuild for ground cells that were built before and have not been
 * edited since. It does this by restoring a stored snapshot of heights, ocean depths, corner
 * biomes, paint mask, render mesh and collision mesh. Private Heightmap fields are reached through
 * compiled accessors built once in the static constructor. Initialize must then run to patch Poke
 * and Regenerate by hand and to create the size-limited cache. The Regenerate prefix restores a
 * stored entry and skips the original, while the postfix snapshots freshly built cells not yet
 * stored. Poke and any TerrainComp add cells to a shared set that blocks caching until Clear runs
 * when the scene is destroyed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimEngineOptimizer.Modules.Cache
{

    /// <summary>
    /// Caches Valheim terrain heightmap meshes to speed up reloading of zones.
    /// Mesh is keyed by grid position/LOD and stored in LRU cache.
    /// When a zone is being revisited, cached mesh is applied, bypassing expensive regeneration.
    /// Safety: terrain altered by players (Poke or an attached TerrainComp) invalidates cache.
    /// </summary>
    public static class TerrainMeshCache
    {
        /// <summary>
        /// Checked at the start of every hook, so turning it off at runtime lets Regenerate and
        /// Poke run without the cache; entries already stored are kept.
        /// </summary>
        public static bool Enabled = true;
        /// <summary>
        /// Read only once, in Initialize, where 32 becomes a limit of 33,554,432 bytes; later
        /// changes do not resize an existing cache.
        /// </summary>
        public static int MaxMemoryMB = 32;

        /// <summary>
        /// Created only after both patches succeed; the hooks use it without a null check because
        /// they return early until _isInitialized is set together with it.
        /// </summary>
        private static TerrainMeshLruCache _cache;
        private static bool _isInitialized;
        /// <summary>
        /// Set before patching is tried, so a failed Initialize is not retried on later calls.
        /// </summary>
        private static bool _initAttempted;

        /// <summary>
        /// Compiled accessors to private Heightmap fields, each null when its field is absent;
        /// those in the _delegatesReady check are required, the rest are null-checked where they
        /// are used.
        /// </summary>
        private static readonly Func<Heightmap, List<float>> _getHeights;
        private static readonly Func<Heightmap, float[]> _getOceanDepth;
        private static readonly Func<Heightmap, Mesh> _getRenderMesh;
        private static readonly Action<Heightmap, Mesh> _setRenderMesh;
        private static readonly Func<Heightmap, Mesh> _getCollisionMesh;
        private static readonly Action<Heightmap, Mesh> _setCollisionMesh;
        private static readonly Func<Heightmap, MeshCollider> _getCollider;
        private static readonly Action<Heightmap, MeshCollider> _setCollider;
        private static readonly Func<Heightmap, MeshFilter> _getMeshFilter;
        private static readonly Action<Heightmap, MeshFilter> _setMeshFilter;
        private static readonly Action<Heightmap, int> _setDirty;
        private static readonly Func<Heightmap, int> _getWidth;
        private static readonly Func<Heightmap, float> _getScale;
        private static readonly Func<Heightmap, bool> _getIsDistantLod;
        private static readonly Func<Heightmap, BiomeSector[]> _getCornerBiomes;
        private static readonly Action<Heightmap, BiomeSector[]> _setCornerBiomes;
        private static readonly Func<Heightmap, Bounds> _getBounds;
        private static readonly Action<Heightmap, Bounds> _setBounds;
        private static readonly Func<Heightmap, BoundingSphere> _getBoundingSphere;
        private static readonly Action<Heightmap, BoundingSphere> _setBoundingSphere;
        private static readonly MethodInfo _initializeMethod;
        private static readonly Func<Heightmap, Texture2D> _getPaintMask;
        private static readonly Action<Heightmap, Texture2D> _setPaintMask;
        private static readonly Func<Heightmap, Material> _getMaterialInstance;

        /// <summary>
        /// True only when every accessor the restore path calls unguarded exists, along with the
        /// Initialize method; false makes Initialize return without patching anything.
        /// </summary>
        private static readonly bool _delegatesReady;
        private static readonly int _clearedMaskTexPropertyId = Shader.PropertyToID("_ClearedMaskTex");
        /// <summary>
        /// Grid cells seen as edited; a cell in this set is never restored or captured again until
        /// Clear empties it.
        /// </summary>
        private static readonly HashSet<Vector2i> _modifiedZones = new HashSet<Vector2i>();

        /// <summary>
        /// Runs once before first use; a missing field yields a null accessor rather than an
        /// exception, and any exception leaves _delegatesReady false.
        /// </summary>
        static TerrainMeshCache()
        {
            try
            {
                _getHeights = BuildGetter<Heightmap, List<float>>("m_heights");
                _getOceanDepth = BuildGetter<Heightmap, float[]>("m_oceanDepth");
                _getRenderMesh = BuildGetter<Heightmap, Mesh>("m_renderMesh");
                _setRenderMesh = BuildSetter<Heightmap, Mesh>("m_renderMesh");
                _getCollisionMesh = BuildGetter<Heightmap, Mesh>("m_collisionMesh");
                _setCollisionMesh = BuildSetter<Heightmap, Mesh>("m_collisionMesh");
                _getCollider = BuildGetter<Heightmap, MeshCollider>("m_collider");
                _setCollider = BuildSetter<Heightmap, MeshCollider>("m_collider");
                _getMeshFilter = BuildGetter<Heightmap, MeshFilter>("m_meshFilter");
                _setMeshFilter = BuildSetter<Heightmap, MeshFilter>("m_meshFilter");
                _setDirty = BuildSetter<Heightmap, int>("m_doLateUpdate");
                _getWidth = BuildGetter<Heightmap, int>("m_width");
                _getScale = BuildGetter<Heightmap, float>("m_scale");
                _getIsDistantLod = BuildGetter<Heightmap, bool>("m_isDistantLod");
                _getCornerBiomes = BuildGetter<Heightmap, BiomeSector[]>("m_cornerBiomes");
                _setCornerBiomes = BuildSetter<Heightmap, BiomeSector[]>("m_cornerBiomes");
                _getBounds = BuildGetter<Heightmap, Bounds>("m_bounds");
                _setBounds = BuildSetter<Heightmap, Bounds>("m_bounds");
                _getBoundingSphere = BuildGetter<Heightmap, BoundingSphere>("m_boundingSphere");
                _setBoundingSphere = BuildSetter<Heightmap, BoundingSphere>("m_boundingSphere");
                _getPaintMask = BuildGetter<Heightmap, Texture2D>("m_paintMask");
                _setPaintMask = BuildSetter<Heightmap, Texture2D>("m_paintMask");
                _getMaterialInstance = BuildGetter<Heightmap, Material>("m_materialInstance");
                // Looked up by name with no parameter filter and invoked through reflection by the
                // Regenerate prefix before cached data is written.
                _initializeMethod = AccessTools.Method(typeof(Heightmap), "Initialize", null, null);

                _delegatesReady = (_getHeights != null) && (_getRenderMesh != null) && (_setRenderMesh != null) &&
                                  (_getCollisionMesh != null) && (_setCollisionMesh != null) && (_getCollider != null) && (_setCollider != null) &&
                                  (_getWidth != null) && (_getScale != null) && (_getIsDistantLod != null) && (_initializeMethod != null) &&
                                  (_getPaintMask != null) && (_setPaintMask != null);
            }
            catch (System.Exception ex)
            {
                _delegatesReady = false;
                UnityEngine.Debug.LogError($"[TerrainMeshCache] Initialization error: {ex.Message}");
            }
        }

        /// <summary>
        /// Patches by hand rather than through attributes, so nothing is hooked unless the
        /// accessors resolved; caching only starts once this has succeeded.
        /// </summary>
        public static void Initialize()
        {
            if (_isInitialized || _initAttempted || !_delegatesReady)
                return;

            _initAttempted = true;
            try
            {
                var harmony = new Harmony("com.performance.valheimengineoptimizer.TerrainMeshCache.Manual");

                var invalidatePrefix = new HarmonyMethod(AccessTools.Method(typeof(TerrainMeshCache), nameof(InvalidateOnPokePrefix)));
                // Only the overload taking an int and a bool is patched.
                var pokeMethod = AccessTools.Method(typeof(Heightmap), "Poke", new Type[] { typeof(int), typeof(bool) });
                if (pokeMethod != null)
                {
                    harmony.Patch(pokeMethod, prefix: invalidatePrefix);
                }

                var regenBefore = new HarmonyMethod(AccessTools.Method(typeof(TerrainMeshCache), nameof(Heightmap_Regenerate_Prefix)));
                var regenAfter = new HarmonyMethod(AccessTools.Method(typeof(TerrainMeshCache), nameof(Heightmap_Regenerate_Postfix)));
                // Type.EmptyTypes selects the parameterless overload; the prefix may skip it, and
                // the postfix stores what it built.
                var regenMethod = AccessTools.Method(typeof(Heightmap), "Regenerate", Type.EmptyTypes, null);
                if (regenMethod != null)
                {
                    harmony.Patch(regenMethod, prefix: regenBefore, postfix: regenAfter);
                }
            }
            catch (System.Exception ex)
            {
                UnityEngine.Debug.LogError($"[TerrainMeshCache] Patch failed: {ex.Message}");
                return;
            }

            // The long literals keep the product from overflowing int: 2048 MB would give
            // 2,147,483,648, one past int.MaxValue.
            _cache = new TerrainMeshLruCache(MaxMemoryMB * 1024L * 1024L);
            _isInitialized = true;
        }

        /// <summary>
        /// Returns false when nothing was removed or when the cache does not exist yet.
        /// </summary>
        public static bool Remove(TerrainCacheKey key)
        {
            return _isInitialized && _cache != null && _cache.Remove(key);
        }

        /// <summary>
        /// The modified-cell set is emptied even if the cache was never created.
        /// </summary>
        public static void Clear()
        {
            if (_isInitialized && _cache != null)
            {
                _cache.Clear();
            }
            _modifiedZones.Clear();
        }

        /// <summary>
        /// Harmony prefix. Returning false skips the original Regenerate because the cached mesh
        /// has already been written. Returning true on every miss, mismatch or exception lets the
        /// game build the terrain normally.
        /// </summary>
        public static bool Heightmap_Regenerate_Prefix(Heightmap __instance)
        {
            if (!Enabled || !_isInitialized || !_delegatesReady)
                return true;

            try
            {
                // The bool cast is Unity's check for a destroyed object, which a plain null test
                // does not catch.
                if (__instance == null || !(bool)__instance)
                    return true;

                if (WorldGenerator.instance == null)
                    return true;

                var position = __instance.transform?.position;
                if (position == null)
                    return true;

                Vector2i grid = GetGridPosition(position.Value);

                // An edited cell drops both LOD variants so neither can be restored; a TerrainComp
                // found here also puts the cell into the set for all later calls.
                if (_modifiedZones.Contains(grid) || IsHeightmapModified(__instance))
                {
                    _modifiedZones.Add(grid);
                    _cache.Remove(new TerrainCacheKey(grid, false));
                    _cache.Remove(new TerrainCacheKey(grid, true));
                    return true;
                }

                // The near and the distant LOD of one cell are stored under separate keys.
                bool isDistantLod = _getIsDistantLod(__instance);
                var key = new TerrainCacheKey(grid, isDistantLod);

                if (!_cache.TryGet(key, out TerrainCacheEntry entry))
                    return true;

                // An entry is reused only if it was built with the same width, scale and LOD;
                // otherwise it is evicted and the game rebuilds.
                if (entry.Width != _getWidth(__instance) ||
                    !Mathf.Approximately(entry.Scale, _getScale(__instance)) ||
                    entry.IsDistantLod != isDistantLod)
                {
                    _cache.Remove(key);
                    return true;
                }

                // Guards against a half-filled entry, since all three arrays are needed to rebuild
                // the render mesh.
                if (entry.Heights == null || entry.Vertices == null || entry.Triangles == null)
                {
                    _cache.Remove(key);
                    return true;
                }

                // The game's own Initialize runs first, then any missing mesh or component is
                // created, so ApplyCachedData has objects to write into.
                _initializeMethod.Invoke(__instance, null);

                EnsureMeshObjectsExist(__instance);

                if (ApplyCachedData(__instance, entry))
                {
                    // After a successful restore the integer field m_doLateUpdate is set to 0;
                    // that accessor is optional, hence the null-conditional call.
                    _setDirty?.Invoke(__instance, 0);

                    var matInstance = _getMaterialInstance?.Invoke(__instance);
                    var paintMask = _getPaintMask(__instance);
                    // The paint mask is bound to the material's _ClearedMaskTex slot only when
                    // both exist, using the property ID cached at type load.
                    if (matInstance != null && paintMask != null)
                    {
                        matInstance.SetTexture(_clearedMaskTexPropertyId, paintMask);
                    }

                    return false;
                }
                else
                {
                    // A failed apply evicts the entry, so the next Regenerate of this cell does
                    // not try it again and the game builds the cell instead.
                    _cache.Remove(key);
                    return true;
                }
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Treats the mere presence of a TerrainComp on the same GameObject as an edit, whatever
        /// the component holds.
        /// </summary>
        private static bool IsHeightmapModified(Heightmap hm)
        {
            if (hm == null) return false;

            var terrainComp = hm.GetComponent<TerrainComp>();
            if (terrainComp != null)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Creates any missing render or collision mesh. It reuses a MeshCollider or MeshFilter
        /// already on the GameObject before adding a new one, and writes each back into the
        /// Heightmap's fields.
        /// </summary>
        private static void EnsureMeshObjectsExist(Heightmap heightmap)
        {
            Mesh renderMesh = _getRenderMesh(heightmap);
            if (renderMesh == null)
            {
                renderMesh = new Mesh { name = "___Heightmap m_renderMesh" };
                _setRenderMesh(heightmap, renderMesh);
            }

            Mesh collisionMesh = _getCollisionMesh(heightmap);
            if (collisionMesh == null)
            {
                collisionMesh = new Mesh { name = "___Heightmap m_collisionMesh" };
                _setCollisionMesh(heightmap, collisionMesh);
            }

            MeshCollider collider = _getCollider(heightmap);
            if (collider == null)
            {
                collider = heightmap.GetComponent<MeshCollider>();
                if (collider == null)
                {
                    collider = heightmap.gameObject.AddComponent<MeshCollider>();
                }
                _setCollider(heightmap, collider);
            }

            // The MeshFilter accessors are optional; without them the component is still found or
            // added, but it is not written back.
            MeshFilter meshFilter = _getMeshFilter != null ? _getMeshFilter(heightmap) : null;
            if (meshFilter == null)
            {
                meshFilter = heightmap.GetComponent<MeshFilter>();
                if (meshFilter == null)
                {
                    meshFilter = heightmap.gameObject.AddComponent<MeshFilter>();
                }
                _setMeshFilter?.Invoke(heightmap, meshFilter);
            }
        }

        /// <summary>
        /// Harmony postfix. Harmony also runs it when the prefix skipped the original, and in that
        /// case the Contains check returns early because the restored entry is already stored.
        /// </summary>
        public static void Heightmap_Regenerate_Postfix(Heightmap __instance)
        {
            if (!Enabled || !_isInitialized || !_delegatesReady)
                return;

            try
            {
                if (__instance == null || !(bool)__instance)
                    return;

                if (WorldGenerator.instance == null)
                    return;

                var position = __instance.transform?.position;
                if (position == null)
                    return;

                Vector2i grid = GetGridPosition(position.Value);

                // Edited cells are never captured, so an edit is never baked into the cache.
                if (_modifiedZones.Contains(grid) || IsHeightmapModified(__instance))
                    return;

                bool isDistantLod = _getIsDistantLod(__instance);
                var key = new TerrainCacheKey(grid, isDistantLod);

                if (_cache.Contains(key))
                    return;

                CaptureAndCache(__instance, grid, isDistantLod);
            }
            catch
            {
                // Intentionally silent
            }
        }

        /// <summary>
        /// Runs before Poke, so the cell is marked before the edit is applied; _delegatesReady is
        /// not rechecked because Initialize cannot set _isInitialized without it.
        /// </summary>
        public static void InvalidateOnPokePrefix(Heightmap __instance)
        {
            // Edits are recorded even while caching is switched off, so switching it back on
            // cannot restore terrain from before them.
            if (!_isInitialized)
                return;

            try
            {
                if (__instance == null || !(bool)__instance)
                    return;

                var position = __instance.transform?.position;
                if (position == null)
                    return;

                Vector2i grid = GetGridPosition(position.Value);

                _modifiedZones.Add(grid);

                // Offsets for the cell itself and its four edge neighbours. Example: an edit in
                // cell (2,-1) marks and evicts (2,-1), (2,0), (2,-2), (3,-1) and (1,-1); the zero
                // offset repeats the earlier Add, which the HashSet ignores.
                Vector2i[] neighbors = new Vector2i[]
                {
                    new Vector2i(0, 0), new Vector2i(0, 1), new Vector2i(0, -1),
                    new Vector2i(1, 0), new Vector2i(-1, 0)
                };
                foreach (var n in neighbors)
                {
                    Vector2i nb = new Vector2i(grid.x + n.x, grid.y + n.y);
                    _modifiedZones.Add(nb);
                    _cache.Remove(new TerrainCacheKey(nb, false));
                    _cache.Remove(new TerrainCacheKey(nb, true));
                }
            }
            catch
            {
                // Intentionally silent
            }
        }

        /// <summary>
        /// Maps a world position to a 64-unit cell centred on a multiple of 64, since adding 32
        /// moves the cell edges to the midpoints. Example: x = 100 gives floor(132/64) = 2 and x =
        /// -40 gives floor(-8/64) = -1; z is handled the same way.
        /// </summary>
        private static Vector2i GetGridPosition(Vector3 pos)
        {
            int x = Mathf.FloorToInt((pos.x + 32f) / 64f);
            int y = Mathf.FloorToInt((pos.z + 32f) / 64f);
            return new Vector2i(x, y);
        }

        /// <summary>
        /// Writes a stored entry back into the Heightmap's data and meshes; it returns false on a
        /// missing render mesh or on any exception, which makes the caller evict the entry.
        /// </summary>
        private static bool ApplyCachedData(Heightmap heightmap, TerrainCacheEntry entry)
        {
            try
            {
                if (heightmap == null || entry == null)
                    return false;

                var renderMesh = _getRenderMesh(heightmap);
                if (renderMesh == null)
                    return false;

                var collisionMesh = _getCollisionMesh(heightmap);
                var collider = _getCollider(heightmap);

                var heightsList = _getHeights(heightmap);
                if (heightsList != null && entry.Heights != null)
                {
                    // The heights list is refilled in place, so the Heightmap keeps the list
                    // object it already holds.
                    heightsList.Clear();
                    heightsList.AddRange(entry.Heights);
                }

                if (entry.OceanDepths != null)
                {
                    var depthArray = _getOceanDepth != null ? _getOceanDepth(heightmap) : null;
                    // Ocean depths are copied into the existing array only when the lengths match,
                    // while the material's _depth array is set from the entry whenever a material
                    // exists.
                    if (depthArray != null && depthArray.Length == entry.OceanDepths.Length)
                    {
                        Array.Copy(entry.OceanDepths, depthArray, entry.OceanDepths.Length);
                    }
                    var matInstance = _getMaterialInstance != null ? _getMaterialInstance(heightmap) : null;
                    if (matInstance != null)
                    {
                        matInstance.SetFloatArray("_depth", entry.OceanDepths);
                    }
                }

                if (entry.CornerBiomes != null && _setCornerBiomes != null)
                {
                    // Cloning keeps the Heightmap and the cache from sharing one array.
                    _setCornerBiomes(heightmap, (BiomeSector[])entry.CornerBiomes.Clone());
                }

                if (entry.PaintMaskPixels != null && entry.PaintMaskPixels.Length > 0)
                {
                    var paintMask = _getPaintMask(heightmap);
                    // Pixels are written only into a texture of the captured size, and Apply
                    // uploads them to the GPU.
                    if (paintMask != null && paintMask.width == entry.PaintMaskWidth && paintMask.height == entry.PaintMaskHeight)
                    {
                        paintMask.SetPixels(entry.PaintMaskPixels);
                        paintMask.Apply();
                    }
                }

                // Vertices are set before indices because SetIndices checks indices against the
                // current vertex count; normals are recalculated when none were stored.
                renderMesh.Clear();
                renderMesh.SetVertices(entry.Vertices);
                if (entry.Colors != null && entry.Colors.Length > 0)
                    renderMesh.SetColors(new List<Color32>(entry.Colors));
                if (entry.UVs != null && entry.UVs.Length > 0)
                    renderMesh.SetUVs(0, new List<Vector2>(entry.UVs));
                renderMesh.SetIndices(entry.Triangles, MeshTopology.Triangles, 0, true);
                if (entry.Normals != null && entry.Normals.Length > 0)
                    renderMesh.SetNormals(entry.Normals);
                else
                    renderMesh.RecalculateNormals();
                renderMesh.RecalculateTangents();
                renderMesh.RecalculateBounds();

                // Falls back to GetComponent when the MeshFilter accessor is missing.
                MeshFilter meshFilter = _getMeshFilter != null ? _getMeshFilter(heightmap) : heightmap.GetComponent<MeshFilter>();
                if (meshFilter != null)
                {
                    meshFilter.sharedMesh = renderMesh;
                }

                // A zero-sized Bounds or a zero-radius sphere is what capture stores when those
                // accessors are missing, so such values are not written back.
                if (_setBounds != null && entry.Bounds.size != Vector3.zero)
                {
                    _setBounds(heightmap, entry.Bounds);
                }

                if (_setBoundingSphere != null && entry.BoundingSphere.radius > 0f)
                {
                    _setBoundingSphere(heightmap, entry.BoundingSphere);
                }

                if (collisionMesh != null && entry.CollisionVertices != null && entry.CollisionVertices.Length > 0)
                {
                    collisionMesh.Clear();
                    collisionMesh.SetVertices(entry.CollisionVertices);
                    collisionMesh.SetIndices(entry.CollisionTriangles, MeshTopology.Triangles, 0);
                    collisionMesh.RecalculateBounds();

                    if (collider != null)
                    {
                        // Clearing sharedMesh first makes the collider rebuild from the rewritten
                        // collision mesh; reassigning the same mesh alone may keep its previous
                        // collision data.
                        collider.sharedMesh = null;
                        collider.sharedMesh = collisionMesh;
                    }
                }

                // Pushes pending transform and collider changes to the physics scene, so physics
                // queries see the restored collider.
                Physics.SyncTransforms();

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Snapshots a freshly built Heightmap into a new entry; it skips heightmaps with no
        /// heights or an empty render mesh, and it swallows exceptions.
        /// </summary>
        private static void CaptureAndCache(Heightmap heightmap, Vector2i gridPos, bool isDistantLod)
        {
            try
            {
                var heightsList = _getHeights(heightmap);
                if (heightsList == null || heightsList.Count == 0)
                    return;

                var renderMesh = _getRenderMesh(heightmap);
                var collisionMesh = _getCollisionMesh(heightmap);

                if (renderMesh == null || renderMesh.vertexCount == 0)
                    return;

                Vector3[] cVertices = null;
                int[] cTriangles = null;
                // Collision data is stored only from a non-empty collision mesh; without it, apply
                // leaves the collision mesh untouched.
                if (collisionMesh != null && collisionMesh.vertexCount > 0)
                {
                    cVertices = collisionMesh.vertices;
                    cTriangles = collisionMesh.GetIndices(0);
                }

                BiomeSector[] cornerBiomes = _getCornerBiomes != null ? _getCornerBiomes(heightmap) : null;

                Bounds bounds = _getBounds != null ? _getBounds(heightmap) : new Bounds();
                BoundingSphere boundingSphere = _getBoundingSphere != null ? _getBoundingSphere(heightmap) : new BoundingSphere();

                // Each Color is converted to Color32 through Unity's implicit conversion, which
                // stores each channel as a byte.
                Color32[] colors = null;
                Color[] sourceColors = renderMesh.colors;
                if (sourceColors != null && sourceColors.Length > 0)
                {
                    colors = new Color32[sourceColors.Length];
                    for (int i = 0; i < sourceColors.Length; i++)
                    {
                        colors[i] = sourceColors[i];
                    }
                }

                // Mesh property getters and ToArray return copies, so the entry does not change
                // when the live mesh or the heights list changes.
                var entry = new TerrainCacheEntry
                {
                    GridPos = gridPos,
                    Width = _getWidth(heightmap),
                    Scale = _getScale(heightmap),
                    IsDistantLod = isDistantLod,
                    Heights = heightsList.ToArray(),
                    CornerBiomes = cornerBiomes != null ? (BiomeSector[])cornerBiomes.Clone() : null,
                    Bounds = bounds,
                    BoundingSphere = boundingSphere,
                    CollisionVertices = cVertices,
                    CollisionTriangles = cTriangles,
                    Vertices = renderMesh.vertices,
                    Normals = renderMesh.normals,
                    Colors = colors,
                    UVs = renderMesh.uv,
                    Triangles = renderMesh.GetIndices(0)
                };

                var oceanDepthArray = _getOceanDepth?.Invoke(heightmap);
                if (oceanDepthArray != null && oceanDepthArray.Length > 0)
                {
                    entry.OceanDepths = (float[])oceanDepthArray.Clone();
                }

                // Width and height are kept so that apply can reject a paint mask of a different
                // size.
                var paintMask = _getPaintMask(heightmap);
                if (paintMask != null)
                {
                    entry.PaintMaskPixels = paintMask.GetPixels();
                    entry.PaintMaskHeight = paintMask.height;
                    entry.PaintMaskWidth = paintMask.width;
                }

                var key = new TerrainCacheKey(gridPos, isDistantLod);
                _cache.Add(key, entry);
            }
            catch
            {
                // Intentionally silent
            }
        }

        /// <summary>
        /// Compiles a delegate that reads the named instance field, private or not; it returns null
        /// when the field does not exist.
        /// </summary>
        private static Func<TInstance, TField> BuildGetter<TInstance, TField>(string fieldName)
        {
            FieldInfo field = AccessTools.Field(typeof(TInstance), fieldName);
            if (field == null)
                return null;

            ParameterExpression instanceParam = Expression.Parameter(typeof(TInstance), "instance");
            return Expression.Lambda<Func<TInstance, TField>>(Expression.Field(instanceParam, field), instanceParam).Compile();
        }

        /// <summary>
        /// Compiles a delegate that assigns the field, falling back to reflection SetValue when the
        /// field is readonly or compilation fails; it returns null when the field does not exist.
        /// </summary>
        private static Action<TInstance, TField> BuildSetter<TInstance, TField>(string fieldName)
        {
            FieldInfo field = AccessTools.Field(typeof(TInstance), fieldName);
            if (field == null)
                return null;

            // Readonly fields cannot be assigned through expression trees
            if (field.IsInitOnly)
            {
                return (instance, value) => field.SetValue(instance, value);
            }

            try
            {
                ParameterExpression instanceParam = Expression.Parameter(typeof(TInstance), "instance");
                ParameterExpression valueParam = Expression.Parameter(typeof(TField), "value");
                return Expression.Lambda<Action<TInstance, TField>>(
                    Expression.Assign(Expression.Field(instanceParam, field), valueParam),
                    instanceParam, valueParam).Compile();
            }
            catch
            {
                return (instance, value) => field.SetValue(instance, value);
            }
        }
    }

    /// <summary>
    /// Clears the cache and the edited-cell set whenever ZNetScene is destroyed, so nothing carries
    /// over into the next scene.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
    public static class TerrainMeshCacheZNetScenePatch
    {
        [HarmonyPostfix]
        private static void OnDestroy()
        {
            TerrainMeshCache.Clear();
        }
    }
}
