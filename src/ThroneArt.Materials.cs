using UnityEngine;

namespace LoreAccurateDemigods;

/// <summary>
///     Hand-woven / hand-forged materials for the whole Norn throne: weathered ash (cart
///     frame), carved relief boards, chased-gold rune bands, fleece, coiled hemp cord, bronze
///     and black iron, plus the Rán's-net wave (water plane), salt-foam wash (foam plane),
///     woven reins and a gem eye — each in the same low-poly, nearest-filter hand vocabulary as
///     every other model in the pack.  No textures: pixels are this file.
/// </summary>
internal static partial class ThroneArt
{
    // ================================================================ frame

    private static Color PolishedGold(float u, float v, float shade)
    {
        var p = Noise.Fbm(u * 1.5f, v * 1.5f);
        var c = Color.Lerp(new Color(0.92f, 0.7f, 0.31f), new Color(0.99f, 0.79f, 0.4f), p);
        // Color * float also scales alpha, so alpha is restored afterwards.
        c *= shade;
        c.a = 1f;
        return c;
    }

    /// <summary>Dark walnut, warm grain bands plus fine long-grain streaks.</summary>
    private static Color DarkWood(float u, float v)
    {
        var wig = Noise.Fbm(u * 2f, v * 0.6f) * 4f;
        var band = Mathf.Sin((u * 26f + wig) * Mathf.PI) * 0.5f + 0.5f;
        var streak = Noise.Fbm(u * 6f, v * 18f);
        var c = Color.Lerp(new Color(0.11f, 0.06f, 0.035f), new Color(0.27f, 0.15f, 0.08f), band * 0.45f + streak * 0.55f);
        c.a = 1f;
        return c;
    }

    /// <summary>Cross-hatched bind-rune relief over the dark wood.</summary>
    private static Color CarvedWood(float u, float v)
    {
        var weave = Interlace(u * 3f, v * 3f);
        var c = DarkWood(u, v) * Mathf.Lerp(0.45f, 1.5f, weave);
        c.a = 1f;
        return c;
    }

    /// <summary>Raven (Huginn): near-black glossy body, a lit iridescent fan of the open wings.</summary>
    private static Color RavenFeathers(float u, float v)
    {
        var dx = u - 0.5f;
        var sweep = Mathf.Abs(Mathf.Sin((v * 40f + Mathf.Abs(dx) * 30f) * Mathf.PI));
        // The wing term ramps from 0 at |dx| = 0.38 to 1 at the edges.
        var wing = Mathf.Clamp01((Mathf.Abs(dx) - 0.38f) / 0.12f);
        var iri = Noise.Fbm(u * 6f, v * 6f);
        var c = Color.Lerp(new Color(0.03f, 0.035f, 0.05f), new Color(0.12f, 0.15f, 0.2f), iri * 0.5f + sweep * 0.3f + wing * 0.4f);
        c.a = 1f;
        return c;
    }

    /// <summary>Dark deck stone, the satin bind-rune carved shallow into it.</summary>
    private static Color BlackStone(float u, float v)
    {
        var g = Noise.Fbm(u * 4f, v * 4f);
        // A thin seam runs where the noise crosses 0.5, brightened by 0.08 and tapering to
        // nothing at 0.012.
        var seam = Mathf.Abs(Noise.Fbm(u * 2.5f + 3f, v * 2.5f) - 0.5f);
        var lum = Mathf.Lerp(0.035f, 0.075f, g);
        if (seam < 0.012f)
        {
            lum += 0.08f * (1f - seam / 0.012f);
        }

        return new Color(lum, lum, lum * 1.08f, 1f);
    }

    private static Vector2[] SideOutline()
    {
        // Built once and cached; sideBounds is only valid after this first call.
        if (sideOutline == null)
        {
            sideOutline = SeaSide();
            // Seeded with ±9 as min/max starting values, so every outline point is assumed to lie
            // within ±9.
            var b = new Vector4(9f, 9f, -9f, -9f);
            foreach(var q in sideOutline)
            {
                b.x = Mathf.Min(b.x, q.x);
                b.y = Mathf.Min(b.y, q.y);
                b.z = Mathf.Max(b.z, q.x);
                b.w = Mathf.Max(b.w, q.y);
            }

            sideBounds = b;
        }

        return sideOutline;
    }

