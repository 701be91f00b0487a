// Stands in for Unity's built-in primitive meshes, for GameObject.CreatePrimitive: a unit cube, a
// sphere of diameter 1 and a cylinder of diameter 1 and height 2, centred on the origin.
using System;
using System.Collections.Generic;

namespace UnityEngine;

internal static class Primitives
{
    public static Mesh Make(PrimitiveType type)
    {
        var v = new List<Vector3>();
        var n = new List<Vector3>();
        var uv = new List<Vector2>();
        var tri = new List<int>();
        if (type == PrimitiveType.Cube)
        {
            Vector3[] axes = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
            foreach (Vector3 normal in axes)
            {
                // Two edges across the face; b follows from the normal and a, so the face winds clockwise seen from outside.
                Vector3 a = Mathf.Abs(normal.y) > 0.5f ? Vector3.right : Vector3.up;
                Vector3 b = Vector3.Cross(normal, a);
                Quad(v, n, uv, tri, normal * 0.5f, a * 0.5f, b * 0.5f, normal);
            }
        }
        else if (type == PrimitiveType.Sphere)
        {
            const int rings = 16, sides = 24;
            for (int r = 0; r <= rings; r++)
            {
                float lat = Mathf.PI * r / rings;
                for (int s = 0; s <= sides; s++)
                {
                    float lon = 2f * Mathf.PI * s / sides;
                    var dir = new Vector3(Mathf.Sin(lat) * Mathf.Cos(lon), Mathf.Cos(lat), Mathf.Sin(lat) * Mathf.Sin(lon));
                    v.Add(dir * 0.5f);
                    n.Add(dir);
                    uv.Add(new Vector2((float)s / sides, 1f - (float)r / rings));
                }
            }
            Grid(tri, 0, rings, sides);
        }
        else
        {
            // Every type other than Cube and Sphere ends up here, so Capsule, Plane and Quad also
            // come out as this cylinder (the mesh is still named after the type asked for); Unity
            // builds a separate mesh for each of these.
            const int sides = 24;
            for (int r = 0; r <= 1; r++)
            {
                for (int s = 0; s <= sides; s++)
                {
                    float lon = 2f * Mathf.PI * s / sides;
                    var dir = new Vector3(Mathf.Cos(lon), 0f, Mathf.Sin(lon));
                    v.Add(dir * 0.5f + Vector3.up * (1f - 2f * r));
                    n.Add(dir);
                    uv.Add(new Vector2((float)s / sides, 1f - r));
                }
            }
            Grid(tri, 0, 1, sides);
            foreach (float y in new[] { 1f, -1f })
            {
                int centre = v.Count;
                v.Add(new Vector3(0f, y, 0f));
                n.Add(new Vector3(0f, y, 0f));
                uv.Add(new Vector2(0.5f, 0.5f));
                for (int s = 0; s <= sides; s++)
                {
                    float lon = 2f * Mathf.PI * s / sides;
                    v.Add(new Vector3(Mathf.Cos(lon) * 0.5f, y, Mathf.Sin(lon) * 0.5f));
                    n.Add(new Vector3(0f, y, 0f));
                    uv.Add(new Vector2(0.5f + Mathf.Cos(lon) * 0.5f, 0.5f + Mathf.Sin(lon) * 0.5f));
                }
                for (int s = 0; s < sides; s++)
                {
                    if (y > 0f) tri.AddRange(new[] { centre, centre + s + 2, centre + s + 1 });
                    else tri.AddRange(new[] { centre, centre + s + 1, centre + s + 2 });
                }
            }
        }
        var mesh = new Mesh { name = type.ToString() };
        mesh.vertices = v.ToArray();
        mesh.normals = n.ToArray();
        mesh.uv = uv.ToArray();
        mesh.triangles = tri.ToArray();
        mesh.RecalculateBounds();
        return mesh;
    }

    private static void Quad(List<Vector3> v, List<Vector3> n, List<Vector2> uv, List<int> tri, Vector3 centre, Vector3 a, Vector3 b, Vector3 normal)
    {
        int start = v.Count;
        v.Add(centre - a - b);
        v.Add(centre + a - b);
        v.Add(centre + a + b);
        v.Add(centre - a + b);
        for (int i = 0; i < 4; i++) n.Add(normal);
        uv.Add(new Vector2(0f, 0f));
        uv.Add(new Vector2(1f, 0f));
        uv.Add(new Vector2(1f, 1f));
        uv.Add(new Vector2(0f, 1f));
        tri.AddRange(new[] { start, start + 1, start + 2, start, start + 2, start + 3 });
    }

    /// Triangles between rows of (columns + 1) vertices, wound clockwise seen from outside.
    private static void Grid(List<int> tri, int start, int rows, int columns)
    {
        for (int r = 0; r < rows; r++)
        {
            for (int c = 0; c < columns; c++)
            {
                int i = start + r * (columns + 1) + c, below = i + columns + 1;
                tri.AddRange(new[] { i, i + 1, below, i + 1, below + 1, below });
            }
        }
    }
}
