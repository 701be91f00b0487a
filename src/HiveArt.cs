/*
 * Builds the procedural art for a honey hive scene: static meshes for the hive tower, a small bee
 * and the Queen's parts, per-frame vertex positions for growing grass and flowers, rune frames,
 * 256-pixel textures for each material slot, a bee sprite sheet and a looping hum sample. Nearly
 * every placement on the tower goes through Surface, which rebuilds the tower wall's taper and
 * lean so that comb, honey, grass, flowers and runes sit on it. Random choices come from
 * ThroneArt.Noise.Rand, keyed by an item index and a per-feature salt number. Grass and flowers
 * use fixed buffer layouts. The caller sizes vertex arrays from the count constants and builds
 * triangles and UVs once. Each frame it then calls BladeShape and FlowerShape to rewrite positions
 * in place, and Rise can squash any mesh's vertices into a growing-from-the-ground pose.
 */
namespace LoreAccurateDemigods;

using System;
using System.Collections.Generic;
using UnityEngine;

// ---------------------------------------------------------------------------
// Procedural art for the hive: the tower mesh with its comb rings, cells and
// honey, grass and flowers that grow up its walls, rune placement, the bee and
// the Queen's body parts, texture slots, a bee sprite sheet and the colony hum.
// ---------------------------------------------------------------------------

internal static class HiveArt
{
    /// <summary>
    /// Material slot indices; every mesh piece is tagged with one and Pixel switches on it, with
    /// Slots as the count. Bee has no case of its own in Pixel, so it takes the default branch, the
    /// bee texture.
    /// </summary>
    public const int Wax = 0, Bark = 1, Honey = 2, Dark = 3, Fuzz = 4,
        Stripes = 5, Eye = 6, Sting = 7, Wing = 8, Bee = 9, Grass = 10, Petal = 11, Slots = 12;
    /// <summary>
    /// Each slot texture is TexSize by TexSize, 65,536 colours, laid out row by row by Pixels and
    /// Emission.
    /// </summary>
    public const int TexSize = 256;

    public const float HiveHeight = 2.8f, HiveRadius = 1.15f;
    /// <summary>
    /// FlowerStart is used below as a time: flower delays run from FlowerStart to twice it, 1.1 to
    /// 2.2, on the same clock as the time passed to FlowerShape.
    /// </summary>
    public const float GrassEnd = 1.9f, FlowerStart = 1.1f, RuneStart = 1.5f, HiveStart = 2.4f, GrowEnd = 3.6f;
    /// <summary>
    /// Each blade is a strip of BladePoints left/right pairs, so the grass needs 260 × 8 × 2 = 4160
    /// vertices and 260 × 7 × 2 = 3640 triangles.
    /// </summary>
    public const int BladeCount = 260, BladePoints = 8;
    /// <summary>
    /// Each petal is a strip of PetalPoints pairs: 38 × 5 × 4 × 2 = 1520 flower vertices, the
    /// figure FlowerVertexCount returns.
    /// </summary>
    public const int FlowerCount = 38, Petals = 5, PetalPoints = 4;
    public const int RuneCount = 11;
    /// <summary>
    /// Side of one bee frame in pixels; BeeSheet lays four frames out as a 2 × 2 grid in a 64-pixel
    /// sheet.
    /// </summary>
    public const int BeeFrame = 32;

    // grass blades grow up around the hive and flowers open among them
    public struct Blade { public float A, Twist, Reach, Width, Layer, Delay; }

    /// <summary>
    /// A is the angle around the tower and Y the root height; Color picks one of the four columns
    /// of the petal texture.
    /// </summary>
    public struct Flower { public float A, Y, Size, Spin, Delay; public int Color; }

    /// <summary>
    /// Scratch line for one blade at a time inside BladeShape; it is static and shared, so
    /// BladeShape calls must not overlap.
    /// </summary>
    static readonly Vector3[] bladePts = new Vector3[BladePoints];

    // rune glyphs as line segments in a unit cell, x0 y0 x1 y1 per stroke
    public static readonly float[][] RuneStrokes =
    {
        new[] { 0.3f, 0f, 0.3f, 1f, 0.3f, 1f, 0.75f, 0.75f, 0.3f, 0.7f, 0.75f, 0.45f },
        new[] { 0.5f, 0f, 0.5f, 1f, 0.5f, 0.55f, 0.15f, 0.9f, 0.5f, 0.55f, 0.85f, 0.9f },
        new[] { 0.65f, 0.05f, 0.3f, 0.5f, 0.3f, 0.5f, 0.65f, 0.95f },
        new[] { 0.5f, 0f, 0.5f, 1f, 0.5f, 1f, 0.2f, 0.75f, 0.5f, 1f, 0.8f, 0.75f },
        new[] { 0.3f, 0f, 0.3f, 1f, 0.3f, 1f, 0.7f, 0.75f, 0.7f, 0.75f, 0.3f, 0.5f, 0.3f, 0.5f, 0.7f, 0.25f, 0.7f, 0.25f, 0.3f, 0f },
        new[] { 0.7f, 1f, 0.3f, 0.65f, 0.3f, 0.65f, 0.7f, 0.35f, 0.7f, 0.35f, 0.3f, 0f },
        new[] { 0.5f, 0f, 0.5f, 1f, 0.2f, 0.7f, 0.8f, 0.3f },
        new[] { 0.25f, 0f, 0.25f, 1f, 0.75f, 0f, 0.75f, 1f, 0.25f, 1f, 0.75f, 0.5f, 0.75f, 1f, 0.25f, 0.5f },
    };

    /// <summary>
    /// Equals the last point of the sting tube in QueenAbdomen, so it marks the sting's tip in that
    /// mesh's space.
    /// </summary>
    public static readonly Vector3 StingTip   = new Vector3(0f, -1.02f, -1.94f);
    public static readonly Vector3 AbdomenRoot = new Vector3(0f, -0.06f, -0.30f);

    // ---------- hive body ----------

