// Stand-in for the game: navmesh tiles built from terrain around path requests, and ground-following paths.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.AI;

public class Pathfinding : MonoBehaviour
{
    public enum AgentType { Humanoid = 1, TrollSize, HorseSize, Fish }

    class NavMeshTile
    {
        public Vector2i m_cell;
        public AgentType m_type;
        public Vector3 m_center;
        public NavMeshData m_data;
        public AsyncOperation m_build;
        public float m_lastUsed;
        public bool Ready => m_build != null && m_build.isDone;
    }

    public static Pathfinding instance;
    public float m_tileSize = 64f;
    public float m_stepLength = 2f;
    public float m_maxSlope = 1.2f;
    public float m_tileTimeout = 60f;
    public int m_tilesBuilt;
    readonly Dictionary<long, NavMeshTile> m_tiles = new Dictionary<long, NavMeshTile>();
    readonly Queue<NavMeshTile> m_queuedTiles = new Queue<NavMeshTile>();
    readonly List<NavMeshBuildSource> m_buildSources = new List<NavMeshBuildSource>();
    readonly List<long> m_tempRemove = new List<long>();
    NavMeshTile m_building;

    void Awake() => instance = this;

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // One tile build in flight at a time; idle tiles are dropped.
    void Update()
    {
        if ((m_building == null || m_building.Ready) && m_queuedTiles.Count > 0)
        {
            m_building = m_queuedTiles.Dequeue();
            BuildTile(m_building);
        }
        m_tempRemove.Clear();
        foreach (var kv in m_tiles)
            if (kv.Value.Ready && Time.time - kv.Value.m_lastUsed > m_tileTimeout) m_tempRemove.Add(kv.Key);
        foreach (long key in m_tempRemove) m_tiles.Remove(key);
    }

    NavMeshTile GetTile(Vector3 point, AgentType type)
    {
        var cell = new Vector2i(Mathf.FloorToInt(point.x / m_tileSize), Mathf.FloorToInt(point.z / m_tileSize));
        long key = ((long)cell.x << 40) ^ ((long)(cell.y & 0xFFFFF) << 8) ^ (long)type;
        if (!m_tiles.TryGetValue(key, out NavMeshTile tile))
        {
            tile = new NavMeshTile { m_cell = cell, m_type = type, m_center = new Vector3((cell.x + 0.5f) * m_tileSize, 0f, (cell.y + 0.5f) * m_tileSize) };
            m_tiles[key] = tile;
            m_queuedTiles.Enqueue(tile);
        }
        tile.m_lastUsed = Time.time;
        return tile;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void BuildTile(NavMeshTile tile)
    {
        var bounds = new Bounds(tile.m_center, new Vector3(m_tileSize, 1000f, m_tileSize));
        m_buildSources.Clear();
        foreach (Heightmap hm in Heightmap.GetAllHeightmaps())
        {
            Mesh mesh = hm.GetCollisionMesh();
            if (mesh == null || hm.m_isDistantLod || !hm.GetBounds().Intersects(bounds)) continue;
            m_buildSources.Add(new NavMeshBuildSource { shape = NavMeshBuildSourceShape.Mesh, sourceObject = mesh, transform = hm.transform.localToWorldMatrix, area = 0 });
        }
        // Static solid objects (rocks) add their collision meshes.
        foreach (MeshCollider mc in FindObjectsByType<MeshCollider>(FindObjectsSortMode.None))
            if (mc.sharedMesh != null && mc.gameObject.layer == LayerMask.NameToLayer("static_solid") && mc.bounds.Intersects(bounds))
                m_buildSources.Add(new NavMeshBuildSource { shape = NavMeshBuildSourceShape.Mesh, sourceObject = mc.sharedMesh, transform = mc.transform.localToWorldMatrix, area = 0 });
        if (tile.m_data == null) tile.m_data = new NavMeshData((int)tile.m_type);
        var settings = new NavMeshBuildSettings { agentTypeID = (int)tile.m_type, agentRadius = tile.m_type == AgentType.TrollSize ? 1f : 0.4f, agentHeight = 2f };
        tile.m_build = NavMeshBuilder.UpdateNavMeshDataAsync(tile.m_data, settings, m_buildSources, bounds);
        m_tilesBuilt++;
    }

    // Fails (and queues the tiles) until the navmesh at both ends is built; then walks the straight
    // line on the ground, failing on water (land agents), dry ground (fish) or too steep a step.
    public bool FindPath(Vector3 from, Vector3 to, List<Vector3> path, AgentType type)
    {
        path.Clear();
        bool ready = GetTile(from, type).Ready;
        if (!GetTile(to, type).Ready || !ready) return false;
        int steps = Mathf.Max(1, Mathf.CeilToInt(Utils.DistanceXZ(from, to) / m_stepLength));
        Vector3 prev = from;
        path.Add(from);
        for (int i = 1; i <= steps; i++)
        {
            Vector3 p = Vector3.Lerp(from, to, (float)i / steps);
            Heightmap.GetHeight(p, out p.y);
            bool water = p.y < WorldGenerator.WaterLevel - 0.5f;
            bool fish = type == AgentType.Fish;
            if (water != fish || (!fish && Mathf.Abs(p.y - prev.y) > m_maxSlope * m_stepLength)) { path.Clear(); return false; }
            if (fish) p.y = Mathf.Min(to.y, WorldGenerator.WaterLevel - 1f);
            path.Add(p);
            prev = p;
        }
        return true;
    }
}
