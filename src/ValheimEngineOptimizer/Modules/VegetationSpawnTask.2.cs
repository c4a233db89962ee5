using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq.Expressions;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimEngineOptimizer.Modules
{
    /// <summary>
    /// Axis-aligned square of side 2 times radius around the centre; its corners reach past a
    /// circle of that radius.
    /// </summary>
    public readonly struct FastClearArea
    {
        public readonly float MinX;
        public readonly float MaxX;
        public readonly float MinZ;
        public readonly float MaxZ;

        public FastClearArea(Vector3 center, float radius)
        {
            MinX = center.x - radius;
            MaxX = center.x + radius;
            MinZ = center.z - radius;
            MaxZ = center.z + radius;
        }

        public bool Contains(Vector3 p)
        {
            // Strict comparisons leave points exactly on the edge outside; height is ignored.
            return p.x > MinX && p.x < MaxX && p.z > MinZ && p.z < MaxZ;
        }
    }

    public class VegetationSpawnTask : ISliceableTask
    {
        private delegate void GetTerrainDeltaDelegate(ZoneSystem instance, Vector3 center, float radius, out float delta, out Vector3 slopeDirection);
        private static readonly GetTerrainDeltaDelegate _getTerrainDelta;

        public static readonly Func<object, Vector3> GetClearAreaCenter;
        public static readonly Func<object, float> GetClearAreaRadius;
        public static readonly bool DelegatesReady;

        static VegetationSpawnTask()
        {
            try
            {
                // The parameter list must match GetTerrainDelta exactly, including the two out
                // parameters, or no method is found.
                MethodInfo method = AccessTools.Method(typeof(ZoneSystem), "GetTerrainDelta", new Type[] { typeof(Vector3), typeof(float), typeof(float).MakeByRefType(), typeof(Vector3).MakeByRefType() });
                if (method != null)
                {
                    // An open-instance delegate takes the ZoneSystem as its first argument, so one
                    // delegate serves every instance.
                    _getTerrainDelta = (GetTerrainDeltaDelegate)Delegate.CreateDelegate(typeof(GetTerrainDeltaDelegate), method);
                }

                Type clearAreaType = AccessTools.Inner(typeof(ZoneSystem), "ClearArea");
                if (clearAreaType != null)
                {
                    FieldInfo fCenter = AccessTools.Field(clearAreaType, "m_center");
                    FieldInfo fRadius = AccessTools.Field(clearAreaType, "m_radius");

                    if (fCenter != null && fRadius != null)
                    {
                        var p1 = Expression.Parameter(typeof(object), "obj");
                        var castObj = Expression.Convert(p1, clearAreaType);
                        // Compiled field readers avoid reflection cost for each clear area on
                        // every zone.
                        GetClearAreaCenter = Expression.Lambda<Func<object, Vector3>>(Expression.Field(castObj, fCenter), p1).Compile();
                        GetClearAreaRadius = Expression.Lambda<Func<object, float>>(Expression.Field(castObj, fRadius), p1).Compile();
                    }
                }

                // Step finishes at once and the patch falls back to the original whenever any of
                // the three is missing.
                DelegatesReady = (_getTerrainDelta != null && GetClearAreaCenter != null && GetClearAreaRadius != null);
            }
            catch (Exception ex)
            {
                DelegatesReady = false;
                Debug.LogError("[VegetationSpawnTask] Delegate setup failed: " + ex.Message);
            }
        }

        private readonly ZoneSystem _zoneSystem;
        private readonly Vector2s _zoneID;
        private readonly Vector3 _zoneCenterPos;
        private readonly Transform _parent;
        private Heightmap _hmap;
        private readonly FastClearArea[] _clearAreas;
        private readonly ZoneSystem.SpawnMode _mode;
        private readonly List<ZoneSystem.ZoneVegetation> _vegetationList;

        private int _currentVegIndex = 0;
        private int _currentAttemptIndex = 0;
        private int _currentGroupCount = 1;
        private int _currentPlacedCount = 0;
        private bool _groupInitialized = false;
        private readonly List<float> _tempVeg = new List<float>(32);
        private UnityEngine.Random.State _taskRngState;
        private bool _rngStateInitialized = false;

        public VegetationSpawnTask(ZoneSystem zoneSystem, Vector2s zoneID, Vector3 zoneCenterPos, Transform parent, Heightmap hmap, FastClearArea[] clearAreas, ZoneSystem.SpawnMode mode, List<ZoneSystem.ZoneVegetation> vegetation)
        {
            _zoneSystem = zoneSystem;
            _zoneID = zoneID;
            _zoneCenterPos = zoneCenterPos;
            _parent = parent;
            _hmap = hmap;
            _clearAreas = clearAreas;
            _mode = mode;
            _vegetationList = vegetation;
        }

        /// <summary>
        /// Returns true when done or unable to proceed, false to be called again later; state
        /// carries over between calls.
        /// </summary>
        public bool Step(float budgetMs)
        {
            if (!DelegatesReady || _vegetationList == null) return true;
            if (_parent == null || _zoneSystem == null) return true;

            if (_hmap == null)
            {
                _hmap = Heightmap.FindHeightmap(_zoneCenterPos);
                // Returning false keeps the task queued until the heightmap exists.
                if (_hmap == null) return false; // Wait for heightmap to load
            }

            float cap = budgetMs;
            float maxBudget = (float)ZoneSystemPlaceVegetationPatch.MaxBudgetMs;

            if (Player.m_localPlayer != null)
            {
                float sqrDist = (Player.m_localPlayer.transform.position - _zoneCenterPos).sqrMagnitude;
                // 6400 is 80 squared: within 80 units of the player, or with no player, the budget
                // rises to at least MaxBudgetMs.
                if (sqrDist < 6400f)
                {
                    cap = Mathf.Max(budgetMs, maxBudget);
                }
            }
            else
            {
                cap = Mathf.Max(budgetMs, maxBudget);
            }

            long startTicks = Stopwatch.GetTimestamp();
            // Converts milliseconds to Stopwatch ticks; at 10,000,000 ticks per second 3.5 ms is
            // 35,000 ticks.
            long maxTicks = (long)((double)cap * ((double)Stopwatch.Frequency / 1000.0));

            while (_currentVegIndex < _vegetationList.Count)
            {
                if (Stopwatch.GetTimestamp() - startTicks >= maxTicks) return false;

                var zoneVegetation = _vegetationList[_currentVegIndex];
                
                bool finished = SpawnSingleVegetationGroup(zoneVegetation, startTicks, maxTicks);
                if (!finished) return false; // Pausing mid-attempt

                _currentVegIndex++;
                _groupInitialized = false;
                _rngStateInitialized = false;
                _currentAttemptIndex = 0;
                _currentPlacedCount = 0;
                // Per-group progress is reset so the next entry starts from its own seed.
                _tempVeg.Clear();
            }

            return true;
        }

        private bool SpawnSingleVegetationGroup(ZoneSystem.ZoneVegetation zoneVegetation, long startTicks, long maxTicks)
        {
            if (!zoneVegetation.m_enable || _hmap == null || !_hmap.HaveBiome(zoneVegetation.m_biome))
            {
                return true; // Completed without actual spawning
            }

            // The global Random state is saved and restored on every exit path so other game code
            // sees an unchanged sequence.
            UnityEngine.Random.State savedState = UnityEngine.Random.state;

            if (!_groupInitialized)
            {
                // Seed comes from world seed, zone coordinates and prefab name hash, so a zone
                // places the same vegetation each time.
                UnityEngine.Random.InitState((WorldGenerator.instance != null ? WorldGenerator.instance.GetSeed() : 0) + _zoneID.x * 4271 + _zoneID.y * 9187 + StringExtensionMethods.GetStableHashCode(zoneVegetation.m_prefab.name));
                
                // m_max below 1 is a probability of one group: 0.3 spawns one group about 30
                // percent of the time.
                if (zoneVegetation.m_max < 1f)
                {
                    if (UnityEngine.Random.value > zoneVegetation.m_max)
                    {
                        UnityEngine.Random.state = savedState;
                        return true;
                    }
                    _currentGroupCount = 1;
                }
                else
                {
                    _currentGroupCount = UnityEngine.Random.Range((int)zoneVegetation.m_min, (int)zoneVegetation.m_max + 1);
                }

                _currentAttemptIndex = 0;
                _currentPlacedCount = 0;
                _tempVeg.Clear();
                _groupInitialized = true;
                
                // Stored after seeding so a paused group resumes the same sequence it would have
                // drawn without pausing.
                _taskRngState = UnityEngine.Random.state;
                _rngStateInitialized = true;
            }

            if (_rngStateInitialized)
            {
                UnityEngine.Random.state = _taskRngState;
            }

            bool hasZNetView = zoneVegetation.m_prefab.GetComponent<ZNetView>() != null;
            float maxAngle = Mathf.Cos(Mathf.Deg2Rad * zoneVegetation.m_maxTilt);
            float minAngle = Mathf.Cos(Mathf.Deg2Rad * zoneVegetation.m_minTilt);
            // Start points range up to 32 minus the group radius from the zone centre, keeping
            // groups near the zone's 64-unit span.
            float spawnScale = 32f - zoneVegetation.m_groupRadius;

            // Forced placement allows fifty times as many attempts, e.g. 3 groups give 150 tries.
            int maxAttemptCount = zoneVegetation.m_forcePlacement ? _currentGroupCount * 50 : _currentGroupCount;
            for (int attemptIndex = _currentAttemptIndex; attemptIndex < maxAttemptCount; attemptIndex++)
            {
                // Budget checked only between attempts; one attempt with its whole group always
                // completes.
                if (Stopwatch.GetTimestamp() - startTicks >= maxTicks)
                {
                    _currentAttemptIndex = attemptIndex;
                    _taskRngState = UnityEngine.Random.state;
                    UnityEngine.Random.state = savedState;
                    return false;
                }

                Vector3 startPos = new Vector3(
                    UnityEngine.Random.Range(_zoneCenterPos.x - spawnScale, _zoneCenterPos.x + spawnScale),
                    0f,
                    UnityEngine.Random.Range(_zoneCenterPos.z - spawnScale, _zoneCenterPos.z + spawnScale)
                );

                // World Generator Checks
                if (WorldGenerator.instance != null)
                {
                    var sector = WorldGenerator.instance.GetBiomeSector(startPos, false);
                    if (zoneVegetation.AltBiomeParent != null)
                    {
                        bool parentFound = false;
                        if (sector.AltBiomes != null)
                        {
                            foreach (var alt in sector.AltBiomes)
                            {
                                if (alt.m_name == zoneVegetation.AltBiomeParent)
                                {
                                    parentFound = true;
                                    break;
                                }
                            }
                        }
                        if (!parentFound) continue;
                    }

                    if (sector.AltBiomes != null)
                    {
                        bool blocked = false;
                        foreach (var alt in sector.AltBiomes)
                        {
                            if (alt.m_blockVegetationNames != null && alt.m_blockVegetationNames.Contains(zoneVegetation.m_name))
                            {
                                blocked = true;
                                break;
                            }
                        }
                        if (blocked) continue;
                    }
                }

                int groupSpread = UnityEngine.Random.Range(zoneVegetation.m_groupSizeMin, zoneVegetation.m_groupSizeMax + 1);
                bool perfectAttempt = false;

                for (int groupItemIdx = 0; groupItemIdx < groupSpread; groupItemIdx++)
                {
                    Vector3 testPoint = (groupItemIdx == 0) ? startPos : GetRandomPointInRadius(startPos, zoneVegetation.m_groupRadius);
                    
                    float randRotY = (float)UnityEngine.Random.Range(0, 360);
                    float scale = UnityEngine.Random.Range(zoneVegetation.m_scaleMin, zoneVegetation.m_scaleMax);
                    float tiltX = UnityEngine.Random.Range(-zoneVegetation.m_randTilt, zoneVegetation.m_randTilt);
                    float tiltZ = UnityEngine.Random.Range(-zoneVegetation.m_randTilt, zoneVegetation.m_randTilt);

                    if (zoneVegetation.m_blockCheck && _zoneSystem.IsBlocked(testPoint)) continue;

                    _zoneSystem.GetGroundData(ref testPoint, out Vector3 normal, out Heightmap.Biome biome, out Heightmap.BiomeArea biomeArea, out Heightmap hmap);
                    if ((zoneVegetation.m_biome & biome) == 0 || (zoneVegetation.m_biomeArea & biomeArea) == 0) continue;

                    if (zoneVegetation.m_snapToStaticSolid && _zoneSystem.GetStaticSolidHeight(testPoint, out float staticHeight, out Vector3 staticNormal))
                    {
                        testPoint.y = staticHeight;
                        normal = staticNormal;
                    }

                    // Altitude is measured relative to height 30, the height snap-to-water objects
                    // are set to.
                    float depthCoordY = testPoint.y - 30f;
                    if (depthCoordY < zoneVegetation.m_minAltitude || depthCoordY > zoneVegetation.m_maxAltitude) continue;

                    // Vegetation Mask checks
                    if (zoneVegetation.m_minVegetation != zoneVegetation.m_maxVegetation && hmap != null)
                    {
                        float mask = hmap.GetVegetationMask(testPoint);
                        if (mask > zoneVegetation.m_maxVegetation || mask < zoneVegetation.m_minVegetation) continue;
                    }

                    if (zoneVegetation.m_minOceanDepth != zoneVegetation.m_maxOceanDepth && hmap != null)
                    {
                        float oceanDepth = hmap.GetOceanDepth(testPoint);
                        if (oceanDepth < zoneVegetation.m_minOceanDepth || oceanDepth > zoneVegetation.m_maxOceanDepth) continue;
                    }

                    // The tilts are cosines, so a steeper limit gives the smaller value: normal.y
                    // must lie between cos(max) and cos(min).
                    if (normal.y < maxAngle || normal.y > minAngle) continue;

                    if (zoneVegetation.m_terrainDeltaRadius > 0f && _getTerrainDelta != null)
                    {
                        _getTerrainDelta.Invoke(_zoneSystem, testPoint, zoneVegetation.m_terrainDeltaRadius, out float delta, out Vector3 _);
                        if (delta > zoneVegetation.m_maxTerrainDelta || delta < zoneVegetation.m_minTerrainDelta) continue;
                    }

                    if (zoneVegetation.m_minDistanceFromCenter > 0f || zoneVegetation.m_maxDistanceFromCenter > 0f)
                    {
                        float distFromCenter = Utils.LengthXZ(testPoint);
                        if ((zoneVegetation.m_minDistanceFromCenter > 0f && distFromCenter < zoneVegetation.m_minDistanceFromCenter) || 
                            (zoneVegetation.m_maxDistanceFromCenter > 0f && distFromCenter > zoneVegetation.m_maxDistanceFromCenter)) continue;
                    }

                    if (zoneVegetation.m_inForest)
                    {
                        float forestFactor = WorldGenerator.GetForestFactor(testPoint);
                        if (forestFactor < zoneVegetation.m_forestTresholdMin || forestFactor > zoneVegetation.m_forestTresholdMax) continue;
                    }

                    if (zoneVegetation.m_surroundCheckVegetation && hmap != null)
                    {
                        float sum = 0f;
                        for (int layer = 0; layer < zoneVegetation.m_surroundCheckLayers; layer++)
                        {
                            // Rings spread evenly out to the check distance; with 2 layers and
                            // distance 10 the radii are 5 and 10.
                            float radius = (float)(layer + 1) / (float)zoneVegetation.m_surroundCheckLayers * zoneVegetation.m_surroundCheckDistance;
                            for (int i = 0; i < 6; i++)
                            {
                                float angle = ((float)i / 6f) * 3.14159265f * 2f;
                                Vector3 checkPos = testPoint + new Vector3(Mathf.Sin(angle) * radius, 0f, Mathf.Cos(angle) * radius);
                                float mask = hmap.GetVegetationMask(checkPos);
                                float weight = (1f - radius) / (zoneVegetation.m_surroundCheckDistance * 2f);
                                sum += mask * weight;
                            }
                        }

                        _tempVeg.Add(sum);
                        // The first nine candidates are only recorded and always rejected, so
                        // there is a baseline to compare against.
                        if (_tempVeg.Count < 10) continue;

                        float maxVal = float.MinValue;
                        float total = 0f;
                        for (int v = 0; v < _tempVeg.Count; v++)
                        {
                            float val = _tempVeg[v];
                            if (val > maxVal) maxVal = val;
                            total += val;
                        }
                        float avg = total / (float)_tempVeg.Count;
                        // Threshold sits between average and best; 0 needs average, 1 needs the
                        // best score seen so far.
                        float threshold = avg + (maxVal - avg) * zoneVegetation.m_surroundBetterThanAverage;

                        if (sum < threshold) continue;
                    }

                    // Check against Clear Areas
                    if (_clearAreas != null && _clearAreas.Length > 0)
                    {
                        bool insideClearArea = false;
                        for (int ca = 0; ca < _clearAreas.Length; ca++)
                        {
                            if (_clearAreas[ca].Contains(testPoint))
                            {
                                insideClearArea = true;
                                break;
                            }
                        }
                        if (insideClearArea) continue;
                    }

                    if (zoneVegetation.m_snapToWater) testPoint.y = 30f;
                    testPoint.y += zoneVegetation.m_groundOffset;

                    Quaternion rotation;
                    if (zoneVegetation.m_chanceToUseGroundTilt > 0f && UnityEngine.Random.value <= zoneVegetation.m_chanceToUseGroundTilt)
                    {
                        Quaternion yRot = Quaternion.Euler(0f, randRotY, 0f);
                        rotation = Quaternion.LookRotation(Vector3.Cross(normal, yRot * Vector3.forward), normal);
                    }
                    else
                    {
                        rotation = Quaternion.Euler(tiltX, randRotY, tiltZ);
                    }

                    // Parent may be destroyed while the task waits over frames; the group then
                    // stops.
                    if (_parent == null)
                    {
                        UnityEngine.Random.state = savedState;
                        return true;
                    }

                    if (hasZNetView)
                    {
                        // Networked prefabs are only created in Full mode; in other modes the
                        // attempt still counts as placed.
                        if (_mode == ZoneSystem.SpawnMode.Full)
                        {
                            GameObject spawnedObj = UnityEngine.Object.Instantiate<GameObject>(zoneVegetation.m_prefab, testPoint, rotation);
                            ZNetView zNetView = spawnedObj.GetComponent<ZNetView>();

                            if (scale != spawnedObj.transform.localScale.x && zNetView != null)
                            {
                                zNetView.SetLocalScale(new Vector3(scale, scale, scale));
                                Collider[] colliders = spawnedObj.GetComponentsInChildren<Collider>();
                                foreach (Collider col in colliders)
                                {
                                    // Toggling colliders makes physics pick up the new scale.
                                    col.enabled = false;
                                    col.enabled = true;
                                }
                            }
                        }
                    }
                    else
                    {
                        GameObject staticObj = UnityEngine.Object.Instantiate<GameObject>(zoneVegetation.m_prefab, testPoint, rotation);
                        staticObj.transform.localScale = new Vector3(scale, scale, scale);
                        if (_parent != null)
                        {
                            // World position is kept when reparenting, so the placement point
                            // stays put.
                            staticObj.transform.SetParent(_parent, true);
                        }
                    }

                    perfectAttempt = true;
                }

                // An attempt counts once if any item of its group was placed.
                if (perfectAttempt) _currentPlacedCount++;
                
                if (_currentPlacedCount >= _currentGroupCount)
                {
                    break;
                }
            }

            _taskRngState = UnityEngine.Random.state;
            UnityEngine.Random.state = savedState;
            return true;
        }

        private static Vector3 GetRandomPointInRadius(Vector3 center, float radius)
        {
            float angle = UnityEngine.Random.value * 3.14159265f * 2f;
            float dist = UnityEngine.Random.Range(0f, radius);
            return center + new Vector3(Mathf.Sin(angle) * dist, 0f, Mathf.Cos(angle) * dist);
        }
    }
}
