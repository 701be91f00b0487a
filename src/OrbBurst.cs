/*
 * Builds and plays a short-lived effect at a point, then destroys it. Spawn creates the object,
 * sizes it with KvasirCasts.OrbRadius from the verse count, calls Build, and fires camera shake
 * and three sounds. Build adds a point light, a ring of glyphs with random upward-biased
 * directions, a flat shock ring and a one-shot particle burst. Update drives the glyphs and ring
 * outward over Life seconds with an ease-out while colours fade, and removes the object 0.6 s
 * after that.
 */
using System.Collections.Generic;
using NorseDemigods;
using UnityEngine;

namespace LoreAccurateDemigods;

/// <summary>
/// The Rune Orb breaking. A flare of light, the glyph circle blown outward on
/// streaks, a shockwave ring near the ground and the sound of the blast.
/// </summary>
internal class OrbBurst : MonoBehaviour
{
    private const float Life = 1.1f;

    private readonly List<Transform> glyphs = new List<Transform>();
    private readonly List<List<LineRenderer>> glyphLines = new List<List<LineRenderer>>();
    private readonly List<Vector3> directions = new List<Vector3>();

    private float radius;
    private float age;
    private Light flash;
    private LineRenderer shock;

    /// <summary>
    /// More verses mean longer shake, wider hearing range and lower pitch: with 3 verses the range
    /// is 68 m and the shake lasts 0.37 s.
    /// </summary>
    public static void Spawn(Vector3 point, int verses)
    {
        GameObject obj = new GameObject("rune_orb_burst");
        obj.transform.position = point;
        OrbBurst burst = obj.AddComponent<OrbBurst>();
        burst.radius = KvasirCasts.OrbRadius(verses);
        burst.Build(verses);

        CameraShake.Add(point, burst.radius * 3f, 0.25f + 0.04f * verses);
        float hear = 50f + (verses * 6f);
        RuneSound.Play(NorseDemigods.Resources.SfxEnergyBlast, point, 1f, 1.1f - 0.03f * verses, hear);
        RuneSound.Play(NorseDemigods.Resources.SfxDeepBlast, point, 0.50f + (0.05f * verses), 1f - (0.02f * verses), hear);
        RuneSound.Play(NorseDemigods.Resources.SfxHarpStrike2, point, 0.50f, 0.70f, hear);
    }

    private void Build(int verses)
    {
        flash = gameObject.AddComponent<Light>();
        flash.type = LightType.Point;
        flash.shadows = LightShadows.None;
        flash.range = radius * 2.5f;

        // 12 glyphs plus 3 per verse, cycling through RuneBolt.Glyphs by index; 2 verses give 18.
        int count = 12 + (verses * 3);
        for (int i = 0; i < count; i++)
        {
            GameObject g = new GameObject("burst_glyph");
            g.transform.SetParent(transform, false);
            glyphLines.Add(KvasirCasts.Glyph(g.transform, RuneBolt.Glyphs[i % RuneBolt.Glyphs.Length], 0.35f, 0.07f));
            glyphs.Add(g.transform);

            // Up and out rather than a full sphere.
            Vector3 dir = Random.onUnitSphere;
            // The vertical part is folded up, squashed and lifted so it is at least 0.05 before
            // normalising; no glyph flies downward.
            dir.y = (Mathf.Abs(dir.y) * 0.7f) + 0.05f;
            directions.Add(dir.normalized);
        }

        // The ring is turned to lie flat 0.2 m above the point, and is skipped if Ring returns
        // null. Update grows its scale from 0 to the radius.
        shock = KvasirCasts.Ring(transform, 1f, width: 0.25f);
        if (shock != null)
        {
            shock.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            shock.transform.localPosition = Vector3.up * 0.2f;
        }

        Streaks(verses);
    }

    private void Streaks(int verses)
    {
        ParticleSystem burst = gameObject.AddComponent<ParticleSystem>();
        // Stopped and cleared first, since Unity does not allow the duration to be set while the
        // system plays.
        burst.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        ParticleSystem.MainModule main = burst.main;
        main.loop = false;
        main.duration = 0.2f;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.4f, 0.9f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(radius * 1.2f, radius * 2.4f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.15f, 0.3f);
        main.startColor = new ParticleSystem.MinMaxGradient(
            KvasirCasts.Hue(Random.value, 1f, 0.5f),
            KvasirCasts.Hue(Random.value, 1f, 0.5f));
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.maxParticles = 400;

        ParticleSystem.EmissionModule emission = burst.emission;
        emission.rateOverTime = 0f;
        // With emission over time at 0, this single burst at time 0 is all that is emitted: 60
        // particles plus 15 per verse.
        emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)(60 + (verses * 15))) });

        ParticleSystem.ShapeModule shape = burst.shape;
        shape.shapeType = ParticleSystemShapeType.Hemisphere;
        shape.radius = 0.5f;
        shape.rotation = new Vector3(-90f, 0f, 0f);

        ParticleSystem.TrailModule trail = burst.trails;
        trail.enabled = true;
        trail.ratio = 1f;
        trail.lifetime = new ParticleSystem.MinMaxCurve(0.3f);
        trail.inheritParticleColor = true;
        trail.dieWithParticles = true;

        ParticleSystem.ColorOverLifetimeModule colour = burst.colorOverLifetime;
        colour.enabled = true;
        Gradient fade = new Gradient();
        fade.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
        colour.color = new ParticleSystem.MinMaxGradient(fade);

        // Unity adds this renderer alongside the ParticleSystem.
        ParticleSystemRenderer render = GetComponent<ParticleSystemRenderer>();
        render.sharedMaterial = BookPose.SoftMaterial();
        render.trailMaterial = Combat.LineMaterial;
        render.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

        burst.Play();
    }

    private void Update()
    {
        age += Time.deltaTime;
        float span = Mathf.Clamp01(age / Life);
        // Cubic ease-out: halfway through Life, span 0.5 gives 0.875 of the full spread.
        float eased = 1f - Mathf.Pow(1f - span, 3f);
        float fade = 1f - span;

        float time = Time.time * 0.4f;
        // The light is dark once span reaches two thirds, about 0.73 s, since Lerp clamps.
        flash.intensity = Mathf.Lerp(8f, 0f, span * 1.5f);
        flash.color = KvasirCasts.Hue(time, 1f, 0.3f);

        for (int i = 0; i < glyphs.Count; i++)
        {
            glyphs[i].localPosition = directions[i] * radius * eased;
            glyphs[i].rotation = Quaternion.LookRotation(directions[i]);
            KvasirCasts.SetColor(glyphLines[i], KvasirCasts.Hue(time + (i * 0.05f), fade, 0.5f));
        }
        if (shock != null)
        {
            shock.transform.localScale = Vector3.one * radius * eased;
            shock.startColor = shock.endColor = KvasirCasts.Hue(time + 0.5f, fade * 0.8f, 0.4f);
        }

        // The extra 0.6 s past Life leaves glyphs and ring in their final, faded state while the
        // particles and trails finish.
        if (age >= Life + 0.6f)
        {
            Destroy(gameObject);
        }
    }
}
