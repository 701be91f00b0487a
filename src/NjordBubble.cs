/*
 * Runs Njord's ridden water bubble for the local player as a static state machine. A Harmony
 * postfix on the water sphere's Execute stores it as pending, and the Player.Update postfix starts
 * the ride in Begin once the key has been held long enough. After that, Update handles timers,
 * costs and held targets each frame, and FixedUpdate places the player's rigidbody at the bubble
 * every physics step. Controls turns movement and button presses into moves, and only accepts
 * stab, slam and grab while hovering. A damage prefix sends hits into the bubble's own health. End
 * releases grips, restores the camera and starts the cooldown, and an RPC lets a grabbed friendly
 * player follow the holder on that player's own client.
 */
using HarmonyLib;
using NorseDemigods.Abilities;
using NorseDemigods;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Resources = NorseDemigods.Resources;

namespace LoreAccurateDemigods
{
    /// <summary>
    /// Njord's water sphere turned into a bubble he rides: it hovers over land and sea, stabs,
    /// slams and grabs, pays for itself in energy, stamina and then health, soaks the hits he
    /// takes with its own health, and bursts after a few seconds over water.
    /// </summary>
    internal static class NjordBubble
    {
        /// <summary>
        /// Also sets how far ahead walls are checked in FixedUpdate: Radius × 0.4 = 1.28 m beyond
        /// the next step.
        /// </summary>
        public const float Radius = 3.2f;
        /// <summary>
        /// The bubble's center sits this far above the player's feet, and FixedUpdate puts the feet
        /// at center minus this offset.
        /// </summary>
        public const float BodyOffset = 1.1f;
        public const float StabDelay = 0.45f;
        /// <summary>
        /// Seconds the sphere key must stay held after Execute before Begin runs.
        /// </summary>
        private const float HoldTime = 0.7f;
        public const float RiseTime = 1.8f;
        /// <summary>
        /// Hover height above the higher of ground and sea; over water FixedUpdate lowers it toward
        /// 2.24 as waterTime grows.
        /// </summary>
        private const float Height = 5.5f;
        private const float MoveSpeed = 6.4f;
        private const float CameraDistance = 16f;
        private const float StabRange = 16f;
        private const float StabCooldown = 1.3f;
        private const float SlamLift = 6f;
        private const float SlamChargeTime = 1.8f;
        private const float SlamDropSpeed = 45f;
        private const float SlamRadius = 9f;
        private const float SlamCooldown = 7f;
        private const float GrabTime = 4f;
        public const int MaxGrips = 4;
        /// <summary>
        /// Each extra grip pushes the release time to at least now + 2.5 s and never pulls it
        /// earlier.
        /// </summary>
        private const float GrabExtraTime = 2.5f;
        private const float GrabInterval = 0.25f;
        /// <summary>
        /// HoldGap is the angle in degrees between bunched grips, and SpreadArc is shared out among
        /// them once they fan out.
        /// </summary>
        private const float HoldGap = 28f;
        private const float SpreadArc = 200f;
        private const float SpreadReach = 3.5f;
        private const float SpreadLift = 2.5f;
        /// <summary>
        /// The fan opens between 1.4 s and 0.35 s of remaining hold time.
        /// </summary>
        private const float SpreadStart = 1.4f;
        private const float SpreadEnd = 0.35f;
        /// <summary>
        /// Speed is divided by 1 + 1.3 × (grips − 1). With four grips that is 6.4 / 4.9 ≈ 1.31 m/s.
        /// </summary>
        private const float CarryDrag = 1.3f;
        private const float GrabRange = 24f;
        /// <summary>
        /// Applied as GrabCooldown − GrabTime after a release, so the next first grab waits 4 s
        /// from the moment of release.
        /// </summary>
        private const float GrabCooldown = 8f;
        private const float GrabMaxHeight = 2.6f;
        private const float GrabMaxRadius = 1.2f;
        private const float WaterBurstTime = 5f;
        /// <summary>
        /// Stamina and health costs are per second and are scaled by the frame time in Pay.
        /// </summary>
        private const float StaminaCost = 10f;
        private const float HealthCost = 15f;
        /// <summary>
        /// The bubble's own health and armor, each raised by 1 per demigod level.
        /// </summary>
        private const float BaseHealth = 130f;
        private const float BaseArmor = 40f;
        private const float ArmorPerLevel = 1f;
        private const float HealthPerLevel = 1f;
        private const float HurtFxInterval = 0.15f;
        private const string CarryRpc = "LAD_BubbleCarry";
        /// <summary>
        /// Seconds after End before the bubble can be raised again.
        /// </summary>
        public const float Cooldown = 300f;

        /// <summary>
        /// Order of phases: Rise → Hover, then Hover → SlamRise → SlamDrop → Hover for a slam. None
        /// means no ride.
        /// </summary>
        private enum Phase
        {
            None,
            Rise,
            Hover,
            SlamRise,
            SlamDrop
        }

