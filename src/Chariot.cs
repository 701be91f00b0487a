using System;
using System.Collections.Generic;
using UnityEngine;

namespace LoreAccurateDemigods
{
    /// <summary>
    /// Thor's chariot: a cart hitched to a goat team that the rider drives on
    /// the ground and, after a held gallop, flies.  The team is moved
    /// kinematically over the terrain; the cart follows it through a limited
    /// joint on the owner's side and is held kinematic in the air.
    /// </summary>
    internal class Chariot : MonoBehaviour, Interactable, Hoverable, IDoodadController
    {
        /// <summary>
        /// Ground speeds in m/s, rates in m/s². Pull is the hitch force in N counted as full
        /// strain.
        /// </summary>
        private const float MaxTrot = 7.5f;
        private const float MaxGallop = 17f;
        private const float Reverse = -2f;
        private const float Accel = 2.4f;
        private const float Coast = 1.6f;
        private const float Brake = 5f;
        private const float Pull = 6000f;

        // The gallop gathers a charge; when it is full the chariot takes off.
        private static float ChargeTime => Mathf.Max(0.2f, Plugin.ChariotTakeoffSeconds.Value);
        /// <summary>
        /// Never negative. ChargeTime is at least 0.2 s and ChargeTurn is held to 0.05..1.01.
        /// </summary>
        private static float ChargeFrom => Mathf.Max(0f, Plugin.ChariotTakeoffSpeed.Value);
        // Steering beyond this resets the charge (live config).
        private static float ChargeTurn => Mathf.Clamp(Plugin.ChariotTakeoffTurn.Value, 0.05f, 1.01f);
        private const float MaxCharge = 22f;
        private const float CruiseHeight = 42f;
        private const float MaxLift = 21f;          // extra height Jump can add over cruise
        private const float LiftRate = 3f;          // m/s that extra height is gained
        private const float ClimbRate = 5.5f;
        private const float FlightSpeed = 14f;
        private const float FlightAccel = 1.6f;
        private const float FlightTurn = 18f;
        private const float FlightTurnAccel = 10f;
        private const float DescendRate = 3.5f;
        private const float WaterHover = 0.8f;
        // The SHIFT dash: energy is poured in while held, and the distance
        // scales with the energy spent.
        private const float DashBase = 15f;
        /// <summary>
        /// Dash distance in m; at most 8 energy points are banked.
        /// </summary>
        private const float DashMax = 110f;
        private const float DashMaxPoints = 8f;
        private float pourTimer;
        private bool shiftHeld;
        private bool dryWarned;
        private enum Sky { Ground, Rising, Flying, Descending }
        private Sky sky;
        private float charge = 0f;   // seconds of gallop gathered
        private float altitude = 0f; // height over the floor below
        private float climb = 0f;    // current climb rate while rising
        private float yawRate = 0f;
        private float nextStrike = 0f;
        private float wheelSpin = 0f;
        private float nextSpark = 0f;
        // Extra height over cruise, gathered while Jump is held.
        private float lift = 0f;

        // The dash state: energy banked, distance left, its speed, and the
        // cart's lagging rotation in flight.
        private float dashEnergy = 0f;
        private float dashLeft = 0f;
        private float dashSpeed = 0f;
        private float nextAura = 0f;
        private float nextAhead = 0f;
        private float aheadFloor = 0f;
        private Quaternion cartLag;
        private bool descendAsked = false;
        private bool waterWarned = false;
        private bool jumpHeld = false;
        private const float SaluteLength = 2.8f;
        private const float RoarAt = 1.5f;
        private ZNetView nview;
        private Rigidbody body;
        private Rigidbody teamBody;
        private Transform driver;
        private Transform team;
        private Rigidbody[] wheels;
        private ConfigurableJoint hitch;
        private readonly List<GoatRig> goats = new List<GoatRig>();

        private float speed = 0f;   // m/s, synced
        private float turn = 0f;    // steer -1..1 as the team sees it
        private float teamYaw = 0f; // world yaw of the team
        private float fall = 0f;    // the team's accumulated fall, m/s
        private float strain = 0f;  // how hard the goats are working, 0..1
        private int fitApplied = -1;

        private float throttle = 0f;
        private float steer = 0f;
        private bool run = false;
        private bool live = false;    // the view is attached and rideable
        private bool wasOwner = false;
        private bool simApplied = false;
        private bool settled = false;
        private float nextSettledCheck = 0f;
        private float nextSync = 0f;

        // The reins, one per goat.
        private Player rider;
        private LineRenderer[] reins;
        private const int ReinPoints = 9;
        // The charge presentation: a light and short arcs around the team.
        private Light auraLight;
        private float nextCrackle = 0f;
        private LineRenderer[] auraArcs;
        private float[] auraEnd;
        private int auraNext;
        private const int ArcCount = 10;
        private const int ArcPoints = 6;
        private const float ArcLife = 0.2f;
        // The salute: a synced moment any client reads to pose a seated driver.
        private const string SaluteRpc = "lad_chariot_salute";
        private float saluteAt = -99f;
        private int roarsFired = 0;
        private Player armOf;
        private Transform[] armBones;
        private static int groundMask;
        private static int blockMask;

        // Keys for the ZDO channel.
        private static readonly Vector3 Yoke = ThroneArt.YokeSpot;
        private static readonly int SpeedKey = "lad_chariot_speed".GetStableHashCode();
        private static readonly int TurnKey = "lad_chariot_turn".GetStableHashCode();
        private static readonly int UserKey = "lad_chariot_user".GetStableHashCode();
        private static readonly int TeamPosKey = "lad_chariot_team_pos".GetStableHashCode();
        private static readonly int TeamYawKey = "lad_chariot_team_yaw".GetStableHashCode();
        private static readonly int SkyKey = "lad_chariot_sky".GetStableHashCode();
        private static readonly int ChargeKey = "lad_chariot_charge".GetStableHashCode();

        // The goat bones the aura arcs start from.
        private static readonly int[] ArcBones = { 1, 2, 0, 3 };
        private static readonly RaycastHit[] hits = new RaycastHit[16];

        /// <summary>
        /// Owners read their own state; other clients read the synced flag.
        /// </summary>
        public bool Airborne => live && nview.IsValid()
            ? (nview.IsOwner() ? sky != Sky.Ground : nview.GetZDO().GetInt(SkyKey, 0) != 0) : false;
        /// <summary>
        /// The driver's ability bar: 0..1 as the aura reads it, the take-off charge on the ground
        /// and the banked dash in the air.
        /// </summary>
        public float HudCharge => Mathf.Clamp01(sky == Sky.Ground ? charge / ChargeTime : DashShown());
        public bool HudInSky => sky != Sky.Ground;
        private void Awake()
        {
            nview = GetComponent<ZNetView>();
            body = GetComponent<Rigidbody>();
            driver = transform.Find("driver");
            team = transform.Find("goat_team");
            wheels = new[] { transform.Find("wheel_l")?.GetComponent<Rigidbody>(),
                             transform.Find("wheel_r")?.GetComponent<Rigidbody>() };

            // No view on this side: stop quietly rather than lift something
            // that cannot ride, or throw on a piece with no attached ZNetView.
            if (nview == null || nview.GetZDO() == null || team == null) return;
            live = true;
            nview.Register(SaluteRpc, RPC_Salute);

            teamBody = team.GetComponent<Rigidbody>();
            for (int i = 0; i < ThroneArt.GoatSpots.Length; i++)
            {
                var t = team.Find("goat_" + i);
                if (t != null) goats.Add(new GoatRig(t, i));
            }
            // The team is not parented: it moves on its own and its pose is
            // synced relative to the cart.
            team.SetParent(null, true);

            ZDO z = nview.GetZDO();
            // Restores the team's last synced pose, stored relative to the cart. With nothing
            // stored it goes GoatSpots[0].z ahead with a zero heading.
            var last = z.GetVec3(TeamPosKey, new Vector3(0f, 0f, ThroneArt.GoatSpots[0].z));
            float heading = z.GetFloat(TeamYawKey, 0f);
            teamYaw = transform.eulerAngles.y + heading;
            team.SetPositionAndRotation(transform.TransformPoint(last), Quaternion.Euler(0f, teamYaw, 0f));
            // One rein per goat, each from its own hand to its own bit.
            reins = new LineRenderer[goats.Count];
            for (int i = 0; i < goats.Count; i++)
            {
                reins[i] = Combat.CreateLine(transform, "rein", ReinPoints);
                if (reins[i] != null)
                {
                    reins[i].startWidth = reins[i].endWidth = 0.016f;
                    reins[i].startColor = reins[i].endColor = new Color(0.3f, 0.2f, 0.12f, 1f);
                }
            }
        }

