// Stand-in for Valheim's WorldGenerator, Heightmap and TerrainComp (the game is not available here): written from this project's calls.
// The world is round: biomes lie in rings around the centre; the ground rolls gently and is the same in every run.
using System;
using System.Collections.Generic;
using UnityEngine;

public class WorldGenerator
{
    public static WorldGenerator instance;

    // Outer radius of each ring, with its biome and base height; beyond the last ring is ocean.
    private static readonly float[] s_ringEdge = { 1200f, 2400f, 3400f, 4400f, 5600f, 7000f, 8600f, 10000f };
    private static readonly Heightmap.Biome[] s_ringBiome =
    {
        Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Mountain,
        Heightmap.Biome.Plains, Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth
    };
    private static readonly float[] s_ringHeight = { 34f, 38f, 30.6f, 70f, 36f, 42f, 36f, 48f };
    private const float OceanHeight = 10f;
    private const float Blend = 100f;
    // A pond west of the centre: the one patch of water in the meadows.
    private static readonly Vector3 s_pond = new Vector3(-350f, 0f, 250f);
    private const float PondRadius = 40f;

    public Heightmap.Biome GetBiome(Vector3 point) { return GetBiome(point.x, point.z); }

    /// <summary>
    /// Each biome here depends only on the distance from the centre, so it comes in clean rings;
    /// Valheim's generator also mixes in noise, so its biome borders wander.
    /// </summary>
    public Heightmap.Biome GetBiome(float x, float z)
    {
        float r = Mathf.Sqrt(x * x + z * z);
        for (int i = 0; i < s_ringEdge.Length; i++) if (r < s_ringEdge[i]) return s_ringBiome[i];
        return Heightmap.Biome.Ocean;
    }

    /// <summary>
    /// Heights come from a fixed formula with no world seed, so every world gets the same ground;
    /// Valheim builds its generator from the world's seed, so each world's ground differs.
    /// </summary>
    public float GetHeight(float x, float z)
    {
        float r = Mathf.Sqrt(x * x + z * z);
        int i = 0;
        while (i < s_ringEdge.Length && r >= s_ringEdge[i]) i++;
        float h = i < s_ringEdge.Length ? s_ringHeight[i] : OceanHeight;
        // Near the outer edge the height runs over into the next ring's.
        if (i < s_ringEdge.Length && r > s_ringEdge[i] - Blend)
        {
            float next = i + 1 < s_ringEdge.Length ? s_ringHeight[i + 1] : OceanHeight;
            h = Mathf.Lerp(h, next, Mathf.SmoothStep(0f, 1f, (r - s_ringEdge[i] + Blend) / Blend));
        }
        float roll = i == 3 ? 8f : 1f;
        h += roll * (1.2f * Mathf.Sin(x * 0.021f + 0.7f) * Mathf.Cos(z * 0.017f) + 0.6f * Mathf.Sin((x - z) * 0.045f));
        float pond = Utils.DistanceXZ(new Vector3(x, 0f, z), s_pond);
        if (pond < PondRadius) h -= 10f * (1f - pond / PondRadius) * (1f - pond / PondRadius);
        return h;
    }
}

