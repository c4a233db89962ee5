// Stand-in for the game: the player character (local player, spawning, teleporting, actions, building).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player : Humanoid
{
    public static Player m_localPlayer;
    static readonly List<Player> s_players = new List<Player>();

    public float m_teleportFadeTime = 1f, m_teleportTimeout = 8f;
    bool m_teleporting, m_distantTeleport;
    float m_teleportTimer;
    Vector3 m_teleportTargetPos;
    Quaternion m_teleportTargetRot;
    float m_dodgeTimer = -1f, m_minorActionTimer = -1f;
    bool m_drawingBow;

    public static List<Player> GetAllPlayers() => s_players;

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    // Called by Game.SpawnPlayer once the player object exists and is the local player.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned()
    {
        m_teleporting = false;
        m_moveDir = Vector3.zero;
        if (m_nview.IsOwner() && GetHealth() <= 0f) m_nview.GetZDO().Set("health", m_health);
        Debug.Log("Player spawned at " + transform.position);
    }

    void Update()
    {
        if (m_nview == null || !m_nview.IsOwner()) return;
        float dt = Time.deltaTime;
        UpdateTeleport(dt);
        if (m_dodgeTimer >= 0f && (m_dodgeTimer += dt) > 0.6f) m_dodgeTimer = -1f;
        if (m_minorActionTimer >= 0f && (m_minorActionTimer += dt) > 1f) m_minorActionTimer = -1f;
    }

    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsTeleporting() || IsDead()) return false;
        m_teleporting = true;
        m_distantTeleport = distantTeleport;
        m_teleportTimer = 0f;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        return true;
    }

    // Fades out, moves, then waits (up to a timeout) for the area around the target to load.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateTeleport(float dt)
    {
        if (!m_teleporting) return;
        float before = m_teleportTimer;
        m_teleportTimer += dt;
        if (before < m_teleportFadeTime && m_teleportTimer >= m_teleportFadeTime)
        {
            Vector3 pos = m_teleportTargetPos;
            Heightmap.GetHeight(pos, out float h);
            pos.y = Mathf.Max(pos.y, h);
            transform.position = pos;
            transform.rotation = m_teleportTargetRot;
            if (m_body != null) m_body.linearVelocity = Vector3.zero;
        }
        if (m_teleportTimer < m_teleportFadeTime * 2f) return;
        bool loaded = !m_distantTeleport || ZoneSystem.instance == null || ZoneSystem.instance.IsActiveAreaLoaded();
        if (loaded || m_teleportTimer > m_teleportTimeout) m_teleporting = false;
    }

    public GameObject PlacePiece(GameObject prefab, Vector3 pos, Quaternion rot)
    {
        m_minorActionTimer = 0f;
        GameObject go = Instantiate(prefab, pos, rot);
        Piece piece = go.GetComponent<Piece>();
        if (piece != null) piece.SetCreator(ZNet.instance != null ? ZNet.instance.GetUID() : 0L);
        WearNTear wnt = go.GetComponent<WearNTear>();
        if (wnt != null) wnt.OnPlaced();
        return go;
    }

    public void RemovePiece(Piece piece)
    {
        m_minorActionTimer = 0f;
        WearNTear wnt = piece.GetComponent<WearNTear>();
        if (wnt != null) wnt.Remove();
        else ZNetScene.instance.Destroy(piece.gameObject);
    }

    public void Dodge(Vector3 dir) { if (m_dodgeTimer < 0f && CanMove()) { m_dodgeTimer = 0f; m_moveDir = dir; } }

    public override bool IsPlayer() => true;
    public bool IsTeleporting() => m_teleporting;
    public bool IsDrawingBow() => m_drawingBow;
    public bool InDodge() => m_dodgeTimer >= 0f;
    public bool InMinorAction() => m_minorActionTimer >= 0f;
    public override bool CanMove() => base.CanMove() && !m_teleporting && !InMinorAction();

    protected override void OnDeath()
    {
        Debug.Log("Player died");
        if (Game.instance != null) Game.instance.RequestRespawn();
        base.OnDeath();
    }
}
