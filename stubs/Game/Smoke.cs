// Stand-in for the game: fires and their smoke (puffs that drift up, age, fade and go away).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Smoke : MonoBehaviour
{
    static readonly List<Smoke> s_smoke = new List<Smoke>();
    public const int MaxSmoke = 100;
    public Vector3 m_vel = new Vector3(0f, 1f, 0f);
    public float m_force = 2f;
    public float m_ttl = 10f;
    public float m_fadetime = 3f;
    Rigidbody m_body;
    float m_time;
    float m_fadeTimer = -1f;
    Renderer m_renderer;

    public static List<Smoke> GetAllSmoke() => s_smoke;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        m_body = GetComponent<Rigidbody>();
        m_renderer = GetComponentInChildren<Renderer>();
        s_smoke.Add(this);
        // Too much smoke at once: the oldest puff not yet fading starts to.
        if (s_smoke.Count > MaxSmoke) s_smoke.Find(s => s.m_fadeTimer < 0f)?.StartFadeOut();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnDestroy() => s_smoke.Remove(this);

    public void StartFadeOut()
    {
        if (m_fadeTimer < 0f) m_fadeTimer = 0f;
    }

    // Run each frame by the game loop (Game.Update) for every puff.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomUpdate(float deltaTime)
    {
        m_time += deltaTime;
        if (m_time > m_ttl && m_fadeTimer < 0f) StartFadeOut();
        float left = 1f - Mathf.Clamp01(m_time / m_ttl);
        Vector3 target = m_vel;
        target.y *= left;
        if (m_body != null) m_body.AddForce((target - m_body.linearVelocity) * m_force * deltaTime, ForceMode.VelocityChange);
        if (m_fadeTimer < 0f) return;
        m_fadeTimer += deltaTime;
        if (m_renderer != null && m_renderer.material != null)
        {
            Color c = m_renderer.material.color;
            c.a = 1f - Mathf.Clamp01(m_fadeTimer / m_fadetime);
            m_renderer.material.color = c;
        }
        if (m_fadeTimer >= m_fadetime) Destroy(gameObject);
    }
}

public class SmokeSpawner : MonoBehaviour
{
    public GameObject m_smokePrefab;
    public float m_interval = 0.5f;
    float m_timer;
    Fireplace m_fireplace;

    void Awake() => m_fireplace = GetComponentInParent<Fireplace>();

    void Update()
    {
        if (m_smokePrefab == null || m_fireplace != null && !m_fireplace.IsBurning()) return;
        if ((m_timer += Time.deltaTime) < m_interval) return;
        m_timer = 0f;
        Instantiate(m_smokePrefab, transform.position, Random.rotation);
    }
}

public class Fireplace : MonoBehaviour
{
    public float m_maxFuel = 10f, m_startFuel = 3f, m_secPerFuel = 3000f;
    public bool m_infiniteFuel;
    public GameObject m_enabledObject;
    ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_enabledObject == null)
        {
            Light light = GetComponentInChildren<Light>(true);
            if (light != null) m_enabledObject = light.gameObject;
        }
    }

    void Update()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        if (m_nview.IsOwner() && !m_infiniteFuel)
        {
            float fuel = GetFuel();
            if (fuel > 0f) m_nview.GetZDO().Set("fuel", Mathf.Max(0f, fuel - Time.deltaTime / m_secPerFuel));
        }
        bool burning = IsBurning();
        if (m_enabledObject != null && m_enabledObject.activeSelf != burning) m_enabledObject.SetActive(burning);
    }

    public float GetFuel() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat("fuel", m_startFuel) : 0f;
    public bool IsBurning() => m_infiniteFuel || GetFuel() > 0f;
}
