using UnityEngine;

namespace LoreAccurateDemigods;

/// <summary>
/// The alligator's atlas, painted in code to GatorMesh's UV regions: a near-black olive hide of
/// square scales over a cream belly, pebbled legs and jaw, bony plates, ivory teeth, dark claws and
/// a slit-pupilled eye. The glow map lights the eyes, the keels of the plates and veins running
/// through the seams of the back. Only plain structs are touched, so it can run off the main thread.
/// </summary>
internal class GatorSkin
{
    /// <summary>
    /// Width and height in texels. Pixels are stored row by row at index y × Size + x.
    /// </summary>
    public const int Size = 1024;
    public Color32[] Colour;
    public Color32[] Glow;
    public Color32[] Normal;

    // Where the plates' band ends and the column of solid texels begins.
    private const float SolidFrom = 0.932f;

    public static GatorSkin Paint()
    {
        var skin = new GatorSkin { Colour = new Color32[Size * Size], Glow = new Color32[Size * Size], Normal = new Color32[Size * Size] };
        float[] height = new float[Size * Size];
        for (int y = 0; y < Size; y++)
        {
            for (int x = 0; x < Size; x++)
            {
                float u = (x + 0.5f) / Size;
                float v = (y + 0.5f) / Size;
                Vector3 colour;
                float glow = 0f;
                float h;
                if (u < GatorMesh.TrunkU) colour = Hide(u / GatorMesh.TrunkU, v, out h, out glow);
                else if (u < GatorMesh.PlateU) colour = Pebbles((u - GatorMesh.LimbU) / GatorMesh.LimbWidth, v, out h);
                else if (u < SolidFrom) colour = Plate((u - GatorMesh.PlateU) / GatorMesh.PlateWidth, v, out h, out glow);
                else colour = Solid(u, v, out h, out glow);
                // A little texel noise keeps the flat colours from banding.
                colour *= 0.94f + 0.12f * Hash(x, y);
                int i = y * Size + x;
                skin.Colour[i] = Rgb(colour);
                skin.Glow[i] = Rgb(Vector3.one * glow);
                height[i] = h;
            }
        }
        for (int y = 0; y < Size; y++)
        {
            for (int x = 0; x < Size; x++)
            {
                // Neighbours wrap round the edges, as the texture does.
                float dx = height[y * Size + (x + 1) % Size] - height[y * Size + (x + Size - 1) % Size];
                float dy = height[(y + 1) % Size * Size + x] - height[(y + Size - 1) % Size * Size + x];
                Vector3 n = new Vector3(-dx * 2.5f, -dy * 2.5f, 1f).normalized;
                skin.Normal[y * Size + x] = Rgb(n * 0.5f + Vector3.one * 0.5f);
            }
        }
        return skin;
    }

