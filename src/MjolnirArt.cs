using System.Collections.Generic;
using UnityEngine;

namespace LoreAccurateDemigods;

// ---------------------------------------------------------------------------
// Procedural art for Mjolnir made whole: the rune grip's primitive parts, the
// iron head with its chamfered edges, the rune inlay on both broad faces, and
// the iron, wood, gold, silver and rune textures, drawn pixel by pixel.
// Material slots: 0 the head's faces, 1 wood, 2 gold, 3 silver, 4 runes, 5 iron.
// ---------------------------------------------------------------------------

internal static class MjolnirArt
{
    // One primitive: Kind 1 is a cylinder (2 tall, 1 wide), anything else a cube.
    public struct Part
    {
        public int Kind, Mat;
        public Vector3 Position, Scale, Euler;

        public Part(int kind, int mat, Vector3 position, Vector3 scale, Vector3 euler = default)
        {
            Kind = kind; Mat = mat; Position = position; Scale = scale; Euler = euler;
        }
    }

    // The mesh builder is ThroneArt's.
    public class MeshData : ThroneArt.MeshData { }

    // The rune grip, 0.44 m from pommel to collar along Y and centred on the origin: a wooden
    // haft with a silver sleeve under the runes, gold collars, silver rings and a pommel.
    public static List<Part> Grip()
    {
        Vector3 sleeve = new Vector3(0f, 0.03f, 0f), ring = new Vector3(0.092f, 0.008f, 0.092f), side = new Vector3(0f, 0f, 90f);
        return new List<Part>
        {
            new Part(1, 1, Vector3.zero, new Vector3(0.056f, 0.2f, 0.056f)),
            // The sleeve lies on its side, so each long face takes the rune sheet lengthwise.
            new Part(0, 3, sleeve, new Vector3(0.12f, 0.058f, 0.058f), side),
            new Part(0, 4, sleeve, new Vector3(0.122f, 0.062f, 0.062f), side),
            new Part(1, 2, sleeve + Vector3.up * 0.064f, ring),
            new Part(1, 2, sleeve - Vector3.up * 0.064f, ring),
            new Part(1, 3, new Vector3(0f, -0.09f, 0f), new Vector3(0.064f, 0.005f, 0.064f)),
            new Part(1, 3, new Vector3(0f, -0.14f, 0f), new Vector3(0.064f, 0.005f, 0.064f)),
            new Part(1, 2, new Vector3(0f, 0.2f, 0f), new Vector3(0.075f, 0.012f, 0.075f)),
            new Part(1, 2, new Vector3(0f, -0.2f, 0f), new Vector3(0.075f, 0.015f, 0.075f)),
            new Part(0, 3, new Vector3(0f, -0.225f, 0f), new Vector3(0.05f, 0.04f, 0.05f), new Vector3(0f, 45f, 0f)),
        };
    }

