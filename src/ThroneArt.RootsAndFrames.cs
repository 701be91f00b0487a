using System;
using System.Collections.Generic;
using UnityEngine;

namespace LoreAccurateDemigods;

internal static partial class ThroneArt
{
    // One root: a tapering main run along yaw, an optional side spur, and a bundle of rootlets near its end.
    private static void Root(MeshData m, Vector3 core, float yaw, int i, float grow)
    {
        Vector3 dir = Rot(Vector3.forward, yaw);
        Vector3 across = Rot(Vector3.right, yaw);
        float reach = (1f + Noise.Rand(i, 8) * 1.6f) * Mathf.Lerp(0.35f, 1f, grow);
        // side is 1 when yaw is 0 and falls to 0 at 90° or more away. For yaw 45 it is 0.5. Roots
        // near yaw 0 get the thin 0.17 radius, a 0.06 start height and no bulge.
        float side = Mathf.Clamp01(1f - Mathf.Abs(Mathf.DeltaAngle(yaw, 0f)) / 90f);
        float hi = Mathf.Lerp(0.24f + Noise.Rand(i, 9) * 0.14f, 0.17f, side) * Mathf.Lerp(0.55f, 1f, grow);
        float lo = Mathf.Lerp(0.16f + Noise.Rand(i, 10) * 0.1f, 0.06f, side);
        float bulge = Noise.Rand(i, 11) * 0.12f * (1f - side);
        float twist = (Noise.Rand(i, 12) - 0.5f) * 0.5f;
        List<Vector3> path = new List<Vector3>();
        for (int k = 0; k <= 8; k++)
        {
            float u = k / 8f;
            float step = 0.4f + u * reach;
            // The height falls from lo at the base to -0.04 at the tip, dropping fastest early
            // because of the 0.55 power. sin(u·π) is zero at both ends, so the bulge leaves the
            // endpoints alone.
            float h = Mathf.Lerp(lo, -0.04f, Mathf.Pow(u, 0.55f)) + Mathf.Sin(u * Mathf.PI) * bulge;
            // The trailing * u keeps the first path point on the straight line, so every root
            // starts exactly 0.4 out along dir.
            Vector3 wander = across * (Mathf.Sin(u * 4f + i * 1.7f) * 0.1f + twist * u * u) * u;
            path.Add(core + dir * step + Vector3.up * h + wander);
        }
        Vector3[] c = path.ToArray();
        float[] ra = new float[c.Length];
        for (int k = 0; k < ra.Length; k++)
        {
            float u = (float)k / (ra.Length - 1);
            ra[k] = Mathf.Lerp(hi, 0.03f, Mathf.Pow(u, 0.70f));
        }
        m.Tube(0, c, ra, 12, 1f, 1f, 0.15f, 50 + i, true);
        bool spur = Noise.Rand(i, 13) > 0.45f;
        // at is 3 or 4 for noise below 1, which keeps the fork inside the 9-point path.
        int at = 3 + (int)(Noise.Rand(i, 14) * 2f);
        float roll = (Noise.Rand(i, 15) < 0.5f ? -1f : 1f) * Mathf.Lerp(25f, 50f, Noise.Rand(i, 16));
        Vector3 tilt = Rot(dir, roll);
        float sway = (0.4f + Noise.Rand(i, 17) * 0.6f) * Mathf.Lerp(0.3f, 1f, grow);
        Vector3 fork = c[at];
        Vector3[] span = new[]
        {
            fork, fork + tilt * sway * 0.4f + Vector3.down * 0.03f,
            fork + tilt * sway * 0.75f - Vector3.up * 0.06f, fork + tilt * sway - Vector3.up * 0.1f
        };
        if (!spur)
        {
            // No fork: pinch the giving-out span shut from the anchor out - still on this tile's own path.
            for (int k = 0; k < span.Length; k++) span[k] = fork + tilt * 0.001f * k;
        }
        // A 0.01 pinch leaves the collapsed span about 1% as thick, so the tube is still emitted
        // but is barely visible.
        float pinch = spur ? 1f : 0.01f;
        m.Tube(0, span, new[] { ra[at] * 0.6f * pinch, ra[at] * 0.4f * pinch, ra[at] * 0.25f * pinch, 0.015f * pinch }, 9, 1f, 1f, 0.12f, 80 + i, false);
        // Rootlets fanned about the root's direction near its far end.
        int lets = 2 + (int)(Noise.Rand(i, 18) * 3f);
        for (int k = 0; k < lets; k++)
        {
            // The anchor is the third point from the tip (index 6 of 0..8), and it is the same for
            // every rootlet.
            Vector3 anchor = c[c.Length - 3];
            // The fan is centered on dir. With three rootlets the offsets are -30°, 0° and 30°,
            // each jittered by up to ±12°.
            Vector3 dirl = Rot(dir, (k - (lets - 1) * 0.5f) * 30f + (Noise.Rand(i * 7 + k, 19) - 0.5f) * 24f);
            float len = (0.25f + Noise.Rand(i * 7 + k, 20) * 0.3f) * Mathf.Lerp(0.4f, 1f, grow);
            Vector3[] run = new[]
            {
                anchor, anchor + dirl * len * 0.5f + Vector3.down * 0.01f, anchor + dirl * len - Vector3.up * 0.07f
            };
            m.Tube(0, run, new[] { 0.04f, 0.026f, 0.01f }, 6, 1f, 1f, 0f, 0, false);
        }
    }

