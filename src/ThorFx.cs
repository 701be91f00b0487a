/*
 * Drives per-player cosmetic effects for a small set of ability modes and keeps every client in
 * step through one routed RPC. Broadcast sends the player's network id and a mode number,
 * RPC_ThorFx finds that player's object, and Apply adds the component when needed before calling
 * SetMode. SetMode does the one-off work of a mode change, such as sounds, creating the dash trail
 * and tearing down effects the new mode does not use. LateUpdate then runs every frame after
 * animation and overrides body, bone and weapon transforms: it tracks the move direction, blends
 * the flight pose, follows the right-hand item and runs the spin, storm and arc effects. Once the
 * mode is Off and the pose has blended back, the component disables itself, and OnDestroy restores
 * the body's rest transform.
 */
using HarmonyLib;
using System;
using UnityEngine;

namespace LoreAccurateDemigods
{
    // Visual effects for the thunder god's abilities, applied on every client through a routed RPC:
    // - Spin: the held weapon spins about a configured axis, speeding up over MinSpinTime, with
    //   sparks and flickering arcs; a ring trail follows the mjolnir once it has spun for a second
    // - Fly / StormFly: the body lies along the move direction with a dash trail
    // - Storm: the weapon is raised, lightning strikes with a glow and the body turns once;
    //   StormFly adds random bolts around the player
    // Purely cosmetic; sounds play for the local player only. Not applied to dead characters.
    [DefaultExecutionOrder(10_000)]
    class ThorFx : MonoBehaviour
    {
        /// <summary>
        /// Mode numbers are plain ints so they can travel as the RPC's int argument; Off is also
        /// the field's default value.
        /// </summary>
        public const int Off = 0;
        public const int Spin = 1;
        public const int Fly = 2;
        public const int Storm = 3;
        public const int StormFly = 4;
        /// <summary>
        /// Storm timeline in seconds of stormTime: the arm rises from 0 to 0.35, the pose holds
        /// until 1, and the body turns from 1 to 1.4.
        /// </summary>
        public const float StormRaiseEnd = 0.35f;
        public const float StormSwingStart = 1f;
        public const float StormTotal = 1.4f;

        const string RpcName = "LAD_ThorFx";
        /// <summary>
        /// Size of the storm bolt pool and the vertex count of each bolt line.
        /// </summary>
        const int StormBolts = 5;
        const int BoltPoints = 9;
        const int MaxArcs = 4;
        const int ArcPoints = 7;
        /// <summary>
        /// poseWeight moves by deltaTime / 0.25 per frame, so a full blend in or out takes a
        /// quarter second.
        /// </summary>
        const float PoseBlendTime = 0.25f;
        /// <summary>
        /// The flight pose rotates the body about a point 1 m above the visual's origin rather than
        /// about its feet.
        /// </summary>
        const float BodyPivotHeight = 1.0f;

        /// <summary>
        /// Replicated bool on the player's ZDO; this class only reads it, in IsSpinning.
        /// </summary>
        public static readonly int SpinKey = "opt_thor_spin".GetStableHashCode();
        /// <summary>
        /// Harmony field accessors read private VisEquipment fields by name: the hash identifies
        /// the right-hand item, and the instance is its spawned GameObject.
        /// </summary>
        static readonly AccessTools.FieldRef<VisEquipment, int> rightItemHash =
            AccessTools.FieldRefAccess<VisEquipment, int>("m_currentRightItemHash");
        static readonly AccessTools.FieldRef<VisEquipment, GameObject> rightItemInstance =
            AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_rightItemInstance");

        // whether the item in the right hand is one of the mjolnir variants
        bool HoldsMjolnir()
        {
            // A missing VisEquipment is treated as hash 0 and compared like any other value.
            int hash = vis != null ? rightItemHash(vis) : 0;
            return hash == GodItems.MjolnirHash || hash == GodItems.WholeMjolnirHash;
        }

        Player player;
        VisEquipment vis;
        /// <summary>
        /// The visual transform and the rest local pose captured in Awake; UpdatePose and OnDestroy
        /// write this pose back.
        /// </summary>
        Transform visual;
        Vector3 visualPosition;
        Quaternion visualRotation;
        /// <summary>
        /// Humanoid bones, left null on non-human rigs; AimBone and the head code skip nulls.
        /// </summary>
        Transform rightArm, rightForeArm, rightHand, leftArm, leftForeArm, leftHand, head;

