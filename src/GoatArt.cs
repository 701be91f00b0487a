/*
 * Builds and animates a procedural goat rig: a 22-bone skeleton with fixed rest joints, a mesh
 * read from RamBytes whose vertices each get a two-bone weight, and a pose generator that turns a
 * State into per-bone Euler angles. Build fills a MeshData and appends one Weight per vertex,
 * including rune-plate vertices it projects onto the body with ray casts. Pose writes the angles
 * and a vertical bob. Skin and PosedPoint then run the same parent-first forward kinematics with
 * Rot to place vertices or single attachment points. Weights must stay index-aligned with the
 * vertex list that Skin receives.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LoreAccurateDemigods;

internal static class GoatArt
{
    // Skeleton — indices are the contract.
    public const int Hips = 0, Spine = 1, Chest = 2, Neck = 3, Neck2 = 4, Head = 5,
        Jaw = 6, Tail = 7, EarL = 8, EarR = 9, FL = 10, FR = 13, HL = 16, HR = 19, BoneCount = 22;
    /// <summary>
    /// Names and Parent are indexed by the bone constants. Each leg takes three consecutive indices
    /// from its constant (upper, fore, cannon or thigh, shin, cannon). Every parent index is lower
    /// than its child's, which lets PosedPoint and Skin resolve each bone in a single forward pass.
    /// </summary>
    public static readonly string[] Names =
        { "hips","spine","chest","neck","neck2","head","jaw","tail","ear_l","ear_r",
          "fl_upper","fl_fore","fl_cannon","fr_upper","fr_fore","fr_cannon",
          "hl_thigh","hl_shin","hl_cannon","hr_thigh","hr_shin","hr_cannon" };
    // Parent index per bone, -1 for root.
    public static readonly int[] Parent =
        { -1, 0, 1, 2, 3, 4, 5, 0, 5, 5, 2, FL, FL + 1, 2, FR, FR + 1, 0, HL, HL + 1, 0, HR, HR + 1 };
    // Rest joint positions (head and tail of each bone).
    public static readonly Vector3[] BoneHead = new Vector3[BoneCount], BoneTail = new Vector3[BoneCount];

    /// <summary>
    /// Fills the rest pose before any member is used. Each child's head sits at or near its
    /// parent's tail, so posed offsets stay short.
    /// </summary>
    static GoatArt()
    {
        void B(int i, Vector3 h, Vector3 t) { BoneHead[i] = h; BoneTail[i] = t; }
        B(Hips,  new Vector3(0f,1.12f,-0.45f), new Vector3(0f,1.14f,-0.05f));
        B(Spine, new Vector3(0f,1.14f,-0.05f), new Vector3(0f,1.16f,0.30f));
        B(Chest, new Vector3(0f,1.16f,0.30f), new Vector3(0f,1.18f,0.62f));
        B(Neck,  new Vector3(0f,1.18f,0.66f), new Vector3(0f,1.36f,0.84f));
        B(Neck2, new Vector3(0f,1.36f,0.84f), new Vector3(0f,1.52f,0.98f));
        B(Head,  new Vector3(0f,1.52f,0.98f), new Vector3(0f,1.43f,1.38f));
        B(Jaw,   new Vector3(0f,1.42f,1.10f), new Vector3(0f,1.37f,1.38f));
        B(Tail,  new Vector3(0f,1.16f,-0.62f), new Vector3(0f,1.10f,-0.70f));
        B(EarL,  new Vector3(-0.12f,1.63f,1.10f), new Vector3(-0.22f,1.63f,1.06f));
        B(EarR,  new Vector3(0.12f,1.63f,1.10f),  new Vector3(0.22f,1.63f,1.06f));
        // Legs
        for (int side = -1; side <= 1; side += 2)
        {
            // side -1 is the left pair (FL, HL) at negative x; side +1 mirrors it to FR and HR.
            int f = side < 0 ? FL : FR, h = side < 0 ? HL : HR;
            float fx = side * 0.146f, hx = side * 0.16f;
            B(f,     new Vector3(fx,1.12f,0.56f), new Vector3(fx,0.68f,0.50f));
            B(f + 1, new Vector3(fx,0.68f,0.50f), new Vector3(fx,0.36f,0.515f));
            // Both cannon bones end at y = 0, which puts the hooves on the ground plane in rest
            // pose.
            B(f + 2, new Vector3(fx,0.36f,0.515f), new Vector3(fx,0,0.54f));
            B(h,     new Vector3(hx,1.18f,-0.40f), new Vector3(hx,0.80f,-0.24f));
            B(h + 1, new Vector3(hx,0.80f,-0.24f), new Vector3(hx,0.48f,-0.51f));
            B(h + 2, new Vector3(hx,0.48f,-0.51f), new Vector3(hx,0,-0.54f));
        }
    }

    /// <summary>
    /// A rotation stored as the images of the three unit axes, i.e. the columns of a 3x3 matrix.
    /// </summary>
    public struct Rot
    {
        public Vector3 X, Y, Z;
        public static Rot Identity => new() { X = Vector3.right, Y = Vector3.up, Z = Vector3.forward };
        /// <summary>
        /// Matrix times vector: each column is scaled by the matching component of v.
        /// </summary>
        public Vector3 Apply(Vector3 v) => X * v.x + Y * v.y + Z * v.z;
        /// <summary>
        /// Composition: the result applies b first, then a. This is how a child's local rotation is
        /// stacked onto its parent's in the forward passes.
        /// </summary>
        public static Rot operator *(Rot a, Rot b) => new() { X = a.Apply(b.X), Y = a.Apply(b.Y), Z = a.Apply(b.Z) };
        // XYZ euler in degrees (Unity convention: applied Z, then X, then Y).
        public static Rot Euler(Vector3 deg)
        {
            // Each column is the rotated image of one basis axis, so the three Turn calls build
            // the whole matrix.
            return new Rot { X = Turn(deg, Vector3.right), Y = Turn(deg, Vector3.up), Z = Turn(deg, Vector3.forward) };
        }
        /// <summary>
        /// Rotates v about Z, then X, then Y. Example: deg (0,90,0) leaves Vector3.right unchanged
        /// through the first two steps, then the Y step gives (0,0,-1).
        /// </summary>
        private static Vector3 Turn(Vector3 deg, Vector3 v)
        {
            float zr = deg.z * Mathf.Deg2Rad; float ca = Mathf.Cos(zr), sa = Mathf.Sin(zr);
            v = new Vector3(v.x * ca - v.y * sa, v.x * sa + v.y * ca, v.z);
            float xr = deg.x * Mathf.Deg2Rad; ca = Mathf.Cos(xr); sa = Mathf.Sin(xr);
            v = new Vector3(v.x, v.y * ca - v.z * sa, v.y * sa + v.z * ca);
            float yr = deg.y * Mathf.Deg2Rad; ca = Mathf.Cos(yr); sa = Mathf.Sin(yr);
            return new Vector3(v.x * ca + v.z * sa, v.y, -v.x * sa + v.z * ca);
        }
    }

    // ---- Ram shield — baked into the body mesh as runes ---------------------
    public const float Tile = 0.45f;
    /// <summary>
    /// Stays null until assigned from outside. Build returns an empty mesh and adds no weights
    /// while it is null.
    /// </summary>
    public static byte[] RamBytes;

    // ---- Skinning ------------------------------------------------------------
    public struct Weight { public int B0, B1; public float W0, W1; }

    /// <summary>
    /// Picks up to two bones for one rest-pose vertex, using region tests on its position in a
    /// fixed order. The first matching rule wins, so later rules only see vertices the earlier ones
    /// let through. slot is the part the vertex belongs to.
    /// </summary>
    private static Weight Weigh(Vector3 v, int slot)
    {
        // Horn and glow parts ride the head rigidly.
        static Weight Rigid(int bone) => new() { B0 = bone, B1 = bone, W0 = 1f, W1 = 0f };
        // Negative x counts as the left side, matching the leg loop in the static constructor.
        if (slot == Horn || slot == Glow) return Rigid(Head);
        bool side = v.x < 0;
        // Muzzle — jaw below, head above.
        if (v.z > 1.12f && v.y > 1.28f) return Rigid(v.y < 1.4f && v.z > 1.16f ? Jaw : Head);
        // Upper chest — the bridge into the neck.
        if (v.z > 0.66f && v.y > 0.98f) return Nearest(v, Chest, Neck, Neck2, Head);
        // A narrow band behind the hips, blended between Hips and Tail.
        if (v.z < -0.58f && v.y > 0.95f && Mathf.Abs(v.x) < 0.13f) return Nearest(v, Hips, Tail);
        // Legs — follow the leg chain near the knee, blending into the body above.
        bool front = v.z > 0.05f;
        // z > 0.05 picks a front leg. The side flag then picks the left or right chain.
        int leg = front ? (side ? FL : FR) : (side ? HL : HR);
        var kneeHead = BoneHead[leg + 1];
        var kneeTail = BoneTail[leg + 1];
        // Midpoint of the middle leg bone, used as the knee reference for the horizontal distance
        // below.
        var kneeC = Vector3.Lerp(kneeHead, kneeTail, .5f);
        float lateral = new Vector2(v.x - kneeC.x, v.z - kneeC.z).magnitude;
        // Everything below 0.6 belongs to the leg. Between 0.6 and 0.85 only vertices within 0.11
        // (front) or 0.14 (hind) of the knee do; those may also blend into Chest or Hips.
        if (v.y < .6f || v.y < .85f && lateral < (front ? .11f : .14f))
            return v.y > .6f
                ? Nearest(v, leg, leg + 1, leg + 2, front ? Chest : Hips)
                : Nearest(v, leg, leg + 1, leg + 2);
        // Low, off-centre body vertices may still pull from the nearest leg. The rest blend along
        // Hips, Spine and Chest.
        return v.y < 1f && Mathf.Abs(v.x) > .1f
            ? Nearest(v, Hips, Spine, Chest, leg)
            : Nearest(v, Hips, Spine, Chest);
    }

    /// <summary>
    /// Measures the distance from v to each bone's head-to-tail segment, keeps the two closest, and
    /// blends them by inverse cube. A single bone, or a runner-up farther than 2.5 times the best
    /// distance plus 0.06, gives a rigid weight.
    /// </summary>
    private static Weight Nearest(Vector3 v, params int[] bones)
    {
        int A = bones[0], B = bones[0]; float da = float.MaxValue, db = float.MaxValue;
        foreach (int i in bones)
        {
            Vector3 p = BoneHead[i], d = BoneTail[i] - p;
            // Clamped projection onto the segment. The 1e-6 floor keeps a zero-length bone from
            // dividing by zero.
            float t = Mathf.Clamp01(Vector3.Dot(v - p, d) / Mathf.Max(1e-6f, d.sqrMagnitude));
            float dist = (v - (p + d * t)).magnitude;
            // A new best demotes the old best to second place, so B ends as the true runner-up.
            if (dist < da) { B = A; db = da; A = i; da = dist; }
            else if (dist < db) { B = i; db = dist; }
        }
        if (B == A || db > da * 2.5f + 0.06f) return new() { B0 = A, B1 = A, W0 = 1, W1 = 0 };
        // Example: da 0.05, db 0.10 passes the cutoff of 0.185. wa = 1/0.07³ ≈ 2915 and wb =
        // 1/0.12³ ≈ 579, giving W0 ≈ 0.83 and W1 ≈ 0.17. The 0.02 offset keeps a zero distance
        // finite.
        float wa = 1f / Mathf.Pow(da + 0.02f, 3), wb = 1f / Mathf.Pow(db + 0.02f, 3);
        return new() { B0 = A, B1 = B, W0 = wa / (wa + wb), W1 = wb / (wa + wb) };
    }

    /// <summary>
    /// Returns n points spaced evenly by angle around an axis-aligned ellipse, starting on +x. n =
    /// 0 gives an empty array.
    /// </summary>
    private static Vector2[] Ellipse(float rx, float ry, int n)
    {
        var pts = new Vector2[n];
        for (int i = 0; i < n; i++)
        {
            float ang = i * Mathf.PI * 2f / n;
            pts[i] = new(Mathf.Cos(ang) * rx, Mathf.Sin(ang) * ry);
        }
        return pts;
    }

    /// <summary>
    /// Equals the number of atlas cells (0 to 7) that Build cuts.
    /// </summary>
    public const int RuneCount = 8;
    public static readonly Vector3 MouthLocal = new(0f, -0.12f, 0.40f);
    /// <summary>
    /// Each ReinBack(k) point is paired with ReinBackBones[k], and each ReinHead(k) point with
    /// ReinHeadBones[k]. k = 1 and 2 both ride Head.
    /// </summary>
    public static readonly int[] ReinBackBones = { Hips, Spine, Chest };
    public static readonly int[] ReinHeadBones = { Neck2, Head, Head };
    /// <summary>
    /// Any k other than 0 or 1 falls to the last point. inner scales the small x offset, so its
    /// sign chooses the side.
    /// </summary>
    public static Vector3 ReinBack(int k, float inner) => k switch
    {
        0 => new(inner * .03f, 1.43f, -0.30f),
        1 => new(inner * .03f, 1.46f, 0.05f),
        _ => new(inner * .04f, 1.48f, 0.40f)
    };
    public static Vector3 ReinHead(int k, float inner) => k switch
    {
        0 => new(inner * .14f, 1.42f, 0.90f),
        1 => new(inner * .145f, 1.44f, 1.12f),
        _ => new(inner * .095f, 1.41f, 1.31f)
    };

    /// <summary>
    /// Runs the same forward kinematics as Skin, then moves one rest point rigidly with a single
    /// bone. euler needs BoneCount entries. bob lifts only the root, and children inherit that lift
    /// through their parents' heads.
    /// </summary>
    public static Vector3 PosedPoint(Vector3[] euler, float bob, int bone, Vector3 rest)
    {
        var rot = new Rot[BoneCount]; var head = new Vector3[BoneCount];
        for (int i = 0; i < BoneCount; i++)
        {
            Rot local = Rot.Euler(euler[i]);
            int p = Parent[i];
            rot[i] = p < 0 ? local : rot[p] * local;
            head[i] = p < 0 ? BoneHead[i] + Vector3.up * bob
                : head[p] + rot[p].Apply(BoneHead[i] - BoneHead[p]);
        }
        return head[bone] + rot[bone].Apply(rest - BoneHead[bone]);
    }

    /// <summary>
    /// Part slots index MeshData.Triangles. Body is 0, so a vertex that no group lists is treated
    /// as body.
    /// </summary>
    public const int Body = 0, Armor = 1, Horn = 2, Dark = 3, Edge = 4, Glow = 5, RunePlates = 6;
    // RamBytes layout:
    //   int vertex count
    //   per vertex: 3 floats position, 2 floats uv
    //   int group count
    //   per group: int part, int index count, then that many int indices into
    //              the vertex list (triangles in order)
    private static readonly float[] poseOffsets = new float[4];
    /// <summary>
    /// Ray-triangle test against the first bodyTris indices of the Body list. It keeps the nearest
    /// hit in front of from and reports a normal flipped to face against dir. dir is expected
    /// normalized, so dist is a true length.
    /// </summary>
    private static bool Hit(ThroneArt.MeshData m, Vector3 from, Vector3 dir, int bodyTris,
        out Vector3 at, out Vector3 normal)
    {
        var bodyTriangles = m.Triangles[Body];
        float best = float.MaxValue; normal = at = default;
        for (int i = 0; i + 2 < bodyTris; i += 3)
        {
            var a = m.Vertices[bodyTriangles[i]]; var e1 = m.Vertices[bodyTriangles[i + 1]] - a; var e2 = m.Vertices[bodyTriangles[i + 2]] - a;
            var p = Vector3.Cross(dir, e2); float det = Vector3.Dot(e1, p);
            // A ray parallel to the triangle's plane gives a near-zero determinant and cannot hit.
            if (Mathf.Abs(det) < 1e-9f) continue;
            var t = from - a; float u = Vector3.Dot(t, p) / det; if (u < 0 || u > 1) continue;
            var q = Vector3.Cross(t, e1); float v = Vector3.Dot(dir, q) / det;
            if (v < 0 || u + v > 1) continue;
            // dist is the distance along the ray. Only positive values count, so triangles behind
            // the origin are ignored.
            float dist = Vector3.Dot(e2, q) / det;
            if (dist > 0f && dist < best) { best = dist; at = from + dir * dist; normal = Vector3.Cross(e1, e2).normalized; }
        }
        if (Vector3.Dot(normal, dir) > 0) normal = -normal;
        return best < float.MaxValue;
    }

    /// <summary>
    /// The weights list gets one entry per vertex in vertex order, and Skin pairs weights[i] with
    /// rest[i]. It therefore needs to start empty for the indices to line up.
    /// </summary>
    public static ThroneArt.MeshData Build(List<Weight> weights, int variant = 0)
    {
        var data = new ThroneArt.MeshData();
        if (RamBytes == null) return data;
        using var rd = new System.IO.BinaryReader(new System.IO.MemoryStream(RamBytes));
        int nv = rd.ReadInt32();
        for (int i = 0; i < nv; i++)
        {
            data.Vertices.Add(new(rd.ReadSingle(), rd.ReadSingle(), rd.ReadSingle()));
            data.Uvs.Add(new(rd.ReadSingle(), rd.ReadSingle()));
        }
        // Records the part of the last group that lists each vertex. Weigh uses this to keep Horn
        // and Glow vertices rigid on the head.
        var owner = new int[nv];
        int ng = rd.ReadInt32();
        for (int g = 0; g < ng; g++)
        {
            int idx = rd.ReadInt32(), n = rd.ReadInt32();
            var tris = data.Triangles[idx];
            for (int j = 0; j < n; j++)
            {
                int vi = rd.ReadInt32(); tris.Add(vi); owner[vi] = idx;
            }
        }
        for (int i = 0; i < nv; i++) weights.Add(Weigh(data.Vertices[i], owner[i]));

        // ---- Ram shield: rune tiles baked onto the body mesh ------------------
        int bodyTris = data.Triangles[Body].Count;
        // Casts a ray to find a spot on the body, builds a tangent frame from the hit normal and
        // upHint, and lays a 4 by 6 vertex grid over a wide by tall half-size patch. Each grid
        // point is re-projected onto the surface. If the first ray misses, nothing is added.
        void CutRune(int cell, Vector3 from, Vector3 dir, float wide, float tall, Vector3 upHint)
        {
            if (!Hit(data, from, dir.normalized, bodyTris, out var at, out var n)) return;
            var right = Vector3.Cross(upHint, n).normalized;
            var up = Vector3.Cross(n, right).normalized;
            int firstVert = data.Vertices.Count;
            // The atlas is 4 cells across and 2 down. Example: cell 6 gives u0 = 0.5 and v0 = 0.5.
            float u0 = (cell % 4) / 4f, v0 = (cell / 4) / 2f;
            for (int v = 0; v <= 5; v++)
                for (int u = 0; u <= 3; u++)
                {
                    float su = u / 3f, sv = v / 5f;
                    var from2 = at + right * wide * (su * 2 - 1) + up * tall * (sv * 2 - 1);
                    // Casts back from 0.12 above the flat grid point. The hit is kept only if it
                    // lies within 0.1 of that point; otherwise the flat point is used. Either way
                    // the point is lifted 0.008 along the normal to sit just above the body.
                    var p = Hit(data, from2 + n * .12f, -n, bodyTris, out var t, out var nn)
                            && (t - from2).magnitude < .1f ? t + nn * .008f : from2 + n * .008f;
                    data.Vertices.Add(p);
                    data.Uvs.Add(new(u0 + su * .25f, v0 + sv * .5f));
                }
            for (int V = 0; V < 5; V++)
                for (int U = 0; U < 3; U++)
                {
                    // Grid rows are 4 vertices wide, so a0+1 is the next column, a0+4 the next
                    // row, and a0+5 the diagonal. This gives 15 quads, or 30 triangles, per rune.
                    int a0 = firstVert + V * 4 + U;
                    data.TriFacingPublic(RunePlates, a0, a0 + 1, a0 + 5, n);
                    data.TriFacingPublic(RunePlates, a0, a0 + 5, a0 + 4, n);
                }
            // Rune vertices are weighed as Body, so they deform with whatever body region they
            // land on.
            for (int i = firstVert; i < data.Vertices.Count; i++) weights.Add(Weigh(data.Vertices[i], Body));
        }
        CutRune(0, new(0f,1.75f,1.60f),  new(0,-.45f,-1), .035f, .065f, Vector3.up);
        CutRune(1, new(0f,.97f,1.60f),   new(0,0,-1),     .060f, .100f, Vector3.up);
        for (int side = -1; side <= 1; side += 2)
        {
            CutRune(side < 0 ? 4 : 5, new(side * .90f,1.05f,-.05f), new(-side,0,0), .075f, .140f, Vector3.up);
            CutRune(side < 0 ? 6 : 7, new(side * .80f,1.32f,.86f),  new(-side,0,0), .050f, .090f, Vector3.up);
            // x = ±0.146 matches the front legs' x, placing cells 2 and 3 low on the front of each
            // foreleg.
            CutRune(side < 0 ? 2 : 3, new(side * .146f,.24f,1.20f), new(0,0,-1),    .026f, .060f, Vector3.up);
        }
        return data;
    }

    // ---- Gait ---------------------------------------------------------------
    public static float Cadence(float speed)
    {
        // Direction is ignored. Below 0.05 the rate is zero.
        speed = Mathf.Abs(speed);
        if (speed < .05f) return 0f;
        // The base rate runs from 0.9 to 2.4 as speed goes from 0 to 11. A ramp factor damps it
        // until speed reaches 0.21. Example: speed 5.5 gives 1.65. Speed 0.1 gives about 0.914 ×
        // 0.633 ≈ 0.58.
        return Mathf.Lerp(.9f, 2.4f, Mathf.Clamp01(speed / 11f)) * Mathf.Clamp01(speed / .3f + .3f);
    }

    public class State
    {
        /// <summary>
        /// Speed is used by magnitude. Phase is a cycle position that Pose wraps with Frac. Graze,
        /// Bleat, HeadsUp and Roar act as blend weights scaled straight into angles.
        /// </summary>
        public float Speed, Phase, Graze, Bleat, LookYaw, LookPitch, Time, Turn;
        public float HeadsUp, Roar;
        public int Seed;
    }

    /// <summary>
    /// Per-leg phase offsets in LegFirsts order (FL, FR, HL, HR), one array per gait.
    /// </summary>
    private static readonly float[] WalkOffsets = { .25f, .75f, 0f, .5f };
    private static readonly float[] TrotOffsets = { 0f, .5f, .5f, 0f };
    private static readonly float[] GallopOffsets = { .6f, .5f, .1f, 0f };
    private static readonly int[] LegFirsts = { FL, FR, HL, HR };
    /// <summary>
    /// Zeroes euler and then builds the pose in layers: gait legs, body bob and pitch, idle sway,
    /// grazing, bleat, heads-up and roar, turn, ears and tail. Later layers add to angles set by
    /// earlier ones, so the plain assignments must come first. It reuses the shared poseOffsets
    /// array as scratch on every call.
    /// </summary>
    public static void Pose(State s, Vector3[] euler, out float bob)
    {
        for (int i = 0; i < BoneCount; i++) euler[i] = Vector3.zero;
        float t = s.Time + s.Seed * 3.7f;
        float spd = Mathf.Abs(s.Speed);
        // Gait weights cross-fade: walk fades in up to 0.6 and out between 2.2 and 3.5; trot fades
        // out between 5.5 and 7, where gallop fades in. Example: speed 2.85 gives walk 0.5 and
        // trot 0.5.
        float wWalk = Mathf.Clamp01(spd / .6f) * (1 - Mathf.Clamp01((spd - 2.2f) / 1.3f));
        float wTrot = Mathf.Clamp01((spd - 2.2f) / 1.3f) * (1 - Mathf.Clamp01((spd - 5.5f) / 1.5f));
        float wGallop = Mathf.Clamp01((spd - 5.5f) / 1.5f);
        float load = Mathf.Clamp01(spd / .4f);
        float phase = s.Phase;
        bob = 0f;
        var pose = poseOffsets;
        float span = .6f, thighSwing = 0f, reach = 0f;
        for (int i = 0; i < 4; i++) pose[i] = WalkOffsets[i] * wWalk + TrotOffsets[i] * wTrot + GallopOffsets[i] * wGallop;
        float wSum = wWalk + wTrot + wGallop;
        // With no gait weight (standing), the defaults hold: span 0.6 and zero swing, so the legs
        // stay at rest.
        if (wSum > .001f)
        {
            for (int i = 0; i < 4; i++) pose[i] /= wSum;
            span = (.62f * wWalk + .48f * wTrot + .32f * wGallop) / wSum;
            thighSwing = (20 * wWalk + 28 * wTrot + 42 * wGallop) / wSum;
            reach = (45 * wWalk + 70 * wTrot + 95 * wGallop) / wSum;
        }
        thighSwing *= load; reach *= load;
        // ---- Legs ----
        for (int l = 0; l < 4; l++)
        {
            float lp = Frac(phase + pose[l]);
            bool hind = l >= 2;
            float thrust, swing;
            // In stance (lp < span), thrust sweeps linearly from 1 to -1. In the swing part, it
            // returns from -1 to 1 along a smoothstep while the lower joints arc with a sine.
            // Example: walk span 0.62 and lp 0.31 give thrust 0.
            if (lp < span) { thrust = 1f - 2f * (lp / span); swing = 0f; }
            else
            {
                float st = (lp - span) / (1f - span);
                thrust = -1f + 2f * Smooth(st);
                swing = Mathf.Sin(st * Mathf.PI);
            }
            int b = LegFirsts[l];
            euler[b].x = -thrust * thighSwing;
            // Front and hind legs fold their lower joints in opposite directions.
            if (!hind)
            {
                euler[b + 1].x = -swing * reach * .25f;
                euler[b + 2].x = swing * reach;
            }
            else
            {
                euler[b + 1].x = swing * reach * .55f;
                euler[b + 2].x = -swing * reach * .6f;
            }
        }
        // Suspended phase (gallop): whole body loads/releases
        float push = Mathf.Sin(phase * Mathf.PI * 4f);
        float lift = Mathf.Sin(phase * Mathf.PI * 2f);
        // Walk and trot dip the body on the peaks of |sin(4π·phase)|. Gallop rises and falls once
        // per cycle.
        bob = load * (-Mathf.Abs(push) * .015f * wWalk - Mathf.Abs(push) * .03f * wTrot + lift * .06f * wGallop);
        float suspend = wGallop * lift * 7f;
        euler[Hips].x = -suspend * .6f + wGallop * Mathf.Cos(phase * Mathf.PI * 2) * 3f;
        euler[Chest].x = suspend * .5f;
        float gallopGather = (push * 3f * wWalk + push * 2f * wTrot + Mathf.Cos(phase * Mathf.PI * 2) * 6f * wGallop) * load;
        euler[Neck].x = 8f * wTrot + 22f * wGallop + gallopGather;
        euler[Neck2].x = -4f * wTrot - 10f * wGallop;
        euler[Head].x = -6f * wGallop - gallopGather * .5f;
        // ---- Idle sway (breath, looking around) ----
        float idle = 1f - load;
        euler[Chest].x += Mathf.Sin(t * 1.7f) * .8f * idle;
        euler[Neck].y = s.LookYaw * .35f * idle;
        euler[Neck2].y = s.LookYaw * .35f * idle;
        euler[Head].y = s.LookYaw * .3f * idle;
        euler[Head].x += s.LookPitch * idle;
        // Grazing dips the head.
        float g = s.Graze * idle;
        euler[Neck].x += 52f * g;
        euler[Neck2].x += 28f * g;
        euler[Head].x += 18f * g;
        euler[Jaw].x = Mathf.Max(0f, Mathf.Sin(t * 9f)) * 6f * g;
        euler[FL].x += 4f * g; euler[FR].x += 4f * g;
        // Bleating opens the jaw.
        var vocal = s.Bleat;
        euler[Neck].x -= 12f * vocal;
        euler[Head].x -= 20f * vocal;
        euler[Jaw].x += 18f * vocal * (.75f + .25f * Mathf.Sin(t * 30f));
        // HeadsUp / Roar layer on top of the bleat
        float up = s.HeadsUp, roar = s.Roar;
        euler[Neck].x += -30f * up + 16f * roar;
        euler[Neck2].x += -12f * up + 8f * roar;
        euler[Head].x += -28f * up + 24f * roar;
        euler[Jaw].x += 6f * up + 30f * roar * (.85f + .15f * Mathf.Sin(t * 40f));
        // Raising vocal after the head layers means Roar only widens the ear spread below.
        vocal = Mathf.Max(vocal, roar);
        euler[Neck].y += s.Turn * 10f;
        euler[Head].y += s.Turn * 8f;
        // ear twitch
        float twitch = Mathf.Pow(Mathf.Max(0f, Mathf.Sin(t * .9f + s.Seed)), 30f);
        euler[EarL].z = -10f + twitch * 25f + 15f * vocal;
        euler[EarR].z = 10f - Mathf.Pow(Mathf.Max(0f, Mathf.Sin(t * .7f + 2f + s.Seed)), 30f) * 25f - 15f * vocal;
        euler[EarL].y = -12f * load * wGallop; euler[EarR].y = 12f * load * wGallop;
        // Tail — droops with speed, occasional swish.
        euler[Tail].x = -20f - 15f * load + Mathf.Sin(t * 6f) * 6f * idle;
        // The fast swish is gated by the positive half of a slow sine to the 4th power, so it
        // comes in occasional bursts.
        euler[Tail].y = Mathf.Sin(t * 3.1f) * 25f * Mathf.Pow(Mathf.Max(0f, Mathf.Sin(t * .5f)), 4f);
    }

    /// <summary>
    /// Fractional part that stays in [0,1) for negative inputs. Example: -0.25 gives 0.75.
    /// </summary>
    private static float Frac(float x) => x - Mathf.Floor(x);
    /// <summary>
    /// Smoothstep, 3x² - 2x³. It maps 0 to 0 and 1 to 1 with zero slope at both ends.
    /// </summary>
    private static float Smooth(float x) => x * x * (3 - 2 * x);

    // ---- Linear blend skinning -------------------------------------------------
    public static List<Vector3> Skin(List<Vector3> rest, List<Weight> weights, Vector3[] euler, float bob)
    {
        // Same parent-first pass as PosedPoint. It relies on every parent index being lower than
        // its child's.
        var rot = new Rot[BoneCount];
        var head = new Vector3[BoneCount];
        for (int i = 0; i < BoneCount; i++)
        {
            Rot local = Rot.Euler(euler[i]);
            int p = Parent[i];
            if (p < 0) { rot[i] = local; head[i] = BoneHead[i] + Vector3.up * bob; }
            else
            {
                rot[i] = rot[p] * local;
                head[i] = head[p] + rot[p].Apply(BoneHead[i] - BoneHead[p]);
            }
        }
        var outv = new List<Vector3>(rest.Count);
        for (int i = 0; i < rest.Count; i++)
        {
            var w = weights[i];
            Vector3 a = head[w.B0] + rot[w.B0].Apply(rest[i] - BoneHead[w.B0]);
            // The second bone is skipped when its weight is zero, which covers rigid weights.
            Vector3 b = w.W1 > 0 ? head[w.B1] + rot[w.B1].Apply(rest[i] - BoneHead[w.B1]) : a;
            outv.Add(a * w.W0 + b * w.W1);
        }
        return outv;
    }
}
