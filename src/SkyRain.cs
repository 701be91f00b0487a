/*
 * Drops a timed shower of glowing arrows into a circle and damages whatever stands inside it.
 * Spawn creates the object, fills the fields, derives the arrow rate, builds the particle systems,
 * ground ring, light and sounds, and destroys everything after the duration plus Linger. Each
 * frame, Update emits arrows at a steady rate through Shoot, which queues the arrow's landing time
 * and point; once that time passes, Flash draws the impact. Every DamageInterval, Strike hits
 * enemies in the circle. While Strike runs, it sets the static raining and xpTargetsLeft fields,
 * which the RaiseSkill prefix reads to cap skill gain.
 */
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using NorseDemigods;
using UnityEngine;

namespace LoreAccurateDemigods;

// a hail of keen arrows from the sky
internal class SkyRain : MonoBehaviour
{
    private const float Height = 26f;
    private const float ArrowSpeed = 44f;
    private const float ArrowSize = 2.2f;
    private const float ArrowsPerSecond = 40f;
    private const float DamageInterval = 0.5f;
    private const int SparksPerStrike = 4;
    private const float Linger = 1f;
    private static readonly Color GhostColor = new(0.65f, 0.85f, 1f, 0.9f);
    /// <summary>
    /// Landing time paired with ground point for each arrow in flight; Shoot adds entries and
    /// Update removes them when it draws the impact.
    /// </summary>
    private readonly List<KeyValuePair<float, Vector3>> strikes = new();
    private Player caster;
    private float damage;
    private bool pvp;
    private Vector3 center;
    private float radius;
    private float end;
    /// <summary>
    /// count holds the fractional arrows still owed between frames; nextDamage starts at zero, so
    /// the first Strike happens on the first Update.
    /// </summary>
    private float count, rate, nextDamage;
    private ParticleSystem arrows, glows, flashes, sparks;
    private AudioSource sound;
    private LineRenderer ring;
    /// <summary>
    /// Static and shared by every rain; these are only meaningful during a Strike call, while
    /// damage is dealt synchronously.
    /// </summary>
    private static bool raining;
    private static int xpTargetsLeft;

    public static void Spawn(Vector3 center, float seconds, float radius, Player caster, float damage, bool pvp)
    {
        GameObject go = new("opt_sky_rain") { transform = { position = center } };
        SkyRain rain = go.AddComponent<SkyRain>();
        rain.caster = caster;
        rain.damage = damage;
        rain.pvp = pvp;
        rain.center = center;
        rain.radius = radius;
        // The rate scales with the area relative to the configured radius and is capped at three
        // times the base. At the configured radius it is 40 arrows per second, at double it is 120
        // rather than 160, and at half it is 10. Max(1, ...) keeps the divisor at least 1.
        rain.rate = ArrowsPerSecond * Mathf.Min(3f, radius * radius / Mathf.Max(1f, Plugin.SkyRainRadius.Value * Plugin.SkyRainRadius.Value));
        rain.end = Time.time + seconds;
        rain.Build();
        // The extra Linger second lets arrows still falling at the end land and flash before the
        // object goes.
        Destroy(go, seconds + Linger);
    }

    /// <summary>
    /// Builds a child system that is driven only by Emit calls: world space keeps emitted particles
    /// in place, and emission and shape are off.
    /// </summary>
    private static ParticleSystem Particles(Transform parent, string name, Material material)
    {
        GameObject go = new(name);
        go.transform.SetParent(parent, false);
        ParticleSystem ps = go.AddComponent<ParticleSystem>();
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        ParticleSystem.MainModule main = ps.main;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.maxParticles = 500;
        main.playOnAwake = false;
        ParticleSystem.EmissionModule emission = ps.emission;
        emission.enabled = false; // bursts only
        ParticleSystem.ShapeModule shape = ps.shape;
        shape.enabled = false;
        Renderer renderer = go.GetComponent<ParticleSystemRenderer>();
        renderer.sharedMaterial = material;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        ps.Play();
        return ps;
    }