        /// <summary>
        /// All ride state is static and belongs to the local player only; Begin resets it and the
        /// OnDestroy patch clears it.
        /// </summary>
        private static Phase phase;
        private static float phaseStart;
        /// <summary>
        /// The sphere whose Execute fired while idle, waiting for the hold time; cleared when the
        /// key is released or Begin runs.
        /// </summary>
        private static AbilityWaterSphere pending;
        private static float pendingTime;
        private static AbilityWaterSphere ability;
        private static Vector3 center;
        private static Vector3 riseFrom;
        private static Vector3 move;
        private static float lift;
        /// <summary>
        /// 0 pays in energy, 1 in stamina, 2 in health. The stage only moves forward during a ride.
        /// </summary>
        private static int costStage;
        /// <summary>
        /// Counts down to the next energy charge: the first after 2.8 s, then one every 1 s.
        /// </summary>
        private static float energyTimer;
        private static bool overWater;
        /// <summary>
        /// Grows by the frame time over water and shrinks at the same rate over land, with a floor
        /// of zero.
        /// </summary>
        private static float waterTime;
        private static float nextStab;
        private static float nextSlam;
        private static float nextGrab;
        private static bool stabbing;
        private static float stabAt;
        private static Vector3 stabPoint;
        private static float grabEnd;
        private static float nextExtraGrab;
        /// <summary>
        /// Set on this client when another player's bubble grabs it; FixedCarried then moves this
        /// player.
        /// </summary>
        private static Player carrier;
        private static float carryStart;
        /// <summary>
        /// Built on first use in FixedUpdate, because zero means not yet set.
        /// </summary>
        private static int wallMask;
        private static float health;
        private static float maxHealth;
        private static float nextHurtFx;
        private static float ready;
        /// <summary>
        /// A value of zero means no camera settings are saved, so RestoreCamera does nothing.
        /// </summary>
        private static float savedMaxDistance;
        private static float savedDistance;
        private static bool handsHidden;

        /// <summary>
        /// Reflection accessors for private game fields and methods that the ride reads, writes or
        /// calls.
        /// </summary>
        private static readonly AccessTools.FieldRef<GameCamera, float> cameraDistance = AccessTools.FieldRefAccess<GameCamera, float>("m_distance");
        private static readonly MethodInfo showHandItems = AccessTools.Method(typeof(Humanoid), "ShowHandItems");
        private static readonly AccessTools.FieldRef<Character, Rigidbody> body = AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");
        private static readonly AccessTools.FieldRef<Character, float> maxAirAltitude = AccessTools.FieldRefAccess<Character, float>("m_maxAirAltitude");
        private static readonly System.Func<Player, bool> takeInput = AccessTools.MethodDelegate<System.Func<Player, bool>>(AccessTools.Method(typeof(Player), "TakeInput"));
        /// <summary>
        /// List order sets each grip's place in the fan, from left to right around the look
        /// direction.
        /// </summary>
        private static readonly List<Character> held = new List<Character>();
        /// <summary>
        /// Starts well in the past so the 0.4 s guard in the CanExecute patch does not block the
        /// first cast.
        /// </summary>
        private static float endedAt = -10f;
        public static bool Active => phase != Phase.None;

        /// <summary>True while the sphere is over land and its cost is paid in health.</summary>
        public static bool Bleeding => Active && costStage == 2 && !overWater;
        /// <summary>
        /// Seconds until Begin accepts a new ride, never negative.
        /// </summary>
        public static float CooldownLeft => Mathf.Max(0f, ready - Time.time);
        /// <summary>
        /// The ability bar's label for the water sphere's key, which raises the bubble when held
        /// and ends the ride; null while the local player has no water sphere.
        /// </summary>
        public static string KeyLabel => Player.m_localPlayer != null && Helper.TryGetDemigod(Player.m_localPlayer, out Demigod god)
            && god.Abilities.TryGetValue(typeof(AbilityWaterSphere), out DemigodAbility sphere)
            ? AbilityHud.KeyText(NjordTornado.KeyFor(sphere)) : null;
        /// <summary>
        /// Updated only through SetHealth, so it always matches health.
        /// </summary>
        public static string HealthText { get; private set; }
        /// <summary>
        /// Fraction of bubble health lost, from 0 to 1; for example 65 of 130 gives 0.5.
        /// </summary>
        public static float HealthLost => maxHealth > 0f ? 1f - Mathf.Clamp01(health / maxHealth) : 0f;
        /// <summary>
        /// Over water this shows whole seconds until the burst: waterTime 3.2 gives ceil(1.8) = 2.
        /// </summary>
        public static string Status => !overWater
            ? (costStage == 0 ? Loc.T("lad_bubble_energy") : costStage == 1 ? Loc.T("lad_bubble_stamina") : Loc.T("lad_bubble_health"))
            : Loc.T("lad_bubble_water", Mathf.CeilToInt(WaterBurstTime - waterTime));

        /// <summary>
        /// Registers the carry RPC that a grabbed friendly player receives; it does nothing while
        /// ZRoutedRpc.instance is null.
        /// </summary>
        public static void RegisterRpc()
        {
            ZRoutedRpc.instance?.Register<ZDOID>(CarryRpc, RPC_Carry);
        }

        private static float Level(Player player)
        {
            return Plugin.DemigodLevel(player);
        }

        private static float Factor(Player player)
        {
            return Helper.GetDamageModifier(player);
        }

