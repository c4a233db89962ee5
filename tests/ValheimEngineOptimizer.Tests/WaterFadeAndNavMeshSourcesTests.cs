using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace ValheimEngineOptimizer.Tests
{
    // A water fade starts from the water material's own tiling, navmesh tiles are built from
    // readable copies of GPU-only meshes, and the copies are released when the session shuts down.
    [Collection("Game")]
    public class WaterFadeAndNavMeshSourcesTests
    {
        private readonly GameFixture _game;
        public WaterFadeAndNavMeshSourcesTests(GameFixture game) { _game = game; }

        [Fact]
        public void WaterFadeSeedsTilingAndNavMeshUsesReadableCopiesUntilShutdown()
        {
            _game.EnterWorld();
            MaterialFader water = Object.FindObjectsByType<StandInWorld>(FindObjectsSortMode.None).Single().m_water;
            water.GetComponent<Renderer>().SetPropertyBlock(new MaterialPropertyBlock());
            water.StartFade();
            Assert.Equal(new Vector4(4f, 4f, 0f, 0f), water.m_properties[0].m_startValue);

            List<NavMeshBuildSource> sources = null;
            for (int i = 0; i < 1200; i++)
            {
                GameFixture.Frames(1);
                sources = Traverse.Create(Pathfinding.instance).Field<List<NavMeshBuildSource>>("m_buildSources").Value;
                if (sources.Any(s => s.sourceObject.name.EndsWith("_VPO_NavMesh"))) break;
            }
            Mesh copy = sources.Select(s => s.sourceObject as Mesh).First(m => m.name.EndsWith("_VPO_NavMesh"));
            Assert.True(copy.isReadable);

            ZNetPeer peer = ZNet.instance.GetPeers()[0];
            ZNet.instance.Shutdown();
            ZNet.instance.AddPeer(peer.m_playerName, peer.m_refPos); // the session goes on for the other tests
            GameFixture.Frames(2);
            Assert.True(copy == null, "the readable copy outlived the session");
        }
    }
}
