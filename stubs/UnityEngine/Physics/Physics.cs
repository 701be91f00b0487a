// Stands in for Unity's Physics queries and RaycastHit: there is no physics engine; each query is
// answered geometrically against the colliders that exist (enabled, in active GameObjects, on a layer
// of the mask), their world shapes read from their transforms at the moment of the query.
using System;
using System.Collections.Generic;

namespace UnityEngine;

public enum QueryTriggerInteraction
{
    UseGlobal,
    Ignore,
    Collide
}

public struct RaycastHit
{
    public Vector3 point { get; set; }
    public Vector3 normal { get; set; }
    public float distance { get; set; }
    public Collider collider { get; set; }
    public Transform transform => collider != null ? collider.transform : null;
}

public static class Physics
{
    // Every layer but 2, "Ignore Raycast".
    public const int DefaultRaycastLayers = ~(1 << 2);
    public const int AllLayers = ~0;

    private static readonly HashSet<(Collider, Collider)> ignored = new HashSet<(Collider, Collider)>();
    private static readonly List<RaycastHit> hits = new List<RaycastHit>();
    private static readonly List<Collider> overlaps = new List<Collider>();
    private static readonly Vector3[] single = new Vector3[1];

    public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

    // The ground's height under a point, which the game's world gives; bodies with a collider rest on
    // it (on nothing while it is unset).
    public static Func<Vector3, float> Ground { get; set; }

    // Mesh colliders report the back faces of their triangles too when set.
    public static bool queriesHitBackfaces { get; set; }

    // Shapes are read from the transforms at each query, so there is nothing to bring up to date.
    public static void SyncTransforms()
    {
    }

    // Kept as pairs, which touch without a collision; the queries do not read them.
    public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
    {
        if (ignore)
        {
            ignored.Add((collider1, collider2));
        }
        else
        {
            ignored.Remove((collider1, collider2));
            ignored.Remove((collider2, collider1));
        }
    }

    public static bool GetIgnoreCollision(Collider collider1, Collider collider2) =>
        ignored.Contains((collider1, collider2)) || ignored.Contains((collider2, collider1));

    public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity,
        int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
        int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        First(Cast(Point(origin), 0f, direction, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);

    public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity,
        int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Cast(Point(origin), 0f, direction, maxDistance, layerMask, queryTriggerInteraction, true).ToArray();

    public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity,
        int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Fill(Cast(Point(origin), 0f, direction, maxDistance, layerMask, queryTriggerInteraction, true), results);

    // The single-hit casts skip colliders the shape already touches at its start; the All and NonAlloc
    // casts report them with distance 0, point zero and the normal against the direction.
    public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
        int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        First(Cast(Point(origin), radius, direction, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);

    public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = Mathf.Infinity,
        int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Cast(Point(origin), radius, direction, maxDistance, layerMask, queryTriggerInteraction, true).ToArray();

    public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity,
        int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Fill(Cast(Point(origin), radius, direction, maxDistance, layerMask, queryTriggerInteraction, true), results);

    // A capsule sweeps as a row of spheres of its radius along its axis.
    public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, out RaycastHit hitInfo,
        float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        float length = Vector3.Distance(point1, point2);
        int n = Math.Min(64, (int)MathF.Ceiling(length / Mathf.Max(radius, 0.01f)) + 1);
        var from = new Vector3[n];
        for (int i = 0; i < n; i++) from[i] = Vector3.Lerp(point1, point2, n > 1 ? i / (n - 1f) : 0f);
        return First(Cast(from, radius, direction, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);
    }

    // A box sweeps as a grid of spheres as thick as its thinnest side, so its edges are rounded.
    public static int BoxCastNonAlloc(Vector3 center, Vector3 halfExtents, Vector3 direction, RaycastHit[] results, Quaternion orientation,
        float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        float r = Mathf.Max(Mathf.Min(halfExtents.x, Mathf.Min(halfExtents.y, halfExtents.z)), 0.01f);
        var count = new int[3];
        for (int i = 0; i < 3; i++) count[i] = Math.Min(8, Math.Max(1, (int)MathF.Ceiling((halfExtents[i] - r) * 2f / r) + 1));
        var from = new List<Vector3>();
        for (int x = 0; x < count[0]; x++)
            for (int y = 0; y < count[1]; y++)
                for (int z = 0; z < count[2]; z++)
                {
                    var local = new Vector3(Spread(x, count[0], halfExtents.x - r), Spread(y, count[1], halfExtents.y - r),
                        Spread(z, count[2], halfExtents.z - r));
                    from.Add(center + orientation * local);
                }
        return Fill(Cast(from.ToArray(), r, direction, maxDistance, layerMask, queryTriggerInteraction, true), results);
    }

    public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Overlap(position, radius, layerMask, queryTriggerInteraction).ToArray();

    public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers,
        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Fill(Overlap(position, radius, layerMask, queryTriggerInteraction), results);

    public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers,
        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Overlap(position, radius, layerMask, queryTriggerInteraction).Count > 0;

    // Enabled (EngineLoop.Find gives only those in active GameObjects), on a layer of the mask;
    // triggers unless told to ignore them.
    private static bool Counts(Collider c, int layerMask, QueryTriggerInteraction q) =>
        c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0
        && !(c.isTrigger && q == QueryTriggerInteraction.Ignore);

    private static List<Collider> Overlap(Vector3 position, float radius, int layerMask, QueryTriggerInteraction q)
    {
        overlaps.Clear();
        foreach (Collider c in EngineLoop.Find<Collider>())
        {
            if (Counts(c, layerMask, q) && (c.Closest(position) - position).sqrMagnitude <= radius * radius) overlaps.Add(c);
        }
        return overlaps;
    }

    // One hit per collider for spheres of the radius (0: rays) moved from the given points, nearest
    // first. A collider touched at the start gives distance 0, or is left out when starts is false.
    private static List<RaycastHit> Cast(Vector3[] from, float radius, Vector3 direction, float maxDistance, int layerMask,
        QueryTriggerInteraction q, bool starts)
    {
        hits.Clear();
        Vector3 d = direction.normalized;
        foreach (Collider c in EngineLoop.Find<Collider>())
        {
            if (!Counts(c, layerMask, q)) continue;
            RaycastHit best = default;
            bool any = false;
            foreach (Vector3 o in from)
            {
                bool got = radius > 0f ? c.SphereCast(o, d, radius, maxDistance, out RaycastHit h) : c.RayCast(o, d, maxDistance, out h);
                if (!got) continue;
                if (radius > 0f && h.distance == 0f && !starts)
                {
                    any = false;
                    break;
                }
                if (!any || h.distance < best.distance)
                {
                    best = h;
                    any = true;
                }
            }
            if (any) hits.Add(best);
        }
        hits.Sort((a, b) => a.distance.CompareTo(b.distance));
        return hits;
    }

    private static Vector3[] Point(Vector3 origin)
    {
        single[0] = origin;
        return single;
    }

    private static float Spread(int i, int count, float half) => count > 1 ? -half + 2f * half * i / (count - 1) : 0f;

    private static bool First(List<RaycastHit> found, out RaycastHit hitInfo)
    {
        hitInfo = found.Count > 0 ? found[0] : default;
        return found.Count > 0;
    }

    private static int Fill<T>(List<T> found, T[] results)
    {
        int n = Math.Min(found.Count, results.Length);
        found.CopyTo(0, results, 0, n);
        return n;
    }
}