    // The whole hammer along model Y: the rune grip stretched into the haft, and an iron head
    // 0.36 × 0.17 × 0.17 of the span with its top at 85% of the way to the head end. Silver
    // bands go round both ends of the head. The hull and the rune inlay are meshes.
    public static List<Part> Whole(float head, float handle, float size, out float length, out float headY,
        out float headWidth, out MeshData hull, out MeshData runes)
    {
        float w = 0.36f * size, h = 0.17f * size, d = 0.17f * size, c = 0.2f * h;
        length = head * 0.85f;
        headY = length - h * 0.5f;
        headWidth = w;
        float neck = length - h;
        // The butt stays below the origin, where the hand holds the haft.
        float butt = Mathf.Min(Mathf.Lerp(handle, neck, 0.3f), -0.05f * size);
        float k = (neck - butt) / 0.44f;
        var parts = new List<Part>();
        foreach (Part p in Grip())
        {
            parts.Add(new Part(p.Kind, p.Mat, p.Position * k + Vector3.up * ((butt + neck) * 0.5f), p.Scale * k, p.Euler));
        }
        foreach (float x in new[] { -1f, 1f })
        {
            parts.Add(new Part(0, 3, new Vector3(x * (w * 0.5f - 0.02f * size), headY, 0f), new Vector3(0.03f * size, h * 1.04f, d * 1.04f)));
        }

        hull = new MeshData();
        runes = new MeshData();
        // The head's section in (y, z): a square with its corners cut.
        Vector2[] o =
        {
            new(h * 0.5f, c - d * 0.5f), new(h * 0.5f, d * 0.5f - c), new(h * 0.5f - c, d * 0.5f), new(c - h * 0.5f, d * 0.5f),
            new(-h * 0.5f, d * 0.5f - c), new(-h * 0.5f, c - d * 0.5f), new(c - h * 0.5f, -d * 0.5f), new(h * 0.5f - c, -d * 0.5f)
        };
        float tile = 3f / size;
        for (int i = 0; i < 8; i++)
        {
            Vector2 a = o[i], b = o[(i + 1) % 8];
            // Sides 2 and 6 are the broad faces. The face texture spans each whole, its u turned
            // so that both read left to right from outside.
            bool face = i % 4 == 2;
            float flip = -Mathf.Sign(a.y);
            int s = hull.Vertices.Count;
            for (int x = -1; x <= 1; x += 2)
            {
                for (int e = 0; e < 2; e++)
                {
                    Vector2 q = e == 0 ? a : b;
                    hull.Vertices.Add(new Vector3(x * w * 0.5f, headY + q.x, q.y));
                    hull.Uvs.Add(face ? new Vector2(0.5f + 0.5f * x * flip, q.x / h + 0.5f) : new Vector2(x * w * 0.5f, e * (b - a).magnitude) * tile);
                }
            }
            Vector3 outward = new Vector3(0f, a.x + b.x, a.y + b.y);
            hull.TriFacingPublic(face ? 0 : 5, s, s + 1, s + 3, outward);
            hull.TriFacingPublic(face ? 0 : 5, s, s + 3, s + 2, outward);
            if (face)
            {
                // The inlay floats just off the face, with the face's own UVs.
                int r = runes.Vertices.Count;
                for (int v = 0; v < 4; v++)
                {
                    runes.Vertices.Add(hull.Vertices[s + v] + new Vector3(0f, 0f, a.y * 0.03f));
                    runes.Uvs.Add(hull.Uvs[s + v]);
                }
                runes.TriFacingPublic(4, r, r + 1, r + 3, outward);
                runes.TriFacingPublic(4, r, r + 3, r + 2, outward);
            }
        }
        // The striking ends: the section fanned from its centre.
        foreach (int x in new[] { -1, 1 })
        {
            int s = hull.Vertices.Count;
            hull.Vertices.Add(new Vector3(x * w * 0.5f, headY, 0f));
            hull.Uvs.Add(Vector2.zero);
            foreach (Vector2 q in o)
            {
                hull.Vertices.Add(new Vector3(x * w * 0.5f, headY + q.x, q.y));
                hull.Uvs.Add(new Vector2(q.y, q.x) * tile);
            }
            for (int i = 0; i < 8; i++)
            {
                hull.TriFacingPublic(5, s, s + 1 + i, s + 1 + (i + 1) % 8, Vector3.right * x);
            }
        }
        return parts;
    }

    // ---------- textures ----------

    // Forged iron, 512 × 256: broad hammer-beaten patches over a fine mottle. The face version
    // has a raised lip at both ends and the engraving cut dark into it.
    public static Color[] IronPixels(bool face) => Sheet(512, 256, (x, y) =>
    {
        float lum = Mathf.Lerp(0.24f, 0.42f, ThroneArt.Noise.Fbm(x / 80f, y / 80f) * 0.7f + ThroneArt.Noise.Value(x * 0.3f, y * 0.3f, 5f) * 0.3f);
        if (face)
        {
            int end = Mathf.Min(x, 511 - x);
            lum *= end < 14 ? 1.3f : end < 20 ? 0.5f : 1f;
            lum *= Mathf.Lerp(0.3f, 1f, Mathf.Clamp01((FaceMarks(x, y) - 2f) / 5f));
        }
        return new Color(lum, lum * 1.02f, lum * 1.08f, 1f);
    });

