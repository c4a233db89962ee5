// Stand-in for the Unity engine (no rendering): Transform hierarchy with local/world conversions.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum Space { World, Self }

    public class Transform : Component, IEnumerable
    {
        internal Transform m_parent;
        internal List<Transform> m_children = new List<Transform>();
        internal Vector3 m_localPosition;
        internal Quaternion m_localRotation = Quaternion.identity;
        internal Vector3 m_localScale = Vector3.one;
        public bool hasChanged { get; set; } = true;

        protected Transform() { }

        internal void CopyFrom(Transform s)
        {
            m_localPosition = s.m_localPosition; m_localRotation = s.m_localRotation; m_localScale = s.m_localScale;
            if (s.GetType() == GetType())
                for (Type x = GetType(); x != typeof(Transform); x = x.BaseType)
                    foreach (var f in x.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly)) f.SetValue(this, f.GetValue(s));
        }

        internal static Transform Replace(GameObject go, Type type)
        {
            Transform old = go.m_transform, t = (Transform)Life.Create(type);
            t.m_gameObject = go;
            t.CopyFrom(old);
            t.m_parent = old.m_parent;
            if (t.m_parent != null) t.m_parent.m_children[t.m_parent.m_children.IndexOf(old)] = t;
            t.m_children = old.m_children;
            foreach (Transform c in t.m_children) c.m_parent = t;
            old.m_children = new List<Transform>();
            old.m_parent = null;
            go.m_components[0] = t;
            go.m_transform = t;
            old.m_destroyed = true;
            Live.Remove(old);
            return t;
        }

        public Vector3 localPosition { get { return m_localPosition; } set { m_localPosition = value; hasChanged = true; } }
        public Quaternion localRotation { get { return m_localRotation; } set { m_localRotation = value.normalized; hasChanged = true; } }
        public Vector3 localScale { get { return m_localScale; } set { m_localScale = value; hasChanged = true; } }
        public Vector3 localEulerAngles { get { return m_localRotation.eulerAngles; } set { localRotation = Quaternion.Euler(value); } }
        public Vector3 position
        {
            get { return m_parent == null ? m_localPosition : m_parent.TransformPoint(m_localPosition); }
            set { localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value); }
        }
        public Quaternion rotation
        {
            get { return m_parent == null ? m_localRotation : m_parent.rotation * m_localRotation; }
            set { localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value; }
        }
        public Vector3 eulerAngles { get { return rotation.eulerAngles; } set { rotation = Quaternion.Euler(value); } }
        public Vector3 lossyScale => m_parent == null ? m_localScale : Vector3.Scale(m_parent.lossyScale, m_localScale);
        public Vector3 right { get { return rotation * Vector3.right; } set { rotation = Quaternion.FromToRotation(Vector3.right, value); } }
        public Vector3 up { get { return rotation * Vector3.up; } set { rotation = Quaternion.FromToRotation(Vector3.up, value); } }
        public Vector3 forward { get { return rotation * Vector3.forward; } set { rotation = Quaternion.LookRotation(value); } }
        public Matrix4x4 localToWorldMatrix
        {
            get { var m = Matrix4x4.TRS(m_localPosition, m_localRotation, m_localScale); return m_parent == null ? m : m_parent.localToWorldMatrix * m; }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 l = m_localPosition + m_localRotation * Vector3.Scale(m_localScale, p);
            return m_parent == null ? l : m_parent.TransformPoint(l);
        }
        public Vector3 TransformPoint(float x, float y, float z) { return TransformPoint(new Vector3(x, y, z)); }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 q = m_parent == null ? p : m_parent.InverseTransformPoint(p);
            return DivScale(Quaternion.Inverse(m_localRotation) * (q - m_localPosition), m_localScale);
        }
        public Vector3 InverseTransformPoint(float x, float y, float z) { return InverseTransformPoint(new Vector3(x, y, z)); }
        public Vector3 TransformVector(Vector3 v)
        {
            Vector3 l = m_localRotation * Vector3.Scale(m_localScale, v);
            return m_parent == null ? l : m_parent.TransformVector(l);
        }
        public Vector3 InverseTransformVector(Vector3 v)
        {
            Vector3 q = m_parent == null ? v : m_parent.InverseTransformVector(v);
            return DivScale(Quaternion.Inverse(m_localRotation) * q, m_localScale);
        }
        public Vector3 TransformDirection(Vector3 d) { return rotation * d; }
        public Vector3 TransformDirection(float x, float y, float z) { return rotation * new Vector3(x, y, z); }
        public Vector3 InverseTransformDirection(Vector3 d) { return Quaternion.Inverse(rotation) * d; }
        static Vector3 DivScale(Vector3 v, Vector3 s) { return new Vector3(s.x == 0 ? 0 : v.x / s.x, s.y == 0 ? 0 : v.y / s.y, s.z == 0 ? 0 : v.z / s.z); }

        public void Translate(Vector3 translation) { Translate(translation, Space.Self); }
        public void Translate(Vector3 translation, Space relativeTo) { position += relativeTo == Space.World ? translation : TransformDirection(translation); }
        public void Translate(float x, float y, float z) { Translate(new Vector3(x, y, z)); }
        public void Rotate(Vector3 eulers, Space relativeTo = Space.Self)
        {
            Quaternion q = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self) localRotation = m_localRotation * q;
            else rotation = q * rotation;
        }
        public void Rotate(float x, float y, float z) { Rotate(new Vector3(x, y, z)); }
        public void Rotate(Vector3 axis, float angle, Space relativeTo = Space.Self)
        {
            Quaternion q = Quaternion.AngleAxis(angle, axis);
            if (relativeTo == Space.Self) localRotation = m_localRotation * q; else rotation = q * rotation;
        }
        public void LookAt(Transform target) { LookAt(target.position, Vector3.up); }
        public void LookAt(Vector3 worldPosition) { LookAt(worldPosition, Vector3.up); }
        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            Vector3 d = worldPosition - position;
            if (d.sqrMagnitude > 1e-12f) rotation = Quaternion.LookRotation(d, worldUp);
        }

        public Transform parent { get { return m_parent; } set { SetParent(value, true); } }
        public Transform root { get { Transform t = this; while (t.m_parent != null) t = t.m_parent; return t; } }
        public int childCount => m_children.Count;
        /// <summary>
        /// An index out of range throws ArgumentOutOfRangeException from the list, unlike Unity,
        /// which throws a UnityException.
        /// </summary>
        public Transform GetChild(int index) { return m_children[index]; }
        public void SetParent(Transform p) { SetParent(p, true); }
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == m_parent) return;
            if (p != null && p.IsChildOf(this)) { Debug.LogError("Cannot parent a Transform to its own child."); return; }
            Vector3 wp = position, ws = lossyScale; Quaternion wr = rotation;
            bool was = m_gameObject.activeInHierarchy;
            m_parent?.m_children.Remove(this);
            m_parent = p;
            if (p != null) { p.m_children.Add(this); m_gameObject.SetScene(p.m_gameObject.m_scene); }
            if (worldPositionStays)
            {
                position = wp; rotation = wr;
                Vector3 ps = p == null ? Vector3.one : p.lossyScale;
                localScale = DivScale(ws, ps);
            }
            hasChanged = true;
            bool now = m_gameObject.activeInHierarchy;
            if (was != now) { if (now) Life.Activate(m_gameObject); else Life.Deactivate(m_gameObject); }
        }
        public bool IsChildOf(Transform p) { for (Transform t = this; t != null; t = t.m_parent) if (t == p) return true; return false; }
        /// <summary>
        /// A root transform always reports 0 here, unlike Unity, which gives its index among the
        /// scene's root objects.
        /// </summary>
        public int GetSiblingIndex() { return m_parent == null ? 0 : m_parent.m_children.IndexOf(this); }
        public void SetSiblingIndex(int index)
        {
            // Root transforms are left unmoved here, unlike Unity, which reorders them among the
            // scene's root objects.
            if (m_parent == null) return;
            var l = m_parent.m_children;
            l.Remove(this);
            l.Insert(Mathf.Clamp(index, 0, l.Count), this);
        }
        public void SetAsLastSibling() { SetSiblingIndex(int.MaxValue); }
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                Transform found = null;
                foreach (Transform c in t.m_children) if (c.name == part) { found = c; break; }
                if (found == null) return null;
                t = found;
            }
            return t;
        }
        public IEnumerator GetEnumerator() { return m_children.ToArray().GetEnumerator(); }
    }
}
