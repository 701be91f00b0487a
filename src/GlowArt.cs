/*
 * Builds shared procedural meshes whose transparency comes from vertex colours instead of
 * lighting. Column and Quad are created once and cached; Dome builds a new mesh on every call and
 * reports its grid size so callers can address its vertices. All three use the same grid layout,
 * in which each row repeats its first vertex at the seam and each cell is emitted with both
 * windings so it shows from either side.
 */
using System.Collections.Generic;

using UnityEngine;

namespace LoreAccurateDemigods;

// Shared shapes for the heaven scenes. Column is a vertical cylinder carrying
// its own fade — 8 rings, opaque at the ground, gone up top, no lighting
// involved.

internal static class GlowArt
{
    private static Mesh column, quad, dome;

    public static Mesh Column()
    {
        if (column != null) return column;
        var v = new List<Vector3>();
        var c = new List<Color>();
        var t = new List<int>();
        const int rings = 8, sides = 32;
        // Nine vertex rings of 33 vertices each, from height 0 to 1 with radius 0.5; alpha falls
        // off as (1 - y)^2, so at half height it is already 0.25.
        for (int r = 0; r <= rings; r++)
        {
            float y = (float)r / rings;
            for (int s = 0; s <= sides; s++)
            {
                float a = s * Mathf.PI * 2f / sides;
                v.Add(new Vector3(Mathf.Cos(a) * 0.5f, y, Mathf.Sin(a) * 0.5f));
                c.Add(new Color(1f, 1f, 1f, (1f - y) * (1f - y)));
            }
        }
        for (int r = 0; r < rings; r++)
            for (int s = 0; s < sides; s++)
            {
                // a is a cell's lower-left vertex and b is the one directly above; the row stride
                // is sides + 1 because the seam vertex is duplicated.
                int a = r * (sides + 1) + s, b = a + sides + 1;
                t.Add(a); t.Add(b); t.Add(a + 1);
                t.Add(a + 1); t.Add(b); t.Add(b + 1);
                // The second pair of triangles repeats the cell with reversed winding, so
                // back-face culling never hides either side.
                t.Add(a); t.Add(a + 1); t.Add(b);
                t.Add(a + 1); t.Add(b + 1); t.Add(b);
            }
        column = new Mesh();
        column.SetVertices(v);
        column.SetColors(c);
        column.SetTriangles(t, 0);
        column.RecalculateBounds();
        return column;
    }

    // 1x1 quad in XY, radially faded.
    public static Mesh Quad()
    {
        if (quad != null) return quad;
        var v = new List<Vector3>();
        var c = new List<Color>();
        var t = new List<int>();
        const int n = 8;
        for (int y = 0; y <= n; y++)
            for (int x = 0; x <= n; x++)
            {
                float u = x / (float)n - 0.5f, w = y / (float)n - 0.5f;
                v.Add(new Vector3(u, w, 0f));
                // Alpha is 1 at the centre and reaches zero at a radius of 0.625, so the middles
                // of the edges (0.5 away) keep 0.2 alpha and the corners are fully clear.
                float f = Mathf.Clamp01(1f - Mathf.Sqrt(u * u + w * w) * 1.6f);
                c.Add(new Color(1f, 1f, 1f, f));
            }
        for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                int a = y * (n + 1) + x, b = a + n + 1;
                t.Add(a); t.Add(b); t.Add(a + 1);
                t.Add(a + 1); t.Add(b); t.Add(b + 1);
                t.Add(a); t.Add(a + 1); t.Add(b);
                t.Add(a + 1); t.Add(b + 1); t.Add(b);
            }
        quad = new Mesh();
        quad.SetVertices(v);
        quad.SetColors(c);
        quad.SetTriangles(t, 0);
        quad.RecalculateBounds();
        return quad;
    }

    /// <summary>
    /// Builds a unit hemisphere from rim to pole without vertex colours; vertex (r, s) has index r
    /// * (sides + 1) + s, which is why the grid sizes are passed out.
    /// </summary>
    public static Mesh Dome(out int rows, out int sides)
    {
        rows = 14;
        sides = 40;
        var m = new Mesh();
        var v = new List<Vector3>();
        var t = new List<int>();
        for (int r = 0; r <= rows; r++)
        {
            float lat = r / (float)rows * Mathf.PI * 0.5f;        // 0 at the rim, 90 at the top
            for (int s = 0; s <= sides; s++)
            {
                float ang = s * Mathf.PI * 2f / sides;
                v.Add(new Vector3(Mathf.Cos(lat) * Mathf.Cos(ang), Mathf.Sin(lat), Mathf.Cos(lat) * Mathf.Sin(ang)));
            }
        }
        for (int r = 0; r < rows; r++)
            for (int s = 0; s < sides; s++)
            {
                int a = r * (sides + 1) + s, b = a + sides + 1;
                t.Add(a); t.Add(b); t.Add(a + 1);
                t.Add(a + 1); t.Add(b); t.Add(b + 1);
                t.Add(a); t.Add(a + 1); t.Add(b);     // segments are thin wall —
                t.Add(a + 1); t.Add(b + 1); t.Add(b);    // both faces, never culled away
            }
        m.SetVertices(v);
        m.SetTriangles(t, 0);
        m.RecalculateBounds();
        // Marked dynamic since the caller is handed a fresh mesh whose vertices it may rewrite.
        m.MarkDynamic();
        return m;
    }
}