    // One-sided leaf tufts at a tip, fanned about the incoming direction.
    private static void LeafTuft(MeshData m, Vector3 tip, Vector3 dir, int count, int seed, float grow = 1f)
    {
        for (int k = 0; k < count; k++)
        {
            float a = Noise.Rand(k, seed) * 360f;
            Vector3 outward = (dir * 0.6f + Rot(Vector3.forward, a) * 0.9f + Vector3.up * 0.20f).normalized;
            // Face nearly up so the one solid side of the blade is the visible one from every direction.
            Vector3 lateral = Vector3.Cross(outward, Rot(Vector3.right, a)).normalized;
            // The sign of the cross product flips with a. Forcing y ≥ 0 keeps the solid side
            // facing up.
            if (lateral.y < 0f) lateral = -lateral;
            // Each later blade is set back 0.04 along dir.
            m.Leaf(4, tip - dir * (0.04f * k), outward, lateral,
                (0.12f + Noise.Rand(k, seed + 1) * 0.07f) * grow, 0.38f, 0.25f, 4);
        }
    }

    // Overgrowth dressing around the seat: an outline tube, stones, a vine, moss, fungus shelves, slabs and grass.
    private static void ForestDetails(MeshData m, float seatY, Vector2[] panel, Vector3 core)
    {
        // 1. A thin tube traced just outside the back panel's outline, and a low rail in front of the seat.
        float savedRidgeDepth = m.RidgeDepth;
        // RidgeDepth is zeroed for thin tubes and leaves, and it must be restored from `savedRidgeDepth`
        // after each such block.
        m.RidgeDepth = 0f;
        Vector3 cv = new Vector3(0f, seatY + 0.02f, -0.15f);
        // The ring follows Arch's point order: right base corner, over the top, then left base
        // corner. It stays open along the bottom. The 1.02 and 1.01 scales push it just outside
        // the panel.
        List<Vector3> ring = new List<Vector3> { cv + new Vector3(panel[1].x * 1.02f, 0.02f, 0f) };
        for (int k = 2; k < panel.Length; k++) ring.Add(cv + new Vector3(panel[k].x * 1.02f, panel[k].y * 1.01f, 0f));
        ring.Add(cv + new Vector3(panel[0].x * 1.02f, 0.02f, 0f));
        // From here on the method runs with Subdivide 1, then 2. The earlier value is never put
        // back.
        m.Subdivide = 1;
        m.Tube(1, ring.ToArray(), Fill(ring.Count, 0.035f), 7, 1f, 9f, 0.18f, 7, false);
        m.Tube(1, new[]
        {
            new Vector3(-0.5f, seatY - 0.06f, 0.45f), new Vector3(0f, seatY - 0.05f, 0.47f),
            new Vector3(0.5f, seatY - 0.06f, 0.45f)
        }, Fill(3, 0.05f), 8, 1f, 3f, 0f, 2, false);

        m.Subdivide = 2;
        m.RidgeDepth = savedRidgeDepth;

        // 2. Stones scattered around the core.
        for (int k = 0; k < 6; k++)
        {
            // Angles span 20..340, leaving a 40° gap around 0.
            float a = Noise.Rand(k, 29) * 320f + 20f;
            Vector3 spot = core + Rot(new Vector3(0f, 0f, 0.66f), a) + Vector3.up * (0.15f + Noise.Rand(k, 30) * 0.3f);
            float r = 0.08f + Noise.Rand(k, 31) * 0.08f;
            m.Lump(0, spot, new Vector3(r, r * 0.85f, r), 0.4f, 90 + k, 6, 10);
        }

        // 3. A ringed knob on the front, then a vine climbing from around the core up the wall, leafed along
        // its length.
        m.Lump(5, new Vector3(-0.22f, 0.22f, 0.41f), new Vector3(0.06f, 0.1f, 0.03f), 0.1f, 99, 7, 10);
        m.Torus(0, new Vector3(-0.22f, 0.22f, 0.395f), Vector3.forward, 0.085f, 0.04f, 16, 7);
        List<Vector3> path = new List<Vector3>();
        for (int k = 0; k <= 16; k++)
        {
            float u = k / 16f;
            // For the first 35% the vine circles the core at 0.7, rising from
            // 0.06. After that it circles (0,0,-0.75) at 0.52, rising from 0.55.
            bool outer = u < 0.35f;
            float angle = (outer ? 215f + u * 120f : 235f + (u - 0.35f) * 90f) * Mathf.Deg2Rad;
            Vector3 c = outer ? core : new Vector3(0f, 0f, -0.75f);
            float radius = outer ? 0.70f : 0.52f;
            path.Add(c + new Vector3(Mathf.Sin(angle) * radius, outer ? 0.06f + u * 1.3f : 0.55f + (u - 0.35f) * 2.1f,
                Mathf.Cos(angle) * radius));
        }
        m.RidgeDepth = 0f;
        m.Tube(1, path.ToArray(), Fill(path.Count, 0.012f), 5, 1f, 2f, 0f, 0, false);
        // Two leaves go on each segment, at its start and its midpoint. The final point gets none.
        for (int k = 0; k < path.Count - 1; k++)
        {
            for (int sub = 0; sub < 2; sub++)
            {
                Vector3 p = Vector3.Lerp(path[k], path[k + 1], sub * 0.5f);
                // The center is picked by height rather than by u, so leaves near the switch can
                // face out from the other center.
                Vector3 c = p.y < 0.5f ? core : new Vector3(0f, 0f, -0.75f);
                Vector3 outward = new Vector3(p.x - c.x, 0f, p.z - c.z).normalized;
                Vector3 along = (path[k + 1] - path[k]).normalized;
                // The parity of k*2+sub alternates the leaf side along the vine.
                Vector3 dir = (Vector3.Cross(outward, along).normalized * ((k * 2 + sub) % 2 == 0 ? 1f : -1f) + along * 0.4f + outward * 0.3f).normalized;
                m.Leaf(4, p + outward * 0.01f, dir, outward, 0.11f + Noise.Rand(k * 2 + sub, 13) * 0.06f, 0.55f, 0.15f, 4);
            }
        }
        m.RidgeDepth = savedRidgeDepth;

        // 4. Moss patches around the core, skipping the high ones toward the front.
        for (int k = 0; k < 9; k++)
        {
            float a = Noise.Rand(k, 40) * 360f;
            float h = 0.25f + Noise.Rand(k, 41) * 0.3f;
            // The radius shrinks slightly as the height rises from 0.25 to 0.55.
            Vector3 w = core + Rot(new Vector3(0f, 0f, 0.70f - h * 0.12f), a) + Vector3.up * h;
            // Patches toward the front (z > 0.3) are skipped if they sit above 0.4.
            if (w.z > 0.3f && h > 0.4f) continue;
            m.Moss(3, w, Rot(Vector3.forward, a) + Vector3.up, 0.08f + Noise.Rand(k, 42) * 0.1f, 140 + k);
        }
        m.Moss(3, new Vector3(0.15f, 2f, -0.72f), Vector3.up, 0.18f, 160);

        // 5. Shelf fungus stacked up the wall in three clusters.
        for (int t = 0; t < 3; t++)
        {
            float yaw = 110f + Noise.Rand(t, 50) * 140f;
            float r = 0.45f + Noise.Rand(t, 51) * 1.1f;
            Vector3 pfwd = Rot(Vector3.forward, yaw), across = Rot(Vector3.right, yaw);
            int links = 2 + (int)(Noise.Rand(t, 52) * 3f);
            for (int o = 0; o < links; o++)
            {
                float dia = 0.07f + Noise.Rand(t * 9 + o, 53) * 0.08f;
                Vector3 link = new Vector3(0f, r + o * (0.05f + Noise.Rand(t * 9 + o, 54) * 0.06f),
                    -0.75f) + pfwd * (0.5f + dia * 0.4f) + across * (Noise.Rand(t * 9 + o, 55) - 0.5f) * 0.18f;
                m.Lump(6, link, new Vector3(dia, 0.02f + dia * 0.1f, dia * 0.85f), 0.18f, 110 + t * 9 + o, 5, 12);
            }
        }

        // 6. Flat slabs laid on the ground in front of the seat.
        for (int i = 0; i < 4; i++)
        {
            // Slabs step from about 1.75 toward the seat, each rising 0.012 higher.
            float z = 1.75f - i * 0.36f + (Noise.Rand(i, 38) - 0.5f) * 0.06f;
            float half = 0.36f + Noise.Rand(i, 31) * 0.16f;
            m.Lump(5, new Vector3((Noise.Rand(i, 32) - 0.5f) * 0.16f, 0.015f + i * 0.012f, z),
                new Vector3(half, 0.03f, 0.15f + Noise.Rand(i, 37) * 0.06f), 0.3f, 120 + i, 4, 12);
        }

        // 7. Flat stones scattered on the ground around the seat.
        for (int i = 0; i < 5; i++)
        {
            float a = Noise.Rand(i, 39) * 360f;
            float r = 1f + Noise.Rand(i, 33) * 1.2f;
            Vector3 spot = Rot(new Vector3(0f, 0.015f, r), a);
            m.Lump(5, spot, new Vector3(0.06f, 0.035f, 0.05f) * (0.70f + Noise.Rand(i, 34)),
                0.3f, 130 + i, 4, 7);
        }

        // 8. Grass tufts around the base.
        m.RidgeDepth = 0f;
        for (int i = 0; i < 14; i++)
        {
            float a = Noise.Rand(i, 35) * 360f;
            Vector3 at = Rot(new Vector3(0f, 0f, 0.95f + Noise.Rand(i, 36) * 1.1f), a);
            GrassTuft(m, 4, at, 5 + (int)(Noise.Rand(i, 44) * 4f), 0.18f + Noise.Rand(i, 45) * 0.14f, 700 + i);
        }
        m.RidgeDepth = savedRidgeDepth;
    }

