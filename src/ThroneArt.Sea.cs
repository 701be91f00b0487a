using System.Collections.Generic;
using UnityEngine;

namespace LoreAccurateDemigods;

/// <summary>
///     The sea throne (carved side boards, back, apron, cushion, fleece, gilded cord and a
///     lacquered crest), the ice that the sea scene grows round it, and the pixels of every
///     kind's material slots.
/// </summary>
internal static partial class ThroneArt
{
    // ================================================================ pixels

    /// <summary>Every kind paints its slots at the same size.</summary>
    public static int SizeFor(int kind) => TexSize;

    /// <summary>
    ///     The colour map for a material slot of a throne kind, picked the way Height picks the
    ///     relief: the chariot kinds by ChariotPixel, then Asgard, the sea and the forest.
    /// </summary>
    public static Color[] Pixels(int kind, int slot)
    {
        var n = SizeFor(kind);
        var px = new Color[n * n];
        for (var y = 0; y < n; y++)
        {
            for (var x = 0; x < n; x++)
            {
                // u and v run over [0, 1) like the normal maps, so both line up.
                var c = Pixel(x / (float)n, y / (float)n);
                c.a = 1f;
                px[(y * n) + x] = c;
            }
        }

        return px;

        Color Pixel(float u, float v)
        {
            if (kind == Chariot || kind == GoatWhite || kind == GoatDark)
            {
                return ChariotPixel(kind, slot, u, v);
            }

            if (kind == Asgard)
            {
                return slot switch
                {
                    AGold => PolishedGold(u, v, Mathf.Lerp(0.55f, 1.1f, GoldChasing(u, v))),
                    AKnot => PolishedGold(u, v, Mathf.Lerp(0.45f, 1.15f, Interlace(u * 4f, v * 4f))),
                    ADark => DarkWood(u, v),
                    AVelvet => Velvet(u, v),
                    AGem => Gem(u, v, new Color(0.25f, 0.55f, 0.95f)), // the ravens' eyes burn blue
                    ARaven => RavenFeathers(u, v),
                    ARunes => RuneBand(u, v),
                    AWoodKnot => CarvedWood(u, v),
                    _ => BlackStone(u, v)
                };
            }

            if (kind == Sea)
            {
                return slot switch
                {
                    SSide => SidePixel(u, v),
                    SBack => Carve(StainedWood(u * 1.1f + 0.7f, v * 1.2f), BackRelief(u, v)),
                    SApron => Carve(StainedWood(v * 0.3f + 2.1f, u * 1.1f), ApronRelief(u, v)),
                    SCushion => CushionCloth(u, v),
                    STrim => Cord(u, v),
                    SIce => Ice(u, v),
                    SIceDeep => DeepIce(u, v),
                    SFrost => Frost(u, v),
                    SLacquer => Lacquer(u, v),
                    SFur => Fleece(u, v),
                    _ => StainedWood(u, v)
                };
            }

            switch (slot)
            {
                case FBark: // only when no log lends its bark
                {
                    var furrow = Mathf.Abs(Mathf.Sin((u * 9f + Noise.Fbm(u * 2f, v * 3f) * 4f) * Mathf.PI));
                    return Color.Lerp(new Color(0.13f, 0.1f, 0.07f), new Color(0.35f, 0.29f, 0.21f),
                        furrow * 0.7f + Noise.Fbm(u * 5f, v * 12f) * 0.3f);
                }
                case FKnot:
                    return CarvedWood(u, v);
                case FMoss:
                {
                    var clump = Cells(u * 10f, v * 10f, 10, 10, out var tuft);
                    var c = Color.Lerp(new Color(0.12f, 0.21f, 0.06f), new Color(0.38f, 0.52f, 0.16f),
                        Mathf.Clamp01(clump / 0.3f) * 0.6f + Noise.Fbm(u * 12f, v * 12f) * 0.4f);
                    return c * (0.85f + 0.2f * tuft);
                }
                case FLeaf:
                {
                    // The blade's midrib runs up u = 0.5, the veins fanning off it.
                    var rib = Mathf.Clamp01(1f - Mathf.Abs(u - 0.5f) / 0.04f);
                    var vein = Mathf.Abs(Mathf.Sin((v * 10f + Mathf.Abs(u - 0.5f) * 6f) * Mathf.PI));
                    var c = Color.Lerp(new Color(0.14f, 0.3f, 0.07f), new Color(0.32f, 0.52f, 0.14f),
                        Noise.Fbm(u * 4f, v * 4f) * 0.7f + vein * 0.3f);
                    return Color.Lerp(c, new Color(0.55f, 0.66f, 0.3f), rib * 0.6f);
                }
                case FStone:
                    return CutStone(new Color(0.3f, 0.3f, 0.28f), new Color(0.52f, 0.5f, 0.46f), u, v, 5);
                case FFungus:
                {
                    // growth rings from the bracket's crown out to its lip
                    var ring = Mathf.Abs(Mathf.Sin((v * 9f + Noise.Fbm(u * 3f, v * 3f) * 0.8f) * Mathf.PI));
                    return Color.Lerp(new Color(0.36f, 0.22f, 0.1f), new Color(0.82f, 0.7f, 0.5f),
                        Mathf.Pow(ring, 0.6f) * 0.6f + v * 0.4f);
                }
                default:
                    return Oak(u, v);
            }
        }
    }

