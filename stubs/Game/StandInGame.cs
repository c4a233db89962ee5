// Stand-in for the game: its start and main loop as the start program drives them (boot logos, start screen, a world with a base, creatures and fights, shutdown).
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Declared internal here, while .NET's own ModuleInitializerAttribute is public with the same
    /// usage and no members; the C# compiler finds the attribute by its full name whatever its
    /// access, so the static, parameterless, void ProjectSettings marked with it still runs once as
    /// the module's initializer, before other code in the module is used.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    sealed class ModuleInitializerAttribute : Attribute { }
}

public static class StandInGame
{
    public const string LoadingScene = "loading", StartScene = "start", WorldScene = "main";
    public static int Seed = 1234;
    static readonly Dictionary<string, GameObject> s_prefabs = new Dictionary<string, GameObject>();
    static readonly Dictionary<string, Material> s_materials = new Dictionary<string, Material>();

    // The game's project settings (its layer names) are in place before any of its code runs.
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void ProjectSettings()
    {
        string[] layers = { "Default_small", "character", "piece", "terrain", "static_solid", "piece_nonsolid", "smoke", "vehicle", "effect" };
        for (int i = 0; i < layers.Length; i++) EngineLoop.LayerNames[8 + i] = layers[i];
    }

    static StandInGame()
    {
        EngineLoop.SceneBuilders[LoadingScene] = BuildLoadingScene;
        EngineLoop.SceneBuilders[StartScene] = BuildStartScene;
        EngineLoop.SceneBuilders[WorldScene] = BuildWorld;
    }

    // Boots the game and runs frames until the start screen is up; returns the frames it took.
    public static int StartScreen(int maxFrames = 3000)
    {
        EngineLoop.LoadScene(LoadingScene);
        int n = 0;
        while (FejdStartup.instance == null && n < maxFrames) { EngineLoop.RunFrame(); n++; }
        return n;
    }

    public static void EnterWorld() => EngineLoop.LoadScene(WorldScene);

    public static void RunFrames(int n, Action<int> perFrame = null)
    {
        for (int i = 0; i < n; i++)
        {
            perFrame?.Invoke(i);
            EngineLoop.RunFrame();
        }
    }

    // Logs out: the session shuts down (saving the world), then the world scene is unloaded.
    public static void Shutdown()
    {
        WorldBootstrap.DestroyWorld();
        EngineLoop.LoadScene("shutdown");
    }

    static void BuildLoadingScene()
    {
        var go = new GameObject("_SceneLoader");
        SceneLoader loader = go.AddComponent<SceneLoader>();
        loader.m_startScene = StartScene;
        loader.m_logos = Child(go, "Logos", false);
        loader.m_saveNotification = Child(go, "SaveNotification", false);
        loader.m_healthWarning = Child(go, "HealthWarning", false);
    }

    static void BuildStartScene()
    {
        new GameObject("_Cinematics").AddComponent<CinematicsManager>();
        var cam = new GameObject("MenuCamera") { tag = "MainCamera" };
        cam.AddComponent<Camera>();
        var gui = new GameObject("StartGui");
        gui.AddComponent<Canvas>();
        GameObject menu = Child(gui, "Menu", true);
        GameObject entries = Child(menu, "MenuEntries", true);
        MenuButton(entries, "Start", "$menu_start");
        MenuButton(entries, "Settings", "$menu_settings");
        MenuButton(entries, "Quit", "$menu_exit");
        FejdStartup startup = gui.AddComponent<FejdStartup>();
        startup.m_worldScene = WorldScene;
        startup.m_settingsPanel = Child(gui, "SettingsPanel", false);
    }

    static void MenuButton(GameObject parent, string name, string key)
    {
        GameObject b = Child(parent, name, true);
        b.AddComponent<Image>();
        b.AddComponent<Button>();
        GameObject label = Child(b, "Text", true);
        label.AddComponent<Text>().text = key;
        label.AddComponent<Localize>();
    }