    private static float PolyDist(Vector2 p, Vector2[] poly)
    {
        // An empty polygon returns this 9 as "far away".
        var d = 9f;
        for (var i = 0; i < poly.Length; i++)
        {
            var a = poly[i];
            // The modulo closes the polygon by pairing the last vertex with the first.
            var e = poly[(i + 1) % poly.Length] - a;
            // The 1e-6 floor keeps a zero-length edge (duplicate vertex) from dividing by zero; t
            // then becomes 0 and the distance is measured to that vertex.
            var t = Mathf.Clamp01(Vector2.Dot(p - a, e) / Mathf.Max(1e-6f, e.sqrMagnitude));
            d = Mathf.Min(d, (p - (a + e * t)).magnitude);
        }

        return d;
    }

    private static Color StainedWood(float u, float v)
    {
        var wig = Noise.Fbm(u * 2f, v * 0.5f) * 3.5f;
        // The power of 8 sharpens the sine into narrow grain lines, which darken the wood by at
        // most 20%.
        var band = Mathf.Pow(Mathf.Sin((u * 18f + wig) * Mathf.PI) * 0.5f + 0.5f, 8f);
        var c = Noise.Fbm(u * 6f, v * 20f);
        var patch = Noise.Fbm(u * 1.5f + 4f, v * 1.5f);
        var w = Color.Lerp(new Color(0.46f, 0.26f, 0.11f), new Color(0.68f, 0.44f, 0.2f), c * 0.45f + patch * 0.4f + 0.05f);
        w *= 1f - band * 0.2f; // lighter cuts between the band lines
        w.a = 1f;
        return w;
    }

    private static Color Carve(Color wood, float h)
    {
        // h = 0 gives a groove at 30% brightness and h = 1 a raised face at 112%.
        var c = Color.Lerp(wood * 0.3f, wood * 1.12f, h);
        c.a = 1f;
        return c;
    }

    /// <summary>Meander of the outer border: alternating diagonal strokes between two recessed lines.</summary>
    private static float Zigzag(float s, float w)
    {
        const float top = 0.8f;
        const float mouth = 0.87f;
        if (w < 0.13f || w > mouth)
        {
            return 1f;
        }

        if (w < 0.20f || w > top)
        {
            return 0.15f;
        }

        var cell = s * 7f;
        var k = Mathf.Floor(cell);
        var f = cell - k;
        // C# keeps the sign in %, so a negative odd cell gives -1; that is still non-zero, so the
        // alternation holds for negative s.
        var dir = (int)k % 2 == 0 ? 1f : -1f;
        // Maps w from 0.2 to 0.8 onto 0..1, with three diagonal stripes per cell.
        var diag = (f * dir + (w - 0.20f) / (top - 0.20f)) * 3f;
        // 45% of each stripe stays raised; the rest sinks to 0.2.
        return diag - Mathf.Floor(diag) < 0.45f ? 1f : 0.2f;
    }

    // ---------------------------------------------------------------- parametric knotwork