    public static ThroneArt.MeshData HiveBody()
    {
        var m = new ThroneArt.MeshData();
        int start = m.Vertices.Count;
        // H height steps and C steps around; each row stores C + 1 vertices, the last repeating
        // angle 2π so texture u can reach 4 at the seam instead of wrapping back.
        const int H = 26, C = 30;
        for (int r = 0; r <= H; r++)
        {
            float a = (float)r / H;
            float y = a * HiveHeight;
            // Worked values: a = 0 gives about 0.18, a = 0.5 about 1.0 × 0.89 ≈ 0.89, a = 1 about
            // 0.094 × 0.55 ≈ 0.05, so the profile swells from a narrow foot to a wide middle and
            // closes at the top.
            float taper = Mathf.Sin(Mathf.Lerp(0.18f, 3.0473452f, a))
                          * Mathf.Lerp(1f, 0.55f, a * a);           // full at bottom, pinched at top
            // Horizontal ridges, 3.5 sine cycles up the height and noise-shifted so they wobble;
            // clamping at zero keeps only the outward half, adding up to 0.12.
            float bulge = 0.12f * Mathf.Max(0f, Mathf.Sin(a * Mathf.PI * 7f
                          + ThroneArt.Noise.Value(a * 3f, 1f, 2f) * 2f));
            // The axis leans as it climbs, reaching +0.12 in x and −0.06 in z at the top; Surface
            // and the outward vectors below use the same offsets.
            Vector3 tilt = new Vector3(0.12f * a * a, 0f, -0.06f * a);
            for (int c = 0; c <= C; c++)
            {
                float ang = (float)c / C * Mathf.PI * 2f;
                // Noise is sampled on a circle of the angle, so c = 0 and c = C give the same lump
                // and the seam closes; each layer is shifted by 0.5 before scaling.
                float lump = 0.20f * (ThroneArt.Noise.Value(Mathf.Cos(ang) * 2.1f + 3f,
                                 y * 1.7f, Mathf.Sin(ang) * 2.1f) - 0.5f);
                lump += 0.08f * (ThroneArt.Noise.Value(Mathf.Cos(ang) * 6f, y * 5f,
                                 Mathf.Sin(ang) * 6f + 9f) - 0.5f);
                // The 0.02 floor keeps the radius positive however the noise falls.
                float rad = Mathf.Max(0.02f, (HiveRadius * taper + bulge) * (1f + lump));
                if (r == 0)
                {
                    rad *= 0.85f;
                }
                if (r == H)
                {
                    // The top row shrinks to a tiny ring so the tower closes to a point.
                    rad = 0.02f;
                }

                // Angle 0 points along +z: sin feeds x and cos feeds z.
                Vector3 p = new Vector3(Mathf.Sin(ang) * rad, y, Mathf.Cos(ang) * rad) + tilt;
                m.Vertices.Add(p); m.Uvs.Add(new Vector2(c / (float)C * 4f, y * 1.4f));
            }
        }
        for (int r = 0; r < H; r++)
        {
            for (int c = 0; c < C; c++)
            {
                // a is row r at column c and b the same column one row up; with C + 1 vertices per
                // row, a + 1 and b + 1 always exist, even at c = C − 1.
                int a = start + r * (C + 1) + c;
                int b = start + (r + 1) * (C + 1) + c;
                // face each triangle outward from the tower
                Vector3 mid = (m.Vertices[a] + m.Vertices[b + 1]) * 0.5f;
                Vector3 outward = new Vector3(mid.x, 0.2f, mid.z);
                m.TriFacingPublic(Wax, a, b, a + 1, outward);
                m.TriFacingPublic(Wax, a + 1, b, b + 1, outward);
            }
        }

        // A dark lump set into the wall at height 0.75 on the +z side; the ring tube below is
        // centred 0.023 further out and the pillow sits just under it.
        m.Lump(Dark, new Vector3(0f, 0.75f, 1.0695f), new Vector3(0.26f, 0.18f, 0.12f), 0.10f, 3, 7, 10);

        // Ring returns n+1 points with the last equal to the first, so the tube closes. The radius
        // array must have the same length, hence 12 + 1.
        m.Tube(Wax, Ring(new Vector3(0f, 0.75f, 1.0925f), 0.30f, 0.21f, 12),
            Fill(12 + 1, 0.05f), 6, 4f, 3f, 0.2f, 5, false);
        m.Pillow(Wax, new Vector3(0f, 0.55f, 1.127f), new Vector3(0.32f, 0.04f, 0.14f),
            0.50f, 0f, 0, 0, 0f, 3f, true);

        // the comb itself, rings around the tower
        foreach (float h in new[] { 0.62f, 1.25f, 1.85f, 2.35f })
        {
            // 25 points over 24 steps: i = 24 returns to angle 2π, closing each ring.
            var pts = new Vector3[25]; var rr = new float[25];
            for (int i = 0; i < 25; i++)
            {
                float a = (float)i / 24f * Mathf.PI * 2f;
                // Each ring's height wobbles three times around by ±0.04, phase-shifted by h so
                // the rings differ.
                pts[i] = Surface(a, h + 0.04f * Mathf.Sin(a * 3f + h), 1.02f);
                rr[i] = 0.045f + 0.02f * ThroneArt.Noise.Value(a * 2f, h * 3f, 4f);
            }
            m.Tube(Wax, pts, rr, 6, 6f, 2f, 0.2f, Mathf.RoundToInt(h * 10f), false);
        }

        // clusters of comb cells grow out of the wall
        for (int c = 0; c < 7; c++)
        {
            // Cluster root at a random angle and a height between 0.7 and 2.2 (Mathf.Lerp clamps
            // its fraction).
            float a = ThroneArt.Noise.Rand(c, 21) * Mathf.PI * 2f;
            float y = Mathf.Lerp(0.7f, 2.2f, ThroneArt.Noise.Rand(c, 22));
            Vector3 root = Surface(a, y, 0.98f);
            // axis points from the tower's centre line at that height out to the root, so cells
            // grow straight out of the wall; side and up span the wall's plane.
            Vector3 axis = (root - new Vector3(0.12f * Mathf.Clamp01(y / HiveHeight), y,
                            -0.06f * y / HiveHeight)).normalized;
            Vector3 side = Vector3.Cross(Vector3.up, axis).normalized, up = Vector3.Cross(axis, side);
            // Five cells plus floor(Rand × 5) more, so 5 to 9 while the fraction stays below 1.
            int k = 5 + Mathf.FloorToInt(ThroneArt.Noise.Rand(c, 23) * 5f);
            for (int i = 0; i < k; i++)
            {
                // Hex packing: cell 0 is the centre, cells 1 to 6 circle it at 60° steps, and cell
                // 7 onward start a second ring twice as far out, turned 0.5 radian further per
                // ring. For example k = 9 gives the centre, a full ring of six and two cells of
                // the outer ring.
                int ring = i == 0 ? 0 : 1 + (i - 1) / 6;
                float ang = i == 0 ? 0f : (i - 1) % 6 * Mathf.PI / 3f + ring * 0.5f;
                Vector3 cell = root + (side * Mathf.Cos(ang) + up * Mathf.Sin(ang)) * ring * 0.13f;
                // Seed c × 13 + i gives every cell of every cluster its own length, from 0.09 to
                // 0.15.
                float len = 0.09f + 0.06f * ThroneArt.Noise.Rand(c * 13 + i, 24);
                m.Crystal(Wax, cell, axis, len, 0.07f, 0f, c * 13 + i, 6);
                // a dark opening at each cell's mouth
                m.Lump(Dark, cell + axis * (len - 0.005f), new Vector3(0.045f, 0.045f, 0.045f), 0f, 0, 4, 6);
            }
        }

        // honey runs down the outside of the tower
        for (int i = 0; i < 9; i++)
        {
            float a = ThroneArt.Noise.Rand(i, 31) * Mathf.PI * 2f;
            float y = Mathf.Lerp(0.9f, 2.2f, ThroneArt.Noise.Rand(i, 32));
            float back = Mathf.Lerp(0.3f, 0.8f, ThroneArt.Noise.Rand(i, 33));
            // Three points straight down the wall from y to y − back, each a little further out
            // (1.03 to 1.06) so the drip stays outside the comb, narrowing then swelling to 0.055
            // at the tail.
            Vector3 outP = Surface(a, y, 1.03f);
            Vector3 midP = Surface(a, y - back * 0.5f, 1.05f);
            Vector3 tailP = Surface(a, y - back, 1.06f);
            m.Tube(Honey, new[] { outP, midP, tailP },
                new[] { 0.05f, 0.04f, 0.055f }, 6, 1f, 2f, 0f, 0, true);
        }
        return m;
    }

