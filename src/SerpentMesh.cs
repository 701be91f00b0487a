using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LoreAccurateDemigods
{
    // The serpent's model, built in code:
    //
    //   Head     the skull, snout, eyes, frills and spikes, with the inside of the upper mouth.
    //   Jaw      the lower jaw, kept off the head so it can open on its own.
    //   Body     a ribbon of rings laid along the center line, however many the caller wants to
    //            spend, so it can be drawn along the serpent's real path. The fins, faded in at
    //            the head and out at the tail, and the spike rows along the flanks.
    internal class SerpentMesh
    {
        /// <summary>
        /// Indices into Triangles, one submesh per material. Parts is their count and must match
        /// the four lists in Triangles.
        /// </summary>
        public const int Skin = 0;
        public const int Teeth = 1;
        public const int Glow = 2;
        public const int Mouth = 3;
        public const int Parts = 4;

        /// <summary>
        /// Each ring holds RingSides + 1 vertices. The last repeats the first position with u = 1,
        /// so the texture wraps without a seam.
        /// </summary>
        public const int RingSides = 32;
        /// <summary>
        /// The longest gap allowed between rings: a 2.0 span gets ceil(2.0 / 0.8) = 3 rings.
        /// </summary>
        private const float RingStep = 0.8f;
        private const float ScaleLength = 2.2f;
        private const int ScalesAround = 14;
        public const float BodyRadius = 4.6f;
        public const float HeadScale = 2.7f;
        public const float TextureLength = 16f;
        private const float FrondStep = 3.4f;
        private const float FrondHeight = 7f;
        private const float SpikeStep = 2.4f;
        private const float SpikeLength = 3.4f;
        private const float FinFade = 4f;
        public static readonly Vector3 Hinge = new Vector3(0f, -0.55f, 1.1f);

        /// <summary>
        /// Vertices and Uv stay index for index in step, and every list in Triangles indexes into
        /// both.
        /// </summary>
        public readonly List<Vector3> Vertices = new List<Vector3>();
        public readonly List<Vector2> Uv = new List<Vector2>();
        public readonly List<int>[] Triangles = { new List<int>(), new List<int>(), new List<int>(), new List<int>() };

        /// <summary>
        /// Built in head space: x across, y up, z toward the snout. The neck blob reaches behind z
        /// = 0.
        /// </summary>
        public static SerpentMesh Head()
        {
            SerpentMesh m = new SerpentMesh();
            float pate = 1.7037036f;

            // The skull in four blobs from the crown forward to the tip of the snout.
            m.Blob(new Vector3(0, 0.4f, 1.7f), new Vector3(2.6f, 1.5f, 2.4f), Turn(0, 0, 0), Skin, 0);
            m.Blob(new Vector3(0, 0.15f, 3.9f), new Vector3(2.05f, 1.05f, 2.2f), Turn(6, 0, 0), Skin, 0.3f);
            m.Blob(new Vector3(0, -0.08f, 5.8f), new Vector3(1.35f, 0.8f, 1.6f), Turn(12, 0, 0), Skin, 0.6f);
            m.Blob(new Vector3(0, -0.4f, 7f), new Vector3(0.95f, 0.68f, 0.8f), Turn(25, 0, 0), Skin, 0.9f);
            m.Blob(new Vector3(0, -0.15f, -0.5f), new Vector3(pate, pate, 1.8f), Turn(0, 0, 0), Skin, 0.5f); // the neck, behind the head

            // side runs -1 then 1, mirroring each feature across x = 0.
            for (int side = -1; side <= 1; side += 2)
            {
                m.Blob(new Vector3(side * 1.5f, 1.18f, 3.55f), new Vector3(0.7f, 0.36f, 1.15f), Turn(-14, side * 16, side * -28), Skin, 0.2f); // brow bone, cupping the eye
                m.Blob(new Vector3(side * 1.72f, 0.82f, 4.05f), new Vector3(0.2f, 0.08f, 0.36f), Turn(0, side * 22, side * -20), Glow, 0); // the eye itself
                m.Blob(new Vector3(side * 1.9f, -0.35f, 2.2f), new Vector3(0.75f, 0.85f, 1.8f), Turn(0, side * 8, 0), Skin, 0.4f); // cheek and flank
                m.Blob(new Vector3(side * 0.45f, 0.05f, 7.25f), new Vector3(0.22f, 0.16f, 0.28f), Turn(0, 0, 0), Skin, 0.7f); // nostril, proud on the snout

                // The horns above the eye, sweeping up and back past the crown.
                m.Spike(new Vector3(side * 1.55f, 1.35f, 1.1f), new Vector3(side * 3.6f, 2.6f, -4.8f), 0.6f, Teeth);
                m.Spike(new Vector3(side * 0.95f, 1.6f, 0.6f), new Vector3(side * 1.9f, 3.6f, -3.8f), 0.42f, Teeth);

                // Spikes down the flank, raked back toward the neck and shorter as they go down.
                for (int i = 0; i < 4; i++)
                {
                    Vector3 root = new Vector3(side * 2.35f, -0.1f - i * 0.45f, 1.8f - i * 0.5f);
                    m.Spike(root, root + new Vector3(side * (2.2f - i * 0.3f), -0.3f - i * 0.25f, -2.6f + i * 0.3f), 0.3f, Skin);
                }
                // The row of teeth along the edge of the upper jaw, longest at the front.
                for (int i = 0; i < 9; i++)
                {
                    // along goes from 0 to 1 over the nine teeth. The front tooth sits at z 6.6
                    // and drops 0.85; the back one sits at z 2.6 and drops 0.45.
                    float along = i / 8f;
                    float forward = Mathf.Lerp(6.6f, 2.6f, along);
                    float outward = side * Mathf.Lerp(0.75f, 1.75f, along);
                    float lift = Mathf.Lerp(0.85f, 0.45f, along);
                    Vector3 root = new Vector3(outward, -0.45f - 0.25f * (1f - along), forward);
                    m.Spike(root, root + new Vector3(side * 0.05f, -lift, -0.25f * lift),
                            0.15f + 0.06f * (1f - along), Teeth);
                }
                // A long fang at the front of the upper jaw.
                m.Spike(new Vector3(side * 0.62f, -0.55f, 6.75f), new Vector3(side * 0.95f, -2.5f, 7f), 0.24f, Teeth);
            }
            // The spines along the top of the head.
            for (int i = 0; i < 5; i++)
            {
                Vector3 root = new Vector3(0, 1.85f - i * 0.12f, 3f - i * 0.8f);
                m.Spike(root, root + new Vector3(0, 1.3f - i * 0.12f, -1.1f), 0.32f, Skin);
            }
            // The frills: rows of flat scales laid over the crown, each set just on the head's
            // upper surface, three to a row at the front and four further back.
            for (int row = 0; row < 7; row++)
            {
                float z = 3.4f - row * 0.75f;
                int perRow = row < 2 ? 3 : 4;
                for (int j = 0; j < perRow; j++)
                {
                    // Rows are centred on x = 0, so three to a row gives x of -1.05, 0 and 1.05.
                    // Odd rows move 0.2 to the side.
                    float x = (j - (perRow - 1) * 0.5f) * 1.05f + (row % 2 == 0 ? 0f : 0.2f);
                    // This is the height of an ellipsoid 2.7 wide and 3.4 long, centred at z 1.6.
                    // The clamp keeps the square root's argument from going negative, so a scale
                    // past the edge sits at y 0.43 rather than taking a NaN.
                    float ny = Mathf.Sqrt(Mathf.Clamp01(1f - (x * x) / (2.7f * 2.7f)
                                                          - (z - 1.6f) * (z - 1.6f) / (3.4f * 3.4f)));
                    float y = 0.4f + 1.5f * ny + 0.03f;
                    // The roll grows with x, so scales further out tip down with the curve of the
                    // crown.
                    m.Blob(new Vector3(x, y, z), new Vector3(0.75f, 0.16f, 0.95f), Turn(-16, 0, -x * 22),
                           Skin, row * 0.37f);
                }
            }

            // The inside of the upper mouth.
            m.Blob(new Vector3(0, -0.42f, 4f), new Vector3(1.45f, 0.2f, 2.8f), Turn(0, 0, 0), Mouth, 0);
            return m;
        }

        /// <summary>
        /// Built in the same space as Head.
        /// </summary>
        public static SerpentMesh Jaw()
        {
            SerpentMesh m = new SerpentMesh();
            m.Blob(new Vector3(0, -1.2f, 3f), new Vector3(1.75f, 0.75f, 2.4f), Turn(0, 0, 0), Skin, 0.2f);
            m.Blob(new Vector3(0, -1.1f, 5.3f), new Vector3(1.25f, 0.6f, 1.6f), Turn(-6, 0, 0), Skin, 0.5f);
            m.Blob(new Vector3(0, -0.95f, 6.6f), new Vector3(0.8f, 0.48f, 0.75f), Turn(-12, 0, 0), Skin, 0.8f);
            m.Blob(new Vector3(0, -0.7f, 3.9f), new Vector3(1.2f, 0.18f, 2.6f), Turn(0, 0, 0), Mouth, 0);

            // The teeth along the edge of the lower jaw, the first the longest
            for (int side = -1; side <= 1; side += 2)
            {
                for (int i = 0; i < 8; i++)
                {
                    float along = i / 7f;
                    float forward = Mathf.Lerp(6.6f, 2.8f, along);
                    Vector3 root = new Vector3(side * Mathf.Lerp(0.5f, 1.45f, along), -0.65f, forward);
                    // Lower teeth point up, against the upper row. The first stands 1.1 tall and
                    // the rest run from 0.75 down to 0.4.
                    float lift = i == 0 ? 1.1f : Mathf.Lerp(0.75f, 0.4f, along);
                    m.Spike(root, root + new Vector3(-side * 0.06f, lift, 0.2f * lift),
                            0.15f + 0.05f * (1f - along), Teeth);
                }
                // A row of spikes under the jaw, growing toward the back
                for (int i = 0; i < 7; i++)
                {
                    float along = i / 6f;
                    Vector3 root = new Vector3(side * Mathf.Lerp(0.55f, 1.4f, along), -1.75f + 0.2f * along,
                                               Mathf.Lerp(5.6f, 1.2f, along));
                    float lift = Mathf.Lerp(0.9f, 2.4f, along);
                    m.Spike(root, root + new Vector3(side * 0.25f, -lift, -0.55f * lift),
                            Mathf.Lerp(0.16f, 0.3f, along), Skin);
                }
            }
            return m;
        }
        /// <summary>
        /// Fills the caller's lists, clearing them first. fins and spikes are triangle lists over
        /// the same vertices, which they reach after the tube's. Returns false, with every list
        /// left empty, when the path yields fewer than two rings. Works through the shared static
        /// per-ring lists, so calls must not overlap.
        /// </summary>
        public static bool Body(List<Vector3> sparse, List<Vector3> vertices, List<Vector2> uv,
                                List<int> triangles, List<int> fins, List<int> spikes)
        {
            vertices.Clear();
            uv.Clear();
            triangles.Clear();
            fins.Clear();
            spikes.Clear();
            ups.Clear();
            rights.Clear();
            forwards.Clear();
            lengths.Clear();
            rings.Clear();

            // Rings stand RingStep apart down the whole run, so the tube follows the bends of the
            // path rather than cutting across them.
            for (int i = 0; i < sparse.Count; i++)
            {
                // The first point is added once. Each segment then adds only its far end, so
                // shared points are not doubled.
                if (i == 0)
                {
                    rings.Add(sparse[0]);
                    continue;
                }
                float span = Vector3.Distance(sparse[i - 1], sparse[i]);
                // Max(1) makes a zero-length segment, from a repeated point, still add one ring.
                int steps = Mathf.Max(1, Mathf.CeilToInt(span / RingStep));
                for (int step = 1; step <= steps; step++)
                    rings.Add(Vector3.Lerp(sparse[i - 1], sparse[i], step / (float)steps));
            }

            List<Vector3> path = rings;
            int ringCount = path.Count;
            // An empty path or a single point gives fewer than two rings and no tube.
            if (ringCount < 2)
                return false;

            // Which way is up as the run turns: carried along the path with no twist between rings
            float total = 0f;
            Vector3 up = Vector3.up;
            for (int i = 0; i < ringCount; i++)
            {
                // Central difference between the neighbours; the end rings use a one-sided
                // difference.
                Vector3 forward = (path[Mathf.Min(i + 1, ringCount - 1)] - path[Mathf.Max(i - 1, 0)]).normalized;
                if (i > 0)
                    total += Vector3.Distance(path[i], path[i - 1]);

                // The previous up, with its part along forward removed, becomes this ring's up.
                // The frame therefore turns only as much as the path does.
                up = (up - forward * Vector3.Dot(up, forward)).normalized;
                // When forward lines up with the previous up, nothing is left to normalize, so a
                // fresh up is taken from world right.
                if (up.sqrMagnitude < 0.01f)
                    up = Vector3.Cross(forward, Vector3.right).normalized;
                Vector3 right = Vector3.Cross(up, forward);

                ups.Add(up);
                rights.Add(right);
                forwards.Add(forward);
                lengths.Add(total);

                // The raised ridges swell and fade in a repeating pattern along the length.
                float despine = 1f - Mathf.Repeat(total / 3.2f, 1f);
                // Together with the line above, this is a sawtooth falling from 1 to 0 every 3.2
                // units. Squaring it makes each swell drop off quickly.
                despine *= despine;

                for (int j = 0; j <= RingSides; j++)
                {
                    float angle = 2f * Mathf.PI * j / RingSides;
                    // Angle 0 points along up, so side is 1 on the top and -1 on the belly. The
                    // ridge below peaks where |sin| is 0.75, is gone a third away from that, and
                    // is cut wherever cos is -0.2 or less. The crest, cos to the 10th, is 1 on top
                    // and about 0.24 at 30 degrees round.
                    float side = Mathf.Cos(angle);
                    // No ridge down the belly
                    float ridge = Mathf.Pow(Mathf.Max(0f, 1f - Mathf.Abs(Mathf.Abs(Mathf.Sin(angle)) - 0.75f) * 3f), 2f) * (side > -0.2f ? 1f : 0f);

                    // A narrow crest along the very top
                    float crest = Mathf.Pow(Mathf.Max(0f, side), 10f);

                    // Overlapping scales in rows along the length, every other row shifted by half
                    // a scale, and flatter on the belly.
                    float onRow = total / ScaleLength;
                    float belowRow = Mathf.Floor(onRow);
                    float inside = onRow - belowRow;
                    // Even rows start on a whole scale and odd rows half a scale over.
                    // ScalesAround scales run round each ring.
                    float offset = j / (float)RingSides * ScalesAround + (Mathf.Repeat(belowRow, 2f) < 1f ? 0f : 0.5f);
                    float nearRow = offset - Mathf.Floor(offset) - 0.5f;
                    // A dome that peaks 0.35 into each row. Below cos -0.35 it is cut to 0.35 of
                    // its depth.
                    float scaleDepth = Mathf.Sqrt(Mathf.Clamp01(1f - nearRow * nearRow * 3.2f - (inside - 0.35f) * (inside - 0.35f) * 2.6f))
                                       * (side > -0.35f ? 1f : 0.35f);

                    // Relative to BodyRadius: 1 with no feature. On the very top it is at most 1 +
                    // 0.16 × 1.4 + 0.12 = 1.344.
                    float radius = 1f + 0.26f * ridge * (0.2f + despine) + 0.16f * crest * (0.4f + despine) + 0.12f * scaleDepth;
                    // A touch slimmer below
                    float under = side < 0f ? 0.9f : 1f;

                    // Only the up component is squeezed, so the belly flattens while the width
                    // stays.
                    Vector3 outward = up * (side * under) + right * Mathf.Sin(angle);
                    vertices.Add(path[i] + outward * BodyRadius * radius);
                    // v = total / 16, so the skin repeats every TextureLength along the body.
                    uv.Add(new Vector2(j / (float)RingSides, total / TextureLength));
                }
            }

            int pitch = RingSides + 1;
            for (int i = 0; i < ringCount - 1; i++)
            {
                for (int j = 0; j < RingSides; j++)
                {
                    int a = i * pitch + j;
                    int b = a + pitch;
                    // Two triangles per quad between ring i and ring i + 1. The index order sets
                    // which face points outward.
                    triangles.AddRange(new[] { a, a + 1, b, a + 1, b + 1, b });
                }
            }
            float length = total;

            // The crest and the two side frills, each strip faded in at the head and out at the tail.
            Strip(path, length, 0f, 1.05f, 1f, vertices, uv, fins);
            // Angle 0 in the strip above is the top, and ±1.3 radians give the side frills. The
            // frills root at the body radius, while the crest roots slightly above it.
            Strip(path, length, 1.3f, 1f, 0.6f, vertices, uv, fins);
            Strip(path, length, -1.3f, 1f, 0.6f, vertices, uv, fins);

            // A pair of spike rows along the lower flanks, every SpikeStep, raked back along the body.
            for (float dist = 1.2f; dist < length; dist += SpikeStep)
            {
                int ring = RingAt(dist);
                float fade = Fade(lengths[ring], length);
                // Rows start 1.2 in and follow every SpikeStep. Fade is 0.05 at 0.2 from either
                // end, so no spike stands closer to an end than that.
                if (fade <= 0.05f)
                    continue;

                for (int side = -1; side <= 1; side += 2)
                {
                    // Two radians round from the top on each side, below the flank's midline.
                    float meridian = side * 2f;
                    Vector3 outward = ups[ring] * Mathf.Cos(meridian) + rights[ring] * Mathf.Sin(meridian);
                    // Sunk to 0.97 of BodyRadius, just inside the surface, which at this angle
                    // lies at least about 0.98 BodyRadius out.
                    Vector3 sinkRoot = path[ring] + outward * BodyRadius * 0.97f;
                    Vector3 sinkTip = sinkRoot + (outward * 0.75f - forwards[ring] * 0.65f).normalized * (SpikeLength * fade);
                    Cone(sinkRoot, sinkTip, 0.65f * fade, outward, vertices, uv, spikes);
                }
            }
            return true;
        }

        // The first ring at or past the given distance along the path.
        private static int RingAt(float distance)
        {
            // Ring 0 is never returned. A distance past the end gives the last ring.
            for (int i = 1; i < lengths.Count; i++)
                if (lengths[i] >= distance)
                    return i;
            return lengths.Count - 1;
        }
        /// <summary>
        /// Rises from 0 to 1 over FinFade from each end: with total 20, at = 2 gives 0.5 and at =
        /// 10 gives 1. A path shorter than 8 never reaches 1.
        /// </summary>
        private static float Fade(float at, float total)
        {
            return Mathf.Clamp01(at / FinFade) * Mathf.Clamp01((total - at) / FinFade);
        }

        // One fin strip along the path at the given angle around the body, its height rising
        // and falling every FrondStep and raked back along the body.
        private static void Strip(List<Vector3> path, float total, float angle, float lift, float scale,
                                  List<Vector3> vertices, List<Vector2> uv, List<int> tris)
        {
            int start = vertices.Count;
            int n = path.Count;
            for (int i = 0; i < n; i++)
            {
                float at = lengths[i];
                Vector3 outward = ups[i] * Mathf.Cos(angle) + rights[i] * Mathf.Sin(angle);
                Vector3 root = path[i] + outward * BodyRadius * lift;
                // A sawtooth from 1 down to 0 over each FrondStep, so each frond is tallest where
                // it begins.
                float along = 1f - Mathf.Repeat(at / FrondStep, 1f);
                float mark = 0.85f + 0.15f * Mathf.Sin(at * 5.3f);
                // At full fade, scale 1 and mark 1, a frond starts 1.35 × 7 = 9.45 high and sinks
                // to 0.35 × 7 = 2.45.
                float height = (0.35f + Mathf.Pow(along, 1.6f)) * FrondHeight * scale * mark * Fade(at, total);
                Vector3 dir = (outward * 0.85f - forwards[i] * 0.55f).normalized;

                // Each row is written twice, the second copy wound the other way so the fin shows
                // from both sides.
                for (int k = 0; k < 2; k++)
                {
                    vertices.Add(root);
                    vertices.Add(root + dir * height);
                    uv.Add(new Vector2(at / FrondStep, 0f));
                    uv.Add(new Vector2(at / FrondStep, 1f));
                }
            }
            for (int i = 0; i < n - 1; i++)
            {
                // Four vertices per ring: the root and tip, then their copies at +2 and +3.
                int a = start + i * 4;
                int b = a + 4;
                tris.AddRange(new[] { a, b, a + 1, a + 1, b, b + 1 });
                tris.AddRange(new[] { a + 2, a + 3, b + 2, a + 3, b + 3, b + 2 });
            }
        }

        /// <summary>
        /// A six-sided open cone for the body spikes. outward only orients the base ring, and world
        /// up stands in when the spike runs along outward.
        /// </summary>
        private static void Cone(Vector3 root, Vector3 tip, float radius, Vector3 outward,
                                 List<Vector3> vertices, List<Vector2> uv, List<int> tris)
        {
            Vector3 axis = (tip - root).normalized;
            Vector3 across = Vector3.Cross(axis, outward).normalized;
            if (across.sqrMagnitude < 0.01f)
                across = Vector3.Cross(axis, Vector3.up).normalized;
            Vector3 ride = Vector3.Cross(axis, across);
            const int sides = 6;
            int ring = vertices.Count;
            for (int i = 0; i < sides; i++)
            {
                float angle = 2f * Mathf.PI * i / sides;
                vertices.Add(root + (across * Mathf.Cos(angle) + ride * Mathf.Sin(angle)) * radius);
                uv.Add(new Vector2(i / (float)sides, 0f));
            }
            int point = vertices.Count;
            vertices.Add(tip);
            uv.Add(new Vector2(0.5f, 1f));
            for (int i = 0; i < sides; i++)
                tris.AddRange(new[] { ring + i, point, ring + (i + 1) % sides });
        }

        // Per-ring data shared by Body and its helpers.
        private static readonly List<Vector3> rings = new List<Vector3>();
        /// <summary>
        /// These lists are overwritten by each Body call and read by RingAt and Strip, so their
        /// contents hold only while Body runs.
        /// </summary>
        private static readonly List<Vector3> ups = new List<Vector3>();
        private static readonly List<Vector3> rights = new List<Vector3>();
        private static readonly List<Vector3> forwards = new List<Vector3>();
        private static readonly List<float> lengths = new List<float>();

        /// <summary>
        /// A sphere of 13 × 21 vertices about its own z axis, scaled by radius, turned, then moved
        /// to center. seed shifts u so neighbouring blobs don't line up their scales. v follows the
        /// unturned z times HeadScale / TextureLength.
        /// </summary>
        private void Blob(Vector3 center, Vector3 radius, Quaternion turn, int part, float seed)
        {
            const int rows = 12;
            const int sides = 20;

            int first = Vertices.Count;
            for (int row = 0; row <= rows; row++)
            {
                // a runs from 0 to π, carrying the point from the -z pole to the +z pole.
                float a = Mathf.PI * row / rows;
                float height = -Mathf.Cos(a);
                float across = Mathf.Sin(a);
                for (int side = 0; side <= sides; side++)
                {
                    float around = 2f * Mathf.PI * side / sides;
                    Vector3 unit = new Vector3(Mathf.Cos(around) * across, Mathf.Sin(around) * across, height);
                    Vertices.Add(center + Rotate(turn, Vector3.Scale(unit, radius)));
                    Uv.Add(new Vector2(seed + side / (float)sides * Mathf.Max(radius.x, radius.y) * 0.35f,
                                       (height * radius.z + center.z) * HeadScale / TextureLength));
                }
            }
            for (int row = 0; row < rows; row++)
            {
                for (int side = 0; side < sides; side++)
                {
                    int a = first + row * (sides + 1) + side;
                    int b = a + sides + 1;
                    Triangles[part].AddRange(new[] { a, b, a + 1, a + 1, b, b + 1 });
                }
            }
        }

        private static Quaternion Turn(float x, float y, float z)
        {
            // Roll is applied first, then pitch, then yaw, all in degrees.
            return Axis(Vector3.up, y) * Axis(Vector3.right, x) * Axis(Vector3.forward, z);
        }

        /// <summary>
        /// Expects a unit axis, which makes the result a unit quaternion.
        /// </summary>
        private static Quaternion Axis(Vector3 axis, float degrees)
        {
            float half = degrees * Mathf.Deg2Rad * 0.5f;
            float sin = Mathf.Sin(half);
            return new Quaternion(axis.x * sin, axis.y * sin, axis.z * sin, Mathf.Cos(half));
        }

        /// <summary>
        /// Rotation of v by a unit quaternion, worked through two cross products instead of a
        /// matrix.
        /// </summary>
        private static Vector3 Rotate(Quaternion q, Vector3 v)
        {
            Vector3 axis = new Vector3(q.x, q.y, q.z);
            Vector3 t = 2f * Vector3.Cross(axis, v);
            return v + q.w * t + Vector3.Cross(axis, t);
        }

        // A cone for the spikes and teeth
        private void Spike(Vector3 root, Vector3 tip, float radius, int part)
        {
            // Nine base vertices, the last repeating the first for the u seam. Then the apex, and
            // a centre set half the radius back behind root, which closes the base as a shallow
            // cone.
            Vector3 axis = (tip - root).normalized;
            // A near-vertical axis takes world right instead of up, so the cross product does not
            // collapse.
            Vector3 across = Vector3.Cross(axis, Mathf.Abs(axis.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
            Vector3 turn = Vector3.Cross(axis, across);

            int baseStart = Vertices.Count;
            for (int side = 0; side <= 8; side++)
            {
                float angle = 2f * Mathf.PI * side / 8;
                Vertices.Add(root + (across * Mathf.Cos(angle) + turn * Mathf.Sin(angle)) * radius);
                Uv.Add(new Vector2(side / 8f * 0.3f, 0.1f));
            }
            int apex = Vertices.Count;
            Vertices.Add(tip);
            Uv.Add(new Vector2(0.15f, 0.6f));
            int centre = Vertices.Count;
            Vertices.Add(root - axis * radius * 0.5f);
            Uv.Add(new Vector2(0.15f, 0f));
            for (int side = 0; side < 8; side++)
            {
                Triangles[part].AddRange(new[] { baseStart + side, apex, baseStart + side + 1,
                                                baseStart + side + 1, centre, baseStart + side });
            }
        }
    }
}