        int mode;
        bool Flying => mode == Fly || mode == StormFly;
        /// <summary>
        /// Seconds spent in Spin since it was entered; this feeds the charge and the ring trail
        /// delay.
        /// </summary>
        float spinTime;
        /// <summary>
        /// Current spin angle in degrees, kept in [0, 360) by the modulo in LateUpdate.
        /// </summary>
        float angle;
        /// <summary>
        /// Flight pose blend from 0 (rest) to 1 (fully stretched out).
        /// </summary>
        float poseWeight;
        /// <summary>
        /// Position from the previous frame and the smoothed world direction derived from it.
        /// </summary>
        Vector3 lastPosition;
        Vector3 moveDir;

        /// <summary>
        /// Right-hand item instance being driven, its rest local rotation, and its head point in
        /// its own local space.
        /// </summary>
        GameObject weapon;
        Quaternion weaponRotation;
        Vector3 weaponHeadLocal;
        /// <summary>
        /// Persistent spark parented to the weapon head; it lives across active modes until
        /// StopSparks.
        /// </summary>
        GameObject spark;

        TrailRenderer spinTrail;
        const float SpinTrailDelay = 1f;

        /// <summary>
        /// Set once the full-charge burst has fired in the current Spin, so it plays only once per
        /// spin.
        /// </summary>
        bool charged;
        /// <summary>
        /// Dash trail object, kept only while flying.
        /// </summary>
        GameObject trail;
        float stormTime;
        /// <summary>
        /// Keeps the storm strike to one per entry into Storm.
        /// </summary>
        bool stormStruck;
        Light glow;

        /// <summary>
        /// Time.time at which the next storm bolt may be emitted.
        /// </summary>
        float nextBolt;
        /// <summary>
        /// Line pools, filled lazily on first use and reused afterwards.
        /// </summary>
        readonly Arc[] arcs = new Arc[MaxArcs];
        readonly LineRenderer[] bolts = new LineRenderer[StormBolts];
        /// <summary>
        /// Remaining visible seconds for each bolt slot.
        /// </summary>
        readonly float[] boltLife = new float[StormBolts];

        /// <summary>
        /// One flickering arc: its start is stored in weapon space so it follows the weapon, while
        /// direction and length stay fixed in world space until Life runs out and they are rolled
        /// again.
        /// </summary>
        class Arc
        {
            public LineRenderer Line;
            public Vector3 StartLocal;
            public Vector3 Dir;
            public float Length;
            public float Life;
        }

        public static bool IsSpinning(Player player)
        {
            // Returns false when the player is null or its network view is missing or invalid.
            var nview = player != null ? KvasirDisguise.nview(player) : null;
            return nview != null && nview.IsValid() && nview.GetZDO().GetBool(SpinKey);
        }

        public static void RegisterRpc()
        {
            // The ?. skips registration when the routed RPC system does not exist yet; broadcasts
            // arriving before registration have no handler.
            ZRoutedRpc.instance?.Register<ZDOID, int>(RpcName, RPC_ThorFx);
        }

        // every client applies the mode to the player's ThorFx
        public static void Broadcast(Player player, int mode)
        {
            // When there is no routed RPC system or the player has no network id, the mode is
            // applied locally only, so the effects still show.
            if (ZRoutedRpc.instance != null && player.GetZDOID() != ZDOID.None)
                ZRoutedRpc.instance.InvokeRoutedRPC(0, RpcName, player.GetZDOID(), mode);
            else
                Apply(player, mode);
        }

        static void RPC_ThorFx(long sender, ZDOID playerId, int mode)
        {
            // A headless process has nothing to render, so it ignores the message.
            if (Plugin.Headless)
                return;
            // The player may not be loaded on this client; in that case the message is dropped.
            var go = ZNetScene.instance?.FindInstance(playerId);
            if (go != null && go.TryGetComponent<Player>(out var player))
                Apply(player, mode);
        }

        static void Apply(Player player, int mode)
        {
            // The component is added on demand, but an Off for a player without one does nothing,
            // so no idle component is created.
            var fx = player.GetComponent<ThorFx>();
            if (fx == null)
            {
                if (mode == Off)
                    return;
                fx = player.gameObject.AddComponent<ThorFx>();
            }
            fx.SetMode(mode);
        }

