/*
 * Drives the visuals of a charged, tentacle-propelled leap by posing the player's visual body and
 * legs and drawing four tentacles plus a rope with line renderers. Callers get the component
 * through Of and must call Charge in the same frame, because timeout starts at zero and the first
 * LateUpdate would otherwise set ending and destroy the component at once. After Charge, Launch
 * starts the flight clock, Rope, Detach and End steer the rope, and End or the 40-second timeout
 * fades weight to zero. Once weight is zero the component destroys itself, and OnDestroy restores
 * the body and removes the lines.
 */
using System;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using NorseDemigods;
using UnityEngine;

namespace LoreAccurateDemigods
{
    /// <summary>
    /// The high execution order makes this LateUpdate run after default-order scripts, so the pose
    /// written here overrides theirs for the frame.
    /// </summary>
    [DefaultExecutionOrder(10003)]
    internal class SwingFx : MonoBehaviour
    {
        private readonly LineRenderer[] lines = new LineRenderer[Tentacles];
        private readonly Vector3[] anchors = new Vector3[Tentacles];
        /// <summary>
        /// A negative value means not launched yet, and several curves branch on that sign.
        /// </summary>
        private float launchTime = -1;
        private Quaternion lean = Quaternion.identity;

        private const int Tentacles = 4;
        private const int Points = 20;
        private const int RopePoints = 16;
        private const float DriveTime = 0.30f;
        private const float PinnedAfterLaunch = 0.20f;
        private const float RetractTime = 0.30f;
        private const float RopeExtend = 0.10f;
        private const float RopeRetract = 0.125f;
        private const float Sink = 0.35f;
        private const float Timeout = 40f;
        private const float MaxStretch = 3.6f;
        /// <summary>
        /// X is the side (-1 left, +1 right) and Y is the shoulder height of each tentacle root.
        /// Indices 0 and 1 form the upper pair.
        /// </summary>
        private static readonly Vector2[] Layout =
        {
            new Vector2(-1f, 1.45f), new Vector2(1f, 1.45f),
            new Vector2(-1f, 1.10f), new Vector2(1f, 1.10f)
        };

        /// <summary>
        /// Reuses an existing component so that repeated casts on one player share one set of lines
        /// and one saved rest pose.
        /// </summary>
        public static SwingFx Of(Player player)
        {
            var existing = player.GetComponent<SwingFx>();
            return existing != null
                ? existing
                : player.gameObject.AddComponent<SwingFx>();
        }

        private Transform visual;
        private Vector3 visualPosition;
        private Quaternion visualRotation;
        private Transform spine, leftUpLeg, leftLeg, leftFoot, leftToes;
        private Transform rightUpLeg, rightLeg, rightFoot, rightToes;
        private LineRenderer rope;
        private Vector3 ropeAnchor;
        private bool roped, ropeOut;
        private float ropeTime, chargeTime;
        private bool driven, ending;
        private float weight, timeout;
        private Vector3 lastPosition, flight, feetLeft, feetRight;

        private void Awake()
        {
            // The rest local position and rotation are captured once here. UpdateBody rebuilds the
            // pose from them every frame, and OnDestroy puts them back.
            var body = GetComponent<Player>().GetVisual();
            visual = body ? body.transform : null;
            if (visual)
            {
                visualPosition = visual.localPosition;
                visualRotation = visual.localRotation;
            }

            var animator = body ? body.GetComponentInChildren<Animator>() : null;
            // Leg and spine posing needs a humanoid rig. Otherwise the bone fields stay null and
            // are passed to PoseMath as null.
            if (animator && animator.isHuman)
            {
                spine = animator.GetBoneTransform(HumanBodyBones.Spine);
                leftUpLeg = animator.GetBoneTransform(HumanBodyBones.LeftUpperLeg);
                leftLeg = animator.GetBoneTransform(HumanBodyBones.LeftLowerLeg);
                leftFoot = animator.GetBoneTransform(HumanBodyBones.LeftFoot);
                leftToes = animator.GetBoneTransform(HumanBodyBones.LeftToes);
                rightUpLeg = animator.GetBoneTransform(HumanBodyBones.RightUpperLeg);
                rightLeg = animator.GetBoneTransform(HumanBodyBones.RightLowerLeg);
                rightFoot = animator.GetBoneTransform(HumanBodyBones.RightFoot);
                rightToes = animator.GetBoneTransform(HumanBodyBones.RightToes);
            }

            var width = new AnimationCurve(
                new Keyframe(0f, 1f), new Keyframe(0.6f, 0.55f),
                new Keyframe(1f, 0.12f));
            for (var i = 0; i < Tentacles; i++)
                lines[i] = Line("swing_tentacle", Points, width);
            rope = Line("swing_rope", RopePoints, width);
            rope.widthMultiplier = 0.42f;
            rope.enabled = false;
        }

