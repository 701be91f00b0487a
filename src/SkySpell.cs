/*
 * Draws the aiming aids and the ghost-arrow effect for the sky arrow. SkyArrowMarks keeps static
 * line renderers for a ring at the aimed ground point and a ring and light column over each nearby
 * enemy. Both are redrawn on each Show call and removed by Clear. SkyArrowFx polls an integer
 * state from the player's network object every LateUpdate. SetState applies each change once: it
 * starts or fades the sound, starts the trail or hides the arrow. Between changes, the bow pose,
 * body sink and flight are blended frame by frame. A return to Idle destroys the component, and
 * OnDestroy undoes every change it made. GhostArrowMesh supplies the shared arrow mesh.
 */
using System.Collections.Generic;
using NorseDemigods;
using UnityEngine;

namespace LoreAccurateDemigods;

/// <summary>
/// Marks the aimed ground area with a ring, and every enemy in range of it with a
/// ring and a column of light, rescanning the enemies a few times a second.
/// </summary>
internal static class SkyArrowMarks
{
    /// <summary>
    /// Orange enemy marks; each column's end colour reuses these channels at zero alpha, so it
    /// fades out towards its top.
    /// </summary>
    private static readonly Color MarkColor = new(1f, 0.55f, 0.15f, 0.95f);
    private static readonly Color AimColor = new(0.65f, 0.85f, 1f, 0.8f);

    /// <summary>
    /// Search radius passed to Combat.FindEnemies around the aimed ground point, not around the
    /// player.
    /// </summary>
    private const float Range = 70f;
    /// <summary>
    /// Between scans, the same list is redrawn with its dead or destroyed entries skipped.
    /// </summary>
    private const float ScanInterval = 0.3f;
    private const float ColumnHeight = 16f;
    /// <summary>
    /// Caps the marked list, and so the number of column and ring pairs ever created, at 32.
    /// </summary>
    private const int MaxMarks = 32;
    /// <summary>
    /// The angle steps by a 32nd of a turn, so point 32 lands on point 0 and closes the circle.
    /// </summary>
    private const int RingPoints = 33;

    /// <summary>
    /// Parent of every line, so destroying it in Clear removes the aim ring and all pooled marks
    /// together.
    /// </summary>
    private static GameObject root;
    private static LineRenderer aim;
    /// <summary>
    /// Parallel pools: entry i of columns and of rings belong to the same mark, are added together
    /// and are never removed except by Clear.
    /// </summary>
    private static readonly List<LineRenderer> columns = new();
    private static readonly List<LineRenderer> rings = new();
    private static readonly List<Character> marked = new();

    /// <summary>
    /// Reset to 0 when the root is rebuilt, so the first Show afterwards scans at once.
    /// </summary>
    private static float nextScan;