        void Awake()
        {
            // References are taken once here; the component assumes a Player on the same object.
            player = GetComponent<Player>();
            vis = GetComponent<VisEquipment>();
            var go = player.GetVisual();
            visual = go != null ? go.transform : null;
            if (visual != null)
            {
                visualPosition = visual.localPosition;
                visualRotation = visual.localRotation;
                var animator = visual.GetComponentInChildren<Animator>();
                if (animator != null && animator.isHuman)
                {
                    rightArm = animator.GetBoneTransform(HumanBodyBones.RightUpperArm);
                    rightForeArm = animator.GetBoneTransform(HumanBodyBones.RightLowerArm);
                    rightHand = animator.GetBoneTransform(HumanBodyBones.RightHand);
                    leftArm = animator.GetBoneTransform(HumanBodyBones.LeftUpperArm);
                    leftForeArm = animator.GetBoneTransform(HumanBodyBones.LeftLowerArm);
                    leftHand = animator.GetBoneTransform(HumanBodyBones.LeftHand);
                    head = animator.GetBoneTransform(HumanBodyBones.Head);
                }
            }
            // Seeds movement tracking so the first frame's velocity is not measured from the
            // origin.
            lastPosition = transform.position;
            moveDir = transform.forward;
        }

        void SetMode(int next)
        {
            // Repeating the current mode changes nothing, so a resent message does not restart
            // sounds or timers.
            if (next == mode)
                return;
            if (!enabled)
            {
                enabled = true;
                // A disabled component's lastPosition is stale, so it is reset to keep the next
                // velocity sample from looking like a jump.
                lastPosition = transform.position;
            }
            if (next == Spin)
            {
                spinTime = 0f;
                charged = false;
                PlaySound(NorseDemigods.Resources.SfxLightningStart);
            }
            else if (next == Fly || next == StormFly)
            {
                PlaySound(NorseDemigods.Resources.SfxWoosh5);
                // The dash trail survives a switch between Fly and StormFly and is only created
                // when missing.
                if (trail == null)
                    trail = NorseDemigods.Helper.SpawnGameObject(NorseDemigods.Resources.FxDashTrailBlueSmallOffline, transform);
                // Flight starts facing the look direction until measured velocity takes over in
                // UpdateMoveDir.
                moveDir = player.GetLookDir();
            }
            else if (next == Storm)
            {
                stormTime = 0f;
                stormStruck = false;
            }
            // Each cleanup runs for every mode that does not use that effect; for example, Fly to
            // Storm destroys the trail, restores the weapon and ends the ring trail, while Storm
            // to StormFly keeps the glow.
            if (next != Fly && next != StormFly && trail != null)
            {
                Destroy(trail);
                trail = null;
            }
            if (next != Spin)
            {
                ResetWeapon();
                EndSpinTrail();
            }
            if (next != Storm && next != StormFly)
                StopStorm();
            // Sparks and arcs are shared by all active modes and are removed only on Off.
            if (next == Off)
                StopSparks();
            mode = next;
        }

        void LateUpdate()
        {
            // A missing or dead player forces Off, which tears down every effect.
            if (player == null || player.IsDead())
                SetMode(Off);
            // These run even in Off, so the flight pose can blend back to rest before the
            // component disables itself.
            UpdateMoveDir();
            UpdatePose();

            if (mode == Off)
            {
                if (poseWeight <= 0f)
                    enabled = false;
                return;
            }

            // On a weapon swap, the old weapon gets its rest rotation back, its spark is dropped,
            // and the new weapon's rest rotation and head point are captured.
            var item = vis != null ? rightItemInstance(vis) : null;
            if (item != weapon)
            {
                ResetWeapon();
                StopSparks();
                weapon = item;
                if (weapon != null)
                {
                    weaponRotation = weapon.transform.localRotation;
                    weaponHeadLocal = FindWeaponHead(weapon.transform);
                }
            }
            // Without a weapon only the pose work above applies.
            if (weapon == null)
                return;

            if (mode == Spin)
                spinTime += Time.deltaTime;
            if (mode == Storm)
                UpdateStormCharge();
            if (mode == StormFly)
                UpdateStormBolts();
            // Flight and Storm count as fully charged; Spin charges over MinSpinTime, whose
            // divisor is kept at least 0.1. Example: MinSpinTime 2 and spinTime 1 give 0.5.
            float charge = Flying || mode == Storm ? 1f : Mathf.Clamp01(spinTime / Mathf.Max(0.1f, Plugin.MinSpinTime.Value));

            // The spark is recreated whenever it is missing, for instance after a weapon swap
            // cleared it.
            if (spark == null)
                StartSpark();
            if (mode == Spin && charge >= 1f && !charged)
            {
                charged = true;
                PlaySound(NorseDemigods.Resources.SfxLightningStart);
                Bolt(1.2f);
            }
            if (mode == Spin)
            {
                // Squaring the charge eases the speed in. Example: charge 0.5 gives 0.25, lerped
                // to 0.325 of MaxSpinSpeed, so a max of 720 gives 234 degrees per second.
                float speed = Plugin.MaxSpinSpeed.Value * Mathf.Lerp(0.1f, 1f, charge * charge);
                angle = (angle + speed * Time.deltaTime) % 360f;
                // spin about the configured axis, taken in the player's space
                var axis = transform.TransformDirection(Plugin.SpinAxis.Value);
                // The rest rotation is rebuilt from the parent each frame so hand animation
                // carries through, and the spin is applied on top in world space.
                var rest = weapon.transform.parent.rotation * weaponRotation;
                weapon.transform.rotation = Quaternion.AngleAxis(angle, axis) * rest;
                // The ring trail starts after one second of spinning and only for a mjolnir.
                if (spinTime >= SpinTrailDelay && HoldsMjolnir())
                    UpdateSpinTrail(speed);
            }
            UpdateArcs(charge);
        }