    // ---------------------------------------------------------------- patterns

    /// <summary>
    ///     Over-under knotwork: two sets of diagonal strands, crossing once in the middle of each
    ///     diagonal cell; the cell's parity says which strand passes over, so every strand goes
    ///     over, under, over.  Returns 0 between the strands up to 1 on a strand's crown, and
    ///     repeats every unit of x and y.
    /// </summary>
    private static float Interlace(float x, float y)
    {
        var a = x + y;
        var b = x - y;
        // distances to the centre lines of the two strands of this cell
        var da = Mathf.Abs(a - Mathf.Floor(a) - 0.5f);
        var db = Mathf.Abs(b - Mathf.Floor(b) - 0.5f);
        var aOver = ((Mathf.FloorToInt(a) + Mathf.FloorToInt(b)) & 1) == 0;
        var over = aOver ? da : db;
        var under = aOver ? db : da;
        const float half = 0.3f;
        if (over < half)
        {
            // a cut line along the strand's edges
            return over > half - 0.04f ? 0.12f : 0.4f + 0.6f * Mathf.Sqrt(1f - over / half);
        }

        if (under < half)
        {
            // The lower strand sinks where it runs in under the upper one.
            var dip = Mathf.Clamp01((over - half) / 0.12f);
            return under > half - 0.04f ? 0.12f * dip : (0.4f + 0.6f * Mathf.Sqrt(1f - under / half)) * dip;
        }

        return 0f;
    }

    /// <summary>
    ///     Cellular noise on one jittered point per unit cell, wrapping every nx by ny cells so a
    ///     tile repeats.  Returns half the gap between the nearest and second nearest points (0
    ///     on a seam, rising into a cell) and the nearest cell's own value, 0..1, as id.
    /// </summary>
    private static float Cells(float x, float y, int nx, int ny, out float id)
    {
        var cx = Mathf.FloorToInt(x);
        var cy = Mathf.FloorToInt(y);
        var best = 9f;
        var second = 9f;
        id = 0f;
        for (var j = -1; j <= 1; j++)
        {
            for (var i = -1; i <= 1; i++)
            {
                // The double modulo keeps negative cells in range.
                var key = (((cy + j) % ny + ny) % ny) * nx + ((cx + i) % nx + nx) % nx;
                var seed = new Vector2(cx + i + 0.15f + 0.7f * Noise.Rand(key, 61), cy + j + 0.15f + 0.7f * Noise.Rand(key, 62));
                var d = (new Vector2(x, y) - seed).magnitude;
                if (d < best)
                {
                    second = best;
                    best = d;
                    id = Noise.Rand(key, 63);
                }
                else if (d < second)
                {
                    second = d;
                }
            }
        }

        return (second - best) * 0.5f;
    }

