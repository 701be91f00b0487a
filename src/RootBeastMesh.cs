using System.Collections.Generic;
using UnityEngine;

namespace LoreAccurateDemigods;

// The Root Beast, built procedurally: armor shells over a tangle of root
// tubes, one part per bone.
//
//   Bark, Moss  the body: armor shells, root bundles, helm, hands, feet.
//   Glow        the eyes and the tip of the sprout on the stump.
//   Petal       the flower on the stump.
//   Stone       the boulder carried in the left hand.
internal class RootBeastMesh
{
    /// <summary>
    /// Bone indices into Parts, BonePosition and BoneParent.
    /// </summary>
    public const int Pelvis = 0, Chest = 1, Crown = 2,
                     ArmL = 3, ForeL = 4, HandL = 5,
                     ArmR = 6, ForeR = 7, HandR = 8,
                     ThighL = 9, ShinL = 10,
                     ThighR = 11, ShinR = 12,
                     BoneCount = 13;
    /// <summary>
    /// Material indices into Part.Triangles, which holds exactly Materials lists.
    /// </summary>
    public const int Bark = 0, Moss = 1, Glow = 2, Petal = 3, Stone = 4, Materials = 5;

    public static readonly Vector3[] BonePosition = {
        new Vector3(0,      1.55f, -0.10f), // 0  pelvis
        new Vector3(0,      2.00f,  0.00f), // 1  chest
        new Vector3(0,      3.40f,  0.55f), // 2  crown
        new Vector3(-1.25f, 3.20f,  0.30f), // 3  armL (shoulder)
        new Vector3(-1.60f, 2.05f,  0.50f), // 4  foreL
        new Vector3(-1.68f, 0.95f,  0.72f), // 5  handL
        new Vector3( 1.25f, 3.20f,  0.30f), // 6  armR
        new Vector3( 1.60f, 2.05f,  0.50f), // 7  foreR
        new Vector3( 1.68f, 0.95f,  0.72f), // 8  handR
        new Vector3(-0.55f, 1.50f, -0.15f), // 9  thighL
        new Vector3(-0.65f, 0.80f,  0.10f), // 10 shinL
        new Vector3( 0.55f, 1.50f, -0.15f), // 11 thighR
        new Vector3( 0.65f, 0.80f,  0.10f)  // 12 shinR
    };

    /// <summary>
    /// Parent of each bone, by index into BonePosition; -1 marks the pelvis as the root. Every
    /// parent index is smaller than its child's, so one forward pass always reaches a parent before
    /// its children.
    /// </summary>
    public static readonly int[] BoneParent = { -1, 0, 1, 1, 3, 4, 1, 6, 7, 0, 9, 0, 11 };

    public static readonly Vector3 Seat     = new Vector3(0f, 3.62f, 0.05f);
    public static readonly Vector3 DaggerAt = new Vector3(0.18f, 2.78f, 1.10f);

    // The breastplate.
    public static readonly Vector3 ChestCenter = new Vector3(0f,    2.70f, 0.25f);
    public static readonly Vector3 ChestRadii  = new Vector3(0.98f, 0.88f, 0.78f);
    public const float ChestTilt = 18f; // degrees back about X

    // ---------------------------------------------------------------- output

    public class Part
    {
        public int Bone;
        public readonly List<Vector3> Vertices = new List<Vector3>();
        public readonly List<Vector2> Uv = new List<Vector2>();
        /// <summary>
        /// One list per material, indexed Bark through Stone. Indices refer to this part's own
        /// Vertices.
        /// </summary>
        public readonly List<int>[] Triangles =
            { new List<int>(), new List<int>(), new List<int>(), new List<int>(), new List<int>() };

        // The triangles of the thinner tubes, listed a second time.
        public readonly List<int> Veins = new List<int>();

        // Per tube vertex, keyed by vertex index: .x is which tube the
        // vertex belongs to, .y how far along it sits.
        public readonly Dictionary<int, Vector2> RootAt = new Dictionary<int, Vector2>();
    }

    public readonly Part[] Parts = new Part[BoneCount];
    public readonly List<float> RootLength = new List<float>();

    /// <summary>
    /// Fixed start value, so Build always produces the same beast. Every Rand and Range call below
    /// advances this one stream, so adding, removing or reordering a call reshapes every part built
    /// after it.
    /// </summary>
    private uint seed = 12345;
    private float Rand()
    {
        // Linear congruential step; uint arithmetic wraps modulo 2^32.
        seed = seed * 1664525u + 1013904223u;
        // Keeps the top 24 bits and scales them by 2^-24, giving values in [0, 1). The value 1
        // itself never comes out.
        return (seed >> 8) * (1f / 16777216f);
    }

