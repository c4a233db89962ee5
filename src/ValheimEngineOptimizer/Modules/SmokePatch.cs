using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValheimEngineOptimizer.Modules
{
    [HarmonyPatch]
    public static class SmokePatch
    {
        public static bool Enabled = true;
        private static readonly AccessTools.FieldRef<Smoke, Rigidbody> _bodyRef = AccessTools.FieldRefAccess<Smoke, Rigidbody>("m_body");
        private static readonly AccessTools.FieldRef<Smoke, float> _timeRef = AccessTools.FieldRefAccess<Smoke, float>("m_time");
        private static readonly AccessTools.FieldRef<Smoke, float> _ttlRef = AccessTools.FieldRefAccess<Smoke, float>("m_ttl");
        private static readonly AccessTools.FieldRef<Smoke, float> _fadeTimerRef = AccessTools.FieldRefAccess<Smoke, float>("m_fadeTimer");
        private static readonly AccessTools.FieldRef<Smoke, float> _fadeTimeValRef = AccessTools.FieldRefAccess<Smoke, float>("m_fadetime");
        private static readonly AccessTools.FieldRef<Smoke, Vector3> _velRef = AccessTools.FieldRefAccess<Smoke, Vector3>("m_vel");
        private static readonly AccessTools.FieldRef<Smoke, float> _forceRef = AccessTools.FieldRefAccess<Smoke, float>("m_force");

        /// <summary>
        /// Above this many live smoke objects, aged smoke is worn out faster.
        /// </summary>
        private const int MaxGlobalSmoke = 150;
        private static int _smokeLayer = -1;
        private static int _activeSmokeCount = 0;

        [HarmonyPatch(typeof(Smoke), "Awake"), HarmonyPostfix]
        private static void Smoke_Awake_Postfix(Smoke __instance)
        {
            if (!Enabled || __instance == null) return;
            Rigidbody body = _bodyRef(__instance);
            if (body == null) return;

            // Counted only when a body exists, though destroy always decrements; the count is
            // floored at zero.
            _activeSmokeCount++;
            
            body.mass = 0.05f;
            body.linearDamping = 1.2f;
            body.useGravity = false;

            // The layer is read from the first smoke seen; self-collision is turned off once, and
            // never for layer 0, which other objects share.
            if (_smokeLayer == -1)
            {
                _smokeLayer = __instance.gameObject.layer;
                if (_smokeLayer != 0)
                {
                    Physics.IgnoreLayerCollision(_smokeLayer, _smokeLayer, true);
                }
            }
        }

        [HarmonyPatch(typeof(Smoke), "OnDestroy"), HarmonyPostfix]
        private static void Smoke_OnDestroy_Postfix(Smoke __instance)
        {
            if (_activeSmokeCount > 0) _activeSmokeCount--;
        }

        [HarmonyPatch(typeof(Smoke), "CustomUpdate"), HarmonyPrefix]
        private static bool Smoke_CustomUpdate_Prefix(Smoke __instance, float deltaTime)
        {
            if (!Enabled) return true;

            Rigidbody body = _bodyRef(__instance);
            if (body == null) return true;

            ref float time = ref _timeRef(__instance);
            float ttl = _ttlRef(__instance);

            // A non-positive lifetime would divide by zero below, so such smoke is destroyed at
            // once.
            if (ttl <= 0f)
            {
                UnityEngine.Object.Destroy(__instance.gameObject);
                return false;
            }

            time += deltaTime;

            // Past half its life while over the cap, smoke ages four times as fast in total, so at
            // ttl 10 the remaining 5 s take about 1.25 s.
            if (_activeSmokeCount > MaxGlobalSmoke && time > ttl * 0.5f)
            {
                time += deltaTime * 3f;
            }

            ref float fadeTimer = ref _fadeTimerRef(__instance);
            // A negative fade timer means fading has not started; it starts once the lifetime runs
            // out.
            if (time > ttl && fadeTimer < 0f)
            {
                __instance.StartFadeOut();
            }

            float fadeoutNorm = Mathf.Clamp01(1f - (time / ttl));
            
            Vector3 targetVel = _velRef(__instance);
            // Upward drift shrinks toward zero as the smoke ages, reaching zero at its lifetime.
            targetVel.y *= fadeoutNorm;

            // Force is applied every other frame, doubled to make up for the skipped frames.
            if (Time.frameCount % 2 == 0)
            {
                Vector3 bodyVel = body.linearVelocity;
                Vector3 force = (targetVel - bodyVel) * (_forceRef(__instance) * deltaTime * 2f);
                body.AddForce(force, ForceMode.VelocityChange);
            }

            if (fadeTimer >= 0f)
            {
                fadeTimer += deltaTime;
                // Alpha falls from 1 to 0 over the fade time.
                Renderer renderer = __instance.GetComponentInChildren<Renderer>();
                Material material = renderer != null ? renderer.material : null;
                if (material != null)
                {
                    Color color = material.color;
                    color.a = 1f - Mathf.Clamp01(fadeTimer / _fadeTimeValRef(__instance));
                    material.color = color;
                }
                if (fadeTimer >= _fadeTimeValRef(__instance))
                {
                    UnityEngine.Object.Destroy(__instance.gameObject);
                }
            }

            // Returning false always skips the original update, as this one takes its place.
            return false;
        }
    }
}
