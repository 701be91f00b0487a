/*
 * Dries patches of sea in two shapes: timed rectangular corridors and keyed circular domes, both
 * shown with mist. Depth turns a position into a 0 to 1 dryness weight taken from the strongest
 * active shape. Inside treats any weight above one half as dry, and the Harmony patches use it to
 * hide water from floating objects, characters and fish. Tick must be called repeatedly; it
 * expires corridors, watches for surfaces coming into reach and calls Rebuild when needed. Rebuild
 * swaps each touched surface mesh for a copy with sunk vertices and restores the original once no
 * shape reaches it.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace LoreAccurateDemigods;

/// <summary>
/// A dry path or ring through the sea. Only the water SURFACE mesh is cut, sunk below the
/// ground height so the bed shows through; ground and creature code that checks liquid
/// level or depth is told the spot is dry.
/// </summary>
internal static class WaterHoles
{
    /// <summary>
    /// Rectangular strip centred on Center, running along Forward, with Right as its horizontal
    /// perpendicular; it expires when Time.time reaches Until.
    /// </summary>
    private class Corridor
    {
        public int Id;
        public Vector3 Center, Forward, Right;
        public float Until;
        public GameObject Fx;
    }

    private class Dome
    {
        public Object Key;
        public Vector3 Center;
        public float Radius;
        public GameObject Fx;
        /// <summary>
        /// Takes a sea level but returns Radius whatever that level is.
        /// </summary>
        public float SurfaceRadius(float level) => Radius;
    }

    /// <summary>
    /// Per-surface record: the mesh to restore, the editable copy shown instead, the uncut vertices
    /// and a reusable buffer for the sunk ones.
    /// </summary>
    private class Cut
    {
        public MeshFilter Filter;
        public Mesh Original, Copy;
        public Vector3[] Base, Work;
    }

    /// <summary>
    /// Metres over which dryness fades from full to none at each border, shared by Depth and
    /// Touches.
    /// </summary>
    private const float Edge = 3f;
    private const float SunkBelow = 10f;

    private static readonly List<Corridor> corridors = new List<Corridor>();
    private static readonly List<Dome> domes = new List<Dome>();
    /// <summary>
    /// Keyed by MeshFilter, so each surface is copied at most once however many shapes touch it.
    /// </summary>
    private static readonly Dictionary<MeshFilter, Cut> cuts = new Dictionary<MeshFilter, Cut>();
    private static bool dirty;
    /// <summary>
    /// Limits the scan in Tick for newly reachable surfaces to once a second.
    /// </summary>
    private static float nextScan;

    public static bool Any => corridors.Count > 0 || domes.Count > 0;

    public static void AddDome(Object key, Vector3 center, float radius)
    {
        // Replaces any dome under the same key instead of stacking a second one.
        RemoveDome(key);
        var dome = new Dome { Key = key, Center = center, Radius = radius };
        dome.Fx = DomeFx(dome);
        domes.Add(dome);
        dirty = true;
    }

    public static void RemoveDome(Object key)
    {
        // Walks backwards so RemoveAt skips nothing. The casts compare plain references rather
        // than Unity's overloaded equality, so only this exact key matches, even after it was
        // destroyed.
        for (int i = domes.Count - 1; i >= 0; i--)
            if ((object)domes[i].Key == (object)key)
            {
                if (domes[i].Fx != null)
                    Object.Destroy(domes[i].Fx);
                domes.RemoveAt(i);
                dirty = true;
            }
    }

    public static void Open(int id, Vector3 center, Vector3 forward)
    {
        forward.y = 0f;
        forward.Normalize();
        // Cross(up, forward) gives the right-hand side in Unity's axes: forward (0,0,1) yields
        // right (1,0,0).
        var corridor = new Corridor
        {
            Id = id,
            Center = center,
            Forward = forward,
            Right = Vector3.Cross(Vector3.up, forward),
            Until = Time.time + Plugin.PartDuration.Value,
        };
        corridor.Fx = CorridorFx(corridor);
        corridors.Add(corridor);
        // Corridors are appended, so index 0 is the oldest. The oldest are dropped until the count
        // fits PartMax; with a cap of zero, even the new corridor goes.
        while (corridors.Count > Plugin.PartMax.Value)
            Remove(corridors[0]);
        dirty = true;
    }

    private static void Remove(Corridor corridor)
    {
        if (corridor.Fx != null)
            Object.Destroy(corridor.Fx);
        corridors.Remove(corridor);
        dirty = true;
    }

    private static float HalfLength => Plugin.PartLength.Value * 0.5f;
    private static float HalfWidth => Plugin.PartWidth.Value * 0.5f;

    /// <summary>
    /// Returns the strongest weight at p, ignoring height. For a corridor, each axis ramps from 0
    /// at the border to 1 at Edge metres inside, and the smaller axis wins: with HalfWidth 5, a
    /// point 4 m aside near mid-length gives 1/3. For a dome, the weight is 1 within Radius and
    /// falls to 0 at Radius plus Edge: radius 10 at 11.5 m gives (13 - 11.5) / 3 = 0.5.
    /// </summary>
    private static float Depth(Vector3 p)
    {
        float depth = 0f;
        foreach (var c in corridors)
        {
            var local = p - c.Center;
            float along = HalfLength - Mathf.Abs(Vector3.Dot(local, c.Forward));
            float across = HalfWidth - Mathf.Abs(Vector3.Dot(local, c.Right));
            float d = Mathf.Min(Mathf.Clamp01(along / Edge), Mathf.Clamp01(across / Edge));
            if (d > depth)
                depth = d;
        }
        foreach (var dome in domes)
        {
            float d = Vector2.Distance(new Vector2(p.x, p.z), new Vector2(dome.Center.x, dome.Center.z));
            float f = Mathf.Clamp01((dome.Radius + Edge - d) / Edge);
            if (f > depth)
                depth = f;
        }
        return depth;
    }

    /// <summary>
    /// Dry means more than 1.5 m inside both borders of a corridor, or nearer than Radius plus 1.5
    /// to a dome's centre.
    /// </summary>
    public static bool Inside(Vector3 p) => Any && Depth(p) > 0.5f;

    public static void Tick()
    {
        // With no shapes and nothing left to restore, there is no work to do.
        if (!Any && cuts.Count == 0)
            return;
        // Backwards because Remove takes the entry out of the list; each removal also marks the
        // meshes for rebuild.
        for (int i = corridors.Count - 1; i >= 0; i--)
            if (Time.time >= corridors[i].Until)
                Remove(corridors[i]);
        // Requests a rebuild as soon as one surface without a cut lies within reach.
        if (Time.time >= nextScan && !Plugin.Headless)
        {
            nextScan = Time.time + 1f;
            foreach (WaterVolume volume in WaterVolume.Instances)
            {
                var filter = volume != null && volume.m_waterSurface != null
                    ? volume.m_waterSurface.GetComponent<MeshFilter>()
                    : null;
                if (filter != null && !cuts.ContainsKey(filter) && Touches(volume.m_waterSurface.bounds))
                {
                    dirty = true;
                    break;
                }
            }
        }
        if (dirty)
        {
            dirty = false;
            if (!Plugin.Headless)
                Rebuild();
        }
    }

    /// <summary>
    /// Horizontal-only test of whether any shape can reach the bounds. Expand adds to the full
    /// size, so the box grows 3 m per side and becomes effectively unlimited in height. A corridor
    /// reaches as far as half its diagonal, so its turn does not matter. A dome reaches Radius plus
    /// Edge, where its weight hits zero.
    /// </summary>
    private static bool Touches(Bounds bounds)
    {
        bounds.Expand(new Vector3(6f, 1000f, 6f));
        float reach = Mathf.Sqrt(HalfLength * HalfLength + HalfWidth * HalfWidth);
        foreach (var c in corridors)
        {
            // Probing at the box's own height keeps the distance purely horizontal.
            var near = bounds.ClosestPoint(new Vector3(c.Center.x, bounds.center.y, c.Center.z));
            if (Vector2.Distance(new Vector2(near.x, near.z), new Vector2(c.Center.x, c.Center.z)) <= reach)
                return true;
        }
        foreach (var dome in domes)
        {
            var near = bounds.ClosestPoint(new Vector3(dome.Center.x, bounds.center.y, dome.Center.z));
            if (Vector2.Distance(new Vector2(near.x, near.z), new Vector2(dome.Center.x, dome.Center.z)) <= dome.Radius + Edge)
                return true;
        }
        return false;
    }

    /// <summary>Dry-ring walls: a mist ring at sea level and a light two metres above the centre.</summary>
    private static GameObject DomeFx(Dome dome)
    {
        // Headless runs get no effect object; the removal code accepts a null Fx.
        if (Plugin.Headless)
            return null;
        float level = NjordWave.SeaLevel(dome.Center);
        float r = dome.SurfaceRadius(level);
        var root = new GameObject("njord_dry_dome");
        root.transform.position = new Vector3(dome.Center.x, level, dome.Center.z);
        if (r > 1f)
        {
            var go = new GameObject("dome_mist");
            // Kept inactive while configured, so the particles start only after every setting is
            // in place.
            go.SetActive(false);
            go.transform.SetParent(root.transform, false);
            // Lays the circle emitter, which lies in its local XY plane, flat on the water.
            go.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            var ps = go.AddComponent<ParticleSystem>();
            var main = ps.main;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.4f, 2.6f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.5f, 2f);
            main.startSize = new ParticleSystem.MinMaxCurve(2f, 4f);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.85f, 0.92f, 0.95f, 0.4f), new Color(1f, 1f, 1f, 0.55f));
            main.gravityModifier = new ParticleSystem.MinMaxCurve(-0.05f);
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 300;
            var emission = ps.emission;
            // Rate follows ring size but stays between 30 and 120: radius 10 gives 30, radius 40
            // gives 80, and radius 100 is held at 120.
            emission.rateOverTime = new ParticleSystem.MinMaxCurve(Mathf.Clamp(r * 2f, 30f, 120f));
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = r;
            // Zero thickness emits only from the rim, forming a wall rather than a filled disc.
            shape.radiusThickness = 0f;
            go.GetComponent<ParticleSystemRenderer>().sharedMaterial = DustCloud.PuffMaterial;
            go.SetActive(true);
        }
        var lightGo = new GameObject("dome_light");
        lightGo.transform.SetParent(root.transform, false);
        // Set in world space after parenting, so the height comes from the dome centre, not the
        // sea-level root.
        lightGo.transform.position = dome.Center + Vector3.up * 2f;
        var light = lightGo.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = new Color(0.55f, 0.8f, 1f);
        light.range = 8f;
        light.intensity = 1.2f;
        light.shadows = LightShadows.None;
        return root;
    }

    /// <summary>
    /// First restores the original mesh for each cut whose surface is gone or out of reach, and
    /// destroys its copy. This also runs when no shapes remain, which is how the sea returns.
    /// </summary>
    private static void Rebuild()
    {
        var remove = new List<MeshFilter>();
        foreach (var kv in cuts)
            if (kv.Key == null || !Touches(kv.Key.GetComponent<Renderer>().bounds))
                remove.Add(kv.Key);
        foreach (var filter in remove)
        {
            var cut = cuts[filter];
            if (filter != null)
                filter.sharedMesh = cut.Original;
            Object.Destroy(cut.Copy);
            cuts.Remove(filter);
        }
        if (!Any || ZoneSystem.instance == null)
            return;
        foreach (WaterVolume volume in WaterVolume.Instances)
        {
            if (volume == null || volume.m_waterSurface == null || !Touches(volume.m_waterSurface.bounds))
                continue;
            var filter = volume.m_waterSurface.GetComponent<MeshFilter>();
            if (filter == null || filter.sharedMesh == null)
                continue;
            // On first contact, a dynamic clone is shown instead, and the uncut vertices are kept
            // as Base so cuts never accumulate across rebuilds.
            if (!cuts.TryGetValue(filter, out var cut))
            {
                var copy = Object.Instantiate(filter.sharedMesh);
                copy.MarkDynamic();
                cut = new Cut
                {
                    Filter = filter,
                    Original = filter.sharedMesh,
                    Copy = copy,
                    Base = filter.sharedMesh.vertices,
                };
                cut.Work = new Vector3[cut.Base.Length];
                filter.sharedMesh = copy;
                cuts[filter] = cut;
            }
            var t = filter.transform;
            for (int i = 0; i < cut.Base.Length; i++)
            {
                var world = t.TransformPoint(cut.Base[i]);
                float depth = Depth(world);
                if (depth > 0f)
                {
                    float sinkTo = ZoneSystem.instance.GetGroundHeight(world) - SunkBelow;
                    // Lerps toward ground minus SunkBelow by the weight, never raising a vertex.
                    // With the surface at 30 and ground at 25, the target is 15: weight 0.5 gives
                    // 22.5. With ground at 45, the target is 35, so the vertex stays at 30.
                    world.y = Mathf.Lerp(world.y, Mathf.Min(world.y, sinkTo), depth);
                    cut.Work[i] = t.InverseTransformPoint(world);
                }
                else
                    cut.Work[i] = cut.Base[i];
            }
            // Vertices outside every shape were copied from Base, so they return to their uncut
            // positions.
            cut.Copy.vertices = cut.Work;
            cut.Copy.RecalculateBounds();
            // Keeps the centre but adds 400 to the height, stretching the box 200 m above and
            // below.
            const float pad = 400f;
            cut.Copy.bounds = new Bounds(cut.Copy.bounds.center,
                cut.Copy.bounds.size + Vector3.up * pad);
        }
    }

    /// <summary>
    /// The root faces Forward, so local X is the corridor's right and local Z runs along its
    /// length.
    /// </summary>
    private static GameObject CorridorFx(Corridor corridor)
    {
        if (Plugin.Headless)
            return null;
        var root = new GameObject("njord_parted_sea");
        float level = NjordWave.SeaLevel(corridor.Center);
        root.transform.position = new Vector3(corridor.Center.x, level, corridor.Center.z);
        root.transform.rotation = Quaternion.LookRotation(corridor.Forward);
        foreach (float side in new[] { -1f, 1f })
        {
            var go = new GameObject("wall_mist");
            go.SetActive(false);
            go.transform.SetParent(root.transform, false);
            // One wall sits on each long border, HalfWidth to either side.
            go.transform.localPosition = Vector3.right * side * HalfWidth;
            var ps = go.AddComponent<ParticleSystem>();
            var main = ps.main;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.2f, 2.2f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(1f, 3f);
            main.startSize = new ParticleSystem.MinMaxCurve(1.5f, 3.5f);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.85f, 0.92f, 0.95f, 0.45f), new Color(1f, 1f, 1f, 0.6f));
            main.gravityModifier = new ParticleSystem.MinMaxCurve(0.2f);
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 400;
            var emission = ps.emission;
            emission.rateOverTime = new ParticleSystem.MinMaxCurve(70f);
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            // Thin across and stretched over the full corridor length.
            shape.scale = new Vector3(0.5f, 0.2f, HalfLength * 2f);
            go.GetComponent<ParticleSystemRenderer>().sharedMaterial = DustCloud.PuffMaterial;
            go.SetActive(true);
        }
        return root;
    }

    // Floating objects read the liquid level; hide corridors and domes from them.
    [HarmonyPatch(typeof(Floating), nameof(Floating.GetLiquidLevel))]
    private static class Floating_GetLiquidLevel_Patch
    {
        /// <summary>
        /// A level of -10000 puts the surface far below any queried point.
        /// </summary>
        private static void Postfix(Vector3 p, ref float __result)
        {
            if (Any && Inside(p))
                __result = -10000f;
        }
    }

    [HarmonyPatch(typeof(Floating), nameof(Floating.IsUnderWater))]
    private static class Floating_IsUnderWater_Patch
    {
        private static void Postfix(Vector3 p, ref bool __result)
        {
            // Only a true result is overridden; none is ever turned on.
            if (__result && Any && Inside(p))
                __result = false;
        }
    }

    /// <summary>Characters standing in a dry spot get no water level.</summary>
    [HarmonyPatch(typeof(Character), nameof(Character.SetLiquidLevel))]
    private static class Character_SetLiquidLevel_Patch
    {
        /// <summary>
        /// Changes the level before the original stores it; other liquid types pass through
        /// unchanged.
        /// </summary>
        private static void Prefix(Character __instance, ref float level, LiquidType type)
        {
            if (Any && type == LiquidType.Water && Inside(__instance.transform.position))
                level = -10000f;
        }
    }

    [HarmonyPatch(typeof(Fish), nameof(Fish.SetLiquidLevel))]
    private static class Fish_SetLiquidLevel_Patch
    {
        private static void Prefix(Fish __instance, ref float level, LiquidType type)
        {
            if (Any && type == LiquidType.Water && Inside(__instance.transform.position))
                level = -10000f;
        }
    }

    [HarmonyPatch(typeof(Floating), nameof(Floating.SetLiquidLevel))]
    private static class Floating_SetLiquidLevel_Patch
    {
        private static void Prefix(Floating __instance, ref float level, LiquidType type)
        {
            // Tests the object's own position, unlike the level query, which tests the point
            // passed in.
            if (Any && type == LiquidType.Water && Inside(__instance.transform.position))
                level = -10000f;
        }
    }
}