    /// <summary>
    /// Rebuilds the tower wall at angle a and height y with HiveBody's taper and lean but without
    /// its ridges and noise lumps, scaled by outBy and pushed out 0.03 more. The profile clamps y
    /// to 0..HiveHeight while the returned y is left as given. Example: y = 1.4, outBy = 1 gives
    /// taper ≈ 0.89 and radius ≈ 1.15 × 0.89 + 0.03 ≈ 1.05.
    /// </summary>
    public static Vector3 Surface(float a, float y, float outBy)
    {
        float taper = Mathf.Sin(Mathf.Lerp(0.18f, 3.0473452f, Mathf.Clamp01(y / HiveHeight)))
                      * Mathf.Lerp(1f, 0.55f, Mathf.Pow(Mathf.Clamp01(y / HiveHeight), 2f));
        float rad = HiveRadius * taper * outBy + 0.03f;
        return new Vector3(Mathf.Sin(a) * rad + 0.12f * Mathf.Pow(Mathf.Clamp01(y / HiveHeight), 2f),
            y, Mathf.Cos(a) * rad - 0.06f * Mathf.Clamp01(y / HiveHeight));
    }

    /// <summary>
    /// Ellipse in the xy plane around c with radii rx and ry, facing z.
    /// </summary>
    static Vector3[] Ring(Vector3 c, float rx, float ry, int n)
    {
        var p = new Vector3[n + 1];
        for (int i = 0; i <= n; i++)
        { float a = (float)i / n * Mathf.PI * 2f; p[i] = c + new Vector3(Mathf.Cos(a) * rx, Mathf.Sin(a) * ry, 0f); }
        return p;
    }
    /// <summary>
    /// n copies of r, a constant radius profile for a tube.
    /// </summary>
    static float[] Fill(int n, float r) { var a = new float[n]; for (int i = 0; i < n; i++) { a[i] = r; } return a; }

    // ---------- grass and flowers ----------

    public static Blade[] Blades()
    {
        // One blade per evenly spaced slot around the tower, each nudged inside its slot by r(71);
        // the square root on r(73) favours taller reaches.
        var b = new Blade[BladeCount];
        for (int i = 0; i < BladeCount; i++)
        {
            float r(int s) => ThroneArt.Noise.Rand(i, s);
            b[i] = new Blade
            {
                A = (i + r(71)) / BladeCount * Mathf.PI * 2f, Twist = (r(72) - 0.5f) * 2.2f,
                Reach = Mathf.Lerp(0.55f, 1.04f, Mathf.Sqrt(r(73))), Width = Mathf.Lerp(0.05f, 0.10f, r(74)),
                Layer = r(75), Delay = r(76) * 0.9f
            };
        }
        return b;
    }

    // blades rise up the wall as time passes; keep trims them back
    public static void BladeShape(Blade[] blades, float time, float keep, Vector3[] verts,
                                  Vector3[] normals = null)
    {
        // verts must hold blades.Length × 16 entries; blade i writes entries i × 16 onward as
        // left/right pairs from root to tip, the order BladeTriangles and BladeUvs assume.
        for (int i = 0; i < blades.Length; i++)
        {
            var b = blades[i];
            // Growth lasts one time unit after Delay, eased by smoothstep 3g² − 2g³; e.g. a
            // quarter of the way in, g = 0.25 becomes about 0.16.
            float g = Mathf.Clamp01((time - b.Delay) / 1.0f); g = g * g * (3f - 2f * g);
            float h = Mathf.Min(g, keep);               // how much of the blade exists at all
            int baseV = i * (BladePoints) * 2;
            // An ungrown or fully trimmed blade puts every vertex on its root point, leaving
            // zero-area triangles so the index buffer never changes.
            if (h <= 0.001f)
            {
                var sink = BladePoint(b, 0f);
                for (int j = 0; j < BladePoints * 2; j++) { verts[baseV + j] = sink; if (normals != null) { normals[baseV + j] = Vector3.up; } }
                continue;
            }
            // Sample positions are capped at h, so a part-grown blade keeps all its points but
            // bunches the later ones at its current tip instead of stretching.
            for (int s = 0; s < BladePoints; s++) { bladePts[s] = BladePoint(b, Mathf.Min(s / (BladePoints - 1f), h)); }
            for (int s = 0; s < BladePoints; s++)
            {
                float f = s / (BladePoints - 1f);
                // Central difference along the line, one-sided at the ends; a zero tangent from
                // bunched points falls back to up.
                var tangent = (bladePts[Mathf.Min(s + 1, BladePoints - 1)] -
                               bladePts[Mathf.Max(s - 1, 0)]);
                Vector3 t = tangent.sqrMagnitude > 1e-8f ? tangent.normalized : Vector3.up;
                // The tower's axis point at this height, so nor points out of the wall through the
                // blade.
                var comb = new Vector3(0.12f * Mathf.Clamp01(bladePts[s].y / HiveHeight),
                                       bladePts[s].y, 0f);
                var fromWax = bladePts[s] - comb;
                Vector3 nor = fromWax.sqrMagnitude > 1e-6f ? fromWax.normalized : Vector3.up;
                Vector3 side = Vector3.Cross(t, nor);
                side = side.sqrMagnitude > 1e-6f ? side.normalized : Vector3.right;
                // Width tapers to a tenth at the tip: f = 1 gives Width × 0.1.
                float w = b.Width * (1f - 0.9f * f);
                verts[baseV + s * 2] = bladePts[s] - side * w * 0.5f;
                verts[baseV + s * 2 + 1] = bladePts[s] + side * w * 0.5f;
                if (normals != null)
                {
                    normals[baseV + s * 2] = nor; normals[baseV + s * 2 + 1] = nor;
                }
            }
        }
    }

