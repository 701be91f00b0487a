/*
 * Poses a player's model as a rider carried by another player. Set starts a carry with a carrier,
 * or ends it with null. Each LateUpdate then blends the rider's visual from its rest spot to a
 * point just behind the carrier's visual and bends the humanoid bones into a held, leaning pose.
 * Awake caches the visual's rest local transform and bone transforms. LateUpdate also tracks the
 * carrier's motion into FlightDirection, and once the blend weight reaches zero it restores the
 * rest transform and disables the component.
 */
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace LoreAccurateDemigods
{
    /// <summary>
    /// Execution order 10002 makes LateUpdate run after scripts with lower order values, so this
    /// pose is written over earlier changes made in the same frame.
    /// </summary>
    [DefaultExecutionOrder(10002)]
    internal class RiderPose : MonoBehaviour
    {
        /// <summary>
        /// World distance the rider's visual sits behind the carrier's visual, along the carrier's
        /// forward axis.
        /// </summary>
        private const float Back = .36f;
        /// <summary>
        /// Smoothed carrier travel direction, seeded from the carrier's forward in Set and updated
        /// only while the carrier moves faster than 2 units per second.
        /// </summary>
        private Vector3 flightDirection = Vector3.forward;
        private Transform visual;
        private Vector3 visualPosition;
        private Quaternion visualRotation;
        private Transform spine;
        private Transform chest;
        private Transform neck;
        private Transform leftArm;
        private Transform leftForeArm;
        private Transform leftHand;
        private Transform rightArm;
        private Transform rightForeArm;
        private Transform rightHand;
        private Transform leftUpLeg;
        private Transform leftLeg;
        private Transform leftFoot;
        private Transform rightUpLeg;
        private Transform rightLeg;
        private Transform rightFoot;
        private Transform thor;
        private Transform thorVisual;
        private Transform thorChest;
        /// <summary>
        /// Carrier position from the previous LateUpdate, used to derive its velocity.
        /// </summary>
        private Vector3 lastThorPosition;
        /// <summary>
        /// Last held pose; it is kept after the carry ends so the blend-out starts from where the
        /// rider was last held.
        /// </summary>
        private Vector3 holdPosition;
        private Quaternion holdRotation;
        /// <summary>
        /// Blend factor from 0 (rest) to 1 (fully held), moving at 5 per second, so a full blend in
        /// or out takes 0.2 seconds.
        /// </summary>
        private float weight;
        private float timeout;
        public Vector3 FlightDirection => flightDirection;
        /// <summary>
        /// Reuses the component if present; adding one runs Awake at once, so the rest transform
        /// and bones are cached before Set is called.
        /// </summary>
        public static RiderPose Get(Player player)
        {
            RiderPose pose = player.GetComponent<RiderPose>();
            return pose != null ? pose : player.gameObject.AddComponent<RiderPose>();
        }

        /// <summary>
        /// Without a visual, every field stays unset and LateUpdate only updates weight. Bone
        /// fields stay null when the rig has no Animator or is not humanoid.
        /// </summary>
        private void Awake()
        {
            GameObject visualObject = GetComponent<Player>().GetVisual();
            visual = visualObject != null ? visualObject.transform : null;
            if (visual == null) return;
            visualPosition = visual.localPosition;
            visualRotation = visual.localRotation;
            Animator animator = visual.GetComponentInChildren<Animator>();
            if (animator != null && animator.isHuman)
            {
                static Transform bone(Animator animator, HumanBodyBones bone) => animator.GetBoneTransform(bone);
                spine = bone(animator, HumanBodyBones.Spine);
                chest = bone(animator, HumanBodyBones.Chest);
                neck = bone(animator, HumanBodyBones.Neck);
                leftArm = bone(animator, HumanBodyBones.LeftUpperArm);
                leftForeArm = bone(animator, HumanBodyBones.LeftLowerArm);
                leftHand = bone(animator, HumanBodyBones.LeftHand);
                rightArm = bone(animator, HumanBodyBones.RightUpperArm);
                rightForeArm = bone(animator, HumanBodyBones.RightLowerArm);
                rightHand = bone(animator, HumanBodyBones.RightHand);
                leftUpLeg = bone(animator, HumanBodyBones.LeftUpperLeg);
                leftLeg = bone(animator, HumanBodyBones.LeftLowerLeg);
                leftFoot = bone(animator, HumanBodyBones.LeftFoot);
                rightUpLeg = bone(animator, HumanBodyBones.RightUpperLeg);
                rightLeg = bone(animator, HumanBodyBones.RightLowerLeg);
                rightFoot = bone(animator, HumanBodyBones.RightFoot);
            }
        }

        /// <summary>
        /// Re-enables the component, which disables itself after blending out. Each call with a
        /// carrier restarts a 30 second timeout. If the carrier has no visual, its root transform
        /// is used instead, and thorChest stays null on a non-humanoid rig. The rider's capsule
        /// collider is off while a carrier is set and back on when cleared.
        /// </summary>
        public void Set(Player thorPlayer)
        {
            enabled = true;
            thor = thorPlayer != null ? thorPlayer.transform : null;
            thorVisual = null;
            thorChest = null;
            if (thor != null)
            {
                lastThorPosition = thor.position;
                flightDirection = thor.forward;
                timeout = Time.time + 30f;
                GameObject visual = thorPlayer!.GetVisual();
                thorVisual = visual != null ? visual.transform : thor;
                Animator animator = visual != null ? visual.GetComponentInChildren<Animator>() : null;
                thorChest = animator != null && animator.isHuman ? animator.GetBoneTransform(HumanBodyBones.Chest) : null;
            }
            CapsuleCollider collider = capsule(GetComponent<Character>());
            if (collider != null)
            {
                collider.enabled = thor == null;
            }
        }

        /// <summary>
        /// Reads Character's private m_collider field through Harmony's field accessor.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, CapsuleCollider> capsule = AccessTools.FieldRefAccess<Character, CapsuleCollider>("m_collider");

        private void LateUpdate()
        {
            if (thor != null && Time.time > timeout)
            {
                Set(null);
            }
            float dt = Time.deltaTime;
            if (thor != null && dt > 0f)
            {
                // The guard on dt keeps this from dividing by zero while paused. Example: a 0.1
                // unit move in 0.02 s is 5 units per second, a squared value of 25, above 4, so
                // the direction turns 10 × 0.02 = 0.2 of the way toward the motion.
                Vector3 velocity = (thor.position - lastThorPosition) / dt;
                if (velocity.sqrMagnitude > 4f)
                {
                    flightDirection = Vector3.Slerp(flightDirection, velocity.normalized, 10f * dt).normalized;
                }
                lastThorPosition = thor.position;
            }
            weight = Mathf.MoveTowards(weight, thor != null ? 1f : 0f, dt * 5f);
            if (visual == null) return;
            // Snaps back to the exact rest transform, then stops updating until Set runs again.
            if (weight <= 0f)
            {
                visual.localPosition = visualPosition;
                visual.localRotation = visualRotation;
                enabled = false;
                return;
            }
            // thorVisual is null only after the carry has ended, so the visual eases from the last
            // held pose back toward rest as weight falls.
            if (thorVisual == null)
            {
                visual.position = Vector3.Lerp(transform.TransformPoint(visualPosition), holdPosition, weight);
                visual.rotation = Quaternion.Slerp(transform.rotation * visualRotation, holdRotation, weight);
                return;
            }
            holdRotation = thorVisual.rotation;
            holdPosition = thorVisual.position - thorVisual.forward * Back;
            visual.position = Vector3.Lerp(transform.TransformPoint(visualPosition), holdPosition, weight);
            visual.rotation = Quaternion.Slerp(transform.rotation * visualRotation, holdRotation, weight);
            Vector3 up = thorVisual.up;
            Vector3 fwd = thorVisual.forward;
            Vector3 right = thorVisual.right;
            // Bone targets are offsets built from the carrier's up, forward and right axes, so the
            // pose follows the carrier's orientation.
            PoseMath.Aim(spine, chest, PoseMath.Frame(new Vector3(0f, 1f, .15f), up, fwd, right), weight);
            PoseMath.Aim(chest, neck, PoseMath.Frame(new Vector3(0f, 1f, .2f), up, fwd, right), weight);
            // Falls back to a point 1.3 units above the carrier's visual origin when it has no
            // chest bone.
            Vector3 middle = thorChest != null ? thorChest.position : thorVisual.position + up * 1.3f;
            Vector3 shoulders = leftArm != null && rightArm != null ? (leftArm.position + rightArm.position) * .5f : middle;
            Arm(leftArm, leftForeArm, leftHand, -1f, middle, shoulders, up, fwd, right);
            Arm(rightArm, rightForeArm, rightHand, 1f, middle, shoulders, up, fwd, right);
            Leg(leftUpLeg, leftLeg, leftFoot, -1f, up, fwd, right);
            Leg(rightUpLeg, rightLeg, rightFoot, 1f, up, fwd, right);
        }

        /// <summary>
        /// The grip for the left arm (side -1) is 0.16 forward, 0.14 left and 0.02 down from the
        /// carrier's chest. The right grip mirrors it sideways and sits 0.02 up.
        /// </summary>
        private void Arm(Transform upper, Transform lower, Transform hand, float side, Vector3 middle, Vector3 shoulders, Vector3 up, Vector3 fwd, Vector3 right)
        {
            Vector3 grip = middle + fwd * .16f + right * (side * .14f) + up * (.02f * side);
            PoseMath.Reach(upper, lower, hand, grip, shoulders + PoseMath.Frame(new Vector3(side, -.5f, -.1f), up, fwd, right), fwd, weight);
        }

        /// <summary>
        /// Thighs splay outward by side × 0.45 and point forward 0.55 while angled down, and shins
        /// hang mostly down, slightly back, giving a straddling pose.
        /// </summary>
        private void Leg(Transform thigh, Transform shin, Transform foot, float side, Vector3 up, Vector3 fwd, Vector3 right)
        {
            PoseMath.Aim(thigh, shin, PoseMath.Frame(new Vector3(side * .45f, -.8f, .55f), up, fwd, right), weight);
            PoseMath.Aim(shin, foot, PoseMath.Frame(new Vector3(side * .1f, -1f, -.15f), up, fwd, right), weight);
        }

        /// <summary>
        /// Restores the rest transform if the component is removed mid-pose.
        /// </summary>
        private void OnDestroy()
        {
            if (visual != null)
            {
                visual.localPosition = visualPosition;
                visual.localRotation = visualRotation;
            }
        }
    }
}