        // short flickering arcs around the weapon head: more, longer and wider as the charge builds
        void UpdateArcs(float charge)
        {
            // Arc lines need the shared line material; without it no arcs are drawn.
            if (Combat.LineMaterial == null)
                return;
            // Active arcs grow from 1 to MaxArcs with charge: 0 gives 1, 0.5 gives 1 + floor(1.5)
            // = 2, 1 gives 4. The small epsilon lifts products that land just under a whole step.
            int active = 1 + Mathf.FloorToInt(charge * (MaxArcs - 1) + 0.0001f);
            for (int i = 0; i < MaxArcs; i++)
            {
                var arc = arcs[i];
                if (arc == null)
                {
                    arcs[i] = arc = new Arc { Line = Combat.CreateLine(transform, "arc", ArcPoints) };
                    arc.Line.startColor = new Color(0.85f, 0.95f, 1f, 1f);
                    arc.Line.endColor = new Color(0.35f, 0.6f, 1f, 0f);
                }
                // Arcs beyond the active count are hidden but keep their state.
                bool show = i < active;
                arc.Line.enabled = show;
                if (!show)
                    continue;

                arc.Life -= Time.deltaTime;
                // Each arc is rolled again every 0.05 to 0.14 seconds. Example: ArcLength 0.5, a
                // random factor of 0.8 and charge 1 give a length of 0.5 × 0.8 × 1.3 = 0.52.
                if (arc.Life <= 0f)
                {
                    arc.Life = UnityEngine.Random.Range(0.05f, 0.14f);
                    arc.StartLocal = weaponHeadLocal + UnityEngine.Random.insideUnitSphere * 0.06f;
                    arc.Dir = UnityEngine.Random.onUnitSphere;
                    arc.Length = Plugin.ArcLength.Value * UnityEngine.Random.Range(0.5f, 1f) * Mathf.Lerp(0.6f, 1.3f, charge);
                    float width = Plugin.ArcWidth.Value * Mathf.Lerp(0.7f, 1.2f, charge);
                    arc.Line.startWidth = width;
                    // The line tapers to a fifth of its start width.
                    arc.Line.endWidth = width * 0.2f;
                }

                // The start is re-read from the weapon every frame, so the arc stays attached to
                // the spinning head.
                Vector3 start = weapon.transform.TransformPoint(arc.StartLocal);
                Vector3 end = start + arc.Dir * arc.Length;
                // bolt kinks: the inner points are jittered off the chord
                Vector3 side = Vector3.Cross(arc.Dir, UnityEngine.Random.onUnitSphere).normalized;
                // Dir and side are unit vectors at right angles, so side2 is a third unit axis
                // perpendicular to both; the jitter spans that plane.
                Vector3 side2 = Vector3.Cross(arc.Dir, side);
                for (int j = 0; j < ArcPoints; j++)
                {
                    float t = j / (float)(ArcPoints - 1);
                    Vector3 p = Vector3.Lerp(start, end, t);
                    if (j > 0 && j < ArcPoints - 1)
                    {
                        // The jitter is rolled again every frame, up to 18 percent of the arc
                        // length, while both end points stay fixed.
                        float amp = arc.Length * 0.18f;
                        p += side * UnityEngine.Random.Range(-amp, amp) + side2 * UnityEngine.Random.Range(-amp, amp);
                    }
                    arc.Line.SetPosition(j, p);
                }
            }
        }

