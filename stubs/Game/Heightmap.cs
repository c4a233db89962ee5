// Stand-in for the game: a terrain tile (heights from WorldGenerator, render/collision meshes, paint mask, LOD hiding).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512, All = 895 }

    [Flags]
    public enum BiomeArea { Edge = 1, Median = 2, Everything = 3 }

    static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();
    public int m_width = 32;
    public float m_scale = 2f;
    public bool m_isDistantLod;
    public float m_lodDistance = 160f;
    public Material m_material;
    List<float> m_heights = new List<float>();
    float[] m_oceanDepth = new float[4];
    BiomeSector[] m_cornerBiomes = new BiomeSector[4];
    Mesh m_renderMesh;
    Mesh m_collisionMesh;
    MeshCollider m_collider;
    MeshFilter m_meshFilter;
    MeshRenderer m_meshRenderer;
    Material m_materialInstance;
    Texture2D m_paintMask;
    Bounds m_bounds;
    BoundingSphere m_boundingSphere;
    int m_doLateUpdate;
    float m_hideDistance;

    public static List<Heightmap> GetAllHeightmaps() => s_heightmaps;
    public Mesh GetCollisionMesh() => m_collider != null ? m_collisionMesh : null;
    public Bounds GetBounds() => m_bounds;

    void Awake()
    {
        s_heightmaps.Add(this);
        ApplySettings();
    }

    void OnDestroy() => s_heightmaps.Remove(this);

    // Counts down the frames asked for by a delayed Poke, then rebuilds; also hides the tile when
    // it is off screen or, for near tiles, beyond the LOD hide distance.
    void LateUpdate()
    {
        if (m_doLateUpdate > 0 && --m_doLateUpdate == 0) Regenerate();
        if (m_meshRenderer == null) return;
        Camera cam = Utils.GetMainCamera();
        bool visible = Utils.InsideMainCamera(m_bounds);
        if (visible && !m_isDistantLod && cam != null) visible = Utils.DistanceXZ(cam.transform.position, m_bounds.center) <= m_hideDistance;
        m_meshRenderer.enabled = visible;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetLodHideDistance() => m_lodDistance;

    public void ApplySettings() => m_hideDistance = GetLodHideDistance();

    public static void ApplySettingsOnAll()
    {
        foreach (Heightmap hm in s_heightmaps) hm.ApplySettings();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Initialize()
    {
        int n = (m_width + 1) * (m_width + 1);
        if (m_heights.Count != n) { m_heights.Clear(); for (int i = 0; i < n; i++) m_heights.Add(0f); }
        if (m_renderMesh == null) m_renderMesh = new Mesh { name = "___Heightmap m_renderMesh" };
        if (m_collisionMesh == null) m_collisionMesh = new Mesh { name = "___Heightmap m_collisionMesh" };
        if (m_meshFilter == null) m_meshFilter = GetComponent<MeshFilter>() ?? gameObject.AddComponent<MeshFilter>();
        if (m_meshRenderer == null) m_meshRenderer = GetComponent<MeshRenderer>() ?? gameObject.AddComponent<MeshRenderer>();
        if (!m_isDistantLod && m_collider == null) m_collider = GetComponent<MeshCollider>() ?? gameObject.AddComponent<MeshCollider>();
        if (m_materialInstance == null && m_material != null)
        {
            m_materialInstance = new Material(m_material);
            m_meshRenderer.sharedMaterial = m_materialInstance;
        }
        if (m_paintMask == null) m_paintMask = new Texture2D(m_width, m_width);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Regenerate()
    {
        Initialize();
        Generate();
        RebuildMeshes();
        m_doLateUpdate = 0;
    }

    // Marks the terrain as changed; delayed edits are gathered and rebuilt after `frames` late updates.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Poke(int frames, bool delayed)
    {
        if (delayed) m_doLateUpdate = Mathf.Max(m_doLateUpdate, Mathf.Max(1, frames));
        else Regenerate();
    }

    void Generate()
    {
        WorldGenerator wg = WorldGenerator.instance;
        if (wg == null) return;
        Vector3 origin = transform.position - new Vector3(m_width * m_scale * 0.5f, 0f, m_width * m_scale * 0.5f);
        TerrainComp comp = GetComponent<TerrainComp>();
        for (int z = 0; z <= m_width; z++)
            for (int x = 0; x <= m_width; x++)
            {
                int i = z * (m_width + 1) + x;
                m_heights[i] = wg.GetHeight(origin.x + x * m_scale, origin.z + z * m_scale) + (comp != null ? comp.GetDelta(i) : 0f);
            }
        for (int c = 0; c < 4; c++)
        {
            int cx = (c & 1) * m_width, cz = (c >> 1) * m_width;
            m_cornerBiomes[c] = wg.GetBiomeSector(new Vector3(origin.x + cx * m_scale, 0f, origin.z + cz * m_scale), true);
            m_oceanDepth[c] = Mathf.Max(0f, WorldGenerator.WaterLevel - m_heights[cz * (m_width + 1) + cx]);
        }
        var pixels = new Color[m_width * m_width];
        for (int z = 0; z < m_width; z++)
            for (int x = 0; x < m_width; x++)
                pixels[z * m_width + x] = new Color(0f, wg.GetVegetationMask(origin.x + (x + 0.5f) * m_scale, origin.z + (z + 0.5f) * m_scale), 0f, 1f);
        m_paintMask.SetPixels(pixels);
        m_paintMask.Apply();
    }

    void RebuildMeshes()
    {
        int w1 = m_width + 1;
        float half = m_width * m_scale * 0.5f;
        var verts = new Vector3[w1 * w1];
        var normals = new Vector3[verts.Length];
        var uvs = new Vector2[verts.Length];
        var colors = new Color[verts.Length];
        var tris = new int[m_width * m_width * 6];
        for (int z = 0; z < w1; z++)
            for (int x = 0; x < w1; x++)
            {
                int i = z * w1 + x;
                verts[i] = new Vector3(x * m_scale - half, m_heights[i], z * m_scale - half);
                float hl = m_heights[z * w1 + Math.Max(x - 1, 0)], hr = m_heights[z * w1 + Math.Min(x + 1, m_width)];
                float hd = m_heights[Math.Max(z - 1, 0) * w1 + x], hu = m_heights[Math.Min(z + 1, m_width) * w1 + x];
                normals[i] = new Vector3(hl - hr, 2f * m_scale, hd - hu).normalized;
                uvs[i] = new Vector2((float)x / m_width, (float)z / m_width);
                colors[i] = BiomeColor(m_cornerBiomes[(z * 2 / w1) * 2 + x * 2 / w1]?.m_biome ?? Biome.Meadows);
            }
        int t = 0;
        for (int z = 0; z < m_width; z++)
            for (int x = 0; x < m_width; x++)
            {
                int i = z * w1 + x;
                tris[t++] = i; tris[t++] = i + w1; tris[t++] = i + 1;
                tris[t++] = i + 1; tris[t++] = i + w1; tris[t++] = i + w1 + 1;
            }
        m_renderMesh.Clear();
        m_renderMesh.vertices = verts;
        m_renderMesh.normals = normals;
        m_renderMesh.uv = uvs;
        m_renderMesh.colors = colors;
        m_renderMesh.triangles = tris;
        m_renderMesh.RecalculateBounds();
        m_meshFilter.sharedMesh = m_renderMesh;
        if (m_collider != null)
        {
            m_collisionMesh.Clear();
            m_collisionMesh.vertices = verts;
            m_collisionMesh.triangles = tris;
            m_collisionMesh.RecalculateBounds();
            m_collider.sharedMesh = m_collisionMesh;
        }
        Bounds local = m_renderMesh.bounds;
        m_bounds = new Bounds(transform.position + local.center, local.size);
        m_boundingSphere = new BoundingSphere(m_bounds.center, m_bounds.extents.magnitude);
    }

    static Color BiomeColor(Biome b)
    {
        switch (b)
        {
            case Biome.Ocean: return new Color(0.1f, 0.2f, 0.5f);
            case Biome.Mountain: return Color.white;
            case Biome.Swamp: return new Color(0.3f, 0.3f, 0.2f);
            case Biome.BlackForest: return new Color(0.1f, 0.35f, 0.1f);
            case Biome.Plains: return new Color(0.7f, 0.6f, 0.3f);
            default: return new Color(0.3f, 0.6f, 0.2f);
        }
    }

    public bool IsPointInside(Vector3 p)
    {
        float half = m_width * m_scale * 0.5f;
        Vector3 c = transform.position;
        return p.x >= c.x - half && p.x <= c.x + half && p.z >= c.z - half && p.z <= c.z + half;
    }

    public static Heightmap FindHeightmap(Vector3 point)
    {
        foreach (Heightmap hm in s_heightmaps)
            if (!hm.m_isDistantLod && hm.m_heights.Count > 0 && hm.IsPointInside(point)) return hm;
        return null;
    }

    public static bool GetHeight(Vector3 point, out float height)
    {
        Heightmap hm = FindHeightmap(point);
        if (hm != null) return hm.GetWorldHeight(point, out height);
        height = WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(point.x, point.z) : 0f;
        return WorldGenerator.instance != null;
    }

    public bool GetWorldHeight(Vector3 point, out float height)
    {
        height = 0f;
        if (m_heights.Count == 0 || !IsPointInside(point)) return false;
        float half = m_width * m_scale * 0.5f;
        float fx = Mathf.Clamp((point.x - transform.position.x + half) / m_scale, 0f, m_width - 0.0001f);
        float fz = Mathf.Clamp((point.z - transform.position.z + half) / m_scale, 0f, m_width - 0.0001f);
        int x = (int)fx, z = (int)fz, w1 = m_width + 1;
        fx -= x; fz -= z;
        float a = Mathf.Lerp(m_heights[z * w1 + x], m_heights[z * w1 + x + 1], fx);
        float b = Mathf.Lerp(m_heights[(z + 1) * w1 + x], m_heights[(z + 1) * w1 + x + 1], fx);
        height = Mathf.Lerp(a, b, fz);
        return true;
    }

    public Vector3 GetWorldNormal(Vector3 point)
    {
        float d = m_scale;
        GetHeight(point + new Vector3(-d, 0f, 0f), out float l); GetHeight(point + new Vector3(d, 0f, 0f), out float r);
        GetHeight(point + new Vector3(0f, 0f, -d), out float b); GetHeight(point + new Vector3(0f, 0f, d), out float f);
        return new Vector3(l - r, 2f * d, b - f).normalized;
    }

    public Biome GetBiome(Vector3 point) => WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(point.x, point.z) : Biome.Meadows;

    public BiomeArea GetBiomeArea(Vector3 point)
    {
        Biome b = GetBiome(point);
        for (int i = 0; i < 4; i++)
            if (GetBiome(point + Quaternion.Euler(0f, i * 90f, 0f) * new Vector3(0f, 0f, 12f)) != b) return BiomeArea.Edge;
        return BiomeArea.Median;
    }

    public bool HaveBiome(Biome biome)
    {
        foreach (BiomeSector s in m_cornerBiomes)
            if (s != null && (s.m_biome & biome) != Biome.None) return true;
        return false;
    }

    public float GetVegetationMask(Vector3 point)
    {
        float half = m_width * m_scale * 0.5f;
        int x = Mathf.Clamp((int)((point.x - transform.position.x + half) / m_scale), 0, m_width - 1);
        int z = Mathf.Clamp((int)((point.z - transform.position.z + half) / m_scale), 0, m_width - 1);
        return m_paintMask != null ? m_paintMask.GetPixel(x, z).g : 0f;
    }

    public float GetOceanDepth(Vector3 point)
    {
        float half = m_width * m_scale * 0.5f;
        float fx = Mathf.Clamp01((point.x - transform.position.x + half) / (2f * half));
        float fz = Mathf.Clamp01((point.z - transform.position.z + half) / (2f * half));
        return Mathf.Lerp(Mathf.Lerp(m_oceanDepth[0], m_oceanDepth[1], fx), Mathf.Lerp(m_oceanDepth[2], m_oceanDepth[3], fx), fz);
    }
}

// Stand-in for the game: player edits of one terrain tile, as per-vertex height offsets.
public class TerrainComp : MonoBehaviour
{
    /// <summary>
    /// In this stub nothing ever fills this array, so GetDelta always returns 0 and every tile
    /// takes its heights straight from WorldGenerator, unlike the game's terrain component, which
    /// loads the player's height edits from its network object.
    /// </summary>
    float[] m_levelDelta;

    public float GetDelta(int index) => m_levelDelta != null && index < m_levelDelta.Length ? m_levelDelta[index] : 0f;

}
