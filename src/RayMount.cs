using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using NorseDemigods;

namespace LoreAccurateDemigods;

// Njord's mount: a ray called with a rune and ridden like a doodad. On water she swims, dives
// and leaps in a run of slaps; over land she hovers at a cost in the rider's stamina, and when
// that runs out he drops off and she falls. Dismissed or left riderless, she swims off and sinks.
internal class RayMount : MonoBehaviour, IDoodadController
{
    /// <summary>
    /// Stable hashes, so every client reads the same ZDO keys, unlike string.GetHashCode.
    /// </summary>
    private static readonly int PhaseKey = "lad_ray_phase".GetStableHashCode();
    private static readonly int SpeedKey = "lad_ray_speed".GetStableHashCode();
    private static readonly int TurnKey = "lad_ray_turn".GetStableHashCode();
    private static readonly int DiveKey = "lad_ray_dive".GetStableHashCode();
    private static readonly int ChargeKey = "lad_ray_charge".GetStableHashCode();
    private static readonly int RiderKey = "lad_ray_rider".GetStableHashCode();

    // Model scale.
    public const float Scale = 2f;

    // Water shallower than this counts as land.
    public const float MinDepth = 1.4f;

    // How far above the surface she swims.
    public const float RideHeight = 0.12f;

    // How far above the ground she hovers when the water runs out, for as long as the rider can
    // keep up the stamina.
    public const float Hover = 2.3f;

    private const float RiseTime = 1.1f;

    // How far below her the model starts when she rises.
    private const float RiseDepth = 2.6f;

    // How far below the surface she dives, in metres at full depth.
    private const float DiveDepth = 1.5f;

    private const float Accel = 5f;
    private const float Decel = 4f;

    // Rolling off the throttle eases her down rather than braking dead.
    private const float Coast = 2f;

    // How long Jump is held to gather the leap, and the speeds the leap starts at.
    private const float ChargeMax = 2f;
    private const float LeapFirstMin = 18f;
    private const float LeapFirstMax = 24f;
    private const float LeapGain = 0.45f;
    private const float LeapKick = 4f;

    private const float GlideOff = 3f;
    private float glideUntil;

    // The most slaps one leap can run to.
    private const int MaxSlaps = 4;

    private const string SeatName = "ray_seat";

    private static int groundMask;
    private static int blockMask;

    /// <summary>
    /// These values are stored as ints under PhaseKey. Rising must stay 0: Awake treats a missing
    /// key (read as 0) as a fresh ray, so a ray stored as still rising also counts as fresh.
    /// </summary>
    private enum Phase
    {
        Rising,   // climbing out of the water at the point of the rune
        Water,    // on the water, player riding
        Land,     // hovering over land
        Falling,  // out of stamina, dropping to the ground
        Leaving,  // swimming off and sinking
        Leap,     // in a run of slaps over the water
    }

    private ZNetView nview;
    private Rigidbody body;
    private Transform seat;
    private Transform model;

    private Player rider;
    private Phase phase;
    private float phaseStart;
    private float speed;         // signed, along her heading: metres per second
    private float yaw;
    private float turn;          // smoothed steering, read by the tail and fins
    private float dive;          // 0..1 smoothed
    private float diveUntil;     // time: the random dive already under way
    private float nextDive;      // time: the next random dive may be earned
    private float surface;       // water height under the spot she was called from
    private float fallSpeed;
    private float nextSync;
    private float throttle;      // -1..1, what the rider asks
    private float steer;         // -1..1
    private float charge;        // seconds of Jump held on the water, for the leap
    private float born;          // time: start of the rise

    // Polled each frame from the rider's own controls and read by the physics step: Run to
    // go faster, Jump to gather a leap, and Crouch to dive.
    private bool shiftHeld;
    private bool ctrlHeld;
    private bool jumpHeld;

    private bool releasing;
    private bool landWarned;
    private int slaps;           // leap: slaps in this run
    private int slap;            // leap: slaps done
    private float boundT;        // leap: time into the current climb
    private float boundTime;     // leap: how long this climb is held for
    private float boundHeight;   // leap: how high this climb comes
    private float leapSpeed;     // metres per second over the water

    private float pace = 1f;

    // ---- Looks ------------------------------------------------------------
    private Transform[] bones;
    private SkinnedMeshRenderer skin;
    private ParticleSystem wake;
    private Light glow;
    private AudioSource rush;
    private AudioSource gust;

    private float shownSpeed;
    private float shownTurn;
    private float shownDive;
    private float shownCharge;
    private float surf;
    private readonly RayArt.State pose = new RayArt.State();
    private readonly Vector3[] euler = new Vector3[13];
    private float fade = 1f;

    private Phase lastShownPhase;

    private static readonly List<RayMount> live = new List<RayMount>();
    private static readonly HashSet<Transform> seats = new HashSet<Transform>();

    /// <summary>
    /// This buffer is shared by every ray. GroundTop and Blocked use it only from FixedUpdate.
    /// </summary>
    private static readonly RaycastHit[] hits = new RaycastHit[12];

    private static Mesh sharedMesh;
    private static Material[] sharedMaterials;
    private static int[] usedSlots;

    private static List<GoatArt.Weight> weights;

    // Mesh and painting worked out off the main thread.
    private static ThroneArt.MeshData meshData;
    private static Color[][] pixels;
    private static Color[][] emission;
    private static Color[][] normals;
    private static Thread preparing;

    private Player shownRider;
    private float nextRiderLook;
    private Player boneOf;
    private Transform[] limbs;

    private const int LUp = 0, LLow = 1, LFoot = 2;
    private const int RUp = 3, RLow = 4, RFoot = 5;
    private const int Spine = 6, Chest = 7, Head = 8;
    private const int LArm = 9, LFore = 10, RArm = 11, RFore = 12, LHand = 13, RHand = 14;

    // The ray the given player is riding, if any.
    public static RayMount RiddenBy(Player player)
    {
        foreach (RayMount ray in live)
        {
            // Destroyed rays compare equal to null and are skipped.
            if (ray != null && ray.rider == player)
            {
                return ray;
            }
        }
        return null;
    }

    // Whether the player is attached to one of the rays' seats.
    public static bool Carries(Player player)
    {
        if (!player.IsAttached())
        {
            return false;
        }
        Transform point = ChariotSeat.attachPoint(player);
        // Only seats of live rays are in the set; OnDestroy takes them out.
        return point != null && seats.Contains(point);
    }

    private void Awake()
    {
        nview = GetComponent<ZNetView>();
        body = GetComponent<Rigidbody>();
        born = Time.time;

        BuildLooks();

        // The rider's spot on her back.
        seat = new GameObject(SeatName).transform;
        seat.SetParent(transform, false);
        seat.localPosition = new Vector3(0f, BackTop, 0.1f);

        yaw = transform.eulerAngles.y;

        live.Add(this);
        seats.Add(seat);

        // A fresh ray surfaces with a roar; one whose ZDO already holds a phase is shown risen.
        if (nview != null && nview.IsValid() && nview.GetZDO().GetInt(PhaseKey, 0) == 0)
        {
            RuneSound.Play(NorseDemigods.Resources.SfxWaveExplosion, transform.position, 0.55f, 0.75f, 60f);
            RuneSound.Play(NorseDemigods.Resources.SfxWindMystic, transform.position, 0.4f, 0.8f, 45f);
        }
        else
        {
            // Dating the birth a full RiseTime back makes Animate place the model straight at its
            // risen height.
            born = Time.time - RiseTime;
        }
    }

