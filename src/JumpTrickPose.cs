using UnityEngine;

namespace LoreAccurateDemigods;

/// <summary>
/// The body turns over in the air: a procedural pose (PoseMath) on top of the stock animator,
/// aimed at spine, chest, legs and arms, ended by landing or the end of the spin.
/// </summary>
[DefaultExecutionOrder(10003)]
internal class JumpTrickPose : MonoBehaviour
{
    /// <summary>
    /// SpinTime is the length of the whole flip in seconds. The tuck reaches full weight over
    /// TuckTime.
    /// </summary>
    private const float SpinTime = 1f;
    private const float TuckTime = 0.1f;
    /// <summary>
    /// Before this, the ground just left would end the trick at once.
    /// </summary>
    private const float EarliestLanding = 0.25f;

    private Transform visual;
    private Vector3 visualPosition;
    private Quaternion visualRotation;
    private Transform spine, chest, upperChest, neck;
    private Transform leftArm, leftForeArm, leftHand, rightArm, rightForeArm, rightHand;
    private Transform leftUpLeg, leftLeg, leftFoot, leftToes, rightUpLeg, rightLeg, rightFoot, rightToes;
    private static int groundMask;

    /// <summary>
    /// Built on first use and cached. 0 means not built yet.
    /// </summary>
    private static int GroundMask => groundMask != 0
        ? groundMask
        : groundMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");

    private int trick;
    private float time;

    /// <summary>
    /// One component per player, reused by later tricks.
    /// </summary>
    public static JumpTrickPose Get(Player player)
    {
        JumpTrickPose pose = player.GetComponent<JumpTrickPose>();
        return pose != null ? pose : player.gameObject.AddComponent<JumpTrickPose>();
    }