    /// <summary>
    ///     Chased gold: plain polished scrolls, three to the tile, outlined by a chased line, with
    ///     ring-punched matting between them.  1 on the scrolls, low in the punches.
    /// </summary>
    private static float GoldChasing(float u, float v)
    {
        var wave = Mathf.Abs(Mathf.Sin((v * 3f + 0.12f * Mathf.Sin(u * Mathf.PI * 6f)) * Mathf.PI));
        if (wave < 0.28f)
        {
            return 1f;
        }

        if (wave < 0.36f)
        {
            return 0.1f;
        }

        // one punched ring per cell of a staggered 12 x 12 grid
        var gy = v * 12f;
        var row = Mathf.FloorToInt(gy);
        var gx = u * 12f + ((row & 1) == 0 ? 0f : 0.5f);
        var r = new Vector2(gx - Mathf.Floor(gx) - 0.5f, gy - row - 0.5f).magnitude;
        return 0.55f - 0.4f * Mathf.Clamp01(1f - Mathf.Abs(r - 0.28f) / 0.1f);
    }

    /// <summary>
    ///     The rune band on the ring of Asgard: u runs across the band, v along it.  The border
    ///     matches RuneHeight; inside, six glyph slots per unit of v carry the glyphs of
    ///     RuneGlowStrokes where it draws them, so the cut runes and the burning ones are one.
    /// </summary>
    private static Color RuneBand(float u, float v)
    {
        var dx = Mathf.Abs(u - 0.5f);
        if (dx > 0.36f && dx < 0.4f)
        {
            return PolishedGold(u, v, 0.45f);
        }

        if (dx >= 0.4f)
        {
            return PolishedGold(u, v, 0.95f);
        }

        if (dx > 0.33f)
        {
            return PolishedGold(u, v, 0.8f);
        }

        // The inverse of RuneGlowStrokes' angle and radius, u 0.17..0.83 being the glyph's 0..1.
        var s = v * 6f;
        var cell = Mathf.FloorToInt(s);
        var p = new Vector2((s - cell) * 1.25f - 0.12f, ((u - 0.5f) / 0.66f + 0.5f) * 0.6f);
        var g = RuneStrokes[((cell % 6) + 6) % 6 % RuneStrokes.Length];
        var d = 9f;
        // Heights are pressed by 0.6, as a glyph is that much lower on the band than it is wide.
        for (var i = 0; i + 3 < g.Length; i += 4)
        {
            var a = new Vector2(g[i], g[i + 1] * 0.6f);
            var e = new Vector2(g[i + 2], g[i + 3] * 0.6f) - a;
            var t = Mathf.Clamp01(Vector2.Dot(p - a, e) / Mathf.Max(1e-5f, e.sqrMagnitude));
            d = Mathf.Min(d, (p - (a + e * t)).magnitude);
        }

        // Raised runes polished bright on a darker matted ground.
        return PolishedGold(u, v, d < 0.06f ? 1.2f : 0.7f);
    }

    // ================================================================ the sea throne

    /// <summary>
    ///     The side board's outline as (z, y): along the floor from the back foot to the front
    ///     foot, up the front, round the boss of the arm, back over the top edge to the curl
    ///     behind the back, and down.
    /// </summary>
    private static Vector2[] SeaSide()
    {
        var p = new List<Vector2>
        {
            new(-0.44f, 0f), new(0.34f, 0f), new(0.335f, 0.18f), new(0.31f, 0.36f), new(0.288f, 0.47f)
        };
        // The boss's rim, 0.226 out from its centre, from under the arm over its front and top.
        for (var k = 0; k <= 12; k++)
        {
            var a = Mathf.Lerp(-75f, 160f, k / 12f) * Mathf.Deg2Rad;
            p.Add(SeaBoss + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * 0.226f);
        }

        p.AddRange(new Vector2[]
        {
            new(-0.06f, 0.9f), new(-0.15f, 0.99f), new(-0.25f, 1.07f), new(-0.33f, 1.14f), new(-0.4f, 1.19f),
            new(-0.46f, 1.185f), new(-0.495f, 1.14f), new(-0.48f, 1.02f), new(-0.455f, 0.75f), new(-0.44f, 0.4f)
        });
        return p.ToArray();
    }

