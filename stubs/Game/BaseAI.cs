// Stand-in for the game: creature brains (targets, chasing along paths, attacking, following, wandering, fleeing) and taming.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    static readonly List<BaseAI> s_instances = new List<BaseAI>();

    public float m_viewRange = 20f, m_randomMoveRange = 8f, m_randomMoveInterval = 5f, m_alertTime = 6f;
    public Pathfinding.AgentType m_pathAgentType = Pathfinding.AgentType.Humanoid;
    protected Character m_character;
    protected ZNetView m_nview;
    protected Character m_targetCreature;
    protected bool m_alerted;
    protected float m_alertTimer, m_targetSearchTimer, m_randomMoveTimer;
    protected Vector3 m_spawnPoint, m_randomMoveTarget;
    List<Vector3> m_path = new List<Vector3>();
    Vector3 m_pathGoal;
    float m_pathAge = 99f;
    int m_pathIndex;

    public static List<BaseAI> GetAllInstances() => s_instances;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void Awake()
    {
        s_instances.Add(this);
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        m_spawnPoint = m_randomMoveTarget = transform.position;
        m_randomMoveTimer = Random.Range(0f, m_randomMoveInterval);
    }

    protected void OnDestroy() => s_instances.Remove(this);

    // Run each frame by the game loop (Game.Update) for every enabled AI.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAI(float dt)
    {
        // In the game, UpdateAI is virtual and returns a bool that subclasses such as MonsterAI
        // check. Here it is not virtual and returns nothing, and subclasses change behaviour
        // through Think instead.
        if (m_nview == null || !m_nview.IsOwner() || m_character == null || m_character.IsDead()) return;
        m_pathAge += dt;
        if (m_targetCreature != null && (m_targetCreature.IsDead() || !Character.IsEnemy(m_character, m_targetCreature)
            || Vector3.Distance(m_targetCreature.transform.position, transform.position) > m_viewRange * 1.5f)) m_targetCreature = null;
        if (m_alerted && m_targetCreature == null && (m_alertTimer += dt) > m_alertTime) SetAlerted(false);
        Think(dt);
    }

    protected virtual void Think(float dt)
    {
        if ((m_targetSearchTimer -= dt) <= 0f)
        {
            m_targetSearchTimer = 1f;
            if (m_targetCreature == null) m_targetCreature = FindEnemy();
        }
        if (m_targetCreature != null)
        {
            SetAlerted(true);
            Vector3 to = m_targetCreature.transform.position - transform.position;
            Humanoid h = m_character as Humanoid;
            float range = h != null && h.IsRanged() ? 15f : h != null ? h.m_attackRange : 1.5f;
            if (to.magnitude > range) MoveTo(m_targetCreature.transform.position, true);
            else
            {
                StopMoving();
                transform.rotation = Quaternion.LookRotation(new Vector3(to.x, 0f, to.z).normalized + transform.forward * 0.001f);
                if (h != null) h.StartAttack(m_targetCreature);
            }
            return;
        }
        if (!Follow()) Wander(dt);
    }

    protected virtual bool Follow() => false;

    protected void Wander(float dt)
    {
        if ((m_randomMoveTimer -= dt) <= 0f)
        {
            m_randomMoveTimer = m_randomMoveInterval;
            Vector2 r = Random.insideUnitCircle * m_randomMoveRange;
            m_randomMoveTarget = m_spawnPoint + new Vector3(r.x, 0f, r.y);
        }
        if (Utils.DistanceXZ(m_randomMoveTarget, transform.position) > 1f) MoveTo(m_randomMoveTarget, false);
        else StopMoving();
    }

    Character FindEnemy()
    {
        Character best = null;
        float bestDist = m_viewRange;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c.IsDead() || !Character.IsEnemy(m_character, c)) continue;
            float d = Vector3.Distance(c.transform.position, transform.position);
            if (d < bestDist) { bestDist = d; best = c; }
        }
        return best;
    }

    // Walks the path to the goal; the path is refound when stale or when the goal moved. Until the
    // navmesh is built there, the creature heads straight for the goal.
    protected void MoveTo(Vector3 goal, bool run)
    {
        if (m_pathAge > 1f || Vector3.Distance(goal, m_pathGoal) > 2f)
        {
            m_pathGoal = goal;
            m_pathIndex = 1;
            if (!FindPath(goal)) m_path.Clear();
        }
        Vector3 next = goal;
        while (m_pathIndex < m_path.Count && Utils.DistanceXZ(m_path[m_pathIndex], transform.position) < 0.5f) m_pathIndex++;
        if (m_pathIndex < m_path.Count) next = m_path[m_pathIndex];
        Vector3 dir = next - transform.position;
        dir.y = 0f;
        m_character.SetRun(run);
        m_character.SetMoveDir(dir.sqrMagnitude > 0.01f ? dir.normalized : Vector3.zero);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected bool FindPath(Vector3 target)
    {
        m_pathAge = 0f;
        return Pathfinding.instance != null && Pathfinding.instance.FindPath(transform.position, target, m_path, m_pathAgentType);
    }

    public void StopMoving()
    {
        m_path.Clear();
        if (m_character != null) m_character.SetMoveDir(Vector3.zero);
    }

    public virtual void OnDamaged(Character attacker)
    {
        SetAlerted(true);
        if (m_targetCreature == null && Character.IsEnemy(m_character, attacker)) m_targetCreature = attacker;
    }

    public void SetAlerted(bool alert)
    {
        m_alerted = alert;
        m_alertTimer = 0f;
    }

    public Character GetTargetCreature() => m_targetCreature;
    public bool IsAlerted() => m_alerted;
    public bool HaveTarget() => m_targetCreature != null;
}