    // The world: session, terrain and prefabs, then the game, camera and menu, a base with its fire,
    // torches and portal, tamed wolves, a wild boar near and one far off, the local player, and what plays the game.
    static void BuildWorld()
    {
        Random.InitState(Seed);
        CreatePrefabs();
        WorldBootstrap.CreateWorld(Seed, new List<GameObject>(s_prefabs.Values), 1, Application.persistentDataPath);
        ZNet.instance.m_autoSaveInterval = 6f;
        Vector3 spawn = WorldBootstrap.SpawnPoint;

        Game game = new GameObject("_Game").AddComponent<Game>();
        game.m_playerPrefab = s_prefabs["Player"];
        game.m_spawnPoint = spawn;
        var camGo = new GameObject("Main Camera") { tag = "MainCamera" };
        camGo.AddComponent<Camera>();
        camGo.AddComponent<GameCamera>();
        camGo.AddComponent<UpscaledFrameBuffer>();
        var menuGo = new GameObject("_GameMenu");
        Menu menu = menuGo.AddComponent<Menu>();
        menu.m_root = Child(menuGo, "MenuRoot", false);

        var world = new GameObject("_World").AddComponent<StandInWorld>();
        Vector3 center = Ground(spawn + new Vector3(5f, 0f, 5f));
        world.m_base = center;
        world.m_buildSlots = BuildBase(center);
        TeleportWorld home = Place("portal_wood", center + new Vector3(0f, 0f, -7f), 0f).GetComponent<TeleportWorld>();
        TeleportWorld far = Place("portal_wood", spawn + new Vector3(220f, 0f, 40f), 0f).GetComponent<TeleportWorld>();
        home.SetTarget(far.transform.position);
        far.SetTarget(home.transform.position);
        world.m_water = CreatePond(center + new Vector3(-9f, 0f, -6f));

        for (int i = 0; i < 2; i++) Place("Wolf", center + new Vector3(i * 2f - 1f, 0f, 1f), 0f).GetComponent<Character>().SetTamed(true);
        Place("Boar", center + new Vector3(9f, 0f, -4f), 0f);
        Place("Boar", spawn + new Vector3(-70f, 0f, -60f), 0f);
        game.SpawnPlayer(spawn);
        Game.m_hasStartedOnce = true;
    }

    static List<Vector3> BuildBase(Vector3 c)
    {
        var slots = new List<Vector3>();
        float level = float.MaxValue;
        for (int x = -1; x <= 1; x++)
            for (int z = -1; z <= 1; z++) level = Mathf.Min(level, Ground(c + new Vector3(x * 2f, 0f, z * 2f)).y);
        for (int x = -1; x <= 1; x++)
            for (int z = -1; z <= 1; z++) Place("wood_floor", new Vector3(c.x + x * 2f, level, c.z + z * 2f), 0f, false);
        float top = level + 0.25f;
        for (int i = -1; i <= 1; i++)
        {
            slots.Add(Wall(i == 0 ? "stone_wall_2x1" : "wood_wall", new Vector3(c.x + i * 2f, top, c.z + 2.875f), 0f));
            if (i != 1) slots.Add(Wall("wood_wall", new Vector3(c.x + i * 2f, top, c.z - 2.875f), 0f));
            slots.Add(Wall("wood_wall", new Vector3(c.x + 2.875f, top, c.z + i * 2f), 90f));
            slots.Add(Wall("wood_wall", new Vector3(c.x - 2.875f, top, c.z + i * 2f), 90f));
        }
        Place("wood_door", new Vector3(c.x + 2f, top, c.z - 2.875f), 0f, false);
        Place("piece_hearth", new Vector3(c.x, top, c.z), 0f, false);
        Place("piece_chest_wood", new Vector3(c.x - 2f, top, c.z + 2f), 0f, false);
        Place("bed", new Vector3(c.x + 2f, top, c.z + 2f), 0f, false);
        Place("piece_cookingstation", new Vector3(c.x + 1.5f, top, c.z), 90f, false);
        Place("piece_brazier", new Vector3(c.x - 2f, top, c.z - 2f), 0f, false);
        Place("piece_walltorch", new Vector3(c.x - 3.1f, top + 1.2f, c.z), 90f, false);
        Place("sign", c + new Vector3(1f, 0f, -4f), 0f);
        Place("smelter", c + new Vector3(-5f, 0f, 4f), 0f);
        foreach (var corner in new[] { new Vector3(-4f, 0f, -4f), new Vector3(4f, 0f, -4f), new Vector3(-4f, 0f, 4f), new Vector3(4f, 0f, 4f) })
            Place("piece_groundtorch", c + corner, 0f);
        Place("piece_groundtorch_wood", c + new Vector3(1.5f, 0f, -7f), 0f);
        return slots;
    }

    // Places a wall and returns where the next one stacked on top of it would stand.
    static Vector3 Wall(string prefab, Vector3 pos, float yaw)
    {
        GameObject go = Place(prefab, pos, yaw, false);
        return pos + Vector3.up * go.GetComponent<BoxCollider>().size.y;
    }

