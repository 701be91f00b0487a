/*
 * Builds and animates a procedural ray-shaped creature: a skinned mesh, a thirteen-bone rig, a
 * pose driver and baked textures. Build samples the HalfSpan and Thickness outline into closed
 * rings, then adds tube tail, fin, horns and glow lumps, appending one bone weight per vertex to
 * the caller's list in vertex order. Pose fills per-bone Euler angles from a State, and Skin
 * combines rest vertices, those weights and angles through the Parent and BoneHead tables into
 * posed positions. Pixels, Emission and Normals bake 512-square maps per material slot by mapping
 * each texel back to plan coordinates over the same rectangle PlanUv uses, so specks and wrinkles
 * land where the body's UVs point.
 */
using System.Collections.Generic;
using UnityEngine;
using static LoreAccurateDemigods.ThroneArt;
using static LoreAccurateDemigods.ThroneArt.Noise;

namespace LoreAccurateDemigods
{
    /// <summary>
    /// The guardian spirit in ray form: a giant manta-like creature with wide
    /// horizontal shoulders and body, a wing like tail, a round swollen head
    /// and side horns.
    /// </summary>
    internal static class RayArt
    {
        //  material slots and bones of the ray rig
        public const int Back = 0, Belly = 1, Tail = 2, Glow = 3, Horn = 4, Slots = 5;
        /// <summary>
        /// Bone indices index Names, Parent, BoneHead and the euler array alike, so reordering them
        /// means reordering all of those tables; each wing chain runs inner to tip and the tail
        /// chain runs T1 at the root to T4 at the end.
        /// </summary>
        public const int Body = 0, WL1 = 1, WL2 = 2, WL3 = 3, WR1 = 4, WR2 = 5,
            WR3 = 6, T1 = 7, T2 = 8, T3 = 9, T4 = 10, HornL = 11, HornR = 12, BoneCount = 13;

        //  overall dimensions
        public const float Nose = 1.18f;
        /// <summary>
        /// The outline ends here, but HalfSpan closes it with a cap 0.08 further back, to z =
        /// -1.16, where Build's first ring sits.
        /// </summary>
        public const float Rear = -1.08f;
        /// <summary>
        /// Widest half-span, reached exactly at TipZ, where the wing and rear segments of HalfSpan
        /// meet.
        /// </summary>
        public const float SpanHalf = 1.9f;
        public const float TipZ = -0.22f;      // blunt-triangle wing tips
        public const float HeadZ = 1.0f;       // "round swollen head"
        /// <summary>
        /// Also the x of the first wing joint in BoneHead and the first breakpoint of WingWeight.
        /// </summary>
        public const float HeadHalf = 0.42f;
        public const float RearHalf = 0.26f;
        /// <summary>
        /// Centre of Thickness's length envelope, which falls to zero 1.2 either side, at z = 1.25
        /// and z = -1.15.
        /// </summary>
        public const float BackZ = 0.05f;

        // mesh mapping
        public const float TexMinX = -2.0f, TexMaxX = 2.0f, TexMinZ = -1.2f, TexMaxZ = 1.3f;
        /// <summary>
        /// Every baked map is TexSize squared texels, stored row-major with the row following z.
        /// </summary>
        public const int TexSize = 512;

        //  shared body profile: rounded head, wide wings with blunt tips and a
        //  narrow rear. Thickness is an envelope over (x,z).
        public static float HalfSpan(float z)
        {
            if (z >= HeadZ)   // head: soft half-ellipse → the rounded snout
            {
                float t = Mathf.Clamp01((z - HeadZ) / (Nose - HeadZ));
                return HeadHalf * Mathf.Sqrt(Mathf.Max(0f, 1f - t * t)) + 0.005f;
            }
            // Wing segment: t runs 0 at TipZ to 1 at HeadZ, and the 0.75 power keeps the wings
            // wide longer; at z = 0.39, t = 0.5 gives 1.9 - 1.48 * 0.595 ≈ 1.02.
            if (z >= TipZ)
            {
                float t = (z - TipZ) / (HeadZ - TipZ);
                return Mathf.Lerp(SpanHalf, HeadHalf, Mathf.Pow(t, 0.75f));
            }
            if (z >= Rear)
            {
                // Rear segment: the 0.45 power narrows quickly behind the tips, easing toward
                // RearHalf at Rear.
                float t = (TipZ - z) / (TipZ - Rear);
                return Mathf.Lerp(SpanHalf, RearHalf, Mathf.Pow(t, 0.45f));
            }
            // Behind Rear a quarter-ellipse cap shrinks the width to the 0.005 floor at z = -1.16,
            // so the first ring is nearly a point.
            float u = Mathf.Clamp01((Rear - z) / 0.08f);
            return RearHalf * Mathf.Sqrt(Mathf.Max(0f, 1f - u * u)) + 0.005f;
        }

