// Stand-in for the BepInEx loader: the folders of the game and the loader, set by Chainloader.Initialize.
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        public static string GameRootPath { get; private set; }
        public static string BepInExRootPath { get; private set; }
        public static string ConfigPath { get; private set; }
        public static string PluginPath { get; private set; }
        public static string CachePath { get; private set; }

        /// <summary>
        /// BepInEx derives these folders from the game executable's path, while this stub takes the
        /// game folder itself.
        /// </summary>
        internal static void SetRoot(string gameRoot)
        {
            GameRootPath = Path.GetFullPath(gameRoot);
            BepInExRootPath = Path.Combine(GameRootPath, "BepInEx");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
            CachePath = Path.Combine(BepInExRootPath, "cache");
        }
    }
}
