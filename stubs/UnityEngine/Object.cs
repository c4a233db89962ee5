// Stand-in for the Unity engine (no rendering): Object base, destruction, instantiation, lookup.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    [Flags] public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }

    public class Object
    {
        internal static readonly HashSet<Object> Live = new HashSet<Object>();
        static int s_nextId;
        internal int m_id;
        internal bool m_destroyed;
        string m_name = "";

        public Object() { m_id = ++s_nextId; Live.Add(this); }

        public string name { get { return GetName(); } set { SetName(value); } }
        internal virtual string GetName() { return m_name; }
        internal virtual void SetName(string v) { m_name = v ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() { return m_id; }

        static bool IsNull(Object o) { return ReferenceEquals(o, null) || o.m_destroyed; }
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return !IsNull(o); }
        public override bool Equals(object other) { return other is Object o ? this == o : other == null && IsNull(this); }
        public override int GetHashCode() { return m_id; }
        public override string ToString() { return name + " (" + GetType().FullName + ")"; }

        public static void Destroy(Object obj) { Destroy(obj, 0f); }
        public static void Destroy(Object obj, float t) { if (!IsNull(obj)) Life.QueueDestroy(obj, t); }
        public static void DestroyImmediate(Object obj) { DestroyImmediate(obj, false); }
        /// <summary>
        /// allowDestroyingAssets is ignored in this stub, so assets are destroyed like scene
        /// objects. Unity refuses to destroy an asset unless that flag is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) { if (!IsNull(obj)) obj.DestroyNow(); }
        internal virtual void DestroyNow() { m_destroyed = true; Live.Remove(this); }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.SetScene(Scenes.DontDestroyHandle);
        }

        public static T Instantiate<T>(T original) where T : Object { return (T)Instantiate((Object)original); }
        public static T Instantiate<T>(T original, Transform parent) where T : Object { return (T)Instantiate((Object)original, parent, false); }
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object { return (T)Instantiate((Object)original, parent, worldPositionStays); }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object { return (T)Instantiate((Object)original, position, rotation); }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object { return (T)Instantiate((Object)original, position, rotation, parent); }
        public static Object Instantiate(Object original) { return Cloner.Clone(original, null, false, null, null); }
        public static Object Instantiate(Object original, Transform parent) { return Cloner.Clone(original, parent, false, null, null); }
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) { return Cloner.Clone(original, parent, instantiateInWorldSpace, null, null); }
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) { return Cloner.Clone(original, null, true, position, rotation); }
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) { return Cloner.Clone(original, parent, true, position, rotation); }

        internal object ShallowCopy() { return MemberwiseClone(); }
        internal virtual void Rebirth() { m_id = ++s_nextId; m_destroyed = false; Live.Add(this); }

        internal static List<Object> Find(Type type, bool includeInactive, bool includeAssets = false)
        {
            var res = new List<Object>();
            foreach (Object o in Live)
            {
                if (o.m_destroyed || !type.IsInstanceOfType(o)) continue;
                GameObject go = o as GameObject ?? (o as Component)?.gameObject;
                if (go != null && (go.m_scene == Scenes.AssetHandle ? !includeAssets : !includeInactive && !go.activeInHierarchy)) continue;
                res.Add(o);
            }
            // Every lookup sorts results by ascending creation id, whatever sort mode the caller
            // passes. In Unity, FindObjectsSortMode.None gives no guaranteed order.
            res.Sort((a, b) => a.m_id.CompareTo(b.m_id));
            return res;
        }
        static T[] Cast<T>(List<Object> l) { var a = new T[l.Count]; for (int i = 0; i < a.Length; i++) a[i] = (T)(object)l[i]; return a; }
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object { return Cast<T>(Find(typeof(T), false)); }
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object { return Cast<T>(Find(typeof(T), findObjectsInactive == FindObjectsInactive.Include)); }
        public static Object[] FindObjectsByType(Type type, FindObjectsSortMode sortMode) { return Find(type, false).ToArray(); }
        public static T[] FindObjectsOfType<T>() where T : Object { return Cast<T>(Find(typeof(T), false)); }
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object { return Cast<T>(Find(typeof(T), includeInactive)); }
        public static Object[] FindObjectsOfType(Type type) { return Find(type, false).ToArray(); }
        public static T FindObjectOfType<T>() where T : Object { var l = Find(typeof(T), false); return l.Count > 0 ? (T)l[0] : null; }
        public static Object FindObjectOfType(Type type) { var l = Find(type, false); return l.Count > 0 ? l[0] : null; }
        public static T FindFirstObjectByType<T>() where T : Object { return FindObjectOfType<T>(); }
        public static T FindAnyObjectByType<T>() where T : Object { return FindObjectOfType<T>(); }
    }

    // Instantiate: clones a GameObject hierarchy (or a single asset), remapping references into the copy.
    static class Cloner
    {
        internal static Object Clone(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                var copy = (Object)original.ShallowCopy();
                copy.Rebirth();
                copy.name = original.name + "(Clone)";
                var map0 = new Dictionary<object, object>(RefEq.Instance) { { original, copy } };
                CopyFields(copy, copy.GetType(), map0, null);
                return copy;
            }
            var map = new Dictionary<object, object>(RefEq.Instance);
            var gos = new List<GameObject>();
            GameObject root = CloneGo(srcGo, map, gos);
            root.name = srcGo.name + "(Clone)";
            foreach (var kv in new List<KeyValuePair<object, object>>(map))
                if (kv.Value is Component c) CopyFields(c, c.GetType(), map, typeof(Component));
            Transform rt = root.transform;
            Transform st = srcGo.transform;
            int scene = parent != null ? parent.gameObject.m_scene : Scenes.ActiveHandle;
            foreach (var g in gos) g.m_scene = scene;
            if (parent != null)
            {
                rt.m_parent = parent; parent.m_children.Add(rt);
                if (worldStays && pos == null) { rt.position = st.position; rt.rotation = st.rotation; }
            }
            if (pos != null) { rt.position = pos.Value; rt.rotation = rot.Value; }
            else if (parent == null) { rt.m_localPosition = st.position; rt.m_localRotation = st.rotation; rt.m_localScale = st.lossyScale; }
            if (root.activeInHierarchy) Life.Activate(root);
            return map[original] as Object;
        }

        static GameObject CloneGo(GameObject src, Dictionary<object, object> map, List<GameObject> gos)
        {
            var go = new GameObject(src.name, src.transform.GetType(), false);
            map[src] = go; gos.Add(go);
            go.m_activeSelf = src.m_activeSelf; go.layer = src.layer; go.tag = src.tag; go.hideFlags = src.hideFlags; go.isStatic = src.isStatic;
            Transform t = go.transform, s = src.transform;
            t.CopyFrom(s);
            map[s] = t;
            foreach (Component c in src.m_components)
            {
                if (c is Transform || c.m_destroyed) continue;
                var cc = (Component)c.ShallowCopy();
                cc.Rebirth();
                cc.m_gameObject = go;
                go.m_components.Add(cc);
                map[c] = cc;
            }
            foreach (Transform ch in s.m_children)
            {
                GameObject cg = CloneGo(ch.gameObject, map, gos);
                cg.transform.m_parent = t; t.m_children.Add(cg.transform);
            }
            return go;
        }

        static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();
        static readonly Dictionary<Type, bool> s_deep = new Dictionary<Type, bool>();
        static readonly HashSet<Type> s_core = new HashSet<Type> { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(Transform), typeof(GameObject) };
        static bool Deep(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t.IsPointer || typeof(Delegate).IsAssignableFrom(t)) return false;
            if (!t.IsValueType) return true;
            if (s_deep.TryGetValue(t, out bool d)) return d;
            s_deep[t] = false;
            return s_deep[t] = Fields(t).Length > 0;
        }
        static FieldInfo[] Fields(Type t)
        {
            if (s_fields.TryGetValue(t, out var f)) return f;
            s_fields[t] = new FieldInfo[0];
            var l = new List<FieldInfo>();
            for (Type x = t; x != null && x != typeof(object) && x != typeof(ValueType); x = x.BaseType)
                if (!s_core.Contains(x))
                    foreach (var fi in x.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (Deep(fi.FieldType)) l.Add(fi);
            return s_fields[t] = l.ToArray();
        }

        static void CopyFields(object target, Type t, Dictionary<object, object> map, Type stop)
        {
            foreach (var fi in Fields(t)) fi.SetValue(target, Copy(fi.GetValue(target), map));
        }

        static object Copy(object v, Dictionary<object, object> map)
        {
            if (v == null) return null;
            Type t = v.GetType();
            if (t.IsValueType)
            {
                if (!Deep(t)) return v;
                foreach (var fi in Fields(t)) fi.SetValue(v, Copy(fi.GetValue(v), map));
                return v;
            }
            if (map.TryGetValue(v, out var m)) return m;
            if (v is Object || v is string || v is Delegate || v is Type || v is MemberInfo) return v;
            if (v is Array a)
            {
                var na = (Array)a.Clone();
                map[v] = na;
                if (na.Rank == 1 && Deep(t.GetElementType())) for (int i = 0; i < na.Length; i++) na.SetValue(Copy(na.GetValue(i), map), i);
                return na;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var nl = (IList)Activator.CreateInstance(t, v);
                map[v] = nl;
                if (Deep(t.GetGenericArguments()[0])) for (int i = 0; i < nl.Count; i++) nl[i] = Copy(nl[i], map);
                return nl;
            }
            if (t.Namespace == "System.Collections.Generic" && t.GetConstructor(new[] { t }) != null)
            {
                object cmp = t.GetProperty("Comparer")?.GetValue(v, null);
                return map[v] = cmp != null ? Activator.CreateInstance(t, v, cmp) : Activator.CreateInstance(t, v);
            }
            if (t.IsSerializable && t.Namespace?.StartsWith("System") != true)
            {
                object c = CloneRaw(v);
                map[v] = c;
                foreach (var fi in Fields(t)) fi.SetValue(c, Copy(fi.GetValue(c), map));
                return c;
            }
            return v;
        }
        static readonly MethodInfo s_mwc = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        static object CloneRaw(object o) { return s_mwc.Invoke(o, null); }
    }

    sealed class RefEq : IEqualityComparer<object>
    {
        public static readonly RefEq Instance = new RefEq();
        public new bool Equals(object a, object b) { return ReferenceEquals(a, b); }
        public int GetHashCode(object o) { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o); }
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HideInInspector : Attribute { }
    /// <summary>
    /// These attribute constructors discard their arguments. Unity keeps them in public fields,
    /// such as the tooltip text, the header text and the range min and max, so reflection over them
    /// finds nothing here.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)] public sealed class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class ExecuteInEditMode : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DefaultExecutionOrder : Attribute { public int order; public DefaultExecutionOrder(int order) { this.order = order; } }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2, Type requiredComponent3) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; m_Type2 = requiredComponent3; }
    }
}
