/*
 * Poses Njord's body and cane by hand in LateUpdate, after the animator (execution order 10005).
 * Every quarter second it reads private VisEquipment fields to see whether the cane hash is in the
 * right hand or the right back slot. A back-slot cane is placed on the back each frame. A held
 * cane blends in a weight, leans the spine, aims the upper arm and forearm along direction vectors
 * and turns the cane model along a palm-to-tip line. Pound, called from NjordCane's RPC, runs a
 * timer that overrides the pose with 0.6 s strikes, then ends with a camera shake.
 */
using HarmonyLib;
using UnityEngine;

namespace LoreAccurateDemigods
{
    /// <summary>
    /// Njord carries the cane in his right hand, its tip swinging with his walk, and pounds the
    /// ground with it on request. The arm and spine are aimed after the animator; a cane in the
    /// back slot is placed on his back.
    /// </summary>
    [DefaultExecutionOrder(10005)]
    internal class CanePose : MonoBehaviour
    {
        /// <summary>
        /// Compared for equality against the item hashes VisEquipment stores for the right hand and
        /// right back slots.
        /// </summary>
        private static readonly int CaneHash = "NjordCane".GetStableHashCode();
        private static readonly AccessTools.FieldRef<VisEquipment, int> rightItemHash =
            AccessTools.FieldRefAccess<VisEquipment, int>("m_currentRightItemHash");
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> rightItemInstance =
            AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_rightItemInstance");
        private static readonly AccessTools.FieldRef<VisEquipment, int> rightBackItemHash =
            AccessTools.FieldRefAccess<VisEquipment, int>("m_currentRightBackItemHash");
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> rightBackItemInstance =
            AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_rightBackItemInstance");

        private const float StrikeTime = 0.6f;

        private VisEquipment vis;
        private Transform spine;
        private Transform chest;
        private Transform rightArm;
        private Transform rightForeArm;
        private Transform rightHand;
        private GameObject caneInstance;
        private GameObject backInstance;
        private CaneModel cane;
        private CaneModel backCane;
        private Quaternion spineAnimated = Quaternion.identity;
        /// <summary>
        /// The dot product with the all-zero quaternion is 0, so Quaternion.Angle reports 180° and
        /// the first frame always uses the animator's rotation as the baseline.
        /// </summary>
        private Quaternion spineWritten = new Quaternion(0, 0, 0, 0);
        private bool hasCane;
        private bool hasBackCane;
        private float nextCheck;
        private float weight;
        private float phase;
        private Vector3 lastPosition;
        private float speed;
        private Vector3 sampleFrom;
        private float sampleTime;
        private float walking;
        /// <summary>
        /// Negative means no pound is running; zero or more is the time elapsed in the current
        /// pound sequence.
        /// </summary>
        private float poundTimer = -1f;

        public bool Holding { get { return hasCane; } }

        public static CanePose Get(Player player)
        {
            var pose = player.GetComponent<CanePose>();
            // Adds the component lazily, so at most one exists per player as long as callers go
            // through Get.
            return pose != null ? pose : player.gameObject.AddComponent<CanePose>();
        }

        private void Awake()
        {
            vis = GetComponent<VisEquipment>();

            var visual = GetComponent<Player>().GetVisual();
            var animator = visual != null ? visual.GetComponentInChildren<Animator>() : null;
            // Bones are only looked up on humanoid rigs; otherwise they stay null, and the spine
            // lean, Aim and Palm fall back or skip.
            if (animator != null && animator.isHuman)
            {
                spine = animator.GetBoneTransform(HumanBodyBones.Spine);
                chest = animator.GetBoneTransform(HumanBodyBones.Chest);
                rightArm = animator.GetBoneTransform(HumanBodyBones.RightUpperArm);
                rightForeArm = animator.GetBoneTransform(HumanBodyBones.RightLowerArm);
                rightHand = animator.GetBoneTransform(HumanBodyBones.RightHand);
            }
            lastPosition = transform.position;
            sampleFrom = transform.position;
        }

        /// <summary>Horizontal speed, sampled every tenth of a second and smoothed.</summary>
        private void MeasureWalk(float dt)
        {
            sampleTime += dt;
            // Movement builds up until 0.1 s has passed, so very short frames don't produce noisy
            // speeds.
            if (sampleTime < 0.1f)
            {
                return;
            }
            var moved = transform.position - sampleFrom;
            moved.y = 0f;
            // Example: 0.5 m in 0.1 s gives raw 5 m/s. Below 0.25 m/s counts as standing still.
            float raw = moved.magnitude / sampleTime;
            if (raw < 0.25f)
            {
                raw = 0f;
            }
            // The exponential factor keeps smoothing independent of sample length; for 0.1 s it is
            // about 0.33, so speed moves a third of the way toward raw.
            speed = Mathf.Lerp(speed, raw, 1f - Mathf.Exp(-4f * sampleTime));
            sampleFrom = transform.position;
            sampleTime = 0f;
        }