    /// <summary>
    ///     Interlaced knotwork band over x, y in [-1, 1]: a woven lens-shaped body with a
    ///     looped ring at each end.  Returns a relief height, or -1 outside the band.
    /// </summary>
    private static float KnotBand(float x, float y)
    {
        var a = Mathf.Abs(x);
        if (a > 1f)
        {
            return -1f;
        }

        float lobe;
        if (a > 0.7f) // loose Celtic rings at both ends of the band
        {
            var r = new Vector2(x - Mathf.Sign(x) * 0.84f, y * 0.6f);
            var dist = r.magnitude;
            if (dist < 0.17f)
            {
                // Multiplying by the sign of x mirrors the spiral, so the two end rings turn
                // opposite ways.
                var a1 = Mathf.Atan2(r.y, r.x) * Mathf.Sign(x);
                return Mathf.Abs(Mathf.Sin(dist * 40f - a1)) < 0.5f ? 1f : 0.25f;
            }
        }

        // A superellipse lens with half-height 0.85 at the centre, narrowing to 0 at |x| = 1; at
        // |x| = 0.72 it is about 0.79.
        lobe = 0.85f * Mathf.Sqrt(Mathf.Max(0f, 1f - Mathf.Pow(a, 6f)));
        // Past 0.72 only the rings above may draw, so points outside a ring return -1.
        if (Mathf.Abs(y) > lobe || a > 0.72f)
        {
            return -1f;
        }

        return 0.25f + 0.75f * Interlace((x * 2.5f) + 7f, (y * 1.25f) + 7f);
    }

    private static float SideRelief(float z, float y)
    {
        var p = new Vector2(z, y);
        var du = PolyDist(p, SideOutline());
        // Groove follows the outline at a distance of 0.022 to 0.031.
        var h = du > 0.022f && du < 0.031f ? 0.15f : 1f; // rim fillet
        var c = p - SeaBoss;
        var r = c.magnitude;
        if (r < SeaBossR)
        {
            if (r > 0.148f && r < 0.162f)
            {
                h = 0.15f;
            }
            else if (r < 0.148f)
            {
                h = Mathf.Lerp(0.25f, 1f, Interlace((c.x * 6f) + 3.5f, (c.y * 6f) + 3.5f));
            }
        }

        // Later assignments overwrite earlier ones: the knot band covers the boss and rim, and the
        // zigzag border below covers everything.
        var kb = KnotBand((z + 0.02f) / 0.22f, (y - 0.27f) / 0.075f);
        if (kb >= 0f)
        {
            h = kb;
        }

        // Only the top-front strip 0.04 to 0.09 inside the outline; the divisor maps that band
        // onto 0..1 for Zigzag.
        if (du > 0.04f && du < 0.09f && y > 0.92f && z < -0.02f)
        {
            h = Zigzag(z * 1.5f + y, (du - 0.04f) / 0.05f);
        }

        return h;
    }

    private static Color SidePixel(float u, float v)
    {
        // Builds the cached outline so sideBounds is filled before it is read on the next two
        // lines.
        SideOutline();
        var z = Mathf.Lerp(sideBounds.x, sideBounds.z, u);
        var y = Mathf.Lerp(sideBounds.y, sideBounds.w, v);
        var wood = StainedWood(z * 1.3f + 0.3f, y * 1.3f);
        return Carve(wood, SideRelief(z, y));
    }

    private static float BackRelief(float u, float v)
    {
        if (v > 0.8f && v < 0.95f) // wayfret over the back hull
        {
            return Zigzag(u * 2.5f, (v - 0.8f) / 0.15f);
        }

        if (v > 0.05f && v < 0.17f) // foot border
        {
            return Zigzag(u * 2.5f + 0.3f, (v - 0.05f) / 0.12f);
        }

        // The pattern match keeps the -1 marker out: outside the knot band the back stays flat at
        // 1.
        return KnotBand((u - 0.5f) / 0.36f, (v - 0.49f) / 0.2f) is var n && n >= 0f ? n : 1f;
    }

    private static float ApronRelief(float u, float v)
    {
        // The smaller of the side and top margins; the bottom edge (v = 0) gets no lip.
        var edge = Mathf.Min(Mathf.Min(u, 1f - u) * 0.84f, (1f - v) * 0.23f);
        var h = edge > 0.018f && edge < 0.026f ? 0.15f : 1f; // recessed lip
        return KnotBand((u - 0.5f) / 0.4f, (v - 0.56f) / 0.3f) is var k && k >= 0f ? k : h;
    }

