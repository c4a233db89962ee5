/*
 * Copies a Unity mesh's vertices, normals, first UV channel, tangents and per-submesh triangle
 * indices into plain serializable arrays, and rebuilds a new Mesh from them. The constructor uses
 * Mesh.AcquireReadOnlyMeshData on readable meshes. It falls back to the Mesh property getters when
 * the mesh is not readable or any step of that path throws. ToMesh is the reverse path: it picks
 * the index format from the vertex count, sets only attributes that hold data, then lays out the
 * submeshes. Missing attributes arrive as null from the MeshData path or possibly as empty arrays
 * from the property path, and ToMesh treats both as absent.
 */
using System;
using UnityEngine;

namespace ValheimEngineOptimizer.Modules
{
    /// <summary>
    /// 一个可序列化的网格结构体
    /// </summary>
    [Serializable]
    public class SerializableMesh
    {
        public string Name;
        public Vector3[] Vertices;
        public Vector3[] Normals;
        public Vector2[] UV;
        public Vector4[] Tangents;
        public int[][] SubMeshTriangles;

        /// <summary>
        /// The parameterless constructor leaves every field null, and ToMesh then yields an empty
        /// mesh with no submeshes.
        /// </summary>
        public SerializableMesh() { }

        /// <summary>
        /// 从原始网格提取出结构化数据
        /// </summary>
        public SerializableMesh(Mesh mesh)
        {
            // Name is set before the branch so both extraction paths keep it.
            Name = mesh.name;
            
            // 如果网格是可读的，通过MeshData进行高效数据提取
            // 如果不可读或提取失败，则退化为直接读取属性
            if (mesh.isReadable)
            {
                try
                {
                    // Only one mesh is passed in, so the returned array holds a single entry at
                    // index 0; the using block releases it on both return and throw.
                    using (Mesh.MeshDataArray dataArray = Mesh.AcquireReadOnlyMeshData(mesh))
                    {
                        Mesh.MeshData data = dataArray[0];
                        
                        // 1. 顶点坐标
                        int vertexCount = data.vertexCount;
                        Vertices = new Vector3[vertexCount];
                        // Temp native buffers are filled from the MeshData and then copied into
                        // managed arrays, because only the managed arrays are stored in the
                        // fields.
                        Unity.Collections.NativeArray<Vector3> nativeVerts = new Unity.Collections.NativeArray<Vector3>(vertexCount, Unity.Collections.Allocator.Temp, Unity.Collections.NativeArrayOptions.UninitializedMemory);
                        data.GetVertices(nativeVerts);
                        nativeVerts.CopyTo(Vertices);
                        nativeVerts.Dispose();

                        // 2. 法线
                        if (data.HasVertexAttribute(UnityEngine.Rendering.VertexAttribute.Normal))
                        {
                            Normals = new Vector3[vertexCount];
                            Unity.Collections.NativeArray<Vector3> nativeNormals = new Unity.Collections.NativeArray<Vector3>(vertexCount, Unity.Collections.Allocator.Temp, Unity.Collections.NativeArrayOptions.UninitializedMemory);
                            data.GetNormals(nativeNormals);
                            nativeNormals.CopyTo(Normals);
                            nativeNormals.Dispose();
                        }

                        // 3. UV坐标 (通道0)
                        if (data.HasVertexAttribute(UnityEngine.Rendering.VertexAttribute.TexCoord0))
                        {
                            UV = new Vector2[vertexCount];
                            Unity.Collections.NativeArray<Vector2> nativeUV = new Unity.Collections.NativeArray<Vector2>(vertexCount, Unity.Collections.Allocator.Temp, Unity.Collections.NativeArrayOptions.UninitializedMemory);
                            data.GetUVs(0, nativeUV);
                            nativeUV.CopyTo(UV);
                            nativeUV.Dispose();
                        }

                        // 4. 切线
                        if (data.HasVertexAttribute(UnityEngine.Rendering.VertexAttribute.Tangent))
                        {
                            Tangents = new Vector4[vertexCount];
                            Unity.Collections.NativeArray<Vector4> nativeTangents = new Unity.Collections.NativeArray<Vector4>(vertexCount, Unity.Collections.Allocator.Temp, Unity.Collections.NativeArrayOptions.UninitializedMemory);
                            data.GetTangents(nativeTangents);
                            nativeTangents.CopyTo(Tangents);
                            nativeTangents.Dispose();
                        }

                        // 5. 子网格三角形索引
                        SubMeshTriangles = new int[data.subMeshCount][];
                        for (int sm = 0; sm < data.subMeshCount; sm++)
                        {
                            UnityEngine.Rendering.SubMeshDescriptor desc = data.GetSubMesh(sm);
                            SubMeshTriangles[sm] = new int[desc.indexCount];
                            Unity.Collections.NativeArray<int> nativeTriangles = new Unity.Collections.NativeArray<int>(desc.indexCount, Unity.Collections.Allocator.Temp, Unity.Collections.NativeArrayOptions.UninitializedMemory);
                            // Passing true applies the submesh base vertex, so the stored indices
                            // point straight into Vertices.
                            data.GetIndices(nativeTriangles, sm, true);
                            nativeTriangles.CopyTo(SubMeshTriangles[sm]);
                            nativeTriangles.Dispose();
                        }
                        // Returning here skips the fallback, so the property getters run only when
                        // this path was not taken or threw.
                        return;
                    }
                }
                catch
                {
                }
            }

            // 降级方案：使用属性获取，虽然在主线程会有轻微卡顿但兼容全部网格
            Vertices = mesh.vertices;
            Normals = mesh.normals;
            UV = mesh.uv;
            Tangents = mesh.tangents;
            SubMeshTriangles = new int[mesh.subMeshCount][];
            for (int i = 0; i < mesh.subMeshCount; i++)
            {
                SubMeshTriangles[i] = mesh.GetTriangles(i);
            }
        }

        /// <summary>
        /// 将结构体还原成实际可挂载使用的高性能Mesh对象
        /// </summary>
        public Mesh ToMesh()
        {
            Mesh m = new Mesh
            {
                name = Name,
                indexFormat = (Vertices != null && Vertices.Length > 65535) ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16
            };

            // Vertices go first, since the normal, UV and tangent counts and the triangle indices
            // are checked against the vertex count.
            if (Vertices != null && Vertices.Length > 0) m.SetVertices(Vertices);
            if (Normals != null && Normals.Length > 0) m.SetNormals(Normals);
            if (UV != null && UV.Length > 0) m.SetUVs(0, UV);
            if (Tangents != null && Tangents.Length > 0) m.SetTangents(Tangents);

            if (SubMeshTriangles != null)
            {
                // The submesh count is set before SetTriangles so that each index i already
                // exists.
                m.subMeshCount = SubMeshTriangles.Length;
                for (int i = 0; i < SubMeshTriangles.Length; i++)
                {
                    m.SetTriangles(SubMeshTriangles[i], i, true);
                }
            }

            // Bounds are recomputed once all vertices and submeshes are in place.
            m.RecalculateBounds();
            return m;
        }
    }
}
