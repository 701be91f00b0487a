/*
 * Gives a player a water bubble: a component on the player builds two tinted sphere shells, a
 * camera-facing quad, turning ring arcs, spray, a light, a hitbox, seven walking tentacle legs and
 * the stab and grab lines, then animates them and poses the player's humanoid bones in every
 * LateUpdate. Other code reaches it through Of, which returns or adds the component, and then
 * calls Stab, Whoosh, Grab, Drop, Water, SlamRing, Hurt and Pop. Pop starts a short fade; when it
 * ends the component destroys itself and OnDestroy removes the objects it made. A static set holds
 * the characters currently in a bubble. It is filled in Awake and emptied by Pop and OnDestroy,
 * and the Harmony patches read it to drop AI path targets near a bubble to the ground, let AIs
 * within 35 units see and hear a bubbled character, and add 7 to that character's radius. The
 * sphere data, quad mesh, textures and base materials are static, built on first use and shared by
 * every instance.
 */
using System.Collections.Generic;
using HarmonyLib;
using NorseDemigods;
using UnityEngine;
using Resources = NorseDemigods.Resources;

namespace LoreAccurateDemigods
{
    /// <summary>
    /// The high execution order puts this LateUpdate after those of scripts with a lower order, so
    /// the bone rotations set in UpdatePose are applied after theirs each frame.
    /// </summary>
    [DefaultExecutionOrder(10004)]
    internal class BubbleFx : MonoBehaviour
    {
        /// <summary>
        /// LegSpot spaces the legs 2π/7 apart, so this count sets both the spacing and the size of
        /// the legs, anchors, stepFrom and stepTimer arrays.
        /// </summary>
        private const int Legs = 7;
        /// <summary>
        /// Positions per leg, stab line and grab line; point p sits at t = p / 15 along it.
        /// </summary>
        private const int Points = 16;
        /// <summary>
        /// Seconds a leg takes to move from stepFrom to its new anchor.
        /// </summary>
        private const float StepTime = 0.3f;
        /// <summary>
        /// Horizontal radius of the circle that LegSpot places the feet on.
        /// </summary>
        private const float StepReach = 7f;
        /// <summary>
        /// A resting foot steps once its horizontal distance from the center passes this. Starting
        /// from the 7-unit circle, the bubble must travel at least 1.5 units before a foot steps.
        /// </summary>
        private const float StepTrigger = 8.5f;
        /// <summary>
        /// Seconds the bubble takes to grow; also the wait before footfalls and before the arms
        /// begin to lower.
        /// </summary>
        private const float GrowTime = 1.8f;
        private const int Rings = 3;
        private const int RingPoints = 36;
        /// <summary>
        /// Grid of the shared unit sphere: 29 × 19 = 551 vertices, with the seam column and pole
        /// rows duplicated, and 28 × 18 quads.
        /// </summary>
        private const int SphereColumns = 28;
        private const int SphereRows = 18;
        /// <summary>
        /// Added by Character_GetRadius_Patch to the radius of a bubbled character.
        /// </summary>
        private const float ReachBonus = 7f;
        /// <summary>
        /// Distance within which the sight and hearing patches report a bubbled character as
        /// sensed.
        /// </summary>
        private const float SensedFrom = 35f;
        /// <summary>
        /// Horizontal radius around a bubbled character inside which AI path targets are dropped to
        /// the ground.
        /// </summary>
        private const float PathSpotRange = 8f;

        private readonly LineRenderer[] rings = new LineRenderer[Rings];
        private readonly LineRenderer[] legs = new LineRenderer[Legs];
        /// <summary>
        /// World-space foot positions. They stay put while the bubble moves, which is what makes
        /// the legs trail behind and step.
        /// </summary>
        private readonly Vector3[] anchors = new Vector3[Legs];
        /// <summary>
        /// Where the current step started; read only while that leg's timer runs.
        /// </summary>
        private readonly Vector3[] stepFrom = new Vector3[Legs];
        /// <summary>
        /// -1 means the leg rests; 0 or more counts seconds into a step.
        /// </summary>
        private readonly float[] stepTimer = new float[Legs];
        /// <summary>
        /// Four lines, so at most four targets can be held.
        /// </summary>
        private readonly LineRenderer[] grabLines = new LineRenderer[4];
        /// <summary>
        /// Starts far enough back that the 0.9 s stab has already ended, so the stab line stays
        /// hidden until Stab is called.
        /// </summary>
        private float stabStart = -10f;
        /// <summary>
        /// Held targets in order; line i draws grabbed[i].
        /// </summary>
        private readonly List<Character> grabbed = new List<Character>();

        /// <summary>
        /// Overall visibility, 1 while the bubble lasts. After Pop it drops by 6 per second, so
        /// everything vanishes in about 0.17 s.
        /// </summary>
        private float fade = 1f;

        private Player player;
        /// <summary>
        /// Humanoid bones, filled in Awake only for a humanoid rig. Any of them may stay null, and
        /// Aim then skips it.
        /// </summary>
        private Transform leftArm;
        private Transform leftForeArm;
        private Transform rightArm;
        private Transform rightForeArm;
        private Transform leftHand;
        private Transform rightHand;
        private Transform leftUpLeg;
        private Transform leftLeg;
        private Transform leftFoot;
        private Transform leftToes;
        private Transform rightUpLeg;
        private Transform rightLeg;
        private Transform rightFoot;
        private Transform rightToes;
        private Transform spine;
        private Transform chest;
        private Transform upperChest;
        private Transform neck;
        private Transform head;
        private Transform leftIndex;
        private Transform leftLittle;
        private Transform rightIndex;
        private Transform rightLittle;
        /// <summary>
        /// Camera-facing quad with the glint texture, set in front of the shells each frame.
        /// </summary>
        private Transform front;
        /// <summary>
        /// Outer and inner shells. Neither is parented to the player, so UpdateBall places them in
        /// world space every frame.
        /// </summary>
        private Transform shellA;
        private Transform shellB;
        private Mesh meshA;
        private Mesh meshB;
        private Material materialA;
        private Material materialB;
        private ParticleSystem spray;
        /// <summary>
        /// Goes null once Pop destroys it, ahead of the rest.
        /// </summary>
        private GameObject hitbox;
        private AudioSource whoosh;
        /// <summary>
        /// Time.time at which UpdateBall fades out the current whoosh.
        /// </summary>
        private float whooshEnd;
        private Light glow;
        private AudioSource hum;
        private LineRenderer stabLine;
        /// <summary>
        /// Time.time at Awake; growth, footfall gating and the arm pose all count from here.
        /// </summary>
        private float started;
        private Vector3 stabPoint;
        /// <summary>
        /// Set by Water; churn ramps from 0 to 1 over the 5 s after waterStart.
        /// </summary>
        private bool overWater;
        private float waterStart;
        /// <summary>
        /// Set by Pop; LateUpdate then runs the fade and removes the component.
        /// </summary>
        private bool ending;
        /// <summary>
        /// Pose blend. It moves toward 1 at 4 per second (0 to 1 in 0.25 s) and back toward 0 once
        /// ending.
        /// </summary>
        private float weight;
        private Vector3 lastPosition;
        /// <summary>
        /// The per-frame position change, smoothed into a world velocity that pushes new steps
        /// ahead of the walk.
        /// </summary>
        private Vector3 velocity;

