/*
 * Drives one player's storm-ability visuals on every client. An ability calls Broadcast with a
 * Kind code, and the routed RPC reaches RPC_Storm on each peer. Kinds aimed at another body
 * (thunderhead, flung, tumble, tornado) are handled there without needing the caster. Caster kinds
 * go through Apply and Of to Receive, which sets pose and poseStart and starts sounds, the hammer
 * or the dive trail. LateUpdate then reads that shared state each frame: it blends weight, poses
 * the visual and limbs with two-bone IK, and places the glow and arcs at WeaponHead. When nothing
 * is left to show, it disables itself until Apply enables it again.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using NorseDemigods;
using NorseDemigods.Abilities;
using UnityEngine;

namespace LoreAccurateDemigods {
    // Per-player visuals for Thor's storm abilities. Each frame, after the
    // animator, it poses his body and limbs. It shows glowing eyes, a light
    // and lightning arcs at the head of his hammer, and hides the hammer
    // while it is thrown or flying back.
    [DefaultExecutionOrder(10001)]
    internal class ThorStormFx : MonoBehaviour {
        /// <summary>
        /// These codes travel as a plain int in the RPC, so every client must agree on each value;
        /// Receive and RPC_Storm switch on them.
        /// </summary>
        public const int KindOff = 0, KindSpin = 1, KindThrow = 2, KindStop = 3, KindBeam = 4,
            KindCharge = 5, KindLeap = 6, KindDive = 7, KindLand = 8, KindTumble = 9, KindTornado = 10,
            KindWind = 11, KindUppercut = 12, KindFlung = 13, KindFlungOff = 14, KindFlungPush = 15,
            KindThunderhead = 16, KindFlungLimp = 17;
        // Point of the throw clip at which the hammer leaves his hand.
        public const float ThrowRelease = 0.4f;
        // The yaw and lean of the hover pose.
        private const float HoverYaw = 40f, HoverTilt = -10f;
        // When the dive launches, and when the lean into it starts.
        public const float DiveLaunch = 0.45f;
        /// <summary>
        /// The lean ramps from 0 at 0.2 s to 1 at DiveLaunch (0.45 s), and the left hand curls onto
        /// the handle over the same stretch.
        /// </summary>
        private const float DiveCurl = 0.2f;
        /// <summary>
        /// Clip time at which the throw or wind pose ends and snaps to off; it equals the last key
        /// of the Throw tables.
        /// </summary>
        private const float ThrowEnd = 0.85f;
        /// <summary>
        /// Radius, in body-frame units, of the circle the right hand traces around SpinCenter
        /// during the spin.
        /// </summary>
        private const float SpinRadius = 0.2f;
        /// <summary>
        /// Matches the 1.25 key of the Uppercut tables, where the body swings through to negative
        /// yaw.
        /// </summary>
        public const float UppercutHit = 1.25f;
        /// <summary>
        /// Matches the last key of every Uppercut table; at this time LateUpdate ends the pose.
        /// </summary>
        public const float UppercutEnd = 1.85f;
        /// <summary>
        /// The uppercut's weight stays full until here, then eases to zero by UppercutEnd.
        /// </summary>
        private const float UppercutFade = 1.42f;
        /// <summary>
        /// Used both to register and to invoke the RPC, so the two always match.
        /// </summary>
        private const string RpcName = "LAD_ThorStorm";
        private Player player;
        private VisEquipment vis;
        /// <summary>
        /// The player's visual root, which SetBody turns and shifts; null when the player has no
        /// visual, and then no body pose is applied.
        /// </summary>
        private Transform visual;
        /// <summary>
        /// Rest rotation captured in Awake; SetBody composes on it and RestoreVisual writes it
        /// back.
        /// </summary>
        private Quaternion visualRotation;
        /// <summary>
        /// Rest local position captured in Awake; SetBody offsets from it each frame rather than
        /// accumulating.
        /// </summary>
        private Vector3 visualPosition;
        /// <summary>
        /// Humanoid bones from the animator; they all stay null on a non-human rig, and every limb
        /// method skips null bones.
        /// </summary>
        private Transform rightArm, rightForeArm, rightHand, leftArm, leftForeArm, leftHand,
            head, chest, neck, leftUpLeg, leftLeg, leftFoot, leftToes, rightUpLeg, rightLeg, rightFoot, rightToes;
        /// <summary>
        /// pose is the kind currently playing; fadePose is the pose still drawn while weight eases
        /// out after pose goes off.
        /// </summary>
        private int pose, fadePose;
        /// <summary>
        /// poseStart is the Time.time of the last SetPose, giving each pose its clock; weight is
        /// the 0 to 1 blend of the whole pose.
        /// </summary>
        private float poseStart, weight;
        /// <summary>
        /// The spin's last hand offset and weapon-head direction in the body frame; a wind pose
        /// eases out of them.
        /// </summary>
        private Vector3 lastHand, lastHead = Vector3.forward;
        /// <summary>
        /// Set by the dive message: the target point, the full lean in degrees, and the distance at
        /// which the strike swing begins.
        /// </summary>
        private Vector3 diveTarget;
        private float diveTilt, diveStrike;
        private GameObject trail;
        /// <summary>
        /// Time.time until which the charge lasts; zero means never charged.
        /// </summary>
        private float chargeEnd;
        /// <summary>
        /// Spin angle in degrees, kept below 360.
        /// </summary>
        private float spinAngle;
        /// <summary>
        /// The last seen right-hand item, with its head point in the item's local space;
        /// CurrentWeapon refreshes both only when the item changes.
        /// </summary>
        private GameObject weapon;
        private Vector3 weaponHeadLocal;
        /// <summary>
        /// Renderers HideWeapon turned off, kept so it can turn exactly these back on.
        /// </summary>
        private readonly List<Renderer> hidden = new List<Renderer>();
        private Light glow;
        private AudioSource loop, whoosh;
        /// <summary>
        /// Parallel per-arc state: the line, its remaining life before it is redrawn, its direction
        /// and its length.
        /// </summary>
        private readonly LineRenderer[] arcs = new LineRenderer[Arcs];
        private readonly float[] arcLife = new float[Arcs];
        private readonly Vector3[] arcDir = new Vector3[Arcs];
        private readonly float[] arcLength = new float[Arcs];
        /// <summary>
        /// Reads the private right-item field of VisEquipment through a Harmony field reference.
        /// </summary>
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> rightItemInstance =
            AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_rightItemInstance");

        /// <summary>
        /// True until the time set by the last charge message.
        /// </summary>
        public bool Charged => Time.time < chargeEnd;
        // True while the beam pose holds.
        public bool BeamPouring => pose == KindBeam;
        /// <summary>
        /// The flying hammer; set by StartHammer and cleared by OnHammerLanded or OnHammerHome.
        /// </summary>
        public ThorFlyingHammer Hammer { get; private set; }

        #region Hand pose (authored per frame)

        // Each key is (x = time, then the right, up and forward offsets in the
        // body's frame), sampled by ThorHugPose.Curve.
        private static readonly Vector4[] ThrowHand = {
            new Vector4(0.00f, 0.26f, 0.47f, -0.11f),
            new Vector4(0.22f, 0.40f, 0.28f, -0.30f),
            new Vector4(0.40f, 0.28f, 0.42f, 0.42f),
            new Vector4(0.54f, 0.16f, 0.08f, 0.58f),
            new Vector4(0.85f, 0.22f, -0.30f, 0.30f),
        };

        /// <summary>
        /// Keys of the direction from hand to weapon head, not a position; RightArm normalizes it
        /// after mapping it into the world.
        /// </summary>
        private static readonly Vector4[] ThrowHead = {
            new Vector4(0.00f, 0.70f, 0.14f, -0.70f),
            new Vector4(0.22f, 0.30f, 0.50f, -0.80f),
            new Vector4(0.32f, 0.20f, 1.00f, -0.05f),
            new Vector4(0.40f, 0.00f, 0.30f, 1.00f),
            new Vector4(0.54f, 0.00f, -0.50f, 0.90f),
            new Vector4(0.85f, 0.20f, -0.80f, 0.50f),
        };

        /// <summary>
        /// Left-hand offsets from the shoulder centre over the throw, in the same key format.
        /// </summary>
        private static readonly Vector4[] ThrowLeft = {
            new Vector4(0.00f, -0.55f, -0.25f, 0.15f),
            new Vector4(0.22f, -0.20f, 0.30f, 0.55f),
            new Vector4(0.40f, -0.45f, -0.10f, 0.10f),
            new Vector4(0.85f, -0.50f, -0.30f, 0.05f),
        };

        // Body yaw and tilt over the throw.
        private static readonly Vector4[] ThrowBody = {
            new Vector4(0.00f, 0f, 0f, 0f),
            new Vector4(0.22f, 28f, -12f, 0f),
            new Vector4(0.40f, -16f, 12f, 0f),
            new Vector4(0.56f, -22f, 16f, 0f),
            new Vector4(0.85f, 0f, 0f, 0f),
        };

        // Body yaw, tilt and how far he sinks over the uppercut.
        private static readonly Vector4[] UppercutBody = {
            new Vector4(0.00f, 0f, 0f, 0f),
            new Vector4(0.35f, 22f, 5f, 0.1f),
            new Vector4(0.85f, 58f, 10f, 0.26f),
            new Vector4(1.05f, 62f, 13f, 0.3f),
            new Vector4(1.17f, 18f, 18f, 0.26f),
            new Vector4(1.25f, -22f, -5f, 0.1f),
            new Vector4(1.42f, -30f, -12f, 0f),
            new Vector4(1.85f, 0f, 0f, 0f),
        };

        /// <summary>
        /// Right-hand offsets from the shoulder centre, keyed by seconds since the uppercut began.
        /// </summary>
        private static readonly Vector4[] UppercutHand = {
            new Vector4(0.00f, 0.30f, -0.42f, 0.25f),
            new Vector4(0.35f, 0.50f, -0.20f, -0.10f),
            new Vector4(0.85f, 0.66f, 0.02f, -0.12f),
            new Vector4(1.05f, 0.68f, 0.06f, -0.14f),
            new Vector4(1.17f, 0.26f, -0.56f, 0.30f),
            new Vector4(1.25f, 0.16f, 0.20f, 0.56f),
            new Vector4(1.42f, 0.06f, 0.58f, 0.26f),
            new Vector4(1.85f, 0.30f, -0.42f, 0.25f),
        };

        /// <summary>
        /// Weapon-head directions over the uppercut, keyed like UppercutHand.
        /// </summary>
        private static readonly Vector4[] UppercutHead = {
            new Vector4(0.00f, 0.10f, 0.10f, 1.00f),
            new Vector4(0.35f, 0.70f, 0.50f, -0.30f),
            new Vector4(0.85f, 0.70f, 0.65f, -0.30f),
            new Vector4(1.05f, 0.70f, 0.65f, -0.30f),
            new Vector4(1.17f, 0.10f, -0.50f, 0.85f),
            new Vector4(1.25f, 0.00f, 0.95f, 0.30f),
            new Vector4(1.42f, -0.10f, 0.80f, -0.60f),
            new Vector4(1.85f, 0.10f, 0.10f, 1f),
        };

        /// <summary>
        /// Left-hand offsets over the uppercut; the first and last keys match, so the pose ends
        /// where it started.
        /// </summary>
        private static readonly Vector4[] UppercutLeft = {
            new Vector4(0.00f, -0.30f, -0.42f, 0.20f),
            new Vector4(0.35f, -0.50f, -0.12f, 0.30f),
            new Vector4(0.85f, -0.66f, 0.10f, 0.22f),
            new Vector4(1.05f, -0.68f, 0.12f, 0.20f),
            new Vector4(1.17f, -0.55f, -0.15f, -0.10f),
            new Vector4(1.25f, -0.42f, -0.42f, -0.12f),
            new Vector4(1.42f, -0.40f, -0.45f, 0.02f),
            new Vector4(1.85f, -0.30f, -0.42f, 0.20f),
        };

        // The dive's launch, keyed by time up to DiveLaunch.
        private static readonly Vector4[] LaunchHand = {
            new Vector4(0.00f, 0.30f, 0.24f, -0.06f),
            new Vector4(0.20f, 0.30f, 0.34f, -0.18f),
            new Vector4(0.45f, 0.10f, 0.50f, 0.08f),
        };
        /// <summary>
        /// Weapon-head directions over the launch.
        /// </summary>
        private static readonly Vector4[] LaunchHead = {
            new Vector4(0.00f, -0.75f, 0.12f, -0.65f),
            new Vector4(0.20f, -0.55f, 0.25f, -0.80f),
            new Vector4(0.45f, 0.00f, 0.35f, -0.95f),
        };
        /// <summary>
        /// Left-hand offsets over the launch; PoseDive blends from these toward the handle as the
        /// lean grows.
        /// </summary>
        private static readonly Vector4[] LaunchLeft = {
            new Vector4(0.00f, -0.62f, 0.25f, 0.38f),
            new Vector4(0.20f, -0.50f, 0.10f, 0.20f),
        };
        /// <summary>
        /// Thigh and shin keys here and below are directions in the body frame, which Legs aims the
        /// bones along.
        /// </summary>
        private static readonly Vector4[] LaunchRightThigh = {
            new Vector4(0.00f, 0.35f, -0.70f, 0.60f),
            new Vector4(0.20f, 0.30f, -0.55f, 0.78f),
            new Vector4(0.45f, 0.12f, -1.00f, 0.30f),
        };
        private static readonly Vector4[] LaunchRightShin = {
            new Vector4(0.00f, 0.10f, -1.00f, -0.35f),
            new Vector4(0.20f, 0.10f, -1.00f, -0.60f),
            new Vector4(0.45f, 0.05f, -0.50f, -0.90f),
        };
        private static readonly Vector4[] LaunchLeftThigh = {
            new Vector4(0.00f, -0.42f, -0.85f, 0.25f),
            new Vector4(0.20f, -0.35f, -0.60f, 0.72f),
            new Vector4(0.45f, -0.12f, -1.00f, -0.05f),
        };
        private static readonly Vector4[] LaunchLeftShin = {
            new Vector4(0.00f, -0.10f, -1.00f, -0.70f),
            new Vector4(0.20f, -0.10f, -1.00f, -0.60f),
            new Vector4(0.45f, -0.06f, -1.00f, -0.10f),
        };

        // The dive's strike, keyed by how close he is to the target (0 to 1).
        private static readonly Vector4[] StrikeHand = {
            new Vector4(0.00f, 0.10f, 0.50f, 0.08f),
            new Vector4(0.45f, 0.06f, 0.46f, 0.40f),
            new Vector4(1.00f, 0.04f, -0.02f, 0.60f),
        };
        private static readonly Vector4[] StrikeHead = {
            new Vector4(0.00f, 0.00f, 0.35f, -0.95f),
            new Vector4(0.30f, 0.00f, 1.00f, -0.10f),
            new Vector4(0.65f, 0.00f, 0.50f, 0.90f),
            new Vector4(1.00f, 0.00f, -0.50f, 0.85f),
        };
        /// <summary>
        /// Leg directions during the strike, keyed by closeness like the strike's arm tables.
        /// </summary>
        private static readonly Vector4[] StrikeRightThigh = {
            new Vector4(0.00f, 0.12f, -1.00f, 0.30f),
            new Vector4(1.00f, 0.20f, -1.00f, 0.15f),
        };
        private static readonly Vector4[] StrikeRightShin = {
            new Vector4(0.00f, 0.05f, -0.50f, -0.90f),
            new Vector4(1.00f, 0.10f, -1.00f, -0.40f),
        };
        private static readonly Vector4[] StrikeLeftThigh = {
            new Vector4(0.00f, -0.12f, -1.00f, -0.05f),
            new Vector4(1.00f, -0.20f, -1.00f, 0.40f),
        };
        private static readonly Vector4[] StrikeLeftShin = {
            new Vector4(0.00f, -0.06f, -1.00f, -0.10f),
            new Vector4(1.00f, -0.10f, -1.00f, -0.10f),
        };

        /// <summary>
        /// Body-frame point, relative to the shoulder centre, around which the spin circles the
        /// right hand in a level plane.
        /// </summary>
        private static readonly Vector3 SpinCenter = new Vector3(0.12f, 0.47f, 0.03f);

        // Head-to-neck distance of the default rig; the eyes scale with it.
        private const float RestNeckLength = 0.0788f;
        /// <summary>
        /// Number of arcs around the hammer head, and vertices per arc line.
        /// </summary>
        private const int Arcs = 4, ArcPoints = 7;
        #endregion

        /// <summary>
        /// Caches the player, equipment and rest transform of the visual; bones are looked up once
        /// here and are never refreshed.
        /// </summary>
        private void Awake() {
            player = GetComponent<Player>();
            vis = GetComponent<VisEquipment>();
            var v = player.GetVisual();
            visual = v != null ? v.transform : null;
            if (visual != null) {
                visualRotation = visual.localRotation;
                visualPosition = visual.localPosition;
                var anim = visual.GetComponentInChildren<Animator>();
                // GetBoneTransform only serves humanoid avatars, so other rigs keep every bone
                // null.
                if (anim != null && anim.isHuman) {
                    rightArm = anim.GetBoneTransform(HumanBodyBones.RightUpperArm);
                    rightForeArm = anim.GetBoneTransform(HumanBodyBones.RightLowerArm);
                    rightHand = anim.GetBoneTransform(HumanBodyBones.RightHand);
                    leftArm = anim.GetBoneTransform(HumanBodyBones.LeftUpperArm);
                    leftForeArm = anim.GetBoneTransform(HumanBodyBones.LeftLowerArm);
                    leftHand = anim.GetBoneTransform(HumanBodyBones.LeftHand);
                    head = anim.GetBoneTransform(HumanBodyBones.Head);
                    chest = anim.GetBoneTransform(HumanBodyBones.Chest);
                    neck = anim.GetBoneTransform(HumanBodyBones.Neck);
                    leftUpLeg = anim.GetBoneTransform(HumanBodyBones.LeftUpperLeg);
                    leftLeg = anim.GetBoneTransform(HumanBodyBones.LeftLowerLeg);
                    leftFoot = anim.GetBoneTransform(HumanBodyBones.LeftFoot);
                    leftToes = anim.GetBoneTransform(HumanBodyBones.LeftToes);
                    rightUpLeg = anim.GetBoneTransform(HumanBodyBones.RightUpperLeg);
                    rightLeg = anim.GetBoneTransform(HumanBodyBones.RightLowerLeg);
                    rightFoot = anim.GetBoneTransform(HumanBodyBones.RightFoot);
                    rightToes = anim.GetBoneTransform(HumanBodyBones.RightToes);
                }
            }
        }

        #region Eyes

        /// <summary>
        /// Opaque core and translucent halo colours of the eye spheres.
        /// </summary>
        private static readonly Color EyeCore = new Color(0.85f, 0.97f, 1f, 1f);
        private static readonly Color EyeHalo = new Color(0.35f, 0.7f, 1f, 0.32f);
        /// <summary>
        /// Points in the head bone's local space where the two eyes sit; PlaceEyes transforms them
        /// each frame.
        /// </summary>
        private static readonly Vector3[] EyeSpots = {
            new Vector3(-0.00098f, 0.00177f, -0.00042f),
            new Vector3(-0.00098f, 0.00177f, 0.00035f),
        };
        /// <summary>
        /// PlaceEyes writes exactly this many points per eye arc.
        /// </summary>
        private const int EyeArcPoints = 4;

        private GameObject eyes;
        private Light eyeLight;
        private readonly Transform[] eyeCores = new Transform[2];
        private readonly Transform[] eyeHalos = new Transform[2];
        private readonly LineRenderer[] eyeArcs = new LineRenderer[2];
        private readonly float[] eyeArcLife = new float[2];
        private bool eyesOn;

        /// <summary>
        /// Builds one eye sphere under the eyes object, with its own material instance and without
        /// shadows.
        /// </summary>
        private Transform EyeBall(string name, Color color) {
            var go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            // Removed immediately so the sphere never takes part in physics, even for one frame.
            DestroyImmediate(go.GetComponent<Collider>());
            go.name = name;
            go.transform.SetParent(eyes.transform, false);
            var r = go.GetComponent<MeshRenderer>();
            // A render queue of 3100 lies in Unity's transparent range, so the glow draws after
            // opaque geometry.
            r.sharedMaterial = new Material(Combat.LineMaterial) { color = color, renderQueue = 3100 };
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            return go.transform;
        }

        // Glowing eyes: a core and a halo sphere per eye, a flickering arc
        // each and a point light. ThorEyesLate places them after the animator
        // so they follow the posed head.
        private void UpdateEyes(bool on) {
            // Turning off only deactivates the eye objects; they are kept for reuse. A missing
            // head or line material counts as off.
            if (!on || head == null || Combat.LineMaterial == null) {
                eyesOn = false;
                if (eyes != null && eyes.activeSelf) {
                    eyes.SetActive(false);
                }
                return;
            }
            // Built once, on the first frame the eyes are wanted.
            if (eyes == null) {
                eyes = new GameObject("thor_eyes");
                for (int e = 0; e < 2; e++) {
                    eyeHalos[e] = EyeBall("eye_halo", EyeHalo);
                    eyeCores[e] = EyeBall("eye_core", EyeCore);
                    eyeArcs[e] = Combat.CreateLine(eyes.transform, "eye_arc", EyeArcPoints);
                    eyeArcs[e].startColor = new Color(0.9f, 0.97f, 1f, 1f);
                    eyeArcs[e].endColor = new Color(0.35f, 0.65f, 1f, 0f);
                    eyeArcs[e].startWidth = 0.012f;
                    eyeArcs[e].endWidth = 0.002f;
                }
                eyeLight = new GameObject("eye_light").AddComponent<Light>();
                eyeLight.transform.SetParent(eyes.transform, false);
                eyeLight.type = LightType.Point;
                eyeLight.color = new Color(0.55f, 0.82f, 1f);
                eyeLight.range = 1.8f;
                eyeLight.shadows = LightShadows.None;
            }
            eyes.SetActive(true);
            eyesOn = true;
            // The check keeps later calls from adding a second helper.
            if (GetComponent<ThorEyesLate>() == null) {
                gameObject.AddComponent<ThorEyesLate>().fx = this;
            }
        }

        /// <summary>
        /// Scales everything by neck length against the rest rig. For example, a head-to-neck
        /// distance of 0.1576 gives scale 2, so cores measure 0.048 to 0.064 and the light's range
        /// is 3.6. Without a neck bone, the scale is 1.
        /// </summary>
        public void PlaceEyes() {
            if (!eyesOn || eyes == null || !eyes.activeSelf || head == null) {
                return;
            }
            float t = Time.deltaTime;
            float scale = neck != null ? Vector3.Distance(head.position, neck.position) / RestNeckLength : 1f;
            for (int e = 0; e < 2; e++) {
                Vector3 spot = head.TransformPoint(EyeSpots[e]);
                eyeCores[e].position = spot;
                // Random sizes each frame make the eyes flicker.
                eyeCores[e].localScale = Vector3.one * (UnityEngine.Random.Range(0.024f, 0.032f) * scale);
                eyeHalos[e].position = spot;
                eyeHalos[e].localScale = Vector3.one * (UnityEngine.Random.Range(0.06f, 0.085f) * scale);
                eyeArcLife[e] -= t;
                var line = eyeArcs[e];
                // Each arc is redrawn when its life runs out, lasting 0.04 to 0.1 s. Its points
                // are written only then, so between redraws it keeps its last world positions.
                if (eyeArcLife[e] <= 0) {
                    eyeArcLife[e] = UnityEngine.Random.Range(0.04f, 0.1f);
                    line.startWidth = 0.012f * scale;
                    line.endWidth = 0.002f * scale;
                    // The direction leans forward through the 0.3 bias, and the length runs from
                    // 0.07 to 0.2 times the scale.
                    Vector3 dir = (visual.forward * 0.3f + UnityEngine.Random.onUnitSphere).normalized * (UnityEngine.Random.Range(0.07f, 0.2f) * scale);
                    Vector3 side = Vector3.Cross(dir, UnityEngine.Random.onUnitSphere).normalized;
                    for (int p = 0; p < EyeArcPoints; p++) {
                        float u = p / (EyeArcPoints - 1f);
                        // The first and last points lie on the straight line, and only the inner
                        // points are pushed sideways by up to 0.03 times the scale.
                        line.SetPosition(p, spot + dir * u + side * (p > 0 && p < EyeArcPoints - 1 ? UnityEngine.Random.Range(-0.03f, 0.03f) * scale : 0f));
                    }
                }
            }
            // The light sits midway between the two eyes, with a flickering intensity of 0.9 to
            // 1.7.
            eyeLight.transform.position = head.TransformPoint((EyeSpots[0] + EyeSpots[1]) * 0.5f);
            eyeLight.range = 1.8f * scale;
            eyeLight.intensity = 1.3f + UnityEngine.Random.Range(-0.4f, 0.4f);
        }

        #endregion

        /// <summary>
        /// Does nothing when routed RPC is not running, so it must be called again once it is. The
        /// generic types match the argument order used in Broadcast.
        /// </summary>
        public static void RegisterRpc() {
            if (ZRoutedRpc.instance != null) {
                ZRoutedRpc.instance.Register<ZDOID, int, Vector3, Vector3, ZDOID>(RpcName, RPC_Storm);
            }
        }

        /// <summary>
        /// Returns the player's existing component, or adds one, so each player has at most one.
        /// </summary>
        public static ThorStormFx Of(Player player) {
            var fx = player.GetComponent<ThorStormFx>();
            return fx != null ? fx : player.gameObject.AddComponent<ThorStormFx>();
        }

        // Sends the effect to every client, or applies it here directly when
        // there is no network to send it over.
        public static void Broadcast(Player player, int kind, Vector3 a = default, Vector3 b = default, ZDOID other = default) {
            // Also falls back to a local call when the player has no network id yet.
            if (ZRoutedRpc.instance != null && player.GetZDOID() != ZDOID.None) {
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcName, player.GetZDOID(), kind, a, b, other);
            } else {
                Apply(player, kind, a, b, other);
            }
        }

        /// <summary>
        /// On a headless server, every kind except KindTornado is dropped.
        /// </summary>
        private static void RPC_Storm(long sender, ZDOID playerId, int kind, Vector3 a, Vector3 b, ZDOID other) {
            if (Plugin.Headless && kind != KindTornado) {
                return;
            }
            // Here a is a position and b.x a single value, both handed straight to
            // StormControl.Begin.
            if (kind == KindThunderhead) {
                StormControl.Begin(a, b.x);
                return;
            }
            // other names the flung body; KindFlung turns its effect on and KindFlungOff turns it
            // off. A body not found here is skipped.
            if (kind == KindFlung || kind == KindFlungOff) {
                var flung = ZNetScene.instance?.FindInstance(other)?.GetComponent<Character>();
                if (flung != null) {
                    FlungFx.Set(flung, kind == KindFlung);
                }
                return;
            }
            // The push runs as a coroutine on the plugin object, given the target id and the
            // vector a.
            if (kind == KindFlungPush) {
                Plugin.Instance.StartCoroutine(ThorFling.Push(other, a));
                return;
            }
            if (kind == KindFlungLimp) {
                var pushed = ZNetScene.instance?.FindInstance(other)?.GetComponent<Character>();
                // The TumbleFx check keeps a body from getting a second tumble.
                if (pushed != null && !FlungFx.GoLimp(pushed, a) &&
                    pushed.GetComponent<TumbleFx>() == null) {
                    // A body that cannot go limp tumbles instead.
                    pushed.gameObject.AddComponent<TumbleFx>().Launch(1.5f);
                }
                return;
            }
            // All other kinds are the caster's own and need the caster spawned on this client.
            var go = ZNetScene.instance?.FindInstance(playerId);
            if (go != null && go.TryGetComponent(out Player player)) {
                Apply(player, kind, a, b, other);
            } else if (kind == KindTornado || kind == KindTumble) {
                // These act on the target, which does not need the caster to
                // be spawned here.
                Apply(null, kind, a, b, other);
            }
        }

        /// <summary>
        /// Entry point for both the network and the local path. A null player is allowed, but only
        /// for tumble and tornado.
        /// </summary>
        private static void Apply(Player player, int kind, Vector3 a, Vector3 b, ZDOID other) {
            if (kind == KindTumble) {
                var body = ZNetScene.instance?.FindInstance(other);
                // Only Characters without a running tumble are launched, so repeated messages
                // don't stack.
                if (body != null && body.GetComponent<TumbleFx>() == null &&
                    body.GetComponent<Character>() != null) {
                    body.AddComponent<TumbleFx>().Launch(1.5f);
                }
                return;
            }
            if (kind == KindTornado) {
                var body = ZNetScene.instance?.FindInstance(other);
                if (body != null) {
                    ThorTornadoCharge.Apply(body);
                } else {
                    // Not spawned here yet: applied once it exists.
                    Plugin.Instance.StartCoroutine(ThorTornadoCharge.ApplyWhenReady(other));
                }
                return;
            }
            // Every remaining kind poses the caster.
            if (player == null) {
                return;
            }
            var fx = Of(player);
            // Needed because LateUpdate disables the component when it has nothing left to show.
            fx.enabled = true;
            fx.Receive(kind, a, b);
        }

        /// <summary>
        /// Turns a message into pose, sound and hammer state. For a dive to a target 10 below and
        /// 10 away horizontally, atan2 gives 45°, so diveTilt = 0.8 × 135 = 108; a level target
        /// gives 72. The clamp keeps the tilt between 64 and 128. With a target 30 away, diveStrike
        /// is 18; beyond 40 it stays at 24.
        /// </summary>
        private void Receive(int kind, Vector3 a, Vector3 b) {
            switch (kind) {
                case KindSpin:
                    SetPose(KindSpin);
                    // Each spin starts at angle zero, so the hand path is the same every time.
                    spinAngle = 0f;
                    // Ends any running loop before the whirlwind loop replaces it, so only one
                    // loop plays at a time.
                    FadeLoop();
                    loop = RuneSound.Loop(NorseDemigods.Resources.SfxWhirlwind, transform, 0.5f, 0.8f, 35f);
                    RuneSound.Play(NorseDemigods.Resources.SfxLightningStart, transform, 0.8f, 1f, 40f);
                    break;
                case KindWind:
                    FadeLoop();
                    SetPose(KindWind);
                    break;
                case KindUppercut:
                    SetPose(KindUppercut);
                    // Timed to the 1.05 key, where the wind-up peaks just before the 1.17 swing.
                    Invoke(nameof(UppercutSwing), 1.05f);
                    break;
                case KindThrow:
                    SetPose(KindThrow);
                    RuneSound.Play(NorseDemigods.Resources.SfxWoosh5, transform, 1f, 0.8f, 40f);
                    // a is the hammer's fallback start and b its direction.
                    StartHammer(a, b);
                    break;
                case KindStop:
                    if (Hammer != null) {
                        Hammer.Stop(a);
                    }
                    break;
                case KindBeam:
                    SetPose(KindBeam);
                    FadeLoop();
                    loop = RuneSound.Loop(NorseDemigods.Resources.SfxElectricity, transform, 0.7f, 0.9f, 35f);
                    break;
                case KindCharge:
                    // a.x is the charge length in seconds.
                    chargeEnd = Time.time + a.x;
                    break;
                case KindLeap:
                    SetPose(KindLeap);
                    FadeLoop();
                    loop = RuneSound.Loop(NorseDemigods.Resources.SfxWind, transform, 0.5f, 1.1f, 35f);
                    Whoosh(0.8f);
                    break;
                case KindDive:
                    diveTarget = a;
                    Vector3 diff = a - transform.position;
                    float dist = new Vector2(diff.x, diff.z).magnitude;
                    diveTilt = 0.8f * (90f + Mathf.Clamp(Mathf.Atan2(-diff.y, dist) * Mathf.Rad2Deg, -10f, 70f));
                    // The strike swing starts within this distance of the target.
                    diveStrike = Mathf.Min(24f, diff.magnitude * 0.6f);
                    SetPose(KindDive);
                    Whoosh(0.8f);
                    // Launched checks the pose again, because the dive may have ended by then.
                    Invoke(nameof(Launched), DiveLaunch);
                    break;
                // Landing and any unknown kind both stop the loops and let the pose fade out.
                case KindLand:
                    FadeLoop();
                    SetPose(KindOff);
                    break;
                default:
                    FadeLoop();
                    SetPose(KindOff);
                    break;
            }
        }

        /// <summary>
        /// Going off keeps the old pose in fadePose, so LateUpdate still draws it while weight
        /// falls; starting a new pose clears fadePose. Resetting poseStart restarts the clock.
        /// </summary>
        private void SetPose(int next) {
            fadePose = next == KindOff ? pose : KindOff;
            if (next == KindOff) {
                StopTrail();
            }
            pose = next;
            poseStart = Time.time;
        }

        /// <summary>
        /// The fields are cleared so later fades never act on sources that are already fading.
        /// </summary>
        private void FadeLoop() {
            RuneSound.FadeOut(loop, 0.3f);
            loop = null;
            RuneSound.FadeOut(whoosh, 0.25f);
            whoosh = null;
        }

        /// <summary>
        /// Fades out any earlier whoosh before starting a new one, so two never overlap.
        /// </summary>
        private void Whoosh(float volume) {
            RuneSound.FadeOut(whoosh, 0.2f);
            whoosh = RuneSound.Loop(NorseDemigods.Resources.SfxWooshCharging, transform, volume, 1.1f, 35f);
            // Played once rather than looped.
            if (whoosh != null) {
                whoosh.loop = false;
            }
        }

        /// <summary>
        /// The head search runs only when the item instance changes, not every frame. Without
        /// equipment the result is null.
        /// </summary>
        private GameObject CurrentWeapon() {
            var item = vis != null ? rightItemInstance(vis) : null;
            if (item != weapon) {
                weapon = item;
                weaponHeadLocal = weapon != null ? FindHead(weapon.transform, rightHand) : Vector3.zero;
            }
            return weapon;
        }

        // The head of whatever is in his hand, else the hand or the top of
        // his body.
        public Vector3 WeaponHead() {
            // Falls back to the right hand, then to the player's top point.
            var item = CurrentWeapon();
            return item != null ? item.transform.TransformPoint(weaponHeadLocal) : (rightHand != null ? rightHand.position : player.GetTopPoint());
        }

        /// <summary>
        /// Falls back to the player's centre when there is no hand bone.
        /// </summary>
        public Vector3 HandPosition() {
            return rightHand != null ? rightHand.position : player.GetCenterPoint();
        }

        // The weapon's head in its own space: the model's marked head if it
        // has one, otherwise the far end of its mesh bounds along the longest
        // axis, on the side away from the hand.
        private static Vector3 FindHead(Transform root, Transform hand) {
            var marked = MjolnirModel.HeadIn(root);
            if (marked != null) {
                return marked.Value;
            }
            var box = default(Bounds);
            bool any = false;
            var local = root.worldToLocalMatrix;
            // Only active, enabled MeshFilter meshes count; skinned meshes have no MeshFilter and
            // are left out.
            foreach (var filter in root.GetComponentsInChildren<MeshFilter>()) {
                var r = filter.GetComponent<MeshRenderer>();
                if (filter.sharedMesh == null || r == null || !r.enabled || !filter.gameObject.activeInHierarchy) {
                    continue;
                }
                var b = filter.sharedMesh.bounds;
                // Maps each mesh's own space into the root's space, so all boxes share one frame.
                var m = local * filter.transform.localToWorldMatrix;
                // The three low bits of i pick the sign on each axis, giving all eight corners of
                // the mesh box.
                for (int i = 0; i < 8; i++) {
                    var c = b.center + Vector3.Scale(b.extents, new Vector3(
                        (i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    var p = m.MultiplyPoint3x4(c);
                    if (!any) {
                        box = new Bounds(p, Vector3.zero);
                        any = true;
                    } else {
                        box.Encapsulate(p);
                    }
                }
            }
            if (!any) {
                return Vector3.up * 0.5f; // no mesh at all
            }
            var size = box.size;
            // The handle runs along the longest axis; the head is the end
            // away from the hand.
            var axis = size.x >= size.y && size.x >= size.z ? Vector3.right : (size.y >= size.z ? Vector3.up : Vector3.forward);
            var handLocal = hand != null ? root.InverseTransformPoint(hand.position) : Vector3.zero;
            float handReach = Vector3.Dot(box.center - handLocal, axis);
            var outward = handReach >= 0 ? axis : -axis;
            // Kept a little inside the far end of the bounds.
            float ahead = Mathf.Abs(handReach) + Vector3.Dot(box.extents,
                new Vector3(Mathf.Abs(axis.x), Mathf.Abs(axis.y), Mathf.Abs(axis.z)));
            return box.center + outward * (ahead * 0.9f - Mathf.Abs(handReach));
        }

        /// <summary>
        /// Replaces any hammer still in flight. The flight starts at the held weapon's head, or at
        /// start when nothing is held. The held weapon is hidden only after the flying copy exists.
        /// </summary>
        private void StartHammer(Vector3 start, Vector3 dir) {
            var item = CurrentWeapon();
            if (Hammer != null) {
                Destroy(Hammer.gameObject);
            }
            Hammer = ThorFlyingHammer.Create(this, item, item != null ? item.transform.TransformPoint(weaponHeadLocal) : start, dir);
            HideWeapon(true);
        }

        /// <summary>
        /// The held weapon reappears 1.5 s later, unless another throw has begun by then.
        /// </summary>
        public void OnHammerLanded(Vector3 at) {
            Hammer = null;
            RuneSound.Play(NorseDemigods.Resources.SfxHeavyImpact, at, 1f, 0.8f, 40f);
            DustCloud.Spawn(at, 2f);
            Invoke(nameof(ShowWeaponAgain), 1.5f);
        }

        private void ShowWeaponAgain() {
            if (Hammer == null) {
                HideWeapon(false);
            }
        }

        /// <summary>
        /// The hammer came back to the hand, so the weapon shows at once.
        /// </summary>
        public void OnHammerHome() {
            Hammer = null;
            HideWeapon(false);
            RuneSound.Play(NorseDemigods.Resources.SfxHeavyImpact, transform, 0.6f, 1.2f, 40f);
        }

        /// <summary>
        /// Always turns back on what it hid before, then, when hiding, turns off only renderers
        /// that are on now, so renderers that were already off stay off.
        /// </summary>
        private void HideWeapon(bool hide) {
            foreach (var r in hidden) {
                if (r != null) {
                    r.enabled = true;
                }
            }
            hidden.Clear();
            var item = CurrentWeapon();
            if (hide && item != null) {
                foreach (var r in item.GetComponentsInChildren<Renderer>()) {
                    if (r.enabled) {
                        r.enabled = false;
                        hidden.Add(r);
                    }
                }
            }
        }

        /// <summary>
        /// Runs after the animator has posed the bones, adding to that pose each frame. Weight
        /// rises to 1 in about 1/6 s and falls to 0 in 1/4 s.
        /// </summary>
        private void LateUpdate() {
            if (player == null) {
                return;
            }
            bool active = pose != KindOff && !player.IsDead();
            weight = Mathf.MoveTowards(weight, active ? 1f : 0f, Time.deltaTime * (active ? 6f : 4f));
            // A raised cane suppresses the charged look.
            bool charged = Time.time < chargeEnd && !IsCaneInHand;
            UpdateEyes((charged || pose == KindBeam) && !player.IsDead());
            // Hide the hammer again if it was shown while still in flight.
            if (Hammer != null && hidden.Count == 0) {
                HideWeapon(true);
            }
            // Idles only when the pose has faded, the charge has ended, no hammer flies and the
            // glow has fully died; until then it keeps running.
            if (weight <= 0f && !charged && Hammer == null && glow == null) {
                RestoreVisual();
                HideArcs();
                enabled = false;
                return;
            }

            // Seconds since the current pose began.
            float t = Time.time - poseStart;
            float glowIntensity = 0f;
            float arcStrength = 0f;
            int arcCount = 0;
            // While fading out, the old pose is drawn at the falling weight.
            int shown = pose != KindOff ? pose : fadePose;

            switch (shown) {
                case KindSpin: {
                    // Winds up over two seconds, the hammer circling before his
                    // chest while the chest twists along; glow and arcs build
                    // with the wind-up.
                    float wind = Mathf.Clamp01(t / 2f);
                    // The spin keeps the body upright and only supplies its axes.
                    SetBody(0f, 0f, weight, out var up, out var fwd, out var right);
                    // The speed goes from 200 to 1000 degrees per second with the square of the
                    // wind-up; at wind 0.5 it is 200 + 800 × 0.25 = 400.
                    spinAngle = (spinAngle + Mathf.Lerp(200f, 1000f, wind * wind) * Time.deltaTime) % 360f;
                    float a = spinAngle * Mathf.Deg2Rad;
                    float sin = Mathf.Sin(a), cos = Mathf.Cos(a);
                    Twist(chest, up, 12f * sin, weight);
                    // Stored so a following wind pose can ease out of the spin.
                    lastHand = new Vector3(SpinCenter.x + SpinRadius * sin, SpinCenter.y, SpinCenter.z + SpinRadius * cos);
                    lastHead = new Vector3(sin, 0.14f, cos);
                    RightArm(lastHand, lastHead, new Vector3(1f, 0.1f, -0.4f), up, fwd, right, weight);
                    LeftArm(new Vector3(-0.55f, -0.25f, 0.15f), new Vector3(-1f, 0f, -0.6f), up, fwd, right, weight);
                    glowIntensity = 1f + 3f * wind;
                    arcStrength = wind;
                    // Gives one arc at the start, two at wind 0.5 and all four at full wind.
                    arcCount = 1 + Mathf.FloorToInt(wind * 3f + 0.001f);
                    break;
                }
                case KindThrow:
                case KindWind: {
                    // The throw joins the clip at the release, the wind call
                    // plays it from the start; either fades out over the
                    // clip's tail, the hand easing in from where it was.
                    bool thrown = pose != KindWind;
                    // A throw starts its clock at the release key. A wind starts at 0.
                    float clock = thrown ? ThrowRelease + t : t;
                    // Full until clock 0.6, then smoothly down to zero at 0.85.
                    float decay = weight * (1f - Mathf.SmoothStep(0f, 1f,
                        Mathf.Clamp01((clock - 0.6f) / 0.25f)));
                    // Ends the pose outright instead of fading, so the next frame takes the idle
                    // path.
                    if (clock >= ThrowEnd) {
                        pose = fadePose = KindOff;
                        weight = 0f;
                        break;
                    }
                    var b = ThorHugPose.Curve(ThrowBody, clock);
                    SetBody(b.x, b.y, decay, out var up, out var fwd, out var right);
                    // Blends from the spin's last hand over clock 0 to 0.16. A throw starts at
                    // clock 0.4, so swing is already 1 and only the wind uses lastHand.
                    var swing = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(clock / 0.16f));
                    var hand = Vector3.Lerp(lastHand, ThorHugPose.Curve(ThrowHand, clock), swing);
                    var head = Vector3.Slerp(lastHead, ThorHugPose.Curve(ThrowHead, clock), swing);
                    RightArm(hand, head, new Vector3(1f, 0.25f, -0.5f), up, fwd, right, decay);
                    LeftArm(ThorHugPose.Curve(ThrowLeft, clock),
                        new Vector3(-1f, 0f, -0.5f), up, fwd, right, decay);
                    break;
                }
                case KindUppercut: {
                    // Past the last key, the uppercut ends outright, like the throw.
                    if (t >= UppercutEnd) {
                        pose = fadePose = KindOff;
                        weight = 0f;
                        break;
                    }
                    PoseUppercut(t);
                    break;
                }
                case KindBeam: {
                    // Hammer raised high, the off arm low, looking up.
                    SetBody(0f, -4f, weight, out var up, out var fwd, out var right);
                    Bend(chest, right, -5f, weight);
                    RightArm(new Vector3(0.3f, 0.72f, 0.05f), new Vector3(-0.93f, 0.3f, 0.2f), new Vector3(1f, 0f, -0.4f), up, fwd, right, weight);
                    LeftArm(new Vector3(-0.68f, -0.42f, 0.12f), new Vector3(-1f, 0.1f, -0.6f), up, fwd, right, weight);
                    // Lifts the head about 13° when it faces level: the lift is 54°, scaled by
                    // 0.25.
                    LookUp(0.25f * weight);
                    // Intensity flickers each frame between 2.3 and 4.7.
                    glowIntensity = 3.5f + UnityEngine.Random.Range(-1.2f, 1.2f);
                    arcStrength = 1f;
                    arcCount = Arcs;
                    break;
                }
                case KindLeap: {
                    // The hover: turned and leaning, the hammer held back,
                    // the off arm forward and the legs tucked.
                    SetBody(HoverYaw, HoverTilt, weight, out var up, out var fwd, out var right);
                    Twist(chest, up, 8f, weight);
                    Twist(neck, up, -30f, weight);
                    Bend(chest, right, -6f, weight);
                    RightArm(new Vector3(0.3f, 0.24f, -0.06f), new Vector3(-0.75f, 0.12f, -0.65f), new Vector3(1f, 0.8f, -0.1f), up, fwd, right, weight);
                    LeftArm(new Vector3(-0.62f, 0.25f, 0.38f), new Vector3(-1f, -0.6f, 0f), up, fwd, right, weight);
                    Legs(new Vector3(0.35f, -0.7f, 0.6f), new Vector3(0.1f, -1f, -0.35f),
                        new Vector3(-0.42f, -0.85f, 0.25f), new Vector3(-0.1f, -1f, -0.7f),
                        up, fwd, right, weight, weight);
                    glowIntensity = 2.5f;
                    arcStrength = 0.8f;
                    arcCount = 2;
                    break;
                }
                case KindDive:
                    // While fading out, the launch time is held at its end, and the strike part
                    // still follows the distance to the target.
                    PoseDive(pose == KindOff ? DiveLaunch : t);
                    glowIntensity = 3f;
                    arcStrength = 1f;
                    arcCount = Arcs;
                    break;
            }
            // Once the fade has finished, the visual is restored and the glow is told to die out.
            if (pose == KindOff && weight <= 0f) {
                RestoreVisual();
                glowIntensity = 0f;
                arcCount = 0;
            }

            // The charge only supplies a baseline when the pose itself shows no arcs.
            if (charged && arcCount < 1) {
                glowIntensity = 1.6f + UnityEngine.Random.Range(-0.5f, 0.5f);
                arcStrength = 0.6f;
                arcCount = 2;
            }
            UpdateGlow(glowIntensity);
            UpdateArcs(arcCount, arcStrength);
            // Drawn after posing, so the bolt strikes where the hammer head is this frame.
            if (beamBoltWanted) {
                beamBoltWanted = false;
                BeamBolt();
            }
        }

        #region Body and limbs

        /// <summary>
        /// Set by RequestBeamBolt; several requests in one frame give a single bolt.
        /// </summary>
        private bool beamBoltWanted;

        // Called by the beam ability for each bolt. While this component is
        // running, the bolt waits until the frame's pose is applied so it
        // strikes the posed hammer head.
        public void RequestBeamBolt() {
            if (isActiveAndEnabled) {
                beamBoltWanted = true;
            } else {
                BeamBolt();
            }
        }

        /// <summary>
        /// The bolt falls from 60 above the weapon head, with up to 5 of random spread, down to the
        /// head itself.
        /// </summary>
        private void BeamBolt() {
            var at = WeaponHead();
            AbilityLightningStrike.CreateLightningBeamEffects(at + Vector3.up * 60f + UnityEngine.Random.insideUnitSphere * 5f, at);
        }

        // Whether the cane is raised in his hand.
        private bool IsCaneInHand {
            get {
                var cane = GetComponent<CanePose>();
                return cane != null && cane.Holding;
            }
        }

        /// <summary>
        /// Writes the rest transform back only once after each change.
        /// </summary>
        private void RestoreVisual() {
            if (visual != null && visualTouched) {
                visualTouched = false;
                visual.localRotation = visualRotation;
                visual.localPosition = visualPosition;
            }
        }

        /// <summary>
        /// True while the visual differs from its rest transform.
        /// </summary>
        private bool visualTouched;

        // Turns and leans the whole visual by the weight, pivoting a unit above
        // its root, and hands back the posed body's axes.
        private void SetBody(float yaw, float tilt, float w, out Vector3 up, out Vector3 fwd, out Vector3 right) {
            if (visual == null || w <= 0f) {
                RestoreVisual();
                up = Vector3.up;
                fwd = transform.forward;
                right = transform.right;
                return;
            }
            // Yaw about the local up axis is applied after tilt about the local right axis, each
            // scaled by the weight.
            var lean = Quaternion.AngleAxis(yaw * w, Vector3.up) * Quaternion.AngleAxis(tilt * w, Vector3.right);
            visual.localRotation = visualRotation * lean;
            var axis = Vector3.up;
            visual.localPosition = visualPosition + visualRotation * (axis - lean * axis);
            visualTouched = true;
            up = visual.up;
            fwd = visual.forward;
            right = visual.right;
        }

        // The dive: turning out of the hover as he launches and leaning down
        // toward the target, then the strike swing as he closes on it, the off
        // hand coming onto the handle.
        private void PoseDive(float t) {
            float launch = Mathf.Min(t, DiveLaunch);
            float apex = 0f;
            if (t >= DiveLaunch) {
                // Rises to 1 over the last stretch toward the target.
                float remaining = (diveTarget - player.transform.position).magnitude;
                apex = Mathf.Clamp01(1f - (remaining - 0.5f) / Mathf.Max(0.5f, diveStrike - 0.5f));
            }
            float straight = Mathf.SmoothStep(0f, 1f, launch / DiveLaunch);
            float lean = Mathf.Clamp01((launch - DiveCurl) / (DiveLaunch - DiveCurl));
            // For the first 0.2 s the tilt goes from -10 to -24, then from -24 to diveTilt.
            float tilt = launch < DiveCurl ? Mathf.Lerp(HoverTilt, -24f, Mathf.SmoothStep(0f, 1f, launch / DiveCurl)) :
                Mathf.Lerp(-24f, diveTilt, Mathf.SmoothStep(0f, 1f, lean));
            // Near the target, the tilt eases back to 55% of diveTilt for the strike.
            tilt = Mathf.Lerp(tilt, diveTilt * 0.55f, Mathf.SmoothStep(0f, 1f, apex));
            SetBody(HoverYaw * (1f - straight), tilt, weight, out var up, out var fwd, out var right);
            Twist(chest, up, 8f * (1f - straight), weight);
            Twist(neck, up, -30f * (1f - straight), weight);
            Bend(chest, right, -6f * (1f - straight), weight);
            Bend(neck, right, -35f * straight * (1f - apex), weight);
            bool striking = apex > 0f;
            // The strike tables take over as soon as apex rises above zero.
            var hand = ThorHugPose.Curve(striking ? StrikeHand : LaunchHand, striking ? apex : launch);
            var head = ThorHugPose.Curve(striking ? StrikeHead : LaunchHead, striking ? apex : launch);
            RightArm(hand, head, new Vector3(1f, 0.3f, -0.5f), up, fwd, right, weight);
            // A point on the handle 0.16 behind the right hand, turned into a body-frame offset
            // from the shoulder centre, so the left hand can reach for it.
            var held = (rightHand != null ? rightHand.position : transform.position) - Frame(head, up, fwd, right).normalized * 0.16f - ShoulderCenter();
            var anchor = new Vector3(Vector3.Dot(held, right), Vector3.Dot(held, up), Vector3.Dot(held, fwd));
            float curl = Mathf.SmoothStep(0f, 1f, lean);
            LeftArm(Vector3.Lerp(ThorHugPose.Curve(LaunchLeft, launch), anchor, curl), new Vector3(-1f, -0.3f, -0.5f), up, fwd, right, weight);
            if (striking) {
                Legs(ThorHugPose.Curve(StrikeRightThigh, apex), ThorHugPose.Curve(StrikeRightShin, apex),
                    ThorHugPose.Curve(StrikeLeftThigh, apex), ThorHugPose.Curve(StrikeLeftShin, apex),
                    up, fwd, right, weight, weight);
            } else {
                Legs(ThorHugPose.Curve(LaunchRightThigh, launch), ThorHugPose.Curve(LaunchRightShin, launch),
                    ThorHugPose.Curve(LaunchLeftThigh, launch), ThorHugPose.Curve(LaunchLeftShin, launch),
                    up, fwd, right, weight, weight);
            }
        }

        // Aims thighs and shins along the given body-frame directions; the
        // feet follow the shins with their own weight.
        private void Legs(Vector3 rightThigh, Vector3 rightShin, Vector3 leftThigh, Vector3 leftShin,
            Vector3 up, Vector3 fwd, Vector3 right, float w, float feet) {
            var rightShinDir = Frame(rightShin, up, fwd, right);
            var leftShinDir = Frame(leftShin, up, fwd, right);
            Aim(rightUpLeg, rightLeg, Frame(rightThigh, up, fwd, right), w);
            Aim(rightLeg, rightFoot, rightShinDir, w);
            Aim(rightFoot, rightToes, rightShinDir, feet);
            Aim(leftUpLeg, leftLeg, Frame(leftThigh, up, fwd, right), w);
            Aim(leftLeg, leftFoot, leftShinDir, w);
            Aim(leftFoot, leftToes, leftShinDir, feet);
        }

        // The uppercut: the body turns, tilts and sinks along its curve while
        // the feet plant apart, fading out after UppercutFade.
        private void PoseUppercut(float t) {
            float decay = weight * (1f - Mathf.SmoothStep(0f, 1f, (t - UppercutFade) / (UppercutEnd - UppercutFade)));
            var b = ThorHugPose.Curve(UppercutBody, t);
            SetBody(b.x, b.y, decay, out var up, out var fwd, out var right);
            if (visual == null || decay <= 0f) {
                return;
            }
            // This does not add up over frames, because SetBody has just rebuilt the position from
            // its rest value.
            visual.position += Vector3.down * (b.z * decay);
            Bend(chest, right, 20f * b.z, decay);
            // The feet spread over the first 0.5 s.
            float set = Mathf.SmoothStep(0f, 1f, t / 0.5f);
            var hips = leftUpLeg != null && rightUpLeg != null ? (leftUpLeg.position + rightUpLeg.position) * 0.5f : transform.position + Vector3.up;
            // The left foot moves from 0.05 to 0.55 forward and the right from 0.05 to 0.55 back,
            // each from 0.2 to 0.3 to the side.
            Plant(leftUpLeg, leftLeg, leftFoot, leftToes, -1f, 0.05f + 0.5f * set, set, hips, up, fwd, right, decay);
            Plant(rightUpLeg, rightLeg, rightFoot, rightToes, 1f, 0.05f - 0.6f * set, set, hips, up, fwd, right, decay);
            RightArm(ThorHugPose.Curve(UppercutHand, t), ThorHugPose.Curve(UppercutHead, t), new Vector3(1f, 0.25f, -0.5f), up, fwd, right, decay);
            LeftArm(ThorHugPose.Curve(UppercutLeft, t), new Vector3(-1f, -0.1f, -0.5f), up, fwd, right, decay);
        }

        // Plants a foot on the ground beside him, the knee bending forward,
        // the toes pointing ahead.
        private void Plant(Transform thigh, Transform shin, Transform foot, Transform toes,
            float side, float front, float wide, Vector3 hips, Vector3 up, Vector3 fwd, Vector3 right, float w) {
            var body = transform;
            var spot = body.position + body.right * (side * (0.2f + 0.1f * wide)) + body.forward * front + Vector3.up * 0.07f;
            Reach(thigh, shin, foot, spot, hips + Frame(new Vector3(side * 0.3f, 0f, 1f), up, fwd, right), fwd, w);
            Aim(foot, toes, body.forward, w);
        }

        /// <summary>
        /// Plays the swing sound only if the uppercut is still running when the delayed call fires.
        /// </summary>
        private void UppercutSwing() {
            if (pose == KindUppercut) {
                RuneSound.Play(NorseDemigods.Resources.SfxWoosh5, transform, 1f, 0.7f, 40f);
            }
        }

        private void Launched() {
            if (pose != KindDive) {
                return; // the dive was called off
            }
            RuneSound.Play(NorseDemigods.Resources.SfxDash1, transform, 0.9f, 0.8f, 40f);
            RuneSound.Play(NorseDemigods.Resources.SfxWoosh5, transform, 1f, 0.75f, 40f);
            // Spawned once per dive, under this object; SetPose removes it when the pose goes off.
            if (trail == null) {
                trail = Helper.SpawnGameObject(NorseDemigods.Resources.FxDashTrailBlueSmallOffline, transform);
            }
        }

        private void StopTrail() {
            if (trail != null) {
                Destroy(trail);
                trail = null;
            }
        }

        // Maps a body-frame offset (right, up, forward) into world space.
        private static Vector3 Frame(Vector3 local, Vector3 up, Vector3 fwd, Vector3 right) {
            return right * local.x + up * local.y + fwd * local.z;
        }

        /// <summary>
        /// Falls back to 1.45 above the root when either shoulder bone is missing.
        /// </summary>
        private Vector3 ShoulderCenter() {
            return leftArm != null && rightArm != null ? (leftArm.position + rightArm.position) * 0.5f : transform.position + Vector3.up * 1.45f;
        }

        // Places each hand at an offset from the shoulders, the elbow bending
        // toward the pole; the right hand also turns the weapon's head.
        private void RightArm(Vector3 hand, Vector3 headDir, Vector3 pole, Vector3 up, Vector3 fwd, Vector3 right, float w) {
            var shoulder = ShoulderCenter();
            Reach(rightArm, rightForeArm, rightHand, shoulder + Frame(hand, up, fwd, right), shoulder + Frame(pole, up, fwd, right), fwd, w);
            Grip(Frame(headDir, up, fwd, right).normalized, w);
        }

        private void LeftArm(Vector3 hand, Vector3 pole, Vector3 up, Vector3 fwd, Vector3 right, float w) {
            var shoulder = ShoulderCenter();
            Reach(leftArm, leftForeArm, leftHand, shoulder + Frame(hand, up, fwd, right), shoulder + Frame(pole, up, fwd, right), fwd, w);
        }

        // Two-bone IK toward a target, the middle joint bending toward the
        // pole; the reach is clamped to what the chain can span.
        private static void Reach(Transform upper, Transform lower, Transform hand, Vector3 target, Vector3 pole, Vector3 fwd, float w) {
            if (upper == null || lower == null || hand == null || w <= 0f) {
                return;
            }
            // First swings the upper bone toward forward, then solves the elbow from there.
            Aim(upper, lower, fwd, w);
            float f = Vector3.Distance(upper.position, lower.position);
            float s = Vector3.Distance(lower.position, hand.position);
            var delta = target - upper.position;
            float distance = Mathf.Clamp(delta.magnitude, Mathf.Abs(f - s) + 0.01f, f + s - 0.01f);
            // A target at the shoulder falls back to the forward direction.
            var dir = delta.sqrMagnitude > 1e-4f ? delta.normalized : fwd;
            var wanted = Vector3.ProjectOnPlane(pole - upper.position, dir);
            // A pole lying on the reach line falls back to bending downward.
            wanted = wanted.sqrMagnitude > 1e-4f ? wanted.normalized : -Vector3.up;
            float along = Mathf.Clamp((f * f + distance * distance - s * s) / (2f * f * distance), -1f, 1f);
            var elbow = upper.position + dir * (f * along) + wanted * (f * Mathf.Sqrt(1f - along * along));
            Aim(upper, lower, elbow - upper.position, w);
            // Aims the lower bone at the clamped point rather than the raw target.
            Aim(lower, hand, upper.position + dir * distance - lower.position, w);
        }

        // Rolls the forearm so the weapon's head faces the wanted direction
        // around the arm, then turns the hand to point it there.
        private void Grip(Vector3 dir, float w) {
            var item = CurrentWeapon();
            if (item == null || rightHand == null || rightForeArm == null || w <= 0f) {
                return;
            }
            var axis = (rightHand.position - rightForeArm.position).normalized;
            var toHead = item.transform.TransformPoint(weaponHeadLocal) - rightHand.position;
            var target = Vector3.ProjectOnPlane(dir, axis);
            var wanted = Vector3.ProjectOnPlane(toHead, axis);
            if (wanted.sqrMagnitude > 1e-4f && target.sqrMagnitude > 1e-4f) {
                // Rolls the forearm about its own axis by the signed angle between the head's
                // current and wanted sides.
                rightForeArm.rotation = Quaternion.AngleAxis(Vector3.SignedAngle(wanted, target, axis) * w, axis) * rightForeArm.rotation;
            }
            // Measured again after the roll.
            toHead = item.transform.TransformPoint(weaponHeadLocal) - rightHand.position;
            if (toHead.sqrMagnitude > 1e-4f) {
                rightHand.rotation = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(toHead, dir), w) * rightHand.rotation;
            }
        }

        // Rotates a bone on top of the animator's pose, scaled by the weight.
        private static void Twist(Transform bone, Vector3 up, float degrees, float w) {
            if (bone != null) {
                bone.rotation = Quaternion.AngleAxis(degrees * w, up) * bone.rotation;
            }
        }

        private static void Bend(Transform bone, Vector3 axis, float degrees, float w) {
            if (bone != null) {
                bone.rotation = Quaternion.AngleAxis(degrees * w, axis) * bone.rotation;
            }
        }

        /// <summary>
        /// Turns the head's forward 60% of the way toward straight up, then applies that fraction
        /// of the turn.
        /// </summary>
        private void LookUp(float amount) {
            if (head == null || amount <= 0f) {
                return;
            }
            var lift = Quaternion.FromToRotation(head.forward, Vector3.Slerp(head.forward, Vector3.up, 0.6f));
            head.rotation = Quaternion.Slerp(Quaternion.identity, lift, amount) * head.rotation;
        }

        /// <summary>
        /// Rotates the bone so its child lies along dir, scaled by w. Zero weight, missing bones or
        /// near-zero vectors leave it untouched.
        /// </summary>
        private static void Aim(Transform bone, Transform child, Vector3 dir, float w) {
            if (bone == null || child == null || w <= 0f || dir.sqrMagnitude < 1e-4f) {
                return;
            }
            var to = child.position - bone.position;
            if (to.sqrMagnitude < 1e-4f) {
                return;
            }
            bone.rotation = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(to, dir), w) * bone.rotation;
        }
        #endregion

        #region Effects

        /// <summary>
        /// The light rises at 12 units per second and falls at 8. It is destroyed once it reaches
        /// zero, which LateUpdate waits for before idling.
        /// </summary>
        private void UpdateGlow(float intensity) {
            if (intensity <= 0f) {
                if (glow != null) {
                    glow.intensity = Mathf.MoveTowards(glow.intensity, 0f, Time.deltaTime * 8f);
                    if (glow.intensity <= 0f) {
                        Destroy(glow.gameObject);
                        glow = null;
                    }
                }
                return;
            }
            if (glow == null) {
                var go = new GameObject("thor_storm_glow");
                go.transform.SetParent(transform, false);
                glow = go.AddComponent<Light>();
                glow.type = LightType.Point;
                glow.color = new Color(0.6f, 0.8f, 1f);
                glow.range = 7f;
                glow.shadows = LightShadows.None;
                glow.intensity = 0f;
            }
            glow.transform.position = WeaponHead();
            glow.intensity = Mathf.MoveTowards(glow.intensity, intensity, Time.deltaTime * 12f);
        }

        /// <summary>
        /// Lines are created lazily, only up to the count asked for, and then kept. All arcs are
        /// off while the hammer flies or nothing is held.
        /// </summary>
        private void UpdateArcs(int count, float strength) {
            if (Combat.LineMaterial == null) {
                return;
            }
            var item = CurrentWeapon();
            for (int i = 0; i < Arcs; i++) {
                if (arcs[i] == null) {
                    if (i >= count) {
                        continue;
                    }
                    arcs[i] = Combat.CreateLine(transform, "storm_arc", ArcPoints);
                    arcs[i].startColor = new Color(0.85f, 0.95f, 1f, 1f);
                    arcs[i].endColor = new Color(0.35f, 0.6f, 1f, 0f);
                }
                bool live = i < count && item != null && Hammer == null;
                arcs[i].enabled = live;
                if (!live) {
                    continue;
                }
                arcLife[i] -= Time.deltaTime;
                if (arcLife[i] <= 0f) {
                    arcLife[i] = UnityEngine.Random.Range(0.05f, 0.14f);
                    arcDir[i] = UnityEngine.Random.onUnitSphere;
                    // At strength 1 the length is 0.42 to 0.98; at strength 0 it is 0.18 to 0.42.
                    arcLength[i] = UnityEngine.Random.Range(0.3f, 0.7f) * Mathf.Lerp(0.6f, 1.4f, strength);
                    float width = Mathf.Lerp(0.02f, 0.05f, strength);
                    arcs[i].startWidth = width;
                    arcs[i].endWidth = width * 0.2f;
                }
                // The direction and length are renewed only when life runs out, but the start
                // point and jitter change every frame.
                Vector3 head = WeaponHead() + UnityEngine.Random.insideUnitSphere * 0.05f;
                Vector3 far = head + arcDir[i] * arcLength[i];
                var side = Vector3.Cross(arcDir[i], UnityEngine.Random.onUnitSphere).normalized;
                for (int p = 0; p < ArcPoints; p++) {
                    float t = p / (float)(ArcPoints - 1);
                    var pos = Vector3.Lerp(head, far, t);
                    if (p > 0 && p < ArcPoints - 1) {
                        pos += side * UnityEngine.Random.Range(-1f, 1f) * arcLength[i] * 0.2f;
                    }
                    arcs[i].SetPosition(p, pos);
                }
            }
        }

        /// <summary>
        /// Disables the arc lines but keeps them for reuse.
        /// </summary>
        private void HideArcs() {
            for (int i = 0; i < Arcs; i++) {
                if (arcs[i] != null) {
                    arcs[i].enabled = false;
                }
            }
        }

        #endregion

        /// <summary>
        /// Undoes everything this component changed: sounds, trail, hidden weapon, eyes, the flying
        /// hammer and the visual's transform.
        /// </summary>
        private void OnDestroy() {
            FadeLoop();
            StopTrail();
            HideWeapon(false);
            if (eyes != null) {
                Destroy(eyes);
            }
            if (Hammer != null) {
                Destroy(Hammer.gameObject);
            }
            if (visual != null && visualTouched) {
                visual.localRotation = visualRotation;
                visual.localPosition = visualPosition;
            }
        }
    }
}
