// Stand-in for the game: prefab table, and the instances kept for the ZDOs around the reference position.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    public int m_maxCreatedPerFrame = 100;
    readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    readonly List<ZDO> m_tempCurrentObjects = new List<ZDO>();
    readonly List<ZDO> m_tempCurrentDistantObjects = new List<ZDO>();
    readonly HashSet<ZDO> m_tempCurrentSet = new HashSet<ZDO>();
    readonly List<ZDO> m_tempRemoved = new List<ZDO>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs) Register(prefab);
        foreach (GameObject prefab in m_nonNetViewPrefabs) Register(prefab);
    }

    void Register(GameObject prefab)
    {
        if (prefab == null) return;
        int hash = prefab.name.GetStableHashCode();
        if (m_namedPrefabs.ContainsKey(hash)) Debug.LogWarning("Prefab registered twice: " + prefab.name);
        else m_namedPrefabs.Add(hash, prefab);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    void Update() => CreateDestroyObjects();

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject go) ? go : null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddInstance(ZDO zdo, ZNetView nview)
    {
        m_instances[zdo] = nview;
        zdo.Created = true;
    }

    public void RemoveInstance(ZDO zdo, ZNetView nview)
    {
        if (m_instances.TryGetValue(zdo, out ZNetView v) && v == nview)
        {
            m_instances.Remove(zdo);
            zdo.Created = false;
        }
    }

    // Destroys a networked object for good: its ZDO goes too when this session owns it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Destroy(GameObject go)
    {
        ZNetView nview = go.GetComponent<ZNetView>();
        if (nview != null && nview.GetZDO() != null)
        {
            ZDO zdo = nview.GetZDO();
            RemoveInstance(zdo, nview);
            nview.ResetZDO();
            if (zdo.IsOwner() && ZDOMan.instance != null) ZDOMan.instance.DestroyZDO(zdo);
        }
        Object.Destroy(go);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return null;
        ZNetView.m_initZDO = zdo;
        GameObject go = Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        if (ZNetView.m_initZDO != null)
        {
            ZNetView.m_initZDO = null;
            Debug.LogWarning("Prefab without ZNetView: " + prefab.name);
            Object.Destroy(go);
            return null;
        }
        return go;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void CreateDestroyObjects()
    {
        if (ZNet.instance == null || ZDOMan.instance == null) return;
        Vector2s zone = ZoneSystem.GetZone(ZNet.instance.GetReferencePosition());
        SimulationDistance dist = ZNet.instance.GetSyncedSimulationDistance();
        m_tempCurrentObjects.Clear();
        m_tempCurrentDistantObjects.Clear();
        ZDOMan.instance.FindSectorObjects(zone, dist.m_activeArea, dist.m_distantArea, m_tempCurrentObjects, m_tempCurrentDistantObjects);
        CreateObjects(m_tempCurrentObjects, m_tempCurrentDistantObjects);
        RemoveObjects(m_tempCurrentObjects, m_tempCurrentDistantObjects);
    }

    void CreateObjects(List<ZDO> near, List<ZDO> distant)
    {
        int created = 0;
        foreach (List<ZDO> list in new[] { near, distant })
            foreach (ZDO zdo in list)
            {
                if (created >= m_maxCreatedPerFrame) return;
                if (zdo.Created || !zdo.IsValid()) continue;
                zdo.Created = true;
                if (CreateObject(zdo) == null) continue;
                created++;
            }
    }

    // Instances whose ZDO left the area are unloaded (the ZDO stays); instances of destroyed ZDOs go.
    void RemoveObjects(List<ZDO> near, List<ZDO> distant)
    {
        m_tempCurrentSet.Clear();
        m_tempCurrentSet.UnionWith(near);
        m_tempCurrentSet.UnionWith(distant);
        m_tempRemoved.Clear();
        foreach (var kv in m_instances)
        {
            if (kv.Value != null && kv.Key.IsValid())
            {
                if (m_tempCurrentSet.Contains(kv.Key)) continue;
                if (kv.Key.IsOwner())
                {
                    kv.Key.SetPosition(kv.Value.transform.position);
                    if (IsInArea(kv.Key)) continue;
                }
            }
            m_tempRemoved.Add(kv.Key);
        }
        foreach (ZDO zdo in m_tempRemoved)
        {
            ZNetView nview = m_instances[zdo];
            m_instances.Remove(zdo);
            zdo.Created = false;
            if (nview != null) { nview.ResetZDO(); Object.Destroy(nview.gameObject); }
        }
    }

    bool IsInArea(ZDO zdo)
    {
        Vector2s center = ZoneSystem.GetZone(ZNet.instance.GetReferencePosition());
        Vector2s s = zdo.GetSector();
        int area = ZNet.instance.GetSyncedSimulationDistance().m_activeArea;
        return Mathf.Abs(s.x - center.x) <= area && Mathf.Abs(s.y - center.y) <= area;
    }
}
