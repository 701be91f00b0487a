/*
 * Poses a player's arms and carries the log on every client, driven by the kind codes that
 * ThorTree broadcasts. Play, reached through Of, records a numeric state and its start time,
 * builds, launches or breaks the log, and enables the component. LateUpdate runs after animation
 * has set the bones. It bends both arms toward per-state targets with a blend weight and places
 * the log between the hands. The component turns itself off 0.3 s after returning to state 0 with
 * no log, and Play switches it back on.
 */
using NorseDemigods;
using UnityEngine;

namespace LoreAccurateDemigods;

/// <summary>
/// Per-player carry pose, driven by its own late update on every client.
/// </summary>
[DefaultExecutionOrder(10005)]
internal class TreeFx : MonoBehaviour
{
    private Player player;
    private Transform visual;
    private Transform rightArm, rightForeArm, rightHand;
    private Transform leftArm, leftForeArm, leftHand;

    /// <summary>
    /// The states are 0 for idle or fading out, 1 gripping, 3 lifting, 100 holding (entered by
    /// LateUpdate when the lift ends), 4 slamming and 5 throwing.
    /// </summary>
    private int state;
    /// <summary>
    /// Both times start far in the past, so a fresh component has no pose left to fade and disables
    /// itself on its first idle frame.
    /// </summary>
    private float stateStart = -10f;
    private float poseEnd = -10f;
    private Vector3 treePos;
    /// <summary>
    /// trunk is the hand offset back from the tree centre while gripping. hash is remembered at
    /// uproot for the later throw, slam and drop.
    /// </summary>
    private float trunk;
    private GameObject log;
    private float logLength, logRadius;
    private string half;
    private int hash;

    /// <summary>
    /// The component is added on first use, so every player that is sent an effect gets one.
    /// </summary>
    public static TreeFx Of(Player player)
    {
        TreeFx fx = player.GetComponent<TreeFx>();
        return fx != null ? fx : player.gameObject.AddComponent<TreeFx>();
    }

    private void Awake()
    {
        player = GetComponent<Player>();
        GameObject vis = player.GetVisual();
        visual = vis != null ? vis.transform : null;
        Animator a = vis != null ? vis.GetComponentInChildren<Animator>() : null;
        // Bones are only found on a humanoid rig. Without them LateUpdate does nothing, while Play
        // still manages the log.
        if (a != null && a.isHuman)
        {
            rightArm = a.GetBoneTransform(HumanBodyBones.RightUpperArm);
            rightForeArm = a.GetBoneTransform(HumanBodyBones.RightLowerArm);
            rightHand = a.GetBoneTransform(HumanBodyBones.RightHand);
            leftArm = a.GetBoneTransform(HumanBodyBones.LeftUpperArm);
            leftForeArm = a.GetBoneTransform(HumanBodyBones.LeftLowerArm);
            leftHand = a.GetBoneTransform(HumanBodyBones.LeftHand);
        }
    }

    public void Play(int kind, Vector3 point, int treeHash, float value)
    {
        // The component is re-enabled on every event, since LateUpdate disables it once idle.
        enabled = true;
        switch (kind)
        {
            case ThorTree.KindGrip:
                state = 1; stateStart = Time.time;
                treePos = point; trunk = value;
                break;
            case ThorTree.KindRelease:
                state = 0; poseEnd = Time.time;
                break;
            case ThorTree.KindUproot:
                state = 3; stateStart = Time.time;
                hash = treeHash;
                // Any previous log is destroyed before a new one is built.
                ClearLog();
                log = LogVisual.Make(treeHash, value, out logLength, out logRadius, out half);
                RuneSound.Play(NorseDemigods.Resources.SfxHeavyImpact, point, 1f, 0.6f, 50f);
                DustCloud.Spawn(point, 3f);
                GameObject treePrefab = ZNetScene.instance?.GetPrefab(treeHash);
                treePrefab?.GetComponent<TreeBase>()?.m_destroyedEffect.Create(point, Quaternion.identity);
                break;
            case ThorTree.KindSlam:
                state = 4; stateStart = Time.time;
                break;
            // 105 only starts the throw pose. The log is kept until KindThrow arrives with the
            // direction in point.
            case ThorTree.KindThrow + 100:
                state = 5; stateStart = Time.time;
                break;
            case ThorTree.KindThrow:
                // The log passes to RollingLog with the launch flattened to the horizontal. Only
                // the client holding the local player passes it as the thrower, and others pass
                // null.
                if (log != null)
                {
                    Vector3 dir = point;
                    dir.y = 0f;
                    RollingLog.Launch(log, dir.normalized, logLength, logRadius, half, hash,
                        ReferenceEquals(player, Player.m_localPlayer) ? player : null);
                    log = null;
                }
                break;
            case ThorTree.KindDrop:
                // Break returns at once if no log was built. Setting poseEnd to now gives the arms
                // a 0.3 s fade.
                LogVisual.Break(log, half, logLength, logRadius, Vector3.zero, hash);
                log = null;
                state = 0; poseEnd = Time.time;
                break;
        }
    }