    // One-sided blades fanned about straight up, rooted at a point.
    public static void GrassTuft(MeshData m, int mat, Vector3 at, int blades, float height, int seed)
    {
        for (int i = 0; i < blades; i++)
        {
            float a = Noise.Rand(i, seed) * 360f;
            Vector3 outward = Rot(Vector3.forward, a);
            Vector3 d = (Vector3.up + outward * (0.25f + Noise.Rand(i, seed + 1) * 0.35f)).normalized;
            Vector3 lateral = Vector3.Cross(d, Rot(Vector3.right, a)).normalized;
            m.Leaf(mat, at + outward * 0.02f, d, lateral, height * (0.7f + Noise.Rand(i, seed + 2) * 0.5f), 0.07f, 0.4f, 3);
        }
    }

    private static float[] Fill(int n, float value)
    {
        float[] result = new float[n];
        for (int i = 0; i < n; i++) result[i] = value;
        return result;
    }

    // Arch outline: the two base corners, then the rounded top from the right side over to the left.
    private static Vector2[] Arch(float halfWidth, float height, float top, int curve)
    {
        List<Vector2> v = new List<Vector2> { new Vector2(-halfWidth, 0f), new Vector2(halfWidth, 0f) };
        float straightTop = height - top;
        // The right quarter runs from (halfWidth, height - top) up to (0, height). curve must be
        // positive or t divides by zero.
        for (int c = 0; c <= curve; c++)
        {
            float t = (float)c / curve * Mathf.PI * 0.5f;
            v.Add(new Vector2(halfWidth * Mathf.Cos(t), straightTop + top * Mathf.Sin(t)));
        }
        // Starting at curve - 1 avoids repeating the top point. For curve 4 the outline has 11
        // points.
        for (int c = curve - 1; c >= 0; c--)
        {
            float t = (float)c / curve * Mathf.PI * 0.5f;
            v.Add(new Vector2(-halfWidth * Mathf.Cos(t), straightTop + top * Mathf.Sin(t)));
        }
        return v.ToArray();
    }

