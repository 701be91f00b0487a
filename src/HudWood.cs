/*
 * Generates RGBA float bitmaps for shaped frames and for the backings that sit inside them. Frame
 * paints a bevelled wood ring from a signed distance function, then uses Over to layer metal props
 * and each god's ornaments on top, in order, so each layer covers the ones before it. Interior
 * paints the dark, scratched fill, and InteriorShare reports its width. Both methods share
 * ShapeDist, OuterOf and the band sizes, so the backing's edge always falls under the frame's
 * inner bevel. All randomness comes from a System.Random and a hash-based value noise, both seeded
 * from the arguments, so the same call gives the same picture.
 */
using System;
using UnityEngine;
using static LoreAccurateDemigods.HudPaint;

namespace LoreAccurateDemigods
{
    // Medallion faces and the panel's backing frame. Shapes: 0 = circle,
    // 1 = diamond, 2 = hexagon. Props sit at the frame's corners and edge
    // points. Gilded frames get gold props and engraved marks between the
    // sockets.
    internal static class HudWood
    {
        /// <summary>
        /// Any other shape value falls through to the circle branch in every switch below.
        /// </summary>
        public const int Circle = 0, Diamond = 1, Hex = 2;
        const float SlotOuter = 0.4f, SlotBand = 0.085f;
        /// <summary>
        /// Medallions use one radius for every shape.
        /// </summary>
        const float MedOuter = 0.43f, MedBand = 0.07f;

        // Signed-ish distance from a pixel to the shape's border (negative inside).
        static float ShapeDist(int shape, float x, float y, float r)
        {
            // Folding into one quadrant with Abs makes every shape symmetric about the tile centre
            // (0.5, 0.5).
            float dx = Math.Abs(x - 0.5f), dy = Math.Abs(y - 0.5f);
            switch (shape) {
                // Diamond: the L1 distance times 1/√2 gives the perpendicular distance to an edge,
                // and r is the tip radius. For example, at the centre with r = 0.48 the result is
                // -0.339.
                case Diamond: return (dx + dy - r) * 0.7071f;
                // Hex: the larger of the distances along the x normal and along the 60° normal.
                // Scaling by 0.866 makes r the vertex radius, so the flat sides sit at x = ±0.866r
                // and the vertices fall at 90°, ±30° and so on, matching Vertices.
                case Hex:     return Math.Max(dx, 0.5f * dx + 0.866f * dy) - r * 0.866f;
                // Circle: the exact Euclidean distance.
                default:      return (float)Math.Sqrt(dx * dx + dy * dy) - r;
            }
        }

        static float OuterOf(int shape, bool medallion)
        {
            if (medallion) return MedOuter;
            switch (shape) {
                // For a slot hex, r is the vertex radius, so the flat sides land at about 0.367.
                case Hex:     return 0.424f;
                case Diamond: return 0.48f;
                default:      return SlotOuter;
            }
        }

        // Point on the shape's outer border at a direction, moved outward by
        // `offset` (a negative offset moves it inward).
        static void EdgePoint(int shape, float r, float angle, float offset,
                              out float x, out float y)
        {
            // Bisects along a ray from the centre for the point where ShapeDist changes sign. This
            // assumes the border lies within 0.75 of the centre. After 24 halvings the gap is
            // about 4.5e-8, and lo always stays inside the shape.
            float ax = Cos(angle), ay = Sin(angle);
            float lo = 0f, hi = 0.75f;
            for (int i = 0; i < 24; i++) {
                float m = (lo + hi) * 0.5f;
                if (ShapeDist(shape, 0.5f + ax * m, 0.5f + ay * m, r) < 0f) lo = m; else hi = m;
            }
            // The offset is measured along the ray, so on hex and diamond edges the perpendicular
            // shift is smaller than the offset.
            float f = lo + offset;
            x = 0.5f + ax * f; y = 0.5f + ay * f;
        }

        // The frame's corners / edge midpoints in degrees (math convention).
        static float[] Vertices(int shape)
        {
            switch (shape) {
                // Diamond tips lie on the axes, and the hex has pointed top and bottom. The circle
                // gets the four diagonals.
                case Diamond: return new float[] {  90f,   0f, 270f, 180f };
                case Hex:     return new float[] {  90f,  30f, -30f, -90f, 210f, 150f };
                default:      return new float[] {  45f, 135f, 225f, 315f };
            }
        }

