// Stands in for the game's ZoneSystem: the flat world. Awake makes the "terrain" ground (a wide
// box collider on the "terrain" layer whose top is at y = 0, with a Heightmap) and the
// WorldGenerator; heights are answered from them and from the colliders that exist; global keys
// are kept in a set, in lower case; the vegetation is the vanilla bushes, each with its biomes.
using System.Collections.Generic;
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    public class ZoneVegetation
    {
        public string m_name = "veg";
        public GameObject m_prefab;
        public bool m_enable = true;
        public Heightmap.Biome m_biome;
    }

    // The flat world's ground is at 0, so the sea lies below it; a test that needs the sea raises it.
    public float m_waterLevel = -30f;
    public List<ZoneVegetation> m_vegetation = new List<ZoneVegetation>();
    private static readonly (string prefab, Heightmap.Biome biome)[] s_bushes =
    {
        ("Bush01", Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest),
        ("Bush01_heath", Heightmap.Biome.Meadows | Heightmap.Biome.Plains),
        ("Bush02_en", Heightmap.Biome.BlackForest),
        ("shrub_2", Heightmap.Biome.Plains),
        ("shrub_2_heath", Heightmap.Biome.Plains)
    };
    private readonly HashSet<string> m_globalKeys = new HashSet<string>();
    private GameObject m_terrain;

    public static ZoneSystem instance { get; private set; }

    private void Awake()
    {
        instance = this;
        WorldGenerator.Initialize();
        m_terrain = new GameObject("terrain");
        m_terrain.layer = LayerMask.NameToLayer("terrain");
        BoxCollider ground = m_terrain.AddComponent<BoxCollider>();
        ground.size = new Vector3(20000f, 1000f, 20000f);
        ground.center = new Vector3(0f, -500f, 0f);
        m_terrain.AddComponent<Heightmap>().m_width = 20000f;
        Physics.Ground = GetGroundHeight;
        foreach ((string prefab, Heightmap.Biome biome) in s_bushes)
        {
            m_vegetation.Add(new ZoneVegetation { m_name = prefab, m_prefab = VanillaPrefabs.Prefabs.Find(p => p.name == prefab), m_biome = biome });
        }
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
            WorldGenerator.Deinitialize();
        }
        Destroy(m_terrain);
    }

    public float GetGroundHeight(Vector3 p)
    {
        GetGroundHeight(p, out float height);
        return height;
    }

    // The terrain's height under the point; false (and 0) off the terrain.
    public bool GetGroundHeight(Vector3 p, out float height)
    {
        Heightmap heightmap = Heightmap.FindHeightmap(p);
        height = 0f;
        return heightmap != null && heightmap.GetHeight(p, out height);
    }

    // The highest solid surface under a point high above: terrain, pieces and static things.
    public bool GetSolidHeight(Vector3 p, out float height)
    {
        int solid = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
        if (Physics.Raycast(new Vector3(p.x, p.y + 1000f, p.z), Vector3.down, out RaycastHit hit, 2000f, solid, QueryTriggerInteraction.Ignore))
        {
            height = hit.point.y;
            return true;
        }
        return GetGroundHeight(p, out height);
    }

    public void SetGlobalKey(string name) => m_globalKeys.Add(name.ToLowerInvariant());

    public void SetGlobalKey(GlobalKeys key) => SetGlobalKey(key.ToString());

    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name.ToLowerInvariant());

    public bool GetGlobalKey(GlobalKeys key) => GetGlobalKey(key.ToString());

    public void RemoveGlobalKey(string name) => m_globalKeys.Remove(name.ToLowerInvariant());
}
