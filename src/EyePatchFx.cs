/*
 * Draws the eye-patch effects for one player on every client, driven by numbered effect kinds
 * passed to Play together with a point and an optional ZDOID of another object. Play only sets
 * state flags (beamOn, tentacles, rising, hidden) and creates objects such as marks, arms, the
 * vortex and the serpent, and it starts sounds. LateUpdate then animates everything from that
 * state each frame: the glow, the lift of the patch, the eye, the kneel and wipe pose, the beam,
 * the marks and the arms. The component re-enables itself when Worn is set or Play is called, and
 * disables itself once nothing is left to show. OnDestroy tears down the objects it created and
 * restores the body.
 */
using System.Collections;
using System.Collections.Generic;
using NorseDemigods;
using UnityEngine;

namespace LoreAccurateDemigods;

// The eye patch as every client sees it: the leather plate on the head, which glows while in use and lifts aside
// to uncover a glowing eye while rising, the beam from the eye, the tentacles and their marks, the vortex and the serpent.
internal class EyePatchFx : MonoBehaviour
{
    /// <summary>
    /// Local scale of the patch under the head bone, so patch-mesh coordinates are multiplied by
    /// 0.01. The eye point and the lift pivot are converted into head-bone space with the same
    /// factor.
    /// </summary>
    private const float HeadUnit = 0.01f;
    /// <summary>
    /// The beam mesh spans z 0 to 1 with an end ring of radius 1, and UpdateBeam scales it by these
    /// values. That gives a 45 m beam about 8.6 m wide at the far end and 0.02 × 8.6 ≈ 0.17 m at
    /// the eye.
    /// </summary>
    private const float BeamLength = 45f;
    private const float BeamEndRadius = 8.6f;
    /// <summary>
    /// Points per tentacle line, sampled at u = 0, 1/21, …, 1 along each arm's cubic curve.
    /// </summary>
    private const int TentaclePoints = 22;
    /// <summary>
    /// How many untargeted arms each StartTentacles call adds.
    /// </summary>
    private const int Flailers = 12;

    private static readonly Color Green = new(0.55f, 1f, 0.35f);
    private static readonly Color Ghost = new(0.62f, 0.78f, 0.66f);
    /// <summary>
    /// Shared by every instance and built once, on first use, by BeamMesh.
    /// </summary>
    private static Mesh beamMesh;

    private Player player;
    private Transform visual;
    private Vector3 visualPosition;
    private Transform head;
    private Transform spine, chest;
    private Transform rightArm, rightForeArm, rightHand, leftArm, leftForeArm, leftHand;
    private Transform rightUpLeg, rightLeg, rightFoot, leftUpLeg, leftLeg, leftFoot;

    // the worn piece
    private GameObject patch;
    private Material leather;
    private bool worn;
    /// <summary>
    /// Glow ramps 0 to 1. shownGlow is the last value written to the material, so the emission is
    /// set while glowing and once more at zero, and then writing stops.
    /// </summary>
    private float glow;
    private float shownGlow;
    /// <summary>
    /// Starts far in the past so that now - wipeStart is above 0.7 s and no wipe plays at spawn.
    /// </summary>
    private float wipeStart = -10f;
    private float aside;
    private float kneel;

    // the destructive beam
    private bool beamOn;
    private GameObject beam;
    private Light eyeLight;
    private Transform eyeBall;

    // the live tentacles
    private ParticleSystem mist;
    /// <summary>
    /// Keyed by the target's ZDOID, so a second mark for the same target is ignored.
    /// </summary>
    private readonly Dictionary<ZDOID, GameObject> marks = new();
    private readonly List<Arm> arms = new();
    private bool tentacles;
    private bool rising;
    private float riseStart;
    private Vector3 origin;
    private Vortex vortex;
    private SerpentView serpent;
    /// <summary>
    /// Only the renderers this component switched off, so unhiding does not switch on renderers
    /// that were already off.
    /// </summary>
    private readonly List<Renderer> hiddenRenderers = new();
    private bool hidden;

    // sound
    private float nextHideScan;
    private AudioSource hum;
    private AudioSource beamSound;

    /// <summary>
    /// Total length of one strike. The timeline in UpdateArms is hook until 0.18 s, slam until 0.32
    /// s, hold until 0.6 s and ease back until 0.85 s. Lash skips arms still inside this window.
    /// </summary>
    private const float StrikeTime = 0.85f;

    /// <summary>
    /// Gets the player's existing component or adds one, so each player has at most one.
    /// </summary>
    public static EyePatchFx Of(Player player)
    {
        var fx = player.GetComponent<EyePatchFx>();
        return fx != null ? fx : player.gameObject.AddComponent<EyePatchFx>();
    }

    /// <summary>
    /// Setting it re-enables the component, so LateUpdate runs again and can show or hide the
    /// patch.
    /// </summary>
    public bool Worn
    {
        set { worn = value; enabled = true; }
    }