    /// <summary>
    /// Lines keep their last positions until the next call or Clear. Nothing is built or moved
    /// while Combat.LineMaterial is null.
    /// </summary>
    public static void Show(Player player, Vector3 ground, float radius)
    {
        if (Combat.LineMaterial == null)
        {
            return;
        }
        // A destroyed root also compares equal to null, so the pools are emptied here to drop
        // renderers that went with it.
        if (root == null)
        {
            root = new GameObject("sky_arrow_marks");
            aim = Combat.CreateLine(root.transform, "aim", RingPoints);
            aim.startWidth = aim.endWidth = 0.35f;
            aim.startColor = aim.endColor = AimColor;
            columns.Clear();
            rings.Clear();
            nextScan = 0f;
        }

        Ring(aim, ground, radius, 0.4f);

        // Example: a scan at Time.time 5.0 sets the next scan to 5.3; calls before that reuse the
        // list.
        if (Time.time >= nextScan)
        {
            nextScan = Time.time + ScanInterval;
            marked.Clear();
            // Enemies are taken in the order FindEnemies yields them; any past the 32nd get no
            // mark.
            foreach (var enemy in Combat.FindEnemies(player, ground, Range))
            {
                if (marked.Count >= MaxMarks)
                {
                    break;
                }
                marked.Add(enemy);
            }
        }

        // Counts only drawn marks, so skipped dead targets leave no gaps in the pools.
        int index = 0;
        foreach (var target in marked)
        {
            if (target == null || target.IsDead())
            {
                continue;
            }
            // One pair is added each time live targets outnumber existing pairs.
            if (index >= columns.Count)
            {
                var column = Combat.CreateLine(root.transform, "column", 2);
                column.startWidth = 0.9f;
                column.endWidth = 0.15f;
                column.startColor = MarkColor;
                column.endColor = new Color(MarkColor.r, MarkColor.g, MarkColor.b, 0f);
                columns.Add(column);

                var ring = Combat.CreateLine(root.transform, "ring", RingPoints);
                ring.startWidth = ring.endWidth = 0.25f;
                ring.startColor = ring.endColor = MarkColor;
                rings.Add(ring);
            }

            var position = target.transform.position;
            columns[index].gameObject.SetActive(true);
            // The column runs from 0.2 to 16 above the target's position.
            columns[index].SetPosition(0, position + Vector3.up * 0.2f);
            columns[index].SetPosition(1, position + Vector3.up * ColumnHeight);

            rings[index].gameObject.SetActive(true);
            // Radius is 1.6 times the character radius, at least 0.8: radius 0.4 gives 0.64,
            // raised to 0.8; radius 1 gives 1.6.
            Ring(rings[index], position, Mathf.Max(0.8f, target.GetRadius() * 1.6f), 0.15f);
            index++;
        }

        // Pairs beyond this call's count are hidden, not destroyed, and are reused when targets
        // return.
        for (int stale = index; stale < columns.Count; stale++)
        {
            columns[stale].gameObject.SetActive(false);
            rings[stale].gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Writes RingPoints positions on a level circle at center.y plus lift; the line must have been
    /// created with RingPoints positions, as the aim and ring lines are.
    /// </summary>
    private static void Ring(LineRenderer line, Vector3 center, float radius, float lift)
    {
        for (int point = 0; point < RingPoints; point++)
        {
            // Point 8 gives π/2 (a quarter turn); point 32 gives 2π, the same spot as point 0.
            float angle = point * Mathf.PI * 2f / 32;
            var position = center + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius;
            position.y = center.y + lift;
            line.SetPosition(point, position);
        }
    }

    /// <summary>
    /// Also works when nothing was shown; the next Show rebuilds everything.
    /// </summary>
    public static void Clear()
    {
        if (root != null)
        {
            Object.Destroy(root);
        }
        root = null;
        aim = null;
        columns.Clear();
        rings.Clear();
        marked.Clear();
    }
}

/// <summary>
/// A procedural arrow mesh of unit length with vertex colours fading from a faint
/// blue rear to a bright head; its users scale it to the length they need.
/// </summary>
internal static class GhostArrowMesh
{
    /// <summary>
    /// Built once and shared through sharedMesh by every ghost arrow, so changing it changes them
    /// all.
    /// </summary>
    private static Mesh mesh;

    public static Mesh Get()
    {
        if (mesh != null)
        {
            return mesh;
        }

        // Unit length, point forward: a thin shaft up to 0.84, then a head that
        // widens there and closes to the tip.
        var rings = new[]
        {
            new[] { 0f, 0.012f },
            new[] { 0.84f, 0.012f },
            new[] { 0.84f, 0.05f },
            new[] { 1f, 0f },
        };
        // Each ring entry is {z, radius}. Each ring gets 8 vertices around the z axis, so ring r
        // uses indices r*8 to r*8+7. The last ring's radius 0 collapses its 8 vertices onto the
        // tip.
        const int sides = 8;

        var vertices = new List<Vector3>();
        var colors = new List<Color>();
        var triangles = new List<int>();

        var rear = new Color(0.5f, 0.75f, 1f, 0.25f);
        var head = new Color(0.8f, 0.95f, 1f, 1f);
        foreach (var ring in rings)
        {
            for (int side = 0; side < sides; side++)
            {
                float angle = side * Mathf.PI * 2f / sides;
                vertices.Add(new Vector3(Mathf.Cos(angle) * ring[1], Mathf.Sin(angle) * ring[1], ring[0]));
                // Colour follows z: the ring at 0.84 is 84% of the way from the rear colour to the
                // head colour.
                colors.Add(Color.Lerp(rear, head, ring[0]));
            }
        }
        // Joins ring band to band+1 with two triangles per side: 3 bands × 8 sides × 2 makes 48
        // triangles.
        for (int band = 0; band < rings.Length - 1; band++)
        {
            for (int side = 0; side < sides; side++)
            {
                // The modulo wraps the last side to the first: band 1, side 7 gives a=15, b=8,
                // a+sides=23, b+sides=16.
                int a = band * sides + side;
                int b = band * sides + (side + 1) % sides;
                // The rear end of the shaft is left open.
                triangles.AddRange(new[] { a, b, a + sides, b, b + sides, a + sides });
            }
        }

        // Fletching as four flat fins around the rear of the shaft.
        for (int fin = 0; fin < 4; fin++)
        {
            // Fins sit at 0°, 90°, 180° and 270° around the shaft.
            float angle = fin * Mathf.PI * 0.5f;
            var across = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f) * 0.06f;
            // Fin vertices follow the 32 tube vertices, so the first fin starts at index 32. Each
            // fin is a quad: on the axis at z 0, 0.06 out at z 0 and z 0.1, and back on the axis
            // at z 0.2.
            int first = vertices.Count;
            vertices.AddRange(new[]
            {
                new Vector3(0f, 0f, 0f),
                across,
                across + Vector3.forward * 0.1f,
                new Vector3(0f, 0f, 0.2f),
            });
            colors.AddRange(new[] { rear, rear, rear, rear });
            triangles.AddRange(new[] { first, first + 1, first + 2, first, first + 2, first + 3 });
        }

        mesh = new Mesh { name = "ghost_arrow" };
        mesh.SetVertices(vertices);
        mesh.SetColors(colors);
        mesh.SetTriangles(triangles, 0);
        // Bounds and normals are computed only after vertices and triangles are set.
        mesh.RecalculateBounds();
        mesh.RecalculateNormals();
        return mesh;
    }
}

/// <summary>
/// Plays the sky arrow on a player from the state shared on its network object: the
/// bow-draw pose with a held ghost arrow, then the arrow's flight while the body sinks
/// out of sight, and the impact.
/// </summary>
[DefaultExecutionOrder(10003)]
internal class SkyArrowFx : MonoBehaviour
{
    /// <summary>
    /// Set to the aim while drawing, then turned towards the direction of travel in flight.
    /// </summary>
    private Vector3 arrowHeading = Vector3.up;
    private static readonly Color GhostColor = new(0.65f, 0.85f, 1f);

