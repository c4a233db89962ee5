using UnityEngine;
using Xunit;

namespace ValheimEngineOptimizer.Tests
{
    // The scene LOD optimizer forces the last level on LOD groups beyond the far distance and
    // gives nearer ones back; the Default_small cull distance is set when the game camera wakes and
    // when its setting changes.
    [Collection("Game")]
    public class SceneLODTests
    {
        private readonly GameFixture _game;
        public SceneLODTests(GameFixture game) { _game = game; }

        [Fact]
        public void FarLODGroupsForcedToLastLevelAndCullDistanceFollowsSetting()
        {
            _game.EnterWorld();
            Camera cam = Camera.main;
            int small = LayerMask.NameToLayer("Default_small");
            Assert.Equal(Mathf.Min(cam.farClipPlane, Plugin.DefaultLayerCullDist.Value), cam.layerCullDistances[small]);
            float oldCull = Plugin.DefaultLayerCullDist.Value;
            try
            {
                Plugin.DefaultLayerCullDist.Value = 75f;
                Assert.Equal(75f, Camera.main.layerCullDistances[small]);
            }
            finally { Plugin.DefaultLayerCullDist.Value = oldCull; }

            var go = new GameObject("lod group");
            var group = go.AddComponent<LODGroup>();
            group.SetLODs(new[] { new LOD(0.5f, new Renderer[0]), new LOD(0.2f, new Renderer[0]), new LOD(0.05f, new Renderer[0]) });
            try
            {
                go.transform.position = cam.transform.position + new Vector3(Plugin.SceneLODFarDist.Value + 800f, 0f, 0f);
                GameFixture.Frames(100);
                // The group stays enabled: a disabled one would draw all its levels at once.
                Assert.True(group.enabled);
                Assert.Equal(2, group.forcedLOD);
                for (int i = 0; i < 100; i++) { go.transform.position = Camera.main.transform.position; GameFixture.Frames(1); }
                Assert.True(group.enabled);
                Assert.Equal(-1, group.forcedLOD);
            }
            finally { Object.Destroy(go); }
        }
    }
}
