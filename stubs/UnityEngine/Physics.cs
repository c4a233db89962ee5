// Stand-in for the Unity engine (no rendering): colliders, rigidbodies and overlap/ray queries against collider world bounds.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }

    [Serializable]
    public struct LayerMask
    {
        int m_Mask;
        public int value { get { return m_Mask; } set { m_Mask = value; } }
        public static implicit operator int(LayerMask mask) { return mask.m_Mask; }
        public static implicit operator LayerMask(int intVal) { return new LayerMask { m_Mask = intVal }; }
        public static int NameToLayer(string layerName) { return Array.IndexOf(EngineLoop.LayerNames, layerName); }
        public static int GetMask(params string[] layerNames)
        {
            int m = 0;
            foreach (string n in layerNames) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; }
            return m;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
        public Transform transform => collider?.transform;
        public Rigidbody rigidbody => collider?.attachedRigidbody;
    }

    public class Collider : Component
    {
        internal static readonly List<Collider> s_all = new List<Collider>();
        public Collider() { s_all.Add(this); }
        internal override void Rebirth() { base.Rebirth(); s_all.Add(this); }
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);
        /// <summary>
        /// This stub treats every collider shape as its world axis-aligned bounding box in overlap
        /// and ray queries, so a sphere or capsule is handled as a box. Unity tests the exact
        /// shape.
        /// </summary>
        internal virtual Bounds LocalBounds => new Bounds();
        public Bounds bounds => enabled && gameObject.activeInHierarchy ? Renderer.TransformBounds(transform.localToWorldMatrix, LocalBounds) : new Bounds();
        public Vector3 ClosestPoint(Vector3 position) { return bounds.ClosestPoint(position); }
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance) { return Physics.Hit(this, ray, maxDistance, out hitInfo); }
    }
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBounds => new Bounds(center, size);
    }
    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override Bounds LocalBounds => new Bounds(center, Vector3.one * radius * 2f);
    }
    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        internal override Bounds LocalBounds
        {
            get { Vector3 s = Vector3.one * radius * 2f; s[direction] = Math.Max(height, radius * 2f); return new Bounds(center, s); }
        }
    }
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        internal override Bounds LocalBounds => sharedMesh != null ? sharedMesh.bounds : new Bounds();
    }

    public sealed class Rigidbody : Component
    {
        internal static readonly List<Rigidbody> s_all = new List<Rigidbody>();
        Vector3 m_velocity;
        bool m_sleeping;
        public Rigidbody() { s_all.Add(this); }
        internal override void Rebirth() { base.Rebirth(); s_all.Add(this); }
        public Vector3 linearVelocity { get { return m_velocity; } set { m_velocity = value; if (value != Vector3.zero) m_sleeping = false; } }
        public Vector3 velocity { get { return linearVelocity; } set { linearVelocity = value; } }
        public Vector3 angularVelocity { get; set; }
        public float linearDamping { get; set; }
        public float mass { get; set; } = 1f;
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public bool freezeRotation { get; set; }
        public float sleepThreshold { get; set; } = 0.005f;
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            float dt = Time.fixedDeltaTime;
            switch (mode)
            {
                // Here velocity changes at once, for every mode. Unity stores the force and
                // applies it during the next physics step.
                case ForceMode.Force: linearVelocity += force * dt / mass; break;
                case ForceMode.Acceleration: linearVelocity += force * dt; break;
                case ForceMode.Impulse: linearVelocity += force / mass; break;
                default: linearVelocity += force; break;
            }
        }
        public void Sleep() { m_sleeping = true; m_velocity = Vector3.zero; angularVelocity = Vector3.zero; }
        public void WakeUp() { m_sleeping = false; }
        public bool IsSleeping() { return m_sleeping; }

        // One fixed step: bodies move by their velocity, slowed by damping (no gravity, no contacts).
        internal void Step(float dt)
        {
            if (isKinematic || m_sleeping || !gameObject.activeInHierarchy) return;
            m_velocity *= 1f / (1f + dt * linearDamping);
            if (m_velocity.sqrMagnitude * 0.5f < sleepThreshold && angularVelocity.sqrMagnitude * 0.5f < sleepThreshold) { m_sleeping = true; m_velocity = Vector3.zero; return; }
            transform.position += m_velocity * dt;
        }
    }

    public static class Physics
    {
        static readonly bool[,] s_ignore = new bool[32, 32];
        public const int DefaultRaycastLayers = -5, AllLayers = -1, IgnoreRaycastLayer = 4;
        public static bool queriesHitTriggers { get; set; } = true;
        public static float sleepThreshold { get; set; } = 0.005f;
        public static int defaultSolverIterations { get; set; } = 6;
        public static int defaultSolverVelocityIterations { get; set; } = 1;
        /// <summary>
        /// The body is empty here because queries read collider bounds from the transforms at call
        /// time. In Unity this call pushes pending transform changes into the physics scene.
        /// </summary>
        public static void SyncTransforms() { }
        /// <summary>
        /// The matrix is only stored, and nothing in this stub reads it. Unity uses it to stop
        /// contacts between bodies on the two layers.
        /// </summary>
        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true) { s_ignore[layer1, layer2] = s_ignore[layer2, layer1] = ignore; }

        internal static void Step()
        {
            Rigidbody.s_all.RemoveAll(r => r.m_destroyed);
            foreach (var r in Rigidbody.s_all.ToArray()) r.Step(Time.fixedDeltaTime);
        }

        static IEnumerable<Collider> Candidates(int mask, QueryTriggerInteraction q)
        {
            Collider.s_all.RemoveAll(c => c.m_destroyed);
            bool triggers = q == QueryTriggerInteraction.Collide || q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers;
            foreach (var c in Collider.s_all.ToArray())
                if (c.enabled && c.gameObject.activeInHierarchy && (mask & (1 << c.gameObject.layer)) != 0 && (triggers || !c.isTrigger)) yield return c;
        }
        static Collider[] Overlap(Func<Bounds, bool> test, int mask, QueryTriggerInteraction q)
        {
            var l = new List<Collider>();
            foreach (var c in Candidates(mask, q)) if (test(c.bounds)) l.Add(c);
            return l.ToArray();
        }
        static int Fill(Collider[] found, Collider[] results) { int n = Math.Min(found.Length, results.Length); Array.Copy(found, results, n); return n; }
        static Func<Bounds, bool> Sphere(Vector3 p, float r) { return b => b.SqrDistance(p) <= r * r; }
        static Func<Bounds, bool> Box(Vector3 center, Vector3 halfExtents, Quaternion orientation)
        {
            // A rotated query box is widened to its axis-aligned bounds. It can then report
            // colliders outside the real box, while Unity tests the oriented box.
            Bounds box = Renderer.TransformBounds(Matrix4x4.TRS(center, orientation, Vector3.one), new Bounds(Vector3.zero, halfExtents * 2f));
            return b => b.Intersects(box);
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius) { return OverlapSphere(position, radius, AllLayers, QueryTriggerInteraction.UseGlobal); }
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask) { return OverlapSphere(position, radius, layerMask, QueryTriggerInteraction.UseGlobal); }
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction q) { return Overlap(Sphere(position, radius), layerMask, q); }
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results) { return OverlapSphereNonAlloc(position, radius, results, AllLayers, QueryTriggerInteraction.UseGlobal); }
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask) { return OverlapSphereNonAlloc(position, radius, results, layerMask, QueryTriggerInteraction.UseGlobal); }
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction q) { return Fill(OverlapSphere(position, radius, layerMask, q), results); }
        public static bool CheckSphere(Vector3 position, float radius) { return CheckSphere(position, radius, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal); }
        public static bool CheckSphere(Vector3 position, float radius, int layerMask) { return CheckSphere(position, radius, layerMask, QueryTriggerInteraction.UseGlobal); }
        public static bool CheckSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction q) { return OverlapSphere(position, radius, layerMask, q).Length > 0; }
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents) { return OverlapBox(center, halfExtents, Quaternion.identity, AllLayers, QueryTriggerInteraction.UseGlobal); }
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation) { return OverlapBox(center, halfExtents, orientation, AllLayers, QueryTriggerInteraction.UseGlobal); }
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask) { return OverlapBox(center, halfExtents, orientation, layerMask, QueryTriggerInteraction.UseGlobal); }
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction q) { return Overlap(Box(center, halfExtents, orientation), layerMask, q); }
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results) { return OverlapBoxNonAlloc(center, halfExtents, results, Quaternion.identity, AllLayers, QueryTriggerInteraction.UseGlobal); }
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation) { return OverlapBoxNonAlloc(center, halfExtents, results, orientation, AllLayers, QueryTriggerInteraction.UseGlobal); }
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask) { return OverlapBoxNonAlloc(center, halfExtents, results, orientation, mask, QueryTriggerInteraction.UseGlobal); }
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask, QueryTriggerInteraction q) { return Fill(OverlapBox(center, halfExtents, orientation, mask, q), results); }

        internal static bool Hit(Collider c, Ray ray, float maxDistance, out RaycastHit hit)
        {
            hit = new RaycastHit();
            Bounds b = c.bounds;
            if (!b.IntersectRay(ray, out float d) || d > maxDistance) return false;
            Vector3 p = ray.GetPoint(d), n = Vector3.zero, rel = p - b.center;
            int axis = 0; float best = -1f;
            // The normal is the unit axis of the bounding-box face that was hit. That axis is the
            // one where the hit point lies farthest out relative to the extents, and its sign
            // follows the side of the center. Unity returns the real surface normal.
            for (int i = 0; i < 3; i++) { float f = b.extents[i] > 0f ? Math.Abs(rel[i]) / b.extents[i] : 0f; if (f > best) { best = f; axis = i; } }
            n[axis] = Math.Sign(rel[axis]);
            hit = new RaycastHit { point = p, normal = n, distance = d, collider = c };
            return true;
        }
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var l = new List<RaycastHit>();
            foreach (var c in Candidates(layerMask, q)) if (Hit(c, ray, maxDistance, out RaycastHit h)) l.Add(h);
            // Hits come back sorted nearest first here. Unity's RaycastAll gives no guaranteed
            // order.
            l.Sort((a, b) => a.distance.CompareTo(b.distance));
            return l.ToArray();
        }
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers) { return RaycastAll(new Ray(origin, direction), maxDistance, layerMask); }
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var hits = RaycastAll(ray, maxDistance, layerMask, q);
            hitInfo = hits.Length > 0 ? hits[0] : new RaycastHit();
            return hits.Length > 0;
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) { return Raycast(new Ray(origin, direction), out hitInfo, maxDistance, layerMask, q); }
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers) { return Raycast(new Ray(origin, direction), out _, maxDistance, layerMask); }
    }
}
