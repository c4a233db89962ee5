// Stand-in for the game: building pieces and their structural support (found from overlapping neighbours; unsupported pieces break).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, BuildingWorkbench, Furniture }
    static readonly List<Piece> s_allPieces = new List<Piece>();
    public string m_name = "piece";
    public PieceCategory m_category = PieceCategory.BuildingWorkbench;
    ZNetView m_nview;

    public static List<Piece> GetAllPieces() => s_allPieces;

    void Awake()
    {
        s_allPieces.Add(this);
        m_nview = GetComponent<ZNetView>();
    }

    void OnDestroy() => s_allPieces.Remove(this);

    public void SetCreator(long uid) { if (m_nview != null && m_nview.IsOwner()) m_nview.GetZDO().Set("creator", uid); }
}

public class WearNTear : MonoBehaviour
{
    public enum MaterialType { Wood, Stone, Iron, HardWood, Marble, Ashstone, Ancient }

    static readonly List<WearNTear> s_allInstances = new List<WearNTear>();
    static readonly Collider[] s_tempColliders = new Collider[128];
    static int s_rayMask, s_updateIndex;
    static float s_updateBudget;

    public MaterialType m_materialType = MaterialType.Wood;
    public bool m_supports = true;
    public Vector3 m_comOffset = Vector3.zero;
    public bool m_forceCorrectCOMCalculation;
    public bool m_staticPosition = true;
    public float m_health = 400f;
    public float m_supportCheckInterval = 0.5f;
    public float m_breakDelay = 1.5f;
    ZNetView m_nview;
    float m_support;
    float m_unsupportedTime;
    Collider[] m_colliders;

    public static List<WearNTear> GetAllInstances() => s_allInstances;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_allInstances.Add(this);
        m_support = GetMaxSupport();
        if (s_rayMask == 0) s_rayMask = LayerMask.GetMask("piece", "Default", "static_solid", "Default_small");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnDestroy()
    {
        s_allInstances.Remove(this);
        ClearNeighbours();
    }

    // Called by the builder right after the piece was placed: its neighbours must look again.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPlaced()
    {
        m_colliders = null;
        ClearNeighbours();
        UpdateSupport();
    }

    // Forgets the collider set, so the next support pass collects it again.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ClearCachedSupport()
    {
        m_colliders = null;
        m_unsupportedTime = 0f;
    }

    void ClearNeighbours()
    {
        Bounds b = GetBounds();
        if (b.size == Vector3.zero) return;
        foreach (Collider c in Physics.OverlapBox(b.center, b.extents + Vector3.one * 0.1f, Quaternion.identity, s_rayMask))
        {
            WearNTear w = c != null ? c.GetComponentInParent<WearNTear>() : null;
            if (w != null && w != this) w.ClearCachedSupport();
        }
    }

    Bounds GetBounds()
    {
        if (m_colliders == null) m_colliders = GetComponentsInChildren<Collider>();
        bool any = false;
        var b = new Bounds();
        foreach (Collider c in m_colliders)
        {
            if (c == null || !c.enabled) continue;
            if (!any) { b = c.bounds; any = true; }
            else b.Encapsulate(c.bounds);
        }
        return b;
    }

    // Run by the game loop: each piece checks its support every m_supportCheckInterval seconds.
    public static void UpdateAll(float dt)
    {
        if (s_allInstances.Count == 0) return;
        s_updateBudget += s_allInstances.Count * dt / 0.5f;
        while (s_updateBudget >= 1f && s_allInstances.Count > 0)
        {
            s_updateBudget -= 1f;
            if (s_updateIndex >= s_allInstances.Count) s_updateIndex = 0;
            WearNTear w = s_allInstances[s_updateIndex++];
            if (w != null && w.m_nview != null && w.m_nview.IsOwner()) w.UpdateWear(0.5f);
        }
        if (s_updateBudget > s_allInstances.Count) s_updateBudget = 0f;
    }

    void UpdateWear(float interval)
    {
        UpdateSupport();
        if (m_support >= GetMinSupport()) { m_unsupportedTime = 0f; return; }
        m_unsupportedTime += interval;
        if (m_unsupportedTime >= m_breakDelay) Remove();
    }

    // Grounded pieces get full support; others take the best neighbour's support less a loss that
    // is small for a neighbour below and large for one beside.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateSupport()
    {
        if (m_colliders == null) m_colliders = GetComponentsInChildren<Collider>();
        float max = GetMaxSupport();
        Bounds own = GetBounds();
        Heightmap.GetHeight(own.center, out float ground);
        if (own.min.y <= ground + 0.3f) { m_support = max; return; }
        GetLoss(out float vertical, out float horizontal);
        float best = 0f;
        foreach (Collider mine in m_colliders)
        {
            if (mine == null || !mine.enabled) continue;
            Bounds b = mine.bounds;
            int n = Physics.OverlapBoxNonAlloc(b.center, b.extents + Vector3.one * 0.05f, s_tempColliders, Quaternion.identity, s_rayMask);
            for (int i = 0; i < n; i++)
            {
                Collider other = s_tempColliders[i];
                if (other == null || other.attachedRigidbody != null) continue;
                WearNTear w = other.GetComponentInParent<WearNTear>();
                if (w == this) continue;
                if (w == null) { best = max; continue; }
                if (!w.m_supports) continue;
                Vector3 com = own.center + transform.rotation * m_comOffset;
                bool below = other.bounds.center.y < com.y - 0.25f && other.bounds.max.y <= own.min.y + 0.3f;
                float s = w.GetSupport() - (below ? vertical : horizontal);
                if (s > best) best = Mathf.Min(s, max);
            }
        }
        m_support = best;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetSupport() => m_nview != null && m_nview.IsValid() ? m_support : GetMaxSupport();


    public float GetMaxSupport()
    {
        switch (m_materialType)
        {
            case MaterialType.Stone: case MaterialType.Marble: case MaterialType.Ashstone: return 1000f;
            case MaterialType.Iron: case MaterialType.Ancient: return 1500f;
            case MaterialType.HardWood: return 140f;
            default: return 100f;
        }
    }

    public float GetMinSupport() => GetMaxSupport() * (m_materialType == MaterialType.Stone || m_materialType == MaterialType.Marble ? 0.1f : 0.05f);

    void GetLoss(out float vertical, out float horizontal)
    {
        float max = GetMaxSupport();
        switch (m_materialType)
        {
            case MaterialType.Stone: case MaterialType.Marble: case MaterialType.Ashstone: vertical = max * 0.1f; horizontal = max; return;
            case MaterialType.Iron: case MaterialType.Ancient: vertical = horizontal = max * 0.08f; return;
            case MaterialType.HardWood: vertical = max * 0.1f; horizontal = max * 0.17f; return;
            default: vertical = max * 0.125f; horizontal = max * 0.2f; return;
        }
    }

    public void Remove()
    {
        if (m_nview == null || !m_nview.IsOwner()) return;
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }
}