    // Wave bark: rows of rolling wave scallops, 4 rows by 2 columns per tile, each with a
    // small polar knot eye.
    private static float WaveCarving(float u, float v)
    {
        // The fractional part gives the position within each of four rows per tile.
        var vev = v * 4f - Mathf.Floor(v * 4f); // zone-local 0.25 m rows
        var sca = u * 2f - Mathf.Floor(u * 2f); // consecutive 0.5 m wave scallops
        // The outer 10% of each row stays at full height as the rim between rows.
        if (vev < 0.1f || vev > 0.9f)
        {
            return 1f;
        }

        if (vev < 0.15f || vev > 0.85f) // wall of the wave
        {
            return 0f;
        }

        var lbp = (vev - 0.15f) / 0.7f;
        var peak = 0.15f + 0.6f * Mathf.Pow(sca, 1.8f);
        var flank = lbp < peak && sca < 0.78f ? 1f : 0f;
        var eye = new Vector2(0.66f, 0.62f);
        var q = new Vector2(sca, lbp * 0.9f) - eye; // knot eye
        var pr = q.magnitude;
        var pt = Mathf.Atan2(q.y, q.x);
        var pol = Mathf.Abs(Mathf.Sin((pr * 34f) - (pt * 1f))); // loose polar knot
        var knot = pr < 0.26f ? pol < 0.45f ? 1f : 0f : 0f;
        // The fade reaches full height 1/30 in from each column edge, so scallops sink to 0 at
        // column seams.
        return Mathf.Max(flank, knot) * Mathf.Clamp01(Mathf.Min(sca, 1f - sca) * 30f);
    }

    // ---------------------------------------------------------------- fleece + cushion tufts

    private static float FleeceLocks(float u, float v)
    {
        var n = 16f;
        var lock8 = Cells((u * n) + (Noise.Fbm(u * 5f, v * 5f) * 1.4f), (v * n) + (Noise.Fbm(u * 5f + 5f, v * 5f) * 1.4f), 16, 16, out _);
        return Mathf.Clamp01(lock8 / 0.3f) * 0.6f + Noise.Fbm(u * 22f, v * 22f) * 0.4f;
    }

    private static Color Fleece(float u, float v)
    {
        var locks = FleeceLocks(u, v);
        var c = Color.Lerp(new Color(0.72f, 0.65f, 0.52f), new Color(0.97f, 0.94f, 0.86f), Noise.Fbm(u * 4f, v * 4f) * 0.5f + locks * 0.5f);
        c *= Mathf.Lerp(0.86f, 1f, locks);
        c.a = 1f;
        return c;
    }

    private static Color CushionCloth(float u, float v)
    {
        var g = Noise.Fbm(u * 30f, v * 30f);
        var c = Color.Lerp(new Color(0.04f, 0.11f, 0.27f), new Color(0.09f, 0.22f, 0.43f), g * 0.6f + 0.2f);
        // WaveCarving stays within 0..1 here, so the cloth brightness swings between 0.92 and
        // 1.08.
        c *= 0.92f + 0.16f * WaveCarving(u * 2f, v); // the throne's own waves, two repeats
        c.a = 1f;
        return c;
    }

    // ---------------------------------------------------------------- hooded coiled cord

    private static Color Cord(float u, float v)
    {
        var strand = Mathf.Abs(Mathf.Sin((u * 8f + v * 40f) * Mathf.PI));
        var c = Color.Lerp(new Color(0.75f, 0.55f, 0.2f), new Color(0.95f, 0.78f, 0.4f), Noise.Fbm(u * 10f, v * 10f));
        c *= 0.6f + 0.45f * strand;
        c.a = 1f;
        return c;
    }

    // ---------------------------------------------------------------- painted rune band