        public static float Thickness(float x, float z)
        {
            // s is the fraction of the way from midline to outline, so a Gaussian chord dominates
            // near the spine and the taper and 0.008 term keep a thin rim.
            float span = Mathf.Max(0.01f, HalfSpan(z));
            float s = Mathf.Clamp01(Mathf.Abs(x) / span);
            // len scales the profile down toward the nose and rear ends so the body thins
            // lengthwise as well as across.
            float len = Mathf.Clamp01(1f - Mathf.Pow((z - BackZ) / 1.2f, 2f));
            float chord = 0.46f * len * Mathf.Exp(-(x * x) / (0.46f * 0.46f));
            float taper = 0.07f * (1f - s * s) * len;
            // At x = 0, z = 0.05: len = 1, chord = 0.46, taper = 0.07, plus 0.008, giving 0.538.
            return chord + taper + 0.008f * (1f - s);
        }

        /// <summary>
        /// Linear plan-view projection onto the texture rectangle; x = 0 gives u = 0.5 and z = 0
        /// gives v = 1.2 / 2.5 = 0.48.
        /// </summary>
        public static Vector2 PlanUv(float x, float z) =>
            new Vector2((x - TexMinX) / (TexMaxX - TexMinX), (z - TexMinZ) / (TexMaxZ - TexMinZ));