    /// <summary>
    /// The result lies between a and b, with b itself excluded. A b smaller than a is allowed and
    /// just runs the other way.
    /// </summary>
    private float Range(float a, float b) { return a + (b - a) * Rand(); }

    // --------------------------------------------------------------- entry

    public static RootBeastMesh Build()
    {
        RootBeastMesh m = new RootBeastMesh();
        // Part i always belongs to bone i, so Parts can be indexed by the bone constants.
        for (int i = 0; i < BoneCount; i++) m.Parts[i] = new Part { Bone = i };

        m.BuildPelvis();
        m.BuildChest();
        m.BuildCrown();
        // Left side first, arm before leg. This order fixes how the random stream is shared out
        // between parts, so swapping it changes both sides.
        foreach (float side in new[] { -1f, 1f })
        {
            m.BuildArm(side);
            m.BuildLeg(side);
        }
        return m;
    }

    // ---------------------------------------------------------------- rope

    private List<Vector3> Twist(Vector3 a, Vector3 b, Vector3 c, Vector3 d, int steps, float jitter)
    {
        // Only the two inner control points are jittered, so the tube still starts exactly at a
        // and ends exactly at d.
        return Curve(a, b + Jitter(jitter), c + Jitter(jitter), d, steps);
    }

    private Vector3 Jitter(float amount)
    {
        return new Vector3(Range(-amount, amount), Range(-amount, amount), Range(-amount, amount));
    }

    // ---------------------------------------------------------------- body

    private void BuildPelvis()
    {
        Part p = Parts[Pelvis];

        // The belt at the waist, slightly wider than the stomach above it.
        Blob(p, new Vector3(0f, 1.60f, -0.05f), new Vector3(0.78f, 0.50f, 0.58f), Turn.None, Bark);

        // Roots hanging from the waist all around.
        for (int i = 0; i < 24; i++)
        {
            float t = Range(0f, Mathf.PI * 2f);
            // z is squeezed to 0.8 so the ring of roots follows an oval waist.
            Vector3 dir = new Vector3(Mathf.Cos(t), 0f, Mathf.Sin(t) * 0.8f);
            Vector3 start = new Vector3(0f, Range(1.65f, 1.90f), -0.05f) + dir * Range(0.50f, 0.60f);
            Root(p,
                Twist(
                    start,
                    start + dir * 0.30f + Vector3.up * 0.05f,
                    start + dir * 0.45f + Vector3.down * 0.35f,
                    start + dir * Range(0.40f, 0.60f) + Vector3.down * Range(0.45f, 0.95f),
                    8, 0.08f),
                Range(0.045f, 0.075f), 0.015f, Rand() < 0.15f ? Moss : Bark);
        }
    }