    static Vector3 BladePoint(Blade b, float s)
    {
        // Starting below ground and clamping y to 0 keeps the lowest points on the ground; e.g.
        // Reach 0.8 gives y = −0.12 + s × 2.36, which passes 0 at s ≈ 0.05.
        float y = Mathf.Lerp(-0.12f, HiveHeight * Mathf.Min(b.Reach, 0.99f), s);
        // they stand off the wall at the root and hug it higher up
        float bend = 1f + 0.4f * Mathf.Pow(1f - s, 3f);
        // bend is 1.4 at the root and 1 at the tip; Layer spreads blades between 0.97 and 1.04 of
        // the wall radius.
        var p = Surface(b.A + b.Twist * s, Mathf.Max(0f, y), (0.97f + b.Layer * 0.07f) * bend);
        // the tallest ones lean over and meet above the crown
        if (b.Reach > 0.99f && s > 0.8f)
        {
            // k runs 0 to 1 over the top fifth and is squared, pulling the tip toward the tower's
            // leaning top, the offsets HiveBody reaches at a = 1. Reach above 0.99 needs
            // sqrt(r(73)) above about 0.898.
            float k = (s - 0.8f) / 0.2f;
            p = Vector3.Lerp(p, new Vector3(0.12f, HiveHeight * 1.01f, -0.06f), k * k);
        }
        return p;
    }

    /// <summary>
    /// Two triangles per segment between pairs s and s + 1, indexing the layout BladeShape writes.
    /// </summary>
    public static int[] BladeTriangles()
    {
        var l = new List<int>();
        for (int i = 0; i < BladeCount; i++)
            for (int s = 0; s < BladePoints - 1; s++)
            {
                int v = (i * BladePoints + s) * 2;
                l.AddRange(new[] { v, v + 2, v + 1, v + 1, v + 2, v + 3 });
            }
        return l.ToArray();
    }

    /// <summary>
    /// u is 0 on each blade's left edge and 1 on its right, v runs root to tip, matching the Grass
    /// texture's dark centre line and straw tip.
    /// </summary>
    public static Vector2[] BladeUvs()
    {
        var uv = new Vector2[BladeCount * BladePoints * 2];
        for (int i = 0; i < BladeCount; i++)
            for (int s = 0; s < BladePoints; s++)
            {
                float f = s / (BladePoints - 1f);
                uv[(i * BladePoints + s) * 2] = new Vector2(0f, f);
                uv[(i * BladePoints + s) * 2 + 1] = new Vector2(1f, f);
            }
        return uv;
    }

    public static Flower[] Flowers()
    {
        var f = new Flower[FlowerCount];
        for (int i = 0; i < FlowerCount; i++)
        {
            float r(int s) => ThroneArt.Noise.Rand(i, s);
            // The % 4 keeps Color in 0..3 even if the fraction reaches 1.
            f[i] = new Flower
            {
                A = r(81) * Mathf.PI * 2f, Y = Mathf.Lerp(0.45f, 2.35f, r(82)),
                Size = Mathf.Lerp(0.09f, 0.17f, r(83)), Spin = r(84) * Mathf.PI,
                Delay = FlowerStart + r(85) * FlowerStart, Color = Mathf.FloorToInt(r(86) * 4f) % 4
            };
        }
        return f;
    }

    /// <summary>
    /// Writes vertices strictly in order flower, petal, point, left then right, which
    /// FlowerTriangles and FlowerUvs assume; verts needs flowers.Length × 40 entries.
    /// </summary>
    public static void FlowerShape(Flower[] flowers, float time, Vector3[] verts, Vector3[] normals = null)
    {
        int v = 0;
        for (int i = 0; i < flowers.Length; i++)
        {
            var k = flowers[i];
            // Each flower opens over 0.8 after its delay with the same smoothstep as the blades;
            // at g = 0 step and width are zero, so every vertex sits on the root.
            float g = Mathf.Clamp01((time - k.Delay) / 0.8f); g = g * g * (3f - 2f * g);
            var root = Surface(k.A, k.Y, 1.07f);
            var comb = new Vector3(0.12f * Mathf.Clamp01(k.Y / HiveHeight), k.Y, -0.06f * k.Y / HiveHeight);
            // The wall's outward direction tipped up by 0.15 before normalising, so flowers face a
            // little skyward.
            var axis = (root - comb + Vector3.up * 0.15f).normalized;
            var side = Vector3.Cross(Vector3.up, axis).normalized;
            var fore = Vector3.Cross(axis, side);
            for (int p = 0; p < Petals; p++)
            {
                float ang = k.Spin + p * Mathf.PI * 2f / Petals;
                var outDir = side * Mathf.Cos(ang) + fore * Mathf.Sin(ang);
                // nor is perpendicular to the axis and the petal's direction; the petal's width
                // spreads along it.
                var nor = Vector3.Cross(axis, outDir).normalized;
                // Petal length Size × g is split over the three segments between four points.
                float step = k.Size * g / (PetalPoints - 1f);
                var p0 = root;
                for (int q = 0; q < PetalPoints; q++)
                {
                    float f = q / (PetalPoints - 1f);
                    // petal width rises to a broad middle and falls to a point
                    float width = k.Size * 0.55f * Mathf.Sin(Mathf.Lerp(0.25f, 2.9f, f)) * g;
                    if (normals != null) { normals[v] = normals[v + 1] = axis; }
                    verts[v++] = p0 - nor * width * 0.5f;
                    verts[v++] = p0 + nor * width * 0.5f;
                    // the stem comes up first, then each segment of the petal arcs further
                    float tilt = Mathf.Lerp(0.2f, 1.25f, g) + q * Mathf.Lerp(0f, 0.55f, g);
                    // Example at full bloom g = 1: the first segment leaves 1.25 radian from the
                    // axis and each later one bends 0.55 more, reaching 2.35 on the third, so the
                    // petal curls back.
                    p0 = p0 + (axis * Mathf.Cos(tilt) + outDir * Mathf.Sin(tilt)) * step;
                }
            }
        }
    }

    public static int FlowerVertexCount => FlowerCount * Petals * PetalPoints * 2;
    public static int[] FlowerTriangles()
    {
        var l = new List<int>();
        int petal = PetalPoints * 2;
        // Each of the FlowerCount × Petals petals owns 8 consecutive vertices; triangles join pair
        // s to pair s + 1 as in the blades.
        for (int i = 0; i < FlowerCount * Petals; i++)
            for (int s = 0; s < PetalPoints - 1; s++)
            {
                int v = i * petal + s * 2;
                l.AddRange(new[] { v, v + 2, v + 1, v + 1, v + 2, v + 3 });
            }
        return l.ToArray();
    }

    /// <summary>
    /// Example: Color 2 gives u from 0.54 to 0.71, inside the third quarter, so Pixel's Petal case
    /// picks that column's pink; the 0.04 margins keep samples off the quarter edges.
    /// </summary>
    public static Vector2[] FlowerUvs(Flower[] flowers)
    {
        var uv = new Vector2[FlowerVertexCount];
        int n = 0;
        for (int i = 0; i < flowers.Length; i++)
        {
            // each flower samples its colour's column of the petal sheet
            float column = flowers[i].Color / 4f;
            for (int p = 0; p < Petals; p++)
                for (int s = 0; s < PetalPoints; s++)
                {
                    float t = s / (PetalPoints - 1f);
                    uv[n++] = new Vector2(column + 0.04f, t);
                    uv[n++] = new Vector2(column + 0.21f, t);
                }
        }
        return uv;
    }
    // ---------- runes ----------

