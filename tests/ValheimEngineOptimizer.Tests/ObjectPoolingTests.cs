using System.Collections.Generic;
using UnityEngine;
using ValheimEngineOptimizer.Modules;
using Xunit;

namespace ValheimEngineOptimizer.Tests
{
    // Hit effects made by EffectList.Create and Projectile.SpawnOnHit come from the pool
    // prewarmed at spawn and go back to it when their timer runs out, instead of being destroyed.
    [Collection("Game")]
    public class ObjectPoolingTests
    {
        private readonly GameFixture _game;
        public ObjectPoolingTests(GameFixture game) { _game = game; }

        [Fact]
        public void HitEffectsAreTakenFromThePoolAndReturnedToIt()
        {
            _game.EnterWorld();
            // As at a world start (a session shutdown clears the pool): the scene sets the pool up,
            // the local player's spawn prewarms it.
            ObjectPoolManager.Initialize();
            Player.m_localPlayer.OnSpawned();
            var hits = new EffectList { m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = ZNetScene.instance.GetPrefab("vfx_BloodHit") } } };
            Vector3 at = StandInGame.Ground(new Vector3(30f, 0f, 30f));
            Transform pool = GameObject.Find("_VPO_ProjectilePool").transform;
            var prewarmed = new List<GameObject>();
            foreach (Transform t in pool) if (!t.gameObject.activeSelf) prewarmed.Add(t.gameObject);
            var seen = new HashSet<GameObject>();
            for (int round = 0; round < 2; round++)
            {
                var made = new List<GameObject>();
                for (int i = 0; i < 20; i++) made.Add(hits.Create(at, Quaternion.identity)[0]);
                GameFixture.Frames(1);
                foreach (GameObject go in made)
                {
                    Assert.True(go.activeSelf && ObjectPoolManager.IsTracked(go));
                    Assert.True((at - go.transform.position).magnitude < 0.01f, at + " " + go.transform.position);
                    seen.Add(go);
                }
                GameFixture.Frames(100);
                foreach (GameObject go in made) Assert.True(go != null && !go.activeSelf && !ObjectPoolManager.IsTracked(go));
            }
            // The second round reuses the copies the first one returned (the game's own fights
            // take a few meanwhile).
            Assert.InRange(seen.Count, 20, 30);
            Assert.Contains(prewarmed, seen.Contains);

            GameObject arrow = Object.Instantiate(ZNetScene.instance.GetPrefab("arrow_wood_projectile"), at + Vector3.up * 3f, Quaternion.identity);
            arrow.GetComponent<Projectile>().Setup(null, Vector3.down * 20f, null);
            bool spawned = false;
            for (int i = 0; i < 30 && !spawned; i++)
            {
                GameFixture.Frames(1);
                foreach (Transform t in pool)
                    spawned |= t.name == "vfx_arrowhit" && t.gameObject.activeSelf && (t.position - at).magnitude < 0.5f;
            }
            Assert.True(spawned);
        }
    }
}