        // Players inside a bubble, and a shared buffer for the shell tints
        private static readonly HashSet<Character> inside = new HashSet<Character>();
        /// <summary>
        /// Sized to the sphere's vertex count. Tint refills it for each shell in turn and assigns
        /// it to that shell's mesh.
        /// </summary>
        private static readonly Color32[] tints = new Color32[(SphereColumns + 1) * (SphereRows + 1)];
        /// <summary>
        /// Unit sphere data built once by BuildSphere and assigned to every shell mesh of every
        /// instance.
        /// </summary>
        private static Vector3[] sphereVertices;
        private static Vector2[] sphereUvs;
        private static int[] sphereTriangles;
        /// <summary>
        /// Built lazily and shared; OnDestroy removes only the per-instance material copies, never
        /// these.
        /// </summary>
        private static Texture2D waterTexture;
        private static Material waterMaterial;

        /// <summary>
        /// Called from the MoveTo and HavePath prefixes with the AI's target. The change is written
        /// back through ref before the original method runs. Only the first bubbled character
        /// within range counts: target.y becomes the ground height there, or stays as is without a
        /// ZoneSystem. Null entries in the set are passed over.
        /// </summary>
        private static void GroundUnderBubble(ref Vector3 target)
        {
            // Path targets near a bubbled player are moved down to the ground under it
            foreach (Character bubbled in inside)
            {
                // Horizontal distance only, so a target above or below the bubble still counts
                // when it is within 8 units across.
                if (bubbled == null || Utils.DistanceXZ(target, bubbled.transform.position) >= PathSpotRange)
                {
                    continue;
                }
                target.y = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(target) : target.y;

                return;
            }
        }

        /// <summary>
        /// True only for a character in the bubbled set within 35 units of the asking AI, whatever
        /// lies between them.
        /// </summary>
        private static bool Senses(Transform me, Character target)
        {
            return me != null && target != null && inside.Contains(target) &&
                   Vector3.Distance(me.position, target.transform.position) <= SensedFrom;
        }

        /// <summary>
        /// Returns the player's component, adding one if there is none. Adding it runs Awake and
        /// starts a bubble, so repeated calls reuse the live bubble instead of building another.
        /// </summary>
        public static BubbleFx Of(Player player)
        {
            BubbleFx fx = player.GetComponent<BubbleFx>();

            return fx != null ? fx : player.gameObject.AddComponent<BubbleFx>();
        }

        /// <summary>
        /// Records only where and when. UpdateStab reads both every frame and draws the strike for
        /// 0.9 s, and a new call restarts the strike from its beginning.
        /// </summary>
        public void Stab(Vector3 point)
        {
            stabPoint = point;
            stabStart = Time.time;
            RuneSound.Play(Resources.SfxWoosh3, transform, 0.9f, 0.8f, 40f);
        }

        /// <summary>
        /// Awake ends with Whoosh(2.5) for the rising sound; each later call replaces the sound
        /// still playing.
        /// </summary>
        public void Whoosh(float seconds)
        {
            // The previous whoosh fades out
            RuneSound.FadeOut(whoosh, 0.2f);
            whoosh = RuneSound.Loop(Resources.SfxWooshCharging, transform, 0.5f, 1f, 35f);

            // Play once, not on a loop
            if (whoosh != null)
            {
                whoosh.loop = false;
            }
            // UpdateBall fades it once Time.time reaches this. For example, Whoosh(2.5) at 10 s
            // fades at 12.5 s.
            whooshEnd = Time.time + seconds;
        }

        /// <summary>
        /// Nothing checks for repeats, so grabbing the same character twice uses two of the four
        /// lines. The sound plays even when every line is taken.
        /// </summary>
        public void Grab(Character target)
        {
            // Only as many as there are lines
            if (target != null && grabbed.Count < grabLines.Length)
            {
                grabbed.Add(target);
            }
            RuneSound.Play(Resources.SfxWoosh2, transform, 0.8f, 0.9f, 40f);
        }

        /// <summary>
        /// The lines go dark in the next UpdateGrab, which enables only as many as are held.
        /// </summary>
        public void Drop()
        {
            grabbed.Clear();
        }

        /// <summary>
        /// Each call restarts the 5 s ramp, so calling Water(true) again while already over water
        /// drops churn back to 0.
        /// </summary>
        public void Water(bool on)
        {
            overWater = on;
            waterStart = Time.time;
        }

        /// <summary>
        /// Effects only; the bubble's own state is untouched.
        /// </summary>
        public void SlamRing(Vector3 ground)
        {
            ShockRing.Spawn(ground, 11f);
            DustCloud.Spawn(ground, 6f);
            CameraShake.Add(ground, 35f, 0.7f);
        }