    // Where the beam starts: the eye on the patch, else the head bone, else a guess above the feet.
    public Vector3 EyePosition => patch != null ? patch.transform.TransformPoint(EyePatchMesh.Eye) : head != null ? head.position : transform.position + Vector3.up * 1.7f;

    /// <summary>
    /// A look direction with squared length of 0.001 or less falls back to the body's forward.
    /// </summary>
    private Vector3 BeamDirection
    {
        get
        {
            // The local player aims by where they look; others by where the body faces.
            var dir = player == Player.m_localPlayer ? player.GetLookDir() : transform.forward;
            return dir.sqrMagnitude > 0.001f ? dir.normalized : transform.forward;
        }
    }

    /// <summary>
    /// Bones are cached only for a humanoid animator. Otherwise they stay null, and EnsurePatch
    /// never builds a patch because there is no head.
    /// </summary>
    private void Awake()
    {
        player = GetComponent<Player>();
        var body = player.GetVisual();
        visual = body != null ? body.transform : null;
        // Rest offset of the body. The kneel lowers the body from it, and the rest of the code
        // restores it.
        if (visual != null) visualPosition = visual.localPosition;
        var animator = body != null ? body.GetComponentInChildren<Animator>() : null;
        if (animator != null && animator.isHuman)
        {
            head = animator.GetBoneTransform(HumanBodyBones.Head);
            spine = animator.GetBoneTransform(HumanBodyBones.Spine);
            chest = animator.GetBoneTransform(HumanBodyBones.Chest);
            rightArm = animator.GetBoneTransform(HumanBodyBones.RightUpperArm);
            rightForeArm = animator.GetBoneTransform(HumanBodyBones.RightLowerArm);
            rightHand = animator.GetBoneTransform(HumanBodyBones.RightHand);
            leftArm = animator.GetBoneTransform(HumanBodyBones.LeftUpperArm);
            leftForeArm = animator.GetBoneTransform(HumanBodyBones.LeftLowerArm);
            leftHand = animator.GetBoneTransform(HumanBodyBones.LeftHand);
            rightUpLeg = animator.GetBoneTransform(HumanBodyBones.RightUpperLeg);
            rightLeg = animator.GetBoneTransform(HumanBodyBones.RightLowerLeg);
            rightFoot = animator.GetBoneTransform(HumanBodyBones.RightFoot);
            leftUpLeg = animator.GetBoneTransform(HumanBodyBones.LeftUpperLeg);
            leftLeg = animator.GetBoneTransform(HumanBodyBones.LeftLowerLeg);
            leftFoot = animator.GetBoneTransform(HumanBodyBones.LeftFoot);
        }
    }

    /// <summary>
    /// Idempotent. Parenting to the head with worldPositionStays false makes the patch follow every
    /// head movement. The first material is kept as leather so its emission can be tinted.
    /// </summary>
    private void EnsurePatch()
    {
        if (patch != null || head == null) return;
        patch = new GameObject("world_eater_patch");
        patch.transform.SetParent(head, false);
        patch.transform.localScale = Vector3.one * HeadUnit;
        patch.AddComponent<MeshFilter>().sharedMesh = WorldEaterArt.PatchMesh;
        var view = patch.AddComponent<MeshRenderer>();
        var materials = WorldEaterArt.PatchMaterials();
        leather = materials[0];
        view.sharedMaterials = materials;
        view.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
    }