        void PlaySound(AudioClip clip)
        {
            // Effects run on every client, but sounds play only for the player who owns the
            // effect.
            if (player == Player.m_localPlayer)
                NorseDemigods.Helper.PlaySoundEffect(clip, transform);
        }

        void HideArcs()
        {
            foreach (var arc in arcs)
                if (arc != null)
                    arc.Line.enabled = false;
        }

        void UpdateMoveDir()
        {
            float dt = Time.deltaTime;
            if (dt > 0f)
            {
                // Velocity comes from this frame's displacement. Only speeds above 2 m/s (squared
                // above 4) steer moveDir, so standing still or slow drifting keeps the last
                // direction.
                var velocity = (transform.position - lastPosition) / dt;
                if (velocity.sqrMagnitude > 4f)
                    moveDir = Vector3.Slerp(moveDir, velocity.normalized, 10f * dt).normalized;
            }
            lastPosition = transform.position;
        }

        // storm charge: the arm raises the weapon upwards until StormRaiseEnd, where the lightning
        // strikes and a flickering glow appears; from StormSwingStart to StormTotal the body turns once
        void UpdateStormCharge()
        {
            stormTime += Time.deltaTime;
            Vector3 raised = Vector3.up;

            if (stormTime < StormSwingStart)
            {
                // SmoothStep clamps, so t reaches 1 at 0.35 s and stays there; the raised pose is
                // written again every frame because animation overwrites the bones.
                float t = Mathf.SmoothStep(0f, 1f, stormTime / StormRaiseEnd);
                AimBone(rightArm, rightForeArm, raised + transform.right * 0.1f, t);
                AimBone(rightForeArm, rightHand, raised, t);
                AimBone(leftArm, leftForeArm, -raised + transform.right * -0.3f, t * 0.5f);
                if (head != null)
                {
                    // The head turns halfway from its forward toward straight up.
                    var rot = Quaternion.FromToRotation(head.forward, Vector3.Slerp(head.forward, raised, 0.5f));
                    head.rotation = Quaternion.Slerp(Quaternion.identity, rot, t) * head.rotation;
                }
                if (weapon != null)
                {
                    // The grip-to-head vector is rotated to point up, so the weapon is held aloft.
                    var dir = weapon.transform.TransformPoint(weaponHeadLocal) - weapon.transform.position;
                    if (dir.sqrMagnitude > 1e-4f)
                        weapon.transform.rotation = Quaternion.Slerp(Quaternion.identity,
                            Quaternion.FromToRotation(dir, raised), t) * weapon.transform.rotation;
                }
            }
            // the whole body turns once about the vertical axis with the right arm held out
            else if (visual != null)
            {
                // Example: stormTime 1.2 gives 0.2 / 0.4 = 0.5, and SmoothStep of that is 0.5, so
                // the body has turned 180 degrees. From 1.4 on, the full 360 degrees equals the
                // rest rotation.
                float spin = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((stormTime - StormSwingStart) / (StormTotal - StormSwingStart)));
                visual.localRotation = Quaternion.AngleAxis(360f * spin, Vector3.up) * visualRotation;
                AimBone(rightArm, rightForeArm, visual.right, 1f);
                AimBone(rightForeArm, rightHand, visual.right + visual.forward * 0.3f, 1f);
            }

            // The strike fires on the first frame at or after StormRaiseEnd.
            if (!stormStruck && stormTime >= StormRaiseEnd)
            {
                stormStruck = true;
                IncineratorStrike();
                Bolt(3f);
                if (glow == null)
                {
                    // The glow sits 1.2 m above the player's origin and lasts until StopStorm;
                    // StormFly keeps using it when it already exists.
                    var go = new GameObject("thor_storm_glow");
                    go.transform.SetParent(transform, false);
                    go.transform.localPosition = Vector3.up * 1.2f;
                    glow = go.AddComponent<Light>();
                    glow.type = LightType.Point;
                    glow.color = new Color(0.6f, 0.8f, 1f);
                    glow.range = 6f;
                    glow.shadows = LightShadows.None;
                }
            }
            // The intensity is rolled every frame between 1.7 and 3.3, which makes it flicker.
            if (glow != null)
                glow.intensity = 2.5f + UnityEngine.Random.Range(-0.8f, 0.8f);
            // random extra sparks after the strike
            if (stormStruck && UnityEngine.Random.value < 0.25f)
                Bolt(1.4f);
        }