        /// <summary>
        /// Leaving the set at once ends the AI patches' effect right away, before the visuals have
        /// faded. The hitbox goes at once too, while the fade and the removal of the component
        /// happen in LateUpdate.
        /// </summary>
        public void Pop(Vector3 where)
        {
            ending = true;
            inside.Remove(player);
            if (hitbox != null)
            {
                Destroy(hitbox);
            }
            RuneSound.FadeOut(hum, 0.2f);
            hum = null;
            RuneSound.FadeOut(whoosh, 0.2f);
            whoosh = null;

            // Droplets parting after the bubble is gone
            GameObject burst = new GameObject("bubble_burst");
            burst.transform.position = where;
            ParticleSystem burstEffect = burst.AddComponent<ParticleSystem>();
            // A newly added particle system starts playing, so it is stopped and cleared before
            // settings such as duration, which can only change while stopped, are set.
            burstEffect.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            ParticleSystem.MainModule burstMain = burstEffect.main;
            burstMain.duration = 0.2f;
            burstMain.loop = false;
            burstMain.startLifetime = new ParticleSystem.MinMaxCurve(0.7f, 1.6f);
            burstMain.startSpeed = new ParticleSystem.MinMaxCurve(1f, 7f);
            burstMain.startSize = new ParticleSystem.MinMaxCurve(0.15f, 0.5f);
            burstMain.startColor = new ParticleSystem.MinMaxGradient(new Color(0.5f, 0.8f, 1f, 0.7f), new Color(0.8f, 0.95f, 1f, 0.5f));
            burstMain.gravityModifier = 1.6f;
            burstMain.maxParticles = 150;

            ParticleSystem.EmissionModule burstEmission = burstEffect.emission;
            burstEmission.rateOverTime = 0f;
            // Only one burst of 130 at time 0 emits, within the cap of 150.
            burstEmission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)130) });

            ParticleSystem.ShapeModule burstShape = burstEffect.shape;
            burstShape.shapeType = ParticleSystemShapeType.Sphere;
            // Matches the bubble's full radius of 3.2, so the droplets start where the shell was.
            burstShape.radius = 3.2f;

            Renderer burstRenderer = burst.GetComponent<ParticleSystemRenderer>();
            burstRenderer.sharedMaterial = BookPose.SoftMaterial();
            burstRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            burstEffect.Play();
            // Three seconds outlasts the 0.2 s duration plus the 1.6 s longest lifetime.
            Destroy(burst, 3f);
        }

        /// <summary>
        /// Builds every part of the bubble at once. The sphere arrays, textures and base materials
        /// are static and built only by the first instance that needs them.
        /// </summary>
        private void Awake()
        {
            player = GetComponent<Player>();
            started = Time.time;
            lastPosition = transform.position;
            // A null visual leaves animator null, so no bones are found and the pose step changes
            // nothing.
            GameObject visual = player.GetVisual();
            Animator animator = visual != null ? visual.GetComponentInChildren<Animator>() : null;
            // A non-humanoid rig has no bone mapping, so every bone field stays null.
            if (animator != null && animator.isHuman)
            {
                leftArm = animator.GetBoneTransform(HumanBodyBones.LeftUpperArm);
                leftForeArm = animator.GetBoneTransform(HumanBodyBones.LeftLowerArm);
                leftHand = animator.GetBoneTransform(HumanBodyBones.LeftHand);
                rightArm = animator.GetBoneTransform(HumanBodyBones.RightUpperArm);
                rightForeArm = animator.GetBoneTransform(HumanBodyBones.RightLowerArm);
                rightHand = animator.GetBoneTransform(HumanBodyBones.RightHand);
                leftUpLeg = animator.GetBoneTransform(HumanBodyBones.LeftUpperLeg);
                leftLeg = animator.GetBoneTransform(HumanBodyBones.LeftLowerLeg);
                leftFoot = animator.GetBoneTransform(HumanBodyBones.LeftFoot);
                leftToes = animator.GetBoneTransform(HumanBodyBones.LeftToes);
                rightUpLeg = animator.GetBoneTransform(HumanBodyBones.RightUpperLeg);
                rightLeg = animator.GetBoneTransform(HumanBodyBones.RightLowerLeg);
                rightFoot = animator.GetBoneTransform(HumanBodyBones.RightFoot);
                rightToes = animator.GetBoneTransform(HumanBodyBones.RightToes);
                spine = animator.GetBoneTransform(HumanBodyBones.Spine);
                chest = animator.GetBoneTransform(HumanBodyBones.Chest);
                upperChest = animator.GetBoneTransform(HumanBodyBones.UpperChest);
                neck = animator.GetBoneTransform(HumanBodyBones.Neck);
                head = animator.GetBoneTransform(HumanBodyBones.Head);
                leftIndex = animator.GetBoneTransform(HumanBodyBones.LeftIndexProximal);
                leftLittle = animator.GetBoneTransform(HumanBodyBones.LeftLittleProximal);
                rightIndex = animator.GetBoneTransform(HumanBodyBones.RightIndexProximal);
                rightLittle = animator.GetBoneTransform(HumanBodyBones.RightLittleProximal);
            }

            front = Quad("bubble_glints");
            shellA = Shell("bubble_water", out meshA, out materialA);
            shellB = Shell("bubble_water_inner", out meshB, out materialB);
            spray = MakeSpray();

            for (int i = 0; i < Rings; i++)
            {
                rings[i] = Ring();
            }
            MakeHitbox();
            // From here the AI patches treat this player as bubbled, even before the bubble has
            // grown.
            inside.Add(player);

            // Its own GameObject, raised to the middle of the bubble
            glow = new GameObject("bubble_glow").AddComponent<Light>();
            glow.transform.SetParent(transform, false);
            // The same 1.1 height that LateUpdate uses for the ball's center.
            glow.transform.localPosition = Vector3.up * 1.1f;
            glow.type = LightType.Point;
            glow.color = new Color(0.45f, 0.75f, 1f);
            glow.range = 9f;
            glow.shadows = LightShadows.None;
            // Full width at the root down to 0.12 at the tip, shared by the legs, the stab line
            // and the grab lines.
            AnimationCurve taper = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(0.7f, 0.5f), new Keyframe(1f, 0.12f));
            Vector3 ground = transform.position;
            for (int i = 0; i < Legs; i++)
            {
                legs[i] = Line(taper, 0.7f);
                // The circle is centered on the player's feet here and on the raised center later;
                // both give the same horizontal spot, and Surface sets y in either case.
                anchors[i] = LegSpot(ground, i);
                // Every leg starts at rest.
                stepTimer[i] = -1f;
            }
            stabLine = Line(taper, 0.55f);
            stabLine.enabled = false;
            for (int i = 0; i < grabLines.Length; i++)
            {
                grabLines[i] = Line(taper, 0.45f);
                grabLines[i].enabled = false;
            }
            hum = RuneSound.Loop(Resources.SfxWater, transform, 0.18f, 0.8f, 35f);

            // The raising sound plays once while the bubble grows
            Whoosh(2.5f);
        }

        /// <summary>
        /// Width is the taper curve times size. Color runs from light blue at half alpha at the
        /// root to a paler, more transparent tip.
        /// </summary>
        private LineRenderer Line(AnimationCurve width, float size)
        {
            LineRenderer line = Combat.CreateLine(transform, "water_tentacle", Points);

            line.widthCurve = width;
            line.widthMultiplier = size;
            line.numCornerVertices = 3;
            line.alignment = LineAlignment.View;

            Gradient colors = new Gradient();
            colors.SetKeys(new[] { new GradientColorKey(new Color(0.6f, 0.88f, 1f), 0f), new GradientColorKey(new Color(0.85f, 0.97f, 1f), 1f) },
                new[] { new GradientAlphaKey(0.5f, 0f), new GradientAlphaKey(0.28f, 1f) });
            line.colorGradient = colors;

            return line;
        }

        /// <summary>
        /// The unit quad mesh is built on the first call and then shared. The child is parented to
        /// the player, yet UpdateBall still sets its world position and rotation each frame.
        /// </summary>
        private Transform Quad(string name)
        {
            GameObject child = new GameObject(name);
            child.transform.SetParent(transform, false);
            if (quadMesh == null)
            {
                quadMesh = new Mesh();
                quadMesh.vertices = new[]
                {
                    new Vector3(-0.5f, -0.5f),
                    new Vector3(0.5f, -0.5f),
                    new Vector3(0.5f, 0.5f),
                    new Vector3(-0.5f, 0.5f)
                };
                quadMesh.uv = new[]
                {
                    new Vector2(0f, 0f),
                    new Vector2(1f, 0f),
                    new Vector2(1f, 1f),
                    new Vector2(0f, 1f)
                };
                // Two triangles cover the square: corners 0-2-1 and 0-3-2.
                quadMesh.triangles = new[] { 0, 2, 1, 0, 3, 2 };
            }
            child.AddComponent<MeshFilter>().sharedMesh = quadMesh;
            Renderer renderer = child.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = BubbleMaterial();
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;

            return child.transform;
        }

        // Seven spots spread evenly on a circle around the center, set on the surface
        private Vector3 LegSpot(Vector3 center, int i)
        {
            // Example: leg 0 sits at π/7, about 25.7°, from world +Z toward +X. The half step
            // means no foot lies straight along +Z, and the circle keeps to world axes rather than
            // turning with the player.
            float angle = ((i + 0.5f) * Mathf.PI * 2f / Legs);
            Vector3 spot = center + new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * StepReach;
            spot.y = Surface(spot);

            return spot;
        }

        /// <summary>
        /// Feet rest on whichever is higher, terrain or sea, so over deep water they stand on the
        /// sea surface. Without ZoneSystem the terrain guess is 5 below the point, and the sea
        /// level wins unless it is lower still.
        /// </summary>
        private static float Surface(Vector3 point)
        {
            float terrain = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(point) : point.y - 5f;

            return Mathf.Max(terrain, NjordWave.SeaLevel(point));
        }

        /// <summary>
        /// Each frame runs in a fixed order: fade, velocity, then ball, legs, stab, grab and pose.
        /// UpdatePose measures bone directions from the positions the bones hold when it runs.
        /// </summary>
        private void LateUpdate()
        {
            if (player == null)
            {
                return;
            }
            float dt = Time.deltaTime;
            float age = Time.time - started;
            if (ending)
            {
                fade -= dt * 6f;
                if (fade <= 0f)
                {
                    // Removing the component fires OnDestroy, which takes down what Awake built.
                    Destroy(this);

                    return;
                }
            }

            // Smoothed velocity, so the legs step ahead of the walk
            if (dt > 0f)
            {
                // The blend factor is 6·dt, so at 60 fps each frame moves 10% toward the raw
                // velocity.
                velocity = Vector3.Lerp(velocity, (transform.position - lastPosition) / dt, 6f * dt);
            }
            lastPosition = transform.position;
            // Eases from 0 to 1 over 1.8 s; at 0.9 s grow is 0.5.
            float grow = Mathf.SmoothStep(0f, 1f, age / GrowTime);
            // Example: 2.5 s after Water(true), churn is 0.5.
            float churn = overWater ? Mathf.Clamp01((Time.time - waterStart) / 5f) : 0f;
            Vector3 center = transform.position + Vector3.up * 1.1f;
            UpdateBall(center, grow, churn);
            UpdateLegs(center, grow, dt);
            UpdateStab(center);
            UpdateGrab(center);
            UpdatePose(age, dt);
        }

        /// <summary>
        /// The camera is needed for the rim tint and the facing quad. Without one, nothing else
        /// here runs either, including the whoosh cut-off and switching on the hitbox.
        /// </summary>
        private void UpdateBall(Vector3 center, float grow, float shake)
        {
            Transform camera = GameCamera.instance != null ? GameCamera.instance.transform : null;
            if (camera == null)
            {
                return;
            }

            // The raising sound stops once its time is up
            if (whoosh != null && Time.time >= whooshEnd)
            {
                RuneSound.FadeOut(whoosh, 0.5f);
                whoosh = null;
            }
            // Grows from 1 to 3.2 and shrinks with fade; at grow 0.5 it is 2.1.
            float radius = Mathf.Lerp(1f, 3.2f, grow) * fade;
            float t = Time.time;

            // A slow breath in the proportions; over water it stretches, sinks and trembles
            float pulse = 0.025f + 0.05f * shake;
            // At full churn pulse is 0.075, so width swings between 0.845 and 0.995 and height
            // between 1.065 and 1.215, making the ball narrower and taller than at rest.
            float tx = 1f + Mathf.Sin(t * 2.1f) * pulse - shake * 0.08f;
            float ty = 1f + Mathf.Sin(t * 2.1f + 1.6f) * pulse + shake * 0.14f;

            Vector3 shivering = overWater ? Random.insideUnitSphere * (0.1f * shake) : Vector3.zero;
            // Sinks by 12% of the radius at full churn, which is 0.384 at radius 3.2.
            Vector3 middle = center + shivering + Vector3.down * (shake * radius * 0.12f);
            Vector3 toCamera = (camera.position - middle).normalized;
            Vector3 scale = new Vector3(radius * tx, radius * ty, radius * tx);
            // The shells turn about different tilted axes, the outer at 26°/s and the inner at
            // −17°/s, so their patterns slide past each other.
            shellA.SetPositionAndRotation(middle, Quaternion.AngleAxis(t * 26f, new Vector3(0.3f, 1f, 0.2f).normalized));
            shellA.localScale = scale;
            shellB.SetPositionAndRotation(middle, Quaternion.AngleAxis(-t * 17f, new Vector3(-0.5f, 1f, 0.4f).normalized));
            // The inner shell is 4% smaller, so it sits just inside the outer one.
            shellB.localScale = scale * 0.96f;

            // The two shells drift their water in opposite directions
            materialA.mainTextureOffset = new Vector2(t * 0.012f, 0f);
            materialB.mainTextureOffset = new Vector2(-t * 0.02f, 0f);

            // The rim picks up phosphorescence, the middle stays near clear
            Tint(shellA, meshA, toCamera, middle: 0.16f, rim: 0.95f);
            Tint(shellB, meshB, toCamera, middle: 0.1f, rim: 0.5f);
            // Placed 0.9 of the radius toward the camera, turned to face it and scaled to the
            // ball's full diameter, so the glints stay on the near side.
            front.SetPositionAndRotation(middle + toCamera * radius * 0.9f, Quaternion.LookRotation(-toCamera, camera.up));
            front.localScale = new Vector3(radius * 2f * tx, radius * 2f * ty, 1f);
            // Flickers between 1.3 and 1.9, scaled by fade.
            glow.intensity = (1.6f + Mathf.Sin(t * 3f) * 0.3f) * fade;
            for (int i = 0; i < Rings; i++)
            {
                UpdateRing(i, middle, radius, t);
            }

            // The spray follows the bubble and its size
            ParticleSystem.ShapeModule shape = spray.shape;
            shape.radius = Mathf.Max(0.5f, radius);
            spray.transform.position = middle;
            // A one-way switch: the hitbox stays on until Pop destroys it.
            if (hitbox != null && !hitbox.activeSelf && grow >= 0.9f)
            {
                hitbox.SetActive(true);
            }
        }

        // Vertex alpha by how edge-on each point is to the camera: the rim reads
        // bright, the middle near clear
        private void Tint(Transform shell, Mesh mesh, Vector3 toCamera, float middle, float rim)
        {
            // Turning toCamera into the shell's local frame lets it be compared directly with the
            // unrotated unit vertices.
            Vector3 local = Quaternion.Inverse(shell.rotation) * toCamera;
            for (int i = 0; i < sphereVertices.Length; i++)
            {
                // Abs makes the far side match the near side. Example on the outer shell: a vertex
                // facing the camera gives edge 0 and alpha 0.16; one at right angles gives edge 1
                // and alpha 0.95.
                float edge = 1f - Mathf.Abs(Vector3.Dot(sphereVertices[i], local));
                float alpha = Mathf.Lerp(middle, rim, edge * edge) * fade;
                // The cast truncates: 0.16 × 255 = 40.8 becomes 40, and 0.95 × 255 becomes 242.
                tints[i] = new Color32(255, 255, 255, (byte) Mathf.Clamp(alpha * 255f, 0f, 255f));
            }
            mesh.colors32 = tints;
        }

        private void UpdateRing(int index, Vector3 middle, float radius, float time)
        {
            LineRenderer ring = rings[index];

            // Each crossing circle turns a little faster than the last, an armillary
            Quaternion turn = Quaternion.AngleAxis(38f * index + 20f + time * (9f + index * 4f), Vector3.right) *
                              Quaternion.AngleAxis(time * 70f * (index == 1 ? -1f : 1f) + index * 120f, Vector3.up);
            for (int i = 0; i < RingPoints; i++)
            {
                float along = i / (float) (RingPoints - 1);
                // 1.35π, about 243° of arc.
                float angle = along * Mathf.PI * 1.35f;

                // An open arc, not a full circle, so every ring shows its ends
                float swell = radius * (1.03f + 0.035f * Mathf.Sin(along * 11f + time * 4f + index));
                // The vertical wobble is 10% of the radius.
                ring.SetPosition(i, middle + turn * new Vector3(Mathf.Cos(angle) * swell, Mathf.Sin(along * 9f + time * 2f) * 0.1f * radius, Mathf.Sin(angle) * swell));
            }
        }

        private LineRenderer Ring()
        {
            LineRenderer ring = Combat.CreateLine(transform, "bubble_ring", RingPoints);
            ring.numCornerVertices = 2;
            ring.alignment = LineAlignment.View;

            // Swells in and fades off, so the circle reads as light travelling
            ring.widthCurve = new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(0.5f, 1f), new Keyframe(1f, 0f));
            ring.widthMultiplier = 0.42f;
            Gradient colors = new Gradient();
            // Alpha is 0 at both ends and 0.75 in the middle, matching the width curve.
            colors.SetKeys(new[] { new GradientColorKey(new Color(0.75f, 0.95f, 1f), 0f), new GradientColorKey(Color.white, 0.5f), new GradientColorKey(new Color(0.55f, 0.85f, 1f), 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.75f, 0.5f), new GradientAlphaKey(0f, 1f) });
            ring.colorGradient = colors;

            return ring;
        }

        /// <summary>
        /// Not parented to the player; UpdateBall moves it to the ball's middle each frame. World
        /// simulation leaves droplets already emitted behind as the bubble moves.
        /// </summary>
        private ParticleSystem MakeSpray()
        {
            GameObject effect = new GameObject("bubble_spray");
            ParticleSystem particles = effect.AddComponent<ParticleSystem>();
            // Stopped and cleared before setup, as with the burst in Pop.
            particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = particles.main;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.5f, 1.1f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.6f, 2.6f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.2f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.6f, 0.88f, 1f, 0.8f), new Color(0.95f, 1f, 1f, 0.9f));
            main.gravityModifier = 0.55f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 160;
            ParticleSystem.EmissionModule emission = particles.emission;
            // 70 per second, each living at most 1.1 s, stays under the cap of 160.
            emission.rateOverTime = 70f;

            // Emitted from the surface of a sphere the bubble resizes every frame
            ParticleSystem.ShapeModule shape = particles.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 1f;
            // A thickness of 0 emits from the sphere's surface only.
            shape.radiusThickness = 0f;
            Renderer renderer = effect.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = BookPose.SoftMaterial();
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            particles.Play();

            return particles;
        }

        // A kinematic capsule on the hitbox layer that ignores the player's own
        // colliders; it switches on once the bubble has grown
        private void MakeHitbox()
        {
            hitbox = new GameObject("bubble_hitbox");
            // Inactive from the start; UpdateBall switches it on at grow 0.9.
            hitbox.SetActive(false);
            hitbox.layer = LayerMask.NameToLayer("hitbox");
            hitbox.transform.SetParent(transform, false);
            Rigidbody body = hitbox.AddComponent<Rigidbody>();
            body.isKinematic = true;
            body.useGravity = false;
            CapsuleCollider collider = hitbox.AddComponent<CapsuleCollider>();
            // A radius of 4.4 and a height of 9.2 reach past the 3.2 visual radius; the center
            // sits 0.1 below the player's pivot.
            collider.radius = 4.4f;
            collider.height = 9.2f;
            collider.center = Vector3.up * -0.1f;
            // Includes inactive colliders, but only those present now; colliders added later are
            // not ignored. The capsule itself is among them because hitbox is a child, hence the
            // check.
            foreach (Collider other in GetComponentsInChildren<Collider>(true))
            {
                if (other != collider)
                {
                    Physics.IgnoreCollision(collider, other, true);
                }
            }
        }

        // One sphere shell. Its own mesh because each shell is tinted separately
        private Transform Shell(string name, out Mesh mesh, out Material water)
        {
            // Makes sure the shared arrays exist before they are assigned below.
            BuildSphere();
            // Not parented; UpdateBall positions it in world space.
            GameObject child = new GameObject(name);
            mesh = new Mesh { name = name };
            // Marked dynamic because Tint rewrites its colors every frame.
            mesh.MarkDynamic();
            mesh.vertices = sphereVertices;
            mesh.uv = sphereUvs;
            mesh.triangles = sphereTriangles;
            mesh.RecalculateBounds();
            child.AddComponent<MeshFilter>().sharedMesh = mesh;
            Renderer renderer = child.AddComponent<MeshRenderer>();

            // And its own copy of the water material too - each shell scrolls at its
            // own rate, and one shared material would make them scroll together
            water = new Material(WaterMaterial());
            renderer.sharedMaterial = water;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;

            return child.transform;
        }

        // A unit latitude and longitude sphere shared by every shell, with the
        // seam column doubled so the texture wraps cleanly
        private static void BuildSphere()
        {
            // Built only once; every later call returns here.
            if (sphereVertices != null)
            {
                return;
            }
            int stride = SphereColumns + 1;
            sphereVertices = new Vector3[stride * (SphereRows + 1)];
            sphereUvs = new Vector2[sphereVertices.Length];
            for (int lat = 0; lat <= SphereRows; lat++)
            {
                // Row 0 is the top pole (y = 1) and row 18 the bottom (y = −1).
                float polar = lat * Mathf.PI / SphereRows;
                for (int lon = 0; lon <= SphereColumns; lon++)
                {
                    float azimuth = lon * Mathf.PI * 2f / SphereColumns;
                    sphereVertices[lat * stride + lon] = new Vector3(Mathf.Sin(polar) * Mathf.Cos(azimuth), Mathf.Cos(polar), Mathf.Sin(polar) * Mathf.Sin(azimuth));
                    // u runs from 0 to 1 around and v from 0 to 1 top to bottom. The last column
                    // repeats column 0's position with u = 1.
                    sphereUvs[lat * stride + lon] = new Vector2(lon / (float)SphereColumns, lat / (float)SphereRows);
                }
            }
            sphereTriangles = new int[SphereColumns * SphereRows * 6];
            int tri = 0;
            for (int lat = 0; lat < SphereRows; lat++)
            {
                for (int lon = 0; lon < SphereColumns; lon++)
                {
                    // Each quad a, a+1, a+stride+1, a+stride is split into two triangles; for lat
                    // 0, lon 0 these are 0-1-29 and 1-30-29. The 504 quads give 3024 indices.
                    int a = lat * stride + lon;
                    sphereTriangles[tri++] = a;
                    sphereTriangles[tri++] = a + 1;
                    sphereTriangles[tri++] = a + stride;
                    sphereTriangles[tri++] = a + 1;
                    sphereTriangles[tri++] = a + stride + 1;
                    sphereTriangles[tri++] = a + stride;
                }
            }
        }

        private static Material WaterMaterial()
        {
            // Stays null until Combat.LineMaterial exists, and is retried on each call until then.
            if (waterMaterial == null && Combat.LineMaterial != null)
            {
                // A copy of the line material carrying the water texture; Shell makes a further
                // copy of it for each shell.
                waterMaterial = new Material(Combat.LineMaterial) { mainTexture = WaterTexture() };
            }

            return waterMaterial;
        }

        // Deep teal through phosphorescent green to pale glow - sums of sine waves
        // through UV space, the faster ones bent by the slower ones, with bright crests
        private static Texture2D WaterTexture()
        {
            if (waterTexture != null)
            {
                return waterTexture;
            }
            Color deep = new Color(0.02f, 0.2f, 0.36f);
            Color mid = new Color(0.05f, 0.5f, 0.68f);
            Color glow = new Color(0.35f, 0.9f, 0.95f);
            // Repeat wrapping lets the offsets in UpdateBall scroll the pattern without end; mip
            // levels are on.
            waterTexture = new Texture2D(512, 256, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Bilinear, name = "njord_water" };
            Color[] pixels = new Color[waterTexture.width * waterTexture.height];
            for (int y = 0; y < waterTexture.height; y++)
            {
                // Rows map to 0..π and columns to 0..2π, matching the sphere's UV layout.
                float lat = Mathf.PI * y / waterTexture.height;

                for (int x = 0; x < waterTexture.width; x++)
                {
                    float lon = Mathf.PI * 2f * x / waterTexture.width;

                    // Every term uses whole multiples of lon, so the pattern repeats at lon = 2π
                    // and the seam column matches.
                    float swell = Mathf.Sin(3f * lon + 2.2f * Mathf.Sin(2f * lat)) * 0.5f;
                    float tide = Mathf.Sin(5f * lon - 3f * lat + 1.3f) * 0.3f;
                    float chop = Mathf.Sin(9f * lon + 6f * Mathf.Sin(3f * lat + lon)) * 0.2f;
                    float moving = Mathf.Sin(7f * lon + 8f * lat + 3f * (swell + tide + chop)) * 0.5f;
                    float eddies = Mathf.Sin(13f * lon - 5f * lat + 4f * (swell + tide + chop)) * 0.25f;
                    float foam = Mathf.Sin(21f * lon + 3f * Mathf.Sin(4f * lat + 2f * lon)) * 0.15f;
                    // The first three terms sum to ±1 and the next three to ±0.9. Scaled by 0.6
                    // and shifted, height spans about −0.07 to 1.07 before the clamp.
                    float height = Mathf.Clamp01(((swell + tide + chop) * 0.6f + (moving + eddies + foam) * 0.6f + 1f) * 0.5f);
                    // Peaks at 1 where height is a multiple of 0.25 and falls off sharply with the
                    // sixth power.
                    float crests = Mathf.Pow(1f - Mathf.Abs(Mathf.Sin(Mathf.PI * height * 4f)), 6f);
                    // Below 0.5 it blends deep to mid; above, mid to glow.
                    Color color = height < 0.5f ? Color.Lerp(deep, mid, height * 2f) : Color.Lerp(mid, glow, (height - 0.5f) * 2f);
                    color = Color.Lerp(color, Color.white, crests * 0.85f);
                    // Alpha runs from 0.55 in the troughs to 1 on the crests.
                    color.a = 0.55f + 0.45f * crests;
                    pixels[y * waterTexture.width + x] = color;
                }
            }
            waterTexture.SetPixels(pixels);
            // Apply(true) also rebuilds the mip levels.
            waterTexture.Apply(true);

            return waterTexture;
        }

        private void UpdateLegs(Vector3 center, float grow, float dt)
        {
            // Toes kept in front of the walk, not behind it
            Vector3 ahead = new Vector3(velocity.x, 0f, velocity.z);
            for (int i = 0; i < Legs; i++)
            {
                LineRenderer shape = legs[i];

                // A leg that is left too far behind steps to a new spot
                Vector3 offset = anchors[i] - center;
                offset.y = 0f;
                // Only a resting leg can start a step, so a running step is never retargeted;
                // several legs may step at the same time.
                if (stepTimer[i] < 0f && offset.magnitude > StepTrigger)
                {
                    stepFrom[i] = anchors[i];
                    // Example: moving at 5 units per second, the new spot lands 2 units further
                    // along the walk.
                    Vector3 next = LegSpot(center, i) + ahead * 0.4f;
                    // Sampled again because the shift moved the spot away from the point that
                    // LegSpot measured.
                    next.y = Surface(next);
                    anchors[i] = next;
                    stepTimer[i] = 0f;
                }
                Vector3 target = anchors[i];
                if (stepTimer[i] >= 0f)
                {
                    stepTimer[i] += dt;
                    float step = Mathf.Clamp01(stepTimer[i] / StepTime);

                    // Lift, forward, settle - highest in the middle of the step
                    target = Vector3.Lerp(stepFrom[i], anchors[i], step) + Vector3.up * (Mathf.Sin(step * Mathf.PI) * 2f);
                    // anchors already holds the new spot, so finishing only resets the timer and
                    // lands the footfall there. The lift peaks at 2 units halfway through.
                    if (step >= 1f)
                    {
                        stepTimer[i] = -1f;
                        Footfall(anchors[i]);
                    }
                }
                Vector3 out_direction = target - center;
                out_direction.y = 0f;
                // Falls back to the player's forward when the foot is within 0.1 units of straight
                // below the center.
                out_direction = out_direction.sqrMagnitude > 0.01f ? out_direction.normalized : transform.forward;

                // The leg leaves the lower side of the bubble
                float reach = Mathf.Lerp(1f, 3.2f, grow);
                // At full size the root sits 2.4 out and 1.44 down from the center, on the lower
                // side of the shell.
                Vector3 middle = center + (out_direction * 0.75f + Vector3.down * 0.45f) * reach;
                // Feet start tucked against the bubble and reach out as it grows; after Pop they
                // draw back in with fade.
                Vector3 grip = Vector3.Lerp(middle, target, grow * fade);

                // Two control points for a cubic curve from the bubble to the foot
                Vector3 reaching = middle + (out_direction + Vector3.up * 0.5f) * 2.2f;
                Vector3 point = Vector3.Lerp(middle, grip, 0.7f) + Vector3.up * 1.6f;
                for (int p = 0; p < Points; p++)
                {
                    float t = p / (float)(Points - 1);
                    float inverse = 1f - t;
                    // A cubic Bézier from the root to the foot through the two control points.
                    Vector3 world = inverse * inverse * inverse * middle + 3f * inverse * inverse * t * reaching + 3f * inverse * t * t * point + t * t * t * grip;

                    // And each one wavers on its own, the legs are not one ribbon
                    world += Vector3.up * (Mathf.Sin(t * 7f - Time.time * 5f + i) * 0.12f * (1f - t));
                    shape.SetPosition(p, world);
                }
            }
        }

        // A blow the bubble took: an impact effect and a splash sound
        public void Hurt(Vector3 point)
        {
            Helper.DestroyFx(Helper.SpawnGameObject(Resources.FxWaterImpact, point, Quaternion.identity), false, false);
            RuneSound.Play(Resources.SfxWaterSplash, point, 0.5f, 1.25f, 35f);
        }

        /// <summary>
        /// Called only from UpdateLegs when a step finishes.
        /// </summary>
        private void Footfall(Vector3 spot)
        {
            // No footfalls while the bubble is still growing or ending
            if (ending || Time.time - started <= GrowTime)
            {
                return;
            }
            CameraShake.Add(spot, 14f, 0.1f);

            // Dust only where the foot lands above the sea
            if (NjordWave.SeaLevel(spot) < spot.y + 0.1f)
            {
                DustCloud.Spawn(spot, 1.6f);
            }
            RuneSound.Play(Resources.SfxWaterSplash, spot, 0.25f, 0.7f, 30f);
        }

        // Raise up and back first, then strike out to the target, hold, and draw back
        private void UpdateStab(Vector3 center)
        {
            // After 0.9 s the line is hidden; before any Stab, stabStart of −10 keeps age well
            // past that.
            float age = Time.time - stabStart;
            const float Length = 0.9f;
            stabLine.enabled = age < Length;
            if (age >= Length)
            {
                return;
            }
            Vector3 direction = (stabPoint - center).normalized;

            // From the surface of the bubble, not its middle
            Vector3 hand = center + direction * (3.2f * 0.8f);

            Vector3 tip;
            if (age < 0.45f)
            {
                float raise = Mathf.SmoothStep(0f, 1f, age / 0.45f);
                // The tip rises up to 2 units above the hand and pulls 0.5 back from the target.
                tip = hand + (Vector3.up * 2f - direction * 0.5f) * raise;
            }
            else
            {
                float strike = (age - 0.45f) / 0.45f;
                // Over the strike half the tip goes out in its first quarter, holds at the target
                // through the second and returns over the last half. Example: age 0.6 gives strike
                // 0.33 and shaped 1, so the tip sits on stabPoint; the smoothstep eases each end.
                float shaped = strike < 0.25f ? strike / 0.25f : strike < 0.5f ? 1f : 1f - (strike - 0.5f) / 0.5f;
                tip = Vector3.Lerp(hand, stabPoint, shaped * shaped * (3f - 2f * shaped));
            }
            for (int i = 0; i < Points; i++)
            {
                float along = i / (float)(Points - 1);
                // A straight line from hand to tip; only the tip moves.
                stabLine.SetPosition(i, Vector3.Lerp(hand, tip, along));
            }
        }

        // One line per held target, each twisting with its own phase
        private void UpdateGrab(Vector3 center)
        {
            // Dead or destroyed targets drop out first. RemoveAll keeps the order, so later
            // targets move down to lower line indices.
            grabbed.RemoveAll(target => target == null || target.IsDead());
            for (int i = 0; i < grabLines.Length; i++)
            {
                grabLines[i].enabled = i < grabbed.Count;
                if (i < grabbed.Count)
                {
                    DrawGrab(grabLines[i], grabbed[i].GetCenterPoint(), center, i);
                }
            }
        }

        private void DrawGrab(LineRenderer line, Vector3 tip, Vector3 center, int index)
        {
            Vector3 direction = (tip - center).normalized;

            // From the surface of the bubble, not its middle
            Vector3 hand = center + direction * (3.2f * 0.8f);

            // A turning swirl near the tip, wrapped around the held target
            Vector3 sideways = Vector3.Cross(direction, Vector3.up).normalized;
            for (int i = 0; i < Points; i++)
            {
                float along = i / (float)(Points - 1);
                Vector3 position = Vector3.Lerp(hand, tip, along);
                // The swirl radius is 0 for the first three quarters, then eases up to 0.4 at the
                // tip.
                float spin = Mathf.SmoothStep(0.75f, 1f, along) * 0.4f;
                // 24 radians along the line, about 3.8 turns, turning at 4 rad/s, with each line
                // offset by 1.7.
                float turn = along * 24f + Time.time * 4f + index * 1.7f;
                position += (sideways * Mathf.Cos(turn) + Vector3.up * Mathf.Sin(turn)) * spin;
                line.SetPosition(i, position);
            }
        }

        // Holds the body upright with the legs hanging; the arms are raised at first
        // and lowered once the bubble has settled
        private void UpdatePose(float age, float dt)
        {
            // 0 to 1 takes 0.25 s, and it goes back to 0 after Pop, so the pose blends in and out.
            weight = Mathf.MoveTowards(weight, ending ? 0f : 1f, dt * 4f);
            Vector3 up = Vector3.up;
            Vector3 right = transform.right;
            Vector3 forward = transform.forward;

            // Settles in over the first seconds, so the lift itself stays what reads
            float ritual = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((age - GrowTime) / 0.8f));
            // The legs hang almost straight down, thighs a touch forward and shins a touch back.
            Vector3 thigh = up * -1f + forward * 0.02f;
            Vector3 shin = up * -1f - forward * 0.04f;

            // Feet point forward and a little down
            Vector3 toes = forward - up * 0.35f;

            // Straighten the spine up to the head
            Aim(spine, chest, up + forward * 0.02f, weight);
            // A rig without an upper chest aims the chest at the neck instead.
            Aim(chest, upperChest != null ? upperChest : neck, up - forward * 0.04f, weight);
            if (upperChest != null)
            {
                Aim(upperChest, neck, up - forward * 0.08f, weight);
            }
            Aim(neck, head, up + forward * 0.12f, weight);

            // Tilts the head back a little
            if (head != null)
            {
                head.rotation = Quaternion.AngleAxis(-12f * weight, right) * head.rotation;
            }
            float settled = 1f - ritual;
            // side −1 for the left arm and +1 for the right mirrors the sideways part of every
            // direction.
            Arm(leftArm, leftForeArm, leftHand, leftIndex, leftLittle, -1f, ritual, settled, up, forward, right);
            Arm(rightArm, rightForeArm, rightHand, rightIndex, rightLittle, 1f, ritual, settled, up, forward, right);
            // Left leg bones lean slightly toward −right and right ones toward +right, spreading
            // the legs a little.
            Aim(leftUpLeg, leftLeg, thigh - right * 0.07f, weight);
            Aim(leftLeg, leftFoot, shin - right * 0.05f, weight);
            Aim(leftFoot, leftToes, toes - right * 0.05f, weight);
            Aim(rightUpLeg, rightLeg, thigh + right * 0.07f, weight);
            Aim(rightLeg, rightFoot, shin + right * 0.05f, weight);
            Aim(rightFoot, rightToes, toes + right * 0.05f, weight);
        }

        // Blends the arm between raised and lowered, then turns the forearm about
        // its own axis toward a set hand orientation
        private void Arm(Transform upper, Transform lower, Transform hand, Transform index, Transform little, float side, float ritual, float settled, Vector3 up, Vector3 forward, Vector3 right)
        {
            // ritual 1 gives the raised directions and 0 the lowered ones; it is 1 until GrowTime
            // and 0 from about 2.6 s on.
            Vector3 upperDir = Vector3.Slerp(right * (side * 0.62f) - up * 0.75f + forward * 0.1f, up + right * (side * 0.4f) + forward * 0.15f, ritual);
            Vector3 foreDir = Vector3.Slerp(right * (side * 0.82f) - up * 0.35f + forward * 0.3f, up + right * (side * 0.15f), ritual);

            // The upper arm is turned to forward first and then from there to upperDir. Aim is a
            // shortest-arc turn from the current direction, so the first pass sets the twist the
            // second starts from.
            Aim(upper, lower, forward, weight);
            Aim(upper, lower, upperDir, weight);
            Aim(lower, hand, foreDir, weight);
            // Without every finger and hand bone, the forearm roll is skipped.
            if (lower == null || hand == null || index == null || little == null)
            {
                return;
            }
            Vector3 bone = (hand.position - lower.position).normalized;

            // Turn the line across the knuckles toward the target about the forearm
            Vector3 outward = Vector3.ProjectOnPlane(index.position - little.position, bone);
            // Both vectors are flattened onto the plane across the forearm, so the angle between
            // them is a pure roll about it.
            Vector3 target = Vector3.ProjectOnPlane(up * 0.85f - forward * 0.3f, bone);
            // Skipped when either lies nearly along the forearm, where the angle has no meaning.
            if (outward.sqrMagnitude > 0.00001f && target.sqrMagnitude > 0.00001f)
            {
                // Applied fully only once the arms have settled; while they are raised (settled 0)
                // there is no roll. Turning the forearm carries the hand and fingers with it.
                lower.rotation = Quaternion.AngleAxis(Vector3.SignedAngle(outward, target, bone) * settled * weight, bone) * lower.rotation;
            }
        }

        /// <summary>
        /// Turns bone so the vector to child points along dir, blended by w: 1 turns fully, 0.5
        /// halfway along the shortest arc. The turn is applied in world space ahead of the current
        /// rotation, so child bones follow. Skipped for missing bones, w ≤ 0, or bones under 1 cm
        /// apart.
        /// </summary>
        private static void Aim(Transform bone, Transform child, Vector3 dir, float w)
        {
            if (bone == null || child == null || w <= 0f)
            {
                return;
            }
            Vector3 current = child.position - bone.position;
            if (current.sqrMagnitude <= 0.0001f)
            {
                return;
            }
            bone.rotation = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(current, dir), w) * bone.rotation;
        }

        /// <summary>
        /// Runs after Destroy(this) in LateUpdate or when the player goes. Unity's null check
        /// passes over objects already gone, such as a hitbox that Pop destroyed.
        /// </summary>
        private void OnDestroy()
        {
            // The hum ends with him, it is not left droning over an empty spot.
            RuneSound.FadeOut(hum, 0.1f);

            // Every line renderer is a GameObject of its own, not a component on
            // this one, so Destroy(this) alone leaves seven ribbons floating
            foreach (LineRenderer leg in legs)
            {
                if (leg != null)
                {
                    Destroy(leg.gameObject);
                }
            }
            if (stabLine != null)
            {
                Destroy(stabLine.gameObject);
            }
            foreach (LineRenderer line in grabLines)
            {
                if (line != null)
                {
                    Destroy(line.gameObject);
                }
            }
            // Removed here as well, for a bubble that ends without Pop.
            inside.Remove(player);
            RuneSound.FadeOut(whoosh, 0.1f);
            foreach (LineRenderer ring in rings)
            {
                if (ring != null)
                {
                    Destroy(ring.gameObject);
                }
            }
            // The meshes and the shells' material copies belong to this instance and are removed
            // here; the shared static meshes, textures and base materials are left in place.
            foreach (Object owned in new Object[] { front != null ? front.gameObject : null, shellA != null ? shellA.gameObject : null, shellB != null ? shellB.gameObject : null, spray != null ? spray.gameObject : null, hitbox, meshA, meshB, materialA, materialB })
            {
                if (owned != null)
                {
                    Destroy(owned);
                }
            }
            if (glow != null)
            {
                Destroy(glow.gameObject);
            }
        }

        // Near clear in the middle and brighter toward the rim, cut off at the edge,
        // with two glints of light
        private static Texture2D texture;
        /// <summary>
        /// Shared by every instance's front quad; built on first use and never destroyed.
        /// </summary>
        private static Material material;
        private static Mesh quadMesh;

        /// <summary>
        /// As with WaterMaterial, this stays null until Combat.LineMaterial exists.
        /// </summary>
        private static Material BubbleMaterial()
        {
            if (material == null && Combat.LineMaterial != null)
            {
                material = new Material(Combat.LineMaterial) { mainTexture = BubbleTexture() };
            }

            return material;
        }

        private static Texture2D BubbleTexture()
        {
            if (texture != null)
            {
                return texture;
            }
            const int Size = 256;
            texture = new Texture2D(Size, Size, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp, name = "njord_bubble" };
            Color[] pixels = new Color[Size * Size];
            for (int y = 0; y < Size; y++)
            {
                for (int x = 0; x < Size; x++)
                {
                    // Pixel centers are mapped to −1..1, so the disc touches the square's edges.
                    float u = (x + 0.5f) / Size * 2f - 1f;
                    float v = (y + 0.5f) / Size * 2f - 1f;
                    float radius = Mathf.Sqrt(u * u + v * v);
                    // Outside the unit disc alpha is 0.
                    if (radius >= 1f)
                    {
                        pixels[y * Size + x] = new Color(0.7f, 0.9f, 1f, 0f);
                        continue;
                    }
                    // r to the seventh keeps the middle near 0: about 0.008 at r = 0.5 and about
                    // 0.48 at r = 0.9.
                    float middle = Mathf.Pow(radius, 7f);
                    // Fades to 0 over the last 2% of the radius; at r = 0.99 it is 0.5.
                    float rim = Mathf.Clamp01((1f - radius) / 0.02f);

                    // Two irregular patches of light so it is not perfectly smooth
                    float glints = Mathf.Exp(-(Square(u + 0.38f) + Square(v - 0.46f)) * 60f) + 0.5f * Mathf.Exp(-(Square(u - 0.42f) + Square(v + 0.5f)) * 110f);
                    // At a glint's center alpha reaches about 0.4, while the body of the disc
                    // gives at most 0.03.
                    float alpha = Mathf.Clamp01(0.03f * middle + 0.4f * glints) * rim;

                    // A faint prism shimmer toward the rim
                    float shimmer = Mathf.Sin(Mathf.Atan2(v, u) * 3f + radius * 8f) * 0.5f + 0.5f;
                    Color prism = Color.Lerp(new Color(0.55f, 0.85f, 1f), new Color(0.75f, 0.7f, 1f), shimmer * middle);
                    // Glints pull the color toward white.
                    pixels[y * Size + x] = new Color(Mathf.Lerp(prism.r, 1f, glints), Mathf.Lerp(prism.g, 1f, glints), Mathf.Lerp(prism.b, 1f, glints), alpha);
                }
            }
            texture.SetPixels(pixels);
            texture.Apply(true);

            return texture;
        }

        private static float Square(float x)
        {
            return x * x;
        }

        [HarmonyPatch(typeof(BaseAI), "MoveTo")]
        private static class BaseAI_MoveTo_Patch
        {
            /// <summary>
            /// Harmony passes the original's point by ref, so MoveTo uses the grounded value.
            /// </summary>
            private static void Prefix(ref Vector3 point)
            {
                // Skipped while no one is in a bubble, so most calls cost only the count check.
                if (BubbleFx.inside.Count > 0)
                {
                    BubbleFx.GroundUnderBubble(ref point);
                }
            }
        }

        [HarmonyPatch(typeof(BaseAI), "HavePath")]
        private static class BaseAI_HavePath_Patch
        {
            /// <summary>
            /// The same grounding for the path check, so HavePath tests the same spot that MoveTo
            /// heads for.
            /// </summary>
            private static void Prefix(ref Vector3 target)
            {
                if (BubbleFx.inside.Count > 0)
                {
                    BubbleFx.GroundUnderBubble(ref target);
                }
            }
        }

        /// <summary>
        /// Selects the overload with exactly this parameter list.
        /// </summary>
        [HarmonyPatch(typeof(BaseAI), "CanSeeTarget", new[] { typeof(Transform), typeof(Vector3), typeof(float), typeof(float), typeof(bool), typeof(bool), typeof(Character) })]
        private static class BaseAI_CanSeeTarget_Patch
        {
            // Harmony binds me and target by name to the original method's parameters.
            private static void Postfix(Transform me, Character target, ref bool __result)
            {
                // Only ever turns false into true; a result that is already true is left alone.
                if (!__result && BubbleFx.inside.Count > 0 && BubbleFx.Senses(me, target))
                {
                    __result = true;
                }
            }
        }

        [HarmonyPatch(typeof(BaseAI), "CanHearTarget", new[] { typeof(Transform), typeof(float), typeof(Character) })]
        private static class BaseAI_CanHearTarget_Patch
        {
            private static void Postfix(Transform me, Character target, ref bool __result)
            {
                // Same rule as sight: a bubbled target within 35 units always counts as heard.
                if (!__result && BubbleFx.inside.Count > 0 && BubbleFx.Senses(me, target))
                {
                    __result = true;
                }
            }
        }

        [HarmonyPatch(typeof(Character), "GetRadius")]
        private static class Character_GetRadius_Patch
        {
            private static void Postfix(Character __instance, ref float __result)
            {
                if (BubbleFx.inside.Count > 0 && BubbleFx.inside.Contains(__instance))
                {
                    // A bubbled character with base radius r reports r + 7.
                    __result += BubbleFx.ReachBonus;
                }
            }
        }
    }
}