        public static MeshData Build(List<GoatArt.Weight> weights)
        {
            MeshData m = new MeshData();

            // rings: stations along the outline, re-sampled near the wing tips
            var zs = new List<float>();
            // 71 evenly spaced stations from -1.16 to Nose, each step about 0.033; where the
            // Gaussian k exceeds 0.4, within roughly 0.33 of TipZ, a midpoint is inserted so the
            // sharp wing-tip turn gets twice the rings.
            for (int i = 0; i <= 70; i++)
            {
                float t = i / 70f;
                float z = Mathf.Lerp(-1.16f, Nose, t);
                float k = Mathf.Exp(-Mathf.Pow((z - TipZ) / 0.35f, 2f));
                zs.Add(z);
                if (k > 0.4f && i < 70)
                    zs.Add(Mathf.Lerp(z, Mathf.Lerp(-1.16f, Nose, (i + 1) / 70f), 0.5f));
            }

            // Every ring holds exactly n vertices in order, which the quad indexing below relies
            // on.
            const int n = 60;
            int start = m.Vertices.Count;
            foreach (float z in zs)
            {
                float hs = HalfSpan(z);
                for (int k = 0; k < n; k++)
                {
                    // k 0..30 walk the back from x = -hs to +hs, with both rim points on the back;
                    // k 31..59 walk the belly back from +x to -x, and the loop wraps to k = 0.
                    bool back = k <= n / 2;
                    float t = back ? -1f + 2f * k / (n / 2f) : 1f - 2f * (k - n / 2) / (n / 2f);
                    // The 0.8 power on |t| spaces samples wider near the spine and tighter toward
                    // the rim.
                    float x = Mathf.Sign(t) * Mathf.Pow(Mathf.Abs(t), 0.8f) * hs;
                    float thick = Thickness(x, z);
                    // The back gets 62% of the thickness and the belly 38%, so the midplane is not
                    // centred.
                    float y = back ? thick * 0.62f : -thick * 0.38f;
                    // wings droop toward the tips
                    float spanFrac = Mathf.Abs(x) / SpanHalf;
                    // Droop grows with the square of the span fraction: 0.12 at the tips, 0.03
                    // halfway out.
                    y -= 0.12f * spanFrac * spanFrac;
                    if (back)
                        y += 0.025f * Mathf.Exp(-(x * x) / 0.01f) * Mathf.Clamp01(1f - Mathf.Abs(z - 0.1f));

                    m.Vertices.Add(new Vector3(x, y, z));
                    m.Uvs.Add(PlanUv(x, z));
                    // Weights are appended in the same order as vertices; Skin indexes weights by
                    // vertex index, so the caller's list must line up with the vertices already in
                    // the mesh.
                    weights.Add(WingWeight(x, z));
                }
            }
            for (int i = 0; i + 1 < zs.Count; i++)
                for (int k = 0; k < n; k++)
                {
                    // a and b sit on ring i, c and d on ring i+1; the modulo wraps the last column
                    // back to vertex 0, closing each ring.
                    int a = start + i * n + k, b = start + i * n + (k + 1) % n;
                    int c = start + (i + 1) * n + (k + 1) % n, d = start + (i + 1) * n + k;
                    // Quads 0..29 lie between two back vertices; quad 30, which spans rim to
                    // belly, and the wrap quad 59 go to Belly.
                    bool back = k < n / 2;
                    Vector3 up = back ? Vector3.up : Vector3.down;
                    m.TriFacingPublic(back ? Back : Belly, a, b, c, up);
                    m.TriFacingPublic(back ? Back : Belly, a, c, d, up);
                }

            // caudal keel ("wing like tail") + flexible pin tip
            int tailFrom = m.Vertices.Count;
            Vector3[] post =
            {
                new Vector3(0, 0.01f, Rear + 0.06f),
                new Vector3(0, 0.02f, -1.5f), new Vector3(0, 0.02f, -2f),
                new Vector3(0, 0.01f, -2.5f), new Vector3(0, 0f, -3.0f),
                new Vector3(0, 0f, -3.3f),
            };
            // Tail runs along the midline from just behind Rear to z = -3.3, thinning from radius
            // 0.075 to 0.004.
            m.Tube(Tail, post, new[] { 0.075f, 0.05f, 0.035f, 0.022f, 0.012f, 0.004f }, 8, 1f, 2f, 0f);
            // Each extra part records its first vertex so AddWeights weighs only what that part
            // added.
            AddWeights(m, weights, tailFrom, v => TailWeight(v));

            // a short fin above the tail root
            int tflukeFrom = m.Vertices.Count;
            m.Tube(Tail, new[] {
                new Vector3(0, 0.04f, Rear),
                new Vector3(0, 0.09f, -1.2f),
                new Vector3(0, 0.03f, -1.2f - 0.12f) },
                new[] { 0.03f, 0.02f, 0.008f }, 6, 1f, 2f, 0f);
            AddWeights(m, weights, tflukeFrom, v => TailWeight(v));

            // side horns
            for (int s = -1; s <= 1; s += 2)
            {
                // s = -1 builds the left horn and tag and s = 1 the right, mirrored in x.
                int hornFrom = m.Vertices.Count;
                float fS = (float)s;
                var horn = new[]
                {
                    new Vector3(fS * 0.34f, 0f, 0.98f),
                    new Vector3(fS * HeadHalf, -0.01f, Nose),
                    new Vector3(fS * 0.44f, -0.03f, Nose + 0.18f),
                    new Vector3(fS * 0.37f, -0.07f, Nose + 0.30f),
                    new Vector3(fS * 0.29f, -0.1f, Nose + 0.28f),
                };
                m.Tube(Horn, horn, new[] { 0.07f, 0.06f, 0.05f, 0.035f, 0.012f }, 8, 1f, 3f, 0f);
                // The horn bone's head sits near this horn's base, so its rotation swings the horn
                // from the root.
                int bone = s < 0 ? HornL : HornR;
                AddWeights(m, weights, hornFrom, _ => Rigid(bone));

                //  the tags: small glowing flecks near each horn's base, on the
                //  Glow slot, riding the body bone
                int tagFrom = m.Vertices.Count;
                // Each tag is a small lump on the Glow slot placed slightly above the back near
                // the horn root.
                m.Lump(Glow, new Vector3(fS * 0.36f, 0.085f, 0.86f), new Vector3(0.035f, 0.03f, 0.045f),
                    0f, 0, 6, 8);
                AddWeights(m, weights, tagFrom, _ => Rigid(Body));
            }
            return m;
        }

