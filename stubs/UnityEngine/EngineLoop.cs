// Stand-in for the Unity engine (no rendering): the player loop, driven by the start program (stand-in only API).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class EngineLoop
    {
        // Builders run by LoadScene after the old scene's objects are gone, before sceneLoaded fires.
        public static readonly Dictionary<string, Action> SceneBuilders = new Dictionary<string, Action>();
        // Layer names for LayerMask.NameToLayer/GetMask; the game fills its own.
        public static readonly string[] LayerNames = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null };
        public static GraphicsDeviceType GraphicsDevice = GraphicsDeviceType.Direct3D11;
        public static int GraphicsMemoryMB = 4096;
        public static bool BatchMode;
        public static string GameVersion = "1.0.0", GameRoot = Environment.CurrentDirectory;
        public static Vector3 MousePosition { get { return Input.s_mouse; } set { Input.s_mouse = value; } }

        public static void RunFrame(float deltaTime = 1f / 60f)
        {
            var sw = Stopwatch.StartNew();
            Scenes.RunPendingLoad();
            Time.BeginFrame(deltaTime);
            Input.BeginFrame();
            AsyncOperation.CompletePending();
            Life.RunStarts();
            while (Time.s_fixedTime + Time.fixedDeltaTime <= Time.s_time + 1e-7)
            {
                Time.BeginFixed();
                Life.RunPhase(LifeEvent.FixedUpdate);
                Physics.Step();
                Life.RunCoroutines(1);
                Time.s_inFixed = false;
            }
            Life.RunStarts();
            Life.RunPhase(LifeEvent.Update);
            Life.RunInvokes();
            Life.RunCoroutines(0);
            Life.RunPhase(LifeEvent.LateUpdate);
            ParticleSystem.AdvanceAll(Time.deltaTime);
            Life.RunGUI();
            CullingGroup.EvaluateAll();
            Life.RunCoroutines(2);
            Life.RunDestroys();
            Life.Compact();
            FrameTimingManager.Record(sw.Elapsed.TotalMilliseconds);
        }

        // Loads at once (SceneManager.LoadScene waits for the next frame): non-DontDestroyOnLoad roots are destroyed.
        public static void LoadScene(string name) { Scenes.Load(name); }

        // Down and held this frame, up the next.
        public static void PressKey(KeyCode key) { Input.s_pending.Add(key); }

        // A GameObject outside every scene, like a prefab asset: no lifecycle, not found by Find*, cloned by Instantiate.
        public static GameObject NewPrefab(string name) { return new GameObject(name, typeof(Transform), false); }

        public static void Reset()
        {
            foreach (Object o in new List<Object>(Object.Live))
                if (o is GameObject g && g.m_transform.m_parent == null) g.DestroyNow();
            foreach (Object o in new List<Object>(Object.Live)) o.DestroyNow();
            Life.Clear();
            Life.Compact();
            Time.ResetClock();
            Input.ResetState();
            Scenes.ResetScenes();
            CullingGroup.s_all.Clear();
            AsyncOperation.s_pending.Clear();
            FrameTimingManager.s_frames.Clear();
            Application.ResetQuit();
        }
    }
}