        /// <summary>
        /// Clears pending on both paths, so a press during the cooldown only shows the message and
        /// needs a new Execute to try again.
        /// </summary>
        private static void Begin(Player player)
        {
            if (Time.time < ready)
            {
                pending = null;
                player.Message(MessageHud.MessageType.Center, Loc.T("lad_cd_bubble", Mathf.CeilToInt(ready - Time.time)));
                return;
            }
            ability = pending;
            pending = null;
            // Stops the sphere that was cast, and keeps it in ability so its key can end the ride
            // later.
            ability.Stop(false);
            handsHidden = player.HideHandItems(false, true);
            GameCamera camera = GameCamera.instance;
            if (camera != null)
            {
                savedMaxDistance = camera.m_maxDistance;
                savedDistance = cameraDistance(camera);
                // Raises the camera's max distance to at least 18 so Update can ease the distance
                // out to 16.
                camera.m_maxDistance = Mathf.Max(savedMaxDistance, 18f);
            }
            // The rise starts at the bubble center above the player's current feet; FixedUpdate
            // lifts only y from here.
            riseFrom = player.transform.position + Vector3.up * BodyOffset;
            center = riseFrom;
            move = Vector3.zero;
            lift = 0f;
            costStage = 0;
            // For example, level 10 gives 130 + 10 = 140 health, which SetHealth also writes into
            // HealthText.
            maxHealth = BaseHealth + HealthPerLevel * Level(player);
            SetHealth(maxHealth);
            energyTimer = 2.8f;
            waterTime = 0f;
            overWater = false;
            stabbing = false;
            phase = Phase.Rise;
            phaseStart = Time.time;
            NjordFx.Broadcast(player, NjordFx.BubbleOn, Vector3.zero, ZDOID.None);
            Helper.PlaySoundEffect(Resources.SfxWaterSplash, player.transform.position);
        }

        /// <summary>
        /// Calls ReleaseHeld with finished = false, so targets are let go without the end-of-grab
        /// hit, and the 300 s cooldown starts.
        /// </summary>
        private static void End(Player player)
        {
            ReleaseHeld(player, false);
            phase = Phase.None;
            endedAt = Time.time;
            ready = Time.time + Cooldown;
            RestoreCamera();
            if (handsHidden)
            {
                handsHidden = false;
                // Shows the hand items again with the same arguments that were used to hide them
                // in Begin.
                showHandItems?.Invoke(player, new object[] { false, true });
            }
            ability = null;
            NjordFx.Broadcast(player, NjordFx.BubbleOff, center, ZDOID.None);
            Helper.DestroyFx(Helper.SpawnGameObject(Resources.FxWaterImpact, center, Quaternion.identity), false, false);
            Helper.PlaySoundEffect(Resources.SfxWaterSplash, center);
            Rigidbody rb = body(player);
            if (rb != null)
            {
                // Clears the speed left from the ride before NjordTornado.BackToGround takes over.
                rb.linearVelocity = Vector3.zero;
            }
            NjordTornado.BackToGround(player);
        }

        /// <summary>
        /// Puts back the saved max distance and clamps the current distance to it. Zeroing the
        /// saved value makes a second call do nothing.
        /// </summary>
        private static void RestoreCamera()
        {
            GameCamera camera = GameCamera.instance;
            if (camera != null && savedMaxDistance > 0f)
            {
                camera.m_maxDistance = savedMaxDistance;
                cameraDistance(camera) = Mathf.Min(savedDistance, savedMaxDistance);
            }
            savedMaxDistance = 0f;
        }

        /// <summary>
        /// Turns movement input into a flat world direction from the look yaw. Cross(up, look) is
        /// the right vector, and ClampMagnitude keeps diagonal input (1, 0, 1) at length 1. move is
        /// stored in every phase but only used while hovering. In a single frame Attack wins over
        /// Block, and Block over SecondaryAttack.
        /// </summary>
        public static void Controls(Player player, Vector3 movedir)
        {
            Vector3 look = player.GetLookDir();
            look.y = 0f;
            look = look.sqrMagnitude > 0.001f ? look.normalized : player.transform.forward;
            move = Vector3.ClampMagnitude(movedir.z * look + movedir.x * Vector3.Cross(Vector3.up, look), 1f);
            if (phase != Phase.Hover)
            {
                return;
            }
            if (ZInput.GetButtonDown("Attack"))
            {
                StartStab(player);
            }
            else if (ZInput.GetButtonDown("Block"))
            {
                StartSlam(player);
            }
            else if (ZInput.GetButtonDown("SecondaryAttack"))
            {
                StartGrab(player);
            }
        }

        /// <summary>
        /// Aims at up to 80 m but clamps the stab point to 16 m from the center. An aim point 30 m
        /// away gives a point 16 m along that line. The effect plays now, and Update calls Stab
        /// once the 0.45 s delay has passed.
        /// </summary>
        private static void StartStab(Player player)
        {
            if (stabbing || Time.time < nextStab)
            {
                return;
            }
            Vector3 direction = ThorStorm.AimPoint(player, 80f, out bool _) - center;
            direction = direction.sqrMagnitude > 0.01f ? direction : player.GetLookDir();
            stabPoint = center + direction.normalized * Mathf.Min(direction.magnitude, StabRange);
            stabbing = true;
            stabAt = Time.time + StabDelay;
            nextStab = Time.time + StabCooldown;
            NjordFx.Broadcast(player, NjordFx.BubbleStab, stabPoint, ZDOID.None);
        }

