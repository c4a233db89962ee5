// Stand-in for the Unity engine (no rendering): runtime static batching.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class StaticBatchingUtility
    {
        // The meshes of the given objects are merged in world space into one mesh (one sub-mesh per
        // part), which their filters then share; like the engine's, it is no longer readable. Each
        // renderer keeps its material, property blocks and world bounds; nothing is re-parented.
        public static void Combine(GameObject[] gos, GameObject staticBatchRoot)
        {
            var parts = new List<CombineInstance>();
            var filters = new List<MeshFilter>();
            foreach (GameObject go in gos)
            {
                if (go == null || !go.activeInHierarchy) continue;
                var f = go.GetComponent<MeshFilter>();
                var r = go.GetComponent<MeshRenderer>();
                if (f == null || r == null || !r.enabled || r.isPartOfStaticBatch || f.sharedMesh == null || !f.sharedMesh.isReadable) continue;
                Matrix4x4 m = go.transform.localToWorldMatrix;
                for (int s = 0; s < f.sharedMesh.subMeshCount; s++) parts.Add(new CombineInstance { mesh = f.sharedMesh, subMeshIndex = s, transform = m });
                filters.Add(f);
            }
            if (filters.Count == 0) return;
            var combined = new Mesh { name = "Combined Mesh (root: " + (staticBatchRoot != null ? staticBatchRoot.name : "scene") + ")" };
            combined.CombineMeshes(parts.ToArray(), false, true);
            combined.UploadMeshData(true);
            foreach (MeshFilter f in filters)
            {
                var r = f.GetComponent<MeshRenderer>();
                r.m_batchBounds = r.bounds;
                r.isPartOfStaticBatch = true;
                f.sharedMesh = combined;
                f.gameObject.isStatic = true;
            }
        }
    }
}
