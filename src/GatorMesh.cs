/*
 * Builds a skinned creature mesh procedurally into parallel vertex, UV, triangle and two-bone
 * weight lists, alongside a rest-pose skeleton of bone positions and parents. Build calls each
 * part builder in turn; every builder appends vertices through Add, notes its first index from
 * Vertices.Count, and adds triangles over the vertices it just made. The trunk and the lower jaw
 * are lofted from profile tables sampled by At, with the trunk shaped in Surface. Plates, crests
 * and eyes are placed on that same surface, and legs on the bone positions. Trunk, plate and crest
 * vertices blend between two spine bones chosen by Spine, while jaw, teeth, face and leg parts
 * each bind to a single bone.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LoreAccurateDemigods;

/// <summary>
/// Hand-modelled water dragon. One closed skinned trunk gives it a continuous
/// back: pointed snout, heavy neck, broad barrel, hips and a long flattened tail.
/// The lower jaw is its own moving shell; plates, crests, teeth, eyes and legs
/// are added on top.
/// </summary>
internal class GatorMesh
{
    // bones
    public const int Pelvis = 0, Chest = 1, Neck = 2, Head = 3, Jaw = 4;
    /// <summary>
    /// Tail1 is nearest the pelvis and Tail4 is at the tip, matching their falling z in
    /// BonePosition.
    /// </summary>
    public const int Tail1 = 5, Tail2 = 6, Tail3 = 7, Tail4 = 8;
    /// <summary>
    /// Build makes the FL and FR sets front legs and the BL and BR sets rear legs, with side -1 for
    /// the L sets at negative x.
    /// </summary>
    public const int ThighFL = 9, ShinFL = 10, FootFL = 11;
    public const int ThighFR = 12, ShinFR = 13, FootFR = 14;
    public const int ThighBL = 15, ShinBL = 16, FootBL = 17;
    public const int ThighBR = 18, ShinBR = 19, FootBR = 20;
    /// <summary>
    /// Equals the length of both BonePosition and BoneParent.
    /// </summary>
    public const int BoneCount = 21;

    // UV regions
    public const float TrunkU = 0.72f;   // hide
    /// <summary>
    /// Equal to TrunkU, so the limb strip starts where the hide ends and runs LimbWidth to u 0.86,
    /// exactly PlateU.
    /// </summary>
    public const float LimbU = 0.72f;    // smooth shin / neck scrub
    public const float LimbWidth = 0.14f;
    /// <summary>
    /// The jaw uses v 0..0.25 of the limb strip, and Limb maps its tubes into v 0.25..1 above it.
    /// </summary>
    public const float JawTop = 0.25f;    // lower jaw skin, above the teeth
    public const float PlateU = 0.86f;
    public const float PlateWidth = 0.07f;
    /// <summary>
    /// Column for fixed UVs: mouth interior, underside of the head, teeth, claws and eyes.
    /// </summary>
    public const float SolidU = 0.965f;
    public const float EyeV = 0.415f;

    /// <summary>
    /// Index i of Vertices, Uvs, BoneA, BoneB and WeightB describes one vertex; Triangles holds
    /// index triples into them. WeightB is BoneB's share, and single-bone vertices repeat BoneA in
    /// BoneB with weight 0.
    /// </summary>
    public readonly List<Vector3> Vertices = new List<Vector3>();
    public readonly List<Vector2> Uvs = new List<Vector2>();
    public readonly List<int> Triangles = new List<int>();
    public readonly List<int> BoneA = new List<int>();
    public readonly List<int> BoneB = new List<int>();
    public readonly List<float> WeightB = new List<float>();

    /// <summary>
    /// Rest positions indexed by the bone constants. Leg reads hip, knee and ankle from here, so
    /// moving an entry reshapes the leg geometry as well.
    /// </summary>
    public static readonly Vector3[] BonePosition = new Vector3[]
    {
        new Vector3( 0f,      0.62f, -0.40f), // pelvis
        new Vector3( 0f,      0.64f,  0.38f), // chest
        new Vector3( 0f,      0.63f,  0.95f),
        new Vector3( 0f,      0.62f,  1.25f), // head
        new Vector3( 0f,      0.54f,  1.26f), // jaw
        new Vector3( 0f,      0.54f, -1.00f),
        new Vector3( 0f,      0.46f, -1.45f),
        new Vector3( 0f,      0.40f, -1.90f),
        new Vector3( 0f,      0.36f, -2.30f),
        new Vector3(-0.46f,   0.64f,  0.56f), // front thigh
        new Vector3(-0.80f,   0.38f,  0.46f), // front shin
        new Vector3(-0.76f,   0.10f,  0.64f), // front foot
        new Vector3( 0.46f,   0.64f,  0.56f),
        new Vector3( 0.80f,   0.38f,  0.46f),
        new Vector3( 0.76f,   0.10f,  0.64f),
        new Vector3(-0.47f,   0.60f, -0.62f), // rear thigh
        new Vector3(-0.84f,   0.46f, -0.34f), // rear shin
        new Vector3(-0.80f,   0.10f, -0.68f), // rear foot
        new Vector3( 0.47f,   0.60f, -0.62f),
        new Vector3( 0.84f,   0.46f, -0.34f),
        new Vector3( 0.80f,   0.10f, -0.68f)
    };

    /// <summary>
    /// Parent of each bone, -1 for the pelvis root. Every parent index is lower than its child's,
    /// so walking the array in order reaches parents first.
    /// </summary>
    public static readonly int[] BoneParent = new int[]
    {
        -1, 0, 1, 2, 3, 0, 5, 6, 7, 1, 9, 10, 1, 12, 13, 0, 15, 16, 0, 18, 19
    };

    // profile of the body along z (forward):
    // half-width, radius above the centre, radius below it, height of the centre
    private static readonly float[][] Trunk = new float[][]
    {
        //   z       x      top   bottom centre
        new float[]{-2.85f, 0.02f, 0.03f, 0.02f, 0.36f}, // tip
        new float[]{-2.50f, 0.07f, 0.13f, 0.09f, 0.36f},
        new float[]{-2.00f, 0.13f, 0.20f, 0.14f, 0.40f},
        new float[]{-1.50f, 0.21f, 0.26f, 0.19f, 0.46f},
        new float[]{-1.00f, 0.36f, 0.29f, 0.25f, 0.54f},
        new float[]{-0.50f, 0.54f, 0.33f, 0.31f, 0.60f},
        new float[]{ 0.00f, 0.60f, 0.36f, 0.34f, 0.62f},
        new float[]{ 0.45f, 0.58f, 0.37f, 0.32f, 0.64f}, // chest
        new float[]{ 0.85f, 0.43f, 0.30f, 0.26f, 0.62f}, // shoulders
        new float[]{ 1.10f, 0.34f, 0.24f, 0.20f, 0.60f}, // neck starts to taper
        new float[]{ 1.30f, 0.37f, 0.20f, 0.10f, 0.62f}, // head
        new float[]{ 1.55f, 0.36f, 0.20f, 0.05f, 0.62f},
        new float[]{ 1.85f, 0.25f, 0.13f, 0.04f, 0.59f},
        new float[]{ 2.15f, 0.18f, 0.095f,0.04f, 0.56f},
        new float[]{ 2.40f, 0.185f,0.10f, 0.04f, 0.55f},
        new float[]{ 2.55f, 0.09f, 0.06f, 0.03f, 0.54f}  // snout tip
    };

    /// <summary>
    /// Same five columns as Trunk, for the separate lower shell from the hinge at z 1.24 to 2.47,
    /// short of the snout tip at 2.55.
    /// </summary>
    private static readonly float[][] LowerJaw = new float[][]
    {
        //  z      x     top   bottom centre
        new float[]{ 1.24f, 0.33f, 0.02f, 0.09f, 0.52f}, // hinge
        new float[]{ 1.50f, 0.33f, 0.02f, 0.09f, 0.51f},
        new float[]{ 1.80f, 0.24f, 0.02f, 0.07f, 0.50f},
        new float[]{ 2.10f, 0.165f,0.02f, 0.05f, 0.49f},
        new float[]{ 2.34f, 0.165f,0.02f, 0.05f, 0.49f},  // Keep the mandible behind the upper
        new float[]{ 2.47f, 0.06f, 0.015f,0.025f,0.49f}
    };

    // where the bones join the body: z -> (back bone, front bone)
    // one smooth spine from tail to head - the neck bends along it rather than
    // being a bone stuck on a funnel
    private static readonly float[] JointZ = new float[] { -2.30f, -1.90f, -1.45f, -1.00f, 0.38f, 0.95f, 1.25f };
    /// <summary>
    /// At JointZ[i], vertices hand over from JointBack[i] to JointFront[i]. Each joint's front bone
    /// is the next joint's back bone, chaining Tail4 up through Pelvis, Chest and Neck to Head.
    /// </summary>
    private static readonly int[] JointBack = new int[] { 8, 7, 6,  5,  0,  1,  2 };
    private static readonly int[] JointFront = new int[] { 7, 6, 5,  0,  1,  2,  3 };

    /// <summary>
    /// Trunk and jaw rings each hold RingPoints + 1 vertices, the last repeating the first angle so
    /// the UV can wrap; Close depends on that stride.
    /// </summary>
    private const int RingPoints = 28;

    /// <summary>Half-width of the band around a joint over which the two spine
    /// bones share the weight of a vertex.</summary>
    private const float Blend = 0.16f;

    // ring spacing along the body and through the head
    private const float BodyStep = 0.06f;
    /// <summary>
    /// Rings sit 0.06 apart up to z 1 and 0.036 beyond it, so the head's features get more rings.
    /// </summary>
    private const float HeadStep = 0.036f;

    public GatorMesh() { }

    public static GatorMesh Build()
    {
        var mesh = new GatorMesh();
        // Every builder indexes from Vertices.Count, so the call order only decides where each
        // part lands in the lists.
        mesh.BuildTrunk();
        mesh.BuildJaw();
        mesh.Armour();
        mesh.Crests();
        mesh.Teeth();
        mesh.Face();
        // The int is the side sign, -1 for the leg at negative x.
        mesh.Leg(ThighFL, ShinFL, FootFL, -1, true);
        mesh.Leg(ThighFR, ShinFR, FootFR, 1, true);
        mesh.Leg(ThighBL, ShinBL, FootBL, -1, false);
        mesh.Leg(ThighBR, ShinBR, FootBR, 1, false);
        return mesh;
    }

    // ---- mesh building ----------------------------------------------------

    private int Add(Vector3 position, Vector2 uv, int a, int b = -1, float weight = 0f)
    {
        // Appends one vertex to every parallel list and returns its index. A b below 0 means
        // single-bone, stored with BoneB equal to a.
        Vertices.Add(position);
        Uvs.Add(uv);
        BoneA.Add(a);
        BoneB.Add(b < 0 ? a : b);
        WeightB.Add(weight);
        return Vertices.Count - 1;
    }

    private void Quad(int a, int b, int c, int d)
    {
        // Splits a-b-c-d along diagonal a-c, keeping the given winding for both halves.
        Tri(a, b, c);
        Tri(a, c, d);
    }

    private void Tri(int a, int b, int c)
    {
        Triangles.Add(a);
        Triangles.Add(b);
        Triangles.Add(c);
    }

    private static float Smooth(float t)
    {
        // Clamped smoothstep 3t² − 2t³: 0 below 0, 1 above 1. For example, t = 0.25 gives 0.15625.
        t = Mathf.Clamp01(t);
        return t * t * (3f - 2f * t);
    }

    private static float Bump(float x, float center, float width)
    {
        // Gaussian: 1 at center, e^-1 ≈ 0.37 one width away, and near zero beyond about two
        // widths.
        float t = (x - center) / width;
        return Mathf.Exp(-t * t);
    }

    private static float[] At(float[][] table, float z)
    {
        // Finds the rows bracketing z and eases between them with Smooth, so the body has no
        // creases at the table entries. The search stops at the second-to-last row, and Smooth
        // clamps, so z beyond either end returns that end row. Example: Trunk at z = 1.0 lies
        // between rows 0.85 and 1.10, t = Smooth(0.6) = 0.648, and half-width is 0.43 + (0.34 −
        // 0.43)·0.648 ≈ 0.372.
        int i = 0;
        while (i < table.Length - 2 && table[i + 1][0] < z) i++;
        float t = Smooth((z - table[i][0]) / (table[i + 1][0] - table[i][0]));
        float[] result = new float[5];
        for (int k = 0; k < 5; k++)
        {
            result[k] = table[i][k] + (table[i + 1][k] - table[i][k]) * t;
        }
        return result;
    }

    private void Spine(float z, out int back, out int front, out float weight)
    {
        // Within ±Blend of a joint, the weight eases from 0 (all back bone) through 0.5 at the
        // joint to 1 (all front bone). The bands round 0.95 and 1.25 overlap, and there the
        // earlier joint wins. Elsewhere a vertex follows the front bone of the last joint at or
        // behind it, or Tail4 before the first. Example: z = 0 is outside every band, so it goes
        // wholly to Pelvis from joint −1.00.
        for (int i = 0; i < JointZ.Length; i++)
        {
            if (Mathf.Abs(z - JointZ[i]) < Blend)
            {
                back = JointBack[i];
                front = JointFront[i];
                weight = Smooth((z - JointZ[i] + Blend) / (2f * Blend));
                return;
            }
        }
        back = Tail4;
        for (int i = 0; i < JointZ.Length; i++)
        {
            if (z >= JointZ[i]) back = JointFront[i];
        }
        front = back;
        weight = 0f;
    }

    // ---- body + head ------------------------------------------------------

    /// <summary>Surface point from (z, angle); angle = PI/2 is the top of the back.</summary>
    private static Vector3 Surface(float z, float angle)
    {
        // Raising |cos| and |sin| to 0.70 and 0.75 flattens the sides and back compared with an
        // ellipse. The top radius applies above the centre and the bottom radius below it. Angle 0
        // gives (half-width, centre), and π/2 gives about (0, centre + top).
        float[] p = At(Trunk, z);
        float c = Mathf.Cos(angle);
        float s = Mathf.Sin(angle);
        float x = Mathf.Sign(c) * Mathf.Pow(Mathf.Abs(c), 0.70f) * p[1];
        float y = p[4] + (s > 0f ? p[2] : p[3]) * Mathf.Sign(s) * Mathf.Pow(Mathf.Abs(s), 0.75f);

        // Girth scales x and the offset from the centre height, before the head features are
        // added.
        float girth = 1f;
        if (z < -1f)
        {
            // growing caudal whorls: rings of thicker skin down the tail
            float whorl = Mathf.Repeat((z + 1f) / 0.23f, 1f);
            girth += 0.09f * whorl * Mathf.Clamp01((z + 2.7f) * 2f);
        }
        else if (z > 0.8f && z < 1.22f)
        {
            // shallow folds round the throat between chest and head
            girth += 0.035f * Mathf.Sin(z * 46f) * Bump(s, -0.2f, 0.9f);
        }
        x *= girth;
        y = p[4] + (y - p[4]) * girth;

        if (z > 1.2f)
        {
            // eyes, nostrils and the crests ride proud of the head, part of the
            // silhouette rather than bumps stuck on a funnel
            float top = Mathf.Max(0f, s);
            float sideness = Mathf.Abs(c);
            // Each feature is a product of Gaussians in z and in |cos|, so it appears mirrored on
            // both sides. The 1 − top factor widens only the lower half near z 1.32.
            x *= 1f + 0.10f * Bump(z, 1.32f, 0.14f) * (1f - top);
            y += 0.10f * Bump(z, 1.54f, 0.15f) * Bump(sideness, 0.62f, 0.26f) * top;
            y -= 0.04f * Bump(z, 1.50f, 0.16f) * Bump(sideness, 0.02f, 0.16f) * top; // the band between them
            y += 0.022f * Bump(z, 1.95f, 0.32f) * Bump(sideness, 0.50f, 0.09f) * top;  // row of scutes
            y += 0.050f * Bump(z, 2.40f, 0.075f) * Bump(sideness, 0.26f, 0.16f) * top;  // nostrils
            if (s < 0f)
            {
                // ridges along the underside of the head
                y -= 0.016f * Mathf.Abs(Mathf.Sin(z * 19f));
            }
        }
        return new Vector3(x, y, z);
    }

    private static Vector2 TrunkUv(float z, float angle)
    {
        // u is the fraction of the way round the ring, scaled into the hide region 0..TrunkU. v
        // maps z from −2.87 over 5.44, so the tail tip lands near v 0.004 and the snout tip near
        // 0.996.
        float u = Mathf.Repeat(angle / (2f * Mathf.PI), 1f) * TrunkU;
        float v = (z + 2.87f) / 5.44f;
        return new Vector2(u, v);
    }

    private void BuildTrunk()
    {
        var zs = new List<float>();
        // The step switches once z passes 1. The loop stops short of 2.55, which is added exactly
        // so the last ring sits on the snout-tip row.
        for (float z = Trunk[0][0]; z < 2.55f; z += z > 1f ? HeadStep : BodyStep) zs.Add(z);
        zs.Add(2.55f);

        int start = Vertices.Count;
        foreach (var z in zs)
        {
            int back, front;
            float weight;
            // Bones and weight depend only on z, so one call covers the whole ring.
            Spine(z, out back, out front, out weight);
            for (int i = 0; i <= RingPoints; i++)
            {
                float a = i * Mathf.PI * 2f / RingPoints;
                var uv = TrunkUv(z, a);
                // Past z 1.26, points below sin −0.25 (the underside of the head) take one solid
                // texel instead of hide.
                if (z > 1.26f && Mathf.Sin(a) < -0.25f)
                {
                    uv = new Vector2(SolidU, 0.60f);
                }
                Add(Surface(z, a), uv, back, front, weight);
            }
        }
        Close(start, zs.Count);
    }

    private void Close(int start, int rings)
    {
        // Joins each ring to the next with RingPoints quads, using the RingPoints + 1 stride so
        // the repeated seam vertex closes the loop.
        int per = RingPoints + 1;
        for (int r = 0; r < rings - 1; r++)
        {
            for (int i = 0; i < RingPoints; i++)
            {
                int a = start + r * per + i;
                int c = a + per;
                Quad(a, a + 1, c + 1, c);
            }
        }
        // Caps both ends with fans from each ring's first vertex over points 0..RingPoints−1. The
        // last ring's fan is wound the other way to match its opposite end.
        for (int i = 1; i < RingPoints - 1; i++)
        {
            Tri(start, start + i, start + i + 1);
            int last = start + (rings - 1) * per;
            Tri(last, last + i + 1, last + i);
        }
    }

    private void BuildJaw()
    {
        int start = Vertices.Count;
        int rings = 0;
        // No ring is forced onto the last row, so the final ring lands just short of 2.47, at
        // about 2.46.
        for (float z = LowerJaw[0][0]; z < 2.47f; z += HeadStep)
        {
            float[] p = At(LowerJaw, z);
            // Runs from 0 at the hinge to 1 at 2.47 and drives v.
            float along = (z - 1.24f) / (2.47f - 1.24f);
            // the floor drops a little at the rear, by the hinge
            float drop = 0.05f * Bump(z, 1.30f, 0.12f);
            for (int i = 0; i <= RingPoints; i++)
            {
                float a = i * Mathf.PI * 2f / RingPoints;
                float c = Mathf.Cos(a);
                float s = Mathf.Sin(a);
                float x = Mathf.Sign(c) * Mathf.Pow(Mathf.Abs(c), 0.70f) * p[1];
                // The exponent 0.8 makes this section slightly rounder than the trunk's 0.75.
                float y = p[4] + drop + (s > 0f ? p[2] : p[3]) * Mathf.Sign(s) * Mathf.Pow(Mathf.Abs(s), 0.8f);

                if (s > 0f)
                {
                    // pull the middle of the jaw's upper side down into a mouth floor
                    y -= 0.05f * Bump(c, 0f, 0.6f) * s;
                }

                // The inner upper face (s > 0.10, |c| < 0.9) gets the solid texel. The rest uses
                // the limb strip, with u taken from ring position and v running 0..JawTop along
                // the jaw.
                var uv = s > 0.10f && Mathf.Abs(c) < 0.9f
                    ? new Vector2(SolidU, 0.60f)
                    : new Vector2(TrunkU + LimbWidth * (i / (float)RingPoints), along * JawTop);
                // Each jaw vertex binds only to Jaw, so the shell moves as one piece.
                Add(new Vector3(x, y, z), uv, Jaw);
            }
            rings++;
        }
        Close(start, rings);
        // A flat ellipsoid lying on the mouth floor, also on Jaw; zero spread gives every vertex
        // the same UV.
        Blob(new Vector3(0f, 0.5f, 1.72f), new Vector3(0.12f, 0.03f, 0.42f),
            new Vector2(SolidU, 0.60f), Vector2.zero, Jaw);
    }

    /// <summary>A plate that sits ON the surface: it is laid out along the hide's
    /// own tangents and raised along its outward normal.</summary>
    private void Plate(float z, float angle, float width, float length, float height, float spike)
    {
        Vector3 at = Surface(z, angle);
        // the armour must follow the fleshy surface, not the skeleton
        float hz = 0.03f;
        // Central differences of Surface (±0.05 rad around, ±0.03 along z) follow the sculpted
        // hide, including girth and head offsets. Their cross product is flipped if it points
        // toward the axis at x = 0, y = 0.6.
        Vector3 around = (Surface(z, angle + 0.05f) - Surface(z, angle - 0.05f)).normalized;
        Vector3 along = (Surface(z + hz, angle) - Surface(z - hz, angle)).normalized;
        Vector3 up = Vector3.Cross(along, around).normalized;
        if (Vector3.Dot(up, new Vector3(at.x, at.y - 0.6f, 0f)) < 0f) up = -up;

        int back, front;
        float weight;
        // Every plate vertex shares the centre's bones and weight, so the plate moves rigidly.
        Spine(z, out back, out front, out weight);

        // Offsets v per plate, so neighbouring plates sample different parts of the plate strip.
        float phase = Mathf.Repeat(z * 3.7f + angle, 1f);
        const int seg = 6;
        int start = Vertices.Count;
        // A 7×7 grid: across runs −1..1 along the body, with negative toward the tail, and round
        // runs −1..1 around it.
        for (int i = 0; i <= seg; i++)
        {
            float across = i / (float)seg * 2f - 1f;
            for (int j = 0; j <= seg; j++)
            {
                // the crown is pushed up as a convex blob, not a square prism
                float round = j / (float)seg * 2f - 1f;
                // Uses the max of |round| and |across| to the power 3.5. This stays near 1 over
                // most of the plate and falls to 0 on the square border.
                float crown = 1f - Mathf.Pow(Mathf.Max(Mathf.Abs(round), Mathf.Abs(across)), 3.5f);
                float lift = height * Mathf.Sqrt(Mathf.Max(0f, crown));
                // a raised ridge down the middle of the plate
                float keel = Bump(round, 0f, 0.22f) * height * 0.60f * Mathf.Max(0f, crown);
                // The spike peaks on the centre line at across −0.45, toward the rear.
                float tip = spike * Bump(round, 0f, 0.26f) * Bump(across, -0.45f, 0.42f);
                // Raises the rear edge by 0.45·height, tapering to 0 at the front edge.
                float trailing = (1f - across) * 0.5f * height * 0.45f;
                // At the centre, lift is height, keel is 0.6·height, tip is about 0.317·spike and
                // trailing is 0.225·height, less the 0.25·height sink. The crown therefore stands
                // about 1.575·height + 0.317·spike off the hide.
                Vector3 p = at + around * (round * width) + along * (across * length)
                    + up * (lift + keel + tip + trailing - height * 0.25f);
                // Gives u about 0.861..0.929, inside the plate strip.
                float u = PlateU + PlateWidth * ((round * 0.48f) + 0.5f);
                float v = Mathf.Repeat(phase + ((across * 0.5f) + 0.5f) * 0.24f, 1f);
                Add(p, new Vector2(u, v), back, front, weight);
            }
        }
        int n = seg + 1;
        for (int i = 0; i < seg; i++)
        {
            for (int j = 0; j < seg; j++)
            {
                int a = start + i * n + j;
                // The sheet is one-sided; no underside is built.
                Quad(a, a + 1, a + n + 1, a + n);
            }
        }
    }

    /// <summary>Rows of plates down the back, bigger over the middle of the body.</summary>
    private void Armour()
    {
        float up = Mathf.PI / 2f;
        int judged = 0;
        // Eight rows at z 0.98, 0.71 … −0.91, each with three plates per side at 0.20, 0.62 and
        // 1.02 rad from the top. The outer plates step back 0.03 and 0.06, so the rows stagger.
        for (float z = 0.98f; z > -1.05f; z -= 0.27f)
        {
            // Peaks at 1.10 at z 0.05 and falls toward 0.72 at the ends. It scales width and spike
            // but not length or height.
            float girth = Mathf.Lerp(0.72f, 1.10f, Bump(z, 0.05f, 0.75f));
            foreach (float side in new float[] { -1f, 1f })
            {
                Plate(z, up + side * 0.20f,         width: 0.16f * girth,  length: 0.17f, height: 0.05f, spike: 0.09f * girth);
                Plate(z - 0.03f, up + side * 0.62f, width: 0.17f * girth, length: 0.165f, height: 0.045f, spike: 0.05f * girth);
                Plate(z - 0.06f, up + side * 1.02f, width: 0.14f * girth,        length: 0.15f,  height: 0.04f, spike: 0.02f * girth);
            }
            judged++;
        }
        // neck plates
        foreach (float side in new float[] { -1f, 1f })
        {
            Plate(1.17f, up + side * 0.32f, width: 0.09f,  length: 0.085f, height: 0.04f, spike: 0.05f);
            Plate(1.05f, up + side * 0.85f, width: 0.08f,  length: 0.08f,  height: 0.035f, spike: 0.03f);
        }
    }

    /// <summary>Rows of raised scutes down the tail: paired at first, then a
    /// single row along the middle towards the tip.</summary>
    private void Crests()
    {
        const float Up = Mathf.PI / 2f;
        // Eight rows from −1.08 every 0.23. far reaches 1 by z −2.68, shrinking height from 0.30
        // to 0.10. Example: z = −1.54 gives far 0.2875, height 0.2425 and side ≈ 0.186, so the
        // crests sit at ±0.373 rad from the top.
        for (float z = -1.08f; z > -2.75f; z -= 0.23f)
        {
            float far = Mathf.Clamp01((-1.08f - z) / 1.6f);
            float height = Mathf.Lerp(0.30f, 0.10f, far);
            // Lerp never drops below 0.10 here, so only rows from about −2.00 back take the single
            // middle crest, 1.25 times taller.
            float side = z > -2.00f ? Mathf.Lerp(0.26f, 0.10f, far * 1.6f) : 0f;

            if (side > 0f)
            {
                Crest(z, Up + side * 2f, height);
                Crest(z, Up - side * 2f, height);
            }
            else
            {
                Crest(z, Up, height * 1.25f);
            }
        }
    }

    /// <summary>A four-sided spike raised off the body, its peak leaning back.</summary>
    private void Crest(float z, float angle, float height)
    {
        // The base sits 0.03 straight down and is laid out in world x and z, not along the
        // surface. The peak sits at z −0.117, almost over the rear point, so it leans back.
        Vector3 at = Surface(z, angle) + Vector3.down * 0.03f;
        int back, front;
        float weight;
        Spine(z, out back, out front, out weight);

        Vector2 uA = new Vector2(0.874f, 0.1f);
        Vector2 uB = new Vector2(0.916f, 0.1f);
        Vector2 uTop = new Vector2(0.895f, 0.3f);
        int nose = Add(at + new Vector3(0f, 0f, 0.13f), uA, back, front, weight);
        int tail = Add(at + new Vector3(0f, 0f, -0.13f), uB, back, front, weight);
        int left = Add(at + new Vector3(-0.045f, 0f, 0f), uA, back, front, weight);
        int right = Add(at + new Vector3(0.045f, 0f, 0f), uB, back, front, weight);
        int top = Add(at + new Vector3(0f, height, -0.117f), uTop, back, front, weight);
        // Four side faces only; the base is left open.
        Tri(nose, right, top);
        Tri(right, tail, top);
        Tri(tail, left, top);
        Tri(left, nose, top);
    }

    // ---- teeth, eyes, legs ------------------------------------------------

    private void Teeth()
    {
        // Lengths cycle every eight teeth, and teeth past z 2.2 are 20% longer.
        float[] lengths = { 0.06f, 0.09f, 0.07f, 0.15f, 0.08f, 0.06f, 0.11f, 0.07f };
        int index = 0;
        // About fourteen positions from 1.5 up to 2.47, each with an upper and a lower tooth per
        // side.
        for (float z = 1.5f; z < 2.47f; z += 0.074f)
        {
            float[] upper = At(Trunk, z);
            float[] lower = At(LowerJaw, Mathf.Min(z, 2.42f));
            float length = lengths[index % lengths.Length] * (z > 2.2f ? 1.2f : 1f);
            // Alternates with index, pushing upper roots out and lower roots in by the same
            // amount.
            float wobble = Mathf.Sin(index * 2.3f) * 0.012f;
            foreach (float side in new float[] { -1f, 1f })
            {
                // Upper roots sit at 95% of the head's half-width and 70% down its lower radius,
                // bound to Head, and point down and back.
                var top = new Vector3(side * (upper[1] * 0.95f + wobble), upper[4] - upper[3] * 0.7f, z);
                Tooth(top, new Vector3(side * 0.01f, -length, -length * 0.3f), 0.019f, Head);
                // Lower roots sit 0.035 further forward, just above the jaw centre, bound to Jaw,
                // and point up and back.
                var bottom = new Vector3(side * (lower[1] * 0.97f - wobble), lower[4] + 0.01f, z + 0.035f);
                Tooth(bottom, new Vector3(side * 0.02f, length * 0.85f, -length * 0.28f), 0.018f, Jaw);
            }
            index++;
        }
    }

    /// <summary>A curved cone from root to root + point, bending slightly backwards.</summary>
    private void Tooth(Vector3 root, Vector3 point, float radius, int bone)
    {
        Vector3 dir = point.normalized;
        Vector3 right = Vector3.Cross(dir, Vector3.right).normalized;
        Vector3 up = Vector3.Cross(dir, right);
        // The sign is picked so curve's z is never positive. This bends the tip backwards by 18%
        // of the tooth length.
        Vector3 curve = up * (Vector3.Dot(up, Vector3.forward) > 0f ? -1f : 1f) * (point.magnitude * 0.18f);
        int start = Vertices.Count;
        // Three rings of five at t = 0, 1/3 and 2/3 follow root + point·t + curve·t². Radius
        // shrinks by 1 − t², with the root ring flared 15%; for radius 0.019 that gives about
        // 0.0219, 0.0169 and 0.0106.
        for (int i = 0; i < 3; i++)
        {
            float t = i / 3f;
            Vector3 centre = root + point * t + curve * (t * t);
            float r = radius * (1f - t * t) * (i == 0 ? 1.15f : 1f);
            for (int k = 0; k < 5; k++)
            {
                float a = k * Mathf.PI * 2f / 5f;
                Add(centre + (right * Mathf.Cos(a) + up * Mathf.Sin(a)) * r, new Vector2(SolidU, 0.03f + 0.27f * t), bone);
            }
        }
        int tip = Add(root + point + curve, new Vector2(SolidU, 0.31f), bone);
        for (int i = 0; i < 2; i++)
        {
            for (int k = 0; k < 5; k++)
            {
                int a = start + i * 5 + k;
                int b = start + i * 5 + (k + 1) % 5;
                // FacedTri chooses the winding per triangle against the axis midpoint, not from
                // the frame's handedness.
                TubeQuad(a, b, b + 5, a + 5, root + point * 0.5f);
            }
        }
        int last = start + 10;
        for (int k = 0; k < 5; k++)
        {
            // The last ring fans to the tip; the root end stays open.
            FacedTri(last + k, last + (k + 1) % 5, tip, root + point * 0.8f);
        }
    }

    /// <summary>A triangle wound so that it faces away from the given inside point.</summary>
    private void FacedTri(int a, int b, int c, Vector3 inside)
    {
        // Keeps a-b-c if its cross-product normal points away from inside, a dot of 0 included;
        // otherwise it swaps b and c.
        Vector3 normal = Vector3.Cross(Vertices[b] - Vertices[a], Vertices[c] - Vertices[a]);
        if (Vector3.Dot(normal, Vertices[a] - inside) >= 0f)
        {
            Tri(a, b, c);
            return;
        }
        Tri(a, c, b);
    }

    private void TubeQuad(int a, int b, int c, int d, Vector3 center)
    {
        FacedTri(a, b, c, center);
        FacedTri(a, c, d, center);
    }

    private void Blob(Vector3 center, Vector3 size, Vector2 uv, Vector2 spread, int bone)
    {
        // A sphere of six latitude rows from −π/2 to π/2 and nine longitudes, the last repeating
        // the first, scaled per axis by size. The pole rows collapse to single points, so their
        // quads reduce to triangles.
        int start = Vertices.Count;
        for (int i = 0; i <= 5; i++)
        {
            float lat = Mathf.PI * (i / 5f - 0.5f);
            for (int j = 0; j <= 8; j++)
            {
                float lon = j * Mathf.PI * 2f / 8f;
                Vector3 p = new Vector3(Mathf.Cos(lat) * Mathf.Cos(lon),
                    Mathf.Sin(lat), Mathf.Cos(lat) * Mathf.Sin(lon));
                // UV moves from uv by spread times the unit point's z and y; a zero spread paints
                // a single texel.
                Add(center + Vector3.Scale(p, size), uv + Vector2.Scale(spread, new Vector2(p.z, p.y)), bone);
            }
        }
        int row = 9;
        for (int i = 0; i < 5; i++)
        {
            for (int j = 0; j < 8; j++)
            {
                int a = start + i * row + j;
                Quad(a, a + row, a + row + 1, a + 1);
            }
        }
    }

    /// <summary>Eyes with their brow ridges, and the nostrils.</summary>
    private void Face()
    {
        Vector2 ridge = new Vector2(0.895f, 0.6f);
        foreach (float side in new float[] { -1f, 1f })
        {
            // Head surface at z 1.52, 0.68 rad from the top toward side. It is pushed 0.008
            // outward and 0.042 down into the eye mound that Surface raises near z 1.54.
            Vector3 eye = Surface(1.52f, Mathf.PI / 2f - side * 0.68f) + new Vector3(side * 0.008f, -0.042f, 0f);
            Blob(eye, new Vector3(0.038f, 0.03f, 0.05f), new Vector2(SolidU, EyeV), new Vector2(0.03f, 0.065f), Head);
            // The brow ridge sits slightly inward and 0.026 higher, flatter and longer than the
            // eye.
            Blob(eye + new Vector3(side * -0.012f, 0.026f, 0f), new Vector3(0.06f, 0.018f, 0.082f), ridge, new Vector2(0.02f, 0.05f), Head);
            // Fixed positions beside the nostril bump that Surface raises near z 2.40.
            Blob(new Vector3(side * 0.05f, 0.63f, 2.42f), new Vector3(0.036f, 0.016f, 0.045f), ridge, new Vector2(0.02f, 0.05f), Head);
        }
    }

    private void Leg(int thigh, int shin, int foot, int side, bool front)
    {
        Vector3 hip = BonePosition[thigh];
        Vector3 knee = BonePosition[shin];
        Vector3 ankle = BonePosition[foot];
        float radius = front ? 0.19f : 0.23f;
        // The thigh tube starts 0.06 toward the midline and 0.04 up from the hip, tapering to 72%.
        // The shin tapers from 72% to 50%. Tiles 0 and 0.5 give the two tubes different v ranges.
        Limb(hip + new Vector3(-side * 0.06f, 0.04f, 0f), knee, radius, radius * 0.72f, thigh, 0f);
        Limb(knee, ankle + new Vector3(0f, 0.04f, 0f), radius * 0.72f, radius * 0.5f, shin, 0.5f);

        Vector2 hide = new Vector2(0.79f, 0.7f);
        Vector2 spread = new Vector2(0.063f, 0.26f);
        Blob(hip + new Vector3(side * 0.04f, 0.02f, 0f), new Vector3(0.23f, 0.21f, 0.27f), hide, spread, thigh);
        Blob(knee, new Vector3(radius * 0.8f, radius * 0.8f, radius * 0.8f), hide, spread, shin);
        Vector3 paw = ankle + new Vector3(side * 0.03f, -0.045f, 0.1f);
        Blob(paw, new Vector3(0.16f, 0.055f, 0.2f), hide, spread, foot);

        // Front legs get four toes, rear legs three.
        int toes = front ? 4 : 3;
        for (int i = 0; i < toes; i++)
        {
            // Spreads evenly from −1 to 1: four toes give −1, −1/3, 1/3, 1, and three give −1, 0,
            // 1.
            float spreadX = (i - (toes - 1) * 0.5f) / (toes - 1) * 2f;
            Vector3 dir = new Vector3(spreadX * 0.5f, 0f, 1f).normalized;
            Vector3 knuckle = paw + new Vector3(spreadX * 0.09f, 0f, 0.13f);
            Vector3 tip = knuckle + dir * 0.15f + Vector3.up * 0.015f;
            // Each toe is a tube from knuckle to tip, a pad at the tip and a claw just beyond, all
            // on the foot bone.
            Limb(knuckle, tip, 0.052f, 0.04f, foot, 0.8f);
            Blob(tip, new Vector3(0.04f, 0.035f, 0.05f), hide, spread, foot);
            Claw(tip + dir * 0.03f, dir * 0.2f + Vector3.down * 0.085f, 0.03f, foot);
        }
    }

    /// <summary>A tooth shape moved onto the nail part of the atlas.</summary>
    private void Claw(Vector3 root, Vector3 point, float radius, int bone)
    {
        int start = Vertices.Count;
        Tooth(root, point, radius, bone);
        // Rewrites every vertex from start, so it must run straight after Tooth. v maps from
        // 0.03..0.31 to 0.85..0.976 (0.85 + 0.28·0.45), and u is kept.
        for (int i = start; i < Vertices.Count; i++)
        {
            Uvs[i] = new Vector2(Uvs[i].x, 0.85f + (Uvs[i].y - 0.03f) * 0.45f);
        }
    }

    /// <summary>An open tube from one point to another, swelling in the middle.</summary>
    private void Limb(Vector3 from, Vector3 to, float startRadius, float endRadius, int bone, float tile)
    {
        Vector3 dir = (to - from).normalized;
        Vector3 right = Vector3.Cross(dir, Vector3.forward).normalized;
        Vector3 up = Vector3.Cross(dir, right);
        int start = Vertices.Count;
        for (int i = 0; i <= 5; i++)
        {
            float t = i / 5f;
            Vector3 centre = Vector3.Lerp(from, to, t);
            // The radius tapers linearly and swells by up to 16% at mid-length.
            float r = Mathf.Lerp(startRadius, endRadius, t) * (1f + 0.16f * Mathf.Sin(t * Mathf.PI));
            for (int k = 0; k <= 10; k++)
            {
                float a = k * Mathf.PI * 2f / 10f;
                float lump = 1f + 0.1f * Mathf.Sin(a * 2f + 1f);
                // v = 0.25 + 0.75·Repeat(tile/2 + t/2): tile 0 covers 0.25..0.625, tile 0.5 covers
                // 0.4375..0.8125, and tile 0.8 covers 0.55..0.925.
                Vector2 uv = new Vector2(LimbU + LimbWidth * (k / 10f), 0.25f + 0.75f * Mathf.Repeat(tile * 0.5f + t * 0.5f, 1f));
                // lump (±10%) and the 1.12 stretch along right make the cross-section slightly
                // flattened and uneven.
                Add(centre + (right * (Mathf.Cos(a) * 1.12f) + up * Mathf.Sin(a)) * (r * lump), uv, bone);
            }
        }
        // Six rings of eleven, the last point of each repeating the first, joined by quads; both
        // ends stay open.
        int row = 11;
        for (int i = 0; i < 5; i++)
        {
            for (int k = 0; k < 10; k++)
            {
                int a = start + i * row + k;
                Quad(a, a + 1, a + row + 1, a + row);
            }
        }
    }
}
