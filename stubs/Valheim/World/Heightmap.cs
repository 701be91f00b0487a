// Stands in for the game's Heightmap: a flat square of ground m_width wide whose height is its
// transform's y, answering its biome from WorldGenerator.
using System.Collections.Generic;
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    // A flag mask, as vegetation lists the biomes it grows in.
    [System.Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        BlackForest = 2,
        Swamp = 4,
        Mountain = 8,
        Plains = 16,
        Mistlands = 32,
        AshLands = 64,
        DeepNorth = 128,
        Ocean = 256
    }

    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();

    public float m_width = 20000f;

    private void Awake() => s_heightmaps.Add(this);

    private void OnDestroy() => s_heightmaps.Remove(this);

    public static Heightmap FindHeightmap(Vector3 point)
    {
        foreach (Heightmap h in s_heightmaps)
        {
            if (h.Covers(point))
            {
                return h;
            }
        }
        return null;
    }

    public bool Covers(Vector3 point)
    {
        Vector3 at = transform.position;
        float half = m_width * 0.5f;
        return Mathf.Abs(point.x - at.x) <= half && Mathf.Abs(point.z - at.z) <= half;
    }

    public bool GetHeight(Vector3 worldPos, out float height)
    {
        height = transform.position.y;
        return Covers(worldPos);
    }

    public Biome GetBiome(Vector3 point) => WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(point) : Biome.Meadows;

}