    /// <summary>
    ///     Njord's chair: two carved side boards with a boss on each arm, the seat with its wave
    ///     cushion, the carved apron and back, a fleece against the back and a lacquered crest
    ///     over it, all edged with gilded cord.
    /// </summary>
    private static MeshData BuildSea(out Vector3 seat, out Vector3 bodySize, out Vector3 bodyCenter)
    {
        var m = new MeshData { Subdivide = 2 };
        seat = new Vector3(0f, 0.52f, 0.04f);
        bodySize = new Vector3(0.88f, 0.5f, 0.66f);
        bodyCenter = new Vector3(0f, 0.25f, 0f);
        var side = SideOutline();
        for (var s = -1; s <= 1; s += 2)
        {
            var x = s * SeaPanelX;
            // The outline lies in z and y, so the carving of SidePixel lands where SideRelief
            // puts it on both faces.
            m.Board(SSide, SSide, new Vector3(x, 0f, 0f), Vector3.forward, Vector3.up, side, SeaPanelT);
            // The cord runs from the front foot round the top to the back foot; the bottom edge
            // stands on the ground.
            var edge = new Vector3[side.Length];
            for (var k = 0; k < side.Length; k++)
            {
                var q = side[(k + 1) % side.Length];
                edge[k] = new Vector3(x, q.y, q.x);
            }

            m.Tube(STrim, edge, Fill(edge.Length, 0.022f), 8, 1f, 1f);
            // a cord laid in the boss's groove, and the pegs through to the seat, apron and back
            var face = x + s * (SeaPanelT * 0.5f);
            m.Torus(STrim, new Vector3(face + s * 0.006f, SeaBoss.y, SeaBoss.x), Vector3.right, 0.155f, 0.011f, 28, 6);
            foreach (var peg in SeaPegs)
            {
                var at = new Vector3(face, peg.y, peg.x);
                m.Tube(SWood, new[] { at - Vector3.right * (s * 0.02f), at + Vector3.right * (s * 0.012f) },
                    new[] { 0.019f, 0.017f }, 8, 1f, 4f);
            }
        }

        // The seat board, the apron under its front and a rail under its back; the apron and the
        // back run into the side boards.
        m.Box(SWood, new Vector3(0f, 0.44f, 0f), Vector3.right, Vector3.up, new Vector3(0.84f, 0.05f, 0.62f), 1.4f);
        m.Board(SApron, SWood, new Vector3(0f, 0.31f, 0.27f), Vector3.right, Vector3.up, RectProfile(0.84f, 0.23f, 0.01f), 0.04f);
        m.Box(SWood, new Vector3(0f, 0.33f, -0.28f), Vector3.right, Vector3.up, new Vector3(0.84f, 0.16f, 0.04f), 1.4f);
        m.Pillow(SCushion, new Vector3(0f, 0.505f, 0.02f), new Vector3(0.37f, 0.045f, 0.28f), 0.35f, 0f, 3, 2, 0.012f, 2f, true);

        // The back leans 0.13 back per unit up, through the back pegs.
        var lean = new Vector3(0f, 1f, -0.13f).normalized;
        var foot = new Vector3(0f, 0.465f, -0.32f);
        var front = Vector3.Cross(Vector3.right, lean).normalized;
        m.Board(SBack, SBack, foot + lean * 0.45f, Vector3.right, lean, RectProfile(0.84f, 0.9f, 0.02f), 0.05f);
        m.Pillow(SFur, foot + lean * 0.42f + front * 0.055f, new Vector3(0.33f, 0.3f, 0.04f), 0.45f, -0.13f, 0, 0, 0f, 1f, false);
        // The crest: a lacquered board over the back, its ends knobbed and bound with cord. Its u
        // is flipped so the painted runes read from the left as one faces the throne.
        m.Board(SLacquer, SWood, foot + lean * 0.975f, Vector3.right, lean, RectProfile(0.96f, 0.15f, 0.02f), 0.07f, true);
        var crest = foot + lean * 1.05f;
        m.Tube(STrim, new[] { crest - Vector3.right * 0.46f, crest, crest + Vector3.right * 0.46f }, Fill(3, 0.02f), 8, 1f, 1f);
        for (var s = -1; s <= 1; s += 2)
        {
            var end = foot + lean * 0.975f + Vector3.right * (s * 0.5f);
            m.Lump(SWood, end, new Vector3(0.05f, 0.085f, 0.06f), 0.08f, 70 + s, 6, 10);
            m.Torus(STrim, end, Vector3.right, 0.062f, 0.012f, 20, 6);
        }

        m.Subdivide = 1;
        return m;
    }