        private LineRenderer Line(string name, int points, AnimationCurve width)
        {
            var line = Combat.CreateLine(transform, name, points);
            TentacleFx.Solid(line);
            line.textureMode = LineTextureMode.Tile;
            line.textureScale = new Vector2(2f, 1f);
            line.widthCurve = width;
            line.widthMultiplier = 0.55f;
            line.startColor = line.endColor = Color.white;
            line.numCornerVertices = 3;
            line.alignment = LineAlignment.View;
            return line;
        }

        /// <summary>
        /// Resets every timer and flag, so a recharge on a live component starts cleanly.
        /// </summary>
        public void Charge()
        {
            chargeTime = 0f;
            launchTime = -1f;
            driven = ending = false;
            timeout = Time.time + Timeout;
            lastPosition = transform.position;
            var t = transform;
            var mask = LayerMask.GetMask("Default", "static_solid",
                "Default_small", "piece", "terrain");
            for (var i = 0; i < Tentacles; i++)
            {
                var side = Layout[i].x;
                // The upper pair lands 0.7 behind the player and the lower pair 2.1 behind, each
                // 1.9 to the side.
                var point = t.position + t.right * (side * 1.9f)
                    - t.forward * (i < 2 ? 0.7f : 2.1f);
                // The ray starts 2 above the point and runs 6 down, so ground between 2 above and
                // 4 below is found. A miss keeps the unprojected point.
                anchors[i] = Physics.Raycast(point + Vector3.up * 2f,
                        Vector3.down, out var hit, 6f, mask)
                    ? hit.point : point;
                lines[i].enabled = true;
            }
            // Foot targets are frozen here in world space, which keeps the feet planted while the
            // body sinks during the charge.
            feetLeft = t.position - t.right * 0.22f + t.forward * 0.05f + Vector3.up * 0.07f;
            feetRight = t.position + t.right * 0.22f + t.forward * 0.05f + Vector3.up * 0.07f;
            RuneSound.Play(NorseDemigods.Resources.SfxCharging1, transform, 0.7f, 1f, 40f);
        }

        // The commitment beat rides the charge's own vocabulary,
        // scaled.
        public void Launch()
        {
            // Setting zero (not negative) switches UpdateBody and UpdateTentacles into their
            // flight branches.
            launchTime = 0f;
            var spot = transform.position;
            DustCloud.Spawn(spot, 3.5f);
            CameraShake.Add(spot, 30f, 0.7f);
        }

        public void Rope(Vector3 point)
        {
            ropeAnchor = point;
            roped = ropeOut = true;
            ropeTime = 0f;
        }

        /// <summary>
        /// Zeroing ropeTime restarts the clock that UpdateRope uses for the 0.125 s retraction.
        /// </summary>
        public void Detach()
        {
            roped = false;
            ropeTime = 0f;
        }

        public void End()
        {
            ending = true;
            roped = false;
            ropeTime = 0f;
        }

        private void LateUpdate()
        {
            var dt = Time.deltaTime;
            // The timeout turns a charge that is never ended into a fade-out.
            if (Time.time > timeout) ending = true;
            chargeTime += dt;
            if (launchTime >= 0f) launchTime += dt;
            ropeTime += dt;
            // Weight moves 6 units per second, so fading in or out takes about 1/6 s.
            weight = Mathf.MoveTowards(weight, ending ? 0f : 1f, dt * 6f);
            if (ending && weight <= 0f)
            {
                Destroy(this);
                return;
            }
            // Skipping zero dt avoids a division by zero. The lerp smooths the finite-difference
            // velocity used for the flight lean.
            if (dt > 0f)
                flight = Vector3.Lerp(flight,
                    (transform.position - lastPosition) / dt, 8f * dt);
            lastPosition = transform.position;

            UpdateBody(dt);
            UpdateTentacles();
            UpdateRope();
        }

