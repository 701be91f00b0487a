/*
 * Computes per-pixel colour, height and emission values for throne textures, and builds throne
 * meshes from tubes, boxes and leaves. The colour path (ChariotPixel → GolemStone/Pelt) and the
 * height path (ChariotHeight) sample the same pattern functions at the same (u, v), so shading and
 * relief line up. Kinds 4 and 5 are stone kinds, and kind 4 uses variant 1. Their slots 5 and 6
 * glow, and Emission fills the matching maps. Build picks a mesh builder by kind. The forest
 * builders change the MeshData ridge and subdivision settings between part calls, so call order
 * decides which parts are ridged. Crown rebuilds any bough from its index and a grow value, which
 * lets Foliage and CrownSpots recompute the same boughs.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LoreAccurateDemigods
{
    internal static partial class ThroneArt
    {
        // relief pattern per stone slot, shared by colour and height; returns the carve depth factor
        private static float GolemCarve(int slot, float u, float v)
        {
            // Slots 0 and 4 share the dome pattern. Slot 1 is diamond basins, slot 2 is wavy
            // bands, and slot 3 and any other slot get a flat 0.6.
            switch (slot)
            {
                case 0: case 4:
                {
                    // staggered rows of raised domes with a rippled cap
                    float cx = u * 6f, cy = v * (24 / 3f);
                    // Domes sit on a grid of 6 columns across u and 8 rows across v. Odd
                    // rows are shifted half a column, so the domes are staggered.
                    float cyGap = Mathf.Floor(cy);
                    // col keeps the highest dome reached at this point. It stays 0 in the gaps
                    // between domes.
                    float col = 0;
                    // The row and column neighbours are searched too. A dome's half-width is 0.62
                    // of a column and 0.8 of a row, so a dome from a neighbouring cell can cover
                    // this point.
                    for (int dr = -1; dr <= 1; dr++)
                    {
                        int r = Mathf.FloorToInt(cyGap) + dr;
                        // (r & 1) still reads parity correctly for r = -1, because two's
                        // complement gives 1, so the shifted rows keep alternating across zero.
                        float off = (r & 1) == 0 ? 0 : 0.5f;
                        int c0 = Mathf.FloorToInt(cx - off);
                        for (int dc = -1; dc <= 1; dc++)
                        {
                            float colCx = c0 + dc + off + 0.5f, colCy = r + 0.55f;
                            float nu = (cx - colCx) / 0.62f, nv = (cy - colCy) / 0.8f;
                            // d is 1 at the dome centre and falls to 0 on the ellipse edge. For
                            // example, cx 0.31 columns from the centre gives nu = 0.5, and on the
                            // centre row d = 0.75.
                            float d = 1f - nu * nu - nv * nv;
                            if (d <= 0) continue;
                            float cap = 0.88f + 0.12f * Mathf.Sin((nu * 3.5f + nv * nv * 2f) * Mathf.PI * 2f);
                            // The dome from the row below is scaled by 0.82, the own row by 0.91
                            // and the row above by 1.0. Where domes overlap, the upper row's dome
                            // wins the Max, so the rows look stacked.
                            float contour = Mathf.Sqrt(d) * cap * (0.82f + (dr + 1) * 0.09f);
                            col = Mathf.Max(col, contour);
                        }
                    }
                    return col;
                }
                case 1:
                {
                    // two tiers of diagonal basins, each with a recessed rim ledge
                    float t0 = (u + v) * 4f, t1 = (u - v) * 4f;
                    // c0 and c1 are the fractional positions across the two diagonal families,
                    // which repeat four times per unit of u + v and u − v.
                    float c0 = t0 - Mathf.Floor(t0), c1 = t1 - Mathf.Floor(t1);
                    // d0 and d1 are triangle waves: 1 at a diamond's centre line and 0 on its
                    // seam. The basin rises over the band of d from 0.42 to 0.58.
                    float d0 = 1f - Mathf.Abs(c0 - 0.5f) * 2f, d1 = 1f - Mathf.Abs(c1 - 0.5f) * 2f;
                    float basin0 = Mathf.SmoothStep(0f, 1f, (d0 - 0.42f) / 0.16f);
                    float basin1 = Mathf.SmoothStep(0f, 1f, (d1 - 0.42f) / 0.16f);
                    // recessed inner rim ledge where the basin wall rises to the seam
                    basin0 *= 1f - 0.35f * Mathf.Clamp01(1f - Mathf.Abs(d0 - 0.9f) / 0.05f);
                    basin1 *= 1f - 0.35f * Mathf.Clamp01(1f - Mathf.Abs(d1 - 0.9f) / 0.05f);
                    // The parity of the two diagonal cell indices makes a checkerboard. In each
                    // cell one family keeps its full basin, and the other is cut to 62% and faded
                    // out wherever the first one is high.
                    float col1 = ((Mathf.FloorToInt(t0) + Mathf.FloorToInt(t1)) & 1) == 0
                        ? Mathf.Max(basin0, basin1 * 0.62f * (1f - basin0))
                        : Mathf.Max(basin1, basin0 * 0.62f * (1f - basin1));
                    // A floor of 0.12 keeps the seams from reaching zero carve.
                    return 0.12f + 0.88f * col1;
                }
                case 2:
                {
                    // |sin| gives 20 crests per unit of v. The band is shifted along v by up to
                    // 0.15 in two waves across u, so the lines ripple.
                    float sg = Mathf.Abs(Mathf.Sin((v * 20f + 0.15f * Mathf.Sin(u * Mathf.PI * 2f * 2f)) * Mathf.PI));
                    // Raising to the power 0.45 widens the crests and narrows the troughs. The
                    // result lies between 0.25 and 1.
                    return 0.25f + 0.75f * Mathf.Pow(sg, 0.45f);
                }
                default:
                    return 0.6f;
            }
        }
        private static Color GolemStone(int variant, int slot, float u, float v)
        {
            Color c = GolemStoneBase(variant, slot, u, v);
            float carve = GolemCarve(slot, u, v);
            // Slot 3 keeps its base colour. Slot 2 is shaded between 0.78 and 1.04, and
            // every other slot between 0.6 and 1.06.
            c *= slot == 3 ? 1.0f : slot == 2 ? Mathf.Lerp(0.78f, 1.04f, carve)
                : Mathf.Lerp(0.6f, 1.06f, carve);
            // Multiplying a Color by a float scales alpha as well, so alpha is set back to opaque
            // here.
            c.a = 1f;
            return c;
        }
        /// <summary>
        /// Variant 0 and every other variant each have their own colour pair per slot. The last
        /// argument passes the slot on to CutStone.
        /// </summary>
        private static Color GolemStoneBase(int variant, int slot, float u, float v)
        {
            switch (slot)
            {
                case 0:
                    return variant == 0
                        ? CutStone(new Color(0.40f, 0.43f, 0.52f), new Color(0.62f, 0.66f, 0.76f), u, v, 0)
                        : CutStone(new Color(0.62f, 0.61f, 0.57f), new Color(0.86f, 0.85f, 0.8f), u, v, 0);
                case 1:
                    return variant == 0
                        ? CutStone(new Color(0.50f, 0.42f, 0.47f), new Color(0.72f, 0.63f, 0.66f), u, v, 1)
                        : CutStone(new Color(0.46f, 0.50f, 0.58f), new Color(0.66f, 0.71f, 0.8f), u, v, 1);
                case 2:
                {
                    Color c = variant == 0
                        ? CutStone(new Color(0.70f, 0.62f, 0.48f), new Color(0.92f, 0.85f, 0.70f), u, v, 2)
                        : CutStone(new Color(0.20f, 0.19f, 0.22f), new Color(0.36f, 0.34f, 0.38f), u, v, 2);
                    // Fine banding along v at 48 radians per unit, about 7.6 cycles, shades
                    // between 0.86 and 1.02.
                    c *= 0.94f + 0.08f * Mathf.Sin(v * 48f);
                    c.a = 1f;
                    return c;
                }
                case 3:
                    return variant == 0
                        ? CutStone(new Color(0.17f, 0.17f, 0.21f), new Color(0.30f, 0.30f, 0.36f), u, v, 3)
                        : CutStone(new Color(0.30f, 0.30f, 0.34f), new Color(0.44f, 0.44f, 0.50f), u, v, 3);
                default:
                    // Unknown slots recurse once with slot 0. That call hits case 0, so the
                    // recursion always ends.
                    return GolemStoneBase(variant, 0, u, v);
            }
        }
        private static Color Pelt(float u, float v)
        {
            // PeltLocks is shared with PeltHeight, so the dark grooves in colour match the low
            // points in height.
            PeltLocks(u, v, out float lockK, out float strands);
            Color fur = Color.Lerp(new Color(0.30f, 0.25f, 0.20f), new Color(0.58f, 0.50f, 0.41f),
                                   Noise.Fbm(u * 2f, v * 1.2f, 4));
            // The strand grain sets brightness between 0.8 and 1.0, and the lock shape scales it
            // from 0.55 at the gaps to 1.05 on the lock crests.
            fur *= (0.8f + 0.20f * strands) * Mathf.Lerp(0.55f, 1.05f, lockK);
            fur.a = 1f;
            return fur;
        }
        // fur locks (lockK) with fine strand grain (strands)
        private static void PeltLocks(float u, float v, out float lockK, out float strands)
        {
            // lx sets about seven locks across u, with their edges bent sideways by noise.
            float lx = u * 7f + Noise.Fbm(u * 1.5f, v * 0.8f, 4) * 2.2f;
            // Half a sine over each lock's fraction makes an arch from 0 to 1. Scaling by 1.3 and
            // clamping flattens the crest, and the square root rounds the shoulders.
            lockK = Mathf.Sqrt(Mathf.Clamp01(Mathf.Sin((lx - Mathf.Floor(lx)) * Mathf.PI) * 1.3f));
            strands = Mathf.Abs(Mathf.Sin((u * 46f + Noise.Fbm(u * 3f, v * 1.5f, 4) * 5f) * Mathf.PI));
        }
        private static float PeltHeight(float u, float v)
        {
            PeltLocks(u, v, out float lockK, out float strands);
            // The height is weighted 0.70 for locks, 0.20 for strands and 0.1 for fine noise.
            return lockK * 0.70f + strands * 0.20f + Noise.Fbm(u * 30f, v * 12f, 4) * 0.1f;
        }
        // glowing sigil runes set into the rune plate
        private static float RunePlateGlow(float u, float v)
        {
            // The plate is split into 4 columns × 2 rows of glyph cells. The clamp keeps u = 1 or
            // v = 1 in the last cell instead of indexing past it.
            int cx = Mathf.Clamp(Mathf.FloorToInt(u * 4), 0, 3), cy = Mathf.Clamp(Mathf.FloorToInt(v * 2), 0, 1);
            float lu = u * 4 - cx, lv = v * 2 - cy;
            // Local coordinates are stretched about the cell centre so the glyph fills 72% of the
            // width and 80% of the height. For example, lu = 0.14 maps to x = 0.
            Vector2 p = new Vector2((lu - 0.5f) / 0.72f + 0.5f, (lv - 0.5f) / 0.8f + 0.5f);
            // The glyph is chosen from the cell index, wrapping when GolemRunes has fewer than
            // eight entries.
            float[] sig = GolemRunes[(cy * 4 + cx) % GolemRunes.Length];
            float best = 9f;
            // Each group of four floats is one stroke (x1, y1, x2, y2), and a leftover group
            // shorter than four is ignored. With no strokes, best stays 9 and both glow terms
            // clamp to 0.
            for (int i = 0; i + 3 < sig.Length; i += 4)
            {
                // y is doubled on both endpoints and on the sample point. A cell is half as wide
                // in u as it is tall in v, so this makes distances equal in both directions.
                Vector2 a = new Vector2(sig[i], sig[i + 1] * 2f), b = new Vector2(sig[i + 2], sig[i + 3] * 2f);
                Vector2 pp = new Vector2(p.x, p.y * 2f);
                // t projects the point onto the segment and is clamped so the endpoints cap it.
                // The 1e-5 floor avoids dividing by zero on a zero-length stroke.
                float t = Mathf.Clamp01(Vector2.Dot(pp - a, b - a) / Mathf.Max(1e-5f, (b - a).sqrMagnitude));
                best = Mathf.Min(best, (pp - (a + (b - a) * t)).magnitude);
            }
            // The stroke core is 1 out to distance 0.035 and falls to 0 at 0.055. A 0.25 halo
            // fades out by 0.16, so the sum can reach 1.25, and callers clamp it.
            return Mathf.Clamp01((0.055f - best) / 0.02f) + Mathf.Clamp01((0.16f - best) / 0.16f) * 0.25f;
        }

        private static Color GlowColor(int variant) =>
            variant == 0 ? new Color(0.35f, 0.75f, 1f) : new Color(0.55f, 0.88f, 1f);

        private static Color ChariotPixel(int kind, int slot, float u, float v)
        {
            // Kind 4 uses variant 1 and kind 5 uses variant 0.
            if (kind == 5 || kind == 4)
            {
                int variant = kind == 4 ? 1 : 0;
                // Slot 5 is a flat tint, the glow colour moved 40% toward white.
                if (slot == 5) return Color.Lerp(GlowColor(variant), Color.white, 0.4f);
                if (slot == 6)
                {
                    float patch = Mathf.Clamp01(RunePlateGlow(u, v));
                    // The plate's stone is sampled at shifted, stretched coordinates (u·1.6 + 0.3,
                    // v·0.8), then blended toward a whitened glow by the rune glow.
                    Color nub = Color.Lerp(GolemStone(variant, 0, u * 1.6f + 0.3f, v * 0.8f),
                                 Color.Lerp(GlowColor(variant), Color.white, 0.35f), patch);
                    nub.a = 1f;
                    return nub;
                }
                // Slots above 4 other than 5 and 6 are clamped to slot 4, which uses the same dome
                // pattern as slot 0.
                return GolemStone(variant, Mathf.Min(slot, 4), u, v);
            }
            switch (slot)
            {
                case 1: return RuneBoard(u, v);
                case 2: return ChariotIron(u, v);
                // Slot 3 samples Oak at triple frequency along u and darkens it to 80%.
                case 3: return Oak(u * 3f + 0.5f, v) * 0.8f;
                case 4: return Pelt(u, v);
                default: return Oak(u, v);
            }
        }

        // emission map for the glowing slots of the stone kinds
        public static Color[] Emission(int kind, int slot)
        {
            // Only slots 5 and 6 of the stone kinds get a map. Every other pair returns null.
            if ((kind != 5 && kind != 4)
                || (slot != 5 && slot != 6)) return null;
            // gold only selects variant 1 of GlowColor.
            bool gold = kind == 4;
            int n = SizeFor(kind);
            Color[] e = new Color[n * n];
            Color blue = GlowColor(gold ? 1 : 0);
            // The map is row-major (index y·n + x). It samples at x/n, so the last pixel sits at
            // (n−1)/n and not at 1.
            for (int y = 0; y < n; y++) for (int x = 0; x < n; x++)
            {
                // Slot 5 glows at full strength everywhere. Slot 6 glows only along the rune
                // strokes, using the same function as the colour and height paths.
                float g = slot == 5 ? 1f : Mathf.Clamp01(RunePlateGlow((float)x / n, (float)y / n));
                Color a = blue * g;
                a.a = 1f;
                e[y * n + x] = a;
            }
            return e;
        }
        private static float ChariotHeight(int kind, int slot, float u, float v)
        {
            if (kind == 5 || kind == 4)
            {
                // Slot 5 and any slot above 6 return −1, the same value the non-stone default
                // returns.
                if (slot == 5) return -1f;
                // Height runs from 0.8 on bare plate down to 0.1 where the glow is full, so the
                // runes are sunk into the plate.
                if (slot == 6) return 0.8f - Mathf.Clamp01(RunePlateGlow(u, v)) * 0.70f;
                if (slot > 4) return -1f;
                // Slots 0 to 4 reuse GolemCarve, so the relief follows the shading in GolemStone.
                // StoneGrain adds a small 0.08 term.
                return GolemCarve(slot, u, v) * 0.85f + StoneGrain(u, v, slot) * 0.08f;
            }
            switch (slot)
            {
                case 0: return OakGrain(u, v) * 0.07f;
                // Where RuneCut falls below 0.06, the height is 0. Everywhere else it is
                // raised 0.6 plus grain, so carved grooves sit 0.6 below the board.
                case 1: return RuneCut(u, v) < 0.06f ? 0f : OakGrain(v * 0.5f + 0.3f, u * 0.5f) * 0.07f + 0.6f;
                case 4: return PeltHeight(u, v);
                default: return -1f;
            }
        }

        // non-finite vertices stretch every triangle that references them:
        // zero them and report how many were found
        public static int Sanitize(MeshData m)
        {
            int n = 0;
            for (int i = 0; i < m.Vertices.Count; i++)
            {
                Vector3 v = m.Vertices[i];
                // A component is rejected if it is NaN or either infinity. Such a vertex is moved
                // to the origin and counted.
                if (float.IsNaN(v.x) || float.IsNaN(v.y) || float.IsNaN(v.z)
                    || float.IsInfinity(v.x) || float.IsInfinity(v.y) || float.IsInfinity(v.z))
                {
                    m.Vertices[i] = Vector3.zero;
                    ++n;
                }
            }
            return n;
        }

        public static MeshData Build(int kind, out Vector3 seat, out Vector3 bodySize, out Vector3 bodyCenter)
        {
            // Kind 1 and kind 2 have their own builders. Every other kind, stone kinds included,
            // gets the forest throne.
            switch (kind)
            {
                case 1:
                    return BuildAsgard(out seat, out bodySize, out bodyCenter);
                case 2:
                    return BuildSea(out seat, out bodySize, out bodyCenter);
                default:
                    return BuildForest(out seat, out bodySize, out bodyCenter);
            }
        }

        /// <summary>
        /// Rotates about the Y axis by yaw in degrees. For example, at 90° the point (1, 0, 0)
        /// becomes (0, 0, −1).
        /// </summary>
        private static Vector3 Rot(Vector3 v, float yawDeg)
        {
            float a = yawDeg * Mathf.Deg2Rad;
            return new Vector3(v.x * Mathf.Cos(a) + v.z * Mathf.Sin(a), v.y,
                               -v.x * Mathf.Sin(a) + v.z * Mathf.Cos(a));
        }

        /// <summary>
        /// Makes n evenly spaced radii from 'from' to 'to'. For example, n = 3 from 0.3 to 0.1
        /// gives 0.3, 0.2, 0.1.
        /// </summary>
        private static float[] Taper(int n, float from, float to)
        {
            float[] w = new float[n];
            for (int k = 0; k < n; k++)
            {
                float t = (float)k / (n - 1);
                w[k] = Mathf.Lerp(from, to, t);
            }
            return w;
        }

        private static MeshData BuildForest(out Vector3 seat, out Vector3 bodySize, out Vector3 bodyCenter)
        {
            MeshData m = new MeshData { BarkTile = BarkTileSize, BarkSlot = 0 };
            // seat, bodySize and bodyCenter are fixed numbers for this throne, not measured from
            // the mesh.
            seat = new Vector3(0f, 0.55f, 0.08f);
            bodySize = new Vector3(1.60f, 2.30f, 1.40f);
            bodyCenter = new Vector3(0f, 1.15f, -0.18f);
            Vector3 hubPos = new Vector3(0f, 0f, -0.22f);
            // These settings stay in force for the Lathe and Tube calls that follow, until they
            // are changed below.
            m.Subdivide = 2;
            m.RidgeDepth = 0.16f;
            m.RidgeCount = 9f;
            m.Lathe(0, hubPos, new[]
            {
                new Vector2(0.86f, -0.05f), new Vector2(0.75f, 0.08f), new Vector2(0.67f, 0.22f),
                new Vector2(0.63f, 0.38f), new Vector2(0.62f, 0.49f)
            }, 44, 1.3f, 0.1f, 3, 0f);
            Vector3[] hub = new Vector3[]
            {
                new Vector3(0.02f, -0.02f, -0.74f),
                new Vector3(-0.03f, 0.70f, -0.76f),
                new Vector3(0.04f, 1.30f, -0.74f),
                new Vector3(-0.02f, 1.80f, -0.76f),
                new Vector3(0f, 2.12f, -0.74f),
            };
            // The back column goes up to y = 2.12 at z ≈ −0.75, and its radius narrows from 0.62
            // to 0.43.
            m.Tube(0, hub, new[] { 0.62f, 0.52f, 0.49f, 0.47f, 0.43f }, 36, 1.2f, 0.9f, 0.08f, 5, false);
            // sd takes the values −1 and 1, mirroring each buttress pair across x. The last
            // integer argument differs per side (for example 7 or 9).
            for (int sd = -1; sd <= 1; sd += 2)
            {
                m.Tube(0, new[]
                {
                    new Vector3(sd * 0.62f, -0.03f, -0.22f - 0.2f),
                    new Vector3(sd * 0.56f, 0.45f, -0.22f - 0.28f),
                    new Vector3(sd * 0.47f, 1.10f, -0.22f - 0.38f)
                }, new[] { 0.30f, 0.22f, 0.12f }, 18, 1f, 1f, 0.1f, 8 + sd, false);
                m.Tube(0, new[]
                {
                    new Vector3(sd * 0.56f, 0.30f, -0.18f),
                    new Vector3(sd * 0.58f, 0.75f, -0.30f),
                    new Vector3(sd * 0.50f, 1.30f, -0.22f - 0.23f)
                }, new[] { 0.24f, 0.22f, 0.12f }, 16, 1f, 1f, 0.1f, 12 + sd, true);
            }
            // seat boards are plain boxes without ridges
            m.RidgeDepth = 0f;
            m.Box(1, new Vector3(0f, 0.51f, 0.05f), Vector3.right, Vector3.up,
                  new Vector3(1f, 0.1f, 0.78f), 1f);
            // boardRim is passed to ForestDetails as well as to Slab, so both use the same
            // back-board outline.
            Vector2[] boardRim = Arch(0.5f, 1.45f, 0.42f, 14);
            m.Slab(2, 1, new Vector3(0f, 0.57f, -0.22f), Vector3.right, Vector3.up,
                   boardRim, 0.12f);
            // twin armrests: bent arm, grip knob, front strut, side struts and a coiled rib
            m.RidgeDepth = 0.14f;
            for (int s = -1; s <= 1; s += 2)
            {
                Vector3[] arm = new Vector3[]
                {
                    new Vector3(s * 0.30f, 1.21f, -0.66f),
                    new Vector3(s * 0.55f, 0.91f, -0.30f),
                    new Vector3(s * 0.56f, 0.85f, 0.05f),
                    new Vector3(s * 0.55f, 0.85f, 0.30f),
                    new Vector3(s * 0.55f, 0.80f, 0.42f),
                };
                m.Tube(0, arm, new[] { 0.27f, 0.17f, 0.125f, 0.12f, 0.10f }, 16, 1f, 1.2f, 0.12f, 20 + s, true);
                Vector3 panel = new Vector3(s * 0.55f, 0.81f, 0.43f);
                m.Lump(0, panel, new Vector3(0.13f, 0.12f, 0.12f), 0.35f, 24 + s, 7, 10);
                // front strut from the floor up under the arm
                m.Tube(0, new[]
                {
                    new Vector3(s * 0.78f, -0.03f, -0.36f),
                    new Vector3(s * 0.66f, 0.25f, -0.26f),
                    new Vector3(s * 0.58f, 0.60f, -0.12f),
                    new Vector3(s * 0.55f, 0.81f, -0.02f),
                }, new[] { 0.22f, 0.13f, 0.11f, 0.13f }, 14, 1f, 1.2f, 0.12f, 26 + s, true);
                for (int j = 0; j < 3; j++)
                {
                    float z = -0.32f + j * 0.14f;
                    Vector3 top = new Vector3(s * 0.54f, 0.85f - j * 0.02f, z);
                    Vector3 bottom = new Vector3(s * 0.47f, 0.43f, z - 0.08f);
                    // The strut's midpoint is pushed 0.06 outward on its own side, so each strut
                    // bows away from the seat.
                    Vector3 bend = (top + bottom) * 0.5f + new Vector3(s * 0.06f, 0f, 0.02f);
                    m.Tube(0, new[] { top, bend, bottom }, new[] { 0.055f, 0.04f, 0.07f }, 8, 1f, 1.5f, 0.15f, 40 + j * 3 + s, true);
                }
                List<Vector3> ribPath = new List<Vector3>();
                // The rib winds 1.6 turns around the arm line in 17 points. The first half runs
                // from arm[1] to arm[2], and the second half from arm[2] to arm[4].
                for (int seg = 0; seg <= 16; ++seg)
                {
                    float w = (float)seg / 16f;
                    Vector3 o = w < 0.5f ? Vector3.Lerp(arm[1], arm[2], w / 0.5f) : Vector3.Lerp(arm[2], arm[4], (w - 0.5f) / 0.5f);
                    // The left side starts 1.5 rad later in phase. Multiplying cos by s below
                    // mirrors the winding direction.
                    float ang = w * Mathf.PI * 2f * 1.6f + (s > 0 ? 0 : 1.5f);
                    float rr = Mathf.Lerp(0.15f, 0.11f, w);
                    ribPath.Add(o + new Vector3(Mathf.Cos(ang) * rr * s, Mathf.Sin(ang) * rr, 0));
                }
                // An extra first point just off arm[0] makes the rib start at the root of the arm,
                // so the path has 18 points.
                ribPath.Insert(0, arm[0] + new Vector3(s * 0.05f, -0.05f, 0.05f));
                m.Tube(0, ribPath.ToArray(), Fill(ribPath.Count, 0.04f), 7, 1f, 2f, 0.12f, 50 + s, true);
                m.Moss(3, new Vector3(s * 0.66f, 0.87f, -0.08f), new Vector3(s, 1, 0), 0.08f, 30 + s * 3);
            }
            ForestDetails(m, 0.55f, boardRim, hubPos);
            // The settings are reset to 0 ridge depth and subdivision 1 so the returned mesh does
            // not carry the forest settings.
            m.RidgeDepth = 0f;
            m.Subdivide = 1;
            return m;
        }

        // the throne tree: roots, ten boughs with side twigs and a leaf canopy.
        // grow 0 is a bare trunk, 1 full growth; leaves defaults to grow
        public static MeshData ForestGrowth(float grow, float leaves = -1)
        {
            // A negative leaves value, including the default −1, means the foliage scale follows
            // grow.
            if (leaves < 0) leaves = grow;
            MeshData m = new MeshData { Subdivide = 2, RidgeDepth = 0.16f, RidgeCount = 9f, BarkTile = BarkTileSize, BarkSlot = 0 };
            Vector3 hubPos = new Vector3(0f, 0f, -0.22f);
            float rootYaw = 34f;
            int n = 0;
            // Roots are placed from 34° while yaw is below 326°, stepping a noise-chosen 15° to
            // 36°. The root count therefore varies, and the arc around 0° is left without roots.
            while (rootYaw < 326f)
            {
                Root(m, hubPos, rootYaw, n, grow);
                rootYaw += Mathf.Lerp(15f, 36f, Noise.Rand(n, 70));
                n++;
            }
            for (int i = 0; i < CrownBoughs; i++)
            {
                Crown(i, grow, out Vector3[] path, out Vector3[] twig, out Vector3 dir, out Vector3 fork,
                      out bool forked, out float thick);
                Vector3 crotch = path[0];
                // Each bough tapers from its own thickness down to 0.025 at the tip.
                m.Tube(0, path, Taper(path.Length, thick, 0.025f), 12, 1f, 1.2f, 0.12f, i * 11, false);
                m.Lump(0, crotch + dir * 0.05f,
                       new Vector3(thick * 1.3f, thick * 1.1f, thick * 1.3f), 0.3f, 300 + i, 7, 10);
                float geomT = forked ? 1f : Mathf.Max(grow, 0.001f); // keep degenerate-free
                // An unforked twig's thickness shrinks with grow. The same floor as geomT keeps it
                // from reaching exactly zero.
                m.Tube(0, twig, Taper(twig.Length, thick * 0.4f * geomT, 0.012f), 8, 1f, 1.2f, 0.1f, i * 13, false);
                LeafTuft(m, twig[twig.Length - 1], fork, 3, i + 500, forked ? 1f : grow);
                // Some boughs, chosen by Noise.Rand(i, 20) > 0.3, get a full-size tip tuft at any
                // growth. The rest scale it with grow.
                LeafTuft(m, path[path.Length - 1], dir, 4 + (int)(Noise.Rand(i, 26) * 3), i + 600,
                         Noise.Rand(i, 20) > 0.3f ? 1f : grow);
            }
            // Ridges and subdivision are turned off before Foliage so the leaf geometry is added
            // without them.
            m.RidgeDepth = 0f;
            m.Subdivide = 1;
            Foliage(m, grow, leaves);
            return m;
        }

        // leaf clusters along each bough; which spots carry leaves is decided
        // from the full-grown crown so the choice holds in every season
        private static void Foliage(MeshData m, float grow, float leaves)
        {
            for (int i = 0; i < CrownBoughs; i++)
            {
                // Spots are tested on the full-grown bough but anchored on the current one, so a
                // spot keeps or drops its leaves the same way at every grow value.
                Crown(i, 1f, out Vector3[] fullPath, out Vector3[] fullTwig, out _, out _, out _, out _);
                Crown(i, grow, out Vector3[] path, out Vector3[] twig, out Vector3 dir, out Vector3 fork,
                      out _, out _);
                int nT = path.Length - 1;
                // Three interior points, the tip and −1 for the side twig. For example, if path
                // has 7 points, nT = 6 and the indices are 2, 3, 4 and 6.
                int[] geoms = { nT * 2 / 5, nT * 3 / 5, nT * 4 / 5, nT, -1 };
                for (int gi = 0; gi < geoms.Length; gi++)
                {
                    bool isSide = geoms[gi] < 0;
                    Vector3 surf = isSide ? fullTwig[fullTwig.Length - 1] : fullPath[geoms[gi]];
                    if (surf.z > -0.15f) continue; // only spots toward the back carry the canopy
                    Vector3 anchor = isSide ? twig[twig.Length - 1] : path[geoms[gi]];
                    Vector3 outward = isSide ? fork : dir;
                    int salt = i * 97 + gi * 31 + 1000;
                    bool dense = gi == 3; // the bough tip gets a denser cluster
                    float radius = (0.34f + Noise.Rand(salt, 1) * 0.16f) * (dense ? 1.3f : 1f);
                    int count = 34 + (int)(Noise.Rand(salt, 2) * 12) + (dense ? 10 : 0);
                    // The cluster centre is pushed outward by 30% of the radius and up by 25%.
                    Vector3 center = anchor + outward * (radius * 0.3f) + Vector3.up * (radius * 0.25f);
                    for (int l = 0; l < count; l++)
                    {
                        int ls = salt * 53 + l * 7;
                        float az = Noise.Rand(ls, 3) * Mathf.PI * 2f;
                        // Subtracting 0.35 before scaling biases the elevation upward, so more
                        // leaves sit above the centre than below.
                        float el = (Noise.Rand(ls, 4) - 0.35f) * Mathf.PI * 0.8f;
                        // The vertical part is scaled by 0.6, which flattens each cluster into a
                        // wide dome.
                        Vector3 rd = new Vector3(Mathf.Cos(az) * Mathf.Cos(el), Mathf.Sin(el) * 0.6f, Mathf.Sin(az) * Mathf.Cos(el));
                        float rr = radius * Mathf.Pow(Noise.Rand(ls, 5), 0.6f); // mass concentrates at core
                        // The offset is scaled by leaves, so at leaves = 0 every leaf collapses
                        // onto the cluster centre.
                        Vector3 lp = center + rd * (rr * leaves);
                        Vector3 wide = rd * 0.9f + outward * 0.2f + new Vector3(Noise.Rand(ls, 6) - 0.5f, -0.25f, Noise.Rand(ls, 7) - 0.5f) * 0.5f;
                        Vector3 axis = wide.normalized;
                        // The double cross product keeps only the part of (up + rd·0.5) that lies
                        // square to axis. This gives the leaf's width direction.
                        wide = Vector3.Cross(axis, Vector3.Cross(Vector3.up + rd * 0.5f, axis));
                        Vector3 across = wide.normalized;
                        // If that vector is parallel to axis, the cross product is zero and
                        // normalizes to zero, so up is used instead.
                        if (across.sqrMagnitude < 0.5f) across = Vector3.up;
                        float len = (0.2f + Noise.Rand(ls, 8) * 0.12f) * leaves; // grows from a bud
                        m.Leaf(4, lp, axis, across, len, 0.45f, 0.2f, 2);
                    }
                }
            }
        }

        private static void Crown(int i, float grow, out Vector3[] path, out Vector3[] twig, out Vector3 dir,
            out Vector3 fork, out bool forked, out float thick)
        {
            // Grown boughs are up to 1.9 times longer.
            float stretch = Mathf.Lerp(1f, 1.9f, grow);
            // span spreads the boughs evenly from about −0.5 to 0.5 across x by index, with a
            // little jitter. For example, i = 0 without jitter gives −0.5, and i = 9 gives 0.5.
            float span = (i + (Noise.Rand(i, 0) - 0.5f) * 0.8f) / 9f - 0.5f;
            // Each bough starts near y = 1.85 and z = −0.72, around the top of the back column
            // built in BuildForest.
            Vector3 knuckle = new Vector3(span * 0.8f, 1.85f + Noise.Rand(i, 1) * 0.22f,
                                          -0.72f + (Noise.Rand(i, 2) - 0.5f) * 0.30f);
            float reach = (0.8f + Noise.Rand(i, 3) * 1f) * stretch;
            // grown boughs spread less and rise more steeply
            float splay = Mathf.Lerp(1f, 0.7f, grow);
            dir = new Vector3((span * 1.6f + (Noise.Rand(i, 21) - 0.5f) * 0.4f) * splay, Mathf.Lerp(1f, 1.5f, grow),
                              (Noise.Rand(i, 4) - 0.6f) * 0.7f * splay).normalized;
            path = Branch(knuckle, dir, reach, 7, 0.45f, i);
            thick = (0.15f + Noise.Rand(i, 22) * 0.08f) * Mathf.Lerp(1f, 1.3f, grow);
            forked = Noise.Rand(i, 5) > 0.4f;
            // The twig sprouts from path[2], path[3] or path[4], so path must have at least five
            // points.
            Vector3 mid = path[2 + (int)(Noise.Rand(i, 23) * 3)];
            // The twig direction leans against the bough's sideways direction (−dir.x·0.5) and
            // keeps its up component at 0.8 before normalizing.
            fork = new Vector3(-dir.x * 0.5f + (Noise.Rand(i, 6) - 0.5f) * 1.2f, 0.8f, dir.z + (Noise.Rand(i, 24) - 0.3f)).normalized;
            // An unforked twig's length scales with grow, so it grows in from nothing. The Max
            // below keeps the length from reaching zero.
            float fl = reach * (0.35f + Noise.Rand(i, 25) * 0.25f) * (forked ? 1f : grow);
            twig = Branch(mid, fork, Mathf.Max(fl, 0.001f), 5, 0.35f, i + 40);
        }

        /// <summary>
        /// Returns three spots per full-grown bough: its tip and a point two-thirds along, both
        /// paired with the bough direction, and its twig tip paired with the fork direction.
        /// </summary>
        public static List<KeyValuePair<Vector3, Vector3>> CrownSpots()
        {
            List<KeyValuePair<Vector3, Vector3>> spots = new List<KeyValuePair<Vector3, Vector3>>();
            for (int i = 0; i < CrownBoughs; i++)
            {
                Crown(i, 1f, out Vector3[] path, out Vector3[] twig, out Vector3 dir, out Vector3 fork,
                      out _, out _);
                spots.Add(new KeyValuePair<Vector3, Vector3>(path[path.Length - 1], dir));
                spots.Add(new KeyValuePair<Vector3, Vector3>(path[path.Length * 2 / 3], dir));
                spots.Add(new KeyValuePair<Vector3, Vector3>(twig[twig.Length - 1], fork));
            }
            return spots;
        }
    }
}
