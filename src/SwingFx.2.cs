/*
 * One SwingFx per player, from Of, draws Njord's swing. It plants tentacles, throws a rope and
 * poses his body over the animation. Charge resets the timers and places the anchors. Launch,
 * Rope, Detach and End only set flags and timers. Each LateUpdate advances the clocks and fades a
 * blend weight toward 1, or toward 0 while ending. It then poses the body, tentacles and rope from
 * that state. At weight zero after End or the timeout, the component destroys itself, and
 * OnDestroy restores the visual's transform and removes its lines.
 */
using UnityEngine;

namespace LoreAccurateDemigods;

// The swing's look: four tentacles plant around a charging Njord and stay pinned briefly after launch, a rope
// reaches out to the swing point, the body leans along the pull and the legs trail behind once he is off.
[DefaultExecutionOrder(10003)]
internal class SwingFx : MonoBehaviour
{
    private const int Tentacles = 4;
    private const int Points = 20;
    private const int RopePoints = 16;

    /// <summary>
    /// Seconds after Charge for the tentacles to reach their anchors, when the one-time drive
    /// impact fires.
    /// </summary>
    private const float DriveTime = 0.3f;
    /// <summary>
    /// Tentacles stay fully drawn for 0.2 s after launch, then shrink over 0.3 s, so they vanish
    /// 0.5 s after launch.
    /// </summary>
    private const float PinnedAfterLaunch = 0.2f;
    private const float RetractTime = 0.3f;
    /// <summary>
    /// The rope is thrown over RopeExtend seconds and drawn back over RopeRetract seconds.
    /// </summary>
    private const float RopeExtend = 0.12f;
    private const float RopeRetract = 0.15f;
    private const float Sink = 0.35f;
    /// <summary>
    /// LateUpdate starts ending once Timeout seconds have passed since Charge.
    /// </summary>
    private const float Timeout = 40f;

    /// <summary>
    /// x gives the side (-1 left, 1 right) and y the root height on the body. Charge puts the first
    /// two anchors 0.7 behind him and the last two 2.1 behind.
    /// </summary>
    private static readonly Vector2[] Layout =
    {
        new(-1f, 1.45f), new(1f, 1.45f), new(-1f, 1.1f), new(1f, 1.1f)
    };

    private readonly LineRenderer[] lines = new LineRenderer[Tentacles];
    private readonly Vector3[] anchors = new Vector3[Tentacles];

    /// <summary>
    /// The rest pose is captured in Awake and written back in OnDestroy.
    /// </summary>
    private Transform visual;
    private Vector3 visualPosition;
    private Quaternion visualRotation;

    /// <summary>
    /// These stay null unless the visual's animator is humanoid.
    /// </summary>
    private Transform spine, leftUpLeg, leftLeg, leftFoot, leftToes, rightUpLeg, rightLeg, rightFoot, rightToes;

    private LineRenderer rope;
    private Vector3 ropeAnchor;
    private bool roped;
    /// <summary>
    /// Starting at RopeRetract makes UpdateRope compute 1 - 1 = 0, so the rope stays hidden until
    /// Rope is called.
    /// </summary>
    private float ropeTime = RopeRetract;

    private float chargeTime;
    /// <summary>
    /// Negative means not launched; only non-negative values advance.
    /// </summary>
    private float launchTime = -1f;
    /// <summary>
    /// Makes the drive impact fire once per Charge.
    /// </summary>
    private bool driven;
    private bool ending;
    /// <summary>
    /// Blend from 0 to 1 between the animation and this pose, moving 6 per second, so it takes
    /// about 0.17 s either way.
    /// </summary>
    private float weight;
    private float timeout;
    private Quaternion lean = Quaternion.identity;
    private Vector3 lastPosition;
    private Vector3 flight;
    private Vector3 feetLeft, feetRight;

    public static SwingFx Of(Player player)
    {
        SwingFx fx = player.GetComponent<SwingFx>();
        // Reuses an existing component so the rope and tentacle state carry across calls.
        return fx != null ? fx : player.gameObject.AddComponent<SwingFx>();
    }

