/*
 * Plays one player's earth ball effects, with one component per player obtained through Of. Play
 * takes numbered events labelled gather, roll, form, release and land, and it creates or tears
 * down ground circles, incoming earth chunks, flung clods, dust, camera shake and sounds. SetBall
 * swaps the player's visible renderers for a ball object. LateUpdate advances whatever is active:
 * it moves and spins the ball, animates the gather, and bends the humanoid bones into a crouch
 * while gathering and for 0.3 s afterwards. The rumble AudioSource is shared by the gather and the
 * ball, and once nothing is left to animate the component disables itself until Play or SetBall
 * turns it on again.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LoreAccurateDemigods;

// Earth ball effects: a crouch while it gathers over runic circles on the ground, then the ball itself
// rolling in place of the body. The pose is applied late each frame so it wins against the animator,
// and resets once nothing plays.
[DefaultExecutionOrder(10004)]
internal class EarthBallFx : MonoBehaviour
{
    /// <summary>
    /// Returns the existing instance or adds one, so repeated calls share the same state.
    /// </summary>
    public static EarthBallFx Of(Player player)
    {
        EarthBallFx found = player.GetComponent<EarthBallFx>();
        return found != null ? found : player.gameObject.AddComponent<EarthBallFx>();
    }

    private const int ChunkCount = 20;
    private const int GlyphCount = 8;

    private Player player;
    private Transform visual;
    /// <summary>
    /// Local position of the model before any crouch offset; it is restored when the effect goes
    /// idle.
    /// </summary>
    private Vector3 visualRest;

    private Transform spine, chest, neck;
    private Transform leftArm, leftForeArm, leftHand, rightArm, rightForeArm, rightHand;
    private Transform leftUpLeg, leftLeg, leftFoot, rightUpLeg, rightLeg, rightFoot;

    private bool gathering;
    /// <summary>
    /// Start values of -10 make the 0.3 s pose hold read as long expired before any event has
    /// happened.
    /// </summary>
    private float gatherStart = -10f;
    private Vector3 spot;
    private GameObject circles;
    /// <summary>
    /// Holds both the ring lines and every glyph line, so SetCircleColor tints all of them
    /// together.
    /// </summary>
    private readonly List<LineRenderer> rings = new();
    private readonly List<GameObject> glyphs = new();
    private readonly List<Chunk> chunks = new();
    private float nextTremor;
    private float nextDust;
    /// <summary>
    /// Shared looping sound, created either by a gather or by SetBall. A teardown fades it only
    /// when the other user no longer needs it.
    /// </summary>
    private AudioSource rumble;

    private bool inBall;
    private GameObject ballRoot;
    private Quaternion roll = Quaternion.identity;
    private Vector3 lastCenter;
    /// <summary>
    /// Exponentially smoothed ball speed in m/s, capped at 40, which drives rumble volume, pitch
    /// and rolling dust.
    /// </summary>
    private float smoothSpeed;
    private float poseEnd = -10f;
    /// <summary>
    /// Renderers switched off by Hide; only these are switched back on.
    /// </summary>
    private readonly List<Renderer> hidden = new();

    private void Awake()
    {
        player = GetComponent<Player>();
        GameObject model = player.GetVisual();
        visual = model != null ? model.transform : null;
        if (visual != null) visualRest = visual.localPosition;
        Animator animator = model != null ? model.GetComponentInChildren<Animator>() : null;
        // Bones are read only from a humanoid rig. Otherwise every bone field stays null and
        // LateUpdate skips the crouch.
        if (animator != null && animator.isHuman)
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
            leftFoot = animator.GetBoneTransform(HumanBodyBones.LeftFoot);
            rightUpLeg = animator.GetBoneTransform(HumanBodyBones.RightUpperLeg);
            rightLeg = animator.GetBoneTransform(HumanBodyBones.RightLowerLeg);
            rightFoot = animator.GetBoneTransform(HumanBodyBones.RightFoot);
        }
    }

    public void Play(int kind, Vector3 point)
    {
        // Turns LateUpdate back on, since it may have disabled itself while idle.
        enabled = true;
        switch (kind)
        {
            case 1: // gather
                // Clearing first stops a repeated gather from stacking a second set of circles and
                // chunks.
                ClearGather();
                gathering = true;
                gatherStart = Time.time;
                spot = point;
                BuildCircles();
                BuildChunks();
                RuneSound.Play(NorseDemigods.Resources.SfxEnchant, point, 0.6f, 0.8f, 30f);
                rumble = RuneSound.Loop(NorseDemigods.Resources.SfxRocks, transform, 0.1f, 0.7f, 40f);
                break;
            case 2: // roll
                // Clods are flung before the gather objects are destroyed. Setting poseEnd lets
                // the crouch unwind over 0.3 s instead of snapping back.
                Fling(point, 1.5f);
                ClearGather();
                poseEnd = Time.time;
                break;
            case 3: // form
                // Because the ball is not on yet, ClearGather fades the gather rumble. SetBall
                // then starts a fresh loop at zero volume, since rumble is now null.
                ClearGather();
                gathering = false;
                poseEnd = Time.time;
                SetBall(true);
                RuneSound.Play(NorseDemigods.Resources.SfxImpact3, point, 0.9f, 0.7f, 45f);
                // Dust goes 1.6 below the point, the same offset UpdateBall uses between the ball
                // centre and its ground check.
                DustCloud.Spawn(point - Vector3.up * 1.6f, 2.5f);
                CameraShake.Add(point, 12f, 0.5f);
                break;
            case 4: // release
                SetBall(false);
                Fling(point, 7f);
                RuneSound.Play(NorseDemigods.Resources.SfxImpact3, point, 0.9f, 0.9f, 45f);
                RuneSound.Play(NorseDemigods.Resources.SfxRocks, point, 0.7f, 1.1f, 40f);
                DustCloud.Spawn(point - Vector3.up * 1.6f, 3f);
                CameraShake.Add(point, 14f, 0.5f);
                break;
            case 5: // land
                RuneSound.Play(NorseDemigods.Resources.SfxImpact1, point, 0.8f, 0.75f, 40f);
                RuneSound.Play(NorseDemigods.Resources.SfxRocks, point, 0.5f, 1.3f, 35f);
                // Landing dust spawns at the point itself, unlike the form and release dust.
                DustCloud.Spawn(point, 1.6f);
                CameraShake.Add(point, 16f, 0.45f);
                break;
        }
    }

    public void SetBall(bool on)
    {
        // A repeated call with the same state does nothing, so the ball is never built twice and
        // renderers are never hidden twice.
        if (on == inBall) return;
        inBall = on;
        enabled = true;
        if (on)
        {
            ballRoot = EarthBallArt.BuildBall();
            // Seeding lastCenter here makes the first UpdateBall frame see no movement, rather
            // than a jump from a stale position.
            lastCenter = Center();
            ballRoot.transform.position = lastCenter;
            // Random starting orientation; for remote players, rolling accumulates on top of it.
            roll = Random.rotation;
            Hide(true);
            if (rumble == null)
                rumble = RuneSound.Loop(NorseDemigods.Resources.SfxRocks, transform, 0f, 0.6f, 40f);
        }
        else
        {
            if (ballRoot != null)
            {
                Destroy(ballRoot);
                ballRoot = null;
            }
            Hide(false);
            // Fades the rumble whichever path created it, and drops the reference so a later
            // gather or ball starts a new one.
            RuneSound.FadeOut(rumble, 0.3f);
            rumble = null;
        }
    }

    private Vector3 Center()
    {
        // Only the local player's ball has a Rigidbody to read; every other player is approximated
        // at 1.35 above their transform.
        Rigidbody ball = ReferenceEquals(player, Player.m_localPlayer) ? KvasirEarthBall.Ball : null;
        return ball != null ? ball.transform.position : transform.position + Vector3.up * 1.35f;
    }

    private void Hide(bool hide)
    {
        if (hide)
        {
            hidden.Clear();
            // No materials, tints or new renderers - just switch off the visible ones underneath.
            foreach (Renderer renderer in GetComponentsInChildren<Renderer>())
            {
                // Renderers that are already off are left out of the list, so showing again keeps
                // them off.
                if (!renderer.enabled) continue;
                if (renderer is LineRenderer || renderer is TrailRenderer
                    || renderer is ParticleSystemRenderer) continue;
                renderer.enabled = false;
                hidden.Add(renderer);
            }
        }
        else
        {
            foreach (Renderer renderer in hidden)
            {
                // Renderers destroyed in the meantime are skipped.
                if (renderer != null) renderer.enabled = true;
            }
            hidden.Clear();
        }
    }

    private void UpdateBall()
    {
        if (ballRoot == null) return;
        // The floor on frame time keeps the speed division finite when deltaTime is zero.
        float frame = Mathf.Max(Time.deltaTime, 0.0001f);
        Rigidbody ball = ReferenceEquals(player, Player.m_localPlayer) ? KvasirEarthBall.Ball : null;
        Vector3 center;
        if (ball != null)
        {
            center = ball.transform.position;
            roll = ball.transform.rotation;
        }
        else
        {
            // Other players' balls do not roll on this client - derive it from movement instead.
            center = transform.position + Vector3.up * 1.35f;
            Vector3 move = center - lastCenter;
            Vector3 flat = new(move.x, 0f, move.z);
            // Near-zero moves are ignored, and so are steps of 5 m or more in one frame, which are
            // treated as jumps.
            if (flat.sqrMagnitude > 0.000001f && flat.magnitude < 5f)
            {
                // Arc length over a 1.6 radius gives radians: moving 1.6 m turns the ball by 1
                // radian, about 57.3 degrees, around the horizontal axis perpendicular to the
                // motion.
                float angle = flat.magnitude / 1.6f * Mathf.Rad2Deg;
                roll = Quaternion.AngleAxis(angle, Vector3.Cross(Vector3.up, flat.normalized)) * roll;
            }
        }

        // Speed comes from the centre in both cases, so remote balls also drive sound and dust.
        float speed = (center - lastCenter).magnitude / frame;
        // Frame-rate independent smoothing: the blend factor is about 0.095 at 60 fps and about
        // 0.18 at 30 fps.
        smoothSpeed = Mathf.Lerp(smoothSpeed, Mathf.Min(speed, 40f), 1f - Mathf.Exp(-6f * frame));
        lastCenter = center;
        ballRoot.transform.SetPositionAndRotation(center, roll);

        if (rumble != null)
        {
            // Volume hits its 0.22 cap at 14 m/s and pitch its 1.05 cap at 25 m/s. At 7 m/s the
            // result is 0.11 volume and 0.69 pitch.
            rumble.volume = Mathf.Clamp01(smoothSpeed / 14f) * 0.22f;
            rumble.pitch = 0.55f + Mathf.Clamp01(smoothSpeed / 25f) * 0.5f;
        }

        // Dust kicked off the ground while rolling fast.
        if (smoothSpeed > 9f && Time.time >= nextDust)
        {
            // This limits rolling dust to at most one puff every 0.3 s.
            nextDust = Time.time + 0.3f;
            float ground = ZoneSystem.instance != null
                ? ZoneSystem.instance.GetGroundHeight(center)
                : center.y - 1.6f;
            // Dust appears only when the point 1.6 below the centre is within 0.4 of the ground.
            // Without ZoneSystem the estimated ground makes this test always pass.
            if (center.y - 1.6f - ground < 0.4f)
            {
                DustCloud.Spawn(new Vector3(center.x, ground, center.z), 1f);
            }
        }
    }

    // Circles glowing on the ground, and the earth chunks coming in from around them.

    private void BuildCircles()
    {
        // A single root for rings and glyphs, so one transform turns them all and one Destroy
        // removes them all.
        circles = new GameObject("earth_runes");
        circles.transform.position = spot + Vector3.up * 0.06f;

        // Three rings around the ball radius.
        float[] radii = { 1.92f, 1.92f * 1.4f, 1.92f * 0.6f };
        // The three radii come out at 1.92, 2.688 and 1.152.
        foreach (float radius in radii)
        {
            LineRenderer ring = Combat.CreateLine(circles.transform, "earth_ring", 64);
            // A ring that is not created is skipped and left out of rings.
            if (ring == null) continue;
            ring.useWorldSpace = false;
            ring.loop = true;
            ring.startWidth = ring.endWidth = 0.05f;
            for (int i = 0; i < 64; i++)
            {
                float angle = i * Mathf.PI * 2f / 64f;
                ring.SetPosition(i, new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius));
            }
            rings.Add(ring);
        }

        // Glyphs laid out around the circle.
        for (int i = 0; i < GlyphCount; i++)
        {
            GameObject glyph = new("earth_glyph");
            glyph.transform.SetParent(circles.transform, false);
            float angle = i * Mathf.PI * 2f / GlyphCount;
            // Glyphs sit on a 2.304 radius, between the middle and the outer ring.
            Vector3 local = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * 1.8f * 1.28f;
            glyph.transform.localPosition = local;
            // Each glyph faces down with its up pointing toward the centre, so it lies flat with
            // its top inward.
            glyph.transform.localRotation = Quaternion.LookRotation(Vector3.down, -local.normalized);
            // Glyph lines join the rings list so they share the tint. Glyph shapes repeat if
            // GlyphCount exceeds the length of RuneBolt.Glyphs.
            rings.AddRange(KvasirCasts.Glyph(glyph.transform, RuneBolt.Glyphs[i % RuneBolt.Glyphs.Length], 0.22f, 0.035f));
            glyphs.Add(glyph);
        }
        // The circles start fully transparent, and UpdateGather fades them in.
        SetCircleColor(0f);
    }

    private void SetCircleColor(float alpha)
    {
        Color tint = KvasirBarkArt.RuneLight;
        Color color = new(tint.r, tint.g, tint.b, alpha);
        foreach (LineRenderer ring in rings)
        {
            if (ring == null) continue;
            ring.startColor = ring.endColor = color;
        }
    }

    // Earth chunks from around the spot, each drifting in and settling onto a shell of the ball.
    private void BuildChunks()
    {
        Material material = EarthBallArt.Earth();
        for (int i = 0; i < ChunkCount; i++)
        {
            // Fibonacci-sphere layout: z steps evenly from -0.95 to 0.95 while each chunk turns by
            // the golden angle (about 137.5 degrees), spreading the 20 directions evenly over a
            // sphere.
            float golden = (i + 0.5f) / ChunkCount;
            float z = -1f + 2f * golden;
            float ring = Mathf.Sqrt(1f - z * z);
            float angle = i * 2.39996f;
            Vector3 dir = new(Mathf.Cos(angle) * ring, z, Mathf.Sin(angle) * ring);

            GameObject chunk = new("earth_clod");
            chunk.AddComponent<MeshFilter>().sharedMesh =
                EarthBallArt.Lump(i, (0.55f + 0.1f * Mathf.Sin(i * 1.7f)) * 1.28f, 0.35f, 8, 12);
            chunk.AddComponent<MeshRenderer>().sharedMaterial = material;

            // Starting spot out around the circle, a little below the ground.
            Vector3 flat = new(dir.x, 0f, dir.z);
            // Fallback for a direction pointing straight up or down, which has no horizontal part
            // to normalize.
            if (flat.sqrMagnitude <= 0.001f) flat = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            else flat = flat.normalized;

            // Chunks start 1.79 to 2.94 m out from the spot and 0.7 below it. Delay rises with
            // golden, so lower shell positions arrive first, from roughly 0.38 s to 1.62 s, each
            // jittered by up to 0.08 s.
            Chunk c = new()
            {
                Transform = chunk.transform,
                Dir = dir,
                From = spot + flat * Random.Range(1.4f, 2.3f) * 1.28f - Vector3.up * 0.7f,
                Delay = 0.35f + golden * 1.3f + Random.Range(-0.08f, 0.08f),
                Spin = Random.Range(-200f, 200f),
                Turn = Random.rotation
            };
            chunk.transform.position = c.From;
            // Zero scale keeps each chunk invisible until UpdateGather ramps it up.
            chunk.transform.localScale = Vector3.zero;
            chunks.Add(c);
        }
    }

    /// <summary>
    /// t is the number of seconds since the gather began, and progress reaches 1 at 2.4 s.
    /// </summary>
    private void UpdateGather(float t)
    {
        float progress = Mathf.Clamp01(t / 2.4f);
        if (circles != null)
        {
            // The circles are repositioned every frame so they stay on the spot.
            circles.transform.position = spot + Vector3.up * 0.06f;
            circles.transform.rotation = Quaternion.Euler(0f, t * 25f, 0f); // slow turn
            foreach (GameObject glyph in glyphs)
            {
                // Glyphs grow from 0.6 to full size over the first 0.6 s.
                if (glyph != null) glyph.transform.localScale = Vector3.one * (0.6f + 0.4f * Mathf.Clamp01(t / 0.6f));
            }
            float pulse = 0.75f + 0.25f * Mathf.Sin(Time.time * 9f);
            // Alpha fades in over 0.5 s and then pulses between 0.5 and 1.0.
            SetCircleColor(Mathf.Clamp01(t / 0.5f) * pulse);
        }

        // Stronger camera tremor as it builds, with bursts of dust around the spot.
        if (Time.time >= nextTremor)
        {
            nextTremor = Time.time + 0.25f;
            CameraShake.Add(spot, 10f, 0.08f + 0.35f * progress);
            // Dust starts once progress passes 0.15, at 0.36 s. It spawns 1.6 m from the spot in a
            // random direction and 0.5 lower, with a radius growing from 0.85 to 1.7.
            if (progress > 0.15f)
            {
                DustCloud.Spawn(spot + Random.insideUnitSphere.normalized * 1.6f - Vector3.up * 0.5f, 0.7f + progress);
            }
        }
        // Rumble volume rises from 0.15 to 0.65 as progress fills.
        if (rumble != null) rumble.volume = 0.15f + 0.5f * progress;

        // Each chunk waits, then arcs in and tucks into its shell position.
        Vector3 center = spot + Vector3.up * 1.35f;
        // The jitter grows from 0.03 to 0.08 as the gather builds. The centre sits 1.35 above the
        // spot, matching the ball height used elsewhere.
        float converge = 0.03f + 0.05f * progress;
        foreach (Chunk chunk in chunks)
        {
            if (chunk.Transform == null) continue;
            // Each chunk flies for 0.75 s once t passes its Delay.
            float phase = Mathf.Clamp01((t - chunk.Delay) / 0.75f);
            if (phase <= 0f)
            {
                // Before flight the chunk scales up to 0.6 over the 0.3 s before its Delay. With
                // Delay 1.0, t = 0.85 gives half of that ramp, a scale of 0.3.
                chunk.Transform.localScale = Vector3.one * 0.6f * Mathf.Clamp01((t - chunk.Delay + 0.3f) / 0.3f);
                chunk.Transform.position = chunk.From + Random.insideUnitSphere * converge;
                continue;
            }
            float eased = Mathf.SmoothStep(0f, 1f, phase);
            // Chunks come to rest 1.472 from the centre along their direction.
            float restingRadius = 1.472f;
            Vector3 target = center + chunk.Dir * restingRadius;
            // A straight-line blend plus a sine hop that peaks 0.6 m above the path at mid-flight
            // and is zero at both ends.
            Vector3 pos = Vector3.Lerp(chunk.From, target, eased) + Vector3.up * Mathf.Sin(eased * Mathf.PI) * 0.6f;
            // The jitter fades as the chunk lands, so settled chunks hold still.
            chunk.Transform.position = pos + Random.insideUnitSphere * converge * (1f - eased);
            // The rotation blends from a spinning random turn toward facing outward along the
            // chunk's shell direction.
            chunk.Transform.rotation = Quaternion.Slerp(
                chunk.Turn * Quaternion.Euler(0f, t * chunk.Spin, 0f),
                Quaternion.LookRotation(chunk.Dir), eased);
            chunk.Transform.localScale = Vector3.one * Mathf.Lerp(0.6f, 1f, eased);
        }
    }

    /// <summary>
    /// Per-chunk data kept for the whole gather: start position, shell direction, start delay, spin
    /// rate in degrees per second, and initial rotation.
    /// </summary>
    private class Chunk
    {
        public Transform Transform;
        public Vector3 From, Dir;
        public float Delay, Spin;
        public Quaternion Turn;
    }

    private void ClearGather()
    {
        gathering = false;
        // This runs before building a new gather and on roll, form and OnDestroy. Circles are
        // null-checked, and chunks that were already destroyed are skipped.
        if (circles != null) { Destroy(circles); circles = null; }
        rings.Clear();
        glyphs.Clear();
        foreach (Chunk chunk in chunks)
        {
            if (chunk.Transform != null) Destroy(chunk.Transform.gameObject);
        }
        chunks.Clear();
        // While the ball is on, the rumble belongs to it and keeps playing.
        if (!inBall)
        {
            RuneSound.FadeOut(rumble, 0.4f);
            rumble = null;
        }
    }

    // Parts come off and tumble out; little pieces shrink away after a moment.
    private static void Fling(Vector3 center, float force)
    {
        // Flung clods are not tracked by this component; each one removes itself through Shrink.
        Material material = EarthBallArt.Earth();
        int itemLayer = LayerMask.NameToLayer("item");
        for (int i = 0; i < 14; i++)
        {
            Vector3 dir = Random.onUnitSphere;
            // The vertical part is folded up and remapped into 0.2..1.0, so every clod heads at
            // least slightly upward.
            dir.y = Mathf.Abs(dir.y) * 0.8f + 0.2f;
            GameObject clod = new("earth_clod") { layer = itemLayer };
            clod.transform.SetPositionAndRotation(
                center + dir * 1.6f * 0.7f, Random.rotation);
            // Size is 0.448 to 0.768. Seeds start at 40, apart from the gather chunks' seeds of 0
            // to 19.
            float size = Random.Range(0.35f, 0.6f) * 1.28f;
            clod.AddComponent<MeshFilter>().sharedMesh = EarthBallArt.Lump(i + 40, size, 0.3f, 8, 12);
            clod.AddComponent<MeshRenderer>().sharedMaterial = material;
            // A collider at 80% of the lump size plus a 20 kg Rigidbody puts each clod under
            // physics.
            clod.AddComponent<SphereCollider>().radius = size * 0.8f;
            Rigidbody body = clod.AddComponent<Rigidbody>();
            body.mass = 20f;
            // With force 7 the outward part is 3.5 to 7 m/s plus an extra 2.1 m/s upward; with
            // force 1.5 it is 0.75 to 1.5 m/s plus 0.45 m/s.
            body.linearVelocity = dir * Random.Range(0.5f, 1f) * force + Vector3.up * force * 0.3f;
            body.angularVelocity = Random.insideUnitSphere * 6f;
            clod.AddComponent<Shrink>().Begin(2.5f, 0.8f);
        }
    }

    /// <summary>
    /// Keeps its object at full size for the life time, scales it linearly to zero over the fade
    /// time, and then destroys it. Begin must be called right after adding, before the first
    /// Update, because it records the start time and scale.
    /// </summary>
    private class Shrink : MonoBehaviour
    {
        private float start, life, fade;
        private Vector3 scale;
        public void Begin(float lifeTime, float fadeTime)
        {
            start = Time.time;
            life = lifeTime;
            fade = fadeTime;
            scale = transform.localScale;
        }
        private void Update()
        {
            float age = Time.time - start;
            if (age > life + fade)
            {
                Destroy(gameObject);
                return;
            }
            // With life 2.5 and fade 0.8, the scale is half at age 2.9 and the object is destroyed
            // after 3.3 s.
            if (age > life) transform.localScale = scale * (1f - (age - life) / fade);
        }
    }

    private void LateUpdate()
    {
        float time = Time.time;
        // The crouch holds while gathering and for 0.3 s after poseEnd, while it unwinds.
        bool holding = gathering || (time - poseEnd) < 0.3f;
        // The ball updates before the idle check, so it keeps moving even when no pose is active.
        if (inBall) UpdateBall();
        // When idle, this restores the hip offset and disables the component until Play or SetBall
        // turns it back on.
        if (!holding && !inBall && chunks.Count == 0)
        {
            if (visual != null) visual.localPosition = visualRest;
            enabled = false;
            return;
        }
        if (gathering) UpdateGather(time - gatherStart);
        // The crouch is skipped inside the ball, without a model, or without both upper arm bones.
        if (!holding || inBall || visual == null || leftArm == null || rightArm == null) return;
        // During a gather the weight ramps in over 0.35 s. Afterwards it falls linearly over 0.3
        // s, so 0.15 s after poseEnd the weight is 0.5.
        float weight = gathering
            ? Mathf.SmoothStep(0f, 1f, (time - gatherStart) / 0.35f)
            : 1f - Mathf.Clamp01((time - poseEnd) / 0.3f);
        Crouch(weight);
    }

    /// <summary>
    /// Blends the bones toward the crouch by w, from 0 to 1, and writes bone rotations and
    /// positions on top of the pose already present this frame.
    /// </summary>
    private void Crouch(float w)
    {
        Vector3 up = visual.up;
        Vector3 forward = visual.forward;
        Vector3 right = visual.right;
        // Foot positions are read before the hips drop, so the legs can reach back to where the
        // feet were and keep them planted.
        Vector3 leftFootAt = leftFoot != null ? leftFoot.position : Vector3.zero;
        Vector3 rightFootAt = rightFoot != null ? rightFoot.position : Vector3.zero;

        // Hips drop about half a metre into the crouch.
        visual.localPosition = visualRest - Vector3.up * 0.48f * w;

        if (leftUpLeg != null && leftFoot != null)
        {
            // Each leg is solved back to its earlier foot position. It is also passed a point 1 m
            // ahead of the hip and 0.25 m out to its side.
            PoseMath.Reach(leftUpLeg, leftLeg, leftFoot, leftFootAt,
                leftUpLeg.position + forward * 1.0f - right * 0.25f, forward, w);
        }
        if (rightUpLeg != null && rightFoot != null)
        {
            PoseMath.Reach(rightUpLeg, rightLeg, rightFoot, rightFootAt,
                rightUpLeg.position + forward * 1.0f + right * 0.25f, forward, w);
        }

        // Body leans forward, head tilted back a little to look down at the ring.
        PoseMath.Turn(spine, right, 52f, w);
        PoseMath.Turn(chest, right, 34f, w);
        PoseMath.Turn(neck, right, -45f, w);

        // Arms reach down toward the ground between the knees.
        float bob = Mathf.Sin(Time.time * 18f) * 0.012f * w;
        // Hand targets sit 4 cm above the transform origin with a 1.2 cm bob at 18 rad/s, and 0.45
        // ahead and 0.24 to each side of it.
        Vector3 center = transform.position + Vector3.up * (0.04f + bob);
        Vector3 leftTarget = center + forward * 0.45f - right * 0.24f;
        Vector3 rightTarget = center + forward * 0.45f + right * 0.24f;
        PoseMath.Reach(leftArm, leftForeArm, leftHand, leftTarget,
            leftArm.position - right * 0.45f - forward * 0.1f, forward, w);
        PoseMath.Reach(rightArm, rightForeArm, rightHand, rightTarget,
            rightArm.position + right * 0.45f - forward * 0.1f, forward, w);
        if (leftHand != null)
        {
            // The hands turn at most 60% of the way, rolled 90 degrees about forward in opposite
            // directions.
            leftHand.rotation = Quaternion.Slerp(leftHand.rotation,
                Quaternion.LookRotation(forward, up) * Quaternion.Euler(0f, 0f, 90f), w * 0.6f);
        }
        if (rightHand != null)
        {
            rightHand.rotation = Quaternion.Slerp(rightHand.rotation,
                Quaternion.LookRotation(forward, up) * Quaternion.Euler(0f, 0f, -90f), w * 0.6f);
        }
    }

    private void OnDestroy()
    {
        // Full teardown when the component is destroyed. The rumble object is destroyed outright
        // here rather than faded.
        ClearGather();
        if (ballRoot != null) Destroy(ballRoot);
        Hide(false);
        if (rumble != null) Destroy(rumble.gameObject);
    }
}