    public static void RunePlace(int i, out Vector3 center, out Vector3 across, out Vector3 up)
    {
        // eleven runes around the tower, each facing straight out from the wall
        float a = (i + 0.3f * ThroneArt.Noise.Rand(i, 91)) / RuneCount * Mathf.PI * 2f;
        // Each rune's angle is jittered by up to 0.3 of its slot; height lies between 0.7 and 2.1.
        float y = Mathf.Lerp(0.7f, 2.1f, ThroneArt.Noise.Rand(i, 92));
        center = Surface(a, y, 1.12f);
        // Outward is measured from the tower's leaning axis at that height; outBy 1.12 above lifts
        // the rune off the wall.
        var outward = (center - new Vector3(0.12f * Mathf.Clamp01(y / HiveHeight), y, -0.06f * y / HiveHeight)).normalized;
        // across is horizontal along the wall and up is perpendicular to both, giving the rune's
        // unit plane.
        across = Vector3.Cross(Vector3.up, outward).normalized;
        up = Vector3.Cross(outward, across).normalized;
    }

    // ---------- bee ----------

    public static ThroneArt.MeshData BeeMesh()
    {
        // The bee faces +z: the body lump sits behind the head lump.
        var m = new ThroneArt.MeshData();
        // body and head
        m.Lump(Bee, new Vector3(0f, 0f, -0.08f), new Vector3(0.09f, 0.085f, 0.16f),
            0f, 0, 6, 8);
        m.Lump(Bee, new Vector3(0f, 0.01f, 0.10f), new Vector3(0.07f, 0.07f, 0.07f),
            0f, 0, 5, 7);
        // wings held out to the sides
        for (int s = -1; s <= 1; s += 2)
        {
            // i is the first of this wing's four vertices; s = −1 and 1 mirror the pair.
            int i = m.Vertices.Count;
            m.Vertices.Add(new Vector3(s * 0.03f, 0.08f, 0.06f));
            m.Vertices.Add(new Vector3(s * 0.26f, 0.13f, 0.02f));
            m.Vertices.Add(new Vector3(s * 0.22f, 0.11f, -0.14f));
            m.Vertices.Add(new Vector3(s * 0.03f, 0.08f, -0.06f));
            m.Uvs.Add(new Vector2(0.60f, 0.2f)); m.Uvs.Add(new Vector2(0.95f, 0.3f));
            m.Uvs.Add(new Vector2(0.95f, 0.8f)); m.Uvs.Add(new Vector2(0.60f, 0.8f));
            m.TriFacingPublic(Bee, i, i + 1, i + 2, Vector3.up);
            m.TriFacingPublic(Bee, i, i + 2, i + 3, Vector3.up);
        }
        // the body samples the striped half of the texture along its length; the wings keep theirs
        for (int i = 0; i < m.Vertices.Count - 8; i++)
        {
            var v = m.Vertices[i];
            m.Uvs[i] = new Vector2(0.05f + 0.45f * Mathf.Repeat(m.Uvs[i].x, 1f),
                                   (v.z + 0.25f) / 0.45f);
        }
        return m;
    }

    // ---------- the Queen ----------

    public static ThroneArt.MeshData QueenBody()
    {
        var m = new ThroneArt.MeshData();
        // furred thorax, neck and head along +z
        m.Lump(Fuzz, new Vector3(0f, 0f, 0.15f), new Vector3(0.50f, 0.46f, 0.50f), 0.12f, 11, 10, 14);
        m.Lump(Fuzz, new Vector3(0f, 0.04f, 0.52f), new Vector3(0.44f, 0.38f, 0.20f), 0.25f, 12, 8, 12);
        m.Lump(Fuzz, new Vector3(0f, -0.02f, 0.78f), new Vector3(0.32f, 0.30f, 0.28f), 0.06f, 13, 9, 12);
        for (int s = -1; s <= 1; s += 2)
        {
            // eyes, antennae and mandibles
            m.Lump(Eye, new Vector3(s * 0.22f, 0.02f, 0.86f), new Vector3(0.13f, 0.20f, 0.14f), 0f, 0, 8, 10);
            // Antenna: four points climbing and curving forward, thinning then thickening to 0.03
            // at the tip.
            m.Tube(Sting, new[] {
                new Vector3(s * 0.08f, 0.18f, 0.98f), new Vector3(s * 0.16f, 0.42f, 1.08f),
                new Vector3(s * 0.30f, 0.50f, 1.32f), new Vector3(s * 0.36f, 0.44f, 1.42f)
            }, new[] { 0.025f, 0.02f, 0.018f, 0.03f }, 6, 1f, 3f, 0f, 0, true);
            m.Tube(Sting, new[] {
                new Vector3(s * 0.08f, -0.20f, 0.96f), new Vector3(s * 0.06f, -0.30f, 1.04f),
                new Vector3(s * 0.01f, -0.32f, 1.08f)
            }, new[] { 0.035f, 0.025f, 0.008f }, 6, 1f, 3f, 0f, 0, true);
        }
        // a crown of wax points across the top of her head, tallest in the middle
        for (int c = 0; c < 7; c++)
        {
            // c = 0..6 gives angles −1.26 to 1.26 radian, an arc over the head; len falls linearly
            // from 0.26 at c = 3 to 0.14 at c = 0 and 6.
            float a = (c - 3) * 0.42f;
            var at = new Vector3(Mathf.Sin(a) * 0.2f, 0.22f, 0.76f + Mathf.Cos(a) * 0.12f);
            float len = Mathf.Lerp(0.26f, 0.14f, Mathf.Abs(c - 3) / 3f);
            m.Crystal(Wax, at, new Vector3(Mathf.Sin(a) * 0.25f, 1f, 0.15f).normalized, len, 0.06f, 0f, c, 6);
        }
        return m;
    }

    // a furred waist, then the striped abdomen tapering back to the stinger
    public static ThroneArt.MeshData QueenAbdomen()
    {
        var m = new ThroneArt.MeshData();
        m.Tube(Fuzz, new[] { Vector3.zero, new Vector3(0f, -0.04f, -0.12f) },
            new[] { 0.12f, 0.16f }, 10, 1f, 3f, 0f, 0, true);
        var pts = new List<Vector3>();
        var rad = new List<float>();
        // Radius is about 0.195 at the waist, 0.57 near f = 0.45, and 0.12 at the tail.
        for (int i = 0; i <= 12; i++)
        {
            // The spine drops quadratically and runs back 1.6 units, from z −0.15 to z −1.75.
            float f = i / 12f;
            pts.Add(new Vector3(0f, -0.10f - 0.35f * f * f, -0.15f - 1.6f * f));
            rad.Add(0.12f + 0.5f * Mathf.Sin(Mathf.Lerp(0.15f, Mathf.PI, f))
                    * Mathf.Lerp(1f, 0.8f, f));
        }
        m.Tube(Stripes, pts.ToArray(), rad.ToArray(), 16, 1f, 8f / 14f, 0f, 0, true);
        // The sting starts at z −1.74, just inside the abdomen's end, and ends at StingTip.
        m.Tube(Sting, new[] {
            new Vector3(0f, -0.45f, -1.74f), new Vector3(0f, -0.62f, -1.95f),
            new Vector3(0f, -0.85f, -2.02f), new Vector3(0f, -1.02f, -1.94f)
        }, new[] { 0.09f, 0.06f, 0.035f, 0.004f }, 8, 1f, 2f, 0f, 0, false);
        return m;
    }

