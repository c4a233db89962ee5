using System.Linq;
using UnityEngine;
using ValheimEngineOptimizer.Modules;
using Xunit;

namespace ValheimEngineOptimizer.Tests
{
    // Once ZNetScene holds its prefabs, the materials of props resolved to the instancing tier
    // get instancing; pieces, trees and creatures do not. The setting turned back on redoes it.
    [Collection("Game")]
    public class GpuInstancingTests
    {
        private readonly GameFixture _game;
        public GpuInstancingTests(GameFixture game) { _game = game; }

        private static bool Instanced(string prefab) =>
            ZNetScene.instance.GetPrefab(prefab).GetComponentsInChildren<MeshRenderer>(true).SelectMany(r => r.sharedMaterials).All(m => m.enableInstancing);

        [Fact]
        public void InstancingTierPrefabsGetInstancedMaterials()
        {
            _game.EnterWorld();
            try
            {
                Assert.True(Instanced("rock1"));
                Assert.False(Instanced("Beech1"));
                Assert.False(Instanced("wood_wall"));
                Assert.False(Instanced("Wolf"));

                GPUInstancingManager.ClearCache();
                Assert.False(Instanced("rock1"));
                Plugin.GPUInstancingEnabled.Value = false;
                Plugin.GPUInstancingEnabled.Value = true;
                Assert.True(Instanced("rock1"));
            }
            finally { Plugin.GPUInstancingEnabled.Value = true; }
        }
    }
}