        // spawns the incinerator's lightning effect as a local visual only:
        // no network object is created and its damage areas are removed
        void IncineratorStrike()
        {
            var prefab = ZNetScene.instance?.GetPrefab("incinerator");
            var comp = prefab != null ? prefab.GetComponent<Incinerator>() : null;
            if (comp == null || comp.m_lightingAOEs == null)
                return;
            // The flag is raised only around Instantiate, so network views in the copy do not
            // initialise; it is cleared right after.
            ZNetView.m_forceDisableInit = true;
            var go = UnityEngine.Object.Instantiate(comp.m_lightingAOEs, transform.position, transform.rotation);
            ZNetView.m_forceDisableInit = false;
            // The damage components are removed at once, within this call, so none of their
            // updates run.
            foreach (var aoe in go.GetComponentsInChildren<Aoe>(true))
                UnityEngine.Object.DestroyImmediate(aoe);
            // The visual copy removes itself after 4 seconds.
            UnityEngine.Object.Destroy(go, 4f);
        }

        // random jagged bolts from the player's centre out to points around it:
        // a new one every 0.06 seconds, each shown for a moment
        void UpdateStormBolts()
        {
            if (Combat.LineMaterial == null)
                return;
            // StormFly does not create a glow; it only flickers one that Storm left behind, more
            // strongly, from 2 to 4.
            if (glow != null)
                glow.intensity = 3f + UnityEngine.Random.Range(-1f, 1f);
            var center = player.GetCenterPoint();
            // Every slot's lifetime counts down each frame, and a slot whose time is up is hidden.
            for (int i = 0; i < StormBolts; i++)
            {
                if (bolts[i] == null)
                {
                    bolts[i] = Combat.CreateLine(transform, "storm_bolt", BoltPoints);
                    bolts[i].startColor = new Color(0.95f, 0.98f, 1f, 1f);
                    bolts[i].endColor = new Color(0.4f, 0.65f, 1f, 0.6f);
                    bolts[i].startWidth = 0.08f;
                    bolts[i].endWidth = 0.02f;
                    bolts[i].enabled = false;
                }
                boltLife[i] -= Time.deltaTime;
                if (boltLife[i] <= 0f)
                    bolts[i].enabled = false;
            }

            // At most one new bolt per 0.06 seconds, and never more than one per frame.
            if (Time.time < nextBolt)
                return;
            nextBolt = Time.time + 0.06f;
            // A random slot may overwrite a bolt that is still visible.
            int slot = UnityEngine.Random.Range(0, StormBolts);
            Vector3 dir = UnityEngine.Random.onUnitSphere;
            // Capping y at 0.3 keeps bolts from shooting steeply upward. Their length runs from 3
            // m up to StormBoltRadius.
            dir.y = Mathf.Min(dir.y, 0.3f);
            Vector3 end = center + dir.normalized * UnityEngine.Random.Range(3f, Plugin.StormBoltRadius.Value);

            Vector3 side = Vector3.Cross(dir, Vector3.up).normalized;
            Vector3 side2 = Vector3.Cross(dir, side);
            float length = Vector3.Distance(center, end);
            for (int i = 0; i < BoltPoints; i++)
            {
                float t = i / (float)(BoltPoints - 1);
                Vector3 p = Vector3.Lerp(center, end, t);
                if (i > 0 && i < BoltPoints - 1)
                {
                    // Inner points are offset by up to 8 percent of the length, for example ±0.48
                    // m on a 6 m bolt.
                    float amp = length * 0.08f;
                    p += side * UnityEngine.Random.Range(-amp, amp) + side2 * UnityEngine.Random.Range(-amp, amp);
                }
                bolts[slot].SetPosition(i, p);
            }
            bolts[slot].enabled = true;
            boltLife[slot] = UnityEngine.Random.Range(0.06f, 0.12f);
        }

