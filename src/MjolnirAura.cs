/*
 * Adds a lightning aura to an object that has a MjolnirModel. Start builds a child root holding
 * two spark emitters, a point light and a seven-point line. Update then flickers the light every
 * frame and, every 0.25 to 0.8 s, shows a jagged arc from the hammer's tip for 0.1 s. OnDestroy
 * removes the root, so removing only this component still clears everything it made.
 */
using UnityEngine;

namespace LoreAccurateDemigods;

// Lightning around the hammer: sparks curling up off it, a flicker of light, and an arc now
// and then. Its objects hang under the model and go when this component does.
internal class MjolnirAura : MonoBehaviour
{
    private MjolnirModel model;
    private GameObject root;
    private Light glow;
    private LineRenderer arc;
    private float arcUntil;
    private float nextArc;

    private void Start()
    {
        model = GetComponent<MjolnirModel>();
        // Emitter positions are in model-local units, so the parent's scale applies to them. The
        // radii are worked out from this world-scaled length instead.
        float world = model.Length * transform.lossyScale.y;
        root = new GameObject("mjolnir_aura");
        root.transform.SetParent(transform, false);

        // Sparks around the head and along the grip.
        Sparks(root.transform, Vector3.up * model.Length * 0.85f, world * 0.35f, 40f);
        Sparks(root.transform, Vector3.up * model.Length * 0.4f, world * 0.2f, 18f);

        GameObject light = new GameObject("aura_light");
        light.transform.SetParent(root.transform, false);
        light.transform.localPosition = Vector3.up * model.Length * 0.6f;
        glow = light.AddComponent<Light>();
        glow.type = LightType.Point;
        glow.color = new Color(0.55f, 0.8f, 1f);
        glow.range = 4f;
        glow.shadows = LightShadows.None;

        arc = Combat.CreateLine(root.transform, "aura_arc", 7);
        if (arc != null)
        {
            arc.startWidth = 0.05f;
            arc.endWidth = 0.02f;
            // The arc stays hidden until Update draws its first strike.
            arc.enabled = false;
        }
    }

    // A small spherical emitter of blue-white sparks.
    private static void Sparks(Transform parent, Vector3 localCenter, float radius, float rate)
    {
        GameObject go = new GameObject("aura_sparks");
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localCenter;
        ParticleSystem ps = go.AddComponent<ParticleSystem>();
        // The new system is stopped and cleared so it is configured from a blank state before Play
        // starts it.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        ParticleSystem.MainModule main = ps.main;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.15f, 0.45f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.5f, 2.5f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.03f, 0.08f);
        main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.6f, 0.85f, 1f), Color.white);
        // World space leaves sparks behind when the hammer moves, instead of carrying them along
        // with it.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        // At 40 per second and at most 0.45 s of life, about 18 particles are alive at once, well
        // under this cap.
        main.maxParticles = 120;
        ParticleSystem.EmissionModule emission = ps.emission;
        emission.rateOverTime = rate;
        ParticleSystem.ShapeModule shape = ps.shape;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        // The radius never goes below 0.1, even for a very small hammer.
        shape.radius = Mathf.Max(0.1f, radius);
        Renderer r = go.GetComponent<ParticleSystemRenderer>();
        r.sharedMaterial = BookPose.SoftMaterial();
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        ps.Play();
    }

    private void Update()
    {
        if (glow != null)
        {
            // Intensity is re-rolled every frame, between 0.7 and 2.1.
            glow.intensity = 1.2f + Random.Range(-0.5f, 0.9f);
        }

        if (arc == null || model == null)
        {
            return;
        }

        if (Time.time >= nextArc)
        {
            nextArc = Time.time + Random.Range(0.25f, 0.8f);
            arcUntil = Time.time + 0.1f;
            // The tip in world space: the model's up axis times its length scaled to world size.
            Vector3 from = transform.position + transform.up * model.Length * transform.lossyScale.y;
            Vector3 around = Random.insideUnitSphere;
            around.y = 0f;
            // The arc ends 0.4 to 1 away horizontally and 0.15 lower. If the random vector has no
            // horizontal part, normalized gives zero and the arc drops straight down.
            Vector3 to = from + around.normalized * Random.Range(0.4f, 1f) + Vector3.down * 0.15f;
            for (int i = 0; i < 7; i++)
            {
                float t = i / 6f;
                Vector3 p = Vector3.Lerp(from, to, t);
                if (i > 0 && i < 6)
                {
                    // Both ends stay fixed; only the five middle points are jittered, by up to
                    // 0.12.
                    p += Random.insideUnitSphere * 0.12f;
                }

                arc.SetPosition(i, p);
            }

            arc.startColor = arc.endColor = new Color(0.75f, 0.9f, 1f, 0.95f);
            arc.enabled = true;
        }
        else if (arc.enabled && Time.time >= arcUntil)
        {
            // The gap between strikes is at least 0.25 s, longer than the 0.1 s display, so each
            // arc is hidden before the next one is drawn.
            arc.enabled = false;
        }
    }

    private void OnDestroy()
    {
        if (root != null)
        {
            Destroy(root);
        }
    }
}
