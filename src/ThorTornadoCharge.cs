/*
 * Turns a tornado effect into a charged storm, either directly through Apply or after polling for
 * the networked effect instance. Start records the original scale and sets up a glow light, a pool
 * of five bolt lines and a separate cloud object, then plays thunder. Update swells the effect to
 * three times its size over two seconds while keeping its base at ground level, and fires short
 * random bolts around the column. The clouds live outside the effect's hierarchy, so Update keeps
 * them above it and OnDestroy fades them out. Apply also hands the effect to ThorTornado.
 */
using System.Collections.Generic;
using NorseDemigods;
using UnityEngine;

namespace LoreAccurateDemigods;

// A charged tornado: the ring grows, glows and crackles with lightning under a drifting cloud cover.

internal class ThorTornadoCharge : MonoBehaviour
{
    /// <summary>
    /// Final size multiplier, reached after GrowTime seconds.
    /// </summary>
    private const float Scale = 3f;
    private const float GrowTime = 2f;
    private const int Bolts = 5;
    /// <summary>
    /// Points per bolt line, both endpoints included.
    /// </summary>
    private const int BoltPoints = 8;

    private readonly LineRenderer[] bolts = new LineRenderer[Bolts];
    /// <summary>
    /// Seconds each bolt line stays visible; a line is hidden once its value drops to 0 or below.
    /// </summary>
    private readonly float[] boltLife = new float[Bolts];
    private readonly List<Transform> children = new List<Transform>();
    /// <summary>
    /// Original local positions of the direct children, index-matched with children.
    /// </summary>
    private readonly List<Vector3> childBase = new List<Vector3>();
    private Vector3 baseScale;
    private float started;
    /// <summary>
    /// True when the root has no particle system of its own, so its visuals sit in children that
    /// can be lifted.
    /// </summary>
    private bool shifted;

    /// <summary>
    /// Cloud base height above the effect origin, kept in step each Update.
    /// </summary>
    private const float CloudHeight = 37.8f;

    private Light glow;
    private float nextBolt;
    private float nextThunder;

    private static Texture2D softTexture;

    public static void Apply(GameObject fx)
    {
        // Makes Apply idempotent: a second call on the same effect does nothing, so OnCharged runs
        // once per effect.
        if (fx == null || fx.GetComponent<ThorTornadoCharge>() != null) return;
        fx.AddComponent<ThorTornadoCharge>();
        ThorTornado.OnCharged(fx);
    }

    private GameObject clouds;

    // Waits up to four seconds for the effect instance to appear.
    public static System.Collections.IEnumerator ApplyWhenReady(ZDOID id)
    {
        // Polls every 0.25 s, about 16 tries, and gives up without effect if the id never
        // resolves; a missing ZNetScene counts as not found.
        var until = Time.time + 4f;
        while (Time.time < until)
        {
            var fx = ZNetScene.instance?.FindInstance(id);
            if (fx != null) { Apply(fx); yield break; }
            yield return new WaitForSeconds(0.25f);
        }
    }

    private void Start()
    {
        started = Time.time;
        // Growth multiplies the starting localScale, so an effect that was already scaled keeps
        // its proportions.
        baseScale = transform.localScale;
        // Hierarchy scaling makes particles follow the root's growing localScale; inactive systems
        // are included too.
        foreach (var ps in GetComponentsInChildren<ParticleSystem>(true))
        {
            var main = ps.main;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
        }

        shifted = GetComponent<ParticleSystem>() == null;
        if (shifted)
            foreach (Transform child in transform) { children.Add(child); childBase.Add(child.localPosition); }

        var g = new GameObject("thor_charge_glow");
        g.transform.SetParent(transform, false);
        glow = g.AddComponent<Light>();
        glow.type = LightType.Point;
        glow.color = new Color(0.55f, 0.75f, 1f);
        glow.range = 30f;
        glow.shadows = LightShadows.None;

        for (var i = 0; i < Bolts; i++)
        {
            // CreateLine may return null; such slots are skipped wherever bolts are used.
            bolts[i] = Combat.CreateLine(transform, "charge_bolt", BoltPoints);
            if (bolts[i] != null)
            {
                bolts[i].startColor = new Color(0.95f, 0.98f, 1f, 1f);
                bolts[i].endColor = new Color(0.45f, 0.65f, 1f, 0.7f);
                bolts[i].enabled = false;
            }
        }

        MakeClouds();
        RuneSound.Play(NorseDemigods.Resources.SfxThunder, transform.position, 1f, 0.8f, 120f);
    }

