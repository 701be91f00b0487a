/*
 * Plays Njord's shared effects on every client. Broadcast sends an effect kind, a point and
 * another object's id through a routed RPC, or plays it directly when no RPC instance exists. The
 * receiver finds the player, attaches this component if it is missing, and hands the kind to Play.
 * Play passes most kinds to the tentacle, bubble, swing, wave and water helpers, and keeps the
 * tornado state itself. While that state is on, or the blend weight is still above zero,
 * LateUpdate spins the visual and bends the arm bones, then disables itself until the next Play.
 */
using UnityEngine;

namespace LoreAccurateDemigods;

// Njord's shared effects. LateUpdate runs after the animator, so the spin and the arm
// bones can be written over the pose it has just set.
[DefaultExecutionOrder(10003)]
internal class NjordFx : MonoBehaviour
{
    /// <summary>
    /// Register and InvokeRoutedRPC must use this same name, or the effects never arrive.
    /// </summary>
    private const string RpcName = "LAD_NjordFx";
    /// <summary>
    /// Sender and receiver must agree on these codes; a code with no case in Play only re-enables
    /// the component.
    /// </summary>
    public const int TentacleHold = 1, TentacleRelease = 2, LeapPose = 3, LeapPoseOff = 4, Smash = 5,
                     Emerge = 6, TornadoOn = 7, TornadoOff = 8, TornadoFade = 9,
                     WaveOn = 10, WaveOff = 11, RisingStart = 12, RisingBurst = 13,
                     TornadoLeft = 19, WalkCrouch = 20, WalkStand = 21,
                     BubbleOn = 22, BubbleOff = 23, BubbleStab = 24, BubbleSlam = 25,
                     BubbleGrab = 26, BubbleDrop = 27, BubbleWater = 28, BubbleCharge = 29, BubbleHurt = 30,
                     SwingCharge = 31, SwingLaunch = 32, SwingRope = 33, SwingDetach = 34,
                     SwingEnd = 35;
    /// <summary>
    /// Degrees per second, so one full turn takes about 1.64 s (360 / 220).
    /// </summary>
    private const float SpinSpeed = 220f;

    private Transform visual;
    /// <summary>
    /// The visual's rest rotation. The spin is built on top of it, and it is restored when the spin
    /// stops or the component is destroyed.
    /// </summary>
    private Quaternion visualRotation;
    private Transform leftArm, leftForeArm, leftHand, rightArm, rightForeArm, rightHand;
    private bool tornado;
    private float tornadoTimeout;
    /// <summary>
    /// spin is the accumulated angle in [0, 360); weight blends the arm pose from 0 to 1.
    /// </summary>
    private float spin, weight;
    private TornadoHum hum; // the funnel's hum, on for as long as he spins