        /// <summary>
        /// Runs from the center at the time of the strike to the fixed stabPoint, so moving during
        /// the delay changes the line but not where it ends.
        /// </summary>
        private static void Stab(Player player)
        {
            stabbing = false;
            Vector3 walk = stabPoint - center;
            float reach = walk.magnitude;
            Vector3 direction = reach > 0.01f ? walk / reach : player.GetLookDir();
            Character struck = null;
            // Samples spheres of radius 1.1 every 1 m from 1.6 m outward and takes the
            // first enemy found. With a 16 m reach that is 1.6 through 15.6, 15 samples.
            for (float step = 1.6f; step <= reach + 0.1f && struck == null; step += 1f)
            {
                foreach (Character candidate in Combat.FindEnemies(player, center + direction * step, 1.1f))
                {
                    struck = candidate;
                    break;
                }
            }
            if (struck != null)
            {
                HitData.DamageTypes types = default;
                // Pierce damage is 35 + 2.5 per level, times the damage modifier; level 10 gives
                // 60 × the modifier.
                types.m_pierce = (35f + 2.5f * Level(player)) * Factor(player);
                Combat.Hit(player, struck, types, 40f, 0.5f);
                Helper.DestroyFx(Helper.SpawnGameObject(Resources.FxWaterImpact, struck.GetCenterPoint(), Quaternion.identity), false, false);
                Helper.PlaySoundEffect(Resources.SfxImpact1, struck.GetCenterPoint());
            }
            else
            {
                // With no enemy on the line, the stab damages the environment in a 2.5 m radius at
                // the stab point.
                Combat.DamageEnvironment(player, stabPoint, 2.5f, 60f);
            }
        }

        /// <summary>
        /// Only checks the cooldown. nextSlam is set when the slam lands, so the 7 s count starts
        /// at impact rather than at the press.
        /// </summary>
        private static void StartSlam(Player player)
        {
            if (Time.time < nextSlam)
            {
                player.Message(MessageHud.MessageType.TopLeft, Loc.T("lad_cd_bubble_slam", Mathf.CeilToInt(nextSlam - Time.time)));
                return;
            }
            phase = Phase.SlamRise;
            phaseStart = Time.time;
            NjordFx.Broadcast(player, NjordFx.BubbleCharge, Vector3.zero, ZDOID.None);
        }

        private static void SlamImpact(Player player, Vector3 ground)
        {
            // Damage is 60 + 3 per level, times the modifier. Enemies are searched within 9 m of a
            // point 1 m above the ground.
            float damage = (60f + 3f * Level(player)) * Factor(player);
            foreach (Character target in Combat.FindEnemies(player, ground + Vector3.up, SlamRadius))
            {
                Combat.Hit(player, target, damage, 0f, 70f, 1.5f);
            }
            Combat.DamageEnvironment(player, ground, SlamRadius * 0.8f, 100f);
            NjordFx.Broadcast(player, NjordFx.BubbleSlam, ground, ZDOID.None);
            for (int j = 0; j < 8; j++)
            {
                // Eight splashes at 45° steps on a ring of 9 − 2.7 = 6.3 m around the impact.
                Vector3 splash = ground + Quaternion.AngleAxis(45f * j, Vector3.up) * Vector3.forward * (SlamRadius - 2.7f);
                Helper.DestroyFx(Helper.SpawnGameObject(Resources.FxWaterImpact, splash, Quaternion.identity), false, false);
            }
            Helper.PlaySoundEffect(Resources.SfxHeavyImpact, ground);
            Helper.PlaySoundEffect(Resources.SfxWaterSplash, ground);
            NjordTentacles.SlamEffect(ground, player.transform.rotation);
            nextSlam = Time.time + SlamCooldown;
        }