    static GameObject Place(string prefab, Vector3 pos, float yaw, bool onGround = true)
    {
        GameObject p = s_prefabs.TryGetValue(prefab, out GameObject own) ? own : ZNetScene.instance.GetPrefab(prefab);
        return Object.Instantiate(p, onGround ? Ground(pos) : pos, Quaternion.Euler(0f, yaw, 0f));
    }

    public static Vector3 Ground(Vector3 p)
    {
        Heightmap.GetHeight(p, out p.y);
        return p;
    }

    public static GameObject GetPrefab(string name) => s_prefabs.TryGetValue(name, out GameObject p) ? p : null;

    static MaterialFader CreatePond(Vector3 pos)
    {
        var go = new GameObject("Pond");
        go.transform.position = Ground(pos) + Vector3.up * 0.05f;
        var water = new Material(Shader.Find("Custom/Water")) { name = "water" };
        water.mainTexture = new Texture2D(64, 64);
        water.SetTextureScale("_MainTex", new Vector2(4f, 4f));
        go.AddComponent<MeshFilter>().sharedMesh = BoxMesh("pond", new Vector3(8f, 0.02f, 8f), 4);
        go.AddComponent<MeshRenderer>().sharedMaterial = water;
        go.SetActive(false);
        MaterialFader fader = go.AddComponent<MaterialFader>();
        fader.m_properties.Add(new MaterialFader.FadeProperty { m_propertyName = "_MainTex_ST", m_targetValue = new Vector4(4f, 4f, 0.5f, 0.25f) });
        fader.m_fadeDuration = 2f;
        go.SetActive(true);
        return fader;
    }

