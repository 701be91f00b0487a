// Stands in for the game's WorldGenerator: the flat world's plan, made with ZoneSystem. One biome
// everywhere (m_biome, Meadows unless set) and ground at height 0.
using UnityEngine;

public class WorldGenerator
{
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;

    public static WorldGenerator instance { get; private set; }

    public static void Initialize() => instance = new WorldGenerator();

    public static void Deinitialize() => instance = null;

    public Heightmap.Biome GetBiome(Vector3 point) => m_biome;

    public float GetHeight(float wx, float wy) => 0f;
}
