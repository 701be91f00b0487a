/*
 * Builds, animates and removes the visuals and sound of a player's hive form as Set switches
 * between Growing, Hive, Swarm, Reform and any other form, which tears it all down. Set creates or
 * destroys the hive object (body, builder bees, grass, flowers, rune lines) and the world-space
 * swarm, and hides or shows the player's visual by scaling it. LateUpdate then animates whatever
 * exists, timing everything from `since` and `growStart`. Pixels, emission maps, the bee sheet and
 * the buzz samples are computed once on a background thread started by Prepare; each main-thread
 * user joins that thread before turning its data into textures, materials or a clip, all cached
 * statically for every instance. The swarm's strength follows a "lad_hive_life" float read from
 * the player's ZDO.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.Rendering;

namespace LoreAccurateDemigods
{
    // Kvasir's hive. The player becomes a living hive: it grows, stands, breaks apart
    // into a swarm and comes together again, with the buzz of bees around him. The form
    // is built here: a hive body rising from its base, builder bees around it, grass at
    // its foot, flowers opening and carved runes glowing in order.
    [UnityEngine.DefaultExecutionOrder(10004)]
    internal class HiveFx : MonoBehaviour
    {
        /// <summary>
        /// Returns the player's existing HiveFx or adds one, so callers that go through here get
        /// one instance per player object.
        /// </summary>
        public static HiveFx Of(Player player)
        {
            HiveFx fx = player.GetComponent<HiveFx>();
            return fx != null ? fx : player.gameObject.AddComponent<HiveFx>();
        }

        void Awake()
        {
            // Caches the player and its visual transform; when GetVisual returns null, Hide and
            // CaptureFigure do nothing for the life of this component.
            player = GetComponent<Player>();
            GameObject v = player.GetVisual();
            visual = v != null ? v.transform : null;
        }

        // Switches to a form; a form that is not fresh starts as though it had long
        // been running.
        public void Set(KvasirHive.Form form, Vector3 point, bool fresh)
        {
            // Setting the form already shown does nothing, so repeated calls neither rebuild the
            // hive nor replay its sounds.
            if (form == shown)
            {
                return;
            }
            // LateUpdate switches the component off once nothing is left to animate; this turns it
            // back on for the new form.
            enabled = true;
            KvasirHive.Form was = shown;
            shown = form;
            // A fresh form starts its clock at zero; any other starts 10 s in the past, so timed
            // effects open at their end. For a non-fresh Reform, t begins near 10, the gathering
            // factor t/1.6 clamps to 1, and the bees are already settled and shrunk away.
            since = Time.time - (fresh ? 0f : 10f);

            switch (form)
            {
                case KvasirHive.Form.Growing:
                    // The hive's spot is kept for BreakHive, which bursts or dusts at the same
                    // place later.
                    spot = point;
                    // The player is still visible here, since LateUpdate hides him only once the
                    // hive starts rising, so his figure can still be captured.
                    CaptureFigure();
                    BuildHive();
                    // The tree's energy and a breeze as the hive begins.
                    RuneSound.Play(NorseDemigods.Resources.SfxTreeEnergy, point, 0.6f, 0.9f, 35f);
                    RuneSound.Play(NorseDemigods.Resources.SfxWindBreeze, point, 0.5f, 1.2f, 30f);
                    break;
                case KvasirHive.Form.Hive:
                    // Entering Hive without a hive builds one already grown: growStart copies the
                    // back-dated `since`, so the first Grow call sees at least 10 s and finishes
                    // at once.
                    if (hive == null)
                    {
                        spot = point;
                        since = Time.time - 10f;
                        BuildHive();
                    }
                    Hide(true);
                    Buzz(0.35f, 0.8f);
                    break;
                case KvasirHive.Form.Swarm:
                    // The figure is taken before the player is hidden and the hive breaks.
                    CaptureFigure();
                    // BreakHive returns at once when there is no hive, so going to Swarm from
                    // Reform or a bare state skips the burst.
                    BreakHive(true);
                    Hide(true);
                    // Both the target life and the shown life start full, so the swarm emits at
                    // its full rate until the ZDO value is first read on the slow clock.
                    life = lifeShown = 1f;
                    BuildSwarm();
                    Buzz(0.55f, 1.15f);
                    RuneSound.Play(NorseDemigods.Resources.SfxWindMystic, point, 0.5f, 1.3f, 40f);
                    break;
                case KvasirHive.Form.Reform:
                    // Reform reuses the current swarm, or builds one in BeginReform when there is
                    // none.
                    Hide(true);
                    BeginReform();
                    break;
                // Any other form ends the effect: the hive breaks quietly, the swarm goes after
                // 0.1 s, the buzz fades and is dropped so a later Buzz starts a new loop, and the
                // body is shown again.
                default:
                    if (hive != null)
                    {
                        BreakHive(false);
                    }
                    if (swarm != null)
                    {
                        Destroy(swarm.gameObject, 0.1f);
                        swarm = null;
                    }
                    // The charm sound marks only the end of a reform, not the end of a hive or a
                    // swarm.
                    if (was == KvasirHive.Form.Reform)
                    {
                        RuneSound.Play(NorseDemigods.Resources.SfxCharm, transform.position, 0.5f, 1f, 30f);
                    }
                    RuneSound.FadeOut(buzz, 0.5f);
                    buzz = null;
                    Hide(false);
                    break;
            }
        }

        /// <summary>
        /// Only the first call starts the loop; later calls retune the same source, so Hive to
        /// Swarm moves volume from 0.35 to 0.55 and pitch from 0.8 to 1.15 without restarting the
        /// sound.
        /// </summary>
        void Buzz(float volume, float pitch)
        {
            if (buzz == null)
            {
                buzz = RuneSound.Loop(BeeClip(), transform, volume, pitch, 40f);
            }
            else
            {
                buzz.volume = volume;
                buzz.pitch = pitch;
            }
        }

        /// <summary>
        /// The clip is built once and shared. It is mono at BuzzRate, one sample per float of the
        /// wave.
        /// </summary>
        static AudioClip BeeClip()
        {
            if (beeClip == null)
            {
                if (preparing == null)
                {
                    Prepare();
                }
                // Join blocks the main thread until the background work is done, so a first call
                // made before Prepare has finished stalls here.
                preparing.Join();
                // The background thread leaves buzzData null if it failed, so the wave is then
                // worked out here with the same arguments.
                float[] wave = buzzData ?? HiveArt.Buzz(BuzzRate, 4f, 30);
                beeClip = AudioClip.Create("lad_bee_buzz", wave.Length, 1, BuzzRate, false);
                beeClip.SetData(wave, 0);
            }
            return beeClip;
        }

        // The body is taken away and put back rather than destroyed, so what the player
        // wears comes back as it was.
        void Hide(bool hide)
        {
            // Returning when already in the asked state matters: a second Hide(true) would
            // otherwise store the shrunk scale as visualScale, and the body could never be shown
            // at full size again.
            if (visual == null || hide == hidden)
            {
                return;
            }
            hidden = hide;
            if (hide)
            {
                // Scaled to almost nothing; the old scale is put back when shown again.
                visualScale = visual.localScale;
                // 0.0001 on each axis gives a squared length of 3e-8, under the 1e-6 threshold
                // LateUpdate rewrites at and under the 0.01 that makes CaptureFigure skip a body.
                visual.localScale = Vector3.one * 0.0001f;
            }
            else
            {
                visual.localScale = visualScale;
            }
        }

        // ------------------------------------------------------------- hive

        void BuildHive()
        {
            // Any earlier hive and its meshes are removed first, so only one hive exists per
            // instance.
            ClearHive();
            hive = new GameObject("lad_kvasir_hive");
            hive.transform.position = spot;
            // Only the player's yaw is taken, so the hive always stands upright facing his way.
            hive.transform.rotation = Quaternion.Euler(0f, transform.eulerAngles.y, 0f);

            hiveBody = Part(HiveArt.HiveBody(), "body", hive.transform);
            // Held at almost nothing until Rise gives it a positive progress.
            hiveBody.localScale = Vector3.one * 0.001f;

            MeshFilter filter = hiveBody.GetComponent<MeshFilter>();
            hiveShared = filter.sharedMesh;
            // The cached shared mesh is copied so growth can move its vertices without touching
            // the copy every other hive shares; hiveBase keeps the untouched vertices and
            // hiveVerts is the scratch buffer filled each growth step.
            hiveMesh = Instantiate(hiveShared);
            hiveMesh.MarkDynamic();
            filter.sharedMesh = hiveMesh;
            hiveBase = hiveShared.vertices;
            hiveVerts = new Vector3[hiveBase.Length];
            hiveTop = hiveShared.bounds.max.y;

            BuildBuilders();

            blades = HiveArt.Blades();
            // Grass buffers are fixed at 4160 vertices; vertices are assigned before the triangles
            // so every index set next refers to an existing vertex.
            grassVerts = new Vector3[4160];
            grassNormals = new Vector3[grassVerts.Length];
            grassMesh = new Mesh { name = "lad_hive_grass" };
            grassMesh.MarkDynamic();
            // Shaped at time zero and full thickness so the first frame has a valid mesh.
            HiveArt.BladeShape(blades, 0f, 1f, grassVerts, grassNormals);
            grassMesh.vertices = grassVerts;
            grassMesh.normals = grassNormals;
            grassMesh.uv = HiveArt.BladeUvs();
            grassMesh.triangles = HiveArt.BladeTriangles();
            // The box is set by hand around the ground: centred 1.4 up with a height of 3.6, it
            // spans -0.4 to 3.2 in y and ±2 in x and z, enough for the moving blades.
            grassMesh.bounds = new Bounds(new Vector3(0f, 1.4f, 0f), new Vector3(4f, 3.6f, 4f));
            // Slots 10 and 11 are the two slots Material gives clamped textures.
            Dynamic(grassMesh, "grass", 10);

            flowers = HiveArt.Flowers();
            flowerVerts = new Vector3[HiveArt.FlowerVertexCount];
            flowerNormals = new Vector3[flowerVerts.Length];
            flowerMesh = new Mesh { name = "lad_hive_flowers" };
            flowerMesh.MarkDynamic();
            HiveArt.FlowerShape(flowers, 0f, flowerVerts, flowerNormals);
            flowerMesh.vertices = flowerVerts;
            flowerMesh.normals = flowerNormals;
            // Reset so Grow reshapes the flowers from the start for this new hive.
            flowersDone = false;
            flowerMesh.uv = HiveArt.FlowerUvs(flowers);
            flowerMesh.triangles = HiveArt.FlowerTriangles();
            flowerMesh.bounds = new Bounds(new Vector3(0f, 1.4f, 0f), new Vector3(4f, 3.6f, 4f));
            Dynamic(flowerMesh, "flowers", 11);

            // Eleven rune places, with stroke sets reused in turn through the modulo. Each stroke
            // is four values, x0 y0 x1 y1 in a unit square, mapped into a box 0.3 wide and 0.42
            // tall around the place: (0,0,1,1) runs from centre − 0.15·side − 0.21·up to centre +
            // 0.15·side + 0.21·up.
            for (int i = 0; i < 11; i++)
            {
                HiveArt.RunePlace(i, out Vector3 centre, out Vector3 side, out Vector3 up);
                float[] s = HiveArt.RuneStrokes[i % HiveArt.RuneStrokes.Length];
                // The k + 3 test skips a trailing group of fewer than four values.
                for (int k = 0; k + 3 < s.Length; k += 4)
                {
                    LineRenderer line = Combat.CreateLine(hive.transform, "rune", 2);
                    // A line that could not be made is skipped before either list grows, so runes
                    // and runeIndex stay paired index for index.
                    if (line == null)
                    {
                        continue;
                    }
                    line.useWorldSpace = false;
                    line.startWidth = line.endWidth = 0.028f;
                    line.SetPosition(0, centre + side * (s[k] - 0.5f) * 0.3f + up * (s[k + 1] - 0.5f) * 0.42f);
                    line.SetPosition(1, centre + side * (s[k + 2] - 0.5f) * 0.3f + up * (s[k + 3] - 0.5f) * 0.42f);
                    // Lines start fully transparent; Grow fades each in by its place index.
                    line.endColor = line.startColor = new Color(1f, 0.8f, 0.3f, 0f);
                    runes.Add(line);
                    runeIndex.Add(i);
                }
            }

            growing = true;
            // Growth timing is tied to `since`, so a back-dated Set yields a hive that is already
            // complete; calling Grow now puts the first frame in the right state.
            growStart = since;
            Grow(Time.time - growStart);
        }

        /// <summary>
        /// Hangs a mesh under the hive with the slot's shared material and no shadows.
        /// </summary>
        void Dynamic(Mesh mesh, string name, int slot)
        {
            GameObject part = new GameObject(name);
            part.transform.SetParent(hive.transform, false);
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            Renderer renderer = part.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = Material(slot);
            renderer.shadowCastingMode = ShadowCastingMode.Off;
        }

        // Growth is drawn every few frames while it is happening, not regenerated.
        void Grow(float t)
        {
            // Blades thin from full to 0.32 between 2.4 s and 3.6 s, smoothed by Ease: at t = 3.0
            // the input is 0.5, Ease gives 0.5, and thin is 1 − 0.34 = 0.66.
            float thin = 1f - 0.68f * Ease(Mathf.Clamp01((t - 2.4f) / (3.6f - 2.4f)));
            HiveArt.BladeShape(blades, t, thin, grassVerts, grassNormals);
            grassMesh.vertices = grassVerts;
            grassMesh.normals = grassNormals;

            // Flowers stop being reshaped and uploaded once t passes about 3.05 s, which saves the
            // vertex upload for the rest of the growth.
            if (!flowersDone)
            {
                HiveArt.FlowerShape(flowers, t, flowerVerts, flowerNormals);
                flowerMesh.vertices = flowerVerts;
                flowerMesh.normals = flowerNormals;
                flowersDone = t > 3.0500002f;
            }

            for (int i = 0; i < runes.Count; i++)
            {
                // Rune lines fade in over 0.4 s, each place 0.12 s after the last: place 0 starts
                // at 1.5 s, place 10 at 2.7 s and is fully lit at 3.1 s.
                float a = Mathf.Clamp01((t - 1.5f - runeIndex[i] * 0.12f) / 0.4f);
                runes[i].endColor = runes[i].startColor = new Color(1f, 0.8f, 0.3f, a);
            }

            // The body rises from HiveFrom (1.33 s) over 2.27 s, reaching 1 at 3.6 s when growth
            // ends; at t = 2.465 the progress is 0.5.
            Rise(Mathf.Clamp01((t - HiveFrom) / 2.27f));

            // At the end the body goes back to the shared mesh and the edited copy is destroyed,
            // so a grown hive costs no per-frame vertex work.
            if (t >= 3.6f)
            {
                growing = false;
                if (hiveMesh != null)
                {
                    hiveBody.GetComponent<MeshFilter>().sharedMesh = hiveShared;
                    Destroy(hiveMesh);
                    hiveMesh = null;
                }
                // The builder bees stop emitting once the hive has grown.
                Transform builders = hive.transform.Find("builders");
                if (builders != null && builders.TryGetComponent(out ParticleSystem ps))
                {
                    ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                }
            }
        }

        // Raises the hive from its base; before it starts it is held at almost nothing.
        void Rise(float k)
        {
            // Rise is reached only through Grow, which calls it before dropping the editable copy;
            // a zero or negative progress keeps the body shrunk.
            if (k <= 0f || hiveMesh == null)
            {
                hiveBody.localScale = Vector3.one * 0.001f;
                return;
            }
            hiveBody.localScale = Vector3.one;
            // HiveArt.Rise fills hiveVerts from the original vertices for progress k and the
            // body's top height; the result is then uploaded.
            HiveArt.Rise(hiveBase, hiveVerts, k, hiveTop);
            hiveMesh.vertices = hiveVerts;

            if (k >= 1f)
            {
                hiveBody.localScale = Vector3.one;
            }
        }

        /// <summary>
        /// Destroying the hive object takes its children with it, but meshes made with new Mesh are
        /// not destroyed with a GameObject, so grass, flowers and the edited body copy are
        /// destroyed here. hiveShared stays, as it belongs to the shared part cache.
        /// </summary>
        void ClearHive()
        {
            if (hive != null)
            {
                Destroy(hive);
            }
            hive = null;
            runes.Clear();
            runeIndex.Clear();
            if (grassMesh != null)
            {
                Destroy(grassMesh);
            }
            if (hiveMesh != null)
            {
                Destroy(hiveMesh);
                hiveMesh = null;
            }
            if (flowerMesh != null)
            {
                Destroy(flowerMesh);
            }
            grassMesh = flowerMesh = null;
            growing = false;
        }

        /// <summary>
        /// A burst (for the swarm) throws particles and plays an impact; otherwise dust and a
        /// breeze mark a quiet end. Both clear the hive.
        /// </summary>
        void BreakHive(bool burst)
        {
            if (hive == null)
            {
                return;
            }
            if (burst)
            {
                Burst(spot + Vector3.up * 1.4f);
                RuneSound.Play(NorseDemigods.Resources.SfxTexturedImpact, spot, 0.6f, 0.9f, 40f);
            }
            else
            {
                DustCloud.Spawn(spot, 2f);
                RuneSound.Play(NorseDemigods.Resources.SfxWindBreeze, spot, 0.5f, 0.8f, 30f);
            }
            ClearHive();
        }

        // A short burst where the body stood too, so the hive does not just vanish.
        static void Burst(Vector3 at)
        {
            DustCloud.Spawn(at, 2.6f);
            GameObject o = new GameObject("lad_hive_burst");
            o.transform.position = at;
            ParticleSystem ps = o.AddComponent<ParticleSystem>();
            ParticleSystem.MainModule m = ps.main;
            m.loop = false;
            m.duration = 0.2f;
            m.startLifetime = new ParticleSystem.MinMaxCurve(0.6f, 1.4f);
            m.startSpeed = new ParticleSystem.MinMaxCurve(3f, 8f);
            m.startSize = new ParticleSystem.MinMaxCurve(0.06f, 0.2f);
            m.startColor = new ParticleSystem.MinMaxGradient(new Color(0.95f, 0.65f, 0.15f), new Color(0.4f, 0.6f, 0.15f));
            m.gravityModifier = 1.2f;
            m.simulationSpace = ParticleSystemSimulationSpace.World;
            ParticleSystem.EmissionModule em = ps.emission;
            em.rateOverTime = 0f;
            em.SetBursts(new[] { new ParticleSystem.Burst(0f, 80) });
            ParticleSystem.ShapeModule sh = ps.shape;
            sh.shapeType = ParticleSystemShapeType.Sphere;
            sh.radius = 0.9f;
            o.GetComponent<ParticleSystemRenderer>().sharedMaterial = DustCloud.PuffMaterial;
            Destroy(o, 2f);
        }

        // ------------------------------------------------------------- swarm

        // A swarm is a field of bees that follows the player where the hive stood. Its
        // emission, noise and buzz change slowly with the life of the form.
        void BuildSwarm()
        {
            // The swarm is not parented to the player; LateUpdate moves it, and its particles live
            // in world space.
            GameObject o = new GameObject("lad_kvasir_swarm");
            o.transform.position = transform.position + Vector3.up * 1.4f;
            swarm = o.AddComponent<ParticleSystem>();
            // A ParticleSystem added by code starts playing, and Unity refuses changes to duration
            // while a system plays, so it is stopped before being set up.
            swarm.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule m = swarm.main;
            m.loop = true;
            m.duration = 1f;
            m.startLifetime = new ParticleSystem.MinMaxCurve(1.2f, 2.2f);
            m.startSpeed = new ParticleSystem.MinMaxCurve(0.05f, 0.5f);
            m.startSize = new ParticleSystem.MinMaxCurve(0.07f, 0.11f);
            m.startColor = new ParticleSystem.MinMaxGradient(new Color(0.7f, 0.66f, 0.6f, 1f), Color.white);
            m.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.283f);
            // Capped at 1500 particles: the 1200 burst fills the field at once and 850 per second
            // keep it topped up; the bees buffer is sized to this cap for the reform.
            m.maxParticles = 1500;
            m.simulationSpace = ParticleSystemSimulationSpace.World;
            ParticleSystem.EmissionModule em = swarm.emission;
            em.rateOverTime = 850f;
            em.SetBursts(new[] { new ParticleSystem.Burst(0f, 1200) });
            ParticleSystem.ShapeModule sh = swarm.shape;
            sh.shapeType = ParticleSystemShapeType.Sphere;
            sh.radius = 1.05f;
            sh.radiusThickness = 1f;
            sh.scale = new Vector3(1.3f, 0.85f, 1.3f);
            ParticleSystem.NoiseModule nm = swarm.noise;
            nm.enabled = true;
            nm.strength = 1.1f;
            nm.frequency = 2.6f;
            nm.scrollSpeed = 1.5f;
            nm.octaveCount = 1;
            nm.quality = ParticleSystemNoiseQuality.Medium;
            nm.damping = true;
            ParticleSystem.SizeOverLifetimeModule so = swarm.sizeOverLifetime;
            so.enabled = true;
            // Bees grow in over the first 10% of their life and shrink out over the last 10%, so
            // they never pop in or out.
            AnimationCurve c = new AnimationCurve(
                new Keyframe(0f, 0f), new Keyframe(0.1f, 1f), new Keyframe(0.9f, 1f), new Keyframe(1f, 0f));
            so.size = new ParticleSystem.MinMaxCurve(1f, c);
            // The bees are the speck art's four quadrants, turned at random.
            BeeLook(swarm);
            // Each bee keeps what the emitter is moving with; the orbit below gives the
            // field its drift around itself.
            ParticleSystem.InheritVelocityModule iv = swarm.inheritVelocity;
            iv.enabled = true;
            iv.mode = ParticleSystemInheritVelocityMode.Current;
            iv.curveMultiplier = 0.85f;
            ParticleSystem.VelocityOverLifetimeModule vo = swarm.velocityOverLifetime;
            vo.enabled = true;
            vo.orbitalY = new ParticleSystem.MinMaxCurve(0.7f);
            vo.radial = new ParticleSystem.MinMaxCurve(0f);
            swarm.Play();
            // Reused every reform frame by GetParticles and SetParticles.
            bees = new ParticleSystem.Particle[m.maxParticles];
        }

        // The look shared by the swarm and the builder bees around the hive: a 2x2
        // sheet of bees, turned at random and spinning slightly.
        static void BeeLook(ParticleSystem ps)
        {
            // BeeLook is applied after each emitter's own setup, so its colour and rotation
            // override any set before.
            ParticleSystem.MainModule m = ps.main;
            m.startColor = new ParticleSystem.MinMaxGradient(new Color(0.7f, 0.66f, 0.6f, 1f), Color.white);
            m.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.283f);
            ParticleSystem.TextureSheetAnimationModule sub = ps.textureSheetAnimation;
            sub.enabled = true;
            sub.numTilesX = sub.numTilesY = 2;
            sub.animation = ParticleSystemAnimationType.WholeSheet;
            // Frames go linearly through the four tiles 40 times per life: a bee living 2 s
            // changes tile 80 times a second.
            sub.frameOverTime = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0f, 1f, 1f));
            sub.cycleCount = 40;
            // A slight spin of each bee on its own axis.
            ParticleSystem.RotationOverLifetimeModule rol = ps.rotationOverLifetime;
            rol.enabled = true;
            rol.z = new ParticleSystem.MinMaxCurve(-3f, 3f);
            // The dots keep a minimum size at a distance, so they do not go below a
            // pixel a short way off.
            ParticleSystemRenderer renderer = ps.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.sharedMaterial = SpeckMaterial();
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.minParticleSize = 0.0008f;
        }

        // The bees that are building the hive. They stop when it has grown, so they
        // are there while it is visibly being built.
        void BuildBuilders()
        {
            // A child of the hive, so it is destroyed with it in ClearHive.
            GameObject o = new GameObject("builders");
            o.transform.SetParent(hive.transform, false);
            o.transform.localPosition = Vector3.up * 1.3f;
            ParticleSystem ps = o.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule m = ps.main;
            m.loop = true;
            m.duration = 1f;
            // They come in once the hive has begun.
            m.startDelay = 1.14f;
            m.startLifetime = new ParticleSystem.MinMaxCurve(1f, 2f);
            m.startSpeed = new ParticleSystem.MinMaxCurve(0.2f, 0.8f);
            m.startSize = new ParticleSystem.MinMaxCurve(0.06f, 0.09f);
            // 150 per second with lives up to 2 s could reach 300 bees, so the cap of 260 bounds
            // the cloud.
            m.maxParticles = 260;
            m.simulationSpace = ParticleSystemSimulationSpace.World;
            ParticleSystem.EmissionModule em = ps.emission;
            em.rateOverTime = 150f;
            ParticleSystem.ShapeModule sh = ps.shape;
            sh.shapeType = ParticleSystemShapeType.Sphere;
            sh.radius = 1.35f;
            // Mostly near the surface but a few inside.
            sh.radiusThickness = 0.25f;
            sh.scale = new Vector3(1f, 1.15f, 1f);
            ParticleSystem.VelocityOverLifetimeModule vo = ps.velocityOverLifetime;
            vo.enabled = true;
            vo.orbitalY = new ParticleSystem.MinMaxCurve(1.6f, 2.6f);
            // A small negative radial speed pulls the builders in toward the hive as they orbit.
            vo.radial = new ParticleSystem.MinMaxCurve(-0.25f);
            ParticleSystem.NoiseModule nm = ps.noise;
            nm.enabled = true;
            nm.strength = 0.8f;
            nm.frequency = 2.5f;
            nm.octaveCount = 1;
            nm.quality = ParticleSystemNoiseQuality.Low;
            ParticleSystem.SizeOverLifetimeModule so = ps.sizeOverLifetime;
            so.enabled = true;
            AnimationCurve c = new AnimationCurve(
                new Keyframe(0f, 0f), new Keyframe(0.15f, 1f), new Keyframe(0.85f, 1f), new Keyframe(1f, 0f));
            so.size = new ParticleSystem.MinMaxCurve(1f, c);
            BeeLook(ps);
            ps.Play();
        }

        // The bees are drawn from a sheet of bee pictures rather than plain dots.
        static Material SpeckMaterial()
        {
            // Made once and shared by the swarm and the builders; it waits for the background
            // thread and works the sheet out here if that thread left none.
            if (speck == null)
            {
                if (preparing == null)
                {
                    Prepare();
                }
                preparing.Join();
                const int Size = 64;
                Color[] sheet = beeSheet ?? HiveArt.BeeSheet();
                Texture2D tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false)
                {
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Bilinear
                };
                // SetPixels needs exactly Size × Size colours, so the sheet must hold 4096.
                tex.SetPixels(sheet);
                tex.Apply(false);
                // Copies the dust puff material and only swaps its texture.
                speck = new Material(DustCloud.PuffMaterial) { mainTexture = tex };
            }
            return speck;
        }

        // ------------------------------------------------------------- reform

        // The swarm is called back to where the player stands and takes up his figure,
        // or a stand-in where none was taken, before he shows again.
        void BeginReform()
        {
            // Entering Reform without a swarm still gives one to gather.
            if (swarm == null)
            {
                BuildSwarm();
            }
            // Emission, noise, size curve, orbit and inherited velocity are all switched off so
            // only the positions LateUpdate writes move the bees.
            ParticleSystem.EmissionModule em = swarm.emission;
            em.enabled = false;
            ParticleSystem.NoiseModule nm = swarm.noise;
            nm.enabled = false;
            ParticleSystem.SizeOverLifetimeModule so = swarm.sizeOverLifetime;
            so.enabled = false;
            ParticleSystem.VelocityOverLifetimeModule vo = swarm.velocityOverLifetime;
            vo.enabled = false;
            ParticleSystem.InheritVelocityModule iv = swarm.inheritVelocity;
            iv.enabled = false;
            // The fallback figure is static and regenerated only when shorter than the swarm's
            // 1500 cap.
            if (silhouette == null || silhouette.Length < swarm.main.maxParticles)
            {
                silhouette = Silhouette(swarm.main.maxParticles);
            }
            // The captured figure is used when one exists; otherwise the generated silhouette.
            shape = figure ?? silhouette;
            // Emitted in full, so the field is already made when the gathering starts.
            int bees = ReformBees - swarm.particleCount;
            if (bees > 0)
            {
                swarm.Emit(bees);
            }
        }

        // The player's figure is taken from his skinned meshes, baked as they stand,
        // so the swarm can take up his shape when it reforms. Points are spread over
        // the triangles by area.
        static readonly List<Vector3> figCorners = new List<Vector3>();
        /// <summary>
        /// Lists, sums and the baked mesh are static and reused by every capture, so repeated
        /// captures do not allocate again.
        /// </summary>
        static readonly List<Vector3> figVerts = new List<Vector3>();
        static readonly List<int> figTris = new List<int>();
        // Cumulative area of the triangles the figure is made of, so a bee's place
        // on it is taken by area; reused between captures so they do not allocate.
        static float[] figSum = new float[0];
        static Mesh figBaked;

        /// <summary>
        /// Bakes each enabled skinned renderer, moves its vertices into the player's frame and
        /// flattens all triangles into corners, three per triangle, before sampling points.
        /// </summary>
        void CaptureFigure()
        {
            // A hidden or collapsed body gives nothing to take.
            if (hidden || visual == null || visual.localScale.sqrMagnitude < 0.01f)
            {
                return;
            }
            try
            {
                List<Vector3> corners = figCorners;
                List<Vector3> verts = figVerts;
                List<int> tris = figTris;
                corners.Clear();
                if (figBaked == null)
                {
                    figBaked = new Mesh();
                }
                Mesh baked = figBaked;
                // Offsets are taken from the player's position with his yaw removed, so LateUpdate
                // can turn the figure with him by applying his current yaw.
                Quaternion toLocal = Quaternion.Inverse(Quaternion.Euler(0f, transform.eulerAngles.y, 0f));
                Vector3 origin = transform.position;
                foreach (SkinnedMeshRenderer r in visual.GetComponentsInChildren<SkinnedMeshRenderer>())
                {
                    if (!r.enabled || r.sharedMesh == null)
                    {
                        continue;
                    }
                    r.BakeMesh(baked);
                    Matrix4x4 toWorld = r.transform.localToWorldMatrix;
                    baked.GetVertices(verts);
                    for (int i = 0; i < verts.Count; i++)
                    {
                        verts[i] = toLocal * (toWorld.MultiplyPoint3x4(verts[i]) - origin);
                    }
                    // Every triangle of every submesh is kept.
                    for (int sub = 0; sub < baked.subMeshCount; sub++)
                    {
                        baked.GetTriangles(tris, sub);
                        for (int i = 0; i < tris.Count; i++)
                        {
                            corners.Add(verts[tris[i]]);
                        }
                    }
                }
                // Clearing the reused mesh drops the last baked data until the next capture.
                baked.Clear();

                int triCount = corners.Count / 3;
                // Too few triangles to make a figure from.
                if (triCount < 50)
                {
                    return;
                }
                // The sums are kept between captures and only grown when needed.
                if (figSum.Length < triCount)
                {
                    figSum = new float[triCount];
                }
                float[] sum = figSum;
                float area = 0f;
                for (int i = 0; i < triCount; i++)
                {
                    Vector3 a = corners[i * 3], b = corners[i * 3 + 1], c = corners[i * 3 + 2];
                    // The cross product's length is twice the triangle's area; only the ratios
                    // matter for the draw, so the factor cancels.
                    area += Vector3.Cross(b - a, c - a).magnitude;
                    sum[i] = area;
                }
                // A fixed seed samples the same points for the same mesh on every capture.
                System.Random rnd = new System.Random(7);
                Vector3[] fig = new Vector3[ReformBees];
                for (int i = 0; i < fig.Length; i++)
                {
                    // A triangle is drawn by area, so bigger triangles get more bees,
                    // then a place on it at random under a parallelogram fold.
                    int t = Array.BinarySearch(sum, 0, triCount, (float)rnd.NextDouble() * area);
                    t = Mathf.Clamp(t < 0 ? ~t : t, 0, triCount - 1);
                    float u = (float)rnd.NextDouble(), v = (float)rnd.NextDouble();
                    // Reflecting u and v when they sum past 1 keeps the point inside the triangle:
                    // u 0.7, v 0.6 become 0.3 and 0.4.
                    if (u + v > 1f)
                    {
                        u = 1f - u;
                        v = 1f - v;
                    }
                    Vector3 a = corners[t * 3];
                    fig[i] = a + (corners[t * 3 + 1] - a) * u + (corners[t * 3 + 2] - a) * v;
                }
                // A figure of an odd height is set down on the ground and scaled to a
                // man's height. A figure already of a sane size is left alone.
                float lo = float.MaxValue, hi = float.MinValue;
                foreach (Vector3 q in fig)
                {
                    lo = Mathf.Min(lo, q.y);
                    hi = Mathf.Max(hi, q.y);
                }
                float span = hi - lo;
                // A span outside 1 to 3 is scaled to 1.85 with its lowest point set to 0: a span
                // of 0.925 gives f = 2. Only y is shifted; x and z are only scaled.
                if (span < 1f || span > 3f)
                {
                    float f = 1.85f / Mathf.Max(0.0001f, span);
                    for (int i = 0; i < fig.Length; i++)
                    {
                        fig[i] = new Vector3(fig[i].x * f, (fig[i].y - lo) * f, fig[i].z * f);
                    }
                }
                figure = fig;
            }
            catch (Exception e)
            {
                // A failed capture is logged and the previous figure stays in use.
                Plugin.Log("Kvasir's figure could not be taken for the swarm: " + e.Message);
            }
        }

        // The swarm breathes: its spread, drift, noise and size all rise and fall with
        // one slow breath.
        void Breathe(float t, float size)
        {
            // Two sines make an uneven breath around 0.5; at t = 0 it is 0.5 + 0.16·sin 1 ≈ 0.635.
            // The sum can range past 0 to 1, so it is clamped.
            float inhale = Mathf.Clamp01(0.5f + 0.36f * Mathf.Sin(t * 1.35f) + 0.16f * Mathf.Sin(t * 3.1f + 1f));
            ParticleSystem.VelocityOverLifetimeModule vel = swarm.velocityOverLifetime;
            // Wider while he breathes in; on the way out the bees hold tighter.
            vel.radial = new ParticleSystem.MinMaxCurve(Mathf.Lerp(-2.6f, 2.4f, inhale));
            vel.orbitalY = new ParticleSystem.MinMaxCurve(0.5f + 0.6f * Mathf.Sin(t * 0.6f));
            ParticleSystem.NoiseModule noise = swarm.noise;
            noise.strength = Mathf.Lerp(0.7f, 2.3f, inhale);
            ParticleSystem.ShapeModule shape = swarm.shape;
            // Width swells from 0.85 to 1.8 with the breath, height from 0.9 to 1.4, both times
            // the life-based size.
            float swell = Mathf.Lerp(0.85f, 1.8f, inhale) * size;
            shape.scale = new Vector3(1.3f * swell, 0.85f * Mathf.Lerp(0.9f, 1.4f, inhale) * size, 1.3f * swell);
            // The centre of the swarm wanders a little around where it is.
            shape.position = new Vector3(Mathf.Sin(t * 0.9f), Mathf.Sin(t * 1.3f) * 0.4f, Mathf.Cos(t * 0.7f))
                * (0.6f * inhale * size);
            vel.radial = new ParticleSystem.MinMaxCurve(Mathf.Lerp(-2.6f, 2.4f, inhale) * size);
        }

        // Stand-in figure for the bees when none could be taken from the player: a
        // head, a body, two arms and two legs, filled at random.
        static Vector3[] Silhouette(int n)
        {
            // Each point is placed from Rand values keyed on its index: r below 0.1 gives the head
            // at 1.68 up, below 0.45 the body around 1.05, below 0.65 an arm, the rest a leg.
            // Limbs take their side from the sign of w.x.
            Vector3[] p = new Vector3[n];
            for (int i = 0; i < n; i++)
            {
                float r = ThroneArt.Noise.Rand(i, 61);
                Vector3 w = new Vector3(
                    ThroneArt.Noise.Rand(i, 62) - 0.5f,
                    ThroneArt.Noise.Rand(i, 63) - 0.5f,
                    ThroneArt.Noise.Rand(i, 64) - 0.5f);
                if (r < 0.1f)
                {
                    p[i] = new Vector3(0f, 1.68f, 0f) + w * 0.24f;
                }
                else if (r < 0.45f)
                {
                    p[i] = new Vector3(w.x * 0.42f, 1.05f + w.y * 0.6f, w.z * 0.24f);
                }
                else if (r < 0.65f)
                {
                    float side = w.x < 0f ? -1f : 1f;
                    p[i] = new Vector3(side * 0.3f + w.x * 0.12f, 1.05f + w.y * 0.55f, w.z * 0.12f);
                }
                else
                {
                    float side = w.x < 0f ? -1f : 1f;
                    p[i] = new Vector3(side * 0.12f + w.x * 0.12f, 0.42f + w.y * 0.84f, w.z * 0.14f);
                }
            }
            return p;
        }

        /// <summary>
        /// With no form, no hive, no swarm and the body shown, the component turns itself off until
        /// Set turns it on.
        /// </summary>
        void LateUpdate()
        {
            if (shown == KvasirHive.Form.None && hive == null && swarm == null && !hidden)
            {
                enabled = false;
                return;
            }
            float t = Time.time - since;
            Vector3 playerAt = transform.position;

            if (hive != null)
            {
                float p = Time.time - growStart;
                // Growth is redrawn every 2nd frame within 40 m of the camera and every 6th
                // beyond, but always once 3.6 s have passed so the finishing step runs.
                if (growing && (++growFrame % (Near(40f) ? 2 : 6) == 0 || p >= 3.6f))
                {
                    Grow(p);
                }
                // The player stays visible for the first 1.33 s of Growing, until the hive starts
                // rising.
                if (shown == KvasirHive.Form.Growing && p > HiveFrom)
                {
                    // The player is hidden only once the hive has begun to rise.
                    Hide(true);
                }
                // A grown hive pulses ten times a second: x and z scale by up to ±1.2% and the
                // runes' alpha swings between 0.3 and 1.0.
                if (!growing && hiveBody != null && Time.time >= nextPulse)
                {
                    nextPulse = Time.time + 0.1f;
                    float k = 1f + Mathf.Sin(Time.time * 2.2f) * 0.012f;
                    hiveBody.localScale = new Vector3(k, 1f, k);
                    float beat = 0.65f + 0.35f * Mathf.Sin(Time.time * 2.6f);
                    for (int i = 0; i < runes.Count; i++)
                    {
                        runes[i].endColor = runes[i].startColor = new Color(1f, 0.8f, 0.3f, beat);
                    }
                }
            }

            // Held at almost nothing every frame while hidden, in case something else
            // writes the scale back.
            if (hidden && visual != null)
            {
                if (visual.localScale.sqrMagnitude > 1e-6f)
                {
                    visual.localScale = Vector3.one * 0.0001f;
                }
            }

            if (swarm != null)
            {
                if (shown == KvasirHive.Form.Swarm)
                {
                    // The swarm eases toward a point 1.4 up from the player at a rate of 12 per
                    // second.
                    swarm.transform.position = Vector3.Lerp(
                        swarm.transform.position, playerAt + Vector3.up * 1.4f, Time.deltaTime * 12f);
                    // The shown life moves 0.6 per second toward the stored life, so a drop from 1
                    // to 0 plays out over about 1.7 s.
                    lifeShown = Mathf.MoveTowards(lifeShown, life, Time.deltaTime * 0.6f);
                    // Emission, noise and the buzz move on a slow clock, once every
                    // 0.25 s, not every frame.
                    if (Time.time >= nextPulse)
                    {
                        // nextPulse is the same field the hive pulse uses.
                        nextPulse = Time.time + 0.25f;
                        bool near = Near(80f);
                        // Noise is only toggled when the 80 m test changes, not on every tick.
                        if (near != swarmNear)
                        {
                            swarmNear = near;
                            ParticleSystem.NoiseModule noise = swarm.noise;
                            noise.enabled = near;
                        }
                        ZNetView nv = KvasirDisguise.nview(player);
                        if (nv != null && nv.IsValid())
                        {
                            // Life is read from the player's ZDO with a default of 1 and clamped
                            // to 0..1.
                            life = Mathf.Clamp01(nv.GetZDO().GetFloat("lad_hive_life", 1f));
                        }
                        ParticleSystem.EmissionModule em = swarm.emission;
                        // Rate is 850 within 35 m, 350 within 80 m and 130 beyond, scaled from
                        // 0.18 to 1 by life: at 50 m with life 0.5 that is 350 × 0.59 = 206.5.
                        em.rateOverTime = (Near(35f) ? 850f : (swarmNear ? 350f : 130f)) * Mathf.Lerp(0.18f, 1f, lifeShown);
                        if (buzz != null)
                        {
                            // Volume runs from 0.2475 at no life to 0.55 at full.
                            buzz.volume = 0.55f * Mathf.Lerp(0.45f, 1f, lifeShown);
                        }
                    }
                    if (swarmNear)
                    {
                        Breathe(t, Mathf.Lerp(0.4f, 1f, lifeShown));
                    }
                }
                else if (shown == KvasirHive.Form.Reform && shape != null)
                {
                    // Bees move toward points of the figure in the player's frame; indices wrap
                    // over the shape, and the pull rises from 2 to 14 per second over the first
                    // 1.6 s.
                    int count = swarm.GetParticles(bees);
                    float k = Mathf.Clamp01(t / 1.6f);
                    // The figure turns with the player.
                    Quaternion facing = Quaternion.Euler(0f, transform.eulerAngles.y, 0f);
                    for (int n = 0; n < count; n++)
                    {
                        Vector3 target = playerAt + facing * shape[n % shape.Length];
                        bees[n].position = Vector3.Lerp(bees[n].position, target,
                            Mathf.Clamp01(Time.deltaTime * Mathf.Lerp(2f, 14f, k)));
                        // Velocity is zeroed and life kept at least 0.5 s, because with emission
                        // off no bee that dies would be replaced.
                        bees[n].velocity = Vector3.zero;
                        bees[n].remainingLifetime = Mathf.Max(bees[n].remainingLifetime, 0.5f);
                        // Full size while they travel, shrinking away as they settle
                        // into place.
                        bees[n].startSize = 0.055f * (k > 0.85f ? Mathf.Clamp01((1f - k) / 0.15f) : 1f);
                    }
                    swarm.SetParticles(bees, count);
                }
            }
        }

        /// <summary>
        /// Smoothstep: 0 maps to 0, 0.5 to 0.5, 1 to 1, with zero slope at both ends.
        /// </summary>
        static float Ease(float x)
        {
            return x * x * (3f - 2f * x);
        }

        /// <summary>
        /// Without a game camera everything counts as near, so detail stays at its highest.
        /// </summary>
        bool Near(float metres)
        {
            Transform cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
            return cam == null || (cam.position - transform.position).sqrMagnitude < metres * metres;
        }

        void OnDestroy()
        {
            // The swarm is not a child of the player, so it has to be destroyed here along with
            // the hive.
            ClearHive();
            if (swarm != null)
            {
                Destroy(swarm.gameObject);
            }
        }

        // ------------------------------------------------------------ prepare

        // The pixels, the bee sheet and the buzz are worked out once on a background
        // thread. Textures, materials and the clip are made from them on the main
        // thread, which waits for that thread where it needs them.
        public static void Prepare()
        {
            // Starts the work only once; after that the thread is never restarted, even if it
            // failed, and users work out what it left null on the main thread.
            if (preparing != null)
            {
                return;
            }
            preparing = new Thread(() =>
            {
                try
                {
                    // Twelve slots of colour and emission pixels.
                    Color[][] pix = new Color[12][];
                    Color[][] epix = new Color[12][];
                    for (int slot = 0; slot < 12; slot++)
                    {
                        pix[slot] = HiveArt.Pixels(slot);
                        epix[slot] = HiveArt.Emission(slot);
                    }
                    emission = epix;
                    pixels = pix;
                    beeSheet = HiveArt.BeeSheet();
                    buzzData = HiveArt.Buzz(BuzzRate, 4f, 30);
                }
                catch (Exception e)
                {
                    Plugin.Log("Kvasir's hive could not be worked out: " + e);
                }
            })
            {
                // Marked as a background thread so it does not keep the process alive.
                IsBackground = true,
                Name = "lad_hive_prepare"
            };
            preparing.Start();
        }

        static Material Material(int slot)
        {
            // The cached material is rebuilt if Unity has destroyed it.
            if (materials.TryGetValue(slot, out Material m) && m != null)
            {
                return m;
            }
            if (preparing == null)
            {
                Prepare();
            }
            // The pixels are the background thread's finished copies or, where that
            // thread failed, worked out here on the spot.
            preparing.Join();
            // 256×256 textures; grass and flowers clamp, the rest repeat.
            Texture2D texture = MjolnirModel.Make(pixels != null ? pixels[slot] : HiveArt.Pixels(slot), 256, 256,
                // Grass and flowers stay clamped so their edges don't pick up the far
                // edge's colour.
                slot == 10 || slot == 11 ? TextureWrapMode.Clamp : TextureWrapMode.Repeat);
            // Slot 8 is the only slot built from the line material.
            if (slot == 8)
            {
                // An unlit stroke rather than a lit surface.
                m = new Material(Combat.LineMaterial) { mainTexture = texture, color = Color.white };
            }
            else
            {
                // Everything else is lit and kept matte, each slot to its own degree.
                Material c = ThroneModel.CreatureMaterial();
                m = MjolnirModel.Lit(c != null ? KvasirBarkArt.Clean(c.shader) : null, texture);
                // Each slot gets its own matte amount: 6 is 0.9, 2 is 0.85, 7 is 0.6, 0 is 0.35,
                // 10 is 0.25, 11 is 0.2, and every other slot 0.15.
                float cov = slot == 6 ? 0.9f : (slot == 2 ? 0.85f : (slot == 11 ? 0.2f : (slot == 7 ? 0.6f : (slot == 0 ? 0.35f : (slot == 10 ? 0.25f : 0.15f)))));
                ThroneModel.Matte(m, cov);
                Color[] em = emission != null ? emission[slot] : HiveArt.Emission(slot);
                // Emission is turned on only when there is emission data and the shader has an
                // emission colour; the map is set only if the shader takes one.
                if (em != null && m.HasProperty("_EmissionColor"))
                {
                    m.EnableKeyword("_EMISSION");
                    if (m.HasProperty("_EmissionMap"))
                    {
                        m.SetTexture("_EmissionMap", MjolnirModel.Make(em, 256, 256, TextureWrapMode.Repeat));
                    }
                    m.SetColor("_EmissionColor", Color.white * 1.8f);
                }
                // The normal-map keyword is always turned off on lit materials.
                m.DisableKeyword("_NORMALMAP");
            }
            materials[slot] = m;
            return m;
        }

        /// <summary>
        /// Meshes and material arrays are cached by name plus vertex count, so data with the same
        /// name and count reuses the first mesh built.
        /// </summary>
        static Transform Part(ThroneArt.MeshData data, string name, Transform parent)
        {
            string key = name + data.Vertices.Count;
            if (!parts.TryGetValue(key, out KeyValuePair<Mesh, Material[]> p))
            {
                int[] used;
                Mesh m = ToMesh(data, out used);
                Material[] ms = new Material[used.Length];
                for (int i = 0; i < used.Length; i++)
                {
                    ms[i] = Material(used[i]);
                }
                p = new KeyValuePair<Mesh, Material[]>(m, ms);
                parts[key] = p;
            }
            GameObject o = new GameObject(name);
            o.transform.SetParent(parent, false);
            o.AddComponent<MeshFilter>().sharedMesh = p.Key;
            o.AddComponent<MeshRenderer>().sharedMaterials = p.Value;
            return o.transform;
        }

        /// <summary>
        /// Builds one submesh per slot 0 to 10 that has triangles and reports those slots in order,
        /// so materials line up: triangles in slots 1, 4 and 8 give three submeshes with materials
        /// for 1, 4 and 8.
        /// </summary>
        static Mesh ToMesh(ThroneArt.MeshData data, out int[] usedSlots)
        {
            ThroneArt.Sanitize(data);
            Mesh m = new Mesh { name = "lad_hive_part" };
            // Above 65000 vertices 32-bit indices are used, since 16-bit indices stop at 65535.
            if (data.Vertices.Count > 65000)
            {
                m.indexFormat = IndexFormat.UInt32;
            }
            m.SetVertices(data.Vertices);
            m.SetUVs(0, data.Uvs);
            List<int> slots = new List<int>();
            for (int s = 0; s < 11; s++)
            {
                if (data.Triangles[s].Count > 0)
                {
                    slots.Add(s);
                }
            }
            m.subMeshCount = slots.Count;
            for (int i = 0; i < slots.Count; i++)
            {
                m.SetTriangles(data.Triangles[slots[i]], i);
            }
            m.RecalculateNormals();
            m.RecalculateBounds();
            usedSlots = slots.ToArray();
            return m;
        }

        /// <summary>
        /// Scale saved when the body is hidden and put back when shown.
        /// </summary>
        Vector3 visualScale = Vector3.one;
        /// <summary>
        /// Place index for each rune line, kept parallel to runes.
        /// </summary>
        readonly List<int> runeIndex = new List<int>();
        readonly List<LineRenderer> runes = new List<LineRenderer>();
        Player player;
        KvasirHive.Form shown;
        /// <summary>
        /// Time the current form began, back-dated 10 s for a non-fresh form.
        /// </summary>
        float since;
        Vector3 spot;
        Transform visual;
        bool hidden;

        GameObject hive;
        Transform hiveBody;
        Mesh grassMesh, flowerMesh;
        Vector3[] grassVerts, flowerVerts, grassNormals, flowerNormals;
        bool flowersDone;
        float growStart;
        /// <summary>
        /// Frame counter that throttles growth redraws.
        /// </summary>
        int growFrame;
        /// <summary>
        /// Next time for a slow tick, shared by the hive pulse and the swarm clock.
        /// </summary>
        float nextPulse;
        HiveArt.Blade[] blades;
        HiveArt.Flower[] flowers;
        bool growing;
        Mesh hiveShared, hiveMesh;
        Vector3[] hiveBase, hiveVerts;
        float hiveTop;
        /// <summary>
        /// Seconds into growth at which the body starts rising and the player is hidden.
        /// </summary>
        const float HiveFrom = 1.33f;

        ParticleSystem swarm;
        ParticleSystem.Particle[] bees;
        /// <summary>
        /// Life read from the ZDO and the shown value easing toward it.
        /// </summary>
        float life = 1f, lifeShown = 1f;
        /// <summary>
        /// Starts true to match the noise BuildSwarm enables.
        /// </summary>
        bool swarmNear = true;
        /// <summary>
        /// Points the swarm gathers into during a reform.
        /// </summary>
        Vector3[] shape;
        AudioSource buzz;
        static AudioClip beeClip;

        static Material speck;
        static Vector3[] silhouette;

        /// <summary>
        /// Bees a reform fills up to, under the swarm's 1500 cap.
        /// </summary>
        const int ReformBees = 1450;
        Vector3[] figure;
        /// <summary>
        /// Written by the background thread and read after joining it.
        /// </summary>
        static Color[][] pixels;
        static Color[][] emission;
        static Color[] beeSheet;
        static float[] buzzData;
        const int BuzzRate = 44100;
        static Thread preparing;

        static readonly Dictionary<int, Material> materials = new Dictionary<int, Material>();
        static readonly Dictionary<string, KeyValuePair<Mesh, Material[]>> parts =
            new Dictionary<string, KeyValuePair<Mesh, Material[]>>();
    }
}