    /// <summary>
    /// Values stored on the network object under StateKey; 0 is also what ReadState returns when
    /// nothing is there.
    /// </summary>
    private const int Idle = 0;
    private const int Drawing = 1;
    private const int Flying = 2;
    private const int Impact = 3;

    /// <summary>
    /// Aim elevation in degrees used to build the aim direction in Pose.
    /// </summary>
    private const float Pitch = 74f;
    private const float DrawTime = 0.9f;
    private const float HeldLength = 2.6f;
    private const float FlightLength = 9f;
    private const float SinkDepth = 2.3f;
    private const float SinkTime = 0.6f;
    /// <summary>
    /// Remote clients cover 1 − exp(−10·dt) of the remaining distance each frame: at 60 fps about
    /// 15%.
    /// </summary>
    private const float PositionSpeed = 10f;
    /// <summary>
    /// Turn rate in radians per second, about 229° per second.
    /// </summary>
    private const float HeadingSpeed = 4f;

    private Player player;
    private Transform visual;

    // The visual's resting local position; the flight sinks the body below it.
    private Vector3 visualPosition;
    private Transform spine, chest, upperChest, neck, head;
    private Transform leftArm, leftForeArm, leftHand, leftIndex, leftLittle, leftMiddle;
    private Transform rightArm, rightForeArm, rightHand, rightMiddle;
    private GameObject arrow;
    private AudioSource loop;
    /// <summary>
    /// Last state applied through SetState; LateUpdate compares it with the networked value.
    /// </summary>
    private int state;
    private float stateStart;
    /// <summary>
    /// Pose blend from 0 to 1; at 7 per second it eases in or out over about 0.14 s.
    /// </summary>
    private float weight;
    private float sink;
    /// <summary>
    /// Arrow position of the previous frame; Flight takes the frame's step from it.
    /// </summary>
    private Vector3 smooth;