    private void Awake()
    {
        GameObject visualObject = gameObject.GetComponent<Player>().GetVisual();
        visual = visualObject != null ? visualObject.transform : null;
        if (visual != null)
        {
            visualPosition = visual.localPosition;
            visualRotation = visual.localRotation;
        }

        Animator animator = visualObject != null ? visualObject.GetComponentInChildren<Animator>() : null;
        if (animator != null && animator.isHuman)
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

        // Width tapers from full at the root to 0.55 at 60% of the length, then to 0.12 at the
        // tip.
        AnimationCurve width = new(new Keyframe(0f, 1f), new Keyframe(0.6f, 0.55f), new Keyframe(1f, RopeExtend));
        for (int i = 0; i < Tentacles; i++)
        {
            lines[i] = Line("swing_tentacle", Points, width);
        }
        rope = Line("swing_rope", RopePoints, width);
        // Thinner than the tentacles' 0.55, and hidden until Rope is called.
        rope.widthMultiplier = 0.42f;
        rope.enabled = false;
    }

    private LineRenderer Line(string name, int points, AnimationCurve width)
    {
        LineRenderer line = Combat.CreateLine(transform, name, points);
        line.sharedMaterial = TentacleFx.ScaleMaterial;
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
    /// Calling this again restarts the whole charge, re-rolls the anchors and clears any ending.
    /// </summary>
    public void Charge()
    {
        chargeTime = 0f;
        launchTime = -1f;
        driven = false;
        ending = false;
        timeout = Time.time + Timeout;
        lastPosition = transform.position;

        // Planted into whatever solid lies below them; water is not on the mask.
        const float down = 6f;
        Transform self = transform;
        int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
        for (int i = 0; i < Tentacles; i++)
        {
            // Example for i=0: 1.9 to his left and 0.7 behind him.
            Vector3 fromAir = self.position + self.right * (Layout[i].x * 1.9f) - self.forward * (i < 2 ? 0.7f : 2.1f);
            // The ray starts 2 up and runs 6, so it finds ground up to 4 below that point; on a
            // miss the anchor stays in the air.
            anchors[i] = Physics.Raycast(fromAir + Vector3.up * 2f, Vector3.down, out RaycastHit hit, down, mask)
                ? hit.point : fromAir;
            lines[i].enabled = true;
        }

        // The feet targets are fixed in world space at charge time, 0.22 to each side and slightly
        // ahead.
        feetLeft = self.position - self.right * 0.22f + self.forward * 0.05f + Vector3.up * 0.07f;
        feetRight = self.position + self.right * 0.22f + self.forward * 0.05f + Vector3.up * 0.07f;
        RuneSound.Play(NorseDemigods.Resources.SfxCharging1, transform, 0.7f, 1f, Timeout);
    }

    public void Launch()
    {
        // chargeTime keeps running; launchTime now counts time since launch.
        launchTime = 0f;
        Vector3 position = transform.position;
        DustCloud.Spawn(position, 3.5f);
        CameraShake.Add(position, 30f, 0.7f);
    }

    public void Rope(Vector3 point)
    {
        ropeAnchor = point;
        roped = true;
        ropeTime = 0f;
        rope.enabled = true;
    }

    /// <summary>
    /// Resetting ropeTime makes the rope shrink back from full length over RopeRetract.
    /// </summary>
    public void Detach()
    {
        roped = false;
        ropeTime = 0f;
    }

    /// <summary>
    /// Only starts the fade; the component removes itself once weight reaches zero.
    /// </summary>
    public void End()
    {
        ending = true;
        roped = false;
        ropeTime = 0f;
    }

    private void LateUpdate()
    {
        float dt = Time.deltaTime;
        if (Time.time > timeout)
        {
            ending = true;
        }

        chargeTime += dt;
        if (launchTime >= 0f)
        {
            launchTime += dt;
        }
        ropeTime += dt;

        // At 60 fps the weight moves about 0.1 per frame.
        weight = Mathf.MoveTowards(weight, ending ? 0f : 1f, dt * 6f);
        if (ending && weight <= 0f)
        {
            // Nothing is drawn in the frame the component destroys itself.
            Destroy(this);
            return;
        }

        if (dt > 0f)
        {
            // Smoothed world velocity; the dt check avoids dividing by zero on a paused frame.
            flight = Vector3.Lerp(flight, (transform.position - lastPosition) / dt, 8f * dt);
        }
        lastPosition = transform.position;

        UpdateBody(dt);
        UpdateTentacles();
        UpdateRope();
    }

    private void UpdateBody(float dt)
    {
        if (visual == null)
        {
            return;
        }

        // Crouches while charging and springs back up right after launch.
        float shrink = launchTime < 0f ? Mathf.Clamp01(chargeTime / 2.5f)
            : 1f - Mathf.Clamp01(launchTime / RopeExtend);

        // After launch he leans toward the rope's anchor, or barely off upright along his travel when free.
        Quaternion target = Quaternion.identity;
        if (launchTime >= 0f)
        {
            // Pull is measured from a point 1 above his root. Free, his horizontal velocity scaled
            // by 0.04 only tips him slightly from upright.
            Vector3 pull = roped ? (ropeAnchor - (transform.position + Vector3.up)).normalized
                : (Vector3.up + Vector3.ProjectOnPlane(flight, Vector3.up) * 0.04f).normalized;
            target = Quaternion.FromToRotation(Vector3.up, pull);
        }

        lean = Quaternion.Slerp(lean, target, 8f * dt);
        // Lean turns toward its target at 8 per second and is scaled by weight, so it relaxes to
        // upright during the fade-out.
        Quaternion view = Quaternion.Slerp(Quaternion.identity, lean, weight);

        // The body pivots about a point 1 above its rest position. At full crouch and weight it
        // also tilts 12 degrees forward and sinks 0.35.
        Vector3 center = transform.TransformPoint(visualPosition) + Vector3.up;
        visual.rotation = view * transform.rotation * Quaternion.AngleAxis(12f * shrink * weight, Vector3.right) * visualRotation;
        visual.position = center - view * Vector3.up + Vector3.down * (Sink * shrink * weight);

        Vector3 up = visual.up;
        Vector3 forward = visual.forward;
        Vector3 sideways = visual.right;

        // With no thigh bones, the hip point falls back to 1 above the root.
        Vector3 hips = leftUpLeg != null && rightUpLeg != null ? (leftUpLeg.position + rightUpLeg.position) * 0.5f
            : transform.position + Vector3.up;

        // The spine bends up to 18 degrees with the crouch.
        PoseMath.Turn(spine, sideways, 18f * shrink, weight);

        if (launchTime < 0f)
        {
            // Charging: the feet stay where they were planted, the knees bent forward.
            PoseMath.Reach(leftUpLeg, leftLeg, leftFoot, feetLeft, hips + PoseMath.Frame(
                new Vector3(-0.3f, 0f, 1.0f), up, forward, sideways), forward, weight);
            PoseMath.Reach(rightUpLeg, rightLeg, rightFoot, feetRight, hips + PoseMath.Frame(
                new Vector3(0.3f, 0f, 1.0f), up, forward, sideways), forward, weight);
        }
        else
        {
            // Once off, the legs ease into trailing behind him.
            float retract = Mathf.Clamp01(launchTime / RopeRetract);
            SplashTrail(leftUpLeg, leftLeg, leftFoot, leftToes, -1f, up, forward, sideways, weight * retract);
            SplashTrail(rightUpLeg, rightLeg, rightFoot, rightToes, 1f, up, forward, sideways, weight * retract);
        }
    }

    // Thigh, shin and foot aimed down and back in the body's frame.
    private static void SplashTrail(Transform thigh, Transform shin, Transform foot, Transform toes,
        float side, Vector3 up, Vector3 forward, Vector3 sideways, float w)
    {
        PoseMath.Aim(thigh, shin, PoseMath.Frame(new Vector3(side * RopeExtend, -1f, -0.12f), up, forward, sideways), w);
        PoseMath.Aim(shin, foot, PoseMath.Frame(new Vector3(side * 0.08f, -1f, -0.4f), up, forward, sideways), w);
        PoseMath.Aim(foot, toes, PoseMath.Frame(new Vector3(side * 0.05f, -0.8f, 0.4f), up, forward, sideways), w);
    }

    private void UpdateTentacles()
    {
        // All four held against the ground for a beat after launch, then drawn back in.
        float pinned = launchTime < PinnedAfterLaunch ? 1f : 1f - Mathf.Clamp01((launchTime - PinnedAfterLaunch) / RetractTime);
        // The tentacles hide once fully drawn back or once ending starts, and are not redrawn
        // then.
        bool visible = pinned > 0f && !ending;
        float charge = Mathf.Clamp01(chargeTime / 2.5f);

        if (!driven && chargeTime >= DriveTime)
        {
            driven = true;
            DustCloud.Spawn(transform.position, 2f);
            CameraShake.Add(transform.position, 20f, Sink);
            RuneSound.Play(NorseDemigods.Resources.SfxHeavyImpact, transform.position, 0.7f, 1.1f, Timeout);
        }

        Transform body = transform;
        Vector3 up = body.up;
        Vector3 forward = body.forward;
        Vector3 right = body.right;
        // Goes from 0 to 1 over DriveTime; below 1 the tips are still travelling to their anchors.
        float reach = Mathf.Clamp01(chargeTime / DriveTime);

        for (int i = 0; i < Tentacles; i++)
        {
            lines[i].enabled = visible;
            if (!visible)
            {
                continue;
            }

            float side = Layout[i].x;
            lines[i].widthMultiplier = Mathf.Lerp(0.55f, 1f, charge);

            Vector3 start = body.position + up * Layout[i].y - forward * RopeExtend + right * side * RopeRetract;

            Vector3 end;
            if (reach < 1f)
            {
                // Rising and arching back before coming down onto its anchor.
                Vector3 cocked = start + up * 3f - forward * 1.5f + right * side * 1.5f;
                // Squaring reach eases the start: at reach 0.5 the curve is only a quarter along.
                end = Quadratic(start, cocked, anchors[i], reach * reach);
            }
            else
            {
                // Planted, quivering harder as the charge builds.
                end = anchors[i] + UnityEngine.Random.insideUnitSphere * (0.05f * charge * (launchTime < 0f ? 1f : 0f));
            }

            Vector3 mass = start - forward * 0.6f + up * 0.6f + right * side * 0.6f;
            // The middle control point arches 1.2 up at zero charge and flattens as the charge
            // builds.
            Vector3 bulge = Vector3.Lerp(start, end, 0.55f) + up * (1.2f * (1f - charge)) + right * side * 0.3f;

            for (int p = 0; p < Points; p++)
            {
                // Pinned scales the curve parameter, so a retracting tentacle shortens toward its
                // root. At pinned 0.5 the last point sits halfway along.
                lines[i].SetPosition(p, Bezier(start, mass, bulge, end, pinned * p / (Points - 1f)));
            }
        }
    }

    private void UpdateRope()
    {
        // While roped this grows 0 to 1 over 0.12 s; after Detach or End it falls 1 to 0 over 0.15
        // s.
        float retract = roped ? Mathf.Clamp01(ropeTime / RopeExtend) : 1f - Mathf.Clamp01(ropeTime / RopeRetract);
        rope.enabled = retract > 0f;
        if (retract <= 0f)
        {
            return;
        }

        Vector3 handle = transform.position + Vector3.up * 1.4f - transform.forward * RopeRetract;
        // The tip travels from the handle to the anchor as retract grows.
        Vector3 thrown = Vector3.Lerp(handle, ropeAnchor, retract);

        Vector3 toward = (thrown - handle).normalized;
        // The curl direction is perpendicular to the throw and to his right.
        Vector3 axis = Vector3.Cross(toward, transform.right).normalized;

        for (int i = 0; i < RopePoints; i++)
        {
            float f = i / (RopePoints - 1f);
            // Two travelling waves along the rope, with sin(pi*f) pinning both ends to zero and a
            // peak offset of 0.12.
            float curl = Mathf.Sin(f * Mathf.PI * 4f - Time.time * 14f) * Mathf.Sin(f * Mathf.PI) * RopeExtend;
            rope.SetPosition(i, Vector3.Lerp(handle, thrown, f) + axis * curl);
        }
    }

    /// <summary>
    /// Quadratic Bezier: u=0 returns a, u=1 returns c, and b pulls the middle.
    /// </summary>
    private static Vector3 Quadratic(Vector3 a, Vector3 b, Vector3 c, float u)
    {
        float inv = 1f - u;
        return inv * inv * a + 2f * inv * u * b + u * u * c;
    }

    /// <summary>
    /// Cubic Bezier: u=0 returns a, u=1 returns d, and b and c shape the path between them.
    /// </summary>
    private static Vector3 Bezier(Vector3 a, Vector3 b, Vector3 c, Vector3 d, float u)
    {
        float inv = 1f - u;
        return inv * inv * inv * a + 3f * inv * inv * u * b + 3f * inv * u * u * c + u * u * u * d;
    }

    private void OnDestroy()
    {
        // Restoring the captured local pose hands the visual back to the animation unchanged.
        if (visual != null)
        {
            visual.localPosition = visualPosition;
            visual.localRotation = visualRotation;
        }
        foreach (LineRenderer line in lines)
        {
            if (line != null)
            {
                Destroy(line.gameObject);
            }
        }
        if (rope != null)
        {
            Destroy(rope.gameObject);
        }
    }
}