    private void BuildChest()
    {
        Part p = Parts[Chest];

        // --- armor ---
        Blob(p, ChestCenter, ChestRadii, Turn.Axis(Vector3.right, ChestTilt), Bark);
        // Collar: fills the neck notch between the pauldrons so the head
        // does not read as hovering above gappy armor.
        Blob(p, new Vector3(0f, 2.15f, 0.05f), new Vector3(0.72f, 0.55f, 0.60f), Turn.None, Bark);

        // Pauldrons: each one a dome tilted 15 degrees, with a lip of moss
        // above it.
        foreach (float side in new[] { -1f, 1f })
        {
            Blob(p, new Vector3(side * 1.12f, 3.20f, 0.30f), new Vector3(0.58f, 0.50f, 0.54f),
                Turn.Axis(Vector3.forward, side * -15f), Bark);
            Blob(p, new Vector3(side * 1.05f, 3.58f, 0.28f),
                new Vector3(side < 0 ? 0.52f : 0.36f, 0.13f, side < 0 ? 0.46f : 0.32f),
                Turn.Axis(Vector3.forward, side * -18f), Moss);
        }

        // --- the bundles run from the waist up under the armor ---
        for (int i = 0; i < 44; i++)
        {
            float t = Range(0f, Mathf.PI * 2f);
            float h = Range(-0.7f, 0.7f);
            float evenAt = t + h * 0.35f;  // keeps shoulders even as they arch
            float wrist = t + h * 0.7f;
            float burst = t + h;
            Vector3 start = new Vector3(Mathf.Cos(t) * 0.6f, Range(1.65f, 1.9f), Mathf.Sin(t) * 0.45f - 0.05f);
            Vector3 even = new Vector3(Mathf.Cos(evenAt) * Range(1.02f, 1.12f), Range(2.40f, 2.70f), Mathf.Sin(evenAt) * 0.88f + 0.28f);
            Vector3 off = new Vector3(Mathf.Cos(wrist) * Range(0.88f, 1.0f), Range(3.1f, 3.3f), Mathf.Sin(wrist) * 0.62f + 0.38f);
            float cb = Mathf.Cos(burst), sb = Mathf.Sin(burst);

            // Bundles that end to the sides go out over the shoulders, the
            // rest bunch at the top.
            Vector3 burstAt = Mathf.Abs(cb) > 0.55f
                ? new Vector3(Mathf.Sign(cb) * Range(1.05f, 1.25f), Range(3.30f, 3.50f), 0.32f + sb * 0.25f)
                : new Vector3(cb * 0.4f, Range(3.35f, 3.50f), 0.5f + sb * 0.25f);
            Root(p, Twist(start, even, off, burstAt, 16, 0.06f),
                Range(0.055f, 0.10f), Range(0.035f, 0.055f),
                Rand() < 0.06f ? Moss : Bark);
        }

        // --- hair: strands of wood and moss hanging down the chest ---
        for (int i = 0; i < 9; i++)
        {
            float x = Range(-0.65f, 0.65f);
            float y = 3.25f;
            float z = 0.95f - Mathf.Abs(x) * 0.3f;
            Vector3 top = new Vector3(x, y, z);
            Root(p,
                Twist(top, top + new Vector3(0f, -0.4f, 0.15f),
                    top + new Vector3(0f, -0.8f, 0.12f),
                    top + new Vector3(Range(-0.15f, 0.15f), -Range(0.8f, 1.6f), 0.05f), 8, 0.06f),
                Range(0.02f, 0.035f), 0.010f, Rand() < 0.5f ? Moss : Bark);
        }

        BuildStump(p);
    }

    private void BuildStump(Part p)
    {
        Vector3 neckBottom = new Vector3(1.12f, 3.42f, 0.18f);
        Vector3 neckTop    = new Vector3(1.20f, 4.02f, 0.12f);

        // The neck stump, capped with moss, with knots of root around it.
        Root(p, Twist(neckBottom, Vector3.Lerp(neckBottom, neckTop, 0.35f),
                 Vector3.Lerp(neckBottom, neckTop, 0.70f), neckTop, 6, 0.03f),
            0.23f, 0.19f, Bark);
        Blob(p, neckTop + Vector3.down * 0.01f, new Vector3(0.20f, 0.045f, 0.20f),
            Turn.Axis(Vector3.forward, -6f), Moss);
        for (int i = 0; i < 6; i++)
        {
            float t = Range(0f, Mathf.PI * 2f);
            Vector3 dir = new Vector3(Mathf.Cos(t), 0f, Mathf.Sin(t));
            Vector3 at = neckBottom + Vector3.up * 0.20f + dir * 0.18f;
            Root(p, Twist(at, at + dir * 0.18f, at + dir * 0.30f + Vector3.down * 0.15f,
                    at + dir * Range(0.32f, 0.45f) + Vector3.down * 0.30f, 6, 0.04f),
                0.07f, 0.015f, Bark);
        }

        // --- a sprout out of the stump: a stem with two leaves, a glowing
        // bud at the tip and six petals around it.
        Vector3 top = neckTop + new Vector3(0.03f, 0.03f, 0.02f);
        Vector3 tip = top + new Vector3(0.10f, 0.45f, 0.07f);
        Root(p, Curve(top, top + new Vector3(0f, 0.15f, 0f),
                tip + new Vector3(-0.05f, -0.1f, 0f), tip, 8), 0.016f, 0.011f, Moss);
        Blob(p, top + new Vector3(0.07f, 0.10f, 0f), new Vector3(0.07f, 0.012f, 0.03f),
            Turn.Axis(Vector3.forward, 25f), Moss);
        Blob(p, top + new Vector3(-0.05f, 0.17f, 0.02f), new Vector3(0.06f, 0.012f, 0.028f),
            Turn.Axis(Vector3.forward, -30f), Moss);
        Blob(p, tip, new Vector3(0.045f, 0.030f, 0.045f), Turn.None, Glow);
        for (int i = 0; i < 6; i++)
        {
            float a = i * 60f + 10f;
            Turn twist = Turn.Axis(Vector3.up, a) * Turn.Axis(Vector3.forward, 28f);
            Blob(p, tip + twist * new Vector3(0.11f, 0f, 0f),
                new Vector3(0.095f, 0.014f, 0.050f), twist, Petal);
        }
    }

