// Stand-in for the game: the in-world game manager (spawns the player, drives characters, AI, smoke and structures each frame).
using System.Collections.Generic;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;
    public static bool m_hasStartedOnce;
    public GameObject m_playerPrefab;
    public Vector3 m_spawnPoint;
    public float m_respawnDelay = 2f;
    float m_respawnTimer = -1f;
    readonly List<Character> m_tempCharacters = new List<Character>();
    readonly List<BaseAI> m_tempAI = new List<BaseAI>();
    readonly List<Smoke> m_tempSmoke = new List<Smoke>();

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    public Player SpawnPlayer(Vector3 pos)
    {
        GameObject go = Instantiate(m_playerPrefab, pos, Quaternion.identity);
        Player player = go.GetComponent<Player>();
        Player.m_localPlayer = player;
        player.OnSpawned();
        return player;
    }

    public void RequestRespawn() => m_respawnTimer = 0f;

    void FixedUpdate()
    {
        m_tempCharacters.Clear();
        m_tempCharacters.AddRange(Character.GetAllCharacters());
        foreach (Character c in m_tempCharacters)
            if (c != null && c.isActiveAndEnabled) c.CustomFixedUpdate(Time.fixedDeltaTime);
    }

    void Update()
    {
        float dt = Time.deltaTime;
        m_tempAI.Clear();
        m_tempAI.AddRange(BaseAI.GetAllInstances());
        foreach (BaseAI ai in m_tempAI)
            if (ai != null && ai.isActiveAndEnabled) ai.UpdateAI(dt);
        m_tempSmoke.Clear();
        m_tempSmoke.AddRange(Smoke.GetAllSmoke());
        foreach (Smoke s in m_tempSmoke)
            if (s != null) s.CustomUpdate(dt);
        WearNTear.UpdateAll(dt);
        if (m_respawnTimer >= 0f && (m_respawnTimer += dt) >= m_respawnDelay && Player.m_localPlayer == null)
        {
            m_respawnTimer = -1f;
            SpawnPlayer(m_spawnPoint);
        }
    }
}