    // A wandering polyline: each step nudges the heading with noise.
    private static Vector3[] Branch(Vector3 root, Vector3 dir, float length, int points, float wander, int seed)
    {
        Vector3[] pts = new Vector3[points];
        Vector3 current = dir;
        pts[0] = root;
        // points must be at least 2. Every step is exactly span long, so the polyline's total
        // length equals length.
        float span = length / (points - 1);
        for (int i = 1; i < points; i++)
        {
            Vector3 jitter = new Vector3(Noise.Value(seed * 3.1f, i * 0.7f, 0f) - 0.5f,
                (Noise.Value(seed * 1.7f, i * 0.7f, 5f) - 0.5f) * 0.5f,
                Noise.Value(seed * 2.3f, i * 0.7f, 9f) - 0.5f);
            // Vertical jitter is halved, so branches stray more sideways than up or down.
            current = (current + jitter * wander * 2f).normalized;
            pts[i] = pts[i - 1] + current * span;
        }
        return pts;
    }

    private static Vector2[] RectProfile(float w, float h, float bevel)
    {
        float hw = w * 0.5f, hh = h * 0.5f, b = bevel;
        // Eight points give a rectangle with corners chamfered by bevel, wound counterclockwise
        // from the bottom left.
        return new[]
        {
            new Vector2(-hw + b, -hh), new Vector2(hw - b, -hh), new Vector2(hw, -hh + b), new Vector2(hw, hh - b),
            new Vector2(hw - b, hh), new Vector2(-hw + b, hh), new Vector2(-hw, hh - b), new Vector2(-hw, -hh + b)
        };
    }

