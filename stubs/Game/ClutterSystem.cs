// Stand-in for the game: grass clutter scattered in patches around the player, and the tree component.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ClutterSystem : MonoBehaviour
{
    [Serializable]
    public class Clutter
    {
        public string m_name;
        public bool m_enabled = true;
        public int m_amount = 20;
        public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
        public float m_scaleMin = 1f, m_scaleMax = 1f;
    }

    public static ClutterSystem instance;
    public float m_distance = 40f;
    public float m_patchSize = 8f;
    public int m_maxPatchesPerFrame = 8;
    public List<Clutter> m_clutter = new List<Clutter>();
    readonly Dictionary<Vector2i, List<Vector3>> m_patches = new Dictionary<Vector2i, List<Vector3>>();
    readonly List<Vector2i> m_tempRemove = new List<Vector2i>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake() => instance = this;

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }


    void Update()
    {
        if (ZNet.instance == null) return;
        Vector3 center = ZNet.instance.GetReferencePosition();
        int r = Mathf.CeilToInt(m_distance / m_patchSize), made = 0;
        var c = new Vector2i(Mathf.FloorToInt(center.x / m_patchSize), Mathf.FloorToInt(center.z / m_patchSize));
        for (int y = c.y - r; y <= c.y + r && made < m_maxPatchesPerFrame; y++)
            for (int x = c.x - r; x <= c.x + r && made < m_maxPatchesPerFrame; x++)
            {
                var id = new Vector2i(x, y);
                if (m_patches.ContainsKey(id) || Utils.DistanceXZ(PatchCenter(id), center) > m_distance) continue;
                List<Vector3> patch = GeneratePatch(id);
                if (patch == null) continue;
                m_patches[id] = patch;
                made++;
            }
        m_tempRemove.Clear();
        foreach (Vector2i id in m_patches.Keys)
            if (Utils.DistanceXZ(PatchCenter(id), center) > m_distance + m_patchSize) m_tempRemove.Add(id);
        foreach (Vector2i id in m_tempRemove) m_patches.Remove(id);
    }

    Vector3 PatchCenter(Vector2i id) => new Vector3((id.x + 0.5f) * m_patchSize, 0f, (id.y + 0.5f) * m_patchSize);

    // Null while the ground under the patch is not loaded yet.
    List<Vector3> GeneratePatch(Vector2i id)
    {
        Vector3 c = PatchCenter(id);
        Heightmap hm = Heightmap.FindHeightmap(c);
        if (hm == null) return null;
        var rnd = new System.Random(id.GetHashCode());
        var list = new List<Vector3>();
        foreach (Clutter cl in m_clutter)
        {
            if (!cl.m_enabled) continue;
            for (int i = 0; i < cl.m_amount; i++)
            {
                var p = c + new Vector3(((float)rnd.NextDouble() - 0.5f) * m_patchSize, 0f, ((float)rnd.NextDouble() - 0.5f) * m_patchSize);
                if ((hm.GetBiome(p) & cl.m_biome) == Heightmap.Biome.None || !Heightmap.GetHeight(p, out p.y) || p.y < WorldGenerator.WaterLevel) continue;
                list.Add(p);
            }
        }
        return list;
    }
}

public class TreeBase : MonoBehaviour
{
    public float m_health = 40f;
    public ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_health = m_nview.GetZDO().GetFloat("health", m_health);
    }
}
