// Stand-in for the game: deterministic world shape (heights, biomes, forest, sectors) from a seed with value noise.
using System.Collections.Generic;
using UnityEngine;

public class BiomeSector
{
    public class AltBiome
    {
        public string m_name;
        public List<string> m_blockVegetationNames = new List<string>();
    }

    public Vector2i m_cell;
    public Heightmap.Biome m_biome;
    public List<AltBiome> AltBiomes;
}

public class WorldGenerator
{
    public const float WaterLevel = 30f;
    public const float SectorSize = 256f;
    public static WorldGenerator instance;
    readonly int m_seed;
    readonly float m_offX, m_offZ;
    readonly Dictionary<Vector2i, BiomeSector> m_sectors = new Dictionary<Vector2i, BiomeSector>();

    public WorldGenerator(int seed)
    {
        m_seed = seed;
        m_offX = Hash(seed, 1, 2) * 10000f;
        m_offZ = Hash(seed, 3, 4) * 10000f;
    }

    public static void Initialize(int seed) => instance = new WorldGenerator(seed);
    public static void Deinitialize() => instance = null;
    public int GetSeed() => m_seed;

    public float GetHeight(float wx, float wz)
    {
        float x = wx + m_offX, z = wz + m_offZ;
        float h = 38f + 18f * Fbm(x * 0.004f, z * 0.004f, 3) + 3f * Noise(x * 0.05f, z * 0.05f);
        float r = Mathf.Sqrt(wx * wx + wz * wz);
        if (r < 200f) h = Mathf.Lerp(Mathf.Max(h, 36f), h, r / 200f);
        return h;
    }

    /// <summary>
    /// Only Ocean, Mountain, Meadows, Swamp, BlackForest or Plains come out of this stub, while the
    /// game's generator also places further biomes farther from the world center.
    /// </summary>
    public Heightmap.Biome GetBiome(float wx, float wz)
    {
        float h = GetHeight(wx, wz);
        if (h < WaterLevel - 2f) return Heightmap.Biome.Ocean;
        if (h > 60f) return Heightmap.Biome.Mountain;
        if (wx * wx + wz * wz < 500f * 500f) return Heightmap.Biome.Meadows;
        float b = Fbm((wx - m_offZ) * 0.0015f, (wz + m_offX) * 0.0015f, 2);
        if (b < -0.25f) return Heightmap.Biome.Swamp;
        if (b < 0.2f) return Heightmap.Biome.BlackForest;
        return Heightmap.Biome.Plains;
    }

    public Heightmap.Biome GetBiome(Vector3 point) => GetBiome(point.x, point.z);

    // 0..2; low values are dense forest.
    public static float GetForestFactor(Vector3 pos)
    {
        float o = instance != null ? instance.m_offX : 0f;
        return 1f + Fbm((pos.x + o) * 0.01f, (pos.z - o) * 0.01f, 3);
    }

    public float GetVegetationMask(float wx, float wz) => 0.5f + 0.5f * Fbm((wx + m_offZ) * 0.02f, (wz + m_offX) * 0.02f, 2);

    // Sectors are 256 m cells; one in four holds a "Grove" alt-biome that keeps bushes out.
    public BiomeSector GetBiomeSector(Vector3 point, bool cache)
    {
        var cell = new Vector2i(Mathf.FloorToInt(point.x / SectorSize), Mathf.FloorToInt(point.z / SectorSize));
        if (cache && m_sectors.TryGetValue(cell, out BiomeSector s)) return s;
        s = new BiomeSector { m_cell = cell, m_biome = GetBiome((cell.x + 0.5f) * SectorSize, (cell.y + 0.5f) * SectorSize), AltBiomes = new List<BiomeSector.AltBiome>() };
        if (Hash(m_seed, cell.x, cell.y) < 0.25f)
            s.AltBiomes.Add(new BiomeSector.AltBiome { m_name = "Grove", m_blockVegetationNames = { "Bush" } });
        if (cache) m_sectors[cell] = s;
        return s;
    }

    static float Hash(int seed, int x, int y)
    {
        unchecked
        {
            uint h = (uint)seed * 374761393u + (uint)x * 668265263u + (uint)y * 2246822519u;
            h = (h ^ (h >> 13)) * 1274126177u;
            return ((h ^ (h >> 16)) & 0xFFFFFF) / 16777216f;
        }
    }

    // Smooth value noise in -1..1.
    static float Noise(float x, float z)
    {
        int ix = Mathf.FloorToInt(x), iz = Mathf.FloorToInt(z);
        float fx = x - ix, fz = z - iz;
        fx = fx * fx * (3f - 2f * fx);
        fz = fz * fz * (3f - 2f * fz);
        float a = Mathf.Lerp(Hash(0, ix, iz), Hash(0, ix + 1, iz), fx);
        float b = Mathf.Lerp(Hash(0, ix, iz + 1), Hash(0, ix + 1, iz + 1), fx);
        return Mathf.Lerp(a, b, fz) * 2f - 1f;
    }

    static float Fbm(float x, float z, int octaves)
    {
        float sum = 0f, amp = 1f, norm = 0f;
        for (int i = 0; i < octaves; i++, x *= 2.03f, z *= 2.03f, amp *= 0.5f) { sum += Noise(x, z) * amp; norm += amp; }
        return sum / norm;
    }
}
