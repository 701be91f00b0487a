using System;
using System.Collections.Generic;
using UnityEngine;

namespace LoreAccurateDemigods
{
    /**
     * The bark heart glyph grows ON the trunk: daughter lines branch and fork off their
     * parents from a heart towards a set of goals, every point projected onto the wood.
     * Pure geometry and raster maths: line strips, ribbons, the heart disc and the textures.
     */
    internal static class BarkHeartArt
    {
        /** Raycast that stops at the first bark hit. */
        public delegate bool Cast(Vector3 from, Vector3 to, out Vector3 point, out Vector3 normal);

        /** Growth step, heart radius and the patch half-size, metres on the trunk. */
        public const float Step = 0.012f;
        public const float RuneRadius = 0.03f;
        public const float PatchHalf = 0.05f;
        /** Geometry rides above the wood so it never z-fights. */
        public const float Lift = 0.007f;
        /** Ribbon width per unit of line width. */
        public const float Spread = 3.4f;

        public class Strip
        {
            public int Bone;
            public readonly List<Vector3> P = new List<Vector3>();
            public readonly List<Vector3> N = new List<Vector3>();
            public readonly List<float> W = new List<float>();
            public readonly List<float> D = new List<float>();
        }

        /** A line waiting to grow: start point, normal, goal, generation, width and length. */
        private struct Seed
        {
            public Vector3 P;
            public Vector3 N;
            public Vector3 Goal;
            public int Bone;
            public int Depth;
            public float Width;
            public float Dist;
            public float Length;
        }

        /** One axis segment of the body, tied to a bone. */
        public struct Seg
        {
            public Vector3 A;
            public Vector3 B;
            public int Bone;
        }

        /**
         * Glow strength for a point dist metres along the glyph: a double pulse every three
         * seconds that travels outward at 0.75 m/s and fades with distance.
         */
        public static float Beat(float time, float dist)
        {
            // a is the time since the last pulse reached this distance, wrapped into 0 to 3 s; at
            // 0.75 m the pulse arrives 1 s after it leaves the heart.
            float a = Mathf.Repeat(time - dist / 0.75f, 3f);
            // Peaks at a = 0 and a = 0.26 (the second at 65%). The term at a = 3 keeps the first
            // peak whole across the wrap. The distance factor falls from 1 at the heart to 0.45 at
            // 1.2 m and beyond.
            return Mathf.Clamp01(Mathf.Exp(-(a / 0.07f) * (a / 0.07f))
                + 0.65f * Mathf.Exp(-((a - 0.26f) / 0.07f) * ((a - 0.26f) / 0.07f))
                + Mathf.Exp(-((a - 3f) / 0.07f) * ((a - 3f) / 0.07f)))
                * Mathf.Lerp(1f, 0.45f, Mathf.Clamp01(dist / 1.2f));
        }

        /** Nearest point on any segment; returns that segment's index. */
        public static int Nearest(Seg[] segs, Vector3 p, out Vector3 onAxis)
        {
            // With no segments this returns 0 and leaves onAxis at p.
            int best = 0;
            float bd = float.MaxValue;
            onAxis = p;
            for (int i = 0; i < segs.Length; i++)
            {
                Vector3 seg = segs[i].B - segs[i].A;
                // t is clamped so the point stays on the segment; the Max keeps a zero-length
                // segment from dividing by zero.
                float t = Mathf.Clamp01(Vector3.Dot(p - segs[i].A, seg) / Mathf.Max(1e-6f, seg.sqrMagnitude));
                Vector3 q = segs[i].A + seg * t;
                float d = (p - q).sqrMagnitude;
                if (d < bd) { bd = d; best = i; onAxis = q; }
            }
            return best;
        }

        /**
         * Casts from outside the wood back towards the nearest axis point, first from a low
         * and then from a higher start; the hit must lie within 15 cm of near.
         */
        public static bool Project(Seg[] segs, Cast cast, Vector3 near, out Vector3 p, out Vector3 n, out int bone)
        {
            int i = Nearest(segs, near, out Vector3 onAxis);
            bone = segs[i].Bone;
            Vector3 normal = near - onAxis;
            float h = normal.magnitude;
            p = n = Vector3.zero;
            // A point on the axis gives no outward direction to cast along.
            if (h < 1e-4f) return false;
            normal /= h;
            for (int pass = 0; pass < 2; pass++)
            {
                float up = pass == 0 ? 0.08f : 0.22f;
                // The cast starts outside the surface along the outward direction and ends on the
                // axis, so the first bark hit is the outer wood.
                if (cast(onAxis + normal * (h + up), onAxis, out p, out n))
                {
                    Vector3 diff = p - near;
                    // A hit 15 cm or more from near is rejected, and the higher start is tried
                    // next.
                    if (diff.sqrMagnitude >= 0.15f * 0.15f) continue;
                    return true;
                }
            }
            return false;
        }