        private void Hitch()
        {
            // Adds one joint at most, and none without a team body.
            if (hitch != null || teamBody == null) return;
            // A soft, limited hitch from the cart's yoke to the team.
            hitch = gameObject.AddComponent<ConfigurableJoint>();
            hitch.autoConfigureConnectedAnchor = false;
            hitch.connectedBody = teamBody;
            hitch.anchor = Yoke;
            // The team's origin sits GoatSpots[0].z ahead of the cart, so the yoke in team space
            // is Yoke minus that offset. FollowCart and the rein yoke points use the same
            // relation.
            hitch.connectedAnchor = Yoke - new Vector3(0f, 0f, ThroneArt.GoatSpots[0].z);
            hitch.xMotion = hitch.yMotion = hitch.zMotion = ConfigurableJointMotion.Limited;
            // The linear play is 1.5 cm on a stiff spring, so the cart trails the team tightly.
            hitch.linearLimit = new SoftJointLimit { limit = 0.015f };
            hitch.linearLimitSpring = new SoftJointLimitSpring { spring = 30000f, damper = 9000f };
            // Pitch is free so cart and team can sit on different slopes. Yaw is limited to 30°
            // and roll to 12°.
            hitch.angularXMotion = ConfigurableJointMotion.Free;
            hitch.angularYMotion = hitch.angularZMotion = ConfigurableJointMotion.Limited;
            hitch.angularYLimit = new SoftJointLimit { limit = 30f };
            hitch.angularZLimit = new SoftJointLimit { limit = 12f };
            hitch.angularYZLimitSpring = new SoftJointLimitSpring { spring = 9000f, damper = 2500f };
            hitch.enablePreprocessing = false;
        }

        /// <summary>
        /// Whose simulator runs the cart.  On the owner's side: the joint and
        /// interpolated bodies.  On every other: no joint, wheels held
        /// kinematic and the bodies without interpolation.
        /// </summary>
        private void SetSimulated(bool owner)
        {
            if (owner) Hitch();
            else if (hitch != null) { Destroy(hitch); hitch = null; }
            // Non-owners hold the wheels so only the owner's physics moves them.
            WheelsHeld(!owner);
            if (body != null) body.interpolation = owner ? RigidbodyInterpolation.Interpolate : RigidbodyInterpolation.None;
            if (teamBody != null) teamBody.interpolation = owner ? RigidbodyInterpolation.Interpolate : RigidbodyInterpolation.None;
            // The synced flag, not the local sky, shows a flight in progress. A new owner starts
            // from Descending at the team's current height and heading, so the chariot comes down
            // instead of dropping.
            if (owner && sky == Sky.Ground && nview.IsValid() && nview.GetZDO().GetInt(SkyKey, 0) != 0 && teamBody != null)
            {
                // Taken over while in the air; bring it down from where it is.
                sky = Sky.Descending;
                teamYaw = team.eulerAngles.y;
                // Height over the floor below, never negative.
                altitude = Mathf.Max(0f, team.position.y - FloorBelow(team.position, out _));
                SetFlying(true);
            }
            else if (!owner)
            {
                sky = Sky.Ground;   // the synced flag decides each client's look, not these
                if (body != null) body.isKinematic = false;
            }
            wasOwner = owner;
            simApplied = true;
        }

        /// <summary>
        /// In the air the cart body goes kinematic and follows the team; on
        /// landing it gets the team's forward velocity back.
        /// </summary>
        private void SetFlying(bool on)
        {
            cartLag = body.rotation;    // a cart that was level starts level: no snap at the instant
            body.isKinematic = on;
            if (!on)
            {
                // On landing only forward speed is given back to the cart. A reverse speed gives
                // none.
                body.linearVelocity = team.forward * Mathf.Max(0f, speed);
                body.angularVelocity = Vector3.zero;
            }
            WheelsHeld(on);
        }

        /// <summary>Wheels reset to their mounts and held kinematic, or released with the cart's velocity.</summary>
        private void WheelsHeld(bool held)
        {
            for (int i = 0; i < wheels.Length; i++)
            {
                var w = wheels[i];
                if (w == null) continue;
                var t = w.transform;
                var home = WheelHome(i);
                // Keeps the wheel's spin angle about its axle and clears any drift in position and
                // in the other angles.
                Vector3 keep = t.localEulerAngles;
                t.localPosition = home;
                t.localRotation = Quaternion.Euler(keep.x, 0f, 0f);
                if (held)
                {
                    w.interpolation = RigidbodyInterpolation.None;
                    w.isKinematic = true;
                }
                else
                {
                    // The body is moved to the reset transform before release, so physics starts
                    // from the mount.
                    w.position = t.position; w.rotation = t.rotation;
                    w.isKinematic = false;
                    // Released wheels take the cart's velocity.
                    w.linearVelocity = body != null ? body.linearVelocity : Vector3.zero;
                    w.angularVelocity = Vector3.zero;
                    w.interpolation = RigidbodyInterpolation.Interpolate;
                }
            }
        }

        /// <summary>The wheel mounts: 0.98 m a side, 0.8 m up, 0.25 m astern.</summary>
        private static Vector3 WheelHome(int i) => new Vector3((i == 0 ? -1f : 1f) * 0.98f, 0.8f, -0.25f);

        public string GetHoverName() => Localization.instance.Localize("$lad_chariot_thor");
        public float GetHoverOffset() => 1.2f;

        /// <summary>
        /// The chariot's name and, for Thor only and while nobody else is
        /// driving it, the prompt to ride.
        /// </summary>
        public string GetHoverText()
        {
            string text = GetHoverName();
            if (Player.m_localPlayer != null && Plugin.IsGod(Player.m_localPlayer, "Thor") && !InUseByOther())
                text += "\n[<color=yellow><b>$KEY_Use</b></color>] " + Loc.T("lad_chariot_ride");
            return Localization.instance.Localize(text);
        }

