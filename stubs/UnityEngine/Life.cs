// Stand-in for the Unity engine (no rendering): script lifecycle, coroutines, Invoke and deferred destruction.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    enum LifeEvent { Awake, OnEnable, OnDisable, Start, OnDestroy, Update, LateUpdate, FixedUpdate, OnGUI }

    sealed class LifeMethods
    {
        internal readonly MethodInfo[] m = new MethodInfo[9];
        internal int order;
        static readonly Dictionary<Type, LifeMethods> s_cache = new Dictionary<Type, LifeMethods>();
        internal static LifeMethods Of(Type t)
        {
            if (s_cache.TryGetValue(t, out var lm)) return lm;
            lm = new LifeMethods();
            for (int i = 0; i < 9; i++) lm.m[i] = FindMethod(t, ((LifeEvent)i).ToString());
            var o = (DefaultExecutionOrder)Attribute.GetCustomAttribute(t, typeof(DefaultExecutionOrder), true);
            if (o != null) lm.order = o.order;
            return s_cache[t] = lm;
        }
        internal static MethodInfo FindMethod(Type t, string name)
        {
            for (Type x = t; x != null && x != typeof(MonoBehaviour); x = x.BaseType)
            {
                var mi = x.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (mi != null) return mi;
            }
            return null;
        }
    }

    static class Life
    {
        static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        static readonly List<MonoBehaviour> s_pendingStart = new List<MonoBehaviour>();
        static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        static readonly List<InvokeEntry> s_invokes = new List<InvokeEntry>();
        static readonly List<KeyValuePair<Object, double>> s_destroy = new List<KeyValuePair<Object, double>>();
        sealed class InvokeEntry { public MonoBehaviour mb; public string name; public MethodInfo m; public double due; public float rate; }

        internal static object Create(Type t) { return Activator.CreateInstance(t, true); }

        internal static void Call(MonoBehaviour mb, LifeEvent e)
        {
            var m = mb.m_life.m[(int)e];
            if (m == null) return;
            try
            {
                object r = m.Invoke(mb, null);
                if (e == LifeEvent.Start && r is IEnumerator it) StartCoroutine(mb, it);
            }
            catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); }
        }
        static void Run(Action a) { try { a(); } catch (Exception ex) { Debug.LogException(ex); } }

        internal static void Added(MonoBehaviour mb)
        {
            mb.m_life = LifeMethods.Of(mb.GetType());
            if (mb.m_gameObject.activeInHierarchy) Wake(mb);
        }
        static void Wake(MonoBehaviour mb)
        {
            if (mb.m_life == null) mb.m_life = LifeMethods.Of(mb.GetType());
            if (!mb.m_awoken)
            {
                mb.m_awoken = true;
                List(mb);
                Call(mb, LifeEvent.Awake);
                if (mb.m_destroyed || !mb.m_gameObject.activeInHierarchy) return;
            }
            if (mb.enabled && !mb.m_enabledCalled) Enable(mb);
        }
        static void Enable(MonoBehaviour mb)
        {
            mb.m_enabledCalled = true;
            if (!mb.m_started && !mb.m_startQueued) { mb.m_startQueued = true; s_pendingStart.Add(mb); }
            Call(mb, LifeEvent.OnEnable);
        }
        static void List(MonoBehaviour mb)
        {
            var lm = mb.m_life;
            if (lm.m[5] != null) mb.m_update = (Action)Delegate.CreateDelegate(typeof(Action), mb, lm.m[5]);
            if (lm.m[6] != null) mb.m_lateUpdate = (Action)Delegate.CreateDelegate(typeof(Action), mb, lm.m[6]);
            if (lm.m[7] != null) mb.m_fixedUpdate = (Action)Delegate.CreateDelegate(typeof(Action), mb, lm.m[7]);
            if (mb.m_listed || mb.m_update == null && mb.m_lateUpdate == null && mb.m_fixedUpdate == null && lm.m[8] == null) return;
            mb.m_listed = true;
            int i = s_behaviours.Count;
            // Only a non-zero DefaultExecutionOrder moves the insertion point, so a behaviour with
            // order 0 is appended after any behaviour already listed with a positive order, such
            // as 100, and then updates after it; Unity sorts every script by execution order,
            // where the order 0 script would run first.
            if (lm.order != 0) while (i > 0 && s_behaviours[i - 1].m_life.order > lm.order) i--;
            s_behaviours.Insert(i, mb);
        }

        internal static void EnabledChanged(MonoBehaviour mb)
        {
            if (mb.m_destroyed || mb.m_gameObject == null || !mb.m_gameObject.activeInHierarchy) return;
            if (mb.enabled) { if (!mb.m_awoken) Wake(mb); else if (!mb.m_enabledCalled) Enable(mb); }
            else if (mb.m_enabledCalled) { mb.m_enabledCalled = false; Call(mb, LifeEvent.OnDisable); }
        }

        internal static void Activate(GameObject go)
        {
            foreach (var c in go.m_components.ToArray())
            {
                if (!go.activeInHierarchy) return;
                if (c is MonoBehaviour mb && !mb.m_destroyed) Wake(mb);
            }
            foreach (Transform ch in go.m_transform.m_children.ToArray())
                if (ch.m_gameObject.m_activeSelf && go.activeInHierarchy) Activate(ch.m_gameObject);
        }
        internal static void Deactivate(GameObject go)
        {
            foreach (var c in go.m_components.ToArray())
                if (c is MonoBehaviour mb && !mb.m_destroyed)
                {
                    StopAll(mb);
                    if (mb.m_enabledCalled) { mb.m_enabledCalled = false; Call(mb, LifeEvent.OnDisable); }
                }
            foreach (Transform ch in go.m_transform.m_children.ToArray()) if (ch.m_gameObject.m_activeSelf) Deactivate(ch.m_gameObject);
        }

        internal static void RunStarts()
        {
            if (s_pendingStart.Count == 0) return;
            var l = s_pendingStart.ToArray();
            s_pendingStart.Clear();
            foreach (var mb in l)
            {
                mb.m_startQueued = false;
                if (mb.m_destroyed || mb.m_started || !mb.m_enabledCalled) continue;
                mb.m_started = true;
                Call(mb, LifeEvent.Start);
            }
        }

        internal static void RunPhase(LifeEvent e)
        {
            int n = s_behaviours.Count;
            for (int i = 0; i < n && i < s_behaviours.Count; i++)
            {
                var mb = s_behaviours[i];
                if (mb.m_destroyed || !mb.m_started || !mb.m_enabledCalled) continue;
                Action a = e == LifeEvent.Update ? mb.m_update : e == LifeEvent.LateUpdate ? mb.m_lateUpdate : mb.m_fixedUpdate;
                if (a != null) Run(a);
            }
        }

        // OnGUI runs once per key event of the frame, then for a repaint.
        internal static void RunGUI()
        {
            var gui = s_behaviours.FindAll(mb => mb.m_life.m[8] != null);
            if (gui.Count == 0) return;
            // Unity also sends a Layout event before each event and passes mouse events to OnGUI;
            // this stub builds only key and repaint events from Input, so code that relies on
            // Layout or mouse events never sees them here.
            var events = new List<Event>();
            foreach (var k in Input.s_down) events.Add(new Event { type = EventType.KeyDown, keyCode = k });
            foreach (var k in Input.s_up) events.Add(new Event { type = EventType.KeyUp, keyCode = k });
            events.Add(new Event { type = EventType.Repaint });
            foreach (var e in events)
            {
                Event.current = e;
                foreach (var mb in gui) if (!mb.m_destroyed && mb.m_started && mb.m_enabledCalled) Call(mb, LifeEvent.OnGUI);
            }
            Event.current = null;
        }

        // Coroutines: kind of wait is decided when the routine yields.
        internal static Coroutine StartCoroutine(MonoBehaviour mb, IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            var c = new Coroutine { m_owner = mb };
            if (!mb.m_gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + mb.name + "' is inactive!");
                c.m_done = true;
                return c;
            }
            c.m_stack.Push(routine);
            Step(c);
            if (!c.m_done) s_coroutines.Add(c);
            return c;
        }
        static void Step(Coroutine c)
        {
            c.m_frame = Time.frameCount;
            while (c.m_stack.Count > 0)
            {
                IEnumerator top = c.m_stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception ex) { Debug.LogException(ex); c.m_done = true; return; }
                if (c.m_done) return;
                if (!moved) { c.m_stack.Pop(); continue; }
                object y = top.Current;
                if (y is IEnumerator ie && !(y is CustomYieldInstruction)) { c.m_stack.Push(ie); continue; }
                c.m_wait = y;
                if (y is WaitForSeconds ws) c.m_until = Time.timeAsDouble + ws.m_Seconds;
                return;
            }
            c.m_done = true;
        }
        static bool Ready(Coroutine c, int phase)
        {
            object w = c.m_wait;
            if (w is WaitForEndOfFrame) return phase == 2;
            if (w is WaitForFixedUpdate) return phase == 1;
            if (phase != 0) return false;
            if (w is WaitForSeconds) return Time.timeAsDouble >= c.m_until;
            if (w is CustomYieldInstruction cy) return !cy.keepWaiting;
            if (w is Coroutine other) return other.m_done;
            if (w is AsyncOperation op) return op.isDone;
            return c.m_frame != Time.frameCount;
        }
        // phase 0: after Update, 1: after FixedUpdate, 2: end of frame
        internal static void RunCoroutines(int phase)
        {
            if (s_coroutines.Count == 0) return;
            foreach (var c in s_coroutines.ToArray())
            {
                if (c.m_done || c.m_owner.m_destroyed) { c.m_done = true; continue; }
                if (Ready(c, phase)) Step(c);
            }
            s_coroutines.RemoveAll(c => c.m_done);
        }
        internal static void StopAll(MonoBehaviour mb) { foreach (var c in s_coroutines) if (c.m_owner == (object)mb) c.m_done = true; }
        internal static void StopCoroutine(MonoBehaviour mb, IEnumerator routine)
        {
            foreach (var c in s_coroutines) if (c.m_owner == (object)mb && c.m_stack.Contains(routine)) c.m_done = true;
        }

        internal static void AddInvoke(MonoBehaviour mb, string name, float time, float rate)
        {
            var m = LifeMethods.FindMethod(mb.GetType(), name);
            if (m == null) { Debug.LogError("Trying to Invoke method: " + mb.GetType().Name + "." + name + " couldn't be called."); return; }
            s_invokes.Add(new InvokeEntry { mb = mb, name = name, m = m, due = Time.timeAsDouble + time, rate = rate });
        }
        internal static void CancelInvoke(MonoBehaviour mb, string name) { s_invokes.RemoveAll(e => e.mb == (object)mb && (name == null || e.name == name)); }
        internal static bool IsInvoking(MonoBehaviour mb, string name) { return s_invokes.Exists(e => e.mb == (object)mb && (name == null || e.name == name)); }
        internal static void RunInvokes()
        {
            if (s_invokes.Count == 0) return;
            foreach (var e in s_invokes.ToArray())
            {
                if (e.mb.m_destroyed) { s_invokes.Remove(e); continue; }
                if (e.due > Time.timeAsDouble || !e.mb.m_gameObject.activeInHierarchy) continue;
                if (e.rate > 0f) e.due += e.rate; else s_invokes.Remove(e);
                try { e.m.Invoke(e.mb, null); }
                catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); }
            }
        }

        internal static void QueueDestroy(Object o, float t) { s_destroy.Add(new KeyValuePair<Object, double>(o, t > 0f ? Time.timeAsDouble + t : double.MinValue)); }
        internal static void RunDestroys()
        {
            if (s_destroy.Count == 0) return;
            var due = s_destroy.FindAll(kv => kv.Value <= Time.timeAsDouble);
            s_destroy.RemoveAll(kv => kv.Value <= Time.timeAsDouble);
            foreach (var kv in due) if (kv.Key) kv.Key.DestroyNow();
        }
        internal static void Compact() { s_behaviours.RemoveAll(mb => mb.m_destroyed); }

        internal static void Clear()
        {
            s_pendingStart.Clear(); s_coroutines.Clear(); s_invokes.Clear(); s_destroy.Clear();
        }
    }
}
