/*
 * Drives a procedural climbing pose on a humanoid player visual, running its LateUpdate after
 * scripts with a lower execution order value. Get fetches or attaches the component, Set switches
 * climbing on or off and re-enables it, and SetBow sets the target for the perched bow blend. Each
 * frame it fades a weight toward the on state, advances a cycle phase from the root's movement and
 * smooths the synced draw value. It then tilts the visual and rewrites bone world rotations
 * through the PoseMath helpers, each of which skips null bones. Once the weight reaches zero it
 * restores the visual's saved local transform and disables itself.
 */
using UnityEngine;

// Procedural climbing pose for the player visual. Hands alternate up the
// wall, each moving with the opposite foot, while the other limbs work as
// anchors. A perched bow pose can be blended in on top.
namespace LoreAccurateDemigods
{
    // Bone helpers that set world rotations directly.
    internal static class PoseMath
    {
        // Rotates a bone so the segment toward child points along dir,
        // by weight w.
        public static void Aim(Transform bone, Transform child, Vector3 dir, float w)
        {
            // A near-zero direction has no usable heading, and a weight of zero or less means no
            // change.
            if (bone == null || child == null || dir.sqrMagnitude < 0.0001f || w <= 0f)
            {
                return;
            }
            Vector3 current = child.position - bone.position;
            // Coincident bone and child positions give no segment direction to rotate from.
            if (current.sqrMagnitude <= 0.0001f)
            {
                return;
            }
            // Slerping from identity scales the world-space delta rotation by w, so w = 0.5 turns
            // the bone half the angle. Multiplying on the left applies it in world space, and
            // child bones move with it.
            bone.rotation =
                Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(current, dir), w) *
                bone.rotation;
        }

        // Places a three-bone chain toward target with pole as the elbow
        // or knee direction. Clamps at full extension.
        public static void Reach(Transform upper, Transform lower, Transform end, Vector3 target, Vector3 pole, Vector3 fwd, float w)
        {
            if (upper == null || lower == null || end == null || w <= 0f)
            {
                return;
            }
            // Sets the upper bone to a fixed direction along fwd before the final aim below; the
            // bone lengths measured next do not depend on this rotation.
            Aim(upper, lower, fwd, w);
            float a = Vector3.Distance(upper.position, lower.position);
            float b = Vector3.Distance(lower.position, end.position);
            Vector3 to = target - upper.position;
            // The clamp keeps a valid triangle. With a = 0.3 and b = 0.25, d stays within [0.06,
            // 0.54], so a target 0.8 away is treated as 0.54 away with the limb almost straight.
            float d = Mathf.Clamp(to.magnitude, Mathf.Abs(a - b) + 0.01f, a + b - 0.01f);
            Vector3 axis = to.sqrMagnitude > 0.0001f ? to.normalized : fwd;
            // The bend direction is the pole's offset with its component along the reach axis
            // removed; a pole lying on that axis falls back to straight down.
            Vector3 bend = Vector3.ProjectOnPlane(pole - upper.position, axis);
            bend = bend.sqrMagnitude > 0.0001f ? bend.normalized : -Vector3.up;
            // Law of cosines gives the cosine of the angle at the upper joint. For a = 0.3, b =
            // 0.25, d = 0.4: h = (0.09 + 0.16 − 0.0625) / 0.24 ≈ 0.781, so the joint sits 0.234
            // along the axis and about 0.187 toward the bend.
            float h = Mathf.Clamp((a * a + d * d - b * b) / (2f * a * d), -1f, 1f);
            Vector3 joint = upper.position + axis * (a * h) + bend * (a * Mathf.Sqrt(1f - h * h));
            Aim(upper, lower, joint - upper.position, w);
            // The lower segment aims at the clamped point axis × d rather than the raw target,
            // using lower's position after the first aim moved it. An out-of-reach target
            // therefore leaves the end short on the same line.
            Aim(lower, end, upper.position + axis * d - lower.position, w);
        }

        // Rotates a bone about a world axis by weighted degrees.
        public static void Turn(Transform bone, Vector3 axis, float degrees, float w)
        {
            if (bone != null)
            {
                // Left multiplication makes the axis a world axis, and w scales the angle.
                bone.rotation = Quaternion.AngleAxis(degrees * w, axis) * bone.rotation;
            }
        }