    // Plays one kind of effect, with the point and the other object it concerns.
    public void Play(int kind, Vector3 point, ZDOID other)
    {
        // Re-enabled first so the effects started here are animated even if the component had
        // switched itself off.
        enabled = true;
        EnsurePatch();
        // The target is null when other is none, when there is no scene, or when that object is
        // not loaded on this client. The cases that need a target then do nothing.
        var target = other.IsNone() ? null : ZNetScene.instance?.FindInstance(other)?.GetComponent<Character>();
        switch (kind)
        {
            // Starts the wipe; LateUpdate treats the next 0.7 s as wiping.
            case 1:
                wipeStart = Time.time;
                RuneSound.Play(NorseDemigods.Resources.SfxEnchant, transform, 0.7f, 0.9f, 40f);
                break;
            case 2:
                // Any running beam loop is faded before the new one starts, so repeated kind 2
                // calls do not stack sounds.
                beamOn = true;
                RuneSound.FadeOut(beamSound, 0.4f);
                beamSound = RuneSound.Loop(NorseDemigods.Resources.SfxEnergyBeam, transform, 0.8f, 0.8f, 35f);
                break;
            case 3:
                // One mark per ZDOID.
                if (target != null && !marks.ContainsKey(other)) marks[other] = MarkView(target);
                break;
            case 4:
                // The beam flag goes off here; StartTentacles fades the beam sound.
                beamOn = false;
                StartTentacles();
                break;
            case 5:
                if (target != null) arms.Add(NewArm(target));
                break;
            case 13:
                Lash(point);
                break;
            case 6:
                DustCloud.Spawn(point, 2.2f);
                RuneSound.Play(NorseDemigods.Resources.SfxHeavyImpact, point, 0.9f, 0.8f, 40f);
                CameraShake.Add(point, 25f, 0.25f);
                break;
            case 12:
                // Arms already leaving keep their time. Arms on this target start retracting 0.2 s
                // from now and are removed by UpdateArms.
                foreach (var arm in arms)
                    if (target != null && arm.Target == target && arm.Gone < 0f) arm.Gone = Time.time + 0.2f;
                if (marks.TryGetValue(other, out var mark)) { Destroy(mark); marks.Remove(other); }
                break;
            case 7:
                // Ends the beam and tentacle phase. The marks are removed and the arms retract
                // with staggered delays in EndTentacles.
                beamOn = false;
                RuneSound.FadeOut(beamSound, 0.4f);
                beamSound = null;
                EndTentacles();
                break;
            case 8:
                // Starts the rise: the patch lifts aside, the body kneels and the vortex grows,
                // all in LateUpdate.
                rising = true;
                riseStart = Time.time;
                origin = point;
                vortex = Vortex.Spawn(point);
                RuneSound.Play(NorseDemigods.Resources.SfxWaveExplosion, point, 0.9f, 0.7f, 80f);
                hum = RuneSound.Loop(NorseDemigods.Resources.SfxWater, transform, 0.7f, 0.8f, 60f);
                break;
            case 9:
                // The serpent's arrival ends the kneel, because LateUpdate kneels only while
                // serpent is null.
                SetHidden(true);
                serpent = new SerpentView(point);
                Helper.DestroyFx(Helper.SpawnGameObject(NorseDemigods.Resources.FxWaterImpact, point, Quaternion.identity), false, false);
                RuneSound.Play(NorseDemigods.Resources.SfxDeepBlast, point, 1f, 0.6f, 120f);
                RuneSound.Play(NorseDemigods.Resources.SfxDramaticImpact, point, 1f, 0.7f, 120f);
                CameraShake.Add(point, 60f, 1f);
                break;
            case 10:
                // Only flags the serpent; it stays until kind 11 destroys it.
                if (serpent != null) serpent.Retracting = true;
                RuneSound.Play(NorseDemigods.Resources.SfxPullForward, point, 1f, 0.6f, 100f);
                break;
            case 11:
                // Ends the rise. rising goes false, so aside and glow fade out, and the body is
                // shown again.
                serpent?.Destroy();
                serpent = null;
                rising = false;
                SetHidden(false);
                vortex?.Close();
                vortex = null;
                RuneSound.FadeOut(hum, 0.4f);
                hum = null;
                Helper.DestroyFx(Helper.SpawnGameObject(NorseDemigods.Resources.FxWaterImpact, point, Quaternion.identity), false, false);
                break;
        }
    }

    /// <summary>
    /// LateUpdate runs after the Animator has posed the bones, so the turns and aims in Pose
    /// override this frame's animation.
    /// </summary>
    private void LateUpdate()
    {
        float dt = Time.deltaTime;
        float now = Time.time;

        bool wiping = now - wipeStart < 0.7f;
        bool glowing = wiping || beamOn || tentacles || rising;
        // Lights up quickly and fades out over a second.
        glow = Mathf.MoveTowards(glow, glowing ? 1f : 0f, dt * (glowing ? 2.5f : 1f));

        // Only while rising: the patch lifts up and aside, uncovering the eye.
        aside = Mathf.MoveTowards(aside, rising ? 1f : 0f, dt * 3f);

        // Kneel while rising, until the serpent appears.
        float risen = now - riseStart;
        // Example: at the start of a rise, kneel reaches 1 in 0.4 s. Once the serpent appears it
        // drops at 2.5 per second while rising is still true, and after the rise at 1.5 per
        // second.
        kneel = Mathf.MoveTowards(kneel, rising && serpent == null ? 1f : 0f, dt * (rising ? 2.5f : 1.5f));

        // The patch is built only when something needs it.
        if (worn || glowing || rising) EnsurePatch();
        if (patch != null)
        {
            // hidden wins, so the patch disappears together with the body while the serpent is up.
            patch.SetActive((worn || glowing || rising) && !hidden);
            // Rotating about a pivot 0.13 up the head: placing the patch at pivot - lift × pivot
            // keeps the pivot fixed while the rest swings. At aside = 1 the turn is -38° about
            // local z.
            Vector3 pivot = new Vector3(0f, 0.13f, 0f) / HeadUnit;
            Quaternion lift = Quaternion.AngleAxis(-38f * Mathf.SmoothStep(0f, 1f, aside), Vector3.forward);
            patch.transform.localPosition = (pivot - lift * pivot) * HeadUnit;
            patch.transform.localRotation = lift;

            if (leather != null && (glow > 0f || shownGlow != 0f))
            {
                float pulse = 1f + 0.25f * Mathf.Sin(now * 7f);
                // Blends from dim brown to green at 3.5 × intensity, which varies ±25% at 7 rad/s.
                leather.SetColor("_EmissionColor", Color.Lerp(new Color(0.5f, 0.38f, 0.1f), Green * 3.5f * pulse, glow));
                shownGlow = glow;
            }
        }

        UpdateEye(dt);

        // Outside the wipe and kneel, the body offset is restored once and then left alone.
        if (visual != null && (wiping || kneel > 0f))
            Pose(now, wiping, kneel);
        else if (visual != null && visual.localPosition != visualPosition)
            visual.localPosition = visualPosition;

        UpdateBeam();
        UpdateMarks();
        UpdateArms(now, dt);

        // The vortex grows over the first second of the rise.
        if (rising && serpent == null && risen > 0f) vortex?.Grow(Mathf.Clamp01(risen));

        // The serpent follows the head position.
        if (serpent != null) serpent.Update(HeadTarget(), dt);

        // Scan again now and then, so renderers added while hidden get hidden too.
        if (hidden && now >= nextHideScan)
        {
            // Rescans twice a second. Renderers already forced off are skipped, so the list gains
            // no duplicates.
            nextHideScan = now + 0.5f;
            SetHidden(true);
        }

        // Nothing left to show: hide the patch and stop updating.
        if (!worn && !glowing && !rising && serpent == null && arms.Count == 0 && marks.Count == 0 && glow <= 0f && kneel <= 0f)
        {
            if (patch != null) patch.SetActive(false);
            enabled = false;
        }
    }

