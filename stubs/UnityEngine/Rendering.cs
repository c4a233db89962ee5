// Stand-in for the Unity engine (no rendering): renderers, materials, shaders, textures, LOD groups, lights and cameras as plain state.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        internal Material[] m_materials = new Material[0];
        internal MaterialPropertyBlock[] m_blocks = new MaterialPropertyBlock[1];
        internal Bounds? m_batchBounds;
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool isPartOfStaticBatch { get; internal set; }

        internal virtual Mesh SourceMesh => GetComponent<MeshFilter>()?.sharedMesh;
        public Bounds bounds
        {
            get
            {
                if (m_batchBounds.HasValue) return m_batchBounds.Value;
                Mesh m = SourceMesh;
                return m == null ? new Bounds(transform.position, Vector3.zero) : TransformBounds(transform.localToWorldMatrix, m.bounds);
            }
        }
        internal static Bounds TransformBounds(Matrix4x4 m, Bounds b)
        {
            Vector3 c = m.MultiplyPoint3x4(b.center), e = b.extents;
            var ne = new Vector3(Math.Abs(m.m00) * e.x + Math.Abs(m.m01) * e.y + Math.Abs(m.m02) * e.z,
                Math.Abs(m.m10) * e.x + Math.Abs(m.m11) * e.y + Math.Abs(m.m12) * e.z,
                Math.Abs(m.m20) * e.x + Math.Abs(m.m21) * e.y + Math.Abs(m.m22) * e.z);
            return new Bounds(c, ne * 2f);
        }
        public bool isVisible
        {
            get
            {
                if (!enabled || !gameObject.activeInHierarchy) return false;
                Bounds b = bounds;
                // Visibility is worked out at call time by testing the bounds against the frustum
                // of each active camera. In Unity the flag reflects what was actually rendered,
                // shadow passes included.
                foreach (Camera c in Camera.allCameras) if (GeometryUtility.TestPlanesAABB(GeometryUtility.CalculateFrustumPlanes(c), b)) return true;
                return false;
            }
        }

        public Material sharedMaterial
        {
            get { return m_materials.Length > 0 ? m_materials[0] : null; }
            set { if (m_materials.Length == 0) m_materials = new Material[1]; else m_materials = (Material[])m_materials.Clone(); m_materials[0] = value; }
        }
        public Material[] sharedMaterials { get { return (Material[])m_materials.Clone(); } set { m_materials = value == null ? new Material[0] : (Material[])value.Clone(); } }
        public Material material
        {
            get { Instance(0); return sharedMaterial; }
            set { sharedMaterial = value; }
        }
        public Material[] materials
        {
            get { for (int i = 0; i < m_materials.Length; i++) Instance(i); return sharedMaterials; }
            set { sharedMaterials = value; }
        }
        void Instance(int i)
        {
            if (i >= m_materials.Length || m_materials[i] == null || m_materials[i].m_owner == this) return;
            var m = new Material(m_materials[i]) { m_owner = this };
            m.name = m_materials[i].name + " (Instance)";
            m_materials[i] = m;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties) { SetPropertyBlock(properties, -1); }
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            int i = materialIndex + 1;
            if (i >= m_blocks.Length) Array.Resize(ref m_blocks, i + 1);
            m_blocks[i] = properties == null || properties.isEmpty ? null : properties.Copy();
        }
        public void GetPropertyBlock(MaterialPropertyBlock dest) { GetPropertyBlock(dest, -1); }
        public void GetPropertyBlock(MaterialPropertyBlock dest, int materialIndex)
        {
            int i = materialIndex + 1;
            dest.Clear();
            if (i < m_blocks.Length && m_blocks[i] != null) dest.CopyFrom(m_blocks[i]);
        }
    }


    public class MeshRenderer : Renderer { }


    public sealed class MeshFilter : Component
    {
        Mesh m_mesh;
        bool m_instanced;
        public Mesh sharedMesh { get { return m_mesh; } set { m_mesh = value; m_instanced = false; } }
        public Mesh mesh
        {
            get
            {
                if (m_mesh != null && !m_instanced) { m_mesh = Instantiate(m_mesh); m_instanced = true; }
                return m_mesh;
            }
            set { sharedMesh = value; }
        }
    }

    public class Material : Object
    {
        internal readonly PropertySheet m_props = new PropertySheet();
        internal readonly HashSet<string> m_keywords = new HashSet<string>();
        internal Renderer m_owner;
        int m_queue = -1;
        public Shader shader { get; set; }
        public bool enableInstancing { get; set; }

        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source) { CopyPropertiesFromMaterial(source); shader = source.shader; name = source.name; enableInstancing = source.enableInstancing; m_queue = source.m_queue; }
        internal override void Rebirth() { base.Rebirth(); m_owner = null; }

        public int renderQueue { get { return m_queue >= 0 ? m_queue : shader != null ? shader.renderQueue : 2000; } set { m_queue = value; } }
        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
        public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }
        public void CopyPropertiesFromMaterial(Material mat) { m_props.CopyFrom(mat.m_props); m_keywords.Clear(); m_keywords.UnionWith(mat.m_keywords); }

        public bool HasProperty(string name) { return m_props.Has(Shader.PropertyToID(name)); }
        public bool HasProperty(int id) { return m_props.Has(id); }
        public void SetFloat(string name, float v) { m_props.Set(Shader.PropertyToID(name), v); }
        public void SetFloat(int id, float v) { m_props.Set(id, v); }
        public float GetFloat(string name) { return m_props.Get<float>(Shader.PropertyToID(name)); }
        public float GetFloat(int id) { return m_props.Get<float>(id); }
        public void SetInt(string name, int v) { SetFloat(name, v); }
        public void SetInt(int id, int v) { SetFloat(id, v); }
        public int GetInt(string name) { return (int)GetFloat(name); }
        public int GetInt(int id) { return (int)GetFloat(id); }
        public void SetColor(string name, Color v) { m_props.Set(Shader.PropertyToID(name), v); }
        public void SetColor(int id, Color v) { m_props.Set(id, v); }
        public Color GetColor(string name) { return m_props.Get<Color>(Shader.PropertyToID(name)); }
        public Color GetColor(int id) { return m_props.Get<Color>(id); }
        public void SetVector(string name, Vector4 v) { m_props.Set(Shader.PropertyToID(name), v); }
        public void SetVector(int id, Vector4 v) { m_props.Set(id, v); }
        public Vector4 GetVector(string name) { return m_props.Get<Vector4>(Shader.PropertyToID(name)); }
        public Vector4 GetVector(int id) { return m_props.Get<Vector4>(id); }
        public void SetTexture(string name, Texture v) { m_props.Set(Shader.PropertyToID(name), v); }
        public void SetTexture(int id, Texture v) { m_props.Set(id, v); }
        public Texture GetTexture(string name) { return m_props.Get<Texture>(Shader.PropertyToID(name)); }
        public Texture GetTexture(int id) { return m_props.Get<Texture>(id); }
        public bool HasTexture(string name) { int id = Shader.PropertyToID(name); return m_props.Has(id) && m_props.Get<object>(id) is Texture || m_props.Has(id) && m_props.Get<object>(id) == null; }
        public Vector2 GetTextureScale(string name) { Vector4 st = ST(name); return new Vector2(st.x, st.y); }
        public Vector2 GetTextureOffset(string name) { Vector4 st = ST(name); return new Vector2(st.z, st.w); }
        public void SetTextureScale(string name, Vector2 v) { Vector4 st = ST(name); SetVector(name + "_ST", new Vector4(v.x, v.y, st.z, st.w)); }
        Vector4 ST(string name) { int id = Shader.PropertyToID(name + "_ST"); return m_props.Has(id) ? m_props.Get<Vector4>(id) : new Vector4(1f, 1f, 0f, 0f); }
        public void SetFloatArray(string name, float[] values) { m_props.Set(Shader.PropertyToID(name), (float[])values.Clone()); }
    }

    // Property values keyed by Shader.PropertyToID, shared by materials and property blocks.
    [Serializable]
    sealed class PropertySheet
    {
        readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
        public bool Has(int id) { return m_values.ContainsKey(id); }
        public void Set(int id, object v) { m_values[id] = v; }
        public T Get<T>(int id)
        {
            if (m_values.TryGetValue(id, out object v))
            {
                if (v is T t) return t;
                if (v is float f && typeof(T) == typeof(Color)) return (T)(object)new Color(f, f, f, f);
            }
            return default(T);
        }
        public int Count => m_values.Count;
        public void Clear() { m_values.Clear(); }
        public void CopyFrom(PropertySheet o) { foreach (var kv in o.m_values) m_values[kv.Key] = kv.Value; }
        public string[] Names(Type t) { var l = new List<string>(); foreach (var kv in m_values) if (kv.Value == null && t == typeof(Texture) || t.IsInstanceOfType(kv.Value)) l.Add(Shader.s_names[kv.Key]); return l.ToArray(); }
    }

    public sealed class MaterialPropertyBlock
    {
        readonly PropertySheet m_props = new PropertySheet();
        public bool isEmpty => m_props.Count == 0;
        public void Clear() { m_props.Clear(); }
        internal MaterialPropertyBlock Copy() { var b = new MaterialPropertyBlock(); b.m_props.CopyFrom(m_props); return b; }
        internal void CopyFrom(MaterialPropertyBlock o) { m_props.CopyFrom(o.m_props); }
        public void SetFloat(string name, float v) { m_props.Set(Shader.PropertyToID(name), v); }
        public void SetFloat(int id, float v) { m_props.Set(id, v); }
        public float GetFloat(string name) { return m_props.Get<float>(Shader.PropertyToID(name)); }
        public float GetFloat(int id) { return m_props.Get<float>(id); }
        public void SetInt(int id, int v) { SetFloat(id, v); }
        public void SetColor(string name, Color v) { m_props.Set(Shader.PropertyToID(name), v); }
        public void SetColor(int id, Color v) { m_props.Set(id, v); }
        public Color GetColor(string name) { return m_props.Get<Color>(Shader.PropertyToID(name)); }
        public Color GetColor(int id) { return m_props.Get<Color>(id); }
        public void SetVector(string name, Vector4 v) { m_props.Set(Shader.PropertyToID(name), v); }
        public void SetVector(int id, Vector4 v) { m_props.Set(id, v); }
        public Vector4 GetVector(string name) { return m_props.Get<Vector4>(Shader.PropertyToID(name)); }
        public Vector4 GetVector(int id) { return m_props.Get<Vector4>(id); }
        public void SetTexture(string name, Texture v) { m_props.Set(Shader.PropertyToID(name), v); }
        public void SetTexture(int id, Texture v) { m_props.Set(id, v); }
        public Texture GetTexture(int id) { return m_props.Get<Texture>(id); }
        public bool HasProperty(int id) { return m_props.Has(id); }
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();
        internal static readonly List<string> s_names = new List<string>();
        static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();
        /// <summary>
        /// The render queue can be set here, while on Unity's Shader it is read-only.
        /// </summary>
        public int renderQueue { get; set; } = 2000;

        public static int PropertyToID(string name)
        {
            if (s_ids.TryGetValue(name, out int id)) return id;
            s_ids[name] = id = s_names.Count;
            s_names.Add(name);
            return id;
        }
        // Shaders are named assets; Find hands out one shared instance per name.
        public static Shader Find(string name)
        {
            // Any non-empty name yields a shader here, created on first request. Unity returns
            // null for a shader it cannot find.
            if (string.IsNullOrEmpty(name)) return null;
            if (!s_shaders.TryGetValue(name, out Shader s) || s == null) s_shaders[name] = s = new Shader { name = name };
            return s;
        }
    }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12, RGBAHalf = 17, RGBAFloat = 20, BC7 = 25, RFloat = 18, R8 = 63 }

    public class Texture : Object
    {
        internal int m_width, m_height;
        public virtual int width { get { return m_width; } set { m_width = value; } }
        public virtual int height { get { return m_height; } set { m_height = value; } }
        public int mipmapCount { get; internal set; } = 1;
    }

    public sealed class Texture2D : Texture
    {
        Color[] m_pixels;
        public TextureFormat format { get; }
        public bool streamingMipmaps { get; set; }
        public int streamingMipmapsPriority { get; set; }
        public int requestedMipmapLevel { get; set; } = -1;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            m_width = width; m_height = height; format = textureFormat;
            m_pixels = new Color[width * height];
            if (mipChain) { int m = 1; for (int s = Math.Max(width, height); s > 1; s >>= 1) m++; mipmapCount = m; }
        }
        public void ClearRequestedMipmapLevel() { requestedMipmapLevel = -1; }
        public Color GetPixel(int x, int y) { return m_pixels[Mathf.Clamp(y, 0, m_height - 1) * m_width + Mathf.Clamp(x, 0, m_width - 1)]; }
        public Color[] GetPixels() { return (Color[])m_pixels.Clone(); }
        public void SetPixels(Color[] colors) { Array.Copy(colors, m_pixels, Math.Min(colors.Length, m_pixels.Length)); }
        /// <summary>
        /// The body is empty here since nothing is uploaded, unlike Unity, which sends the pixel
        /// data to the GPU.
        /// </summary>
        public void Apply() { }
    }

    public enum LODFadeMode { None, CrossFade, SpeedTree }
    public struct LOD
    {
        public float screenRelativeTransitionHeight, fadeTransitionWidth;
        public Renderer[] renderers;
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers) { this.screenRelativeTransitionHeight = screenRelativeTransitionHeight; this.renderers = renderers; fadeTransitionWidth = 0f; }
    }

    public class LODGroup : Component
    {
        LOD[] m_lods = new LOD[0];
        public bool enabled { get; set; } = true;
        public LODFadeMode fadeMode { get; set; }
        public bool animateCrossFading { get; set; }
        public Vector3 localReferencePoint { get; set; }
        public float size { get; set; } = 1f;
        public int lodCount => m_lods.Length;
        public int forcedLOD { get; private set; } = -1;
        public LOD[] GetLODs() { var r = new LOD[m_lods.Length]; for (int i = 0; i < r.Length; i++) { r[i] = m_lods[i]; r[i].renderers = (Renderer[])m_lods[i].renderers?.Clone(); } return r; }
        public void SetLODs(LOD[] lods) { m_lods = new LOD[lods.Length]; for (int i = 0; i < lods.Length; i++) { m_lods[i] = lods[i]; m_lods[i].renderers = (Renderer[])lods[i].renderers?.Clone() ?? new Renderer[0]; } }
        /// <summary>
        /// The index is only recorded here, and nothing switches renderers. Unity then renders just
        /// that level.
        /// </summary>
        public void ForceLOD(int index) { forcedLOD = index; }
        public void RecalculateBounds()
        {
            bool any = false;
            var b = new Bounds();
            foreach (LOD l in m_lods)
                foreach (Renderer r in l.renderers)
                    if (r != null) { if (!any) { b = r.bounds; any = true; } else b.Encapsulate(r.bounds); }
            if (!any) return;
            Vector3 s = transform.lossyScale;
            float ms = Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
            localReferencePoint = transform.InverseTransformPoint(b.center);
            size = Math.Max(b.size.x, Math.Max(b.size.y, b.size.z)) / (ms > 0f ? ms : 1f);
        }
    }

    public enum LightType { Spot, Directional, Point, Area, Rectangle = 3, Disc }
    public enum LightShadows { None, Hard, Soft }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public float range { get; set; } = 10f;
        public Color color { get; set; } = Color.white;
        public LightShadows shadows { get; set; }
    }


    public sealed class Camera : Behaviour
    {
        static readonly List<Camera> s_all = new List<Camera>();
        float[] m_layerCull = new float[32];
        public Camera() { s_all.Add(this); }
        internal override void Rebirth() { base.Rebirth(); s_all.Add(this); }

        public static Camera main
        {
            get
            {
                s_all.RemoveAll(c => c.m_destroyed);
                foreach (Camera c in s_all) if (c.gameObject != null && c.isActiveAndEnabled && c.CompareTag("MainCamera")) return c;
                return null;
            }
        }
        /// <summary>
        /// This is always null here. Unity returns the camera that is rendering while a render
        /// callback runs.
        /// </summary>
        public static Camera current => null;
        public static Camera[] allCameras { get { s_all.RemoveAll(c => c.m_destroyed); return s_all.FindAll(c => c.gameObject != null && c.isActiveAndEnabled).ToArray(); } }

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool layerCullSpherical { get; set; }
        public float[] layerCullDistances
        {
            get { return (float[])m_layerCull.Clone(); }
            set { if (value == null || value.Length != 32) throw new UnityException("Array needs to contain exactly 32 floats for layerCullDistances."); m_layerCull = (float[])value.Clone(); }
        }
        public float aspect { get; set; } = 16f / 9f;
        /// <summary>
        /// The projection is rebuilt from the field of view, aspect and clip planes on each read
        /// and cannot be set, unlike Unity, where both matrices can be overridden.
        /// </summary>
        public Matrix4x4 projectionMatrix => Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
        public Matrix4x4 worldToCameraMatrix => Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;

    }

    public class UnityException : Exception { public UnityException(string message) : base(message) { } }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum GraphicsDeviceType { OpenGL2 = 0, Direct3D9 = 1, Direct3D11 = 2, Null = 4, OpenGLES3 = 11, Metal = 16, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21 }
}

namespace UnityEngine
{
}