        /** Growth goals around the body, from bone positions b(i) and the facing axes. */
        public static List<Vector3> Goals(Func<int, Vector3> b, Vector3 fwd, Vector3 right)
        {
            Vector3 L(int i, int j, float t)
            {
                return Vector3.Lerp(b(i), b(j), t);
            }
            // b is called with bone indices 0 to 9, 11 and 12 only.
            Vector3 up = Vector3.up;
            // Seeds are queued in this order and each draws from the shared generator, so
            // reordering goals changes the glyph for the same seed.
            return new List<Vector3>
            {
                L(3, 4, 0.3f) + fwd * 0.05f,
                L(3, 4, 0.15f) + fwd * 0.03f - right * 0.06f,
                b(5) + up * 0.07f,
                L(5, 6, 0.85f) - right * 0.05f,
                L(6, 7, 0.65f),
                L(5, 6, 0.4f) + fwd * 0.05f,
                b(8) + up * 0.06f,
                L(8, 9, 0.7f) + right * 0.05f,
                L(2, 3, 0.6f) + right * 0.12f + fwd * 0.08f,
                b(2) + up * 0.12f - fwd * 0.16f - right * 0.1f,
                b(2) + up * 0.08f - fwd * 0.16f + right * 0.12f,
                L(1, 2, 0.3f) - right * 0.2f,
                L(1, 2, 0.75f) - right * 0.17f - fwd * 0.05f,
                L(1, 2, 0.6f) + right * 0.19f,
                L(0, 1, 0.25f) + fwd * 0.12f,
                L(0, 1, 0.6f) + fwd * 0.12f + right * 0.1f,
                L(11, 12, 0.3f) + fwd * 0.07f,
            };
        }

        /**
         * One step onward: the projected point must stay close to the step, keep a similar
         * normal and not jump far off the tangent plane.
         */
        private static bool Onward(Seg[] segs, Cast cast, Vector3 p, Vector3 n, Vector3 near, out Vector3 q, out Vector3 qn, out int bone)
        {
            if (!Project(segs, cast, near, out q, out qn, out bone)) return false;
            float step = (near - p).magnitude;
            // For a 12 mm step, q must land within 25.6 mm, the normals must differ by less than
            // about 70 degrees, and q may rise at most 13.8 mm off the tangent plane.
            return (q - p).magnitude < step * 1.8f + 0.004f && Vector3.Dot(qn, n) > 0.35f && Mathf.Abs(Vector3.Dot(q - p, n)) < step * 0.9f + 0.003f;
        }

        private static float Rand(System.Random r) { return (float)r.NextDouble(); }

