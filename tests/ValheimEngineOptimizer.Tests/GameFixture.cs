using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx.Bootstrap;
using UnityEngine;
using ValheimEngineOptimizer;
using Xunit;
using Xunit.Abstractions;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("ValheimEngineOptimizer.Tests.CollectionsByName", "ValheimEngineOptimizer.Tests")]

namespace ValheimEngineOptimizer.Tests
{
    // Starts the game once for the whole run the way the start program does: a game folder, the
    // loader loading the built plug-in from BepInEx/plugins, the start screen. Harmony patches and
    // the plug-in's statics are process-wide, so every test shares this one game: the "Game"
    // collection first, then the "Late" one, whose tests change the game for good.
    public sealed class GameFixture
    {
        private static bool s_started, s_inWorld;
        public static int StartScreenFrames;
        public static ThreadPriority StartThreadPriority;
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "vpo-tests-" + Guid.NewGuid().ToString("N"));
        public static string ConfigPath => Path.Combine(Root, "BepInEx", "config", Plugin.ModGUID + ".cfg");
        public static string LogPath => Path.Combine(Root, "BepInEx", "LogOutput.log");
        public bool InWorld => s_inWorld;

        public GameFixture()
        {
            if (s_started) return;
            s_started = true;
            string plugins = Path.Combine(Root, "BepInEx", "plugins");
            Directory.CreateDirectory(plugins);
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            // A value saved under the Russian names of an earlier version (the migration test reads
            // it back).
            // Base renderer batching cannot be undone in a running world, so it starts off and
            // its test, in a collection of its own, turns it on after the "Game" collection.
            File.WriteAllText(ConfigPath, "[7. Текстуры и Частицы]\nВремя жизни частиц огня (сек) = 1.5\n[11. Large Scene Optimizations]\nBase Renderer Batching = false\n");
            File.Copy(typeof(Plugin).Assembly.Location, Path.Combine(plugins, "ValheimEngineOptimizer.dll"));
            EngineLoop.GameRoot = Root;
            Chainloader.Initialize(Root);
            Chainloader.Start();
            Thread.CurrentThread.Priority = ThreadPriority.Normal;
            StartScreenFrames = StandInGame.StartScreen();
            StartThreadPriority = Thread.CurrentThread.Priority;
        }

        public void EnterWorld()
        {
            if (s_inWorld) return;
            StandInGame.EnterWorld();
            StandInGame.RunFrames(30);
            s_inWorld = true;
        }

        public static void Frames(int n) => StandInGame.RunFrames(n);

        public static string Log() => File.ReadAllText(LogPath);

        // Runs a test body that changes settings, then puts every setting back (the preset
        // choice first, since choosing a preset rewrites the others).
        public static void WithSettingsRestored(Action body)
        {
            var saved = Plugin.Instance.Config.Select(kv => kv.Value).ToList();
            var values = saved.Select(e => e.BoxedValue).ToList();
            try { body(); }
            finally
            {
                int preset = saved.IndexOf(ValheimEngineOptimizer.Modules.AutoProfile.AutoOptimizationManager.SelectedPreset);
                saved[preset].BoxedValue = values[preset];
                for (int i = 0; i < saved.Count; i++) saved[i].BoxedValue = values[i];
            }
        }

        public static void LeaveWorld()
        {
            if (!s_inWorld) return;
            StandInGame.Shutdown();
            s_inWorld = false;
        }
    }

    [CollectionDefinition("Game")]
    public class GameCollection : ICollectionFixture<GameFixture> { }

    [CollectionDefinition("Late")]
    public class LateCollection : ICollectionFixture<GameFixture> { }

    public class CollectionsByName : ITestCollectionOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> collections) =>
            collections.OrderBy(c => c.DisplayName, StringComparer.Ordinal);
    }
}