// The ground in tiles of Width x Width metres, centred on multiples of Width; made when first asked for.
public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64,
        Ocean = 256, Mistlands = 512
    }

    internal const int Width = 64;
    private static readonly Dictionary<long, Heightmap> s_tiles = new Dictionary<long, Heightmap>();

    public int m_width = Width;
    public float m_scale = 1f;
    /// <summary>
    /// This is fixed at false, so every tile counts as a full-detail one; the game also has distant
    /// low-detail heightmaps, for which it is true.
    /// </summary>
    public bool IsDistantLod => false;

    internal static long TileKey(Vector3 p)
    {
        return ((long)Mathf.RoundToInt(p.x / Width) << 32) ^ (uint)Mathf.RoundToInt(p.z / Width);
    }

    public static void FindHeightmap(Vector3 point, float radius, List<Heightmap> heightmaps)
    {
        int x0 = Mathf.RoundToInt((point.x - radius) / Width), x1 = Mathf.RoundToInt((point.x + radius) / Width);
        int z0 = Mathf.RoundToInt((point.z - radius) / Width), z1 = Mathf.RoundToInt((point.z + radius) / Width);
        for (int i = x0; i <= x1; i++)
            for (int j = z0; j <= z1; j++)
            {
                Vector3 centre = new Vector3(i * Width, 0f, j * Width);
                long key = TileKey(centre);
                if (!s_tiles.TryGetValue(key, out Heightmap hm) || hm == null)
                {
                    GameObject go = new GameObject("Heightmap");
                    go.transform.position = centre;
                    s_tiles[key] = hm = go.AddComponent<Heightmap>();
                }
                heightmaps.Add(hm);
            }
    }

    // Vertex (x, y) counted from the tile's corner, with the terrain changes made on it.
    public float GetHeight(int x, int y)
    {
        Vector3 c = transform.position;
        float wx = c.x + (x - m_width / 2) * m_scale, wz = c.z + (y - m_width / 2) * m_scale;
        TerrainComp comp = TerrainComp.Find(TileKey(c));
        return WorldGenerator.instance.GetHeight(wx, wz) + (comp != null ? comp.Delta(y * (m_width + 1) + x) : 0f);
    }

    public TerrainComp GetAndCreateTerrainCompiler()
    {
        TerrainComp comp = TerrainComp.Find(TileKey(transform.position));
        if (comp != null || ZNetScene.instance == null) return comp;
        GameObject go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(TerrainComp.PrefabName), transform.position, Quaternion.identity);
        return go.GetComponent<TerrainComp>();
    }

    // The mesh is not drawn here, so there is nothing to rebuild.
    public void Poke(int delay, bool force) { }

    // Ground height with terrain changes, between the four vertices around (x, z).
    internal static float GroundHeight(float x, float z)
    {
        float h = WorldGenerator.instance.GetHeight(x, z);
        Vector3 p = new Vector3(x, 0f, z);
        TerrainComp comp = TerrainComp.Find(TileKey(p));
        if (comp == null) return h;
        Vector3 corner = new Vector3(Mathf.RoundToInt(x / Width) * Width - Width / 2, 0f, Mathf.RoundToInt(z / Width) * Width - Width / 2);
        float fx = Mathf.Clamp(x - corner.x, 0f, Width - 0.001f), fz = Mathf.Clamp(z - corner.z, 0f, Width - 0.001f);
        int ix = (int)fx, iz = (int)fz;
        float tx = fx - ix, tz = fz - iz;
        int row = Width + 1;
        float d0 = Mathf.Lerp(comp.Delta(iz * row + ix), comp.Delta(iz * row + ix + 1), tx);
        float d1 = Mathf.Lerp(comp.Delta((iz + 1) * row + ix), comp.Delta((iz + 1) * row + ix + 1), tx);
        return h + Mathf.Lerp(d0, d1, tz);
    }
}

// Terrain changes of one heightmap tile, kept in its ZDO so they last with the world.
public class TerrainComp : MonoBehaviour
{
    internal const string PrefabName = "_TerrainCompiler";
    private const string DataKey = "TCData";
    private static readonly Dictionary<long, TerrainComp> s_comps = new Dictionary<long, TerrainComp>();

    private float[] m_levelDelta;
    private float[] m_smoothDelta;
    private bool[] m_modifiedHeight;
    private bool m_initialized;
    private ZNetView m_nview;
    private long m_tile;

    internal static GameObject CreatePrefab()
    {
        GameObject holder = new GameObject("_TerrainPrefabs");
        holder.SetActive(false);
        GameObject prefab = new GameObject(PrefabName);
        prefab.transform.SetParent(holder.transform, false);
        prefab.AddComponent<ZNetView>().m_persistent = true;
        prefab.AddComponent<TerrainComp>();
        return prefab;
    }

    internal static TerrainComp Find(long tile)
    {
        return s_comps.TryGetValue(tile, out TerrainComp comp) && comp != null ? comp : null;
    }

    internal float Delta(int index) { return m_levelDelta[index] + m_smoothDelta[index]; }

    private void Awake()
    {
        int n = (Heightmap.Width + 1) * (Heightmap.Width + 1);
        m_levelDelta = new float[n];
        m_smoothDelta = new float[n];
        m_modifiedHeight = new bool[n];
        m_nview = GetComponent<ZNetView>();
        m_tile = Heightmap.TileKey(transform.position);
        s_comps[m_tile] = this;
        byte[] data = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetByteArray(DataKey) : null;
        if (data != null)
        {
            ZPackage pkg = new ZPackage(data);
            for (int count = pkg.ReadInt(); count > 0; count--)
            {
                int i = pkg.ReadInt();
                m_levelDelta[i] = pkg.ReadSingle();
                m_smoothDelta[i] = pkg.ReadSingle();
                m_modifiedHeight[i] = true;
            }
        }
        m_initialized = true;
    }

    private void OnDestroy()
    {
        if (Find(m_tile) == this) s_comps.Remove(m_tile);
    }

    private void Save(bool force)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZPackage pkg = new ZPackage();
        List<int> changed = new List<int>();
        for (int i = 0; i < m_modifiedHeight.Length; i++) if (m_modifiedHeight[i]) changed.Add(i);
        pkg.Write(changed.Count);
        foreach (int i in changed) { pkg.Write(i); pkg.Write(m_levelDelta[i]); pkg.Write(m_smoothDelta[i]); }
        m_nview.GetZDO().Set(DataKey, pkg.GetArray());
    }
}
