/*
 * Runtime LOD generation (J19): decimated LOD1/LOD2 meshes per renderer, cached on disk by
 * AssetCache. Declared with the members its callers use; the generation is not written yet.
 */
using System.Collections.Generic;

namespace ValheimEngineOptimizer.Modules
{
    public static class LODGenerator
    {
        public static bool Enabled = true;
        public static float LOD1Quality = 0.5f;
        public static float LOD2Quality = 0.15f;
        public static int MinVertexCount = 300;

        /// <summary>
        /// Called once from Plugin.Awake when the setting is on; the generation manager is not
        /// written yet.
        /// </summary>
        public static void SetupManager() { }
    }

    /// <summary>
    /// Guard key of LOD generation. It has no Harmony target yet, so it carries no patch attribute.
    /// </summary>
    public static class LODGeneratorInitPatch { }

    public class DecimationResult
    {
        public List<DecimatedRendererData> DecimatedData;
    }

    public class DecimatedRendererData
    {
        public RendererMeshData OriginalData;
        public SerializableMesh LOD1Mesh;
        public SerializableMesh LOD2Mesh;
    }
}