    /// <summary>
    ///     Painted rune glyphs, seven per strip across the middle of the band.  Returns the
    ///     distance to the nearest stroke (9 outside the band).
    /// </summary>
    private static float PaintedRune(float u, float v)
    {
        // The 9 lies well above the 0.07 and 0.1 thresholds in Lacquer, so nothing is painted
        // outside the band.
        if (v < 0.36f || v > 0.64f)
        {
            return 9f;
        }

        const int glyphs = 7;
        var gx = u * glyphs;
        var cell = Mathf.FloorToInt(gx);
        // The 1.35 stretch maps the cell to lx in about [-0.175, 1.175], so stroke coordinates in
        // [0, 1] fill the middle 74% and leave a gap between glyphs.
        var lx = (gx - cell - 0.5f) * 1.35f + 0.5f; // each glyph within its own cell
        var ly = (v - 0.36f) / 0.28f;
        // The double modulo keeps the index non-negative for negative cells; the step of 3 gives
        // neighbouring glyphs different strokes.
        var g = RuneStrokes[(((cell * 3 + 1) % RuneStrokes.Length) + RuneStrokes.Length) % RuneStrokes.Length];
        var d2 = 9f;
        var p = new Vector2(lx, ly);
        // Strokes are packed as four floats (x0, y0, x1, y1); a trailing partial group is ignored,
        // and a glyph with no strokes returns 9.
        for (var i = 0; i + 3 < g.Length; i += 4)
        {
            var s0 = new Vector2(g[i], g[i + 1]);
            var e = new Vector2(g[i + 2], g[i + 3]) - s0;
            var t = Mathf.Clamp01(Vector2.Dot(p - s0, e) / Mathf.Max(1e-5f, e.sqrMagnitude));
            d2 = Mathf.Min(d2, (p - (s0 + e * t)).magnitude);
        }

        return d2;
    }

    // ---------------------------------------------------------------- Viking laquer

    /// <summary>Dark red lacquer with gold-edged blue lines, painted gold runes and a wave frieze.</summary>
    private static Color Lacquer(float u, float v)
    {
        var wig = Noise.Fbm(u * 2f, v * 0.6f) * 3f;
        var vein = Mathf.Pow(Mathf.Sin((v * 14f + wig) * Mathf.PI) * 0.5f + 0.5f, 6f);
        var c = Color.Lerp(new Color(0.2f, 0.07f, 0.04f), new Color(0.36f, 0.14f, 0.07f), Noise.Fbm(u * 3f, v * 8f) * 0.8f + 0.1f);
        c *= 1f - vein * 0.15f;
        var inkB = new Color(0.1f, 0.3f, 0.5f);
        var gold = new Color(0.92f, 0.72f, 0.32f);
        var line = Mathf.Min(Mathf.Abs(v - 0.3f), Mathf.Abs(v - 0.7f));
        if (line < 0.025f)
        {
            // Within 0.008 of the centre line the line is gold, and out to 0.025 it is blue.
            c = Color.Lerp(inkB, gold, line < 0.008f ? 1f : 0f);
        }

        var r = PaintedRune(u, v);
        // Strokes are gold up to 0.07 from the glyph skeleton, then outlined in blue up to 0.1.
        if (r < 0.07f)
        {
            c = gold * (0.9f + (0.15f * Noise.Fbm(u * 20f, v * 20f)));
        }
        else if (r < 0.1f)
        {
            c = Color.Lerp(c, inkB, 0.7f);
        }

        // wave frieze above the rune band
        if (v > 0.1f && v < 0.24f && WaveCarving(u * 3f, (v - 0.1f) / 0.14f * 0.25f) > 0.5f)
        {
            // Squeezes v from 0.1 to 0.24 into WaveCarving's first row (0..0.25); u * 3 gives six
            // scallops per tile.
            c = Color.Lerp(c, inkB * 1.3f, 0.85f);
        }

        c.a = 1f;
        return c;
    }

    // ---------------------------------------------------------------- Snowflake cover

    /// <summary>Frosted panes: milky deep ice, snowflake crystal cells (interior/border split).</summary>
    private static float IceCracks(float u, float v, out float id)
    {
        var n = 3f;
        return Cells(u * n, v * n, 3, 3, out id);
    }

