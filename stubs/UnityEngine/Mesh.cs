// Stand-in for the Unity engine (no rendering): Mesh with its vertex/index arrays, an interleaved buffer view and combining.
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public struct CombineInstance
    {
        public Mesh mesh { get; set; }
        public int subMeshIndex { get; set; }
        public Matrix4x4 transform { get; set; }
    }

    public sealed class Mesh : Object
    {
        Vector3[] m_vertices = new Vector3[0], m_normals = new Vector3[0];
        Vector4[] m_tangents = new Vector4[0];
        Color[] m_colors = new Color[0];
        Vector2[][] m_uvs = new Vector2[8][];
        List<int[]> m_indices = new List<int[]> { new int[0] };
        List<MeshTopology> m_topology = new List<MeshTopology> { MeshTopology.Triangles };
        List<int> m_baseVertex = new List<int> { 0 };
        Bounds m_bounds;
        bool m_readable = true;
        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public Mesh() { }

        public bool isReadable => m_readable;
        bool CanRead() { if (!m_readable) Debug.LogError("Not allowed to access vertices on mesh '" + name + "' (isReadable is false; Read/Write must be enabled in import settings)"); return m_readable; }
        static T[] Copy<T>(T[] a) { return a == null ? new T[0] : (T[])a.Clone(); }
        T[] Get<T>(T[] a) { return CanRead() ? Copy(a) : new T[0]; }
        bool Fits(int n, string what)
        {
            if (n == 0 || n == m_vertices.Length) return true;
            Debug.LogError("Mesh." + what + " is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
            return false;
        }

        public int vertexCount => m_vertices.Length;
        public Vector3[] vertices
        {
            get { return Get(m_vertices); }
            set
            {
                value = value ?? new Vector3[0];
                if (indexFormat == IndexFormat.UInt16 && value.Length > 65535) { Debug.LogError("Mesh.vertices is too large. A mesh may not have more than 65535 vertices when using the 16 bit index format."); return; }
                int old = m_vertices.Length;
                m_vertices = Copy(value);
                if (old != value.Length)
                {
                    if (m_normals.Length != 0) m_normals = new Vector3[0];
                    if (m_tangents.Length != 0) m_tangents = new Vector4[0];
                    if (m_colors.Length != 0) m_colors = new Color[0];
                    for (int i = 0; i < 8; i++) m_uvs[i] = null;
                }
                RecalculateBounds();
            }
        }
        public Vector3[] normals { get { return Get(m_normals); } set { if (Fits(value?.Length ?? 0, "normals")) m_normals = Copy(value); } }
        public Vector4[] tangents { get { return Get(m_tangents); } set { if (Fits(value?.Length ?? 0, "tangents")) m_tangents = Copy(value); } }
        public Color[] colors { get { return Get(m_colors); } set { if (Fits(value?.Length ?? 0, "colors")) m_colors = Copy(value); } }
        public Color32[] colors32
        {
            get { var c = colors; var r = new Color32[c.Length]; for (int i = 0; i < c.Length; i++) r[i] = c[i]; return r; }
            set { var r = new Color[value?.Length ?? 0]; for (int i = 0; i < r.Length; i++) r[i] = value[i]; colors = r; }
        }
        public Vector2[] uv { get { return Get(m_uvs[0]); } set { SetUVs(0, value); } }
        public Bounds bounds { get { return m_bounds; } set { m_bounds = value; } }

        public int subMeshCount
        {
            get { return m_indices.Count; }
            set
            {
                value = Math.Max(0, value);
                while (m_indices.Count > value) { m_indices.RemoveAt(m_indices.Count - 1); m_topology.RemoveAt(m_topology.Count - 1); m_baseVertex.RemoveAt(m_baseVertex.Count - 1); }
                while (m_indices.Count < value) { m_indices.Add(new int[0]); m_topology.Add(MeshTopology.Triangles); m_baseVertex.Add(0); }
            }
        }
        public int[] triangles
        {
            get
            {
                if (!CanRead()) return new int[0];
                var l = new List<int>();
                for (int s = 0; s < m_indices.Count; s++) if (m_topology[s] == MeshTopology.Triangles) l.AddRange(GetIndices(s));
                return l.ToArray();
            }
            set { subMeshCount = 1; SetTriangles(value, 0); }
        }

        public int[] GetTriangles(int submesh) { return GetTriangles(submesh, true); }
        public int[] GetTriangles(int submesh, bool applyBaseVertex) { return m_topology[Check(submesh)] == MeshTopology.Triangles ? GetIndices(submesh, applyBaseVertex) : new int[0]; }
        public int[] GetIndices(int submesh) { return GetIndices(submesh, true); }
        public int[] GetIndices(int submesh, bool applyBaseVertex)
        {
            if (!CanRead()) return new int[0];
            int[] r = Copy(m_indices[Check(submesh)]);
            int b = m_baseVertex[submesh];
            if (applyBaseVertex && b != 0) for (int i = 0; i < r.Length; i++) r[i] += b;
            return r;
        }
        public void GetTriangles(List<int> triangles, int submesh) { triangles.Clear(); triangles.AddRange(GetTriangles(submesh)); }
        public void GetIndices(List<int> indices, int submesh) { indices.Clear(); indices.AddRange(GetIndices(submesh)); }
        int Check(int submesh) { if (submesh < 0 || submesh >= m_indices.Count) throw new IndexOutOfRangeException("Failed getting triangles. Submesh index is out of bounds."); return submesh; }
        public uint GetIndexStart(int submesh) { uint s = 0; for (int i = 0; i < Check(submesh); i++) s += (uint)m_indices[i].Length; return s; }

        public void SetTriangles(int[] triangles, int submesh) { SetIndices(triangles, MeshTopology.Triangles, submesh, true, 0); }
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds) { SetIndices(triangles, MeshTopology.Triangles, submesh, calculateBounds, 0); }
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds, int baseVertex) { SetIndices(triangles, MeshTopology.Triangles, submesh, calculateBounds, baseVertex); }
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true, int baseVertex = 0) { SetIndices(triangles.ToArray(), MeshTopology.Triangles, submesh, calculateBounds, baseVertex); }
        public void SetIndices(int[] indices, MeshTopology topology, int submesh) { SetIndices(indices, topology, submesh, true, 0); }
        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds) { SetIndices(indices, topology, submesh, calculateBounds, 0); }
        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds, int baseVertex)
        {
            if (submesh < 0 || submesh >= m_indices.Count) { Debug.LogError("Failed setting triangles. Submesh index is out of bounds."); return; }
            indices = indices ?? new int[0];
            foreach (int i in indices)
                if (i + baseVertex < 0 || i + baseVertex >= m_vertices.Length) { Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices."); return; }
            if (topology == MeshTopology.Triangles && indices.Length % 3 != 0) { Debug.LogError("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3."); return; }
            m_indices[submesh] = Copy(indices);
            m_topology[submesh] = topology;
            m_baseVertex[submesh] = baseVertex;
            if (calculateBounds) RecalculateBounds();
        }

        public void SetVertices(List<Vector3> v) { vertices = v.ToArray(); }
        public void SetVertices(Vector3[] v) { vertices = v; }
        public void SetNormals(List<Vector3> v) { normals = v.ToArray(); }
        public void SetNormals(Vector3[] v) { normals = v; }
        public void SetTangents(List<Vector4> v) { tangents = v.ToArray(); }
        public void SetTangents(Vector4[] v) { tangents = v; }
        public void SetColors(List<Color> v) { colors = v.ToArray(); }
        public void SetColors(Color[] v) { colors = v; }
        public void SetColors(List<Color32> v) { colors32 = v.ToArray(); }
        public void SetColors(Color32[] v) { colors32 = v; }
        public void SetUVs(int channel, List<Vector2> uvs) { SetUVs(channel, uvs.ToArray()); }
        public void SetUVs(int channel, Vector2[] uvs) { if (Fits(uvs?.Length ?? 0, "uv")) m_uvs[channel] = uvs == null || uvs.Length == 0 ? null : Copy(uvs); }
        public void GetVertices(List<Vector3> l) { l.Clear(); l.AddRange(vertices); }
        public void GetNormals(List<Vector3> l) { l.Clear(); l.AddRange(normals); }
        public void GetTangents(List<Vector4> l) { l.Clear(); l.AddRange(tangents); }
        public void GetColors(List<Color> l) { l.Clear(); l.AddRange(colors); }
        public void GetUVs(int channel, List<Vector2> l) { l.Clear(); l.AddRange(Get(m_uvs[channel])); }

        public void Clear() { Clear(true); }
        /// <summary>
        /// The keepVertexLayout argument is ignored in this stub, so every vertex array and all
        /// sub-meshes are always reset. In Unity, passing true keeps the existing vertex attribute
        /// layout.
        /// </summary>
        public void Clear(bool keepVertexLayout)
        {
            m_vertices = new Vector3[0]; m_normals = new Vector3[0]; m_tangents = new Vector4[0]; m_colors = new Color[0]; m_uvs = new Vector2[8][];
            m_indices = new List<int[]> { new int[0] }; m_topology = new List<MeshTopology> { MeshTopology.Triangles }; m_baseVertex = new List<int> { 0 };
            m_bounds = new Bounds();
        }
        /// <summary>
        /// Nothing is uploaded here. A true argument only clears the readable flag and leaves every
        /// array in memory. Unity also sends the data to the GPU and, when marked no longer
        /// readable, frees the CPU-side copy.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable)
        {
            if (!markNoLongerReadable) return;
            m_readable = false;
        }
        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0) { m_bounds = new Bounds(); return; }
            Vector3 mn = m_vertices[0], mx = mn;
            foreach (var v in m_vertices) { mn = Vector3.Min(mn, v); mx = Vector3.Max(mx, v); }
            m_bounds.SetMinMax(mn, mx);
        }
        public void RecalculateNormals()
        {
            var n = new Vector3[m_vertices.Length];
            for (int s = 0; s < m_indices.Count; s++)
            {
                if (m_topology[s] != MeshTopology.Triangles) continue;
                int[] t = GetIndices(s);
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    Vector3 f = Vector3.Cross(m_vertices[t[i + 1]] - m_vertices[t[i]], m_vertices[t[i + 2]] - m_vertices[t[i]]);
                    n[t[i]] += f; n[t[i + 1]] += f; n[t[i + 2]] += f;
                }
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_normals = n;
        }
        /// <summary>
        /// Unlike Unity, which derives tangents from the UVs and normals, this stub ignores UVs.
        /// For each vertex it takes the cross product of the normal (or up when normals are
        /// missing) with the up axis, or with the right axis when the normal is nearly vertical. It
        /// always sets w to 1.
        /// </summary>
        public void RecalculateTangents()
        {
            var t = new Vector4[m_vertices.Length];
            for (int i = 0; i < t.Length; i++)
            {
                Vector3 nn = i < m_normals.Length ? m_normals[i] : Vector3.up;
                Vector3 tg = Vector3.Cross(nn, Math.Abs(nn.y) < 0.99f ? Vector3.up : Vector3.right).normalized;
                t[i] = new Vector4(tg.x, tg.y, tg.z, 1f);
            }
            m_tangents = t;
        }

        public void CombineMeshes(CombineInstance[] combine) { CombineMeshes(combine, true, true); }
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes) { CombineMeshes(combine, mergeSubMeshes, true); }
        /// <summary>
        /// Only UV channel 0 is carried into the result, so channels 1 to 7 of the source meshes
        /// are dropped. Unity combines the other UV channels as well.
        /// </summary>
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices)
        {
            var v = new List<Vector3>(); var n = new List<Vector3>(); var t = new List<Vector4>(); var c = new List<Color>(); var uv = new List<Vector2>();
            var subs = new List<int[]>();
            bool hasN = true, hasT = true, hasC = true, hasUv = true;
            foreach (var ci in combine) if (ci.mesh != null && ci.mesh.m_readable) { hasN &= ci.mesh.m_normals.Length > 0; hasT &= ci.mesh.m_tangents.Length > 0; hasC &= ci.mesh.m_colors.Length > 0; hasUv &= ci.mesh.m_uvs[0] != null; }
            var merged = new List<int>();
            foreach (var ci in combine)
            {
                Mesh m = ci.mesh;
                if (m == null || !m.m_readable) { Debug.LogError("Combine mesh instance is null or not readable."); continue; }
                Matrix4x4 mt = useMatrices ? ci.transform : Matrix4x4.identity;
                int b = v.Count;
                foreach (var p in m.m_vertices) v.Add(mt.MultiplyPoint3x4(p));
                if (hasN) foreach (var p in m.m_normals) n.Add(mt.MultiplyVector(p).normalized);
                if (hasT) foreach (var p in m.m_tangents) { Vector3 d = mt.MultiplyVector(p).normalized; t.Add(new Vector4(d.x, d.y, d.z, p.w)); }
                if (hasC) c.AddRange(m.m_colors);
                if (hasUv) uv.AddRange(m.m_uvs[0]);
                int[] idx = m.GetIndices(ci.subMeshIndex);
                for (int i = 0; i < idx.Length; i++) idx[i] += b;
                if (mergeSubMeshes) merged.AddRange(idx); else subs.Add(idx);
            }
            if (mergeSubMeshes) subs.Add(merged.ToArray());
            Clear();
            if (v.Count > 65535) indexFormat = IndexFormat.UInt32;
            vertices = v.ToArray();
            if (hasN) m_normals = n.ToArray();
            if (hasT) m_tangents = t.ToArray();
            if (hasC) m_colors = c.ToArray();
            if (hasUv) m_uvs[0] = uv.ToArray();
            subMeshCount = subs.Count;
            for (int i = 0; i < subs.Count; i++) SetTriangles(subs[i], i, false);
            RecalculateBounds();
        }

        // Interleaved vertex layout of stream 0: position, normal, tangent, color, uv0..uv7 (all Float32).
        bool Has(VertexAttribute a)
        {
            switch (a)
            {
                case VertexAttribute.Position: return m_vertices.Length > 0;
                case VertexAttribute.Normal: return m_normals.Length > 0;
                case VertexAttribute.Tangent: return m_tangents.Length > 0;
                case VertexAttribute.Color: return m_colors.Length > 0;
                default: int ch = a - VertexAttribute.TexCoord0; return ch >= 0 && ch < 8 && m_uvs[ch] != null;
            }
        }
        static int Dim(VertexAttribute a) { return a == VertexAttribute.Position || a == VertexAttribute.Normal ? 3 : a == VertexAttribute.Tangent || a == VertexAttribute.Color ? 4 : a >= VertexAttribute.TexCoord0 && a <= VertexAttribute.TexCoord7 ? 2 : 0; }
        public bool HasVertexAttribute(VertexAttribute attr) { return Has(attr); }
        public int GetVertexAttributeDimension(VertexAttribute attr) { return Has(attr) ? Dim(attr) : 0; }
        /// <summary>
        /// This stub always reports Float32, even after colors were set through colors32. Unity
        /// reports the stored format, for example UNorm8 for Color32 data.
        /// </summary>
        public VertexAttributeFormat GetVertexAttributeFormat(VertexAttribute attr) { return VertexAttributeFormat.Float32; }
        public int GetVertexAttributeStream(VertexAttribute attr) { return Has(attr) ? 0 : -1; }
        public int GetVertexAttributeOffset(VertexAttribute attr)
        {
            if (!Has(attr)) return -1;
            int o = 0;
            for (var a = VertexAttribute.Position; a < attr; a++) if (Has(a)) o += Dim(a) * 4;
            return o;
        }
        public int GetVertexBufferStride(int stream) { int s = 0; if (stream == 0) for (var a = VertexAttribute.Position; a <= VertexAttribute.TexCoord7; a++) if (Has(a)) s += Dim(a) * 4; return s; }
        public GraphicsBuffer GetVertexBuffer(int index)
        {
            if (index != 0 || m_vertices.Length == 0) throw new IndexOutOfRangeException("Invalid vertex buffer index");
            int stride = GetVertexBufferStride(0);
            var data = new float[m_vertices.Length * stride / 4];
            int k = 0;
            for (int i = 0; i < m_vertices.Length; i++)
            {
                Put(data, ref k, m_vertices[i], 3);
                if (Has(VertexAttribute.Normal)) Put(data, ref k, m_normals[i], 3);
                if (Has(VertexAttribute.Tangent)) Put(data, ref k, m_tangents[i], 4);
                if (Has(VertexAttribute.Color)) Put(data, ref k, m_colors[i], 4);
                for (int ch = 0; ch < 8; ch++) if (m_uvs[ch] != null) Put(data, ref k, m_uvs[ch][i], 2);
            }
            var bytes = new byte[data.Length * 4];
            Buffer.BlockCopy(data, 0, bytes, 0, bytes.Length);
            return new GraphicsBuffer(bytes, m_vertices.Length, stride);
        }
        static void Put(float[] d, ref int k, Vector4 v, int n) { for (int i = 0; i < n; i++) d[k++] = v[i]; }
        public GraphicsBuffer GetIndexBuffer()
        {
            var all = new List<int>();
            foreach (var a in m_indices) all.AddRange(a);
            int stride = indexFormat == IndexFormat.UInt16 ? 2 : 4;
            var bytes = new byte[all.Count * stride];
            for (int i = 0; i < all.Count; i++)
                if (stride == 2) BitConverter.GetBytes((ushort)all[i]).CopyTo(bytes, i * 2);
                else BitConverter.GetBytes((uint)all[i]).CopyTo(bytes, i * 4);
            return new GraphicsBuffer(bytes, all.Count, stride);
        }
        public SubMeshDescriptor GetSubMesh(int index)
        {
            int[] idx = m_indices[Check(index)];
            var d = new SubMeshDescriptor((int)GetIndexStart(index), idx.Length, m_topology[index]) { baseVertex = m_baseVertex[index] };
            if (idx.Length > 0)
            {
                int mn = int.MaxValue, mx = int.MinValue;
                foreach (int i in idx) { mn = Math.Min(mn, i); mx = Math.Max(mx, i); }
                d.firstVertex = mn + d.baseVertex; d.vertexCount = mx - mn + 1;
                var b = new Bounds(m_vertices[d.firstVertex], Vector3.zero);
                foreach (int i in idx) b.Encapsulate(m_vertices[i + d.baseVertex]);
                d.bounds = b;
            }
            return d;
        }

        public static MeshDataArray AcquireReadOnlyMeshData(Mesh mesh) { return new MeshDataArray(new[] { mesh }); }
        public static MeshDataArray AcquireReadOnlyMeshData(Mesh[] meshes) { return new MeshDataArray(meshes); }

        public struct MeshDataArray : IDisposable
        {
            readonly Mesh[] m_meshes;
            internal MeshDataArray(Mesh[] meshes)
            {
                foreach (Mesh m in meshes) if (!m.m_readable) throw new InvalidOperationException("Not allowed to access vertex data on mesh '" + m.name + "' (isReadable is false)");
                m_meshes = meshes;
            }
            public int Length => m_meshes.Length;
            public MeshData this[int index] => new MeshData(m_meshes[index]);
            /// <summary>
            /// Dispose does nothing in this stub, so MeshData taken from the array keeps working
            /// afterwards. In Unity, using the data after Dispose throws.
            /// </summary>
            public void Dispose() { }
        }

        public struct MeshData
        {
            readonly Mesh m;
            internal MeshData(Mesh mesh) { m = mesh; }
            public int vertexCount => m.vertexCount;
            public int subMeshCount => m.subMeshCount;
            public IndexFormat indexFormat => m.indexFormat;
            public bool HasVertexAttribute(VertexAttribute attr) { return m.Has(attr); }
            public SubMeshDescriptor GetSubMesh(int index) { return m.GetSubMesh(index); }
            public void GetVertices(NativeArray<Vector3> outVertices) { outVertices.CopyFrom(m.m_vertices); }
            public void GetNormals(NativeArray<Vector3> outNormals) { outNormals.CopyFrom(m.m_normals); }
            public void GetTangents(NativeArray<Vector4> outTangents) { outTangents.CopyFrom(m.m_tangents); }
            public void GetColors(NativeArray<Color> outColors) { outColors.CopyFrom(m.m_colors); }
            public void GetUVs(int channel, NativeArray<Vector2> outUVs) { outUVs.CopyFrom(m.m_uvs[channel] ?? new Vector2[0]); }
            public void GetIndices(NativeArray<int> outIndices, int submesh, bool applyBaseVertex = true) { outIndices.CopyFrom(m.GetIndices(submesh, applyBaseVertex)); }
        }
    }

    public sealed class GraphicsBuffer : IDisposable
    {
        readonly byte[] m_data;
        internal GraphicsBuffer(byte[] data, int count, int stride) { m_data = data; this.count = count; this.stride = stride; }
        public int count { get; }
        public int stride { get; }
        public bool IsValid() { return m_data != null; }
        public void GetData(Array data) { Buffer.BlockCopy(m_data, 0, data, 0, Math.Min(m_data.Length, Buffer.ByteLength(data))); }
        /// <summary>
        /// Release and Dispose are no-ops here, and the byte array stays valid. In Unity they free
        /// the GPU buffer, and the buffer cannot be used after that.
        /// </summary>
        public void Release() { }
        public void Dispose() { }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
    public enum VertexAttribute { Position, Normal, Tangent, Color, TexCoord0, TexCoord1, TexCoord2, TexCoord3, TexCoord4, TexCoord5, TexCoord6, TexCoord7, BlendWeight, BlendIndices }
    public enum VertexAttributeFormat { Float32, Float16, UNorm8, SNorm8, UNorm16, SNorm16, UInt8, SInt8, UInt16, SInt16, UInt32, SInt32 }

    public struct SubMeshDescriptor
    {
        public SubMeshDescriptor(int indexStart, int indexCount, MeshTopology topology = MeshTopology.Triangles)
        {
            this.indexStart = indexStart; this.indexCount = indexCount; this.topology = topology;
            baseVertex = firstVertex = vertexCount = 0; bounds = new Bounds();
        }
        public int indexStart { get; set; }
        public int indexCount { get; set; }
        public MeshTopology topology { get; set; }
        public int baseVertex { get; set; }
        public int firstVertex { get; set; }
        public int vertexCount { get; set; }
        public Bounds bounds { get; set; }
    }
}

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
    public enum NativeArrayOptions { UninitializedMemory, ClearMemory }

    public struct NativeArray<T> : IDisposable where T : struct
    {
        T[] m_array;
        /// <summary>
        /// The allocator and options arguments are ignored in this stub, so the array is always
        /// zero-filled. In Unity, UninitializedMemory leaves the contents undefined.
        /// </summary>
        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory) { m_array = new T[length]; }
        public NativeArray(T[] array, Allocator allocator) { m_array = (T[])array.Clone(); }
        public int Length => m_array.Length;
        public T this[int index] { get { return m_array[index]; } set { m_array[index] = value; } }
        public void CopyFrom(T[] array)
        {
            if (array.Length != m_array.Length) throw new ArgumentException("source and destination length must be the same");
            Array.Copy(array, m_array, array.Length);
        }
        public void CopyTo(T[] array) { Array.Copy(m_array, array, m_array.Length); }
        public T[] ToArray() { return (T[])m_array.Clone(); }
        public void Dispose() { if (m_array == null) throw new ObjectDisposedException("NativeArray"); m_array = null; }
    }
}
