/*
 * Runs Thor's abilities for the local player as a small state machine. `mode` and `modeStart`,
 * always set together through SetMode except on player destroy, choose which per-frame handler
 * Update calls (spin, beam, leap, uppercut) and which physics handler FixedUpdate calls (thrown
 * hammer, leap). Harmony patches on the player's update, controls, attack start and trigger, and
 * destroy feed input in and hold back normal controls while a mode runs. One `charge` value is
 * built only in beam mode and drained outside it; it gates the charged swing, the uppercut and the
 * leap, and the leap spends part of it. Effects reach clients through ThorStormFx.Broadcast with
 * the integer codes below, and the thrown hammer's flight is read back from ThorStormFx's Hammer.
 */
using BepInEx.Configuration;
using HarmonyLib;
using NorseDemigods;
using NorseDemigods.Abilities;
using System;
using System.Collections.Generic;
using UnityEngine;
using static NorseDemigods.Helper;
using Resources = NorseDemigods.Resources;

namespace LoreAccurateDemigods;

// Thor's storm: Mjolnir spun above the head and hurled, carrying what it meets
// until it stops (it lands where it stops when it lands), the open sky worked
// for a charge, and the charged leap that ends in the lightning slam.
//
// The charge also turns a hammer swing into a lightning strike and a fresh block
// into an uppercut. Outside the sky it runs down one second per second.
internal static class ThorStorm
{
    /// <summary>
    /// The spin lasts at least this long before winding can begin, even if the throw key is let go
    /// at once.
    /// </summary>
    private const float MinSpinTime = 1.0f;
    /// <summary>
    /// Seconds between energy draws while the throw key is held; each draw takes one energy point.
    /// </summary>
    private const float EnergyInterval = 0.35f;
    /// <summary>
    /// CurrentRange adds RangePerEnergy for each energy point after the first, capped at 115 m: 5
    /// spent gives 45 + 7 × 4 = 73 m, and 11 spent reaches the cap (45 + 70).
    /// </summary>
    private const float BaseRange = 45f;
    private const float RangePerEnergy = 7f;
    /// <summary>
    /// The throw cooldown is this plus one second per energy spent: 5 spent gives 21 s.
    /// </summary>
    private const float ThrowBaseCooldown = 16f;
    /// <summary>
    /// Beam cooldown is this multiple of the time spent in the beam: an 8 s beam gives a 20 s
    /// cooldown.
    /// </summary>
    private const float BeamCooldownFactor = 2.5f;
    private const float LeapCooldown = 10f;
    /// <summary>
    /// Horizontal cap, measured from the takeoff point, on where LeapAim lets the dive land.
    /// </summary>
    private const float LeapMaxRange = 175f;
    private const float WindTime = 0.4f;  // read of Thor lifting Mjolnir before the throw
    /// <summary>
    /// Compared against carried.Count, so at most three characters ride the hammer.
    /// </summary>
    private const float MaxCarried = 3f;
    private const float CarryRadius = 1.6f;
    private const float PathRadius = 3f;
    private const float PathDamage = 80f;
    /// <summary>
    /// Charge per second in the beam: 1.5 with a fragment, 1.5 × 1.35 = 2.025 with the whole
    /// Mjolnir, so the 5 needed for a leap takes about 3.3 s or 2.5 s.
    /// </summary>
    private const float BeamChargeRate = 1.5f;
    private const float WholeChargeFactor = 1.35f; // whole Mjolnir charges faster than a fragment
    private const float LeapHeight = 55f;
    /// <summary>
    /// The leap timeline: 2.2 s rising, 3 s hovering while the landing is aimed, so the dive begins
    /// 5.2 s in.
    /// </summary>
    private const float LeapRiseTime = 2.2f;
    private const float LeapHoverTime = 3f;
    /// <summary>
    /// Inside the dive, the first 0.45 s lifts the player up to LeapDip metres before he moves
    /// toward the target.
    /// </summary>
    private const float LeapHitDelay = 0.45f;
    private const float LeapDip = 0.7f;
    /// <summary>
    /// Dive speed starts at 15 and grows by DiveAcceleration per second up to this cap, reached (60
    /// − 15) / 160 ≈ 0.28 s after launch.
    /// </summary>
    private const float LeapDiveSpeed = 60f;
    private const float DiveAcceleration = 160f;
    /// <summary>
    /// Charge spent by one leap; TryStartLeap refuses with a message below this.
    /// </summary>
    private const float LeapCharge = 5f;
    private const float LeapRadius = 9f;
    /// <summary>
    /// Visual bolts spread around the landing, 360 / 9 = 40 degrees apart before jitter.
    /// </summary>
    private const int LandingBolts = 9;
    private const float SlamRadius = 3.5f;
    /// <summary>
    /// Gathering: the sky turns once 5 s into the beam, the bolt interval shrinks over 14 s, and
    /// bolts land within 28 m.
    /// </summary>
    private const float GatherTurn = 5f;
    private const float GatherFull = 14f;      // full gathering: the whole sky working
    private const float GatherReach = 28f;
    private const float GatherHitRadius = 3.5f;
    private const float StormWeatherTime = 90f;

    // Uppercut: blocking while charged.
    private const float UppercutDamage = 1.15f;
    /// <summary>
    /// The uppercut's hit sphere is centred this far ahead of the player's centre point.
    /// </summary>
    private const float UppercutReach = 1.5f;
    private const float UppercutRadius = 2.4f;  // the arc the hammer passes through
    private const float UppercutThrow = 13f;    // horizontal, out from Thor
    private const float UppercutLift = 9.5f;    // up over a helmet
    private const float UppercutBossPush = 90f; // what a boss feels instead of the launch
    /// <summary>
    /// The hit lands this many seconds into Uppercut mode and the mode ends at UppercutEnd, leaving
    /// 0.6 s of follow-through.
    /// </summary>
    private const float UppercutStrikeAt = 1.25f;
    private const float UppercutEnd = 1.85f;

    // Effect codes sent to every client.
    private const int FxEnd = 0;
    /// <summary>
    /// Passed to ThorStormFx.Broadcast; aborts, StopBeam, Reset and an unlanded leap send FxEnd.
    /// </summary>
    private const int FxSpinStart = 1;
    private const int FxLaunch = 2;
    private const int FxBurst = 3;
    private const int FxBeamStart = 4;
    private const int FxCharge = 5;
    private const int FxLeapStart = 6;
    private const int FxLeapDive = 7;
    private const int FxLeapLand = 8;
    private const int FxCast = 9;
    private const int FxWinding = 11;
    private const int FxUppercut = 12;
    private const int FxNewSky = 16;

    /// <summary>
    /// Update toggles the beam on this key's press and skips the check while it is null.
    /// </summary>
    internal static ConfigEntry<KeyboardShortcut> SkyBeamKey;