    private static Color Ice(float u, float v)
    {
        var frost = Noise.Fbm(u * 3f, v * 3f);
        var c = Color.Lerp(new Color(0.5f, 0.74f, 0.88f), new Color(0.8f, 0.93f, 0.98f), frost);
        var d = IceCracks(u, v, out var id);
        c *= 0.94f + (id * 0.08f);
        // The noise gate breaks the crack lines into dashes, which brighten most (45%) at the
        // crack centre.
        if (d < 0.018f && Noise.Value(u * 12f, v * 12f, 9f) > 0.35f)
        {
            c = Color.Lerp(c, new Color(0.95f, 0.98f, 1f), (0.018f - d) / 0.018f * 0.45f);
        }

        if (Noise.Value(u * 90f, v * 90f, 5f) > 0.9f)
        {
            c = Color.Lerp(c, Color.white, 0.5f);
        }

        c.a = 1f;
        return c;
    }

    private static float Swirl(float u, float v)
    {
        return Mathf.Sin((u * 2f + v * 1.2f + Noise.Fbm(u * 4f, v * 4f) * 0.6f) * Mathf.PI * 4f) * 0.5f + 0.5f;
    }

    private static Color DeepIce(float u, float v)
    {
        var s = Swirl(u, v);
        var c = Color.Lerp(new Color(0.16f, 0.42f, 0.66f), new Color(0.48f, 0.75f, 0.9f), s * 0.6f + (Noise.Fbm(u * 6f, v * 6f) * 0.4f));
        var lz = IceCracks(u, v, out _);
        if (lz < 0.015f)
        {
            c = Color.Lerp(c, new Color(0.85f, 0.95f, 1f), (0.015f - lz) / 0.015f * 0.4f);
        }

        c.a = 1f;
        return c;
    }

    private static Color Frost(float u, float v)
    {
        var wet = Noise.Fbm(u * 12f, v * 12f);
        var c = Color.Lerp(new Color(0.76f, 0.87f, 0.95f), new Color(0.96f, 0.99f, 1f), wet);
        if (Noise.Value(u * 150f, v * 150f, 7f) > 0.88f)
        {
            c = Color.white;
        }

        c.a = 1f;
        return c;
    }

    // ================================================================ water / foam

    /// <summary>
    ///     Rán's water tile: deep-blue net cells ringed by foamed edges, wave crest lines
    ///     across; translucent, more opaque where foam and crests sit.
    /// </summary>
    public static Color[] WaterPixels(int n)
    {
        var cols = new Color[n * n];
        for (var y = 0; y < n; y++)
        {
            for (var x = 0; x < n; x++)
            {
                // u and v run over [0, 1) without repeating the first pixel at the far edge, so
                // the tile repeats without a doubled seam row.
                var u = x / (float)n;
                var v = y / (float)n;
                var net = Cells(u * 4f, v * 4f, 4, 4, out var nid);
                var net9 = Cells(u * 9f + 0.3f, v * 9f, 9, 9, out _);
                var foam = Mathf.Clamp01(1f - (net / 0.07f)) * 0.7f + Mathf.Clamp01(1f - (net9 / 0.05f)) * 0.4f;
                // Every sine here makes whole cycles per unit of u and v, so the crests wrap at
                // the tile edges.
                var warp = Mathf.Sin((v * 2f + (0.15f * Mathf.Sin(u * Mathf.PI * 2f * 2f))) * Mathf.PI * 2f);
                // The power of 10 narrows each crest to a thin line.
                var crest = Mathf.Pow(Mathf.Clamp01((Mathf.Sin(((u * 3f) + (0.25f * warp)) * Mathf.PI * 2f) * 0.5f) + 0.5f), 10f);
                crest *= 0.6f + (0.4f * Mathf.Sin(((v * 3f) + u) * Mathf.PI * 2f));
                var c = Color.Lerp(new Color(0.08f, 0.26f, 0.38f), new Color(0.16f, 0.42f, 0.55f), nid);
                c = Color.Lerp(c, new Color(0.5f, 0.78f, 0.88f), Mathf.Clamp01(foam));
                c = Color.Lerp(c, new Color(0.88f, 0.94f, 0.97f), Mathf.Clamp01(crest));
                // Water is at least 55% opaque and grows denser under foam and crests.
                c.a = Mathf.Clamp01(0.55f + (foam * 0.25f) + (crest * 0.4f));
                cols[(y * n) + x] = c;
            }
        }

        return cols;
    }