        // Dark and light wood tones per god
        static void WoodColors(int god, out float[] dark, out float[] light)
        {
            // God 1 takes the default tones. Frame blends from dark to light by grain brightness.
            switch (god) {
                case 0:  dark = new float[]{ 0.19f, 0.15f, 0.12f }; light = new float[]{ 0.44f, 0.35f, 0.27f }; break;
                case 2:  dark = new float[]{ 0.20f, 0.13f, 0.07f }; light = new float[]{ 0.50f, 0.35f, 0.18f }; break;
                case 3:  dark = new float[]{ 0.16f, 0.10f, 0.06f }; light = new float[]{ 0.40f, 0.26f, 0.15f }; break;
                default: dark = new float[]{ 0.22f, 0.13f, 0.06f }; light = new float[]{ 0.54f, 0.35f, 0.17f }; break;
            }
        }

        // ------------------------------------------------------------------
        // The slot / medallion frame. A shaped ring of wood with a hole
        // through it, plus its metal props and the god's ornaments.
        // ------------------------------------------------------------------
        internal static Bitmap Frame(int shape, int god, int size, bool medallion, bool gilded = false)
        {
            // The method makes one pass over every pixel for the wood, then composites the props,
            // and then the god's ornaments. This order decides which layer covers which.
            float outer = OuterOf(shape, medallion);
            float band  = medallion ? MedBand : SlotBand;
            // Because gilded changes the seed, a gilded frame also gets different seams and
            // ornament scatter from a plain one.
            int   seed  = shape * 31 + god * 7 + (medallion ? 101 : 0) + (gilded ? 503 : 0);
            var bmp = new Bitmap(size, size);
            float[] dark, light;
            WoodColors(god, out dark, out light);

            var rng = new System.Random(seed);
            // Drawn first from rng. The ice and moss loops draw from the same generator
            // afterwards, so adding or removing a draw anywhere shifts every later ornament.
            float[] rayAngles = { (float)rng.NextDouble() * 360f, (float)rng.NextDouble() * 360f, (float)rng.NextDouble() * 360f };

            // One pixel in tile units, used as the step for the finite-difference normal below.
            float px = 1f / size;
            for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++) {
                float u = (x + 0.5f) / size;
                float v = (y + 0.5f) / size;
                float d = ShapeDist(shape, u, v, outer);
                // The product of two one-pixel ramps: one at the outer border (d = 0) and one at
                // the hole (d = -band). With d = 0 exactly, the outer factor is 0.5.
                float cov = Clamp01(0.5f - d * size) * Clamp01(0.5f + (d + band) * size);
                // A drop-shadow halo outside the border. It starts at 0.5 alpha and fades to zero
                // 0.035 tile away.
                float shade = d > 0f ? Clamp01(1f - d / 0.035f) * 0.5f : 0f;
                if (cov <= 0f && shade <= 0f) continue;

                float t = Clamp01(-d / band);                                   // 0 outer edge, 1 inner bevel
                float ang = (float)Math.Atan2(v - 0.5f, u - 0.5f);
                // The angle times the radius approximates arc length, which keeps the grain
                // spacing steady along the ring.
                float radial = ang * outer;
                float grain = Fbm(radial * 55f, t * 2.5f + seed, seed, 4);
                float streak = 0.5f + 0.5f * (float)Math.Sin(radial * 150f + grain * 7f + t * 5f);
                // This can exceed 1, and Clamp01 on the next line limits the blend.
                float bright = 0.30f + 0.45f * grain + 0.30f * streak * streak;
                float[] c = Mix(dark, light, Clamp01(bright));

                // Degrees in -180..180, so it can be compared with the ray angles through
                // DeltaAngle.
                float pd = (float)(ang * 180 / Math.PI);
                foreach (float ray in rayAngles) {
                    // The angular gap is turned into arc length. Within 0.006 of a seam the wood
                    // darkens, down to 0.45 at its centre: at adr = 0.003 the factor is 0.725.
                    float adr = Math.Abs(DeltaAngle(pd, ray)) * (float)Math.PI / 180f * outer;
                    if (adr < 0.006f) Scale(c, 0.45f + 0.55f * adr / 0.006f);
                }
                // Central differences of ShapeDist give the outward normal, and lit is its
                // normalised dot product with the fixed light direction.
                float fdx = ShapeDist(shape, u + px, v, outer) - ShapeDist(shape, u - px, v, outer);
                float fdy = ShapeDist(shape, u, v + px, outer) - ShapeDist(shape, u, v - px, outer);
                float gl = (float)Math.Sqrt(fdx * fdx + fdy * fdy) + 1e-6f;
                float lit = (fdx * -0.55f + fdy * 0.83f) / gl;                  // light from upper-left
                // Only the outer quarter of the band is lit or shaded, with a gain of 0.4 that
                // fades to zero at t = 0.25.
                if (t < 0.25f) Scale(c, 1f + 0.4f * lit * (1f - t / 0.25f));
                // The inner 28% darkens by up to 45% toward the hole. The lit term is flipped
                // there, so the inner bevel shades opposite to the outer edge.
                if (t > 0.72f) { float b = (t - 0.72f) / 0.28f; Scale(c, (1f - 0.45f * b) * (1f - 0.3f * lit * b)); }
                // A vertical gradient from 0.85 to 1.15 across the tile.
                Scale(c, 0.85f + 0.30f * v);

                int i = (y * size + x) * 4;
                // Alpha joins the ring and the black shadow under it. The colour is divided by ao
                // so it stays straight (not premultiplied). For example, cov 0 with shade 0.3
                // gives black at alpha 0.3.
                float ao = cov + shade * (1f - cov);
                for (int ch = 0; ch < 3; ch++)
                    bmp.Px[i + ch] = ao > 0.0001f ? Clamp01(c[ch]) * cov / ao : 0f;
                bmp.Px[i + 3] = ao;
            }