        /// <summary>
        /// The first grip waits for nextGrab. Later grips wait only for the 0.25 s interval and
        /// stop at four. FindAimed skips targets that are already held. Bosses and targets taller
        /// than 2.6 m or wider than 1.2 m are refused with a message.
        /// </summary>
        private static void StartGrab(Player player)
        {
            if (held.Count >= MaxGrips || held.Count > 0 && Time.time < nextExtraGrab)
            {
                return;
            }
            if (held.Count == 0 && Time.time < nextGrab)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("lad_cd_bubble_grab", Mathf.CeilToInt(nextGrab - Time.time)));
                return;
            }
            Character target = Combat.FindAimed(player, GrabRange, 10f, held);
            if (target == null)
            {
                return;
            }
            if (target.IsBoss() || ThorHug.Height(target) > GrabMaxHeight || target.GetRadius() > GrabMaxRadius)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("lad_bubble_too_big"));
                return;
            }
            // The first grip sets a 4 s hold. A grip at t = 3 after a first at t = 0 moves the end
            // from 4 to max(4, 5.5) = 5.5.
            grabEnd = held.Count == 0 ? Time.time + GrabTime : Mathf.Max(grabEnd, Time.time + GrabExtraTime);
            nextExtraGrab = Time.time + GrabInterval;
            held.Add(target);
            NjordFx.Broadcast(player, NjordFx.BubbleGrab, Vector3.zero, target.GetZDOID());
            // Hostile players go through PvpHold, friendly players are asked by RPC to follow, and
            // creatures are held by AIHold with this client taking ownership.
            if (target is Player other && BaseAI.IsEnemy(player, other))
            {
                PvpHold.Take(player, other);
            }
            else if (target is Player bound)
            {
                ZNetView view = bound.GetComponent<ZNetView>();
                if (view != null && view.IsValid())
                {
                    ZRoutedRpc.instance?.InvokeRoutedRPC(view.GetZDO().GetOwner(), CarryRpc, player.GetZDOID());
                }
            }
            else
            {
                AIHold.Acquire(target);
                Claim(target);
            }
        }

        /// <summary>
        /// Takes network ownership of a target that another client owns, so this client is the
        /// owner of the body it moves.
        /// </summary>
        private static void Claim(Character target)
        {
            ZNetView view = target.GetComponent<ZNetView>();
            if (view != null && view.IsValid() && !view.IsOwner())
            {
                view.ClaimOwnership();
            }
        }

        /// <summary>
        /// Returns the higher of terrain and sea level; without a ZoneSystem the point's own height
        /// stands in for the terrain.
        /// </summary>
        private static float GroundUnder(Vector3 point)
        {
            return Mathf.Max(ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(point) : point.y, NjordWave.SeaLevel(point));
        }

        /// <summary>
        /// The first pass walks backwards so RemoveAt does not shift entries that have not been
        /// checked yet. A dead hostile player is also dropped from PvpHold.
        /// </summary>
        private static void UpdateHeld(Player player, float dt)
        {
            for (int i = held.Count - 1; i >= 0; i--)
            {
                if (held[i] == null || held[i].IsDead())
                {
                    if (held[i] is Player dropped && BaseAI.IsEnemy(player, dropped))
                    {
                        PvpHold.Drop(player, dropped, Vector3.zero, 0f);
                    }
                    AIHold.Release(held[i]);
                    held.RemoveAt(i);
                    continue;
                }
            }
            if (held.Count == 0)
            {
                if (grabEnd > 0f)
                {
                    grabEnd = 0f;
                    // The grab cooldown starts once when the last target is gone; grabEnd = 0
                    // keeps it from starting again on later frames.
                    nextGrab = Mathf.Max(nextGrab, Time.time + GrabCooldown - GrabTime);
                }
                return;
            }
            float remaining = grabEnd - Time.time;
            if (remaining <= 0f)
            {
                ReleaseHeld(player, true);
                return;
            }
            // The grips start bunched in front and fan into an arc around the sphere
            // as the hold runs out.
            int count = held.Count;
            // Example with three grips and 0.875 s left: InverseLerp gives 0.5, SmoothStep gives
            // 0.5, and the gap goes from 28° to Lerp(28, min(200/2, 100), 0.5) = 64°. A single
            // grip never fans.
            float open = count > 1 ? Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(SpreadStart, SpreadEnd, remaining)) : 0f;
            float step = count > 1 ? Mathf.Lerp(HoldGap, Mathf.Min(SpreadArc / (count - 1), 100f), open) : 0f;
            Vector3 forward = player.GetLookDir();
            for (int i = 0; i < count; i++)
            {
                Character target = held[i];
                bool hostile = BaseAI.IsEnemy(player, target);
                // Friendly players are skipped here because each one moves itself in FixedCarried
                // on its own client.
                if (target is Player && !hostile)
                {
                    continue;
                }
                // Offsets each index from the middle, so three grips sit at −step, 0 and +step
                // around the look direction.
                Vector3 direction = Quaternion.AngleAxis((i - (count - 1) * 0.5f) * step, Vector3.up) * forward;
                // Distance grows from 6.2 m to 9.7 m as the fan opens, and height rises by up to
                // 2.5 m, but always stays at least 1 m above the surface.
                Vector3 spot = center + direction * (6.2f + SpreadReach * open);
                float surface = GroundUnder(spot);
                spot.y = Mathf.Max(spot.y + SpreadLift * open, surface + 1f);
                float speed = 16f;
                if (hostile)
                {
                    // In the last 0.3 s hostile targets are slammed to the surface at 40 m/s.
                    // Other creatures are set down on the ground 8.2 m out at 7 m/s during the
                    // last 1.3 s.
                    if (remaining <= 0.3f)
                    {
                        spot.y = surface;
                        speed = 40f;
                    }
                }
                else if (remaining <= 1.3f)
                {
                    spot = center + new Vector3(direction.x, 0f, direction.z).normalized * 8.2f;
                    surface = GroundUnder(spot);
                    spot.y = surface;
                    speed = 7f;
                }
                // Lowers the target by half its height once it is at least 1 m above the surface,
                // so the spot marks its middle; on the ground there is no offset.
                Vector3 feet = spot - Vector3.up * (ThorHug.Height(target) * 0.5f * Mathf.Clamp01(spot.y - surface));
                if (target is Player carried)
                {
                    // A hostile player moves at most speed × 0.1 m per call, while creatures below
                    // move speed × frame time.
                    PvpHold.Move(player, carried, Vector3.MoveTowards(carried.transform.position, feet, speed * 0.1f), carried.transform.rotation);
                }
                else
                {
                    Claim(target);
                    Rigidbody grip = body(target);
                    if (grip != null)
                    {
                        // Writes the position directly and clears velocity each frame so the
                        // target's own physics does not pull it away.
                        grip.position = Vector3.MoveTowards(grip.position, feet, speed * dt);
                        grip.linearVelocity = Vector3.zero;
                    }
                }
            }
        }

        /// <summary>
        /// finished is true only when the hold timer runs out; End passes false. Friendly players
        /// are skipped because their own carry timer ends. On a finished hold, each living hostile
        /// target takes 25 + 1.5 per level times the modifier, is kept under AIHold for 3.5 s and
        /// tumbles outward from the center.
        /// </summary>
        private static void ReleaseHeld(Player player, bool finished)
        {
            if (held.Count == 0)
            {
                return;
            }
            NjordFx.Broadcast(player, NjordFx.BubbleDrop, Vector3.zero, ZDOID.None);
            nextGrab = Mathf.Max(nextGrab, Time.time + GrabCooldown - GrabTime);
            foreach (Character target in held)
            {
                if (target == null)
                {
                    continue;
                }
                bool hostile = BaseAI.IsEnemy(player, target);
                if (target is Player carried)
                {
                    if (!hostile)
                    {
                        continue;
                    }
                    PvpHold.Drop(player, carried, Vector3.zero, finished ? 3.5f : 0f);
                }
                AIHold.Release(target);
                if (finished && hostile && !target.IsDead())
                {
                    Vector3 outward = target.transform.position - center;
                    outward.y = 0f;
                    Combat.Hit(player, target, (25f + 1.5f * Level(player)) * Factor(player), 0f, 0f, 0f);
                    AIHold.AcquireFor(target, 3.5f);
                    ThorStormFx.Broadcast(player, ThorStormFx.KindTumble, outward.normalized, Vector3.zero, target.GetZDOID());
                    Helper.DestroyFx(Helper.SpawnGameObject(Resources.FxWaterImpact, target.transform.position, Quaternion.identity), false, false);
                    Helper.PlaySoundEffect(Resources.SfxHeavyImpact, target.transform.position);
                }
            }
            held.Clear();
            grabEnd = 0f;
        }

        /// <summary>
        /// Runs on the grabbed player's client and starts the carry only if the holder's object is
        /// found and is a Player.
        /// </summary>
        private static void RPC_Carry(long sender, ZDOID holder)
        {
            GameObject carry = ZNetScene.instance?.FindInstance(holder);
            if (carry != null && carry.TryGetComponent(out Player carrying))
            {
                carrier = carrying;
                carryStart = Time.time;
            }
        }

        /// <summary>
        /// Follows the carrier's facing and position. The carry ends 4 s after the RPC, or when the
        /// carrier is gone or dead. In the last 1.3 s the player is set down on the ground 8.2 m in
        /// front at 7 m/s, the same way creature grips end.
        /// </summary>
        private static void FixedCarried(Player self)
        {
            float age = Time.time - carryStart;
            if (carrier == null || carrier.IsDead() || age >= GrabTime)
            {
                carrier = null;
                NjordTornado.BackToGround(self);
                return;
            }
            Rigidbody rb = body(self);
            if (rb == null)
            {
                return;
            }
            Vector3 anchor = carrier.transform.position + Vector3.up * BodyOffset;
            Vector3 forward = carrier.transform.forward;
            Vector3 spot = anchor + forward * 6.2f;
            float speed = 16f;
            if (age >= GrabTime - 1.3f)
            {
                spot = anchor + forward * 8.2f;
                spot.y = GroundUnder(spot);
                speed = 7f;
            }
            rb.position = Vector3.MoveTowards(rb.position, spot, speed * Time.fixedDeltaTime);
            rb.linearVelocity = Vector3.zero;
            // Keeps the tracked peak altitude at the current height, so the carry does not count
            // as a fall.
            maxAirAltitude(self) = rb.position.y;
        }

        /// <summary>
        /// Charges energy first, then stamina, then health, moving to the next stage only when the
        /// current one runs out. It is not called over water.
        /// </summary>
        private static void Pay(Player player, float dt)
        {
            if (costStage == 0)
            {
                energyTimer -= dt;
                if (energyTimer <= 0f)
                {
                    if (Helper.TryGetDemigodStatusEffect(player, out SE_Demigod energy) && energy.Energy > 0)
                    {
                        energy.RemoveEnergy(1);
                        energyTimer = 1f;
                    }
                    else
                    {
                        costStage = 1;
                    }
                }
            }
            else if (costStage == 1)
            {
                if (player.GetStamina() > 0.5f)
                {
                    player.UseStamina(StaminaCost * dt);
                }
                else
                {
                    costStage = 2;
                }
            }
            else
            {
                // Ends the ride before the cost could kill: at dt 0.02 the step is 0.3, so the
                // ride ends at 1.3 health or less.
                if (player.GetHealth() <= HealthCost * dt + 1f)
                {
                    End(player);
                }
                else
                {
                    player.SetHealth(player.GetHealth() - HealthCost * dt);
                }
            }
        }

        /// <summary>
        /// Handles the pending hold even when idle. During a ride it ends on death or loss of the
        /// Njord role, eases the camera toward 16 m at 12 m/s and resolves due stabs. Held targets
        /// and costs wait until the rise is over. Over water, 5 s bursts the bubble.
        /// </summary>
        private static void Update(Player player)
        {
            if (pending != null && phase == Phase.None)
            {
                if (!Plugin.KeyHeld(NjordTornado.KeyFor(pending)))
                {
                    pending = null;
                }
                else if (Time.time - pendingTime >= HoldTime)
                {
                    Begin(player);
                }
            }
            if (phase == Phase.None)
            {
                return;
            }
            if (player.IsDead() || !Plugin.IsGod(player, "Njord"))
            {
                End(player);
                return;
            }
            float dt = Time.deltaTime;
            GameCamera camera = GameCamera.instance;
            if (camera != null)
            {
                cameraDistance(camera) = Mathf.MoveTowards(cameraDistance(camera), CameraDistance, 12f * dt);
            }
            // Pressing the sphere key again ends the ride, but only while hovering for more than
            // 0.5 s and while the player accepts input, so the press that started the ride cannot
            // also end it.
            if (Time.time - phaseStart > 0.5f && phase == Phase.Hover && takeInput(player) && Plugin.KeyDown(NjordTornado.KeyFor(ability)))
            {
                End(player);
                return;
            }
            if (stabbing && Time.time >= stabAt)
            {
                Stab(player);
            }
            if (phase == Phase.Rise)
            {
                return;
            }
            UpdateHeld(player, dt);
            if (!overWater)
            {
                waterTime = Mathf.Max(0f, waterTime - dt);
                Pay(player, dt);
            }
            else
            {
                waterTime += dt;
                if (waterTime >= WaterBurstTime)
                {
                    End(player);
                }
            }
        }

        /// <summary>
        /// Moves the center sideways only while hovering, refusing a step when a 1 m sphere ahead
        /// touches walls or building pieces. It then sets the height for the phase and pins the
        /// player's body to the bubble.
        /// </summary>
        private static void FixedUpdate(Player player)
        {
            Rigidbody self = body(player);
            if (self == null)
            {
                return;
            }
            float dt = Time.fixedDeltaTime;
            float elapsed = Time.time - phaseStart;
            if (wallMask == 0)
            {
                wallMask = LayerMask.GetMask("Default", "static_solid", "piece", "vehicle");
            }
            if (phase == Phase.Hover)
            {
                // One grip moves at 6.4 m/s; two grips move at 6.4 / 2.3 ≈ 2.78 m/s.
                Vector3 next = center + move * (MoveSpeed / (1f + CarryDrag * Mathf.Max(0, held.Count - 1)) * dt);
                if (move.sqrMagnitude > 0.001f && !Physics.CheckSphere(next + move * Radius * 0.4f, 1f, wallMask, QueryTriggerInteraction.Ignore))
                {
                    center = next;
                }
            }
            float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(center) : center.y - Height;
            float sea = NjordWave.SeaLevel(center);
            // Counts as water only when the sea is more than 0.4 m above the terrain, and
            // broadcasts only on a change.
            bool atSea = sea > ground + 0.4f;
            if (atSea != overWater)
            {
                overWater = atSea;
                NjordFx.Broadcast(player, NjordFx.BubbleWater, new Vector3(atSea ? 1f : 0f, 0f, 0f), ZDOID.None);
            }
            float surface = Mathf.Max(ground, sea);
            // Over water the hover height drops from 5.5 toward 2.24; waterTime 2.5 gives halfway,
            // about 3.87.
            float target = Mathf.Lerp(Height, 2.24f, overWater ? Mathf.Clamp01(waterTime / WaterBurstTime) : 0f);
            switch (phase)
            {
                case Phase.Rise:
                {
                    float weight = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed / RiseTime));
                    center = new Vector3(riseFrom.x, Mathf.Lerp(riseFrom.y, surface + target, weight), riseFrom.z);
                    if (elapsed >= RiseTime)
                    {
                        phase = Phase.Hover;
                        phaseStart = Time.time;
                    }

                    break;
                }
                case Phase.SlamRise:
                {
                    // The slam charge reuses the 1.8 s rise time and lifts 6 m above the hover
                    // height with a smooth curve.
                    lift = SlamLift * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed / RiseTime));
                    center.y = surface + target + lift;
                    if (elapsed >= RiseTime)
                    {
                        phase = Phase.SlamDrop;
                        phaseStart = Time.time;
                    }

                    break;
                }
                case Phase.SlamDrop:
                {
                    // The drop falls at 45 m/s and stops 2.4 m above the surface; the impact is
                    // placed on the surface directly below.
                    float floor = surface + 2.4f;
                    center.y = Mathf.MoveTowards(center.y, floor, SlamDropSpeed * dt);
                    if (center.y <= floor + 0.01f)
                    {
                        lift = 0f;
                        SlamImpact(player, new Vector3(center.x, surface, center.z));
                        phase = Phase.Hover;
                        phaseStart = Time.time;
                    }

                    break;
                }
                default:
                {
                    // Hover eases the height at 8 m/s, so the bubble follows terrain and sinks
                    // over water without jumps.
                    center.y = Mathf.MoveTowards(center.y, surface + target, 8f * dt);
                    break;
                }
            }
            Vector3 feet = center - Vector3.up * BodyOffset;
            Vector3 look = player.GetLookDir();
            look.y = 0f;
            if (look.sqrMagnitude > 0.001f)
            {
                // Turns toward the flat look direction over a few physics steps instead of
                // snapping.
                Quaternion facing = Quaternion.Slerp(player.transform.rotation, Quaternion.LookRotation(look), 8f * dt);
                player.transform.rotation = facing;
                self.rotation = facing;
            }
            // Writes both rigidbody and transform, clears velocity and resets the tracked peak
            // altitude so hovering is not counted as a fall.
            self.position = feet;
            self.linearVelocity = Vector3.zero;
            player.transform.position = feet;
            maxAirAltitude(player) = feet.y;
        }

        /// <summary>
        /// Shows health rounded up over max health rounded, for example 64.2 of 140 gives "65/140".
        /// </summary>
        private static void SetHealth(float value)
        {
            health = value;
            HealthText = string.Format("{0}/{1}", Mathf.CeilToInt(health), Mathf.RoundToInt(maxHealth));
        }

        /// <summary>
        /// Ignores hits whose attacker is set but cannot be found, and player hits when PvP is off
        /// unless the hit ignores PvP. Creature hits are scaled by difficulty and enemy damage
        /// rate. Frost and poison are zeroed before armor is applied. What is left lowers bubble
        /// health, with the hurt effect limited to once every 0.15 s.
        /// </summary>
        private static void Hurt(Player player, HitData hit)
        {
            Character attacker = hit.GetAttacker();
            if (hit.HaveAttacker() && attacker == null || !player.IsPVPEnabled() && attacker != null && attacker.IsPlayer() && !hit.m_ignorePVP)
            {
                return;
            }
            if (attacker != null && !attacker.IsPlayer())
            {
                hit.ApplyModifier(Game.instance.GetDifficultyDamageScalePlayer(player.transform.position));
                hit.ApplyModifier(Game.m_enemyDamageRate);
            }
            hit.m_damage.m_frost = 0f;
            hit.m_damage.m_poison = 0f;
            hit.ApplyArmor(BaseArmor + ArmorPerLevel * Level(player));
            float got = hit.m_damage.GetTotalDamage() > 0f ? hit.GetTotalDamage() : 0f;
            if (got <= 0f)
            {
                return;
            }
            SetHealth(health - got);
            DamageText.instance?.ShowText(HitData.DamageModifier.Normal, hit.m_point, got, true);
            if (Time.time >= nextHurtFx)
            {
                nextHurtFx = Time.time + HurtFxInterval;
                NjordFx.Broadcast(player, NjordFx.BubbleHurt, hit.m_point, ZDOID.None);
            }
            if (health <= 0f)
            {
                End(player);
            }
        }

        /// <summary>
        /// Marks the cast as pending only for the local Njord player while no ride is running.
        /// </summary>
        [HarmonyPatch(typeof(AbilityWaterSphere), "Execute")]
        private static class AbilityWaterSphere_Execute_Patch
        {
            private static void Postfix(AbilityWaterSphere __instance)
            {
                if (__instance.Owner == Player.m_localPlayer && phase == Phase.None && Plugin.IsGod(__instance.Owner, "Njord"))
                {
                    pending = __instance;
                    pendingTime = Time.time;
                }
            }
        }

        /// <summary>
        /// Blocks the sphere while riding and for 0.4 s after the ride ends, so the key press that
        /// ended the ride cannot start the sphere again.
        /// </summary>
        [HarmonyPatch(typeof(AbilityWaterSphere), "CanExecute")]
        private static class AbilityWaterSphere_CanExecute_Patch
        {
            private static bool Prefix(AbilityWaterSphere __instance, ref bool __result)
            {
                if (__instance.Owner == Player.m_localPlayer && (phase != Phase.None || Time.time - endedAt < 0.4f))
                {
                    __result = false;
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Calls Update only for the local player and only while riding or waiting on a pending
        /// hold.
        /// </summary>
        [HarmonyPatch(typeof(Player), "Update")]
        private static class Player_Update_Patch
        {
            private static void Postfix(Player __instance)
            {
                if ((phase != Phase.None || pending != null) && __instance == Player.m_localPlayer)
                {
                    Update(__instance);
                }
            }
        }

        /// <summary>
        /// Runs the ride's physics and, separately, the carried-player physics for the local
        /// player; both can run in the same step.
        /// </summary>
        internal static class Character_CustomFixedUpdate_Patch
        {
            internal static void Postfix(Character __instance)
            {
                if ((phase != Phase.None || carrier != null) && __instance == Player.m_localPlayer)
                {
                    if (phase != Phase.None)
                    {
                        FixedUpdate((Player)__instance);
                    }
                    if (carrier != null)
                    {
                        FixedCarried((Player)__instance);
                    }
                }
            }
        }

        /// <summary>
        /// While riding, skips the game's own damage handling for the local player and sends the
        /// hit to the bubble instead.
        /// </summary>
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class Character_RPC_Damage_Patch
        {
            private static bool Prefix(Character __instance, HitData hit)
            {
                if (phase == Phase.None || __instance != Player.m_localPlayer)
                {
                    return true;
                }
                Hurt((Player)__instance, hit);
                return false;
            }
        }

        /// <summary>
        /// Clears ride and carry state when the local player object is destroyed. The camera is
        /// restored only if a ride was running, and the cooldown is left as it is.
        /// </summary>
        [HarmonyPatch(typeof(Player), "OnDestroy")]
        private static class Player_OnDestroy_Patch
        {
            private static void Prefix(Player __instance)
            {
                if (__instance == Player.m_localPlayer)
                {
                    if (phase != Phase.None)
                    {
                        RestoreCamera();
                    }
                    phase = Phase.None;
                    pending = null;
                    ability = null;
                    held.Clear();
                    carrier = null;
                    handsHidden = false;
                }
            }
        }
    }
}