    // The head position: the local one directly, anyone else's from their synced data.
    private Vector3 HeadTarget()
    {
        // For remote players the head position comes from the ZDO under WorldEater.HeadKey, and it
        // is Vector3.zero when their net view is invalid.
        if (player == Player.m_localPlayer) return WorldEater.HeadPosition;
        var view = KvasirDisguise.nview(player);
        return view != null && view.IsValid() ? view.GetZDO().GetVec3(WorldEater.HeadKey, Vector3.zero) : Vector3.zero;
    }

    // The uncovered eye: a small green pulsing sphere with a light, shown while the patch is lifted aside.
    private void UpdateEye(float dt)
    {
        // Shown once the lift passes 0.3 and the body is visible. The sphere and its light are
        // built once and then only toggled.
        bool show = aside > 0.3f && !hidden && patch != null;
        if (show && eyeBall == null)
        {
            var ball = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            // DestroyImmediate removes the collider in this frame, so the eye never takes part in
            // physics.
            DestroyImmediate(ball.GetComponent<Collider>());
            ball.GetComponent<MeshRenderer>().sharedMaterial = new Material(Combat.LineMaterial) { color = new Color(0.75f, 1f, 0.6f, 1f) };
            eyeBall = ball.transform;
            eyeLight = new GameObject("eye_light").AddComponent<Light>();
            eyeLight.transform.SetParent(eyeBall, false);
            eyeLight.type = LightType.Point;
            eyeLight.color = Green;
            eyeLight.range = 4f;
            eyeLight.shadows = LightShadows.None;
        }

        if (eyeBall == null) return;
        eyeBall.gameObject.SetActive(show);
        if (!show || head == null) return;

        // Placed on the eye relative to the head bone, so it stays on the eye.
        eyeBall.position = head.TransformPoint(EyePatchMesh.Eye * HeadUnit + new Vector3(-0.004f, 0f, 0f) * HeadUnit);
        // The scale pulses between 0.022 and 0.034 at 20 rad/s.
        eyeBall.localScale = Vector3.one * (0.028f + 0.006f * Mathf.Sin(Time.time * 20f));
        // Brightens from 2 to 5 as the kneel goes from 0 to 1.
        eyeLight.intensity = 2f + kneel * 3f;
    }

    // The kneel, weighted in over the animation, and the right hand raised to the eye during the wipe.
    private void Pose(float now, bool wiping, float kneelWeight)
    {
        // All directions are taken from the body's own axes, so the pose follows the player's
        // facing.
        Vector3 up = visual.up;
        Vector3 forward = visual.forward;
        Vector3 right = visual.right;
        if (kneelWeight > 0f)
        {
            // At full kneel the body drops 0.45 m. The thighs point down and slightly forward,
            // spread ±0.12 to the sides, and the shins point back. The arms hang down and out.
            float k = Mathf.SmoothStep(0f, 1f, kneelWeight);
            visual.localPosition = visualPosition + Vector3.down * (0.45f * k);
            PoseMath.Turn(spine, right, 8f, k);
            PoseMath.Turn(chest, right, 6f, k);
            Vector3 thigh = (-up + forward * 0.2f).normalized;
            Vector3 shin = (-forward - up * 0.15f).normalized;
            PoseMath.Aim(rightUpLeg, rightLeg, thigh + right * 0.12f, k);
            PoseMath.Aim(rightLeg, rightFoot, shin, k);
            PoseMath.Aim(leftUpLeg, leftLeg, thigh - right * 0.12f, k);
            PoseMath.Aim(leftLeg, leftFoot, shin, k);
            PoseMath.Aim(rightArm, rightForeArm, -up + right * 0.45f + forward * 0.15f, k);
            PoseMath.Aim(rightForeArm, rightHand, -up + right * 0.3f + forward * 0.35f, k);
            PoseMath.Aim(leftArm, leftForeArm, -up - right * 0.45f + forward * 0.15f, k);
            PoseMath.Aim(leftForeArm, leftHand, -up - right * 0.3f + forward * 0.35f, k);
        }
        if (wiping && rightArm != null && patch != null)
        {
            // t goes from 0 to 1 over 0.7 s, so raised is 0 at both ends and 1 at t = 0.5, which
            // is 0.35 s.
            float t = Mathf.Clamp01((now - wipeStart) / 0.7f);
            // The hand rises and falls back over the swing.
            float raised = Mathf.Sin(t * Mathf.PI);
            Vector3 brow = EyePosition;
            // Three full circles of 2.5 cm radius over the swing, which makes the hand tremble at
            // the brow.
            float mottle = t * Mathf.PI * 6f;
            Vector3 shake = (up * Mathf.Sin(mottle) + right * Mathf.Cos(mottle)) * 0.025f;
            Vector3 target = brow + forward * 0.06f - up * 0.07f + right * 0.04f + shake;
            // Elbow hint out to the right, down and slightly back, so the arm bends outward on its
            // way up.
            Vector3 elbow = rightArm.position + right * 0.35f - up * 0.4f - forward * 0.1f;
            PoseMath.Reach(rightArm, rightForeArm, rightHand, target, elbow, forward, raised);
        }
    }

