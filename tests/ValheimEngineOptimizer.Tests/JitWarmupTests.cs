using System.Threading.Tasks;
using UnityEngine;
using ValheimEngineOptimizer.Modules;
using Xunit;

namespace ValheimEngineOptimizer.Tests
{
    // When the start screen wakes, the combat and GUI methods are compiled ahead on a
    // background task, and a later start screen does not do it again.
    [Collection("Game")]
    public class JitWarmupTests
    {
        private readonly GameFixture _game;
        public JitWarmupTests(GameFixture game) { _game = game; }

        [Fact]
        public void WarmUpRunsOnceWhenTheStartScreenWakes()
        {
            Task<int> warmUp = JitPatches.WarmUp;
            Assert.NotNull(warmUp);
            Assert.True(warmUp.Wait(10000));
            Assert.InRange(warmUp.Result, 50, 1000);
            FejdStartup current = FejdStartup.instance;
            var go = new GameObject("start screen again");
            go.AddComponent<FejdStartup>();
            FejdStartup.instance = current;
            Object.DestroyImmediate(go);
            Assert.Same(warmUp, JitPatches.WarmUp);
        }
    }
}