            // Half the band inward, so the props sit on the ring's middle line.
            float inset = -band * 0.5f;

            // brackets at the cardinal sides (slot), sockets at the corners
            var props = new Pen();
            var verts = Vertices(shape);
            // Each diamond tip gets a Box pushed 0.42 band inward.
            if (shape == Diamond) {
                foreach (float va in verts) {
                    float fx, fy;
                    EdgePoint(shape, outer, va, -band * 0.42f, out fx, out fy);
                    props.Box(fx, fy, band * 0.42f, band * 0.42f, 0.006f, 45f);
                }
            }
            else if (shape == Circle && !medallion) {
                // cardinal bracket bars
                foreach (float a in new[] { 90f, 270f }) {
                    float fx, fy;
                    EdgePoint(shape, outer, a, inset, out fx, out fy);
                    props.Box(fx, fy, 0.022f, band * 0.62f, 0.005f, a - 90f);
                }
            }
            {
                // Medallions get eight sockets at 22.5° + 45°k. Slots get one socket per vertex,
                // but a diamond's sockets turn 45° onto its edge midpoints, between the tip boxes
                // (a 90° tip gives a socket at 135°).
                int sockets = medallion ? 8 : verts.Length;
                for (int k = 0; k < sockets; k++) {
                    float a = medallion ? 22.5f + k * 45f
                                        : (shape == Diamond ? verts[k] + 45f : verts[k]);
                    float fx, fy;
                    EdgePoint(shape, outer, a, inset, out fx, out fy);
                    props.Disc(fx, fy, medallion ? 0.016f : 0.022f);
                }
            }
            // spikes point out from the outer border
            if (god == 1 || god == 3) {
                foreach (float a in medallion ? new[] { 0f, 45f, 90f, 135f, 180f, 225f, 270f, 315f }
                                              : (shape == Diamond ? verts : new[] { 45f, 135f, 225f, 315f })) {
                    float ix, iy;
                    EdgePoint(shape, outer, a, -0.004f, out ix, out iy);
                    float ox, oy;
                    EdgePoint(shape, outer, a, medallion ? 0.055f : 0.035f, out ox, out oy);
                    // Perpendicular to the ray, giving a base 0.04 wide.
                    float sx = -Sin(a) * 0.02f, sy = Cos(a) * 0.02f;
                    props.Tri(ox, oy, ix + sx, iy + sy, ix - sx, iy - sy);
                }
            }
            // The props are drawn gold or steel grey here, after the wood pass, so they cover it.
            if (gilded) {
                Over(bmp, props, new[]{ 1f, 0.9f, 0.5f }, new[]{ 0.5f, 0.3f, 0.06f }, 0.012f);
                var marks = new Pen();
                for (int k = 0; k < 8; k++) {
                    // This gives 45°, 90° … 360°, halfway between the medallion sockets at 22.5° +
                    // 45°k.
                    float a = 22.5f + k * 45f + 22.5f;                          // between the sockets
                    float nx, ny;
                    EdgePoint(shape, outer, a, inset, out nx, out ny);
                    marks.Push(nx, ny, a - 90f, band * 0.75f);
                    // k % 4 cycles four mark patterns, so each pattern appears twice, on opposite
                    // sides (k and k + 4 are 180° apart).
                    switch (k % 4) {
                        case 0:
                            marks.Line(0.4f, 0.10f, 0.4f, 0.90f, 0.16f, -1);
                            marks.Line(0.4f, 0.90f, 0.72f, 0.66f, 0.14f, -1);
                            marks.Line(0.4f, 0.62f, 0.72f, 0.40f, 0.14f, -1);
                            break;
                        case 1:
                            marks.Line(0.5f, 0.10f, 0.5f, 0.90f, 0.16f, -1);
                            marks.Line(0.5f, 0.90f, 0.22f, 0.62f, 0.14f, -1);
                            marks.Line(0.5f, 0.90f, 0.78f, 0.62f, 0.14f, -1);
                            break;
                        case 2:
                            marks.Line(0.68f, 0.88f, 0.32f, 0.50f, 0.15f, -1);
                            marks.Line(0.32f, 0.50f, 0.68f, 0.12f, 0.15f, -1);
                            break;
                        default:
                            marks.Line(0.5f, 0.10f, 0.5f, 0.90f, 0.16f, -1);
                            marks.Line(0.5f, 0.42f, 0.22f, 0.80f, 0.14f, -1);
                            marks.Line(0.5f, 0.42f, 0.78f, 0.80f, 0.14f, -1);
                            break;
                    }
                    marks.Pop();
                }
                Over(bmp, marks, new[]{ 1f, 0.88f, 0.46f }, new[]{ 0.62f, 0.38f, 0.08f }, 0.006f);
            }
            else {
                Over(bmp, props, new[]{ 0.72f, 0.73f, 0.76f }, new[]{ 0.24f, 0.25f, 0.28f }, 0.012f);
            }

