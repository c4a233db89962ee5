// Stand-in for the game: 64 m zones spawned around the reference position, each with a heightmap and seeded vegetation.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Random = UnityEngine.Random;

public class ZoneSystem : MonoBehaviour
{
    public enum SpawnMode { Full, Client, Ghost }

    [Serializable]
    public class ClearArea
    {
        public Vector3 m_center;
        public float m_radius;
        public ClearArea(Vector3 p, float r) { m_center = p; m_radius = r; }
    }

    [Serializable]
    public class ZoneVegetation
    {
        public string m_name = "veg";
        public GameObject m_prefab;
        public bool m_enable = true;
        public float m_min, m_max = 10f;
        public bool m_forcePlacement;
        public float m_scaleMin = 1f, m_scaleMax = 1f;
        public float m_randTilt;
        public float m_chanceToUseGroundTilt;
        public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
        public Heightmap.BiomeArea m_biomeArea = Heightmap.BiomeArea.Everything;
        public bool m_blockCheck = true;
        public bool m_snapToStaticSolid;
        public float m_minAltitude = -1000f, m_maxAltitude = 1000f;
        public float m_minVegetation, m_maxVegetation;
        public bool m_surroundCheckVegetation;
        public float m_surroundCheckDistance = 20f;
        public int m_surroundCheckLayers = 2;
        public float m_surroundBetterThanAverage;
        public float m_minOceanDepth, m_maxOceanDepth;
        public float m_minTilt, m_maxTilt = 90f;
        public float m_terrainDeltaRadius, m_minTerrainDelta, m_maxTerrainDelta = 2f;
        public bool m_snapToWater;
        public float m_groundOffset;
        public int m_groupSizeMin = 1, m_groupSizeMax = 1;
        public float m_groupRadius;
        public bool m_inForest;
        public float m_forestTresholdMin, m_forestTresholdMax = 1f;
        public float m_minDistanceFromCenter, m_maxDistanceFromCenter;
        public string AltBiomeParent;
    }

    public const float ZoneSize = 64f;
    public static ZoneSystem instance;
    public List<ZoneVegetation> m_vegetation = new List<ZoneVegetation>();
    public List<ClearArea> m_clearAreas = new List<ClearArea>();
    public int m_activeArea = 2;
    public int m_activeDistantArea = 1;
    public Material m_terrainMaterial;
    public int m_terrainLayer, m_blockRayMask, m_solidRayMask;
    readonly Dictionary<Vector2s, GameObject> m_zones = new Dictionary<Vector2s, GameObject>();
    readonly HashSet<Vector2s> m_generatedZones = new HashSet<Vector2s>();
    readonly List<Vector2s> m_tempRemove = new List<Vector2s>();
    Heightmap m_distantLod;