    // The destructive beam itself: a cone from the eye along the aim, a thin core line inside it and a light at its base.
    private void UpdateBeam()
    {
        // When the beam is off it is only deactivated and reused next time.
        if (!beamOn)
        {
            if (beam != null) beam.SetActive(false);
            return;
        }
        if (beam == null)
        {
            beam = new GameObject("world_eater_beam");
            beam.AddComponent<MeshFilter>().sharedMesh = BeamMesh();
            var view = beam.AddComponent<MeshRenderer>();
            view.sharedMaterial = new Material(Combat.LineMaterial) { color = new Color(Green.r, Green.g, Green.b, 0.2f) };
            view.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            // The core line: a thin laser inside the glow.
            var core = Combat.CreateLine(beam.transform, "core", 2);
            // Local endpoints (0,0,0) to (0,0,1), so the beam's z scale stretches the core to the
            // full 45 m.
            core.useWorldSpace = false;
            core.SetPosition(0, Vector3.zero);
            core.SetPosition(1, Vector3.forward);
            core.startWidth = 0.004f;
            core.endWidth = 0.02f;
            core.startColor = new Color(0.9f, 1f, 0.8f, 0.9f);
            core.endColor = new Color(Green.r, Green.g, Green.b, 0f);

            var light = new GameObject("beam_light").AddComponent<Light>();
            light.transform.SetParent(beam.transform, false);
            light.type = LightType.Point;
            light.color = Green;
            light.range = 6f;
            light.intensity = 2.5f;
            light.shadows = LightShadows.None;
        }
        beam.SetActive(true);
        var dir = BeamDirection;
        // The flicker sits on the radius only, so the beam stays straight.
        float flicker = 1f + 0.06f * Mathf.Sin(Time.time * 31f);
        // Starts 5 cm ahead of the eye along the aim.
        beam.transform.SetPositionAndRotation(EyePosition + dir * 0.05f, Quaternion.LookRotation(dir));
        // flicker ranges 0.94 to 1.06, giving an end radius of about 8.08 to 9.12 m.
        beam.transform.localScale = new Vector3(BeamEndRadius * flicker, BeamEndRadius * flicker, BeamLength);
    }

    private static Mesh BeamMesh()
    {
        // Builds two rings of 25 vertices each; side runs 0 to 24 inclusive, so the seam vertex is
        // doubled. Ring 0 has radius 0.02 at z 0 and alpha 1; ring 1 has radius 1 at z 1 and alpha
        // 0.15.
        if (beamMesh != null) return beamMesh;
        var vertices = new List<Vector3>();
        var colors = new List<Color>();
        var triangles = new List<int>();
        const int Sides = 24;
        for (int ring = 0; ring <= 1; ring++)
            for (int side = 0; side <= Sides; side++)
            {
                float angle = Mathf.PI * 2f * side / Sides;
                float radius = ring == 0 ? 0.02f : 1f;
                vertices.Add(new Vector3(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius, ring));
                colors.Add(new Color(1f, 1f, 1f, ring == 0 ? 1f : 0.15f));
            }
        for (int side = 0; side < Sides; side++)
        {
            // b is the vertex on the far ring matching a. Each quad is written twice with opposite
            // winding, 12 indices in all, so the cone shows from both inside and outside.
            int a = side, b = side + Sides + 1;
            triangles.AddRange(new[] { a, b, a + 1, a + 1, b, b + 1, a, a + 1, b, a + 1, b + 1, b });
        }
        beamMesh = new Mesh { name = "world_eater_beam" };
        beamMesh.SetVertices(vertices);
        beamMesh.SetColors(colors);
        beamMesh.SetTriangles(triangles, 0);
        beamMesh.RecalculateBounds();
        return beamMesh;
    }