    /// <summary>
    /// The parameter order ZDOID, int, Vector3, ZDOID must match the arguments Broadcast passes.
    /// </summary>
    public static void RegisterRpc() => ZRoutedRpc.instance?.Register<ZDOID, int, Vector3, ZDOID>(RpcName, RPC_Fx);
    public static void Broadcast(Player player, int kind, Vector3 point = default, ZDOID other = default)
    {
        // Target 0L routes to everybody, the sender included, so the local player also plays the
        // effect through RPC_Fx.
        if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcName, player.GetZDOID(), kind, point, other);
        else Get(player).Play(kind, point, other);
    }
    private static void RPC_Fx(long sender, ZDOID playerId, int kind, Vector3 point, ZDOID other)
    {
        if (Plugin.Headless) return; // a dedicated server has nothing to show
        GameObject playerObject = ZNetScene.instance?.FindInstance(playerId);
        // If the player's object isn't loaded on this client, the effect is dropped.
        if (playerObject != null && playerObject.TryGetComponent(out Player player)) Get(player).Play(kind, point, other);
    }
    private static NjordFx Get(Player player)
    {
        NjordFx existing = player.GetComponent<NjordFx>();
        // AddComponent runs Awake at once, so the visual and bones are captured before Play is
        // called.
        return existing != null ? existing : player.gameObject.AddComponent<NjordFx>();
    }

    /// <summary>
    /// Set only by Emerge; WalkCrouch and WalkStand do nothing until it exists.
    /// </summary>
    private WaterTentacles walkLegs; // only put down while he walks on the sea

    private void Awake()
    {
        GameObject body = GetComponent<Player>().GetVisual();
        visual = body != null ? body.transform : null;
        // Without a visual the bone fields stay null, so both the spin and Aim are skipped.
        if (visual == null) return;
        visualRotation = visual.localRotation;
        Animator animator = visual.GetComponentInChildren<Animator>();
        // GetBoneTransform only works on humanoid rigs; on other rigs the arm fields stay null and
        // Aim returns at once.
        if (animator != null && animator.isHuman)
        {
            leftArm = animator.GetBoneTransform(HumanBodyBones.LeftUpperArm);
            leftForeArm = animator.GetBoneTransform(HumanBodyBones.LeftLowerArm);
            leftHand = animator.GetBoneTransform(HumanBodyBones.LeftHand);
            rightArm = animator.GetBoneTransform(HumanBodyBones.RightUpperArm);
            rightForeArm = animator.GetBoneTransform(HumanBodyBones.RightLowerArm);
            rightHand = animator.GetBoneTransform(HumanBodyBones.RightHand);
        }
    }

    public void Play(int kind, Vector3 point, ZDOID other)
    {
        // LateUpdate may have turned the component off; it is turned back on so the new state is
        // picked up.
        enabled = true;
        switch (kind)
        {
            case TentacleHold: GetComponent<TentacleFx>()?.Hold(); break;
            case TentacleRelease: GetComponent<TentacleFx>()?.Release(); break;
            case LeapPose:
                {
                    // Unlike the other tentacle kinds, LeapPose adds a TentacleFx when none is
                    // present.
                    TentacleFx tentacles = GetComponent<TentacleFx>();
                    (tentacles != null ? tentacles : gameObject.AddComponent<TentacleFx>()).Fly();
                }
                break;
            case LeapPoseOff: GetComponent<TentacleFx>()?.Release(); break;
            case Smash: GetComponent<TentacleFx>()?.LandSlam(); break;
            case Emerge: walkLegs = WaterTentacles.Spawn(transform, point); break;
            case BubbleOn: BubbleFx.Of(GetComponent<Player>()); break;
            case BubbleOff: GetComponent<BubbleFx>()?.Pop(point); break;
            case BubbleStab: GetComponent<BubbleFx>()?.Stab(point); break;
            case BubbleSlam: GetComponent<BubbleFx>()?.SlamRing(point); break;
            // other names the gripped object; Grab receives null if that object isn't loaded here.
            case BubbleGrab: { GameObject gripped = ZNetScene.instance?.FindInstance(other); GetComponent<BubbleFx>()?.Grab(gripped != null ? gripped.GetComponent<Character>() : null); } break;
            case BubbleDrop: GetComponent<BubbleFx>()?.Drop(); break;
            // point.x carries a flag: any value above 0.5 counts as true.
            case BubbleWater: GetComponent<BubbleFx>()?.Water(point.x > 0.5f); break;
            case BubbleCharge: GetComponent<BubbleFx>()?.Whoosh(1.8f); break;
            case BubbleHurt: GetComponent<BubbleFx>()?.Hurt(point); break;
            // Charge is called on SwingFx.Of's result with no null check, unlike the other swing
            // kinds.
            case SwingCharge: SwingFx.Of(GetComponent<Player>()).Charge(); break;
            case SwingLaunch: GetComponent<SwingFx>()?.Launch(); break;
            case SwingRope: GetComponent<SwingFx>()?.Rope(point); break;
            case SwingDetach: GetComponent<SwingFx>()?.Detach(); break;
            case SwingEnd: GetComponent<SwingFx>()?.End(); break;
            case WalkCrouch: case WalkStand:
                if (walkLegs != null) walkLegs.Crouch(kind == WalkCrouch);
                break;
            case TornadoOn:
                tornado = true;
                tornadoTimeout = Time.time + 30f; // covers a ride much longer than the ability's own lifetime; the abort is there to rescue him from a *missed* TornadoOff
                // A repeated TornadoOn reuses the running hum and only pushes the timeout back.
                if (hum == null) hum = TornadoHum.Start(transform, 0f);
                break;
            case TornadoOff: FadeTornado(other); tornado = false; StopHum(); break;
            // This hum follows the departing funnel and is never stored in hum, so StopHum doesn't
            // end it.
            case TornadoLeft: { GameObject left = ZNetScene.instance?.FindInstance(other); if (left != null) TornadoHum.Start(left.transform, 6f); } break;
            case TornadoFade: FadeTornado(other); break;
            case WaveOn: case WaveOff: WaveFx.Set(ZNetScene.instance?.FindInstance(other), kind == WaveOn); break;
            case RisingStart: WaterRise.Spawn(point); break;
            case RisingBurst: WaterRise.Burst(point); break;
        }
    }

    private void StopHum()
    {
        if (hum != null) { hum.Stop(); hum = null; }
    }

    private static void FadeTornado(ZDOID id)
    {
        // An id that isn't found, ZDOID.None among them, leaves nothing to fade.
        GameObject instance = ZNetScene.instance?.FindInstance(id);
        if (instance == null) return;
        // stop emitting so the funnel's particles die out on their own
        foreach (ParticleSystem particles in instance.GetComponentsInChildren<ParticleSystem>())
            particles.Stop(false, ParticleSystemStopBehavior.StopEmitting);
    }

    private void LateUpdate()
    {
        // Without this timeout, a lost TornadoOff would leave him spinning for good.
        if (tornado && Time.time > tornadoTimeout) tornado = false;
        // The weight moves 8 per second, so a full blend in or out takes 0.125 s.
        weight = Mathf.MoveTowards(weight, tornado ? 1f : 0f, Time.deltaTime * 8f);

        if (visual != null)
        {
            // the funnel spins him about the vertical axis
            if (tornado)
            {
                // Repeat wraps the angle: 350 + 220 × 0.05 = 361, which becomes 1.
                spin = Mathf.Repeat(spin + SpinSpeed * Time.deltaTime, 360f);
                visual.localRotation = Quaternion.AngleAxis(spin, Vector3.up) * visualRotation;
            }
            else if (spin != 0f) { spin = 0f; visual.localRotation = visualRotation; }
        }

        // Once everything has settled, the component stops itself; the arms are not touched this
        // frame.
        if (weight <= 0f && !tornado) { enabled = false; return; }

        // Without a visual, the axes come from the player's own transform.
        Transform pelvis = visual != null ? visual : transform;
        Vector3 up = Vector3.up, forward = pelvis.forward, right = pelvis.right;

        // the arms stay down and the hands reach forward and inward
        Aim(rightArm, rightForeArm, -up * 0.6f + forward * 0.55f + right * 0.25f);
        // Each upper arm is aimed before its forearm, because turning the upper arm moves the
        // forearm and hand positions that the second call reads.
        Aim(rightForeArm, rightHand, -right * 0.9f + up * 0.35f + forward * 0.2f);
        Aim(leftArm, leftForeArm, -up * 0.6f + forward * 0.55f - right * 0.25f);
        Aim(leftForeArm, leftHand, right * 0.9f + up * 0.35f + forward * 0.25f);
    }

    private void Aim(Transform bone, Transform child, Vector3 dir)
    {
        // Missing bones or a near-zero direction would give FromToRotation no usable axis.
        if (bone == null || child == null || dir.sqrMagnitude < 0.0001f) return;
        Vector3 current = child.position - bone.position;
        if (current.sqrMagnitude < 0.0001f) return;

        Quaternion delta = Quaternion.FromToRotation(current, dir);
        // The world-space turn is scaled by weight, so at 0.5 the bone turns halfway toward dir.
        bone.rotation = Quaternion.Slerp(Quaternion.identity, delta, weight) * bone.rotation;
    }

    private void OnDestroy()
    {
        // Puts the visual back at rest so no spin remains after the component is removed.
        if (visual != null) visual.localRotation = visualRotation;
    }
}
