// Stand-in for the Unity engine (no rendering): CullingGroup evaluated each frame against its camera, static batching, navmesh building.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct CullingGroupEvent
    {
        internal int m_Index;
        internal bool m_Visible, m_WasVisible;
        internal int m_Distance, m_PrevDistance;
        public int index => m_Index;
        public bool isVisible => m_Visible;
        public bool wasVisible => m_WasVisible;
        public bool hasBecomeVisible => m_Visible && !m_WasVisible;
        public bool hasBecomeInvisible => !m_Visible && m_WasVisible;
        public int currentDistance => m_Distance;
        public int previousDistance => m_PrevDistance;
    }

    public class CullingGroup : IDisposable
    {
        public delegate void StateChanged(CullingGroupEvent sphere);
        internal static readonly List<CullingGroup> s_all = new List<CullingGroup>();
        BoundingSphere[] m_spheres;
        int m_count;
        float[] m_distances = new float[0];
        bool[] m_visible = new bool[0];
        int[] m_band = new int[0];
        Vector3 m_refPoint;
        Transform m_refTransform;
        bool m_disposed;

        public CullingGroup() { s_all.Add(this); }
        public StateChanged onStateChanged { get; set; }
        public bool enabled { get; set; } = true;
        public Camera targetCamera { get; set; }

        public void Dispose() { m_disposed = true; s_all.Remove(this); onStateChanged = null; }
        public void SetBoundingSpheres(BoundingSphere[] array) { m_spheres = array; m_count = array?.Length ?? 0; Resize(); }
        public void SetBoundingSphereCount(int count) { m_count = Math.Min(count, m_spheres?.Length ?? 0); }
        public void SetBoundingDistances(float[] distances) { m_distances = (float[])distances.Clone(); }
        public void SetDistanceReferencePoint(Vector3 point) { m_refPoint = point; m_refTransform = null; }
        public void SetDistanceReferencePoint(Transform transform) { m_refTransform = transform; }
        public bool IsVisible(int index) { return m_visible[index]; }
        public int GetDistance(int index) { return m_band[index]; }
        void Resize()
        {
            int n = m_spheres?.Length ?? 0;
            if (m_visible.Length < n) { Array.Resize(ref m_visible, n); Array.Resize(ref m_band, n); }
        }

        internal void Evaluate()
        {
            if (m_disposed || !enabled || m_spheres == null) return;
            Resize();
            Camera cam = targetCamera;
            Plane[] planes = cam != null && cam.isActiveAndEnabled ? GeometryUtility.CalculateFrustumPlanes(cam) : null;
            Vector3 reference = m_refTransform != null ? m_refTransform.position : m_refPoint;
            for (int i = 0; i < m_count && i < m_spheres.Length; i++)
            {
                BoundingSphere s = m_spheres[i];
                bool vis = planes != null;
                if (vis) foreach (Plane p in planes) if (p.GetDistanceToPoint(s.position) < -s.radius) { vis = false; break; }
                float d = Math.Max(0f, Vector3.Distance(reference, s.position) - s.radius);
                int band = 0;
                while (band < m_distances.Length && d >= m_distances[band]) band++;
                if (vis == m_visible[i] && band == m_band[i]) continue;
                var e = new CullingGroupEvent { m_Index = i, m_Visible = vis, m_WasVisible = m_visible[i], m_Distance = band, m_PrevDistance = m_band[i] };
                m_visible[i] = vis; m_band[i] = band;
                try { onStateChanged?.Invoke(e); } catch (Exception ex) { Debug.LogException(ex); }
            }
        }
        internal static void EvaluateAll() { foreach (var g in s_all.ToArray()) g.Evaluate(); }
    }
}

namespace UnityEngine.AI
{
    public enum NavMeshBuildSourceShape { Mesh, Terrain, Box, Sphere, Capsule, ModifierBox }

    public struct NavMeshBuildSource
    {
        public Matrix4x4 transform { get; set; }
        public Vector3 size { get; set; }
        public NavMeshBuildSourceShape shape { get; set; }
        public int area { get; set; }
        public Object sourceObject { get; set; }
        public Component component { get; set; }
    }

    public struct NavMeshBuildSettings
    {
        public int agentTypeID { get; set; }
        public float agentRadius { get; set; }
        public float agentHeight { get; set; }
    }

    public sealed class NavMeshData : Object
    {
        public NavMeshData() { }
        /// <summary>
        /// The agent type is ignored in this stub, unlike Unity's NavMeshData(int agentTypeID),
        /// which makes the data for that agent type.
        /// </summary>
        public NavMeshData(int agentTypeID) { }
        public Bounds sourceBounds { get; internal set; }
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        internal int m_triangles;
    }

    public static class NavMeshBuilder
    {
        // Counts the triangles of the readable mesh sources inside the bounds; the operation completes next frame.
        public static AsyncOperation UpdateNavMeshDataAsync(NavMeshData data, NavMeshBuildSettings buildSettings, List<NavMeshBuildSource> sources, Bounds localBounds)
        {
            // No navmesh is built here. Unity's NavMeshBuilder bakes walkable surfaces from every
            // source shape, including terrain, boxes and modifiers. This stub only tallies Mesh
            // triangles and leaves the data with no walkable geometry.
            int tris = 0;
            foreach (var s in sources)
                if (s.shape == NavMeshBuildSourceShape.Mesh && s.sourceObject is Mesh m && m != null && m.isReadable) tris += m.triangles.Length / 3;
            if (data != null) { data.sourceBounds = localBounds; data.m_triangles = tris; }
            return AsyncOperation.Issue();
        }
    }
}