    /// <summary>
    ///     The solids of the sea throne beyond its seat block, as centre and size: the two side
    ///     boards, and the back with its crest.
    /// </summary>
    public static List<(Vector3, Vector3)> SeaBlocks()
    {
        return new List<(Vector3, Vector3)>
        {
            (new Vector3(-SeaPanelX, 0.6f, -0.01f), new Vector3(SeaPanelT + 0.04f, 1.2f, 0.96f)),
            (new Vector3(SeaPanelX, 0.6f, -0.01f), new Vector3(SeaPanelT + 0.04f, 1.2f, 0.96f)),
            (new Vector3(0f, 0.99f, -0.39f), new Vector3(0.96f, 1.05f, 0.2f))
        };
    }

    // ---------------------------------------------------------------- the sea scene's ice

    /// <summary>
    ///     Radius of the waterspout at t of its height (0 at the sea, 1 under the throne): wide
    ///     where it draws up the sea, pinched at the waist, flared again to carry the seat.
    /// </summary>
    public static float SpoutRadius(float t)
    {
        return SpoutScale * (0.32f + 0.22f * Mathf.Pow(1f - t, 3f) + 0.16f * Mathf.Pow(t, 4f));
    }

    /// <summary>
    ///     The spout frozen: an ice column of SeaLift under the throne, the water's last turns
    ///     frozen round it, splashes frozen at its foot and spray frozen under its top.  The
    ///     front stays clear for the steps.
    /// </summary>
    public static MeshData IcePedestal()
    {
        var m = new MeshData();
        var profile = new Vector2[13];
        for (var k = 0; k < profile.Length; k++)
        {
            var t = k / 12f;
            profile[k] = new Vector2(SpoutRadius(t), t * SeaLift);
        }

        m.Lathe(SIce, Vector3.zero, profile, 24, 3f, 0.04f, 11, 0f);
        for (var s = 0; s < 5; s++)
        {
            var path = new Vector3[13];
            var girth = new float[13];
            for (var k = 0; k < path.Length; k++)
            {
                var t = k / 12f;
                var a = (s / 5f + t * 0.7f) * Mathf.PI * 2f;
                var r = SpoutRadius(t) * 0.99f;
                path[k] = new Vector3(Mathf.Sin(a) * r, t * SeaLift, Mathf.Cos(a) * r);
                girth[k] = Mathf.Lerp(0.1f, 0.05f, t);
            }

            m.Tube(SIceDeep, path, girth, 7, 1f, 1f, 0.2f, 30 + s);
        }

        for (var k = 0; k < 16; k++)
        {
            // Angles run from +z toward +x; 25 degrees either side of the front are skipped.
            var deg = (k + 0.5f + (Noise.Rand(k, 95) - 0.5f) * 0.6f) / 16f * 360f;
            if (Mathf.Abs(Mathf.DeltaAngle(deg, 0f)) < 25f)
            {
                continue;
            }

            var o = Rot(Vector3.forward, deg);
            m.Crystal(k % 2 == 0 ? SIce : SFrost, o * (SpoutRadius(0f) * 0.95f), o * 0.8f + Vector3.up,
                0.25f + 0.3f * Noise.Rand(k, 96), 0.05f + 0.03f * Noise.Rand(k, 97), 0.35f, 40 + k);
            var high = Rot(Vector3.forward, deg + 11f);
            m.Crystal(SFrost, high * SpoutRadius(0.94f) + Vector3.up * (SeaLift - 0.12f), high + Vector3.up * 0.25f,
                0.18f + 0.16f * Noise.Rand(k, 98), 0.035f, 0.35f, 60 + k);
        }

        return m;
    }