    // a flat wing reaching out along +x from its root
    public static ThroneArt.MeshData QueenWing(bool fore)
    {
        var m = new ThroneArt.MeshData();
        float len = fore ? 1.25f : 0.85f, wid = fore ? 0.42f : 0.30f;
        // Centred half a length out along x, so the wing spans x = 0 to len, shifted back by 15%
        // of its width; fore is 1.25 × 0.42, hind 0.85 × 0.30.
        m.Pillow(Wing, new Vector3(len * 0.5f, 0f, -wid * 0.15f), new Vector3(len * 0.5f, 0.012f, wid * 0.5f),
            0.6f, 0f, 0, 0, 0f, 1f, true);
        return m;
    }

    // one jointed leg hanging down and back from its root
    public static ThroneArt.MeshData QueenLeg(float side, int pair)
    {
        var m = new ThroneArt.MeshData();
        // For pair 0, 1 and 2 the leg's joints sweep to z offsets of −0.12, 0 and 0.12 from the
        // root before their fixed backward steps.
        float z = (pair - 1) * 0.12f;
        var pts = new[] {
            Vector3.zero, new Vector3(side * 0.22f, -0.12f, z),
            new Vector3(side * 0.30f, -0.48f, z - 0.10f), new Vector3(side * 0.28f, -0.78f, z - 0.22f)
        };
        m.Tube(Sting, pts, new[] { 0.05f, 0.045f, 0.035f, 0.015f }, 6, 1f, 3f, 0f, 0, true);
        return m;
    }

    /// <summary>
    /// Fore roots sit at z 0.28 and hind at 0.02, both 0.36 up; side ±1 mirrors them.
    /// </summary>
    public static Vector3 WingRoot(float side, bool fore) =>
        new Vector3(side * 0.22f, 0.36f, fore ? 0.28f : 0.02f);

    /// <summary>
    /// Pair 0, 1 and 2 root at z 0.4, 0.2 and 0 under the thorax.
    /// </summary>
    public static Vector3 LegRoot(float side, int pair) =>
        new Vector3(side * 0.18f, -0.36f, 0.4f - pair * 0.2f);

    // ---------- textures ----------

    static float Hex(Vector2 p)
    {
        // Converts p into cube hex coordinates, three values summing to zero.
        float a = 2f / 3f * p.x, b = -1f / 3f * p.x + 0.57735f * p.y, e = -a - b;
        float rx = Mathf.Round(a), ry = Mathf.Round(e), rz = Mathf.Round(b);
        float xd = Mathf.Abs(rx - a), yd = Mathf.Abs(ry - e), zd = Mathf.Abs(rz - b);
        // Cube rounding: the component that moved most when rounded is rebuilt from the other two
        // so the three still sum to zero and name a real cell.
        if (xd > yd && xd > zd) { rx = -ry - rz; } else if (yd > zd) { ry = -rx - rz; } else { rz = -rx - ry; }
        var centre = new Vector2(1.5f * rx, 1.73205f * (rz + rx * 0.5f));
        var off = p - centre;
        // Folding into one quadrant with Abs lets one formula cover all six sides.
        float x = Mathf.Abs(off.x), y = Mathf.Abs(off.y);
        // distance to a flat-topped hexagon cell
        float dist = Mathf.Max(y / 0.866f, x + y * 0.57735f);
        return Mathf.SmoothStep(0.78f, 0.95f, dist);     // 0 in the cell, 1 on the wax wall
    }

    /// <summary>
    /// Six rune rows over v and ten columns over u; each cell draws a vertical stem plus one of
    /// four arm shapes, returning 0.85 on a stroke and 0 elsewhere.
    /// </summary>
    static float RuneBand(float u, float v)
    {
        float band = Mathf.Repeat(v * 6f, 1f);
        // Only the band fraction 0.15..0.42 of each row holds glyphs; the rest stays plain.
        if (band < 0.15f || band > 0.42f) { return 0f; }
        float lv = (band - 0.15f) / 0.27f;              // 0 at the bottom bar, 1 at the top
        float col = u * 10f;
        int c = Mathf.FloorToInt(col);
        float t = col - c;
        // c is 0..9, so multiplying the row by 17 keeps every cell's noise key distinct.
        int form = Mathf.FloorToInt(ThroneArt.Noise.Rand(c + Mathf.FloorToInt(v * 6f) * 17, 51) * 4f);
        bool stem = Mathf.Abs(t - 0.5f) < 0.06f;
        // Forms 0 and 1 are diagonals leaning opposite ways, 2 a horizontal bar at lv 0.65, 3 an X
        // of both slope-1 diagonals.
        float arm = form == 0 ? Mathf.Abs(t - 0.5f - (lv - 0.5f) * 0.8f)
            : form == 1 ? Mathf.Abs(t - 0.5f + (lv - 0.5f) * 0.8f)
            : form == 2 ? Mathf.Abs(lv - 0.65f)
            : Mathf.Abs(Mathf.Abs(t - 0.5f) - Mathf.Abs(lv - 0.5f));
        // Example: u = 0.53, v = 0.05 gives band 0.3, lv ≈ 0.56, column 5 with t = 0.3; the stem
        // misses by 0.2, so the cell's form alone decides.
        return (stem || arm < 0.06f ? 1f : 0f) * 0.85f;
    }