            // Ornaments come after the props and cover them. God 3 has no case here, so its only
            // ornament is the spikes.
            switch (god) {
            case 1: {   // paired wing boards near the top (two pairs on the medallion)
                var wings = new Pen();
                // Each board has a partner 9° further round. The two are tilted +12° and -10° from
                // the tangent.
                foreach (float a in medallion ? new[] { 200f, 340f } : new[] { 205f }) {
                    float bx, by;
                    EdgePoint(shape, outer, a, inset, out bx, out by);
                    wings.Box(bx, by, 0.030f, band * 0.75f, 0.008f, a - 90f + 12f);
                    float cx2, cy2;
                    EdgePoint(shape, outer, a + 9f, inset, out cx2, out cy2);
                    wings.Box(cx2, cy2, 0.022f, band * 0.70f, 0.008f, a - 90f - 10f);
                }
                Over(bmp, wings, new[]{ 0.50f, 0.30f, 0.16f }, new[]{ 0.20f, 0.11f, 0.05f }, 0.008f);
                break;
            }
            case 0:
                // ice lumps along one edge, then icicles hanging from it
            {
                var lumps = new Pen();
                // From 28° to 148° in 8° steps, giving sixteen lumps of radius 0.020–0.036 (1.3×
                // on medallions). Each lump takes two rng draws.
                for (float a = 28f; a <= 152f; a += 8f) {
                    float lumpRadius = 0.020f + 0.016f * (float)rng.NextDouble();
                    float ix, iy;
                    EdgePoint(shape, outer, a, -0.004f + 0.010f * (float)rng.NextDouble(), out ix, out iy);
                    lumps.Disc(ix, iy, lumpRadius * (medallion ? 1.3f : 1f));
                }
                Over(bmp, lumps, new[]{ 0.97f, 0.99f, 1.0f }, new[]{ 0.62f, 0.74f, 0.86f }, 0.008f);
                var icicles = new Pen();
                foreach (float a in medallion ? new[] { 35f, 55f, 75f, 105f, 125f, 145f } : new[] { 38f, 62f, 118f, 142f }) {
                    float bx, by;
                    EdgePoint(shape, outer, a, -0.012f, out bx, out by);
                    float h = (0.045f + 0.050f * (float)rng.NextDouble()) * (medallion ? 1.2f : 1f);
                    float w = 0.013f + 0.007f * (float)rng.NextDouble();
                    // The apex is moved straight along -v by h whatever the angle, so every
                    // triangle points the same way in the tile.
                    icicles.Tri(bx - w, by, bx + w, by, bx + 0.004f, by - h);
                }
                Over(bmp, icicles, new[]{ 0.90f, 0.97f, 1.0f }, new[]{ 0.50f, 0.68f, 0.84f }, 0.006f);
                break;
            }
            case 2: {   // a row of moss along one edge, then a wavy vine with leaves
                        // winding around the frame
                var moss = new Pen();
                // Fifteen discs from 205° to 331°, pushed 0.002 past the border.
                for (float a = 205f; a <= 335f; a += 9f) {
                    float mx, my;
                    EdgePoint(shape, outer, a, 0.002f, out mx, out my);
                    moss.Disc(mx, my, 0.016f + 0.012f * (float)rng.NextDouble());
                }
                Over(bmp, moss, new[]{ 0.42f, 0.56f, 0.20f }, new[]{ 0.16f, 0.26f, 0.08f }, 0.006f);
                var stem = new Pen();
                var leaves = new Pen();
                float startAngle = 100f + (float)rng.NextDouble() * 30f;
                float spread     = medallion ? 300f : 230f;
                float undulation = medallion ? 9f : 6f;
                float prevX = 0f, prevY = 0f;
                for (int k = 0; k <= 48; k++) {
                    float angle = startAngle + spread * k / 48f;
                    // The vine makes undulation half-waves across the band's middle line, ±0.62
                    // band. With undulation 6, k = 8 gives sin(π) = 0, so that point sits on the
                    // middle line.
                    float offset = inset + (float)Math.Sin(k / 48.0 * Math.PI * undulation) * band * 0.62f;
                    float bx, by;
                    EdgePoint(shape, outer, angle, offset, out bx, out by);
                    // Each segment joins the previous point. At k = 0 the point is only stored.
                    if (k > 0) stem.Line(prevX, prevY, bx, by, 0.022f, -1);
                    // Leaves at k = 2, 6 … 46, twelve in all. The side alternates: k = 2 goes
                    // outward (+1) and k = 6 goes inward.
                    if (k % 4 == 2) {
                        float side = ((k / 4) % 2 == 0) ? 1f : -1f;
                        float px2, py2;
                        EdgePoint(shape, outer, angle, offset + side * 0.035f, out px2, out py2);
                        float rot = angle + 90f + side * 35f;
                        leaves.Ell(px2, py2, 0.042f, 0.019f, rot);
                    }
                    prevX = bx; prevY = by;
                }
                // The stem is drawn before the leaves, so the leaves cover it.
                Over(bmp, stem, new[]{ 0.36f, 0.50f, 0.17f }, new[]{ 0.14f, 0.24f, 0.07f }, 0.006f);
                Over(bmp, leaves, new[]{ 0.58f, 0.80f, 0.28f }, new[]{ 0.20f, 0.42f, 0.10f }, 0.006f);
                break;
            }
            }
            return bmp;
        }