    // Ash, 128 × 512: eight wavy grain lines round the haft, long streaks between them.
    public static Color[] WoodPixels() => Sheet(128, 512, (x, y) =>
    {
        float wig = ThroneArt.Noise.Fbm(x / 40f, y / 160f) * 1.5f;
        float line = Mathf.Pow(Mathf.Sin((x / 8f + wig) * Mathf.PI) * 0.5f + 0.5f, 6f);
        float streak = ThroneArt.Noise.Value(x * 0.4f, y * 0.03f, 3f);
        Color c = Color.Lerp(new Color(0.2f, 0.12f, 0.07f), new Color(0.42f, 0.27f, 0.15f), streak * 0.7f + wig * 0.2f) * (1f - line * 0.4f);
        c.a = 1f;
        return c;
    });

    public static Color[] GoldPixels() => Metal(new Color(0.66f, 0.46f, 0.16f), new Color(0.98f, 0.8f, 0.4f));

    public static Color[] SilverPixels() => Metal(new Color(0.5f, 0.52f, 0.56f), new Color(0.88f, 0.9f, 0.94f));

    // The rune inlay, 512 × 256, clear but for the engraving.
    public static Color[] RunePixels() => Sheet(512, 256, (x, y) =>
        new Color(0.9f, 0.95f, 1f, Mathf.Clamp01((5f - FaceMarks(x, y)) / 2f)));

    // Hammered metal, 64 × 64: soft dents over a polished sheen.
    private static Color[] Metal(Color dark, Color light) => Sheet(64, 64, (x, y) =>
        Color.Lerp(dark, light, ThroneArt.Noise.Fbm(x / 24f, y / 24f) * 0.6f + ThroneArt.Noise.Value(x * 0.25f, y * 0.25f, 11f) * 0.4f));

    // Texel distance on a head face to its engraving: a line along each edge of the rune band
    // and seven runes between them.
    private static float FaceMarks(int x, int y)
    {
        int cell = Mathf.Clamp((x - 46) / 60, 0, 6);
        return Mathf.Min(Mathf.Min(Mathf.Abs(y - 62f), Mathf.Abs(y - 194f)),
            Glyph(cell, new Vector2(x, y), new Vector2(54f + cell * 60f, 78f), new Vector2(44f, 100f)));
    }

    // Texel distance from p to the nearest stroke of rune n (HiveArt's glyphs), drawn in the
    // box at corner of the given size.
    internal static float Glyph(int n, Vector2 p, Vector2 corner, Vector2 size)
    {
        float[] s = HiveArt.RuneStrokes[n % HiveArt.RuneStrokes.Length];
        float d = 999f;
        for (int i = 0; i < s.Length; i += 4)
        {
            Vector2 a = corner + Vector2.Scale(new Vector2(s[i], s[i + 1]), size);
            Vector2 e = corner + Vector2.Scale(new Vector2(s[i + 2], s[i + 3]), size) - a;
            float t = Mathf.Clamp01(Vector2.Dot(p - a, e) / e.sqrMagnitude);
            d = Mathf.Min(d, (p - a - e * t).magnitude);
        }
        return d;
    }

    // A width × height sheet, row by row from the bottom, as Texture2D.SetPixels takes it.
    internal static Color[] Sheet(int width, int height, System.Func<int, int, Color> pixel)
    {
        var px = new Color[width * height];
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
                px[y * width + x] = pixel(x, y);
        return px;
    }
}