    /// <summary>Rán's washing salt-foam: pale froth with soft bubble rings.</summary>
    public static Color[] FoamPixels(int n)
    {
        var cols = new Color[n * n];
        for (var y = 0; y < n; y++)
        {
            for (var x = 0; x < n; x++)
            {
                var u = x / (float)n;
                var v = y / (float)n;
                var fz = Cells(u * 6f, v * 6f, 6, 6, out var fid);
                var f14 = Cells(u * 14f + 0.5f, v * 14f, 14, 14, out _);
                var bubble = Mathf.Max(Mathf.Clamp01(1f - (fz / 0.08f)), Mathf.Clamp01(1f - (f14 / 0.06f)) * 0.7f);
                var c = Color.Lerp(new Color(0.93f, 0.97f, 1f), new Color(0.6f, 0.75f, 0.85f), bubble * 0.6f);
                c.a = Mathf.Clamp01(0.65f + (0.25f * fid) + (bubble * 0.2f));
                cols[(y * n) + x] = c;
            }
        }

        return cols;
    }

    /// <summary>
    ///     Relief height for a material slot of a throne kind; below zero means the slot has
    ///     no relief.
    /// </summary>
    private static float Height(int kind, int slot, float u, float v)
    {
        if (kind == Chariot || kind == GoatWhite || kind == GoatDark)
        {
            return ChariotHeight(kind, slot, u, v);
        }

        if (kind == Asgard)
        {
            return slot switch
            {
                AKnot => Interlace(u * 4f, v * 4f),
                AWoodKnot => Interlace(u * 3f, v * 3f),
                ARunes => RuneHeight(u, v),
                ARaven => Mathf.Abs(Mathf.Sin((v * 40f + (Mathf.Abs(u - 0.5f) * 30f)) * Mathf.PI)) * 0.3f +
                          ((1f - Mathf.Clamp01((Mathf.Abs(u - 0.5f) - 0.3f) / 0.2f)) * 0.7f),
                ADark => (Mathf.Sin((u * 26f + (Noise.Fbm(u * 2f, v * 0.6f) * 4f)) * Mathf.PI) * 0.5f + 0.5f) * 0.05f,
                AGold => 0.55f + (0.45f * GoldChasing(u, v)),
                AVelvet => Mathf.Pow(Mathf.Abs(Mathf.Sin((u + v) * 12f)) * Mathf.Abs(Mathf.Sin((u - v) * 12f)), 0.3f),
                _ => -1f
            };
        }

        if (kind != Sea)
        {
            return -1f;
        }

        if (slot == SSide)
        {
            // The switch below reads sideBounds as an argument, so the outline and its bounds must
            // be built first; otherwise the first slot-1 sample would read default, all-zero
            // bounds.
            SideOutline();
        }

        return slot switch
        {
            SWood => Mathf.Pow(Mathf.Sin((u * 26f + (Noise.Fbm(u * 2f, v * 0.5f) * 2.5f)) * Mathf.PI) * 0.5f + 0.5f, 3f) * 0.04f,
            SSide => SideRelief(
                Mathf.Lerp(sideBounds.x, sideBounds.z, u),
                Mathf.Lerp(sideBounds.y, sideBounds.w, v)),
            SBack => BackRelief(u, v),
            SApron => ApronRelief(u, v),
            SCushion => Noise.Fbm(u * 30f, v * 30f) * 0.25f,
            STrim => Mathf.Abs(Mathf.Sin((u * 8f + (v * 40f)) * Mathf.PI)),
            SIce => 1f - (Mathf.Clamp01((0.018f - IceCracks(u, v, out _)) / 0.018f) * 0.25f),
            SIceDeep => Swirl(u, v) * 0.3f,
            SFrost => Noise.Fbm(u * 12f, v * 12f) * 0.4f,
            SFur => FleeceLocks(u, v) * 0.7f + (Noise.Fbm(u * 40f, v * 40f) * 0.3f),
            _ => -1f
        };
    }