        /**
         * Lines walk from the heart towards their goals and branch as they go, so the crown
         * is a fan of splayed daughters rather than one line. Each line wanders around its
         * goal direction, thins towards its end and may fork into a shorter daughter.
         */
        public static List<Strip> Grow(Seg[] segs, Cast cast, Vector3 heart, Vector3 heartN, int heartBone, IList<Vector3> goals, int seed)
        {
            // The glyph depends only on seed and inputs. Every Rand call advances r, so adding or
            // removing a draw reshapes everything grown after it.
            System.Random r = new System.Random(seed);
            List<Strip> strips = new List<Strip>();
            Queue<Seed> queue = new Queue<Seed>();
            for (int i = 0; i < goals.Count; i++)
            {
                Vector3 planar = Vector3.ProjectOnPlane(goals[i] - heart, heartN).normalized;
                /** The heart's start points are projected like everything else. */
                if (!Project(segs, cast, heart + planar * RuneRadius, out Vector3 hp, out Vector3 hn, out int hb)) continue;
                queue.Enqueue(new Seed
                {
                    P = hp, N = hn, Goal = goals[i], Bone = hb, Depth = 0,
                    Width = Mathf.Lerp(0.0035f, 0.0055f, Rand(r)),
                    Dist = RuneRadius, Length = Mathf.Lerp(0.05f, 0.12f, Rand(r)),
                });
            }
            // The guard is shared by every line and daughter. Once 2500 steps are spent, the
            // current line is split and the remaining queue is dropped.
            int guard = 2500;
            /** Reused for every line. */
            List<Vector3> pts = new List<Vector3>();
            List<Vector3> nrm = new List<Vector3>();
            List<float> wid = new List<float>();
            List<float> dst = new List<float>();
            List<int> bones = new List<int>();
            while (queue.Count > 0 && guard > 0)
            {
                Seed seed0 = queue.Dequeue();
                // The buffers are cleared per line; Split copies the values into new strips.
                pts.Clear(); nrm.Clear(); wid.Clear(); dst.Clear(); bones.Clear();
                Vector3 p = seed0.P;
                Vector3 n = seed0.N;
                pts.Add(p); nrm.Add(n); wid.Add(seed0.Width); dst.Add(seed0.Dist); bones.Add(seed0.Bone);
                float run = 0f;
                float theta = Rand(r) * 6.283f;
                Vector3 dir = Vector3.ProjectOnPlane(seed0.Goal - p, n).normalized;
                while (guard-- > 0)
                {
                    Vector3 toGoal = seed0.Goal - p;
                    // A line ends by length, not by reaching its goal.
                    if (run >= seed0.Length) break;
                    Vector3 goalDir = Vector3.ProjectOnPlane(toGoal, n).normalized;
                    // theta does a random walk, so sin(theta) gives a slow meander on top of the
                    // per-step jitter.
                    theta += (Rand(r) - 0.5f) * 1f;
                    float keen = 1f;
                    /** Now and then a wider swerve. */
                    float jitter = (Rand(r) - 0.5f) * (Rand(r) < 0.15f ? 1.9f : 0.9f);
                    float swerve = (Mathf.Sin(theta) * 0.55f + jitter) * keen;
                    // This rotates goalDir by swerve radians within the tangent plane.
                    Vector3 ray = goalDir * Mathf.Cos(swerve) + Vector3.Cross(n, goalDir) * Mathf.Sin(swerve);
                    // Blending 20% of the last heading with 80% of the new ray smooths sharp
                    // turns.
                    Vector3 m = Vector3.ProjectOnPlane(dir * 0.2f + ray.normalized * 0.8f, n).normalized;
                    // Each step is 0.6 to 1.4 times Step, 7.2 to 16.8 mm.
                    Vector3 ahead = p + m * (Step * (0.6f + 0.8f * Rand(r)));
                    // If the full step fails, a 45% step is tried; if both fail, the line ends.
                    if (!Onward(segs, cast, p, n, ahead, out Vector3 q, out Vector3 qn, out int bone) &&
                        !Onward(segs, cast, p, n, p + (ahead - p) * 0.45f, out q, out qn, out bone)) break;
                    float length = (q - p).magnitude;
                    // This keeps the division below from dividing by zero.
                    if (length < 1e-4f) break;
                    dir = (q - p) / length;
                    run += length;
                    p = q; n = qn;
                    float fill = Mathf.Clamp01(run / seed0.Length);
                    // Smoothstep taper to 12% of the start width, with ±15% noise. At fill 0.5 the
                    // factor is 0.56.
                    float width = seed0.Width * Mathf.Lerp(1f, 0.12f, fill * fill * (3f - 2f * fill)) * (0.85f + 0.3f * Rand(r));
                    pts.Add(p); nrm.Add(n); wid.Add(width); dst.Add(seed0.Dist + run); bones.Add(bone);
                    /** Three generations of splaying daughters between the crown and the main stem. */
                    float chance = seed0.Depth == 0 ? 0.11f : seed0.Depth == 1 ? 0.08f : seed0.Depth == 2 ? 0.05f : 0f;
                    // Forks need 1.5 cm of run and a width above 1.4 mm.
                    if (run > 0.015f && width > 0.0014f && Rand(r) < chance)
                    {
                        // The fork turns 0.5 to 1.2 rad to a random side.
                        float angle = (Rand(r) < 0.5f ? -1f : 1f) * Mathf.Lerp(0.5f, 1.2f, Rand(r));
                        Vector3 fork = dir * Mathf.Cos(angle) + Vector3.Cross(n, dir) * Mathf.Sin(angle);
                        float reach = Mathf.Lerp(0.02f, 0.05f, Rand(r)) * (seed0.Depth == 0 ? 1f : seed0.Depth == 1 ? 0.6f : 0.4f);
                        // The goal lies 1.4 times reach away, so the daughter ends by length
                        // first. It starts at 68% of the parent's width and carries on the
                        // parent's distance, so the pulse flows into it. Queued daughters grow
                        // after every line already waiting.
                        queue.Enqueue(new Seed { P = p, N = n, Goal = p + fork * (reach * 1.4f), Bone = bone, Depth = seed0.Depth + 1, Width = width * 0.68f, Dist = seed0.Dist + run, Length = reach });
                    }
                }
                Split(pts, nrm, wid, dst, bones, strips);
            }
            return strips;
        }