        /// <summary>
        /// W1 = 0 lets Skin skip the second bone's transform entirely.
        /// </summary>
        private static GoatArt.Weight Rigid(int bone) => new GoatArt.Weight { B0 = bone, B1 = bone, W0 = 1f, W1 = 0f };

        /// <summary>
        /// Weighs every vertex from index from to the end of the mesh, appending one weight per
        /// vertex.
        /// </summary>
        private static void AddWeights(MeshData m, List<GoatArt.Weight> weights, int from,
            System.Func<Vector3, GoatArt.Weight> weigh)
        {
            for (int i = from; i < m.Vertices.Count; i++) weights.Add(weigh(m.Vertices[i]));
        }

        // wing vertices blend outward along the three wing bones by their
        // distance from the midline
        private static GoatArt.Weight WingWeight(float x, float z)
        {
            // Chooses the left chain for negative x and the right chain otherwise; x = 0 lands in
            // the first segment with t = 0, so it is all Body either way.
            float s = Mathf.Abs(x);
            int[] chain = x < 0 ? new[] { Body, WL1, WL2, WL3 } : new[] { Body, WR1, WR2, WR3 };
            // Breakpoints match the wing bone heads' x in BoneHead; beyond 1.45 the vertex is
            // rigid to the tip bone.
            float[] b = { 0f, HeadHalf, SpanHalf * 0.5f, 1.45f };
            for (int i = 0; i < 3; i++)
            {
                if (s <= b[i + 1])
                {
                    float t = Mathf.InverseLerp(b[i], b[i + 1], s);
                    // Smoothstep eases each blend; |x| = 0.685 gives t = 0.5 between 0.42 and
                    // 0.95, so half WL1 and half WL2 on the left.
                    t = t * t * (3f - 2f * t);
                    return new GoatArt.Weight { B0 = chain[i], B1 = chain[i + 1], W0 = 1f - t, W1 = t };
                }
            }
            return Rigid(chain[3]);
        }

        private static GoatArt.Weight TailWeight(Vector3 v)
        {
            // Stations descend, so the first b[i + 1] that z reaches from above picks the segment.
            int[] chain = { Body, T1, T2, T3, T4 };
            float[] b = { -0.8f, -1f, -1.55f, -2.1f, -2.65f };   // z stations along the tail
            for (int i = 0; i < 4; i++)
                if (v.z >= b[i + 1])
                {
                    // InverseLerp works with a descending range and clamps: z = -1.275 lies in
                    // segment 1 with t = 0.5, half T1 and half T2; any z at or above -0.8 is all
                    // Body.
                    float t = Mathf.InverseLerp(b[i], b[i + 1], v.z);
                    return new GoatArt.Weight { B0 = chain[i], B1 = chain[i + 1], W0 = 1f - t, W1 = t };
                }
            // Only vertices behind -2.65, the last stretch of the tail tube, fall through to T4.
            return Rigid(T4);
        }

        //  motion state for the pose: slow wing strokes whose per-bone phase lag
        //  lets the inner wing joint lead and the tip trail. Flap scales the
        //  stroke from the graceful swim (0) to hard toil (1).
        public class State
        {
            public float Flap;    // beat amplitude (0 = the graceful swim, 1 = toil)
            public float Phase;   // cycle 0..1
            public float Dive;    // -1..1 pitch (deeper dive / higher arc)
            public float Turn;    // -1..1 steering yaw roll
            public float Time;    // seconds, for the lazy tail
        }