    // The clouds stop emitting and fade out on their own.
    private void OnDestroy()
    {
        if (clouds != null)
        {
            var ps = clouds.GetComponent<ParticleSystem>();
            if (ps != null) ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            // Eight seconds matches the longest particle lifetime, so the last puffs fade before
            // the object is removed.
            Destroy(clouds, 8f);
        }
    }

    // Cloud cover above the tornado.
    private void MakeClouds()
    {
        // Not parented to the effect, so the effect's growing scale does not also enlarge the
        // cloud layer.
        var go = clouds = new GameObject("thor_storm_clouds");
        go.transform.position = transform.position + Vector3.up * CloudHeight;

        var ps = go.AddComponent<ParticleSystem>();
        var main = ps.main;
        main.loop = true;
        main.startLifetime = new ParticleSystem.MinMaxCurve(5f, 8f);
        main.startSize = new ParticleSystem.MinMaxCurve(14f, 26f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.2f, 0.8f);
        main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
        main.startColor = new ParticleSystem.MinMaxGradient(
            new Color(0.16f, 0.18f, 0.24f, 0.8f), new Color(0.26f, 0.28f, 0.36f, 0.8f));
        main.maxParticles = 60;
        // Local simulation keeps live particles moving with the object as Update drags it along
        // with the tornado.
        main.simulationSpace = ParticleSystemSimulationSpace.Local;
        main.scalingMode = ParticleSystemScalingMode.Shape;

        var emission = ps.emission;
        emission.rateOverTime = 9f;

        var shape = ps.shape;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius = 16f;
        // A sphere flattened to one fifth height: 32 m across and about 6.4 m thick.
        shape.scale = new Vector3(1f, 0.2f, 1f);

        // Slow spin so the cover keeps moving.
        var spin = ps.rotationOverLifetime;
        spin.enabled = true;
        // Values are radians per second, so each puff turns at most about 8.6 degrees a second.
        spin.z = new ParticleSystem.MinMaxCurve(-0.15f, 0.15f);

        // Faded in and out over the lifetime.
        var fade = ps.colorOverLifetime;
        fade.enabled = true;
        var gradient = new Gradient();
        // Alpha rises from 0 to full over the first quarter of life, holds until 70% and falls
        // back to 0.
        gradient.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.25f), new GradientAlphaKey(1f, 0.7f), new GradientAlphaKey(0f, 1f) });
        fade.color = gradient;

        var r = ps.GetComponent<ParticleSystemRenderer>();
        r.renderMode = ParticleSystemRenderMode.Billboard;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        r.receiveShadows = false;
        // One material is shared by all clouds; if neither shader is found it stays null and is
        // tried again on the next charge.
        if (cloudMaterial == null)
        {
            var shader = Shader.Find("Legacy Shaders/Particles/Alpha Blended") ?? Shader.Find("Sprites/Default");
            if (shader != null) cloudMaterial = new Material(shader) { mainTexture = SoftTexture() };
        }
        r.sharedMaterial = cloudMaterial;

        ps.Play();
    }

    private static Material cloudMaterial;

    // One soft white disc; the particle's own colour tints it.
    private static Texture2D SoftTexture()
    {
        if (softTexture != null) return softTexture;
        // Built once and cached; Clamp stops edge pixels from wrapping into the opposite side.
        var tex = softTexture = new Texture2D(64, 64, TextureFormat.RGBA32, false)
        {
            wrapMode = TextureWrapMode.Clamp
        };
        for (var y = 0; y < 64; y++)
        {
            for (var x = 0; x < 64; x++)
            {
                // Pixel centres are mapped to -1..1, so d is the distance from the middle in
                // half-widths.
                var dx = (x + 0.5f) / 64f * 2f - 1f;
                var dy = (y + 0.5f) / 64f * 2f - 1f;
                var d = Mathf.Sqrt(dx * dx + dy * dy);
                var a = Mathf.Clamp01(1f - d);
                // Smoothstep on 1 - d: d = 0.5 gives 0.5, d = 0.75 gives about 0.156, and d >= 1,
                // such as the corners, is fully transparent.
                a = a * a * (3f - 2f * a);
                tex.SetPixel(x, y, new Color(1f, 1f, 1f, a));
            }
        }
        tex.Apply();
        return tex;
    }

    private void Update()
    {
        // Growth progress from 0 to 1 over GrowTime, then held at 1.
        var t = Mathf.Clamp01((Time.time - started) / GrowTime);
        var swell = Mathf.SmoothStep(0f, 1f, t);
        // s runs from 1 to 3; halfway (t = 0.5) SmoothStep gives 0.5, so s = 2.
        var s = Mathf.Lerp(1f, Scale, swell);
        transform.localScale = baseScale * s;

        if (shifted)
        {
            // With an unscaled effect the base sits 9 m below the origin, and scaling by s drops
            // it to 9s. A local lift of 9(s-1)/s becomes 9(s-1) in world units and puts the base
            // back at 9 m. At s = 3 the lift is 6 local, 18 world: 27 - 18 = 9.
            var lift = 9f * (s - 1f) / s;
            for (var i = 0; i < children.Count; i++)
                if (children[i] != null && children[i] != (glow != null ? glow.transform : null))
                    children[i].localPosition = childBase[i] + Vector3.up * lift;
        }

        if (clouds != null)
            clouds.transform.position = transform.position + Vector3.up * CloudHeight;

        var ground = transform.position + Vector3.down * 9f;
        // The bolt ring widens with growth, from 3 m to 9 m.
        var radius = 3f * s;
        var top = 43.2f;
        if (glow != null)
        {
            glow.transform.position = ground + Vector3.up * 8f;
            // The flicker scales with swell, so the light starts dark and ranges from 2 to 4.5
            // once fully grown.
            glow.intensity = 3f * swell + Random.Range(-1f, 1.5f) * swell;
        }

        for (var i = 0; i < Bolts; i++)
        {
            if (bolts[i] == null) continue;
            boltLife[i] -= Time.deltaTime;
            if (boltLife[i] <= 0f) bolts[i].enabled = false;
        }

        // A new bolt comes every 0.06 to 0.2 s, in a random slot even if that line is still
        // showing, which just redraws it.
        if (Time.time >= nextBolt)
        {
            nextBolt = Time.time + Random.Range(0.06f, 0.2f);
            var slot = Random.Range(0, Bolts);
            // The early return only drops this frame's bolt, since it is the last step of Update.
            if (bolts[slot] == null) return;

            // About one bolt in five is a ground strike: from near the column top, up to 8 m off,
            // down to the ground within 2.5 ring radii. The rest are arcs of 3 to 7 m from points
            // in the column, half that length at the start of growth.
            var groundStrike = Random.value < 0.2f;
            var a = groundStrike
                ? ground + Vector3.up * top + Random.insideUnitSphere * 8f
                : ground + Vector3.up * Random.Range(1f, top * 0.8f) + FlatOffset(radius * Random.Range(0.3f, 1f));
            var impact = groundStrike
                ? ground + FlatOffset(radius * 2.5f)
                : a + Random.onUnitSphere * Random.Range(3f, 7f) * (0.5f + swell * 0.5f);
            DrawBolt(bolts[slot], a, impact, groundStrike ? 0.35f : 0.14f);
            boltLife[slot] = Random.Range(0.06f, 0.14f);
            // Thunder plays only for ground strikes, at most once every 1.5 to 3.5 s.
            if (groundStrike && Time.time >= nextThunder)
            {
                nextThunder = Time.time + Random.Range(1.5f, 3.5f);
                RuneSound.Play(NorseDemigods.Resources.SfxThunder, impact,
                    0.8f, Random.Range(0.8f, 1.1f), 120f);
            }
        }
    }

    private static Vector3 FlatOffset(float radius)
    {
        // Uniform point in a horizontal disc of the given radius around zero.
        var c = Random.insideUnitCircle * radius;
        return new Vector3(c.x, 0f, c.y);
    }

    // A jagged bolt between two pinned endpoints.
    private static void DrawBolt(LineRenderer line, Vector3 a, Vector3 b, float width)
    {
        line.startWidth = width;
        line.endWidth = width * 0.4f;
        var axis = (b - a);
        var span = axis.magnitude;
        // Crossing with a random direction picks a random perpendicular; the second cross gives
        // the third axis, so jitter spans the whole plane across the bolt.
        var perp = Vector3.Cross(axis.normalized, Random.onUnitSphere).normalized;
        var third = Vector3.Cross(axis.normalized, perp);
        for (var i = 0; i < BoltPoints; i++)
        {
            var f = i / (float)(BoltPoints - 1);
            var spine = Vector3.Lerp(a, b, f);
            if (i > 0 && i < BoltPoints - 1)
            {
                // Inner points move up to 8% of the bolt length on each cross axis, so a 10 m bolt
                // jags by up to 0.8 m.
                var jag = span * 0.08f;
                spine += perp * Random.Range(-jag, jag) + third * Random.Range(-jag, jag);
            }
            line.SetPosition(i, spine);
        }
        // Update hides the line again when its boltLife runs out.
        line.enabled = true;
    }
}