    // A green ring on the ground around a marked target.
    private static GameObject MarkView(Character target)
    {
        var mark = new GameObject("world_eater_mark");
        // Parented to the target so it moves with it. Every coordinate below, the height 0.15
        // included, is in the target's local space.
        mark.transform.SetParent(target.transform, false);
        mark.transform.localPosition = Vector3.zero;
        var ring = Combat.CreateLine(mark.transform, "ring", 33);
        // The ring lives in the target's local space, so the world radius max(0.8, 1.5 × target
        // radius) is divided by the target's scale. The 0.01 floor keeps a zero or tiny scale
        // from blowing it up. For example, radius 1 and scale 2 give 1.5 in the world and 0.75
        // locally.
        float radius = Mathf.Max(0.8f, target.GetRadius() * 1.5f) / Mathf.Max(0.01f, target.transform.lossyScale.x);
        ring.useWorldSpace = false;
        // 33 points with a step of 2π/32, so the last point repeats the first and closes the ring.
        for (int point = 0; point < 33; point++)
        {
            float angle = point * Mathf.PI * 2f / 32f;
            ring.SetPosition(point, new Vector3(Mathf.Cos(angle) * radius, 0.15f, Mathf.Sin(angle) * radius));
        }
        ring.startWidth = ring.endWidth = 0.18f;
        ring.startColor = ring.endColor = new Color(Green.r, Green.g, Green.b, 0.9f);

        // A light above the mark.
        var light = new GameObject("mark_light").AddComponent<Light>();
        light.transform.SetParent(mark.transform, false);
        light.transform.localPosition = Vector3.up * 1.2f;
        light.type = LightType.Point;
        light.color = Green;
        light.range = 5f;
        light.intensity = 2.2f;
        light.shadows = LightShadows.None;
        return mark;
    }

    private void UpdateMarks()
    {
        if (marks.Count == 0) return;
        // Marks destroyed along with their target are dropped from the list.
        List<ZDOID> dead = null;
        // Destroyed GameObjects compare equal to null in Unity. Keys are collected first because a
        // Dictionary cannot change while it is being enumerated.
        foreach (var pair in marks)
            if (pair.Value == null) (dead ??= new List<ZDOID>()).Add(pair.Key);
        if (dead != null) foreach (var id in dead) marks.Remove(id);
    }

    // The tentacles come out: a set of free flailing arms, the mist, and the sounds.
    private void StartTentacles()
    {
        tentacles = true;

        // Adds to any arms still present; nothing is cleared first.
        for (int i = 0; i < Flailers; i++) arms.Add(NewArm(null));

        // Built once and parented to the player, but it simulates in world space.
        if (mist == null) mist = Mist(transform);

        RuneSound.FadeOut(beamSound, 0.4f);
        beamSound = null;
        var writhing = RuneSound.Loop(NorseDemigods.Resources.SfxDecay1, transform, 1f, 0.6f, 35f);
        // The coroutine fades the writhing loop 1.2 s later.
        StartCoroutine(FadeLater(writhing, 1.2f));
        RuneSound.Play(NorseDemigods.Resources.SfxWaveExplosion, transform, 0.7f, 1.2f, 40f);
    }

    private static IEnumerator FadeLater(AudioSource source, float delay)
    {
        yield return new WaitForSeconds(delay);
        RuneSound.FadeOut(source, 0.6f);
    }

    private void EndTentacles()
    {
        tentacles = false;
        // They do not all go in the same instant.
        foreach (var arm in arms)
            if (arm.Gone < 0f) arm.Gone = Time.time + Random.Range(0f, 0.25f);
        foreach (var mark in marks.Values)
            if (mark != null) Destroy(mark);
        marks.Clear();
    }

    // One of the free arms that is not already striking strikes at this spot.
    private void Lash(Vector3 point)
    {
        // Free means untargeted, not leaving and not in the middle of a strike. If none is free,
        // the strike is dropped.
        var free = new List<Arm>();
        foreach (var arm in arms)
            if (arm.Target == null && arm.Gone < 0f && Time.time - arm.StrikeStart > StrikeTime) free.Add(arm);
        if (free.Count == 0) return;
        var striker = free[Random.Range(0, free.Count)];
        striker.StrikeAt = point;
        striker.StrikeStart = Time.time;
        // Reset so the impact plays again for this strike.
        striker.Struck = false;
    }