    private void ClearLog()
    {
        if (log != null)
        {
            Object.Destroy(log);
            log = null;
        }
    }

    private void LateUpdate()
    {
        float age = Time.time - stateStart;
        if (visual == null || rightArm == null || leftArm == null)
        {
            return;
        }
        if (state == 0 && log == null && Time.time - poseEnd > 0.3f)
        {
            enabled = false;
            return;
        }

        Vector3 up = visual.up;
        Vector3 fwd = visual.forward;
        Vector3 right = visual.right;
        Vector3 rShoulder = rightArm.position;
        Vector3 lShoulder = leftArm.position;

        // Carry pose: hands raised above the shoulders.
        Vector3 rHeld = rShoulder + up * 0.58f + fwd * 0.06f;
        Vector3 lHeld = lShoulder + up * 0.58f + fwd * 0.06f;
        Vector3 rTarget, lTarget;
        float weight = 1f;
        // When set, logSupport places the log directly instead of between the hands.
        Vector3? logSupport = null;

        switch (state)
        {
            case 1:
            {
                // Palms open onto a spot on the side of the bole.
                Vector3 toTree = treePos - transform.position;
                toTree.y = 0f;
                Vector3 away = toTree.sqrMagnitude > 0.01f ? toTree.normalized : fwd;
                // The grip point sits on the tree's vertical line just under shoulder height and
                // is pulled back toward the player by trunk. A trunk of 0.3 leaves the hands 0.3 m
                // short of the centre, 0.16 m to each side, shaking 0.04 m at 22 rad/s.
                Vector3 grip = new(treePos.x, (rShoulder.y + lShoulder.y) * 0.5f - 0.1f, treePos.z);
                Vector3 pivot = grip - away * trunk;
                Vector3 shake = -away * (0.04f * Mathf.Sin(Time.time * 22f));
                rTarget = pivot + right * 0.16f + shake;
                lTarget = pivot - right * 0.16f + shake;
                // The arms blend in over the first 0.2 s of the grip.
                weight = Mathf.Clamp01(age / 0.2f);
                break;
            }
            case 3:
            {
                // The uproot moment: hands bracket the log belt-high, then ride up to chest
                // height and on into the carry pose.
                float t = Mathf.Clamp01(age / ThorTree.LiftTime);
                Vector3 bracketR = rShoulder + fwd * 0.45f - up * 0.75f + right * 0.05f;
                Vector3 bracketL = lShoulder + fwd * 0.45f - up * 0.75f - right * 0.05f;
                if (t < 0.3f)
                {
                    float k = Mathf.SmoothStep(0f, 1f, t / 0.3f);
                    rTarget = Vector3.Lerp(rShoulder + fwd * 0.5f, bracketR, k);
                    lTarget = Vector3.Lerp(lShoulder + fwd * 0.5f, bracketL, k);
                }
                else
                {
                    float k = Mathf.SmoothStep(0f, 1f, (t - 0.3f) / 0.7f);
                    Vector3 chestR = rShoulder + fwd * 0.55f + up * 0.1f;
                    Vector3 chestL = lShoulder + fwd * 0.55f + up * 0.1f;
                    rTarget = k < 0.5f ? Vector3.Lerp(bracketR, chestR, k * 2f) : Vector3.Lerp(chestR, rHeld, (k - 0.5f) * 2f);
                    lTarget = k < 0.5f ? Vector3.Lerp(bracketL, chestL, k * 2f) : Vector3.Lerp(chestL, lHeld, (k - 0.5f) * 2f);
                }
                // The hold pose is entered on this client's own clock, not by a message.
                if (t >= 1f) { state = 100; }
                break;
            }
            case 100:
                rTarget = rHeld;
                lTarget = lHeld;
                logSupport = null;
                break;
            case 4:
            {
                // Wind-up overhead, then a downward strike that carries the log out in front.
                Vector3 windR = rShoulder + up * 0.5f - fwd * 0.3f;
                Vector3 windL = lShoulder + up * 0.5f - fwd * 0.3f;
                Vector3 strikeR = rShoulder + fwd * 0.55f - up * 0.5f;
                Vector3 strikeL = lShoulder + fwd * 0.55f - up * 0.5f;
                // standing is where the log lands: 2.6 m ahead and one log radius above the
                // player's origin, matching where ThorTree.Slam strikes.
                Vector3 standing = transform.position + fwd * 2.6f + Vector3.up * logRadius;
                if (age < 0.3f)
                {
                    float k = Mathf.SmoothStep(0f, 1f, age / 0.3f);
                    rTarget = Vector3.Lerp(rHeld, windR, k);
                    lTarget = Vector3.Lerp(lHeld, windL, k);
                }
                else
                {
                    // The strike eases in quadratically over 0.2 s and arrives at 0.5 s, which is
                    // SlamHit, when the log breaks with a forward push of 2.
                    float k = Mathf.Clamp01((age - 0.3f) / 0.2f);
                    k *= k;
                    rTarget = Vector3.Lerp(windR, strikeR, k);
                    lTarget = Vector3.Lerp(windL, strikeL, k);
                    logSupport = Vector3.Lerp((windR + windL) * 0.5f + up * logRadius, standing, k);
                }
                if (age >= ThorTree.SlamHit && log != null)
                {
                    LogVisual.Break(log, half, logLength, logRadius, fwd * 2f, hash);
                    log = null;
                }
                // The arms fade out from 0.6 s to SlamEnd. Ending with poseEnd a second back makes
                // the default case's weight 0, so no second fade follows.
                weight = age > 0.6f ? Mathf.Clamp01((ThorTree.SlamEnd - age) / 0.25f) : 1f;
                if (age > ThorTree.SlamEnd) { state = 0; poseEnd = Time.time - 1f; }
                break;
            }
            case 5:
            {
                // Wind-up, then a two-handed shove out at chest height.
                Vector3 windR = rShoulder + up * 0.55f - fwd * 0.3f;
                Vector3 windL = lShoulder + up * 0.55f - fwd * 0.3f;
                Vector3 shoveR = rShoulder + fwd * 0.7f + up * 0.3f;
                Vector3 shoveL = lShoulder + fwd * 0.7f + up * 0.3f;
                // The wind-up lasts 0.22 s and the shove 0.1 s, so the hands are fully out at 0.32
                // s, ThorTree.ThrowRelease. The weight fades over the last 0.2 s before ThrowEnd.
                if (age < 0.22f)
                {
                    float k = Mathf.SmoothStep(0f, 1f, age / 0.22f);
                    rTarget = Vector3.Lerp(rHeld, windR, k);
                    lTarget = Vector3.Lerp(lHeld, windL, k);
                }
                else
                {
                    float k = Mathf.Clamp01((age - 0.22f) / 0.1f);
                    rTarget = Vector3.Lerp(windR, shoveR, k);
                    lTarget = Vector3.Lerp(windL, shoveL, k);
                }
                weight = age > ThorTree.ThrowEnd - 0.2f
                    ? Mathf.Clamp01((ThorTree.ThrowEnd - age) / 0.2f) : 1f;
                if (age > ThorTree.ThrowEnd) { state = 0; poseEnd = Time.time - 1f; }
                break;
            }
            default:
                // After a release or drop, the arms relax over 0.3 s from poseEnd.
                weight = 1f - Mathf.Clamp01((Time.time - poseEnd) / 0.3f);
                rTarget = rShoulder + fwd * 0.5f;
                lTarget = lShoulder + fwd * 0.5f;
                break;
        }

        if (weight > 0f)
        {
            PoseMath.Reach(rightArm, rightForeArm, rightHand, rTarget, rShoulder + right * 0.35f - up * 0.25f, fwd, weight);
            PoseMath.Reach(leftArm, leftForeArm, leftHand, lTarget, lShoulder - right * 0.35f - up * 0.25f, fwd, weight);
        }

        if (log != null)
        {
            // Falls back to the midpoint of the targets if a hand bone is missing.
            Vector3 mid = rightHand != null && leftHand != null
                ? (rightHand.position + leftHand.position) * 0.5f
                : (rTarget + lTarget) * 0.5f;
            log.transform.position = logSupport ?? mid + up * (logRadius * 0.8f);
            // The log's long axis is its local X, so facing it along fwd lays it across the body
            // from left to right.
            log.transform.rotation = Quaternion.LookRotation(fwd, Vector3.up);
        }
    }

    private void OnDestroy()
    {
        // A log still held when the player goes away is destroyed with it.
        ClearLog();
    }
}