        /** A strip never crosses bones: a bone change starts a new strip that shares the joining points. */
        private static void Split(List<Vector3> pts, List<Vector3> nrm, List<float> wid, List<float> dst, List<int> bones, List<Strip> strips)
        {
            if (pts.Count < 2) return;
            /** The count check above makes bones[0] valid. */
            Strip cur = new Strip { Bone = bones[0] };
            for (int i = 0; i < pts.Count; i++)
            {
                if (bones[i] != cur.Bone && cur.P.Count > 0)
                {
                    // The closing strip takes point i, and the new strip starts at i-1. Both
                    // strips hold the joining segment, so no gap shows at a bone change.
                    Add(cur, pts, nrm, wid, dst, i);
                    strips.Add(cur);
                    cur = new Strip { Bone = bones[i] };
                    Add(cur, pts, nrm, wid, dst, i - 1);
                }
                Add(cur, pts, nrm, wid, dst, i);
            }
            // A strip needs two points to form a ribbon segment.
            if (cur.P.Count >= 2) strips.Add(cur);
        }

        private static void Add(Strip s, List<Vector3> pts, List<Vector3> nrm, List<float> wid, List<float> dst, int i)
        {
            s.P.Add(pts[i]);
            s.N.Add(nrm[i]);
            s.W.Add(wid[i]);
            s.D.Add(dst[i]);
        }

        /**
         * A strip becomes a ribbon across its own normals. uv.x carries the across position
         * (0.5 = centreline), uv.y the distance along the glyph so the glow can travel down
         * it, and dists the same distances again as a vertex stream.
         */
        public static void Ribbon(IList<Vector3> p, IList<Vector3> n, IList<float> w, IList<float> d,
            List<Vector3> verts, List<Vector2> uvs, List<int> tris, List<float> dists)
        {
            int count = p.Count;
            if (count < 2) return;
            int b = verts.Count;
            for (int i = 0; i < count; i++)
            {
                // Central difference inside the strip, one-sided at either end.
                Vector3 tangent = p[Mathf.Min(count - 1, i + 1)] - p[Mathf.Max(0, i - 1)];
                Vector3 side = Vector3.Cross(n[i], tangent).normalized;
                Vector3 c = p[i] + n[i] * Lift;
                // Half-width is w·Spread/2. A 4 mm line gives a 13.6 mm ribbon.
                float half = w[i] * Spread * 0.5f;
                verts.Add(c - side * half);
                verts.Add(c + side * half);
                uvs.Add(new Vector2(0f, d[i]));
                uvs.Add(new Vector2(1f, d[i]));
                dists.Add(d[i]);
                dists.Add(d[i]);
                if (i > 0)
                {
                    // q is the left vertex of the previous pair; each segment adds two triangles.
                    int q = b + (i - 1) * 2;
                    tris.Add(q); tris.Add(q + 2); tris.Add(q + 1);
                    tris.Add(q + 1); tris.Add(q + 2); tris.Add(q + 3);
                }
            }
        }

