using System.Linq;
using UnityEngine;
using ValheimEngineOptimizer.Modules;
using Xunit;

namespace ValheimEngineOptimizer.Tests
{
    // With "Sector Scene Cache" on, ZNetScene.CreateDestroyObjects is skipped while nothing in
    // the sectors changed, and runs on the next frame once a ZDO enters a sector.
    [Collection("Game")]
    public class SectorSceneCacheTests
    {
        private readonly GameFixture _game;
        public SectorSceneCacheTests(GameFixture game) { _game = game; }

        [Fact]
        public void ScanIsSkippedWhileSectorsAreUnchangedAndRunsForANewObject()
        {
            _game.EnterWorld();
            long skipped = SectorSceneCachePatches.Skipped;
            GameFixture.Frames(60);
            Assert.True(SectorSceneCachePatches.Skipped - skipped > 30, "scans were not skipped");

            ZDO zdo = ZDOMan.instance.CreateNewZDO(Player.m_localPlayer.transform.position + new Vector3(20f, 0f, 20f), "sign".GetStableHashCode());
            GameFixture.Frames(1);
            Assert.True(zdo.Created, "the new object was not instantiated on the next scan");
            foreach (Piece piece in Piece.GetAllPieces().Where(p => p.GetComponent<ZNetView>().GetZDO() == zdo).ToList())
                ZNetScene.instance.Destroy(piece.gameObject);
        }
    }
}
