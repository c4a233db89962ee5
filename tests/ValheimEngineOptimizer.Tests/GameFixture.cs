using System;
using System.IO;
using BepInEx.Bootstrap;
using UnityEngine;
using ValheimEngineOptimizer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValheimEngineOptimizer.Tests
{
    // Starts the game once for the whole run the way the start program does: a game folder, the
    // loader loading the built plug-in from BepInEx/plugins, the start screen. Harmony patches and
    // the plug-in's statics are process-wide, so every test shares this one game.
    public sealed class GameFixture : IDisposable
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "vpo-tests-" + Guid.NewGuid().ToString("N"));
        public static string ConfigPath => Path.Combine(Root, "BepInEx", "config", Plugin.ModGUID + ".cfg");
        public static string LogPath => Path.Combine(Root, "BepInEx", "LogOutput.log");
        public bool InWorld { get; private set; }

        public GameFixture()
        {
            string plugins = Path.Combine(Root, "BepInEx", "plugins");
            Directory.CreateDirectory(plugins);
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            // A value saved under the Russian names of an earlier version (J2 reads it back).
            File.WriteAllText(ConfigPath, "[7. Текстуры и Частицы]\nВремя жизни частиц огня (сек) = 1.5\n");
            File.Copy(typeof(Plugin).Assembly.Location, Path.Combine(plugins, "ValheimEngineOptimizer.dll"));
            EngineLoop.GameRoot = Root;
            Chainloader.Initialize(Root);
            Chainloader.Start();
            StandInGame.StartScreen();
        }

        public void EnterWorld()
        {
            if (InWorld) return;
            StandInGame.EnterWorld();
            StandInGame.RunFrames(30);
            InWorld = true;
        }

        public static void Frames(int n) => StandInGame.RunFrames(n);

        public static string Log() => File.ReadAllText(LogPath);

        public void Dispose()
        {
            if (InWorld) StandInGame.Shutdown();
            EngineLoop.Reset();
        }
    }

    [CollectionDefinition("Game")]
    public class GameCollection : ICollectionFixture<GameFixture> { }
}
