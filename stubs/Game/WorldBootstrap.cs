// Stand-in for the game: builds the world side of the main scene (network, prefabs, zones, weather, clutter, navigation, map).
using System;
using System.Collections.Generic;
using UnityEngine;

public static class WorldBootstrap
{
    public static readonly List<GameObject> WorldObjects = new List<GameObject>();
    public static Vector3 SpawnPoint;
    static readonly Dictionary<string, Material> s_materials = new Dictionary<string, Material>();

    static readonly string[] TorchPrefabs =
    {
        "piece_groundtorch", "piece_walltorch", "piece_brazier", "piece_groundtorch_green", "piece_groundtorch_blue",
        "piece_groundtorch_mist", "piece_walltorch_mist", "piece_groundtorch_wood", "piece_walltorch_wood",
        "piece_jackoturnip", "piece_hearth",
    };
    static readonly string[] HitEffectPrefabs = { "vfx_arrowhit", "vfx_BloodHit", "vfx_HitSparks" };

    // Builds the world. `prefabs` (player, creatures, pieces...) are registered first; the world
    // adds its own vegetation, torch and hit-effect prefabs under names not taken. `remotePeers`
    // simulated clients stand near the spawn point and receive ZDOs. Objects built here live in
    // the active scene.
    public static void CreateWorld(int seed, List<GameObject> prefabs, int remotePeers = 1, string saveFolder = null)
    {
        WorldGenerator.Initialize(seed);
        ZNet.m_worldName = "world" + seed;
        ZNet.m_saveFolder = saveFolder;
        SpawnPoint = new Vector3(0f, WorldGenerator.instance.GetHeight(0f, 0f), 0f);

        var all = new List<GameObject>(prefabs ?? new List<GameObject>());
        var taken = new HashSet<string>();
        foreach (GameObject p in all) taken.Add(p.name);
        List<ZoneSystem.ZoneVegetation> vegetation = CreateVegetation(all, taken);
        GameObject smoke = all.Find(p => p.name == "smoke");
        foreach (string n in TorchPrefabs) if (taken.Add(n)) all.Add(CreateTorch(n, smoke));
        foreach (string n in HitEffectPrefabs) if (taken.Add(n)) all.Add(CreateHitEffect(n));

        ZNet znet = Build<ZNet>("_NetScene", z => z.m_referencePosition = SpawnPoint);
        Build<ZNetScene>("_ZNetScene", s =>
        {
            foreach (GameObject p in all) (p.GetComponent<ZNetView>() != null ? s.m_prefabs : s.m_nonNetViewPrefabs).Add(p);
        });
        Build<ZoneSystem>("_ZoneSystem", z =>
        {
            z.m_vegetation = vegetation;
            z.m_terrainMaterial = GetMaterial("Terrain", Color.green);
            z.m_clearAreas.Add(new ZoneSystem.ClearArea(SpawnPoint, 12f));
        });
        Build<EnvMan>("_EnvMan", e => e.m_environments.AddRange(new[]
        {
            new EnvSetup { m_name = "Clear", m_fogDensity = 0.004f, m_fogColor = new Color(0.7f, 0.8f, 0.9f) },
            new EnvSetup { m_name = "Misty", m_fogDensity = 0.03f, m_fogColor = Color.gray },
            new EnvSetup { m_name = "Rain", m_fogDensity = 0.012f, m_fogColor = new Color(0.4f, 0.45f, 0.5f) },
        }));
        Build<ClutterSystem>("_ClutterSystem", c =>
        {
            c.m_clutter.Add(new ClutterSystem.Clutter { m_name = "grass", m_amount = 24, m_biome = Heightmap.Biome.Meadows | Heightmap.Biome.Plains });
            c.m_clutter.Add(new ClutterSystem.Clutter { m_name = "forest_ferns", m_amount = 8, m_biome = Heightmap.Biome.BlackForest });
        });
        Build<Pathfinding>("_Pathfinding", null);
        Build<Minimap>("_Minimap", null);
        for (int i = 0; i < remotePeers; i++) znet.AddPeer("Peer" + (i + 1), SpawnPoint + new Vector3(20f + 10f * i, 0f, 15f));
    }

    // Shuts the session down (saving the world) and removes the world's objects.
    public static void DestroyWorld()
    {
        if (ZNet.instance != null) ZNet.instance.Shutdown();
        foreach (GameObject go in WorldObjects) if (go != null) UnityEngine.Object.Destroy(go);
        WorldObjects.Clear();
        WorldGenerator.Deinitialize();
    }

    // The component is filled in while its object is inactive, so Awake sees the filled fields.
    static T Build<T>(string name, Action<T> setup) where T : Component
    {
        var go = new GameObject(name);
        go.SetActive(false);
        T comp = go.AddComponent<T>();
        setup?.Invoke(comp);
        WorldObjects.Add(go);
        go.SetActive(true);
        return comp;
    }

