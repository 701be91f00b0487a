/*
 * Draws a per-player energy beam that starts with Aim and fades out after Off. Aim builds a fresh
 * set of visuals under one root object and records the start time. Each LateUpdate moves the root
 * to the beam origin, swells the rings and flies the glyphs out over the first second. Only after
 * that second does it draw the two beam lines to the traced end point, with lights, sound and
 * sparks. After Off, the fade value drives every alpha, width and light down until the root is
 * destroyed and the component disables itself.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LoreAccurateDemigods;

/// <summary>
/// The book's energy beam: a colored laser that follows the eyes and ends at the
/// first thing in its way, with rings, orbiting runes, lights and sparks.
/// </summary>
internal class RuneBeamFx : MonoBehaviour
{
    /// <summary>
    /// Number of orbiting glyphs built; their shapes cycle through RuneBolt.Glyphs, so a shorter
    /// shape list repeats.
    /// </summary>
    private const int GlyphCount = 10;

    private Player player;
    private GameObject root;
    private LineRenderer beam;
    private LineRenderer core;
    private Light originLight;
    private Light endLight;
    private ParticleSystem impact;
    private readonly List<LineRenderer> rings = new List<LineRenderer>();
    /// <summary>
    /// Filled by Build and read by LateUpdate by index: glyphs[i] and glyphLines[i] belong to the
    /// same glyph.
    /// </summary>
    private readonly List<Transform> glyphs = new List<Transform>();
    private readonly List<List<LineRenderer>> glyphLines = new List<List<LineRenderer>>();
    /// <summary>
    /// The gradient and its key arrays are fields so that LateUpdate refills them in place each
    /// frame instead of allocating new ones.
    /// </summary>
    private readonly Gradient gradient = new Gradient();
    private readonly GradientColorKey[] colorKeys = new GradientColorKey[4];
    private readonly GradientAlphaKey[] alphaKeys = new GradientAlphaKey[2];

    /// <summary>
    /// Shown pitch, eased toward targetPitch at 90 degrees per second.
    /// </summary>
    private float pitch;
    /// <summary>
    /// Time.time of the cast; the age measured from it drives the build-up.
    /// </summary>
    private float started;
    private bool on;
    /// <summary>
    /// Stays at 1 while on; after Off it falls by 3 per second, so the beam is gone about a third
    /// of a second later. Scales every alpha, width and light.
    /// </summary>
    private float fade;
    private float targetPitch;
    private AudioSource beamSound;
    /// <summary>
    /// Earliest time the next hit crackle may play; sparkBudget carries fractional sparks from one
    /// frame to the next.
    /// </summary>
    private float nextSizzle;
    private float sparkBudget;

    public static RuneBeamFx Get(Player player)
    {
        // Returns the player's existing component or adds one; player is assigned only when the
        // component is created.
        var fx = player.GetComponent<RuneBeamFx>();
        if (fx == null)
        {
            fx = player.gameObject.AddComponent<RuneBeamFx>();
            fx.player = player;
        }
        return fx;
    }

    /// <summary>Keep the column pointed at the target. Turns rotate it gently.</summary>
    public void Aim(float newPitch)
    {
        // While already on, only the target changes and LateUpdate turns toward it, e.g. from 0 to
        // 45 takes half a second. From off, including mid-fade, the pitch snaps, timing restarts
        // and Build replaces any old visuals.
        targetPitch = newPitch;
        if (!on)
        {
            pitch = newPitch;
            on = true;
            started = Time.time;
            fade = 1f;
            Build();
            // Re-enables LateUpdate, which disables itself once a fade finishes.
            enabled = true;

            // Holding is the cast: the power builds and the beam rises.
            beamSound = null;
            RuneSound.Play(NorseDemigods.Resources.SfxEnergyChanneling, player.transform, 0.8f);
            RuneSound.Play(NorseDemigods.Resources.SfxHarpStrike1, player.transform, 0.5f, 0.9f);
        }
    }

    public void Off()
    {
        // The closing sound plays only when switching from on. FadeOut detaches the hum from root,
        // so it keeps fading after the root is destroyed.
        if (on && player != null) RuneSound.Play(NorseDemigods.Resources.SfxBlink, player.transform, 0.6f, 0.8f);
        on = false;
        RuneSound.FadeOut(beamSound);
        beamSound = null;
    }

    private void Build()
    {
        // Any previous root, with all lights, lines and particles under it, is destroyed and the
        // lists emptied so their indices match the new objects.
        if (root != null) Destroy(root);
        rings.Clear();
        glyphs.Clear();
        glyphLines.Clear();

        root = new GameObject("rune_beam");

        // Three rings along the column, slowly twisting apart.
        rings.Add(KvasirCasts.Ring(root.transform, 0.35f, 0.04f));
        rings.Add(KvasirCasts.Ring(root.transform, 0.62f, 0.05f));
        rings.Add(KvasirCasts.Ring(root.transform, 0.9f, 0.035f));

        for (var i = 0; i < GlyphCount; i++)
        {
            var holder = new GameObject("beam_glyph");
            holder.transform.SetParent(root.transform, false);
            // Glyph holders start unpositioned; LateUpdate places them every frame.
            glyphLines.Add(KvasirCasts.Glyph(holder.transform, RuneBolt.Glyphs[i % RuneBolt.Glyphs.Length], 0.11f, 0.03f));
            glyphs.Add(holder.transform);
        }

        beam = Combat.CreateLine(root.transform, "beam", 2);
        core = Combat.CreateLine(root.transform, "beam_core", 2);
        // If CreateLine yields null, the lines stay absent and LateUpdate stops before the firing
        // stage. Otherwise they start hidden until the one-second build-up ends.
        if (beam != null)
        {
            beam.numCapVertices = 4;
            core.numCapVertices = 4;
            beam.enabled = core.enabled = false;
        }

        // Lights start at zero intensity and LateUpdate raises them. The end light and the spark
        // emitter share one child so they move together to the hit point.
        originLight = AddLight(root.transform, 4f);
        var end = new GameObject("beam_end");
        end.transform.SetParent(root.transform, false);
        endLight = AddLight(end.transform, 5f);
        impact = Impact(end.transform);
    }

    private static Light AddLight(Transform parent, float range)
    {
        var light = parent.gameObject.AddComponent<Light>();
        light.type = LightType.Point;
        light.range = range;
        light.intensity = 0f;
        light.shadows = LightShadows.None;
        return light;
    }

    /// <summary>
    /// Spark emitter with no steady emission: it is stopped and cleared, configured, then played,
    /// and sparks come only from Emit calls in LateUpdate. World simulation space leaves thrown
    /// sparks where they were emitted while the beam end moves.
    /// </summary>
    private static ParticleSystem Impact(Transform parent)
    {
        var particles = parent.gameObject.AddComponent<ParticleSystem>();
        particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = particles.main;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.2f, 0.45f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(3f, 7f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.08f, 0.2f);
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.maxParticles = 150;
        var emission = particles.emission;
        emission.rateOverTime = 0f;
        var shape = particles.shape;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius = 0.2f;
        parent.GetComponent<ParticleSystemRenderer>().sharedMaterial = BookPose.SoftMaterial();
        particles.Play();
        return particles;
    }

    private void LateUpdate()
    {
        // Root or player gone: stop updating until Aim starts it again.
        if (root == null || player == null)
        {
            enabled = false;
            return;
        }

        var dt = Time.deltaTime;
        if (!on)
        {
            fade -= dt * 3f;
            if (fade <= 0f)
            {
                // Once fully faded, the visuals are destroyed; a later Aim rebuilds them.
                Destroy(root);
                root = null;
                enabled = false;
                return;
            }
        }

        pitch = Mathf.MoveTowards(pitch, targetPitch, dt * 90f);
        var age = Time.time - started;
        // Build-up lasts one second: grow goes from 0 to 1 linearly and swell eases it, e.g. age
        // 0.25 gives swell about 0.16 and age 0.5 gives 0.5.
        var grow = Mathf.Clamp01(age / 1f);
        var swell = Mathf.SmoothStep(0f, 1f, grow);

        // The root sits at the beam origin facing along aim, so ring and glyph local positions are
        // measured around the beam axis.
        var origin = KvasirCasts.BeamOrigin(player, out var aim, pitch);
        root.transform.position = origin;
        root.transform.rotation = Quaternion.LookRotation(aim);

        // Point near the head from which the glyphs fly out to their orbit.
        var head = player.transform.position + Vector3.up * 1.95f + player.transform.forward * 0.45f;
        var hue = Time.time * 0.25f;

        for (var i = 0; i < rings.Count; i++)
        {
            var ring = rings[i];
            if (ring == null) continue;
            ring.transform.localScale = Vector3.one * swell;
            // Even rings turn at 70 degrees per second and odd ones at -50, so neighbours twist
            // apart; each ring's hue is offset by 0.18.
            ring.transform.localRotation = Quaternion.Euler(0f, 0f,
                Time.time * (i % 2 == 0 ? 70f : -50f));
            ring.endColor = ring.startColor = KvasirCasts.Hue(hue + i * 0.18f, 0.85f * fade, 0.6f);
        }

        for (var i = 0; i < glyphs.Count; i++)
        {
            // Glyph i starts 0.05 s after the one before and takes 0.8 s to reach its orbit, so
            // the tenth arrives at 1.25 s, after the beam fires. Angles are evenly spaced, 36
            // degrees apart for ten, and turn at 0.9 radians per second. Alpha follows spawn, so
            // glyphs fade in.
            var spawn = Mathf.Clamp01((age - i * 0.05f) / 0.8f);
            var angle = i * Mathf.PI * 2f / glyphs.Count + Time.time * 0.9f;
            var orbit = root.transform.TransformPoint(new Vector3(
                Mathf.Cos(angle) * 0.62f, Mathf.Sin(angle) * 0.62f, -0.05f));
            glyphs[i].position = Vector3.Lerp(head, orbit, Mathf.SmoothStep(0f, 1f, spawn));
            glyphs[i].rotation = Quaternion.LookRotation(aim,
                root.transform.TransformDirection(new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f)));
            KvasirCasts.SetColor(glyphLines[i], KvasirCasts.Hue(hue + i * 0.1f, spawn * fade, 0.45f));
        }

        originLight.color = KvasirCasts.Hue(hue, 1f, 0.4f);
        originLight.intensity = 2.5f * swell * fade;

        // Beam lines show only once age reaches one second.
        var firing = grow >= 1f;
        if (beam != null) beam.enabled = core.enabled = firing;
        if (!firing || beam == null) return;

        // The beam hums as long as it is out; when it touches a target it
        // crackles with sparks or flame now and then.
        if (on && beamSound == null)
        {
            // Starts the blast and the looping hum on the first firing frame; Aim clears beamSound
            // so each new cast starts them again.
            RuneSound.Play(NorseDemigods.Resources.SfxEnergyBlast, root.transform, 0.7f, 1.2f);
            beamSound = RuneSound.Loop(NorseDemigods.Resources.SfxEnergyBeam, root.transform, 0.75f);
        }
        // Hum pitch wobbles by up to 6 percent.
        if (beamSound != null) beamSound.pitch = 1f + Mathf.Sin(Time.time * 1.3f) * 0.06f;

        // The trace gives the end point and the struck target; target may be null when nothing is
        // hit.
        var end = KvasirCasts.BeamTrace(player, origin, aim, out var target);
        if (on && target != null && Time.time >= nextSizzle)
        {
            // Crackles are limited to one per half second while a target is hit, picking one of
            // two clips at random.
            nextSizzle = Time.time + 0.5f;
            RuneSound.Play(Random.value < 0.5f ? NorseDemigods.Resources.SfxElectricity : NorseDemigods.Resources.SfxFireBurst,
                end, 0.45f, Random.Range(0.9f, 1.15f), 30f);
        }
        // Width flicker of plus or minus 8 percent; the wide beam tapers from origin to end, and
        // the white core runs inside it.
        var flicker = 1f + Mathf.Sin(Time.time * 37f) * 0.08f;
        beam.SetPosition(0, origin);
        beam.SetPosition(1, end);
        beam.startWidth = 0.42f * flicker * fade;
        beam.endWidth = 0.3f * flicker * fade;
        // Four color keys at 0, 1/3, 2/3 and 1, with hues stepping by 0.25; alpha runs from 0.6 to
        // 0.45, both scaled by fade.
        for (var i = 0; i < 4; i++)
            colorKeys[i] = new GradientColorKey(KvasirCasts.Hue(hue + i * 0.25f, 1f, 0.6f), i / 3f);
        alphaKeys[0] = new GradientAlphaKey(0.6f * fade, 0f);
        alphaKeys[1] = new GradientAlphaKey(0.45f * fade, 1f);
        gradient.SetKeys(colorKeys, alphaKeys);
        beam.colorGradient = gradient;

        core.SetPosition(0, origin);
        core.SetPosition(1, end);
        core.startWidth = 0.13f * flicker * fade;
        core.endWidth = 0.09f * flicker * fade;
        core.startColor = core.endColor = new Color(1f, 1f, 1f, 0.95f * fade);

        // The end light is pulled 0.3 back along aim so it sits in front of the struck surface.
        endLight.transform.position = end - aim * 0.3f;
        endLight.color = KvasirCasts.Hue(hue + 0.75f, 1f, 0.5f);
        endLight.intensity = 3f * fade;

        // Sparks thrown off at the end of the beam.
        if (on)
        {
            // Sparks accrue at 90 per second and only whole ones are emitted, e.g. a 0.016 s frame
            // adds 1.44, emits 1 and keeps 0.44. No new sparks appear during the fade.
            sparkBudget += dt * 90f;
            var count = (int)sparkBudget;
            if (count > 0)
            {
                sparkBudget -= count;
                var emit = new ParticleSystem.EmitParams
                {
                    startColor = KvasirCasts.Hue(hue + Random.value, 1f, 0.5f)
                };
                impact.Emit(emit, count);
            }
        }
    }

    private void OnDestroy()
    {
        // Detaches and fades the hum before the root it may be parented to is destroyed.
        RuneSound.FadeOut(beamSound);
        if (root != null) Destroy(root);
    }
}
