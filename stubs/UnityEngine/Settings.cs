// Stand-in for the Unity engine (no rendering): application, quality and render settings, prefs, resources, frame timings.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum RuntimePlatform { OSXPlayer = 1, WindowsPlayer = 2, LinuxPlayer = 13 }
    public enum ShadowQuality { Disable, HardOnly, All }

    public static class Application
    {
        public static event Action quitting;
        public static event Application.LogCallback logMessageReceived;
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        internal static void RaiseLog(string c, string s, LogType t) { logMessageReceived?.Invoke(c, s, t); }

        public static int targetFrameRate { get; set; } = -1;
        public static bool isBatchMode => EngineLoop.BatchMode;
        public static bool isPlaying => true;
        public static bool runInBackground { get; set; }
        /// <summary>
        /// Any host that reports PlatformID.Unix, macOS included, gives LinuxPlayer here, and every
        /// other host gives WindowsPlayer; Unity reports OSXPlayer on macOS.
        /// </summary>
        public static RuntimePlatform platform => Environment.OSVersion.Platform == PlatformID.Unix ? RuntimePlatform.LinuxPlayer : RuntimePlatform.WindowsPlayer;
        public static string version => EngineLoop.GameVersion;
        public static string persistentDataPath => Path.Combine(EngineLoop.GameRoot, "PersistentData");
        public static bool isQuitting { get; private set; }
        public static void Quit() { Quit(0); }
        /// <summary>
        /// The exit code is ignored and nothing shuts down: the quitting event is raised once and
        /// the program keeps running, unlike Unity, which ends the player.
        /// </summary>
        public static void Quit(int exitCode)
        {
            if (isQuitting) return;
            isQuitting = true;
            quitting?.Invoke();
        }
        internal static void ResetQuit() { isQuitting = false; }
    }

    public static class SystemInfo
    {
        public static GraphicsDeviceType graphicsDeviceType => EngineLoop.GraphicsDevice;
        public static int graphicsMemorySize => EngineLoop.GraphicsDevice == GraphicsDeviceType.Null ? 0 : EngineLoop.GraphicsMemoryMB;
        public static int processorCount => Environment.ProcessorCount;
    }

    public static class Screen
    {
        /// <summary>
        /// Width and height keep these fixed defaults unless set internally, unlike Unity, which
        /// reports the actual window or display size.
        /// </summary>
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
    }

    public static class QualitySettings
    {
        public static float lodBias { get; set; } = 1f;
        public static int maximumLODLevel { get; set; }
        public static float shadowDistance { get; set; } = 150f;
        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
        public static int globalTextureMipmapLimit { get; set; }
        public static bool streamingMipmapsActive { get; set; }
        public static bool streamingMipmapsAddAllCameras { get; set; } = true;
        public static float streamingMipmapsMemoryBudget { get; set; } = 512f;
        public static int streamingMipmapsMaxLevelReduction { get; set; } = 2;
        public static int streamingMipmapsRenderersPerFrame { get; set; } = 512;
        public static int asyncUploadBufferSize { get; set; } = 4;
        public static int asyncUploadTimeSlice { get; set; } = 2;
        public static bool asyncUploadPersistentBuffer { get; set; } = true;
    }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static float fogDensity { get; set; } = 0.01f;
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300f;
        public static Color fogColor { get; set; } = Color.gray;
    }

    // Kept in memory; the start program seeds values through SetString/SetInt.
    public static class PlayerPrefs
    {
        static readonly Dictionary<string, object> s_values = new Dictionary<string, object>();
        public static void SetInt(string key, int value) { s_values[key] = value; }
        public static void SetFloat(string key, float value) { s_values[key] = value; }
        public static void SetString(string key, string value) { s_values[key] = value; }
        public static int GetInt(string key, int defaultValue = 0) { return s_values.TryGetValue(key, out object v) && v is int i ? i : defaultValue; }
        public static float GetFloat(string key, float defaultValue = 0f) { return s_values.TryGetValue(key, out object v) && v is float f ? f : defaultValue; }
        public static string GetString(string key, string defaultValue = "") { return s_values.TryGetValue(key, out object v) && v is string s ? s : defaultValue; }
        /// <summary>
        /// Save does nothing, so values are never written to disk and are gone when the process
        /// ends, unlike Unity, which stores prefs persistently.
        /// </summary>
        public static void Save() { }
    }

    public class AsyncOperation : YieldInstruction
    {
        internal static readonly List<AsyncOperation> s_pending = new List<AsyncOperation>();
        Action<AsyncOperation> m_completed;
        public bool isDone { get; private set; }
        public float progress => isDone ? 1f : 0f;
        public event Action<AsyncOperation> completed
        {
            add { if (isDone) value(this); else m_completed += value; }
            remove { m_completed -= value; }
        }
        // Operations complete at the start of the frame after they were issued.
        internal static AsyncOperation Issue() { var op = new AsyncOperation(); s_pending.Add(op); return op; }
        internal static void CompletePending()
        {
            if (s_pending.Count == 0) return;
            var l = s_pending.ToArray();
            s_pending.Clear();
            foreach (var op in l) { op.isDone = true; var c = op.m_completed; op.m_completed = null; c?.Invoke(op); }
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object { var l = Object.Find(typeof(T), true, true); return l.ConvertAll(o => (T)o).ToArray(); }
        public static Object[] FindObjectsOfTypeAll(Type type) { var l = Object.Find(type, true, true); return l.ToArray(); }
        /// <summary>
        /// Nothing is unloaded here; the call only returns an operation that completes at the start
        /// of the next frame, unlike Unity, which frees unreferenced assets.
        /// </summary>
        public static AsyncOperation UnloadUnusedAssets() { return AsyncOperation.Issue(); }
        /// <summary>
        /// Always returns null, whatever the path, unlike Unity, which loads the asset from a
        /// Resources folder.
        /// </summary>
        public static T Load<T>(string path) where T : Object { return null; }
        // Built-in resources are engine assets created on first request, one per path.
        static readonly Dictionary<string, Object> s_builtin = new Dictionary<string, Object>();
        public static T GetBuiltinResource<T>(string path) where T : Object { return (T)GetBuiltinResource(typeof(T), path); }
        public static Object GetBuiltinResource(Type type, string path)
        {
            string key = type.FullName + ":" + path;
            if (!s_builtin.TryGetValue(key, out Object o) || o == null)
            {
                o = (Object)Activator.CreateInstance(type, true);
                o.name = Path.GetFileNameWithoutExtension(path);
                s_builtin[key] = o;
            }
            return o;
        }
    }

    public struct FrameTiming
    {
        public double cpuFrameTime, cpuMainThreadFrameTime, cpuMainThreadPresentWaitTime, gpuFrameTime;
    }

    // Without a graphics device there are no frame timings; with one, CPU times are measured and the GPU time is 0 (nothing is drawn).
    public static class FrameTimingManager
    {
        internal static readonly List<FrameTiming> s_frames = new List<FrameTiming>();
        static readonly List<FrameTiming> s_captured = new List<FrameTiming>();
        internal static void Record(double cpuMs)
        {
            if (EngineLoop.GraphicsDevice == GraphicsDeviceType.Null) return;
            s_frames.Add(new FrameTiming { cpuFrameTime = cpuMs, cpuMainThreadFrameTime = cpuMs });
            if (s_frames.Count > 8) s_frames.RemoveAt(0);
        }
        public static void CaptureFrameTimings() { s_captured.Clear(); s_captured.AddRange(s_frames); s_frames.Clear(); }
        public static uint GetLatestTimings(uint numFrames, FrameTiming[] timings)
        {
            int n = (int)Math.Min(numFrames, Math.Min((uint)timings.Length, (uint)s_captured.Count));
            for (int i = 0; i < n; i++) timings[i] = s_captured[s_captured.Count - 1 - i];
            return (uint)n;
        }
    }
}
