// Stand-in for the game: the component tying a GameObject to its ZDO.
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    public static ZDO m_initZDO;
    public static bool m_ghostInit;
    public bool m_distant;
    public ZDO.ObjectType m_type;
    public ZDO m_zdo;
    public bool m_ghost;

    void Awake()
    {
        if (m_initZDO != null)
        {
            m_zdo = m_initZDO;
            m_initZDO = null;
            if (m_zdo.HasData("scale")) transform.localScale = m_zdo.GetVec3("scale", Vector3.one);
        }
        else
        {
            if (ZDOMan.instance == null) return;
            string prefabName = GetPrefabName();
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, 0);
            m_zdo.SetPrefab(prefabName.GetStableHashCode());
            m_zdo.SetRotation(transform.rotation);
            m_zdo.SetType(m_type);
            m_zdo.SetDistant(m_distant);
            if (m_ghostInit)
            {
                m_ghost = true;
                return;
            }
        }
        if (ZNetScene.instance != null) ZNetScene.instance.AddInstance(m_zdo, this);
    }

    void OnDestroy()
    {
        if (m_zdo != null && !m_ghost && ZNetScene.instance != null) ZNetScene.instance.RemoveInstance(m_zdo, this);
    }

    public string GetPrefabName()
    {
        string n = gameObject.name;
        int i = n.IndexOf("(Clone)");
        return (i >= 0 ? n.Substring(0, i) : n).Trim();
    }

    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public ZDO GetZDO() => m_zdo;
    public void ResetZDO() => m_zdo = null;

    public void SetLocalScale(Vector3 scale)
    {
        transform.localScale = scale;
        if (IsValid()) m_zdo.Set("scale", scale);
    }

    public static void StartGhostInit() => m_ghostInit = true;
    public static void FinishGhostInit() => m_ghostInit = false;
}
