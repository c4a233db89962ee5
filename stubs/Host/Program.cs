// Stand-in for the game's executable: lays out a game folder, lets the BepInEx stand-in load the
// built plug-in from BepInEx/plugins, runs the start screen and then a world, presses the keys it
// is told to, shuts the world down and exits.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Bootstrap;
using UnityEngine;

public static class Program
{
    public static int Main(string[] args)
    {
        int frames = 600, startScreenFrames = 60;
        string root = AppDomain.CurrentDomain.BaseDirectory;
        var presses = new Dictionary<int, List<KeyCode>>();
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--frames": frames = int.Parse(args[++i]); break;
                case "--start-screen-frames": startScreenFrames = int.Parse(args[++i]); break;
                case "--game": root = Path.GetFullPath(args[++i]); break;
                case "--press":
                    string[] p = args[++i].Split('@');
                    int at = int.Parse(p[1]);
                    if (!presses.TryGetValue(at, out var keys)) presses[at] = keys = new List<KeyCode>();
                    keys.Add((KeyCode)Enum.Parse(typeof(KeyCode), p[0], true));
                    break;
                default:
                    Console.Error.WriteLine("usage: Host.exe [--frames N] [--start-screen-frames N] [--press KEY@FRAME]... [--game DIR]");
                    return 2;
            }
        }
        LayOut(root);
        EngineLoop.GameRoot = root;
        Chainloader.Initialize(root);
        Chainloader.Start();
        int frame = 0;
        Action<int> press = _ =>
        {
            if (presses.TryGetValue(frame, out var keys)) foreach (var k in keys) EngineLoop.PressKey(k);
            frame++;
        };
        frame += StandInGame.StartScreen();
        StandInGame.RunFrames(Math.Min(startScreenFrames, frames), press);
        StandInGame.EnterWorld();
        StandInGame.RunFrames(frames - frame, press);
        StandInGame.Shutdown();
        EngineLoop.Reset();
        Console.WriteLine($"Host: ran {frame} frames, exiting");
        return 0;
    }

    // The game folder as the loader expects it; the plug-in comes from the build's own BepInEx/plugins.
    private static void LayOut(string root)
    {
        string plugins = Path.Combine(root, "BepInEx", "plugins");
        Directory.CreateDirectory(Path.Combine(root, "BepInEx", "config"));
        Directory.CreateDirectory(plugins);
        string built = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BepInEx", "plugins");
        if (Path.GetFullPath(built) != Path.GetFullPath(plugins) && Directory.Exists(built))
            foreach (string dll in Directory.GetFiles(built, "*.dll"))
                File.Copy(dll, Path.Combine(plugins, Path.GetFileName(dll)), true);
    }
}
