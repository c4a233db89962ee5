/*
 * Runs one zone's vegetation placement as a resumable task that does a little work per call and
 * stops once a millisecond budget is spent. Step walks the vegetation list in order and hands each
 * entry to SpawnSingleVegetationGroup. That method draws candidate points and filters them by
 * biome, height, slope, terrain delta, forest, surroundings and clear areas before it instantiates
 * the prefab. Progress lives in instance fields: entry index, attempt index, placed count and a
 * saved random state. A call that runs out of time therefore resumes where the last one stopped,
 * and the global random state is put back whenever control leaves. Two ZoneSystem methods are
 * bound once into delegates, and without both every Step ends at once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq.Expressions;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using ValheimEngineOptimizer;
using Random = UnityEngine.Random;

namespace ValheimEngineOptimizer.Modules
{
    /// <summary>
    /// Step returns false while work remains, and true when the list is done or the task gives up.
    /// </summary>
    public class VegetationSpawnTask : ISliceableTask
    {
        private readonly ZoneSystem _zoneSystem;
        private readonly Vector2s _zoneID;
        private readonly Vector3 _zoneCenterPos;
        private readonly Transform _parent;
        /// <summary>
        /// Not readonly because Step looks the heightmap up again when the constructor received
        /// null.
        /// </summary>
        private Heightmap _hmap;
        /// <summary>
        /// Held as object because its real type is only known through reflection; it is passed
        /// unchanged to the compiled InsideClearArea delegate.
        /// </summary>
        private readonly object _clearAreas;
        private readonly ZoneSystem.SpawnMode _mode;
        private readonly List<GameObject> _spawnedObjects;
        private readonly List<ZoneSystem.ZoneVegetation> _vegetationList;

        /// <summary>
        /// Resume cursor: the entry being placed, the attempt within it and the number of attempts
        /// that placed something. All three are reset together when an entry finishes.
        /// </summary>
        private int _currentVegIndex;
        private int _currentAttemptIndex;
        private int _currentPlacedCount;
        private bool _groupInitialized;
        /// <summary>
        /// Number of successful attempts wanted for the current entry, set once when the entry is
        /// initialized.
        /// </summary>
        private int _currentGroupCount = 1;
        /// <summary>
        /// Counts calls that found no heightmap; on the 60th such call Step gives up.
        /// </summary>
        private int _retryFrames;
        /// <summary>
        /// The entry's seeded random sequence, saved whenever control leaves. The next call then
        /// continues that sequence instead of the game's shared one.
        /// </summary>
        private UnityEngine.Random.State _taskRngState;
        private bool _rngStateInitialized;

        /// <summary>
        /// Bound once in the static constructor and shared by all tasks.
        /// </summary>
        private static readonly GetTerrainDeltaDelegate _getTerrainDelta;
        private static readonly InsideClearAreaDelegate _insideClearAreaFast;
        /// <summary>
        /// True only when both delegates are bound; the placement prefix checks it and lets the
        /// game's own method run otherwise.
        /// </summary>
        public static readonly bool DelegatesReady;

        static VegetationSpawnTask()
        {
            try
            {
                // The signature is matched exactly, with out parameters as by-ref types, so
                // CreateDelegate can bind it as an open instance delegate whose first argument is
                // the ZoneSystem.
                MethodInfo getDeltaMethod = AccessTools.Method(
                    typeof(ZoneSystem),
                    "GetTerrainDelta",
                    new Type[] { typeof(Vector3), typeof(float), typeof(float).MakeByRefType(), typeof(Vector3).MakeByRefType() }
                );
                if (getDeltaMethod != null)
                    _getTerrainDelta = (GetTerrainDeltaDelegate)Delegate.CreateDelegate(typeof(GetTerrainDeltaDelegate), getDeltaMethod);

                MethodInfo insideClearMethod = AccessTools.Method(typeof(ZoneSystem), "InsideClearArea");
                if (insideClearMethod != null)
                {
                    var instExpr = Expression.Parameter(typeof(ZoneSystem), "instance");
                    var areasExpr = Expression.Parameter(typeof(object), "areas");
                    var pointExpr = Expression.Parameter(typeof(Vector3), "point");

                    // The first parameter's declared type is read at runtime so the object
                    // argument can be cast to it inside the compiled lambda.
                    Type areaType = insideClearMethod.GetParameters()[0].ParameterType;
                    var castAreas = Expression.Convert(areasExpr, areaType);

                    var callExpr = Expression.Call(instExpr, insideClearMethod, castAreas, pointExpr);
                    var lambda = Expression.Lambda<InsideClearAreaDelegate>(callExpr, instExpr, areasExpr, pointExpr);
                    // Compiled once into a typed call, so testing a point does not go through
                    // MethodInfo.Invoke and boxing each time.
                    _insideClearAreaFast = lambda.Compile();
                }

                DelegatesReady = (_getTerrainDelta != null && _insideClearAreaFast != null);
                if (!DelegatesReady)
                    UnityEngine.Debug.LogWarning("[VegetationSpawnTask] Failed to bind core ZoneSystem methods. Fallback to vanilla.");
            }
            catch (Exception e)
            {
                // Any exception while binding leaves DelegatesReady false, so every Step returns
                // true without placing anything.
                DelegatesReady = false;
                UnityEngine.Debug.LogError("[VegetationSpawnTask] Delegate compilation failed: " + e.Message);
            }
        }

        public VegetationSpawnTask(ZoneSystem zoneSystem, Vector2s zoneID, Vector3 zoneCenterPos,
            Transform parent, Heightmap hmap, object clearAreas,
            ZoneSystem.SpawnMode mode, List<GameObject> spawnedObjects,
            List<ZoneSystem.ZoneVegetation> vegetation)
        {
            _zoneSystem = zoneSystem;
            _zoneID = zoneID;
            _zoneCenterPos = zoneCenterPos;
            _parent = parent;
            _hmap = hmap;
            _clearAreas = clearAreas;
            _mode = mode;
            _spawnedObjects = spawnedObjects;
            _vegetationList = vegetation;
        }

        public bool Step(float budgetMs)
        {
            // Returning true reports the task as finished, so missing delegates or a missing list
            // end it without work.
            if (!DelegatesReady || _vegetationList == null) return true;
            if (_parent == null || _zoneSystem == null) return true;

            if (_hmap == null)
            {
                // The heightmap may not exist yet when the task was queued, so it is looked up
                // again on each call until found.
                _hmap = Heightmap.FindHeightmap(_zoneCenterPos);
                if (_hmap == null)
                {
                    _retryFrames++;
                    // The first miss sets the count to 1 and waits. The 60th miss reaches 60,
                    // fails the test and ends the task with no vegetation placed.
                    if (_retryFrames < 60) return false;
                    return true; 
                }
            }

            float cap = budgetMs;
            float maxBudget = ZoneSystemPlaceVegetationPatch.MaxBudgetMs;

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
            // Converts the millisecond budget into Stopwatch ticks; with a 10 MHz clock, 2 ms
            // gives 2 × 10,000 = 20,000 ticks.
            long maxDurationTicks = (long)(cap * (Stopwatch.Frequency / 1000.0));

            while (_currentVegIndex < _vegetationList.Count)
            {
                long elapsed = Stopwatch.GetTimestamp() - startTicks;
                // Checked before each entry, so no new entry is started once the budget is spent.
                if (elapsed >= maxDurationTicks) return false; 

                var zoneVegetation = _vegetationList[_currentVegIndex];

                // The same start and limit are passed down, so the inner loop measures against
                // this call's whole budget and not a fresh one.
                if (!SpawnSingleVegetationGroup(zoneVegetation, startTicks, maxDurationTicks))
                {
                    return false; 
                }

                // Resetting these makes the next entry reseed and draw its own count; the
                // surround-score history is per entry too.
                _currentVegIndex++;
                _groupInitialized = false;
                _rngStateInitialized = false;
                _currentAttemptIndex = 0;
                _currentPlacedCount = 0;
                _surroundScores.Clear();
            }

            return true; 
        }

        /// <summary>
        /// Surround-check scores of the candidates seen so far for the current entry; later
        /// candidates are compared against their average and maximum.
        /// </summary>
        private readonly List<float> _surroundScores = new List<float>(32);

        private bool SpawnSingleVegetationGroup(ZoneSystem.ZoneVegetation zoneVegetation, long startTicks, long maxTicks)
        {
            // Disabled entries and biomes absent from the zone's heightmap count as done, so Step
            // moves on.
            if (!zoneVegetation.m_enable || _hmap == null || !_hmap.HaveBiome(zoneVegetation.m_biome))
                return true; 

            // The caller's random state is saved so that every exit below can restore it, leaving
            // the shared sequence as it was.
            Random.State outerState = Random.state;

            if (!_groupInitialized)
            {
                // The seed mixes the world seed, the zone coordinates and the prefab name hash. A
                // zone and prefab thus always start from the same sequence, however the work is
                // split across calls.
                Random.InitState((WorldGenerator.instance != null ? WorldGenerator.instance.GetSeed() : 0) +
                                _zoneID.x * 4271 + _zoneID.y * 9187 +
                                zoneVegetation.m_prefab.name.GetStableHashCode());

                // A max below 1 acts as a chance. With m_max 0.3, a Random.value above 0.3 skips
                // the entry; otherwise one group is wanted.
                if (zoneVegetation.m_max < 1f)
                {
                    if (Random.value > zoneVegetation.m_max)
                    {
                        Random.state = outerState;
                        return true; 
                    }
                    _currentGroupCount = 1;
                }
                else
                {
                    // The +1 makes the truncated max inclusive: m_min 2 and m_max 5.7 give a count
                    // from 2 to 5.
                    _currentGroupCount = Random.Range((int)zoneVegetation.m_min, (int)zoneVegetation.m_max + 1);
                }

                _currentAttemptIndex = 0;
                _currentPlacedCount = 0;
                _surroundScores.Clear();
                _groupInitialized = true;
                // Captured after the count draw, so a resumed call continues right after it.
                _taskRngState = Random.state;
                _rngStateInitialized = true;
            }
            else if (_rngStateInitialized)
            {
                // Resuming an entry: its saved sequence replaces the current global one.
                Random.state = _taskRngState;
            }

            bool usingNetInstantiate = zoneVegetation.m_prefab.GetComponent<ZNetView>() != null;
            float cosMaxTilt = Mathf.Cos(zoneVegetation.m_maxTilt * Mathf.Deg2Rad);
            float cosMinTilt = Mathf.Cos(zoneVegetation.m_minTilt * Mathf.Deg2Rad);
            // Attempt centers are drawn within ±(32 − group radius) of the zone center; a radius
            // of 4 gives ±28.
            float halfArea = 32f - zoneVegetation.m_groupRadius;

            // Forced placement allows 50 tries per wanted group, so a count of 3 gives 150
            // attempts; otherwise each wanted group gets one try.
            int totalAttempts = zoneVegetation.m_forcePlacement ? _currentGroupCount * 50 : _currentGroupCount;

            for (int attempt = _currentAttemptIndex; attempt < totalAttempts; attempt++)
            {
                long now = Stopwatch.GetTimestamp();
                // On timeout, the attempt index and the entry's random state are saved and the
                // outer state is restored. Returning false makes Step stop and resume at this
                // attempt on the next call.
                if (now - startTicks >= maxTicks)
                {
                    _currentAttemptIndex = attempt;
                    _taskRngState = Random.state;
                    Random.state = outerState;
                    return false; 
                }

                Vector3 randomCenter = new Vector3(
                    Random.Range(_zoneCenterPos.x - halfArea, _zoneCenterPos.x + halfArea),
                    0f,
                    Random.Range(_zoneCenterPos.z - halfArea, _zoneCenterPos.z + halfArea)
                );

                if (WorldGenerator.instance != null)
                {
                    BiomeSector biomeSector = WorldGenerator.instance.GetBiomeSector(randomCenter, false);
                    // Entries tied to a parent alt-biome are placed only where the sector lists an
                    // alt-biome of that name.
                    if (zoneVegetation.AltBiomeParent != null)
                    {
                        bool isValidParent = false;
                        if (biomeSector.AltBiomes != null)
                        {
                            foreach (var ab in biomeSector.AltBiomes)
                            {
                                if (ab.m_name == zoneVegetation.AltBiomeParent)
                                {
                                    isValidParent = true;
                                    break;
                                }
                            }
                        }
                        if (!isValidParent) continue;
                    }

                    // Any alt-biome in the sector whose block list names this entry rejects the
                    // whole attempt.
                    if (biomeSector.AltBiomes != null)
                    {
                        bool isBlockedByAlt = false;
                        foreach (var ab in biomeSector.AltBiomes)
                        {
                            if (ab.m_blockVegetationNames != null && ab.m_blockVegetationNames.Contains(zoneVegetation.m_name))
                            {
                                isBlockedByAlt = true;
                                break;
                            }
                        }
                        if (isBlockedByAlt) continue;
                    }
                }

                // The +1 makes the group size maximum inclusive.
                int iClusterSize = Random.Range(zoneVegetation.m_groupSizeMin, zoneVegetation.m_groupSizeMax + 1);
                bool placedInCluster = false;

                for (int i = 0; i < iClusterSize; i++)
                {
                    // The first sample is the attempt center itself, and the rest are spread
                    // within the group radius.
                    Vector3 samplePoint = i == 0 ? randomCenter : GetRandomPointInRadius(randomCenter, zoneVegetation.m_groupRadius);
                    // The integer overload gives a whole degree from 0 to 359. All four values are
                    // drawn before any filter, so a rejected sample still uses up its draws.
                    float randomYaw = Random.Range(0, 360);
                    float rndScale = Random.Range(zoneVegetation.m_scaleMin, zoneVegetation.m_scaleMax);
                    float tilt1 = Random.Range(-zoneVegetation.m_randTilt, zoneVegetation.m_randTilt);
                    float tilt2 = Random.Range(-zoneVegetation.m_randTilt, zoneVegetation.m_randTilt);

                    if (zoneVegetation.m_blockCheck && _zoneSystem.IsBlocked(samplePoint))
                        continue;

                    // Updates samplePoint's height by ref and returns the normal, biome, area and
                    // heightmap under the point, which may differ from the zone's _hmap.
                    _zoneSystem.GetGroundData(ref samplePoint, out Vector3 normal, out Heightmap.Biome biome, out Heightmap.BiomeArea biomeArea, out Heightmap hmap);

                    // Biome and area are bit masks, and any overlap with the entry's masks passes.
                    if ((zoneVegetation.m_biome & biome) == Heightmap.Biome.None || (zoneVegetation.m_biomeArea & biomeArea) == 0)
                        continue;

                    float staticSolidHeight = float.NaN;
                    if (zoneVegetation.m_snapToStaticSolid &&
                        _zoneSystem.GetStaticSolidHeight(samplePoint, out staticSolidHeight, out Vector3 staticSolidNormal))
                    {
                        // When a static solid is hit, its height and normal replace the ground's.
                        samplePoint.y = staticSolidHeight;
                        normal = staticSolidNormal;
                    }

                    // Altitude is measured from 30, the same level snap-to-water uses below;
                    // ground at y 45 counts as altitude 15.
                    float altitude = samplePoint.y - 30f;
                    if (altitude < zoneVegetation.m_minAltitude || altitude > zoneVegetation.m_maxAltitude)
                        continue;

                    // Equal bounds switch this filter off, and the ocean depth filter below works
                    // the same way.
                    if (zoneVegetation.m_minVegetation != zoneVegetation.m_maxVegetation && hmap != null)
                    {
                        float veg = hmap.GetVegetationMask(samplePoint);
                        if (veg > zoneVegetation.m_maxVegetation || veg < zoneVegetation.m_minVegetation)
                            continue;
                    }

                    if (zoneVegetation.m_minOceanDepth != zoneVegetation.m_maxOceanDepth && hmap != null)
                    {
                        float oceanDepth = hmap.GetOceanDepth(samplePoint);
                        if (oceanDepth < zoneVegetation.m_minOceanDepth || oceanDepth > zoneVegetation.m_maxOceanDepth)
                            continue;
                    }

                    // Normal y is the cosine of the slope angle, so a smaller y is steeper. With a
                    // max tilt of 30° the limit is about 0.866, and a 40° slope (y ≈ 0.766) is
                    // rejected.
                    if (normal.y < cosMaxTilt || normal.y > cosMinTilt)
                        continue;

                    // Terrain Delta / Slope Direction Filter
                    if (zoneVegetation.m_terrainDeltaRadius > 0f && _getTerrainDelta != null)
                    {
                        _getTerrainDelta(_zoneSystem, samplePoint, zoneVegetation.m_terrainDeltaRadius, out float delta, out Vector3 direction);
                        if (delta > zoneVegetation.m_maxTerrainDelta || delta < zoneVegetation.m_minTerrainDelta) continue;
                    }

                    // Distance from center checks
                    if (zoneVegetation.m_minDistanceFromCenter > 0f || zoneVegetation.m_maxDistanceFromCenter > 0f)
                    {
                        // Distance is measured in the XZ plane from the world origin, not from the
                        // zone center.
                        float distFromCenter = Utils.LengthXZ(samplePoint);
                        // A bound of zero or less is ignored, so either limit can be set alone.
                        if ((zoneVegetation.m_minDistanceFromCenter > 0f && distFromCenter < zoneVegetation.m_minDistanceFromCenter) ||
                            (zoneVegetation.m_maxDistanceFromCenter > 0f && distFromCenter > zoneVegetation.m_maxDistanceFromCenter))
                        {
                            continue;
                        }
                    }

                    // Forest factor check
                    if (zoneVegetation.m_inForest)
                    {
                        float forestFactor = WorldGenerator.GetForestFactor(samplePoint);
                        if (forestFactor < zoneVegetation.m_forestTresholdMin || forestFactor > zoneVegetation.m_forestTresholdMax)
                            continue;
                    }

                    // Surround check vegetation
                    if (zoneVegetation.m_surroundCheckVegetation && hmap != null)
                    {
                        float sumVeg = 0f;

                        for (int layer = 0; layer < zoneVegetation.m_surroundCheckLayers; layer++)
                        {
                            // Rings are evenly spaced out to the check distance: 2 layers over a
                            // distance of 20 give radii 10 and 20.
                            float r = (float)(layer + 1) / zoneVegetation.m_surroundCheckLayers * zoneVegetation.m_surroundCheckDistance;
                            for (int k = 0; k < 6; k++) // 6 samples per layer
                            {
                                // Six points at 60° steps around each ring.
                                float angle = k / 6f * Mathf.PI * 2f;
                                Vector3 addPoint = samplePoint + new Vector3(Mathf.Sin(angle) * r, 0f, Mathf.Cos(angle) * r);
                                
                                float veg = hmap.GetVegetationMask(addPoint);
                                float weight = (1f - r) / (zoneVegetation.m_surroundCheckDistance * 2f);
                                sumVeg += veg * weight;
                            }
                        }

                        // Every candidate's score is recorded. The first nine only fill the
                        // history and are never placed.
                        _surroundScores.Add(sumVeg);
                        if (_surroundScores.Count < 10) continue;

                        float maxVal = float.MinValue, total = 0f;
                        for (int t = 0; t < _surroundScores.Count; t++)
                        {
                            float val = _surroundScores[t];
                            if (val > maxVal) maxVal = val;
                            total += val;
                        }

                        float avg = total / _surroundScores.Count;
                        // The threshold lies between the average and the best score so far:
                        // average 2, max 6 and factor 0.5 give 2 + 4 × 0.5 = 4.
                        float threshold = avg + (maxVal - avg) * zoneVegetation.m_surroundBetterThanAverage;
                        if (sumVeg < threshold) continue;
                    }

                    // Points inside a clear area are skipped; the test is not made when no areas
                    // were passed.
                    if (_insideClearAreaFast != null && _clearAreas != null && _insideClearAreaFast(_zoneSystem, _clearAreas, samplePoint))
                        continue;

                    if (zoneVegetation.m_snapToWater)
                        samplePoint.y = 30f;

                    samplePoint.y += zoneVegetation.m_groundOffset;

                    Quaternion rotation;
                    // The extra Random.value is drawn only when the chance is positive.
                    if (zoneVegetation.m_chanceToUseGroundTilt > 0f && Random.value <= zoneVegetation.m_chanceToUseGroundTilt)
                    {
                        Quaternion originalRot = Quaternion.Euler(0f, randomYaw, 0f);
                        // Forward is taken perpendicular to both the normal and the random
                        // heading, so up follows the ground while the heading stays random.
                        rotation = Quaternion.LookRotation(Vector3.Cross(normal, originalRot * Vector3.forward), normal);
                    }
                    else
                    {
                        rotation = Quaternion.Euler(tilt1, randomYaw, tilt2);
                    }

                    // A destroyed parent ends this entry early with the random state restored;
                    // each later entry meets the same check.
                    if (_parent == null)
                    {
                        Random.state = outerState;
                        return true; 
                    }

                    if (usingNetInstantiate)
                    {
                        // Networked prefabs are created only in Full or Ghost mode. In other modes
                        // nothing is created, but the sample still counts as placed.
                        if (_mode == ZoneSystem.SpawnMode.Full || _mode == ZoneSystem.SpawnMode.Ghost)
                        {
                            if (_mode == ZoneSystem.SpawnMode.Ghost) ZNetView.StartGhostInit();

                            GameObject obj = UnityEngine.Object.Instantiate(zoneVegetation.m_prefab, samplePoint, rotation);
                            ZNetView nview = obj.GetComponent<ZNetView>();

                            // Scale is set through the network view, not the transform. Each
                            // collider is then toggled off and on after the scale change.
                            if (rndScale != obj.transform.localScale.x && nview != null)
                            {
                                nview.SetLocalScale(new Vector3(rndScale, rndScale, rndScale));
                                foreach (Collider col in obj.GetComponentsInChildren<Collider>())
                                {
                                    col.enabled = false;
                                    col.enabled = true;
                                }
                            }

                            if (_mode == ZoneSystem.SpawnMode.Ghost)
                            {
                                // Ghost-mode objects are added to the caller's list before ghost
                                // init is closed.
                                _spawnedObjects?.Add(obj);
                                ZNetView.FinishGhostInit();
                            }
                        }
                    }
                    else
                    {
                        // Non-networked prefabs get their scale directly and are parented under
                        // the zone root, keeping their world position.
                        GameObject obj = UnityEngine.Object.Instantiate(zoneVegetation.m_prefab, samplePoint, rotation);
                        obj.transform.localScale = new Vector3(rndScale, rndScale, rndScale);
                        if (_parent != null)
                            obj.transform.SetParent(_parent, true);
                    }

                    placedInCluster = true;
                }

                // An attempt counts once, however many of its cluster samples were placed.
                if (placedInCluster)
                    _currentPlacedCount++;

                // Stops once enough attempts have succeeded, which ends forced placement's extra
                // tries early.
                if (_currentPlacedCount >= _currentGroupCount)
                    break;
            }

            // Entry finished: its random state is saved and the caller's restored, and Step then
            // resets the cursor for the next entry.
            _taskRngState = Random.state;
            Random.state = outerState;
            return true;
        }

        private static Vector3 GetRandomPointInRadius(Vector3 center, float radius)
        {
            // Draws from the shared Random, so these values also come from the entry's seeded
            // sequence. The distance is uniform in radius, which puts more points near the center.
            float angle = UnityEngine.Random.value * Mathf.PI * 2f;
            float distance = UnityEngine.Random.Range(0f, radius);
            return center + new Vector3(Mathf.Sin(angle) * distance, 0f, Mathf.Cos(angle) * distance);
        }

        /// <summary>
        /// The ZoneSystem comes first so the delegate matches an open instance binding of
        /// GetTerrainDelta.
        /// </summary>
        private delegate void GetTerrainDeltaDelegate(ZoneSystem instance, Vector3 center, float radius,
            out float delta, out Vector3 slopeDirection);
        private delegate bool InsideClearAreaDelegate(ZoneSystem instance, object areas, Vector3 point);
    }
}