    public static Color Pixel(int slot, float u, float v)
    {
        switch (slot)
        {
            case Wax:
            {
                // amber wax walls around darker cells
                float wall = Hex(new Vector2(u * 18f, v * 18f));
                return Color.Lerp(new Color(0.55f, 0.36f, 0.10f), new Color(0.86f, 0.66f, 0.28f), wall)
                       * (0.85f + 0.25f * ThroneArt.Noise.Fbm(u * 6f, v * 6f, 4));
            }
            case Bark:
            {
                // dark wood with light vertical grain and small layer cracks
                float grain = Mathf.Abs(Mathf.Sin((u * 9f + ThroneArt.Noise.Fbm(u * 2f, v * 4f, 4) * 4f) * Mathf.PI));
                float crack = ThroneArt.Noise.Fbm(u * 5f, v * 10f, 4);
                return Color.Lerp(new Color(0.16f, 0.11f, 0.07f), new Color(0.36f, 0.27f, 0.17f), grain * 0.7f + crack * 0.3f);
            }
            case Honey:
            {
                return Color.Lerp(new Color(0.75f, 0.42f, 0.05f), new Color(1f, 0.72f, 0.20f),
                    ThroneArt.Noise.Fbm(u * 4f, v * 4f, 4));
            }
            case Dark:
            {
                return new Color(0.05f, 0.03f, 0.02f);
            }
            case Fuzz:
            {
                float hair = ThroneArt.Noise.Fbm(u * 40f, v * 8f, 4);
                return Color.Lerp(new Color(0.42f, 0.25f, 0.08f), new Color(0.95f, 0.72f, 0.25f), hair);
            }
            case Stripes:
            {
                // Six bands over v: the lower 55% of each is gold, the rest near black, with runes
                // then blended toward pale gold.
                float band = Mathf.Repeat(v * 6f, 1f);
                var cloth = band < 0.55f
                    ? Color.Lerp(new Color(0.85f, 0.58f, 0.12f), new Color(1.0f, 0.80f, 0.30f), ThroneArt.Noise.Fbm(u * 12f, v * 12f, 4))
                    : Color.Lerp(new Color(0.08f, 0.05f, 0.03f), new Color(0.20f, 0.13f, 0.06f), ThroneArt.Noise.Fbm(u * 12f, v * 12f, 4));
                return Color.Lerp(cloth, new Color(1f, 0.9f, 0.5f), RuneBand(u, v));
            }
            case Eye:
            {
                float iris = Hex(new Vector2(u * 30f, v * 30f)) * 0.6f;
                return Color.Lerp(new Color(0.02f, 0.02f, 0.03f), new Color(0.12f, 0.10f, 0.06f), iris);
            }
            case Sting:
            {
                return Color.Lerp(new Color(0.06f, 0.05f, 0.04f), new Color(0.18f, 0.15f, 0.12f),
                    ThroneArt.Noise.Fbm(u * 6f, v * 6f, 4));
            }
            case Grass:
            {
                // Dark green at the root, full green by v ≈ 0.71, tinted toward straw from v 0.7
                // to the tip.
                var g = Color.Lerp(Color.Lerp(new Color(0.08f, 0.22f, 0.05f), new Color(0.30f, 0.55f, 0.12f), Mathf.Clamp01(v * 1.4f)),
                    new Color(0.70f, 0.68f, 0.25f), Mathf.SmoothStep(0.7f, 1f, v));
                float mid = Mathf.Clamp01(1f - Mathf.Abs(u - 0.5f) * 12f);
                return g * (1f - 0.3f * mid) * (0.88f + 0.20f * ThroneArt.Noise.Fbm(u * 3f, v * 40f, 4));
            }
            case Petal:
            {
                // Four colour columns across u; Clamp keeps u = 1 in column 3.
                int c = Mathf.Clamp(Mathf.FloorToInt(u * 4f), 0, 3);
                var core = new[] { new Color(0.95f, 0.94f, 0.88f), new Color(0.98f, 0.78f, 0.15f),
                    new Color(0.92f, 0.45f, 0.62f), new Color(0.38f, 0.50f, 0.95f) }[c];
                var petal = Color.Lerp(core * 0.7f, Color.Lerp(core, Color.white, 0.25f), v);
                float seam = u * 4f - c;
                // Thin seams where sin(seam × 18) nears zero, darkening by up to 25% at the petal
                // base and fading to nothing at the tip.
                float line = Mathf.Clamp01(1f - Mathf.Abs(Mathf.Sin(seam * 18f)) * 6f)
                             * (1f - v) * 0.25f;
                return petal * (1f - line);
            }
            case Wing:
            {
                float wing = Mathf.Clamp01(1f - Mathf.Abs(Mathf.Sin(u * 22f + Mathf.Sin(v * 9f))) * 8f)
                           + Mathf.Clamp01(1f - Mathf.Abs(Mathf.Sin(v * 14f)) * 10f);
                // Membrane is pale at alpha 0.22, veins dark brown at alpha 0.8.
                return Color.Lerp(new Color(0.85f, 0.9f, 0.95f, 0.22f), new Color(0.25f, 0.20f, 0.12f, 0.80f), Mathf.Clamp01(wing));
            }
            default:
            {
                // the bee: pale wings on the right of the sheet, gold and black bands on the left
                if (u > 0.55f) { return new Color(0.85f, 0.9f, 0.95f); }
                // Five gold and black band pairs along v.
                return Mathf.Repeat(v * 5f, 1f) < 0.5f
                    ? new Color(0.95f, 0.72f, 0.12f)
                    : new Color(0.08f, 0.06f, 0.04f);
            }
        }
    }

    /// <summary>
    /// Row-major colours, row y sampled at v = y / TexSize, so v runs 0 to 255/256.
    /// </summary>
    public static Color[] Pixels(int slot)
    {
        var p = new Color[TexSize * TexSize];
        for (int y = 0; y < TexSize; y++)
            for (int x = 0; x < TexSize; x++)
            {
                var c = Pixel(slot, x / (float)TexSize, y / (float)TexSize);
                if (slot != Wing) { c.a = 1f; }
                p[y * TexSize + x] = c;
            }
        return p;
    }

    // squashes everything above a rising line, so the hive grows up out of the ground
    public static void Rise(Vector3[] from, Vector3[] to, float k, float top)
    {
        // Cubic ease-out of k: fast at first, settling near k = 1.
        float eased = 1f - Mathf.Pow(1f - k, 3f);
        // At k = 1 the line sits 0.05 above top and grow is exactly 1, so every vertex below top +
        // 0.05 passes through unchanged.
        float rise = Mathf.Lerp(0.25f, top + 0.05f, eased);
        // The sine adds up to 0.06 midway, so grow slightly overshoots, about 1.004 at k = 0.5.
        float grow = Mathf.Lerp(0.55f, 1f, eased) + Mathf.Sin(k * Mathf.PI) * 0.06f;
        for (int i = 0; i < from.Length; i++)
        {
            var v = from[i];
            float a = v.y - rise;
            if (a <= 0f) { to[i] = new Vector3(v.x * grow, v.y, v.z * grow); continue; }
            // Above the line, height is compressed to 14% and width narrows from full to a quarter
            // over 0.9 units. Example k = 0, y = 2.0: rise 0.25, grow 0.55, w ≈ 0.14, new y = 0.25
            // + 0.245 = 0.495. to must be at least as long as from.
            float w = Mathf.Lerp(1.0f, 0.25f, Mathf.Clamp01(a / 0.9f)) * grow;
            to[i] = new Vector3(v.x * w, rise + a * 0.14f, v.z * w);
        }
    }

    // ---------- sprite sheets ----------