    /// <summary>
    /// Bone fields stay null when the visual, its Animator or a humanoid rig is missing.
    /// </summary>
    private void Awake()
    {
        player = GetComponent<Player>();
        var body = player.GetVisual();
        visual = body != null ? body.transform : null;
        if (visual != null)
        {
            // Captured before any sinking and restored in OnDestroy.
            visualPosition = visual.localPosition;
        }
        var animator = body != null ? body.GetComponentInChildren<Animator>() : null;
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
            leftIndex = animator.GetBoneTransform(HumanBodyBones.LeftIndexProximal);
            leftLittle = animator.GetBoneTransform(HumanBodyBones.LeftLittleProximal);
            leftMiddle = animator.GetBoneTransform(HumanBodyBones.LeftMiddleProximal);
            rightArm = animator.GetBoneTransform(HumanBodyBones.RightUpperArm);
            rightForeArm = animator.GetBoneTransform(HumanBodyBones.RightLowerArm);
            rightHand = animator.GetBoneTransform(HumanBodyBones.RightHand);
            rightMiddle = animator.GetBoneTransform(HumanBodyBones.RightMiddleProximal);
        }

        // The ghost arrow: the glowing mesh, a point light towards its head and a
        // trail that only emits during the flight.
        arrow = new GameObject("ghost_arrow");
        // The mesh is one unit long, so localScale sets the arrow's length in metres.
        arrow.AddComponent<MeshFilter>().sharedMesh = GhostArrowMesh.Get();
        var renderer = arrow.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = Combat.LineMaterial;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;

        var lightObject = new GameObject("glow");
        lightObject.transform.SetParent(arrow.transform, false);
        // As a child it scales with the arrow: at flight length 9 the light sits 8.1 along it.
        lightObject.transform.localPosition = Vector3.forward * 0.9f;
        var light = lightObject.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = GhostColor;
        light.range = 7f;
        light.intensity = 1.8f;
        light.shadows = LightShadows.None;

