// Stand-in for the game: the body every creature and player shares (health, movement on the ground, damage, taming, attacks).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class HitData
{
    /// <summary>
    /// In the game, m_damage is a DamageTypes struct and GetTotalDamage sums its parts. Here it is
    /// one float, returned as it is.
    /// </summary>
    public float m_damage;
    public float m_pushForce;
    public Vector3 m_point, m_dir;
    public Character m_attacker;
    public float GetTotalDamage() => m_damage;
}

public class Character : MonoBehaviour
{
    /// <summary>
    /// The game's Faction enum has more members, such as Boss and Demon, and this stub keeps four.
    /// </summary>
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead }

    static readonly List<Character> s_characters = new List<Character>();
    static int s_groundMask;

    public string m_name = "Creature";
    public Faction m_faction = Faction.ForestMonsters;
    public float m_health = 50f;
    public float m_walkSpeed = 1.6f, m_runSpeed = 5f, m_swimSpeed = 2f;
    public float m_staggerDamageFactor = 0.4f;
    public EffectList m_hitEffects = new EffectList();
    protected ZNetView m_nview;
    protected Rigidbody m_body;
    protected Animator m_animator;
    protected Vector3 m_moveDir;
    protected bool m_run;
    protected bool m_onGround = true, m_swimming;
    protected Collider m_lastGroundCollider;
    protected float m_staggerTimer, m_staggerDamage;

    public static List<Character> GetAllCharacters() => s_characters;

    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_animator = GetComponentInChildren<Animator>();
        if (s_groundMask == 0) s_groundMask = LayerMask.GetMask("Default", "piece", "static_solid", "vehicle");
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    // Run by the game's fixed-step loop (Game.FixedUpdate) for every character.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        if (m_staggerTimer > 0f) m_staggerTimer -= fixedDeltaTime;
        UpdateMotion(fixedDeltaTime);
        UpdateCharacter(fixedDeltaTime);
    }

    protected virtual void UpdateCharacter(float dt) { }

    void UpdateMotion(float dt)
    {
        // Unlike the game, where rigidbody physics and gravity move the body, this stub sets the
        // height directly on each step.
        Vector3 dir = m_moveDir;
        dir.y = 0f;
        if (dir.sqrMagnitude > 1f) dir.Normalize();
        if (!CanMove()) dir = Vector3.zero;
        Vector3 pos = transform.position;
        Heightmap.GetHeight(pos, out float ground);
        m_swimming = ground < WorldGenerator.WaterLevel - 1.2f;
        float speed = m_swimming ? m_swimSpeed : m_run ? m_runSpeed : m_walkSpeed;
        Vector3 vel = dir * speed;
        m_lastGroundCollider = null;
        if (Physics.Raycast(pos + Vector3.up * 1.2f, Vector3.down, out RaycastHit hit, 2.5f, s_groundMask) && hit.point.y > ground)
        {
            ground = hit.point.y;
            m_lastGroundCollider = hit.collider;
        }
        pos.y = m_swimming ? WorldGenerator.WaterLevel - 1.2f : ground;
        m_onGround = !m_swimming;
        transform.position = pos;
        if (m_body != null && !m_body.isKinematic) m_body.linearVelocity = vel;
        else transform.position = pos + vel * dt;
        if (dir.sqrMagnitude > 0.01f) transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(dir), 360f * dt);
        if (m_animator != null && m_animator.enabled) m_animator.SetFloat("forward_speed", vel.magnitude);
    }

    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;
    public void SetRun(bool run) => m_run = run;
    public Vector3 GetMoveDir() => m_moveDir;

    public void Damage(HitData hit)
    {
        // The game sends the hit to the owner through ZNetView.InvokeRPC. This stub calls
        // RPC_Damage directly, so on a peer that is not the owner the hit is dropped by that
        // method's owner check.
        if (m_nview != null && m_nview.IsValid()) RPC_Damage(ZNet.instance != null ? ZNet.instance.GetUID() : 0L, hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (m_nview == null || !m_nview.IsOwner() || IsDead()) return;
        float health = GetHealth() - hit.GetTotalDamage();
        m_nview.GetZDO().Set("health", health);
        m_hitEffects.Create(hit.m_point, hit.m_dir.sqrMagnitude > 0f ? Quaternion.LookRotation(-hit.m_dir) : Quaternion.identity, transform);
        m_staggerDamage += hit.GetTotalDamage();
        if (m_staggerDamage >= m_health * m_staggerDamageFactor) { m_staggerDamage = 0f; m_staggerTimer = 0.8f; }
        if (m_animator != null) m_animator.SetTrigger("hit");
        BaseAI ai = GetComponent<BaseAI>();
        if (ai != null && hit.m_attacker != null) ai.OnDamaged(hit.m_attacker);
        if (health <= 0f) OnDeath();
    }

    protected virtual void OnDeath()
    {
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }

    public void SetTamed(bool tamed)
    {
        // Like Damage, this skips the RPC the game sends to the owner and only takes effect where
        // this peer owns the creature.
        if (m_nview != null && m_nview.IsValid()) RPC_SetTamed(ZNet.instance != null ? ZNet.instance.GetUID() : 0L, tamed);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_SetTamed(long sender, bool tamed)
    {
        if (!m_nview.IsOwner() || IsTamed() == tamed) return;
        m_nview.GetZDO().Set("tamed", tamed);
        BaseAI ai = GetComponent<BaseAI>();
        if (ai != null) ai.SetAlerted(false);
    }

    public bool IsTamed() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool("tamed");
    public float GetHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat("health", m_health) : m_health;
    public bool IsDead() => GetHealth() <= 0f;
    public virtual bool InAttack() => false;
    public bool IsStaggering() => m_staggerTimer > 0f;
    public Collider GetLastGroundCollider() => m_lastGroundCollider;
    public virtual bool IsPlayer() => false;
    public bool IsOnGround() => m_onGround;
    public bool IsSwimming() => m_swimming;
    public bool IsRunning() => m_run && m_moveDir.sqrMagnitude > 0.01f && !m_swimming;
    public bool IsWalking() => !m_run && m_moveDir.sqrMagnitude > 0.01f && !m_swimming;
    public virtual bool CanMove() => !IsDead() && !IsStaggering();

    // Players and tamed creatures are on one side; wild animals fight nobody; monsters fight the rest.
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        bool fa = a.m_faction == Faction.Players || a.IsTamed(), fb = b.m_faction == Faction.Players || b.IsTamed();
        if (fa && fb) return false;
        if (!fa && a.m_faction == Faction.AnimalsVeg || !fb && b.m_faction == Faction.AnimalsVeg) return false;
        return fa != fb || a.m_faction != b.m_faction;
    }
}