    private static Vector2[] Ellipse(float a, float b, int n)
    {
        Vector2[] v = new Vector2[n];
        for (int i = 0; i < n; i++)
        {
            float angle = i * Mathf.PI * 2f / n;
            v[i] = new Vector2(Mathf.Cos(angle) * a, Mathf.Sin(angle) * b);
        }
        return v;
    }

    private static Vector3[] Circle(Vector3 center, float radius, int n, float startDeg = 0f, float endDeg = 360f, bool closed = true)
    {
        // A closed circle has n points and no duplicate of the first. An open arc takes n + 1
        // points so that endDeg is included.
        int count = closed ? n : n + 1;
        Vector3[] pts = new Vector3[count];
        for (int i = 0; i < count; i++)
        {
            float a = (startDeg + (endDeg - startDeg) * i / n) * Mathf.Deg2Rad;
            // Angles are measured in the XY plane from +y toward +x.
            pts[i] = center + new Vector3(Mathf.Sin(a) * radius, Mathf.Cos(a) * radius, 0f);
        }
        return pts;
    }

    // Rounded-rectangle picture frame along a plane defined by right/up; depth sticks out along their cross.
    private static void Frame(MeshData m, int mat, Vector3 center, Vector3 right, Vector3 up,
        float w, float h, float r, float thick, float depth)
    {
        List<Vector3> path = new List<Vector3>();
        // r must not exceed half of w or h, or the corner centers cross over.
        float hw = w * 0.5f - r, hh = h * 0.5f - r;
        Vector2[] corner = { new Vector2(hw, hh), new Vector2(-hw, hh), new Vector2(-hw, -hh), new Vector2(hw, -hh) };
        float[] startAngle = { 0f, 90f, 180f, 270f };
        // Four quarter arcs of five points each, at 22.5° steps, make 20 points. The straight
        // edges join consecutive arcs.
        for (int i = 0; i < 4; i++)
        {
            for (int s = 0; s <= 4; s++)
            {
                float angle = (startAngle[i] + s * 22.5f) * Mathf.Deg2Rad;
                Vector2 local = corner[i] + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * r;
                path.Add(center + right * local.x + up * local.y);
            }
        }
        Vector3 normal = Vector3.Cross(right, up).normalized;
        Vector2[] frameProfile =
        {
            new Vector2(-thick * 0.5f, 0f), new Vector2(thick * 0.5f, 0f),
            new Vector2(thick * 0.35f, depth), new Vector2(-thick * 0.35f, depth)
        };
        int saved = m.Subdivide;
        m.Subdivide = 1;
        m.Sweep(mat, path.ToArray(), frameProfile, Fill(path.Count, 1f), normal, 2f, true);
        m.Subdivide = saved;
    }