        public void Pound(int count)
        {
            // The count is clamped to at least 1, and a new call restarts the timer from zero.
            poundCount = Mathf.Max(1, count);
            poundTimer = 0f;
        }

        private int poundCount;

        private void LateUpdate()
        {
            float dt = Time.deltaTime;
            // Equipment is polled every 0.25 s instead of every frame, so a change of cane shows
            // up with up to that delay.
            if (Time.time >= nextCheck)
            {
                nextCheck = Time.time + 0.25f;
                hasCane = vis != null && rightItemHash(vis) == CaneHash;
                hasBackCane = vis != null && rightBackItemHash(vis) == CaneHash;
            }
            if (hasBackCane)
            {
                PlaceOnBack();
            }
            // With nothing to pose, sampling resets so the first sample after the cane returns
            // doesn't include distance walked in the meantime.
            if (!hasCane && weight <= 0f && poundTimer < 0f)
            {
                lastPosition = transform.position;
                sampleFrom = transform.position;
                sampleTime = 0f;
                return;
            }

            // The weight moves 4 per second, so blending in or out takes 0.25 s.
            weight = Mathf.MoveTowards(weight, hasCane ? 1f : 0f, dt * 4f);
            if (dt > 0f)
            {
                MeasureWalk(dt);
            }
            lastPosition = transform.position;
            // Maps speeds from 0.15 to 0.7 m/s smoothly onto 0–1, changing by at most 3 per
            // second.
            walking = Mathf.MoveTowards(walking, Mathf.SmoothStep(0f, 1f,
                Mathf.InverseLerp(0.15f, 0.7f, speed)), dt * 3f);
            // The phase advances 2.6 radians per metre walked, so the swing follows distance
            // rather than time.
            phase += dt * speed * 2.6f;
            var fwd = transform.forward;
            var right = transform.right;
            var up = Vector3.up;

            // A slight forward lean. If the spine still holds the rotation written last frame,
            // the animated rotation from before is reused so the lean does not accumulate.
            if (spine != null)
            {
                var current = spine.localRotation;
                // The threshold is 0.01°. Anything else means the animator wrote a fresh pose this
                // frame.
                var baseline = Quaternion.Angle(current, spineWritten) < 0.01f
                    ? spineAnimated : current;
                spineAnimated = baseline;
                spine.localRotation = baseline;
                // Up to 5° about the character's right axis, scaled by weight.
                spine.rotation = Quaternion.AngleAxis(5f * weight, right) * spine.rotation;
                spineWritten = spine.localRotation;
            }

            // World-space directions for the upper arm (planted) and forearm (carried), built from
            // the character's facing.
            var planted = -up * 0.8f + fwd * 0.35f + right * 0.16f;
            var carried = fwd * 0.75f - up * 0.55f + right * 0.04f;
            // The tip swings back and forth with his steps.
            float swing = walking * Mathf.Max(0f, Mathf.Cos(phase)) * 0.08f;
            // Offset from the point on the ground under the palm; the forward part swings by up to
            // 0.16 m with the step phase.
            var inFront = right * 0.04f + fwd * (0.12f + walking * 0.16f * Mathf.Sin(phase)) + up * swing;

            bool poundNow = false;
            if (poundTimer >= 0f)
            {
                poundTimer += dt;
                // f is the fraction of the current 0.6 s strike. a rises smoothly to 1 over the
                // first 55% (0.33 s), drops back to 0 over the next 12% (0.072 s), then holds 0
                // until the strike ends.
                float f = (poundTimer % StrikeTime) / StrikeTime;
                var raised = -up * 0.55f + fwd * 0.6f + right * 0.16f;
                var struck = fwd * 0.95f + up * 0.05f;
                float a = f < 0.55f ? Mathf.SmoothStep(0f, 1f, f / 0.55f)
                    : 1f - Mathf.Clamp01((f - 0.55f) / 0.12f);
                planted = Vector3.Slerp(planted, raised, a);
                carried = Vector3.Slerp(carried, struck, a);
                poundNow = true;
                // Example: count 3 ends at 1.8 s, which matches the 1.8 s busy time NjordCane sets
                // for the storm.
                if (poundTimer >= StrikeTime * poundCount)
                {
                    poundTimer = -1f;
                    CameraShake.Add(transform.position, 12f, 0.25f);
                }
            }

            // While pounding, the arm is posed at full weight even if the cane is not in hand.
            float poundWeight = Mathf.Max(weight, poundNow ? 1f : 0f);
            // The upper arm is aimed first, because turning it moves the forearm and hand that the
            // second call measures.
            Aim(rightArm, rightForeArm, planted, poundWeight);
            Aim(rightForeArm, rightHand, carried, poundWeight);

            // The tip points down to the ground beside him; while pounding, straight down.
            var palm = Palm();
            var target = new Vector3(palm.x, transform.position.y, palm.z) + inFront;
            // During a strike the tip target is 1 m straight below the palm.
            OrientCane(palm, poundNow ? palm - up : target, fwd, poundWeight);
        }

