/*
 * Reduces a mesh toward a given fraction of its triangles by collapsing edges ranked with plane
 * quadric error, blending normals, UVs and tangents as vertices merge. Simplify first welds
 * coincident vertices into unique positions, so topology works on unique indices while the
 * original indices keep the attributes. Up to ten passes follow: RebuildReferences lists each
 * unique vertex's triangles, RecalculateQuadrics refreshes the error matrices on even passes,
 * CalculateEdgeError scores and places collapses, and WouldFlip rejects collapses that turn a
 * neighbouring face over. Vertices on open borders are pinned or penalised. Per-thread scratch
 * collections are reused between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Concurrent;
using UnityEngine;
using UnityEngine.Rendering;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System.Security.Cryptography;

namespace ValheimEngineOptimizer.Modules
{
    public static class MeshSimplifier
    {
        /// <summary>
        /// Each thread gets its own copy, null on first use there. Simplify creates or clears each
        /// one before use, so they carry no data between calls and only save reallocations.
        /// </summary>
        [ThreadStatic]
        private static Dictionary<GridKey, int> _weldMapCache;
        [ThreadStatic]
        private static List<Vector3> _uniquePositionsCache;
        [ThreadStatic]
        private static List<SimplifierTriangle> _trianglesCache;
        [ThreadStatic]
        private static Dictionary<long, int> _edgeCountsCache;
        [ThreadStatic]
        private static List<int> _sortedTrianglesCache;

        /// <summary>
        /// quality is the fraction of triangles to keep. The same instance is returned, not a copy,
        /// when quality is at or above 1, vertices are missing or there are fewer than 12 vertices;
        /// a null mesh gives null.
        /// </summary>
        public static SerializableMesh Simplify(SerializableMesh original, float quality)
        {
            if (original == null) return null;
            if (quality >= 1.0f || original.Vertices == null || original.Vertices.Length < 12) return original;

            int targetTriangles = 0;
            // Triangles are counted as indices / 3 per submesh, then scaled and floored, with a
            // minimum of 4: 300 triangles at 0.25 give 75, and 10 triangles at 0.1 give 4.
            for (int s = 0; s < original.SubMeshTriangles.Length; s++) targetTriangles += original.SubMeshTriangles[s].Length / 3;
            targetTriangles = Mathf.Max(4, (int)(targetTriangles * quality));

            // Collapses write into these copies, so the input mesh stays unchanged.
            Vector3[] origPos = (Vector3[])original.Vertices.Clone();
            Vector3[] origNorm = original.Normals != null ? (Vector3[])original.Normals.Clone() : null;
            Vector2[] origUV = original.UV != null ? (Vector2[])original.UV.Clone() : null;
            Vector4[] origTan = original.Tangents != null ? (Vector4[])original.Tangents.Clone() : null;

            if (_weldMapCache == null) _weldMapCache = new Dictionary<GridKey, int>(1024);
            else _weldMapCache.Clear();

            if (_uniquePositionsCache == null) _uniquePositionsCache = new List<Vector3>(original.Vertices.Length);
            else _uniquePositionsCache.Clear();

            int[] vertexToUnique = new int[origPos.Length];
            // Welding snaps each position to a grid of 0.0001 cells and searches the 27 cells
            // around it for a stored unique position no farther than one cell width; the first
            // match wins. Split vertices at one point, such as UV seams, thus share one unique
            // index and collapse together.
            float gridSize = 0.0001f;
            float gridSizeSqr = gridSize * gridSize;

            for (int i = 0; i < origPos.Length; i++)
            {
                Vector3 p = origPos[i];
                int ix = Mathf.RoundToInt(p.x / gridSize);
                int iy = Mathf.RoundToInt(p.y / gridSize);
                int iz = Mathf.RoundToInt(p.z / gridSize);
                int foundIdx = -1;
                for (int dx = -1; dx <= 1 && foundIdx == -1; dx++)
                {
                    for (int dy = -1; dy <= 1 && foundIdx == -1; dy++)
                    {
                        for (int dz = -1; dz <= 1 && foundIdx == -1; dz++)
                        {
                            GridKey key = new GridKey(ix + dx, iy + dy, iz + dz);
                            if (_weldMapCache.TryGetValue(key, out int idx))
                            {
                                // break only leaves the dz loop; the foundIdx checks in the outer
                                // loop conditions end the other two loops.
                                if ((_uniquePositionsCache[idx] - p).sqrMagnitude <= gridSizeSqr) { foundIdx = idx; break; }
                            }
                        }
                    }
                }
                if (foundIdx == -1)
                {
                    foundIdx = _uniquePositionsCache.Count;
                    _uniquePositionsCache.Add(p);
                    // A new unique position is registered only under its own cell key.
                    _weldMapCache[new GridKey(ix, iy, iz)] = foundIdx;
                }
                vertexToUnique[i] = foundIdx;
            }

            // Inverse of vertexToUnique: for each unique index, the list of original vertices
            // welded into it. Collapses move entries from the removed vertex's list to the
            // survivor's.
            var uniqueOriginalToVertices = new List<int>[_uniquePositionsCache.Count];
            for (int i = 0; i < uniqueOriginalToVertices.Length; i++) uniqueOriginalToVertices[i] = new List<int>();
            for (int i = 0; i < vertexToUnique.Length; i++) uniqueOriginalToVertices[vertexToUnique[i]].Add(i);

            if (_trianglesCache == null) _trianglesCache = new List<SimplifierTriangle>(targetTriangles * 2);
            else _trianglesCache.Clear();

            for (int s = 0; s < original.SubMeshTriangles.Length; s++)
            {
                int[] subTris = original.SubMeshTriangles[s];
                for (int i = 0; i < subTris.Length; i += 3)
                {
                    // Trailing indices that don't form a whole triangle, and triangles with
                    // out-of-range indices, are skipped here, so they are absent from the result.
                    if (i + 2 >= subTris.Length) continue;
                    int idx0 = subTris[i], idx1 = subTris[i + 1], idx2 = subTris[i + 2];
                    if (idx0 < 0 || idx0 >= origPos.Length || idx1 < 0 || idx1 >= origPos.Length || idx2 < 0 || idx2 >= origPos.Length) continue;
                    SimplifierTriangle t = new SimplifierTriangle { SubmeshIndex = s };
                    t.V[0] = idx0; t.V[1] = idx1; t.V[2] = idx2;
                    t.U[0] = vertexToUnique[idx0]; t.U[1] = vertexToUnique[idx1]; t.U[2] = vertexToUnique[idx2];
                    _trianglesCache.Add(t);
                }
            }

            // Edges are counted by unique index, so an edge that is split only by a seam still
            // counts as shared by its two triangles and is not a border.
            if (_edgeCountsCache == null) _edgeCountsCache = new Dictionary<long, int>(1024);
            else _edgeCountsCache.Clear();
            foreach (var t in _trianglesCache)
            {
                for (int i = 0; i < 3; i++)
                {
                    long key = GetEdgeKey(t.U[i], t.U[(i + 1) % 3]);
                    _edgeCountsCache[key] = _edgeCountsCache.TryGetValue(key, out int count) ? count + 1 : 1;
                }
            }
            int[] uniqueBoundaryFlags = new int[_uniquePositionsCache.Count];
            foreach (var ec in _edgeCountsCache)
            {
                // An edge used by exactly one triangle lies on an open border, and both of its
                // ends are flagged. The key is split back into the two indices that GetEdgeKey
                // packed.
                if (ec.Value == 1)
                {
                    int u1 = (int)(ec.Key >> 32), u2 = (int)(ec.Key & 0xFFFFFFFF);
                    if (u1 >= 0 && u1 < uniqueBoundaryFlags.Length) uniqueBoundaryFlags[u1] = 1;
                    if (u2 >= 0 && u2 < uniqueBoundaryFlags.Length) uniqueBoundaryFlags[u2] = 1;
                }
            }

            // Quadrics are rebuilt from current positions on even passes; on odd passes they keep
            // the sums added by collapses in the previous pass.
            SymmetricMatrix[] uniqueQuadrics = new SymmetricMatrix[_uniquePositionsCache.Count];
            int removedCount = 0;

            if (_sortedTrianglesCache == null) _sortedTrianglesCache = new List<int>(_trianglesCache.Count);

            for (int iter = 0; iter < 10; iter++)
            {
                // References are rebuilt at the start of each pass because collapses change U and
                // Deleted. Within a pass they go stale, which is why uniqueUntouched lets each
                // unique vertex take part in at most one collapse per pass.
                RebuildReferences(_trianglesCache, _uniquePositionsCache.Count, out var refs, out var vertexRefs, out var vertexRefCounts);

                if (iter % 2 == 0)
                    RecalculateQuadrics(_uniquePositionsCache, _trianglesCache, uniqueQuadrics);

                foreach (var t in _trianglesCache)
                {
                    if (t.Deleted) continue;
                    t.Err[0] = CalculateEdgeError(t.U[0], t.U[1], _uniquePositionsCache, uniqueQuadrics, uniqueBoundaryFlags, out _);
                    t.Err[1] = CalculateEdgeError(t.U[1], t.U[2], _uniquePositionsCache, uniqueQuadrics, uniqueBoundaryFlags, out _);
                    t.Err[2] = CalculateEdgeError(t.U[2], t.U[0], _uniquePositionsCache, uniqueQuadrics, uniqueBoundaryFlags, out _);
                    // Err[3], the triangle's cheapest edge, is the sort key, so triangles are
                    // visited from the cheapest possible collapse upward.
                    t.Err[3] = Math.Min(t.Err[0], Math.Min(t.Err[1], t.Err[2]));
                }

                _sortedTrianglesCache.Clear();
                for (int i = 0; i < _trianglesCache.Count; i++)
                    if (!_trianglesCache[i].Deleted) _sortedTrianglesCache.Add(i);

                _sortedTrianglesCache.Sort((a, b) => _trianglesCache[a].Err[3].CompareTo(_trianglesCache[b].Err[3]));

                bool[] uniqueUntouched = new bool[_uniquePositionsCache.Count];
                for (int i = 0; i < uniqueUntouched.Length; i++) uniqueUntouched[i] = true;

                int collapsedInIter = 0;
                for (int sortedIdx = 0; sortedIdx < _sortedTrianglesCache.Count; sortedIdx++)
                {
                    int triIdx = _sortedTrianglesCache[sortedIdx];
                    var t = _trianglesCache[triIdx];
                    if (t.Deleted) continue;

                    // side i names the edge from U[i] to U[(i+1)%3]; it moves to 1 or 2 only when
                    // that edge's error is strictly lower than both others.
                    int side = 0;
                    if (t.Err[1] < t.Err[0] && t.Err[1] < t.Err[2]) side = 1;
                    if (t.Err[2] < t.Err[0] && t.Err[2] < t.Err[1]) side = 2;

                    int u1 = t.U[side], u2 = t.U[(side + 1) % 3];
                    // Skips edges whose ends have already merged, and ends moved earlier in this
                    // pass, whose references and quadrics no longer match.
                    if (u1 == u2 || !uniqueUntouched[u1] || !uniqueUntouched[u2]) continue;

                    // After the swap, a lone border end is always u2, which CalculateEdgeError
                    // keeps in place. The interior end u1 survives but moves onto the border
                    // point, and the border flag is carried over below.
                    if (uniqueBoundaryFlags[u1] == 1 && uniqueBoundaryFlags[u2] == 0) { int temp = u1; u1 = u2; u2 = temp; }

                    // Called again, in the possibly swapped order, only to get the target
                    // position; the returned error is not needed.
                    CalculateEdgeError(u1, u2, _uniquePositionsCache, uniqueQuadrics, uniqueBoundaryFlags, out var optimalPos);

                    // Both ends move to optimalPos, so the triangles that touch u2 and those that
                    // touch u1 at the start of this pass are checked.
                    if (!WouldFlip(u1, u2, optimalPos, _uniquePositionsCache, _trianglesCache, refs, vertexRefs, vertexRefCounts[u2]) &&
                        !WouldFlip(u2, u1, optimalPos, _uniquePositionsCache, _trianglesCache, refs, vertexRefs, vertexRefCounts[u1]))
                    {
                        uniqueQuadrics[u1] += uniqueQuadrics[u2];
                        // The survivor takes over a removed border vertex's pin.
                        uniqueBoundaryFlags[u1] |= uniqueBoundaryFlags[u2];
                        // Both ends are closed for the rest of this pass.
                        uniqueUntouched[u1] = false; uniqueUntouched[u2] = false;

                        // lerpFactor is where optimalPos projects onto the edge from u1 (0) to u2
                        // (1), clamped to 0..1. With u1 at (0,0,0), u2 at (2,0,0) and optimalPos
                        // at (0.5,1,0), the dot is 1 and edgeSqr is 4, giving 0.25. Edges with a
                        // squared length up to 1e-6 use 0.5.
                        float lerpFactor = 0.5f;
                        Vector3 p1 = _uniquePositionsCache[u1];
                        Vector3 edge = _uniquePositionsCache[u2] - p1;
                        float edgeSqr = edge.sqrMagnitude;
                        if (edgeSqr > 1e-6f) lerpFactor = Mathf.Clamp01(Vector3.Dot(optimalPos - p1, edge) / edgeSqr);
                        _uniquePositionsCache[u1] = optimalPos;

                        // The rewrite below runs only when both unique vertices own original
                        // vertices. sV[0] is the reference vertex whose normal, UV and tangent
                        // each of u2's vertices is blended against.
                        var sV = uniqueOriginalToVertices[u1];
                        var dV = uniqueOriginalToVertices[u2];

                        if (sV.Count > 0 && dV.Count > 0)
                        {
                            int refV = sV[0];
                            foreach (int v in dV)
                            {
                                origPos[v] = optimalPos;
                                if (origNorm != null && refV < origNorm.Length && v < origNorm.Length) origNorm[v] = Vector3.Normalize(Vector3.Lerp(origNorm[refV], origNorm[v], lerpFactor));
                                if (origUV != null && refV < origUV.Length && v < origUV.Length) origUV[v] = Vector2.Lerp(origUV[refV], origUV[v], lerpFactor);
                                if (origTan != null && refV < origTan.Length && v < origTan.Length)
                                {
                                    Vector4 ta = origTan[refV], tb = origTan[v];
                                    Vector3 inV = Vector3.Normalize(Vector3.Lerp(new Vector3(ta.x, ta.y, ta.z), new Vector3(tb.x, tb.y, tb.z), lerpFactor));
                                    // The tangent's w, its handedness sign, is taken from the
                                    // reference vertex rather than blended.
                                    origTan[v] = new Vector4(inV.x, inV.y, inV.z, ta.w);
                                }
                                sV.Add(v);
                            }

                            // All original vertices of the merged point now share optimalPos, u1's
                            // own included.
                            foreach (int v in sV) origPos[v] = optimalPos;
                            dV.Clear();

                            // Update just the triangles involved to keep them synced
                            int u2Refs = vertexRefCounts[u2];
                            // Each triangle that used u2, according to the pass-start references,
                            // is pointed at u1, and at sV[0] for its attributes.
                            for (int rIdx = 0; rIdx < u2Refs; rIdx++)
                            {
                                int refAddr = vertexRefs[u2] + rIdx;
                                if (refAddr < 0 || refAddr >= refs.Length) continue;
                                var r = refs[refAddr];
                                if (r.Tid < 0 || r.Tid >= _trianglesCache.Count) continue;
                                var tri = _trianglesCache[r.Tid];
                                if (tri.Deleted) continue;

                                tri.U[r.Tvertex] = u1;
                                tri.V[r.Tvertex] = sV[0];
                            }

                            // Triangles that held the collapsed edge now have two equal corners
                            // and are deleted. Only triangles that touched u2 can be affected,
                            // since no other triangle's U changed.
                            for (int rIdx = 0; rIdx < u2Refs; rIdx++)
                            {
                                int refAddr = vertexRefs[u2] + rIdx;
                                if (refAddr < 0 || refAddr >= refs.Length) continue;
                                var r = refs[refAddr];
                                if (r.Tid < 0 || r.Tid >= _trianglesCache.Count) continue;
                                var tri = _trianglesCache[r.Tid];
                                if (tri.Deleted) continue;

                                if (tri.U[0] == tri.U[1] || tri.U[1] == tri.U[2] || tri.U[2] == tri.U[0])
                                {
                                    tri.Deleted = true;
                                    removedCount++;
                                }
                            }
                            collapsedInIter++;
                            // Stops as soon as the live triangle count reaches the target:
                            // starting from 300 with a target of 75, that is once removedCount
                            // reaches 225.
                            if (_trianglesCache.Count - removedCount <= targetTriangles) break;
                        }
                    }
                }
                // A pass with no collapse means no edge remains that passes the flip test, so
                // later passes would do nothing; a reached target also ends the passes.
                if (collapsedInIter == 0 || _trianglesCache.Count - removedCount <= targetTriangles) break;
            }

            // Build Final Mesh
            var newV = new List<Vector3>();
            // Attribute lists exist only when the input had that attribute, so origNorm, origUV
            // and origTan are non-null wherever the matching list is used.
            var newN = original.Normals != null ? new List<Vector3>() : null;
            var newU = original.UV != null ? new List<Vector2>() : null;
            var newT = original.Tangents != null ? new List<Vector4>() : null;
            // vMap compacts the vertices: each original vertex still used by a live triangle gets
            // the next new index the first time it is met, and unused vertices are dropped.
            var vMap = new int[origPos.Length];
            for (int i = 0; i < vMap.Length; i++) vMap[i] = -1;

            var sTris = new List<int>[original.SubMeshTriangles.Length];
            for (int i = 0; i < sTris.Length; i++) sTris[i] = new List<int>();

            foreach (var t in _trianglesCache)
            {
                if (t.Deleted) continue;
                for (int i = 0; i < 3; i++)
                {
                    int oldV = t.V[i];
                    int nID = vMap[oldV];
                    if (nID == -1)
                    {
                        nID = newV.Count;
                        vMap[oldV] = nID;
                        newV.Add(origPos[oldV]);
                        // When an attribute array is shorter than the vertex array, the missing
                        // entries fall back to up, zero and zero.
                        if (newN != null) newN.Add(oldV < origNorm.Length ? origNorm[oldV] : Vector3.up);
                        if (newU != null) newU.Add(oldV < origUV.Length ? origUV[oldV] : Vector2.zero);
                        if (newT != null) newT.Add(oldV < origTan.Length ? origTan[oldV] : Vector4.zero);
                    }
                    sTris[t.SubmeshIndex].Add(nID);
                }
            }

            // The submesh count is kept even when every triangle of a submesh was removed, which
            // leaves an empty index array.
            var finalSubTris = new int[original.SubMeshTriangles.Length][];
            for (int i = 0; i < finalSubTris.Length; i++) finalSubTris[i] = sTris[i].ToArray();

            return new SerializableMesh
            {
                Name = original.Name + "_LOD",
                Vertices = newV.ToArray(),
                Normals = newN?.ToArray(),
                UV = newU?.ToArray(),
                Tangents = newT?.ToArray(),
                SubMeshTriangles = finalSubTris
            };
        }

        /// <summary>
        /// Orders the pair so that both directions give one key, with the smaller index in the high
        /// 32 bits and the larger, as unsigned, in the low bits: (5,3) and (3,5) both give (3
        /// &lt;&lt; 32) | 5.
        /// </summary>
        private static long GetEdgeKey(int u1, int u2) => u1 < u2 ? ((long)u1 << 32) | (uint)u2 : ((long)u2 << 32) | (uint)u1;

        /// <summary>
        /// Zeroes every quadric, then adds each live triangle's plane quadric to all three of its
        /// corners; the quadric is built from the unit normal n and the offset d = -n·p0. The
        /// normal is also stored on the triangle. A zero-area triangle normalises to a zero vector
        /// and adds nothing.
        /// </summary>
        private static void RecalculateQuadrics(List<Vector3> uniquePositions, List<SimplifierTriangle> triangles, SymmetricMatrix[] uniqueQuadrics)
        {
            for (int i = 0; i < uniqueQuadrics.Length; i++) uniqueQuadrics[i] = new SymmetricMatrix(0);
            foreach (var t in triangles)
            {
                if (t.Deleted) continue;
                Vector3 p0 = uniquePositions[t.U[0]], p1 = uniquePositions[t.U[1]], p2 = uniquePositions[t.U[2]];
                Vector3 normal = Vector3.Cross(p1 - p0, p2 - p0).normalized;
                t.Normal = normal;
                SymmetricMatrix m = new SymmetricMatrix(normal.x, normal.y, normal.z, -Vector3.Dot(normal, p0));
                uniqueQuadrics[t.U[0]] += m; uniqueQuadrics[t.U[1]] += m; uniqueQuadrics[t.U[2]] += m;
            }
        }

        /// <summary>
        /// Builds a flat adjacency list over live triangles: per-vertex counts, a running sum that
        /// gives each vertex its start offset, then (triangle, corner) pairs filled in triangle
        /// order. With counts [2, 1, 3], vertexRefs is [0, 2, 3] and refs has 6 slots, vertex 2
        /// owning refs[3..5].
        /// </summary>
        private static void RebuildReferences(List<SimplifierTriangle> triangles, int uniqueVertexCount, out SimplifierRef[] refs, out int[] vertexRefs, out int[] vertexCounts)
        {
            vertexCounts = new int[uniqueVertexCount];
            foreach (var t in triangles)
                if (!t.Deleted) { vertexCounts[t.U[0]]++; vertexCounts[t.U[1]]++; vertexCounts[t.U[2]]++; }

            vertexRefs = new int[uniqueVertexCount];
            int total = 0;
            for (int i = 0; i < uniqueVertexCount; i++) { vertexRefs[i] = total; total += vertexCounts[i]; }

            refs = new SimplifierRef[total];
            int[] currentOffset = new int[uniqueVertexCount];
            for (int i = 0; i < triangles.Count; i++)
            {
                var t = triangles[i];
                if (t.Deleted) continue;
                for (int j = 0; j < 3; j++)
                {
                    int uIdx = t.U[j], refAddr = vertexRefs[uIdx] + currentOffset[uIdx];
                    refs[refAddr] = new SimplifierRef { Tid = i, Tvertex = j };
                    currentOffset[uIdx]++;
                }
            }
        }

        private struct GridKey : IEquatable<GridKey>
        {
            public readonly int X, Y, Z;
            public GridKey(int x, int y, int z) { X = x; Y = y; Z = z; }
            public bool Equals(GridKey other) => X == other.X && Y == other.Y && Z == other.Z;
            public override bool Equals(object obj) => obj is GridKey other && Equals(other);
            /// <summary>
            /// Combines the three cell coordinates; overflow wraps in the default unchecked
            /// context.
            /// </summary>
            public override int GetHashCode() => ((X * 31 + Y) * 31 + Z);
        }

        /// <summary>
        /// Holds the ten distinct entries of a symmetric 4x4 quadric, upper triangle row by row.
        /// The four-argument constructor is the outer product of the plane (a, b, c, d) with
        /// itself.
        /// </summary>
        private struct SymmetricMatrix
        {
            public double m0, m1, m2, m3, m4, m5, m6, m7, m8, m9;
            public SymmetricMatrix(double c) { m0 = m1 = m2 = m3 = m4 = m5 = m6 = m7 = m8 = m9 = c; }
            public SymmetricMatrix(double a, double b, double c, double d)
            {
                m0 = a * a; m1 = a * b; m2 = a * c; m3 = a * d;
                m4 = b * b; m5 = b * c; m6 = b * d;
                m7 = c * c; m8 = c * d;
                m9 = d * d;
            }
            public static SymmetricMatrix operator +(SymmetricMatrix a, SymmetricMatrix b) => new SymmetricMatrix { m0 = a.m0 + b.m0, m1 = a.m1 + b.m1, m2 = a.m2 + b.m2, m3 = a.m3 + b.m3, m4 = a.m4 + b.m4, m5 = a.m5 + b.m5, m6 = a.m6 + b.m6, m7 = a.m7 + b.m7, m8 = a.m8 + b.m8, m9 = a.m9 + b.m9 };
            /// <summary>
            /// Evaluates vᵀQv with v = (x, y, z, 1), doubling the off-diagonal terms; for summed
            /// plane quadrics with unit normals, this is the sum of squared distances to those
            /// planes.
            /// </summary>
            public double Value(Vector3 v) => (m0 * v.x * v.x + 2 * m1 * v.x * v.y + 2 * m2 * v.x * v.z + 2 * m3 * v.x) +
                                             (m4 * v.y * v.y + 2 * m5 * v.y * v.z + 2 * m6 * v.y) +
                                             (m7 * v.z * v.z + 2 * m8 * v.z) + m9;
        }

        /// <summary>
        /// A class, so that changes made through foreach variables and list lookups land on the
        /// stored triangle. U holds unique indices for topology, V holds original indices for
        /// attributes, and Err holds the three edge errors plus their minimum in Err[3].
        /// </summary>
        private class SimplifierTriangle
        {
            public int[] U = new int[3];
            public int[] V = new int[3];
            public double[] Err = new double[4];
            public bool Deleted;
            public int SubmeshIndex;
            public Vector3 Normal;
        }

        /// <summary>
        /// Tid indexes the triangle list; Tvertex is the corner (0 to 2) where the vertex sits.
        /// </summary>
        private struct SimplifierRef { public int Tid; public int Tvertex; }

        /// <summary>
        /// When both ends are on the border, the edge collapses to its midpoint at double error.
        /// When one end is, that end stays fixed and the error is multiplied by 10, so such edges
        /// sort after comparable interior ones. Otherwise the position comes from the merged
        /// quadric.
        /// </summary>
        private static double CalculateEdgeError(int u1, int u2, List<Vector3> uniquePositions, SymmetricMatrix[] uniqueQuadrics, int[] uniqueBoundary, out Vector3 optimalPos)
        {
            SymmetricMatrix q = uniqueQuadrics[u1] + uniqueQuadrics[u2];
            bool b1 = u1 >= 0 && u1 < uniqueBoundary.Length && uniqueBoundary[u1] == 1;
            bool b2 = u2 >= 0 && u2 < uniqueBoundary.Length && uniqueBoundary[u2] == 1;
            Vector3 p1 = uniquePositions[u1], p2 = uniquePositions[u2];

            if (b1 && b2)
            {
                optimalPos = (p1 + p2) * 0.5f;
                return q.Value(optimalPos) * 2.0;
            }

            if (b1) { optimalPos = p1; return q.Value(optimalPos) * 10.0; }
            if (b2) { optimalPos = p2; return q.Value(optimalPos) * 10.0; }

            return CalculateError(q, p1, p2, out optimalPos);
        }

        /// <summary>
        /// Uses the quadric's minimum when it can be solved; otherwise it picks the lowest-error
        /// point among the two ends and the midpoint, with ties going to v1 and then v2.
        /// </summary>
        private static double CalculateError(SymmetricMatrix q, Vector3 v1, Vector3 v2, out Vector3 result)
        {
            if (SolveOptimalVertex(q, out result)) return q.Value(result);
            Vector3 mid = (v1 + v2) * 0.5f;
            double e1 = q.Value(v1), e2 = q.Value(v2), em = q.Value(mid);
            double error = e1; result = v1;
            if (e2 < error) { error = e2; result = v2; }
            if (em < error) { error = em; result = mid; }
            return error;
        }

        private static bool SolveOptimalVertex(SymmetricMatrix q, out Vector3 result)
        {
            // Solves the 3x3 upper-left block against -(m3, m6, m8) by Cramer's rule. A
            // near-singular block, with |det| up to 1e-6 as when all planes are parallel, or any
            // NaN or infinite component, fails with Vector3.zero and sends the caller to the
            // fallback.
            double det = q.m0 * (q.m4 * q.m7 - q.m5 * q.m5) - q.m1 * (q.m1 * q.m7 - q.m5 * q.m2) + q.m2 * (q.m1 * q.m5 - q.m4 * q.m2);
            if (Math.Abs(det) > 1e-6)
            {
                double invDet = 1.0 / det;
                result.x = (float)(invDet * (-q.m3 * (q.m4 * q.m7 - q.m5 * q.m5) - q.m1 * (-q.m6 * q.m7 - q.m5 * -q.m8) + q.m2 * (-q.m6 * q.m5 - q.m4 * -q.m8)));
                result.y = (float)(invDet * (q.m0 * (-q.m6 * q.m7 - q.m5 * -q.m8) - -q.m3 * (q.m1 * q.m7 - q.m5 * q.m2) + q.m2 * (q.m1 * -q.m8 - -q.m6 * q.m2)));
                result.z = (float)(invDet * (q.m0 * (q.m4 * -q.m8 - q.m5 * -q.m6) - q.m1 * (q.m1 * -q.m8 - q.m2 * -q.m6) + -q.m3 * (q.m1 * q.m5 - q.m4 * q.m2)));

                if (float.IsNaN(result.x) || float.IsInfinity(result.x) || float.IsNaN(result.y) || float.IsInfinity(result.y) || float.IsNaN(result.z) || float.IsInfinity(result.z))
                {
                    result = Vector3.zero;
                    return false;
                }
                return true;
            }
            result = Vector3.zero; return false;
        }

        /// <summary>
        /// Checks the tCount live triangles around u2 listed in the pass-start references, skipping
        /// those that also contain u1, since they vanish in the collapse. A triangle counts as a
        /// flip when its normal, with u2 moved to newPos, has a dot below 0.1 with its current
        /// normal, a turn of roughly more than 84 degrees. A triangle that becomes degenerate
        /// normalises to zero and also counts.
        /// </summary>
        private static bool WouldFlip(int u1, int u2, Vector3 newPos, List<Vector3> uniquePositions, List<SimplifierTriangle> triangles, SimplifierRef[] refs, int[] vertexRefs, int tCount)
        {
            for (int i = 0; i < tCount; i++)
            {
                int refAddr = vertexRefs[u2] + i;
                if (refAddr < 0 || refAddr >= refs.Length) continue;
                var r = refs[refAddr];
                if (r.Tid < 0 || r.Tid >= triangles.Count) continue;
                var t = triangles[r.Tid];
                if (t.Deleted) continue;

                int side = r.Tvertex;
                int tu1 = t.U[(side + 1) % 3];
                int tu2 = t.U[(side + 2) % 3];
                if (tu1 == u1 || tu2 == u1) continue;

                if (tu1 < 0 || tu1 >= uniquePositions.Count || tu2 < 0 || tu2 >= uniquePositions.Count) continue;
                Vector3 v1 = uniquePositions[tu1], v2 = uniquePositions[tu2];
                Vector3 oldNorm = Vector3.Cross(v1 - uniquePositions[u2], v2 - uniquePositions[u2]).normalized;
                Vector3 newNorm = Vector3.Cross(v1 - newPos, v2 - newPos).normalized;
                if (Vector3.Dot(oldNorm, newNorm) < 0.1f) return true;
            }
            return false;
        }
    }
}
