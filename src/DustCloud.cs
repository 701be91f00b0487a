/*
 * Spawns a one-shot, world-space burst of dust particles at a point and destroys it four seconds
 * later. Spawn sets up a new ParticleSystem on an inactive GameObject, then activates it and plays
 * it. The particle material is built once and cached. It is a copy of Combat.LineMaterial with a
 * procedurally drawn soft puff texture, so no dust appears until that line material exists.
 */
using UnityEngine;

namespace LoreAccurateDemigods;

// A quick ground burst: soft dust puffs are thrown outward along the ground, drift slowly upward,
// grow and fade out.
internal static class DustCloud
{
    public static void Spawn(Vector3 position, float radius)
    {
        Material material = Material;
        // While there is no puff material yet, because Combat.LineMaterial is unavailable, no
        // emitter object is created at all.
        if (material == null) return;

        GameObject emitter = new("lad_dust");
        // The object stays inactive while its modules are configured, so nothing emits early. It
        // is activated and played only after every module is set.
        emitter.SetActive(false);
        emitter.transform.position = position + Vector3.up * 0.2f;

        ParticleSystem particles = emitter.AddComponent<ParticleSystem>();
        ParticleSystem.MainModule main = particles.main;
        main.playOnAwake = false;
        main.loop = false;
        main.duration = 0.3f;
        main.startLifetime = new ParticleSystem.MinMaxCurve(1.6f, 2.8f);
        // Outward speed scales with radius: radius 2.5 gives 3 to 6 m/s, and radius 1 gives 1.2 to
        // 2.4 m/s.
        main.startSpeed = new ParticleSystem.MinMaxCurve(radius * 1.2f, radius * 2.4f);
        main.startSize = new ParticleSystem.MinMaxCurve(1.2f, 2.6f);
        main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
        main.startColor = new ParticleSystem.MinMaxGradient(
            new Color(0.52f, 0.47f, 0.38f, 0.75f),
            new Color(0.66f, 0.61f, 0.52f, 0.75f));
        // A small negative gravity lifts the particles slightly, on top of the upward velocity set
        // below.
        main.gravityModifier = -0.02f;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        // The two bursts total 70 particles, which fits within this cap.
        main.maxParticles = 120;

        ParticleSystem.EmissionModule emission = particles.emission;
        emission.rateOverTime = 0f;
        emission.SetBursts(new[]
        {
            new ParticleSystem.Burst(0f, (short)55),
            new ParticleSystem.Burst(0.05f, (short)15)
        });

        // Launched from the ground outward, not up out of it.
        ParticleSystem.ShapeModule shape = particles.shape;
        shape.shapeType = ParticleSystemShapeType.Circle;
        shape.radius = radius * 0.35f;
        shape.rotation = new Vector3(90f, 0f, 0f); // disc lying on the ground

        ParticleSystem.VelocityOverLifetimeModule velocity = particles.velocityOverLifetime;
        velocity.enabled = true;
        velocity.space = ParticleSystemSimulationSpace.World;
        velocity.x = new ParticleSystem.MinMaxCurve(0f, 0f);
        velocity.y = new ParticleSystem.MinMaxCurve(0.4f, 1.2f); // drifts slowly upward
        velocity.z = new ParticleSystem.MinMaxCurve(0f, 0f);

        // Damp the outward rush: the cloud spreads fast, then slows and holds rather than racing off.
        ParticleSystem.LimitVelocityOverLifetimeModule limit = particles.limitVelocityOverLifetime;
        limit.enabled = true;
        limit.limit = 0.6f;
        limit.dampen = 0.12f;

        // Grows steadily over its life.
        ParticleSystem.SizeOverLifetimeModule size = particles.sizeOverLifetime;
        size.enabled = true;
        // This curve multiplies the start size, from 0.5 at birth to 1.8 at death, so a 2 m
        // particle grows from 1 m to 3.6 m.
        size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
            new Keyframe(0f, 0.5f), new Keyframe(1f, 1.8f)));

        ParticleSystem.RotationOverLifetimeModule twist = particles.rotationOverLifetime;
        twist.enabled = true;
        twist.z = new ParticleSystem.MinMaxCurve(-0.6f, 0.6f);

        ParticleSystem.ColorOverLifetimeModule fade = particles.colorOverLifetime;
        fade.enabled = true;
        Gradient gradient = new();
        // Alpha here multiplies the 0.75 start alpha. It is zero at birth, full by 8% of life, 0.6
        // at halfway and zero at death, so puffs never pop in or out.
        gradient.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[]
            {
                new GradientAlphaKey(0f, 0f),
                new GradientAlphaKey(1f, 0.08f),
                new GradientAlphaKey(0.6f, 0.5f),
                new GradientAlphaKey(0f, 1f)
            });
        fade.color = new ParticleSystem.MinMaxGradient(gradient);

        ParticleSystemRenderer renderer = emitter.GetComponent<ParticleSystemRenderer>();
        renderer.sharedMaterial = material;
        renderer.renderMode = ParticleSystemRenderMode.Billboard;
        renderer.sortMode = ParticleSystemSortMode.Distance;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;

        emitter.SetActive(true);
        particles.Play();
        // Four seconds outlasts the 0.3 s emission plus the longest particle lifetime of 2.8 s.
        Object.Destroy(emitter, 4f);
    }

    internal static Material PuffMaterial => Material;
    private static Material material;
    /// <summary>
    /// The material is built lazily and cached in the field. While Combat.LineMaterial is null it
    /// stays null and is retried on the next access.
    /// </summary>
    private static Material Material
    {
        get
        {
            if (material == null && Combat.LineMaterial != null)
            {
                material = new Material(Combat.LineMaterial) { mainTexture = BuildPuffTexture() };
            }
            return material;
        }
    }

    /// <summary>
    /// Draws a 64x64 white texture with mipmaps whose alpha is a soft, noisy disc. Only alpha
    /// varies, so the colour comes from the particle tint.
    /// </summary>
    private static Texture2D BuildPuffTexture()
    {
        const int size = 64;
        Texture2D texture = new(size, size, TextureFormat.RGBA32, true)
        {
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Bilinear,
            name = "dust_puff"
        };
        Color[] pixels = new Color[size * size];
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                // Pixel centres are mapped to -1..1, so distance 1 is the texture edge and the
                // corners fall outside the disc.
                float dx = (x + 0.5f) / size * 2f - 1f;
                float dy = (y + 0.5f) / size * 2f - 1f;
                float radius = Mathf.Sqrt(dx * dx + dy * dy);
                // The Perlin value is rescaled to 0.4..1.0, so the noise thins the puff but never
                // cuts it out entirely.
                float noise = Mathf.PerlinNoise(x * 0.12f, y * 0.12f) * 0.6f + 0.4f;
                float alpha = Mathf.Clamp01(1f - radius) * noise;
                // Smoothstep on alpha: 0.5 stays 0.5, 0.2 becomes 0.104 and 0.8 becomes 0.896,
                // softening the falloff while keeping the middle dense.
                alpha = alpha * alpha * (3f - 2f * alpha);
                pixels[y * size + x] = new Color(1f, 1f, 1f, alpha);
            }
        }
        texture.SetPixels(pixels);
        // Passing true also rebuilds the mip levels from the new pixels.
        texture.Apply(true);
        return texture;
    }
}
