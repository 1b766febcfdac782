// Stand-in for Valheim's ZoneSystem (the game is not available here): written from this project's calls.
using System.Collections.Generic;
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    public class ZoneLocation
    {
        public string m_prefabName;
    }

    public struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
    }

    public static ZoneSystem instance;
    public float m_waterLevel = 30f;
    /// <summary>
    /// Keys here are positions in s_locations (0 to 15), whereas the game keys its location
    /// instances by zone.
    /// </summary>
    public Dictionary<int, LocationInstance> m_locationInstances = new Dictionary<int, LocationInstance>();
    private List<string> m_globalKeys = new List<string>();

    // The locations of every world: name, ring distance from the centre and angle in degrees.
    private static readonly (string name, float distance, float angle)[] s_locations =
    {
        ("StartTemple", 0f, 0f), ("Eikthyrnir", 420f, 40f), ("Runestone_Meadows", 260f, 200f), ("WoodHouse1", 650f, 300f),
        ("Vendor_BlackForest", 1700f, 120f), ("GDKing", 1900f, 250f), ("Crypt2", 1600f, 10f), ("TrollCave02", 2100f, 330f),
        ("Hildir_camp", 2200f, 80f), ("Bonemass", 3000f, 170f), ("SunkenCrypt4", 2800f, 60f),
        ("Dragonqueen", 4000f, 220f), ("MountainCave02", 3800f, 100f), ("GoblinKing", 5200f, 280f),
        ("GoblinCamp2", 4800f, 30f), ("Mistlands_DvergrTownEntrance1", 6400f, 150f)
    };

    private void Awake()
    {
        instance = this;
        WorldGenerator.instance = new WorldGenerator();
        if (ZNet.instance != null) m_globalKeys = ZNet.instance.m_globalKeys;
        for (int i = 0; i < s_locations.Length; i++)
        {
            var (name, distance, angle) = s_locations[i];
            float a = angle * Mathf.Deg2Rad;
            Vector3 p = new Vector3(Mathf.Cos(a) * distance, 0f, Mathf.Sin(a) * distance);
            p.y = GetGroundHeight(p);
            m_locationInstances[i] = new LocationInstance { m_location = new ZoneLocation { m_prefabName = name }, m_position = p };
        }
        GameObject ground = new GameObject("Terrain");
        ground.layer = LayerMask.NameToLayer("terrain");
        ground.transform.position = new Vector3(0f, -10000f, 0f);
        Physics.GroundCollider = ground.AddComponent<MeshCollider>();
        Physics.GroundHeight = Heightmap.GroundHeight;
    }

    private void OnDestroy()
    {
        if (instance != this) return;
        instance = null;
        WorldGenerator.instance = null;
        Physics.GroundHeight = null;
        Physics.GroundCollider = null;
    }

    /// <summary>
    /// Always returns true here. The game's version raycasts down onto the terrain and returns
    /// false where it hits nothing.
    /// </summary>
    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = Heightmap.GroundHeight(p.x, p.z);
        return true;
    }

    public float GetGroundHeight(Vector3 p) { return Heightmap.GroundHeight(p.x, p.z); }

    public bool GetGlobalKey(string name) { return m_globalKeys.Contains(name.ToLowerInvariant()); }

    public void SetGlobalKey(string name)
    {
        name = name.ToLowerInvariant();
        if (!m_globalKeys.Contains(name)) m_globalKeys.Add(name);
    }
}
