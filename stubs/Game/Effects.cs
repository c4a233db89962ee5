// Stand-in for the game: effect lists, projectiles, self-destroying effects and the material fader.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public bool m_attach;
        public bool m_randomRotation;
        public bool m_scale;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];


    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f)
    {
        var created = new List<GameObject>();
        foreach (EffectData e in m_effectPrefabs)
        {
            if (!e.m_enabled || e.m_prefab == null) continue;
            Quaternion rot = e.m_randomRotation ? Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) : baseRot;
            GameObject go = Object.Instantiate(e.m_prefab, basePos, rot);
            if (e.m_scale) go.transform.localScale = e.m_prefab.transform.localScale * scale;
            if (e.m_attach && baseParent != null) go.transform.SetParent(baseParent);
            created.Add(go);
        }
        return created.ToArray();
    }
}

public class Projectile : MonoBehaviour
{
    public float m_gravity = 4f, m_ttl = 4f, m_hitRadius = 0.5f;
    public EffectList m_hitEffects = new EffectList();
    public GameObject m_spawnOnHit;
    Vector3 m_vel;
    HitData m_damage;
    Character m_owner;
    float m_timer;
    bool m_didHit;
    static int s_rayMask;

    public void Setup(Character owner, Vector3 velocity, HitData hitData)
    {
        m_owner = owner;
        m_vel = velocity;
        m_damage = hitData;
        m_timer = 0f;
        m_didHit = false;
        if (s_rayMask == 0) s_rayMask = LayerMask.GetMask("Default", "piece", "static_solid");
    }

    void FixedUpdate()
    {
        if (m_didHit) return;
        float dt = Time.fixedDeltaTime;
        if ((m_timer += dt) > m_ttl) { Destroy(gameObject); return; }
        Vector3 from = transform.position;
        m_vel += Vector3.down * m_gravity * dt;
        Vector3 to = from + m_vel * dt;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == m_owner || c.IsDead()) continue;
            Vector3 center = c.transform.position + Vector3.up * 1f;
            Vector3 seg = to - from;
            float t = Mathf.Clamp01(Vector3.Dot(center - from, seg) / Mathf.Max(seg.sqrMagnitude, 1e-6f));
            Vector3 closest = from + seg * t;
            if (Vector3.Distance(closest, center) <= m_hitRadius + 0.5f) { OnHit(c.GetComponent<Collider>(), closest, c); return; }
        }
        if (Physics.Raycast(from, to - from, out RaycastHit hit, (to - from).magnitude, s_rayMask)) { OnHit(hit.collider, hit.point, null); return; }
        Heightmap.GetHeight(to, out float ground);
        if (to.y <= ground) { to.y = ground; OnHit(null, to, null); return; }
        transform.position = to;
        if (m_vel.sqrMagnitude > 0.01f) transform.rotation = Quaternion.LookRotation(m_vel);
    }

    void OnHit(Collider collider, Vector3 point, Character character)
    {
        m_didHit = true;
        transform.position = point;
        if (character != null && m_damage != null)
        {
            m_damage.m_point = point;
            m_damage.m_dir = m_vel.normalized;
            character.Damage(m_damage);
        }
        else m_hitEffects.Create(point, Quaternion.identity);
        SpawnOnHit(collider != null ? collider.gameObject : null, collider);
        Destroy(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void SpawnOnHit(GameObject go, Collider collider)
    {
        if (m_spawnOnHit == null) return;
        Object.Instantiate(m_spawnOnHit, transform.position, transform.rotation);
    }
}

public class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1.5f;
    public bool m_triggerOnAwake = true;
    ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_triggerOnAwake) Trigger();
    }

    public void Trigger()
    {
        CancelInvoke(nameof(DestroyNow));
        Invoke(nameof(DestroyNow), m_timeout);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyNow()
    {
        if (m_nview != null && m_nview.IsValid())
        {
            if (m_nview.IsOwner()) ZNetScene.instance.Destroy(gameObject);
            return;
        }
        Destroy(gameObject);
    }
}

// Fades material properties of the renderers below it, starting from the values their property
// blocks hold when the fade begins.
public class MaterialFader : MonoBehaviour
{
    [Serializable]
    public class FadeProperty
    {
        public string m_propertyName;
        public int m_shaderID;
        public Material m_originalMaterial;
        public Vector4 m_targetValue;
        public Vector4 m_startValue;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GetMaterialValues(MaterialPropertyBlock propertyBlock)
        {
            m_startValue = propertyBlock.GetVector(m_shaderID);
        }

        public void Apply(MaterialPropertyBlock propertyBlock, float t) => propertyBlock.SetVector(m_shaderID, Vector4.Lerp(m_startValue, m_targetValue, t));
    }

    public List<FadeProperty> m_properties = new List<FadeProperty>();
    public float m_fadeDuration = 1f;
    Renderer[] m_renderers;
    MaterialPropertyBlock m_block;
    float m_fadeTimer = -1f;

    void Awake()
    {
        m_renderers = GetComponentsInChildren<Renderer>();
        m_block = new MaterialPropertyBlock();
        foreach (FadeProperty p in m_properties)
        {
            p.m_shaderID = Shader.PropertyToID(p.m_propertyName);
            if (p.m_originalMaterial == null && m_renderers.Length > 0) p.m_originalMaterial = m_renderers[0].sharedMaterial;
        }
    }


    public void StartFade()
    {
        if (m_renderers.Length == 0) return;
        m_renderers[0].GetPropertyBlock(m_block);
        foreach (FadeProperty p in m_properties) p.GetMaterialValues(m_block);
        m_fadeTimer = 0f;
    }

    void Update()
    {
        if (m_fadeTimer < 0f) return;
        m_fadeTimer += Time.deltaTime;
        float t = Mathf.Clamp01(m_fadeTimer / m_fadeDuration);
        foreach (Renderer r in m_renderers)
        {
            if (r == null) continue;
            r.GetPropertyBlock(m_block);
            foreach (FadeProperty p in m_properties) p.Apply(m_block, t);
            r.SetPropertyBlock(m_block);
        }
        if (t >= 1f) m_fadeTimer = -1f;
    }
}