    private void BuildCrown()
    {
        Part p = Parts[Crown];
        Vector3 c = BonePosition[Crown];

        // The helm: a shell with openings for the eyes, a mane of roots
        // around it and branches growing up out of it.
        Blob(p, c + new Vector3(0f, 0.05f, 0.10f), new Vector3(0.55f, 0.42f, 0.50f), Turn.None, Bark);

        // Glowing openings: two long eyes.
        foreach (float side in new[] { -1f, 1f })
        {
            Blob(p, c + new Vector3(side * 0.20f, -0.12f, 0.52f), new Vector3(0.070f, 0.045f, 0.040f), Turn.None, Glow);
        }

        // The helm stands up out of the collar, not a head ducked into it.
        for (int i = 0; i < 46; i++)
        {
            float a = Range(0f, Mathf.PI * 2f);
            float fx = Mathf.Cos(a), fy = Mathf.Sin(a);
            // Weight from 0.1 (fy = -1) up to 1 (fy at 0.8 or more). It scales the extra +z push
            // on the later control points.
            float back = Mathf.Clamp01(fy * 0.5f + 0.6f);
            Vector3 at = c + new Vector3(fx * Range(0.30f, 0.50f), Range(0.15f, 0.32f), fy * 0.35f + 0.05f);
            Vector3 up = at + new Vector3(fx * 0.45f, Range(0.25f, 0.50f), fy * 0.30f + 0.30f * back);
            Vector3 cresting = at + new Vector3(fx * Range(0.70f, 0.95f), 0.15f, fy * 0.45f + 0.75f * back);
            Vector3 hang = at + new Vector3(fx * Range(0.75f, 1.10f), -Range(0.3f, 1.25f), fy * 0.50f + 0.85f * back);
            // 10 steps give 11 points, which Root thins to 6.
            Root(p, Twist(at, up, cresting, hang, 10, 0.07f),
                Range(0.035f, 0.070f), 0.012f, Rand() < 0.10f ? Moss : Bark);
        }

        // Branches reaching up from the top of the helm, each with one
        // twig forking off partway up.
        for (int i = 0; i < 7; i++)
        {
            float x = Range(-0.45f, 0.45f);
            Vector3 at = c + new Vector3(x, 0.3f, Range(-0.15f, 0.2f));
            Vector3 reach = new Vector3(x * 0.6f, Range(0.8f, 1.4f), -Range(0.1f, 0.5f));
            List<Vector3> branch = Curve(at, at + reach * 0.4f + new Vector3(Range(-0.1f, 0.1f), 0f, 0f),
                at + reach * 0.75f, at + reach, 6);
            Root(p, branch, 0.05f, 0.008f, Bark);
            // With 6 steps the branch has 7 points, so index 3 is the midpoint (t = 0.5).
            Vector3 fork = branch[3];
            Vector3 twig = new Vector3(Range(-0.4f, 0.4f), Range(0.2f, 0.4f), Range(-0.2f, 0.2f));
            Root(p, Curve(fork, fork + twig * 0.4f, fork + twig * 0.8f, fork + twig, 4), 0.028f, 0.006f, Bark);
        }
    }

    // ---------------------------------------------------------------- limbs