        void StopStorm()
        {
            // The glow is destroyed, but bolt lines are only hidden, so the pool can be reused.
            if (glow != null)
            {
                Destroy(glow.gameObject);
                glow = null;
            }
            foreach (var bolt in bolts)
                if (bolt != null)
                    bolt.enabled = false;
        }

        // body pose blending: stand upright when idle and face-down stretched out in flight
        void UpdatePose()
        {
            float target = Flying ? 1f : 0f;
            // Example: at 60 fps each frame moves the weight by about 0.067 toward the target.
            poseWeight = Mathf.MoveTowards(poseWeight, target, Time.deltaTime / PoseBlendTime);

            if (visual == null)
                return;
            // At zero weight the rest pose is written back every frame. UpdatePose runs before the
            // mode handlers, so the storm turn is applied on top of this reset.
            if (poseWeight <= 0f)
            {
                visual.localPosition = visualPosition;
                visual.localRotation = visualRotation;
                return;
            }

            // flip the local up axis over to the move direction, keeping the player's yaw
            var worldTarget = Quaternion.FromToRotation(transform.up, moveDir) * transform.rotation;
            // The target is taken into the player's local space and blended from the rest rotation
            // by poseWeight.
            var rotation = Quaternion.Slerp(visualRotation, Quaternion.Inverse(transform.rotation) * worldTarget, poseWeight);
            var pivot = Vector3.up * BodyPivotHeight;
            visual.localRotation = rotation;
            // Offsets the position so the point BodyPivotHeight above the origin stays put while
            // the body rotates; at the rest rotation the offset is zero.
            visual.localPosition = visualPosition + pivot - rotation * (Quaternion.Inverse(visualRotation) * pivot);

            // The right arm reaches along the flight direction and the left arm trails behind it,
            // both weighted by the blend.
            AimBone(rightArm, rightForeArm, moveDir, poseWeight);
            AimBone(rightForeArm, rightHand, moveDir, poseWeight);
            AimBone(leftArm, leftForeArm, -moveDir, poseWeight);
            AimBone(leftForeArm, leftHand, -moveDir, poseWeight);
            if (head != null)
            {
                var from = visual.forward;
                var rot = Quaternion.FromToRotation(from, Vector3.Slerp(from, moveDir, 0.6f));
                head.rotation = Quaternion.Slerp(Quaternion.identity, rot, poseWeight) * head.rotation;
            }
            // point the weapon tip along the move direction while flying
            if (Flying && weapon != null)
            {
                // The weapon tip is aligned fully to moveDir, not weighted by the blend.
                var dir = weapon.transform.TransformPoint(weaponHeadLocal) - weapon.transform.position;
                if (dir.sqrMagnitude > 1e-4f)
                    weapon.transform.rotation = Quaternion.FromToRotation(dir, moveDir) * weapon.transform.rotation;
            }
        }

        /// <summary>
        /// Rotates a bone in world space by the given fraction of the turn that points its
        /// bone-to-child vector along dir. It does nothing for missing bones, zero weight or
        /// coincident joints.
        /// </summary>
        static void AimBone(Transform bone, Transform child, Vector3 dir, float weight)
        {
            if (bone == null || child == null || weight <= 0f)
                return;
            var from = child.position - bone.position;
            if (from.sqrMagnitude < 1e-4f)
                return;
            var rot = Quaternion.FromToRotation(from, dir);
            bone.rotation = Quaternion.Slerp(Quaternion.identity, rot, weight) * bone.rotation;
        }

        // the weapon's head position in its local space: the centre of the shape piece,
        // or a volume-weighted mesh centre fallback for weapons without one
        static Vector3 FindWeaponHead(Transform weapon)
        {
            // When the shape piece yields no head point, a mesh-based estimate is used instead.
            var headed = MjolnirModel.HeadIn(weapon);
            if (headed != null)
                return headed.Value;
            var sum = Vector3.zero;
            float weight = 0f;
            foreach (var filter in weapon.GetComponentsInChildren<MeshFilter>())
            {
                if (filter.sharedMesh == null)
                    continue;
                var bounds = filter.sharedMesh.bounds;
                var local = weapon.InverseTransformPoint(filter.transform.TransformPoint(bounds.center));
                // The 1e-4 lets flat meshes with zero volume still count. Example: volumes 1 and 3
                // at local x 0 and 1 give x = 0.75.
                float volume = bounds.size.x * bounds.size.y * bounds.size.z + 1e-4f;
                sum += local * volume;
                weight += volume;
            }
            // A weapon with no meshes falls back to its local up.
            return weight > 0f ? sum / weight : Vector3.up;
        }