    /// <summary>
    /// Every timed phase measures its age from modeStart, which SetMode resets with each change of
    /// mode.
    /// </summary>
    private static Mode mode = Mode.None;
    private static float modeStart;
    /// <summary>
    /// Energy budget for the current spin: the energy held at start, lowered to `spent` if energy
    /// runs out mid-spin.
    /// </summary>
    private static int spinEnergy;
    /// <summary>
    /// Energy drawn in the current spin; it sets the throw's range, damage and cooldown.
    /// </summary>
    private static int spent;
    private static float nextDrain;
    /// <summary>
    /// Once winding starts no more energy is drawn and the throw follows WindTime later.
    /// </summary>
    private static bool winding;
    private static float windStart;

    private static float throwRange;
    private static float throwReady;
    private static float throwTotal;
    private static float beamReady;
    private static float beamTotal;
    private static float leapReady;
    /// <summary>
    /// Throttles path damage to the environment to one call every 0.05 s.
    /// </summary>
    private static float nextWreck;
    /// <summary>
    /// Set when the hammer reaches throwRange; FixedThrown then does nothing more than wait for the
    /// hammer to be gone.
    /// </summary>
    private static bool stopped;
    /// <summary>
    /// Built only in beam mode and drained by one per second in every other mode; any value above
    /// zero counts as charged.
    /// </summary>
    private static float charge;
    /// <summary>
    /// Health owed for the beam, accumulated every frame and paid at each beam tick.
    /// </summary>
    private static float beamHurt;
    private static float nextBeamBolt;
    private static float nextBeamTick;
    private static float nextSkyCheck;
    /// <summary>
    /// The attack whose animation OnAttackStart swapped; OnAttackTrigger strikes lightning only for
    /// this one and clears it.
    /// </summary>
    private static Attack chargedAttack;
    private static bool gathering;
    private static bool skyTurned;
    private static float nextGatherBolt;
    /// <summary>
    /// Block state from the last frame in which no mode ran, so only a fresh press starts an
    /// uppercut.
    /// </summary>
    private static bool blockWasHeld;
    /// <summary>
    /// False during the uppercut wind-up, true after the hit so it lands once and only the
    /// follow-through remains.
    /// </summary>
    private static bool uppercutStruck;

    /// <summary>
    /// Takeoff point: the rise keeps its X and Z, and LeapAim measures LeapMaxRange from it.
    /// </summary>
    private static Vector3 leapFrom;
    /// <summary>
    /// World height at the top of the rise, lowered under a roof by TryStartLeap.
    /// </summary>
    private static float leapTop;
    private static Vector3 leapTarget;
    private static bool diving;
    private static float diveStart;
    private static Vector3 diveFrom;
    private static Quaternion diveFacing;
    /// <summary>
    /// Created on the first hover frame and destroyed by EndLeap or Reset.
    /// </summary>
    private static ThorLeapMarker marker;

