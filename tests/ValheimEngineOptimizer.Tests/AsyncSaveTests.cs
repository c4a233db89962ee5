/*
 * Compares a world save made with AsyncSavePatches off against one made with it on. A Harmony
 * postfix on ZNet.WriteWorldFile records which thread finished writing. Save starts a save, waits
 * until the postfix reports, then reads the world file back. The test checks the writer threads
 * and byte-for-byte equality. The patch is removed and the module re-enabled even when an
 * assertion fails.
 */
using System.IO;
using System.Threading;
using HarmonyLib;
using ValheimEngineOptimizer.Modules;
using Xunit;

namespace ValheimEngineOptimizer.Tests
{
    // The game's world save writes its file off the main thread, and the file is the same as
    // the one a normal save writes.
    [Collection("Game")]
    public class AsyncSaveTests
    {
        private readonly GameFixture _game;
        public AsyncSaveTests(GameFixture game) { _game = game; }

        /// <summary>
        /// Volatile because the postfix may set it from a worker thread while the test thread polls
        /// it.
        /// </summary>
        static volatile int s_writer;
        static void Written() => s_writer = Thread.CurrentThread.ManagedThreadId;

        static byte[] Save(out int writer)
        {
            // Reset to 0, which no managed thread id takes, so the writer recorded by the previous
            // save cannot be mistaken for this one.
            s_writer = 0;
            ZNet.instance.SaveWorld(false);
            // 500 tries of 10 ms give up after about five seconds; on timeout writer stays 0.
            for (int i = 0; i < 500 && s_writer == 0; i++) Thread.Sleep(10);
            writer = s_writer;
            return File.ReadAllBytes(ZNet.GetWorldFilePath());
        }

        [Fact]
        public void WorldSaveWritesTheSameFileOffTheMainThread()
        {
            _game.EnterWorld();
            var harmony = new Harmony("tests.async_save");
            harmony.Patch(AccessTools.Method(typeof(ZNet), "WriteWorldFile"), postfix: new HarmonyMethod(typeof(AsyncSaveTests), nameof(Written)));
            try
            {
                AsyncSavePatches.Enabled = false;
                byte[] normal = Save(out int normalWriter);
                AsyncSavePatches.Enabled = true;
                byte[] async = Save(out int asyncWriter);
                int main = Thread.CurrentThread.ManagedThreadId;
                Assert.Equal(main, normalWriter);
                Assert.NotEqual(0, asyncWriter);
                Assert.NotEqual(main, asyncWriter);
                Assert.Equal(normal, async);
            }
            finally
            {
                AsyncSavePatches.Enabled = true;
                harmony.UnpatchAll("tests.async_save");
            }
        }
    }
}