        private void UpdateBody(float dt)
        {
            if (visual == null) return;
            // Before launch the crouch ramps in over 2.5 s. After launch it drops back to zero in
            // 0.12 s.
            var charge = launchTime < 0f
                ? Mathf.Clamp01(chargeTime / 2.5f)
                : 1f - Mathf.Clamp01(launchTime / 0.12f);
            var target = Quaternion.identity;
            if (launchTime >= 0f)
            {
                // Leaning into the flight.
                var dir = roped
                    ? (ropeAnchor - (transform.position + Vector3.up)).normalized
                    : (Vector3.up + Vector3.ProjectOnPlane(flight, Vector3.up) * 0.04f).normalized;
                target = Quaternion.FromToRotation(Vector3.up, dir);
            }
            lean = Quaternion.Slerp(lean, target, 8f * dt);
            var tilt = Quaternion.Slerp(Quaternion.identity, lean, weight);
            // The body turns about a pivot 1 unit above its rest origin. With no tilt, pivot minus
            // up returns exactly to the rest position.
            var pivot = transform.TransformPoint(visualPosition) + Vector3.up;
            visual.rotation = tilt * transform.rotation
                * Quaternion.AngleAxis(12f * charge * weight, Vector3.right)
                * visualRotation;
            visual.position = pivot - tilt * Vector3.up
                + Vector3.down * (Sink * charge * weight);

            var up = visual.up;
            var fwd = visual.forward;
            var right = visual.right;
            PoseMath.Turn(spine, right, 18f * charge, weight);
            var pelvis = leftUpLeg && rightUpLeg
                ? (leftUpLeg.position + rightUpLeg.position) * 0.5f
                : transform.position + Vector3.up;
            // While charging, each leg reaches for its planted foot point with the knee hinted
            // forward and slightly outward.
            if (launchTime < 0f)
            {
                PoseMath.Reach(leftUpLeg, leftLeg, leftFoot, feetLeft,
                    pelvis + PoseMath.Frame(new Vector3(-0.3f, 0f, 1f), up, fwd, right),
                    fwd, weight);
                PoseMath.Reach(rightUpLeg, rightLeg, rightFoot, feetRight,
                    pelvis + PoseMath.Frame(new Vector3(0.3f, 0f, 1f), up, fwd, right),
                    fwd, weight);
                return;
            }
            // After launch the legs blend into a trailing pose over 0.15 s.
            var trail = weight * Mathf.Clamp01(launchTime / 0.15f);
            Trail(leftUpLeg, leftLeg, leftFoot, leftToes, -1f, up, fwd, right, trail);
            Trail(rightUpLeg, rightLeg, rightFoot, rightToes, 1f, up, fwd, right, trail);
        }

        /// <summary>
        /// Each segment is aimed along a direction built from up/forward/right, giving thighs
        /// slightly back, shins further back and feet tipped forward.
        /// </summary>
        private static void Trail(Transform thigh, Transform shin, Transform foot,
            Transform toes, float side, Vector3 up, Vector3 fwd, Vector3 right, float w)
        {
            PoseMath.Aim(thigh, shin,
                PoseMath.Frame(new Vector3(side * 0.12f, -1f, -0.12f), up, fwd, right), w);
            PoseMath.Aim(shin, foot,
                PoseMath.Frame(new Vector3(side * 0.08f, -1f, -0.4f), up, fwd, right), w);
            PoseMath.Aim(foot, toes,
                PoseMath.Frame(new Vector3(side * 0.05f, -0.8f, 0.4f), up, fwd, right), w);
        }

