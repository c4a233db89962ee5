using System;
using System.Linq;
using UnityEngine;
using ValheimEngineOptimizer.Modules;
using Xunit;

namespace ValheimEngineOptimizer.Tests
{
    // A saved anchor's sector has its settled building pieces combined into one mesh per
    // material; pieces with behaviour (door, chest, fire...) or runtime LODs stay apart; a placed piece undoes the
    // sector until it settles; without anchor or AutoRun, or switched off, it is undone.
    [Collection("Game")]
    public class StaticBatchingTests
    {
        private readonly GameFixture _game;
        public StaticBatchingTests(GameFixture game) { _game = game; }

        private static GameObject WaitForBatch(Vector2s zone)
        {
            GameObject batch = null;
            for (int i = 0; i < 300 && batch == null; i++)
            {
                GameFixture.Frames(1);
                batch = GameObject.Find($"_VPO_StaticBatch_{zone.x}_{zone.y}");
            }
            return batch;
        }

        [Fact]
        public void AnchorSectorPiecesAreCombinedOnceSettledAndUndoneWhenSwitchedOff()
        {
            _game.EnterWorld();
            string saved = Plugin.SavedBatchPoints.Value;
            float cooldown = Plugin.StaticBatchingSettleCooldown.Value;
            GameObject placed = null, lodWall = null;
            try
            {
                Plugin.StaticBatchingSettleCooldown.Value = 0.5f;
                Assert.Equal(0.5f, StaticBatchingManager.SettleCooldown);
                Vector3 p = Player.m_localPlayer.transform.position;
                Plugin.SavedBatchPoints.Value = FormattableString.Invariant($"{p.x},{p.y},{p.z}");
                Vector2s zone = ZoneSystem.GetZone(p);
                GameObject batch = WaitForBatch(zone);
                Assert.NotNull(batch);
                Assert.True(batch.GetComponentsInChildren<MeshFilter>().Sum(f => f.sharedMesh.vertexCount) > 0);
                var pieces = UnityEngine.Object.FindObjectsByType<WearNTear>(FindObjectsSortMode.None).Where(w => ZoneSystem.GetZone(w.transform.position) == zone).ToList();
                MeshRenderer Model(string name) => pieces.First(w => w.name.StartsWith(name)).GetComponentInChildren<MeshRenderer>();
                Assert.False(Model("wood_floor").enabled);
                Assert.True(Model("wood_door").enabled);

                // A piece placed in the sector undoes it until the sector has settled again. A
                // piece with runtime LODs is left out of the merge: its levels keep drawing by themselves.
                GameObject wall = ZNetScene.instance.GetPrefab("stone_wall_2x1");
                LODGeneratorTests.WaitForLODGroup(wall);
                placed = Player.m_localPlayer.PlacePiece(ZNetScene.instance.GetPrefab("wood_floor"), StandInGame.Ground(p + new Vector3(-10f, 0f, 10f)), Quaternion.identity);
                lodWall = Player.m_localPlayer.PlacePiece(wall, StandInGame.Ground(p + new Vector3(-10f, 0f, 6f)), Quaternion.identity);
                GameFixture.Frames(10);
                Assert.True(GameObject.Find(batch.name) == null);
                batch = WaitForBatch(zone);
                Assert.False(placed.GetComponentInChildren<MeshRenderer>().enabled);
                Assert.Equal(3, lodWall.GetComponent<LODGroup>().lodCount);
                Assert.All(lodWall.GetComponentsInChildren<MeshRenderer>(), r => Assert.True(r.enabled));

                // Without the anchor the sector is undone; with AutoRun it is batched again.
                Plugin.SavedBatchPoints.Value = "";
                GameFixture.Frames(1);
                Assert.True(GameObject.Find(batch.name) == null);
                Assert.True(Model("wood_floor").enabled);
                Plugin.StaticBatchingAutoRun.Value = true;
                Assert.NotNull(WaitForBatch(zone));

                Plugin.StaticBatchingEnabled.Value = false;
                GameFixture.Frames(1);
                Assert.True(GameObject.Find(batch.name) == null);
                Assert.True(Model("wood_floor").enabled);
            }
            finally
            {
                if (placed != null) Player.m_localPlayer.RemovePiece(placed.GetComponent<Piece>());
                if (lodWall != null) Player.m_localPlayer.RemovePiece(lodWall.GetComponent<Piece>());
                Plugin.StaticBatchingAutoRun.Value = false;
                Plugin.StaticBatchingEnabled.Value = true;
                Plugin.SavedBatchPoints.Value = saved;
                Plugin.StaticBatchingSettleCooldown.Value = cooldown;
            }
        }
    }
}