    /// <summary>
    ///     Step i of SeaSteps up to the raised throne: an ice block of StepRadius standing from
    ///     the ground to top, z in front of the column, the lowest farthest out.
    /// </summary>
    public static MeshData IceStep(int i, out float top, out float z)
    {
        top = SeaLift * (i + 1) / (SeaSteps + 1);
        z = SpoutRadius(1f) + StepRadius * (0.1f + 1.5f * (SeaSteps - 1 - i));
        var m = new MeshData();
        var at = new Vector3(0f, 0f, z);
        m.Lathe(SIce, at, new[]
        {
            new Vector2(StepRadius, 0f), new Vector2(StepRadius * 0.97f, top * 0.6f),
            new Vector2(StepRadius * 0.92f, top - 0.04f), new Vector2(StepRadius * 0.8f, top)
        }, 7, 2f, 0.1f, 20 + i, i * 0.5f);
        for (var k = 0; k < 5; k++)
        {
            var o = Rot(Vector3.forward, (k + Noise.Rand(i * 5 + k, 99) * 0.5f) * 72f);
            m.Crystal(SFrost, at + o * (StepRadius * 0.9f), o + Vector3.up * 1.4f,
                Mathf.Min(top, 0.2f + 0.2f * Noise.Rand(i * 5 + k, 100)), 0.04f, 0.35f, 90 + i * 5 + k);
        }

        return m;
    }

    /// <summary>The state that GrowCrystal builds on: the mesh, and one anchor and delay per vertex.</summary>
    private struct CrystalGrowth
    {
        public MeshData m;
        public List<Vector3> anchors;
        public List<float> delays;
    }