        /** A disc of rings around the heart, every vertex cast onto the wood. */
        public static void RunePatch(Seg[] segs, Cast cast, Vector3 heart, Vector3 n, Vector3 up,
            List<Vector3> verts, List<Vector2> uvs, List<int> tris, List<float> dists)
        {
            // up must not be parallel to n, or tangentB is zero and the disc collapses.
            Vector3 tangentB = Vector3.ProjectOnPlane(up, n).normalized;
            Vector3 side = Vector3.Cross(tangentB, n);
            int b = verts.Count;
            for (int ring = 0; ring <= 6; ring++)
            {
                float radius = PatchHalf * ring / 6f;
                // Ring 0 is one centre vertex and rings 1 to 6 have 20 each, 121 vertices in all,
                // spaced PatchHalf/6 apart.
                int steps = ring == 0 ? 1 : 20;
                for (int i = 0; i < steps; i++)
                {
                    float a = i * Mathf.PI * 2f / 20f;
                    Vector2 uv = new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * radius;
                    Vector3 c = heart + side * uv.x + tangentB * uv.y;
                    Vector3 v = c, nn = n;
                    // The cast spans 6 cm on each side of the disc plane; on a miss the flat point
                    // and n are kept.
                    if (cast(c + n * 0.06f, c - n * 0.06f, out Vector3 hit, out Vector3 hn)) { v = hit; nn = hn; }
                    /** Sits just under the lines' lift so the lines draw over the disc. */
                    verts.Add(v + nn * 0.00595f);
                    // The disc of radius PatchHalf maps onto 0 to 1 in uv, with x mirrored.
                    uvs.Add(new Vector2(0.5f - uv.x / (2f * PatchHalf), 0.5f + uv.y / (2f * PatchHalf)));
                    // Distance 0 makes the whole disc pulse with the heart.
                    dists.Add(0f);
                }
            }
            for (int ring = 0; ring < 6; ring++)
            {
                for (int i = 0; i < 20; i++)
                {
                    int j = (i + 1) % 20;
                    // Ring r ≥ 1 starts at b + 1 + (r-1)·20.
                    int inner = ring == 0 ? b : b + 1 + (ring - 1) * 20;
                    int outer = b + 1 + ring * 20;
                    if (ring == 0)
                    {
                        // Ring 0 is a fan from the centre vertex.
                        tris.Add(b); tris.Add(outer + j); tris.Add(outer + i);
                    }
                    else
                    {
                        tris.Add(inner + i); tris.Add(outer + j); tris.Add(outer + i);
                        tris.Add(inner + i); tris.Add(inner + j); tris.Add(outer + j);
                    }
                }
            }
        }

        /** Heart patch texture: a wobbly ember disc with bright carved strokes and a dark fading halo. */
        public static Color[] RunePixels(int n)
        {
            Color tawny = new Color(0.05f, 0.022f, 0.012f);
            Color core = new Color(0.85f, 0.36f, 0.08f);
            Color rim = new Color(0.16f, 0.07f, 0.035f);
            Color lift = new Color(1f, 0.88f, 0.55f);
            Color wisp = new Color(1f, 0.45f, 0.1f);
            Color[] rp = new Color[n * n];
            // Disc radius in the texture's -1 to 1 space.
            float h = 0.59999996f;
            // Three strokes, four floats each: ax, ay, bx, by, scaled by h.
            float[] box = new float[] { -0.16f, -0.42f, -0.16f, 0.42f, -0.16f, 0.42f, 0.2f, 0.18f, -0.16f, 0.13f, 0.2f, -0.11f };
            for (int row = 0; row < n; row++)
            {
                for (int col = 0; col < n; col++)
                {
                    float x = (col + 0.5f) / n * 2f - 1f;
                    float y = (row + 0.5f) / n * 2f - 1f;
                    float len = Mathf.Sqrt(x * x + y * y);
                    float ang = Mathf.Atan2(y, x);
                    // The wobble moves the edge by at most ±19%, so d stays at or below about
                    // 0.714.
                    float d = h * (1f + 0.09f * Mathf.Sin(ang * 5f + 1.3f) + 0.06f * Mathf.Sin(ang * 11f + 0.4f) + 0.04f * Mathf.Sin(ang * 23f));
                    Color clay; float o;
                    if (len < d)
                    {
                        float fr = len / d;
                        // balk ramps from 0 at 70% of the radius to 1 at the edge.
                        float balk = Mathf.Clamp01((fr - 0.7f) / 0.3f);
                        // crown is 1 towards negative y and 0 towards positive y.
                        float crown = Mathf.Clamp01(-y / Mathf.Max(0.01f, len) * 0.5f + 0.5f);
                        clay = Color.Lerp(tawny, wisp * 0.35f, Mathf.Clamp01(1f - fr) * 0.6f);
                        clay = Color.Lerp(clay, Color.Lerp(tawny * 0.4f, core, crown * crown), balk);
                        float min = 9f;
                        for (int s = 0; s < box.Length; s += 4)
                        {
                            Vector2 a = new Vector2(box[s], box[s + 1]) * h;
                            Vector2 b = new Vector2(box[s + 2], box[s + 3]) * h;
                            Vector2 p = new Vector2(x, y);
                            Vector2 ab = b - a;
                            float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude);
                            min = Mathf.Min(min, (p - (a + ab * t)).magnitude);
                        }
                        // Stroke and glow widths scale with h relative to 0.6.
                        float scrape = Mathf.Clamp01(1f - min / (0.045f * h / 0.6f));
                        float lead = Mathf.Exp(-(min / (0.12f * h / 0.6f)) * (min / (0.12f * h / 0.6f)));
                        clay = Color.Lerp(clay, wisp, lead * 0.6f);
                        clay = Color.Lerp(clay, lift, scrape);
                        o = 1f;
                    }
                    else
                    {
                        // d stays below 0.95, so the divisor is positive. Alpha fades to the halo
                        // term by 0.95.
                        float patch = Mathf.Clamp01((len - d) / (0.95f - d));
                        /** Dark halo fading out beyond the disc edge. */
                        float glow = Mathf.Exp(-((len - d) / 0.03f) * ((len - d) / 0.03f));
                        clay = Color.Lerp(rim, tawny, glow);
                        o = Mathf.Clamp01((1f - patch) * (1f - patch) * 0.85f + glow * 0.15f);
                    }
                    clay.a = o;
                    rp[row * n + col] = clay;
                }
            }
            return rp;
        }