    // a flying bee: four 32px frames of the wing beat on a transparent background
    public static Color[] BeeSheet()
    {
        // A 64×64 sheet holding a 2×2 grid of frames.
        int n = 64, f = BeeFrame;
        var px = new Color[n * n];
        for (int frame = 0; frame < 4; frame++)
        {
            // Frame pixel (x, y) lands at sheet row row × 32 + y and column col × 32 + x.
            int col = frame % 2, row = frame / 2;
            float wingHalf = frame == 0 ? 0.27f : frame == 1 ? 0.30f : frame == 2 ? 0.17f : 0.24f;
            // bodyRy is only used as the wing ellipse's vertical radius.
            float bodyRy = frame == 1 ? 0.20f : 0.13f;
            float wingAlpha = frame == 2 ? 0.65f : frame == 1 ? 0.32f : frame == 0 ? 0.75f : 0.12f;
            float tilt = frame == 2 ? -0.10f : frame == 0 ? 0.08f : 0f;
            for (int y = 0; y < f; y++)
                for (int x = 0; x < f; x++)
                {
                    // Centred coordinates from −0.5 to 0.5, taken at pixel centres.
                    float nx = (x + 0.5f) / f - 0.5f, ny = (y + 0.5f) / f - 0.5f;
                    // the body, banded gold on its lower half
                    float alpha = Mathf.Clamp01((0.36f - Mathf.Sqrt(nx * nx * 9f + ny * ny * 2.4f)) * 14f);
                    var c = ny < 0f && Mathf.Repeat(ny * 14f, 1f) < 0.45f
                        ? new Color(0.72f, 0.50f, 0.10f) : new Color(0.07f, 0.05f, 0.03f);
                    // pale translucent wings behind it
                    float dx = Mathf.Abs(nx) - wingHalf * 0.6f;
                    float dy = ny - 0.06f - tilt - Mathf.Abs(nx) * tilt * 2f;
                    float wing = Mathf.Clamp01((1f - Mathf.Sqrt(dx * dx / (wingHalf * wingHalf * 0.36f)
                                                               + dy * dy / (bodyRy * bodyRy))) * 3f) * wingAlpha;
                    var w = new Color(0.86f, 0.90f, 0.95f);
                    // Body over wings by the over operator; dividing by total un-premultiplies,
                    // and clear pixels get the wing colour at alpha near 0.
                    float total = alpha + wing * (1f - alpha);
                    var color = total > 0.001f ? (c * alpha + w * wing * (1f - alpha)) / total : w;
                    color.a = total;
                    px[(row * f + y) * n + col * f + x] = color;
                }
        }
        return px;
    }

    // the colony's hum: many bees, each a harmonic drone with slow vibrato and flutter,
    // summed into a buffer that loops seamlessly and is peak normalised
    public static float[] Buzz(int rate, float seconds = 4f, int bees = 30)
    {
        int n = Mathf.RoundToInt(rate * seconds);
        var buf = new float[n];
        // one harmonic waveform shared by every bee
        var table = new float[2048];
        // Harmonic amplitudes falling from the fundamental; harmonic h also gets phase offset
        // 1.3h.
        float[] drone = { 1f, 0.75f, 0.6f, 0.48f, 0.34f, 0.25f, 0.17f, 0.11f, 0.07f };
        for (int i = 0; i < 2048; i++)
        {
            float ph = Mathf.PI * 2f * i / 2048f;
            float s = 0f;
            for (int h = 0; h < drone.Length; h++) { s += drone[h] * Mathf.Sin(ph * (h + 1) + h * 1.3f); }
            table[i] = s;
        }
        // every frequency snapped to a whole cycle count in the length, so repeating the
        // buffer back to back is seamless
        float loopHz = 1f / seconds;
        for (int b = 0; b < bees; b++)
        {
            // Example with seconds = 4, loopHz 0.25: 232.6 Hz rounds to 232.5, exactly 930 cycles
            // in the buffer.
            float freq = Mathf.Round((185f + ThroneArt.Noise.Rand(b, 71) * 95f) / loopHz) * loopHz;
            float rock  = Mathf.Round((3f + ThroneArt.Noise.Rand(b, 72) * 9f) / loopHz) * loopHz;   // the audible beating
            float vibAmp = 2f + ThroneArt.Noise.Rand(b, 73) * 6f;
            // slow amplitude flutter on each bee's note
            float flut = Mathf.Round((0.5f + ThroneArt.Noise.Rand(b, 74) * 3f) / loopHz) * loopHz;
            float pa   = ThroneArt.Noise.Rand(b, 75) * 6.283f;
            float loud = 0.5f + ThroneArt.Noise.Rand(b, 77) * 0.5f;
            // Phase is the integral of frequency: depth × (1 − cos 2π rock t) makes the
            // instantaneous frequency freq + vibAmp × sin(2π rock t), so vibAmp is the swing in
            // Hz, and the term is back to 0 at the loop point.
            double vibratoDepth = vibAmp / (System.Math.PI * 2d * rock);   // closed form vibrato excursion
            for (int i = 0; i < n; i++)
            {
                double t = i / (double)rate;
                double phase = freq * t + vibratoDepth * (1 - System.Math.Cos(System.Math.PI * 2d * rock * t))
                               + ThroneArt.Noise.Rand(b, 76);
                // Fractional part of the cycle count, the position within the wavetable.
                double fr = phase - System.Math.Floor(phase);
                float gate = loud * (0.55f + 0.45f * (float)System.Math.Sin(System.Math.PI * 2d * flut * t + pa));
                // & 2047 wraps the index if fr × 2048 rounds up to 2048.
                buf[i] += table[(int)(fr * 2048d) & 2047] * gate;
            }
        }
        // a slow swell over the whole colony, then peak normalise
        float peak = 0.0001f;
        for (int i = 0; i < n; i++)
        {
            double t = i / (double)rate;
            // The swell runs at 2·loopHz, which is two full cycles per buffer, so it also loops
            // without a seam. Gain stays between 0.7 and 1.0.
            buf[i] *= 0.85f + 0.15f * (float)System.Math.Sin(System.Math.PI * 2d * (loopHz * 2d) * t);
            peak = Mathf.Max(peak, Mathf.Abs(buf[i]));
        }
        // Every sample is scaled so the loudest lands at 0.8.
        for (int i = 0; i < n; i++) { buf[i] = buf[i] / peak * 0.8f; }
        return buf;
    }

    // the runes woven into the striped cloth glow; no other slot has emission
    public static Color[] Emission(int slot)
    {
        // Callers get null for every other slot.
        if (slot != Stripes) { return null; }
        var p = new Color[TexSize * TexSize];
        for (int y = 0; y < TexSize; y++)
            for (int x = 0; x < TexSize; x++)
            {
                // Uses the same RuneBand as Pixel's Stripes case, so the glow lands exactly on the
                // drawn runes.
                var c = new Color(1f, 0.75f, 0.3f) * RuneBand(x / (float)TexSize, y / (float)TexSize);
                c.a = 1f;
                p[y * TexSize + x] = c;
            }
        return p;
    }
}