        /// <summary>
        /// Another player is recorded as the driver and is standing within
        /// 6 m of the chariot.
        /// </summary>
        private bool InUseByOther()
        {
            if (!live || !nview.IsValid()) return false;
            long holder = nview.GetZDO().GetLong(UserKey, 0L);
            // No holder, or the local player as holder, never locks the chariot.
            if (holder == 0L || (Player.m_localPlayer != null && holder == Player.m_localPlayer.GetPlayerID())) return false;
            // A holder more than 6 m away does not lock it, so a stale id cannot hold the chariot
            // for good.
            foreach (var player in Player.GetAllPlayers())
                if (player.GetPlayerID() == holder && Vector3.Distance(player.transform.position, transform.position) < 6f)
                    return true;
            return false;
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Only the local player's own press, not a hold, and only on a live view.
            if (hold || !live || !(user is Player player) || player != Player.m_localPlayer || !nview.IsValid()) return false;
            if (!Plugin.IsGod(player, "Thor"))
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("lad_chariot_not_yours"));
                return false;
            }
            if (InUseByOther())
            {
                player.Message(MessageHud.MessageType.Center, "$msg_inuse");
                return false;
            }
            // Ownership is claimed before the rider id is written, so this client holds the ZDO it
            // writes.
            nview.ClaimOwnership();
            nview.GetZDO().Set(UserKey, player.GetPlayerID());
            rider = player;
            throttle = steer = 0f;
            // The rider stops colliding with the chariot's own colliders while seated.
            Ignore(player, true);
            player.StartDoodadControl(this);
            player.AttachStart(driver != null ? driver : transform, null, false, false, true, "attach_chair", new Vector3(1.3f, 0f, 0f), null);
            SeatFit.Begin(player, driver);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        /// <summary>The rider's collider ignores (or again collides with) every collider of the chariot.</summary>
        private void Ignore(Player player, bool ignore)
        {
            var col = player.GetComponent<Collider>();
            if (col == null) return;
            foreach (var mine in GetComponentsInChildren<Collider>())
                Physics.IgnoreCollision(col, mine, ignore);
        }

        public void OnUseStop(Player player)
        {
            // Only the owner clears the rider id.
            if (live && nview.IsValid() && nview.IsOwner()) nview.GetZDO().Set(UserKey, 0L);
            if (player != null) Ignore(player, false);
            rider = null;
            throttle = steer = 0f;
            run = false;
        }

