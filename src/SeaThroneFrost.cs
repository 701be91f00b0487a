/*
 * Builds a frost effect around the object it sits on while the game camera is near, grows it over
 * a few seconds, and tears it down when the camera moves away. Update polls the camera distance
 * every half second and calls Build or Drop. Build lays out a noisy snow disc, clusters of crystal
 * spikes, a point light and two particle systems under one child root, all seeded from the
 * object's position. Update then scales the snow and each crystal in over time, and once every
 * crystal has settled, MergeCrystals swaps them for one combined mesh. Drop destroys the
 * per-instance meshes, while the crystal mesh and both materials are static and built lazily on
 * first use.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LoreAccurateDemigods
{
    /// <summary>
    /// A layer of thin ice that spreads outwards from the Sea Throne when the camera comes close and slowly
    /// freezes over. It's purely a look: no collider of its own.
    ///
    /// The snow, the crystals standing on it, the snowflakes and the rising mist are all built at runtime
    /// and disposed of when the camera leaves range; the crystal mesh and the materials are shared.
    /// </summary>
    internal class SeaThroneFrost : MonoBehaviour
    {
        /// <summary>
        /// Nominal radius of the snow sheet in local units; SnowMesh varies each edge point between
        /// 0.88 and about 1.04 times this.
        /// </summary>
        private const float Radius = 1.7f;
        /// <summary>
        /// Build happens within ShowWithin but Drop only beyond DropBeyond, so a camera hovering
        /// between 45 and 70 units neither rebuilds nor removes the effect on each check.
        /// </summary>
        private const float ShowWithin = 45f;
        private const float DropBeyond = 70f;
        /// <summary>
        /// Seconds for the sheet to scale out to full size; the light's base intensity ramps over
        /// the same time.
        /// </summary>
        private const float SpreadTime = 2.5f;
        /// <summary>
        /// Seconds each crystal takes to grow once its own delay has passed.
        /// </summary>
        private const float CrystalTime = 1.2f;

        /// <summary>
        /// Growth state of one crystal until MergeCrystals replaces them all: Size is its final
        /// scale, and Delay is the seconds after born at which it starts growing.
        /// </summary>
        private class Crystal
        {
            public Transform Transform;
            public Vector3 Size;
            public float Delay;
        }

        private readonly List<Crystal> crystals = new List<Crystal>();

        /// <summary>
        /// Child object holding everything Build creates; null means the effect isn't built, which
        /// Update and Drop both test.
        /// </summary>
        private GameObject root;
        private Transform snow;
        /// <summary>
        /// Meshes made at runtime by this instance, destroyed explicitly in Drop because destroying
        /// root does not free mesh objects.
        /// </summary>
        private Mesh snowMesh;
        private Mesh crystalsMesh;
        private Light glow;
        /// <summary>
        /// born is the Time.time of Build; grown turns true once every crystal has finished and
        /// been merged, after which only the light keeps animating.
        /// </summary>
        private float born;
        private bool grown;
        /// <summary>
        /// Time stamps that throttle the distance check to every 0.5 s and the light update to
        /// every 0.1 s.
        /// </summary>
        private float nextCheck;
        private float nextGlow;

        // ---- shared assets
        // Created once and reused across every throne.

        private static Mesh crystalMesh;
        /// <summary>
        /// Built on first request and never destroyed by Drop, since other thrones may share them.
        /// </summary>
        private static Material snowMaterial;
        private static Material crystalMaterial;

        private void Update()
        {
            // When Plugin.Headless is set, nothing is built or animated.
            if (Plugin.Headless)
            {
                return;
            }

            if (Time.time >= nextCheck)
            {
                nextCheck = Time.time + 0.5f;
                // With no camera the distance stays 0, so a built effect is kept rather than
                // dropped, and nothing new is built.
                Transform camera = GameCamera.instance != null ? GameCamera.instance.transform : null;
                float distance = camera != null ? Vector3.Distance(camera.position, transform.position) : 0f;
                if (root == null && camera != null && distance <= ShowWithin)
                {
                    Build();
                }
                else if (root != null && distance > DropBeyond)
                {
                    Drop();
                }
            }
            if (root == null)
            {
                return;
            }

            float elapsed = Time.time - born;
            if (glow != null && Time.time >= nextGlow)
            {
                nextGlow = Time.time + 0.1f;
                // Intensity ramps linearly to full over SpreadTime and then flickers between 0.43
                // and 0.67; at 1.25 s, for example, it is half of 0.55 plus the sine term.
                glow.intensity = Mathf.Clamp01(elapsed / SpreadTime) * (0.55f + 0.12f * Mathf.Sin(Time.time * 1.3f));
            }
            // After the merge the crystal list is empty and the scales are final, so the growth
            // work is skipped.
            if (grown)
            {
                return;
            }
            float spread = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed / SpreadTime));
            // The sheet widens from 15% to full size in x and z only, keeping its thin dome
            // height.
            snow.localScale = new Vector3(Mathf.Lerp(0.15f, 1f, spread), 1f, Mathf.Lerp(0.15f, 1f, spread));

            // Starts from whether the sheet has finished and is ANDed with every crystal, so the
            // merge waits for the slowest one.
            bool allGrown = spread >= 1f;
            foreach (Crystal crystal in crystals)
            {
                // t stays 0 until elapsed passes the crystal's Delay, then reaches 1 CrystalTime
                // seconds later.
                float t = Mathf.Clamp01((elapsed - crystal.Delay) / CrystalTime);
                // Overshoots a little before settling; the width follows the square root of the height, so a
                // tiny crystal doesn't start out as a sliver.
                float grow = t < 0.8f
                    ? Mathf.SmoothStep(0f, 1.08f, t / 0.8f)
                    : Mathf.Lerp(1.08f, 1f, (t - 0.8f) / 0.2f);
                // Worked example: t = 0.5 gives t/0.8 = 0.625, and SmoothStep to 1.08 gives about
                // 0.74, so height is 0.74 of Size.y and width sqrt(0.74) ≈ 0.86 of Size.x; the
                // 1e-3 floor keeps a crystal that hasn't started yet off a zero scale.
                crystal.Transform.localScale = new Vector3(
                    crystal.Size.x * Mathf.Max(1e-3f, Mathf.Sqrt(grow)),
                    crystal.Size.y * Mathf.Max(1e-3f, grow),
                    crystal.Size.z * Mathf.Max(1e-3f, Mathf.Sqrt(grow)));
                allGrown &= t >= 1f;
            }
            grown = allGrown;
            // Reached once, on the frame the last crystal gets to t = 1.
            if (grown)
            {
                MergeCrystals();
            }
        }

        /// <summary>
        /// Folds all of the crystals into one mesh once they've all settled, so they are drawn as one object
        /// rather than one each.
        /// </summary>
        private void MergeCrystals()
        {
            // Nothing to merge when the list is empty, so no empty mesh or holder is made.
            if (crystals.Count == 0)
            {
                return;
            }
            // Each crystal's world matrix is brought into root space, so the merged mesh lands in
            // the same place under a holder that sits at root's origin with no rotation or scale.
            Matrix4x4 worldToRoot = root.transform.worldToLocalMatrix;
            CombineInstance[] combine = new CombineInstance[crystals.Count];
            for (int i = 0; i < crystals.Count; i++)
            {
                combine[i] = new CombineInstance
                {
                    mesh = CrystalMesh(),
                    transform = worldToRoot * crystals[i].Transform.localToWorldMatrix,
                };
            }
            crystalsMesh = new Mesh { name = "sea_throne_crystals" };
            // Merging into one submesh with the matrices applied bakes each crystal's position,
            // rotation and final scale into the vertices.
            crystalsMesh.CombineMeshes(combine, true, true);

            foreach (Crystal crystal in crystals)
            {
                // The individual crystals are removed only after their matrices have been read
                // above.
                UnityEngine.Object.Destroy(crystal.Transform.gameObject);
            }
            crystals.Clear();

            // The layer is set here because Build's SetLayer pass ran before this holder existed.
            GameObject holder = new GameObject("frost_crystals") { layer = LayerMask.NameToLayer("effect") };
            holder.transform.SetParent(root.transform, false);
            // Also kept in crystalsMesh so Drop can destroy it.
            holder.AddComponent<MeshFilter>().sharedMesh = crystalsMesh;
            Renderer renderer = holder.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = CrystalMaterial();
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
        }

        // ---- main sheet
        private void Build()
        {
            // Resetting born restarts the growth clock and the light ramp on every rebuild.
            born = Time.time;
            grown = false;

            root = new GameObject("lad_sea_throne_frost");
            root.transform.SetParent(transform, false);

            // The spread is seeded from the position (it's the same across reloads and players).
            Vector3 here = transform.position;
            // The * operators bind tighter than ^, so the rounded x and z are each scaled by a
            // large constant and then XORed; every Next below draws from this one sequence, so
            // adding or reordering a draw changes the whole layout.
            System.Random random = new System.Random(Mathf.RoundToInt(here.x * 10f) * 73856093 ^ Mathf.RoundToInt(here.z * 10f) * 19349663);

            GameObject sheet = new GameObject("snow");
            sheet.transform.SetParent(root.transform, false);
            // Just above the water.
            sheet.transform.localPosition = new Vector3(0f, 0.015f, -0.05f);
            // SnowMesh takes the first draw from random, for its noise offset.
            snowMesh = SnowMesh(random);
            sheet.AddComponent<MeshFilter>().sharedMesh = snowMesh;
            Renderer surface = sheet.AddComponent<MeshRenderer>();
            surface.sharedMaterial = SnowMaterial();
            surface.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            surface.receiveShadows = false;
            snow = sheet.transform;

            // Six outer clusters are spread from 50° to 310° in 52° steps with ±12° jitter,
            // leaving a gap of about 100° around local +z (0°).
            int n = 6;
            // order is the growth delay; it rises by 0.09 s per crystal, so the clusters come up
            // one after another around the arc, each crystal with up to 0.3 s extra.
            float order = 0.6f;
            for (int i = 0; i < n; i++)
            {
                float around = 50f + (310f - 50f) / (n - 1) * i + Next(random, -12f, 12f);
                float reach = Next(random, 1.15f, 1.5f);
                Vector3 at = Around(around, reach);
                // A cluster rather than a single spike, leaning outwards.
                int count = 3 + random.Next(3);
                // random.Next(3) gives 0 to 2, so each cluster holds 3 to 5 crystals, the first
                // 1.25 times taller.
                for (int k = 0; k < count; k++)
                {
                    Vector3 spot = at + new Vector3(Next(random, -0.14f, 0.14f), 0f, Next(random, -0.14f, 0.14f));
                    float height = Next(random, 0.18f, 0.55f) * (k == 0 ? 1.25f : 1f);
                    float width = Next(random, 0.035f, 0.075f);
                    // Tilt is 12° to 38°; spin is any angle about the crystal's own axis.
                    AddCrystal(spot, around, height, width, Next(random, 12f, 38f), Next(random, 0f, 360f), order + Next(random, 0f, 0.3f));
                    order += 0.09f;
                }
            }

            // Smaller crystals further in, so the ice's edge isn't just a ring.
            for (int i = 0; i < 7; i++)
            {
                // Seven inner crystals sit at 60° to 300° in 40° steps, 0.6 to 0.85 out, smaller,
                // and start growing from 1.6 s onwards.
                float around = 60f + (300f - 60f) / 6f * i + Next(random, -10f, 10f);
                AddCrystal(Around(around, Next(random, 0.6f, 0.85f)), around,
                    Next(random, 0.08f, 0.2f), Next(random, 0.02f, 0.04f), Next(random, 20f, 45f),
                    Next(random, 0f, 360f), 1.6f + i * 0.15f + Next(random, 0f, 0.2f));
            }

            GameObject light = new GameObject("frost_light");
            light.transform.SetParent(root.transform, false);
            light.transform.localPosition = new Vector3(0f, 0.6f, 0f);
            // Intensity starts at 0 and is raised by Update.
            glow = light.AddComponent<Light>();
            glow.type = LightType.Point;
            glow.color = new Color(0.6f, 0.82f, 1f);
            glow.range = 4.5f;
            glow.intensity = 0f;
            glow.shadows = LightShadows.None;

            Snowflakes();
            Mist();
            // Applied last so every child made above gets the layer.
            Looks.SetLayer(root, LayerMask.NameToLayer("effect"));
        }

        private void Drop()
        {
            if (root != null)
            {
                // Destroying root takes the crystals, light and particles with it; the list is
                // cleared too because its Transforms would be dead.
                UnityEngine.Object.Destroy(root);
            }
            if (snowMesh != null)
            {
                UnityEngine.Object.Destroy(snowMesh);
            }
            if (crystalsMesh != null)
            {
                UnityEngine.Object.Destroy(crystalsMesh);
            }
            // Fields reset so the next check within range builds afresh.
            snowMesh = null;
            crystalsMesh = null;
            root = null;
            crystals.Clear();
            glow = null;
        }

        private void OnDestroy()
        {
            // Frees the per-instance meshes and objects when the component goes away.
            Drop();
        }

        // ---- geometry

        private static float Next(System.Random random, float min, float max)
        {
            // Uniform value in [min, max), using one NextDouble draw per call.
            return min + (float)random.NextDouble() * (max - min);
        }

        private static Vector3 Around(float degrees, float r)
        {
            // 0° points along local +z and 90° along +x, matching the Y-axis rotation AddCrystal
            // applies with the same angle.
            float a = degrees * Mathf.Deg2Rad;
            return new Vector3(Mathf.Sin(a) * r, 0f, Mathf.Cos(a) * r);
        }

        /// <summary>
        /// Adds one crystal, starting from nothing and grown in Update. The mesh and material are shared
        /// across all of them — the size is on the Transform.
        /// </summary>
        private void AddCrystal(Vector3 at, float outward, float height, float width, float tilt, float spin, float delay)
        {
            GameObject holder = new GameObject("frost_crystal");
            holder.transform.SetParent(root.transform, false);
            // Sunk 0.02 below the spot so the base sits into the ice.
            holder.transform.localPosition = at - Vector3.up * 0.02f;
            // Applied right to left: spin about the crystal's own axis, tilt about X, which leans
            // its tip towards +z, then turn by the outward angle so the lean points away from the
            // centre.
            holder.transform.localRotation = Quaternion.AngleAxis(outward, Vector3.up)
                * Quaternion.AngleAxis(tilt, Vector3.right)
                * Quaternion.AngleAxis(spin, Vector3.up);
            // Nothing until it's time for it to grow — see Update.
            holder.transform.localScale = Vector3.zero;
            holder.AddComponent<MeshFilter>().sharedMesh = CrystalMesh();
            Renderer renderer = holder.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = CrystalMaterial();
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            // Size is the full scale, since CrystalMesh is one unit tall and one unit in radius.
            crystals.Add(new Crystal { Transform = holder.transform, Size = new Vector3(width, height, width), Delay = delay });
        }

        // ---- ambient motion

        private void Snowflakes()
        {
            // Emitted from a flat circle of radius 1.5 at 0.15 up; 12 per second living 4 to 6 s
            // keeps about 48 to 72 alive, under the cap of 120.
            ParticleSystem system = Particles("frost_snowflakes", 0.15f, 1.5f);
            ParticleSystem.MainModule main = system.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(4f, 6f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.02f, 0.08f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.025f, 0.06f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.85f, 0.94f, 1f, 0.8f), new Color(1f, 1f, 1f, 0.9f));
            main.maxParticles = 120;
            ParticleSystem.EmissionModule emission = system.emission;
            emission.rateOverTime = 12f;
            ParticleSystem.VelocityOverLifetimeModule velocity = system.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.Local;
            // No sideways drift.
            velocity.x = new ParticleSystem.MinMaxCurve(0f);
            // Particles rise 0.12 to 0.25 per second on top of their start speed, while orbitalY
            // circles them round the local Y axis.
            velocity.y = new ParticleSystem.MinMaxCurve(0.12f, 0.25f);
            // A small circular path, so they never drift in a straight line.
            velocity.z = new ParticleSystem.MinMaxCurve(0f);
            velocity.orbitalY = new ParticleSystem.MinMaxCurve(0.25f);
            system.Play();
        }

        private void Mist()
        {
            // Five per second for 2.5 to 4 s gives about 13 to 20 large, faint puffs, under the
            // cap of 30.
            ParticleSystem system = Particles("frost_breath", 0.1f, 1.4f);
            ParticleSystem.MainModule main = system.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(2.5f, 4f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.02f, 0.1f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.5f, 0.9f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.8f, 0.9f, 1f, 0.12f), new Color(0.9f, 0.96f, 1f, 0.2f));
            main.maxParticles = 30;
            ParticleSystem.EmissionModule emission = system.emission;
            emission.rateOverTime = 5f;
            system.Play();
        }

        private ParticleSystem Particles(string name, float height, float radius)
        {
            GameObject holder = new GameObject(name);
            // Kept inactive, and stopped and cleared below, while configuring so nothing is
            // emitted with default settings; it is activated at the end.
            holder.SetActive(false);
            holder.transform.SetParent(root.transform, false);
            holder.transform.localPosition = new Vector3(0f, height, 0f);
            ParticleSystem system = holder.AddComponent<ParticleSystem>();
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = system.main;
            main.loop = true;
            main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            ParticleSystem.ShapeModule shape = system.shape;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = radius;
            // The circle shape lies in its own XY plane; turning it -90° about X lays it flat on
            // the ice.
            shape.rotation = new Vector3(-90f, 0f, 0f);
            ParticleSystem.ColorOverLifetimeModule fade = system.colorOverLifetime;
            fade.enabled = true;
            Gradient gradient = new Gradient();
            // Alpha fades in over the first 20% of a life, holds near full until 70% and then
            // fades out; the white colour keys leave the start colours as set.
            gradient.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.2f), new GradientAlphaKey(0.8f, 0.7f), new GradientAlphaKey(0f, 1f) });
            fade.color = gradient;
            Renderer renderer = holder.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = BookPose.SoftMaterial();
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            holder.SetActive(true);
            return system;
        }

        // ---- shared meshes and materials

        private static Mesh SnowMesh(System.Random random)
        {
            // Vertex 0 is the centre, then come 7 rings of 56, so vertex i of ring k has index 1 +
            // (k-1)*56 + i, 393 in all.
            const int segments = 56;
            const int rings = 7;

            float[] edge = new float[segments];
            float seed = Next(random, 0f, 10f);
            // Sampling Perlin noise on a circle of radius 1.3 around (seed, seed) makes the last
            // segment's radius join the first without a seam.
            for (int i = 0; i < segments; i++)
            {
                float angle = i * Mathf.PI * 2f / segments;
                // Irregular rather than a circle.
                edge[i] = Radius * (0.88f + 0.16f * Mathf.PerlinNoise(seed + Mathf.Cos(angle) * 1.3f, seed + Mathf.Sin(angle) * 1.3f));
            }

            List<Vector3> vertices = new List<Vector3> { new Vector3(0f, 0.035f, 0f) };
            List<Color32> colours = new List<Color32> { new Color32(235, 245, 255, 150) };
            List<Vector2> uvs = new List<Vector2> { new Vector2(0.5f, 0.5f) };
            List<int> triangles = new List<int>();

            for (int ring = 1; ring <= rings; ring++)
            {
                float t = ring / (float)rings;
                for (int i = 0; i < segments; i++)
                {
                    float angle = i * Mathf.PI * 2f / segments;
                    float r = edge[i] * t;
                    // Domed: 0.035 high at the centre, falling to 0 at the rim.
                    Vector3 position = new Vector3(Mathf.Sin(angle) * r, 0.035f * (1f - t * t), Mathf.Cos(angle) * r);
                    vertices.Add(position);
                    // Alpha is 150*(1-t³): about 150 near the middle, 131 halfway (t = 0.5), and 0
                    // on the outer ring.
                    byte alpha = (byte)Mathf.RoundToInt(150f * (1f - t * t * t));
                    // Whiter and more opaque towards the middle, thinner at the very edge.
                    colours.Add(new Color32((byte)(235 - 20 * t), (byte)(245 - 8 * t), 255, alpha));
                    // UVs span a square of side 2*Radius, so edge points past Radius fall just
                    // outside 0 to 1, where the texture repeats.
                    uvs.Add(new Vector2(position.x / (Radius * 2f) + 0.5f, position.z / (Radius * 2f) + 0.5f));
                }
            }

            for (int i = 0; i < segments; i++)
            {
                // Wound clockwise as seen from above (angle 0 is +z, rising towards +x), which
                // Unity treats as the front, so the sheet faces up.
                triangles.Add(0);
                triangles.Add(1 + i);
                triangles.Add(1 + (i + 1) % segments);
            }
            for (int ring = 1; ring < rings; ring++)
            {
                // Each ring pair makes 56 quads of two triangles with the same winding.
                int inner = 1 + (ring - 1) * segments;
                int outer = 1 + ring * segments;
                for (int i = 0; i < segments; i++)
                {
                    int next = (i + 1) % segments;
                    triangles.Add(inner + i);
                    triangles.Add(outer + i);
                    triangles.Add(outer + next);
                    triangles.Add(inner + i);
                    triangles.Add(outer + next);
                    triangles.Add(inner + next);
                }
            }

            Mesh mesh = new Mesh { name = "sea_throne_snow" };
            mesh.SetVertices(vertices);
            mesh.SetColors(colours);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        private static Mesh CrystalMesh()
        {
            // Built once and shared by every crystal and every merge.
            if (crystalMesh != null)
            {
                return crystalMesh;
            }
            // A six-sided spike, so it reads as a crystal rather than a house roof.
            List<Vector3> vertices = new List<Vector3>();
            List<Color32> colours = new List<Color32>();
            List<int> triangles = new List<int>();
            // Alpha rises from 70 at the base to 235 at the tip.
            Color32 deep = new Color32(150, 210, 255, 70);
            Color32 shoulder = new Color32(200, 235, 255, 150);
            Color32 peak = new Color32(245, 252, 255, 235);
            const int sides = 6;
            // Each side has its own vertices rather than sharing them with its neighbours, so
            // RecalculateNormals gives flat facets; that is 7 vertices and 3 triangles per side,
            // 42 and 18 in all, with no base cap.
            for (int i = 0; i < sides; i++)
            {
                float a = i * Mathf.PI * 2f / sides;
                float b = (i + 1) * Mathf.PI * 2f / sides;
                Vector3 outA = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                Vector3 outB = new Vector3(Mathf.Cos(b), 0f, Mathf.Sin(b));
                // The shoulder ring sits at 0.82 of the base radius and 0.72 up; the tip is at (0,
                // 1, 0).
                Vector3 midA = outA * 0.82f + Vector3.up * 0.72f;
                Vector3 midB = outB * 0.82f + Vector3.up * 0.72f;
                int start = vertices.Count;
                vertices.Add(outA);
                vertices.Add(outB);
                vertices.Add(midB);
                vertices.Add(midA);
                colours.Add(deep);
                colours.Add(deep);
                colours.Add(shoulder);
                colours.Add(shoulder);
                triangles.Add(start);
                triangles.Add(start + 2);
                triangles.Add(start + 1);
                triangles.Add(start);
                triangles.Add(start + 3);
                triangles.Add(start + 2);
                int top = vertices.Count;
                vertices.Add(midA);
                vertices.Add(midB);
                vertices.Add(Vector3.up);
                colours.Add(shoulder);
                colours.Add(shoulder);
                colours.Add(peak);
                triangles.Add(top);
                triangles.Add(top + 2);
                triangles.Add(top + 1);
            }

            crystalMesh = new Mesh { name = "sea_throne_crystal" };
            crystalMesh.SetVertices(vertices);
            crystalMesh.SetColors(colours);
            crystalMesh.SetTriangles(triangles, 0);
            crystalMesh.RecalculateNormals();
            crystalMesh.RecalculateBounds();
            return crystalMesh;
        }

        private static Material SnowMaterial()
        {
            if (snowMaterial != null)
            {
                return snowMaterial;
            }
            // Mostly white noise with a faint blue tint, so the snow isn't one flat colour.
            Texture2D texture = new Texture2D(128, 128, TextureFormat.RGBA32, true) { name = "sea_throne_snow" };
            // Repeat lets the doubled texture scale set below tile across the sheet.
            texture.wrapMode = TextureWrapMode.Repeat;
            // Fixed seed, so the specks fall in the same pixels on every run; overlaps mean up to
            // 160 distinct specks.
            System.Random random = new System.Random(4711);
            Color[] pixels = new Color[128 * 128];
            for (int y = 0; y < 128; y++)
            {
                for (int x = 0; x < 128; x++)
                {
                    // Two octaves of Perlin noise, weighted 0.6 and 0.4, drive both alpha (0.55 to
                    // 1) and brightness (0.86 to 1); red and green are trimmed slightly for the
                    // blue tint.
                    float shade = Mathf.PerlinNoise(x * 0.09f, y * 0.09f) * 0.6f
                        + Mathf.PerlinNoise(x * 0.31f + 50f, y * 0.31f + 50f) * 0.4f;
                    float alpha = Mathf.Lerp(0.55f, 1f, shade);
                    float brightness = Mathf.Lerp(0.86f, 1f, shade);
                    pixels[y * 128 + x] = new Color(brightness * 0.95f, brightness * 0.98f, brightness, alpha);
                }
            }
            // And a few brighter specks for the sparkle, which is what keeps it from looking like frozen milk.
            for (int i = 0; i < 160; i++)
            {
                pixels[random.Next(128) * 128 + random.Next(128)] = new Color(1f, 1f, 1f, 1f);
            }
            texture.SetPixels(pixels);
            // Uploads the pixels and rebuilds the mipmaps from them.
            texture.Apply(true);

            snowMaterial = new Material(Combat.LineMaterial) { name = "sea_throne_snow", mainTexture = texture, color = new Color(0.82f, 0.88f, 0.95f, 1f) };
            // The texture tiles twice across the sheet's UV square.
            snowMaterial.mainTextureScale = new Vector2(2f, 2f);
            // Drawn with the transparent queue, laid over the water.
            snowMaterial.renderQueue = 3000;
            return snowMaterial;
        }

        private static Material CrystalMaterial()
        {
            if (crystalMaterial != null)
            {
                return crystalMaterial;
            }
            // The crystals' own colours are in the vertices; this only tints them a little blue.
            crystalMaterial = new Material(Combat.LineMaterial) { name = "sea_throne_crystal", color = new Color(0.8f, 0.9f, 1f, 1f) };
            // One queue after the snow's 3000, so the crystals are drawn after the sheet.
            crystalMaterial.renderQueue = 3001;
            return crystalMaterial;
        }
    }
}
