/*
 * Holds a renderer, its RelativePath key and its serializable mesh.
 */
using UnityEngine;

namespace ValheimEngineOptimizer.Modules
{
    public class RendererMeshData
    {
        public Renderer Renderer;
        public string RelativePath;
        public SerializableMesh OriginalMesh;
    }
}