    static List<ZoneSystem.ZoneVegetation> CreateVegetation(List<GameObject> all, HashSet<string> taken)
    {
        const Heightmap.Biome land = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains | Heightmap.Biome.Swamp;
        GameObject beech = Tree("Beech1", new Color(0.2f, 0.5f, 0.1f), 9f);
        GameObject pine = Tree("Pine", new Color(0.05f, 0.3f, 0.1f), 14f);
        GameObject birch = Tree("Birch1", new Color(0.6f, 0.7f, 0.2f), 11f);
        GameObject rock = Rock("rock1");
        GameObject bush = Plant("Bush", new Color(0.2f, 0.4f, 0.1f), 1.2f);
        GameObject reeds = Plant("Reeds", new Color(0.5f, 0.5f, 0.2f), 0.8f);
        foreach (GameObject p in new[] { beech, pine, birch, rock, bush, reeds }) if (taken.Add(p.name)) all.Add(p);
        return new List<ZoneSystem.ZoneVegetation>
        {
            new ZoneSystem.ZoneVegetation { m_name = "Beech", m_prefab = beech, m_biome = Heightmap.Biome.Meadows, m_min = 3, m_max = 8, m_groupSizeMin = 1, m_groupSizeMax = 3, m_groupRadius = 6f,
                m_scaleMin = 0.8f, m_scaleMax = 1.2f, m_maxTilt = 25f, m_minAltitude = 1f, m_inForest = true, m_forestTresholdMax = 1.1f },
            new ZoneSystem.ZoneVegetation { m_name = "Pine", m_prefab = pine, m_biome = Heightmap.Biome.BlackForest | Heightmap.Biome.Mountain, m_min = 6, m_max = 14, m_groupSizeMin = 2,
                m_groupSizeMax = 4, m_groupRadius = 8f, m_scaleMin = 0.9f, m_scaleMax = 1.4f, m_maxTilt = 30f, m_minAltitude = 1f, m_randTilt = 4f },
            new ZoneSystem.ZoneVegetation { m_name = "Birch", m_prefab = birch, AltBiomeParent = "Grove", m_biome = land, m_min = 2, m_max = 5, m_maxTilt = 30f, m_minAltitude = 1f,
                m_surroundCheckVegetation = true, m_surroundCheckDistance = 10f, m_surroundBetterThanAverage = 0.2f },
            new ZoneSystem.ZoneVegetation { m_name = "rock", m_prefab = rock, m_biome = land | Heightmap.Biome.Mountain, m_max = 0.6f, m_scaleMin = 0.7f, m_scaleMax = 1.6f, m_chanceToUseGroundTilt = 1f,
                m_minAltitude = 0f, m_terrainDeltaRadius = 3f, m_maxTerrainDelta = 4f, m_forcePlacement = true },
            new ZoneSystem.ZoneVegetation { m_name = "Bush", m_prefab = bush, m_biome = land, m_biomeArea = Heightmap.BiomeArea.Median, m_min = 4, m_max = 10, m_groupSizeMin = 2, m_groupSizeMax = 4,
                m_groupRadius = 3f, m_scaleMin = 0.8f, m_scaleMax = 1.3f, m_maxTilt = 35f, m_minAltitude = 0.5f, m_minVegetation = 0.3f, m_maxVegetation = 1f, m_blockCheck = false },
            new ZoneSystem.ZoneVegetation { m_name = "Reeds", m_prefab = reeds, m_biome = land, m_min = 2, m_max = 6, m_groupSizeMin = 3, m_groupSizeMax = 6, m_groupRadius = 4f,
                m_minAltitude = -1.5f, m_maxAltitude = 0.5f, m_minOceanDepth = 0f, m_maxOceanDepth = 1.5f, m_snapToWater = true, m_blockCheck = false },
        };
    }

    // A tree, with its falling leaves.
    static GameObject Tree(string name, Color leaves, float height)
    {
        GameObject go = NetPrefab(name, ZDO.ObjectType.Default, false);
        go.AddComponent<TreeBase>();
        var profile = new List<Vector2>();
        for (int i = 0; i <= 4; i++) profile.Add(new Vector2(0.35f, height * 0.3f * i / 4f));
        for (int i = 0; i <= 9; i++) profile.Add(new Vector2(Mathf.Lerp(height * 0.22f, 0.05f, i / 9f), height * (0.3f + 0.7f * i / 9f)));
        AddModel(go, "model", Lathe(name, 24, profile), GetMaterial(name, leaves));
        go.AddComponent<BoxCollider>().size = new Vector3(0.7f, height * 0.3f, 0.7f);
        AddChild(go, "leaves", new Vector3(0f, height * 0.7f, 0f)).AddComponent<ParticleSystem>();
        return go;
    }

    static GameObject Rock(string name)
    {
        GameObject go = NetPrefab(name, ZDO.ObjectType.Solid, true);
        go.layer = Layer("static_solid", 12);
        AddModel(go, "model", Sphere(name, 1.5f, 0.9f, 12), GetMaterial(name, Color.gray));
        go.AddComponent<BoxCollider>().size = new Vector3(3f, 1.8f, 3f);
        // Its collision mesh lives on the GPU only (not readable), as world-generation meshes do.
        Mesh collision = Sphere(name + "_collision", 1.5f, 0.9f, 6);
        collision.UploadMeshData(true);
        go.AddComponent<MeshCollider>().sharedMesh = collision;
        return go;
    }

