using HarmonyLib;
using NorseDemigods;
using UnityEngine;
using UnityEngine.Rendering;
using Resources = NorseDemigods.Resources;

namespace LoreAccurateDemigods;

// Drives the Air Hug's body poses on top of the animation.
[DefaultExecutionOrder(10003)]
internal class ThorHugPose : MonoBehaviour
{
    public static ThorHugPose Get(Player player)
    {
        var pose = player.GetComponent<ThorHugPose>();
        // The existing pose is reused, so a player has at most one from this call.
        return pose != null ? pose : player.gameObject.AddComponent<ThorHugPose>();
    }
    /// <summary>
    /// Reads VisEquipment's private right-hand item instance.
    /// </summary>
    static readonly AccessTools.FieldRef<VisEquipment, GameObject> rightItemInstance = AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_rightItemInstance");

    int kind = -1;
    float previewTime = -1f;  // a preview holds a pose where nothing else times it out
    const float FlyTilt = 78f;           // how far forward he leans while flying
    VisEquipment vis;
    GameObject weaponInstance;                   // the weapon it was measured for, so a different weapon is measured again
    Vector3 weaponAxis;                          // the weapon's long axis in its own space, pointing away from the grip
    Vector3 weaponSide;                          // the weapon's thinnest axis in its own space
    float weaponSideSign;
    float weaponReach;                           // how far the weapon reaches past the hand

    Transform leftFoot, leftToes, rightFoot, rightToes;
    Transform visual;                            // the visual body the rotations below are applied to
    Quaternion visualRotation;                   // its rotation and position in the animation, restored when the pose ends
    Vector3 visualPosition;
    Transform spine, chest, neck, leftArm, leftForeArm, leftHand, rightArm, rightForeArm, rightHand;
    Transform leftUpLeg, leftLeg, rightUpLeg, rightLeg;
    Character target;                            // who he reaches for in the lunge, hold and flight
    float started, weight;
    AudioSource wind;

    // The finisher is keyframed in the skeleton's own frame, so the throw is the same whichever way he is standing.
    const float FinisherEnd = 2.3f;
    static readonly Vector2[] KeyYaw =   // (time, degrees of yaw)
    {
        new(0f, 0f), new(0.3f, 0f), new(0.5f, 35f), new(0.7f, 125f), new(0.9f, 235f),
        new(1.05f, 315f), new(1.15f, 350f),
        new(1.3f, 372f),
        new(1.55f, 360f),
        new(FinisherEnd, 360f),
    };
    static readonly Vector2[] KeyTilt =  // (time, degrees of forward tilt)
    {
        new(0f, 78f), new(0.3f, 8f), new(0.6f, 5f), new(0.95f, 5f),
        new(1.15f, -5f), new(1.3f, -6f), new(1.6f, 0f), new(1.9f, 6f), new(FinisherEnd, 4f),
    };
    static readonly Vector2[] KeyChest =  // (time, degrees the chest bends)
    {
        new(0f, 0f), new(0.3f, -3f), new(0.6f, 4f), new(0.95f, 4f),
        new(1.15f, -6f), new(1.45f, -4f), new(1.8f, 4f), new(FinisherEnd, 3f),
    };
    static readonly Vector2[] KeyNeck =
    {
        new(0f, -30f), new(0.3f, -6f), new(0.95f, -4f),
        new(1.15f, -10f), new(1.45f, -5f), new(1.8f, 5f), new(FinisherEnd, 4f),
    };
    static readonly Vector2[] KeyFollow =   // how much the left arm is flung, early in the finisher
    {
        new(0f, 1f), new(0.2f, 1f), new(0.32f, 0f),
    };
    static readonly Vector2[] KeyJoin =     // left hand gripping the end of the weapon
    {
        new(0f, 0f), new(0.2f, 0f), new(0.36f, 1f), new(1.5f, 1f), new(1.8f, 0f),
    };
    static readonly Vector2[] KeyFeet =  // how far the feet follow the shins
    {
        new(0f, 1f), new(1.6f, 1f), new(2.1f, 0.3f),
    };
    static readonly Vector2[] KeyEnv =   // how much of the finisher is applied, easing out at its end
    {
        new(0f, 1f), new(1.8f, 1f), new(FinisherEnd, 0f),
    };
    static readonly Vector4[] KeyHand =  // (time, hand point from the shoulders in metres)
    {
        new(0f, 0.25f, 0.58f, 0.06f),
        new(0.25f, 0.08f, 0.05f, 0.42f),
        new(0.45f, -0.3f, -0.34f, 0.25f),
        new(0.95f, -0.32f, -0.38f, 0.22f), new(1.08f, -0.25f, -0.25f, 0.45f),
        new(1.15f, -0.05f, -0.05f, 0.6f),
        new(1.3f, 0.25f, 0.3f, 0.45f), new(1.45f, 0.35f, 0.45f, 0.15f), new(1.7f, 0.35f, 0f, 0.3f),
        new(1.95f, 0.32f, -0.25f, 0.25f), new(FinisherEnd, 0.3f, -0.3f, 0.2f),
    };
    static readonly Vector4[] KeyHead =  // (time, local direction of the weapon's head)
    {
        new(0f, 0f, 0.98f, 0.21f),
        new(0.25f, -0.8f, 0.45f, -0.1f), new(0.45f, -0.85f, -0.1f, 0.12f),
        new(0.95f, -0.85f, -0.05f, 0.2f), new(1.08f, -0.75f, 0.2f, 0.6f), new(1.15f, 0.3f, 0.45f, 0.85f),
        new(1.3f, 0.75f, 0.6f, -0.1f), new(1.45f, 0.6f, 0.5f, -0.6f), new(1.7f, 0.45f, 0.5f, 0.6f),
        new(1.95f, 0.2f, 0.45f, 0.85f), new(FinisherEnd, 0.2f, 0.4f, 0.9f),
    };
    static readonly Vector4[] KeySide =  // (time, local side direction of the weapon)
    {
        new(0f, 1, 0, 0), new(0.1f, -0.3f, 0, 1),
        new(0.3f, 0, 0.6f, 0.8f), new(0.45f, 0, 1, 0), new(FinisherEnd, 0, 1, 0),
    };
    static readonly Vector4[] KeyFling =  // (time, local direction the left arm is flung)
    {
        new(0f, -0.3f, -0.85f, -0.3f), new(0.1f, -0.35f, -0.55f, 0.75f),
        new(0.2f, -0.2f, 0.35f, 0.95f), new(0.32f, -0.15f, 0.6f, 0.8f),
    };
    static readonly Vector4[] KeyLeftThigh =  // (time, local direction down the thigh)
    {
        new(0f, -0.1f, -1, 0), new(0.3f, -0.08f, -1, 0.3f), new(0.6f, -0.1f, -1, 0.3f), new(1.05f, -0.15f, -1, 0.3f),
        new(1.3f, -0.05f, -1, 0.35f),
        new(1.7f, -0.12f, -1, 0.3f), new(FinisherEnd, -0.15f, -1, 0.45f),
    };
    static readonly Vector4[] KeyLeftShin =    // (time, local direction down the shin)
    {
        new(0f, -0.06f, -1, 0), new(0.3f, -0.05f, -1, -0.4f), new(0.6f, -0.12f, -1, -0.4f), new(1.05f, -0.15f, -1, -0.35f),
        new(1.3f, -0.02f, -1, -0.45f),
        new(1.7f, -0.06f, -1, -0.35f), new(FinisherEnd, -0.08f, -1, -0.2f),
    };
    static readonly Vector4[] KeyRightThigh =
    {
        new(0f, 0.12f, -1, 0.2f), new(0.3f, 0.08f, -1, 0.15f), new(0.6f, 0.05f, -1, 0.15f), new(1.05f, 0, -1, 0.12f),
        new(1.3f, 0.08f, -1, 0.2f),
        new(1.7f, 0.12f, -1, 0.3f), new(FinisherEnd, 0.15f, -1, 0.4f),
    };
    static readonly Vector4[] KeyRightShin =
    {
        new(0f, 0.05f, -0.35f, -0.95f), new(0.3f, 0.05f, -1, -0.6f), new(0.6f, -0.02f, -1, -0.6f), new(1.05f, -0.05f, -1, -0.55f),
        new(1.3f, 0.05f, -1, -0.6f),
        new(1.7f, 0.06f, -1, -0.4f), new(FinisherEnd, 0.08f, -1, -0.2f),
    };