        /// <summary>
        /// Overwrites the first BoneCount entries of euler; the array must hold at least that many.
        /// </summary>
        public static void Pose(State s, Vector3[] euler)
        {
            for (int i = 0; i < BoneCount; i++) euler[i] = Vector3.zero;

            float wave = s.Phase * Mathf.PI * 2f;
            // At Flap 0 and Phase 0.25 the inner wing segment gets 4, and the tip sin(π/2 - 1.4) *
            // 4 * 1.5 ≈ 1.0, the lag making the tip trail.
            float amp = Mathf.Lerp(4f, 17f, s.Flap);                // wing-fold deg: wide and lazy

            for (int i = 0; i < 3; i++)   // 0 = inner, 2 = the trailing tip
            {
                float a = Mathf.Sin(wave - i * 0.7f) * amp * (1f + i * 0.25f);
                float pitch = -s.Dive * (6f + i * 4f);
                // Left and right take opposite signs so both wings stroke up and down together,
                // mirrored.
                euler[WL1 + i].z = -(a + pitch);
                euler[WR1 + i].z = (a + pitch);
            }

            euler[Body].z = -s.Turn * 14f;
            // Nose pitch bobs with the stroke only as Flap rises, plus a steady offset from Dive.
            euler[Body].x = Mathf.Sin(wave) * 1.5f * s.Flap + s.Dive * 8f;   // nose up over crests

            // tail waves continuously
            for (int i = 0; i < 4; i++)
            {
                // Tail yaw follows Time rather than Phase, so it keeps waving at any stroke rate;
                // each segment lags 0.9 radians and swings 3 more, and Turn bends the whole tail.
                euler[T1 + i].y = Mathf.Sin(s.Time * 2.1f - i * 0.9f) * (4f + i * 3f) - s.Turn * 10f;
                // Tail pitch follows the stroke with growing lag and is zero at Flap 0.
                euler[T1 + i].x = Mathf.Sin(wave - 1.2f - i * 0.6f) * 3f * s.Flap;
            }

            //  horn tips waver with the swim
            float h = Mathf.Sin(s.Time * 1.7f) * 6f;
            // Opposite signs turn both horns inward or outward together.
            euler[HornL].y = -h;
            euler[HornR].y = h;
        }

        /// <summary>
        /// Returns a new list and leaves rest untouched; weights needs an entry for every rest
        /// vertex.
        /// </summary>
        public static List<Vector3> Skin(List<Vector3> rest, List<GoatArt.Weight> weights, Vector3[] euler)
        {
            GoatArt.Rot[] rot = new GoatArt.Rot[BoneCount];
            Vector3[] head = new Vector3[BoneCount];
            for (int i = 0; i < BoneCount; i++)
            {
                GoatArt.Rot local = GoatArt.Rot.Euler(euler[i]);
                // Forward kinematics in index order works because every Parent entry is below its
                // child's index, so rot[p] and head[p] are ready.
                int p = Parent[i];
                if (p < 0) { rot[i] = local; head[i] = BoneHead[i]; }
                else
                {
                    rot[i] = rot[p] * local;
                    // A child's head moves by its parent's rotation only; its own rotation affects
                    // its children and its vertices.
                    head[i] = head[p] + rot[p].Apply(BoneHead[i] - BoneHead[p]);
                }
            }
            var outVerts = new List<Vector3>(rest.Count);
            for (int v = 0; v < rest.Count; v++)
            {
                GoatArt.Weight w = weights[v];
                // Each vertex is taken relative to the bone's rest head, rotated by the bone's
                // accumulated rotation and re-attached at the posed head.
                Vector3 a = head[w.B0] + rot[w.B0].Apply(rest[v] - BoneHead[w.B0]);
                Vector3 b = w.W1 > 0f ? head[w.B1] + rot[w.B1].Apply(rest[v] - BoneHead[w.B1]) : a;
                // Linear blend of the two bone results; all weights built here have W0 + W1 = 1.
                outVerts.Add(a * w.W0 + b * w.W1);
            }
            return outVerts;
        }

        //  bioluminescent specks: pale teal flecks scattered over the dark back
        public static readonly Color SpeckColor = new Color(0.35f, 0.95f, 0.9f);