    private static void Fade(ParticleSystem system, float sizeFrom, float sizeTo)
    {
        ParticleSystem.SizeOverLifetimeModule size = system.sizeOverLifetime;
        size.enabled = true;
        // The curve multiplies each particle's start size over its life. A flash of size 2.6 grows
        // from 1.17 to 2.6, while sparks shrink to 30%. Alpha fades from 1 to 0 at the same time.
        size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, sizeFrom), new Keyframe(1f, sizeTo)));
        ParticleSystem.ColorOverLifetimeModule color = system.colorOverLifetime;
        color.enabled = true;
        Gradient gradient = new();
        gradient.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
        color.color = new ParticleSystem.MinMaxGradient(gradient);
    }

    private void Build()
    {
        // arrows: arrow meshes aligned to their velocity while falling
        arrows = Particles(transform, "arrows", Combat.LineMaterial);
        ParticleSystemRenderer arrowRenderer = arrows.GetComponent<ParticleSystemRenderer>();
        arrowRenderer.renderMode = ParticleSystemRenderMode.Mesh;
        arrowRenderer.mesh = GhostArrowMesh.Get();
        arrowRenderer.alignment = ParticleSystemRenderSpace.Velocity;
        glows = Particles(transform, "glows", DustCloud.PuffMaterial); // a glow streak falling behind each arrow
        ParticleSystemRenderer glowRenderer = glows.GetComponent<ParticleSystemRenderer>();
        glowRenderer.renderMode = ParticleSystemRenderMode.Stretch;
        glowRenderer.lengthScale = 7f;
        glowRenderer.velocityScale = 0f;

        // impact: a flash over the arrow and a short scatter of sparks
        flashes = Particles(transform, "flashes", DustCloud.PuffMaterial);
        Fade(flashes, 0.45f, 1f);
        sparks = Particles(transform, "sparks", DustCloud.PuffMaterial);
        ParticleSystem.MainModule sparkMain = sparks.main;
        sparkMain.gravityModifier = 0.8f;
        Fade(sparks, 1f, 0.3f);

        // The ring has 65 points for 64 segments; the loop runs to 64 inclusive so the last point
        // lands on the first and closes the circle.
        ring = Combat.CreateLine(transform, "ring", 65);
        ring.startWidth = ring.endWidth = 0.14f;
        Color ringColor = new(GhostColor.r, GhostColor.g, GhostColor.b, 0.6f);
        ring.startColor = ringColor;
        ring.endColor = ringColor;
        for (int i = 0; i <= 64; i++)
        {
            float angle = i * Mathf.PI * 2f / 64;
            Vector3 point = center + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius;
            // Each ring point is lifted to the ground height under it, plus 0.2, so the ring
            // follows the terrain.
            point.y = Ground(point) + 0.2f;
            ring.SetPosition(i, point);
        }
        GameObject lightObj = new("glow");
        lightObj.transform.SetParent(transform, false);
        lightObj.transform.localPosition = Vector3.up * 8f;
        Light halo = lightObj.AddComponent<Light>();
        halo.type = LightType.Point;
        halo.color = GhostColor;
        halo.range = radius * 2f;
        halo.intensity = 1.2f;
        halo.shadows = LightShadows.None;
        RuneSound.Play(NorseDemigods.Resources.SfxHolyConjuration, center, 0.8f, 1f, 70f);
        sound = RuneSound.Loop(NorseDemigods.Resources.SfxWindMystic, transform, 0.5f, 1.2f, 60f);
    }

    private static float Ground(Vector3 p)
    {
        return KvasirSkyArrow.Ground(p);
    }

    private void Update()
    {
        float now = Time.time;
        if (now < end)
        {
            // fractional accumulation keeps the arrows-per-second rate stable at any framerate
            // instead of stuttering on discrete per-frame counts
            count += rate * Time.deltaTime;
            // With 40 per second at 60 fps, each frame adds about 0.67, so frames alternate
            // between one arrow and none, and the remainder carries over.
            while (count >= 1f)
            {
                count -= 1f;
                Shoot();
            }
            if (now >= nextDamage)
            {
                // Two damage ticks per second while the rain lasts.
                nextDamage = now + DamageInterval;
                Strike();
            }
        }
        else if (sound != null)
        {
            // stop the sound and the effect right at the end of the rain, not when the object dies
            RuneSound.FadeOut(sound, 0.4f);
            // Clearing sound makes this branch run once and stops OnDestroy from fading it again.
            sound = null;
            if (ring != null)
            {
                Destroy(ring.gameObject, 1f);
            }
        }

        // Iterating backwards keeps RemoveAt from skipping entries. This runs after the end too,
        // so arrows still falling during Linger still flash.
        for (int i = strikes.Count - 1; i >= 0; i--)
        {
            if (now >= strikes[i].Key)
            {
                Flash(strikes[i].Value);
                strikes.RemoveAt(i);
            }
        }
    }

    private void Shoot()
    {
        Vector2 offset = Random.insideUnitCircle * radius;
        Vector3 point = center + new Vector3(offset.x, 0f, offset.y);
        point.y = Ground(point);
        Vector3 velocity = new(Random.Range(-3f, 3f), -ArrowSpeed, Random.Range(-3f, 3f));
        // 26 / 44 is about 0.59 s of flight.
        float lifetime = Height / ArrowSpeed;
        // the burst spawns `lifetime` seconds behind, so the arrow arrives exactly at `point`
        ParticleSystem.EmitParams arrow = new()
        {
            position = point - velocity * lifetime,
            velocity = velocity,
            startLifetime = lifetime,
            startSize = ArrowSize,
            startColor = GhostColor,
            applyShapeToPosition = false
        };
        arrows.Emit(arrow, 1);
        // The glow reuses the same flight, shifted half an arrow length (1.1 units) along its
        // travel, smaller and more transparent.
        arrow.position += velocity.normalized * ArrowSize * 0.5f;
        arrow.startSize = 0.6f;
        arrow.startColor = new Color(GhostColor.r, GhostColor.g, GhostColor.b, 0.55f);
        glows.Emit(arrow, 1);
        // The landing time equals the particle lifetime, so the flash appears on the first frame
        // at or after the arrow reaches the point.
        strikes.Add(new KeyValuePair<float, Vector3>(Time.time + lifetime, point));
    }

    private void Flash(Vector3 point)
    {
        ParticleSystem.EmitParams flash = new()
        {
            position = point + Vector3.up * 0.15f,
            velocity = Vector3.up * 0.8f,
            startLifetime = 0.32f,
            startSize = 2.6f,
            startColor = GhostColor,
            applyShapeToPosition = false
        };
        flashes.Emit(flash, 1);
        for (int i = 0; i < SparksPerStrike; i++)
        {
            Vector2 spread = Random.insideUnitCircle * 3f;
            ParticleSystem.EmitParams spark = new()
            {
                position = point + Vector3.up * 0.1f,
                velocity = new Vector3(spread.x, Random.Range(2.5f, 6f), spread.y),
                startLifetime = Random.Range(0.3f, 0.55f),
                startSize = 0.22f,
                startColor = Color.white,
                applyShapeToPosition = false
            };
            sparks.Emit(spark, 1);
        }
    }

    private void Strike()
    {
        Player local = Player.m_localPlayer;
        // without a caster only the local player can be hit, and only with PvP on
        if (caster == null)
        {
            // With no caster, the hit needs PvP on for the rain and the local player, a live local
            // player, and a horizontal distance within the radius.
            if (!pvp || local == null || local.IsDead() || !local.IsPVPEnabled() ||
                Utils.DistanceXZ(local.transform.position, center) > radius)
            {
                return;
            }
            HitData hit = new();
            // This path deals plain damage with no attacker set, while the caster path deals
            // spirit damage credited to the caster.
            hit.m_damage.m_damage = damage;
            hit.m_point = local.GetCenterPoint();
            hit.m_dir = Vector3.down;
            hit.m_pushForce = 0f;
            hit.m_staggerMultiplier = 0f;
            hit.m_blockable = false;
            hit.m_dodgeable = false;
            local.Damage(hit);
            return;
        }

        // The skill budget is reset each strike. raining stays true only for this loop, so
        // RaiseSkill calls made inside Damage are recognised, and finally clears it even if a hit
        // throws.
        xpTargetsLeft = Plugin.SkyRainXpTargets.Value;
        raining = true;
        try
        {
            // The search sphere is wider and raised. The exact horizontal check against radius
            // then filters the results, and players are skipped.
            foreach (Character target in Combat.FindEnemies(caster, center + Vector3.up * 2f, radius + 4f))
            {
                Vector3 d = target.transform.position - center;
                d.y = 0f;
                if (d.magnitude > radius || target is Player)
                {
                    continue;
                }
                HitData hit = new();
                hit.m_damage.m_spirit = damage;
                hit.m_point = target.GetCenterPoint();
                hit.m_dir = Vector3.down;
                hit.m_pushForce = 0f;
                hit.m_staggerMultiplier = 0f;
                hit.m_blockable = false;
                hit.m_dodgeable = false;
                hit.SetAttacker(caster);
                target.Damage(hit);
            }
        }
        finally
        {
            raining = false;
        }
    }

    // scales the skill gain from hits dealt by the rain
    [HarmonyPatch(typeof(SE_Demigod), "RaiseSkill")]
    private static class SE_Demigod_RaiseSkill_Patch
    {
        /// <summary>
        /// Returning false skips the original RaiseSkill. Outside a rain strike, or for other
        /// skills, nothing changes. During one, each of the first SkyRainXpTargets calls has its
        /// value scaled by SkyRainXpShare, and later calls grant nothing.
        /// </summary>
        private static bool Prefix(Skills.SkillType skillType, ref float value)
        {
            if (!raining || skillType != NorseDemigods.NorseDemigods.Instance.SkillDemigod)
            {
                return true;
            }
            if (xpTargetsLeft <= 0)
            {
                return false;
            }
            // arrows hit packs at once — only the first few targets per strike earn a share of skill
            xpTargetsLeft--;
            value *= Plugin.SkyRainXpShare.Value;
            return true;
        }
    }

    private void OnDestroy()
    {
        // This covers the object being destroyed before Update reached the end and faded the sound
        // itself.
        if (sound != null)
        {
            RuneSound.FadeOut(sound, 0.4f);
        }
    }
}