        /// <summary>
        /// Where the staff grips his hand: the end of the forearm, and a little past the palm.
        /// </summary>
        private Vector3 Palm()
        {
            if (rightHand == null)
            {
                // Without a hand bone, the grip falls back to 1 m above the character's feet.
                return transform.position + Vector3.up;
            }
            var from = rightForeArm != null ? (rightHand.position - rightForeArm.position).normalized : Vector3.down;
            // 0.07 m past the hand along the forearm direction, or straight down if there is no
            // forearm bone.
            return rightHand.position + from * 0.07f;
        }

        /// <summary>
        /// Aims it along the palm→tip line, and follows the instance VisEquipment rebuilt.
        /// </summary>
        private void OrientCane(Vector3 palm, Vector3 tip, Vector3 forward, float w)
        {
            var inst = vis != null ? rightItemInstance(vis) : null;
            // VisEquipment can rebuild the held instance, so the CaneModel lookup is redone only
            // when the instance object changes.
            if (inst != caneInstance)
            {
                caneInstance = inst;
                cane = inst != null ? inst.GetComponentInChildren<CaneModel>() : null;
            }
            if (cane == null || w <= 0f)
            {
                return;
            }
            var t = cane.transform;
            var aim = palm - tip;
            if (aim.sqrMagnitude < 0.0001f)
            {
                return;
            }
            aim.Normalize();
            var across = Vector3.ProjectOnPlane(-forward, aim);
            // The model's up axis points from tip to palm, and its forward faces backward. When
            // -forward is parallel to that line, the unprojected -forward is used instead.
            t.rotation = Quaternion.LookRotation(across.sqrMagnitude > 0.0001f ? across : -forward, aim);
            // Subtracting the world offset of GripLocal puts that grip point at the palm, then 0.1
            // m higher.
            t.position = palm - t.TransformVector(cane.GripLocal) + Vector3.up * 0.1f;
        }

        /// <summary>
        /// A cane in the back slot: slanted across his back toward the right shoulder, held at
        /// the chest (or spine) bone.
        /// </summary>
        private void PlaceOnBack()
        {
            var inst = vis != null ? rightBackItemInstance(vis) : null;
            if (inst != backInstance)
            {
                backInstance = inst;
                backCane = inst != null ? inst.GetComponentInChildren<CaneModel>() : null;
            }
            var attach = chest != null ? chest : spine;
            if (backCane == null || attach == null)
            {
                return;
            }
            var fwd = transform.forward;
            var right = transform.right;
            var up = Vector3.up;
            // Up tilted toward the right shoulder, about 28° from vertical, since atan(0.45 /
            // 0.85) ≈ 27.9°.
            var along = (up * 0.85f + right * 0.45f).normalized;
            var t = backCane.transform;
            t.rotation = Quaternion.LookRotation(Vector3.ProjectOnPlane(fwd, along), along);
            // Grip point relative to the chest bone: 0.32 m up, 0.2 m right and 0.17 m back.
            var at = attach.position + up * 0.32f + right * 0.2f - fwd * 0.17f;
            t.position = at - t.TransformVector(backCane.GripLocal);
        }

        /// <summary>
        /// Turns a bone (by a fraction) so its child points along dir, and nothing else.
        /// </summary>
        private static void Aim(Transform bone, Transform child, Vector3 dir, float weight)
        {
            if (bone == null || child == null || weight <= 0f)
            {
                return;
            }
            var from = child.position - bone.position;
            if (from.sqrMagnitude < 0.0001f)
            {
                return;
            }
            var turn = Quaternion.FromToRotation(from, dir);
            // Slerping from identity by weight applies only that fraction of the turn, in world
            // space.
            bone.rotation = Quaternion.Slerp(Quaternion.identity, turn, weight) * bone.rotation;
        }
    }
}