        public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block)
        {
            throttle = Mathf.Clamp(moveDir.z, -1f, 1f);
            steer = Mathf.Clamp(moveDir.x, -1f, 1f);
            this.run = run;
        }

        public Component GetControlledComponent() => this;
        public Vector3 GetPosition() => transform.position;
        public bool IsValid() => this != null && live && nview.IsValid();

        /// <summary>
        /// Every client runs this: the seat fit, the rider's own keys, the
        /// switch of simulation on an ownership change, and on observers the
        /// team eased toward the synced pose.
        /// </summary>
        private void Update()
        {
            if (!live) return;
            SeatFit.Tick();
            // Apply the measured seat position and refit the seats whenever
            // the measure changes.
            if (fitApplied != SeatFit.Version)
            {
                fitApplied = SeatFit.Version;
                if (driver != null) driver.localPosition = SeatFit.Known ? SeatFit.PointFor(ThroneArt.DriverHips) : ThroneArt.DriverSpot;
                foreach (var plate in GetComponentsInChildren<ChariotSeat>()) plate.Fit();
            }
            // Held keys are cleared every frame and set only for the local rider in flight.
            // FixedUpdate uses the last frame's values.
            jumpHeld = shiftHeld = false;
            if (rider != null && rider == Player.m_localPlayer)
            {
                // On the ground Jump dismounts.
                bool off = ZInput.GetButtonDown("Jump") || ZInput.GetButtonDown("JoyJump");
                // While flying, Jump climbs and Run is the dash; Jump does not
                // dismount.
                if (sky != Sky.Ground && !rider.IsDead())
                {
                    off = false;
                    jumpHeld = ZInput.GetButton("Jump") || ZInput.GetButton("JoyJump");
                    shiftHeld = ZInput.GetButton("Run") || ZInput.GetButton("JoyRun");
                }
                // Death dismounts even in flight.
                if (off || rider.IsDead())
                {
                    // The rider is stopped, detached and cleared in this order from a local copy,
                    // since OnUseStop nulls rider.
                    Player leaving = rider; leaving.StopDoodadControl();
                    leaving.AttachStop();
                    OnUseStop(leaving);
                }
                else if (sky != Sky.Ground && (ZInput.GetButtonDown("Crouch") || ZInput.GetButtonDown("JoyCrouch")))
                    descendAsked = true;
            }

            bool owner = nview.IsValid() && nview.IsOwner();
            // Switches simulation on an ownership change. On the owner's side a missing joint
            // makes this run again every frame until Hitch has one.
            if (!simApplied || owner != wasOwner || (owner && hitch == null)) SetSimulated(owner);

            if (!owner && nview.IsValid())
            {
                // The observer's pose: read what the owner last wrote and ease
                // toward it.
                ZDO z = nview.GetZDO();
                // Observers ease speed at 6 m/s² and turn at 4 per second toward the owner's
                // values, hiding the 10 Hz writes.
                speed = Mathf.MoveTowards(speed, z.GetFloat(SpeedKey, 0f), Time.deltaTime * 6f);
                turn = Mathf.MoveTowards(turn, z.GetFloat(TurnKey, 0f), Time.deltaTime * 4f);
                Vector3 pos = transform.TransformPoint(z.GetVec3(TeamPosKey, new Vector3(0f, 0f, ThroneArt.GoatSpots[0].z)));
                Quaternion ang = transform.rotation * Quaternion.Euler(0f, z.GetFloat(TeamYawKey, 0f), 0f);

                // At 60 fps k ≈ 0.17: each frame closes about a sixth of the gap to the synced
                // pose.
                float k = Mathf.Clamp01(Time.deltaTime * 10f);
                team.SetPositionAndRotation(Vector3.Lerp(team.position, pos, k), Quaternion.Slerp(team.rotation, ang, k));
                teamYaw = team.eulerAngles.y;
            }

            Animate(Time.deltaTime);
        }

        private void FixedUpdate()
        {
            if (!live || !nview.IsValid() || !nview.IsOwner() || teamBody == null) return;
            float dt = Time.fixedDeltaTime;
            // With no rider the controls are zeroed, so the chariot coasts to rest.
            if (rider == null) { throttle = steer = 0f; run = false; }

            if (sky != Sky.Ground) { Fly(dt); Sync(); return; }

            // A settled, still chariot is only rechecked once a second.
            bool still = speed == 0f && turn == 0f && Mathf.Abs(throttle) <= 0.1f && Mathf.Abs(steer) < 0.01f;
            // A settled chariot also skips Sync, so nothing is written while it rests.
            if (still && settled && Time.time < nextSettledCheck) return;

            // The hitch's force along the team is how hard the goats pull.
            float along = hitch != null ? Mathf.Abs(Vector3.Dot(hitch.currentForce, team.forward)) : 0f;
            // Strain eases toward the hitch pull over 6000 N at 3 per second. 6000 N or more is
            // full strain.
            strain = Mathf.Lerp(strain, Mathf.Clamp01(along / Pull), dt * 3f);
            // A gallop needs a rider, Run and more than half throttle.
            bool galloping = rider != null && run && throttle > 0.5f;
            float got = charge / ChargeTime;
            // Top speed: trot 7.5, gallop 17, or while charging 17 rising to 22 as the charge
            // fills. Strain cuts it by up to 60%. Half-charged with no strain gives 19.5 m/s; at
            // full strain, 7.8 m/s.
            float cap = (galloping ? Mathf.Lerp(MaxGallop, MaxCharge, got) : run ? MaxGallop : MaxTrot) * (1f - 0.6f * strain);
            // Acceleration falls with speed and strain, and the charge doubles it at most. At 22
            // m/s with no strain and no charge: 2.4 × 0.55 = 1.32 m/s².
            float push = Accel * (1f - 0.45f * speed / MaxCharge) * (1f - 0.8f * strain) * (galloping ? 1f + got : 1f);

            // Forward input first brakes out of a reverse at 5 m/s², eases an over-cap speed down
            // at Coast, and otherwise heads for cap × throttle. Back input brakes a forward roll
            // to zero, then reverses at 1 m/s² down to -2 m/s.
            if (throttle > 0.1f)
                speed = speed < 0f ? Mathf.MoveTowards(speed, 0f, Brake * dt)
                     : speed > cap ? Mathf.MoveTowards(speed, cap, Coast * dt) : Mathf.MoveTowards(speed, cap * throttle, push * dt);
            else if (throttle < -0.1f)
                speed = speed > 0f ? Mathf.MoveTowards(speed, 0f, Brake * dt) : Mathf.MoveTowards(speed, Reverse, 1f * dt);
            else
                speed = Mathf.MoveTowards(speed, 0f, Coast * dt);
            // Turn rate in degrees per second, slower at speed and near standstill.
            float rate = Mathf.Lerp(75f, 35f, Mathf.Abs(speed) / MaxGallop);
            // The turn rate runs from 75 °/s at rest to 35 °/s at gallop speed. Below 0.3 m/s it
            // drops to 60% of that, 45 °/s at a standstill.
            if (Mathf.Abs(speed) < 0.3f) rate *= 0.6f;
            turn = Mathf.MoveTowards(turn, steer, dt * 3f);
            // Backing up reverses the steering, as a cart does.
            teamYaw += turn * rate * dt * (speed < -0.05f ? -1f : 1f);

            var rot = Quaternion.Euler(0f, teamYaw, 0f);
            Vector3 fwd = rot * Vector3.forward, side = rot * Vector3.right;
            Vector3 at = teamBody.position;
            Vector3 move = fwd * speed * dt;

            // The box cast runs only when moving. A hit stops the team dead.
            bool blocked = Mathf.Abs(speed) > 0.05f && Blocked(at, move, rot);
            if (blocked) { speed = 0f; move = Vector3.zero; }
            // Charge resets when the gallop stops, the path is blocked or steering reaches
            // ChargeTurn. It only grows at ChargeFrom or faster, with no fall and steering under
            // half of ChargeTurn. Between half and full ChargeTurn it holds without growing.
            if (!galloping || blocked || Mathf.Abs(turn) >= ChargeTurn) charge = 0f;
            else if (speed >= ChargeFrom && fall == 0f && Mathf.Abs(turn) < ChargeTurn * 0.5f)
            {
                charge += dt;
                if (charge >= ChargeTime)
                {
                    // Returns straight after takeoff, so the ground step never moves the team in
                    // the frame flight begins.
                    TakeOff();
                    Sync();
                    return;
                }
            }

            Vector3 aim = at + move;
            const float hug = 0.585f;
            float twide = ThroneArt.GoatSpots[1].x;
            float fore = (Ground(aim + fwd * hug - side * twide, at.y) + Ground(aim + fwd * hug + side * twide, at.y)) * 0.5f;
            float aft = (Ground(aim - fwd * hug - side * twide, at.y) + Ground(aim - fwd * hug + side * twide, at.y)) * 0.5f;
            float port = Ground(aim - side * twide, at.y);
            float starboard = Ground(aim + side * twide, at.y);

            // The team's pitch and roll follow the ground sampled around it.
            Vector3 onFwd = (fwd * hug * 2f + Vector3.up * Mathf.Clamp(fore - aft, -hug * 1.4f, hug * 1.4f)).normalized;
            // Above, pitch rise is clamped to 1.4 × hug over 2 × hug, so slopes past about 35° are
            // ridden at 35°. Here roll uses at most 0.25 m of height over the team's width.
            Vector3 onSide = (side * twide * 2f + Vector3.up * Mathf.Clamp(starboard - port, -0.5f, 0.5f) * 0.5f).normalized;
            Vector3 onUp = Vector3.Cross(onFwd, onSide).normalized;
            // Keeps the team's up from pointing downward.
            if (onUp.y < 0f) onUp = -onUp;
            float ground = (fore + aft) * 0.5f;
            float y;
            // More than 5 cm above the sampled ground, the team falls with accumulated gravity but
            // never below the ground. Otherwise it snaps down at 15/s and fall resets, which the
            // charge needs.
            if (ground < at.y - 0.05f)
            {
                fall += 9.8f * dt;
                y = Mathf.Max(ground, at.y - fall * dt);
            }
            else
            {
                fall = 0f;
                y = Mathf.Lerp(at.y, ground, Mathf.Clamp01(dt * 15f));
            }
            Vector3 aimTo = new Vector3(aim.x, y, aim.z);
            var tilt = Quaternion.LookRotation(onFwd, onUp);

            // Act only when there is something to be: standing still on flat
            // ground is a settle, not a push.
            bool pushes = (aimTo - at).sqrMagnitude > 0.000001f || Quaternion.Angle(teamBody.rotation, tilt) > 0.05f;
            // Moves only past 1 mm or 0.05°, so a team at rest is left alone and can count as
            // settled.
            if (pushes) { teamBody.MovePosition(aimTo); teamBody.MoveRotation(Quaternion.Slerp(teamBody.rotation, tilt, Mathf.Clamp01(dt * 8f))); }
            settled = still && fall == 0f && !pushes;
            if (settled) nextSettledCheck = Time.time + 1f;
            Sync();
        }

        /// <summary>
        /// The owner's writes after his physics step: the sky state, the
        /// charge shown, the speed and turn, and the team's pose relative to
        /// the cart, ten times a second and only when changed.
        /// </summary>
        private void Sync()
        {
            if (Time.time < nextSync) return;
            nextSync = Time.time + 0.1f;
            ZDO z = nview.GetZDO();
            if (z.GetInt(SkyKey, 0) != (int)sky) z.Set(SkyKey, (int)sky, false);
            // Rounded to tenths so small changes cause no writes. On the ground it is the charge
            // fraction; in the air, the dash fill.
            float shown = Mathf.Round((sky == Sky.Ground ? charge / ChargeTime : DashShown()) * 10f) / 10f;
            if (z.GetFloat(ChargeKey, 0f) != shown) z.Set(ChargeKey, shown);
            float lastSpeed = z.GetFloat(SpeedKey, 0f);
            float lastTurn = z.GetFloat(TurnKey, 0f);
            // A return to exactly zero is always written, so observers come to a full stop.
            if (Mathf.Abs(lastSpeed - speed) > 0.15f || (speed == 0f && lastSpeed != 0f)) z.Set(SpeedKey, speed);
            if (Mathf.Abs(lastTurn - turn) > 0.05f || (turn == 0f && lastTurn != 0f)) z.Set(TurnKey, turn);
            Vector3 local = transform.InverseTransformPoint(team.position);
            // The default one metre off forces the first write. After that, changes under 2 cm are
            // skipped.
            if ((local - z.GetVec3(TeamPosKey, local + Vector3.one)).sqrMagnitude > 0.0004f) z.Set(TeamPosKey, local);
            float yaw = Mathf.DeltaAngle(transform.eulerAngles.y, teamYaw);
            // The 10° default forces the first write. After that, yaw changes under 0.5° are
            // skipped.
            if (Mathf.Abs(Mathf.DeltaAngle(z.GetFloat(TeamYawKey, yaw + 10f), yaw)) > 0.5f) z.Set(TeamYawKey, yaw);
        }

        /// <summary>
        /// Starts the rise from the ground with flight state, lift and dash cleared.
        /// </summary>
        private void TakeOff()
        {
            sky = Sky.Rising;
            charge = 0f;
            altitude = 0f;
            climb = 0f;
            yawRate = 0f;
            descendAsked = false;
            waterWarned = false;
            lift = 0f;
            dashEnergy = dashLeft = 0f;
            // The first salute comes 14 to 22 s after takeoff.
            nextStrike = Time.time + UnityEngine.Random.Range(14f, 22f);
            SetFlying(true);
            rider?.Message(MessageHud.MessageType.Center, Loc.T("lad_chariot_takeoff"));
        }

        /// <summary>
        /// Owner's frame while flying: rising to cruise, cruising, or
        /// descending, with a banked turn, the dash, and terrain look-ahead.
        /// </summary>
        private void Fly(float dt)
        {
            bool ridden = rider != null;
            // Riderless flight always turns into a descent.
            if (descendAsked || !ridden) { if (sky != Sky.Descending) sky = Sky.Descending; }
            descendAsked = false;
            // Rising flies at full speed. Riderless flight stops forward. Otherwise throttle picks
            // full speed, zero, or the current speed. Any descent is held to 7 m/s.
            float want = sky == Sky.Rising ? FlightSpeed
                : !ridden ? 0f
                : throttle > 0.1f ? FlightSpeed : throttle < -0.1f ? 0f : speed;
            if (sky == Sky.Descending) want = Mathf.Min(want, 7f);
            // The dash: while Run is held, energy is taken from the rider's
            // demigod pool one point at a time; on release, or when the pool
            // runs dry, the banked energy is spent on the dash.
            bool dash = ridden && shiftHeld && (sky == Sky.Flying || sky == Sky.Rising) && dashLeft <= 0f;
            bool dry = false;
            if (dash)
            {
                pourTimer -= dt;
                // One point is drawn per ChariotDashInterval (never under 0.1 s), up to 8 points.
                if (pourTimer <= 0f && dashEnergy < DashMaxPoints)
                {
                    if (NorseDemigods.Helper.TryGetDemigodStatusEffect<NorseDemigods.SE_Demigod>(rider, out var pool) && pool.Energy > 0)
                    {
                        pool.RemoveEnergy(1);
                        dashEnergy += 1f;
                        pourTimer = Mathf.Max(0.1f, Plugin.ChariotDashInterval.Value);
                    }
                    else
                    {
                        dry = true;
                        if (dashEnergy <= 0f && !dryWarned) { dryWarned = true; rider.Message(MessageHud.MessageType.Center, Loc.T("lad_no_energy")); }
                    }
                }
            }
            else { pourTimer = 0f; dryWarned = false; }
            // Releasing Run, or running dry with energy banked, spends the bank on a dash. The
            // bank is cleared every step the pour is not going on.
            if (!dash || (dry && dashEnergy > 0f)) { if (dashEnergy > 0f) StartDash(); dashEnergy = 0f; }
            // Extra height only grows, at 3 m/s up to 21 m, while cruising with Jump held. TakeOff
            // is what clears it.
            if (ridden && jumpHeld && sky == Sky.Flying) lift = Mathf.Min(MaxLift, lift + LiftRate * dt);
            // Flight slows at 2 m/s² and speeds up at 1.6 m/s².
            speed = Mathf.MoveTowards(speed, want, (speed > want ? 2f : FlightAccel) * dt);
            // Yaw rate moves toward steer × 18 °/s at 10 °/s². Turn is kept as its fraction so
            // observers bank the goats the same way.
            yawRate = Mathf.MoveTowards(yawRate, steer * FlightTurn, FlightTurnAccel * dt);
            turn = yawRate / FlightTurn;
            teamYaw += yawRate * dt;

            var rot = Quaternion.Euler(0f, teamYaw, 0f);
            Vector3 fwd = rot * Vector3.forward, at = teamBody.position;
            Vector3 move = fwd * speed * dt;
            // Each step feeds in dashSpeed × dt of the dash, and never more than what is left.
            if (dashLeft > 0f) { float pull = Mathf.Min(dashLeft, dashSpeed * dt); dashLeft -= pull; move += fwd * pull; }

            float floor = FloorBelow(at + move, out bool water);
            if (sky == Sky.Rising)
            {
                // Climb ramps toward 5.5 m/s at 1.2 m/s² until the 42 m cruise height is reached.
                climb = Mathf.MoveTowards(climb, ClimbRate, 1.2f * dt);
                altitude += climb * dt;
                if (altitude >= CruiseHeight) { altitude = CruiseHeight; sky = Sky.Flying; }
            }
            else if (sky == Sky.Flying)
                altitude = Mathf.MoveTowards(altitude, CruiseHeight + lift, (jumpHeld ? LiftRate : 2f) * dt);
            else
            {
                // Falls at 3.5 m/s above 6 m, slowing to 30% near the floor. At 3 m: 3.5 × 0.65 =
                // 2.28 m/s.
                altitude -= DescendRate * Mathf.Lerp(0.3f, 1f, Mathf.Clamp01(altitude / 6f)) * dt;
                // Over water the descent stops at 0.8 m and never lands, because Land below needs
                // dry floor.
                if (water && altitude < WaterHover)
                {
                    altitude = WaterHover;
                    if (ridden && !waterWarned) { waterWarned = true; rider.Message(MessageHud.MessageType.Center, Loc.T("lad_chariot_no_water")); }
                }
            }

            float own = floor + altitude;
            if (sky == Sky.Flying)
            {
                // Look ahead at the terrain 12, 24 and 40 m out, five times a
                // second, and hold enough height over the highest of them.
                if (Time.time >= nextAhead)
                {
                    nextAhead = Time.time + 0.2f;
                    aheadFloor = Mathf.Max(FloorBelow(at + fwd * 12f, out _), FloorBelow(at + fwd * 24f, out _), FloorBelow(at + fwd * 40f, out _));
                }
                // While cruising the team also keeps at least 0.8 × its altitude above the highest
                // look-ahead floor. At 42 m cruise over a ridge 30 m up, that is 30 + 33.6 = 63.6
                // m.
                own = Mathf.Max(own, aheadFloor + altitude * 0.8f);
            }
            // Height changes at most 6 m/s up and 4 m/s down.
            float aim = Mathf.MoveTowards(at.y, own, (own > at.y ? 6f : 4f) * dt);
            // A floor more than 0.3 m above the target height, within 3 m plus this step's move,
            // counts as a wall. The step is dropped, any dash is cancelled and speed bleeds off at
            // 4 m/s². Descending skips this check.
            if (sky != Sky.Descending && FloorBelow(at + fwd * (3f + move.magnitude), out _) > aim + 0.3f) { move = Vector3.zero; dashLeft = 0f; speed = Mathf.MoveTowards(speed, 0f, 4f * dt); }
            // Never below the floor.
            aim = Mathf.Max(aim, floor);
            Vector3 aimTo = new Vector3(at.x + move.x, aim, at.z + move.z);
            // Pitch comes from vertical speed against forward speed (at least 3 m/s), taken at 60%
            // and clamped to ±12°. Negative so a climb raises the nose.
            float pitch = -Mathf.Clamp(Mathf.Atan2((aim - at.y) / dt, Mathf.Max(speed, 3f)) * Mathf.Rad2Deg * 0.6f, -12f, 12f);
            // Banks 0.7° per °/s of yaw. The full 18 °/s turn would be 12.6°, clamped to 12°.
            float roll = Mathf.Clamp(-yawRate * 0.7f, -12f, 12f);
            var teamTurn = Quaternion.Slerp(teamBody.rotation, rot * Quaternion.Euler(pitch, 0f, roll), Mathf.Clamp01(dt * 4f));
            teamBody.MovePosition(aimTo);
            teamBody.MoveRotation(teamTurn);
            FollowCart(aimTo, teamTurn, dt);

            // Lands only over dry floor and within 2 cm of it.
            if (sky == Sky.Descending && !water && altitude <= 0.02f) { Land(); return; }

            // Salutes only while cruising with no dash under way or being poured. The RPC reaches
            // every client.
            if (ridden && sky == Sky.Flying && dashLeft <= 0f && dashEnergy <= 0f && Time.time >= nextStrike)
            {
                nextStrike = Time.time + UnityEngine.Random.Range(18f, 32f);
                nview.InvokeRPC(ZNetView.Everybody, SaluteRpc);
            }
        }

        /// <summary>The dash's bar, 0..1 for the aura to measure: the energy banked so far.</summary>
        private float DashShown()
        {
            if (sky == Sky.Ground || dashEnergy <= 0f) return 0f;
            // Banked points over 6, at least 0.2 so one point already shows. One point gives 0.2;
            // six or more gives 1.
            return Mathf.Clamp(dashEnergy / (DashMaxPoints * 0.75f), 0.2f, 1f);
        }

        /// <summary>
        /// The charge presentation: a flickering light over the team, short
        /// arcs from the goats' bones, and a crackle now and then.
        /// </summary>
        private void Aura(float amount, float dt)
        {
            // The light is made on the first positive amount and kept.
            if (auraLight == null && amount > 0f)
            {
                var l = new GameObject("lad_chariot_aura");
                l.transform.SetParent(team, false);
                l.transform.localPosition = new Vector3(0f, 1.69f, 0.4f);
                auraLight = l.AddComponent<Light>();
                auraLight.type = LightType.Point;
                auraLight.color = new Color(0.55f, 0.85f, 1f);
                auraLight.shadows = LightShadows.None;
                auraLight.range = 6f;
            }
            if (auraLight != null) { auraLight.enabled = amount > 0f; auraLight.intensity = amount * (1.2f + UnityEngine.Random.value * 1.6f); }
            // Arcs fade over their life, flickering, and are then disabled.
            if (auraArcs != null)
                for (int i = 0; i < auraArcs.Length; i++)
                {
                    var arc = auraArcs[i];
                    if (arc == null || !arc.enabled) continue;
                    // Life left as a fraction of 0.2 s.
                    float left = (auraEnd[i] - Time.time) / ArcLife;
                    if (left <= 0f) { arc.enabled = false; continue; }
                    float a = left * (0.6f + 0.4f * UnityEngine.Random.value);
                    arc.startColor = new Color(0.55f, 0.85f, 1f, a);
                    arc.endColor = new Color(1f, 1f, 1f, a * 0.6f);
                }
            if (amount <= 0f || goats.Count == 0) return;

            if (Time.time >= nextAura)
            {
                // A new arc every 0.14 s at low charge, down to 0.035 s at full.
                nextAura = Time.time + Mathf.Lerp(0.14f, 0.035f, amount);
                if (auraArcs == null)
                {
                    auraArcs = new LineRenderer[ArcCount];
                    auraEnd = new float[ArcCount];
                    for (int i = 0; i < ArcCount; i++)
                    {
                        var a = Combat.CreateLine(team, "aura_arc", ArcPoints);
                        if (a != null) { a.useWorldSpace = false; a.startWidth = 0.03f; a.endWidth = 0.006f; a.enabled = false; }
                        auraArcs[i] = a;
                    }
                }
                // The ten arcs are a ring: the next slot is reused, cutting the oldest arc short.
                var slot = auraArcs[auraNext];
                auraEnd[auraNext] = Time.time + ArcLife;
                auraNext = (auraNext + 1) % ArcCount;
                if (slot != null)
                {
                    var g = goats[UnityEngine.Random.Range(0, goats.Count)];
                    // Drawn in the team's own space so the arc rides along.
                    int bone = ArcBones[UnityEngine.Random.Range(0, ArcBones.Length)];
                    Vector3 a0 = team.InverseTransformPoint(g.BonePoint(bone,
                        GoatArt.BoneHead[bone] + new Vector3(UnityEngine.Random.Range(-0.3f, 0.3f), UnityEngine.Random.Range(0.05f, 0.3f), UnityEngine.Random.Range(-0.25f, 0.25f))));
                    Vector3 reach = UnityEngine.Random.onUnitSphere;
                    // Arc length runs 0.46 to 1.17 m.
                    float len = UnityEngine.Random.Range(0.35f, 0.9f) * 1.3f;
                    for (int i = 0; i < ArcPoints; i++)
                    {
                        float f = (float)i / (ArcPoints - 1);
                        // The first point stays on the bone; the rest wander by 12% of the length.
                        slot.SetPosition(i, a0 + reach * len * f + (i == 0 ? Vector3.zero : UnityEngine.Random.insideUnitSphere * len * 0.12f));
                    }
                    slot.enabled = true;
                }
            }
            if (Time.time >= nextCrackle)
            {
                nextCrackle = Time.time + UnityEngine.Random.Range(0.5f, 0.9f);
                RuneSound.PlayShort(NorseDemigods.Resources.SfxElectricity, team.position, 0.3f, 0.15f,
                    (0.12f + 0.1f * amount) / 1.5f, UnityEngine.Random.Range(1.2f, 1.6f), 25f);
            }
        }

        // ---------------------------------------------------------------
        // Salute (synced): an arm raise, a head lift and a roar.
        private void RPC_Salute(long sender)
        {
            saluteAt = Time.time;
            roarsFired = 0;
        }

        /// <summary>The current salute as three weights (0..1): the arm, the goats' heads, the roar.</summary>
        private void SalutePose(out float arm, out float headsUp, out float roar)
        {
            float s = Time.time - saluteAt;
            arm = headsUp = roar = 0f;
            // A salute lasts 2.8 s. The -99 start keeps one from playing before any RPC.
            if (s < 0f || s > SaluteLength) return;
            // Arm up over 0.45 s, down from 1.9 to 2.5 s. Heads up from 0.25 to 0.7 s, down by
            // 1.45 s. Roar from 1.25 to 1.5 s, fading out from 2.3 to 2.7 s.
            arm = Ease(s / 0.45f) * (1f - Ease((s - 1.9f) / 0.6f));
            headsUp = Ease((s - 0.25f) / 0.45f) * (1f - Ease((s - 1.2f) / 0.25f));
            roar = Ease((s - 1.25f) / 0.25f) * (1f - Ease((s - 2.3f) / 0.4f));
        }

        /// <summary>
        /// Smoothstep over x clamped to 0..1.
        /// </summary>
        private static float Ease(float x) { x = Mathf.Clamp01(x); return x * x * (3f - 2f * x); }

        /// <summary>
        /// During a salute, the seated driver's right upper arm and forearm
        /// are turned up toward the sky, after the animator has posed them.
        /// </summary>
        private void LateUpdate()
        {
            if (!live) return;
            // Runs after the animator, so these turns override its pose for this frame.
            SalutePose(out float a, out float _, out float _);
            if (a <= 0.001f) return;
            var p = SeatedDriver();
            if (p == null) return;
            // Bones are looked up once per player and cached.
            if (p != armOf)
            {
                armOf = p;
                armBones = new[] { SeatFit.Bone(p, HumanBodyBones.RightUpperArm, "RightArm"), SeatFit.Bone(p, HumanBodyBones.RightLowerArm, "RightForeArm"), SeatFit.Bone(p, HumanBodyBones.RightHand, "RightHand") };
            }
            var upper = armBones[0]; var fore = armBones[1]; var wrist = armBones[2];
            if (upper == null || fore == null || wrist == null) return;
            Vector3 toward = (transform.up * 0.9f + transform.forward * 0.3f + transform.right * 0.25f).normalized;
            Vector3 d1 = fore.position - upper.position;
            // Each bone turns a fraction a of the way from its own direction toward the sky.
            upper.rotation = Quaternion.FromToRotation(d1, Vector3.Slerp(d1.normalized, toward, a)) * upper.rotation;
            Vector3 d2 = wrist.position - fore.position;
            fore.rotation = Quaternion.FromToRotation(d2, Vector3.Slerp(d2.normalized, toward, a)) * fore.rotation;
        }

        // ---------------------------------------------------------------
        // The dash: distance from the energy spent, with a lightning beam ahead.
        private void StartDash()
        {
            // Distance is 15 m plus the energy spent times ChariotDashPerEnergy, capped at 110 m.
            // At 10 per point, 8 points give 95 m.
            float dash = Mathf.Min(DashMax, DashBase + dashEnergy * Mathf.Max(0f, Plugin.ChariotDashPerEnergy.Value));
            // Longer dashes last longer. 95 m takes 0.25 + 0.63 = 0.88 s, about 108 m/s.
            float life = 0.25f + dash / 150f;
            dashLeft = dash;
            dashSpeed = dash / life;
            // The beam runs 4 m past the dash's end, from 1.56 m above the team.
            Vector3 from = teamBody.position + Vector3.up * 1.2f * 1.3f, to = from + Quaternion.Euler(0f, teamYaw, 0f) * Vector3.forward * (dash + 4f);
            // The beam is shown only where there is a local player. The sounds always play.
            if (Player.m_localPlayer != null) NorseDemigods.Abilities.AbilityLightningStrike.CreateLightningBeamEffects(transform.position + Vector3.up, to);
            NorseDemigods.Helper.PlaySoundEffect(NorseDemigods.Resources.SfxThunder, from);
            NorseDemigods.Helper.PlaySoundEffect(NorseDemigods.Resources.SfxLightningStart, to);
        }

        /// <summary>
        /// In flight the cart hangs from the team's yoke, its rotation easing
        /// after the team's.
        /// </summary>
        private void FollowCart(Vector3 teamAt, Quaternion teamTurn, float dt)
        {
            Vector3 fore = new Vector3(0f, 0f, ThroneArt.GoatSpots[0].z);
            // Exponential lag at rate 2.2/s, the same at any frame rate. After one second only
            // about 11% of the gap remains.
            cartLag = Quaternion.Slerp(cartLag, teamTurn, 1f - Mathf.Exp(-2.2f * dt));
            // The yoke point carried on the team. The cart is placed so its own yoke lands on it,
            // turned by the lagging rotation.
            Vector3 at = teamAt + teamTurn * (Yoke - fore);
            body.MovePosition(at - cartLag * Yoke);
            body.MoveRotation(cartLag);
        }

        /// <summary>Back on the ground: flight state cleared and the cart released to physics.</summary>
        private void Land()
        {
            sky = Sky.Ground;
            altitude = 0f;
            climb = 0f;
            yawRate = 0f;
            fall = 0f;
            settled = false;
            // A landing keeps at most trot speed.
            speed = Mathf.Min(speed, MaxTrot);
            SetFlying(false);
        }

        /// <summary>
        /// The floor below a point: the zone system's ground height, refined
        /// by a cast when the point is close to it.  Below sea level the sea
        /// is the floor and <c>water</c> comes back true.
        /// </summary>
        private float FloorBelow(Vector3 at, out bool water)
        {
            // With no zone system the floor is taken as 42 m below the point.
            float floor = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(at) : at.y - 42f;
            // Within 7 m a cast refines the height so pieces and rocks count. It can only raise
            // the floor.
            if (at.y - floor < 7f) floor = Mathf.Max(floor, Ground(at, at.y));
            float sea = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : float.MinValue;
            // Floor more than 0.4 m below sea level counts as water, and the sea surface is
            // returned.
            water = floor < sea - 0.4f;
            return water ? sea : floor;
        }

        /// <summary>
        /// The roar at the salute's top: a bolt from the goats' mouths to the
        /// highest surface 12 m ahead of the team.
        /// </summary>
        private void Roar()
        {
            if (goats.Count == 0) return;
            Vector3 mouthA = goats[0].Mouth(), mouthB = goats[goats.Count - 1].Mouth();
            Vector3 spanHead = (mouthA + mouthB) * 0.5f;
            Vector3 flat = Vector3.ProjectOnPlane(team.forward, Vector3.up);
            Vector3 skyAt = spanHead + flat.normalized * 12f;
            // The highest hit that is not the chariot's own and not more than 0.5 m under the
            // floor estimate wins. With no hit, that estimate stands.
            Vector3 underSky = skyAt + Vector3.down * 42f;
            bool water;
            Vector3 aim = new Vector3(skyAt.x, FloorBelow(underSky, out water), skyAt.z);
            // Makes sure the layer masks are set before the cast.
            if (groundMask == 0) Ground(skyAt, skyAt.y);
            int n = Physics.RaycastNonAlloc(skyAt, Vector3.down, hits, 200f, groundMask, QueryTriggerInteraction.Ignore);
            float top = float.MinValue;
            for (int i = 0; i < n; i++)
                if (!Mine(hits[i].collider) && hits[i].point.y > top && hits[i].point.y > aim.y - 0.5f)
                    top = hits[i].point.y;
            if (top > float.MinValue) aim.y = top;
            SkyBolt.Spawn(mouthA, mouthB, aim);
        }

        /// <summary>A collider of the cart, the team or a wheel.</summary>
        private bool Mine(Collider c) => c.attachedRigidbody == body || c.attachedRigidbody == teamBody
            || (c.attachedRigidbody != null && System.Array.IndexOf(wheels, c.attachedRigidbody) >= 0);

        /// <summary>
        /// Ground under one point: a short cast down from just above
        /// <c>near</c>, own parts excepted, falling back to the zone system
        /// where nothing is hit.
        /// </summary>
        private float Ground(Vector3 at, float near)
        {
            if (groundMask == 0)
            {
                groundMask = LayerMask.GetMask("terrain", "static_solid", "Default", "piece");
                blockMask = LayerMask.GetMask("static_solid", "Default", "piece", "terrain");
            }
            // The cast starts 1.2 m above the point or near, whichever is higher, and reaches 8 m
            // down. No hit falls back to the zone system's ground, or to near without one.
            float start = Mathf.Max(at.y, near) + 1.2f;
            int n = Physics.RaycastNonAlloc(new Vector3(at.x, start, at.z), Vector3.down, hits, 8f, groundMask, QueryTriggerInteraction.Ignore);
            float top = float.MinValue;
            for (int i = 0; i < n; i++)
                if (!Mine(hits[i].collider) && hits[i].point.y > top)
                    top = hits[i].point.y;
            if (top > float.MinValue) return top;
            return ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(at) : near;
        }

        /// <summary>
        /// A box cast over one move: blocked by anything that is not the
        /// chariot itself, not a character and not a walkable slope.
        /// </summary>
        private bool Blocked(Vector3 p, Vector3 move, Quaternion heading)
        {
            float dist = move.magnitude;
            // Direction of the move, guarded against a zero length.
            Vector3 dir = move / Mathf.Max(0.00001f, dist);
            float s = 1.3f;
            // The box is scaled by 1.3: centred 1.37 m up and 0.47 m ahead, 1.7 m wide.
            Vector3 center = p + Vector3.up * 1.05f * s + heading * Vector3.forward * 0.36f * s;
            Vector3 half = new Vector3(0.85f, 0.4f * s, 1.06f * s);
            int n = Physics.BoxCastNonAlloc(center, half, dir, hits, heading, dist + 0.05f, blockMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                var col = hits[i].collider;
                // Skips own colliders, overlaps at the start, characters, and surfaces under about
                // 57° (normal y above 0.55).
                if (Mine(col) || hits[i].distance <= 0f || col.GetComponentInParent<Character>() != null || hits[i].normal.y > 0.55f) continue;
                return true;
            }
            return false;
        }

        // ---------------------------------------------------------------
        // Presentation
        private void Animate(float dt)
        {
            bool owner = nview.IsValid() && nview.IsOwner();
            bool air = Airborne;

            // Observers and flight turn the held wheels by hand; in the air
            // they wind down to a stop.
            if (!owner || air)
            {
                // Observers spin the held wheels at synced speed. In flight they slow at 1.5 m/s²
                // to a stop.
                wheelSpin = Mathf.MoveTowards(wheelSpin, air ? 0f : speed, (air ? 1.5f : 30f) * dt);
                // Wheel radius 0.8 m, radians to degrees.
                float spin = wheelSpin / 0.8f * 57.29578f * dt;
                for (int i = 0; i < wheels.Length; i++)
                    if (wheels[i] != null)
                    {
                        var t = wheels[i].transform;
                        t.localPosition = WheelHome(i);
                        t.localRotation = t.localRotation * Quaternion.Euler(spin, 0f, 0f);
                    }
            }
            else wheelSpin = speed;

            // Effects only within 70 m of the camera.
            var cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
            // With no camera, effects always play.
            bool near = cam == null || (cam.position - transform.position).sqrMagnitude < 70f * 70f;

            // The owner reads his own charge; everyone else reads the synced one.
            float got = owner ? (sky == Sky.Ground ? charge / ChargeTime : DashShown())
                              : (nview.IsValid() ? nview.GetZDO().GetFloat(ChargeKey, 0f) : 0f);
            // Once the light exists it keeps being updated on the ground with zero, which turns it
            // off and lets arcs fade.
            if (air || auraLight != null) Aura(near && air ? got : 0f, dt);
            if (!air && near && got > 0.05f && goats.Count > 0 && Time.time >= nextSpark)
            {
                // Sparks striking down onto a goat while the charge gathers.
                nextSpark = Time.time + UnityEngine.Random.Range(1.4f, 3.2f) * Mathf.Lerp(1.5f, 0.7f, got);
                var g = goats[UnityEngine.Random.Range(0, goats.Count)];
                Vector3 a = g.BonePoint(1, new Vector3(0f, 1.42f, 0.05f));
                Vector3 b = a + new Vector3(UnityEngine.Random.Range(-0.4f, 0.4f), UnityEngine.Random.Range(1.4f, 2f), UnityEngine.Random.Range(-0.4f, 0.4f));
                GoatBolt.Spawn(b, (a - b).normalized, (a - b).magnitude, true, false);
            }

            var driver = near ? SeatedDriver() : null;
            var eq = driver != null ? driver.GetComponent<VisEquipment>() : null;
            SalutePose(out float arm, out float headsUp, out float roar);
            // One roar per salute, 1.5 s in, and only within 400 m of the camera.
            if (roarsFired == 0 && Time.time - saluteAt >= RoarAt && Time.time - saluteAt < SaluteLength)
            {
                roarsFired = 1;
                if (cam == null || (cam.position - transform.position).sqrMagnitude < 400f * 400f) Roar();
            }
            for (int i = 0; i < goats.Count; i++)
            {
                // Salute weights go to every goat before its frame's update.
                goats[i].Call(headsUp, roar);
                goats[i].Update(dt, speed, turn, near, air);
                var rein = reins[i];
                if (rein == null) continue;
                rein.enabled = near;
                if (!near) continue;
                var g = goats[i];
                float side = -g.Side;
                // The rein runs from the driver's hand (left hand during the
                // salute) along the goat's back, through the yoke, to its head.
                Transform h = eq == null ? null
                    : g.Side < 0 || arm > 0.05f ? eq.m_leftHand : eq.m_rightHand;
                // Hand, back bones, two yoke points and head bones must fit the 9 points each rein
                // was made with.
                int k = 0;
                rein.SetPosition(k++, h != null ? h.position : transform.TransformPoint(new Vector3(g.Side * 0.2f, 1.03f, 1.07f)));
                for (int j = 0; j < GoatArt.ReinBackBones.Length; j++) rein.SetPosition(k++, g.BonePoint(GoatArt.ReinBackBones[j], GoatArt.ReinBack(j, side)));
                var fore = new Vector3(0f, 0f, ThroneArt.GoatSpots[0].z);
                rein.SetPosition(k++, team.TransformPoint(ThroneArt.ReinYoke(g.Index, 0) - fore));
                rein.SetPosition(k++, team.TransformPoint(ThroneArt.ReinYoke(g.Index, 1) - fore));
                for (int j = 0; j < GoatArt.ReinHeadBones.Length; j++) rein.SetPosition(k++, g.BonePoint(GoatArt.ReinHeadBones[j], GoatArt.ReinHead(j, side)));
            }
        }

        private Player seatedDriver;
        private float nextDriverLook;

        /// <summary>The seated driver, found by the synced rider id and still within 4 m of the seat.</summary>
        private Player SeatedDriver()
        {
            // The driver is searched for twice a second.
            if (Time.time >= nextDriverLook)
            {
                nextDriverLook = Time.time + 0.5f;
                seatedDriver = null;
                long riderId = nview != null && nview.IsValid() ? nview.GetZDO().GetLong(UserKey, 0L) : 0L;
                if (riderId != 0 && driver != null)
                    foreach (var p in Player.GetAllPlayers())
                        if (p != null && p.GetPlayerID() == riderId && p.IsAttached()) { seatedDriver = p; break; }
            }
            // Also needs the driver within 4 m of the seat.
            return seatedDriver != null && seatedDriver.IsAttached() && (seatedDriver.transform.position - driver.position).sqrMagnitude < 16f ? seatedDriver : null;
        }

        private void OnDestroy()
        {
            // Restores the rider's collisions. The team is unparented, so it is destroyed on its
            // own.
            if (rider != null) Ignore(rider, false);
            if (live && team != null) Destroy(team.gameObject);
        }
    }
}
