/*
 * Adds a charge-and-release water attack for Njord on top of the Restoration ability, plus the
 * swelling water mound drawn for it. When the local player's Restoration starts, a Harmony postfix
 * records the ability and picks deep-water spots around him into a shared list, announcing each
 * spot. When that same ability stops, the spots burst: effects play and enemies near each spot are
 * hit, and the list is cleared. WaterRise draws one scaled dome per spot, kept in a static list so
 * a burst can find the nearest still-rising dome; a dome also bursts by itself after 15 s.
 */
using System.Collections.Generic;
using HarmonyLib;
using NorseDemigods;
using NorseDemigods.Abilities;
using UnityEngine;

namespace LoreAccurateDemigods;

// Njord's Restoration ability: while the channel is held, the sea starts to
// swell at spots around him; the moment it ends the water bursts up at each
// spot and hits the enemies nearby.
internal static class NjordRising
{
    /// <summary>
    /// Filled by FindSpots when the channel begins and read again by Burst when it ends, so the
    /// burst uses the same spots that were shown rising.
    /// </summary>
    private static readonly List<Vector3> spots = new();
    /// <summary>
    /// The ability instance whose channel is running; only a Stop on this exact instance triggers
    /// the burst, and it is reset to null so the burst happens once.
    /// </summary>
    private static AbilityRestoration channel;

    [HarmonyPatch(typeof(AbilityRestoration), nameof(AbilityRestoration.Execute))]
    private static class AbilityRestoration_Execute_Patch
    {
        private static void Postfix(AbilityRestoration __instance)
        {
            Player player = __instance.Owner;
            // Only an ability that actually became active, belongs to the local player and is
            // Njord's starts the rising; other players' instances return here.
            if (!__instance.IsActive || player != Player.m_localPlayer
                || !Plugin.IsGod(player, "Njord"))
            {
                return;
            }
            channel = __instance;
            Begin(player);
        }
    }

    [HarmonyPatch(typeof(AbilityRestoration), nameof(AbilityRestoration.Stop))]
    private static class AbilityRestoration_Stop_Patch
    {
        /// <summary>
        /// Records whether the ability was active before Stop ran, so the postfix can tell a real
        /// end of the channel from a Stop call on an ability that was already idle.
        /// </summary>
        private static void Prefix(AbilityRestoration __instance, out bool __state)
            => __state = __instance.IsActive;

        private static void Postfix(AbilityRestoration __instance, bool __state)
        {
            if (!__state || __instance.IsActive || __instance != channel)
            {
                return;
            }
            channel = null;
            if (__instance.Owner != null)
            {
                Burst(__instance.Owner);
            }
        }
    }

    private static void Begin(Player player)
    {
        FindSpots(player.transform.position);
        foreach (Vector3 spot in spots)
        {
            NjordFx.Broadcast(player, NjordFx.RisingStart, spot, ZDOID.None);
        }
        // With no spots found, the channel still runs but only this message is shown, and the
        // later burst loops over an empty list.
        if (spots.Count == 0)
        {
            player.Message(MessageHud.MessageType.TopLeft, Loc.T("lad_no_water_near"));
        }
    }

    private static void Burst(Player player)
    {
        foreach (Vector3 spot in spots)
        {
            NjordFx.Broadcast(player, NjordFx.RisingBurst, spot, ZDOID.None);
            Helper.DestroyFx(Helper.SpawnGameObject(Resources.FxWaterImpact, spot, Quaternion.identity));
            Helper.PlaySoundEffect(Resources.SfxWaterSplash, spot);
            // Enemies are searched from one metre above the water surface of the spot.
            foreach (Character enemy in Combat.FindEnemies(player, spot + Vector3.up,
                Plugin.RisingBurstRadius.Value))
            {
                Combat.Hit(player, enemy, 0f, 0f, 25f, Plugin.RisingStunTime.Value);
            }
        }
        // Empties the list after the burst so spots from this channel are not reused.
        spots.Clear();
    }