        // Rolls the forearm so the line from little to index finger faces across.
        public static void Palm(Transform fore, Transform hand, Transform index, Transform little, Vector3 across, float w)
        {
            if (fore == null || hand == null || index == null || little == null)
            {
                return;
            }
            // The forearm's own direction is the roll axis. The little-to-index line and the
            // wanted direction are both flattened onto the plane perpendicular to it, and the
            // signed angle between them, scaled by w, is the roll.
            Vector3 axis = (hand.position - fore.position).normalized;
            Vector3 current = Vector3.ProjectOnPlane(index.position - little.position, axis);
            Vector3 wanted = Vector3.ProjectOnPlane(across, axis);
            // A direction parallel to the forearm flattens to nothing, so no roll is applied.
            if (current.sqrMagnitude > 0.00001f && wanted.sqrMagnitude > 0.00001f)
            {
                fore.rotation = Quaternion.AngleAxis(Vector3.SignedAngle(current, wanted, axis) * w, axis) * fore.rotation;
            }
        }

        // Expresses a vector in a character frame.
        public static Vector3 Frame(Vector3 local, Vector3 up, Vector3 fwd, Vector3 right)
        {
            // Local x, y and z map to right, up and forward, so (0, 1, 0.1) points mostly up with
            // a slight forward lean.
            return right * local.x + up * local.y + fwd * local.z;
        }
    }

    /// <summary>
    /// An order of 10003 places this LateUpdate after scripts with lower order values in the same
    /// frame.
    /// </summary>
    [DefaultExecutionOrder(10003)]
    internal class ClimbPose : MonoBehaviour
    {
        /// <summary>
        /// Hand heights are relative to the shoulder midpoint and foot heights are relative to the
        /// hip midpoint; each limb moves between its high and low value over one cycle.
        /// </summary>
        private const float HandHigh = 0.46f;
        private const float HandLow = -0.06f;
        private const float FootHigh = -0.28f;
        private const float FootLow = -0.8f;
        /// <summary>
        /// Stance is the planted fraction of the cycle. Stride is the movement distance that
        /// advances the phase by one full cycle.
        /// </summary>
        private const float Stance = 0.72f;
        private const float Stride = 0.72f;
        /// <summary>
        /// Perched leg targets: below the hips, out to each side, and behind the surface point used
        /// by Perch.
        /// </summary>
        private const float LegDrop = -0.6f;
        private const float LegWide = 0.3f;
        private const float LegBehind = 0.34f;
        /// <summary>
        /// Extra torso twist in degrees added at full raise, on top of the clamped view yaw.
        /// </summary>
        private const float StanceTwist = 70f;
        private const float MaxLookYaw = 75f;
        private const float MinLookPitch = -50f;
        private const float MaxLookPitch = 60f;
        /// <summary>
        /// Seconds that raised stays targeted at 1 after the last positive draw value.
        /// </summary>
        private const float ShotHold = 0.5f;

        /// <summary>
        /// The visual's local pose captured in Awake; it is the base the lean is applied on and is
        /// restored by RestoreBody.
        /// </summary>
        private Transform visual;
        private Vector3 visualPosition;
        private Quaternion visualRotation;
        /// <summary>
        /// Any of these stays null when there is no humanoid Animator or the rig lacks that bone,
        /// and the helpers then skip it.
        /// </summary>
        private Transform spine, chest, upperChest, neck, head;
        private Transform leftArm, leftForeArm, leftHand, leftMiddle, leftIndex, leftLittle;
        private Transform rightArm, rightForeArm, rightHand, rightMiddle, rightIndex, rightLittle;
        private Transform leftUpLeg, leftLeg, leftFoot, leftToes;
        private Transform rightUpLeg, rightLeg, rightFoot, rightToes;
        private Player player;

        private bool bow;
        private float bowWeight;
        /// <summary>
        /// raised and bowWeight are blends between 0 and 1; lastDrawing is the Time.time when a
        /// positive draw was last seen.
        /// </summary>
        private float raised; // lingering raise past the shot
        private float drawn; // smoothed bowstring pull
        private float lastDrawing;

        private bool on;
        /// <summary>
        /// weight fades toward on; phase stays within [0, 1).
        /// </summary>
        private float weight;
        private float phase;
        private Vector3 lastPosition;

        /// <summary>
        /// Adding the component runs its Awake, which looks up the Player on this same object.
        /// </summary>
        public static ClimbPose Get(Player player)
        {
            ClimbPose pose = player.GetComponent<ClimbPose>();
            return pose != null ? pose : player.gameObject.AddComponent<ClimbPose>();
        }

        private void Awake()
        {
            player = GetComponent<Player>();
            GameObject visualRoot = player.GetVisual();
            visual = visualRoot != null ? visualRoot.transform : null;
            if (visual != null)
            {
                // Saving the local pose lets each frame rebuild the lean from rest instead of
                // stacking it on the previous frame.
                visualPosition = visual.localPosition;
                visualRotation = visual.localRotation;
            }
            Animator animator = visualRoot != null ? visualRoot.GetComponentInChildren<Animator>() : null;
            // GetBoneTransform needs a humanoid Animator. Without one every bone stays null, and
            // only the whole-visual tilt is applied.
            if (animator != null && animator.isHuman)
            {
                spine = animator.GetBoneTransform(HumanBodyBones.Spine);
                chest = animator.GetBoneTransform(HumanBodyBones.Chest);
                upperChest = animator.GetBoneTransform(HumanBodyBones.UpperChest);
                neck = animator.GetBoneTransform(HumanBodyBones.Neck);
                head = animator.GetBoneTransform(HumanBodyBones.Head);
                leftArm = animator.GetBoneTransform(HumanBodyBones.LeftUpperArm);
                leftForeArm = animator.GetBoneTransform(HumanBodyBones.LeftLowerArm);
                leftHand = animator.GetBoneTransform(HumanBodyBones.LeftHand);
                leftMiddle = animator.GetBoneTransform(HumanBodyBones.LeftMiddleProximal);
                leftIndex = animator.GetBoneTransform(HumanBodyBones.LeftIndexProximal);
                leftLittle = animator.GetBoneTransform(HumanBodyBones.LeftLittleProximal);
                rightArm = animator.GetBoneTransform(HumanBodyBones.RightUpperArm);
                rightForeArm = animator.GetBoneTransform(HumanBodyBones.RightLowerArm);
                rightHand = animator.GetBoneTransform(HumanBodyBones.RightHand);
                rightMiddle = animator.GetBoneTransform(HumanBodyBones.RightMiddleProximal);
                rightIndex = animator.GetBoneTransform(HumanBodyBones.RightIndexProximal);
                rightLittle = animator.GetBoneTransform(HumanBodyBones.RightLittleProximal);
                leftUpLeg = animator.GetBoneTransform(HumanBodyBones.LeftUpperLeg);
                leftLeg = animator.GetBoneTransform(HumanBodyBones.LeftLowerLeg);
                leftFoot = animator.GetBoneTransform(HumanBodyBones.LeftFoot);
                leftToes = animator.GetBoneTransform(HumanBodyBones.LeftToes);
                rightUpLeg = animator.GetBoneTransform(HumanBodyBones.RightUpperLeg);
                rightLeg = animator.GetBoneTransform(HumanBodyBones.RightLowerLeg);
                rightFoot = animator.GetBoneTransform(HumanBodyBones.RightFoot);
                rightToes = animator.GetBoneTransform(HumanBodyBones.RightToes);
            }
        }

        public void Set(bool value)
        {
            on = value;
            // Enabling happens for both values, because switching off still needs frames to fade
            // the weight to zero before the restore.
            enabled = true;
            // Resetting lastPosition keeps the first frame's delta from counting the distance
            // moved since the previous climb.
            lastPosition = transform.position;
            if (!value)
            {
                bow = false;
            }
        }

        public void SetBow(bool value)
        {
            // Only the target changes; bowWeight fades toward it in LateUpdate.
            bow = value;
        }

        // Raised and drawn are smoothed from the synced draw value; the raise
        // persists briefly after a shot so back-to-back shots keep the
        // perch instead of dipping each time.
        private void UpdateDraw(float dt)
        {
            ZNetView nview = KvasirDisguise.nview(player);
            // The draw value is read from the player's ZDO under KvasirClimb.DrawKey, and is 0
            // when the view is missing or invalid.
            float target = nview != null && nview.IsValid() ? nview.GetZDO().GetFloat(KvasirClimb.DrawKey, 0f) : 0f;
            if (target > 0f)
            {
                lastDrawing = Time.time;
            }
            // Moving at 9 per second, raised reaches its target in about 0.11 s. If drawing stops
            // at t = 10, raised stays at 1 until t = 10.5 and reaches 0 near t = 10.61.
            raised = Mathf.MoveTowards(raised, Time.time - lastDrawing < ShotHold ? 1f : 0f, dt * 9f);
            // The pull rises at 6 per second and falls at 25 per second, so the release is about
            // four times quicker than the draw.
            drawn = Mathf.MoveTowards(drawn, target, dt * (target > drawn ? 6f : 25f));
        }

        private void LateUpdate()
        {
            // At 6 per second the pose fades fully in or out in about 0.17 s.
            weight = Mathf.MoveTowards(weight, on ? 1f : 0f, Time.deltaTime * 6f);
            if (weight <= 0f)
            {
                RestoreBody();
                // Set is what re-enables the component after this.
                enabled = false;
                return;
            }
            Vector3 delta = transform.position - lastPosition;
            lastPosition = transform.position;
            float horizontal = new Vector2(delta.x, delta.z).magnitude;
            // Vertical movement counts when it dominates; otherwise the horizontal distance counts
            // as positive rise, so sideways moves also advance the cycle. Descending runs it
            // backwards.
            float rise = Mathf.Abs(delta.y) > horizontal ? delta.y : horizontal;
            // A jump of a unit or more in one frame is ignored. A rise of 0.036 advances the phase
            // by 0.05.
            if (Mathf.Abs(rise) < 1f)
            {
                phase = Mathf.Repeat(phase + rise / Stride, 1f);
            }
            bowWeight = Mathf.MoveTowards(bowWeight, bow ? 1f : 0f, Time.deltaTime * 5f);
            UpdateDraw(Time.deltaTime);
            // Runs after UpdateDraw so Perch reads this frame's raised and drawn values.
            Pose(phase, weight, bowWeight);
        }

        // Sink from high to low for part of the cycle, then lift back
        // high while swinging off the wall.
        private static void Cycle(float q, float high, float low, out float y, out float off)
        {
            // Example for the hands: at q = 0.36, y = 0.46 + (−0.52 × 0.5) = 0.2 with off = 0. At
            // q = 0.86, e = 0.5, so y = 0.2 again and off peaks at 1.
            q = Mathf.Repeat(q, 1f);
            if (q < Stance)
            {
                y = Mathf.Lerp(high, low, q / Stance);
                off = 0f;
            }
            else
            {
                float e = (q - Stance) / (1f - Stance);
                y = Mathf.Lerp(low, high, Mathf.SmoothStep(0f, 1f, e));
                off = Mathf.Sin(e * Mathf.PI);
            }
        }

        private void Pose(float p, float all, float perch)
        {
            if (visual == null)
            {
                return;
            }
            // walk is the climbing weight that fades out as the perch fades in; sway likewise
            // drops to zero when fully perched.
            float walk = all * (1f - perch);
            float sway = Mathf.Sin(p * Mathf.PI * 2f) * (1f - perch);
            // Yaw sways by up to ±5°, and the forward pitch grows from 3° to 7° with the perch,
            // all applied after the saved rest rotation.
            Quaternion lean = Quaternion.AngleAxis(5f * sway * all, Vector3.up) *
                              Quaternion.AngleAxis(Mathf.Lerp(3f, 7f, perch) * all, Vector3.right);
            Vector3 pivot = Vector3.up;
            visual.localRotation = visualRotation * lean;
            // Adding pivot − lean × pivot keeps the local point one unit up fixed, so the visual
            // tilts about that point instead of its origin; the last term shifts it sideways with
            // the sway.
            visual.localPosition = visualPosition + visualRotation * (pivot - lean * pivot +
                Vector3.right * (-0.035f * sway * all));
            // The axes are read after the tilt, so every target below follows the lean.
            Vector3 up = visual.up;
            Vector3 fwd = visual.forward;
            Vector3 right = visual.right;

            PoseMath.Aim(spine, chest, PoseMath.Frame(new Vector3(0f, 1f, 0.1f), up, fwd, right), all);
            // The chest aims at the neck when the rig has no upper chest.
            PoseMath.Aim(chest, upperChest != null ? upperChest : neck,
                PoseMath.Frame(new Vector3(0f, 1f, 0.08f), up, fwd, right), all);
            if (upperChest != null)
            {
                PoseMath.Aim(upperChest, neck, PoseMath.Frame(new Vector3(0f, 1f, 0.1f), up, fwd, right), all);
            }
            // These turns are weighted by walk, so the torso counter-twist and head tilt fade out
            // as the perch blends in.
            PoseMath.Turn(chest, up, -7f * sway, walk);
            PoseMath.Turn(upperChest, up, -7f * sway, walk);
            PoseMath.Turn(neck, right, -12f, walk);
            PoseMath.Turn(head, right, -14f, walk);

            // When bones are missing, both midpoints are estimated from the root position.
            Vector3 shoulders = leftArm != null && rightArm != null
                ? (leftArm.position + rightArm.position) * 0.5f
                : transform.position + Vector3.up * 1.45f;
            Vector3 hips = leftUpLeg != null && rightUpLeg != null
                ? (leftUpLeg.position + rightUpLeg.position) * 0.5f
                : transform.position + Vector3.up;
            // Hand and foot targets are set relative to a point 0.42 in front of the root along
            // its forward.
            Vector3 wall = transform.position + transform.forward * 0.42f;
            // The left hand and right foot share phase p + 0.5 and the right hand and left foot
            // share p, so diagonal pairs move together, half a cycle apart.
            HandTo(leftArm, leftForeArm, leftHand, leftMiddle, -1f, p, shoulders, wall, up, fwd, right, walk);
            HandTo(rightArm, rightForeArm, rightHand, rightMiddle, 1f, p + 0.5f, shoulders, wall, up, fwd, right, walk);
            FootTo(leftUpLeg, leftLeg, leftFoot, leftToes, -1f, p + 0.5f, hips, wall, up, fwd, right, walk);
            FootTo(rightUpLeg, rightLeg, rightFoot, rightToes, 1f, p, hips, wall, up, fwd, right, walk);

            if (perch > 0f)
            {
                // Perch runs after the climb pose and adds to the bone rotations it left.
                Perch(all * perch, shoulders, hips, up, fwd, right);
            }
        }

        // Perched: legs hang from the hips on either side, the torso
        // twists toward the view (yaw up to 75 degrees, pitch 60 up /
        // 50 down), the bow hand holds out along the view and the string
        // hand draws back along it.
        private void Perch(float w, Vector3 center, Vector3 hips, Vector3 up, Vector3 fwd, Vector3 right)
        {
            // This point lies 0.42 behind the root, and the hanging legs are placed relative to
            // it.
            Vector3 wall = transform.position - transform.forward * 0.42f;
            LegRound(leftUpLeg, leftLeg, leftFoot, leftToes, -1f, hips, wall, up, fwd, right, w);
            LegRound(rightUpLeg, rightLeg, rightFoot, rightToes, 1f, hips, wall, up, fwd, right, w);

            Vector3 look = player.GetLookDir();
            Vector3 flat = Vector3.ProjectOnPlane(look, Vector3.up);
            // Yaw is measured from the body's forward to the flattened view and clamped to ±75°; a
            // view straight up or down gives 0.
            float yaw = flat.sqrMagnitude > 0.001f
                ? Mathf.Clamp(Vector3.SignedAngle(transform.forward, flat, Vector3.up), -MaxLookYaw, MaxLookYaw)
                : 0f;
            // For look.y = 0.5 the pitch is 30°, which lies within the −50° to 60° clamp.
            float pitch = Mathf.Clamp(Mathf.Asin(Mathf.Clamp(look.y, -1f, 1f)) * Mathf.Rad2Deg, MinLookPitch, MaxLookPitch);
            float twist = yaw + StanceTwist * raised;
            // The spine, chest and upper chest take 0.3, 0.35 and 0.35 of the twist, which sums to
            // the full twist when all three exist; the neck turns back by up to 56°.
            PoseMath.Turn(spine, up, twist * 0.3f, w);
            PoseMath.Turn(chest, up, twist * 0.35f, w);
            PoseMath.Turn(upperChest, up, twist * 0.35f, w);
            PoseMath.Turn(neck, up, -56f * raised, w);

            // The shoulder midpoint is re-read because the torso twist has moved the shoulders.
            center = leftArm != null && rightArm != null ? (leftArm.position + rightArm.position) * 0.5f : center;
            // viewward is the body forward pitched and then yawed to the clamped view. widthward
            // is up made perpendicular to it, and sideways completes the frame.
            Vector3 viewward = Quaternion.AngleAxis(yaw, up) *
                               (fwd * Mathf.Cos(pitch * Mathf.Deg2Rad) + up * Mathf.Sin(pitch * Mathf.Deg2Rad));
            Vector3 widthward = Vector3.ProjectOnPlane(up, viewward).normalized;
            Vector3 sideways = Vector3.Cross(widthward, viewward);
            Vector3 nockWay = (up * 0.6f + right * 0.8f).normalized;
            // The lowered pose holds the bow hand in front of the chest, with the string hand 0.18
            // up and out along nockWay; raised blends each hand toward its aiming target.
            Vector3 lvLow = center + PoseMath.Frame(new Vector3(-0.12f, -0.3f, 0.42f), up, fwd, right);
            Vector3 lvHigh = lvLow + nockWay * 0.18f;
            Vector3 lvGrip = PoseMath.Frame(new Vector3(0f, -0.1f, 1f), up, fwd, right);
            // The bow hand holds out along the view; the string hand draws
            // back along it.
            Vector3 bowHand = center + PoseMath.Frame(new Vector3(0.11f, 0f, 0.83f), widthward, viewward, sideways);
            // As drawn goes from 0 to 1, the string hand moves from 0.55 ahead of the shoulders to
            // 0.11 behind them along the view.
            Vector3 stringHand = center + PoseMath.Frame(new Vector3(0.21f, 0.04f,
                Mathf.Lerp(0.55f, -0.11f, drawn)), widthward, viewward, sideways);
            Vector3 grip = Vector3.Lerp(fwd, viewward, raised);
            PoseMath.Reach(leftArm, leftForeArm, leftHand, Vector3.Lerp(lvLow, bowHand, raised),
                center + Vector3.Lerp(PoseMath.Frame(new Vector3(-1f, -0.8f, -0.1f), up, fwd, right), PoseMath.Frame(new Vector3(-0.2f, -1f, 0.1f), widthward, viewward, sideways), raised), grip, w);
            PoseMath.Reach(rightArm, rightForeArm, rightHand, Vector3.Lerp(lvHigh, stringHand, raised),
                center + Vector3.Lerp(PoseMath.Frame(new Vector3(1f, -0.8f, -0.1f), up, fwd, right), PoseMath.Frame(new Vector3(0.6f, 0.05f, -1f), widthward, viewward, sideways), raised), grip, w);
            Vector3 bowFinger = PoseMath.Frame(new Vector3(-0.03f, -0.12f, 0.99f), widthward, viewward, sideways);
            Vector3 bowWidth = PoseMath.Frame(new Vector3(0.31f, 0.93f, 0.2f), widthward, viewward, sideways);
            Vector3 stringFinger = PoseMath.Frame(new Vector3(0.32f, 0.13f, 0.94f), widthward, viewward, sideways);
            Vector3 stringWidth = PoseMath.Frame(new Vector3(-0.26f, 0.97f, 0.03f), widthward, viewward, sideways);
            // The finger and knuckle directions blend from the lowered pose to the aiming pose by
            // raised.
            Grip(leftForeArm, leftHand, leftMiddle, leftIndex, leftLittle, Vector3.Lerp(lvGrip, bowFinger, raised),
                Vector3.Lerp(nockWay, bowWidth, raised), w);
            Grip(rightForeArm, rightHand, rightMiddle, rightIndex, rightLittle, Vector3.Lerp(lvGrip, stringFinger, raised),
                Vector3.Lerp(nockWay, stringWidth, raised), w);
        }

        // Rolls the forearm so the knuckle line faces width, points the
        // fingers along finger, then rolls the hand to match.
        private static void Grip(Transform fore, Transform hand, Transform middle, Transform index, Transform little, Vector3 finger, Vector3 width, float w)
        {
            // The forearm is rolled first, then the hand is aimed, and then the hand is rolled
            // again, because aiming the hand changes its knuckle line.
            PoseMath.Palm(fore, hand, index, little, width, w);
            PoseMath.Aim(hand, middle, finger, w);
            PoseMath.Palm(hand, middle, index, little, width, w);
        }

        private void LegRound(Transform upper, Transform lower, Transform foot, Transform toes, float side, Vector3 hips, Vector3 surface, Vector3 up, Vector3 fwd, Vector3 right, float w)
        {
            Vector3 target = hips + up * LegDrop + right * (side * LegWide);
            // Afterwards the target sits LegBehind past the surface point along the root's
            // forward, which is 0.76 behind the root.
            target += transform.forward * (Vector3.Dot(surface - target, transform.forward) - LegBehind);
            PoseMath.Reach(upper, lower, foot, target,
                hips + PoseMath.Frame(new Vector3(side, 0.1f, 0.7f), up, fwd, right), fwd, w);
            PoseMath.Aim(foot, toes, PoseMath.Frame(new Vector3(-side * 0.8f, -0.1f, -0.6f), up, fwd, right), w);
        }

        private void HandTo(Transform upper, Transform lower, Transform hand, Transform finger, float side, float q, Vector3 center, Vector3 surface, Vector3 up, Vector3 fwd, Vector3 right, float w)
        {
            Cycle(q, HandHigh, HandLow, out float y, out float off);
            // The hand spreads sideways by 0.03 more at the peak of the swing.
            Vector3 target = center + up * y + right * (side * (0.2f + 0.03f * off));
            // The hand is placed 0.03 short of the wall point and pulled back by up to 0.16 during
            // the swing: 0.39 ahead of the root when planted, 0.23 at mid-swing.
            target += transform.forward * (Vector3.Dot(surface - target, transform.forward) - 0.03f - 0.16f * off);
            // The pole lies below and to the side of the shoulders, so elbows bend down and
            // outward.
            PoseMath.Reach(upper, lower, hand, target,
                center + PoseMath.Frame(new Vector3(side, -0.75f, -0.1f), up, fwd, right), fwd, w);
            PoseMath.Aim(hand, finger, PoseMath.Frame(new Vector3(0f, 0.75f, 0.65f), up, fwd, right), w);
        }

        private void FootTo(Transform upper, Transform lower, Transform foot, Transform toes, float side, float q, Vector3 hips, Vector3 surface, Vector3 up, Vector3 fwd, Vector3 right, float w)
        {
            Cycle(q, FootHigh, FootLow, out float y, out float off);
            Vector3 target = hips + up * y + right * (side * (0.17f + 0.02f * off));
            // Feet rest 0.1 short of the wall point and pull back by up to 0.14 more while
            // swinging.
            target += transform.forward * (Vector3.Dot(surface - target, transform.forward) - 0.1f - 0.14f * off);
            PoseMath.Reach(upper, lower, foot, target, hips +
                PoseMath.Frame(new Vector3(side * 0.9f, 0.25f, 0.9f), up, fwd, right), fwd, w);
            PoseMath.Aim(foot, toes, PoseMath.Frame(new Vector3(side * 0.3f, 0.2f, 1f), up, fwd, right), w);
        }

        private void RestoreBody()
        {
            // Only the visual's local position and rotation are reset here; no bone rotations are
            // touched.
            if (visual != null)
            {
                visual.localPosition = visualPosition;
                visual.localRotation = visualRotation;
            }
        }

        private void OnDestroy()
        {
            // Restoring on destroy keeps a removed component from leaving the visual tilted.
            RestoreBody();
        }
    }
}
