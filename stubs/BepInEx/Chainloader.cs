// Stand-in for the BepInEx loader: finds the [BepInPlugin] classes in BepInEx/plugins and puts each on its own GameObject.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        private static readonly ManualLogSource Log = Logging.Logger.CreateLogSource("BepInEx");

        public static void Initialize(string gameRoot)
        {
            Paths.SetRoot(gameRoot);
            Directory.CreateDirectory(Paths.ConfigPath);
            Directory.CreateDirectory(Paths.PluginPath);
            Logging.Logger.OpenLogFile(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"));
            PluginInfos.Clear();
            Application.logMessageReceived -= OnUnityLog;
            Application.logMessageReceived += OnUnityLog;
            Log.LogMessage("Chainloader ready, game root " + Paths.GameRootPath);
        }

        // Unity already prints its own log to the console, so it only goes to LogOutput.log.
        private static void OnUnityLog(string condition, string stackTrace, LogType type)
        {
            LogLevel level = type == LogType.Log ? LogLevel.Info : type == LogType.Warning ? LogLevel.Warning : LogLevel.Error;
            Logging.Logger.Write(level, "Unity Log", condition, false);
        }

        public static void Start()
        {
            var found = new List<KeyValuePair<PluginInfo, Type>>();
            foreach (string path in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories))
            {
                Type[] types;
                try
                {
                    string name = AssemblyName.GetAssemblyName(path).Name;
                    Assembly assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name) ?? Assembly.LoadFrom(path);
                    if (assembly.GetReferencedAssemblies().All(r => r.Name != "BepInEx")) continue;
                    try { types = assembly.GetTypes(); }
                    catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                }
                catch (Exception e)
                {
                    Log.LogWarning($"Skipping {Path.GetFileName(path)}: {e.Message}");
                    continue;
                }
                foreach (Type type in types)
                {
                    if (type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                    if (!(Attribute.GetCustomAttribute(type, typeof(BepInPlugin)) is BepInPlugin metadata)) continue;
                    // Here the first plugin found with a GUID wins. BepInEx instead keeps the
                    // highest version among duplicates.
                    if (PluginInfos.ContainsKey(metadata.GUID))
                    {
                        Log.LogWarning($"Skipping {type.FullName}: GUID {metadata.GUID} is already loaded");
                        continue;
                    }
                    var info = new PluginInfo { Metadata = metadata, Location = path };
                    PluginInfos[metadata.GUID] = info;
                    found.Add(new KeyValuePair<PluginInfo, Type>(info, type));
                }
            }
            Log.LogInfo($"{found.Count} plugins to load");
            // Plugins are loaded in the order their files and types were found. Unlike BepInEx,
            // this stub reads no BepInDependency or BepInProcess attributes and does no dependency
            // sort.
            foreach (var plugin in found)
            {
                Log.LogInfo($"Loading [{plugin.Key}]");
                try
                {
                    // Each plugin gets its own persistent GameObject here, whereas BepInEx adds
                    // every plugin component to one shared manager object.
                    var host = new GameObject(plugin.Key.Metadata.Name);
                    UnityEngine.Object.DontDestroyOnLoad(host);
                    plugin.Key.Instance = (BaseUnityPlugin)host.AddComponent(plugin.Value);
                }
                catch (Exception e)
                {
                    Log.LogError($"Error loading [{plugin.Key}]: {e}");
                }
            }
            Log.LogMessage("Chainloader startup complete");
        }
    }
}
