// Stands in for Unity's Random: a seedable System.Random behind Unity's static names.
using System;

namespace UnityEngine;

public static class Random
{
    private static System.Random rng = new System.Random();

    public static void InitState(int seed) => rng = new System.Random(seed);

    /// <summary>
    /// NextDouble stays below 1, so value never reaches 1 here, whereas Unity's value may return 1.
    /// </summary>
    public static float value => (float)rng.NextDouble();

    public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

    // max exclusive; min when the range is empty.
    public static int Range(int minInclusive, int maxExclusive) =>
        maxExclusive > minInclusive ? rng.Next(minInclusive, maxExclusive) : minInclusive;

    public static Vector3 insideUnitSphere
    {
        get
        {
            while (true)
            {
                var p = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
                if (p.sqrMagnitude <= 1f) return p;
            }
        }
    }

    public static Vector3 onUnitSphere
    {
        get
        {
            while (true)
            {
                Vector3 p = insideUnitSphere;
                float sq = p.sqrMagnitude;
                if (sq > 1e-4f) return p / MathF.Sqrt(sq);
            }
        }
    }

    public static Vector2 insideUnitCircle
    {
        get
        {
            while (true)
            {
                var p = new Vector2(Range(-1f, 1f), Range(-1f, 1f));
                if (p.sqrMagnitude <= 1f) return p;
            }
        }
    }

    // Uniformly spread rotation.
    public static Quaternion rotation
    {
        get
        {
            float u1 = value, u2 = value * 2f * MathF.PI, u3 = value * 2f * MathF.PI;
            float a = MathF.Sqrt(1f - u1), b = MathF.Sqrt(u1);
            return new Quaternion(a * MathF.Sin(u2), a * MathF.Cos(u2), b * MathF.Sin(u3), b * MathF.Cos(u3));
        }
    }
}