    private static int groundMask;
    /// <summary>
    /// The layer mask is built on first use and cached; zero means it has not been built yet.
    /// </summary>
    private static int GroundMask
    {
        get
        {
            if (groundMask == 0)
                groundMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "vehicle");
            return groundMask;
        }
    }

    public static bool Busy => mode != Mode.None;

    // Charged whenever any charge is left and the sky is not building it.
    public static bool IsCharged => charge > 0f && mode != Mode.Beam;

    /// <summary>
    /// The cooldown getters clamp at zero so they never go negative once the ready time has passed.
    /// </summary>
    public static float BeamCooldownLeft => Mathf.Max(0f, beamReady - Time.time);
    public static float BeamCooldownTotal => beamTotal;
    public static float LeapCooldownLeft => Mathf.Max(0f, leapReady - Time.time);
    public static float LeapCooldownTotal => LeapCooldown;
    public static float ThrowCooldownLeft => Mathf.Max(0f, throwReady - Time.time);
    public static float ThrowCooldownTotal => throwTotal;
    public static bool Beaming => mode == Mode.Beam;
    public static bool Leaping => mode == Mode.Leap;
    public static bool Whirling => mode == Mode.Spin;
    /// <summary>
    /// Rounds up, so 0.2 charge still shows as 1.
    /// </summary>
    public static int ChargedSeconds => Mathf.CeilToInt(charge);
    /// <summary>
    /// Reads the live `spent`, so during a spin it shows the range growing with each energy drawn.
    /// </summary>
    public static int RangeMeters => Mathf.RoundToInt(CurrentRange);

    /// <summary>
    /// The first energy point adds no range: spent 0 and spent 1 both give 45 m.
    /// </summary>
    private static float CurrentRange => Mathf.Min(BaseRange + RangePerEnergy * Mathf.Max(0, spent - 1), 115f);

    // Tells the player how long is left while the cooldown still runs.
    private static bool Cooling(Player player, float ready, string name)
    {
        // Returns true while still cooling, after telling the player the whole seconds left, so
        // callers treat the press as used up.
        if (Time.time >= ready) return false;
        player.Message(MessageHud.MessageType.Center, Loc.T("lad_cd_named", Loc.T(name), Mathf.CeilToInt(ready - Time.time)));
        return true;
    }

    private static float Level(Player player) => Plugin.DemigodLevel(player);
    private static float DamageFactor(Player player) => Helper.GetDamageModifier(player);

    // ---- Spin and hurl ---------------------------------------------------------------
    public static bool TryStartSpinThrow(Player player)
    {
        // During the uppercut wind-up the throw key throws without the block held.
        bool throwKey = mode == Mode.Uppercut && !uppercutStruck;
        // Normally needs no running mode, the hammer not away, the guard up and Mjolnir in hand;
        // during the uppercut wind-up the guard is not needed, since the controls patch clears
        // block then.
        if (!(mode == Mode.None || throwKey) || ThorReturn.Away || (!player.IsBlocking() && !throwKey) || !GodItems.IsMjolnir(player.GetCurrentWeapon())) return false;
        // With no energy the press is still taken, with a message and no spin.
        if (!player.TryGetDemigodStatusEffect<SE_Demigod>(out SE_Demigod demigod) || demigod.Energy <= 0)
        {
            player.Message(MessageHud.MessageType.Center, Loc.T("lad_no_energy"));
            return true;
        }
        if (Cooling(player, throwReady, "lad_name_throw")) return true;
        // The budget is the energy held now; UpdateSpin draws against it one point at a time.
        spinEnergy = demigod.Energy;
        spent = 0;
        // The first energy point is drawn on the first UpdateSpin call.
        nextDrain = Time.time;
        winding = false;
        SetMode(Mode.Spin);
        ThorStormFx.Broadcast(player, FxSpinStart);
        return true;
    }

    private static void UpdateSpin(Player player)
    {
        if (player.IsDead() || !GodItems.IsMjolnir(player.GetCurrentWeapon()))
        {
            SetMode(Mode.None);
            ThorStormFx.Broadcast(player, FxEnd);
            return;
        }
        // Draws one point per EnergyInterval while the key is held, and always one even if it was
        // let go at once: held 1.2 s, points go at 0, 0.35, 0.7 and 1.05 s, four in all.
        float age = Time.time - modeStart;
        bool holding = Plugin.KeyHeld(Plugin.GetThrowKey());
        if (!winding && (holding || spent == 0) && Time.time >= nextDrain && spent < spinEnergy)
        {
            if (player.TryGetDemigodStatusEffect<SE_Demigod>(out SE_Demigod demigod) && demigod.Energy > 0)
            {
                demigod.RemoveEnergy(1);
                spent++;
                nextDrain = Time.time + EnergyInterval;
            }
            else spinEnergy = spent;
        }
        // Winding starts after MinSpinTime once the key is up or the budget is spent, so holding
        // past the last point does not lengthen the spin.
        if (!winding && age >= MinSpinTime && (!holding || spent >= spinEnergy))
        {
            winding = true;
            windStart = Time.time;
            player.FaceLookDirection();
            ThorStormFx.Broadcast(player, FxWinding);
            Helper.PlaySoundEffect(Resources.SfxWoosh4, player.transform);
        }
        // The throw fires WindTime after winding began.
        if (winding && Time.time - windStart >= WindTime) Throw(player);
    }

    private static void Throw(Player player)
    {
        ThorStormFx fx = ThorStormFx.Of(player);
        Vector3 from = fx.WeaponHead();
        bool hit;
        // Aims from the weapon head to the crosshair point up to 300 m; if that point lies within
        // 1 m of the head the look direction is used instead.
        Vector3 dir = (AimPoint(player, 300f, out hit) - from);
        dir = dir.sqrMagnitude > 1f ? dir.normalized : player.GetLookDir();

        // The per-throw sets are emptied before Thrown mode so FixedThrown starts each flight
        // fresh.
        carried.Clear();
        touched.Clear();
        wrecked.Clear();
        stopped = false;
        // Range and cooldown are fixed at release from `spent`; the cooldown counts from the
        // throw, not from the hammer's return.
        throwRange = CurrentRange;
        throwTotal = ThrowBaseCooldown + spent;
        throwReady = Time.time + throwTotal;
        SetMode(Mode.Thrown);
        ThorStormFx.Broadcast(player, FxLaunch, from, dir);
        PlaySoundEffect(Resources.SfxThunder, from);
    }

    /// <summary>
    /// With level 50, 5 spent and a damage factor of 1: 20 + 5 × (4 + 10) = 90.
    /// </summary>
    private static float ThrowDamage(Player player) => (20f + spent * (4f + 0.2f * Level(player))) * DamageFactor(player);

    /// <summary>
    /// Runs each physics step in Thrown mode: it follows the hammer, takes up or hits what it
    /// meets, breaks what lies along the path, carries the taken, and ends the flight at range.
    /// </summary>
    private static void FixedThrown(Player player)
    {
        ThorFlyingHammer hammer = ThorStormFx.Of(player).Hammer;
        // With the hammer gone, anything still carried is let go with no direction and the mode
        // ends.
        if (hammer == null)
        {
            ReleaseCarried(player, Vector3.zero);
            SetMode(Mode.None);
            return;
        }
        // The flight is capped: after 14 seconds in Thrown mode the hammer is told to
        // arrive, whatever distance it has covered.
        if (Time.time - modeStart > 14f)
        {
            hammer.Arrive();
            return;
        }
        // After the stop, or once the hammer turns back, the mode only waits here until the hammer
        // is gone.
        if (stopped || hammer.Returning) return;

        Vector3 pos = hammer.Position;
        Vector3 dir = hammer.Direction;
        float throwDamage = ThrowDamage(player);

        foreach (Character target in Combat.FindEnemies(player, pos, CarryRadius))
        {
            // `touched` lets each character be met once per throw: taken up or hit, never both and
            // never twice.
            if (!touched.Add(target)) continue;
            // The first three non-bosses met are carried; bosses and anyone met after that take
            // half the throw damage instead.
            if (carried.Count < MaxCarried && !target.IsBoss())
            {
                carried.Add(target);
                AIHold.Acquire(target);
                ZNetView zNet = target.GetComponent<ZNetView>();
                if (target is Player held)
                {
                    PvpHold.Take(player, held);
                }
                else if (zNet != null && zNet.IsValid() && !zNet.IsOwner()) zNet.ClaimOwnership();
                PlaySoundEffect(Resources.SfxHeavyImpact, target.GetCenterPoint());
            }
            else Combat.Hit(player, target, 0f, throwDamage * 0.5f, 60f, 1.5f);
        }

        if (Time.time >= nextWreck)
        {
            nextWreck = Time.time + 0.05f;
            // The same `wrecked` set is passed on every call for the whole flight.
            Combat.DamageEnvironment(player, pos, PathRadius, PathDamage, true, 4, wrecked, 3f);
        }

        // Horizontal sideways axis of the flight; a straight up or down flight makes it zero, and
        // the slots then line up along dir only.
        Vector3 side = Vector3.Cross(Vector3.up, dir).normalized;
        for (int i = 0; i < carried.Count; i++)
        {
            Character held = carried[i];
            if (held == null || held.IsDead()) continue;
            // Slot i sits 0.7 + 0.35i ahead, alternating sides: i = 0 centred, i = 1 at 1.05 ahead
            // and 0.35 to the −side, i = 2 at 1.4 ahead and 0.7 to the +side, each lowered by 0.45
            // of its height.
            Vector3 slot = dir * (0.7f + 0.35f * i) + side * ((i % 2 == 0 ? 1f : -1f) * 0.35f * i) - Vector3.up * (ThorHug.Height(held) * 0.45f);
            if (held is Player heldPlayer)
            {
                PvpHold.Move(player, heldPlayer, pos + slot, Quaternion.LookRotation(-dir));
                continue;
            }
            ZNetView zNet = held.GetComponent<ZNetView>();
            // Ownership is claimed again each step before the body is written.
            if (zNet != null && zNet.IsValid() && !zNet.IsOwner()) zNet.ClaimOwnership();
            Rigidbody body = characterBody(held);
            if (body != null)
            {
                body.position = pos + slot;
                body.linearVelocity = dir * 45f;
            }
        }

        // At range the flight stops: the carried are flung forward, Mjolnir is left on the ground
        // if the hammer lands, and a wider burst hits the ground there.
        if (hammer.Traveled >= throwRange)
        {
            stopped = true;
            ReleaseCarried(player, dir);
            if (hammer.Lands) LeaveOnGround(player, pos);
            ThorStormFx.Broadcast(player, FxBurst, pos, dir);
            PlaySoundEffect(Resources.SfxThunderImpact, pos);
            CameraShake.Add(pos, 20f, 0.4f);
            Combat.DamageEnvironment(player, pos, 4.5f, PathDamage, true, 4);
        }
    }

    // Mjolnir stays where it landed, until Thor's hand comes for it.
    private static void LeaveOnGround(Player player, Vector3 pos)
    {
        ItemDrop.ItemData item = player.RightItem;
        // Only the item named ThorMjolnir is dropped; any other hammer in hand is left equipped.
        if (!GodItems.IsItem(item, "ThorMjolnir")) return;
        player.UnequipItem(item, false);
        player.GetInventory().RemoveItem(item);
        // Dropped half a metre above the stopping point and stood upright if the drop succeeded.
        ItemDrop drop = ItemDrop.DropItem(item, 1, pos + Vector3.up * 0.5f, Quaternion.identity);
        if (drop != null) GodItems.StandUpright(drop);
    }

    /// <summary>
    /// Frees each carried character, flings it 7 along dir and 5 up, and deals full throw damage;
    /// with a zero dir the fling is straight up.
    /// </summary>
    private static void ReleaseCarried(Player player, Vector3 dir)
    {
        float throwDamage = ThrowDamage(player);
        foreach (Character held in carried)
        {
            if (held == null) continue;
            AIHold.Release(held);
            // The dead are still freed from the AI hold but get no fling or damage.
            if (held.IsDead()) continue;
            Rigidbody body = characterBody(held);
            if (held is Player heldPlayer)
            {
                PvpHold.Drop(player, heldPlayer, dir * 7f + Vector3.up * 5f, 4f);
            }
            else if (body != null) body.linearVelocity = dir * 7f + Vector3.up * 5f;
            Combat.Hit(player, held, 0f, throwDamage, 0f, 0f);

            AIHold.AcquireFor(held, 4f);
            ThorStormFx.Broadcast(player, FxCast, dir, default, held.GetZDOID());
            AbilityLightningStrike.CreateLightningBeamEffects(held.GetCenterPoint() + Vector3.up * 25f, held.GetCenterPoint());
        }
        // Emptied after the loop, so a second call finds nothing to free.
        carried.Clear();
    }

    /// <summary>
    /// False indoors; otherwise true only when a 300 m upward ray from just above the head hits
    /// nothing on the ground layers.
    /// </summary>
    private static bool OpenSky(Player player)
    {
        if (player.InInterior()) return false;
        return !Physics.Raycast(player.GetTopPoint() + Vector3.up * 0.6f, Vector3.up, 300f, GroundMask, QueryTriggerInteraction.Ignore);
    }

    // ---- Skies: beam and leap ------------------------------------------------------------
    // Toggled under open sky with a hammer in hand: the charge builds while the
    // sky strikes around the player, and it is stored until it runs down or is spent.
    private static void ToggleBeam(Player player)
    {
        // Pressing again while beaming stops it with no reason, so any stored charge is announced.
        if (mode == Mode.Beam)
        {
            StopBeam(player, null);
            return;
        }
        // Busy, attacking, dead or cooling refuse without a word; a missing hammer or covered sky
        // gets a message.
        if (mode != Mode.None || player.InAttack() || player.IsDead() || Cooling(player, beamReady, "lad_name_beam")) return;
        if (!Plugin.IsHammer(player.GetCurrentWeapon())) { player.Message(MessageHud.MessageType.Center, Loc.T("lad_need_hammer")); return; }
        if (!OpenSky(player)) { player.Message(MessageHud.MessageType.Center, Loc.T("lad_need_sky")); return; }
        beamHurt = 0f;
        // The first bolt comes at once, the first energy and health tick after 0.5 s, and the sky
        // is rechecked every 0.25 s.
        nextBeamBolt = Time.time;
        nextBeamTick = Time.time + 0.5f;
        nextSkyCheck = Time.time + 0.25f;
        // Gathering only runs if it was raining when the beam began.
        gathering = ThorFlight.IsRaining();
        skyTurned = false;
        nextGatherBolt = Time.time + 2f;
        SetMode(Mode.Beam);
        ThorStormFx.Broadcast(player, FxBeamStart);
        PlaySoundEffect(Resources.SfxThunder, player.transform.position);
    }

    private static void StopBeam(Player player, string reason)
    {
        // The cooldown grows with the beam's length: 8 s in the beam gives 20 s.
        beamTotal = (Time.time - modeStart) * BeamCooldownFactor;
        beamReady = Time.time + beamTotal;
        SetMode(Mode.None);
        ThorStormFx.Broadcast(player, FxEnd);
        SendCharge(player);
        if (reason != null) player.Message(MessageHud.MessageType.Center, reason);
        else if (charge > 0f) player.Message(MessageHud.MessageType.Center, Loc.T("lad_thor_charged", charge.ToString("0")));
    }

    /// <summary>
    /// Each frame builds charge and stamina, ticks energy and health, and requests bolts; a dead
    /// player, a lost hammer, a covered sky or low health ends it through StopBeam.
    /// </summary>
    private static void UpdateBeam(Player player)
    {
        if (player.IsDead()) { StopBeam(player, null); return; }
        if (!Plugin.IsHammer(player.GetCurrentWeapon())) { StopBeam(player, Loc.T("lad_need_hammer")); return; }
        if (Time.time >= nextSkyCheck)
        {
            nextSkyCheck = Time.time + 0.25f;
            if (!OpenSky(player)) { StopBeam(player, Loc.T("lad_sky_covered")); return; }
        }
        float dt = Time.deltaTime;
        float elapsed = Time.time - modeStart;
        bool whole = GodItems.IsItem(player.GetCurrentWeapon(), "ThorMjolnir");
        charge += BeamChargeRate * (whole ? WholeChargeFactor : 1f) * dt;
        // Standing in the sky is standing apart from the fight.
        player.AddStamina(player.GetMaxStamina() * 0.5f * dt);
        // Without the whole Mjolnir, health pays for the charge: more after the
        // first five seconds, less as the level grows.
        float rate = whole ? 0f : (elapsed < 5f ? 5f : 7.5f) * Mathf.Lerp(1f, 0.25f, Mathf.Clamp01(Level(player) / 100f));
        // A fragment at level 50 after five seconds costs 7.5 × Lerp(1, 0.25, 0.5) = 4.69 health
        // per second.
        beamHurt += rate * dt;
        if (Time.time >= nextBeamTick)
        {
            // A whole Mjolnir gains energy faster, in step with its faster charge.
            nextBeamTick += whole ? 0.5f / WholeChargeFactor : 0.5f;
            // One energy per tick: 2 a second with a fragment, 2.7 with the whole Mjolnir.
            if (player.TryGetDemigodStatusEffect<SE_Demigod>(out SE_Demigod demigod)) demigod.AddEnergy(1);
            // Checked before paying, so the beam stops rather than take health below 5.
            if (!whole && player.GetHealth() - beamHurt < 5f)
            {
                StopBeam(player, Loc.T("lad_beam_health"));
                return;
            }
            player.UseHealth(beamHurt);
            beamHurt = 0f;
        }
        if (gathering) Gather(player, elapsed);
        if (Time.time >= nextBeamBolt)
        {
            // A bolt is requested from the effects every 0.3 s.
            nextBeamBolt = Time.time + 0.3f;
            ThorStormFx.Of(player).RequestBeamBolt();
        }
    }

    /// <summary>
    /// t is seconds since the beam began; it times the sky's turn and how often bolts fall.
    /// </summary>
    private static void Gather(Player player, float t)
    {
        if (!skyTurned && t >= GatherTurn)
        {
            skyTurned = true;
            ThorStormFx.Broadcast(player, FxNewSky, player.transform.position, new Vector3(90f, 0f, 0f));
            PlaySoundEffect(Resources.SfxThunder, player.transform.position);
        }
        if (Time.time < nextGatherBolt) return;
        // At t = 7 the base interval is Lerp(2.6, 0.55, 0.5) = 1.575 s, then scaled by 0.8–1.2.
        nextGatherBolt = Time.time + Mathf.Lerp(2.6f, 0.55f, Mathf.Clamp01(t / GatherFull)) * UnityEngine.Random.Range(0.8f, 1.2f);

        Vector3 origin = player.transform.position;
        List<Character> foes = Combat.FindEnemies(player, origin, GatherReach);
        Vector3 point;
        // 45% of strikes hit a random foe within reach when any is there; the rest fall on a
        // random point 6–28 m out.
        if (foes.Count > 0 && UnityEngine.Random.value < 0.45f) point = foes[UnityEngine.Random.Range(0, foes.Count)].transform.position;
        else
        {
            Vector2 r = UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(6f, GatherReach);
            point = origin + new Vector3(r.x, 0f, r.y);
        }
        point.y = KvasirSkyArrow.Ground(point);
        // The bolt comes from 35–50 m above the point, jittered up to 7 m.
        Vector3 high = point + Vector3.up * UnityEngine.Random.Range(35f, 50f) + UnityEngine.Random.insideUnitSphere * 7f;
        AbilityLightningStrike.CreateLightningBeamEffects(high, point);
        // 30% of strikes fork from mid-bolt to a nearby point, 25% arc along the ground, and the
        // rest are single.
        float roll = UnityEngine.Random.value;
        if (roll < 0.3f)
        {
            Vector3 b = point + new Vector3(UnityEngine.Random.Range(-6f, 6f), 0f, UnityEngine.Random.Range(-6f, 6f));
            b.y = KvasirSkyArrow.Ground(b);
            AbilityLightningStrike.CreateLightningBeamEffects(Vector3.Lerp(high, point, 0.5f), b);
        }
        else if (roll < 0.55f)
        {
            Vector3 b = point + new Vector3(UnityEngine.Random.Range(-7f, 7f), 0f, UnityEngine.Random.Range(-7f, 7f));
            b.y = KvasirSkyArrow.Ground(b) + 0.3f;
            AbilityLightningStrike.CreateLightningBeamEffects(point + Vector3.up * 0.3f, b);
        }
        PlaySoundEffect(Resources.SfxThunderImpact, point);
        // At level 40 with factor 1: 14 + 14 = 28 per strike, to every enemy within 3.5 m of a
        // point 1 m above the ground.
        float dmg = (14f + 0.35f * Level(player)) * DamageFactor(player);
        foreach (Character target in Combat.FindEnemies(player, point + Vector3.up, GatherHitRadius))
        {
            Combat.Hit(player, target, 0f, dmg, 25f, 0.4f);
        }
    }

    private static void SendCharge(Player player)
    {
        // Skips the broadcast when charge has moved less than 0.05 since the last one;
        // lastChargeSent starts at −1 so the first always goes.
        if (Mathf.Abs(charge - lastChargeSent) < 0.05f) return;
        lastChargeSent = charge;
        ThorStormFx.Broadcast(player, FxCharge, new Vector3(Mathf.Max(0f, charge), 0f, 0f));
    }

    // While charged, a hammer's plain swing becomes the sledge swing that
    // carries the charge.
    public static void OnAttackStart(Attack attack, Humanoid character, ItemDrop.ItemData weapon)
    {
        if (!IsCharged || character != Player.m_localPlayer || !Plugin.IsHammer(weapon)
            || attack.m_attackAnimation != weapon.m_shared.m_attack.m_attackAnimation)
            return;
        chargedAttack = attack;
        attack.m_attackAnimation = "swing_sledge";
        attack.m_attackChainLevels = 0;
        attack.m_attackRandomAnimations = 0;
    }

    // The charged swing strikes lightning where it lands.
    public static void OnAttackTrigger(Attack attack, Humanoid character)
    {
        // Cleared before the effects so each charged swing strikes only once; the swing spends no
        // charge.
        if (attack != chargedAttack || !(character is Player player)) return;
        chargedAttack = null;
        Vector3 at = player.transform.position + player.transform.forward * 1.7f;
        // Hits every enemy within 3.5 m of a point 1.7 m ahead; at level 40: 10 + 20 = 30 per
        // enemy.
        float dmg = (10f + 0.5f * Level(player)) * DamageFactor(player);
        foreach (Character target in Combat.FindEnemies(player, at, 3.5f)) Combat.Hit(player, target, 0f, dmg, 15f, 0f);
        Helper.SpawnGameObject("vfx_sledge_iron_hit", at, Quaternion.identity);
        Helper.SpawnGameObject("sfx_sledge_iron_hit", at, Quaternion.identity);
        AbilityLightningStrike.CreateLightningBeamEffects(at + Vector3.up * 5f + UnityEngine.Random.insideUnitSphere, at);
        Vector3 around = UnityEngine.Random.insideUnitSphere;
        around.y = 0f;
        AbilityLightningStrike.CreateLightningBeamEffects(at, at + around.normalized * SlamRadius);
        PlaySoundEffect(Resources.SfxLightningStart, at);
        CameraShake.Add(at, 6f, 0.15f);
    }

    // ---- Uppercut (blocking while charged) ------------------------------------------------
    // Guard with a charge and Thor winds up, then strikes in front of him, launching
    // what he hits. A boss, or a gator with a driver, is only hit and pushed.

    private static bool CanUppercut(Player player)
    {
        // Only on the ground and outside attacks, dodges, attachment, stagger and emotes.
        return player.IsOnGround() && !player.InAttack() && !player.InDodge() && !player.IsAttached() && !player.IsStaggering() && !player.InEmote();
    }

    /// <summary>
    /// Before UppercutStrikeAt it keeps Thor facing the camera and lets the throw key take over; at
    /// that time it strikes once, and it ends at UppercutEnd.
    /// </summary>
    private static void UpdateUppercut(Player player)
    {
        float elapsed = Time.time - modeStart;
        if (uppercutStruck)
        {
            // The follow-through is all that is left of the wind-up.
            if (elapsed >= UppercutEnd) SetMode(Mode.None);
            return;
        }
        // Death, stagger or a lost hammer during the wind-up cancels it without a strike.
        if (player.IsDead() || player.IsStaggering() || !Plugin.IsHammer(player.GetCurrentWeapon()))
        {
            SetMode(Mode.None);
            ThorStormFx.Broadcast(player, FxEnd);
            return;
        }
        player.FaceLookDirection();
        // The throw key throws from the guard.
        if (takeInput(player) && Plugin.KeyDown(Plugin.GetThrowKey()) && TryStartSpinThrow(player) && mode != Mode.Uppercut) return;
        if (elapsed >= UppercutStrikeAt)
        {
            uppercutStruck = true;
            Uppercut(player);
        }
    }

    private static void Uppercut(Player player)
    {
        ItemDrop.ItemData weapon = player.GetCurrentWeapon();
        if (weapon == null) return;
        HitData.DamageTypes dmg = weapon.GetDamage();
        // Damage is the weapon's own, scaled by 1.15 and a random skill factor.
        dmg.Modify(UppercutDamage * player.GetRandomSkillFactor(weapon.m_shared.m_skillType));
        Vector3 forward = player.transform.forward;
        Vector3 at = player.GetCenterPoint() + forward * UppercutReach;
        bool struck = false;
        foreach (Character target in Combat.FindEnemies(player, at, UppercutRadius))
        {
            struck = true;
            Vector3 away = target.transform.position - player.transform.position;
            away.y = 0f;
            // The launch goes horizontally away from Thor, or straight forward when the target
            // stands on his position.
            away = away.sqrMagnitude > 0.01f ? away.normalized : forward;
            Vector3 launch = away * UppercutThrow + Vector3.up * UppercutLift;
            // Bosses, and characters whose GatorForm.Driver is not themselves, take the hit with a
            // 90 push and are not launched.
            if (target.IsBoss() || GatorForm.Driver(target) != target)
            {
                Combat.Hit(player, target, dmg, UppercutBossPush, 0f);
                continue;
            }
            if (!(target is Player))
            {
                // Non-player targets are claimed before the hit and launch.
                ZNetView zNet = target.GetComponent<ZNetView>();
                if (zNet != null && zNet.IsValid() && !zNet.IsOwner()) zNet.ClaimOwnership();
            }
            Combat.Hit(player, target, dmg, 0f, 0f);
            // Only targets still alive after the hit are launched: 13 out and 9.5 up.
            if (!target.IsDead()) ThorFling.Launch(player, target, launch);
        }
        PlaySoundEffect(Resources.SfxWoosh4, at);
        // The woosh always plays; impact effects and shake only follow a hit.
        if (!struck) return;
        Helper.SpawnGameObject("vfx_sledge_iron_hit", at, Quaternion.identity);
        Helper.SpawnGameObject("sfx_sledge_iron_hit", at, Quaternion.identity);
        PlaySoundEffect(Resources.SfxHeavyImpact, at);
        AbilityLightningStrike.CreateLightningBeamEffects(at, at + Vector3.up * 7f + UnityEngine.Random.insideUnitSphere);
        CameraShake.Add(at, 18f, 0.3f);
    }

    /// <summary>
    /// Returns false when the leap does not apply so the normal secondary attack goes on; true,
    /// refusals included, consumes it.
    /// </summary>
    public static bool TryStartLeap(Player player)
    {
        if (!IsCharged || mode != Mode.None || !Plugin.IsHammer(player.GetCurrentWeapon())) return false;
        // In the air the press is taken, but nothing starts.
        if (!player.IsOnGround()) return true;
        if (Cooling(player, leapReady, "lad_name_leap")) return true;
        if (charge < LeapCharge)
        {
            player.Message(MessageHud.MessageType.Center, Loc.T("lad_leap_charge", LeapCharge.ToString("0")));
            return true;
        }
        // Charge is spent at takeoff and sent to clients at once.
        charge -= LeapCharge;
        SendCharge(player);
        leapFrom = player.transform.position;
        // The rise stops short of any roof above.
        float top = LeapHeight;
        if (Physics.Raycast(player.GetTopPoint() + Vector3.up * 0.3f, Vector3.up, out RaycastHit overhead,
            58f, GroundMask, QueryTriggerInteraction.Ignore))
            top = Mathf.Max(3f, overhead.distance - 3f);
        leapTop = leapFrom.y + top;
        diving = false;
        SetMode(Mode.Leap);
        ThorStormFx.Broadcast(player, FxLeapStart);
        Helper.SpawnGameObject("vfx_sledge_iron_hit", leapFrom, Quaternion.identity);
        return true;
    }

    private static void UpdateLeap(Player player)
    {
        // Each frame during the hover the marker and target follow the crosshair; when the hover
        // ends the target is frozen and the dive begins.
        float age = Time.time - modeStart;
        if (player.IsDead())
        {
            // Death ends the leap unlanded, which still starts the cooldown.
            EndLeap(player, false);
            return;
        }
        if (!diving && age >= LeapRiseTime)
        {
            if (marker == null) marker = new GameObject("thor_leap_marker").AddComponent<ThorLeapMarker>();
            player.FaceLookDirection();
            leapTarget = LeapAim(player, out bool onGround);
            marker.Place(leapTarget, onGround);
            if (age >= LeapRiseTime + LeapHoverTime)
            {
                diving = true;
                diveStart = Time.time;
                diveFrom = player.transform.position;
                Vector3 facing = leapTarget - diveFrom;
                facing.y = 0f;
                // Facing is horizontal toward the target, or the current rotation when the target
                // is straight below.
                diveFacing = facing.sqrMagnitude > 0.01f ? Quaternion.LookRotation(facing) : player.transform.rotation;
                ThorStormFx.Broadcast(player, FxLeapDive, leapTarget);
            }
        }
    }

    // Ground where the camera looks, capped to the leap's reach.
    private static Vector3 LeapAim(Player player, out bool onGround)
    {
        Vector3 target = AimPoint(player, 500f, out onGround);
        Vector3 delta = target - leapFrom;
        delta.y = 0f;
        // An aim point 200 m out moves to 175 m on the same heading, onto the ground or water
        // surface there, and counts as not on ground.
        if (delta.magnitude <= LeapMaxRange) return target;
        target = leapFrom + delta.normalized * LeapMaxRange;
        target.y = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(target) : leapFrom.y;
        float liquid = Floating.GetLiquidLevel(target, 1f, LiquidType.Water);
        target.y = Mathf.Max(target.y, liquid);
        onGround = false;
        return target;
    }

    /// <summary>
    /// Moves the body along a scripted path each physics step and zeroes its velocity, so physics
    /// adds nothing to the rise or dive.
    /// </summary>
    private static void FixedLeap(Player player)
    {
        Rigidbody body = characterBody(player);
        if (body == null) return;
        float age = Time.time - modeStart;
        Vector3 next;
        if (!diving)
        {
            // Cubic ease-out: halfway through the rise (u = 0.5) he is at 0.875 of the height.
            float u = Mathf.Clamp01(age / LeapRiseTime);
            float eased = 1f - (1f - u) * (1f - u) * (1f - u);
            next = new Vector3(leapFrom.x, Mathf.Lerp(leapFrom.y, leapTop, eased), leapFrom.z);
        }
        else
        {
            float diveAge = Time.time - diveStart;
            player.transform.rotation = diveFacing;
            body.rotation = diveFacing;
            bool launched = diveAge >= LeapHitDelay;
            if (launched)
            {
                // The dive speeds up to its top speed.
                float speed = Mathf.Min(LeapDiveSpeed, 15f + DiveAcceleration * (diveAge - LeapHitDelay));
                next = Vector3.MoveTowards(body.position, leapTarget, speed * Time.fixedDeltaTime);
            }
            else
            {
                // He rises a little before he goes.
                float lift = LeapDip * Mathf.SmoothStep(0f, 1f, diveAge / LeapHitDelay);
                next = diveFrom + Vector3.up * lift;
            }
            // A ray from 0.5 m above reaching 0.2 m below the next point ends the dive on any
            // ground met before the target.
            bool rampSurface = launched && Physics.Raycast(next + Vector3.up * 0.5f, Vector3.down, 0.7f, GroundMask, QueryTriggerInteraction.Ignore);
            // Within 0.5 m of the target (squared 0.25) also counts as landed.
            if (launched && ((next - leapTarget).sqrMagnitude < 0.25f || rampSurface))
            {
                body.position = next;
                player.transform.position = next;
                Impact(player, next);
                EndLeap(player, true);
                return;
            }
        }
        body.position = next;
        body.linearVelocity = Vector3.zero;
        player.transform.position = next;
        // Keeps the recorded highest air altitude at the current height on every step.
        maxAirAltitude(player) = next.y;
    }

    private static void Impact(Player player, Vector3 point)
    {
        // At level 30 with factor 1, perBolt is 50 + 60 = 110, passed with 0.3 of itself to
        // Combat.Hit for every enemy within 9 m.
        float perBolt = (50f + 2f * Level(player)) * DamageFactor(player);
        foreach (Character target in Combat.FindEnemies(player, point, LeapRadius))
        {
            Combat.Hit(player, target, perBolt * 0.3f, perBolt, 80f, 2f);
        }

        Combat.DamageEnvironment(player, point, LeapRadius * 0.8f, 120f, true, 4);

        SpawnGameObject("fx_goblinking_nova", point, Quaternion.identity);
        SpawnGameObject("vfx_sledge_iron_hit", point, Quaternion.identity);
        float offset = UnityEngine.Random.Range(0f, 360f);
        // Bolts land 6.75–10.35 m out, 40 degrees apart from a random start with ±10 degrees of
        // jitter.
        for (int i = 0; i < LandingBolts; i++)
        {
            Vector3 dir = Quaternion.AngleAxis(offset + i * 360f / LandingBolts + UnityEngine.Random.Range(-10f, 10f), Vector3.up) * Vector3.forward;
            Vector3 struck = point + dir * UnityEngine.Random.Range(LeapRadius * 0.75f, LeapRadius * 1.15f);
            if (ZoneSystem.instance != null) struck.y = ZoneSystem.instance.GetGroundHeight(struck);
            AbilityLightningStrike.CreateLightningBeamEffects(point + Vector3.up * 0.5f, struck + Vector3.up * UnityEngine.Random.Range(0.3f, 1.8f));
        }
        PlaySoundEffect(Resources.SfxThunderImpact, point);
        PlaySoundEffect(Resources.SfxHeavyImpact, point);
        CameraShake.Add(point, 35f, 0.7f);
    }

    /// <summary>
    /// The cooldown starts whether he landed or not, and the altitude record is reset to where he
    /// is.
    /// </summary>
    private static void EndLeap(Player player, bool landed)
    {
        if (marker != null)
        {
            UnityEngine.Object.Destroy(marker.gameObject);
            marker = null;
        }
        maxAirAltitude(player) = player.transform.position.y;
        leapReady = Time.time + LeapCooldown;
        SetMode(Mode.None);
        ThorStormFx.Broadcast(player, landed ? FxLeapLand : FxEnd);
    }

    // Crosshair ray, skipping the wielder; free sky when nothing is in the way.
    internal static Vector3 AimPoint(Player player, float range, out bool hitSomething)
    {
        Transform cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
        Vector3 eyes = cam != null ? cam.position : player.GetEyePoint();
        Vector3 look = cam != null ? cam.forward : player.GetLookDir();
        // Characters are included so the crosshair can rest on a creature or another player.
        int mask = GroundMask | LayerMask.GetMask("character", "character_net");
        // RaycastAll returns hits in no set order, so the nearest hit not on the wielder is
        // tracked by hand.
        RaycastHit[] hits = Physics.RaycastAll(eyes, look, range, mask, QueryTriggerInteraction.Ignore);
        float nearest = float.MaxValue;
        // With no hit the point is the far end of the ray and hitSomething stays false.
        Vector3 point = eyes + look * range;
        hitSomething = false;
        foreach (RaycastHit hit in hits)
        {
            if (hit.distance >= nearest || hit.collider.GetComponentInParent<Player>() == player) continue;
            nearest = hit.distance;
            point = hit.point;
            hitSomething = true;
        }
        return point;
    }

    private static void SetMode(Mode next)
    {
        // modeStart is set with every change, so each phase's age starts at zero.
        mode = next;
        modeStart = Time.time;
    }

    // ---- Lifecycle -------------------------------------------------------------------

    private static void Update(Player player)
    {
        // A player who is not Thor has any mode cancelled and charge emptied.
        if (!Plugin.IsGod(player, "Thor"))
        {
            if (mode != Mode.None) Reset(player);
            if (charge > 0f)
            {
                charge = 0f;
                SendCharge(player);
            }
            return;
        }
        if (takeInput(player) && SkyBeamKey != null && Plugin.KeyDown(SkyBeamKey.Value)) ToggleBeam(player);
        switch (mode)
        {
            case Mode.Spin: UpdateSpin(player); break;
            case Mode.Beam: UpdateBeam(player); break;
            case Mode.Leap: UpdateLeap(player); break;
            case Mode.Uppercut: UpdateUppercut(player); break;
        }
        // Outside the beam charge drains one per second in every mode; the message and broadcast
        // come once, when it reaches zero.
        if (mode != Mode.Beam && charge > 0f)
        {
            charge = Mathf.Max(0f, charge - Time.deltaTime);
            if (charge <= 0f)
            {
                SendCharge(player);
                player.Message(MessageHud.MessageType.TopLeft, Loc.T("lad_thor_charge_out"));
            }
        }
    }

    /// <summary>
    /// Only Thrown and Leap move anything in the physics step.
    /// </summary>
    private static void FixedUpdate(Player player)
    {
        switch (mode)
        {
            case Mode.Thrown: FixedThrown(player); break;
            case Mode.Leap: FixedLeap(player); break;
        }
    }

    /// <summary>
    /// Cancels whatever runs without touching charge or cooldowns.
    /// </summary>
    private static void Reset(Player player)
    {
        if (mode == Mode.Thrown) ReleaseCarried(player, Vector3.zero);
        if (marker != null)
        {
            UnityEngine.Object.Destroy(marker.gameObject);
            marker = null;
        }
        SetMode(Mode.None);
        ThorStormFx.Broadcast(player, FxEnd);
    }

    /// <summary>
    /// Reflection accessors for members that are not public: the body, the highest air altitude and
    /// the input check.
    /// </summary>
    private static readonly AccessTools.FieldRef<Character, Rigidbody> characterBody = AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");
    private static readonly AccessTools.FieldRef<Character, float> maxAirAltitude = AccessTools.FieldRefAccess<Character, float>("m_maxAirAltitude");
    private static readonly System.Func<Player, bool> takeInput = AccessTools.MethodDelegate<System.Func<Player, bool>>(AccessTools.Method(typeof(Player), "TakeInput"));
    private static readonly List<Character> carried = new();
    private static readonly HashSet<Character> touched = new();
    private static readonly HashSet<IDestructible> wrecked = new();
    private static float lastChargeSent = -1f;

    [HarmonyPatch(typeof(Player), "Update")]
    private static class Player_Update_Patch
    {
        private static void Postfix(Player __instance)
        {
            // Only the local player drives these abilities.
            if (__instance == Player.m_localPlayer) Update(__instance);
        }
    }

    internal static class Character_CustomFixedUpdate_Patch
    {
        internal static void Postfix(Character __instance)
        {
            // Physics handlers run only for the local player and only while a mode is active.
            if (mode != Mode.None && __instance == Player.m_localPlayer && __instance is Player player) FixedUpdate(player);
        }
    }

    // While a move runs the attacks are held back; outside the throw the player
    // also stands still and cannot block, jump or dodge.
    [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
    private static class Player_SetControls_Patch
    {
        private static void Prefix(Player __instance, ref Vector3 movedir, ref bool attack, ref bool attackHold,
            ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool block, ref bool blockHold,
            ref bool jump, ref bool dodge)
        {
            // Other characters' controls are left alone.
            if (__instance != Player.m_localPlayer) return;
            if (mode == Mode.None)
            {
                // With a charge the block is taken over: a fresh press starts the uppercut.
                bool heldBlock = block || blockHold;
                // While charged with a hammer in hand the normal guard never happens; a fresh
                // press starts the uppercut.
                if (IsCharged && !ThorReturn.Away && Plugin.IsHammer(__instance.GetCurrentWeapon()))
                {
                    block = blockHold = false;
                    if (heldBlock && !blockWasHeld && CanUppercut(__instance))
                    {
                        uppercutStruck = false;
                        SetMode(Mode.Uppercut);
                        ThorStormFx.Broadcast(__instance, FxUppercut);
                    }
                }
                // Not updated while a mode runs, so a block held through an uppercut does not
                // start another until let go.
                blockWasHeld = heldBlock;
                // A just-started uppercut falls through and has its controls cleared this same
                // frame.
                if (mode == Mode.None) return;
            }

            attack = attackHold = secondaryAttack = secondaryAttackHold = false;
            // While the hammer flies Thor can still move, block, jump and dodge.
            if (mode == Mode.Thrown) return;
            movedir = Vector3.zero;
            block = blockHold = jump = dodge = false;
        }
    }

    // With a charge the secondary attack starts the leap: a rise, a hover while the
    // landing is aimed, then a dive into the lightning slam.
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
    private static class Humanoid_StartAttack_Patch
    {
        private static bool Prefix(Humanoid __instance, bool secondaryAttack, ref bool __result)
        {
            // Other characters and non-players attack as usual.
            if (__instance != Player.m_localPlayer || __instance is not Player player) return true;
            // Any running mode cancels every attack.
            if (mode != Mode.None) { __result = false; return false; }
            // TryStartLeap also returns true on a refusal, so a refused leap still cancels the
            // secondary attack.
            if (secondaryAttack && !Plugin.Throwing && !ThorGauntlets.Kicking && IsCharged && TryStartLeap(player))
            {
                __result = false;
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(Attack), nameof(Attack.Start))]
    private static class Attack_Start_Patch
    {
        /// <summary>
        /// Runs before the attack starts so the swapped animation is the one used.
        /// </summary>
        private static void Prefix(Attack __instance, Humanoid character, ItemDrop.ItemData weapon) => OnAttackStart(__instance, character, weapon);
    }

    [HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
    private static class Attack_OnAttackTrigger_Patch
    {
        /// <summary>
        /// Runs after the trigger, so the lightning follows the swing's own hit.
        /// </summary>
        private static void Postfix(Attack __instance, Humanoid ___m_character) => OnAttackTrigger(__instance, ___m_character);
    }

    [HarmonyPatch(typeof(Player), "OnDestroy")]
    private static class Player_OnDestroy_Patch
    {
        private static void Prefix(Player __instance)
        {
            // Only the local player's destruction clears the shared state.
            if (__instance != Player.m_localPlayer) return;
            // Mode, charge and the carried list are cleared without a broadcast; cooldown times
            // are kept.
            mode = Mode.None;
            charge = 0f;
            lastChargeSent = -1f;
            carried.Clear();
            ThorFling.Reset(__instance);
        }
    }

    /// <summary>
    /// Spin, Beam and Leap are entered from their start methods, Thrown only from Throw, and
    /// Uppercut only from the controls patch.
    /// </summary>
    private enum Mode
    {
        None,
        Spin,
        Thrown,
        Beam,
        Leap,
        Uppercut,
    }
}