    private Arm NewArm(Character target)
    {
        var line = Combat.CreateLine(null, "world_eater_tentacle", TentaclePoints);

        // The scale material, tiled along the length when it is available.
        var skin = TentacleFx.ScaleMaterial;
        if (skin != null)
        {
            line.sharedMaterial = skin;
            line.textureMode = LineTextureMode.Tile;
            line.textureScale = new Vector2(3f, 1f);
        }
        var gradient = new Gradient();
        gradient.SetKeys(
            new[] { new GradientColorKey(Ghost, 0f), new GradientColorKey(new Color(0.85f, 1f, 0.9f), 1f) },
            new[] { new GradientAlphaKey(0.95f, 0f), new GradientAlphaKey(0.55f, 1f) });
        line.colorGradient = gradient;
        // Tapers to 45% width at 70% of the length and to 5% at the tip.
        line.widthCurve = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(0.7f, 0.45f), new Keyframe(1f, 0.05f));
        line.widthMultiplier = target != null ? 0.6f : Random.Range(0.3f, 0.55f);
        line.numCornerVertices = 2;

        // Flailers fan over the upper hemisphere around a fixed axis; a marked one takes its target.
        var axis = Random.insideUnitCircle.normalized;
        return new Arm
        {
            Line = line,
            Target = target,
            Dir = new Vector3(axis.x, Random.Range(0.1f, 0.9f), axis.y).normalized,
            Phase = Random.Range(0f, 100f),
            Born = Time.time,
            Length = Random.Range(5f, 10f),
        };
    }

    private class Arm
    {
        public LineRenderer Line;
        public Character Target;
        public Vector3 Dir;
        public float Phase;
        public float Born;
        public float Length;
        public Vector3 StrikeAt;
        public bool Struck;
        /// <summary>
        /// -1 means the arm is not leaving; otherwise the time its retraction starts.
        /// </summary>
        public float Gone = -1f;
        /// <summary>
        /// Starts far in the past so no arm is striking when it is born.
        /// </summary>
        public float StrikeStart = -10f;
    }

    // Every arm grows out from behind the chest: a marked one reaches its target, a free one flails about
    // and, when told to strike, hooks up and slams down onto the point.
    private void UpdateArms(float now, float dt)
    {
        if (arms.Count == 0) return;
        Vector3 up = Vector3.up;
        Vector3 back = -transform.forward;
        // The root: a little behind the chest.
        Vector3 grip = (chest != null ? chest.position : transform.position + Vector3.up * 1.3f) + back * 0.25f;
        // Walks backwards so RemoveAt does not skip the next arm.
        for (int i = arms.Count - 1; i >= 0; i--)
        {
            Arm arm = arms[i];
            // Grows 0 to 1 over 0.35 s after Born. After Gone it shrinks over 0.35 s, so at Gone +
            // 0.175 it is halved, and after that the line is destroyed.
            float grow = Mathf.SmoothStep(0f, 1f, (now - arm.Born) / 0.35f);

            if (arm.Gone >= 0f)
            {
                grow *= 1f - Mathf.Clamp01((now - arm.Gone) / 0.35f);
                if (now - arm.Gone > 0.35f) { Destroy(arm.Line.gameObject); arms.RemoveAt(i); continue; }
            }

            float t = now + arm.Phase;
            // The offset depends only on Phase, so each arm keeps its own fixed root about 0.2 m
            // from the grip.
            Vector3 start = grip + new Vector3(Mathf.Sin(arm.Phase) * 0.2f, Mathf.Cos(arm.Phase * 1.3f) * 0.15f, 0f);
            Vector3 end, handle, side, control;

            if (arm.Target != null)
            {
                end = arm.Target.GetCenterPoint();
            }
            else
            {
                // Pitch sways ±35°, and yaw sways ±90° on top of a 40° per second spin. y is then
                // forced to |y| × 0.8 + 0.1, keeping the tip above the root. The reach varies
                // between 75% and 100% of Length.
                Vector3 dir = Quaternion.Euler(Mathf.Sin(t * 1.9f) * 35f, Mathf.Sin(t * 0.7f) * 90f + t * 40f, 0f) * arm.Dir;
                dir.y = Mathf.Abs(dir.y) * 0.8f + 0.1f;
                end = start + dir.normalized * (arm.Length * (0.75f + 0.25f * Mathf.Sin(t * 2.3f)));

                // A strike: the tip swings up to a hook point, slams down onto the target point, holds there,
                // then eases back to flailing. The impact is played once, when the tip lands.
                float lash = now - arm.StrikeStart;
                if (lash < StrikeTime)
                {
                    const float HitTime = 0.32f;
                    // The hook sits 45% of the way toward the target and 5.5 m up. The slam uses
                    // hit², so the tip speeds up into the impact.
                    Vector3 hook = Vector3.Lerp(start, arm.StrikeAt, 0.45f) + up * 5.5f;
                    if (lash < HitTime - 0.14f) end = Vector3.Lerp(end, hook, Mathf.SmoothStep(0f, 1f, lash / (HitTime - 0.14f)));
                    else if (lash < HitTime) { float hit = (lash - (HitTime - 0.14f)) / 0.14f; end = Vector3.Lerp(hook, arm.StrikeAt, hit * hit); }
                    else if (lash < 0.6f) end = arm.StrikeAt;
                    else end = Vector3.Lerp(arm.StrikeAt, end, Mathf.SmoothStep(0f, 1f, (lash - 0.6f) / 0.25f));

                    // Struck keeps the impact to one play per strike across frames.
                    if (lash >= HitTime && !arm.Struck)
                    {
                        arm.Struck = true;
                        DustCloud.Spawn(arm.StrikeAt, 1.3f);
                        RuneSound.Play(NorseDemigods.Resources.SfxHeavyImpact, arm.StrikeAt, 0.5f, 1.15f, 40f);
                        CameraShake.Add(arm.StrikeAt, 12f, 0.12f);
                    }
                }
            }

            // Scaling the tip by grow makes arms extend from the root and draw back into it.
            end = Vector3.Lerp(start, end, grow);

            // A cubic curve: up and back out of the root, swaying to the side, then arching over toward the end.
            side = Vector3.Cross(end - start, up).normalized;
            handle = start + up * 1.6f + back * 1.2f + side * Mathf.Sin(t * 1.3f) * 1.5f;
            control = Vector3.Lerp(start, end, 0.65f) + up * (2.2f + Mathf.Sin(t * 2.1f)) + side * Mathf.Cos(t * 1.7f) * 1.2f;
            for (int point = 0; point < TentaclePoints; point++)
            {
                float u = point / (float)(TentaclePoints - 1);
                float inv = 1f - u;
                // A cubic Bézier: point 0 is start, point 21 is end, and handle and control bend
                // it.
                arm.Line.SetPosition(point, inv * inv * inv * start + 3f * inv * inv * u * handle + 3f * inv * u * u * control + u * u * u * end);
            }

            // Once an arm is 30% grown, each arm has a 60% chance per frame to emit one puff at a
            // random spot on the same curve.
            if (mist != null && grow > 0.3f && Random.value < 0.6f)
            {
                float u = Random.value;
                float inv = 1f - u;
                Vector3 p = inv * inv * inv * start + 3f * inv * inv * u * handle + 3f * inv * u * u * control + u * u * u * end;
                mist.Emit(new ParticleSystem.EmitParams
                {
                    position = p + Random.insideUnitSphere * 0.4f,
                    velocity = Random.insideUnitSphere * 0.6f + Vector3.up * 0.3f,
                    startLifetime = Random.Range(1f, 1.8f),
                    startSize = Random.Range(1.4f, 3.2f),
                    startColor = new Color(Ghost.r, Ghost.g, Ghost.b, 0.16f),
                    applyShapeToPosition = false,
                }, 1);
            }
        }
    }

    // A world-space puff system that only emits on demand.
    private static ParticleSystem Mist(Transform parent)
    {
        var go = new GameObject("world_eater_mist");
        go.transform.SetParent(parent, false);
        var system = go.AddComponent<ParticleSystem>();
        // Stopped and cleared before it is configured. With emission off, only the Emit calls in
        // UpdateArms spawn puffs.
        system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = system.main;
        // World space keeps puffs where they were emitted while the player moves on.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.maxParticles = 600;
        main.playOnAwake = false;
        var emission = system.emission;
        emission.enabled = false;
        var shape = system.shape;
        shape.enabled = false;
        var size = system.sizeOverLifetime;
        size.enabled = true;
        // Puffs grow from 0.6 to 1.4 times their size and fade in by a quarter of their life, then
        // out.
        size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 0.6f), new Keyframe(1f, 1.4f)));
        var color = system.colorOverLifetime;
        color.enabled = true;
        var gradient = new Gradient();
        gradient.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.25f), new GradientAlphaKey(0f, 1f) });
        color.color = new ParticleSystem.MinMaxGradient(gradient);
        var view = go.GetComponent<ParticleSystemRenderer>();
        view.sharedMaterial = DustCloud.PuffMaterial;
        view.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        view.receiveShadows = false;
        // Play is still needed so the emitted particles simulate.
        system.Play();
        return system;
    }

    // Hides the player's own body while the serpent is up, and restores exactly what was hidden.
    private void SetHidden(bool hide)
    {
        // Unhiding restores the list even when visual is null.
        if (!hide)
        {
            foreach (var renderer in hiddenRenderers) if (renderer != null) renderer.forceRenderingOff = false;
            hiddenRenderers.Clear();
            hidden = false;
            return;
        }
        hidden = true;
        if (visual == null) return;
        // Includes inactive children. Renderers already off are skipped, so only this component's
        // changes are recorded.
        foreach (var renderer in visual.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer.forceRenderingOff) continue;
            renderer.forceRenderingOff = true;
            hiddenRenderers.Add(renderer);
        }
    }

    private void OnDestroy()
    {
        // The beam and the eye are created without a parent and marks hang under their targets, so
        // they would outlive this component without being destroyed here.
        SetHidden(false);
        foreach (var arm in arms) if (arm.Line != null) Destroy(arm.Line.gameObject);
        foreach (var mark in marks.Values) if (mark != null) Destroy(mark);
        serpent?.Destroy();
        vortex?.Close();
        if (beam != null) Destroy(beam);
        if (eyeBall != null) Destroy(eyeBall.gameObject);
        if (patch != null) Destroy(patch);
        if (visual != null) visual.localPosition = visualPosition;
    }
}