    /// <summary>
    /// The trunk, a running 0..1 round the body from its right side (0.25 the top of the back) and
    /// v from the tail tip to the snout.
    /// </summary>
    private static Vector3 Hide(float a, float v, out float h, out float glow)
    {
        float z = v * 5.44f - 2.87f;
        float back = Mathf.Cos((a - 0.25f) * 2f * Mathf.PI);
        float dorsal = Mathf.SmoothStep(0f, 1f, (back - 0.2f) / 0.5f);
        float belly = Mathf.SmoothStep(0f, 1f, (-back - 0.3f) / 0.4f);
        // Rows fall two to each of the tail's whorls; the tail has fewer scales round it as it thins.
        float row = (z + 1f) / 0.115f;
        float thin = Mathf.Clamp((z + 3.1f) / 2.6f, 0.15f, 1f);
        float seed;
        float top = Scale(a, Columns(48f, thin), row, false, out seed);
        float topSeed = seed;
        float side = Scale(a, Columns(80f, thin), row * 2f, true, out seed);
        float sideSeed = seed;
        float under = Scale(a, Columns(44f, thin), row * 2f, false, out seed);

        Vector3 colour = Vector3.Lerp(new Vector3(0.1f, 0.11f, 0.07f), new Vector3(0.2f, 0.2f, 0.12f), sideSeed * side);
        // Now and then a paler fleck among the pebbles.
        if (sideSeed > 0.88f) colour = Vector3.Lerp(colour, new Vector3(0.32f, 0.3f, 0.16f), side);
        colour = Vector3.Lerp(colour, new Vector3(0.06f, 0.07f, 0.045f) + new Vector3(0.06f, 0.06f, 0.035f) * topSeed * top, dorsal);
        // Faded cross-bands down the tail.
        float band = Mathf.SmoothStep(0f, 1f, Mathf.Sin((z + 1f) / 0.46f * 2f * Mathf.PI) * 2f - 1f) * Mathf.Clamp01(-z - 0.6f);
        colour = Vector3.Lerp(colour, new Vector3(0.24f, 0.23f, 0.12f), band * 0.45f * (1f - belly));
        colour = Vector3.Lerp(colour, new Vector3(0.62f, 0.57f, 0.42f) * (0.85f + 0.15f * seed), belly);
        float dome = Mathf.Lerp(Mathf.Lerp(side, top, dorsal), under, belly);
        colour *= 0.5f + 0.5f * Mathf.Sqrt(dome);
        h = dome * Mathf.Lerp(0.5f, 0.8f, dorsal);

        if (z > 1.1f)
        {
            // The head: small, rough, knobbly scales, fading in past the neck.
            float head = Mathf.Clamp01((z - 1.1f) / 0.2f);
            float knob = Scale(a, 120f, z / 0.035f, true, out seed);
            colour = Vector3.Lerp(colour, new Vector3(0.1f, 0.11f, 0.07f) * (0.7f + 0.6f * seed * knob), head);
            h = Mathf.Lerp(h, knob * 0.4f, head);
        }
        // Veins of glow along the seams of the back, where a slow wave lets them through, ending
        // at the neck.
        float seam = 1f - top;
        glow = seam * seam * seam * dorsal * Mathf.SmoothStep(0f, 1f, (Wave(a * 3f, v * 9f) - 0.3f) / 0.4f)
            * Mathf.Clamp01((1.2f - z) / 0.2f) * 0.8f;
        return colour;
    }

    // A whole number of scales round the body, so the pattern meets itself where u wraps.
    private static float Columns(float most, float thin)
    {
        return Mathf.Max(8f, Mathf.Round(most * thin));
    }

    /// <summary>The legs and the lower jaw: pebbled, olive above and paler beneath.</summary>
    private static Vector3 Pebbles(float a, float v, out float h)
    {
        float seed;
        bool jaw = v < GatorMesh.JawTop;
        h = Scale(a, jaw ? 28f : 20f, jaw ? v * 120f : v * 40f, true, out seed);
        float pale = Mathf.Clamp01(-Mathf.Sin(a * 2f * Mathf.PI) * 1.5f) * (jaw ? 1f : 0.4f);
        Vector3 colour = Vector3.Lerp(new Vector3(0.1f, 0.11f, 0.07f) * (0.8f + 0.5f * seed), new Vector3(0.6f, 0.55f, 0.4f), pale);
        h *= 0.5f;
        return colour * (0.55f + 0.45f * Mathf.Sqrt(h * 2f));
    }