    static GameObject Plant(string name, Color color, float size)
    {
        GameObject go = EngineLoop.NewPrefab(name);
        AddModel(go, "model", Sphere(name, size, size * 0.8f, 10), GetMaterial(name, color));
        return go;
    }

    static GameObject CreateTorch(string name, GameObject smoke)
    {
        GameObject go = NetPrefab(name, ZDO.ObjectType.Default, false);
        go.layer = Layer("piece", 10);
        go.AddComponent<Piece>();
        go.AddComponent<WearNTear>();
        go.AddComponent<Fireplace>();
        AddModel(go, "model", Lathe(name, 8, new List<Vector2> { new Vector2(0.08f, 0f), new Vector2(0.08f, 1.4f), new Vector2(0.18f, 1.6f), new Vector2(0f, 1.7f) }), GetMaterial("torch", new Color(0.4f, 0.25f, 0.1f)));
        go.AddComponent<BoxCollider>().size = new Vector3(0.3f, 1.7f, 0.3f);
        foreach (string ps in new[] { "flames", "sparks", "smoke_puff", "embers" }) AddChild(go, ps, new Vector3(0f, 1.7f, 0f)).AddComponent<ParticleSystem>();
        Light light = AddChild(go, "Point light", new Vector3(0f, 1.9f, 0f)).AddComponent<Light>();
        light.range = name == "piece_hearth" ? 12f : 6f;
        light.color = new Color(1f, 0.6f, 0.3f);
        light.gameObject.AddComponent<LightLod>();
        if (smoke != null) AddChild(go, "SmokeSpawner", new Vector3(0f, 2f, 0f)).AddComponent<SmokeSpawner>().m_smokePrefab = smoke;
        return go;
    }

    static GameObject CreateHitEffect(string name)
    {
        GameObject go = EngineLoop.NewPrefab(name);
        go.AddComponent<ParticleSystem>();
        go.AddComponent<TimedDestruction>();
        return go;
    }

    static int Layer(string name, int fallback) => LayerMask.NameToLayer(name) >= 0 ? LayerMask.NameToLayer(name) : fallback;

    static GameObject NetPrefab(string name, ZDO.ObjectType type, bool distant)
    {
        GameObject go = EngineLoop.NewPrefab(name);
        ZNetView nview = go.AddComponent<ZNetView>();
        nview.m_type = type;
        nview.m_distant = distant;
        return go;
    }

    static GameObject AddChild(GameObject parent, string name, Vector3 localPos)
    {
        var child = new GameObject(name);
        child.transform.SetParent(parent.transform, false);
        child.transform.localPosition = localPos;
        return child;
    }

    static void AddModel(GameObject parent, string name, Mesh mesh, Material mat)
    {
        GameObject child = AddChild(parent, name, Vector3.zero);
        child.layer = parent.layer;
        child.AddComponent<MeshFilter>().sharedMesh = mesh;
        child.AddComponent<MeshRenderer>().sharedMaterial = mat;
    }

    static Material GetMaterial(string name, Color color)
    {
        if (!s_materials.TryGetValue(name, out Material m) || m == null)
            s_materials[name] = m = new Material(Shader.Find("Standard")) { name = name, color = color };
        return m;
    }

    static Mesh Sphere(string name, float radius, float height, int segments)
    {
        var profile = new List<Vector2>();
        for (int i = 0; i <= 6; i++) profile.Add(new Vector2(Mathf.Sin(Mathf.PI * i / 6f) * radius, height * (1f - Mathf.Cos(Mathf.PI * i / 6f)) * 0.5f));
        return Lathe(name, segments, profile);
    }

    // A surface of revolution around Y: profile points are (radius, height).
    static Mesh Lathe(string name, int segments, List<Vector2> profile)
    {
        int rings = profile.Count, cols = segments + 1;
        var verts = new Vector3[rings * cols];
        var uvs = new Vector2[verts.Length];
        var tris = new List<int>();
        for (int r = 0; r < rings; r++)
            for (int s = 0; s < cols; s++)
            {
                float a = Mathf.PI * 2f * s / segments;
                verts[r * cols + s] = new Vector3(Mathf.Cos(a) * profile[r].x, profile[r].y, Mathf.Sin(a) * profile[r].x);
                uvs[r * cols + s] = new Vector2((float)s / segments, (float)r / (rings - 1));
                if (r == 0 || s == segments) continue;
                int i = r * cols + s;
                tris.AddRange(new[] { i - cols, i, i - cols + 1, i - cols + 1, i, i + 1 });
            }
        var mesh = new Mesh { name = name };
        mesh.vertices = verts;
        mesh.uv = uvs;
        mesh.triangles = tris.ToArray();
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }
}
