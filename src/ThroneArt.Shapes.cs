/*
 * Generates procedural geometry: a repeatable hash-based value noise with a fractal sum, and
 * MeshData builders that append boxes, extruded outlines, noisy lumps, rings, leaves, swept tubes
 * and moss clusters to one growing mesh. Each builder reads Vertices.Count before it adds anything
 * and offsets its triangle indices by that value, so builders can be called in any order into the
 * same MeshData. Every vertex gets exactly one UV, which keeps Vertices and Uvs the same length.
 * Torus hands its work to Tube, Moss is made of many small Lump calls, and Lump and Moss draw
 * their randomness from Noise using seeds, so the same seed gives the same shape.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace LoreAccurateDemigods
{
    internal static partial class ThroneArt
    {
        internal static class Noise
        {
            static float Hash(int x, int y, int z)
            {
                // The products overflow int for most inputs and, in C#'s default unchecked
                // context, wrap around, which mixes the three lattice coordinates into one value.
                int h = x * 374761393 + y * 668265263 + z * 1274126177;
                h = (h ^ (h >> 13)) * 1274126177;
                // Masking to 24 bits makes the value non-negative even when the arithmetic shift
                // kept a sign bit, and dividing by 16777215 maps it onto 0..1 inclusive.
                return ((h ^ (h >> 16)) & 0xFFFFFF) / 16777215f;
            }

            /// <summary>
            /// Smoothstep curve 3t² − 2t³: it maps 0 to 0 and 1 to 1 with zero slope at both ends,
            /// so the interpolated noise has no creases at lattice cell boundaries.
            /// </summary>
            static float Ease(float t) => t * t * (3f - 2f * t);

            /// <summary>
            /// Trilinear value noise: hashes the eight corners of the unit cell that holds the
            /// point, then blends them along x, y and z with eased weights, giving a smooth result
            /// in 0..1.
            /// </summary>
            public static float Value(float x, float y, float z)
            {
                int xi = Mathf.FloorToInt(x), yi = Mathf.FloorToInt(y), zi = Mathf.FloorToInt(z);
                float u = Ease(x - xi), v = Ease(y - yi), w = Ease(z - zi);
                float a = Mathf.Lerp(Hash(xi, yi, zi),         Hash(xi + 1, yi, zi),         u);
                float b = Mathf.Lerp(Hash(xi, yi + 1, zi),     Hash(xi + 1, yi + 1, zi),     u);
                float c = Mathf.Lerp(Hash(xi, yi, zi + 1),     Hash(xi + 1, yi, zi + 1),     u);
                float d = Mathf.Lerp(Hash(xi, yi + 1, zi + 1), Hash(xi + 1, yi + 1, zi + 1), u);
                return Mathf.Lerp(Mathf.Lerp(a, b, v), Mathf.Lerp(c, d, v), w);
            }

            public static float Fbm(float x, float y, int octaves = 4)
            {
                // Each octave doubles roughly in frequency and halves in amplitude, so later
                // octaves add finer and weaker detail.
                float s = 0f, amp = 0.5f, freq = 1f;
                for (int i = 0; i < octaves; i++)
                {
                    // The octave index times 7.3 is used as the z coordinate, so each octave
                    // samples its own slice of the 3D noise instead of repeating the first.
                    s += Value(x * freq, y * freq, i * 7.3f) * amp;
                    amp *= 0.5f;
                    freq *= 2.03f;
                }
                // 0.9375 is 0.5 + 0.25 + 0.125 + 0.0625, the total amplitude of four octaves, so
                // the default call returns a value in 0..1.
                return s / 0.9375f;
            }

            /// <summary>
            /// A repeatable pseudo-random value in 0..1 for item i; a different salt gives an
            /// independent stream for the same index.
            /// </summary>
            public static float Rand(int i, int salt) => Hash(i, salt, 91);
        }

        // ------------------------------------------------------------------
        // Mesh builder
        // ------------------------------------------------------------------

        internal partial class MeshData
        {
            /// <summary>
            /// Builds a box from six quads. Provided right and up are orthonormal, the two vectors
            /// spanning each face cross to point away from the center, so all faces wind the same
            /// way from outside; the negated spanning vectors do this.
            /// </summary>
            public void Box(int mat, Vector3 center, Vector3 right, Vector3 up, Vector3 size, float uvScale)
            {
                Vector3 fwd = Vector3.Cross(right, up);
                Vector3 r = right * size.x * 0.5f, u = up * size.y * 0.5f, f = fwd * size.z * 0.5f;
                Face(mat, center + f, r, u, size.x, size.y, uvScale);
                Face(mat, center - f, -r, u, size.x, size.y, uvScale);
                Face(mat, center + r, -f, u, size.z, size.y, uvScale);
                Face(mat, center - r, f, u, size.z, size.y, uvScale);
                Face(mat, center + u, r, -f, size.x, size.z, uvScale);
                Face(mat, center - u, r, f, size.x, size.z, uvScale);
            }

            /// <summary>
            /// u and v are half-extents, so the quad spans 2u by 2v around c. UVs scale with the w
            /// and h world sizes, so texture density stays the same on faces of different sizes;
            /// for example w = 2 and uvScale = 0.5 gives U from 0 to 1.
            /// </summary>
            public void Face(int mat, Vector3 c, Vector3 u, Vector3 v, float w, float h, float uvScale)
            {
                int i = Vertices.Count;
                Vertices.Add(c - u - v);
                Vertices.Add(c + u - v);
                Vertices.Add(c + u + v);
                Vertices.Add(c - u + v);
                Uvs.Add(new Vector2(0, 0));
                Uvs.Add(new Vector2(w * uvScale, 0));
                Uvs.Add(new Vector2(w * uvScale, h * uvScale));
                Uvs.Add(new Vector2(0, h * uvScale));
                // Both triangles list their corners in the same rotational order, so the quad's
                // two halves face the same way.
                Tri(mat, i, i + 2, i + 1);
                Tri(mat, i, i + 3, i + 2);
            }

            /// <summary>Extrude a flat outline to the given thickness.</summary>
            public void Slab(int mat, int sideMat, Vector3 origin, Vector3 right, Vector3 up,
                             Vector2[] outline, float thickness)
            {
                // Bounds are used to normalise the cap UVs to 0..1 and the vertex average becomes
                // the fan centre. The outline needs at least one point and a nonzero extent on
                // both axes, or these divisions are by zero.
                Vector3 normal = Vector3.Cross(right, up);
                float mn = float.MaxValue, mx = float.MinValue, mnv = float.MaxValue, mxv = float.MinValue;
                Vector2 cen = Vector2.zero;
                foreach (Vector2 p in outline)
                {
                    mn = Mathf.Min(mn, p.x); mx = Mathf.Max(mx, p.x);
                    mnv = Mathf.Min(mnv, p.y); mxv = Mathf.Max(mxv, p.y);
                    cen += p;
                }
                cen /= outline.Length;

                // Side 0 is offset half the thickness along the normal and uses mat. Side 1 sits
                // on the opposite side, uses sideMat and has reversed winding, so it faces the
                // other way.
                for (int side = 0; side < 2; side++)
                {
                    Vector3 off = normal * thickness * (side == 0 ? 0.5f : -0.5f);
                    int c = Vertices.Count;
                    Vertices.Add(origin + right * cen.x + up * cen.y + off);
                    Uvs.Add(new Vector2((cen.x - mn) / (mx - mn), (cen.y - mnv) / (mxv - mnv)));
                    foreach (Vector2 p in outline)
                    {
                        Vertices.Add(origin + right * p.x + up * p.y + off);
                        Uvs.Add(new Vector2((p.x - mn) / (mx - mn), (p.y - mnv) / (mxv - mnv)));
                    }
                    // Fans from the averaged centre to each outline edge; this covers the shape
                    // only when every edge can be seen from that point, as with a convex outline.
                    for (int i = 0; i < outline.Length; i++)
                    {
                        int a = c + 1 + i, b = c + 1 + (i + 1) % outline.Length;
                        if (side == 0) Tri(mat, c, b, a); else Tri(sideMat, c, a, b);
                    }
                }
                // The rim gets its own four vertices per edge rather than reusing cap vertices, so
                // it can carry different UVs: U runs along the edge length and V across the
                // thickness, both in world units.
                for (int i = 0; i < outline.Length; i++)
                {
                    Vector2 p0 = outline[i], p1 = outline[(i + 1) % outline.Length];
                    Vector3 a = origin + right * p0.x + up * p0.y, b = origin + right * p1.x + up * p1.y;
                    Vector3 off = normal * thickness * 0.5f;
                    int c = Vertices.Count;
                    Vertices.Add(a + off); Vertices.Add(b + off); Vertices.Add(b - off); Vertices.Add(a - off);
                    float len = (p1 - p0).magnitude;
                    Uvs.Add(new Vector2(0, 0)); Uvs.Add(new Vector2(len, 0));
                    Uvs.Add(new Vector2(len, thickness)); Uvs.Add(new Vector2(0, thickness));
                    Tri(sideMat, c, c + 1, c + 2);
                    Tri(sideMat, c, c + 2, c + 3);
                }
            }

            /// <summary>A noisy sphere.</summary>
            public void Lump(int mat, Vector3 center, Vector3 radii, float rough, int seed, int rows = 7, int cols = 10)
            {
                // Builds a (rows+1) × (cols+1) latitude/longitude grid. The last column repeats
                // the first position so U can run 0..1 without wrapping, and each pole row puts
                // cols+1 vertices on one point.
                int start = Vertices.Count;
                for (int y = 0; y <= rows; y++)
                {
                    float v = (float)y / rows * Mathf.PI;
                    for (int x = 0; x <= cols; x++)
                    {
                        float u = (float)x / cols * Mathf.PI * 2f;
                        Vector3 n = new Vector3(Mathf.Sin(v) * Mathf.Cos(u), Mathf.Cos(v), Mathf.Sin(v) * Mathf.Sin(u));
                        // Radius factor lies in 1 ± rough. For example rough = 0.45 gives
                        // 0.55..1.45, and noise 0.5 gives exactly 1. The seed shifts the x sample
                        // so lumps with different seeds differ.
                        float rr = 1f + rough * (Noise.Value(n.x * 2f + seed, n.y * 2f, n.z * 2f) - 0.5f) * 2f;
                        Vertices.Add(center + Vector3.Scale(n, radii) * rr);
                        Uvs.Add(new Vector2((float)x / cols, (float)y / rows));
                    }
                }
                for (int y = 0; y < rows; y++)
                    for (int x = 0; x < cols; x++)
                    {
                        // i is a grid vertex and j is the vertex directly below it in the next
                        // row, so each cell becomes two triangles.
                        int i = start + y * (cols + 1) + x, j = i + cols + 1;
                        Tri(mat, i, j, i + 1);
                        Tri(mat, i + 1, j, j + 1);
                    }
            }

            /// <summary>A ring tube about the given axis.</summary>
            public void Torus(int mat, Vector3 center, Vector3 axis, float radius, float thickness,
                              int segments = 24, int sides = 8)
            {
                Vector3 n = axis.normalized;
                // Picks a helper axis that is not nearly parallel to the ring axis, so the cross
                // product gives a usable in-plane vector u; w completes the perpendicular frame.
                Vector3 u = Vector3.Cross(n, Mathf.Abs(n.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
                Vector3 w = Vector3.Cross(n, u);

                // segments + 1 points, with the last equal to the first, close the ring, and every
                // point gets the same tube thickness.
                Vector3[] path = new Vector3[segments + 1];
                float[] radii = new float[segments + 1];
                for (int i = 0; i <= segments; i++)
                {
                    float t = i * Mathf.PI * 2f / segments;
                    path[i] = center + (u * Mathf.Cos(t) + w * Mathf.Sin(t)) * radius;
                    radii[i] = thickness;
                }
                Tube(mat, path, radii, sides, 1f, 2f, 0f, 0, false);
            }

            /// <summary>A double-sided leaf blade along a direction, drooping towards its tip.</summary>
            public void Leaf(int mat, Vector3 at, Vector3 dir, Vector3 normal, float size,
                             float width = 0.38f, float droop = 0.25f, int seg = 4)
            {
                Vector3 d = dir.normalized;
                // Removes the part of normal that lies along the blade, leaving a side vector
                // perpendicular to it. If normal is parallel to dir, the result is zero and the
                // fallback picks any perpendicular.
                Vector3 side = (normal - d * Vector3.Dot(normal, d)).normalized;
                if (side.sqrMagnitude < 0.5f) side = Vector3.Cross(d, Mathf.Abs(d.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
                Vector3 up = Vector3.Cross(side, d).normalized;
                // The blade is built twice, each copy nudged 0.0015 to one side and given its own
                // facing direction, so both faces render with their own triangles.
                for (int pass = 0; pass < 2; pass++)
                {
                    int b = Vertices.Count;
                    Vector3 cant = pass == 0 ? side : -side;
                    for (int i = 0; i <= seg; i++)
                    {
                        float t = (float)i / seg;
                        // Half-width is zero at base and tip and widest where t^0.8 = 0.5, about t
                        // = 0.42. Max(0) stops float rounding of sin(π) at the tip from giving a
                        // negative base to Pow, which would return NaN.
                        float hw = size * width * Mathf.Pow(Mathf.Max(0f, Mathf.Sin(Mathf.PI * Mathf.Pow(t, 0.8f))), 0.85f);
                        // The midrib bends quadratically towards −side, reaching size·droop at the
                        // tip. The edge vertices are also pulled back by a quarter of the
                        // half-width, giving a shallow V cross-section.
                        Vector3 p = at + d * (size * t) - side * (size * droop * t * t);
                        Vector3 lift = cant * 0.0015f;
                        Vertices.Add(p + lift); Uvs.Add(new Vector2(0.5f, t));
                        Vertices.Add(p + up * hw - side * hw * 0.25f + lift); Uvs.Add(new Vector2(1f, t));
                        Vertices.Add(p - up * hw - side * hw * 0.25f + lift); Uvs.Add(new Vector2(0f, t));
                    }
                    for (int i = 0; i < seg; i++)
                    {
                        // Each row holds three vertices (midrib, +up edge, −up edge), and four
                        // triangles join a row to the next: two per half of the blade.
                        int a = b + i * 3, c = a + 3;
                        TriFacing(mat, a, a + 1, c, cant);
                        TriFacing(mat, a + 1, c + 1, c, cant);
                        TriFacing(mat, a, c, a + 2, cant);
                        TriFacing(mat, a + 2, c, c + 2, cant);
                    }
                }
            }

            /// <summary>Sweep a closed profile along a path.</summary>
            public void Sweep(int mat, Vector3[] path, Vector2[] profile, float[] scale, Vector3 up,
                              float uvScale, bool closed = false)
            {
                // Smooth may replace both arrays, so the lengths are read after it. The path needs
                // at least two points, and scale needs one entry per smoothed point.
                Smooth(ref path, ref scale);
                int n = path.Length, p = profile.Length;

                float pl = 0f;
                float[] pd = new float[p + 1];
                // pd holds the running perimeter length at each profile corner, and pd[p] includes
                // the closing edge. Each ring therefore gets p + 1 vertices, with the last
                // repeating the first at full U.
                for (int i = 1; i <= p; i++) { pl += (profile[i % p] - profile[i - 1]).magnitude; pd[i] = pl; }

                int start = Vertices.Count;
                float dist = 0f;
                Vector3 lastSide = Vector3.right;
                Vector3[] at = new Vector3[n];
                for (int i = 0; i < n; i++)
                {
                    // Central difference for the tangent. Closed paths wrap around at both ends,
                    // and open paths use one-sided differences at their first and last points.
                    Vector3 t = closed
                        ? path[(i + 1) % n] - path[(i - 1 + n) % n]
                        : (i == 0 ? path[1] - path[0] : i == n - 1 ? path[i] - path[i - 1] : path[i + 1] - path[i - 1]);
                    t.Normalize();
                    Vector3 side = Vector3.Cross(up, t);
                    Vector3 nrm;
                    // When the tangent is parallel to up, the cross product is near zero and the
                    // previous side vector is kept. Vector3.right serves before any valid one
                    // exists.
                    if (side.sqrMagnitude > 1e-6f)
                    {
                        Vector3 s = side.normalized;
                        // The side vector is flipped if it reverses relative to the last ring, so
                        // the cross-section does not twist by 180 degrees between rings.
                        lastSide = i > 0 && Vector3.Dot(s, lastSide) < 0f ? -s : s;
                    }
                    nrm = Vector3.Cross(t, lastSide).normalized;
                    if (i > 0) dist += (path[i] - path[i - 1]).magnitude;
                    at[i] = path[i];

                    for (int j = 0; j <= p; j++)
                    {
                        Vector2 q = profile[j % p] * scale[i];
                        Vertices.Add(path[i] + lastSide * q.x + nrm * q.y);
                        // U is the perimeter distance times the ring scale, so the texture narrows
                        // with the tube. V is the arc length along the path.
                        Uvs.Add(new Vector2(pd[j] * uvScale * scale[i], dist * uvScale));
                    }
                }
                // A closed sweep also joins the last ring back to the first, so it has n spans and
                // no end caps.
                int subs = closed ? n : n - 1;
                for (int i = 0; i < subs; i++)
                {
                    int ni = (i + 1) % n;
                    for (int j = 0; j < p; j++)
                    {
                        int a = start + i * (p + 1) + j, b = start + ni * (p + 1) + j;
                        // The direction from the path centre to the ring vertex is the outward
                        // reference for the side triangles.
                        Vector3 away = Vertices[a] - at[i];
                        TriFacing(mat, a, b, a + 1, away);
                        TriFacing(mat, a + 1, b, b + 1, away);
                    }
                }
                if (closed) return;

                for (int cap = 0; cap < 2; cap++)
                {
                    // Each cap is a fan from the path end point, with outward pointing away from
                    // the neighbouring path point.
                    int ring = cap == 0 ? start : start + (n - 1) * (p + 1);
                    Vector3 c = cap == 0 ? path[0] : path[n - 1];
                    Vector3 outward = cap == 0 ? path[0] - path[1] : path[n - 1] - path[n - 2];
                    int fan = Vertices.Count;
                    Vertices.Add(c); Uvs.Add(new Vector2(0.5f, 0.5f));
                    for (int j = 0; j < p; j++)
                    {
                        // The ring vertices are copied for the cap so they can take planar UVs:
                        // profile coordinates within ±1 map to 0..1 around the centre (0.5, 0.5).
                        int f0 = Vertices.Count; Vertices.Add(Vertices[ring + j]); Vertices.Add(Vertices[ring + j + 1]);
                        Uvs.Add(new Vector2(0.5f + profile[j].x * 0.5f, 0.5f + profile[j].y * 0.5f));
                        Uvs.Add(new Vector2(0.5f + profile[(j + 1) % p].x * 0.5f, 0.5f + profile[(j + 1) % p].y * 0.5f));
                        TriFacing(mat, fan, f0, f0 + 1, outward);
                    }
                }
            }

            public void Annulus(int mat, Vector3 center, Vector3 normal, float rIn, float rOut, int segments, float tiles)
            {
                Vector3 n = normal.normalized;
                Vector3 u = Vector3.Cross(n, Mathf.Abs(n.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
                Vector3 w = Vector3.Cross(n, u);
                int start = Vertices.Count;
                // Inner and outer vertices alternate, and the last pair repeats the first angle,
                // so ring pair i starts at start + 2i.
                for (int i = 0; i <= segments; i++)
                {
                    float t = i * Mathf.PI * 2f / segments;
                    Vector3 dir = u * Mathf.Cos(t) + w * Mathf.Sin(t);
                    foreach (float r in new[] { rIn, rOut })
                    {
                        Vertices.Add(center + dir * r);
                        // Planar UV projection: the outer edge lands on a radius-0.5 circle around
                        // (0.5, 0.5), and the result is then scaled by tiles about the UV origin.
                        // For example, t = 0 at rOut with tiles = 1 gives (1, 0.5).
                        Uvs.Add(new Vector2(0.5f + Mathf.Cos(t) * r / rOut * 0.5f, 0.5f + Mathf.Sin(t) * r / rOut * 0.5f) * tiles);
                    }
                }
                for (int i = 0; i < segments; i++)
                {
                    int a = start + i * 2;
                    TriFacing(mat, a, a + 1, a + 3, n);
                    TriFacing(mat, a, a + 3, a + 2, n);
                }
            }

            /// <summary>
            /// normal sets only the facing direction passed for the triangles, not where the
            /// vertices go. The ring starts at +Y and turns towards +X.
            /// </summary>
            public void Band(int mat, Vector3 center, Vector3 normal, float rIn, float rOut, int segments, float tiles)
            {
                // A flat ring in the local XY plane, with UVs running around it.
                Vector3 n = normal.normalized;
                int start = Vertices.Count;
                for (int i = 0; i <= segments; i++)
                {
                    float t = i * Mathf.PI * 2f / segments;
                    Vector3 d = new Vector3(Mathf.Sin(t), Mathf.Cos(t), 0f);
                    // U is 0 on the inner edge and 1 on the outer edge, and V goes from 0 to tiles
                    // once around.
                    Vertices.Add(center + d * rIn); Uvs.Add(new Vector2(0, (float)i / segments * tiles));
                    Vertices.Add(center + d * rOut); Uvs.Add(new Vector2(1f, (float)i / segments * tiles));
                }
                for (int i = 0; i < segments; i++)
                {
                    int a = start + i * 2;
                    TriFacing(mat, a, a + 1, a + 3, n);
                    TriFacing(mat, a, a + 3, a + 2, n);
                }
            }

            /// <summary>Append another mesh scaled about a pivot.</summary>
            public void AppendScaled(MeshData other, Vector3 pivot, float k)
            {
                // The other mesh's vertices are rewritten in place before being copied, so the
                // caller's MeshData is left scaled as well.
                for (int i = 0; i < other.Vertices.Count; i++) other.Vertices[i] = pivot + (other.Vertices[i] - pivot) * k;
                Append(other);
            }

            public void Append(MeshData other)
            {
                // Appended triangle indices are shifted by the current vertex count so they still
                // point to the same vertices after concatenation. UVs are appended alongside and
                // must match other's vertex count.
                int start = Vertices.Count;
                Vertices.AddRange(other.Vertices);
                Uvs.AddRange(other.Uvs);
                for (int s = 0; s < Slots; s++)
                    foreach (int i in other.Triangles[s]) Triangles[s].Add(i + start);
            }

            public void Moss(int mat, Vector3 center, Vector3 up, float radius, int seed)
            {
                Vector3 n = up.normalized;
                Vector3 u = Vector3.Cross(n, Mathf.Abs(n.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
                Vector3 w = Vector3.Cross(n, u);
                // The lump count grows with the patch size; for example radius 0.1 gives 6 + 4 =
                // 10 lumps. radius must be above zero, or the dist / radius below is 0/0.
                int count = 6 + Mathf.RoundToInt(radius * 40f);
                for (int i = 0; i < count; i++)
                {
                    float t = Noise.Rand(i, seed) * Mathf.PI * 2f;
                    // The square root spreads the points evenly over the disc's area instead of
                    // crowding them near the centre.
                    float dist = Mathf.Sqrt(Noise.Rand(i, seed + 1)) * radius;
                    // Lumps are 0.025..0.05 in size and shrink linearly to half size at the rim.
                    float sz = Mathf.Lerp(0.025f, 0.05f, Noise.Rand(i, seed + 2)) * (1f - 0.5f * dist / radius);
                    Vector3 p = center + (u * Mathf.Cos(t) + w * Mathf.Sin(t)) * dist;
                    // Each small lump (3 rows, 5 columns: 24 vertices, 30 triangles) is 1.4 times
                    // wider on the world x and z axes than in y, whatever up is, and gets its own
                    // noise seed.
                    Lump(mat, p, new Vector3(sz * 1.4f, sz, sz * 1.4f), 0.45f, seed * 31 + i, 3, 5);
                }
            }
        }
    }
}