    static void CreatePrefabs()
    {
        s_prefabs.Clear();
        foreach (string vfx in new[] { "vfx_arrowhit", "vfx_BloodHit", "vfx_HitSparks" })
        {
            GameObject fx = Add(EngineLoop.NewPrefab(vfx));
            fx.layer = LayerMask.NameToLayer("effect");
            fx.AddComponent<ParticleSystem>();
            fx.AddComponent<TimedDestruction>().m_timeout = vfx == "vfx_arrowhit" ? 3f : 1.5f;
        }
        GameObject smoke = Add(EngineLoop.NewPrefab("smoke"));
        smoke.layer = LayerMask.NameToLayer("smoke");
        Rigidbody sb = smoke.AddComponent<Rigidbody>();
        sb.useGravity = false;
        smoke.AddComponent<SphereCollider>().radius = 0.4f;
        Model(smoke, BoxMesh("smoke", Vector3.one * 0.6f, 1), Mat("smoke", new Color(0.5f, 0.5f, 0.5f, 0.6f)));
        smoke.AddComponent<Smoke>();

        GameObject arrow = Add(EngineLoop.NewPrefab("arrow_wood_projectile"));
        arrow.layer = LayerMask.NameToLayer("effect");
        Model(arrow, BoxMesh("arrow", new Vector3(0.03f, 0.03f, 0.8f), 1), Mat("arrow", new Color(0.5f, 0.35f, 0.2f)));
        Projectile proj = arrow.AddComponent<Projectile>();
        proj.m_spawnOnHit = s_prefabs["vfx_arrowhit"];
        proj.m_hitEffects = Effects("vfx_HitSparks");

        Player player = Creature("Player", typeof(Player), null, Character.Faction.Players, 200f, new Color(0.8f, 0.6f, 0.4f), 1.8f).GetComponent<Player>();
        player.m_walkSpeed = 2f;
        player.m_runSpeed = 6f;
        player.m_attackDamage = 15f;
        Humanoid wolf = Creature("Wolf", typeof(Humanoid), typeof(MonsterAI), Character.Faction.ForestMonsters, 80f, Color.gray, 1f).GetComponent<Humanoid>();
        wolf.m_runSpeed = 7f;
        wolf.m_attackDamage = 10f;
        wolf.m_attackRange = 1.8f;
        wolf.gameObject.AddComponent<Tameable>();
        Humanoid greyling = Creature("Greyling", typeof(Humanoid), typeof(MonsterAI), Character.Faction.ForestMonsters, 30f, new Color(0.3f, 0.4f, 0.3f), 1.2f).GetComponent<Humanoid>();
        greyling.m_attackDamage = 4f;
        Humanoid skeleton = Creature("Skeleton", typeof(Humanoid), typeof(MonsterAI), Character.Faction.Undead, 40f, new Color(0.9f, 0.9f, 0.8f), 1.8f).GetComponent<Humanoid>();
        skeleton.m_projectilePrefab = arrow;
        skeleton.m_attackDamage = 6f;
        skeleton.m_attackInterval = 2.5f;
        Creature("Boar", typeof(Character), typeof(AnimalAI), Character.Faction.AnimalsVeg, 20f, new Color(0.4f, 0.25f, 0.15f), 0.8f).AddComponent<Tameable>();

        PiecePrefab("wood_floor", new Vector3(2f, 0.25f, 2f), WearNTear.MaterialType.Wood, 1);
        PiecePrefab("wood_wall", new Vector3(2f, 2f, 0.25f), WearNTear.MaterialType.Wood, 2);
        PiecePrefab("wood_beam", new Vector3(2f, 0.25f, 0.25f), WearNTear.MaterialType.Wood, 1);
        PiecePrefab("stone_wall_2x1", new Vector3(2f, 1f, 0.5f), WearNTear.MaterialType.Stone, 7);
        PiecePrefab("wood_door", new Vector3(1.2f, 2f, 0.1f), WearNTear.MaterialType.Wood, 1).AddComponent<Door>();
        PiecePrefab("piece_chest_wood", new Vector3(1.2f, 0.8f, 0.7f), WearNTear.MaterialType.Wood, 2).AddComponent<Container>();
        PiecePrefab("bed", new Vector3(1f, 0.5f, 2f), WearNTear.MaterialType.Wood, 2).AddComponent<Bed>();
        PiecePrefab("sign", new Vector3(0.8f, 1.2f, 0.1f), WearNTear.MaterialType.Wood, 1).AddComponent<Sign>();
        PiecePrefab("piece_cookingstation", new Vector3(1.5f, 1f, 0.3f), WearNTear.MaterialType.Wood, 1).AddComponent<CookingStation>();
        PiecePrefab("smelter", new Vector3(1.5f, 2.5f, 1.5f), WearNTear.MaterialType.Stone, 6).AddComponent<Smelter>();
        PiecePrefab("portal_wood", new Vector3(3f, 3f, 0.5f), WearNTear.MaterialType.Wood, 3).AddComponent<TeleportWorld>();

        GameObject hearth = PiecePrefab("piece_hearth", new Vector3(2f, 0.5f, 2f), WearNTear.MaterialType.Stone, 5);
        hearth.AddComponent<Fireplace>().m_infiniteFuel = true;
        GameObject fire = Child(hearth, "fire", true);
        fire.transform.localPosition = new Vector3(0f, 0.6f, 0f);
        foreach (string ps in new[] { "flames", "sparks", "embers", "smoke_puff" }) Child(fire, ps, true).AddComponent<ParticleSystem>();
        GameObject lightGo = Child(hearth, "Point light", true);
        lightGo.transform.localPosition = new Vector3(0f, 1.2f, 0f);
        Light light = lightGo.AddComponent<Light>();
        light.range = 12f;
        light.color = new Color(1f, 0.6f, 0.3f);
        lightGo.AddComponent<LightLod>();
        GameObject spawner = Child(hearth, "SmokeSpawner", true);
        spawner.transform.localPosition = new Vector3(0f, 1.5f, 0f);
        spawner.AddComponent<SmokeSpawner>().m_smokePrefab = smoke;
    }

    static GameObject Add(GameObject prefab)
    {
        s_prefabs[prefab.name] = prefab;
        return prefab;
    }

    static GameObject Creature(string name, Type character, Type ai, Character.Faction faction, float health, Color color, float height)
    {
        GameObject go = Add(EngineLoop.NewPrefab(name));
        go.layer = LayerMask.NameToLayer("character");
        go.AddComponent<ZNetView>();
        Rigidbody body = go.AddComponent<Rigidbody>();
        body.useGravity = false;
        body.freezeRotation = true;
        body.mass = 50f;
        CapsuleCollider col = go.AddComponent<CapsuleCollider>();
        col.center = Vector3.up * height * 0.5f;
        col.height = height;
        col.radius = 0.4f;
        var c = (Character)go.AddComponent(character);
        c.m_name = name;
        c.m_faction = faction;
        c.m_health = health;
        c.m_hitEffects = Effects("vfx_BloodHit");
        if (ai != null) go.AddComponent(ai);
        GameObject visual = Child(go, "Visual", true);
        visual.AddComponent<Animator>();
        Model(visual, BoxMesh(name, new Vector3(0.6f, height, 0.6f), 2), Mat(name, color));
        return go;
    }