        // ------------------------------------------------------------------
        // The slot's interior: a dark, scratched backing that fills the space
        // inside the frame's bevel
        // ------------------------------------------------------------------
        internal static Bitmap Interior(int shape, int god, int size, bool medallion)
        {
            float outer = OuterOf(shape, medallion);
            float band  = medallion ? MedBand : SlotBand;
            // For a slot circle this is 0.4 − 0.06375 = 0.336. The frame's hole is at 0.315, so
            // the backing reaches 0.021 under the ring.
            float r = outer - band * 0.75f;                                 // the space inside the frame's bevel
            int seed = shape * 13 + god * 5 + (medallion ? 57 : 0);
            float[] tint;
            switch (god) {
                case 0:  tint = new[]{ 0.085f, 0.115f, 0.155f }; break;    // cool dark
                case 2:  tint = new[]{ 0.10f, 0.105f, 0.055f }; break;     // greenish
                case 3:  tint = new[]{ 0.140f, 0.090f, 0.070f }; break;    // worn leather
                default: tint = new[]{ 0.17f, 0.105f, 0.06f }; break;
            }
            var rng = new System.Random(seed);
            var pScratch = new Pen();
            // Four scratches, each made of five 0.05 segments starting within ±0.2 of the centre.
            // The heading wanders up to ±35° per segment, and the width tapers from 0.007 to
            // 0.0028.
            for (int h = 0; h < 4; h++) {
                float u = 0.5f + ((float)rng.NextDouble() - 0.5f) * 0.4f;
                float v = 0.5f + ((float)rng.NextDouble() - 0.5f) * 0.4f;
                float heading = (float)rng.NextDouble() * 360f;
                for (int s = 0; s < 5; s++) {
                    heading += ((float)rng.NextDouble() - 0.5f) * 70f;
                    float nu = u + Cos(heading) * 0.05f, nv = v + Sin(heading) * 0.05f;
                    pScratch.Line(u, v, nu, nv, 0.007f * (1f - s * 0.15f), -1);
                    u = nu; v = nv;
                }
            }
            var bmp = new Bitmap(size, size);
            for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++) {
                float u = (x + 0.5f) / size, v = (y + 0.5f) / size;
                float d = ShapeDist(shape, u, v, r);
                // Only the border is antialiased. There is no hole, so the inside is fully opaque.
                float cov = Clamp01(0.5f - d * size);
                if (cov <= 0f) continue;
                float grain = Fbm(u * 9f, v * 9f, seed, 4);
                float suede = Fbm(u * 3f, v * 22f, seed + 3, 3);
                var c = new[]{ tint[0], tint[1], tint[2] };
                Scale(c, 0.7f + 0.55f * grain + 0.25f * suede);
                if (god == 2) {
                    // Moss shows where the noise is above 0.55, reaches full strength at 0.8, and
                    // blends in by at most 70%.
                    float moss = Clamp01((Fbm(u * 5f, v * 5f, seed + 9, 3) - 0.55f) * 4f);
                    c = Mix(c, new[]{ 0.12f, 0.20f, 0.07f }, moss * 0.7f);
                }
                // scratches darken the surface
                float scr = Field(pScratch.Shapes, u, v);
                // Within 0.004 of a scratch the colour darkens, down to 0.45 on its line.
                if (scr < 0.004f) Scale(c, 0.45f + 0.55f * Clamp01(scr / 0.004f));
                float t = Clamp01(-d / 0.09f);
                // The edge darkens from 0.45 at the border to full brightness 0.09 inside, and a
                // 0.92–1.12 vertical gradient is applied on top.
                Scale(c, (0.45f + 0.55f * t) * (0.92f + 0.2f * v));
                int i = (y * size + x) * 4;
                for (int ch = 0; ch < 3; ch++) bmp.Px[i + ch] = Clamp01(c[ch]);
                bmp.Px[i + 3] = cov;
            }
            return bmp;
        }

        // Width of the interior as a fraction of the tile
        internal static float InteriorShare(int shape, bool medallion)
        {
            float outer = OuterOf(shape, medallion);
            float band  = medallion ? MedBand : SlotBand;
            // The same r as in Interior, doubled. For hex and diamond this is the tip-to-tip span.
            // A slot circle gives 0.6725.
            return 2f * (outer - band * 0.75f);
        }

        // ------------------------------------------------------------------
        static void Over(Bitmap bmp, Pen pen, float[] light, float[] dark, float rim)
        {
            // Uses W for both axes, so it expects a square bitmap.
            int S = bmp.W;
            for (int y = 0; y < S; y++)
            for (int x = 0; x < S; x++) {
                float u = (x + 0.5f) / S, v = (y + 0.5f) / S;
                float f = HudPaint.Field(pen.Shapes, u, v);
                // Pixels more than rim plus three pixels from every shape are skipped.
                if (f > rim + 3f / S) continue;
                float cov = Clamp01(0.5f - f * S);
                // The shadow falls only on the uncovered part, ramps over about 1.7 pixels past
                // rim, and peaks at 0.6 alpha.
                float shade = Clamp01(0.5f - (f - rim) * S * 0.6f) * 0.6f * (1f - cov);
                int i = (y * S + x) * 4;
                Blend(bmp.Px, i, 0.04f, 0.03f, 0.02f, shade);
                if (cov <= 0f) continue;
                float b = HudPaint.Bevel(pen.Shapes, u, v, f, S);
                // Blends from dark to light by the bevel value plus a small vertical term.
                var c = Mix(dark, light, Clamp01(0.45f + 0.45f * b + 0.25f * (v - 0.5f)));
                Blend(bmp.Px, i, c[0], c[1], c[2], cov);
            }
        }

        /// <summary>
        /// A straight-alpha "over". It does nothing when a ≤ 0 and skips near-zero results to avoid
        /// dividing by zero. For example, a = 0.5 over an opaque pixel gives alpha 1 and a colour
        /// halfway between.
        /// </summary>
        static void Blend(float[] px, int i, float r, float g, float b, float a)
        {
            if (a <= 0) return;
            float ao = a + px[i + 3] * (1f - a);
            if (ao < 1e-5f) return;
            px[i + 0] = (r * a + px[i + 0] * px[i + 3] * (1f - a)) / ao;
            px[i + 1] = (g * a + px[i + 1] * px[i + 3] * (1f - a)) / ao;
            px[i + 2] = (b * a + px[i + 2] * px[i + 3] * (1f - a)) / ao;
            px[i + 3] = ao;
        }

        static float Hash(int x, int y, int seed)
        {
            // Integer arithmetic is allowed to wrap. The low 24 bits are divided by 0xFFFFFF,
            // giving a value from 0 to 1 inclusive.
            uint n = unchecked((uint)(x * 374761393 + y * 668265263 + seed * 1442695041));
            n = (n ^ (n >> 13)) * 1274126177u;
            return (float)((n ^ (n >> 16)) & 0xFFFFFF) / 0xFFFFFF;
        }

        static float Noise(float x, float y, int seed)
        {
            // Floor keeps negative coordinates on the right lattice cell.
            int xi = (int)Math.Floor(x), yi = (int)Math.Floor(y);
            float fx = x - xi, fy = y - yi;
            // Smoothstep weights. The result is a bilinear blend of the four corner hashes, so it
            // stays within 0..1.
            float u = fx * fx * (3 - 2 * fx), v = fy * fy * (3 - 2 * fy);
            float a = Hash(xi, yi, seed), b = Hash(xi + 1, yi, seed);
            float c = Hash(xi, yi + 1, seed), d = Hash(xi + 1, yi + 1, seed);
            return a + (b - a) * u + (c - a) * v + (a - b - c + d) * u * v;
        }

        /// <summary>
        /// octaves must be at least 1, or norm stays zero.
        /// </summary>
        static float Fbm(float x, float y, int seed, int octaves)
        {
            float sum = 0, amp = 0.5f, norm = 0;
            for (int o = 0; o < octaves; o++) {
                // Each octave offsets the seed by 17, doubles the frequency by a factor of 2.03
                // and halves the amplitude. Dividing by norm keeps the sum within 0..1.
                sum += Noise(x, y, seed + o * 17) * amp;
                norm += amp;
                x *= 2.03f; y *= 2.03f;
                amp *= 0.5f;
            }
            return sum / norm;
        }

        static float[] Mix(float[] a, float[] b, float t)
        {
            // t is not clamped here, so callers clamp it.
            return new[] { a[0] + (b[0] - a[0]) * t, a[1] + (b[1] - a[1]) * t, a[2] + (b[2] - a[2]) * t };
        }

        static void Scale(float[] c, float k)
        {
            c[0] *= k; c[1] *= k; c[2] *= k;
        }

        static float DeltaAngle(float a, float b)
        {
            // C# % keeps the sign of a, so the wrap below can go either way. For example, a =
            // -170, b = 170 gives -340, which becomes 20.
            float d = (a - b) % 360f;
            if (d > 180f) d -= 360f;
            if (d < -180f) d += 360f;
            return d;
        }

        static float Clamp01(float v) { return v < 0 ? 0f : (v > 1 ? 1f : v); }
        /// <summary>
        /// Degree-based wrappers used for all the angles above.
        /// </summary>
        static float Cos(float deg) { return (float)Math.Cos(deg * Math.PI / 180.0); }
        static float Sin(float deg) { return (float)Math.Sin(deg * Math.PI / 180.0); }
    }
}
