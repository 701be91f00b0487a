/*
 * Moves one rune-shaped bolt in a straight line and draws it. Spawn creates the object, aims it
 * along the caster's flattened facing tilted by pitch, and stores the caster, whether this client
 * owns it, and a biome index clamped into the colour tables. When Unity then runs Start, it builds
 * the glyph strokes, a point light, an optional trail, two particle systems and the cast sounds.
 * Each Update moves the bolt, re-applies the shimmering colours and, on the owning client only,
 * touches nearby characters. The bolt destroys itself once the distance it has travelled reaches
 * Plugin.RuneRange, so it passes through characters instead of stopping on them.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LoreAccurateDemigods;

/// <summary>
/// Kvasir's rune bolt, fired from his outstretched hand.
///
/// A fast glowing bolt drawn as one rune glyph, picked at random, in the
/// colours of the biome it is cast in. Each glyph is two or three straight
/// strokes. Every character it passes through is touched by the rune once.
///
/// Each stroke is a wide, faint halo under a narrow core. The colour
/// shimmers through the biome's palette. A light, a trail, sparkles and a
/// fan of streaks that ride with it make the bolt easy to see.
/// </summary>
internal class RuneBolt : MonoBehaviour
{
    /// <summary>
    /// Metres per second. Each frame moves Speed * dt and adds the same amount to distance, so a
    /// range of 52 takes two seconds.
    /// </summary>
    private const float Speed = 26f;
    /// <summary>
    /// Glyph coordinates run from -1 to 1, so a drawn glyph is 3.2 units tall. The trail start
    /// width and sparkle radius are scaled by this too.
    /// </summary>
    private const float Size = 1.6f;
    /// <summary>
    /// Radius of the search that Combat.FindCharacters makes around the bolt's current position
    /// every frame.
    /// </summary>
    private const float HitRadius = 1.8f;

    private Player caster;
    /// <summary>
    /// True only on the client whose local player cast the bolt. Only that client applies rune
    /// touches; other clients just draw it.
    /// </summary>
    private bool owner;
    /// <summary>
    /// Indexes RuneLore.ColorA, ColorB and Shimmer. Spawn clamps it, so it is always a valid index
    /// into ColorA.
    /// </summary>
    private int biome;
    private Vector3 direction;
    /// <summary>
    /// Total metres moved so far. Update compares it with the configured range.
    /// </summary>
    private float distance;
    /// <summary>
    /// Seconds since the first Update. It drives the shimmer phase and the trail colour timer.
    /// </summary>
    private float age;
    private readonly List<LineRenderer> halos = new List<LineRenderer>();
    private readonly List<LineRenderer> cores = new List<LineRenderer>();
    /// <summary>
    /// HashSet.Add returns false for a character already present, so a character that stays inside
    /// HitRadius for many frames is touched only once per bolt.
    /// </summary>
    private readonly HashSet<Character> touched = new HashSet<Character>();
    private Light glow;
    private TrailRenderer trail;
    private readonly Gradient trailGradient = new Gradient();
    /// <summary>
    /// These keys and trailGradient are kept and refilled on each rebuild instead of being created
    /// again.
    /// </summary>
    private readonly GradientColorKey[] trailColors = new GradientColorKey[2];
    /// <summary>
    /// The trail fades from 0.55 alpha at the bolt to fully clear at its tail. Every bolt shares
    /// these keys.
    /// </summary>
    private static readonly GradientAlphaKey[] TrailAlphas =
    {
        new GradientAlphaKey(0.55f, 0f), new GradientAlphaKey(0f, 1f)
    };
    /// <summary>
    /// Measured in age seconds, not Time.time.
    /// </summary>
    private float nextTrailColor;

    /// <summary>
    /// The rune glyphs. Each one is a set of strokes in a box from -1 to 1,
    /// scaled by Size when drawn.
    /// </summary>
    internal static readonly Vector2[][][] Glyphs =
    {
        new[]
        {
            new[] { new Vector2(0f, -1f), new Vector2(0f, 1f) },
            new[] { new Vector2(0f, 0.6f), new Vector2(0.45f, 1f) },
            new[] { new Vector2(0f, 0.15f), new Vector2(0.45f, 0.55f) }
        },
        new[]
        {
            new[] { new Vector2(-0.3f, -1f), new Vector2(-0.3f, 1f) },
            new[] { new Vector2(-0.3f, 1f), new Vector2(0.4f, 0.45f), new Vector2(-0.3f, -0.1f) },
            new[] { new Vector2(-0.3f, -0.1f), new Vector2(0.4f, -1f) }
        },
        new[]
        {
            new[] { new Vector2(-0.4f, -1f), new Vector2(-0.4f, 1f) },
            new[] { new Vector2(0.4f, -1f), new Vector2(0.4f, 1f) },
            new[] { new Vector2(-0.4f, 0.6f), new Vector2(0.4f, -0.2f) }
        },
        new[]
        {
            new[] { new Vector2(0f, -1f), new Vector2(0f, 1f) },
            new[] { new Vector2(-0.45f, 0.5f), new Vector2(0f, 1f), new Vector2(0.45f, 0.5f) }
        },
        new[]
        {
            new[] { new Vector2(-0.45f, 1f), new Vector2(0.45f, -1f) },
            new[] { new Vector2(0.45f, 1f), new Vector2(-0.45f, -1f) },
            new[] { new Vector2(-0.45f, 1f), new Vector2(0.45f, 1f) }
        },
        new[]
        {
            new[] { new Vector2(0f, -1f), new Vector2(0f, 1f) },
            new[] { new Vector2(-0.45f, 0.6f), new Vector2(0f, 0.15f), new Vector2(0.45f, 0.6f) },
            new[] { new Vector2(-0.45f, -0.4f), new Vector2(0f, -0.85f), new Vector2(0.45f, -0.4f) }
        }
    };

    /// <summary>
    /// Pitch is in degrees about the caster's right axis. Because it is negated, a positive pitch
    /// tilts the bolt upward. For example, 30 gives a direction about 0.5 up and 0.87 forward.
    /// </summary>
    public static void Spawn(Player caster, int biome, float pitch)
    {
        Vector3 forward = caster.transform.forward;
        forward.y = 0f;
        forward.Normalize();
        Vector3 across = Vector3.Cross(Vector3.up, forward);
        Vector3 dir = Quaternion.AngleAxis(-pitch, across) * forward;
        GameObject go = new GameObject("kvasir_rune");
        // The bolt starts 1 m above the caster's centre point and 1.3 m along its flight
        // direction.
        go.transform.position = caster.GetCenterPoint() + Vector3.up * 1f + dir * 1.3f;
        // The glyph is drawn in the local XY plane, so this rotation makes it stand across the
        // flight path, facing forward.
        go.transform.rotation = Quaternion.LookRotation(dir);
        RuneBolt bolt = go.AddComponent<RuneBolt>();
        bolt.caster = caster;
        bolt.owner = caster == Player.m_localPlayer;
        // An out-of-range biome is clamped. With six colour entries, 9 becomes 5 and -1 becomes 0.
        bolt.biome = Mathf.Clamp(biome, 0, RuneLore.ColorA.Length - 1);
        bolt.direction = dir;
    }

    private void Start()
    {
        // Random.Range with ints excludes the upper bound, so any glyph can be picked and the
        // index stays in range.
        Vector2[][] glyph = Glyphs[Random.Range(0, Glyphs.Length)];
        foreach (Vector2[] stroke in glyph)
        {
            // Every stroke gets a wide halo and a narrow core at the same points. The two lists
            // stay in stroke order.
            halos.Add(AddStroke(stroke, 0.32f));
            cores.Add(AddStroke(stroke, 0.12f));
        }

        glow = gameObject.AddComponent<Light>();
        glow.type = LightType.Point;
        glow.range = 8f;
        glow.intensity = 3f;
        // There can be several bolts at once, so the light casts no shadows.
        glow.shadows = LightShadows.None;

        // Without the shared line material, the bolt has no trail and ApplyColors skips the trail.
        if (Combat.LineMaterial != null)
        {
            trail = gameObject.AddComponent<TrailRenderer>();
            trail.sharedMaterial = Combat.LineMaterial;
            trail.time = 0.6f;
            trail.startWidth = 1.2f * Size;
            trail.endWidth = 0f;
            trail.minVertexDistance = 0.3f;
            trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        ApplyColors();
        Sparkles();
        Streaks();
        RuneSound.Play(
            Random.value < 0.5f ? NorseDemigods.Resources.SfxPlasmaWoosh : NorseDemigods.Resources.SfxFireballWoosh1,
            transform, 0.8f, Random.Range(0.95f, 1.15f), 40f);
        RuneSound.Play(
            Random.value < 0.5f ? NorseDemigods.Resources.SfxHarpStrike1 : NorseDemigods.Resources.SfxHarpStrike2,
            transform.position, 0.45f, Random.Range(0.9f, 1.3f), 40f);
        // Biome 0 plays no holy strike sound.
        if (biome > 0)
        {
            RuneSound.Play(NorseDemigods.Resources.SfxHolyStrike, transform.position, 0.4f, 1.1f, 40f);
        }
    }

    private LineRenderer AddStroke(Vector2[] stroke, float width)
    {
        // If no line can be made, the null is still added to the list. ApplyColors checks for null
        // before using it.
        LineRenderer line = Combat.CreateLine(transform, "rune_stroke", stroke.Length);
        if (line == null)
        {
            return null;
        }
        // Local-space points let each stroke move and turn with the bolt without rewriting them
        // every frame.
        line.useWorldSpace = false;
        line.startWidth = line.endWidth = width;
        for (int i = 0; i < stroke.Length; i++)
        {
            line.SetPosition(i, new Vector3(stroke[i].x * Size, stroke[i].y * Size, 0f));
        }
        return line;
    }

    private void ApplyColors()
    {
        // The shimmer phase advances 1.6 per second of age.
        Color centre = RuneLore.Shimmer(biome, age * 1.6f);
        Color halo = centre;
        halo.a = 0.40f;
        // The cores are pulled toward white so they stay bright over their own halo.
        Color core = Color.Lerp(centre, Color.white, 0.55f);
        foreach (LineRenderer line in halos)
        {
            if (line != null)
            {
                line.startColor = line.endColor = halo;
            }
        }
        foreach (LineRenderer line in cores)
        {
            if (line != null)
            {
                line.startColor = line.endColor = core;
            }
        }
        if (glow != null)
        {
            glow.color = centre;
        }
        // The trail gradient is rebuilt ten times a second so the trail
        // follows the shimmer.
        if (trail != null && age >= nextTrailColor)
        {
            nextTrailColor = age + 0.1f;
            trailColors[0] = new GradientColorKey(Color.Lerp(centre, Color.white, 0.3f), 0f);
            // The tail colour is sampled half a unit ahead in the shimmer, so the trail shows two
            // palette colours at once.
            trailColors[1] = new GradientColorKey(RuneLore.Shimmer(biome, age * 1.6f + 0.5f), 1f);
            trailGradient.SetKeys(trailColors, TrailAlphas);
            trail.colorGradient = trailGradient;
        }
    }

    private void Sparkles()
    {
        GameObject go = new GameObject("rune_sparks");
        go.transform.SetParent(transform, false);
        ParticleSystem ps = go.AddComponent<ParticleSystem>();
        ParticleSystem.MainModule main = ps.main;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.3f, 0.8f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.5f, 2f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.08f, 0.2f);
        main.startColor = new ParticleSystem.MinMaxGradient(RuneLore.ColorA[biome], RuneLore.ColorB[biome]);
        // World simulation space leaves the sparks behind as the bolt flies, which forms a cloud
        // along its path.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.maxParticles = 200;

        ParticleSystem.EmissionModule emission = ps.emission;
        emission.rateOverTime = 90f;

        ParticleSystem.ShapeModule shape = ps.shape;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius = Size * 0.8f;

        ParticleSystemRenderer r = go.GetComponent<ParticleSystemRenderer>();
        r.sharedMaterial = BookPose.SoftMaterial();
    }

    /// <summary>
    /// Long, bright streaks that ride with the bolt, thrown sideways from it
    /// so they show its size as well as where it is heading.
    /// </summary>
    private void Streaks()
    {
        GameObject go = new GameObject("rune_streaks");
        go.transform.SetParent(transform, false);
        ParticleSystem ps = go.AddComponent<ParticleSystem>();
        // Unity does not allow changing a system's duration while it plays, so the system is
        // stopped and cleared before it is configured.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        ParticleSystem.MainModule main = ps.main;
        main.loop = true;
        main.duration = 1f;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.35f, 0.7f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(7f, 14f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.1f, 0.18f);
        main.startColor = new ParticleSystem.MinMaxGradient(
            Color.Lerp(RuneLore.ColorA[biome], Color.white, 0.25f), RuneLore.ColorB[biome]);
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.maxParticles = 300;

        ParticleSystem.EmissionModule emission = ps.emission;
        emission.rateOverTime = 45f;
        // On top of 45 per second, each one-second loop opens with a burst of 40 streaks.
        emission.SetBursts(new[] { new ParticleSystem.Burst(0f, 40) });

        ParticleSystem.ShapeModule shape = ps.shape;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius = 0.3f;

        // Each particle draws a trail behind it, which gives the streaks.
        ParticleSystem.TrailModule streaks = ps.trails;
        streaks.enabled = true;
        // A ratio of 1 gives every particle a trail.
        streaks.ratio = 1f;
        streaks.lifetime = new ParticleSystem.MinMaxCurve(0.25f);
        streaks.inheritParticleColor = true;
        streaks.dieWithParticles = true;
        // The trail narrows from full width at the particle down to zero at its end.
        streaks.widthOverTrail = new ParticleSystem.MinMaxCurve(
            1f, AnimationCurve.Linear(0f, 1f, 1f, 0f));

        ParticleSystem.ColorOverLifetimeModule fade = ps.colorOverLifetime;
        fade.enabled = true;
        Gradient gradient = new Gradient();
        gradient.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
        fade.color = new ParticleSystem.MinMaxGradient(gradient);

        ParticleSystemRenderer r = go.GetComponent<ParticleSystemRenderer>();
        // The particles use the soft disc. The trails use the line material.
        r.sharedMaterial = BookPose.SoftMaterial();
        r.trailMaterial = Combat.LineMaterial;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        ps.Play();
    }

    private void Update()
    {
        float dt = Time.deltaTime;
        age += dt;
        float step = Speed * dt;
        transform.position += direction * step;
        distance += step;
        ApplyColors();
        // This replaces the intensity of 3 set in Start. The light now flickers between 2.1 and
        // 3.1.
        glow.intensity = 2.6f + Mathf.Sin(Time.time * 20f) * 0.5f;

        if (owner && caster != null)
        {
            foreach (Character c in Combat.FindCharacters(transform.position, HitRadius))
            {
                // The caster is never touched by their own bolt.
                if (c != caster && touched.Add(c))
                {
                    KvasirBook.RuneTouch(caster, c);
                }
            }
        }
        // The bolt ends only by reaching its range, never by hitting something.
        if (distance >= Plugin.RuneRange.Value)
        {
            Destroy(gameObject);
        }
    }
}
