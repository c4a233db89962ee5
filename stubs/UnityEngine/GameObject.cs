// Stand-in for the Unity engine (no rendering): GameObject, Component, Behaviour and MonoBehaviour.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Each GameObject keeps its components in a list that starts with its Transform, and every
    /// lookup walks that list in order, skipping components marked destroyed. Child and parent
    /// searches recurse along the Transform's child and parent links. Lifecycle calls, coroutines
    /// and invokes are passed on to Life. Each object carries a scene handle: the active scene, or
    /// an asset handle for prefab-like objects. DestroyNow takes down a whole subtree at once, with
    /// no frame delay.
    /// </summary>
    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>(4);
        internal Transform m_transform;
        internal bool m_activeSelf = true;
        internal int m_scene;
        string m_tag = "Untagged";
        public int layer;
        public bool isStatic;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, typeof(Transform), true) { }
        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (Type t in components) if (GetComponent(t) == null || typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }
        internal GameObject(string name, Type transformType, bool inScene)
        {
            this.name = name;
            m_scene = inScene ? Scenes.ActiveHandle : Scenes.AssetHandle;
            m_transform = (Transform)Life.Create(transformType);
            m_transform.m_gameObject = this;
            m_components.Add(m_transform);
        }

        public GameObject gameObject => this;
        public Transform transform => m_transform;
        /// <summary>
        /// Any string is stored here, and null becomes Untagged, whereas Unity rejects a tag that
        /// is not defined in the project's tag list.
        /// </summary>
        public string tag { get { return m_tag; } set { m_tag = value ?? "Untagged"; } }
        /// <summary>
        /// This is a plain string comparison, so an undefined tag just gives false here, where
        /// Unity also logs that the tag is not defined.
        /// </summary>
        public bool CompareTag(string tag) { return m_tag == tag; }
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy
        {
            get
            {
                if (m_scene == Scenes.AssetHandle) return false;
                for (Transform t = m_transform; t != null; t = t.m_parent) if (!t.m_gameObject.m_activeSelf) return false;
                return true;
            }
        }
        public Scene scene => new Scene(m_scene);
        internal void SetScene(int handle) { m_scene = handle; foreach (Transform c in m_transform.m_children) c.m_gameObject.SetScene(handle); }

        public void SetActive(bool value)
        {
            if (m_activeSelf == value || m_destroyed) return;
            bool was = activeInHierarchy;
            m_activeSelf = value;
            bool now = activeInHierarchy;
            if (was == now) return;
            if (now) Life.Activate(this); else Life.Deactivate(this);
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type componentType)
        {
            if (m_destroyed || componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
            {
                Debug.LogError("AddComponent failed: " + componentType);
                return null;
            }
            if (typeof(Transform).IsAssignableFrom(componentType)) return m_transform.GetType() == componentType ? m_transform : Transform.Replace(this, componentType);
            if (componentType.IsDefined(typeof(DisallowMultipleComponent), true) && GetComponent(componentType) != null) return null;
            foreach (RequireComponent rc in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (Type r in new[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 })
                    if (r != null && GetComponent(r) == null) AddComponent(r);
            var c = (Component)Life.Create(componentType);
            c.m_gameObject = this;
            m_components.Add(c);
            if (c is MonoBehaviour mb) Life.Added(mb);
            return c;
        }

        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }
        public Component GetComponent(Type type)
        {
            for (int i = 0; i < m_components.Count; i++) { var c = m_components[i]; if (!c.m_destroyed && type.IsInstanceOfType(c)) return c; }
            return null;
        }
        public Component GetComponent(string type)
        {
            foreach (var c in m_components) if (!c.m_destroyed && (c.GetType().Name == type || c.GetType().FullName == type)) return c;
            return null;
        }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public bool TryGetComponent(Type type, out Component component) { component = GetComponent(type); return component != null; }
        public T[] GetComponents<T>() { var l = new List<T>(); GetComponents(l); return l.ToArray(); }
        public void GetComponents<T>(List<T> results) { results.Clear(); Collect(typeof(T), results, 0, true); }
        public Component[] GetComponents(Type type) { var l = new List<Component>(); Collect(type, l, 0, true); return l.ToArray(); }

        internal void Collect<T>(Type type, List<T> results, int dir, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy && dir > 0) return;
            foreach (var c in m_components) if (!c.m_destroyed && type.IsInstanceOfType(c)) results.Add((T)(object)c);
            if (dir > 0) foreach (Transform ch in m_transform.m_children.ToArray()) ch.m_gameObject.Collect(type, results, dir, includeInactive);
            if (dir < 0 && m_transform.m_parent != null) m_transform.m_parent.m_gameObject.Collect(type, results, dir, includeInactive);
        }
        internal Component Search(Type type, int dir, bool includeInactive)
        {
            var l = new List<Component>();
            if (dir < 0)
            {
                for (Transform t = m_transform; t != null; t = t.m_parent)
                    if (includeInactive || t.m_gameObject.activeInHierarchy) { var c = t.m_gameObject.GetComponent(type); if (c != null) return c; }
                return null;
            }
            Collect(type, l, dir, includeInactive);
            return l.Count > 0 ? l[0] : null;
        }
        public T GetComponentInChildren<T>() { return (T)(object)Search(typeof(T), 1, false); }
        public T GetComponentInChildren<T>(bool includeInactive) { return (T)(object)Search(typeof(T), 1, includeInactive); }
        public Component GetComponentInChildren(Type type, bool includeInactive = false) { return Search(type, 1, includeInactive); }
        public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { var l = new List<T>(); Collect(typeof(T), l, 1, includeInactive); return l.ToArray(); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); Collect(typeof(T), results, 1, includeInactive); }
        public void GetComponentsInChildren<T>(List<T> results) { GetComponentsInChildren(false, results); }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) { var l = new List<Component>(); Collect(type, l, 1, includeInactive); return l.ToArray(); }
        public T GetComponentInParent<T>() { return (T)(object)Search(typeof(T), -1, false); }
        public T GetComponentInParent<T>(bool includeInactive) { return (T)(object)Search(typeof(T), -1, includeInactive); }
        public Component GetComponentInParent(Type type) { return Search(type, -1, false); }
        public T[] GetComponentsInParent<T>(bool includeInactive = false) { var l = new List<T>(); Collect(typeof(T), l, -1, true); if (!includeInactive) l.RemoveAll(c => !((Component)(object)c).gameObject.activeInHierarchy); return l.ToArray(); }

        /// <summary>
        /// Only whole names are matched, so a slash-separated path such as Parent/Child finds
        /// nothing here, unlike Unity, which follows such a path down the hierarchy.
        /// </summary>
        public static GameObject Find(string name)
        {
            foreach (GameObject g in Find(typeof(GameObject), false)) if (g.name == name) return g;
            return null;
        }

        internal override void DestroyNow()
        {
            if (m_destroyed) return;
            if (activeInHierarchy) Life.Deactivate(this);
            var all = new List<GameObject>();
            Tree(all);
            foreach (var g in all) foreach (var c in g.m_components.ToArray()) if (c is MonoBehaviour mb && mb.m_awoken && !mb.m_destroyed) Life.Call(mb, LifeEvent.OnDestroy);
            m_transform.m_parent?.m_children.Remove(m_transform);
            foreach (var g in all)
            {
                foreach (var c in g.m_components) c.Kill();
                g.m_destroyed = true;
                Live.Remove(g);
            }
        }
        internal void Tree(List<GameObject> all) { all.Add(this); foreach (Transform c in m_transform.m_children) c.m_gameObject.Tree(all); }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.m_transform;
        public string tag { get { return m_gameObject.tag; } set { m_gameObject.tag = value; } }
        public bool CompareTag(string tag) { return m_gameObject.CompareTag(tag); }
        internal override string GetName() { return m_gameObject != null ? m_gameObject.name : base.GetName(); }
        internal override void SetName(string v) { if (m_gameObject != null) m_gameObject.name = v; else base.SetName(v); }
        internal void Kill() { m_destroyed = true; Live.Remove(this); if (this is MonoBehaviour mb) { Life.StopAll(mb); mb.CancelInvoke(); } }

        public T GetComponent<T>() { return m_gameObject.GetComponent<T>(); }
        public Component GetComponent(Type type) { return m_gameObject.GetComponent(type); }
        public Component GetComponent(string type) { return m_gameObject.GetComponent(type); }
        public bool TryGetComponent<T>(out T component) { return m_gameObject.TryGetComponent(out component); }
        public bool TryGetComponent(Type type, out Component component) { return m_gameObject.TryGetComponent(type, out component); }
        public T[] GetComponents<T>() { return m_gameObject.GetComponents<T>(); }
        public void GetComponents<T>(List<T> results) { m_gameObject.GetComponents(results); }
        public Component[] GetComponents(Type type) { return m_gameObject.GetComponents(type); }
        public T GetComponentInChildren<T>() { return m_gameObject.GetComponentInChildren<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive) { return m_gameObject.GetComponentInChildren<T>(includeInactive); }
        public Component GetComponentInChildren(Type type, bool includeInactive = false) { return m_gameObject.GetComponentInChildren(type, includeInactive); }
        public T[] GetComponentsInChildren<T>() { return m_gameObject.GetComponentsInChildren<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return m_gameObject.GetComponentsInChildren<T>(includeInactive); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { m_gameObject.GetComponentsInChildren(includeInactive, results); }
        public void GetComponentsInChildren<T>(List<T> results) { m_gameObject.GetComponentsInChildren(results); }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) { return m_gameObject.GetComponentsInChildren(type, includeInactive); }
        public T GetComponentInParent<T>() { return m_gameObject.GetComponentInParent<T>(); }
        public T GetComponentInParent<T>(bool includeInactive) { return m_gameObject.GetComponentInParent<T>(includeInactive); }
        public Component GetComponentInParent(Type type) { return m_gameObject.GetComponentInParent(type); }
        public T[] GetComponentsInParent<T>(bool includeInactive = false) { return m_gameObject.GetComponentsInParent<T>(includeInactive); }

        internal override void DestroyNow()
        {
            if (m_destroyed) return;
            if (this is Transform) { Debug.LogError("Can't destroy Transform component of '" + name + "'."); return; }
            if (this is MonoBehaviour mb)
            {
                if (mb.m_enabledCalled) { mb.m_enabledCalled = false; Life.Call(mb, LifeEvent.OnDisable); }
                if (mb.m_awoken) Life.Call(mb, LifeEvent.OnDestroy);
            }
            m_gameObject?.m_components.Remove(this);
            Kill();
        }
    }

    public class Behaviour : Component
    {
        bool m_enabled = true;
        public bool enabled
        {
            get { return m_enabled; }
            set { if (m_enabled == value) return; m_enabled = value; if (this is MonoBehaviour mb) Life.EnabledChanged(mb); }
        }
        public bool isActiveAndEnabled => m_enabled && m_gameObject != null && m_gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_awoken, m_enabledCalled, m_started, m_startQueued, m_listed;
        internal LifeMethods m_life;
        internal Action m_update, m_lateUpdate, m_fixedUpdate;
        internal override void Rebirth()
        {
            base.Rebirth();
            m_awoken = m_enabledCalled = m_started = m_startQueued = m_listed = false;
            m_update = m_lateUpdate = m_fixedUpdate = null;
        }


        public Coroutine StartCoroutine(IEnumerator routine) { return Life.StartCoroutine(this, routine); }
        /// <summary>
        /// An unknown method name returns null silently here, while Unity logs that the coroutine
        /// couldn't be started.
        /// </summary>
        public Coroutine StartCoroutine(string methodName)
        {
            var m = LifeMethods.FindMethod(GetType(), methodName);
            return m == null ? null : StartCoroutine((IEnumerator)m.Invoke(this, null));
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.m_done = true; }
        public void StopCoroutine(IEnumerator routine) { Life.StopCoroutine(this, routine); }
        public void StopAllCoroutines() { Life.StopAll(this); }

        public void Invoke(string methodName, float time) { Life.AddInvoke(this, methodName, time, -1f); }
        public void InvokeRepeating(string methodName, float time, float repeatRate) { Life.AddInvoke(this, methodName, time, repeatRate); }
        public void CancelInvoke() { Life.CancelInvoke(this, null); }
        public void CancelInvoke(string methodName) { Life.CancelInvoke(this, methodName); }
        public bool IsInvoking() { return Life.IsInvoking(this, null); }
        public bool IsInvoking(string methodName) { return Life.IsInvoking(this, methodName); }
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal float m_Seconds; public WaitForSeconds(float seconds) { m_Seconds = seconds; } }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() { return keepWaiting; }
        public virtual void Reset() { }
    }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        double m_until = -1;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (m_until < 0) m_until = Time.s_realtime + waitTime;
                if (Time.s_realtime < m_until) return true;
                m_until = -1;
                return false;
            }
        }
    }
    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_owner;
        internal readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal object m_wait;
        internal double m_until;
        internal int m_frame;
        internal bool m_done;
    }
}
