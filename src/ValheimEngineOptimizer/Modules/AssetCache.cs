/*
 * Saves simplified LOD meshes for one prefab to a binary file under the BepInEx cache folder, and
 * reads them back. SaveLODsToCache writes a magic string, an entry count and, for each entry, a
 * renderer path followed by two meshes through WriteMesh. LoadLODsFromCache reads the same layout
 * through ReadMesh and reattaches each entry to the caller's RendererMeshData by matching path.
 * The file name carries the prefab name and both version strings, so a change to either version
 * looks up a different file. WriteMesh and ReadMesh must keep the same field order, or every later
 * read in the stream is misaligned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using BepInEx;
using Debug = UnityEngine.Debug;

namespace ValheimEngineOptimizer.Modules.Cache
{
    public static class AssetCache
    {
        /// <summary>
        /// Built once, on first use of the class, from the game root; every cache file sits
        /// directly in this folder.
        /// </summary>
        private static readonly string CacheDirectory = Path.Combine(Paths.GameRootPath, "BepInEx", "cache", "VPO");

        public static string GetCacheFilePath(string prefabName, string modVersion, string gameVersion)
        {
            // Instantiated copies carry a "(Clone)" suffix; removing it lets a clone and its
            // prefab share one file, e.g. "Rock(Clone)" gives LOD_v4_Rock_<mod>_<game>.bin.
            string safeName = prefabName.Replace("(Clone)", "").Trim();
            return Path.Combine(CacheDirectory, $"LOD_v4_{safeName}_{modVersion}_{gameVersion}.bin");
        }

        public static void SaveLODsToCache(string prefabName, string modVersion, string gameVersion, DecimationResult result)
        {
            string cachePath = GetCacheFilePath(prefabName, modVersion, gameVersion);
            try
            {
                string dir = Path.GetDirectoryName(cachePath);
                // CreateDirectory also creates any missing parent folders, so the first save
                // builds the whole path.
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);

                // FileMode.Create truncates an existing file, so each save replaces the whole
                // cache for this prefab and version pair.
                using (FileStream fs = new FileStream(cachePath, FileMode.Create, FileAccess.Write))
                using (BinaryWriter writer = new BinaryWriter(fs))
                {
                    // BinaryWriter.Write(string) writes a length prefix before the text;
                    // ReadString in the loader consumes the same form.
                    writer.Write("VPOLOD");
                    writer.Write(result.DecimatedData.Count);

                    for (int i = 0; i < result.DecimatedData.Count; i++)
                    {
                        var data = result.DecimatedData[i];
                        writer.Write(data.OriginalData.RelativePath);

                        WriteMesh(writer, data.LOD1Mesh);
                        WriteMesh(writer, data.LOD2Mesh);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// A null result means there is no usable cache: it is returned for a missing file, a wrong
        /// magic string or any exception while reading.
        /// </summary>
        public static DecimationResult LoadLODsFromCache(string prefabName, string modVersion, string gameVersion, List<RendererMeshData> originalData)
        {
            string cachePath = GetCacheFilePath(prefabName, modVersion, gameVersion);
            if (!File.Exists(cachePath)) return null;

            try
            {
                using (FileStream fs = new FileStream(cachePath, FileMode.Open, FileAccess.Read))
                using (BinaryReader reader = new BinaryReader(fs))
                {
                    string magic = reader.ReadString();
                    if (magic != "VPOLOD") return null;

                    int count = reader.ReadInt32();
                    DecimationResult result = new DecimationResult { DecimatedData = new List<DecimatedRendererData>() };

                    for (int i = 0; i < count; i++)
                    {
                        string relPath = reader.ReadString();
                        SerializableMesh lod1 = ReadMesh(reader);
                        SerializableMesh lod2 = ReadMesh(reader);

                        // Entries are matched by RelativePath with List.Find, so the first
                        // matching renderer is used. Unmatched entries are still read, which keeps
                        // the stream aligned, but are then dropped, so the result can hold fewer
                        // entries than the file.
                        RendererMeshData origData = originalData.Find(d => d.RelativePath == relPath);
                        if (origData != null)
                        {
                            result.DecimatedData.Add(new DecimatedRendererData
                            {
                                OriginalData = origData,
                                LOD1Mesh = lod1,
                                LOD2Mesh = lod2
                            });
                        }
                    }
                    return result;
                }
            }
            catch { return null; }
        }

        private static void WriteMesh(BinaryWriter writer, SerializableMesh sMesh)
        {
            // A null name is stored as "Mesh". Vertices and SubMeshTriangles are dereferenced with
            // no null check, so they must be set; the three optional arrays are written as a zero
            // count when null.
            writer.Write(sMesh.Name ?? "Mesh");
            writer.Write(sMesh.Vertices.Length);
            for (int v = 0; v < sMesh.Vertices.Length; v++) { writer.Write(sMesh.Vertices[v].x); writer.Write(sMesh.Vertices[v].y); writer.Write(sMesh.Vertices[v].z); }

            int nLen = sMesh.Normals != null ? sMesh.Normals.Length : 0;
            writer.Write(nLen);
            for (int v = 0; v < nLen; v++) { writer.Write(sMesh.Normals[v].x); writer.Write(sMesh.Normals[v].y); writer.Write(sMesh.Normals[v].z); }

            int uLen = sMesh.UV != null ? sMesh.UV.Length : 0;
            writer.Write(uLen);
            for (int v = 0; v < uLen; v++) { writer.Write(sMesh.UV[v].x); writer.Write(sMesh.UV[v].y); }

            int tLen = sMesh.Tangents != null ? sMesh.Tangents.Length : 0;
            writer.Write(tLen);
            for (int v = 0; v < tLen; v++) { writer.Write(sMesh.Tangents[v].x); writer.Write(sMesh.Tangents[v].y); writer.Write(sMesh.Tangents[v].z); writer.Write(sMesh.Tangents[v].w); }

            // Each submesh is written as its index count followed by its indices, so submeshes of
            // different sizes round-trip.
            writer.Write(sMesh.SubMeshTriangles.Length);
            for (int s = 0; s < sMesh.SubMeshTriangles.Length; s++)
            {
                int[] subTris = sMesh.SubMeshTriangles[s];
                writer.Write(subTris.Length);
                for (int t = 0; t < subTris.Length; t++) writer.Write(subTris[t]);
            }
        }

        private static SerializableMesh ReadMesh(BinaryReader reader)
        {
            SerializableMesh sMesh = new SerializableMesh();
            sMesh.Name = reader.ReadString();
            int vCount = reader.ReadInt32();
            sMesh.Vertices = new Vector3[vCount];
            for (int v = 0; v < vCount; v++) sMesh.Vertices[v] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());

            int nLen = reader.ReadInt32();
            // A zero count leaves the array null, so an empty optional array written by WriteMesh
            // comes back as null rather than empty.
            if (nLen > 0)
            {
                sMesh.Normals = new Vector3[nLen];
                for (int v = 0; v < nLen; v++) sMesh.Normals[v] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            }

            int uLen = reader.ReadInt32();
            if (uLen > 0)
            {
                sMesh.UV = new Vector2[uLen];
                for (int v = 0; v < uLen; v++) sMesh.UV[v] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
            }

            int tLen = reader.ReadInt32();
            if (tLen > 0)
            {
                sMesh.Tangents = new Vector4[tLen];
                for (int v = 0; v < tLen; v++) sMesh.Tangents[v] = new Vector4(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            }

            int sCount = reader.ReadInt32();
            sMesh.SubMeshTriangles = new int[sCount][];
            for (int s = 0; s < sCount; s++)
            {
                int tCount = reader.ReadInt32();
                sMesh.SubMeshTriangles[s] = new int[tCount];
                for (int t = 0; t < tCount; t++) sMesh.SubMeshTriangles[s][t] = reader.ReadInt32();
            }

            return sMesh;
        }
    }
}