    // The tablet: a raised inscribed panel with its frame.
    private static void Panel(MeshData m, int carve, int frame,
        Vector3 center, Vector3 right, Vector3 up, float w, float h)
    {
        Vector3 normal = Vector3.Cross(right, up).normalized;
        // The 0.004 lift along the normal puts the face just in front of the wall it sits on.
        m.Face(carve, center + normal * 0.004f, right * (w * 0.5f), up * (h * 0.5f), w, h, 1.6f);
        Frame(m, frame, center + normal * 0.004f, right, up, w + 0.03f, h + 0.03f, 0.03f, 0.035f, 0.025f);
    }

    private static void Column(MeshData m, Vector3 foot, float height, float radius)
    {
        // Column: tapering shaft with a base, a middle band and a capital, topped with a ball.
        m.Lathe(0, foot, new Vector2[]
        {
            new Vector2(radius * 1.4f, 0f), new Vector2(radius * 1.4f, radius * 0.6f), new Vector2(radius, radius * 0.9f),
            new Vector2(radius * 0.9f, height * 0.45f), new Vector2(radius * 1.25f, height * 0.5f),
            new Vector2(radius * 0.9f, height * 0.55f), new Vector2(radius, height - radius * 0.9f),
            new Vector2(radius * 1.4f, height - radius * 0.6f), new Vector2(radius * 1.4f, height)
        }, 10, 2f, 0f, 0, 0f);
        // The ball's center sits 1.1 radius above the shaft's top so it rests on the capital.
        m.Lump(0, foot + Vector3.up * (height + radius * 1.1f), new Vector3(radius * 1.3f, radius * 1.3f, radius * 1.3f), 0f, 0, 5, 8);
    }

    // --- The seat -----------------------------------------------------