public class MonsterAI : BaseAI
{
    public float m_followDistance = 3f;
    GameObject m_follow;

    public GameObject GetFollowTarget() => m_follow;
    public void SetFollowTarget(GameObject go) => m_follow = go;

    protected override bool Follow()
    {
        if (m_follow == null) return false;
        if (Vector3.Distance(m_follow.transform.position, transform.position) > m_followDistance) MoveTo(m_follow.transform.position, true);
        else StopMoving();
        return true;
    }
}

// Animals never pick a fight: a hit makes them run away from the attacker for a while.
public class AnimalAI : BaseAI
{
    public float m_fleeTime = 5f;
    float m_fleeTimer;
    Character m_fleeFrom;

    public override void OnDamaged(Character attacker)
    {
        SetAlerted(true);
        m_fleeFrom = attacker;
        m_fleeTimer = m_fleeTime;
    }

    protected override void Think(float dt)
    {
        if (m_fleeFrom != null && (m_fleeTimer -= dt) > 0f)
        {
            Vector3 away = transform.position - m_fleeFrom.transform.position;
            away.y = 0f;
            MoveTo(transform.position + away.normalized * 10f, true);
            return;
        }
        m_fleeFrom = null;
        Wander(dt);
    }
}

// A wild creature is tamed after the player has stayed close to it long enough (feeding it).
public class Tameable : MonoBehaviour
{
    public float m_tamingTime = 6f, m_tamingDistance = 6f;
    Character m_character;
    ZNetView m_nview;

    void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
    }

    /// <summary>
    /// In the game, taming time runs down only while the creature is fed. This stub counts it down
    /// whenever the local player is within m_tamingDistance.
    /// </summary>
    void Update()
    {
        if (m_nview == null || !m_nview.IsOwner() || m_character.IsTamed() || m_character.IsDead()) return;
        Player p = Player.m_localPlayer;
        if (p == null || Vector3.Distance(p.transform.position, transform.position) > m_tamingDistance) return;
        float left = m_nview.GetZDO().GetFloat("TameTimeLeft", m_tamingTime) - Time.deltaTime;
        m_nview.GetZDO().Set("TameTimeLeft", left);
        if (left <= 0f) Tame();
    }


    /// <summary>
    /// The game's Tame also plays the tamed effects, while this one only logs and sets the tamed
    /// flag.
    /// </summary>
    public void Tame()
    {
        Debug.Log(m_character.m_name + " tamed");
        m_character.SetTamed(true);
    }
}