        //  flecks: a jittered grid of tiny dots over the back, densest at the
        //  rim, plus two wavy rows of dots across each outer wing
        public static float Specks(float x, float z)
        {
            float span = Mathf.Max(0.05f, HalfSpan(z));
            float rim = Mathf.Clamp01(Mathf.Abs(x) / span);
            // Points at or beyond 98.5% of the local half-span get no specks, leaving the rim
            // dark.
            if (rim >= 0.985f) return 0f;

            float v = 0f;

            // The grid cell size is 0.05. The largest dot radius, 0.011, is far
            // below it, so checking the 3x3 neighbour cells finds every dot that can reach this
            // point.
            int gx = Mathf.FloorToInt(x / 0.05f), gz = Mathf.FloorToInt(z / 0.05f);
            float patch = Mathf.SmoothStep(0.35f, 0.75f, Fbm(x * 1.6f + 3f, z * 1.6f, 4));
            // Dot chance rises from 0.01 on the spine to 0.22 at the rim, scaled by 0.35 to 1.35
            // through the noise patch, plus up to 0.18 near the rim ahead of TipZ.
            float p = Mathf.Lerp(0.01f, 0.22f, Mathf.SmoothStep(0.3f, 0.95f, rim)) * (0.35f + patch);
            if (z > TipZ) p += 0.18f * Mathf.SmoothStep(0.7f, 0.97f, rim);  // along the blunt wing fold
            for (int ix = -1; ix <= 1; ix++)
                for (int iz = -1; iz <= 1; iz++)
                {
                    int cx = gx + ix, cz = gz + iz;
                    // The hash depends only on the cell, so a dot's centre, radius and brightness
                    // repeat identically whenever any neighbouring texel samples that cell.
                    int h = cx * 7919 + cz * 104729;
                    if (Rand(h, 11) > p) continue;
                    Vector2 c = new Vector2((cx + Rand(h, 12)) * 0.05f, (cz + Rand(h, 13)) * 0.05f);
                    // Multiplying two random values skews radii toward the small end of
                    // 0.0045..0.011.
                    float r = Mathf.Lerp(0.0045f, 0.011f, Rand(h, 14) * Rand(h, 16));
                    float d = Vector2.Distance(c, new Vector2(x, z));
                    // Full strength inside 55% of the radius, fading to zero at r; with r = 0.01
                    // and d = 0.0075 the value is 0.556; Max keeps overlapping dots from adding
                    // up.
                    v = Mathf.Max(v, Mathf.Clamp01((r - d) / (r * 0.45f)) * Mathf.Lerp(0.6f, 1f, Rand(h, 15)));
                }

            //  two wavy dot rows across the outer wing, beyond the shoulders
            float ax = Mathf.Abs(x);
            if (ax > 0.5f)
            {
                for (int side = 0; side < 2; side++)
                {
                    // Row centrelines in z: the first starts at 0.32 and falls 0.42 per unit of
                    // |x| past 0.5, the second starts at -0.02 and falls 0.2, each with a sine
                    // wobble.
                    float top = (side == 0 ? 0.32f : -0.02f) - (ax - 0.5f) * (side == 0 ? 0.42f : 0.2f)
                        + 0.05f * Mathf.Sin(ax * 9f + side * 1.7f);
                    float spacing = 0.06f;
                    float th = ax / spacing;
                    // Distance in x to the nearest multiple of 0.06, so the line becomes a row of
                    // discrete dots.
                    float dth = Mathf.Abs(th - Mathf.Round(th)) * spacing;
                    float d = Mathf.Sqrt((z - top) * (z - top) + dth * dth);
                    // Dot radius shrinks with distance out, from 0.013 at |x| = 0.5 to half of
                    // that at 1.8; at 1.15 it is 0.00975.
                    float r = 0.013f * (1f - 0.5f * Mathf.Clamp01((ax - 0.5f) / 1.3f));
                    if (ax < span * 0.95f) v = Mathf.Max(v, Mathf.Clamp01((r - d) / (r * 0.45f)));
                }
            }

            return v;
        }