    static GameObject PiecePrefab(string name, Vector3 size, WearNTear.MaterialType material, int div)
    {
        GameObject go = Add(EngineLoop.NewPrefab(name));
        go.layer = LayerMask.NameToLayer("piece");
        go.AddComponent<ZNetView>().m_type = ZDO.ObjectType.Solid;
        go.AddComponent<Piece>().m_name = name;
        go.AddComponent<WearNTear>().m_materialType = material;
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.center = Vector3.up * size.y * 0.5f;
        box.size = size;
        Model(go, BoxMesh(name, size, div), Mat(material.ToString(), material == WearNTear.MaterialType.Stone ? Color.gray : new Color(0.55f, 0.4f, 0.25f)));
        return go;
    }

    static EffectList Effects(params string[] prefabs)
    {
        var list = new EffectList { m_effectPrefabs = new EffectList.EffectData[prefabs.Length] };
        for (int i = 0; i < prefabs.Length; i++) list.m_effectPrefabs[i] = new EffectList.EffectData { m_prefab = s_prefabs[prefabs[i]] };
        return list;
    }

    static GameObject Child(GameObject parent, string name, bool active)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        go.layer = parent.layer;
        go.SetActive(active);
        return go;
    }

    static void Model(GameObject parent, Mesh mesh, Material material)
    {
        GameObject model = Child(parent, "model", true);
        model.AddComponent<MeshFilter>().sharedMesh = mesh;
        model.AddComponent<MeshRenderer>().sharedMaterial = material;
    }

    static Material Mat(string name, Color color)
    {
        if (!s_materials.TryGetValue(name, out Material m) || m == null)
            s_materials[name] = m = new Material(Shader.Find("Custom/Piece")) { name = name, color = color };
        return m;
    }

    // A box standing on its base, each face split into div x div quads.
    static Mesh BoxMesh(string name, Vector3 size, int div)
    {
        var verts = new List<Vector3>();
        var uvs = new List<Vector2>();
        var tris = new List<int>();
        foreach (Vector3 n in new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back })
        {
            Vector3 u = n.y != 0f ? Vector3.right : Vector3.up, v = Vector3.Cross(n, u);
            int start = verts.Count;
            for (int y = 0; y <= div; y++)
                for (int x = 0; x <= div; x++)
                {
                    Vector3 p = n * 0.5f + u * ((float)x / div - 0.5f) + v * ((float)y / div - 0.5f);
                    verts.Add(Vector3.Scale(p, size) + Vector3.up * size.y * 0.5f);
                    uvs.Add(new Vector2((float)x / div, (float)y / div));
                    if (x == 0 || y == 0) continue;
                    int i = start + y * (div + 1) + x;
                    tris.AddRange(new[] { i - div - 2, i - 1, i, i - div - 2, i, i - div - 1 });
                }
        }
        var mesh = new Mesh { name = name };
        mesh.vertices = verts.ToArray();
        mesh.uv = uvs.ToArray();
        mesh.triangles = tris.ToArray();
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }
}

// Plays the game: walks the player around the base and through the portal and back, fights what
// comes, builds and tears down, spawns raiders now and then, moves the camera and ripples the pond.
public class StandInWorld : MonoBehaviour
{
    public Vector3 m_base;
    public List<Vector3> m_buildSlots = new List<Vector3>();
    public MaterialFader m_water;
    public float m_raidInterval = 15f, m_buildInterval = 2f, m_tripInterval = 40f, m_tripLength = 3.5f, m_fadeInterval = 6f;
    float m_time, m_nextRaid = 0.5f, m_nextBuild = 1.5f, m_nextTrip = 4f, m_nextFade = 1f, m_pause;
    int m_buildStep, m_route, m_raids;
    bool m_away;
    readonly List<GameObject> m_placed = new List<GameObject>();

    void Update()
    {
        float dt = Time.deltaTime;
        m_time += dt;
        if (GameCamera.instance != null) GameCamera.instance.Rotate(12f * dt, Mathf.Sin(m_time * 0.5f) * 4f * dt);
        if (m_water != null && m_time >= m_nextFade) { m_nextFade = m_time + m_fadeInterval; m_water.StartFade(); }
        Player p = Player.m_localPlayer;
        if (p == null || p.IsDead() || p.IsTeleporting()) return;
        if (m_time >= m_nextTrip) Trip(p);
        if (m_away) { p.SetMoveDir(Vector3.zero); return; }
        if (m_time >= m_nextRaid) { m_nextRaid = m_time + m_raidInterval; Raid(); }
        if (m_time >= m_nextBuild) { m_nextBuild = m_time + m_buildInterval; Build(p); }
        bool follow = (int)(m_time / 10f) % 3 == 1, first = true;
        foreach (BaseAI ai in BaseAI.GetAllInstances())
            if (ai is MonsterAI m && ai.GetComponent<Character>().IsTamed()) { m.SetFollowTarget(follow && first ? p.gameObject : null); first = false; }
        Drive(p, dt);
    }