    /// <summary>
    ///     The ice that crowns the raised throne, every vertex with the base point it grows from
    ///     and its delay (anchors and delays, one each per vertex): rime along both arms first, a
    ///     sun of spikes on each boss, then the crown behind the back, its middle spike last.
    /// </summary>
    public static MeshData IceThrone(List<Vector3> anchors, List<float> delays)
    {
        var build = new CrystalGrowth { m = new MeshData(), anchors = anchors, delays = delays };
        var side = SideOutline();
        var rime = new List<int>();
        for (var k = 0; k < side.Length; k++)
        {
            if (side[k].y > 0.6f)
            {
                rime.Add(k);
            }
        }

        for (var s = -1; s <= 1; s += 2)
        {
            for (var j = 0; j < rime.Count; j++)
            {
                var k = rime[j];
                // Outward from the edge: the outline runs counter-clockwise in (z, y).
                var e = (side[(k + 1) % side.Length] - side[(k - 1 + side.Length) % side.Length]).normalized;
                var dir = new Vector3(s * 0.6f, -e.x + 0.3f, e.y);
                var salt = k + (s > 0 ? 40 : 0);
                GrowCrystal(j % 3 == 0 ? SFrost : SIce, new Vector3(s * (SeaPanelX + 0.01f), side[k].y, side[k].x), dir,
                    0.1f + 0.14f * Noise.Rand(salt, 90), 0.028f + 0.018f * Noise.Rand(salt, 91), 0.35f, 700 + salt,
                    (float)j / rime.Count * 0.3f + Noise.Rand(salt, 92) * 0.05f, ref build);
            }

            for (var k = 0; k < 7; k++)
            {
                var a = k / 7f * Mathf.PI * 2f;
                var o = new Vector3(0f, Mathf.Sin(a), Mathf.Cos(a));
                var at = new Vector3(s * (SeaPanelX + SeaPanelT * 0.5f), SeaBoss.y, SeaBoss.x) + o * (SeaBossR * 0.85f);
                GrowCrystal(SIce, at, new Vector3(s, 0f, 0f) + o * 0.8f, 0.14f + 0.06f * Noise.Rand(k + s * 10, 93), 0.03f, 0.4f,
                    760 + k + s * 10, 0.02f + k * 0.012f, ref build);
            }

            // the crest's knobs frosted over
            var knob = new Vector3(s * 0.5f, 1.43f, -0.44f);
            GrowCrystal(SFrost, knob, new Vector3(s, 0.6f, -0.2f), 0.16f, 0.03f, 0.35f, 780 + s, 0.3f, ref build);
            GrowCrystal(SFrost, knob, new Vector3(s * 0.4f, 1f, -0.3f), 0.2f, 0.03f, 0.35f, 790 + s, 0.33f, ref build);
        }

        // The crown behind the back: eleven spikes fanned across it, tallest in the middle, with
        // shorter ones leaning out between them.
        for (var k = 0; k < 11; k++)
        {
            var t = k / 5f - 1f;
            var a = Mathf.Abs(t);
            var at = new Vector3(t * 0.44f, 1.45f - a * a * 0.3f, -0.5f);
            var len = Mathf.Lerp(0.95f, 0.4f, a) * (0.9f + 0.2f * Noise.Rand(k, 94));
            GrowCrystal(a < 0.3f ? SIceDeep : SIce, at, new Vector3(t * 0.8f, 1f, -0.15f - a * 0.2f), len,
                Mathf.Lerp(0.085f, 0.05f, a), 0.3f, 800 + k, 0.34f + 0.3f * (1f - a), ref build);
            if (k < 10)
            {
                var mid = (k + 0.5f) / 5f - 1f;
                var b = Mathf.Abs(mid);
                GrowCrystal(SFrost, new Vector3(mid * 0.44f, 1.4f - b * b * 0.3f, -0.48f), new Vector3(mid * 1.6f, 1f, -0.45f),
                    Mathf.Lerp(0.45f, 0.25f, b), 0.035f, 0.35f, 820 + k, 0.3f + 0.25f * (1f - b), ref build);
            }
        }

        return build.m;
    }

    // ================================================================ forest leaves

    /// <summary>One leaf crown of the forest throne's tree: where, turned how, and how big in metres.</summary>
    public struct LeafMass
    {
        public Vector3 At;
        public Vector3 Euler;
        public Vector3 Size;
    }

    /// <summary>
    ///     The leaf crowns of the full-grown tree: one over each bough's tip, and a smaller one
    ///     on each forked side twig.
    /// </summary>
    public static List<LeafMass> LeafMasses()
    {
        var masses = new List<LeafMass>();
        for (var i = 0; i < CrownBoughs; i++)
        {
            Crown(i, 1f, out var path, out var twig, out var dir, out var fork, out var forked, out _);
            var size = 0.9f + Noise.Rand(i, 85) * 0.5f;
            masses.Add(new LeafMass
            {
                At = path[path.Length - 1] + dir * (size * 0.25f),
                Euler = new Vector3((Noise.Rand(i, 86) - 0.5f) * 30f, Noise.Rand(i, 87) * 360f, (Noise.Rand(i, 88) - 0.5f) * 30f),
                Size = new Vector3(size, size * 0.8f, size)
            });
            if (forked)
            {
                var small = size * 0.6f;
                masses.Add(new LeafMass
                {
                    At = twig[twig.Length - 1] + fork * (small * 0.25f),
                    Euler = new Vector3(0f, Noise.Rand(i, 89) * 360f, 0f),
                    Size = new Vector3(small, small * 0.8f, small)
                });
            }
        }

        return masses;
    }
}