        //  ALBEDO — deep-navy back shading to teal toward the rims, with the
        //  glowing specks; pale grey belly; dark tail and horns; the glow slot
        //  is a pale teal.
        public static Color Pixel(int slot, float u, float v)
        {
            // Inverse of PlanUv, so a texel samples the same plan point as the body vertex
            // carrying that UV.
            float x = Mathf.Lerp(TexMinX, TexMaxX, u), z = Mathf.Lerp(TexMinZ, TexMaxZ, v);
            switch (slot)
            {
                case Back:
                {
                    float span = Mathf.Max(0.05f, HalfSpan(z));
                    float side = Mathf.Clamp01(Mathf.Abs(x) / span);
                    float grain = Fbm(x * 3f, z * 3f, 4);
                    Color navy = Color.Lerp(new Color(0.035f, 0.06f, 0.11f),
                        new Color(0.07f, 0.13f, 0.22f), grain);
                    Color mana = new Color(0.14f, 0.27f, 0.4f);
                    // Up to 70% blend toward the lighter blue over the outer quarter of the span.
                    Color over = Color.Lerp(navy, mana, Mathf.SmoothStep(0.75f, 1f, side) * 0.7f);
                    float wrink = Wrinkles(x, z);
                    // Wrinkles modulate brightness between 0.82 and 1.12, then the last 6% of the
                    // span blends up to halfway toward a muted purple.
                    Color body = Color.Lerp(over * (0.82f + 0.3f * wrink),
                        new Color(0.3f, 0.2f, 0.28f), Mathf.SmoothStep(0.94f, 1f, side) * 0.5f);
                    float spk = Specks(x, z);
                    Color c = Color.Lerp(body, SpeckColor, spk); c.a = 1f;
                    return c;
                }
                case Belly:
                {
                    float span = Mathf.Max(0.05f, HalfSpan(z));
                    float side = Mathf.Clamp01(Mathf.Abs(x) / span);
                    Color c = Color.Lerp(new Color(0.66f, 0.71f, 0.74f),
                        new Color(0.30f, 0.38f, 0.48f), Mathf.SmoothStep(0.55f, 1f, side));
                    c *= 0.92f + 0.12f * Fbm(x * 6f, z * 6f, 4);
                    c.a = 1f; return c;
                }
                // Tail and horn use raw u and v rather than plan coordinates, so their grain
                // follows their own tube UVs.
                case Tail:
                case Horn:
                {
                    Color tail = Color.Lerp(new Color(0.04f, 0.07f, 0.12f),
                        new Color(0.10f, 0.17f, 0.27f), Fbm(u * 8f, v * 8f, 4));
                    tail.a = 1f; return tail;
                }
                default:
                    // Glow, and any slot number not listed, returns a flat colour 40% toward
                    // white.
                    return Color.Lerp(SpeckColor, Color.white, 0.4f);
            }
        }

        // radial skin folds around the shoulders, over a fine grain
        private static float Wrinkles(float x, float z)
        {
            // Polar coordinates around (0, 0.1), the same point the spine ridge in Build is
            // centred on.
            float ang = Mathf.Atan2(z - 0.1f, x);
            float rad = Mathf.Sqrt(x * x + (z - 0.1f) * (z - 0.1f));
            // |sin(46·angle)| gives 92 radial folds per turn, bent by noise and drifting with
            // distance.
            float cord = Mathf.Abs(Mathf.Sin(ang * 46f + Fbm(x * 2f, z * 2f, 4) * 6f + rad * 3f));
            float fine = Fbm(x * 40f, z * 40f, 4);
            // Folds fade to nothing at the centre and reach full weight 0.5 away, with 45% from
            // fine grain everywhere.
            return Mathf.Clamp01(cord * 0.55f * Mathf.Clamp01(rad * 2f) + fine * 0.45f);
        }

        public static Color[] Emission(int slot)
        {
            switch (slot)
            {
                case Back:
                case Glow:
                {
                    Color[] px = new Color[TexSize * TexSize];
                    for (int row = 0; row < TexSize; row++)
                        for (int col = 0; col < TexSize; col++)
                        {
                            // Back emits only where Specks is nonzero, using the same texel
                            // mapping as Pixels, so glow lines up with the painted specks; Glow
                            // emits at full strength everywhere.
                            float lum = slot == Glow ? 1f
                                : Specks(Mathf.Lerp(TexMinX, TexMaxX, col / (float)TexSize),
                                    Mathf.Lerp(TexMinZ, TexMaxZ, row / (float)TexSize));
                            Color e = SpeckColor * lum; e.a = 1f;
                            px[row * TexSize + col] = e;
                        }
                    return px;
                }
                default:
                    return null;   // belly, tail and horn emission off
            }
        }