        /**
         * The icon: a round bark disc with glowing branching lines radiating from a ring and
         * the heart patch texture laid over its centre.
         */
        /** bark: uv -> bark colour under the icon. */
        public static Color[] IconPixels(int n, Func<float, float, Color> bark)
        {
            Color[] px = new Color[n * n];
            // The patch is sampled with a stride of 128 further down, so this size must match.
            Color[] rp = RunePixels(128);
            List<Vector2> p = new List<Vector2>(), q = new List<Vector2>();
            List<float> w = new List<float>();
            // A fixed seed makes the icon the same on every build.
            System.Random r = new System.Random(5);
            /** Thirteen lines radiating from a ring, each wobbling around its own direction. */
            for (int i = 0; i < 13; i++)
            {
                float a = i * Mathf.PI * 2f / 13f + (float)r.NextDouble() * 0.4f;
                Vector2 d = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                Vector2 prev = d * 0.34f * 0.85f;
                float reach = Mathf.Lerp(0.25f, 0.53999996f, (float)r.NextDouble());
                float run = 0f, width = 0.075f;
                while (run < reach)
                {
                    float turn = ((float)r.NextDouble() - 0.5f) * 1.1f;
                    // Each step turns around the fixed direction d, so the wander does not
                    // accumulate.
                    Vector2 step = new Vector2(d.x * Mathf.Cos(turn) - d.y * Mathf.Sin(turn), d.x * Mathf.Sin(turn) + d.y * Mathf.Cos(turn));
                    Vector2 next = prev + step * 0.05f;
                    p.Add(prev); q.Add(next);
                    // Width tapers to 20% at full reach.
                    float segWidth = width * (1f - run / reach * 0.8f);
                    w.Add(segWidth);
                    /** Now and then a side stroke forks off. */
                    if (r.NextDouble() < 0.18 && run > 0.05f)
                    {
                        float sign = r.NextDouble() < 0.5 ? -1f : 1f;
                        // The side stroke is the step rotated by about 60 degrees to a random
                        // side.
                        Vector2 fork = new Vector2(step.x * 0.5f - step.y * 0.86f * sign, step.y * 0.5f + step.x * 0.86f * sign);
                        p.Add(next); q.Add(next + fork * Mathf.Lerp(0.05f, 0.12f, (float)r.NextDouble())); w.Add(segWidth * 0.6f);
                    }
                    prev = next; run += 0.05f;
                }
            }
            Color line = new Color(1f, 0.9f, 0.6f), wisp = new Color(1f, 0.48f, 0.1f), deep = new Color(0.08f, 0.035f, 0.015f);
            for (int row = 0; row < n; row++)
            {
                for (int col = 0; col < n; col++)
                {
                    float aa = (col + 0.5f) / n * 2f - 1f, bb = (row + 0.5f) / n * 2f - 1f;
                    float len = Mathf.Sqrt(aa * aa + bb * bb);
                    // Pixels beyond radius 0.96 are fully transparent.
                    if (len > 0.96f) { px[row * n + col] = new Color(0f, 0f, 0f, 0f); continue; }
                    Color clay = bark(aa * 0.5f + 0.5f, bb * 0.5f + 0.5f);
                    float disc = Mathf.Clamp01(1f - len / 0.95f);
                    clay = Color.Lerp(clay, clay * 0.45f, 0.35f + 0.4f * disc);
                    clay = Color.Lerp(clay, deep, Mathf.Clamp01((len - 0.88f) / 0.08f) * 0.8f);
                    float min = 9f;
                    for (int i = 0; i < p.Count; i++)
                    {
                        Vector2 a = new Vector2(aa, bb);
                        Vector2 ab = q[i] - p[i];
                        float t = Mathf.Clamp01(Vector2.Dot(a - p[i], ab) / Mathf.Max(1e-6f, ab.sqrMagnitude));
                        // Distance is measured in line widths, so wider lines glow further.
                        float sw = (a - (p[i] + ab * t)).magnitude / Mathf.Max(1e-4f, w[i]);
                        if (sw < min) { min = sw; }
                    }
                    float scrape = Mathf.Clamp01(1f - min / 0.35f);
                    // A dark band peaks at 0.75 widths, just outside the bright core.
                    float lead = Mathf.Exp(-((min - 0.75f) / 0.25f) * ((min - 0.75f) / 0.25f));
                    float wear = Mathf.Exp(-(min / 1.8f) * (min / 1.8f)) * 0.5f;
                    clay = Color.Lerp(clay, deep, lead * (1f - scrape) * 0.8f);
                    clay = Color.Lerp(clay, wisp, wear * (1f - scrape));
                    clay = Color.Lerp(clay, line, scrape);
                    /** The heart patch texture laid over the centre. */
                    float u = aa / 0.57f, v = bb / 0.57f;
                    if (Mathf.Abs(u) < 1f && Mathf.Abs(v) < 1f)
                    {
                        int patchX = Mathf.Clamp((int)((u * 0.5f + 0.5f) * 128f), 0, 127);
                        int patchY = Mathf.Clamp((int)((v * 0.5f + 0.5f) * 128f), 0, 127);
                        Color seam = rp[patchY * 128 + patchX];
                        // The patch's alpha drives the blend, so its halo fades into the icon.
                        clay = Color.Lerp(clay, new Color(seam.r, seam.g, seam.b, 1f), seam.a);
                    }
                    clay.a = 1f;
                    px[row * n + col] = clay;
                }
            }
            return px;
        }