    // Center of rune slot i on the ring; up is its outward direction.
    public static Vector3 RunePosition(int i, out Vector3 up)
    {
        // The +0.5 centers the point inside its 15° slot, so slot 0 sits at 7.5°. Angles run from
        // +y toward +x.
        float a = (i + 0.5f) / 24f * Mathf.PI * 2f;
        up = new Vector3(Mathf.Sin(a), Mathf.Cos(a), 0f);
        return up * ThroneArt.RingRuneRadius + Vector3.forward * 0.14f;
    }

    // The same glyphs as stroke runs around the ring, so what is pressed into the wall and what burns
    // when it is lit are the same shape.
    public static List<Vector3[]> RuneGlowStrokes(int i)
    {
        List<Vector3[]> runs = new List<Vector3[]>();
        // Glyphs repeat every six slots. RuneStrokes must not be empty.
        float[] glyph = RuneStrokes[i % 6 % RuneStrokes.Length];
        // Each stroke is four floats (u0, v0, u1, v1). A trailing group of fewer than four is
        // ignored.
        for (int s = 0; s + 3 < glyph.Length; s += 4)
        {
            Vector3[] pts = new Vector3[5];
            for (int k = 0; k < 5; k++)
            {
                float u = k / 4f;
                float gu = Mathf.Lerp(glyph[s + 0], glyph[s + 2], u);
                float gv = Mathf.Lerp(glyph[s + 1], glyph[s + 3], u);
                // (gu + 0.12) / 1.25 squeezes a glyph's 0..1 width into 0.096..0.896 of its slot,
                // so strokes never reach the 15° slot edges. For gu = 0 in slot 3, the angle is
                // 3.096 / 24 of a turn.
                float angle = (i + (gu + 0.12f) / 1.25f) / 24f * Mathf.PI * 2f;
                float bulge = 0.5f + (gv - 0.5f) * 0.66f;
                // gv 0..1 gives bulge 0.17..0.83, so the radius stays within about 1.107..1.253 of
                // the ring.
                float radius = 1.07f + bulge * 0.21999991f;
                pts[k] = new Vector3(Mathf.Sin(angle) * radius, Mathf.Cos(angle) * radius, 0.137f);
            }
            runs.Add(pts);
        }
        return runs;
    }

    // --- Decoration -----------------------------------------------------

    // A flat eight-petal rosette in a plane with normal `normal`, centered on c.
    private static void Rosette(MeshData m, Vector3 c, Vector3 normal, float r)
    {
        Vector3 n = normal.normalized;
        // Crossing with up fails when n is near vertical, so right is used instead.
        Vector3 u = Vector3.Cross(n, Mathf.Abs(n.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
        Vector3 v = Vector3.Cross(n, u);
        // flat squashes the lumps along the axes that n leans toward. For a normal along z, the z
        // scale is 0.45.
        float inward = 1f - Mathf.Abs(n.x) * 0.55f;
        float up = 1f - Mathf.Abs(n.y) * 0.55f;
        float fore = 1f - Mathf.Abs(n.z) * 0.55f;
        Vector3 flat = new Vector3(inward, up, fore);
        m.Lump(0, c + n * (r * 0.1f), flat * (r * 0.34f), 0f, 0, 5, 8);
        for (int i = 0; i < 8; i++)
        {
            float a = i / 8f * Mathf.PI * 2f;
            Vector3 dir = u * Mathf.Cos(a) + v * Mathf.Sin(a);
            m.Lump(0, c + dir * (r * 0.6f) + n * (r * 0.03f), flat * (r * 0.24f), 0f, 0, 3, 5);
        }
        m.Torus(0, c, n, r * 0.94f, r * 0.1f, 12, 4);
    }

    // A string of gilded beads along a span.
    private static void Beads(MeshData m, Vector3 from, Vector3 to, int count, float r)
    {
        for (int i = 0; i < count; i++)
            m.Lump(0, Vector3.Lerp(from, to, (i + 0.5f) / count), new Vector3(r, r, r), 0f, 0, 3, 5);
    }
}