public class Humanoid : Character
{
    public float m_attackRange = 2f, m_attackInterval = 1.6f, m_attackDamage = 8f, m_attackHitTime = 0.35f;
    public GameObject m_projectilePrefab;
    public float m_projectileSpeed = 30f;
    protected bool m_blocking;
    float m_attackTimer = -1f, m_attackCooldown;
    Character m_attackTarget;

    public override bool InAttack() => m_attackTimer >= 0f;
    public bool IsBlocking() => m_blocking && !InAttack();
    public void SetBlocking(bool blocking) => m_blocking = blocking;
    public bool IsRanged() => m_projectilePrefab != null;

    public bool StartAttack(Character target)
    {
        // In the game, attacks go through the equipped item's Attack data. This stub uses the
        // fixed range, damage, timing and projectile fields above.
        if (InAttack() || m_attackCooldown > 0f || IsStaggering() || IsDead()) return false;
        m_attackTarget = target;
        m_attackTimer = 0f;
        m_attackCooldown = m_attackInterval;
        if (m_animator != null) m_animator.SetTrigger("attack");
        return true;
    }

    protected override void UpdateCharacter(float dt)
    {
        if (m_attackCooldown > 0f) m_attackCooldown -= dt;
        if (m_attackTimer < 0f) return;
        float before = m_attackTimer;
        m_attackTimer += dt;
        if (before < m_attackHitTime && m_attackTimer >= m_attackHitTime) DoHit();
        if (m_attackTimer >= m_attackHitTime * 2f + 0.2f) m_attackTimer = -1f;
    }

    void DoHit()
    {
        Character target = m_attackTarget;
        if (target == null || target.IsDead() || IsStaggering()) return;
        Vector3 from = transform.position + Vector3.up * 1.4f;
        Vector3 aim = target.transform.position + Vector3.up * 1f - from;
        var hit = new HitData { m_damage = m_attackDamage, m_pushForce = 5f, m_attacker = this, m_dir = aim.normalized };
        if (m_projectilePrefab != null)
        {
            GameObject go = Instantiate(m_projectilePrefab, from + aim.normalized * 0.6f, Quaternion.LookRotation(aim));
            Vector3 vel = aim.normalized * m_projectileSpeed + Vector3.up * (aim.magnitude * 0.08f);
            go.GetComponent<Projectile>().Setup(this, vel, hit);
            return;
        }
        if (aim.magnitude > m_attackRange + 1f) return;
        hit.m_point = target.transform.position + Vector3.up * 1f;
        if (target is Humanoid h && h.IsBlocking()) hit.m_damage *= 0.25f;
        target.Damage(hit);
    }
}
