// Stand-in for the Unity engine (no rendering): particle systems, trails, audio sources and animators as simulated state.
using System;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public struct ParticleSystemMinMaxCurve
    {
        public float constant, constantMin, constantMax;
        public ParticleSystemMinMaxCurve(float constant) { this.constant = constantMax = constant; constantMin = 0f; }
        public ParticleSystemMinMaxCurve(float min, float max) { constant = constantMax = max; constantMin = min; }
        public static implicit operator ParticleSystemMinMaxCurve(float constant) { return new ParticleSystemMinMaxCurve(constant); }
    }

    public sealed class ParticleSystem : Component
    {
        internal float m_duration = 5f, m_lifetime = 5f, m_gravity, m_rate = 10f, m_simSpeed = 1f, m_emitAcc, m_time;
        internal int m_max = 1000;
        internal bool m_loop = true, m_playOnAwake = true, m_emitting, m_emissionEnabled = true;
        readonly System.Collections.Generic.List<float> m_ages = new System.Collections.Generic.List<float>();
        internal static readonly System.Collections.Generic.List<ParticleSystem> s_all = new System.Collections.Generic.List<ParticleSystem>();
        bool m_started;
        public ParticleSystem() { s_all.Add(this); }
        internal override void Rebirth() { base.Rebirth(); s_all.Add(this); }

        public struct MainModule
        {
            readonly ParticleSystem ps;
            internal MainModule(ParticleSystem p) { ps = p; }
            public float duration { get { return ps.m_duration; } set { ps.m_duration = value; } }
            public bool loop { get { return ps.m_loop; } set { ps.m_loop = value; } }
            public bool playOnAwake { get { return ps.m_playOnAwake; } set { ps.m_playOnAwake = value; } }
            /// <summary>
            /// Only the maximum is kept in this stub, so a curve from 2 to 5 gives every particle a
            /// lifetime of 5, where Unity picks each lifetime between the two; gravityModifier and
            /// rateOverTime below drop the minimum the same way.
            /// </summary>
            public ParticleSystemMinMaxCurve startLifetime { get { return ps.m_lifetime; } set { ps.m_lifetime = value.constantMax; } }
            public ParticleSystemMinMaxCurve gravityModifier { get { return ps.m_gravity; } set { ps.m_gravity = value.constantMax; } }
            public int maxParticles { get { return ps.m_max; } set { ps.m_max = Math.Max(0, value); } }
        }
        public struct EmissionModule
        {
            readonly ParticleSystem ps;
            internal EmissionModule(ParticleSystem p) { ps = p; }
            public bool enabled { get { return ps.m_emissionEnabled; } set { ps.m_emissionEnabled = value; } }
            public ParticleSystemMinMaxCurve rateOverTime { get { return ps.m_rate; } set { ps.m_rate = value.constantMax; } }
            public float rateOverTimeMultiplier { get { return ps.m_rate; } set { ps.m_rate = value; } }
        }
        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);

        public bool isPlaying => m_emitting || m_ages.Count > 0;
        public int particleCount => m_ages.Count;
        public void Play() { Play(true); }
        public void Play(bool withChildren) { m_emitting = true; m_time = 0f; if (withChildren) foreach (var c in GetComponentsInChildren<ParticleSystem>()) if (c != this) c.Play(false); }
        public void Stop() { Stop(true, ParticleSystemStopBehavior.StopEmitting); }
        public void Stop(bool withChildren) { Stop(withChildren, ParticleSystemStopBehavior.StopEmitting); }
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            m_emitting = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) m_ages.Clear();
            if (withChildren) foreach (var c in GetComponentsInChildren<ParticleSystem>()) if (c != this) c.Stop(false, stopBehavior);
        }
        public void Clear() { Clear(true); }
        public void Clear(bool withChildren) { m_ages.Clear(); if (withChildren) foreach (var c in GetComponentsInChildren<ParticleSystem>()) if (c != this) c.Clear(false); }
        public void Emit(int count) { for (int i = 0; i < count && m_ages.Count < m_max; i++) m_ages.Add(0f); }

        // Particles are ages only: emitted at the rate while playing, removed after their lifetime.
        internal void Advance(float dt)
        {
            if (!m_started) { m_started = true; if (m_playOnAwake) m_emitting = true; }
            dt *= m_simSpeed;
            // Particles have no position or velocity in this stub, so gravity has no effect,
            // unlike in Unity; only their ages and count change.
            for (int i = m_ages.Count - 1; i >= 0; i--) { m_ages[i] += dt; if (m_ages[i] >= m_lifetime) m_ages.RemoveAt(i); }
            if (!m_emitting) return;
            m_time += dt;
            if (m_emissionEnabled) { m_emitAcc += m_rate * dt; int n = (int)m_emitAcc; m_emitAcc -= n; Emit(n); }
            if (!m_loop && m_time >= m_duration) m_emitting = false;
        }
        internal static void AdvanceAll(float dt)
        {
            s_all.RemoveAll(p => p.m_destroyed);
            foreach (var p in s_all) if (p.gameObject.activeInHierarchy) p.Advance(dt);
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
    }

    public sealed class TrailRenderer : Renderer
    {
        public bool emitting { get; set; } = true;
        public void Clear() { }
    }

    public sealed class AudioSource : Behaviour
    {
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool isPlaying { get; private set; }
        /// <summary>
        /// In this stub isPlaying stays true until Stop, since there is no clip to finish; a
        /// non-looping Unity source stops playing when its clip ends.
        /// </summary>
        public void Play() { isPlaying = true; }
        public void Stop() { isPlaying = false; }
    }

    public enum AnimatorUpdateMode { Normal = 0, AnimatePhysics = 1, UnscaledTime = 2, Fixed = 1 }
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }

    public sealed class Animator : Behaviour
    {
        public float speed { get; set; } = 1f;
        public AnimatorUpdateMode updateMode { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        readonly System.Collections.Generic.Dictionary<int, float> m_params = new System.Collections.Generic.Dictionary<int, float>();
        public static int StringToHash(string name) { return Shader.PropertyToID("anim:" + name); }
        public void SetBool(string name, bool v) { m_params[StringToHash(name)] = v ? 1 : 0; }
        public void SetBool(int id, bool v) { m_params[id] = v ? 1 : 0; }
        public bool GetBool(string name) { return GetFloat(name) != 0; }
        public bool GetBool(int id) { return GetFloat(id) != 0; }
        public void SetFloat(string name, float v) { m_params[StringToHash(name)] = v; }
        public void SetFloat(int id, float v) { m_params[id] = v; }
        public float GetFloat(string name) { return GetFloat(StringToHash(name)); }
        public float GetFloat(int id) { return m_params.TryGetValue(id, out float v) ? v : 0f; }
        public void SetInteger(string name, int v) { SetFloat(name, v); }
        public void SetInteger(int id, int v) { SetFloat(id, v); }
        /// <summary>
        /// A trigger here stays set until ResetTrigger, whereas Unity clears it once a transition
        /// consumes it.
        /// </summary>
        public void SetTrigger(string name) { SetBool(name, true); }
        public void SetTrigger(int id) { SetBool(id, true); }
        public void ResetTrigger(string name) { SetBool(name, false); }
        public void ResetTrigger(int id) { SetBool(id, false); }
        /// <summary>
        /// Empty in this stub, so nothing is animated; Unity's Animator.Update evaluates the
        /// animator forward by deltaTime.
        /// </summary>
        public void Update(float deltaTime) { }
    }
}
