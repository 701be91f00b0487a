/*
 * Base for the ambient scenes shown at a throne. Make picks a subclass by kind, builds a root
 * object at the throne's pose and calls Begin. The owner then calls Tick each frame, which
 * advances age, computes the fade factor and keeps root on the throne before the subclass Update
 * runs. End marks when the fade-out starts; Finished becomes true EndTime seconds later. Stop
 * destroys root and runs Cleanup. The protected helpers build lights, particle motes and line
 * rings under root, and set their fading, for subclasses.
 */
using UnityEngine;

namespace LoreAccurateDemigods
{
    internal abstract class ThroneScene
    {
        protected GameObject root;
        protected Transform throne;
        protected Transform seat;
        protected float age;
        /// <summary>
        /// Multiplier from 0 to 1, recomputed by Tick: it ramps up over FadeTime and down after
        /// End.
        /// </summary>
        protected float fade = 1f;
        protected const float FadeTime = 2f;
        /// <summary>
        /// -1 until End is called, then the age at that call.
        /// </summary>
        private float endAge = -1f;
        private static int groundMask;

        protected abstract void Begin();

        protected abstract void Update(float dt);

        public bool Ending => endAge >= 0f;

        /// <summary>
        /// For example, End at age 10 with the default EndTime of 2 finishes once age passes 12.
        /// </summary>
        public bool Finished => Ending && age - endAge > EndTime;

        protected virtual float EndTime => 2f;

        protected float EndElapsed => Ending ? age - endAge : 0f;

        public static ThroneScene Make(int kind, Transform throne, Transform seat)
        {
            // Any kind other than 1 or 2 gives ForestScene.
            ThroneScene scene = kind == 2 ? (ThroneScene)new SeaScene() : kind == 1 ? new AsgardScene() : new ForestScene();
            scene.throne = throne;
            scene.seat = seat;
            scene.root = new GameObject("lad_throne_scene");
            scene.root.transform.SetPositionAndRotation(throne.position, throne.rotation);
            // Begin runs after throne, seat and root are set, so subclasses can build under root.
            scene.Begin();
            return scene;
        }

        public void End()
        {
            // Repeated calls keep the first end time.
            if (!Ending)
            {
                endAge = age;
            }
        }

        public void Tick(float dt)
        {
            age += dt;
            float appear = Mathf.Clamp01(age / FadeTime);
            // The fade-in and fade-out multiply. End at age 1 leaves appear at 0.5; at age 1.5
            // fade is 0.75 × 0.75 = 0.5625. End at age 5 gives 0.5 at age 6.
            fade = Ending ? Mathf.Clamp01(1f - (age - endAge) / FadeTime) * appear : appear;
            if (throne != null)
            {
                // If the throne is gone, root stays where it was last placed.
                root.transform.SetPositionAndRotation(throne.position, throne.rotation);
            }
            Update(dt);
        }

        public void Stop(bool now)
        {
            if (root != null)
            {
                Object.Destroy(root);
                root = null;
            }
            // Cleanup runs on every call, even when root was already destroyed.
            Cleanup();
        }

        protected virtual void Cleanup()
        {
        }

        protected Vector3 World(Vector3 local)
        {
            // Turns offsets relative to the throne's pose into world positions.
            return root.transform.TransformPoint(local);
        }

        protected static float GroundAt(Vector3 p)
        {
            if (groundMask == 0)
            {
                groundMask = LayerMask.GetMask("terrain", "piece", "static_solid", "Default");
            }
            // The ray starts 3 above p and reaches 5 below it. Misses fall back to ZoneSystem
            // height, then to p.y.
            if (Physics.Raycast(p + Vector3.up * 3f, Vector3.down, out RaycastHit hit, 8f, groundMask, QueryTriggerInteraction.Ignore))
            {
                return hit.point.y;
            }
            return ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(p) : p.y;
        }

        protected Light AddLight(Vector3 local, Color color, float range)
        {
            GameObject go = new GameObject("light");
            go.transform.SetParent(root.transform, false);
            go.transform.localPosition = local;
            Light light = go.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = color;
            light.range = range;
            // Starts dark, so it gives no light until a caller raises its intensity.
            light.intensity = 0f;
            light.shadows = LightShadows.None;
            return light;
        }

        protected ParticleSystem Motes(Transform parent, Color color, float rate, float speedMin, float speedMax, float life, float sizeMin, float sizeMax, float radius, Vector3 velocity)
        {
            GameObject go = new GameObject("motes");
            go.transform.SetParent(parent, false);
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // Stopped and cleared so the modules are configured before Play below.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = ps.main;
            // Each mote lives between 70% and 100% of life.
            main.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.7f, life);
            main.startSpeed = new ParticleSystem.MinMaxCurve(speedMin, speedMax);
            main.startSize = new ParticleSystem.MinMaxCurve(sizeMin, sizeMax);
            main.startColor = color;
            // World simulation keeps emitted motes in place when the parent moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 400;
            main.playOnAwake = false;
            ParticleSystem.EmissionModule emission = ps.emission;
            emission.rateOverTime = rate;
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = radius;
            // Rotating the emit circle -90° about x lays it flat in the horizontal plane.
            shape.rotation = new Vector3(-90f, 0f, 0f);
            ParticleSystem.VelocityOverLifetimeModule vel = ps.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.World;
            vel.x = new ParticleSystem.MinMaxCurve(velocity.x);
            vel.y = new ParticleSystem.MinMaxCurve(velocity.y);
            vel.z = new ParticleSystem.MinMaxCurve(velocity.z);
            ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient grad = new Gradient();
            // Colour stays white, so startColor sets the tint. Alpha rises to full by 15% of life,
            // is 0.8 at 70% and reaches 0 at the end.
            grad.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f), new GradientAlphaKey(0.8f, 0.7f), new GradientAlphaKey(0f, 1f) });
            col.color = grad;
            go.GetComponent<ParticleSystemRenderer>().sharedMaterial = BookPose.SoftMaterial();
            ps.Play();
            return ps;
        }

        protected LineRenderer Ring(Transform parent, Vector3 local, float radius, float width, Color color)
        {
            const int Segments = 48;
            LineRenderer line = Combat.CreateLine(parent, "ring", Segments);
            if (line == null)
            {
                return null;
            }
            line.useWorldSpace = false;
            line.loop = true;
            line.startWidth = line.endWidth = width;
            line.startColor = line.endColor = color;
            // 48 points spaced 7.5° apart in the local XZ plane; loop joins the last point to the
            // first.
            for (int i = 0; i < Segments; i++)
            {
                float a = i * Mathf.PI * 2f / Segments;
                line.SetPosition(i, local + new Vector3(Mathf.Cos(a) * radius, 0f, Mathf.Sin(a) * radius));
            }
            return line;
        }

        protected static void SetAlpha(LineRenderer line, Color c, float a)
        {
            if (line != null)
            {
                // Scales the colour's own alpha; a of 0.5 on alpha 0.8 gives 0.4.
                line.startColor = line.endColor = new Color(c.r, c.g, c.b, c.a * a);
            }
        }

        protected static void SetParticleAlpha(ParticleSystem ps, float a, float rate)
        {
            if (ps == null)
            {
                return;
            }
            ParticleSystem.EmissionModule emission = ps.emission;
            // Fading is done by scaling the emission rate, so motes already alive keep their
            // colour. For example, rate 40 at a = 0.25 emits 10 per second.
            emission.rateOverTime = rate * a;
        }
    }
}
