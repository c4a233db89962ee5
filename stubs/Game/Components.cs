// Stand-in for the game: world object components that only mark what an object is (doors, chests, beds, vehicles, rocks...).
using UnityEngine;

public class Destructible : MonoBehaviour { public float m_health = 10f; }
public class Container : MonoBehaviour { public int m_width = 5, m_height = 2; }
public class Bed : MonoBehaviour { }
public class Sign : MonoBehaviour { public string m_defaultText = ""; }
public class CookingStation : MonoBehaviour { }
public class Smelter : MonoBehaviour { }
public class MineRock : MonoBehaviour { }
public class MineRock5 : MonoBehaviour { }
public class TreeLog : MonoBehaviour { }
public class ItemDrop : MonoBehaviour { }
public class Ship : MonoBehaviour { }
public class Vagon : MonoBehaviour { }
public class ZSyncTransform : MonoBehaviour { }

public class Door : MonoBehaviour
{
    ZNetView m_nview;
    void Awake() => m_nview = GetComponent<ZNetView>();
    public bool IsOpen() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetInt("state") != 0;
}

// A portal sends the player to the point stored in its ZDO (where its twin stands).
public class TeleportWorld : MonoBehaviour
{
    ZNetView m_nview;
    void Awake() => m_nview = GetComponent<ZNetView>();
    public void SetTarget(Vector3 pos) { if (m_nview.IsOwner()) m_nview.GetZDO().Set("target", pos); }

    public bool Teleport(Player player)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.GetZDO().HasData("target")) return false;
        Vector3 target = m_nview.GetZDO().GetVec3("target", Vector3.zero) + Vector3.back * 2.5f;
        return player.TeleportTo(target, Quaternion.identity, Vector3.Distance(transform.position, target) > 64f);
    }
}