        /// <summary>
        /// Samples Pixel at col / TexSize and row / TexSize, the same grid as Emission and Normals.
        /// </summary>
        public static Color[] Pixels(int slot)
        {
            Color[] px = new Color[TexSize * TexSize];
            for (int row = 0; row < TexSize; row++)
                for (int col = 0; col < TexSize; col++)
                    px[row * TexSize + col] = Pixel(slot, col / (float)TexSize, row / (float)TexSize);
            return px;
        }

        /// <summary>
        /// Only Back and Belly get maps; strength scales the slopes before normalising.
        /// </summary>
        public static Color[] Normals(int slot, float strength)
        {
            if (slot != Back && slot != Belly) return null;   // other slots get no normal map
            int n = TexSize;
            float[] h = new float[n * n];
            for (int row = 0; row < n; row++)
                for (int col = 0; col < n; col++)
                {
                    float wx = Mathf.Lerp(TexMinX, TexMaxX, col / (float)n);
                    float wz = Mathf.Lerp(TexMinZ, TexMaxZ, row / (float)n);
                    // the back carries the wrinkles; the belly only a broad grain
                    h[row * n + col] = slot == Back ? Wrinkles(wx, wz)
                        : Fbm(wx * 10f, wz * 10f, 4) * 0.5f;
                }
            Color[] px = new Color[n * n];
            for (int row = 0; row < n; row++)
                for (int col = 0; col < n; col++)
                {
                    // Differences span two texels, clamped at the borders, so edge texels use a
                    // one-sided one-texel difference.
                    float dh = h[row * n + Mathf.Min(n - 1, col + 1)] - h[row * n + Mathf.Max(0, col - 1)];
                    float dv = h[Mathf.Min(n - 1, row + 1) * n + col] - h[Mathf.Max(0, row - 1) * n + col];
                    // A flat height field gives (0, 0, 1), encoded as (0.5, 0.5, 1); steeper
                    // slopes tilt the normal away from the rise.
                    Vector3 t = new Vector3(-dh * strength, -dv * strength, 1f).normalized;
                    px[row * n + col] = new Color(t.x * 0.5f + 0.5f, t.y * 0.5f + 0.5f, t.z * 0.5f + 0.5f, 1f);
                }
            return px;
        }

        /// <summary>
        /// One name per bone index, in the same order as the bone constants.
        /// </summary>
        public static readonly string[] Names = { "body", "wl1", "wl2", "wl3", "wr1", "wr2", "wr3", "t1", "t2", "t3", "t4", "horn_l", "horn_r" };

        /// <summary>
        /// Every parent index is lower than its child's, which Skin's single pass needs; wing and
        /// tail bones chain, horns hang directly off Body.
        /// </summary>
        public static readonly int[] Parent =
        {
            -1, Body, WL1, WL2, Body, WR1, WR2, Body, T1, T2, T3, Body, Body
        };

        /// <summary>
        /// Rest joint positions: wing heads sit at WingWeight's breakpoints, tail heads at
        /// TailWeight's z stations, and horn heads near the horn roots.
        /// </summary>
        public static readonly Vector3[] BoneHead =
        {
            Vector3.zero, new Vector3(-HeadHalf, 0f, 0f), new Vector3(-SpanHalf * 0.5f, 0f, -0.05f), new Vector3(-1.45f, 0f, -0.15f),
            new Vector3(HeadHalf, 0f, 0f), new Vector3(SpanHalf * 0.5f, 0f, -0.05f), new Vector3(1.45f, 0f, -0.15f),
            new Vector3(0f, 0f, -1f), new Vector3(0f, 0f, -1.55f), new Vector3(0f, 0f, -2.1f), new Vector3(0f, 0f, -2.65f),
            new Vector3(-0.36f, 0f, 1.02f), new Vector3(0.36f, 0f, 1.02f)
        };
    }
}
