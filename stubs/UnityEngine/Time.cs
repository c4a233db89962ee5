// Stand-in for the Unity engine (no rendering): simulated clock, host-fed input, console logging.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Time
    {
        internal static double s_time, s_unscaled, s_fixedTime, s_realtime;
        internal static float s_dt, s_unscaledDt, s_smoothDt = 1f / 60f;
        internal static bool s_inFixed;
        internal static int s_frame;
        static float s_scale = 1f;

        internal static void BeginFrame(float dt)
        {
            s_frame++;
            s_unscaledDt = dt;
            s_dt = Math.Min(dt, maximumDeltaTime) * s_scale;
            s_time += s_dt;
            s_unscaled += dt;
            s_realtime += dt;
            s_smoothDt += (s_dt - s_smoothDt) * 0.2f;
        }
        internal static void BeginFixed() { s_inFixed = true; s_fixedTime += fixedDeltaTime; }
        internal static void ResetClock() { s_time = s_unscaled = s_fixedTime = s_realtime = 0; s_dt = s_unscaledDt = 0; s_smoothDt = 1f / 60f; s_frame = 0; s_scale = 1f; fixedDeltaTime = 0.02f; maximumDeltaTime = 1f / 3f; s_inFixed = false; }

        public static float time => (float)(s_inFixed ? s_fixedTime : s_time);
        public static double timeAsDouble => s_inFixed ? s_fixedTime : s_time;
        public static float deltaTime => s_inFixed ? fixedDeltaTime : s_dt;
        public static float unscaledTime => (float)s_unscaled;
        public static float unscaledDeltaTime => s_inFixed ? fixedUnscaledDeltaTime : s_unscaledDt;
        public static float realtimeSinceStartup => (float)s_realtime;
        public static int frameCount => s_frame;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedUnscaledDeltaTime => s_scale > 0f ? fixedDeltaTime / s_scale : fixedDeltaTime;
        public static float fixedTime => (float)s_fixedTime;
        public static float maximumDeltaTime { get; set; } = 1f / 3f;
        public static float smoothDeltaTime => s_smoothDt;
        public static float timeScale { get { return s_scale; } set { s_scale = Math.Max(0f, value); } }
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>(), s_down = new HashSet<KeyCode>(), s_up = new HashSet<KeyCode>();
        internal static readonly List<KeyCode> s_pending = new List<KeyCode>(), s_release = new List<KeyCode>();
        internal static Vector3 s_mouse;

        internal static void BeginFrame()
        {
            s_down.Clear(); s_up.Clear();
            foreach (var k in s_release) { s_held.Remove(k); s_up.Add(k); }
            s_release.Clear();
            // A queued key is down and held for one frame only: it is moved to s_release and let
            // go at the next BeginFrame, so GetKey is never true for more than one frame, unlike
            // Unity, where a key stays held until it is physically released.
            foreach (var k in s_pending) { s_down.Add(k); s_held.Add(k); s_release.Add(k); }
            s_pending.Clear();
        }
        internal static void ResetState() { s_held.Clear(); s_down.Clear(); s_up.Clear(); s_pending.Clear(); s_release.Clear(); s_mouse = Vector3.zero; }

        public static bool GetKey(KeyCode key) { return s_held.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { return s_down.Contains(key); }
        public static bool GetKeyUp(KeyCode key) { return s_up.Contains(key); }
        public static bool anyKeyDown => s_down.Count > 0;
        public static Vector3 mousePosition => s_mouse;
    }

    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8 }

    public sealed class Event
    {
        public static Event current { get; set; }
        public EventType type { get; set; }
        public KeyCode keyCode { get; set; }
        public bool isKey => type == EventType.KeyDown || type == EventType.KeyUp;
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        public static void Log(object message) { Write(LogType.Log, message); }
        /// <summary>
        /// The context object is dropped here and in the other overloads that take one, unlike
        /// Unity, which links the message to that object.
        /// </summary>
        public static void Log(object message, Object context) { Write(LogType.Log, message); }
        public static void LogWarning(object message) { Write(LogType.Warning, message); }
        public static void LogWarning(object message, Object context) { Write(LogType.Warning, message); }
        public static void LogError(object message) { Write(LogType.Error, message); }
        public static void LogError(object message, Object context) { Write(LogType.Error, message); }
        public static void LogException(Exception exception) { Write(LogType.Exception, exception); }
        public static void Assert(bool condition) { if (!condition) Write(LogType.Assert, "Assertion failed"); }

        static void Write(LogType type, object message)
        {
            string text = message?.ToString() ?? "Null";
            Console.WriteLine(type == LogType.Log ? text : type + ": " + text);
            Application.RaiseLog(text, type == LogType.Exception ? message.ToString() : "", type);
        }
    }
}