    // How far above her own centre her back sits, in metres.
    private static float BackTop
    {
        get { return RayArt.Thickness(0f, 0.05f) * 0.62f * Scale; }
    }

    private void OnDestroy()
    {
        live.Remove(this);
        seats.Remove(seat);
        if (rider != null)
        {
            Release();
        }
    }

    // ---- Summoning and dismissal -------------------------------------------

    // Dismisses her: the rider is let go and she leaves.
    public void SendAway()
    {
        if (phase == Phase.Leaving || phase == Phase.Falling)
        {
            return;
        }
        Cool(Plugin.RayCooldown.Value);
        Release();
        Leave();
    }

    // Starts the rune's cooldown for the local rider.
    private void Cool(float seconds)
    {
        if (rider != null && rider == Player.m_localPlayer)
        {
            NjordRay.StartCooldown(rider, Mathf.Max(0f, seconds));
        }
    }

    // Seats the player on her and starts the rise against the given water level.
    public void Begin(Player player, float level)
    {
        if (nview == null || !nview.IsValid())
        {
            return;
        }
        surface = level;

        body.isKinematic = false;
        // With no gravity and no collision response, her motion comes only from the velocities
        // Drive sets.
        body.useGravity = false;
        body.detectCollisions = false;
        body.linearDamping = 0f;
        body.angularDamping = 0f;
        // Drive reaches its target rotation within one fixed step, and that can need more than the
        // default angular speed cap of 7 rad/s. For example, 10 degrees in a 0.02 s step is about
        // 8.7 rad/s.
        body.maxAngularVelocity = 50f;
        body.inertiaTensor = Vector3.one;
        body.inertiaTensorRotation = Quaternion.identity;

        phase = Phase.Rising;
        phaseStart = Time.time;
        rider = player;
        throttle = 0f;
        steer = 0f;
        // For example, 0.05 per level at level 4 gives a pace of 1.2. A negative setting adds
        // nothing.
        pace = 1f + Mathf.Max(0f, Plugin.RaySpeedPerLevel.Value) * Plugin.DemigodLevel(player);

        nview.GetZDO().Set(RiderKey, player.GetPlayerID());

        player.AttachStart(seat, null, false, false, false, "encumbered", new Vector3(0.9f, 0.6f, 0f), null);
        player.StartDoodadControl(this);

        player.GetSEMan().AddStatusEffect(SEMan.s_statusEffectWet, resetTime: true);
        Splash(new Vector3(transform.position.x, level, transform.position.z), loud: false);
        Sync(force: true);
    }

    // Pauses a loop while it is silent and resumes it once it has volume again.
    private static void Hush(AudioSource source)
    {
        // A loop silent below 0.001 volume is paused rather than left playing.
        if (source == null)
        {
            return;
        }
        if (source.volume < 0.001f)
        {
            if (source.isPlaying)
            {
                source.Pause();
            }
        }
        else if (!source.isPlaying)
        {
            source.UnPause();
        }
    }

    private void Leave()
    {
        phase = Phase.Leaving;
        phaseStart = Time.time;
        Sync(force: true);
    }

    private void Release()
    {
        // OnUseStop ignores calls while this flag is set. A call back into it from
        // StopDoodadControl or AttachStop during a release then starts no second Leave or
        // cooldown.
        if (releasing || rider == null)
        {
            return;
        }
        releasing = true;
        Player ex = rider;
        // The rider is cleared before the detach calls, so any re-entry finds no rider. Cool only
        // acts while the rider is set, so every caller runs Cool before Release.
        rider = null;

        if (ex.GetDoodadController() is RayMount)
        {
            ex.StopDoodadControl();
        }
        if (ex.IsAttached())
        {
            ex.AttachStop();
        }
        if (nview != null && nview.IsValid() && nview.IsOwner())
        {
            nview.GetZDO().Set(RiderKey, 0L);
        }
        releasing = false;
    }

    // ---- IDoodadController ----
    // Called on the rider's client; the physics step runs wherever the ray is owned, so the
    // inputs are handed over rather than computed here.

    public void OnUseStop(Player player)
    {
        if (!releasing && rider == player)
        {
            Cool(Plugin.RayCooldown.Value);
            rider = null;
            if (player != null && player.IsAttached())
            {
                player.AttachStop();
            }
            if (nview != null && nview.IsValid() && nview.IsOwner())
            {
                nview.GetZDO().Set(RiderKey, 0L);

                if (phase != Phase.Leaving && phase != Phase.Falling)
                {
                    Leave();
                }
            }
        }
    }