        var trail = arrow.AddComponent<TrailRenderer>();
        trail.sharedMaterial = Combat.LineMaterial;
        trail.time = 0.5f;
        trail.startWidth = 0.5f;
        trail.endWidth = 0f;
        // Switched on only when the state becomes Flying.
        trail.emitting = false;
        trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        var gradient = new Gradient();
        gradient.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(GhostColor, 1f) },
            new[] { new GradientAlphaKey(0.7f, 0f), new GradientAlphaKey(0f, 1f) });
        trail.colorGradient = gradient;
    }

    /// <summary>
    /// Called only when the networked state differs from the current one, so each branch runs once
    /// per change.
    /// </summary>
    private void SetState(int value)
    {
        int previous = state;
        state = value;
        stateStart = Time.time;

        // The channeling loop plays only during Drawing; any other state fades it out over 0.4 s.
        if (value == Drawing)
        {
            loop = RuneSound.Loop(NorseDemigods.Resources.SfxEnergyChanneling, transform, 0.45f, 1f, 35f);
        }
        else if (loop != null)
        {
            RuneSound.FadeOut(loop, 0.4f);
            loop = null;
        }

        if (value == Flying)
        {
            KvasirFx.Get(player).GhostLook(true);
            DustCloud.Spawn(transform.position, 1.4f);

            // Set for the flight and cleared again in OnDestroy.
            player.m_aiSkipTarget = true;
            DisguiseFx.Forget(player);
            // Seeds the flight from where Pose last placed the held arrow, so the first step
            // measures from there.
            smooth = arrow.transform.position;
            arrow.GetComponent<TrailRenderer>().emitting = true;
        }
        else if (value == Impact)
        {
            arrow.SetActive(false);
            DustCloud.Spawn(transform.position, 1.4f);
        }
        else if (value == Idle && previous != Idle)
        {
            Destroy(this);
        }
    }

    /// <summary>
    /// Returns 0 (Idle) when the network object is missing or invalid, which ends the effect.
    /// </summary>
    private int ReadState()
    {
        var nview = KvasirDisguise.nview.Invoke(player);
        return nview != null && nview.IsValid() ? nview.GetZDO().GetInt(KvasirSkyArrow.StateKey, 0) : 0;
    }

    /// <summary>
    /// Runs in LateUpdate, after animation has been applied, so the pose overrides the animated
    /// bones for this frame.
    /// </summary>
    private void LateUpdate()
    {
        int state = ReadState();
        if (state != this.state)
        {
            SetState(state);
            // After a change to 0, SetState has already asked for the component's removal, so
            // nothing more is drawn.
            if (this == null || state == 0)
            {
                return;
            }
        }

        float dt = Time.deltaTime;
        weight = Mathf.MoveTowards(weight, this.state == Drawing ? 1f : 0f, dt * 7f);
        if (weight > 0f)
        {
            // Draw progress eases from 0 to 1 over 0.9 s; after Drawing the pose fades out at full
            // draw without moving the arrow.
            Pose(
                this.state == Drawing
                    ? Mathf.SmoothStep(0f, 1f, (Time.time - stateStart) / DrawTime)
                    : 1f,
                weight,
                this.state == Drawing);
        }

        // Sink reaches 1 in 0.6 s of flight and falls back afterwards; at sink 0.5 the smoothed
        // depth is 1.15 of 2.3.
        sink = Mathf.MoveTowards(sink, this.state == Flying ? 1f : 0f, dt / SinkTime);
        if (visual != null)
        {
            visual.localPosition = visualPosition + Vector3.down * (SinkDepth * Mathf.SmoothStep(0f, 1f, sink));
        }

        if (this.state == Flying)
        {
            Flight(dt);
        }
    }

    /// <summary>
    /// The caster follows the arrow position directly; other clients ease towards the
    /// position shared on the player's network object. The heading turns at a fixed
    /// rate towards the direction of travel.
    /// </summary>
    private void Flight(float dt)
    {
        // For the caster the target is KvasirSkyArrow.ArrowPosition. Others read the shared
        // position, with smooth as the default when the key is missing.
        var local = player == Player.m_localPlayer;
        var target = local ? KvasirSkyArrow.ArrowPosition
            : KvasirDisguise.nview.Invoke(player).GetZDO().GetVec3(KvasirSkyArrow.PositionKey, smooth);
        var position = local ? target : Vector3.Lerp(
            smooth, target, 1f - Mathf.Exp(-PositionSpeed * dt));

        var step = position - smooth;
        smooth = position;
        // Steps under 0.01 m keep the previous heading.
        if (step.sqrMagnitude > 0.0001f)
        {
            // Turned at a fixed rate towards the direction of travel.
            arrowHeading = Vector3.RotateTowards(
                arrowHeading, step.normalized, HeadingSpeed * dt, 0f);
        }

        // Grows from its held length to the full flight length over about half a second.
        arrow.transform.localScale = Vector3.one * Mathf.MoveTowards(
            arrow.transform.localScale.x, FlightLength, FlightLength * dt * 2f);
        // The mesh origin is at its rear, so moving back half the flight length puts the arrow's
        // middle at smooth once it is full length.
        arrow.transform.SetPositionAndRotation(smooth - arrowHeading * (FlightLength * 0.5f), Quaternion.LookRotation(arrowHeading));
    }

    /// <summary>
    /// draw is progress from 0 to 1, w the blend weight, and holdArrow places the arrow at the nock
    /// hand.
    /// </summary>
    private void Pose(float draw, float w, bool holdArrow)
    {
        if (visual == null)
        {
            return;
        }
        var up = visual.up;
        var forward = visual.forward;
        var right = visual.right;
        // The aim vector passed to PoseMath.Frame is (0, sin 74°, cos 74°), about (0, 0.96, 0.28).
        float pitchRad = Pitch * Mathf.Deg2Rad;

        // Every turn is blended by the casting weight.
        PoseMath.Turn(spine, up, 24f, w);
        PoseMath.Turn(chest, up, 12f, w);
        PoseMath.Turn(upperChest, up, 8f, w);
        PoseMath.Turn(chest, right, -14f, w);
        PoseMath.Turn(upperChest, right, -14f, w);
        PoseMath.Turn(neck, right, -22f, w);
        PoseMath.Turn(neck, up, -22f, w);
        PoseMath.Turn(head, right, -22f, w);

        // The arrow lies along the aim, raised steeply towards the sky. The bow hand
        // holds out along it, and the draw pulls the nock hand back from the bow
        // towards the shoulders.
        var aim = PoseMath.Frame(new Vector3(0f, Mathf.Sin(pitchRad), Mathf.Cos(pitchRad)), up, forward, right);

        // Shoulder midpoint, or 1.45 above the root when either upper-arm bone is missing.
        var shoulders = leftArm != null && rightArm != null
            ? (leftArm.position + rightArm.position) * 0.5f
            : transform.position + Vector3.up * 1.45f;
        var bowGrip = shoulders + aim * 0.66f + right * 0.02f;
        PoseMath.Reach(
            leftArm, leftForeArm, leftHand, bowGrip,
            shoulders + PoseMath.Frame(new Vector3(-1f, -0.6f, 0.1f), up, forward, right), forward, w);
        PoseMath.Palm(leftForeArm, leftHand, leftIndex, leftLittle, -Vector3.ProjectOnPlane(up, aim), w);
        PoseMath.Aim(leftHand, leftMiddle, aim + right * 0.25f, w);

        // The nock's distance along the aim lerps from 0.48 to 0.03 as draw goes from 0 to 1; at
        // draw 0.5 it is 0.255.
        var nock = shoulders + aim * Mathf.Lerp(0.48f, 0.03f, draw) + right * 0.13f +
                   PoseMath.Frame(new Vector3(0f, 0.06f, -0.02f), up, forward, right) * draw;
        PoseMath.Reach(
            rightArm, rightForeArm, rightHand, nock,
            shoulders + PoseMath.Frame(new Vector3(1f, 0.2f, -1f), up, forward, right), forward, w);
        PoseMath.Aim(rightHand, rightMiddle, -aim + right * 0.2f, w);

        if (holdArrow)
        {
            // Held length grows from 40% of 2.6 (1.04) to the full 2.6 as the draw completes.
            arrow.transform.localScale = Vector3.one * (HeldLength * Mathf.Lerp(0.4f, 1f, draw));
            arrow.transform.SetPositionAndRotation(
                nock,
                Quaternion.LookRotation(aim));
            // Recorded so the flight starts turning from the final aim.
            arrowHeading = aim;
        }
    }

    /// <summary>
    /// Undoes every change the effect made: it removes the arrow, fades any loop, lifts the body
    /// back, clears the AI flag and turns off the ghost look.
    /// </summary>
    private void OnDestroy()
    {
        if (arrow != null)
        {
            Destroy(arrow);
        }
        if (loop != null)
        {
            RuneSound.FadeOut(loop, 0.4f);
        }
        if (visual != null)
        {
            visual.localPosition = visualPosition;
        }
        if (player != null)
        {
            player.m_aiSkipTarget = false;
            KvasirFx.Get(player).GhostLook(false);
        }
    }
}
