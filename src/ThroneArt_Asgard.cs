/*
 * Generates the Asgard throne geometry as procedural MeshData. BuildAsgard lays out a stepped
 * round dais, a curved rear wall with rail, posts and beading, two pedestals each carrying a
 * raven, a hinge block, and the seat, back and arms, and hands a seat point and a body box back
 * through out parameters. Raven builds each bird in its own mesh, which BuildAsgard appends with
 * the perch point and RavenScale; RavenEyes recomputes the eye positions from the same offsets, so
 * those two must change together. AsgardRingParts builds a separate ring in the XY plane and uses
 * SplitByX to split its center boss into two halves.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LoreAccurateDemigods
{
    internal static partial class ThroneArt
    {
        /// <summary>
        /// Returns one mesh for the whole throne, with every coordinate an absolute position in one
        /// space: x across, y up, the seat front toward +z. The out values are fixed: seat (0,
        /// 0.92, 0.10) lies between the seat slab top at 0.90 and the cushion lump center at 0.955,
        /// and bodyCenter with bodySize spans x ±0.8, y 0 to 1.8 and z -0.85 to 0.55.
        /// </summary>
        static MeshData BuildAsgard(out Vector3 seat, out Vector3 bodySize, out Vector3 bodyCenter)
        {
            var m = new MeshData { Subdivide = 1 };
            seat       = new Vector3(0f, 0.92f, 0.10f);
            bodySize   = new Vector3(1.60f, 1.8f, 1.40f);
            bodyCenter = new Vector3(0f, 0.90f, -0.15f);
            float step = Mathf.PI / 8f;
            for (int i = 0; i < 3; i++)
            {
                // Three stacked tiers that shrink by 0.32 in radius and rise by 0.14: radii 2.35,
                // 2.03 and 1.71 at bases 0, 0.14 and 0.28, all centered on the same point as the
                // wall arc. Each tier has three lathes: the 0.10-high step with an inward lip, a
                // bulge just outside its top edge, and a small flare at its base.
                float r = 2.35f - i * 0.32f, lo = i * 0.14f;
                m.Lathe(8, new Vector3(0f, 0f, -0.2f), new[] { new Vector2(r, lo), new Vector2(r, lo + 0.10f), new Vector2(r - 0.03f, lo + 0.14f) }, 8, 8f, 0f, 0, step);
                m.Lathe(8, new Vector3(0f, 0f, -0.2f), new[] { new Vector2(r + 0.01f, lo + 0.085f), new Vector2(r + 0.035f, lo + 0.11f), new Vector2(r + 0.01f, lo + 0.135f), new Vector2(r - 0.03f, lo + 0.14f) }, 8, 8f, 0f, 0, step);
                m.Lathe(8, new Vector3(0f, 0f, -0.2f), new[] { new Vector2(r + 0.015f, lo), new Vector2(r + 0.03f, lo + 0.02f), new Vector2(r + 0.01f, lo + 0.035f) }, 8, 8f, 0f, 0, step);
            }

            // C is the shared center of the dais and the wall arc. The posts and beads below use
            // the direction toward C as their inward direction.
            var C = new Vector3(0f, 0f, -0.2f);
            var wallPath = new List<Vector3>();
            for (int i = 0; i <= 32; i++)
            {
                // 33 samples run from 118° to 242° in steps of 3.875°, with x from sin and z from
                // cos. The arc is therefore symmetric about x = 0 and passes directly behind the
                // seat at 180°, where z = -0.2 - 2.20 = -2.40.
                float angle = (118f + 124f * i / 32f) * Mathf.Deg2Rad;
                wallPath.Add(C + new Vector3(Mathf.Sin(angle) * 2.20f, 0f, Mathf.Cos(angle) * 2.20f));
            }
            // Each call builds a new lifted array, so the sweeps and railPath never write into
            // wallPath.
            System.Func<float, Vector3[]> wallAt = floor => {
                var pts = new Vector3[wallPath.Count];
                for (int i = 0; i < pts.Length; i++) pts[i] = wallPath[i] + Vector3.up * floor;
                return pts;
            };
            m.Sweep(7, wallAt(0.90f), RectProfile(0.34f, 1.40f, 0.03f), Fill(wallPath.Count, 1f), Vector3.up, 1.2f, false);
            m.Sweep(8, wallAt(0.12f), RectProfile(0.44f, 0.24f, 0.04f), Fill(wallPath.Count, 1f), Vector3.up, 1.2f, false);
            var taper = new float[wallPath.Count];
            for (int i = 0; i < taper.Length; i++)
            {
                // fromEnd counts the steps to the nearer end. Scales are 0.70 at i 0 and 32, 0.85
                // at i 1 and 31, and 1 everywhere else, so the top roll narrows into the two end
                // knobs added next.
                int fromEnd = Mathf.Min(i, taper.Length - 1 - i);
                taper[i] = fromEnd >= 2 ? 1f : 0.70f + 0.15f * fromEnd;
            }
            m.Sweep(0, wallAt(1.64f), Ellipse(0.20f, 0.065f, 12), taper, Vector3.up, 1.5f, false);
            foreach (int end in new[] { 0, wallPath.Count - 1 })
                m.Lump(0, wallPath[end] + Vector3.up * 1.64f, new Vector3(0.15f, 0.075f, 0.15f), 0f, 0, 6, 10);

            var railPath = wallAt(1.52f);
            // Skip 2 then Take Length - 4 keeps indices 2 through 30, which is 29 points, so the
            // rail stops two samples short of each end. The scale array from Fill must match that
            // 29-point length.
            m.Sweep(0, System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Take(System.Linq.Enumerable.Skip(railPath, 2), railPath.Length - 4)), Ellipse(0.18f, 0.022f, 10), Fill(railPath.Length - 4, 1f), Vector3.up, 1.5f, false);
            // Indices 2, 6, ... 30 give eight posts, the first and last lining up with the rail
            // ends. Each post is pulled 0.185 toward C and has a collar at 0.28. A rosette sits a
            // little further in at 1.36, oriented along the inward direction.
            for (int i = 2; i <= 30; i += 4)
            {
                Vector3 v = wallPath[i]; Vector3 w = (C - v).normalized; Vector3 post = v + w * 0.185f;
                m.Tube(0, new[] { post + Vector3.up * 0.26f, post + Vector3.up * 1.26f }, new[] { 0.040f, 0.034f }, 8, 1f, 2f, 0f, 0, true);
                m.Lump(0, post + Vector3.up * 0.28f, new Vector3(0.055f, 0.035f, 0.055f), 0f, 0, 4, 8);
                Rosette(m, v + w * 0.20f + Vector3.up * 1.36f, w, 0.075f);
            }
            // Runs one bead line per arc segment, 32 in all, inset 0.19 at height 1.48 just under
            // the rail. The loop stops at Count - 1 because each segment reads samples z and z +
            // 1.
            for (int z = 0; z < wallPath.Count - 1; z++)
            {
                Vector3 first = wallPath[z] + (C - wallPath[z]).normalized * 0.19f;
                Vector3 second = wallPath[z + 1] + (C - wallPath[z + 1]).normalized * 0.19f;
                Beads(m, first + Vector3.up * 1.48f, second + Vector3.up * 1.48f, 2, 0.018f);
            }

            // Both pedestals come from Pedestals(), the same list RavenEyes reads, so moving a
            // pedestal moves its eye positions too.
            foreach (Vector3 bed in Pedestals())
            {
                // The shaft is centered 0.35 above the base point. Every Panel call in this method
                // sits 0.001 past its box face; here the 0.60-wide shaft has faces at 0.30, so its
                // panels go at 0.301.
                m.Box(2, bed + Vector3.up * 0.35f, Vector3.right, Vector3.up,
                    new Vector3(0.60f, PedestalHeight, 0.60f), 1.4f);
                foreach (Vector3 n in new[] { Vector3.forward, Vector3.right, Vector3.left, Vector3.back })
                {
                    // Cross(up, n) gives the horizontal direction along each face; for example, n
                    // = forward gives right.
                    Vector3 side2 = Vector3.Cross(Vector3.up, n);
                    Panel(m, 7, 0, bed + Vector3.up * 0.35f + n * 0.301f, side2, Vector3.up, 0.40f, 0.46f);
                }
                m.Box(0, bed + Vector3.up * 0.73f, Vector3.right, Vector3.up,
                    new Vector3(0.70f, 0.06f, 0.70f), 1f);
                m.Box(0, bed + Vector3.up * 0.775f, Vector3.right, Vector3.up,
                    new Vector3(0.62f, 0.03f, 0.62f), 1f);
                foreach (Vector3 n in new[] { Vector3.forward, Vector3.right, Vector3.left, Vector3.back })
                {
                    Vector3 side2 = Vector3.Cross(Vector3.up, n);
                    // The cap slab at 0.73 is 0.70 wide, so bead lines at 0.355 from the center
                    // run 0.005 outside its edges, each 0.66 long.
                    Vector3 mid = bed + Vector3.up * 0.73f + n * 0.355f;
                    Beads(m, mid - side2 * 0.33f, mid + side2 * 0.33f, 12, 0.014f);
                }
                m.Box(0, bed + Vector3.up * 0.035f, Vector3.right, Vector3.up,
                    new Vector3(0.68f, 0.07f, 0.68f), 1f);
                // ix and iz take only -1 and 1, which places four columns at the ±0.32 corners,
                // starting on top of the 0.07-high base slab.
                for (int ix = -1; ix <= 1; ix += 2)
                    for (int iz = -1; iz <= 1; iz += 2)
                        Column(m, bed + new Vector3(ix * 0.32f, 0.07f, iz * 0.32f), 0.59f, 0.032f);
                // The raven gets its own mesh with Subdivide 2 and is built in absolute
                // coordinates around the perch, then merged by AppendScaled with the perch and
                // RavenScale.
                var raven = new MeshData { Subdivide = 2 };
                // The last argument is +1 for the pedestal at positive x and -1 otherwise. Inside
                // Raven it only feeds the body lump's integer argument, as 141 or 139.
                Raven(raven, bed + Vector3.up * RavenPerch, bed.x > 0f ? 1 : -1);
                m.AppendScaled(raven, bed + Vector3.up * RavenPerch, RavenScale);
            }
            // The hinge block takes x and z from RingCenter. It spans y 0.42 to 1.18, with its cap
            // at 1.20 and a lathe finial from 1.23.
            Vector3 hingeCenter = new Vector3(RingCenter.x, 0.42f, RingCenter.z);
            m.Box(2, hingeCenter + Vector3.up * 0.38f, Vector3.right, Vector3.up,
                new Vector3(0.42f, 0.76f, 0.34f), 1.4f);
            Panel(m, 7, 0, hingeCenter + new Vector3(0f, 0.38f, 0.171f), Vector3.right, Vector3.up, 0.28f, 0.6f);

            m.Box(0, hingeCenter + Vector3.up * 0.78f, Vector3.right, Vector3.up,
                new Vector3(0.50f, 0.06f, 0.42f), 1f);
            m.Lathe(0, hingeCenter + Vector3.up * 0.81f,
                new[] { new Vector2(0.20f, 0f), new Vector2(0.24f, 0.05f), new Vector2(0.12f, 0.12f), new Vector2(0.08f, 0.20f) },
                16, 2f, 0f, 0, 0f);
            // The seat box spans y 0.42 to 0.90 with its front face at z 0.44. The slabs at 0.90
            // and 0.44 and their bead lines at z 0.485 and 0.495 are sized to that box, so
            // resizing it means moving all of them.
            m.Box(2, new Vector3(0f, 0.66f, 0.05f), Vector3.right, Vector3.up,
                new Vector3(0.95f, 0.48f, 0.78f), 1.4f);
            Panel(m, 7, 0, new Vector3(0f, 0.66f, 0.441f), Vector3.right, Vector3.up, 0.74f, 0.34f);
            m.Box(0, new Vector3(0f, 0.72f, 0.470f), Vector3.right, Vector3.up,
                new Vector3(0.20f, 0.09f, 0.04f), 1f);
            m.Box(0, new Vector3(0f, 0.63f, 0.465f), Vector3.right, Vector3.up,
                new Vector3(0.045f, 0.14f, 0.03f), 1f);
            m.Lump(4, new Vector3(0f, 0.72f, 0.495f), new Vector3(0.025f, 0.025f, 0.012f), 0f, 0, 4, 6);
            m.Box(0, new Vector3(0f, 0.9f, 0.06f), Vector3.right, Vector3.up,
                new Vector3(1.00f, 0.05f, 0.84f), 1f);
            m.Box(0, new Vector3(0f, 0.42f + 0.02f, 0.06f), Vector3.right, Vector3.up,
                new Vector3(1.02f, 0.04f, 0.84f + 0.02f), 1f);
            m.Lump(3, new Vector3(0f, 0.955f, 0.08f), new Vector3(0.44f, 0.075f, 0.38f), 0.03f, 3, 8, 16);
            Beads(m, new Vector3(-0.48f, 0.9f, 0.485f), new Vector3(0.48f, 0.9f, 0.485f), 26, 0.014f);
            Beads(m, new Vector3(-0.49f, 0.42f + 0.02f, 0.495f), new Vector3(0.49f, 0.42f + 0.02f, 0.495f), 26, 0.012f);
            for (int ix = -1; ix <= 1; ix += 2)
                Rosette(m, new Vector3(ix * 0.30f, 0.66f, 0.452f), Vector3.forward, 0.04f);
            // The back box spans y 0.92 to 2.02 with its front at z -0.30. The frame at -0.298,
            // the relief lump and the 3×3 studs (x -0.15 to 0.15, y 1.17 to 1.67) sit in front of
            // it, and the crest slab at 2.04 rests on its top.
            m.Box(2, new Vector3(0f, 1.47f, -0.36f), Vector3.right, Vector3.up,
                new Vector3(0.92f, 1.10f, 0.12f), 1.4f);
            Frame(m, 0, new Vector3(0f, 1.47f, -0.298f), Vector3.right, Vector3.up, 0.86f, 1.04f, 0.05f, 0.05f, 0.030f);
            m.Lump(3, new Vector3(0f, 1.42f, -0.29f), new Vector3(0.36f, 0.42f, 0.055f), 0.03f, 5, 10, 14);
            for (int r = 0; r < 3; r++)
                for (int c = -1; c <= 1; c++)
                    m.Lump(0, new Vector3(c * 0.15f, 1.17f + r * 0.25f, -0.234f), new Vector3(0.016f, 0.016f, 0.012f), 0f, 0, 4, 6);
            m.Box(0, new Vector3(0f, 2.04f, -0.36f), Vector3.right, Vector3.up,
                new Vector3(1.00f, 0.06f, 0.18f), 1f);
            Beads(m, new Vector3(-0.48f, 2.04f, -0.265f), new Vector3(0.48f, 2.04f, -0.265f), 26, 0.014f);
            // Rosettes land at x ±0.405 and y 0.975 or 1.965, and each x side gets one finial on
            // the crest at x ±0.47.
            for (int iy = -1; iy <= 1; iy += 2)
            {
                for (int ix = -1; ix <= 1; ix += 2)
                    Rosette(m, new Vector3(iy * 0.405f, 1.47f + ix * 0.495f, -0.262f), Vector3.forward, 0.045f);
                m.Lathe(0, new Vector3(iy * 0.47f, 2.07f, -0.36f), new[] {
                    new Vector2(0.05f, 0f), new Vector2(0.06f, 0.025f), new Vector2(0.03f, 0.05f),
                    new Vector2(0.045f, 0.085f), new Vector2(0.02f, 0.13f), new Vector2(0.004f, 0.17f) }, 12, 1f, 0f, 0, 0f);
            }
            // On each side, a back column rises from y 0.92 under the finial, then an arm block
            // centered at d = (±0.62, 0.78, 0.02) spans y 0.42 to 1.14.
            for (int ix = -1; ix <= 1; ix += 2)
            {
                Column(m, new Vector3(ix * 0.47f, 0.92f, -0.36f), 1.10f, 0.04f);
                Vector3 d = new Vector3(ix * 0.62f, 0.78f, 0.020f);
                m.Box(2, d, Vector3.right, Vector3.up, new Vector3(0.28f, 0.72f, 0.8f), 1.4f);
                // The outer panel sits at ±0.141 from the block center, and its horizontal axis
                // flips between sides so the two arms mirror each other.
                Panel(m, 7, 0, d + new Vector3(ix * 0.141f, 0f, 0f), ix > 0 ? Vector3.back : Vector3.forward, Vector3.up, 0.60f, 0.54f);
                Panel(m, 7, 0, d + new Vector3(0f, 0f, 0.401f), Vector3.right, Vector3.up, 0.18f, 0.54f);
                m.Box(2, d + new Vector3(0f, 0.38f, 0.02f), Vector3.right, Vector3.up,
                    new Vector3(0.34f, 0.06f, 0.86f), 1.4f);
                // The front roll lies along x from -0.17 to 0.17 with radius 0.07. At each end,
                // ±0.175, sit a torus and a rosette; the rosette is pushed 0.012 further out and
                // oriented along ±x by the sign of sx.
                m.Tube(2, new[] { d + new Vector3(-0.17f, 0.40f, 0.45f), d + new Vector3(0.17f, 0.40f, 0.45f) },
                    new[] { 0.07f, 0.07f }, 14, 1f, 2f, 0f, 0, true);
                foreach (float sx in new[] { -0.175f, 0.175f })
                {
                    m.Torus(2, d + new Vector3(sx, 0.40f, 0.45f), Vector3.right, 0.045f, 0.020f, 14, 6);
                    Rosette(m, d + new Vector3(sx + Mathf.Sign(sx) * 0.012f, 0.40f, 0.45f),
                        Vector3.right * Mathf.Sign(sx), 0.04f);
                }
                // The front column starts at y 0.42, the bottom of the arm block, and stands at
                // its outer front corner.
                Column(m, d + new Vector3(ix * 0.12f, -0.36f, 0.38f), 0.66f, 0.03f);
            }
            // The returned mesh leaves with Subdivide 1; the ravens' Subdivide 2 stays on their
            // own meshes.
            m.Subdivide = 1;
            return m;
        }

        /// <summary>
        /// Pedestal base points, mirrored in x. A new array is built on every call.
        /// </summary>
        public static Vector3[] Pedestals() => new[] {
            new Vector3( 1.20f, 0.42f, -0.02f), new Vector3(-1.20f, 0.42f, -0.02f) };

        /// <summary>
        /// Returns four points, two per pedestal, with the x = 1.20 pedestal first. Each point
        /// takes the eye offset Raven uses (a + e, where a is the perch lowered by RavenDrop),
        /// measures it from the perch and multiplies it by RavenScale. Any change to Raven's eye
        /// placement, RavenDrop, RavenScale or RavenPerch must keep both in step.
        /// </summary>
        public static List<Vector3> RavenEyes()
        {
            var eyes = new List<Vector3>();
            foreach (var bed in Pedestals())
            {
                Vector3 perch = bed + Vector3.up * RavenPerch;
                foreach (var e in RavenEyeSpots())
                    eyes.Add(perch + (e + Vector3.down * RavenDrop) * RavenScale);
            }
            return eyes;
        }

        /// <summary>
        /// Two offsets mirrored in x about RavenHead: 0.066 to each side, 0.02 up and 0.04 forward.
        /// </summary>
        static Vector3[] RavenEyeSpots() => new[] { RavenHead + new Vector3(0.066f, 0.02f, 0.040f),
            RavenHead + new Vector3(-0.066f, 0.02f, 0.040f) };

        /// <summary>
        /// The beak points toward +z. Every part except the lower legs and feet is placed from a,
        /// which sits RavenDrop below the perch. The feet are placed from the perch itself, so they
        /// stay on it whatever RavenDrop is.
        /// </summary>
        static void Raven(MeshData m, Vector3 perch, int s)
        {
            Vector3 a = perch + Vector3.down * RavenDrop;
            var heightSpine = new[] {
                new Vector3(0, 0.20f, -0.42f), new Vector3(0, 0.30f, -0.26f), new Vector3(0, 0.44f, -0.10f),
                new Vector3(0, 0.58f, 0.04f), new Vector3(0, 0.70f, 0.14f), new Vector3(0, 0.79f, 0.22f),
                new Vector3(0, 0.85f, 0.28f), new Vector3(0, 0.865f, 0.34f), new Vector3(0, 0.855f, 0.40f) };
            // One scale per spine point: the nine entries must match the nine points, with the
            // thickest (1.0) at the third.
            var girth = new[] { 0.35f, 0.75f, 1.0f, 0.95f, 0.66f, 0.5f, 0.48f, 0.44f, 0.33f };
            for (int i = 0; i < heightSpine.Length; i++) heightSpine[i] += a;
            // Subdivide is raised to 2 only for the body sweep and then restored, so the caller's
            // setting survives.
            int savedSub = m.Subdivide;
            m.Subdivide = 2;
            m.Sweep(5, heightSpine, Ellipse(0.17f, 0.20f, 14), girth, Vector3.up, 2.5f, false);
            m.Subdivide = savedSub;
            m.Lump(5, a + new Vector3(0, 0.50f, 0.05f), new Vector3(0.15f, 0.17f, 0.12f), 0.04f, 140 + s, 8, 12);
            Vector3 head = a + new Vector3(0, 0.85f, 0.37f);
            // The upper beak has five points tapering from 1 to 0.08. The lower beak below it is
            // shorter, three points tapering to 0.15.
            m.Sweep(5, new[] { head, head + new Vector3(0, 0.005f, 0.11f), head + new Vector3(0, -0.005f, 0.18f),
                head + new Vector3(0, -0.030f, 0.245f), head + new Vector3(0, -0.058f, 0.27f) },
                Ellipse(0.032f, 0.040f, 10), new[] { 1f, 0.82f, 0.6f, 0.35f, 0.08f }, Vector3.up, 4f, false);
            m.Sweep(5, new[] { head + new Vector3(0, -0.02f, 0.02f), head + new Vector3(0, -0.026f, 0.11f),
                head + new Vector3(0, -0.030f, 0.19f) }, Ellipse(0.026f, 0.018f, 8), new[] { 1f, 0.70f, 0.15f }, Vector3.up, 4f, false);
            // Five crest feathers, i from -2 to 2, spaced 0.012 apart in x and fanned by tilting
            // each direction i × 0.10 sideways.
            for (int i = -2; i <= 2; i++)
            {
                Vector3 at = head + new Vector3(i * 0.012f, 0.03f, -0.020f);
                m.Leaf(5, at, new Vector3(i * 0.10f, -0.15f, 1f).normalized, Vector3.up,
                    0.070f, 0.25f, 0.05f, 2);
            }
            foreach (var e in RavenEyeSpots())
                m.Lump(4, a + e, new Vector3(0.018f, 0.018f, 0.014f), 0f, 0, 5, 8);

            for (int i = 0; i < 12; i++)
            {
                // Two rows of six neck feathers. i % 6 picks the angle (-60, -36, -12, 12, 36 or
                // 60 degrees), and integer division i / 6 gives half 0 or 1. For example, i = 7
                // sits at -36° in the second row, 0.07 lower, 0.03 further back and 0.02 longer.
                float angle = (-60 + (i % 6) * 24) * Mathf.Deg2Rad;
                float half = i / 6;
                Vector3 at = a + new Vector3(Mathf.Sin(angle) * 0.06f,
                    0.78f - half * 0.07f, 0.3f - half * 0.03f);
                Vector3 dir = new Vector3(Mathf.Sin(angle) * 0.3f, -1f, -0.25f).normalized;
                m.Leaf(5, at, dir, new Vector3(Mathf.Sin(angle), 0.1f, Mathf.Cos(angle)),
                    0.110f + half * 0.020f, 0.22f, 0.08f, 2);
            }
            for (int side = -1; side <= 1; side += 2)
            {
                Vector3 outward = new Vector3(side, 0f, 0f);
                var wing = new[] {
                    a + new Vector3(side * 0.12f, 0.64f, 0.08f),
                    a + new Vector3(side * 0.16f, 0.52f, -0.08f),
                    a + new Vector3(side * 0.15f, 0.38f, -0.26f),
                    a + new Vector3(side * 0.08f, 0.27f, -0.44f) };
                m.Sweep(5, wing, Ellipse(0.035f, 0.11f, 10), new[] { 0.8f, 1f, 0.85f, 0.4f }, Vector3.up, 2.5f, false);
                // Two rows of five coverts step 0.045 down and 0.06 back per feather. The second
                // row sits 0.012 further out, 0.06 lower and 0.04 back, and is 0.06 longer. Six
                // primaries starting at 0.42 follow.
                for (int j = 0; j < 2; j++)
                    for (int i = 0; i < 5; i++)
                    {
                        Vector3 at = a + new Vector3(side * (0.165f + j * 0.012f), 0.6f - i * 0.045f - j * 0.06f, 0.04f - i * 0.06f - j * 0.04f);
                        Vector3 dir = new Vector3(-side * 0.04f, -0.5f, -1f).normalized;
                        m.Leaf(5, at, dir, outward + Vector3.up * 0.25f, 0.20f + j * 0.06f, 0.26f, 0.05f, 2);
                    }
                for (int i = 0; i < 6; i++)
                {
                    Vector3 at = a + new Vector3(side * (0.13f - i * 0.012f), 0.42f - i * 0.012f, -0.18f - i * 0.025f);
                    Vector3 dir = new Vector3(-side * (0.06f + i * 0.02f), -0.42f, -1f).normalized;
                    m.Leaf(5, at, dir, outward + Vector3.up * 0.50f, 0.42f + i * 0.02f, 0.14f, 0.04f, 2);
                }
            }
            for (int i = 0; i < 7; i++)
            {
                // off runs from -0.105 to 0.105 in steps of 0.035, and w falls from 0.40 at i = 3
                // to 0.295 at i = 0 and 6.
                float off = (i - 3) * 0.035f;
                float w = 0.40f - Mathf.Abs(i - 3) * 0.035f;
                Vector3 dir = new Vector3(off * 1.4f, -0.5f, -1f).normalized;
                m.Leaf(5, a + new Vector3(off, 0.22f, -0.36f), dir, Vector3.up, w, 0.16f, 0.03f, 2);
            }
            for (int side = -1; side <= 1; side += 2)
            {
                // Each leg has a thick upper tube from the body to mid, a thin tube down to the
                // foot just above the perch, three forward toes fanned ±0.45 in x, and one rear
                // toe.
                Vector3 tail = a + new Vector3(side * 0.06f, 0.36f, -0.04f);
                Vector3 mid = perch + new Vector3(side * 0.07f, 0.10f, 0.05f);
                Vector3 foot = perch + new Vector3(side * 0.075f, 0.012f, 0.10f);
                m.Tube(5, new[] { tail, mid }, new[] { 0.045f, 0.028f }, 8, 1f, 2f, 0f, 0, false);
                m.Tube(0, new[] { mid, foot }, new[] { 0.018f, 0.016f }, 8, 1f, 2f, 0f, 0, false);
                for (int i = -1; i <= 1; i++)
                {
                    Vector3 t = new Vector3(i * 0.45f, 0f, 1f).normalized;
                    m.Tube(0, new[] { foot, foot + t * 0.07f + Vector3.up * 0.004f, foot + t * 0.10f - Vector3.up * 0.025f },
                        new[] { 0.013f, 0.010f, 0.002f }, 6, 1f, 2f, 0f, 0, false);
                }
                m.Tube(0, new[] { foot, foot + new Vector3(0, 0, -0.07f), foot + new Vector3(0, -0.025f, -0.095f) },
                    new[] { 0.012f, 0.009f, 0.002f }, 6, 1f, 2f, 0f, 0, false);
            }
        }

        /// <summary>
        /// Builds the ring flat in the XY plane with n = +z as its axis. frame is returned whole.
        /// The center boss is built in bossRing and reaches the caller only as the two halves from
        /// SplitByX.
        /// </summary>
        public static void AsgardRingParts(out MeshData frame, out MeshData left, out MeshData right)
        {
            frame = new MeshData { Subdivide = 1 };
            Vector3 o = Vector3.zero; Vector3 n = Vector3.forward;
            var outer = Circle(o, 1.18f, 64);
            // A closed 64-sample sweep at radius 1.18. The bands sit 0.132 out along ±n on both
            // faces and span radii 1.07 to 1.29.
            frame.Sweep(0, outer, RectProfile(0.26f, 0.26f, 0.03f), Fill(outer.Length, 1f), n, 1.5f, true);
            frame.Band(6, o + n * 0.132f, n, 1.07f, 1.29f, 96, 4);
            frame.Band(6, o - n * 0.132f, -n, 1.07f, 1.29f, 96, 4);
            foreach (float rr in new[] { 1.33f, 1.03f })
            {
                var ring = Circle(o, rr, 60);
                frame.Sweep(0, ring, Ellipse(0.04f, 0.17f, 10), Fill(ring.Length, 1f), n, 1.5f, true);
            }
            for (int i = 0; i < RingRunes; i++)
            {
                // With u = (sin a, cos a), a = 0 points straight up and angles grow toward +x. The
                // half-step (i + 0.5) keeps every stud off that top point; with RingRunes 8, for
                // example, studs sit at 22.5°, 67.5° and so on.
                float a = (i + 0.5f) / RingRunes * Mathf.PI * 2;
                Vector3 u = new Vector3(Mathf.Sin(a), Mathf.Cos(a), 0f);
                frame.Lump(0, o + u * 1.36f, new Vector3(0.04f, 0.04f, 0.04f), 0f, 0, 5, 8);
            }
            // Two faces fill radii 0.66 to 1.04. The rim at 0.66 and four spokes at 45°, 135°,
            // 225° and 315° from the top join it to the band, each spoke widening from scale 1 to
            // 1.2 going outward.
            frame.Annulus(7, o + n * 0.04f, n, 0.66f, 1.04f, 64, 2.4f);
            frame.Annulus(7, o - n * 0.04f, -n, 0.66f, 1.04f, 64, 2.4f);
            var wheel = Circle(o, 0.66f, 56);
            frame.Sweep(0, wheel, Ellipse(0.05f, 0.11f, 10), Fill(wheel.Length, 1f), n, 1.5f, true);
            for (int i = 0; i < 4; i++)
            {
                float a = i * Mathf.PI * 0.5f + Mathf.PI * 0.25f;
                Vector3 u = new Vector3(Mathf.Sin(a), Mathf.Cos(a), 0f);
                frame.Sweep(0, new[] { o + u * 0.66f, o + u * 1.06f }, RectProfile(0.12f, 0.14f, 0.03f), new[] { 1f, 1.2f }, n, 1.5f, false);
            }
            var bossRing = new MeshData { Subdivide = 1 };
            bossRing.Annulus(2, o + n * 0.025f, n, 0f, 0.65f, 48, 1f);
            bossRing.Annulus(2, o - n * 0.025f, -n, 0f, 0.65f, 48, 1f);
            // A closed 150-sample curve. The radius 0.33 + 0.20 cos 4a swings between 0.13 and
            // 0.53 while the angle 3a + π/4 turns three times as fast, and the depth varies
            // between 0.03 and 0.11. At t = 0 the radius is 0.53 at 45°, giving the point (0.375,
            // 0.375, 0.07).
            var face = new Vector3[150];
            for (int t = 0; t < 150; t++)
            {
                float a = t * Mathf.PI * 2f / 150f;
                float rad = 0.33f + 0.20f * Mathf.Cos(4f * a);
                face[t] = o + n * (0.07f + 0.04f * Mathf.Sin(4f * a)) + new Vector3(rad * Mathf.Cos(3f * a + Mathf.PI * 0.25f), rad * Mathf.Sin(3f * a + Mathf.PI * 0.25f), 0f);
            }
            bossRing.Sweep(0, face, Ellipse(0.04f, 0.028f, 8), Fill(150, 1f), n, 2f, true);
            var bossDisc = Circle(o, 0.6f, 48);
            bossRing.Sweep(0, bossDisc, Ellipse(0.03f, 0.06f, 8), Fill(bossDisc.Length, 1f), n, 1.5f, true);
            // The vertical bar from y -0.62 to 0.62 lies on x = 0, across the split line, so its
            // triangles are shared out between the halves by their centroids.
            bossRing.Sweep(0, new[] { o + new Vector3(0, -0.62f, 0), o + new Vector3(0, 0.62f, 0) }, RectProfile(0.03f, 0.10f, 0.01f), new[] { 1f, 1f }, n, 2f, false);
            // The split copies whatever bossRing holds now, so any boss part must be added before
            // this line.
            SplitByX(bossRing, out left, out right);
        }

        /// <summary>
        /// Each triangle goes whole to one half by its centroid x: below 0 goes left, 0 or more
        /// goes right. For example, x values -0.2, -0.1 and 0.4 average 0.033 and go right. No
        /// triangle is cut, so the seam follows triangle edges. A half copies a source vertex and
        /// its UV only the first time it uses it, so a vertex on the seam appears in both halves.
        /// Slot numbers are kept, and src is only read.
        /// </summary>
        static void SplitByX(MeshData src, out MeshData left, out MeshData right)
        {
            left = new MeshData(); right = new MeshData();
            var leftMap = new Dictionary<int, int>(); var rightMap = new Dictionary<int, int>();
            for (int slot = 0; slot < Slots; slot++)
            {
                var tris = src.Triangles[slot];
                for (int i = 0; i < tris.Count; i += 3)
                {
                    float cx = (src.Vertices[tris[i]].x + src.Vertices[tris[i + 1]].x + src.Vertices[tris[i + 2]].x) / 3f;
                    var dst = cx < 0 ? left : right; var map = cx < 0 ? leftMap : rightMap;
                    for (int k = 0; k < 3; k++)
                    {
                        int idx = tris[i + k];
                        if (!map.TryGetValue(idx, out int ni))
                        {
                            ni = dst.Vertices.Count;
                            dst.Vertices.Add(src.Vertices[idx]);
                            dst.Uvs.Add(src.Uvs[idx]);
                            map[idx] = ni;
                        }
                        dst.Triangles[slot].Add(ni);
                    }
                }
            }
        }
        /// <summary>
        /// Applies the power to the magnitude and restores the sign, so SPow(-8, 1/3) ≈ -2 and
        /// SPow(4, 0.5) = 2. For x = 0 and positive e the result is 0.
        /// </summary>
        static float SPow(float x, float e) => Mathf.Sign(x) * Mathf.Pow(Mathf.Abs(x), e);
    }
}