    void Trip(Player p)
    {
        m_away = !m_away;
        m_nextTrip = m_time + (m_away ? m_tripLength : m_tripInterval);
        TeleportWorld portal = null;
        foreach (TeleportWorld t in FindObjectsByType<TeleportWorld>(FindObjectsSortMode.None))
            if (portal == null || Vector3.Distance(t.transform.position, p.transform.position) < Vector3.Distance(portal.transform.position, p.transform.position)) portal = t;
        if (portal == null || !portal.Teleport(p)) m_away = !m_away;
    }

    void Raid()
    {
        int wild = 0;
        foreach (BaseAI ai in BaseAI.GetAllInstances())
            if (ai is MonsterAI && !ai.GetComponent<Character>().IsTamed()) wild++;
        if (wild >= 2) return;
        float a = Random.Range(0f, Mathf.PI * 2f);
        string kind = m_raids++ % 2 == 0 ? "Greyling" : "Skeleton";
        Instantiate(ZNetScene.instance.GetPrefab(kind), StandInGame.Ground(m_base + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 14f), Quaternion.identity);
    }

    // Stacks a wall on the base, tears the last one down, or puts up a beam with nothing under it (it falls).
    void Build(Player p)
    {
        switch (m_buildStep++ % 3)
        {
            case 0:
                if (m_buildSlots.Count == 0) return;
                Vector3 slot = m_buildSlots[Random.Range(0, m_buildSlots.Count)];
                float yaw = Mathf.Abs(slot.x - m_base.x) > 2.5f ? 90f : 0f;
                m_placed.Add(p.PlacePiece(ZNetScene.instance.GetPrefab("wood_wall"), slot, Quaternion.Euler(0f, yaw, 0f)));
                break;
            case 1:
                for (int i = m_placed.Count - 1; i >= 0; i--)
                {
                    GameObject go = m_placed[i];
                    m_placed.RemoveAt(i);
                    if (go != null) { p.RemovePiece(go.GetComponent<Piece>()); break; }
                }
                break;
            default:
                p.PlacePiece(ZNetScene.instance.GetPrefab("wood_beam"), StandInGame.Ground(m_base + new Vector3(-6f, 0f, -6f)) + Vector3.up * 6f, Quaternion.identity);
                break;
        }
    }

    // Fights the nearest enemy in reach, else walks (or runs) the round of the base, pausing at each stop.
    void Drive(Player p, float dt)
    {
        Character enemy = null;
        float best = 12f;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c.IsDead() || !Character.IsEnemy(p, c)) continue;
            float d = Vector3.Distance(c.transform.position, p.transform.position);
            if (d < best) { best = d; enemy = c; }
        }
        if (enemy != null)
        {
            Vector3 to = enemy.transform.position - p.transform.position;
            to.y = 0f;
            p.SetBlocking(best < 3f && enemy.InAttack());
            p.SetRun(true);
            if (best > p.m_attackRange) { p.SetMoveDir(to.normalized); return; }
            p.SetMoveDir(Vector3.zero);
            p.transform.rotation = Quaternion.LookRotation(to.normalized + p.transform.forward * 0.001f);
            if (enemy.InAttack() && Random.value < 0.05f) p.Dodge(-to.normalized);
            else p.StartAttack(enemy);
            return;
        }
        p.SetBlocking(false);
        if (m_pause > 0f) { m_pause -= dt; p.SetMoveDir(Vector3.zero); return; }
        Vector3[] round = { new Vector3(0f, 0f, -10f), new Vector3(12f, 0f, -2f), new Vector3(3f, 0f, 14f), new Vector3(-12f, 0f, 2f), Vector3.zero };
        Vector3 goal = m_base + round[m_route % round.Length] - p.transform.position;
        goal.y = 0f;
        if (goal.magnitude < 1f) { m_route++; m_pause = 1f; p.SetMoveDir(Vector3.zero); return; }
        p.SetRun(m_route % 2 == 1);
        p.SetMoveDir(goal.normalized);
    }
}