        /** Across-line profile: bright core, dark edges, faint glow; four identical rows. */
        public static Color[] Profile(int n)
        {
            Color trench = new Color(1f, 0.5f, 0.12f), lead = new Color(1f, 0.93f, 0.62f), worn = new Color(0.09f, 0.04f, 0.02f);
            // Row-major, n wide and 4 rows high.
            Color[] px = new Color[n * 4];
            for (int i = 0; i < n; i++)
            {
                // d is 0 at the centreline and 1 at either edge.
                float d = Mathf.Abs((i + 0.5f) / n - 0.5f) * 2f;
                float core  = Mathf.Exp(-(d / 0.2f) * (d / 0.2f));
                float tops  = Mathf.Exp(-((d - 0.42f) / 0.12f) * ((d - 0.42f) / 0.12f));
                float aura  = Mathf.Exp(-(d / 0.75f) * (d / 0.75f)) * 0.3f;
                Color c = Color.Lerp(trench, lead, core);
                c = Color.Lerp(c, worn, Mathf.Clamp01(tops * (1f - core) * 1.4f));
                // Alpha takes the strongest of the core, the dark edge band and the aura.
                c.a = Mathf.Clamp01(Mathf.Max(core, Mathf.Max(tops * 0.75f, aura)));
                for (int k = 0; k < 4; k++) px[k * n + i] = c;
            }
            return px;
        }
    }
}