    void Awake()
    {
        GameObject visualObject = GetComponent<Player>().GetVisual();
        visual = visualObject != null ? visualObject.transform : null;
        // The visual's transform is captured once, here. Every pose is built on this captured
        // transform and restores it when the pose ends.
        if (visual) { visualRotation = visual.localRotation; visualPosition = visual.localPosition; }
        Animator animator = visualObject != null ? visualObject.GetComponentInChildren<Animator>() : null;
        if (animator && animator.isHuman)
        {
            spine = animator.GetBoneTransform(HumanBodyBones.Spine);
            chest = animator.GetBoneTransform(HumanBodyBones.Chest);
            neck = animator.GetBoneTransform(HumanBodyBones.Neck);
            leftArm = animator.GetBoneTransform(HumanBodyBones.LeftUpperArm);
            leftForeArm = animator.GetBoneTransform(HumanBodyBones.LeftLowerArm);
            leftHand = animator.GetBoneTransform(HumanBodyBones.LeftHand);
            rightArm = animator.GetBoneTransform(HumanBodyBones.RightUpperArm);
            rightForeArm = animator.GetBoneTransform(HumanBodyBones.RightLowerArm);
            rightHand = animator.GetBoneTransform(HumanBodyBones.RightHand);
            leftUpLeg = animator.GetBoneTransform(HumanBodyBones.LeftUpperLeg);
            leftLeg = animator.GetBoneTransform(HumanBodyBones.LeftLowerLeg);
            rightUpLeg = animator.GetBoneTransform(HumanBodyBones.RightUpperLeg);
            rightLeg = animator.GetBoneTransform(HumanBodyBones.RightLowerLeg);
            leftFoot = animator.GetBoneTransform(HumanBodyBones.LeftFoot);
            leftToes = animator.GetBoneTransform(HumanBodyBones.LeftToes);
            rightFoot = animator.GetBoneTransform(HumanBodyBones.RightFoot);
            rightToes = animator.GetBoneTransform(HumanBodyBones.RightToes);
        }
        vis = GetComponent<VisEquipment>();
    }

