/*
 * Drives the Thor player's arm poses and the hammer effects from numbered events given to Play: 1
 * starts a call with a flying hammer copy, 2 (catch) and 3 (cancel) end it, 4 starts the slam
 * swing and pins the target, 5 lands the hit, and 6 releases the pin. LateUpdate writes the arm
 * bones through PoseMath.Reach after the animation has posed them, and the high execution order
 * puts it after components with a lower order. It switches itself off when nothing is playing, and
 * Play switches it back on. Fly moves the copy each frame during a call. The static Spark is also
 * used by PinnedVictim.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace LoreAccurateDemigods
{
    // Animates the Thor player's arms for the Mjolnir call and the slam. While calling, a copy of
    // the hammer flies from where it was to the hand on a shallow arc, spinning, with a trail
    // behind it.
    [DefaultExecutionOrder(10004)]
    internal class ThorMjolnirFx : MonoBehaviour
    {
        /// <summary>
        /// Distance from the hand, in metres, beyond which the flying copy is kept hidden; Fly
        /// compares it squared.
        /// </summary>
        const float Visible = 140f;

        /// <summary>
        /// The bones are looked up once in Awake and only on a humanoid Animator; without rightArm
        /// the LateUpdate posing does nothing.
        /// </summary>
        Player player;
        Transform visual, rightArm, rightForeArm, rightHand;
        Transform leftArm, leftForeArm, leftHand;

        bool calling;
        /// <summary>
        /// poseEnd and slamStart start at -10, so at startup both the 0.3 s un-pose window and the
        /// 1.55 s slam window count as long over and the component switches itself off at once.
        /// </summary>
        float callStart, callTime, poseEnd = -10f, slamStart = -10f;
        Vector3 from;
        GameObject flying;
        TrailRenderer trail;
        bool whooshed;
        Character slamTarget;
        /// <summary>
        /// Time the copy was last shown; the trail starts emitting only on a later frame.
        /// </summary>
        float trailFrom;

        /// <summary>
        /// One component per player, added the first time it is asked for.
        /// </summary>
        public static ThorMjolnirFx Of(Player player)
        {
            ThorMjolnirFx component = player.GetComponent<ThorMjolnirFx>();
            return component != null ? component : player.gameObject.AddComponent<ThorMjolnirFx>();
        }

        void Awake()
        {
            player = GetComponent<Player>();
            GameObject visualObject = player.GetVisual();
            visual = visualObject != null ? visualObject.transform : null;
            Animator animator = visualObject != null ? visualObject.GetComponentInChildren<Animator>() : null;
            if (animator != null && animator.isHuman)
            {
                rightArm = animator.GetBoneTransform(HumanBodyBones.RightUpperArm);
                rightForeArm = animator.GetBoneTransform(HumanBodyBones.RightLowerArm);
                rightHand = animator.GetBoneTransform(HumanBodyBones.RightHand);
                leftArm = animator.GetBoneTransform(HumanBodyBones.LeftUpperArm);
                leftForeArm = animator.GetBoneTransform(HumanBodyBones.LeftLowerArm);
                leftHand = animator.GetBoneTransform(HumanBodyBones.LeftHand);
            }
        }

        /// <summary>
        /// other is resolved to a Character when it is found in the scene, else target is null;
        /// value is used only as the call's flight time, and point is the hammer's start for a call
        /// and the pin spot or impact for the slam events.
        /// </summary>
        public void Play(int kind, ZDOID other, Vector3 point, float value)
        {
            // LateUpdate disables the component when idle, so every event turns it back on.
            enabled = true;
            Character target = other.IsNone() ? null : ZNetScene.instance?.FindInstance(other)?.GetComponent<Character>();
            switch (kind)
            {
                case 1: // call
                    calling = true;
                    callStart = Time.time;
                    callTime = Mathf.Max(0.3f, value);
                    from = point;
                    whooshed = false;
                    ClearFlying();
                    flying = MjolnirCopy.Make();
                    if (flying != null)
                    {
                        flying.SetActive(false); // shown once it is close enough to see
                        AddTrail(flying);
                    }
                    break;
                case 2: // catch
                    // The catch effects play only if a call was running and the hand bone exists;
                    // the camera shake is only for the local player.
                    if (calling && rightHand != null)
                    {
                        RuneSound.Play(NorseDemigods.Resources.SfxHeavyImpact, rightHand.position, 0.7f, 1.2f, 25f);
                        Spark(rightHand.position, 0.25f);
                        if (player == Player.m_localPlayer)
                        {
                            CameraShake.Add(rightHand.position, 6f, 0.15f);
                        }
                    }
                    calling = false;
                    poseEnd = Time.time;
                    ClearFlying();
                    break;
                case 3: // cancel
                    calling = false;
                    poseEnd = Time.time;
                    ClearFlying();
                    break;
                case 4: // slam
                    // Starts the 1.55 s slam window that LateUpdate poses; Thor's transform is
                    // passed so the victim turns to face him.
                    slamStart = Time.time;
                    slamTarget = target;
                    ThorMjolnir.PinnedStage(player, target, kind);
                    if (target != null)
                    {
                        PinnedVictim.Begin(target, point, transform);
                    }
                    RuneSound.Play(NorseDemigods.Resources.SfxWoosh4, transform.position, 0.8f, 0.8f, 25f);
                    break;
                case 5: // slam hit
                    ThorMjolnir.PinnedStage(player, target, kind);
                    if (target != null)
                    {
                        PinnedVictim victim = target.GetComponent<PinnedVictim>();
                        if (victim == null)
                        {
                            // If no pin exists yet, one is begun here, so Hit always has a
                            // component to work on.
                            victim = PinnedVictim.Begin(target, point, transform);
                        }
                        victim.Hit();
                    }
                    RuneSound.Play(NorseDemigods.Resources.SfxHeavyImpact, point, 1f, 0.8f, 40f);
                    RuneSound.Play(NorseDemigods.Resources.SfxThunderImpact, point, 0.5f, 1.2f, 40f);
                    Spark(point + Vector3.up * 0.6f, 0.5f);
                    DustCloud.Spawn(point, 1.5f);
                    break;
                case 6: // slam fallback
                    ThorMjolnir.PinnedStage(player, target, kind);
                    // The fallback only ends an existing pin and plays no effects.
                    PinnedVictim fallback = target != null ? target.GetComponent<PinnedVictim>() : null;
                    if (fallback != null)
                    {
                        fallback.End();
                    }
                    break;
            }
        }

        void LateUpdate()
        {
            float now = Time.time;
            float since = now - slamStart;
            bool slamming = since < 1.55f;
            // Idle means no call, the 0.3 s blend-out over, the slam over and no flying copy left.
            if (!calling && now - poseEnd >= 0.3f && !slamming && flying == null)
            {
                enabled = false;
                return;
            }
            if (visual == null || rightArm == null)
            {
                return;
            }
            Vector3 up = visual.up, fwd = visual.forward, right = visual.right;
            // The call pose takes priority over the slam; it blends in over 0.25 s while calling
            // and out over 0.3 s after the call ends, e.g. 0.15 s after poseEnd it is at 0.5.
            if (calling || now - poseEnd < 0.3f)
            {
                float pose = calling ? Mathf.SmoothStep(0f, 1f, (now - callStart) / 0.25f)
                    : 1f - Mathf.Clamp01((now - poseEnd) / 0.3f);
                Vector3 shoulder = rightArm.position;
                // The arm aims at the copy only once it is visible, otherwise straight ahead.
                Vector3 dir = flying != null && flying.activeSelf ? (flying.transform.position - shoulder).normalized : fwd;
                if (Vector3.Dot(dir, fwd) < 0.2f) // real reach for a hammer behind, not an arm through the body
                {
                    dir = fwd;
                }
                // The hand target is 0.66 m from the shoulder, mostly forward and turned partway
                // toward the hammer; the hint below and right of the shoulder keeps the elbow down
                // and out.
                Vector3 arm = (fwd * 0.8f + dir * 0.5f + up * 0.12f).normalized;
                PoseMath.Reach(rightArm, rightForeArm, rightHand, shoulder + arm * 0.66f, shoulder - up * 0.4f + right * 0.25f, fwd, pose);
            }
            else if (slamming)
            {
                Slam(since, up, fwd, right);
            }
            if (calling)
            {
                Fly(now);
            }
        }

        // One eased arc: raise, up and over, strike, recover.
        void Slam(float t, Vector3 up, Vector3 fwd, Vector3 right)
        {
            const float hold = 0.85f;
            // Weight ramps from 0 to 1 over 0.15 s, holds until 1.25 s and falls to 0 at 1.55 s;
            // at t = 1.4 it is 1 - 0.15 / 0.3 = 0.5.
            float pose = Mathf.Clamp01(t < 0.15f ? t / 0.15f
                : t > hold + 0.4f ? 1f - (t - hold - 0.4f) / (1.55f - hold - 0.4f) : 1f);
            Vector3 rightShoulder = rightArm.position;
            Vector3 raise = (fwd * 0.8f - up * 0.35f + right * 0.1f).normalized;
            Vector3 over = (up * 0.9f - fwd * 0.45f + right * 0.15f).normalized;
            Vector3 strike = (fwd * 0.75f - up * 0.6f - right * 0.1f).normalized;
            Vector3 recover = (fwd * 0.6f - up * 0.1f + right * 0.3f).normalized;
            Vector3 dir;
            if (t < 0.2f)
            {
                dir = raise;
            }
            else if (t < 0.62f)
            {
                dir = Vector3.Slerp(raise, over, Mathf.SmoothStep(0f, 1f, (t - 0.2f) / 0.42f));
            }
            else if (t < hold)
            {
                // Squaring s makes the swing slow at 0.62 s and fastest at 0.85 s, where the
                // strike lands.
                float s = (t - 0.62f) / (hold - 0.62f); // accelerates through the strike
                dir = Vector3.Slerp(over, strike, s * s);
            }
            else
            {
                // The recovery finishes at 1.2 s, while the weight is still 1, and the arm fades
                // out from there.
                dir = Vector3.Slerp(strike, recover, Mathf.SmoothStep(0f, 1f, (t - hold) / 0.35f));
            }
            // The elbow comes up through the swing and drops again.
            float swing = t > 0.3f && t < hold ? Mathf.Sin(Mathf.Clamp01((t - 0.3f) / (hold - 0.3f)) * Mathf.PI) : 0f;
            // swing peaks at 1 halfway between 0.3 and 0.85 s, lifting the elbow hint from below
            // the shoulder to above it.
            Vector3 brace = rightShoulder + right * 0.4f + Vector3.Lerp(-up * 0.3f + fwd * 0.1f, up * 0.15f - fwd * 0.1f, swing);
            PoseMath.Reach(rightArm, rightForeArm, rightHand, rightShoulder + dir * 0.64f, brace, fwd, pose);

            // The off hand points at the target, drops out front for the strike and comes back
            // across the body.
            if (leftArm != null)
            {
                Vector3 shoulder = leftArm.position;
                // With no target the off hand reaches 0.8 m straight ahead.
                Vector3 toward = slamTarget != null ? slamTarget.GetCenterPoint() : shoulder + fwd * 0.8f;
                Vector3 grip = shoulder + (toward - shoulder).normalized * 0.62f;
                Vector3 outFront = shoulder + fwd * 0.5f - up * 0.48f;
                Vector3 rest = shoulder - right * 0.35f + fwd * 0.25f - up * 0.3f;
                // It points at the target until 0.35 s, moves out front by 0.6 s and comes to rest
                // across the body by 0.85 s.
                Vector3 handTarget = t < 0.35f ? grip
                    : t < 0.6f ? Vector3.Lerp(grip, outFront, Mathf.SmoothStep(0f, 1f, (t - 0.35f) / 0.25f))
                    : Vector3.Lerp(outFront, rest, Mathf.SmoothStep(0f, 1f, (t - 0.6f) / 0.25f));
                PoseMath.Reach(leftArm, leftForeArm, leftHand, handTarget, shoulder - up * 0.35f - right * 0.3f, fwd, pose);
            }
        }

        // The copy glides from where the hammer was to the hand on a shallow arc. It is a copy,
        // so moving it leaves the real hammer alone.
        void Fly(float now)
        {
            if (flying == null || rightHand == null)
            {
                return;
            }
            // Progress runs from 0 to 1 over callTime and stays at 1 after that, so the copy then
            // follows the hand.
            float t = Mathf.Clamp01((now - callStart) / callTime);
            Vector3 to = rightHand.position;
            float span = Vector3.Distance(from, to);
            // Arc height is sin(t·π) times 6% of the span, capped at 5 m: a 50 m flight peaks 3 m
            // up at t = 0.5, and any span over about 83 m gets the full 5 m.
            Vector3 point = Vector3.Lerp(from, to, t) + Vector3.up * (Mathf.Sin(t * Mathf.PI) * Mathf.Min(span * 0.06f, 5f));
            if ((point - to).sqrMagnitude >= Visible * Visible) // too far off to see
            {
                if (flying.activeSelf)
                {
                    flying.SetActive(false);
                }
                return;
            }
            Vector3 along = point - to;
            // along points from the hand to the copy; when the copy is at the hand it falls back
            // to behind the player.
            along = along.sqrMagnitude > 0.0001f ? along.normalized : -transform.forward;
            // It hangs along the direction of travel and spins as it goes.
            Quaternion spin = Quaternion.AngleAxis(now * 540f % 360f, Vector3.up);
            // True on the frame the copy is first shown, and again each time it comes back into
            // range after being hidden.
            bool showing = !flying.activeSelf;
            flying.transform.SetPositionAndRotation(point, Quaternion.FromToRotation(Vector3.up, along) * spin);
            if (showing)
            {
                if (trail != null) // wait till it is properly in flight, or it draws a line across
                {
                    trail.emitting = false;
                    trail.Clear();
                }
                flying.SetActive(true);
                trailFrom = now;
            }
            else if (trail != null && !trail.emitting && now > trailFrom)
            {
                trail.emitting = true;
            }
            // The whoosh plays once per call, the first time the copy is within 30 m of the hand.
            if (!whooshed && (point - to).sqrMagnitude < 30f * 30f)
            {
                whooshed = true;
                RuneSound.Play(NorseDemigods.Resources.SfxWoosh4, point, 0.9f, 0.7f, 40f);
            }
        }

        void AddTrail(GameObject go)
        {
            // Without the line material there is no trail, and trail stays null, which Fly allows
            // for.
            if (Combat.LineMaterial == null)
            {
                return;
            }
            trail = go.AddComponent<TrailRenderer>();
            trail.emitting = false;
            trail.sharedMaterial = Combat.LineMaterial;
            // A 0.3 s trail tapering from 0.35 m to nothing, pale white to blue and fading out
            // along its length.
            trail.time = 0.3f;
            trail.startWidth = 0.35f;
            trail.endWidth = 0f;
            trail.minVertexDistance = 0.2f;
            trail.shadowCastingMode = ShadowCastingMode.Off;
            Gradient g = new Gradient();
            g.SetKeys(
                new[] { new GradientColorKey(new Color(0.85f, 0.95f, 1f), 0f), new GradientColorKey(new Color(0.4f, 0.65f, 1f), 1f) },
                new[] { new GradientAlphaKey(0.7f, 0f), new GradientAlphaKey(0f, 1f) });
            trail.colorGradient = g;
        }

        /// <summary>
        /// The trail lives on the copy and goes with it, so only the references need clearing.
        /// </summary>
        void ClearFlying()
        {
            if (flying != null)
            {
                Destroy(flying);
            }
            flying = null;
            trail = null;
        }

        /// <summary>
        /// Keeps a flying copy from outliving the player.
        /// </summary>
        void OnDestroy()
        {
            ClearFlying();
        }

        // A short-lived lightning flash of the given size.
        internal static void Spark(Vector3 point, float size)
        {
            // The lightning prefab cache is built on first use; if it is still empty after that,
            // no spark is made.
            if (NorseDemigods.Cache.FxLightningWithoutSoundOffline == null)
            {
                NorseDemigods.Controllers.LightningEffect.CreatePrefabs();
            }
            GameObject prefab = NorseDemigods.Cache.FxLightningWithoutSoundOffline;
            if (prefab != null)
            {
                // Each spark gets a random rotation and is destroyed after 0.3 s.
                GameObject spark = Instantiate(prefab, point, Random.rotation);
                spark.transform.localScale = Vector3.one * size;
                Destroy(spark, 0.3f);
            }
        }
    }
}