    private void BuildArm(float side)
    {
        Vector3 sh = BonePosition[side < 0 ? ArmL : ArmR];
        Vector3 el = BonePosition[side < 0 ? ForeL : ForeR];
        Vector3 wr = BonePosition[side < 0 ? HandL : HandR];
        Part upper = Parts[side < 0 ? ArmL : ArmR];
        Part fore = Parts[side < 0 ? ForeL : ForeR];
        Part hand = Parts[side < 0 ? HandL : HandR];

        // Two trunks, not bones.
        Bundle(upper, sh + new Vector3(-side * 0.10f, 0.05f, 0f), el,
            12, 0.30f, 0.24f, 0.085f, 0.07f, 1.4f);
        Blob(upper, el, new Vector3(0.30f, 0.30f, 0.30f), Turn.None, Bark); // elbow bark

        // The forearm, with a lump of moss on the left one and short
        // roots sticking out along it.
        Bundle(fore, el, wr + Vector3.up * 0.10f, 14, 0.30f, 0.34f, 0.090f, 0.075f, -1.2f);
        // Side -1 is the left arm. Only it gets the moss lump, and below, the boulder instead of
        // fingers.
        if (side < 0f)
        {
            Blob(fore, Vector3.Lerp(el, wr, 0.45f) + new Vector3(-0.25f, 0f, 0.10f),
                new Vector3(0.18f, 0.32f, 0.25f), Turn.None, Moss);
        }
        for (int i = 0; i < 6; i++)
        {
            Vector3 at = Vector3.Lerp(el, wr, Range(0.15f, 0.8f)) + new Vector3(side * 0.08f, 0f, -0.08f);
            Vector3 ext = new Vector3(side * Range(0.12f, 0.25f), Range(0.08f, 0.20f), -Range(0.20f, 0.30f));
            Root(fore, Curve(at, at + ext * 0.4f, at + ext * 0.8f, at + ext + ext.normalized * 0.12f, 4),
                0.06f, 0.004f, Bark);
        }

        // The left hand ends here with the boulder; only the right hand gets fingers.
        if (side < 0f)
        {
            BuildBoulder(hand, wr);
            return;
        }

        // --- fingers: five trunks hanging off the palm ---
        Blob(hand, wr + new Vector3(0f, -0.15f, 0.05f), new Vector3(0.36f, 0.32f, 0.38f), Turn.None, Bark);
        for (int i = 0; i < 5; i++)
        {
            // Fingers fan out at -0.64, -0.32, 0, 0.32 and 0.64 radians around the palm.
            float f = (i - 2f) * 0.32f;
            Vector3 a = wr + new Vector3(Mathf.Sin(f) * 0.22f, -0.20f, 0.2f + Mathf.Cos(f) * 0.05f);
            Vector3 b = wr + new Vector3(Mathf.Sin(f) * 0.45f, -0.95f, 0.35f + Mathf.Cos(f) * 0.15f);
            Root(hand,
                Twist(a, a + new Vector3(Mathf.Sin(f) * 0.15f, 0.05f, 0.35f),
                    b + new Vector3(0f, 0.35f, 0.25f), b, 8, 0.03f), 0.085f, 0.018f, Bark);
        }
    }

    private void BuildBoulder(Part hand, Vector3 wrist)
    {
        // What it carries: a misshapen boulder with two patches of moss,
        // held by roots that wrap around it from the wrist.
        Vector3 center = wrist + new Vector3(0f, -0.30f, 0.10f);
        Vector3 radii = new Vector3(0.60f, 0.66f, 0.62f);
        Rock(hand, center, radii);
        Blob(hand, center + new Vector3(-0.36f, 0.20f, 0.12f), new Vector3(0.20f, 0.06f, 0.18f),
            Turn.Axis(Vector3.forward, 50f), Moss);
        Blob(hand, center + new Vector3(0.10f, -0.10f, 0.47f), new Vector3(0.16f, 0.12f, 0.05f), Turn.None, Moss); // on the face

        for (int i = 0; i < 9; i++) // roots gripping the boulder
        {
            float a = Range(0f, Mathf.PI * 2f);
            Vector3 dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
            Vector3 anchor = wrist + Vector3.up * 0.35f + dir * 0.22f;
            // At 1.02 of the radii, the roots pass just outside the boulder's unbumped surface
            // before hanging back in at 0.75.
            Vector3 lift = center + Vector3.Scale(dir, radii) * 1.02f + Vector3.up * 0.15f;
            Vector3 hang = center + Vector3.Scale(dir, radii) * 0.75f + Vector3.down * Range(0.25f, 0.45f);
            Root(hand, Twist(anchor, anchor + dir * 0.25f, lift, hang, 10, 0.05f),
                Range(0.05f, 0.08f), 0.02f, Bark);
        }
    }