    // the painted zone's notched chain border
    private static float RuneHeight(float u, float v)
    {
        var dx = Mathf.Abs(u - 0.5f);
        // Border from the inside out: a 0.45 ledge, a 0.2 notch from 0.36 to 0.4, then a 0.6 outer
        // rim.
        if (dx > 0.36f && dx < 0.4f)
        {
            return 0.2f;
        }

        if (dx >= 0.4f)
        {
            return 0.6f;
        }

        if (dx > 0.33f)
        {
            return 0.45f;
        }

        // Raised where RuneBand's red channel exceeds plain gold's by more than 5%.
        return RuneBand(u, v).r > PolishedGold(u, v, 1f).r * 1.05f ? 1f : 0.45f;
    }

    /// <summary>
    ///     Tangent-space normal map for a throne slot (null = flat plane, e.g. water).
    /// </summary>
    public static Color[] Normals(int kind, int slot, float strength = 6f)
    {
        // Probes the relief at the tile centre; a negative value means the slot has no relief, so
        // no map is built.
        if (Height(kind, slot, 0.5f, 0.5f) < 0f)
        {
            return null;
        }

        var n = SizeFor(kind);
        var h = new float[n * n];
        for (var y = 0; y < n; y++)
        {
            for (var x = 0; x < n; x++)
            {
                h[(y * n) + x] = Height(kind, slot, x / (float)n, y / (float)n);
            }
        }

        var c = new Color[n * n];
        for (var y = 0; y < n; y++)
        {
            for (var x = 0; x < n; x++)
            {
                // Neighbours wrap around the edges so the slopes, and the lighting, match across
                // tile seams.
                var dx = h[y * n + ((x + 1) % n)] - h[y * n + ((x - 1 + n) % n)];
                var dy = h[((y + 1) % n * n) + x] - h[((y - 1 + n) % n * n) + x];
                // Height steps shrink as n grows, so the strength is scaled by n/256 to keep the
                // tilt similar at any size; at n = 512 and strength 6, k = 12.
                var k = strength * n / 256f;
                var nrm = new Vector3(-dx * k, -dy * k, 1f).normalized;
                // Packs each normal component from [-1, 1] into the [0, 1] colour range.
                c[(y * n) + x] = new Color(nrm.x * 0.5f + 0.5f, (nrm.y * 0.5f) + 0.5f, (nrm.z * 0.5f) + 0.5f, 1f);
            }
        }

        return c;
    }

    /// <summary>Dark oxblood felt with a soft diamond nap.</summary>
    private static Color Velvet(float u, float v)
    {
        var nap = Noise.Fbm(u * 30f, v * 30f);
        var weave = Mathf.Abs(Mathf.Sin((u + v) * 12f)) * Mathf.Abs(Mathf.Sin((u - v) * 12f));
        var c = Color.Lerp(new Color(0.36f, 0.03f, 0.05f), new Color(0.62f, 0.08f, 0.1f), nap);
        return c * (0.8f + (0.3f * Mathf.Pow(weave, 0.3f)));
    }

    /// <summary>Faceted jewel: a 4-fold radial fan inside a lit domed rim.</summary>
    private static Color Gem(float u, float v, Color hue)
    {
        var fan = Mathf.Abs(Mathf.Sin(Mathf.Atan2(v - 0.5f, u - 0.5f) * 4f)) * 0.6f + 0.4f;
        var rim = Mathf.Sqrt(((u - 0.5f) * (u - 0.5f)) + ((v - 0.5f) * (v - 0.5f)));
        // rim peaks at about 0.707 in the corners, so the blend weight never goes negative.
        return Color.Lerp(hue * 0.4f, Color.Lerp(hue, Color.white, 0.35f), fan * (1f - rim));
    }
}