    /// <summary>
    /// The bony plates, crests and brows: across runs 0..1 over a plate, v along it. A keel runs
    /// down the middle, pitted either side, and glows in broken strokes.
    /// </summary>
    private static Vector3 Plate(float across, float v, out float h, out float glow)
    {
        float round = (across - 0.5f) / 0.48f;
        float keel = Mathf.Exp(-round * round * 16f);
        float pits = Mathf.SmoothStep(0f, 1f, (Wave(across * 5f, v * 31f) - 0.55f) / 0.3f) * (1f - keel);
        h = 0.6f * keel - 0.3f * pits;
        Vector3 colour = Vector3.Lerp(new Vector3(0.09f, 0.09f, 0.065f), new Vector3(0.22f, 0.21f, 0.15f), keel);
        colour *= 1f - 0.5f * pits;
        glow = Mathf.Clamp01(1f - Mathf.Abs(round) * 10f) * Mathf.SmoothStep(0f, 1f, Mathf.Sin(v * 18f * Mathf.PI) * 3f);
        return colour;
    }

    /// <summary>GatorMesh's solid texels: teeth, the eye, the mouth and throat, the claws.</summary>
    private static Vector3 Solid(float u, float v, out float h, out float glow)
    {
        h = 0f;
        glow = 0f;
        if (v < 0.33f) return Vector3.Lerp(new Vector3(0.55f, 0.5f, 0.38f), new Vector3(0.92f, 0.88f, 0.75f), (v - 0.03f) / 0.28f);
        if (v < 0.5f)
        {
            // Across the eye ex runs back to front and ey bottom to top; the pupil is a tall slit.
            float ex = (u - GatorMesh.SolidU) / 0.03f;
            float ey = (v - GatorMesh.EyeV) / 0.065f;
            if (Mathf.Abs(ex) < 0.18f * Mathf.Sqrt(Mathf.Max(0f, 1f - ey * ey))) return new Vector3(0.02f, 0.02f, 0.02f);
            float streak = 0.8f + 0.2f * Mathf.Sin(Mathf.Atan2(ey, ex) * 14f);
            glow = 0.9f;
            return new Vector3(0.6f, 0.72f, 0.3f) * streak;
        }
        if (v < 0.8f)
        {
            h = 0.1f * Wave(u * 40f, v * 40f);
            return new Vector3(0.64f, 0.56f, 0.45f);
        }
        return Vector3.Lerp(new Vector3(0.08f, 0.07f, 0.06f), new Vector3(0.35f, 0.3f, 0.22f), (v - 0.85f) / 0.126f);
    }

    /// <summary>
    /// A grid of rounded-square scales, count across a and one to each unit of row, every other
    /// row shifted by half a scale when brick. Gives the dome, 1 at a scale's middle and 0 in the
    /// seam, and a 0..1 number of the scale's own.
    /// </summary>
    private static float Scale(float a, float count, float row, bool brick, out float seed)
    {
        float r = Mathf.Floor(row);
        float x = a * count + (brick ? r * 0.5f : 0f);
        float c = Mathf.Floor(x);
        seed = Hash((int)Mathf.Repeat(c, count), (int)r);
        float fx = (x - c - 0.5f) * 2f;
        float fy = (row - r - 0.5f) * 2f;
        float d = Mathf.Sqrt(Mathf.Sqrt(fx * fx * fx * fx + fy * fy * fy * fy));
        return 1f - Mathf.SmoothStep(0f, 1f, (d - 0.55f) / 0.45f);
    }

    private static float Hash(int a, int b)
    {
        uint h = (uint)a * 374761393u + (uint)b * 668265263u;
        h = (h ^ (h >> 13)) * 1274126177u;
        return (h ^ (h >> 16)) / 4294967295f;
    }

    // Interlocking waves, one cycle per unit in each input, within -1..1.
    private static float Wave(float u, float v)
    {
        return Mathf.Sin(u * 6.283f + Mathf.Sin(v * 6.283f) * 1.3f)
             * Mathf.Cos(v * 6.283f + Mathf.Sin(u * 6.283f) * 0.9f);
    }

    private static Color32 Rgb(Vector3 c)
    {
        return new Color32((byte)(Mathf.Clamp01(c.x) * 255f), (byte)(Mathf.Clamp01(c.y) * 255f), (byte)(Mathf.Clamp01(c.z) * 255f), 255);
    }
}