        static GameObject SparkPrefab()
        {
            // The prefabs are built on first need; the result can still be null, which callers
            // check.
            if (NorseDemigods.Cache.FxLightningWithoutSoundOffline == null)
                NorseDemigods.Controllers.LightningEffect.CreatePrefabs();
            return NorseDemigods.Cache.FxLightningWithoutSoundOffline;
        }

        void StartSpark()
        {
            var prefab = SparkPrefab();
            if (prefab == null)
                return;
            // The spark is parented to the weapon at the head point, so it follows the weapon and
            // goes away with it.
            spark = Instantiate(prefab, weapon.transform);
            spark.transform.localPosition = weaponHeadLocal;
            spark.transform.localScale = Vector3.one * Plugin.SparkScale.Value;
        }

        // a one-shot spark burst around the weapon at the given size multiplier
        void Bolt(float size)
        {
            var prefab = SparkPrefab();
            if (prefab == null || weapon == null)
                return;
            // The burst is placed in world space and not parented, so it stays where it was
            // emitted.
            var bolt = Instantiate(prefab, weapon.transform.TransformPoint(weaponHeadLocal), UnityEngine.Random.rotation);
            bolt.transform.localScale = Vector3.one * Plugin.SparkScale.Value * size;
            // The burst is destroyed after 0.35 seconds.
            Destroy(bolt, 0.35f);
        }

        void StopSparks()
        {
            if (spark != null)
            {
                Destroy(spark);
                spark = null;
            }
            HideArcs();
        }

        // a fading ring trail that follows the weapon head while it spins
        void UpdateSpinTrail(float degreesPerSecond)
        {
            if (Combat.LineMaterial == null)
                return;
            if (spinTrail == null)
            {
                // The ring object is not parented; it is moved to the weapon head every frame.
                var go = new GameObject("thor_spin_ring");
                spinTrail = go.AddComponent<TrailRenderer>();
                spinTrail.sharedMaterial = Combat.LineMaterial;
                spinTrail.startWidth = 0.22f;
                spinTrail.endWidth = 0.02f;
                spinTrail.minVertexDistance = 0.05f;
                spinTrail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                spinTrail.receiveShadows = false;
                var gradient = new Gradient();
                gradient.SetKeys(
                    new[]
                    {
                        new GradientColorKey(new Color(0.8f, 0.92f, 1f), 0f),
                        new GradientColorKey(new Color(0.35f, 0.6f, 1f), 0.5f),
                        new GradientColorKey(new Color(0.2f, 0.4f, 1f), 1f)
                    },
                    new[]
                    {
                        new GradientAlphaKey(0.75f, 0f),
                        new GradientAlphaKey(0.45f, 0.6f),
                        new GradientAlphaKey(0f, 1f)
                    });
                spinTrail.colorGradient = gradient;
                // It is placed at the head and cleared before its first frame, so no segment
                // stretches in from the origin.
                go.transform.position = weapon.transform.TransformPoint(weaponHeadLocal);
                spinTrail.Clear();
            }
            // roughly one full rotation of lifetime at the current speed
            spinTrail.time = Mathf.Clamp(360f / Mathf.Max(1f, degreesPerSecond), 0.12f, 0.7f);
            spinTrail.transform.position = weapon.transform.TransformPoint(weaponHeadLocal);
        }

        void EndSpinTrail()
        {
            if (spinTrail != null)
            {
                // Emission stops and the object is destroyed only after its remaining segments
                // have faded.
                spinTrail.emitting = false;
                Destroy(spinTrail.gameObject, spinTrail.time + 0.1f);
                spinTrail = null;
            }
        }

        void ResetWeapon()
        {
            if (weapon != null)
                weapon.transform.localRotation = weaponRotation;
            // The angle is cleared so the next spin starts from the rest orientation.
            angle = 0f;
        }

        void OnDestroy()
        {
            // All spawned effects are torn down, and the body's rest transform is restored so it
            // does not stay posed.
            EndSpinTrail();
            StopSparks();
            StopStorm();
            if (trail != null)
                Destroy(trail);
            if (visual != null)
            {
                visual.localPosition = visualPosition;
                visual.localRotation = visualRotation;
            }
        }
    }
}
