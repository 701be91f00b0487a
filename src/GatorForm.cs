/*
 * Turns a networked Character into a procedurally built alligator while its ZDO flag "opt_gator"
 * is set, and back when the flag clears. LateUpdate polls that flag every quarter second and moves
 * morph toward 1 over GrowTime or toward 0 over ShrinkTime. Change maps morph onto the root's
 * swell, the hiding of the original visual, the size of the new model and a spark storm in
 * between. The mesh and textures are computed once on background tasks, turned into one shared
 * Mesh and Material a step per frame by Prepare, then instanced per character by Build. Once
 * built, Pose drives 21 bones through GatorRig from sampled movement, bites and death rolls, and a
 * static registry answers who drives, hides or is under water.
 */
using NorseDemigods;
using NorseDemigods.StatusEffects;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LoreAccurateDemigods
{
    /// <summary>
    /// A high execution order makes this LateUpdate run after components with lower order in the
    /// same frame, so the pose and scale it writes are the last word for that frame.
    /// </summary>
    [DefaultExecutionOrder(10004)]
    internal class GatorForm : MonoBehaviour
    {
        #region Registry
        /// <summary>
        /// Every live instance, added in Awake and removed in OnDestroy; the static queries below
        /// scan it linearly.
        /// </summary>
        internal static readonly List<GatorForm> Alive = new List<GatorForm>();

        /// <summary>
        /// Counts instances whose wasInside is true and instances whose under is true; they change
        /// only on transitions, and OnDestroy takes back what an instance still holds, so they
        /// match the live set.
        /// </summary>
        private static int insideCount;
        private static int underCount;

        public static bool AnyInside { get { return insideCount > 0; } }
        public static bool AnyUnder { get { return underCount > 0; } }
        #endregion
        #region Model
        /// <summary>
        /// Morph timings are fractions of a 0..1 morph: growing at 1/4 per second, the model
        /// appears at 0.42 (after 1.68 s) and the original visual is hidden at 0.6 (after 2.4 s).
        /// </summary>
        private const float GrowTime = 4f;
        private const float ShrinkTime = 1.2f;
        private const float RootScale = 1.6f;
        private const float ShowAt = 0.42f;
        private const float HideNeckAt = 0.6f;
        private const float StartSize = 0.45f;
        private const float WaterLine = 0.72f;
        private const float PollInterval = 0.25f;
        /// <summary>
        /// Seconds without a resolvable driver before the owner ends the form, which is 12 polls.
        /// </summary>
        private const float DriverGrace = 3f;
        private const int Rays = 18;
        private const int Runes = 7;
        private const float StepGap = 0.55f;
        private const float SplashGap = 1.4f;
        private const float SampleTime = 0.1f;
        /// <summary>
        /// Camera distances beyond which posing runs every second or every fourth frame, and beyond
        /// which shadows are off.
        /// </summary>
        private const float HalfRateDistance = 35f;
        private const float QuarterRateDistance = 70f;
        private const float NoShadowDistance = 90f;
        private const float SpeedEase = 24f;

        private static readonly Color RayColor = new Color(0.8f, 0.92f, 1f);
        // From one Troll's footsteps, whichever of those a given build happens to use.
        private static readonly List<AudioClip> steps = new List<AudioClip>();
        private static readonly List<AudioClip> splashes = new List<AudioClip>();
        /// <summary>
        /// Set before the search, so the Troll prefab is searched at most once even when nothing is
        /// found.
        /// </summary>
        private static bool stepsFound;
        // Build the model once, all of them, then share it.
        private static Mesh sharedMesh;
        private static Material sharedMaterial;
        private static readonly Color GlowColor = new Color(0.55f, 0.9f, 1f);
        /// <summary>
        /// Built one per frame by Prepare from the finished skin task, then kept for every
        /// instance.
        /// </summary>
        private static Texture2D colourMap;
        private static Texture2D glowMap;
        private static Texture2D reliefMap;
        /// <summary>
        /// Background work started by StartPainting; both are cleared once sharedMaterial exists.
        /// </summary>
        private static Task<GatorMesh> meshWork;
        private static Task<GatorSkin> skinWork;
        #endregion
        #region Lifecycle
        private Character character;
        private ZNetView view;
        private Transform visual;
        private Vector3 visualScale;
        private Renderer[] neckRenderers;
        private bool neckHidden;
        /// <summary>
        /// inside is the last polled flag; wasInside remembers whether insideCount already counts
        /// this instance.
        /// </summary>
        private bool inside;
        private bool wasInside;
        private Player driver;
        /// <summary>
        /// Seconds the flag has been set without a matching player being found.
        /// </summary>
        private float driverLost;
        private float nextPoll;
        /// <summary>
        /// 0 is the plain creature, 1 the full gator.
        /// </summary>
        private float morph;
        private Transform model;
        #endregion
        #region Geometry
        private SkinnedMeshRenderer skin;
        /// <summary>
        /// Indexed as GatorMesh's bone tables; bone 0 is the root and bone 4 carries the mouth
        /// light.
        /// </summary>
        private readonly Transform[] bones = new Transform[21];
        /// <summary>
        /// Sentinel until the first poll or sample reads the real water height.
        /// </summary>
        private float liquidLevel = -10000f;
        private Vector3 lastPosition;
        /// <summary>
        /// The creature's own swim depth, read once in Awake before anything changes it.
        /// </summary>
        private float baseDepth;
        #endregion
        #region Physics
        private float nextSample;
        private float sampleStart;
        private Vector3 velocity;
        private float smoothSpeed;
        /// <summary>
        /// holding keeps the jaw partly open and starts the roll clock; lunge is the eased forward
        /// push handed to the rig.
        /// </summary>
        private bool holding;
        private float lunge;
        private float lastY;
        private float climb;
        private float smoothClimb;
        private float lastYaw;
        private float lastBeat;
        private float nextTread;
        private readonly GatorRig rig = new GatorRig();
        /// <summary>
        /// Time carried over frames skipped by distance throttling, so a throttled pose still
        /// advances by the full elapsed time.
        /// </summary>
        private float poseTime;
        private int poseFrame;
        private float stride;
        private float swim;
        private float pitch;
        private float pitchTarget;
        private float nextGround;
        private float lag;
        /// <summary>
        /// Start values ten seconds in the past make the bite and roll curves read as finished
        /// before any call.
        /// </summary>
        private float biteStart = -10f;
        private float biteLength = 0.26f;
        private float rollStart = -10f;
        /// <summary>
        /// Water depth above the position exceeds swim depth by more than a metre.
        /// </summary>
        private bool under;
        private Light mouthLight;
        #endregion
        #region Particles
        private GameObject fxRoot;
        private LineRenderer[] rays;
        private Vector3[] rayDirections;
        private List<LineRenderer>[] runeLines;
        private Transform[] runes;
        private Light glow;
        private AudioSource loop;
        #endregion
        #region Public
        public const float RollTime = 1.5f;

        /// <summary>
        /// One-entry cache for Of, so repeated lookups of the same character skip GetComponent.
        /// </summary>
        private static GatorForm last;

        public bool Ready { get { return morph >= 1f && model != null; } }

        /// <summary>
        /// The jaw in model space, so it follows the model's scale, pitch and roll; before the
        /// model exists it falls back to a point 2.25 ahead of the root at root height.
        /// </summary>
        public Vector3 JawPoint
        {
            get
            {
                if (model == null) return transform.position + transform.forward * 2.25f;
                return model.TransformPoint(new Vector3(0f, 0.52f, 2.25f));
            }
        }

        public static GatorForm Of(Character character)
        {
            // A destroyed cached instance compares equal to null under Unity's equality and falls
            // through to a fresh lookup.
            if (last != null && last.character == character) return last;
            last = character != null ? character.GetComponent<GatorForm>() : null;
            return last;
        }

        /// <summary>
        /// Returns the player steering a transformed character, or the character itself when it is
        /// not transformed or its driver is not yet known.
        /// </summary>
        public static Character Driver(Character character)
        {
            for (int i = 0; i < Alive.Count; i++)
                if (Alive[i].character == character && Alive[i].inside && Alive[i].driver != null)
                    return Alive[i].driver;
            return character;
        }

        /// <summary>
        /// True when the seen character is a transformed body or its driver, unless the driver is
        /// the local player.
        /// </summary>
        public static bool Concealed(Character seen)
        {
            for (int i = 0; i < Alive.Count; i++)
            {
                GatorForm g = Alive[i];
                if (g.inside && g.driver != Player.m_localPlayer
                    && (g.character == seen || g.driver == seen)) return true;
            }
            return false;
        }

        /// <summary>
        /// True when the target is a gator, or the driver of one, whose last poll found it under
        /// water.
        /// </summary>
        public static bool Submerged(Character target)
        {
            for (int i = 0; i < Alive.Count; i++)
            {
                GatorForm g = Alive[i];
                if (g.under && (g.character == target || g.driver == target)) return true;
            }
            return false;
        }
        #endregion

        /// <summary>
        /// Only changes of state touch underCount; surfacing also splashes at the water surface
        /// above the body.
        /// </summary>
        private void SetUnder(bool deep)
        {
            if (deep == under) return;
            under = deep;
            underCount += deep ? 1 : -1;
            if (!deep)
            {
                Vector3 p = transform.position;
                Splash(new Vector3(p.x, liquidLevel, p.z));
            }
        }
        #region Lifecycle

        /// <summary>
        /// Assumes a Character on the same object; the visual's scale and every renderer under it,
        /// inactive ones included, are captured before any morph changes them.
        /// </summary>
        private void Awake()
        {
            character = GetComponent<Character>();
            view = GetComponent<ZNetView>();
            GameObject v = character.GetVisual();
            visual = v != null ? v.transform : null;
            if (visual != null)
            {
                visualScale = visual.localScale;
                neckRenderers = visual.GetComponentsInChildren<Renderer>(true);
            }
            lastPosition = transform.position;
            baseDepth = character.m_swimDepth;
            Alive.Add(this);
        }
        #endregion
        #region Polling

        /// <summary>
        /// Reschedules first, so an early return still waits a full interval before the next try.
        /// </summary>
        private void Poll()
        {
            nextPoll = Time.time + PollInterval;
            // With no valid network view nothing is read and the previous state stands.
            if (view == null || !view.IsValid()) return;
            ZDO z = view.GetZDO();
            inside = z.GetBool("opt_gator", false);
            if (!inside)
            {
                driver = null;
                driverLost = 0f;
                SetUnder(false);
                // Leaving the form gives back the count and, if the character was listed in
                // KvasirGator.Orphans and is still alive, removes the creature.
                if (wasInside)
                {
                    insideCount--;
                    if (KvasirGator.Orphans.Remove(character) && !character.IsDead())
                        SE_Minion.DestroyCreature(character, false, false);
                }
                wasInside = false;
                return;
            }
            // Entering bumps the count once per transition.
            if (!wasInside) insideCount++;
            wasInside = true;
            liquidLevel = Floating.GetLiquidLevel(transform.position, 1f, LiquidType.Water);
            // For example, with a swim depth of 1.5 the body counts as under once the water
            // surface is more than 2.5 above its position.
            SetUnder(liquidLevel - transform.position.y > baseDepth + 1f);
            // Started on the first poll of the form, so the background work can run while the
            // morph is still below ShowAt.
            StartPainting();
            // The driver is looked up by the stored player ID only while unset; a destroyed player
            // object reads as null and triggers a new search.
            if (driver == null)
            {
                long id = z.GetLong("opt_gator_by", 0L);
                var players = Player.GetAllPlayers();
                for (int i = 0; i < players.Count; i++) if (players[i].GetPlayerID() == id) driver = players[i];
            }
            // A found driver resets the grace timer on every poll.
            if (driver != null) { driverLost = 0f; KvasirFx.Get(driver).KeepHidden(KvasirAbilities.IdOf(character)); return; }
            driverLost += PollInterval;
            // Only the owner ends the form, by clearing the flag and removing the creature, once
            // the grace has run out.
            if (driverLost < DriverGrace || !character.IsOwner()) return;
            z.Set("opt_gator", false);
            SE_Minion.DestroyCreature(character, false, false);
        }
        #endregion
        #region Morph

        /// <summary>
        /// Polls on its own schedule and stops working entirely once the form is off and fully
        /// shrunk.
        /// </summary>
        private void LateUpdate()
        {
            if (Time.time >= nextPoll) Poll();
            if (!inside && morph <= 0f) return;
            float delta = Time.deltaTime;
            float was = morph;
            // The step is frame time over the phase length, so a full grow takes 4 s and a full
            // shrink 1.2 s.
            morph = Mathf.MoveTowards(morph, inside ? 1f : 0f, delta / (inside ? GrowTime : ShrinkTime));
            // Change keeps running at full morph while the model is still missing, so Prepare gets
            // a call every frame until it finishes.
            if (morph != was || !Mathf.Approximately(morph, 1f) || model == null) Change();
            // The frame morph first reaches 1 plays an impact and removes the storm.
            if (was < 1f && morph >= 1f)
            {
                RuneSound.Play(NorseDemigods.Resources.SfxHeavyImpact, transform.position, 1f, 0.7f, 40f);
                Clear();
            }
            // At zero every change is undone and the model destroyed, so the next entry rebuilds
            // it.
            if (morph <= 0f) { Restore(); return; }
            if (model != null) Pose(delta);
        }

        private void Change()
        {
            float m = morph;
            // The root swells before anything inside it changes, so the likeness arrives after the room
            // for it already exists.
            float scale = Mathf.Lerp(1f, RootScale, Mathf.SmoothStep(0f, 1f, m));
            // At morph 0.5 SmoothStep gives 0.5, so the root scale is 1.3.
            transform.localScale = Vector3.one * scale;
            // SmoothStep clamps its input, so the visual reaches its full stretch of 1.4 by 0.7 by
            // 1.8 at morph 0.6 and holds it.
            float neckGone = Mathf.SmoothStep(0f, 1f, m / HideNeckAt);
            if (visual != null)
                visual.localScale = Vector3.Scale(visualScale, new Vector3(
                    1f + 0.4f * neckGone, 1f - 0.3f * neckGone, 1f + 0.8f * neckGone));
            // The stretched original is hidden from 0.6, after the model has been showing since
            // 0.42.
            SetNeckHidden(m >= HideNeckAt);
            // Build waits until Prepare reports the shared mesh and material ready, which may be
            // several frames past ShowAt.
            if (m >= ShowAt && model == null && Prepare()) Build();
            if (model != null)
            {
                model.gameObject.SetActive(m >= ShowAt);
                // Dividing by the root scale cancels the swell, so the model's world size runs
                // from 0.45 to 1; at morph 1 the local scale is 1 / 1.6 = 0.625.
                float rescale = Mathf.Lerp(StartSize, 1f, Mathf.SmoothStep(0f, 1f, (m - ShowAt) / (1f - ShowAt)));
                model.localScale = Vector3.one * (rescale / scale);
            }
            if (m < 1f)
            {
                // Gather while the body resolves, flash at the moment it does, and die.
                float e = Mathf.Sin(m * Mathf.PI);
                Storm(m, Mathf.Pow(e, 0.7f));
            }
        }

        /// <summary>
        /// Uses forceRenderingOff, leaving the renderers enabled and their objects active.
        /// </summary>
        private void SetNeckHidden(bool hide)
        {
            if (hide == neckHidden || neckRenderers == null) return;
            neckHidden = hide;
            foreach (Renderer r in neckRenderers) if (r != null) r.forceRenderingOff = hide;
        }

        /// <summary>
        /// Returns root, visual and renderers to their captured state.
        /// </summary>
        private void Restore()
        {
            Clear();
            transform.localScale = Vector3.one;
            if (visual != null) visual.localScale = visualScale;
            SetNeckHidden(false);
            if (model != null) { Destroy(model.gameObject); model = null; }
        }
        #endregion
        #region Effects

        /// <summary>
        /// Strength is sin(morph·π) to the power 0.7, which peaks at morph 0.5 and falls to zero at
        /// both ends.
        /// </summary>
        private void Storm(float m, float strength)
        {
            // Without the shared line material no storm objects are made and nothing is drawn.
            if (fxRoot == null)
            {
                if (Combat.LineMaterial == null) return;
                CreateStorm();
            }
            Vector3 at = transform.position + Vector3.up * 0.9f;
            float now = Time.time;
            // The whole ray set turns about the vertical at 25 degrees per second.
            Quaternion spin = Quaternion.AngleAxis(now * 25f, Vector3.up);
            for (int i = 0; i < Rays; i++)
            {
                Vector3 dir = spin * rayDirections[i];
                // Every ray grows as the body resolves, rather than holding still until the core is there.
                float reach = strength * (3f + 3.5f * m) * (0.7f + 0.3f * Mathf.Sin(now * 9f + i * 1.7f));
                rays[i].SetPosition(0, at + dir * 0.3f);
                rays[i].SetPosition(1, at + dir * (0.3f + reach));
                rays[i].widthMultiplier = 0.08f + 0.2f * strength;
                rays[i].startColor = new Color(RayColor.r, RayColor.g, RayColor.b, strength);
                rays[i].endColor = new Color(RayColor.r, RayColor.g, RayColor.b, 0f);
            }
            Transform cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
            // Runes orbit from 2.2 out to 3.1 as morph grows; each is offset by a seventh of a
            // turn and bobs on its own phase.
            float spread = 2.2f + 0.9f * m;
            for (int i = 0; i < Runes; i++)
            {
                // Scattered on their own circle off the body, drifting, and turned flat to whoever is
                // looking so that the glyph itself rather than its silhouette is what reads.
                float a = now * 1.4f + i * Mathf.PI * 2f / Runes;
                Vector3 p = at + new Vector3(Mathf.Cos(a) * spread, 0.25f + 0.45f * Mathf.Sin(now * 1.1f + i), Mathf.Sin(a) * spread);
                runes[i].position = p;
                if (cam != null) runes[i].rotation = Quaternion.LookRotation(p - cam.position);
                KvasirCasts.SetColor(runeLines[i], KvasirCasts.Hue(0.56f + i * 0.02f, strength, 0.6f));
            }
            glow.transform.position = at;
            // Flickers between 5 and 7 times the strength.
            glow.intensity = strength * (6f + UnityEngine.Random.Range(-1f, 1f));
        }

        /// <summary>
        /// Builds 18 rays, 7 rune glyphs, a point light and a looping electric sound under one
        /// root, so Clear can remove them together.
        /// </summary>
        private void CreateStorm()
        {
            fxRoot = new GameObject("gator_storm");
            rays = new LineRenderer[Rays];
            rayDirections = new Vector3[Rays];
            for (int i = 0; i < Rays; i++)
            {
                // An even spread round the whole of it, not a plane.
                float u = 1f - 2f * (i + 0.5f) / Rays;
                float ring = Mathf.Sqrt(1f - u * u);
                float a = i * 2.39996f;
                rayDirections[i] = new Vector3(Mathf.Cos(a) * ring, u, Mathf.Sin(a) * ring);
                rays[i] = Combat.CreateLine(fxRoot.transform, "gator_ray", 2);
                rays[i].endWidth = 0.1f;
            }
            runes = new Transform[Runes];
            runeLines = new List<LineRenderer>[Runes];
            for (int i = 0; i < Runes; i++)
            {
                GameObject g = new GameObject("gator_rune");
                g.transform.SetParent(fxRoot.transform, false);
                runes[i] = g.transform;
                runeLines[i] = KvasirCasts.Glyph(g.transform, RuneBolt.Glyphs[i % RuneBolt.Glyphs.Length], 0.3f, 0.045f);
            }
            GameObject gl = new GameObject("gator_glow");
            gl.transform.SetParent(fxRoot.transform, false);
            glow = gl.AddComponent<Light>();
            glow.type = LightType.Point;
            glow.color = RayColor;
            glow.range = 15f;
            glow.shadows = LightShadows.None;
            // The loop is kept so Clear can fade it; the charging sound plays once.
            loop = RuneSound.Loop(NorseDemigods.Resources.SfxElectricity, transform, 0.6f, 0.7f, 35f);
            RuneSound.Play(NorseDemigods.Resources.SfxCharging1, transform, 0.8f, 0.8f, 40f);
        }

        /// <summary>
        /// Safe to call repeatedly: the loop reference and the storm root are cleared after use.
        /// </summary>
        private void Clear()
        {
            RuneSound.FadeOut(loop, 0.3f);
            loop = null;
            if (fxRoot != null) { Destroy(fxRoot); fxRoot = null; }
        }
        #endregion
        #region Painting

        /// <summary>
        /// Starts both tasks at most once; after Prepare finishes, sharedMaterial keeps this from
        /// starting again.
        /// </summary>
        private static void StartPainting()
        {
            // The tasks run off the main thread, so no Unity objects are made there; Prepare turns
            // their results into a Mesh and Textures.
            if (sharedMaterial != null || meshWork != null) return;
            meshWork = Task.Run<GatorMesh>(GatorMesh.Build);
            skinWork = Task.Run<GatorSkin>(GatorSkin.Paint);
        }

        /// <summary>
        /// The pixel array must hold 1024 × 1024 entries; the normal map is made with linear
        /// sampling, the colour maps without.
        /// </summary>
        private static Texture2D Map(Color32[] pixels, bool linear)
        {
            var t = new Texture2D(1024, 1024, TextureFormat.RGBA32, true, linear);
            t.wrapMode = TextureWrapMode.Repeat;
            t.SetPixels32(pixels);
            // Builds mipmaps while still readable, compresses, then uploads and drops the readable
            // CPU copy.
            t.Apply(true, false);
            t.Compress(false);
            t.Apply(false, true);
            return t;
        }

        #endregion
        #region Materials

        /// <summary>
        /// Does at most one heavy step per call and returns false after each, so mesh creation and
        /// the three texture uploads land on separate frames; true only once the material exists.
        /// </summary>
        private static bool Prepare()
        {
            if (sharedMaterial != null) return true;
            StartPainting();
            // Polled without waiting, so the frame never blocks on the background work.
            if (!meshWork.IsCompleted || !skinWork.IsCompleted) return false;
            if (sharedMesh == null)
            {
                GatorMesh g = meshWork.Result;
                Mesh m = new Mesh();
                m.name = "gator";
                // 16-bit indices limit the mesh to 65536 vertices.
                m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt16;
                m.SetVertices(g.Vertices);
                m.SetUVs(0, g.Uvs);
                m.SetTriangles(g.Triangles, 0);
                // Two bones per vertex: the second gets WeightB and the first the rest, so the
                // weights always sum to 1.
                BoneWeight[] weights = new BoneWeight[g.Vertices.Count];
                for (int i = 0; i < weights.Length; i++)
                {
                    weights[i].boneIndex0 = g.BoneA[i];
                    weights[i].weight0 = 1f - g.WeightB[i];
                    weights[i].boneIndex1 = g.BoneB[i];
                    weights[i].weight1 = g.WeightB[i];
                }
                m.boneWeights = weights;
                Matrix4x4[] poses = new Matrix4x4[21];
                // Bones sit at their positions with no rotation in the bind pose, so each bind
                // pose is just the inverse translation.
                for (int i = 0; i < poses.Length; i++) poses[i] = Matrix4x4.Translate(-GatorMesh.BonePosition[i]);
                m.bindposes = poses;
                m.RecalculateNormals();
                m.RecalculateTangents();
                m.RecalculateBounds();
                sharedMesh = m;
                return false;
            }
            GatorSkin s = skinWork.Result;
            // Colour, then glow, then relief, each on its own call.
            if (colourMap == null) { colourMap = Map(s.Colour, false); return false; }
            if (glowMap == null) { glowMap = Map(s.Glow, false); return false; }
            if (reliefMap == null) { reliefMap = Map(s.Normal, true); return false; }
            Material body = null;
            // Takes the skinned material of the first of these prefabs that has one as the base
            // handed to MjolnirModel.Lit; it may stay null if none is found.
            string[] basePrefabs = new string[] { "Neck", "Troll", "Boar" };
            foreach (string n in basePrefabs)
            {
                GameObject prefab = ZNetScene.instance?.GetPrefab(n);
                body = prefab != null ? prefab.GetComponentInChildren<SkinnedMeshRenderer>(true)?.sharedMaterial : null;
                if (body != null) break;
            }
            Material material = MjolnirModel.Lit(body, colourMap);
            Dress(material);
            sharedMaterial = material;
            // The task references are dropped once their results are held in shared objects.
            meshWork = null; skinWork = null;
            return true;
        }

        /// <summary>
        /// Adds the glow map as emission, the relief map as normal map, and sets a fixed
        /// non-metallic gloss of 0.3.
        /// </summary>
        private static void Dress(Material material)
        {
            material.SetTexture("_EmissionMap", glowMap);
            material.SetColor("_EmissionColor", GlowColor);
            material.EnableKeyword("_EMISSION");
            material.SetTexture("_BumpMap", reliefMap);
            material.SetFloat("_BumpScale", 1f);
            material.EnableKeyword("_NORMALMAP");
            material.SetTexture("_MetallicGlossMap", Texture2D.blackTexture);
            material.SetFloat("_Metallic", 0f);
            material.SetFloat("_UseGlossmap", 0f);
            material.SetFloat("_Glossiness", 0.3f);
        }
        #endregion
        #region Footsteps

        /// <summary>
        /// Collects jogging footstep clips from the Troll prefab: water entries into splashes,
        /// default ground into steps, all others skipped.
        /// </summary>
        private static void FindSteps()
        {
            stepsFound = true;
            FootStep trollSteps = ZNetScene.instance?.GetPrefab("Troll")?.GetComponentInChildren<FootStep>(true);
            if (trollSteps == null) return;
            foreach (var e in trollSteps.m_effects)
            {
                if ((e.m_motionType & FootStep.MotionType.Jog) == 0) continue;
                // Water is tested first, so an entry flagged for both goes to splashes.
                List<AudioClip> into = (e.m_material & FootStep.GroundMaterial.Water) != 0 ? splashes
                    : (e.m_material & FootStep.GroundMaterial.Default) != 0 ? steps : null;
                if (into == null) continue;
                foreach (GameObject g in e.m_effectPrefabs)
                {
                    ZSFX sfx = g != null ? g.GetComponentInChildren<ZSFX>(true) : null;
                    if (sfx != null) into.AddRange(sfx.m_audioClips);
                }
            }
        }

        /// <summary>
        /// Rate-limited to one step every 0.55 s on land or one splash every 1.4 s in water, and
        /// silent while under.
        /// </summary>
        private void Tread(bool water)
        {
            if (Time.time < nextTread || under) return;
            nextTread = Time.time + (water ? SplashGap : StepGap);
            if (!stepsFound) FindSteps();
            if (water)
            {
                RuneSound.Play(splashes.Count > 0 ? splashes[UnityEngine.Random.Range(0, splashes.Count)]
                    : NorseDemigods.Resources.SfxWaterSplash, transform.position, 0.16f, 0.75f, 25f);
                if (character.IsOwner())
                {
                    // A random spot along the body in model space, so it scales with the model,
                    // dropped to the water surface.
                    Vector3 at = model.TransformPoint(new Vector3(UnityEngine.Random.Range(-0.3f, 0.3f), 0, UnityEngine.Random.Range(-1f, 1.6f)));
                    at.y = liquidLevel;
                    Helper.DestroyFx(Helper.SpawnGameObject(NorseDemigods.Resources.FxWaterImpact, at, Quaternion.identity), false, false);
                }
            }
            else if (steps.Count > 0)
                RuneSound.Play(steps[UnityEngine.Random.Range(0, steps.Count)], transform.position, 0.25f, 0.8f, 25f);
        }
        #endregion
        #region Build

        /// <summary>
        /// Called once Prepare is true, so the inner Prepare call returns at once; creates this
        /// character's model, bones, skinned renderer and mouth light.
        /// </summary>
        private void Build()
        {
            Prepare();
            GameObject holder = new GameObject("gator_model");
            model = holder.transform;
            model.SetParent(transform, false);
            // Takes the visual's layer so the model is handled like the creature it replaces.
            if (visual != null) holder.layer = visual.gameObject.layer;
            // All bones exist before any is parented, because a parent may have a higher index
            // than its child.
            for (int i = 0; i < 21; i++)
            {
                GameObject go = new GameObject("gator_bone");
                bones[i] = go.transform;
            }
            for (int i = 0; i < 21; i++)
            {
                int parent = GatorMesh.BoneParent[i];
                bones[i].SetParent(parent >= 0 ? bones[parent] : model, false);
                // Offsets are relative to the parent bone, matching the translation-only bind
                // poses.
                bones[i].localPosition = GatorMesh.BonePosition[i] - (parent >= 0 ? GatorMesh.BonePosition[parent] : Vector3.zero);
            }
            skin = holder.AddComponent<SkinnedMeshRenderer>();
            skin.sharedMesh = sharedMesh;
            skin.sharedMaterial = sharedMaterial;
            skin.bones = bones;
            skin.rootBone = bones[0];
            // Two bones per vertex matches the two weights set in Prepare.
            skin.quality = SkinQuality.Bone2;
            skin.skinnedMotionVectors = false;
            // A fixed box, so bounds are not recomputed as bones move; it also decides
            // skin.isVisible, which gates all posing.
            skin.localBounds = new Bounds(Vector3.zero, new Vector3(4.5f, 4.5f, 9f));

            GameObject mouth = new GameObject("gator_mouth");
            // Hangs off bone 4, so the light moves with that bone; it stays off until the jaw
            // opens.
            mouth.transform.SetParent(bones[4], false);
            mouth.transform.localPosition = new Vector3(0f, 0.1f, 0.5f);
            mouthLight = mouth.AddComponent<Light>();
            mouthLight.type = LightType.Point;
            mouthLight.color = GlowColor;
            mouthLight.range = 5f;
            mouthLight.intensity = 0f;
            mouthLight.enabled = false;
            mouthLight.shadows = LightShadows.None;
        }
        #endregion
        #region Animation

        /// <summary>
        /// A bite with a longer curve, so the jaw and forward push last 0.42 s instead of 0.26 s.
        /// </summary>
        public void Lunge()
        {
            Bite();
            biteLength = 0.42f;
        }

        /// <summary>
        /// Restarts the bite curve; the sound comes from the sfx_neck_attack prefab, looked up on
        /// each call, and is skipped if that has no clips.
        /// </summary>
        public void Bite()
        {
            biteStart = Time.time;
            biteLength = 0.26f;
            ZSFX bit = ZNetScene.instance?.GetPrefab("sfx_neck_attack")?.GetComponentInChildren<ZSFX>(true);
            if (bit != null && bit.m_audioClips.Length > 0)
                RuneSound.Play(bit.m_audioClips[UnityEngine.Random.Range(0, bit.m_audioClips.Length)],
                    transform, 1f, 0.6f, 40f);
        }
        #endregion
        #region Posing

        /// <summary>
        /// Grabbing starts the roll clock; releasing leaves it where it is.
        /// </summary>
        public void Hold(bool on) { holding = on; if (on) rollStart = Time.time; }

        // The death roll's own body spin, in degrees.
        public static float RollAngle(float t)
        {
            // Two full turns eased in and out over RollTime, and zero outside it; at t = 0.75 the
            // angle is 360.
            if (t < 0f || t >= RollTime) return 0f;
            return 720f * Mathf.SmoothStep(0f, 1f, t / RollTime);
        }

        /// <summary>
        /// Reads this frame's motion, bite and roll state into the rig, solves it, and copies the
        /// result onto the bones, model root, shared emission and mouth light.
        /// </summary>
        private void Pose(float dt)
        {
            Vector3 pos = transform.position;
            // Culled or unbuilt models are not posed at all.
            if (skin == null || !skin.isVisible) return;
            poseTime += dt;
            Transform cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
            float distance = cam != null ? Vector3.Distance(cam.position, pos) : 0f;
            UnityEngine.Rendering.ShadowCastingMode casting = distance > NoShadowDistance
                ? UnityEngine.Rendering.ShadowCastingMode.Off
                : UnityEngine.Rendering.ShadowCastingMode.On;
            if (skin.shadowCastingMode != casting) skin.shadowCastingMode = casting;
            // At 50 m every is 2, so posing happens on every second frame with two frames' time
            // applied at once.
            int every = distance > QuarterRateDistance ? 4 : distance > HalfRateDistance ? 2 : 1;
            if (++poseFrame % every != 0) return;
            dt = poseTime;
            poseTime = 0f;
            float now = Time.time;
            if (now >= nextSample)
            {
                // Motion is measured over at least 0.01 s, which avoids a divide by zero; velocity
                // is horizontal only and climb is the vertical rate.
                float elapsed = Mathf.Max(0.01f, now - sampleStart);
                Vector3 moved = pos - lastPosition;
                climb = (pos.y - lastY) / elapsed;
                moved.y = 0f;
                velocity = moved / elapsed;
                lastPosition = pos;
                lastY = pos.y;
                sampleStart = now;
                nextSample = now + SampleTime;
                liquidLevel = Floating.GetLiquidLevel(pos, 1f, LiquidType.Water);
            }
            // Speed is capped at 16 and eased at 24 per second squared, so sudden stops or
            // teleports do not snap the gait.
            smoothSpeed = Mathf.MoveTowards(smoothSpeed, Mathf.Min(velocity.magnitude, 16f), SpeedEase * dt);
            smoothClimb = Mathf.Lerp(smoothClimb, climb, 1f - Mathf.Exp(-5f * dt));
            float speed = smoothSpeed;
            // Tread fires only when amount exceeds 0.25, that is, above a speed of 0.75.
            float amount = speed / 3f;
            bool swimming = character.IsSwimming();
            swim = Mathf.MoveTowards(swim, swimming ? 1f : 0f, dt * 3f);
            // Moving backwards, against the facing by more than 0.1, runs the land stride in
            // reverse.
            float heading = Vector3.Dot(velocity, transform.forward) < -0.1f ? -1f : 1f;
            stride += (swimming ? 3f + speed * 0.8f : GatorRig.StrideRate(speed) * heading) * dt;
            float beat = Mathf.Sin(stride);
            // A step or splash plays each time the sine of the stride changes sign, twice per
            // stride cycle.
            if (amount > 0.25f && beat * lastBeat < 0f) Tread(swimming);
            lastBeat = beat;
            if (now >= nextGround && ZoneSystem.instance != null)
            {
                nextGround = now + 0.15f;
                float nose = ZoneSystem.instance.GetGroundHeight(pos + transform.forward * 1.4f);
                float tail = ZoneSystem.instance.GetGroundHeight(pos - transform.forward * 1.4f);
                // Slope from ground heights 1.4 ahead and behind; with the nose 1 m higher the
                // angle is atan2(-1, 2.8), about -19.7 degrees, clamped to ±25.
                pitchTarget = Mathf.Clamp(Mathf.Atan2(tail - nose, 2.8f) * Mathf.Rad2Deg, -25f, 25f);
            }
            // Ground pitch fades out while swimming; 1 - exp(-k·dt) keeps the easing the same at
            // any frame rate.
            pitch = Mathf.Lerp(pitch, pitchTarget * (1f - swim), 1f - Mathf.Exp(-6f * dt));
            float facing = transform.eulerAngles.y;
            float turning = dt > 0f ? Mathf.DeltaAngle(lastYaw, facing) / dt : 0f;
            lastYaw = facing;
            // Turn rate in degrees per second times 0.1, clamped to ±22: turning at 90 degrees per
            // second bends the body by 9.
            lag = Mathf.Lerp(lag, Mathf.Clamp(turning * 0.1f, -22f, 22f), 1f - Mathf.Exp(-5f * dt));
            float sinceBite = now - biteStart;
            // With the 0.26 s bite the jaw is fully open at 0.156 s, stays open until 0.195 s,
            // then closes linearly by 0.26 s.
            float open = sinceBite < biteLength * 0.75f
                ? Mathf.SmoothStep(0f, 1f, sinceBite / (biteLength * 0.6f))
                : sinceBite < biteLength ? 1f - (sinceBite - biteLength * 0.75f) / (biteLength * 0.25f) : 0f;
            // The forward push rises over the bite and falls back over the following 0.35 s.
            float lunging = sinceBite < biteLength ? Mathf.SmoothStep(0f, 1f, sinceBite / biteLength)
                : 1f - Mathf.SmoothStep(0f, 1f, (sinceBite - biteLength) / 0.35f);
            // Holding keeps a steady push of 0.25; otherwise it follows the bite at up to 0.55.
            lunge = Mathf.MoveTowards(lunge, holding ? 0.25f : lunging * 0.55f, dt * 8f);
            float rolling = now - rollStart;
            // Ramps up over the roll's first 0.2 s and down over its last 0.25 s; outside the roll
            // it clamps to zero.
            float coil = Mathf.Clamp01(Mathf.Min(rolling / 0.2f, (RollTime - rolling) / 0.25f));
            rig.Stride = stride;
            rig.Amount = amount;
            rig.Swim = swim;
            rig.Time = now;
            rig.Open = holding ? Mathf.Max(open, 0.25f) : open;
            rig.HeadRaise = -open * 20f;
            // Shaking happens only while holding outside the coiled part of the roll.
            rig.Shake = holding && coil <= 0f ? Mathf.Sin(now * 15f) * 10f : 0f;
            rig.Lag = lag;
            // When swimming, climbing tips the body: rising at 2 m/s adds -16 degrees, clamped to
            // ±38.
            rig.Pitch = pitch + swim * Mathf.Clamp(-smoothClimb * 8f, -38f, 38f);
            rig.Roll = RollAngle(rolling);
            rig.Coil = rolling < RollTime ? coil : 0f;
            rig.Lunge = lunge;
            rig.Solve();
            for (int i = 0; i < 21; i++)
            {
                Turn turn = rig.Local[i];
                bones[i].localRotation = new Quaternion(turn.X, turn.Y, turn.Z, turn.W);
            }
            // The model's parent is the swollen root, so offsets are divided by its scale to stay
            // in world units.
            float parentScale = model.parent != null ? model.parent.localScale.y : 1f;
            model.localPosition = (rig.RootShift + Vector3.up * (swim * (baseDepth - WaterLine))) / parentScale;
            Turn root = rig.RootTurn;
            model.localRotation = new Quaternion(root.X, root.Y, root.Z, root.W);

            // Nearly dark under water, brighter as the jaw opens.
            float crisp = under ? 0.12f : 1f + open * 0.5f;
            // The material is shared, so this colour applies to every gator drawn with it.
            sharedMaterial.SetColor("_EmissionColor", GlowColor * ((1.15f + 0.45f * Mathf.Sin(now * 1.9f)) * crisp));
            // Off below an opening of 0.02, up to 3.5 when fully open.
            if (mouthLight != null) { mouthLight.enabled = rig.Open > 0.02f; mouthLight.intensity = rig.Open * 3.5f; }
        }
        #endregion

        /// <summary>
        /// Everyone hears the splash; only the owner spawns the water effect.
        /// </summary>
        private void Splash(Vector3 at)
        {
            RuneSound.Play(NorseDemigods.Resources.SfxWaterSplash, at, 0.45f, 0.7f, 40f);
            if (character.IsOwner())
                Helper.DestroyFx(Helper.SpawnGameObject(NorseDemigods.Resources.FxWaterImpact, at, Quaternion.identity), false, false);
        }

        /// <summary>
        /// Gives back whatever this instance still adds to the static counts and removes the storm.
        /// </summary>
        private void OnDestroy()
        {
            Alive.Remove(this);
            if (wasInside) insideCount--;
            if (under) underCount--;
            Clear();
        }
    }
}