        private void UpdateTentacles()
        {
            // Tentacles stay fully drawn until 0.2 s after launch, then shrink toward the
            // shoulders over 0.3 s. For example, launchTime 0.35 gives follow 0.5, so only the
            // first half of each curve is drawn.
            var follow = launchTime < PinnedAfterLaunch
                ? 1f
                : 1f - Mathf.Clamp01((launchTime - PinnedAfterLaunch) / RetractTime);
            var shown = follow > 0f && !ending;
            var charge = Mathf.Clamp01(chargeTime / 2.5f);
            // This fires once per Charge, when the tips first reach their anchors at 0.3 s.
            if (!driven && chargeTime >= DriveTime)
            {
                driven = true;
                DustCloud.Spawn(transform.position, 2f);
                CameraShake.Add(transform.position, 20f, 0.35f);
                RuneSound.Play(NorseDemigods.Resources.SfxHeavyImpact, transform.position,
                    0.7f, 1.1f, 40f);
            }
            var t = transform;
            var up = t.up;
            var fwd = t.forward;
            var right = t.right;
            var drive = Mathf.Clamp01(chargeTime / DriveTime);
            for (var i = 0; i < Tentacles; i++)
            {
                lines[i].enabled = shown;
                if (!shown) continue;
                var side = Layout[i].x;
                lines[i].widthMultiplier = Mathf.Lerp(0.55f, 1f, charge);
                var shoulders = t.position + up * Layout[i].y - fwd * 0.12f + right * (side * 0.15f);
                // During the first 0.3 s the tip arcs from the shoulder through a point high
                // behind and to the side, reaching the anchor along drive². After that the tip
                // sits on the anchor, with a small tremble that appears only before launch.
                var coiled = drive < 1f
                    ? Quadratic(shoulders,
                        shoulders + up * 3f - fwd * 1.5f + right * (side * 1.5f),
                        anchors[i], drive * drive)
                    : anchors[i] + UnityEngine.Random.insideUnitSphere
                        * (0.05f * charge * (launchTime < 0f ? 1f : 0f));
                // This keeps each tentacle at most 3.6 long. When the player moves away from a
                // fixed anchor, the tip slides with the player instead of staying on the ground
                // point.
                var tip = shoulders + Vector3.ClampMagnitude(coiled - shoulders,
                    MaxStretch);
                var p0 = shoulders;
                var p1 = shoulders - fwd * 0.6f + up * 0.6f + right * (side * 0.6f);
                // The middle control point bulges upward by 1.2 early in the charge and flattens
                // as the charge completes.
                var p2 = Vector3.Lerp(shoulders, tip, 0.55f) + up * (1.2f * (1f - charge))
                    + right * (side * 0.3f);
                for (var j = 0; j < Points; j++)
                    lines[i].SetPosition(j, Bezier(p0, p1, p2, tip, follow * j / (Points - 1f)));
            }
        }

        private void UpdateRope()
        {
            // The rope grows over 0.1 s after Rope and shrinks over 0.125 s after Detach or End.
            var shown = ropeOut
                ? (roped
                    ? Mathf.Clamp01(ropeTime / RopeExtend)
                    : 1f - Mathf.Clamp01(ropeTime / RopeRetract))
                : 0f;
            rope.enabled = shown > 0f;
            if (shown <= 0f)
            {
                // Only after the rope has fully retracted does ropeOut drop back to false, ending
                // the retract animation.
                ropeOut = roped;
                return;
            }
            var back = transform.position + Vector3.up * 1.4f
                - transform.forward * 0.15f;
            var tip = Vector3.Lerp(back, ropeAnchor, shown);
            // This is the sideways direction across the rope, perpendicular to both the rope and
            // the player's right axis, along which the wave displaces points.
            var side = Vector3.Cross(Vector3.Normalize(tip - back), transform.right).normalized;
            for (var i = 0; i < RopePoints; i++)
            {
                var u = i / (float)(RopePoints - 1);
                // Two sine periods travel along the rope at 14 rad/s. The sin(uπ) envelope holds
                // both ends still, with a peak offset of 0.12.
                var wave = Mathf.Sin(u * Mathf.PI * 4f - Time.time * 14f)
                    * Mathf.Sin(u * Mathf.PI) * 0.12f;
                rope.SetPosition(i, Vector3.Lerp(back, tip, u) + side * wave);
            }
        }

        /// <summary>
        /// Quadratic Bezier curve in Bernstein form: u=0 gives a and u=1 gives c.
        /// </summary>
        private static Vector3 Quadratic(Vector3 a, Vector3 b, Vector3 c, float u)
        {
            var i = 1f - u;
            return i * i * a + 2f * i * u * b + u * u * c;
        }

        /// <summary>
        /// Cubic Bezier curve in Bernstein form. Callers sample it only up to a fraction of u to
        /// shorten a tentacle.
        /// </summary>
        private static Vector3 Bezier(Vector3 a, Vector3 b, Vector3 c, Vector3 d, float u)
        {
            var i = 1f - u;
            return i * i * i * a + 3f * i * i * u * b + 3f * i * u * u * c + u * u * u * d;
        }

        /// <summary>
        /// Restores the saved rest pose so the body is not left tilted or sunk, then removes the
        /// line objects.
        /// </summary>
        private void OnDestroy()
        {
            if (visual != null)
            {
                visual.localPosition = visualPosition;
                visual.localRotation = visualRotation;
            }
            foreach (var line in lines)
                if (line != null) Destroy(line.gameObject);
            if (rope != null) Destroy(rope.gameObject);
        }
    }
}
