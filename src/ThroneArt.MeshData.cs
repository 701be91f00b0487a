/*
 * Builds procedural meshes into shared vertex, UV and per-slot index lists. Every shape appends
 * its vertices and UVs in lockstep and adds absolute indices to the triangle list of the material
 * slot it names, so earlier geometry is never rewritten. Shapes pick triangle winding through
 * TriFacing and a hint direction, triangulate flat outlines by ear clipping, and may be reshaped
 * by the RidgeDepth, BarkTile and Subdivide settings, which must be set before the calls they
 * should affect. GrowCrystal wraps Crystal to record a base point and a delay for each vertex it
 * adds. The class also holds fixed placement points and stroke tables.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LoreAccurateDemigods;

internal static partial class ThroneArt
{
    // Where the two goats stand at the YOKE -- they pull the chariot.
    public static readonly Vector3[] GoatSpots =
    {
        new(-0.58f, 0f, 3.8f), new(0.58f, 0f, 3.8f)
    };
    // Driver's seat.
    public static readonly Vector3 DriverSpot = new(0f, 1.30f, 0.78f);
    /// <summary>
    /// Sits 0.33 higher than DriverSpot and 0.05 lower in z.
    /// </summary>
    public static readonly Vector3 DriverHips = new(0f, 1.63f, 0.73f);
    // Crossbar of the horns' yoke (chariot local).
    public static readonly Vector3 YokeSpot = new(0f, 1.9838f, 4.658f);

    // Rune strokes as (x0, y0, x1, y1) line pairs in a unit square.
    private static readonly float[][] GolemRunes =
    {
        new[] { 0.5f, 0.06f, 0.5f, 0.94f, 0.5f, 0.94f, 0.22f, 0.7f, 0.5f, 0.94f, 0.78f, 0.7f, 0.3f, 0.42f, 0.7f, 0.42f },
        new[] { 0.5f, 0.06f, 0.5f, 0.94f, 0.5f, 0.6f, 0.2f, 0.9f, 0.5f, 0.6f, 0.8f, 0.9f, 0.5f, 0.4f, 0.24f, 0.12f, 0.5f, 0.4f, 0.76f, 0.12f },
        new[] { 0.5f, 0.06f, 0.5f, 0.38f, 0.5f, 0.38f, 0.76f, 0.58f, 0.76f, 0.58f, 0.5f, 0.78f, 0.5f, 0.78f, 0.24f, 0.58f, 0.24f, 0.58f, 0.5f, 0.38f, 0.5f, 0.78f, 0.5f, 0.94f },
        new[] { 0.5f, 0.06f, 0.5f, 0.94f, 0.24f, 0.3f, 0.76f, 0.7f, 0.24f, 0.7f, 0.76f, 0.3f },
        new[] { 0.34f, 0.06f, 0.34f, 0.94f, 0.34f, 0.62f, 0.78f, 0.92f, 0.34f, 0.38f, 0.74f, 0.66f },
        new[] { 0.36f, 0.06f, 0.36f, 0.94f, 0.36f, 0.94f, 0.74f, 0.72f, 0.74f, 0.72f, 0.36f, 0.5f, 0.36f, 0.5f, 0.76f, 0.08f },
        new[] { 0.7f, 0.94f, 0.3f, 0.64f, 0.3f, 0.64f, 0.7f, 0.4f, 0.7f, 0.4f, 0.3f, 0.06f },
        new[] { 0.26f, 0.06f, 0.26f, 0.94f, 0.74f, 0.06f, 0.74f, 0.94f, 0.26f, 0.94f, 0.74f, 0.52f, 0.74f, 0.94f, 0.26f, 0.52f }
    };

    public static readonly Vector3 RingCenter = new(0f, 2.45f, -1f);
    private static readonly Vector3 RavenHead = new(0f, 0.86f, 0.3f);
    public static readonly Vector2 SeaBoss = new(0.24f, 0.76f);
    private static readonly Vector2[] SeaPegs =
    {
        new(0.27f, 0.31f), new(0.06f, 0.44f), new(-0.2f, 0.44f), new(-0.34f, 0.62f), new(-0.37f, 0.85f)
    };

    // Rune strokes as (x0, y0, x1, y1) line pairs in a unit square.
    private static readonly float[][] RuneStrokes =
    {
        new[] { 0.3f, 0f, 0.3f, 1f, 0.3f, 0.7f, 0.75f, 1f, 0.3f, 0.45f, 0.75f, 0.75f },
        new[] { 0.3f, 0f, 0.3f, 1f, 0.3f, 1f, 0.75f, 0.7f, 0.75f, 0.7f, 0.3f, 0.45f, 0.3f, 0.45f, 0.75f, 0f },
        new[] { 0.5f, 0f, 0.5f, 1f, 0.2f, 0.75f, 0.5f, 0.5f, 0.8f, 0.75f, 0.5f, 0.5f },
        new[] { 0.25f, 0f, 0.25f, 1f, 0.75f, 0f, 0.75f, 1f, 0.25f, 0.6f, 0.75f, 0.4f },
        new[] { 0.3f, 0f, 0.3f, 1f, 0.3f, 1f, 0.75f, 0.75f, 0.75f, 0.75f, 0.3f, 0.5f },
        new[] { 0.5f, 0f, 0.5f, 1f, 0.5f, 1f, 0.2f, 0.7f, 0.5f, 1f, 0.8f, 0.7f },
        new[] { 0.25f, 0f, 0.75f, 1f, 0.75f, 0f, 0.25f, 1f },
        new[] { 0.5f, 0f, 0.5f, 1f, 0.5f, 0.55f, 0.8f, 0.85f, 0.5f, 0.3f, 0.2f, 0.6f }
    };

    // A crystal whose every new vertex remembers its base point and a
    // clamped grow-in delay.
    private static void GrowCrystal(int mat, Vector3 at, Vector3 dir, float len, float rad, float tip,
                                    int seed, float delay, ref CrystalGrowth build)
    {
        // The count is taken before Crystal appends, so the loop below covers only this crystal's
        // vertices: with a tip and 6 sides that is 6 * (4 + 3) + 7 = 49, and anchors and delays
        // each grow by that many, keeping them index-aligned with build.m.Vertices.
        int start = build.m.Vertices.Count;
        build.m.Crystal(mat, at, dir, len, rad, tip, seed, 6);
        for (int v = start; v < build.m.Vertices.Count; v++)
        {
            build.anchors.Add(at);
            // The delay is clamped per vertex: 1.4 is stored as 1 and -0.2 as 0.
            build.delays.Add(Mathf.Clamp01(delay));
        }
    }

    internal partial class MeshData
    {
        // Optional ridge RELIEF over the rough surfaces: RidgeDepth 0 is the
        // plain smooth surface.
        public float RidgeDepth;
        // Bark tiling: slot BarkSlot (or every slot with AllSlots) gets its
        // UVs scaled to the bark tile size instead of the caller's wrap.
        public float BarkTile;
        /// <summary>
        /// A BarkSlot value that makes Tube and Lathe apply bark tiling to every material instead
        /// of one.
        /// </summary>
        public const int AllSlots = -2;

        public readonly List<Vector3> Vertices = new();
        public readonly List<Vector2> Uvs = new();
        /// <summary>
        /// One index list per material slot; the mat argument of every builder indexes this array,
        /// so it must lie in 0..Slots-1.
        /// </summary>
        public readonly List<int>[] Triangles = new List<int>[Slots];
        public float RidgeCount = 7f;
        /// <summary>
        /// Steps per path segment in Smooth; 1 or less leaves tube paths unsmoothed.
        /// </summary>
        public int Subdivide = 1;
        /// <summary>
        /// The default -1 matches no slot and is not AllSlots, so bark tiling stays off until
        /// BarkSlot is set and BarkTile is positive.
        /// </summary>
        public int BarkSlot = -1;

        public MeshData()
        {
            // Every slot gets an empty list up front, so Tri can add to any valid slot without a
            // null check.
            for (int i = 0; i < Slots; i++) Triangles[i] = new List<int>();
        }

        private void Tri(int mat, int a, int b, int c)
        {
            Triangles[mat].Add(a);
            Triangles[mat].Add(b);
            Triangles[mat].Add(c);
        }

        /// <summary>
        /// The stored order always has Cross(b - a, c - a) pointing away from front or
        /// perpendicular to it: when the cross product points along front, b and c are swapped.
        /// </summary>
        private void TriFacing(int mat, int a, int b, int c, Vector3 front)
        {
            Vector3 n = Vector3.Cross(Vertices[b] - Vertices[a], Vertices[c] - Vertices[a]);
            if (Vector3.Dot(n, front) > 0f) Tri(mat, a, c, b);
            else Tri(mat, a, b, c);
        }
        /// <summary>
        /// Gives callers outside the class the same winding choice for triangles over vertices they
        /// appended themselves.
        /// </summary>
        public void TriFacingPublic(int mat, int a, int b, int c, Vector3 front) { TriFacing(mat, a, b, c, front); }

        // A flat slab extruded along the board normal: the outline goes into
        // BOTH faces, the rim into sideMat (pass the face mat for a solid
        // look). Outlines may have any number of corners and concavities --
        // they get ear-clipped.
        public void Board(int mat, int sideMat, Vector3 origin, Vector3 right, Vector3 up,
            Vector2[] outline, float thickness, bool flipU = false)
        {
            // the board's natural face normal
            Vector3 n = Vector3.Cross(right, up).normalized;
            // One pass gathers the outline's bounding box, used to normalise face UVs, and twice
            // its shoelace area, whose sign tells the winding: positive means counter-clockwise in
            // the right/up plane.
            float mnx = float.MaxValue, mxx = float.MinValue,
                  mny = float.MaxValue, mxy = float.MinValue, signedArea = 0f;
            int verts = outline.Length;
            for (int i = 0; i < verts; i++)
            {
                var a = outline[i];
                var b = outline[(i + 1) % verts];
                mnx = Mathf.Min(mnx, a.x); mxx = Mathf.Max(mxx, a.x);
                mny = Mathf.Min(mny, a.y); mxy = Mathf.Max(mxy, a.y);
                signedArea += a.x * b.y - b.x * a.y;
            }
            // Both faces reuse the same ear triangulation; only their offset, material and facing
            // hint differ.
            var ears = Ears(outline, signedArea > 0f);
            for (int face = 0; face < 2; face++)
            {
                // Face 0 sits half the thickness along n and uses mat; face 1 sits half the
                // thickness against n and takes sideMat.
                Vector3 offset = n * thickness * (face == 0 ? 0.5f : -0.5f);
                int start = Vertices.Count;
                foreach (var p in outline)
                {
                    Vertices.Add(origin + right * p.x + up * p.y + offset);
                    // U and V span the bounding box: for x from -1 to 3, a corner at x = 1 gets u
                    // = 0.5, mirrored to 0.5 by flipU as well.
                    float u = (p.x - mnx) / (mxx - mnx);
                    Uvs.Add(new Vector2(flipU ? 1f - u : u, (p.y - mny) / (mxy - mny)));
                }
                for (int i = 0; i < ears.Count; i += 3)
                    TriFacing(face == 0 ? mat : sideMat,
                              start + ears[i], start + ears[i + 1], start + ears[i + 2],
                              face == 0 ? n : -n);
            }
            // The rim is built edge by edge with four fresh vertices each, so rim quads share no
            // vertices with the faces or with each other and carry their own UVs.
            Vector3 half = n * thickness * .5f;
            float uAt = 0f;
            for (int i = 0; i < verts; i++)
            {
                var p0 = outline[i];
                var p1 = outline[(i + 1) % verts];
                Vector3 a = origin + right * p0.x + up * p0.y, b = origin + right * p1.x + up * p1.y;
                Vector2 edge = p1 - p0;
                // The edge's perpendicular is chosen by winding so it points out of the outline:
                // for a counter-clockwise outline, an edge running (1, 0) gets (0, -1).
                Vector2 outward = signedArea > 0f ? new Vector2(edge.y, -edge.x) : new Vector2(-edge.y, edge.x);
                Vector3 normal = (right * outward.x + up * outward.y);
                int s = Vertices.Count;
                Vertices.Add(a + half); Vertices.Add(b + half);
                Vertices.Add(b - half); Vertices.Add(a - half);
                // the rim's UVs run around the perimeter, V across the thickness
                float seg = edge.magnitude;
                Uvs.Add(new Vector2(uAt, 0f)); Uvs.Add(new Vector2(uAt + seg, 0f));
                Uvs.Add(new Vector2(uAt + seg, thickness)); Uvs.Add(new Vector2(uAt, thickness));
                // U accumulates perimeter length, so a square of side 2 gives rim U ranges 0..2,
                // 2..4, 4..6 and 6..8.
                uAt += seg;
                TriFacing(sideMat, s, s + 1, s + 2, normal);
                TriFacing(sideMat, s, s + 2, s + 3, normal);
            }
        }

        // Ear-clipping of an arbitrary simple polygon (z = 0 plane):
        // returns index triples CCW relative to the +up face normal.
        private static List<int> Ears(Vector2[] pts, bool ccw)
        {
            // A clockwise outline is walked in reverse so the loop always sees counter-clockwise
            // order, where a positive corner cross product means a convex corner.
            var idx = new List<int>();
            for (int i = 0; i < pts.Length; i++)
                idx.Add(ccw ? i : pts.Length - 1 - i);
            var tris = new List<int>();
            int safety = 0;
            // Each pass clips at most one ear and restarts the scan; the counter caps the passes
            // at 5000.
            while (idx.Count > 3 && safety++ < 5000)
            {
                bool cut = false;
                // Example: a counter-clockwise square 0,1,2,3 first clips corner 0 as (3, 0, 1);
                // the remaining (1, 2, 3) is added after the loop.
                for (int k = 0; k < idx.Count; k++)
                {
                    int a = idx[(k + idx.Count - 1) % idx.Count];
                    int b = idx[k];
                    int c = idx[(k + 1) % idx.Count];
                    var A = pts[a]; var B = pts[b]; var C = pts[c];
                    if ((B.x - A.x) * (C.y - A.y) - (B.y - A.y) * (C.x - A.x) <= 1e-7f)
                        continue; // reflex or flat corner
                    // A convex corner is an ear only if no other remaining vertex lies inside or
                    // on its triangle.
                    bool blocked = false;
                    foreach (int j in idx)
                    {
                        if (j == a || j == b || j == c) continue;
                        if (InTriangle(pts[j], A, B, C)) { blocked = true; break; }
                    }
                    if (blocked) continue;
                    tris.Add(a); tris.Add(b); tris.Add(c);
                    idx.RemoveAt(k);
                    cut = true;
                    break;
                }
                // When a full scan finds no ear, clipping stops; the leftover vertices get a
                // triangle only if exactly three remain.
                if (!cut) break;
            }
            // With fewer than three input points nothing is emitted and the list comes back empty.
            if (idx.Count == 3) { tris.Add(idx[0]); tris.Add(idx[1]); tris.Add(idx[2]); }
            return tris;
        }

        /// <summary>
        /// Checks which side of each edge p lies on; p counts as inside unless the three signs
        /// disagree, so a point on an edge or corner also counts as inside.
        /// </summary>
        private static bool InTriangle(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
        {
            float d1 = (p.x - b.x) * (a.y - b.y) - (a.x - b.x) * (p.y - b.y);
            float d2 = (p.x - c.x) * (b.y - c.y) - (b.x - c.x) * (p.y - c.y);
            float d3 = (p.x - a.x) * (c.y - a.y) - (c.x - a.x) * (p.y - a.y);
            bool neg = d1 < 0f || d2 < 0f || d3 < 0f;
            bool pos = d1 > 0f || d2 > 0f || d3 > 0f;
            return !(neg && pos);
        }

        // A flat strip bent over a parametric path: at(along0..1 x across)
        // gives the surface point. Both faces are offset along the bend
        // normal; the rim is closed by quads joining the two faces.
        public void Bent(int mat, int sideMat, System.Func<float, float, Vector3> at,
                         int cols, int rows, float thickness, Vector3 front)
        {
            // Face 0 takes mat and face 1 takes sideMat, matching Board.
            int[] faceMat = { mat, sideMat };
            for (int face = 0; face < 2; face++)
            {
                int start = Vertices.Count;
                float off = face == 0 ? 0.5f : -0.5f;
                for (int j = 0; j <= rows; j++)
                    for (int i = 0; i <= cols; i++)
                    {
                        float u = (float)i / cols, v = (float)j / rows;
                        // Tangents come from differences 0.01 either side of (u, v), clamped to
                        // 0..1, so border samples use a one-sided difference.
                        Vector3 t1 = at(Mathf.Min(1f, u + 0.01f), v) - at(Mathf.Max(0f, u - 0.01f), v);
                        Vector3 t2 = at(u, Mathf.Min(1f, v + 0.01f)) - at(u, Mathf.Max(0f, v - 0.01f));
                        Vector3 nrm = Vector3.Cross(t1, t2).normalized;
                        // The normal is turned toward front so that face 0 is offset toward front
                        // and face 1 away from it.
                        if (Vector3.Dot(nrm, front) < 0f) nrm = -nrm;
                        Vertices.Add(at(u, v) + nrm * (thickness * off));
                        Uvs.Add(new Vector2(face == 0 ? u : 1f - u, v));
                    }
                Vector3 faceFront = face == 0 ? front : -front;
                for (int j = 0; j < rows; j++)
                    for (int i = 0; i < cols; i++)
                    {
                        // Vertices are stored row by row with cols + 1 per row; p is a grid corner
                        // and q the one directly above it in the next row.
                        int p = start + j * (cols + 1) + i, q = p + cols + 1;
                        TriFacing(faceMat[face], p, p + 1, q, faceFront);
                        TriFacing(faceMat[face], p + 1, q + 1, q, faceFront);
                    }
            }
            // Each face holds (cols + 1) * (rows + 1) vertices; because the rim is built right
            // after both faces, the front face starts exactly two face-counts before the end.
            int half = (cols + 1) * (rows + 1);
            int topBase = Vertices.Count - half * 2;
            var rim = new List<int>();
            // The rim walks the grid border once: bottom row, right column, top row backward, left
            // column downward. For cols 2 and rows 1 this gives 0, 1, 2, 5, 4, 3, that is 2 *
            // (cols + rows) entries.
            for (int i = 0; i <= cols; i++) rim.Add(i);
            for (int j = 1; j <= rows; j++) rim.Add(j * (cols + 1) + cols);
            for (int i = cols - 1; i >= 0; i--) rim.Add(rows * (cols + 1) + i);
            for (int j = rows - 1; j >= 1; j--) rim.Add(j * (cols + 1));
            // the strip's middle, halfway between both faces
            Vector3 mid = (Vertices[topBase + half / 2] + Vertices[topBase + half + half / 2]) * 0.5f;
            for (int k = 0; k < rim.Count; k++)
            {
                int a = rim[k], b = rim[(k + 1) % rim.Count];
                Vector3 frontA = Vertices[topBase + a];
                Vector3 frontB = Vertices[topBase + b];
                Vector3 backA = Vertices[topBase + half + a];
                Vector3 backB = Vertices[topBase + half + b];
                int s = Vertices.Count;
                Vertices.Add(frontA); Vertices.Add(frontB);
                Vertices.Add(backB); Vertices.Add(backA);
                // a tiny fixed chart per rim quad
                Uvs.Add(new Vector2(0f, 0f)); Uvs.Add(new Vector2(0.1f, 0f));
                Uvs.Add(new Vector2(0.1f, 0.05f)); Uvs.Add(new Vector2(0f, 0.05f));
                // Each rim quad faces away from that reference point through the midpoint of its
                // front edge.
                Vector3 outward = (frontA + frontB) * 0.5f - mid;
                TriFacing(sideMat, s, s + 1, s + 2, outward);
                TriFacing(sideMat, s, s + 2, s + 3, outward);
            }
        }

        // A buttoned pillow: a superellipsoid with dimples pulled in at a
        // grid of buttons, tilted by lean around X.
        public void Pillow(int mat, Vector3 center, Vector3 radii, float squareness,
            float lean, int buttonsX, int buttonsZ, float dimple, float uvScale = 1f, bool flatUv = false)
        {
            int start = Vertices.Count;
            // Lean rotates every point about the X axis through its cosine and sine, applied when
            // the vertex is placed.
            float c = Mathf.Cos(lean), s = Mathf.Sin(lean);
            // A fixed 15 by 29 vertex grid: 14 latitude steps and 28 longitude steps, with the
            // seam column duplicated so UVs can wrap.
            for (int j = 0; j <= 14; j++)
            {
                float phi = j / 14f * Mathf.PI;
                for (int i = 0; i <= 28; i++)
                {
                    float theta = i / 28f * Mathf.PI * 2f;
                    float e1 = Mathf.Sin(phi), e2 = Mathf.Cos(phi);
                    // Superellipsoid shape: SPow with an exponent of 1 gives an ellipsoid, while
                    // exponents below 1 push values toward plus or minus 1 and square the cushion
                    // off.
                    float shx = radii.x * SPow(e1, squareness) * SPow(Mathf.Cos(theta), squareness);
                    float shy = radii.y * SPow(e2, squareness);
                    float shz = radii.z * SPow(e1, squareness) * SPow(Mathf.Sin(theta), squareness);
                    // deep buttoning
                    for (int bx = 0; bx < buttonsX; bx++)
                        for (int bz = 0; bz < buttonsZ; bz++)
                        {
                            // Buttons sit on a grid spread across 60 percent of the normalised
                            // width: two buttons put their centres at -0.3 and 0.3.
                            float bxp = (bx + 0.5f) / buttonsX * 2f - 1f;
                            float bzp = (bz + 0.5f) / buttonsZ * 2f - 1f;
                            float d2 = (shx / radii.x - bxp * 0.6f) * (shx / radii.x - bxp * 0.6f)
                                     + (shz / radii.z - bzp * 0.6f) * (shz / radii.z - bzp * 0.6f);
                            float pull = Mathf.Exp(-d2 * 30f);
                            // A Gaussian pull moves y toward zero on both the top and bottom
                            // halves: at a button centre, a point at full height radii.y drops by
                            // the whole dimple amount.
                            shy -= Mathf.Sign(shy) * dimple * pull * Mathf.Abs(shy) / radii.y;
                        }
                    // flatten the upper dome toward its middle
                    shy -= Mathf.Max(0f, shy) * 0.18f *
                        (1f - Mathf.Clamp01(shx * shx / (radii.x * radii.x) + shz * shz / (radii.z * radii.z)));
                    Vector3 p = new(shx, shy * c - shz * s, shy * s + shz * c);
                    Vertices.Add(center + p);
                    // flatUv projects the shape onto (x, z - y) before the lean rotation;
                    // otherwise the grid is mapped to 0..3 by 0..1.5, times uvScale.
                    Uvs.Add(flatUv
                        ? new Vector2(shx, shz - shy) * uvScale
                        : new Vector2(i / 28f * 3f * uvScale, j / 14f * 1.5f * uvScale));
                }
            }
            for (int j = 0; j < 14; j++)
                for (int i = 0; i < 28; i++)
                {
                    // Rows are 29 vertices apart because of the duplicated seam column.
                    int a = start + j * 29 + i, b = a + 28 + 1;
                    Tri(mat, a, b, a + 1);
                    Tri(mat, a + 1, b, b + 1);
                }
        }

        // Sign-preserving power: shrinks angles toward the axes for squareness
        private static float SPow(float x, float e)
            => Mathf.Sign(x) * Mathf.Pow(Mathf.Abs(x), e);

        // A faceted rock crystal sprouting from a point: a ring of sides up
        // to a shoulder, then a pyramid tip. Aligned to dir.
        public void Crystal(int mat, Vector3 at, Vector3 dir, float length,
                            float radius, float tip = .3f, int seed = 0, int sides = 6)
        {
            Vector3 d = dir.normalized;
            // World up serves as the reference axis unless dir is within about 18 degrees of
            // vertical, where world right replaces it so the cross product does not collapse.
            Vector3 side = Vector3.Cross(d, Mathf.Abs(d.y) < .95f ? Vector3.up : Vector3.right).normalized;
            Vector3 other = Vector3.Cross(d, side);
            // a random spin around the long axis
            float spin = Noise.Rand(seed, 41) * Mathf.PI;
            // The shoulder is placed where the tip fraction begins: length 2 and tip 0.3 put it
            // 1.4 along dir, with the apex at 2.
            Vector3 shoulder = at + d * length * (1f - tip);
            Vector3 apex = at + d * length;
            var ring = new Vector3[sides];
            var top = new Vector3[sides];
            for (int k = 0; k < sides; k++)
            {
                float a = spin + k * Mathf.PI * 2f / sides;
                // every corner gets its own radius
                float rk = 0.85f + 0.3f * Noise.Rand(seed * 7 + k, 43);
                Vector3 cdir = (side * Mathf.Cos(a) + other * Mathf.Sin(a)) * radius * rk;
                // Base corners sit at 80 percent of the shoulder radius, so the sides widen toward
                // the shoulder.
                ring[k] = at + cdir * 0.8f;
                top[k] = shoulder + cdir;
            }
            for (int k = 0; k < sides; k++)
            {
                int n = (k + 1) % sides;
                Vector3 nrm = (top[k] + top[n]) * .5f - shoulder;
                // Each side face gets four vertices of its own, keeping the facets hard-edged; V
                // runs in length units up to the shoulder.
                int v = Vertices.Count;
                Vertices.Add(ring[k]); Vertices.Add(ring[n]);
                Vertices.Add(top[n]); Vertices.Add(top[k]);
                float u0 = (float)k / sides, u1 = (float)(k + 1) / sides;
                float vEnd = length * (1f - tip);
                Uvs.Add(new Vector2(u0, 0f)); Uvs.Add(new Vector2(u1, 0f));
                Uvs.Add(new Vector2(u1, vEnd)); Uvs.Add(new Vector2(u0, vEnd));
                TriFacing(mat, v, v + 1, v + 2, nrm);
                TriFacing(mat, v, v + 2, v + 3, nrm);
                if (tip > 0f)
                {
                    int w = Vertices.Count;
                    Vertices.Add(top[k]); Vertices.Add(top[n]); Vertices.Add(apex);
                    Uvs.Add(new Vector2(u0, vEnd)); Uvs.Add(new Vector2(u1, vEnd));
                    Uvs.Add(new Vector2((u0 + u1) * .5f, length));
                    // The tip triangle's hint is its own normal, turned to agree with the side
                    // face's outward direction.
                    Vector3 tn = Vector3.Cross(top[n] - top[k], apex - top[k]);
                    TriFacing(mat, w, w + 1, w + 2, Vector3.Dot(tn, nrm) >= 0f ? tn : -tn);
                }
            }
            // BASE fan: normal back down the crystal so it sits on the rock
            int center = Vertices.Count;
            Vertices.Add(at);
            Uvs.Add(new Vector2(0.5f, 0.5f));
            for (int k = 0; k < sides; k++)
            {
                Vertices.Add(ring[k]);
                Uvs.Add(new Vector2(0.5f + Mathf.Cos(k * Mathf.PI * 2f / sides) * .4f,
                                    0.5f + Mathf.Sin(k * Mathf.PI * 2f / sides) * .4f));
            }
            for (int k = 0; k < sides; k++)
                TriFacing(mat, center, center + 1 + k, center + 1 + (k + 1) % sides, -d);

            // flat top cap, only when there is no pyramid tip
            if (tip <= 0f)
            {
                int c2 = Vertices.Count;
                Vertices.Add(shoulder);
                Uvs.Add(new Vector2(.5f, .5f));
                for (int k = 0; k < sides; k++)
                {
                    Vertices.Add(top[k]);
                    Uvs.Add(new Vector2(.5f + Mathf.Cos(k * Mathf.PI * 2f / sides) * .5f,
                                        .5f + Mathf.Sin(k * Mathf.PI * 2f / sides) * .5f));
                }
                for (int k = 0; k < sides; k++)
                    TriFacing(mat, c2, c2 + 1 + k, c2 + 1 + (k + 1) % sides, d);
            }
        }

        // Ridge relief: a low-frequency noise phase shifts sine ridges around
        // the axis; returns a radius factor (1 when RidgeDepth is 0).
        private float Relief(float a, float along, int seed)
        {
            // A result of 1 leaves radii unchanged, so relief costs nothing when switched off.
            if (RidgeDepth <= 0f) return 1f;
            float rad = Noise.Value(seed * .37f, along * 1.3f, 3f) * 5f
                      + Noise.Value(Mathf.Cos(a) + seed, along * 4f, Mathf.Sin(a)) * 1.5f;
            // The absolute sine repeats every half turn of its argument, so RidgeCount 7 gives 7
            // ridges around the axis; the noise term rad moves them with angle and height.
            float ridge = Mathf.Abs(Mathf.Sin(a * RidgeCount * .5f + rad));
            // The factor ranges from 1 - 0.7 * RidgeDepth in the grooves to 1 + 0.3 * RidgeDepth
            // on the crests: depth 0.2 gives 0.86 to 1.06.
            return 1f + RidgeDepth * (Mathf.Sqrt(ridge) - 0.70f);
        }

        // Catmull-Rom interpolation, used to round the corners of a tube's path.
        private static Vector3 CatmullRom(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t)
        {
            float t2 = t * t, t3 = t2 * t;
            // Uniform Catmull-Rom: t = 0 returns p1 and t = 1 returns p2, so smoothed paths still
            // pass through every original point.
            return 0.5f * (2f * p1 + (p2 - p0) * t + (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2 + (3f * p1 - p0 - 3f * p2 + p3) * t3);
        }

        private void Smooth(ref Vector3[] path, ref float[] radius)
        {
            if (Subdivide <= 1 || path.Length < 3) return;
            int n = path.Length;
            var outPath = new List<Vector3>();
            var outRad = new List<float>();
            // End segments repeat the endpoint as their outer control point; radius is
            // interpolated linearly, not along the curve.
            for (int i = 0; i < n - 1; i++)
            {
                var p0 = path[Mathf.Max(0, i - 1)];
                var p1 = path[i];
                var p2 = path[i + 1];
                var p3 = path[Mathf.Min(n - 1, i + 2)];
                for (int k = 0; k < Subdivide; k++)
                {
                    float t = (float)k / Subdivide;
                    outPath.Add(CatmullRom(p0, p1, p2, p3, t));
                    outRad.Add(Mathf.Lerp(radius[i], radius[i + 1], t));
                }
            }
            // The output holds (n - 1) * Subdivide + 1 points, since the last point is added once:
            // 4 points with Subdivide 3 become 10. Both arrays are replaced through ref, so the
            // caller works on the smoothed copies.
            outPath.Add(path[n - 1]);
            outRad.Add(radius[n - 1]);
            path = outPath.ToArray();
            radius = outRad.ToArray();
        }

        // A branch-like ring tube along a polyline, radius-tapered per station.
        public void Tube(int mat, Vector3[] path, float[] radius,
                         int sides, float uvRound = 1f, float uvLength = 2f,
                         float gnarl = 0f, int seed = 0, bool capStart = false)
        {
            if (path.Length < 2) return;
            // Smoothing happens first, so the station count, frame and caps below all use the
            // subdivided path; radius must have at least as many entries as path.
            Smooth(ref path, ref radius);
            int n = path.Length;
            if (BarkTile > 0f && (mat == BarkSlot || BarkSlot == AllSlots))
            // bark UVs: wrap count from the mean circumference, length by tile
            {
                // Wraps are the mean circumference divided by the tile size, rounded and at least
                // 1: a mean radius 0.5 with BarkTile 1 gives 3.14, so 3 wraps.
                float bend = 0f;
                foreach (float rr in radius) bend += rr;
                bend = bend / radius.Length * Mathf.PI * 2f;
                uvRound = Mathf.Max(1f, Mathf.Round(bend / BarkTile));
                uvLength = 1f / BarkTile;
            }
            var dir = (path[1] - path[0]).normalized;
            Vector3 side = Vector3.Cross(dir, Mathf.Abs(dir.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
            int start = Vertices.Count;
            float len = 0f;
            for (int i = 0; i < n; i++)
            {
                Vector3 tangent = i == 0 ? dir
                    : i == n - 1 ? (path[i] - path[i - 1]).normalized
                    : (path[i + 1] - path[i - 1]).normalized;
                // The side axis is re-projected onto each station's cross-section plane, carrying
                // the frame along the path so rings do not twist abruptly.
                side = (side - tangent * Vector3.Dot(side, tangent)).normalized;
                Vector3 other = Vector3.Cross(tangent, side);
                if (i > 0) len += (path[i] - path[i - 1]).magnitude;
                // Each ring has sides + 1 vertices; the last repeats the first position so U can
                // reach uvRound without wrapping back.
                for (int k = 0; k <= sides; k++)
                {
                    float ang = k * Mathf.PI * 2f / sides;
                    // Noise is sampled around the ring and along the accumulated length; Relief is
                    // only applied when gnarl is positive.
                    float gs = gnarl > 0f
                        ? (1f + gnarl * (Noise.Value(Mathf.Cos(ang) * 1.7f + seed, len * 3f, Mathf.Sin(ang) * 1.7f) - .5f) * 2f)
                            * Relief(ang, len, seed)
                        : 1f;
                    Vector3 cdir = side * Mathf.Cos(ang) + other * Mathf.Sin(ang);
                    Vertices.Add(path[i] + cdir * radius[i] * gs);
                    Uvs.Add(new Vector2((float)k / sides * uvRound, len * uvLength));
                }
            }
            for (int i = 0; i < n - 1; i++)
                for (int k = 0; k < sides; k++)
                {
                    int p = start + i * (sides + 1) + k, q = p + sides + 1;
                    Tri(mat, p, q, p + 1);
                    Tri(mat, p + 1, q, q + 1);
                }
            // pointed end caps along the outgoing direction
            Vector3 outward = (path[n - 1] - path[n - 2]).normalized;
            // The end cap's point lies 0.8 of the last radius beyond the final station; the start
            // cap, when requested, lies 0.5 of the first radius behind the first station with
            // reversed winding.
            Cap(mat, start + (n - 1) * (sides + 1), sides,
                path[n - 1] + outward * radius[n - 1] * 0.8f, len * uvLength, radius[n - 1] * 0.8f * uvLength, false);
            if (capStart)
                Cap(mat, start, sides,
                    path[0] - dir * radius[0] * .5f, 0f, -radius[0] * .5f * uvLength, true);
        }

        private void Cap(int mat, int ring, int sides, Vector3 tip, float v, float dv, bool reverse)
        {
            for (int k = 0; k < sides; k++)
            {
                // Every ring edge gets its own tip vertex, so each tip can take the U midway
                // between its two ring vertices; this reads ring + k + 1, which exists because
                // rings carry sides + 1 vertices.
                int c = Vertices.Count;
                Vertices.Add(tip);
                Uvs.Add(new Vector2((Uvs[ring + k].x + Uvs[ring + k + 1].x) * .5f, v + dv));
                if (reverse) Tri(mat, ring + k, ring + k + 1, c);
                else Tri(mat, ring + k, c, ring + k + 1);
            }
        }

        // A body of revolution: profile points are (radius, height) around
        // the Y axis at center; the last profile ring is closed by a flat disk.
        public void Lathe(int mat, Vector3 center, Vector2[] profile, int sides,
                          float uvRound, float rough, int seed, float angleOffset = 0f)
        {
            // bark UVs: wrap count from the mean circumference, length by tile
            float barkV = 1f;
            if (BarkTile > 0f && (mat == BarkSlot || BarkSlot == AllSlots))
            {
                // Same wrap rule as Tube, using the mean profile radius as the mean circumference
                // source.
                float arc = 0f;
                foreach (var p in profile) arc += p.x;
                uvRound = Mathf.Max(1f, Mathf.Round(arc / profile.Length * Mathf.PI * 2f / BarkTile));
                barkV = 1f / BarkTile;
            }
            int start = Vertices.Count;
            float prof = 0f;
            for (int j = 0; j < profile.Length; j++)
            {
                // V follows distance along the profile polyline, so uneven profile spacing does
                // not stretch the texture.
                if (j > 0) prof += (profile[j] - profile[j - 1]).magnitude;
                for (int i = 0; i <= sides; i++)
                {
                    float ang = i * Mathf.PI * 2f / sides + angleOffset;
                    float gs = rough > 0f
                        ? (1f + rough * (Noise.Value(Mathf.Cos(ang) * 2f + seed, profile[j].y * 4f, Mathf.Sin(ang) * 2f) - .5f) * 2f)
                            * Relief(ang, profile[j].y, seed)
                        : 1f;
                    float rr = profile[j].x * gs;
                    // Angles map to x by sine and z by cosine, so angle zero points along +Z; the
                    // roughness noise is sampled at the profile height.
                    Vertices.Add(center + new Vector3(Mathf.Sin(ang) * rr, profile[j].y, Mathf.Cos(ang) * rr));
                    Uvs.Add(new Vector2((float)i / sides * uvRound, prof * barkV));
                }
            }
            for (int j = 0; j < profile.Length - 1; j++)
                for (int i = 0; i < sides; i++)
                {
                    int a = start + j * (sides + 1) + i, b = a + sides + 1;
                    Tri(mat, a, b, a + 1);
                    Tri(mat, a + 1, b, b + 1);
                }
            // close the top ring with a planar-mapped disk
            int lastRing = start + (profile.Length - 1) * (sides + 1);
            // The disk is mapped from its x and z coordinates, including center, at 1 / BarkTile
            // when bark tiling is set and 0.8 otherwise.
            float uvPlane = BarkTile > 0f ? 1f / BarkTile : 0.8f;
            int disk = Vertices.Count;
            Vector3 corner = center + Vector3.up * profile[profile.Length - 1].y;
            Vertices.Add(corner);
            Uvs.Add(new Vector2(corner.x, corner.z) * uvPlane);
            // The rim repeats the last ring's positions as new vertices so the disk keeps planar
            // UVs separate from the side UVs.
            int rim = Vertices.Count;
            for (int i = 0; i <= sides; i++)
            {
                Vector3 v = Vertices[lastRing + i];
                Vertices.Add(v);
                Uvs.Add(new Vector2(v.x, v.z) * uvPlane);
            }
            for (int i = 0; i < sides; i++)
                Tri(mat, rim + i, disk, rim + i + 1);
        }
    }
}