    // Turns the right hand so the held weapon's long axis points along the given direction.
    void AlignWeapon(Vector3 dir)
    {
        var instance = vis != null ? rightItemInstance(vis) : null;
        if (instance == null || !rightHand) return;
        // The weapon is measured only when a different instance is held. The cached axis, side and
        // reach are reused until then.
        if (instance != weaponInstance) { weaponInstance = instance; weaponAxis = MeasureAxis(instance.transform, rightHand.position, out weaponReach, out weaponSide); }
        // A zero axis means no visible mesh was found, so the hand is left as animated.
        if (weaponAxis == Vector3.zero) return;
        Vector3 axis = instance.transform.TransformDirection(weaponAxis);
        rightHand.rotation = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(axis, dir), weight) * rightHand.rotation;
    }

    // The same, with the weapon's flat side also turned toward the given side.
    void AlignWeapon(Vector3 dir, Vector3 side)
    {
        var instance = vis != null ? rightItemInstance(vis) : null;
        if (instance == null || !rightHand) return;
        if (instance != weaponInstance) { weaponInstance = instance; weaponAxis = MeasureAxis(instance.transform, rightHand.position, out weaponReach, out weaponSide); }
        if (weaponAxis == Vector3.zero || dir.sqrMagnitude < 0.0001f) return;
        Vector3 axis = instance.transform.TransformDirection(weaponAxis);
        Vector3 flat = instance.transform.TransformDirection(weaponSide);
        // The sign is picked once, after Play resets it. It takes whichever flat face already lies
        // nearer the wanted side, so the weapon doesn't flip half a turn about its own axis.
        if (weaponSideSign == 0f) weaponSideSign = Vector3.Dot(flat, side) >= 0f ? 1f : -1f;
        Quaternion current = Quaternion.LookRotation(axis, flat * weaponSideSign);
        Quaternion wanted = Quaternion.LookRotation(dir, side);
        // The correction runs from the current frame to the wanted frame and is scaled by weight,
        // then applied in world space over the animated hand.
        rightHand.rotation = Quaternion.Slerp(Quaternion.identity, wanted * Quaternion.Inverse(current), weight) * rightHand.rotation;
    }

    // The weapon's long axis in its own space, pointing away from the grip, from the bounds of its visible meshes,
    // with how far it reaches past the grip and its thinnest axis.
    static Vector3 MeasureAxis(Transform root, Vector3 grip, out float reach, out Vector3 side)
    {
        reach = 0f;
        side = Vector3.zero;
        Bounds bounds = default;
        bool any = false;
        Matrix4x4 toRoot = root.worldToLocalMatrix;
        foreach (var filter in root.GetComponentsInChildren<MeshFilter>())
        {
            var meshRenderer = filter.GetComponent<MeshRenderer>();
            if (filter.sharedMesh == null || meshRenderer == null || !meshRenderer.enabled || !filter.gameObject.activeInHierarchy) continue;
            Bounds mesh = filter.sharedMesh.bounds;
            // Each corner goes from mesh space through world space into the root's space, so
            // rotated or scaled child meshes still give bounds in the weapon's own frame.
            Matrix4x4 toLocal = toRoot * filter.transform.localToWorldMatrix;
            for (int corner = 0; corner < 8; corner++)
            {
                // Bits 0, 1 and 2 of the corner index choose the sign on x, y and z, giving all
                // eight corners of the mesh box.
                Vector3 local = mesh.center + Vector3.Scale(mesh.extents, new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1));
                Vector3 point = toLocal.MultiplyPoint3x4(local);
                if (!any) { bounds = new Bounds(point, Vector3.zero); any = true; }
                else bounds.Encapsulate(point);
            }
        }
        if (!any) return Vector3.zero;
        Vector3 size = bounds.size;
        // On a tie, x wins over y and y over z. The same order applies to the thinnest axis below.
        Vector3 longest = size.x >= size.y && size.x >= size.z ? Vector3.right : size.y >= size.z ? Vector3.up : Vector3.forward;
        side = size.x <= size.y && size.x <= size.z ? Vector3.right : size.y <= size.z ? Vector3.up : Vector3.forward;
        Vector3 gripLocal = root.InverseTransformPoint(grip);
        // The sign is chosen so the axis points from the grip toward the middle of the weapon.
        Vector3 axis = Vector3.Dot(bounds.center - gripLocal, longest) >= 0f ? longest : -longest;
        // This is the grip's distance to the far end: the centre's offset along the axis plus the
        // half-size along it. For example, a centre 0.5 ahead with a 0.4 extent gives 0.9.
        float length = Vector3.Dot(bounds.center - gripLocal, axis) + Vector3.Dot(bounds.extents, new Vector3(Mathf.Abs(axis.x), Mathf.Abs(axis.y), Mathf.Abs(axis.z)));
        // Only the x scale is read, so the scale is taken as uniform. A 0.9 m length at scale 1
        // reaches 0.828 m, and never less than 0.2 m.
        reach = Mathf.Max(0.2f, length * 0.92f * root.lossyScale.x);
        return axis;
    }

    public void Preview(int newKind, float time) { previewTime = time; kind = newKind; target = null; enabled = true; }

    public void Play(int newKind, Character newTarget)
    {
        previewTime = -1f;
        int before = kind;
        kind = newKind;
        // Passing no target keeps the current one. Only a lunge or a let-go replaces it, with null
        // in the case of a let-go.
        if (newTarget != null || newKind is 0 or 4) target = newTarget;
        started = Time.time;
        enabled = true;
        switch (newKind)
        {
            case 4:  // the lunge, with the dash sound as his hand meets the target
                RuneSound.Play(Resources.SfxPullForward, transform, 0.6f, 0.9f, 40f);
                // LungeSound checks the kind, so a lunge replaced within 0.4 s stays silent.
                Invoke(nameof(LungeSound), 0.4f);
                break;
            case 5:  // a missed lunge
                RuneSound.Play(Resources.SfxWoosh2, transform, 0.6f, 0.8f, 40f);
                break;
            case 1:  // the hold
                PrefabVisuals.Debris("sfx_unarmed_hit", transform.position + Vector3.up * 1.3f, Quaternion.identity, Vector3.one, 3f);
                PrefabVisuals.Debris("sfx_club_hit", transform.position + Vector3.up * 1.3f, Quaternion.identity, Vector3.one, 3f);
                CameraShake.Add(transform.position, 12f, 0.2f);
                break;
            case 2:  // the flight, with the wind it rides on
                RuneSound.Play(Resources.SfxWoosh4, transform, 0.9f, 0.85f, 40f);
                RuneSound.Play(Resources.SfxBirdsFlapping, transform, 0.7f, 0.75f, 40f);
                // Any earlier wind loop fades before a new one starts, so repeated flights don't
                // stack.
                RuneSound.FadeOut(wind, 0.1f);
                wind = RuneSound.Loop(Resources.SfxWind, transform, 0.55f, 1.15f, 35f);
                break;
            case 6:  // the finisher from a standstill, blended in from the pose it starts from
                RuneSound.Play(Resources.SfxWoosh1, transform, 0.8f, 1.1f, 40f);
                TakeSnapshot();
                weaponSideSign = 0f;
                break;
            case 3:  // the spin throw: the wind stops, and the impact lands half a second in
                RuneSound.FadeOut(wind, 0.3f);
                // Cleared so that later fades and OnDestroy don't reach for this loop.
                wind = null;
                RuneSound.Play(Resources.SfxWhirlwind, transform, 0.7f, 1.3f, 40f);
                RuneSound.Play(Resources.SfxWoosh5, transform, 0.9f, 0.7f, 40f);   // the swing's own rush, under the whirlwind
                StartWeaponTrail();
                // The impact is scheduled whatever happens next, so it fires even if the pose
                // changes within half a second.
                Invoke(nameof(StrikeImpact), 0.5f);
                break;
            case 0: // let go
                RuneSound.FadeOut(wind, 0.3f);
                wind = null;
                // The release sound plays only when letting go straight from the hold.
                if (before == 1) RuneSound.Play(Resources.SfxWoosh1, transform, 0.5f, 1f, 40f);
                break;
        }
    }

    // The finisher's impact: a stack of impact sounds, a camera shake, a shock ring, and the target sent tumbling.
    void StrikeImpact()
    {
        // With no target, the impact sits 1.5 m ahead of him and 2 m up.
        Vector3 at = target ? target.GetCenterPoint() : transform.position + transform.forward * 1.5f + Vector3.up * 2f;
        RuneSound.Play(Resources.SfxThunderImpact, at, 1f, 0.9f, 60f);
        RuneSound.Play(Resources.SfxHeavyImpact, at, 1f, 0.8f, 50f);
        RuneSound.Play(Resources.SfxDramaticImpact, at, 0.8f, 1f, 50f);
        CameraShake.Add(at, 25f, 0.45f);

        ShockRing.Spawn(at, 4f);

        // A target already tumbling isn't launched a second time.
        if (target != null && !target.IsDead() && target.GetComponent<TumbleFx>() == null)
            target.gameObject.AddComponent<TumbleFx>().Launch(1f);
    }

    // A short additive trail from the weapon's tip for the swing.
    void StartWeaponTrail()
    {
        var instance = vis != null ? rightItemInstance(vis) : null;
        if (instance == null || !rightHand || Combat.LineMaterial == null) return;
        if (instance != weaponInstance) { weaponInstance = instance; weaponAxis = MeasureAxis(instance.transform, rightHand.position, out weaponReach, out weaponSide); }
        var go = new GameObject("thor_swing_trail");
        go.transform.SetParent(instance.transform, false);
        // The trail starts at the weapon's measured tip and is parented to the weapon so it
        // follows the swing.
        go.transform.position = rightHand.position + instance.transform.TransformDirection(weaponAxis) * weaponReach;
        var trail = go.AddComponent<TrailRenderer>();
        trail.sharedMaterial = Combat.LineMaterial;
        // The trail keeps 0.22 s of its path.
        trail.time = 0.22f;
        trail.startWidth = 0.45f;
        trail.endWidth = 0f;
        trail.minVertexDistance = 0.05f;
        trail.shadowCastingMode = ShadowCastingMode.Off;
        Gradient gradient = new Gradient();
        gradient.SetKeys(
            new[] { new GradientColorKey(new Color(0.85f, 0.95f, 1f), 0f), new GradientColorKey(new Color(0.35f, 0.6f, 1f), 1f) },
            new[] { new GradientAlphaKey(0.85f, 0f), new GradientAlphaKey(0f, 1f) });
        trail.colorGradient = gradient;
        // The trail object is removed 0.95 s after the swing starts.
        Destroy(go, 0.95f);
    }

    // Partway through the lunge, as his hand meets the target.
    void LungeSound() { if (kind == 4) RuneSound.Play(Resources.SfxDash1, transform, 0.9f, 1f, 40f); }

    bool Active(float t)
    {
        // In a preview every kind except "let go" stays active indefinitely.
        if (previewTime >= 0f) return kind != 0;
        switch (kind)
        {
            case 4:
                return t < 1.25f;
            case 5:
                return t < 0.8f;
            case 1:
                return true;       // holds for as long as the hold does
            case 2:
                return true;       // holds until the spin takes over
            case 6:
                return true;
            case 3:
                // After the flight, tau starts at 0.65, so the throw stays active for 2.3 - 0.65 =
                // 1.65 s.
                return FinisherTime(t) < FinisherEnd;
            default:
                return false;
        }
    }

    // Runs after the Animator, so the pose is layered over the animated bones.
    void LateUpdate()
    {
        float dt = Time.deltaTime;
        // A preview freezes the clock at the given time.
        float time = previewTime >= 0f ? previewTime : Time.time - started;
        bool active = Active(time);
        float easeOut = kind == 5 ? 2f : 7f;
        // The weight fades in at 9 per second, reaching full in about 0.11 s. It fades out in
        // about 0.14 s, or over 0.5 s after a miss.
        weight = Mathf.MoveTowards(weight, active ? 1f : 0f, dt * (active ? 9f : easeOut));
        // The visual is restored and the component disabled only once the weight is fully gone and
        // no pose is active.
        if (weight <= 0f && !active)
        {
            // Put the visual back as it was, since this pose is only ever layered over it
            if (visual) { visual.localRotation = visualRotation; visual.localPosition = visualPosition; }
            enabled = false;
            return;
        }

        Vector3 up = Vector3.up, fwd = transform.forward, right = transform.right;

        float tilt;
        float yaw = 0f;
        float rise = 0f, lift = 1f;
        switch (kind)
        {
            case 4:
                // The lunge leans 7° over its first 0.4 s, then 13° by 0.6 s.
                tilt = time < 0.4f ? Mathf.Lerp(0f, 7f, time / 0.4f) : Mathf.Lerp(7f, 13f, Mathf.Clamp01((time - 0.4f) / 0.2f));
                rise = 0.05f * Mathf.Clamp01(time / 0.4f);
                break;
            case 5:
                tilt = Mathf.Lerp(13f, 0f, Mathf.Clamp01(time / 0.45f));
                break;
            case 1:
                tilt = -16f;
                lift = 0.1f;
                break;
            case 2:
                // Easing up through the start, so the lean is a drag rather than a snap
                tilt = time < 0.65f ? Mathf.Lerp(-16f, FlyTilt, Mathf.SmoothStep(0f, 1f, time / 0.65f)) : FlyTilt;
                break;
            case 3:
            case 6:
                // The body's turn and lean follow the finisher's keys, eased out by its envelope
                float tau = FinisherTime(time);
                float env = Curve(KeyEnv, tau);
                // DeltaAngle folds the keyed yaw into -180..180, so 372 becomes 12 and 360 becomes
                // 0. The body therefore ends facing where it started.
                yaw = Mathf.DeltaAngle(0f, Curve(KeyYaw, tau)) * env;
                tilt = Curve(KeyTilt, tau) * env;
                break;
            default:
                tilt = 0f;
                break;
        }

        if (visual)
        {
            // The yaw is applied first and the tilt second, so the lean is about the
            // already-turned right axis.
            Quaternion add = Quaternion.AngleAxis(Mathf.DeltaAngle(0f, yaw) * weight, Vector3.up) * Quaternion.AngleAxis(tilt * weight, Vector3.right);
            visual.localRotation = visualRotation * add;
            Vector3 point = Vector3.up * lift;  // the pivot the visual turns about
            // The visual turns about a pivot `lift` metres up its own axis rather than about its
            // origin. The hold pivots 0.1 m up, near the feet, and every other kind pivots 1 m up.
            // Only the lunge sinks, by up to 0.05 m.
            visual.localPosition = visualPosition + visualRotation * (point - add * point) - Vector3.up * rise * weight;
        }
        // Limb directions are read from the tilted visual, so every pose below leans with the
        // body.
        up = visual ? visual.up : Vector3.up;
        fwd = visual ? visual.forward : transform.forward;
        right = visual ? visual.right : transform.right;

        switch (kind)
        {
            case 4:
                PoseLunge(time, up, fwd, right);
                break;
            case 5:
                PoseMiss(time, up, fwd, right);
                break;
            case 1:
                PoseHold(up, fwd, right);
                break;
            case 2:
                PoseFly(time, up, fwd, right);
                break;
            case 3:
            case 6:
                // The finisher, eased out by its envelope
                float tau = FinisherTime(time);
                // The envelope scales the weight only while the finisher is posed, then the weight
                // goes back to the value the fade-in controls.
                float saved = weight;
                weight *= Curve(KeyEnv, tau);
                PoseFinisher(tau);
                weight = saved;
                BlendFromSnapshot(tau);
                break;
        }
    }

    // The lunge: the arms reach out and close in, the legs brace, and the chest and neck turn.
    void PoseLunge(float t, Vector3 up, Vector3 fwd, Vector3 right)
    {
        // The arms reach within 0.28 s and pull in by 0.4 s, then the hands join between 0.4 and
        // 0.7 s.
        float reach = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / 0.28f));
        float pull = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / 0.4f));
        float join = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - 0.4f) / 0.3f));

        Vector3 tucked = -right + fwd * 0.1f + up * 0.05f;
        Vector3 toHug = right + fwd * 0.1f + up * 0.05f;
        Vector3 pinned = fwd - right * 0.45f + up * 0.08f;
        Vector3 spread = fwd + right * 0.45f + up * 0.08f;
        // The forearms cross in front of him
        Vector3 homeBack = fwd + right * 0.35f;
        Vector3 homeFront = fwd - right * 0.35f;

        Vector3 leftDir = Vector3.Slerp(Vector3.Slerp(-up - right * 0.15f, tucked, pull), pinned, join);
        Vector3 rightDir = Vector3.Slerp(Vector3.Slerp(-up + right * 0.15f, toHug, pull), spread, join);
        Vector3 leftHoldDir = Vector3.Slerp(Vector3.Slerp(-up - right * 0.15f, tucked + fwd * 0.6f, pull), homeBack, join);
        Vector3 rightHoldDir = Vector3.Slerp(Vector3.Slerp(-up + right * 0.15f, toHug + fwd * 0.6f, pull), homeFront, join);

        Aim(leftArm, leftForeArm, leftDir);
        Aim(leftForeArm, leftHand, leftHoldDir);
        Aim(rightArm, rightForeArm, rightDir);
        Aim(rightForeArm, rightHand, rightHoldDir);

        // Legs brace during the reach
        Aim(rightUpLeg, rightLeg, -up + fwd * (0.45f * reach) + right * 0.05f);
        Aim(rightLeg, null, -up + fwd * (0.05f * reach));
        Aim(leftUpLeg, leftLeg, -up - fwd * (0.2f * reach) - right * 0.05f);
        Aim(leftLeg, null, -up - fwd * (0.3f * reach + 0.15f * join));

        Bend(chest, right, 4f * pull);
        Bend(neck, right, -6f * pull);
    }

    // The lunge missed, so his arms close on nothing and his legs settle back under him.
    void PoseMiss(float t, Vector3 up, Vector3 fwd, Vector3 right)
    {
        float push = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / 0.12f));
        Vector3 offLeft = fwd - right * 0.45f;                                  // both arms out to their own sides
        Vector3 offRight = fwd + right * 0.45f;
        Aim(leftArm, leftForeArm, Vector3.Slerp(offLeft, fwd * 0.85f - right * 0.15f - up * 0.1f, push));
        Aim(leftForeArm, leftHand, Vector3.Slerp(offLeft, right * 0.85f + fwd * 0.3f, push));
        Aim(rightArm, rightForeArm, Vector3.Slerp(offRight, fwd * 0.85f + right * 0.15f - up * 0.1f, push));
        Aim(rightForeArm, rightHand, Vector3.Slerp(offRight, -right * 0.85f + fwd * 0.3f, push));

        float settle = Mathf.Clamp01(t / 0.8f);
        Aim(rightUpLeg, rightLeg, -up + fwd * Mathf.Lerp(0.45f, 0.05f, settle));
        Aim(leftUpLeg, leftLeg, -up - fwd * Mathf.Lerp(0.2f, 0.05f, settle));
    }

    // The hold: both arms wrapped round the target, the feet apart.
    void PoseHold(Vector3 up, Vector3 fwd, Vector3 right)
    {
        GetTarget(out Vector3 centre, out float radius);
        // The arms ring the target 0.02 m outside its radius.
        float ringRadius = radius + 0.02f;
        Vector3 leftHome = centre - right * (ringRadius + 0.12f) - fwd * (ringRadius * 0.35f);
        Vector3 rightHome = centre + right * (ringRadius + 0.12f) - fwd * (ringRadius * 0.35f);
        Vector3 leftGrip = centre + fwd * (ringRadius * 0.75f) + right * 0.15f;
        Vector3 rightGrip = centre + fwd * (ringRadius * 0.75f) - right * 0.15f - up * 0.06f;  // the right hand hangs slightly lower

        AimAt(leftArm, leftForeArm, leftHome);
        AimAt(leftForeArm, leftHand, leftGrip);
        AimAt(rightArm, rightForeArm, rightHome);
        AimAt(rightForeArm, rightHand, rightGrip);

        // The stance wider to take the weight
        Aim(leftUpLeg, leftLeg, -up - right * 0.35f + fwd * 0.15f);
        Aim(leftLeg, null, -up - right * 0.1f);
        Aim(rightUpLeg, rightLeg, -up + right * 0.35f - fwd * 0.2f);
        Aim(rightLeg, null, -up + right * 0.1f - fwd * 0.1f);

        Bend(chest, right, -12f);
        Bend(neck, right, -18f);
    }

    // The flight: the left arm holds the target while the right swings the weapon up and forward.
    void PoseFly(float t, Vector3 up, Vector3 fwd, Vector3 right)
    {
        GetTarget(out Vector3 centre, out float radius);
        Vector3 leftHome = centre + Vector3.up * 0.25f;

        float grasp = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / 0.65f));
        if (grasp < 1f)
        {
            // From wherever his arm was at the start, out to his right and then up
            Vector3 chestHome = centre + transform.forward * (radius * 0.8f);
            Vector3 reachDir = right * 0.9f + up * 0.35f;
            Vector3 bringDir = up + right * 0.15f;
            // For the first half of the grasp the arm reaches out. For the second half it is
            // brought up. At a grasp of 0.75, reachHalf is 1 and bringHalf is 0.5.
            float reachHalf = Mathf.Clamp01(grasp * 2f), bringHalf = Mathf.Clamp01(grasp * 2f - 1f);
            Vector3 homeDir = rightArm ? chestHome - rightArm.position : fwd;
            Aim(rightArm, rightForeArm, Vector3.Slerp(Vector3.Slerp(homeDir, reachDir, reachHalf), bringDir, bringHalf));
            Aim(rightForeArm, rightHand, Vector3.Slerp(Vector3.Slerp(homeDir, reachDir + fwd * 0.3f, reachHalf), bringDir, bringHalf));
        }
        else
        {
            Aim(rightArm, rightForeArm, up + right * 0.12f + fwd * 0.12f);
            Aim(rightForeArm, rightHand, up + right * 0.05f + fwd * 0.1f);
        }
        // The weapon turns from along his forearm to point ahead
        AlignWeapon(Vector3.Slerp(rightForeArm && rightHand ? rightHand.position - rightForeArm.position : up, transform.forward, grasp));
        AimAt(leftArm, leftForeArm, leftHome);
        AimAt(leftForeArm, leftHand, leftHome);

        // The legs trail behind him
        Vector3 leftSole = -up - right * 0.06f;
        Aim(leftUpLeg, leftLeg, -up - right * 0.1f);
        Aim(leftLeg, leftFoot, leftSole);
        Aim(leftFoot, leftToes, leftSole);
        Vector3 rightSole = -up * 0.35f - fwd * 0.95f + right * 0.05f;
        Aim(rightUpLeg, rightLeg, -up + fwd * 0.2f + right * 0.12f);
        Aim(rightLeg, rightFoot, rightSole);
        Aim(rightFoot, rightToes, rightSole);

        Bend(neck, right, -30f * grasp);
    }

    // The finisher's own timeline: from a standstill it starts at the beginning, after the flight it picks up where the flight's lean ends.
    float FinisherTime(float t) => kind == 6 ? t : 0.65f + t;

    // A curve through keyframes, as a cubic Hermite spline between each pair of keys. Outside the keys the curve holds its end.
    internal static float Curve(Vector2[] keys, float t)
    {
        int last = keys.Length - 1;
        if (t <= keys[0].x) return keys[0].y; if (t >= keys[last].x) return keys[last].y;
        // Every key array must hold at least one key, in ascending time. The loop keeps keys[i].x
        // < t <= keys[i + 1].x, so dt is never zero, even if two keys share a time, and i never
        // passes last - 1.
        int i = 0; while (keys[i + 1].x < t) i++;
        float dt = keys[i + 1].x - keys[i].x;
        Hermite((t - keys[i].x) / dt, out float h00, out float h10, out float h01, out float h11);
        // Tangents are scaled by the segment length because s is normalised to 0..1. For example,
        // KeyEnv at tau 2.05 lies halfway between (1.8, 1) and (2.3, 0), with zero end tangents,
        // so h00 = h01 = 0.5 and the value is 0.5.
        return h00 * keys[i].y + h10 * dt * Slope(keys, i) + h01 * keys[i + 1].y + h11 * dt * Slope(keys, i + 1);
    }
    // A key's tangent is the slope through its two neighbours; an extreme takes a zero tangent, so the curve doesn't overshoot it
    static float Slope(Vector2[] keys, int i)
    {
        if (i == 0 || i == keys.Length - 1) return 0;
        float before = keys[i].y - keys[i - 1].y, after = keys[i + 1].y - keys[i].y;
        // A key is flat when the values on each side move in opposite directions or one side is
        // level. KeyYaw's 372 at 1.3 sits between 350 and 360, so the curve peaks there and no
        // higher.
        return before * after <= 0f ? 0f : (keys[i + 1].y - keys[i - 1].y) / (keys[i + 1].x - keys[i - 1].x);
    }

    internal static Vector3 Curve(Vector4[] keys, float t)
    {
        int last = keys.Length - 1;
        if (t <= keys[0].x) return new Vector3(keys[0].y, keys[0].z, keys[0].w);
        if (t >= keys[last].x) return new Vector3(keys[last].y, keys[last].z, keys[last].w);
        int i = 0; while (keys[i + 1].x < t) i++;
        float dt = keys[i + 1].x - keys[i].x;
        Hermite((t - keys[i].x) / dt, out float h00, out float h10, out float h01, out float h11);
        return h00 * Point(keys, i) + h10 * dt * Slope(keys, i) + h01 * Point(keys, i + 1) + h11 * dt * Slope(keys, i + 1);
    }
    static Vector3 Point(Vector4[] keys, int i) => new(keys[i].y, keys[i].z, keys[i].w);
    static Vector3 Slope(Vector4[] keys, int i)
    {
        if (i == 0 || i == keys.Length - 1) return Vector3.zero;
        // Direction keys take no flat tangent at a turn, so between keys a component can swing a
        // little past its key values.
        return (Point(keys, i + 1) - Point(keys, i - 1)) / (keys[i + 1].x - keys[i - 1].x);
    }
    static void Hermite(float s, out float h00, out float h10, out float h01, out float h11)
    {
        float s2 = s * s, s3 = s2 * s;
        // At s = 0 only h00 is 1, and at s = 1 only h01 is 1, so the curve passes through every
        // key.
        h00 = 2f * s3 - 3f * s2 + 1f; h10 = s3 - 2f * s2 + s; h01 = -2f * s3 + 3f * s2; h11 = s3 - s2;
    }

    void PoseFinisher(float tau)
    {
        // The skeleton frame: across the shoulders, up the spine, and ahead their cross
        Vector3 up = Vector3.up, fwd = transform.forward, right = transform.right;
        SkeletonFrame(ref up, ref fwd, ref right);

        Bend(chest, right, Curve(KeyChest, tau));
        Bend(neck, right, Curve(KeyNeck, tau));

        // The bends moved the shoulders, so the frame is read again
        SkeletonFrame(ref up, ref fwd, ref right);

        // Early on the left arm is flung out, fading as the two-handed grip takes over
        float follow = Curve(KeyFollow, tau);
        if (follow > 0f)
        {
            Vector3 fling = Frame(Curve(KeyFling, tau), up, fwd, right);
            float saved = weight;
            weight *= follow;
            Aim(leftArm, leftForeArm, fwd);
            Aim(leftArm, leftForeArm, fling);
            Aim(leftForeArm, leftHand, fling);
            weight = saved;
        }
        Vector3 shoulders = ShoulderCenter(up);
        TwoHanded(shoulders + Frame(Curve(KeyHand, tau), up, fwd, right), Frame(Curve(KeyHead, tau), up, fwd, right).normalized,
            Frame(Curve(KeySide, tau), up, fwd, right).normalized, Curve(KeyJoin, tau), up, right);

        Aim(leftUpLeg, leftLeg, Frame(Curve(KeyLeftThigh, tau), up, fwd, right));
        Vector3 leftShin = Frame(Curve(KeyLeftShin, tau), up, fwd, right);
        Aim(leftLeg, leftFoot, leftShin);
        Aim(rightUpLeg, rightLeg, Frame(Curve(KeyRightThigh, tau), up, fwd, right));
        Vector3 rightShin = Frame(Curve(KeyRightShin, tau), up, fwd, right);
        Aim(rightLeg, rightFoot, rightShin);
        // The feet follow the shins, eased off toward the end
        float feet = weight;
        weight *= Curve(KeyFeet, tau);
        Aim(leftFoot, leftToes, leftShin);
        Aim(rightFoot, rightToes, rightShin);
        weight = feet;
    }

    // A finisher from a standstill starts from the pose he was in, and blends from a snapshot of it over its first moments.
    const float FinisherBlend = 0.22f;
    Transform[] snapBones;
    Quaternion[] snapRotations;
    bool snapTaken;

    void TakeSnapshot()
    {
        if (snapBones == null)
        {
            snapBones = new[] { chest, neck, leftArm, leftForeArm, leftHand, rightArm, rightForeArm, rightHand,
                leftUpLeg, leftLeg, leftFoot, rightUpLeg, rightLeg, rightFoot };
            snapRotations = new Quaternion[snapBones.Length];
        }
        // The rotations are local, so the snapshot holds whichever way the body faces. A missing
        // bone keeps its slot and is skipped here and in the blend.
        for (int i = 0; i < snapBones.Length; i++) if (snapBones[i]) snapRotations[i] = snapBones[i].localRotation;
        snapTaken = true;
    }

    // Runs after the finisher has been posed, blending from the snapshot into it.
    void BlendFromSnapshot(float tau)
    {
        // Only a standstill finisher takes a snapshot. A kind-3 finisher starts at tau 0.65, which
        // is already past FinisherBlend, so it never blends from one. This runs after the
        // finisher's weights are restored and slerps the whole local rotation.
        if (!snapTaken || previewTime >= 0f || tau >= FinisherBlend) return;
        float eased = Mathf.SmoothStep(0f, 1f, tau / FinisherBlend);
        for (int i = 0; i < snapBones.Length; i++)
            if (snapBones[i]) snapBones[i].localRotation = Quaternion.Slerp(snapRotations[i], snapBones[i].localRotation, eased);
    }

    // The frame the keys are written in: across from shoulder to shoulder, up the spine, and ahead their cross.
    // Left as it was when the bones can't give it.
    void SkeletonFrame(ref Vector3 up, ref Vector3 fwd, ref Vector3 right)
    {
        // With a rig missing arms, or with overlapping shoulders, the caller's frame is kept.
        if (!leftArm || !rightArm) return;
        Vector3 across = rightArm.position - leftArm.position;
        if (across.sqrMagnitude < 0.0001f) return;
        across.Normalize();
        Vector3 vertical = spine && neck ? neck.position - spine.position : up;
        // The spine is projected onto the plane across the shoulders so that up, across and
        // forward stay perpendicular.
        vertical = Vector3.ProjectOnPlane(vertical, across);
        if (vertical.sqrMagnitude < 0.0001f) return;
        right = across;
        up = vertical.normalized;
        fwd = Vector3.Cross(across, up);
    }

    // The centre between his two shoulders, or a fixed height above his feet when the rig isn't available.
    Vector3 ShoulderCenter(Vector3 up)
    {
        if (leftArm && rightArm) return (leftArm.position + rightArm.position) * 0.5f;
        return transform.position + up * 1.45f;
    }

    // A world direction given local to right (x), up (y) and forward (z).
    static Vector3 Frame(Vector3 local, Vector3 up, Vector3 fwd, Vector3 right)
        => right * local.x + up * local.y + fwd * local.z;

    // The right hand is reached to `handPoint` and the weapon turned to `headDir` and `side`; with `leftGrip` the left hand
    // reaches for the handle just behind the right.
    void TwoHanded(Vector3 handPoint, Vector3 headDir, Vector3 side, float leftGrip, Vector3 up, Vector3 right)
    {
        Vector3 shoulders = ShoulderCenter(up);
        Vector3 home = shoulders + right * 0.8f - up * 0.5f;
        Reach(rightArm, rightForeArm, rightHand, handPoint, home, 1f);
        AlignWeapon(headDir, side);

        if (leftGrip > 0f && rightHand)
        {
            // The left hand grips 0.16 m behind the right, back along the weapon's head direction.
            Vector3 pull = rightHand.position - headDir.normalized * 0.16f;
            Reach(leftArm, leftForeArm, leftHand, pull, shoulders - right * 0.6f - up * 0.6f, leftGrip);
        }
    }

    // Two-bone reach: the elbow bends toward `pole`, and the hand goes as close to `target` as the arm allows.
    void Reach(Transform upper, Transform lower, Transform hand, Vector3 target, Vector3 pole, float amount)
    {
        if (!upper || !lower || !hand) return;
        float la = Vector3.Distance(upper.position, lower.position), lb = Vector3.Distance(lower.position, hand.position);
        Vector3 toTarget = target - upper.position;
        // The distance is held 0.01 inside what the two bones can span, which keeps the cosine
        // valid and the elbow off a straight line. With bones of 0.3 and 0.28 it stays within
        // 0.03..0.57.
        float d = Mathf.Clamp(toTarget.magnitude, Mathf.Abs(la - lb) + 0.01f, la + lb - 0.01f);
        Vector3 axis = toTarget.sqrMagnitude > 0.0001f ? toTarget.normalized : transform.forward;
        Vector3 po = Vector3.ProjectOnPlane(pole - upper.position, axis);
        po = po.sqrMagnitude > 0.0001f ? po.normalized : -transform.up;
        // By the law of cosines, this is the angle at the shoulder between the upper bone and the
        // line to the target.
        float cos = Mathf.Clamp((la * la + d * d - lb * lb) / (2f * la * d), -1f, 1f);
        Vector3 elbow = upper.position + axis * (la * cos) + po * (la * Mathf.Sqrt(1f - cos * cos));
        float w = weight;
        // A partial amount scales both bones together, and the caller's weight is restored
        // afterwards.
        weight *= amount;
        AimAt(upper, lower, elbow);
        // The forearm is aimed at the clamped point, so a target beyond reach leaves the hand at
        // the arm's full stretch toward it.
        AimAt(lower, hand, upper.position + axis * d);
        weight = w;
    }

    void GetTarget(out Vector3 center, out float radius)
    {
        if (target)
        {
            // The hug radius is held to 0.2..1.5 m, whatever size the target reports.
            radius = Mathf.Clamp(target.GetRadius(), 0.2f, 1.5f);
            center = target.transform.position + Vector3.up * (ThorHug.Height(target) * 0.55f);
            return;
        }
        // No target: where a target would be carried or held
        radius = 0.4f;
        Vector3 offset = kind == 2 ? ThorHug.CarryOffset(radius, 1.8f) : ThorHug.HoldOffset(radius, 1.8f);
        center = transform.TransformPoint(offset) + Vector3.up * (1.8f * 0.55f);
    }

    void AimAt(Transform bone, Transform child, Vector3 point)
    {
        if (bone) Aim(bone, child, point - bone.position);
    }

    void Aim(Transform bone, Transform child, Vector3 dir)
    {
        if (!bone || dir.sqrMagnitude < 0.0001f) return;
        // With no child given, the bone's first child marks its direction. A bone with no children
        // is left as it is.
        if (child == null) { child = bone.childCount > 0 ? bone.GetChild(0) : null; if (child == null) return; }
        Vector3 cur = child.position - bone.position;
        if (cur.sqrMagnitude < 0.0001f) return;
        // As in AlignWeapon, the turn is scaled by weight and applied in world space over the
        // animated rotation.
        bone.rotation = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(cur, dir), weight) * bone.rotation;
    }

    // Bends a bone by an angle about the given axis
    void Bend(Transform bone, Vector3 axis, float degrees)
    {
        if (bone) bone.rotation = Quaternion.AngleAxis(degrees * weight, axis) * bone.rotation;
    }

    void OnDestroy()
    {
        RuneSound.FadeOut(wind, 0.1f);
        // This also puts the visual back if the component is destroyed mid-pose.
        if (visual) { visual.localRotation = visualRotation; visual.localPosition = visualPosition; }  // give the visual back its animated transform
    }
}