    public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block)
    {
        throttle = Mathf.Clamp(moveDir.z, -1f, 1f);
        steer = Mathf.Clamp(moveDir.x, -1f, 1f);
    }

    public Component GetControlledComponent() { return this; }
    public Vector3 GetPosition() { return transform.position; }
    public bool IsValid() { return this != null && nview != null && nview.IsValid(); }

    // ---- Control, with the client reading the local input ----

    private void Update()
    {
        if (nview == null || !nview.IsValid())
        {
            return;
        }

        // Cleared every frame, so on a client without the local rider they stay false.
        shiftHeld = false;
        ctrlHeld = false;
        jumpHeld = false;

        bool localRider = rider != null && rider == Player.m_localPlayer;
        if (localRider)
        {
            // If the rider dies she lets him go and leaves.
            if (rider.IsDead())
            {
                Cool(Plugin.RayCooldown.Value);
                Release();
                Leave();
            }
            else
            {
                // Stock doodad control forwards only movement, so the other buttons are read here.
                shiftHeld = ZInput.GetButton("Run") || ZInput.GetButton("JoyRun");
                ctrlHeld = ZInput.GetButton("Crouch") || ZInput.GetButton("JoyCrouch");
                jumpHeld = ZInput.GetButton("Jump") || ZInput.GetButton("JoyJump");

                if (phase == Phase.Land)
                {
                    // Jump over land sends her off.
                    if (ZInput.GetButtonDown("Jump") || ZInput.GetButtonDown("JoyJump"))
                    {
                        SendAway();
                    }
                }
            }
        }

        // Animated on every client.
        Animate(Time.deltaTime);
    }

    private void FixedUpdate()
    {
        if (nview == null || !nview.IsValid())
        {
            return;
        }
        if (!nview.IsOwner())
        {
            // Only the owner steps her.
            return;
        }

        float dt = Time.fixedDeltaTime;

        // A ray with no rider in any other phase is sent away. Falling and Leaving run to their
        // end untouched.
        if (rider == null && phase != Phase.Leaving && phase != Phase.Falling)
        {
            Leave();
        }

        switch (phase)
        {
            case Phase.Rising:
                StepRising();
                break;
            case Phase.Water:
            case Phase.Land:
                StepSwim(dt);
                break;
            case Phase.Leap:
                StepLeap(dt);
                break;
            case Phase.Falling:
                StepFalling(dt);
                break;
            case Phase.Leaving:
                StepLeaving(dt);
                break;
        }

        // Leaving's last step removes her, and with her the ZDO that Sync writes.
        if (nview.IsValid())
        {
            Sync(force: false);
        }
    }

    // ---- Driving the body ------------------------------------------------

    // Moves her to a target position and rotation: directly when kinematic, otherwise through
    // the velocities that reach it in one step.
    private void Drive(Vector3 to, Quaternion turnTo)
    {
        float dt = Time.fixedDeltaTime;

        if (body.isKinematic)
        {
            body.MovePosition(to);
            body.MoveRotation(turnTo);
            return;
        }

        // This velocity reaches the target in exactly one fixed step. For example, 0.1 m at dt
        // 0.02 gives 5 m/s.
        body.linearVelocity = (to - body.position) / dt;

        Quaternion steerBy = turnTo * Quaternion.Inverse(body.rotation);
        steerBy.ToAngleAxis(out float angle, out Vector3 axis);
        // ToAngleAxis returns 0..360; going past 180 the other way round takes the short turn.
        if (angle > 180f)
        {
            angle -= 360f;
        }

        // A near-identity rotation can yield a non-finite axis, so that case and tiny angles stop
        // the spin instead.
        body.angularVelocity = float.IsNaN(axis.x) || float.IsInfinity(axis.x) || Mathf.Abs(angle) < 0.001f
            ? Vector3.zero
            : axis * (angle * Mathf.Deg2Rad / dt);
    }

    // Held at the surface while she rises.
    private void StepRising()
    {
        Vector3 p = body.position;
        float level = NjordRay.Surface(p);
        // Below -1000 counts as no water, and the level she was called at is used instead.
        Drive(new Vector3(p.x, (level > -1000f ? level : surface) + RideHeight, p.z), body.rotation);

        if (Time.time - phaseStart >= RiseTime)
        {
            phase = Phase.Water;
            // The first random dive cannot come sooner than 9 s after she surfaces.
            nextDive = Time.time + UnityEngine.Random.Range(9f, 15f);
        }
    }

    // Her top speed on water or land, raised while Run is held.
    private float TopSpeed(bool overSea)
    {
        float top = overSea
            ? (shiftHeld ? Plugin.RayBoostSpeed.Value : Plugin.RayWaterSpeed.Value)
            : (shiftHeld ? Plugin.RayLandSpeed.Value * 1.35f : Plugin.RayLandSpeed.Value);
        return top * pace;
    }

    // On the water she swims at the surface and dives; over land she hovers above the ground
    // and draws the rider's stamina.
    private void StepSwim(float dt)
    {
        Vector3 p = body.position;
        float level = NjordRay.Surface(p);
        float floor = GroundTop(p);
        // Water shallower than MinDepth over the ground counts as land.
        bool sea = level - floor >= MinDepth;

        Phase was = phase;
        phase = sea ? Phase.Water : Phase.Land;
        if (was != phase)
        {
            // A splash wherever she passes between water and land.
            Splash(new Vector3(p.x, Mathf.Max(level, floor), p.z), loud: true);
            landWarned = false;
        }

        float top = TopSpeed(sea);

        // Holding Jump on the water gathers the leap and slows her; letting go leaps.
        bool gathering = sea && jumpHeld && dive < 0.2f;
        if (gathering)
        {
            top *= 0.6f;
            charge = Mathf.Min(ChargeMax, charge + dt);
        }
        else if (charge > 0f)
        {
            // A charge of 0.15 s or less is dropped without a leap, so a tap of Jump does nothing.
            if (sea && charge > 0.15f)
            {
                StartLeap();
                return;
            }
            charge = 0f;
        }

        if (throttle < -0.1f)
        {
            // Pulling back reverses her slowly, to at most 1.5 m/s backwards.
            speed = Mathf.MoveTowards(speed, -1.5f, Decel * dt);
        }
        else
        {
            // After a leap, any speed above top is kept until glideUntil. Once the glide ends, the
            // next branch bleeds it off at 3 m/s².
            if (Time.time < glideUntil && speed > top)
            {
                // While gliding after a leap she keeps the extra speed.
            }
            else if (speed > top)
            {
                speed = Mathf.MoveTowards(speed, top, 3f * dt);
            }
            else if (throttle > 0.1f || gathering)
            {
                // While gathering, the goal is at least 0.6 of the already reduced top speed, so
                // she keeps moving even with no throttle.
                float goal = top * Mathf.Max(throttle, gathering ? 0.6f : 0f);
                // Above the goal she slows down, below it she speeds up.
                speed = speed > goal
                    ? Mathf.MoveTowards(speed, goal, Decel * dt)
                    : Mathf.MoveTowards(speed, goal, Accel * pace * dt);
            }
            else
            {
                speed = Mathf.MoveTowards(speed, 0f, Coast * dt);
            }
        }

        // She turns slower the faster she goes.
        float rate = Mathf.Lerp(80f, 38f, Mathf.Abs(speed) / Mathf.Max(1f, Plugin.RayBoostSpeed.Value * pace));
        turn = Mathf.MoveTowards(turn, steer, dt * 2.5f);
        yaw += turn * rate * dt;

        Quaternion heading = Quaternion.Euler(0f, yaw, 0f);
        Vector3 forward = heading * Vector3.forward;
        Vector3 move = forward * (speed * dt);

        // She stops short of anything solid ahead.
        if (Mathf.Abs(speed) > 0.05f && Blocked(p, move))
        {
            speed = 0f;
            move = Vector3.zero;
        }

        float targetHeight;
        if (sea)
        {
            // Dives happen now and then of their own accord at speed, besides when Crouch is held.
            if (!ctrlHeld && !gathering && Mathf.Abs(speed) > 5f && Time.time >= nextDive)
            {
                diveUntil = Time.time + UnityEngine.Random.Range(1.2f, 1.8f);
                nextDive = Time.time + UnityEngine.Random.Range(10f, 18f);
            }
            float target = (ctrlHeld || Time.time < diveUntil) && !gathering ? 1f : 0f;
            float diveBefore = dive;
            // At 1.6 per second a full dive takes about 0.6 s. The splash fires when the dive
            // crosses 0.5, going down and coming up.
            dive = Mathf.MoveTowards(dive, target, dt * 1.6f);
            if ((diveBefore < 0.5f) != (dive < 0.5f))
            {
                // The moment the dive starts, and the moment she comes back up.
                Splash(new Vector3(p.x, level, p.z), loud: true);
                if (dive >= 0.5f && rider != null)
                {
                    // The rider goes under with her.
                    rider.GetSEMan().AddStatusEffect(SEMan.s_statusEffectWet, resetTime: true);
                }
            }
            // A dive holds her down; the charge presses her down in time with the gather.
            targetHeight = level + RideHeight + (-dive * DiveDepth) - charge / ChargeMax * 0.35f;
        }
        else
        {
            dive = Mathf.MoveTowards(dive, 0f, dt * 2f);
            // Hovers 2.3 m above the ground, bobbing ±0.12 m.
            targetHeight = floor + Hover + Mathf.Sin(Time.time * 2f) * 0.12f;
            if (rider != null)
            {
                // RayLandStamina is a per-second rate, raised by 1.6 while Run is held. A negative
                // setting drains nothing.
                float drain = Mathf.Max(0f, Plugin.RayLandStamina.Value) * (shiftHeld ? 1.6f : 1f) * dt;
                rider.UseStamina(drain);
                // At 0.5 stamina or less she falls, and the rest of this step is skipped.
                if (rider.GetStamina() <= 0.5f)
                {
                    Fall();
                    return;
                }
            }
        }

        // On land she does not climb a ledge more than a step high.
        if (!sea && move.sqrMagnitude > 0f)
        {
            float ahead = GroundTop(p + forward * 4f);
            // She stops when the ground 4 m ahead sits more than 1.25 m above her centre. While
            // hovering, that means about 3.55 m above the ground under her.
            if (ahead + 1.15f - p.y > 2.4f)
            {
                speed = 0f;
                move = Vector3.zero;
            }
        }

        // Eased toward the target height, rising faster than sinking.
        float height = Mathf.MoveTowards(p.y, targetHeight, (targetHeight > p.y ? 7f : 5f) * dt);
        // Resting at the surface she settles onto it smoothly.
        if (sea && dive < 0.01f && charge <= 0f)
        {
            height = Mathf.Lerp(p.y, targetHeight, Mathf.Clamp01(dt * 8f));
        }

        // She pitches with her climb and banks into her turns.
        float climb = -Mathf.Clamp(Mathf.Atan2((height - p.y) / dt, Mathf.Max(Mathf.Abs(speed), 3f)) * Mathf.Rad2Deg * 0.7f, -12f, 12f);
        // She banks up to 8 degrees, reached at 8 m/s and full turn.
        float bank = -turn * Mathf.Clamp01(Mathf.Abs(speed) / 8f) * 8f;
        Quaternion wanted = Quaternion.Slerp(body.rotation, heading * Quaternion.Euler(climb, 0f, bank), Mathf.Clamp01(dt * 5f));

        Drive(new Vector3(p.x + move.x, height, p.z + move.z), wanted);
    }

    // ---- The leap -------------------------------------------------------

    // Turns the gathered charge into a run of slaps over the water.
    private void StartLeap()
    {
        float power = Mathf.Clamp01(charge / ChargeMax);

        // The run length grows with the charge. A 1 s charge gives power 0.5 and 1 + 2 = 3 slaps.
        // A full 2 s charge would give 5, capped to 4, and any charge gives at least 1.
        slaps = Mathf.Clamp(1 + Mathf.FloorToInt(power * MaxSlaps), 1, MaxSlaps);
        slap = 0;
        charge = 0f;
        turn = 0f;
        dive = 0f;
        // For example, power 0.5 starts the first slap at 21 m/s.
        leapSpeed = Mathf.Lerp(LeapFirstMin, LeapFirstMax, power);

        Bound();
        phase = Phase.Leap;
        phaseStart = Time.time;
        Vector3 at = body.position;
        Splash(new Vector3(at.x, NjordRay.Surface(at), at.z), loud: true);
        RuneSound.Play(NorseDemigods.Resources.SfxWoosh3, at, 0.7f, 0.85f, 50f);
        Sync(force: true);
    }

    // The rise and fall of one slap: the first ones are the longest and highest, each after
    // shorter and lower.
    private void Bound()
    {
        // frac runs from 1 on the first slap down toward 1/slaps. With 3 slaps the climbs last
        // 0.9, 0.75 and 0.6 s and peak at 2.6, 2.0 and 1.4 m.
        float frac = (float)(slaps - slap) / slaps;

        boundT = 0f;
        boundTime = Mathf.Lerp(0.45f, 0.9f, frac);
        boundHeight = Mathf.Lerp(0.8f, 2.6f, frac);
    }

    // She is held at the height her curve says, whatever the water and the ground under her do.
    private void StepLeap(float dt)
    {
        Vector3 p = body.position;
        Quaternion heading = Quaternion.Euler(0f, yaw, 0f);
        Vector3 gain = heading * Vector3.forward * (leapSpeed * dt);

        boundT += dt;
        float frac = Mathf.Clamp01(boundT / boundTime);

        // Water and ground are sampled where she is about to be, not where she is.
        float level = NjordRay.Surface(p + gain);
        float floor = GroundTop(p + gain);
        // The bump 4·h·f·(1−f) is 0 at both ends and peaks at h when f is 0.5. A reading at or
        // below -1000 is taken as no water, and she keeps her own height.
        float height = (level > -1000f ? level : p.y) + RideHeight + 4f * boundHeight * frac * (1f - frac);

        // Hitting something solid, ground rising into her curve, or coming down on shallow water
        // ends the ride: the rider is let go and she leaves.
        if (Blocked(p, gain) || floor > height - 0.4f || (frac >= 1f && level - floor < MinDepth))
        {
            if (rider != null)
            {
                rider.Message(MessageHud.MessageType.Center, Loc.T("lad_ray_shore"));
            }
            Cool(Plugin.RayCrashCooldown.Value);
            Release();
            Splash(p, loud: true);
            RuneSound.Play(NorseDemigods.Resources.SfxWindMystic, p, 0.45f, 1.1f, 40f);
            phase = Phase.Leaving;
            // Setting the start 0.6 s back shortens the leave. StepLeaving removes her after 1.0 s
            // instead of 1.6.
            phaseStart = Time.time - 0.6f;
            speed = 0f;
            Sync(force: true);
            return;
        }

        // Nose up on the way out of the water, nose down on the way back in.
        float pitch = Mathf.Lerp(-16f, 14f, frac);
        Quaternion wanted = Quaternion.Slerp(body.rotation, heading * Quaternion.Euler(pitch, 0f, 0f), Mathf.Clamp01(dt * 10f));

        Drive(new Vector3(p.x + gain.x, height, p.z + gain.z), wanted);

        if (frac >= 1f)
        {
            // Lands: the water takes her, and that is the slap done.
            slap++;
            Splash(new Vector3(p.x, level, p.z), loud: true);
            RuneSound.Play(NorseDemigods.Resources.SfxWaterSplash, p, 0.8f, UnityEngine.Random.Range(0.8f, 1f), 50f);
            if (rider != null)
            {
                // Every landing soaks the rider.
                rider.GetSEMan().AddStatusEffect(SEMan.s_statusEffectWet, resetTime: true);
            }
            // Each slap adds speed, up to the configured cap.
            leapSpeed = Mathf.Min(leapSpeed * 1.45f + LeapKick, Mathf.Max(LeapFirstMax, Plugin.RayLeapMaxSpeed.Value));

            if (slap >= slaps)
            {
                // The last slap leaves her gliding on at the speed she gathered.
                speed = leapSpeed;
                // For example, 3 slaps glide for 3.5 s, during which StepSwim does not pull her
                // back to top speed.
                glideUntil = Time.time + 2f + 0.5f * slaps;
                phase = Phase.Water;
                nextDive = Time.time + UnityEngine.Random.Range(6f, 12f);
                Sync(force: true);
            }
            else
            {
                Bound();
            }
        }
    }

    // Out of stamina over land: the rider drops off and she falls.
    private void Fall()
    {
        if (rider != null)
        {
            rider.Message(MessageHud.MessageType.Center, Loc.T("lad_ray_spent"));
        }
        Cool(Plugin.RayCooldown.Value);
        Release();
        phase = Phase.Falling;
        phaseStart = Time.time;
        fallSpeed = 0f;
        Sync(force: true);
    }

    // He is already off when this runs; she drops to the ground, hits it and leaves.
    private void StepFalling(float dt)
    {
        Vector3 p = body.position;
        float floor = GroundTop(p);
        fallSpeed += 9.8f * dt;

        // Gravity builds at 9.8 m/s², but she never goes below 0.1 m over the ground. That always
        // lies within RideHeight of the ground, so once she reaches the ground the impact below
        // fires.
        float y = Mathf.Max(floor + 0.1f, p.y - fallSpeed * dt);
        // Her forward speed dies away at 12 m/s².
        speed = Mathf.MoveTowards(speed, 0f, 12f * dt);

        Vector3 move = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward * (speed * dt);

        Drive(new Vector3(p.x + move.x, y, p.z + move.z), Quaternion.Slerp(body.rotation, Quaternion.Euler(6f, yaw, 0f), Mathf.Clamp01(dt * 4f)));

        if (y <= floor + RideHeight)
        {
            NorseDemigods.Helper.DestroyFx(NorseDemigods.Helper.SpawnGameObject(
                NorseDemigods.Resources.FxWaterImpact, p, Quaternion.identity), false, false);
            NorseDemigods.Helper.PlaySoundEffect(NorseDemigods.Resources.SfxHeavyImpact, p);
            Leave();
        }
    }

    // She swims on and sinks, then is removed.
    private void StepLeaving(float dt)
    {
        Vector3 p = body.position;
        float held = Time.time - phaseStart;
        bool sea = NjordRay.Surface(p) - GroundTop(p) >= MinDepth;

        // On land she slows to a stop and stays level.
        speed = Mathf.MoveTowards(speed, sea ? 5f : 0f, 6f * dt);
        Vector3 move = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward * (speed * dt);

        // At sea she swims on at 5 m/s and sinks 2.2 m/s. On land she only slows.
        Drive(new Vector3(p.x + move.x, p.y - (sea ? 2.2f : 0f) * dt, p.z + move.z), body.rotation);

        if (held > 1.6f)
        {
            // She is removed only on the owner, since FixedUpdate returns early elsewhere.
            ZNetScene.instance.Destroy(gameObject);
        }
    }

    // Ground height here: the terrain, static collision and solid pieces, ignoring her own body
    // and any character.
    private float GroundTop(Vector3 at)
    {
        if (groundMask == 0)
        {
            groundMask = LayerMask.GetMask("terrain", "static_solid", "Default", "piece");
            blockMask = LayerMask.GetMask("static_solid", "Default", "piece", "terrain");
        }

        // Without a zone system the starting value is 10 m below the point, so any collider hit
        // wins.
        float top = ZoneSystem.instance != null
            ? ZoneSystem.instance.GetGroundHeight(at)
            : at.y - 10f;

        // The ray starts 3 m above the point and reaches 13 m below it. Hits on her own body or on
        // characters are skipped.
        int n = Physics.RaycastNonAlloc(new Vector3(at.x, at.y + 3f, at.z), Vector3.down, hits, 16f, groundMask, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < n; i++)
        {
            if (hits[i].collider.attachedRigidbody == body || hits[i].collider.GetComponentInParent<Character>() != null)
            {
                continue;
            }
            top = Mathf.Max(top, hits[i].point.y);
        }
        return top;
    }

    // Is there something solid and steep in the way of where she is about to go? Slopes she can
    // ride up and characters do not count.
    private bool Blocked(Vector3 p, Vector3 move)
    {
        // Blocked reads blockMask without setting it. Every caller here runs GroundTop first.
        float len = move.magnitude;
        Vector3 dir = move / Mathf.Max(1e-5f, len);
        Vector3 origin = p + Vector3.up * 0.7f;

        // A 1 m sphere is swept from 0.7 m above her centre, 2.2 m past the move.
        int count = Physics.SphereCastNonAlloc(origin, 1f, dir, hits, len + 2.2f, blockMask, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < count; i++)
        {
            Collider c = hits[i].collider;
            // Hits overlapping at the start report distance 0 and are skipped. A normal with y
            // above 0.6 is a slope under about 53 degrees, which she can ride up.
            if (hits[i].distance <= 0f || hits[i].normal.y > 0.6f || c.GetComponentInParent<Character>() != null)
            {
                continue;
            }
            return true;
        }
        return false;
    }

    // A water impact effect, with its sound when loud.
    private void Splash(Vector3 at, bool loud)
    {
        NorseDemigods.Helper.DestroyFx(NorseDemigods.Helper.SpawnGameObject(
            NorseDemigods.Resources.FxWaterImpact, at, Quaternion.identity), false, false);

        if (loud)
        {
            NorseDemigods.Helper.PlaySoundEffect(NorseDemigods.Resources.SfxWaterSplash, at);
        }
    }

    // ---- Replicated state -----------------------------------------------

    private void Sync(bool force)
    {
        // Without force, writes go out at most every 0.1 s. Phase changes and leaps force one out
        // at once.
        if (!force && Time.time < nextSync)
        {
            return;
        }
        nextSync = Time.time + 0.1f;

        ZDO z = nview.GetZDO();
        if (z.GetInt(PhaseKey, 0) != (int)phase)
        {
            z.Set(PhaseKey, (int)phase);
        }

        float moving = phase == Phase.Leap ? leapSpeed : speed;
        // Small changes are not sent. A stop is always written so other clients see her come to
        // rest exactly.
        if (Mathf.Abs(z.GetFloat(SpeedKey, 0f) - moving) > 0.25f || (moving == 0f && z.GetFloat(SpeedKey, 0f) != 0f))
        {
            z.Set(SpeedKey, moving);
        }
        if (Mathf.Abs(z.GetFloat(TurnKey, 0f) - turn) > 0.05f)
        {
            z.Set(TurnKey, turn);
        }
        // Rounded to tenths so small changes are not sent.
        float putDown = Mathf.Round(dive * 10f) / 10f;
        if (z.GetFloat(DiveKey, 0f) != putDown)
        {
            z.Set(DiveKey, putDown);
        }
        // Sent as a 0..1 fraction of a full charge, the same form Animate smooths it in.
        float held = Mathf.Round(charge / ChargeMax * 10f) / 10f;
        if (z.GetFloat(ChargeKey, 0f) != held)
        {
            z.Set(ChargeKey, held);
        }
    }

    // ---- Mesh, materials and effects ------------------------------------

    public static void Prepare()
    {
        if (preparing != null)
        {
            return;
        }

        // Prepare runs at most once a session, since the thread is never cleared. Results are
        // published only when all of them are done, weights before meshData.
        preparing = new Thread(delegate ()
        {
            try
            {
                List<GoatArt.Weight> w = new List<GoatArt.Weight>();
                ThroneArt.MeshData d = RayArt.Build(w);
                ThroneArt.Sanitize(d);

                Color[][] colours = new Color[5][];
                Color[][] glow = new Color[5][];
                Color[][] along = new Color[5][];
                for (int s = 0; s < 5; s++)
                {
                    colours[s] = RayArt.Pixels(s);
                    glow[s] = RayArt.Emission(s);
                    along[s] = RayArt.Normals(s, 4f);
                }

                weights = w;
                meshData = d;
                pixels = colours;
                emission = glow;
                normals = along;
            }
            catch (Exception e)
            {
                Plugin.Log("Njord's ray could not be worked out: " + e);
            }
        });
        // As a background thread it does not keep the process alive.
        preparing.IsBackground = true;
        preparing.Name = "lad_ray_prepare";
        preparing.Start();
    }

    private void BuildLooks()
    {
        if (sharedMesh == null)
        {
            if (preparing == null)
            {
                Prepare();
            }
            // This blocks the main thread until the prepare thread ends, and returns at once if it
            // already has.
            preparing.Join();
            if (meshData == null)
            {
                // If preparing failed, meshData stays null and every ray is built without a model.
                // Animate and the effects then skip their null parts.
                return;
            }

            Mesh m = new Mesh();
            m.name = "lad_njord_ray";
            m.SetVertices(meshData.Vertices);
            m.SetUVs(0, meshData.Uvs);

            List<int> used = new List<int>();
            // Only slots with triangles become submeshes. usedSlots maps submesh index to slot:
            // with slot 2 empty, slots 0, 1, 3 and 4 become submeshes 0 to 3.
            for (int s = 0; s < 5; s++)
            {
                if (meshData.Triangles[s].Count > 0)
                {
                    used.Add(s);
                }
            }
            m.subMeshCount = used.Count;
            for (int i = 0; i < used.Count; i++)
            {
                m.SetTriangles(meshData.Triangles[used[i]], i);
            }

            BoneWeight[] bw = new BoneWeight[weights.Count];
            for (int i = 0; i < weights.Count; i++)
            {
                bw[i] = new BoneWeight { boneIndex0 = weights[i].B0, weight0 = weights[i].W0, boneIndex1 = weights[i].B1, weight1 = weights[i].W1 };
            }
            m.boneWeights = bw;

            Matrix4x4[] bindposes = new Matrix4x4[13];
            for (int i = 0; i < 13; i++)
            {
                // The bones have no rest rotation, so each bind pose is just the inverse of its
                // head's position in model space.
                bindposes[i] = Matrix4x4.Translate(-RayArt.BoneHead[i]);
            }
            m.bindposes = bindposes;

            m.RecalculateNormals();
            m.RecalculateTangents();
            m.RecalculateBounds();

            usedSlots = used.ToArray();
            sharedMaterials = new Material[usedSlots.Length];

            Material like = ThroneModel.CreatureMaterial();
            for (int i = 0; i < usedSlots.Length; i++)
            {
                int slot = usedSlots[i];
                bool fabric = slot == 0 || slot == 1;
                Texture2D tex = MjolnirModel.Make(pixels[slot], 512, 512, fabric ? TextureWrapMode.Clamp : TextureWrapMode.Repeat);

                Material clean = like != null ? KvasirBarkArt.Clean(like.shader) : null;
                Material mat = MjolnirModel.Lit(clean, tex);
                ThroneModel.Matte(mat, slot == 1 ? 0.25f : slot == 0 ? 0.45f : 0.35f);

                // Slots with a painted glow get it as an emission map.
                if (emission[slot] != null && mat.HasProperty("_EmissionColor"))
                {
                    mat.EnableKeyword("_EMISSION");
                    if (mat.HasProperty("_EmissionMap"))
                    {
                        mat.SetTexture("_EmissionMap", MjolnirModel.Make(emission[slot], 512, 512, TextureWrapMode.Clamp));
                    }
                    mat.SetColor("_EmissionColor", Color.white * 2.4f);
                    mat.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
                }

                // Slots with a computed normal map get it as the bump map.
                Color[] written = normals[slot];
                if (written != null && mat.HasProperty("_BumpMap"))
                {
                    // Linear, so the normal data is not colour-converted.
                    Texture2D n = new Texture2D(512, 512, TextureFormat.RGBA32, true, true);
                    n.wrapMode = TextureWrapMode.Clamp;
                    n.SetPixels(written);
                    n.Apply();
                    mat.SetTexture("_BumpMap", n);
                    mat.EnableKeyword("_NORMALMAP");
                }
                else
                {
                    mat.DisableKeyword("_NORMALMAP");
                }

                sharedMaterials[i] = mat;
            }

            sharedMesh = m;
            // The texture arrays are not used again once the shared mesh exists, so they are
            // dropped.
            normals = null;
            emission = null;
            pixels = null;
        }

        GameObject root = new GameObject("ray_model");
        model = root.transform;
        model.SetParent(transform, false);
        model.localScale = Vector3.one * Scale;
        // Starts below and rises into place.
        model.localPosition = Vector3.down * RiseDepth;

        // The same skeleton the mesh was skinned against, in the same order.
        bones = new Transform[13];
        for (int i = 0; i < 13; i++)
        {
            GameObject go = new GameObject(RayArt.Names[i]);
            bones[i] = go.transform;
            int p = RayArt.Parent[i];
            bones[i].SetParent(p < 0 ? model : bones[p], false);
            // Children are placed relative to their parent's head, so each bone lands on the head
            // its bind pose expects.
            bones[i].localPosition = p < 0 ? RayArt.BoneHead[i] : RayArt.BoneHead[i] - RayArt.BoneHead[p];
        }

        GameObject skinObject = new GameObject("ray_skin");
        skinObject.transform.SetParent(model, false);
        skin = skinObject.AddComponent<SkinnedMeshRenderer>();
        skin.sharedMesh = sharedMesh;
        skin.bones = bones;
        skin.rootBone = bones[0];
        skin.sharedMaterials = sharedMaterials;
        // Bounds wide enough for the wings in any pose.
        skin.localBounds = new Bounds(new Vector3(0f, 0f, -0.9f), new Vector3(4.4f, 1.6f, 5.4f));
        // The fixed bounds above are what culling uses.
        skin.updateWhenOffscreen = false;
        skin.quality = SkinQuality.Bone2;

        // Spray thrown up behind her as she swims.
        wake = WaveFx.CreateSpray(transform);
        wake.transform.localPosition = new Vector3(0f, 0f, -2.4f);
        ParticleSystem.MainModule main = wake.main;
        main.startSize = new ParticleSystem.MinMaxCurve(0.5f, 1.4f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(1.5f, 4f);
        ParticleSystem.EmissionModule em = wake.emission;
        em.rateOverTime = new ParticleSystem.MinMaxCurve(0f);
        ParticleSystem.ShapeModule sh = wake.shape;
        sh.radius = 2.4f;

        GameObject lit = new GameObject("ray_glow");
        lit.transform.SetParent(transform, false);
        lit.transform.localPosition = new Vector3(0f, 0.8f, 0.4f);
        glow = lit.AddComponent<Light>();
        glow.type = LightType.Point;
        // A faint light in her speckle colour.
        glow.color = RayArt.SpeckColor;
        glow.range = 8f;
        glow.intensity = 0.8f;
        glow.shadows = LightShadows.None;

        rush = RuneSound.Loop(NorseDemigods.Resources.SfxWater, transform, 0f, 1f, 40f);
        gust = RuneSound.Loop(NorseDemigods.Resources.SfxWindBreeze, transform, 0f, 1f, 35f);
    }

    // ---- Animation -------------------------------------------------------

    private void Animate(float dt)
    {
        ZDO z = nview.GetZDO();
        bool owner = nview.IsOwner();
        // The owner animates from its own fields. Other clients use the values last written to the
        // ZDO.
        Phase show = owner ? phase : (Phase)z.GetInt(PhaseKey, 0);

        shownSpeed = Mathf.MoveTowards(shownSpeed, owner ? (phase == Phase.Leap ? leapSpeed : speed) : z.GetFloat(SpeedKey, 0f), dt * 14f);
        shownTurn = Mathf.MoveTowards(shownTurn, owner ? turn : z.GetFloat(TurnKey, 0f), dt * 4f);
        shownDive = Mathf.MoveTowards(shownDive, owner ? dive : z.GetFloat(DiveKey, 0f), dt * 2.5f);
        shownCharge = Mathf.MoveTowards(shownCharge, owner ? charge / ChargeMax : z.GetFloat(ChargeKey, 0f), dt * 3f);

        if (model != null)
        {
            // The model rises out of the water over the rise time.
            float t = Mathf.Clamp01((Time.time - born) / RiseTime);
            // Smoothstep easing: halfway through the rise the model is 1.3 m below.
            model.localPosition = Vector3.down * RiseDepth * (1f - t * t * (3f - 2f * t));
        }

        float mag = Mathf.Abs(shownSpeed);

        // Wing beat: slow at rest, harder with speed, full in the leap and while falling.
        float beat = show == Phase.Falling ? 1f : show == Phase.Rising ? 0.9f : Mathf.Clamp01(mag / 12f) * (1f - 0.6f * shownDive);
        if (show == Phase.Land)
        {
            beat = Mathf.Max(beat, 0.6f);
        }
        if (show == Phase.Leap)
        {
            beat = 1f;
        }
        // Gathering a leap beats the wings at least half as hard as the charge.
        beat = Mathf.Max(beat, shownCharge * 0.5f);
        pose.Flap = beat;
        pose.Phase += dt * Mathf.Lerp(0.3f, 1.1f, beat) * (show == Phase.Falling ? 2.2f : 1f) * (1f + shownCharge);
        pose.Dive = Mathf.Max(shownDive, show == Phase.Leap ? 0.4f : show == Phase.Leaving ? 0.8f : 0f);
        pose.Turn = shownTurn;
        pose.Time += dt;

        bool near = GameCamera.instance == null || (GameCamera.instance.transform.position - transform.position).sqrMagnitude < PoseRange * PoseRange;
        if (near && bones != null)
        {
            if (skin == null || skin.isVisible)
            {
                RayArt.Pose(pose, euler);
                for (int i = 0; i < 13; i++)
                {
                    bones[i].localRotation = Quaternion.Euler(euler[i]);
                }
            }
        }

        bool on = show == Phase.Water || show == Phase.Leap;

        // Wake and loops only near the camera.
        if (wake != null)
        {
            ParticleSystem.EmissionModule plume = wake.emission;
            // Spray only while surfaced on the water, growing with speed up to 220 a second at
            // about 27.5 m/s.
            plume.rateOverTime = new ParticleSystem.MinMaxCurve(near && show == Phase.Water && shownDive < 0.3f ? Mathf.Clamp(mag * 8f, 0f, 220f) : 0f);
        }
        if (rush != null)
        {
            // Up to 0.22 volume at 14 m/s. Pitch goes from 0.75 to 1.25 between 0 and 25 m/s.
            float want = on && near ? Mathf.Clamp01(mag / 14f) * 0.22f : 0f;
            rush.volume = Mathf.MoveTowards(rush.volume, want, dt * 0.8f);
            rush.pitch = Mathf.Lerp(0.75f, 1.25f, Mathf.Clamp01(mag / 25f));
        }
        if (gust != null)
        {
            float want = show == Phase.Land && near ? 0.35f + Mathf.Clamp01(mag / 8f) * 0.25f : 0f;
            gust.volume = Mathf.MoveTowards(gust.volume, want, dt * 0.8f);
        }
        Hush(rush);
        Hush(gust);

        if (show != lastShownPhase)
        {
            // A splash and a gust when she starts to leave.
            if (show == Phase.Leaving)
            {
                RuneSound.Play(NorseDemigods.Resources.SfxWaterSplash, transform.position, 0.6f, 0.7f, 45f);
                RuneSound.Play(NorseDemigods.Resources.SfxWindMystic, transform.position, 0.35f, 0.65f, 40f);
            }
            lastShownPhase = show;
        }

        // While leaving she fades out and shrinks.
        fade = show == Phase.Leaving
            ? Mathf.MoveTowards(fade, 0f, dt * 0.7f)
            : 1f;

        if (glow != null)
        {
            // The glow pulses, fades with her and brightens with the charge.
            glow.intensity = 0.8f * fade * (0.85f + 0.15f * Mathf.Sin(pose.Time * 3f)) + shownCharge * 1.2f;
        }
        if (model != null && show == Phase.Leaving)
        {
            model.localScale = Vector3.one * Scale * Mathf.Max(0.05f, fade);
        }

        // How far the rider is lowered into his riding pose: with speed, in the leap and while
        // gathering, and not at all while she leaves or falls.
        bool dry = show == Phase.Leap || shownCharge > 0.05f;
        // Lowering builds with speed, from none at 1 m/s to full at 5 m/s.
        float target = dry ? 1f : Mathf.Clamp01((mag - 1f) / 4f);
        surf = Mathf.MoveTowards(surf, show == Phase.Leaving || show == Phase.Falling ? 0f : target, dt * 2.2f);
        // The seat is lowered and turned with it.
        float breaching = surf * 0.3f + shownCharge * 0.15f;
        seat.localPosition = new Vector3(0f, BackTop - breaching, 0.1f);
        seat.localRotation = Quaternion.Euler(0f, 80f * surf, 0f);
    }

    // Beyond this distance from the camera she is not posed and her wake and loops are silent.
    private const float PoseRange = 110f;

    // The rider as seen on this client; looked up from the ZDO at most twice a second.
    private Player ShownRider()
    {
        if (nview.IsOwner())
        {
            return rider;
        }
        if (Time.time >= nextRiderLook)
        {
            nextRiderLook = Time.time + 0.5f;
            long who = nview.GetZDO().GetLong(RiderKey, 0L);
            shownRider = null;
            if (who != 0L)
            {
                foreach (Player p in Player.GetAllPlayers())
                {
                    if (p != null && p.GetPlayerID() == who)
                    {
                        shownRider = p;
                        break;
                    }
                }
            }
        }
        // Only while he is actually seated on a ray.
        return shownRider != null && Carries(shownRider) ? shownRider : null;
    }

    // Bends the seated rider's limbs onto her back after the animator has posed him.
    private void LateUpdate()
    {
        // With surf near zero the blend would do nothing.
        if (nview == null || !nview.IsValid() || surf < 0.01f)
        {
            return;
        }

        Player seated = ShownRider();
        if (seated == null)
        {
            return;
        }

        if (seated != boneOf)
        {
            boneOf = seated;
            // The order must match the LUp..RHand indices.
            limbs = new Transform[]
            {
                SeatFit.Bone(seated, HumanBodyBones.LeftUpperLeg, "LeftUpLeg"),
                SeatFit.Bone(seated, HumanBodyBones.LeftLowerLeg, "LeftLeg"),
                SeatFit.Bone(seated, HumanBodyBones.LeftFoot, "LeftFoot"),
                SeatFit.Bone(seated, HumanBodyBones.RightUpperLeg, "RightUpLeg"),
                SeatFit.Bone(seated, HumanBodyBones.RightLowerLeg, "RightLeg"),
                SeatFit.Bone(seated, HumanBodyBones.RightFoot, "RightFoot"),
                SeatFit.Bone(seated, HumanBodyBones.Spine, "Spine"),
                SeatFit.Bone(seated, HumanBodyBones.Chest, "Spine1"),
                SeatFit.Bone(seated, HumanBodyBones.Head, "Head"),
                SeatFit.Bone(seated, HumanBodyBones.LeftUpperArm, "LeftArm"),
                SeatFit.Bone(seated, HumanBodyBones.LeftLowerArm, "LeftForeArm"),
                SeatFit.Bone(seated, HumanBodyBones.RightUpperArm, "RightArm"),
                SeatFit.Bone(seated, HumanBodyBones.RightLowerArm, "RightForeArm"),
                SeatFit.Bone(seated, HumanBodyBones.LeftHand, "LeftHand"),
                SeatFit.Bone(seated, HumanBodyBones.RightHand, "RightHand"),
            };
        }

        foreach (Transform t in limbs)
        {
            // A rider missing any of these bones is left as the animator posed him.
            if (t == null)
            {
                return;
            }
        }

        float k = surf;
        Vector3 up = transform.up;
        Vector3 fore = transform.forward;
        Vector3 beam = transform.right;

        // The torso twists back along the spine.
        limbs[Spine].rotation = Quaternion.AngleAxis(-20f * k, up) * limbs[Spine].rotation;
        limbs[Chest].rotation = Quaternion.AngleAxis(-25f * k, up) * limbs[Chest].rotation;
        limbs[Head].rotation = Quaternion.AngleAxis(-30f * k, up) * limbs[Head].rotation;

        // The saddle point on her back.
        Vector3 saddle = transform.TransformPoint(new Vector3(0f, BackTop + 0.09f, 0.1f));

        // The legs reach out either side of the saddle.
        Leg(limbs[LUp], limbs[LLow], limbs[LFoot], saddle + fore * 0.38f,
            (beam + fore * 0.4f + up * 0.2f), k);
        Leg(limbs[RUp], limbs[RLow], limbs[RFoot], saddle - fore * 0.38f,
            (beam - fore * 0.3f + up * 0.2f), k);

        // Palm down on the saddle either side.
        Vector3 palm = (fore * 0.8f + beam * 0.25f - up * 0.3f).normalized;
        Arm(limbs[LArm], limbs[LFore], limbs[LHand], palm, k);
        Vector3 palm2 = (-fore * 0.7f + beam * 0.4f - up * 0.4f).normalized;
        Arm(limbs[RArm], limbs[RFore], limbs[RHand], palm2, k);
    }

    // Analytic two-bone IK: the thigh swings so the knee bends toward the hint, then the shin
    // follows through the knee to the target, both blended in by w.
    private static void Leg(Transform upper, Transform lower, Transform end, Vector3 target, Vector3 hint, float w)
    {
        Vector3 a = upper.position;
        Vector3 b = lower.position;
        Vector3 c = end.position;
        float l1 = (b - a).magnitude;
        float l2 = (c - b).magnitude;

        Vector3 delta = target - a;
        // Capping the reach just short of full extension keeps the square root real and the knee
        // from locking straight. The 0.05 m floor keeps the division by dist away from zero.
        float dist = Mathf.Clamp(delta.magnitude, 0.05f, l1 + l2 - 0.002f);
        Vector3 dir = delta.normalized;
        // Law of cosines for the knee: along is how far down the hip-to-target line the knee sits,
        // and up is how far off that line. With both bones 0.45 m and the target 0.6 m away, along
        // is 0.3 m and up is about 0.335 m.
        float along = (l1 * l1 - l2 * l2 + dist * dist) / (2f * dist);
        float up = Mathf.Sqrt(Mathf.Max(0f, l1 * l1 - along * along));

        Vector3 side = Vector3.ProjectOnPlane(hint, dir);
        // A hint lying along the reach line gives no bend direction, so world up is used instead.
        side = side.sqrMagnitude > 1e-6f ? side.normalized : Vector3.up;

        Vector3 knee = a + dir * along + side * up;
        upper.rotation = Quaternion.FromToRotation(b - a, Vector3.Slerp((b - a).normalized, (knee - a).normalized, w)) * upper.rotation;

        b = lower.position;
        c = end.position;
        Vector3 heel = a + dir * dist;
        lower.rotation = Quaternion.FromToRotation(c - b, Vector3.Slerp((c - b).normalized, (heel - b).normalized, w)) * lower.rotation;
    }

    // Points the upper arm along dir and the forearm a little below it, blended in by w.
    private static void Arm(Transform upper, Transform lower, Transform hand, Vector3 dir, float w)
    {
        Vector3 a = lower.position - upper.position;
        upper.rotation = Quaternion.FromToRotation(a, Vector3.Slerp(a.normalized, dir, w)) * upper.rotation;

        Vector3 b = hand.position - lower.position;
        Vector3 palm = (dir - Vector3.up * 0.25f).normalized;
        lower.rotation = Quaternion.FromToRotation(b, Vector3.Slerp(b.normalized, palm, w)) * lower.rotation;
    }
}