    void Awake()
    {
        instance = this;
        m_terrainLayer = LayerMask.NameToLayer("terrain") >= 0 ? LayerMask.NameToLayer("terrain") : 11;
        m_blockRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece");
        m_solidRayMask = LayerMask.GetMask("static_solid");
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    void Update()
    {
        if (ZNet.instance == null) return;
        Vector3 refPos = ZNet.instance.GetReferencePosition();
        Vector2s center = GetZone(refPos);
        CreateLocalZones(center);
        UnloadFarZones(center);
        UpdateDistantLod(refPos);
    }

    public static Vector2s GetZone(Vector3 point) =>
        new Vector2s(Mathf.FloorToInt((point.x + ZoneSize / 2f) / ZoneSize), Mathf.FloorToInt((point.z + ZoneSize / 2f) / ZoneSize));

    public static Vector3 GetZonePos(Vector2s id) => new Vector3(id.x * ZoneSize, 0f, id.y * ZoneSize);

    // One missing zone per frame, nearest ring first.
    void CreateLocalZones(Vector2s center)
    {
        for (int r = 0; r <= m_activeArea; r++)
            for (int dy = -r; dy <= r; dy++)
                for (int dx = -r; dx <= r; dx++)
                {
                    if (Math.Max(Math.Abs(dx), Math.Abs(dy)) != r) continue;
                    var id = new Vector2s(center.x + dx, center.y + dy);
                    if (m_zones.ContainsKey(id)) continue;
                    SpawnZone(id, SpawnMode.Full, out GameObject root);
                    m_zones[id] = root;
                    return;
                }
    }

    void UnloadFarZones(Vector2s center)
    {
        m_tempRemove.Clear();
        foreach (var kv in m_zones)
            if (Math.Max(Math.Abs(kv.Key.x - center.x), Math.Abs(kv.Key.y - center.y)) > m_activeArea + 1) m_tempRemove.Add(kv.Key);
        foreach (Vector2s id in m_tempRemove)
        {
            if (m_zones[id] != null) Destroy(m_zones[id]);
            m_zones.Remove(id);
        }
    }

    void UpdateDistantLod(Vector3 refPos)
    {
        var snapped = new Vector3(Mathf.Round(refPos.x / 256f) * 256f, 0f, Mathf.Round(refPos.z / 256f) * 256f);
        if (m_distantLod != null && m_distantLod.transform.position == snapped) return;
        if (m_distantLod == null) m_distantLod = CreateHeightmap("Terrain_DistantLod", snapped, 64, 16f, true);
        else m_distantLod.transform.position = snapped;
        m_distantLod.Regenerate();
    }

    Heightmap CreateHeightmap(string name, Vector3 pos, int width, float scale, bool distant)
    {
        var go = new GameObject(name);
        go.layer = m_terrainLayer;
        go.transform.position = pos;
        Heightmap hm = go.AddComponent<Heightmap>();
        hm.m_width = width;
        hm.m_scale = scale;
        hm.m_isDistantLod = distant;
        hm.m_material = m_terrainMaterial;
        hm.m_lodDistance = distant ? 0f : hm.m_lodDistance;
        hm.ApplySettings();
        return hm;
    }

    public bool IsZoneGenerated(Vector2s id) => m_generatedZones.Contains(id);

    public bool IsActiveAreaLoaded()
    {
        if (ZNet.instance == null) return false;
        Vector2s c = GetZone(ZNet.instance.GetReferencePosition());
        for (int dy = -m_activeArea; dy <= m_activeArea; dy++)
            for (int dx = -m_activeArea; dx <= m_activeArea; dx++)
                if (!m_zones.ContainsKey(new Vector2s(c.x + dx, c.y + dy))) return false;
        return true;
    }

    // Builds a zone's terrain and vegetation. A zone is generated once: later spawns place only
    // local (non-networked) objects, its networked ones come back from their ZDOs. Ghost mode
    // generates the ZDOs only (pregeneration) and keeps no objects.
    public bool SpawnZone(Vector2s zoneID, SpawnMode mode, out GameObject root)
    {
        Vector3 pos = GetZonePos(zoneID);
        Heightmap hm = CreateHeightmap("Zone " + zoneID.x + "," + zoneID.y, pos, 32, 2f, false);
        hm.Regenerate();
        root = hm.gameObject;
        bool generated = m_generatedZones.Contains(zoneID);
        if (mode == SpawnMode.Ghost && generated)
        {
            DestroyImmediate(root);
            root = null;
            return false;
        }
        var clear = new List<ClearArea>();
        foreach (ClearArea a in m_clearAreas)
            if (Math.Abs(a.m_center.x - pos.x) < ZoneSize / 2f + a.m_radius && Math.Abs(a.m_center.z - pos.z) < ZoneSize / 2f + a.m_radius) clear.Add(a);
        var spawned = new List<GameObject>();
        PlaceVegetation(zoneID, pos, root.transform, hm, clear, generated ? SpawnMode.Client : mode, spawned);
        m_generatedZones.Add(zoneID);
        if (mode == SpawnMode.Ghost)
        {
            foreach (GameObject go in spawned) DestroyImmediate(go);
            DestroyImmediate(root);
            root = null;
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlaceVegetation(Vector2s zoneID, Vector3 zoneCenterPos, Transform parent, Heightmap hmap, List<ClearArea> clearAreas, SpawnMode mode, List<GameObject> spawnedObjects)
    {
        Random.State outer = Random.state;
        int seed = WorldGenerator.instance != null ? WorldGenerator.instance.GetSeed() : 0;
        foreach (ZoneVegetation veg in m_vegetation)
        {
            if (!veg.m_enable || hmap == null || !hmap.HaveBiome(veg.m_biome)) continue;
            Random.InitState(seed + zoneID.x * 4271 + zoneID.y * 9187 + veg.m_prefab.name.GetStableHashCode());
            int wanted = 1;
            if (veg.m_max < 1f) { if (Random.value > veg.m_max) continue; }
            else wanted = Random.Range((int)veg.m_min, (int)veg.m_max + 1);
            bool net = veg.m_prefab.GetComponent<ZNetView>() != null;
            float spread = ZoneSize / 2f - veg.m_groupRadius;
            int placed = 0, attempts = veg.m_forcePlacement ? wanted * 50 : wanted;
            for (int a = 0; a < attempts && placed < wanted; a++)
            {
                var groupCenter = new Vector3(Random.Range(zoneCenterPos.x - spread, zoneCenterPos.x + spread), 0f, Random.Range(zoneCenterPos.z - spread, zoneCenterPos.z + spread));
                if (!AltBiomeAllows(veg, groupCenter)) continue;
                int groupSize = Random.Range(veg.m_groupSizeMin, veg.m_groupSizeMax + 1);
                bool any = false;
                for (int g = 0; g < groupSize; g++)
                {
                    Vector3 p = groupCenter;
                    if (g > 0)
                    {
                        float ang = Random.value * Mathf.PI * 2f, dist = Random.Range(0f, veg.m_groupRadius);
                        p += new Vector3(Mathf.Sin(ang) * dist, 0f, Mathf.Cos(ang) * dist);
                    }
                    float rotY = Random.Range(0, 360), scale = Random.Range(veg.m_scaleMin, veg.m_scaleMax);
                    float tiltX = Random.Range(-veg.m_randTilt, veg.m_randTilt), tiltZ = Random.Range(-veg.m_randTilt, veg.m_randTilt);
                    if (!TryPlacePoint(veg, ref p, out Vector3 normal, clearAreas)) continue;
                    Quaternion rot = veg.m_chanceToUseGroundTilt > 0f && Random.value <= veg.m_chanceToUseGroundTilt
                        ? Quaternion.LookRotation(Vector3.Cross(normal, Quaternion.Euler(0f, rotY, 0f) * Vector3.forward), normal)
                        : Quaternion.Euler(tiltX, rotY, tiltZ);
                    if (net)
                    {
                        if (mode == SpawnMode.Client) { any = true; continue; }
                        if (mode == SpawnMode.Ghost) ZNetView.StartGhostInit();
                        GameObject go = Instantiate(veg.m_prefab, p, rot);
                        ZNetView nview = go.GetComponent<ZNetView>();
                        if (scale != go.transform.localScale.x) nview.SetLocalScale(new Vector3(scale, scale, scale));
                        if (mode == SpawnMode.Ghost) { spawnedObjects?.Add(go); ZNetView.FinishGhostInit(); }
                    }
                    else
                    {
                        GameObject go = Instantiate(veg.m_prefab, p, rot);
                        go.transform.localScale = new Vector3(scale, scale, scale);
                        go.transform.SetParent(parent, true);
                    }
                    any = true;
                }
                if (any) placed++;
            }
        }
        Random.state = outer;
    }

    bool AltBiomeAllows(ZoneVegetation veg, Vector3 p)
    {
        if (WorldGenerator.instance == null) return true;
        BiomeSector sector = WorldGenerator.instance.GetBiomeSector(p, false);
        bool parentFound = veg.AltBiomeParent == null;
        foreach (BiomeSector.AltBiome alt in sector.AltBiomes)
        {
            if (alt.m_name == veg.AltBiomeParent) parentFound = true;
            if (alt.m_blockVegetationNames.Contains(veg.m_name)) return false;
        }
        return parentFound;
    }

    // The filters one candidate point must pass; p gets its ground (or static solid) height.
    bool TryPlacePoint(ZoneVegetation veg, ref Vector3 p, out Vector3 normal, List<ClearArea> clearAreas)
    {
        normal = Vector3.up;
        if (veg.m_blockCheck && IsBlocked(p)) return false;
        GetGroundData(ref p, out normal, out Heightmap.Biome biome, out Heightmap.BiomeArea area, out Heightmap hmap);
        if ((veg.m_biome & biome) == Heightmap.Biome.None || (veg.m_biomeArea & area) == 0) return false;
        if (veg.m_snapToStaticSolid && GetStaticSolidHeight(p, out float solidY, out Vector3 solidNormal)) { p.y = solidY; normal = solidNormal; }
        float altitude = p.y - WorldGenerator.WaterLevel;
        if (altitude < veg.m_minAltitude || altitude > veg.m_maxAltitude) return false;
        if (hmap != null && veg.m_minVegetation != veg.m_maxVegetation)
        {
            float v = hmap.GetVegetationMask(p);
            if (v < veg.m_minVegetation || v > veg.m_maxVegetation) return false;
        }
        if (hmap != null && veg.m_minOceanDepth != veg.m_maxOceanDepth)
        {
            float d = hmap.GetOceanDepth(p);
            if (d < veg.m_minOceanDepth || d > veg.m_maxOceanDepth) return false;
        }
        if (normal.y < Mathf.Cos(veg.m_maxTilt * Mathf.Deg2Rad) || normal.y > Mathf.Cos(veg.m_minTilt * Mathf.Deg2Rad)) return false;
        if (veg.m_terrainDeltaRadius > 0f)
        {
            GetTerrainDelta(p, veg.m_terrainDeltaRadius, out float delta, out Vector3 _);
            if (delta < veg.m_minTerrainDelta || delta > veg.m_maxTerrainDelta) return false;
        }
        float fromCenter = Utils.LengthXZ(p);
        if (veg.m_minDistanceFromCenter > 0f && fromCenter < veg.m_minDistanceFromCenter) return false;
        if (veg.m_maxDistanceFromCenter > 0f && fromCenter > veg.m_maxDistanceFromCenter) return false;
        if (veg.m_inForest)
        {
            float f = WorldGenerator.GetForestFactor(p);
            if (f < veg.m_forestTresholdMin || f > veg.m_forestTresholdMax) return false;
        }
        if (veg.m_surroundCheckVegetation && hmap != null)
        {
            float here = hmap.GetVegetationMask(p), around = 0f;
            for (int l = 1; l <= veg.m_surroundCheckLayers; l++)
                for (int k = 0; k < 6; k++)
                {
                    float r = l * veg.m_surroundCheckDistance / veg.m_surroundCheckLayers, ang = k * Mathf.PI / 3f;
                    around += hmap.GetVegetationMask(p + new Vector3(Mathf.Sin(ang) * r, 0f, Mathf.Cos(ang) * r));
                }
            around /= veg.m_surroundCheckLayers * 6;
            if (here < around + (1f - around) * veg.m_surroundBetterThanAverage * 0.5f) return false;
        }
        if (clearAreas != null && InsideClearArea(clearAreas, p)) return false;
        if (veg.m_snapToWater) p.y = WorldGenerator.WaterLevel;
        p.y += veg.m_groundOffset;
        return true;
    }

    public bool InsideClearArea(List<ClearArea> areas, Vector3 point)
    {
        foreach (ClearArea a in areas)
            if (Utils.DistanceXZ(a.m_center, point) < a.m_radius) return true;
        return false;
    }

    public bool IsBlocked(Vector3 p)
    {
        Heightmap.GetHeight(p, out float h);
        return Physics.CheckSphere(new Vector3(p.x, h + 1f, p.z), 0.75f, m_blockRayMask & ~(1 << m_terrainLayer));
    }

    public void GetGroundData(ref Vector3 p, out Vector3 normal, out Heightmap.Biome biome, out Heightmap.BiomeArea biomeArea, out Heightmap hmap)
    {
        hmap = Heightmap.FindHeightmap(p);
        Heightmap.GetHeight(p, out float h);
        p.y = h;
        if (hmap != null)
        {
            normal = hmap.GetWorldNormal(p);
            biome = hmap.GetBiome(p);
            biomeArea = hmap.GetBiomeArea(p);
            return;
        }
        normal = Vector3.up;
        biome = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(p.x, p.z) : Heightmap.Biome.Meadows;
        biomeArea = Heightmap.BiomeArea.Median;
    }

    // Height of the top of a static solid (a collider outside the terrain layer) under p.
    public bool GetStaticSolidHeight(Vector3 p, out float height, out Vector3 normal)
    {
        normal = Vector3.up;
        Heightmap.GetHeight(p, out height);
        bool found = false;
        foreach (Collider c in Physics.OverlapBox(new Vector3(p.x, 500f, p.z), new Vector3(0.05f, 500f, 0.05f), Quaternion.identity, m_solidRayMask))
            if (c.bounds.max.y > height) { height = c.bounds.max.y; found = true; }
        return found;
    }

    // Spread of ground heights over a ring of the given radius, and the downhill direction.
    public void GetTerrainDelta(Vector3 center, float radius, out float delta, out Vector3 slopeDirection)
    {
        float min = float.MaxValue, max = float.MinValue;
        Vector3 minPos = center, maxPos = center;
        for (int i = 0; i < 10; i++)
        {
            float ang = i * Mathf.PI * 2f / 10f;
            Vector3 q = center + new Vector3(Mathf.Sin(ang) * radius, 0f, Mathf.Cos(ang) * radius);
            Heightmap.GetHeight(q, out float h);
            if (h < min) { min = h; minPos = q; }
            if (h > max) { max = h; maxPos = q; }
        }
        delta = max - min;
        slopeDirection = (minPos - maxPos).normalized;
    }
}
