// Stand-in for the game: weather environments cycling over time, setting the fog each frame.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public class EnvSetup
{
    public string m_name;
    public float m_fogDensity = 0.01f;
    public Color m_fogColor = Color.gray;
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public List<EnvSetup> m_environments = new List<EnvSetup>();
    public float m_environmentDuration = 30f;
    public float m_fogChangeSpeed = 0.005f;
    EnvSetup m_currentEnv;
    long m_period = -1;
    float m_fog = -1f;

    void Awake() => instance = this;

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    void Update()
    {
        if (m_environments.Count == 0) return;
        long period = (long)(Time.time / m_environmentDuration);
        if (period != m_period)
        {
            m_period = period;
            int seed = WorldGenerator.instance != null ? WorldGenerator.instance.GetSeed() : 0;
            m_currentEnv = m_environments[(int)((uint)(seed * 31 + period * 7919) % (uint)m_environments.Count)];
        }
        SetEnv(m_currentEnv, Time.deltaTime);
    }

    // Moves the fog toward the environment's and writes it afresh on every call.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void SetEnv(EnvSetup env, float dt)
    {
        m_fog = m_fog < 0f ? env.m_fogDensity : Mathf.MoveTowards(m_fog, env.m_fogDensity, m_fogChangeSpeed * dt);
        RenderSettings.fog = true;
        RenderSettings.fogDensity = m_fog;
        RenderSettings.fogColor = env.m_fogColor;
    }
}