    private void Awake()
    {
        GameObject visualObj = GetComponent<Player>().GetVisual();
        visual = visualObj != null ? visualObj.transform : null;
        if (visual != null)
        {
            visualPosition = visual.localPosition;
            // The visual's rest pose, restored by Stop.
            visualRotation = visual.localRotation;
        }

        Animator anim = visualObj != null ? visualObj.GetComponentInChildren<Animator>() : null;
        // Only a humanoid rig gives bones. Otherwise they stay null and only the whole-body flip
        // plays.
        if (anim != null && anim.isHuman)
        {
            spine = anim.GetBoneTransform(HumanBodyBones.Spine);
            chest = anim.GetBoneTransform(HumanBodyBones.Chest);
            upperChest = anim.GetBoneTransform(HumanBodyBones.UpperChest);
            neck = anim.GetBoneTransform(HumanBodyBones.Neck);
            leftArm = anim.GetBoneTransform(HumanBodyBones.LeftUpperArm);
            leftForeArm = anim.GetBoneTransform(HumanBodyBones.LeftLowerArm);
            leftHand = anim.GetBoneTransform(HumanBodyBones.LeftHand);
            rightArm = anim.GetBoneTransform(HumanBodyBones.RightUpperArm);
            rightForeArm = anim.GetBoneTransform(HumanBodyBones.RightLowerArm);
            rightHand = anim.GetBoneTransform(HumanBodyBones.RightHand);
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

    /// Plays a trick: 0 = double back flip in a tuck, 1 = front flip in a straddle.
    public void Play(int kind)
    {
        // Playing again restarts from the beginning.
        trick = kind;
        time = 0f;
        enabled = true;
    }

    private void LateUpdate()
    {
        time += Time.deltaTime;
        float progress = Mathf.Clamp01(time / SpinTime);
        // The end of the spin or the ground coming up ends it.
        if (progress >= 1f || time > EarliestLanding && Physics.Raycast(transform.position + Vector3.up * 0.3f, Vector3.down, 0.5f, GroundMask, QueryTriggerInteraction.Ignore))
        {
            Stop();
            return;
        }
        if (visual == null) return;

        // Fast at the start, easing out toward the end.
        float turn = 1f - (1f - progress) * (1f - progress) * (1f - progress);
        bool forward = trick == 1;
        // Trick 1 makes one forward turn. Any other value makes two backward turns.
        Quaternion flip = Quaternion.AngleAxis(forward ? 360f * turn : -720f * turn, Vector3.right);
        Vector3 hips = Vector3.up;     // in the visual frame: the hips are the pivot
        visual.localRotation = visualRotation * flip;
        // Offsets the position so the turn pivots one unit up. At 180 degrees, hips - flip * hips
        // = (0, 2, 0), lifting the visual 2 units so the hips stay put.
        visual.localPosition = visualPosition + visualRotation * (hips - flip * hips);

        Vector3 up = visual.up;
        Vector3 fwd = visual.forward;
        Vector3 right = visual.right;
        // The weight rises over the first 0.1 s. It fades over 0.22 of progress starting at 0.4
        // (front) or 0.72 (back), so it is gone by 0.62 or 0.94.
        float w = Mathf.SmoothStep(0f, 1f, time / TuckTime)
            * (1f - Mathf.SmoothStep(0f, 1f, (progress - (forward ? 0.4f : 0.72f)) / 0.22f));
        if (w <= 0f) return;                     // back to the stock pose for the landing

        PoseMath.Aim(spine, chest, PoseMath.Frame(new Vector3(0f, 0.9f, 0.45f), up, fwd, right), w);
        PoseMath.Aim(chest, upperChest != null ? upperChest : neck,
            PoseMath.Frame(new Vector3(0f, 0.85f, 0.55f), up, fwd, right), w);
        // Rigs may lack an upper chest. The chest then aims at the neck.
        if (upperChest != null)
            PoseMath.Aim(upperChest, neck, PoseMath.Frame(new Vector3(0f, 0.85f, 0.5f), up, fwd, right), w);

        // The back flip's hands clasp the tucked shins; the front flip's reach the toes.
        Vector3 tuck = (leftUpLeg != null && rightUpLeg != null)
            ? (leftUpLeg.position + rightUpLeg.position) * 0.5f
            : transform.position + Vector3.up;
        if (!forward)
        {
            // side is -1 for the left and +1 for the right, mirroring the x offsets.
            Tuck(leftUpLeg, leftLeg, leftFoot, leftToes, leftArm, leftForeArm, leftHand, -1f, tuck, up, fwd, right, w);
            Tuck(rightUpLeg, rightLeg, rightFoot, rightToes, rightArm, rightForeArm, rightHand, 1f, tuck, up, fwd, right, w);
        }
        else
        {
            Straddle(leftUpLeg, leftLeg, leftFoot, leftArm, leftForeArm, leftHand, -1f, up, fwd, right, w);
            Straddle(rightUpLeg, rightLeg, rightFoot, rightArm, rightForeArm, rightHand, 1f, up, fwd, right, w);
        }
    }

    private static void Tuck(Transform thigh, Transform shin, Transform foot, Transform toes,
        Transform arm, Transform fore, Transform hand, float side,
        Vector3 hips, Vector3 up, Vector3 fwd, Vector3 right, float w)
    {
        PoseMath.Aim(thigh, shin, PoseMath.Frame(new Vector3(side * 0.15f, 0.6f, 0.8f), up, fwd, right), w);
        PoseMath.Aim(shin, foot, PoseMath.Frame(new Vector3(side * 0.05f, -1f, -0.25f), up, fwd, right), w);
        PoseMath.Aim(foot, toes, PoseMath.Frame(new Vector3(0f, -0.5f, 0.9f), up, fwd, right), w);
        if (arm != null)
            PoseMath.Reach(arm, fore, hand,
                hips + PoseMath.Frame(new Vector3(side * 0.2f, 0.05f, 0.5f), up, fwd, right),   // clasped round the shin
                arm.position + PoseMath.Frame(new Vector3(side, -0.3f, -0.6f), up, fwd, right), fwd, w);
    }

    private static void Straddle(Transform thigh, Transform shin, Transform foot,
        Transform arm, Transform fore, Transform hand, float side,
        Vector3 up, Vector3 fwd, Vector3 right, float w)
    {
        Vector3 leg = PoseMath.Frame(new Vector3(side * 0.85f, -0.1f, 0.5f), up, fwd, right);   // both hang straight out the side
        PoseMath.Aim(thigh, shin, leg, w);
        PoseMath.Aim(shin, foot, leg, w);
        // The reach needs the foot's position as its target.
        if (arm != null && foot != null)
            PoseMath.Reach(arm, fore, hand, foot.position,    // the hand meets the toes of that foot
                arm.position + PoseMath.Frame(new Vector3(side, 0.5f, -0.5f), up, fwd, right), fwd, w);
    }

    /// <summary>
    /// Also runs on destroy, so the visual never keeps a flipped pose.
    /// </summary>
    public void Stop()
    {
        enabled = false;
        if (visual != null)
        {
            visual.localPosition = visualPosition;
            visual.localRotation = visualRotation;
        }
    }

    private void OnDestroy() => Stop();
}