    private void BuildLeg(float side)
    {
        Vector3 hip = BonePosition[side < 0 ? ThighL : ThighR];
        Vector3 ankle = BonePosition[side < 0 ? ShinL : ShinR];
        // Example: ankle.x -0.65 puts the heel at x = -0.6825, y = 0.18.
        Vector3 heel = new Vector3(ankle.x * 1.05f, 0.18f, 0.05f); // heel heading out away from the body

        Part thigh = Parts[side < 0 ? ThighL : ThighR];
        Part shin = Parts[side < 0 ? ShinL : ShinR];

        // The thigh takes 12 strands and the shin below takes 14. Their twists have
        // opposite signs, so the two wind in opposite directions.
        Bundle(thigh, hip + Vector3.up * 0.10f, ankle, 12, 0.32f, 0.30f, 0.095f, 0.080f, 1.0f);
        Blob(thigh, ankle, new Vector3(0.32f, 0.30f, 0.32f), Turn.None, Bark);

        Bundle(shin, ankle, heel, 14, 0.30f, 0.40f, 0.095f, 0.080f, -0.8f);
        Vector3 sole = new Vector3(heel.x, 0.16f, 0.12f);
        Blob(shin, sole, new Vector3(0.48f, 0.20f, 0.58f), Turn.None, Bark);
        Blob(shin, sole + new Vector3(0f, 0.12f, -0.05f), new Vector3(0.40f, 0.18f, 0.44f), Turn.None, Bark); // the ball of the foot

        // toes: ten, spread around the sole, mostly forward
        for (int i = 0; i < 10; i++)
        {
            float t = Range(0f, Mathf.PI * 2f);
            // The +0.3 before normalizing biases toes toward +z. The zero y keeps them spread in
            // the sole's plane.
            Vector3 dir = new Vector3(Mathf.Cos(t), 0, Mathf.Sin(t) * 0.9f + 0.3f).normalized;
            Vector3 at = sole + Vector3.Scale(dir, new Vector3(0.38f, 0f, 0.48f)) + Vector3.down * 0.06f;
            float len = Range(0.18f, 0.40f);
            Root(shin,
                Twist(at, at + dir * len * 0.4f + Vector3.up * 0.02f,
                    at + dir * len * 0.8f + Vector3.down * 0.06f, at + dir * len + Vector3.down * 0.16f, 6, 0.03f),
                Range(0.04f, 0.065f), 0.012f, Rand() < 0.2f ? Moss : Bark);
        }
    }

    // ---------------------------------------------------------------- geometry