    // Rings 4 m apart out to the radius. Only water at least a metre deep
    // counts, and the spots are kept 12 m apart, up to the configured number.
    private static void FindSpots(Vector3 center)
    {
        // Cleared first, so an early return leaves no spots rather than stale ones.
        spots.Clear();
        if (ZoneSystem.instance == null)
        {
            return;
        }
        float reach = Plugin.RisingRadius.Value;
        List<Vector3> candidates = new();
        // With a configured radius below 4 m the loop never runs and no spots are found.
        for (float radius = Spacing; radius <= reach; radius += Spacing)
        {
            // Points per ring grow with the radius but never drop below 8: radius 4 gives 8,
            // radius 12 gives round(9.6) = 10, radius 20 gives 16.
            int count = Mathf.Max(8, Mathf.RoundToInt(radius * 0.8f));
            for (int i = 0; i < count; i++)
            {
                // Each ring is turned by 0.37 of a step per ring index, so points on neighbouring
                // rings do not line up along the same rays.
                float angle = (i + radius / Spacing * 0.37f) * Mathf.PI * 2f / count;
                Vector3 point = center + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius;
                float sea = NjordWave.SeaLevel(point);
                if (sea - ZoneSystem.instance.GetGroundHeight(point) < MinDepth)
                {
                    continue;
                }
                // The spot is kept at the sea surface height, not at the ground.
                candidates.Add(new Vector3(point.x, sea, point.z));
            }
        }
        // Candidates are ordered ring by ring from the inside, so nearer water wins when spacing
        // or the spot limit rejects later ones.
        foreach (Vector3 candidate in candidates)
        {
            if (spots.Count >= Plugin.RisingSpots.Value)
            {
                return;
            }
            bool crowded = false;
            foreach (Vector3 other in spots)
            {
                if ((other - candidate).sqrMagnitude < MinSpacing * MinSpacing)
                {
                    crowded = true;
                    break;
                }
            }
            if (!crowded)
            {
                spots.Add(candidate);
            }
        }
    }

    private const float Spacing = 4f;
    private const float MinSpacing = 12f;
    private const float MinDepth = 1f;
}

// The water mound itself: a dome of sea that swells up over time with spray
// on top, then collapses quickly once it bursts.
internal class WaterRise : MonoBehaviour
{
    private const float BaseRadius = 3.5f;
    private const float CollapseTime = 0.35f;
    private const float Timeout = 15f;

    /// <summary>
    /// Every mound not yet collapsed; Burst searches it, and both Update and OnDestroy remove
    /// entries.
    /// </summary>
    private static readonly List<WaterRise> active = new();

    private Mesh mesh;
    private Vector3[] unitVertices;
    private Vector3[] sized;
    private Vector3 lastScale;
    private MeshRenderer meshRenderer;
    private ParticleSystem spray;
    private float time = 0f;
    /// <summary>
    /// A negative value means the mound is still rising; 0 or more counts seconds since its burst
    /// began.
    /// </summary>
    private float burstTime = -1f;
    private float burstHeight = 0f;

    public static void Spawn(Vector3 spot)
    {
        GameObject obj = new("njord_rising_water");
        obj.transform.position = spot;
        active.Add(obj.AddComponent<WaterRise>());
    }

    // Bursts the closest swell within 4 m that has not burst yet, with a
    // splash and a camera shake.
    public static void Burst(Vector3 spot)
    {
        WaterRise rising = null;
        // Starts at 4 so only mounds closer than 4 m can be chosen; the splash and shake happen
        // even when none is found.
        float closest = 4f;
        foreach (WaterRise other in active)
        {
            float distance = Vector3.Distance(other.transform.position, spot);
            if (other.burstTime < 0f && distance < closest)
            {
                closest = distance;
                rising = other;
            }
        }
        if (rising != null)
        {
            rising.BeginBurst();
        }
        Explosion(spot);
        CameraShake.Add(spot, 30f, 0.5f);
    }

    private void Start()
    {
        unitVertices = WaveFx.MoundMesh.vertices;
        sized = new Vector3[unitVertices.Length];
        // Works on its own copy of the shared mound mesh so resizing one mound never changes the
        // others; the unit vertices are kept to rescale from each frame.
        mesh = Instantiate(WaveFx.MoundMesh);
        mesh.MarkDynamic();
        gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
        meshRenderer = gameObject.AddComponent<MeshRenderer>();
        meshRenderer.sharedMaterial = WaveFx.OceanMaterialNear(transform.position);
        meshRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        spray = WaveFx.CreateSpray(transform);
        ParticleSystem.EmissionModule emission = spray.emission;
        emission.rateOverTime = 40f;
    }

    // Ease-in-out so it almost creeps up from the surface before it stirs.
    private float RiseHeight()
    {
        // Rise time is treated as at least 1 s. Example: halfway through, t = 0.5 gives 0.5 × 0.5
        // × 2 = 0.5, so height = 0.3 + half the max height.
        float t = Mathf.Clamp01(time / Mathf.Max(1f, Plugin.RisingTime.Value));
        return 0.3f + Plugin.RisingMaxHeight.Value * t * t * (3f - 2f * t);
    }

    // Stops the swell and the spray; the mound then collapses.
    private void BeginBurst()
    {
        // Keeps the current height so the collapse starts from where the swell stopped.
        burstHeight = RiseHeight();
        burstTime = 0f;
        ParticleSystem.EmissionModule emission = spray.emission;
        emission.enabled = false;
    }