    // A limb knit of several strands: each one winds around the axis at
    // its own speed and reach, so the bundle reads as a tangle of separate
    // roots.
    private void Bundle(Part p, Vector3 from, Vector3 to, int count, float spread0, float spread1,
        float r0, float r1, float twist)
    {
        // from and to must differ, or the axis and the whole strand frame collapse to zero.
        Vector3 axis = (to - from).normalized;
        // Crosses with up, or with right when the axis is within about 26 degrees of vertical (|y|
        // of 0.9 or more), so the cross product never vanishes.
        Vector3 side = Vector3.Cross(axis, Mathf.Abs(axis.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
        Vector3 down = Vector3.Cross(axis, side);
        float length = Vector3.Distance(from, to);
        for (int s = 0; s < count; s++)
        {
            float baseAngle = Range(0f, Mathf.PI * 2f);
            float wind = twist * Range(0.5f, 1.4f);
            float pitch = Range(0.7f, 1.15f); // how widely this one wanders
            float wob = Range(0f, 6f);
            List<Vector3> path = new List<Vector3>();
            // 13 points per strand, which Root thins to 7.
            for (int i = 0; i <= 12; i++)
            {
                float t = i / 12f;
                // Spread below grows by up to 35% mid-strand and ripples by up to 10%, on top of
                // pitch (0.7 to 1.15).
                float a = baseAngle + wind * t;
                // Each strand wanders on its own terms: a bulge in the
                // middle and a ripple along its own length, so the bundle
                // has tangle instead of symmetry.
                float spread = Mathf.Lerp(spread0, spread1, t) * pitch
                    * (1f + 0.35f * Mathf.Sin(t * Mathf.PI))
                    * (1f + 0.10f * Mathf.Sin(wob + t * 9f));
                // Strands run from -4% to 104% of the length, overshooting both ends. For a length
                // of 1.2, that is 0.048 past each end.
                Vector3 at = from + axis * (length * (t * 1.08f - 0.04f))
                    + (side * Mathf.Cos(a) + down * Mathf.Sin(a)) * spread;
                path.Add(at);
            }
            Root(p, path, r0 * Range(0.7f, 1.25f), r1 * Range(0.8f, 1.1f), Rand() < 0.06f ? Moss : Bark);
        }
        // The core the strands wrap around.
        Blob(p, Vector3.Lerp(from, to, 0.5f), new Vector3(spread0 * 0.95f, length * 0.48f, spread0 * 0.95f),
            Turn.FromTo(Vector3.up, axis), Bark);
    }

    // An uneven lump of rock: a 17x13 latitude/longitude ring model like
    // Blob, with each ring and each facet pushed off at its own amplitude,
    // so the silhouette is never a clean ellipsoid from any angle.
    private void Rock(Part p, Vector3 center, Vector3 radii)
    {
        // Indices below are offsets from start, so the rock can follow other geometry already in
        // the part.
        int start = p.Vertices.Count;
        float waveA = Range(0f, 10f), waveB = Range(0f, 10f);
        // 13 rings of 17 vertices. The last column repeats the first so the UV seam can wrap.
        for (int hi = 0; hi <= 12; hi++)
        {
            float h = hi / 12f;
            float th = h * Mathf.PI;
            for (int i = 0; i <= 16; i++)
            {
                float s = i / 16f;
                // The three bumps add up to at most 0.24, so the radius stays within 0.76 to 1.24
                // of radii.
                float ph = s * Mathf.PI * 2f;
                Vector3 n = new Vector3(Mathf.Sin(th) * Mathf.Cos(ph), Mathf.Cos(th), Mathf.Sin(th) * Mathf.Sin(ph));

                // Three incommensurate bumps: broad lobes one way, a ridge
                // wrapping the equator, and facets no two halves share.
                float r = 1f
                    + 0.13f * Mathf.Sin(waveA + ph * 2f) * Mathf.Sin(waveB + th * 3f)
                    + 0.07f * Mathf.Sin(waveB + ph * 5f + th * 2f)
                    + 0.04f * Mathf.Sin(waveA * 2f + ph * 9f) * Mathf.Sin(th * 7f);
                // Flattened underneath.
                Vector3 at = Vector3.Scale(n, radii) * r;
                // Points below 70% of radii.y move 60% of the way up to that plane. With radii.y =
                // 0.66, the bottom goes from -0.66 to about -0.54.
                if (at.y < -radii.y * 0.7f) at.y = Mathf.Lerp(at.y, -radii.y * 0.7f, 0.6f);
                at += center;
                p.Vertices.Add(at);
                p.Uv.Add(new Vector2(s * 3f, h * 2f));
            }
        }
        List<int> tris = p.Triangles[Stone];
        for (int lat = 0; lat < 12; lat++)
        {
            for (int i = 0; i < 16; i++)
            {
                // Row stride 17 must match the ring size above.
                int v = start + lat * 17 + i;
                int next = v + 17;
                tris.Add(v); tris.Add(v + 1); tris.Add(next);
                tris.Add(v + 1); tris.Add(next + 1); tris.Add(next);
            }
        }
    }

    public static List<Vector3> Curve(Vector3 a, Vector3 b, Vector3 c, Vector3 d, int steps)
    {
        List<Vector3> path = new List<Vector3>(steps + 1);
        for (int s = 0; s <= steps; s++)
        {
            // steps must be at least 1. t runs from 0 to 1 inclusive, giving steps + 1 points, the
            // first exactly a and the last exactly d.
            float t = s / (float)steps, o = 1f - t;
            path.Add(o * o * o * a + 3f * o * o * t * b + 3f * o * t * t * c + t * t * t * d);
        }
        return path;
    }

    // An open tube along a point path, tapering from r0 to r1, with the
    // side vector carried from ring to ring.
    private void Root(Part p, List<Vector3> path, float r0, float r1, int material)
    {
        // Side count by start radius: under 0.05 gets 4, under 0.10 gets 5, under 0.20 gets 6,
        // anything thicker 8.
        int sides = r0 < 0.05f ? 4 : r0 < 0.10f ? 5 : r0 < 0.20f ? 6 : 8;

        // Long tubes keep every other path point, plus the last one.
        if (path.Count > 9)
        {
            // Examples: 17 points become 9 (indices 0, 2, ..., 14 and then 16), 13 become 7, and
            // 11 become 6. Paths of 9 or fewer points are kept whole.
            List<Vector3> slim = new List<Vector3>(path.Count / 2 + 2);
            for (int k = 0; k < path.Count - 1; k += 2) slim.Add(path[k]);
            slim.Add(path[path.Count - 1]);
            path = slim;
        }

        int start = p.Vertices.Count;
        // This tube's index in RootLength. The list belongs to the mesh, so the index runs across
        // all parts, not per part.
        int lengthStart = RootLength.Count;
        Vector3 side = Vector3.zero;
        float distance = 0f;
        float phase = Range(0f, 10f); // diameter wobble along this tube
        for (int m = 0; m < path.Count; m++)
        {
            // path needs at least two points. The last ring reuses the direction of the final
            // segment.
            Vector3 tangent = (m < path.Count - 1 ? path[m + 1] - path[m] : path[m] - path[m - 1]).normalized;
            // The first ring uses the same up/right fallback as Bundle, so the cross product never
            // vanishes.
            if (m == 0)
                side = Vector3.Cross(tangent, Mathf.Abs(tangent.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
            else
            {
                distance += Vector3.Distance(path[m], path[m - 1]);
                // Removes the part of the previous side vector that lies along the new tangent,
                // carrying the frame forward so rings do not spin between points.
                side = (side - tangent * Vector3.Dot(side, tangent)).normalized;
            }
            Vector3 down = Vector3.Cross(tangent, side);
            // Taper follows point index, not distance. The wobble below keeps the radius within
            // 0.82 to 1.18 of the taper.
            float t = m / (float)(path.Count - 1);
            // A root does not taper evenly: it swells and knots along its
            // run. Along-length wobble breaks the cone up.
            float r = Mathf.Lerp(r0, r1, t)
                * (1f + 0.18f * Mathf.Sin(phase + distance * 7f) * Mathf.Sin(phase * 1.7f + distance * 3f));

            // Each ring has sides + 1 vertices; the last sits where the first does, so U reaches
            // its end value at the seam.
            for (int i = 0; i <= sides; i++)
            {
                float a = i / (float)sides * Mathf.PI * 2f;
                // .x tube, .y distance along it.
                p.RootAt[p.Vertices.Count] = new Vector2(lengthStart, distance);
                // V repeats every 0.9 units of length. U spans max(0.25, 4r), for example 0.4 for
                // r = 0.1.
                p.Vertices.Add(path[m] + (side * Mathf.Cos(a) + down * Mathf.Sin(a)) * r);
                // U wraps around the bark once, V runs with the distance.
                p.Uv.Add(new Vector2(i / (float)sides * Mathf.Max(0.25f, r * 4f), distance / 0.9f));
            }
        }
        // Total length, so RootAt .y divided by RootLength[.x] gives 0 at the base and 1 at the
        // tip.
        RootLength.Add(distance);

        // Tubes of middling thickness also list their triangles as veins.
        List<int> tris = p.Triangles[material];
        // Tubes with r0 from 0.02 to 0.15 inclusive go into Veins. Their triangles also stay in
        // the material list.
        bool exposed = r0 >= 0.02f && r0 <= 0.15f;
        for (int m = 0; m < path.Count - 1; m++)
        {
            for (int i = 0; i < sides; i++)
            {
                // Row stride sides + 1 must match the ring size above.
                int v = start + m * (sides + 1) + i;
                int next = v + sides + 1;
                tris.Add(v); tris.Add(v + 1); tris.Add(next);
                tris.Add(v + 1); tris.Add(next + 1); tris.Add(next);
                if (exposed)
                {
                    p.Veins.Add(v); p.Veins.Add(v + 1); p.Veins.Add(next);
                    p.Veins.Add(v + 1); p.Veins.Add(next + 1); p.Veins.Add(next);
                }
            }
        }
    }

    private void Blob(Part p, Vector3 center, Vector3 radii, Turn turn, int material)
    {
        int start = p.Vertices.Count;
        float phase = Range(0f, 10f);
        for (int lat = 0; lat <= 7; lat++)
        {
            float tv = lat / 7f;
            float theta = tv * Mathf.PI;
            // 8 rings of 10 + 1 = 11 vertices.
            for (int i = 0; i <= 10; i++)
            {
                float u = i / 10f;
                float phi = u * Mathf.PI * 2f;
                Vector3 n = new Vector3(Mathf.Sin(theta) * Mathf.Cos(phi), Mathf.Cos(theta),
                    Mathf.Sin(theta) * Mathf.Sin(phi));
                // A lobing wave, so the body reads as carved lumps instead
                // of clean primitives.
                float wave = 1f + 0.08f * Mathf.Sin(phase + phi * 3f) * Mathf.Sin(phase + theta * 4f);
                // turn applies only to the offset, so the blob turns about its own center. The
                // wave keeps the radius within 0.92 to 1.08.
                p.Vertices.Add(center + turn * Vector3.Scale(n, radii) * wave);
                // U = around, V = down, scaled by the size of the blob.
                p.Uv.Add(new Vector2(u * Mathf.Max(radii.x, radii.z) * 3f, tv * radii.y * 2f));
            }
        }
        List<int> tris = p.Triangles[material];
        for (int lat = 0; lat < 7; lat++)
        {
            for (int i = 0; i < 10; i++)
            {
                // The row stride 11 and next = v + 11 must both equal the ring size
                // above.
                int v = start + lat * 11 + i;
                int next = v + 11;
                tris.Add(v); tris.Add(v + 1); tris.Add(next);
                tris.Add(v + 1); tris.Add(next + 1); tris.Add(next);
            }
        }
    }
}