    private void Update()
    {
        if (mesh == null)
        {
            return;
        }

        float height;
        if (burstTime >= 0f)
        {
            burstTime += Time.deltaTime;
            float collapse = Mathf.Clamp01(burstTime / CollapseTime);
            // Falls with the square of progress: at 0.175 s collapse is 0.5 and the height is 75%
            // of burstHeight.
            height = burstHeight * (1f - collapse * collapse);
            if (collapse >= 1f)
            {
                // Once fully collapsed the mound leaves the active list, is hidden and stops
                // updating at once; the object itself is destroyed 2 s later.
                active.Remove(this);
                Destroy(gameObject, 2f);
                meshRenderer.enabled = false;
                enabled = false;
                return;
            }
        }
        else
        {
            time += Time.deltaTime;
            // A mound that never receives a burst starts collapsing by itself after 15 s.
            if (time > Timeout)
            {
                BeginBurst();
            }
            height = RiseHeight();
        }
        // The dome widens as it grows: height 4 gives width 3.5 + 1.8 = 5.3.
        float width = BaseRadius + height * 0.45f;
        Vector3 scale = new(width, height, width);
        // Vertices are rebuilt only when the scale has moved by more than 0.1 m, which avoids
        // recalculating normals every frame while it barely changes.
        if ((scale - lastScale).sqrMagnitude > 0.01f)
        {
            lastScale = scale;
            for (int i = 0; i < unitVertices.Length; i++)
            {
                Vector3 v = unitVertices[i];
                sized[i] = new Vector3(v.x * scale.x, v.y * scale.y, v.z * scale.z);
            }
            mesh.vertices = sized;
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
        }

        ParticleSystem.ShapeModule shape = spray.shape;
        shape.radius = width * 0.4f;
        // The spray sits at 85% of the dome height and spreads over 40% of its width, following it
        // up and down.
        spray.transform.position = transform.position + Vector3.up * height * 0.85f;
    }

    private static void Explosion(Vector3 spot)
    {
        GameObject obj = new("njord_water_burst");
        // Built inactive so the particle system does not start playing before its duration and
        // bursts are set; Unity allows the duration to change only while the system is stopped.
        obj.SetActive(false);
        obj.transform.position = spot;
        ParticleSystem fx = obj.AddComponent<ParticleSystem>();
        ParticleSystem.MainModule main = fx.main;
        main.loop = false;
        main.duration = 0.3f;
        main.startLifetime = new ParticleSystem.MinMaxCurve(1.4f, 2.4f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(8f, 18f);
        main.startSize = new ParticleSystem.MinMaxCurve(1.5f, 3.5f);
        main.startColor = new ParticleSystem.MinMaxGradient(
            new Color(0.8f, 0.9f, 0.95f, 0.8f), new Color(1f, 1f, 1f, 0.9f));
        main.gravityModifier = 1.6f;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.maxParticles = 200;
        ParticleSystem.EmissionModule emission = fx.emission;
        emission.rateOverTime = 0f;
        // Two bursts give 130 particles in all, within the 200-particle limit.
        emission.SetBursts(new[]
        {
            new ParticleSystem.Burst(0f, 90),
            new ParticleSystem.Burst(0.1f, 40),
        });
        ParticleSystem.ShapeModule shape = fx.shape;
        shape.shapeType = ParticleSystemShapeType.Cone;
        shape.angle = 25f;
        shape.radius = 2f;
        // Turns the cone from its default axis so the water shoots upward.
        shape.rotation = new Vector3(-90f, 0f, 0f);
        ParticleSystem.ColorOverLifetimeModule colorOverLifetime = fx.colorOverLifetime;
        colorOverLifetime.enabled = true;
        Gradient gradient = new();
        gradient.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(0.95f, 0f), new GradientAlphaKey(0.6f, 0.6f), new GradientAlphaKey(0f, 1f) });
        colorOverLifetime.color = new ParticleSystem.MinMaxGradient(gradient);
        ParticleSystem.SizeOverLifetimeModule sizeOverLifetime = fx.sizeOverLifetime;
        sizeOverLifetime.enabled = true;
        sizeOverLifetime.size = new ParticleSystem.MinMaxCurve(1f,
            new AnimationCurve(new Keyframe(0f, 0.6f), new Keyframe(1f, 1.6f)));
        Renderer renderer = fx.GetComponent<ParticleSystemRenderer>();
        renderer.sharedMaterial = DustCloud.PuffMaterial;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        obj.SetActive(true);
        fx.Play();
        // 4 s outlasts the 0.3 s emission plus the longest 2.4 s particle life.
        Destroy(obj, 4f);
    }

    private void OnDestroy()
    {
        // Also covers a mound destroyed some other way, so Burst never finds a destroyed entry;
        // the copied mesh is destroyed too because it is not freed with the object.
        active.Remove(this);
        if (mesh != null)
        {
            Destroy(mesh);
        }
    }
}
