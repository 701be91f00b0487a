/*
 * Runs Njord's two eye-patch abilities as one state machine kept in static fields: move,
 * moveStart, and the path, marked and grabsLeft collections. The Player.Update postfix drives only
 * the local player. It syncs patch wear through each player's ZDO, reads the key as a tap or a
 * hold, and steps the beam and tentacle phases, which start Seize and LashHit coroutines on
 * Plugin.Instance. The serpent phases advance only in FixedStep, which pins the caster, moves the
 * head, records its path, hits enemies and writes the head position to the ZDO. Effects reach
 * every client as a routed RPC carrying a Kind code that EyePatchFx.Play renders. Further Harmony
 * patches move the camera, mute controls, block damage to the caster and apply serpent venom.
 */
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace LoreAccurateDemigods;

// NJORD, WORLD-EATER: with the eye patch on, tapping the key opens his eye on one
// long beam and tentacles seize what it marks; holding the key sends out the serpent.
internal static class WorldEater
{
    /// <summary>
    /// Name under which RegisterRpc registers RPC_Fx and Broadcast sends. Both must use the same
    /// string.
    /// </summary>
    private const string RpcName = "LAD_WorldEater";
    /// <summary>
    /// Kind codes travel as the int argument of the RPC, and each client's EyePatchFx.Play picks an
    /// effect from them, so the values must stay matched on both sides.
    /// </summary>
    public const int KindWipe = 1;
    public const int KindBeam = 2;
    public const int KindMark = 3;
    public const int KindTentacles = 4;
    public const int KindGrab = 5;
    public const int KindSlam = 6;
    public const int KindTentaclesOff = 7;
    public const int KindRise = 8;
    public const int KindSerpent = 9;
    public const int KindRetract = 10;
    public const int KindEnd = 11;
    public const int KindLet = 12;
    public const int KindLash = 13;

    /// <summary>
    /// The declaration order matters. The checks move &lt; Move.Rise and Wipe..Tentacles split the
    /// beam phases from the serpent phases in FixedStep, the camera, controls and damage patches.
    /// </summary>
    private enum Move { None, Wipe, Beam, Tentacles, Rise, Serpent, Retract }
    /// <summary>
    /// The single shared phase for both abilities. moveStart is the Time.time the current phase
    /// began, and phase timers measure t from it.
    /// </summary>
    private static Move move;
    private static float moveStart;
    /// <summary>
    /// Time.time at which the beam may be used again. It is set when the beam starts, so the
    /// cooldown runs from the tap.
    /// </summary>
    private static float beamReady;

    /// <summary>
    /// ZDO keys. PatchKey holds 1 or 0 for patch worn. HeadKey holds the serpent head position,
    /// with Vector3.zero meaning no serpent is out (see End and SerpentBite).
    /// </summary>
    public static readonly int PatchKey = "opt_eyepatch".GetStableHashCode();
    public static readonly int HeadKey = "opt_serpent_head".GetStableHashCode();

    // A press held this long is the serpent; a shorter tap is the beam.
    private const float HoldTime = 0.4f;
    /// <summary>
    /// The Wipe phase lasts 0.7 s, then the Beam phase marks for 3 s. Tentacles therefore rise 3.7
    /// s after the tap.
    /// </summary>
    private const float WipeTime = 0.7f;
    private const float BeamTime = 3.0f;
    public const float BeamRange = 45f;
    /// <summary>
    /// Beam radius grows 0.18 m per metre along the sight line. At 20 m it is 0.5 + 20 × 0.18 = 4.1
    /// m, plus the enemy's own radius (see Mark).
    /// </summary>
    public const float BeamSpread = 0.18f;
    /// <summary>
    /// At most five enemies can be marked by one beam.
    /// </summary>
    private const int MaxMarks = 5;

    // Tentacles reach out, lift, hang and slam each marked enemy.
    private const float ReachTime = 0.35f;
    /// <summary>
    /// LiftTime doubles as the wait for the tentacle's reach and the ease-in time of each lift
    /// inside a slam.
    /// </summary>
    private const float LiftTime = 0.35f;
    private const float HangTime = 1.0f;
    private const float SlamTime = 0.15f;
    private const float LiftHeight = 3.5f;
    private const int Slams = 3;
    /// <summary>
    /// Each carried victim lands between 5 and 14 m from the player.
    /// </summary>
    private const float CarryMin = 5f;
    private const float CarryMax = 14f;
    // Tentacles churning over the ground between grabs, so the field reads
    // as a living sea under your feet and not as bare soil until someone is caught.
    private const float LashMinTime = 2.5f;
    /// <summary>
    /// Lash tuning: damage lands LashFall seconds after the strike, on enemies within LashRadius,
    /// for LashShare (30%) of the slam damage.
    /// </summary>
    private const float LashRadius = 2.2f;
    private const float LashFall = 0.32f;
    private const float LashShare = 0.30f;
    public const float StrikeFall = 0.32f;

    // How long the serpent's venom lasts on a victim.
    public const float SerpentPoisonTime = 10f;
    // How long the serpent's bite slows.
    public const float SerpentSlowTime = 5f;
    /// <summary>
    /// Fling velocity after the slams: 13 m/s straight away from the player plus 8 m/s upward.
    /// </summary>
    private const float FlingSpeed = 13f;
    private const float FlingLift = 8f;

    /// <summary>
    /// Serpent timeline: Rise for 1 s, Serpent for 3.5 s, Retract for 1.5 s.
    /// </summary>
    private const float RiseTime = 1.0f;
    private const float SerpentTime = 3.5f;
    private const float RetractTime = 1.5f;
    /// <summary>
    /// Length of the steep climb at the start of the Serpent phase. CameraWeight also uses it as
    /// the camera ease length during Rise.
    /// </summary>
    private const float EmergeTime = 0.6f;
    // After surfacing the serpent turns toward where the player looks, at a
    // limited rate so the turn reads as a maneuver, not a snap.
    private const float SerpentSpeed = 42f;
    private const float SerpentTurn = 30f;
    private const float SerpentWobble = 18f;
    /// <summary>
    /// Cruise height of the head above the ground, around which it bobs ±3 m.
    /// </summary>
    private const float SerpentHeight = 7f;

    /// <summary>
    /// Radius of the enemy scan around the head.
    /// </summary>
    private const float HitRadius = 15f;
    // Trailing segments of his body hit too, up to BodyReach behind the head.
    private const float BodyReach = 45f;
    private const float BodyRadius = 9f;
    /// <summary>
    /// Smash scans every 0.15 s, but it hits any one enemy at most once per 0.6 s.
    /// </summary>
    private const float HitInterval = 0.15f;
    private const float HitAgain = 0.6f;
    private const float SendInterval = 0.05f; // 20 Hz head syncs
    /// <summary>
    /// Time.time gates for the head damage scan, head syncs, patch-wear polling and lash strikes.
    /// </summary>
    private static float nextHit;
    private static float nextSend;
    private static float nextPatchTick;
    private static float nextLash;

    /// <summary>
    /// Bound once through AccessTools to Player.TakeInput, so a key press is only accepted when the
    /// player takes input.
    /// </summary>
    private static readonly System.Func<Player, bool> takeInput = AccessTools.MethodDelegate<System.Func<Player, bool>>(AccessTools.Method(typeof(Player), "TakeInput"));
    /// <summary>
    /// A value of -1 means no press is being timed. Otherwise it holds the Time.time the key went
    /// down.
    /// </summary>
    private static float pressStart = -1f;
    /// <summary>
    /// Trail of head positions, at least 2 m apart, seeded from underground. Smash uses it for body
    /// hits and AlongPath uses it for the retract.
    /// </summary>
    private static readonly List<Vector3> path = new();
    /// <summary>
    /// Enemies picked by the beam. Seize takes them and LashHit skips them. TryBeam and Reset clear
    /// the list.
    /// </summary>
    private static readonly List<Character> marked = new();
    /// <summary>
    /// Number of Seize coroutines still running. Each path out of Seize decrements it once, and the
    /// tentacle phase waits for it to reach zero.
    /// </summary>
    private static int grabsLeft;

    /// <summary>
    /// Last Time.time each enemy took a serpent hit. It is cleared when the serpent surfaces.
    /// </summary>
    private static readonly Dictionary<Character, float> lastHit = new();
    private static readonly List<Character> hitBuffer = new();
    /// <summary>
    /// origin is where the caster stood at TrySerpent and is pinned to. head is the serpent's
    /// current head position. heading is its horizontal unit direction.
    /// </summary>
    private static Vector3 origin, head, heading;
    /// <summary>
    /// Distance the head has travelled. It starts at 10 m, the gap between the two seed points 18 m
    /// and 8 m below origin.
    /// </summary>
    private static float pathLength;
    private static float nextScan;

    public static void RegisterRpc()
    {
        // The null-conditional skips registration while no ZRoutedRpc instance exists.
        ZRoutedRpc.instance?.Register<ZDOID, int, Vector3, ZDOID>(RpcName, RPC_Fx);
    }

    /// <summary>
    /// True during any phase of either ability.
    /// </summary>
    public static bool Busy => move != Move.None;

    /// <summary>
    /// Target 0L routes to every peer, including this one, so the local effect also arrives via
    /// RPC_Fx. Without a routed RPC instance, the effect plays locally only.
    /// </summary>
    private static void Broadcast(Player player, int kind, Vector3 point, ZDOID other)
    {
        if (ZRoutedRpc.instance != null)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcName, player.GetZDOID(), kind, point, other);
        }
        else
        {
            EyePatchFx.Of(player).Play(kind, point, other);
        }
    }

    /// <summary>
    /// Headless instances draw nothing. Otherwise the caster is looked up by ZDOID and the effect
    /// plays on its EyePatchFx, if that object is loaded here.
    /// </summary>
    private static void RPC_Fx(long sender, ZDOID playerId, int kind, Vector3 point, ZDOID other)
    {
        if (Plugin.Headless)
        {
            return;
        }
        var go = ZNetScene.instance?.FindInstance(playerId);
        if (go != null && go.TryGetComponent<Player>(out var player))
        {
            EyePatchFx.Of(player).Play(kind, point, other);
        }
    }

    // Whether the local player wears the patch; every player's state is shared
    // through their ZDO so remote wearers show it too.
    public static bool PatchWorn { get; private set; }

    /// <summary>
    /// Returns the first equipped inventory item that GodItems.IsItem recognises as the patch, or
    /// null when the player is null or wears none.
    /// </summary>
    public static ItemDrop.ItemData EquippedPatch(Player player)
    {
        if (player == null)
        {
            return null;
        }
        foreach (var item in player.GetInventory().GetAllItems())
        {
            if (item.m_equipped && GodItems.IsItem(item, "NjordWorldEaterPatch"))
            {
                return item;
            }
        }
        return null;
    }

    /// <summary>
    /// Polled at most every 0.5 s. It publishes the local wear flag to the local player's own ZDO,
    /// then copies every loaded player's flag to their EyePatchFx.
    /// </summary>
    private static void PatchTick(Player local)
    {
        if (Time.time < nextPatchTick)
        {
            return;
        }
        nextPatchTick = Time.time + 0.5f;

        var localNv = KvasirDisguise.nview.Invoke(local);
        if (localNv != null && localNv.IsValid())
        {
            // The ZDO is written only when the stored flag differs, so an unchanged flag is not
            // rewritten every poll.
            var worn = EquippedPatch(local) != null ? 1 : 0;
            PatchWorn = worn == 1;
            if (localNv.GetZDO().GetInt(PatchKey) != worn)
            {
                localNv.GetZDO().Set(PatchKey, worn);
            }
        }

        foreach (var player in Player.GetAllPlayers())
        {
            var nv = KvasirDisguise.nview.Invoke(player);
            var worn = nv != null && nv.IsValid() && nv.GetZDO().GetInt(PatchKey) == 1;
            var fx = player.GetComponent<EyePatchFx>();
            // Players who neither wear the patch nor already have an EyePatchFx are skipped, so
            // the component is only created for actual wearers.
            if (worn || fx != null)
            {
                (fx ?? EyePatchFx.Of(player)).Worn = worn;
            }
        }
    }

    /// <summary>
    /// Tells a tap from a hold. Any running move drops a pending press. A press counts only when
    /// the key goes down, input is taken, the player is Njord and the patch is equipped. For a
    /// press at 10.0 s, releasing at 10.25 s fires TryBeam, while still holding at 10.4 s fires
    /// TrySerpent without waiting for release.
    /// </summary>
    private static void Input(Player player)
    {
        if (move != Move.None)
        {
            pressStart = -1f;
            return;
        }

        var key = Plugin.WorldEaterKey.Value;
        if (pressStart < 0f)
        {
            if (Plugin.KeyDown(key) && takeInput(player) && Plugin.IsGod(player, "Njord") && EquippedPatch(player) != null)
            {
                pressStart = Time.time;
            }
            return;
        }

        if (!Plugin.KeyHeld(key))
        {
            pressStart = -1f;
            TryBeam(player);
        }
        else if (Time.time - pressStart >= HoldTime)
        {
            pressStart = -1f;
            TrySerpent(player);
        }
    }

    /// <summary>
    /// The caster must be alive, not attacking, attached or teleporting, and no other Njord move
    /// may be active.
    /// </summary>
    private static bool Free(Player player)
    {
        return !player.IsDead() && !player.InAttack() && !player.IsAttached() && !player.IsTeleporting()
           && !NjordLeap.Busy && !NjordTornado.Riding && !NjordBubble.Active && !NjordSwing.Active;
    }

    /// <summary>
    /// Rounds seconds up and formats as m:ss. For example, 75.2 becomes 76, which gives "1:16".
    /// </summary>
    private static string Clock(float seconds)
    {
        var s = Mathf.CeilToInt(seconds);
        return (s / 60) + ":" + (s % 60).ToString("00");
    }

    private static void TryBeam(Player player)
    {
        if (!Free(player))
        {
            return;
        }
        if (Time.time < beamReady)
        {
            player.Message(MessageHud.MessageType.TopLeft, Loc.T("lad_cd_eye", Clock(beamReady - Time.time)));
            return;
        }
        // The cooldown is set before the effects start, so it counts from the tap, not from the
        // end of the tentacles.
        beamReady = Time.time + Plugin.EyeBeamCooldown.Value;
        move = Move.Wipe;
        moveStart = Time.time;
        marked.Clear();
        Broadcast(player, KindWipe, Vector3.zero, ZDOID.None);
    }

    /// <summary>
    /// Called every frame from the Update postfix, with t measured from moveStart.
    /// </summary>
    private static void UpdateBeam(Player player, float t)
    {
        player.FaceLookDirection();

        if (move == Move.Wipe)
        {
            if (t >= WipeTime)
            {
                move = Move.Beam;
                // Zero makes the first Mark scan happen on the first Beam frame.
                nextScan = 0f;
                Broadcast(player, KindBeam, Vector3.zero, ZDOID.None);
            }
        }
        else if (move == Move.Beam)
        {
            if (Time.time >= nextScan)
            {
                nextScan = Time.time + 0.15f;
                Mark(player);
            }
            // moveStart is not reset between Wipe and Beam, so the beam ends at t = 0.7 + 3 = 3.7
            // s.
            if (t >= WipeTime + BeamTime)
            {
                move = Move.Tentacles;
                // Resetting moveStart here makes LashMinTime count from the tentacle phase.
                moveStart = Time.time;
                Broadcast(player, KindTentacles, Vector3.zero, ZDOID.None);
                grabsLeft = 0;
                nextLash = Time.time + 0.2f;

                // Dead or destroyed marks are pruned first, so the angle step below divides by the
                // victims that will actually be seized.
                marked.RemoveAll(enemy => enemy == null || enemy.IsDead());
                // Victims are spread evenly around a random start angle. With four marks they sit
                // 90° apart, each jittered by up to ±20°.
                var angle = Random.Range(0f, 360f);
                var offset = 0f;
                foreach (var enemy in marked)
                {
                    var a = angle + Random.Range(-20f, 20f);
                    angle += 360f / marked.Count;
                    // Each victim is carried to its own spot around the player,
                    // spread out in a circle between CarryMin and CarryMax away.
                    var dest = player.transform.position + Quaternion.Euler(0f, a, 0f) * Vector3.forward * Random.Range(CarryMin, CarryMax);
                    dest.y = KvasirSkyArrow.Ground(dest);
                    grabsLeft++;
                    Plugin.Instance.StartCoroutine(Seize(player, enemy, offset, dest));
                    // Each later grab starts 0.12 s after the previous one, so the fifth victim
                    // waits 0.48 s.
                    offset += 0.12f;
                }
            }
        }
        else
        {
            // Churn the ground around him while the tentacles are busy; lashes
            // leave the marked victims alone (LashHit skips them).
            if (Time.time >= nextLash)
            {
                nextLash = Time.time + Random.Range(0.15f, 0.35f);
                Lash(player);
            }
            // The phase ends only once every Seize has finished and at least 2.5 s have passed
            // since the tentacles rose.
            if (grabsLeft <= 0 && t >= LashMinTime)
            {
                move = Move.None;
                Broadcast(player, KindTentaclesOff, Vector3.zero, ZDOID.None);
            }
        }
    }

    /// <summary>
    /// Runs every 0.15 s during Beam. Each newly marked enemy is broadcast so clients can show the
    /// mark, and scanning stops once five are marked.
    /// </summary>
    private static void Mark(Player player)
    {
        var eyes = EyePatchFx.Of(player).EyePosition;
        var aim = player.GetLookDir();
        // Scan a sphere ahead of the eyes, then keep only what lies inside the
        // widening beam along the line of sight.
        foreach (var enemy in Combat.FindEnemies(player, eyes + aim * (BeamRange * 0.5f), BeamRange * 0.6f))
        {
            if (marked.Count >= MaxMarks)
            {
                return;
            }
            if (marked.Contains(enemy))
            {
                continue;
            }

            // along is the enemy's distance along the sight line. The perpendicular distance (to -
            // aim × along) must stay within the widening radius, so an enemy 10 m out passes
            // within 0.5 + 1.8 m plus its own radius.
            var to = enemy.GetCenterPoint() - eyes;
            var along = Vector3.Dot(to, aim);
            if (along < 0f || along > BeamRange)
            {
                continue;
            }

            var radius = 0.5f + along * WorldEater.BeamSpread + enemy.GetRadius();
            if ((to - aim * along).magnitude > radius)
            {
                continue;
            }

            marked.Add(enemy);
            Broadcast(player, KindMark, Vector3.zero, enemy.GetZDOID());
        }
    }

    /// <summary>
    /// Damage grows linearly with the demigod level: the base value plus the per-level value times
    /// the level.
    /// </summary>
    private static float SlamDamage(Player player) => Plugin.EyeSlamDamage.Value + Plugin.EyeSlamDamagePerLevel.Value * Plugin.DemigodLevel(player);

    // A tentacle heaves up from the ground near him and strikes whatever stands
    // on the spot for a share of the slam damage.
    private static void Lash(Player player)
    {
        // Near him, up to 9 m out.
        var spot = Random.insideUnitCircle.normalized * Random.Range(2.5f, 9f);
        // The ground height under the random spot comes from KvasirSkyArrow.Ground, so the strike
        // sits on the terrain.
        var point = player.transform.position + new Vector3(spot.x, 0f, spot.y);
        point.y = KvasirSkyArrow.Ground(point);
        Broadcast(player, WorldEater.KindLash, point, ZDOID.None);
        Plugin.Instance.StartCoroutine(LashHit(player, point));
    }

    // This only deals the lash damage; the visuals come from the broadcast.
    // Seized victims are skipped: their damage comes from the slams alone.
    private static IEnumerator LashHit(Player player, Vector3 point)
    {
        // Damage waits LashFall seconds. If the caster dies or is destroyed in that time, nothing
        // is hit.
        yield return new WaitForSeconds(LashFall);
        if (player == null || player.IsDead())
        {
            yield break;
        }
        // Each lash deals 30% of one slam's damage to each enemy within 2.2 m.
        var damage = SlamDamage(player) * LashShare;
        foreach (var enemy in Combat.FindEnemies(player, point, LashRadius))
        {
            if (marked.Contains(enemy))
            {
                continue;
            }
            Combat.Hit(player, enemy, new HitData.DamageTypes { m_blunt = damage }, 15f, 0.6f, point);
        }
    }

    // The tentacle carries its victim to its spot, lifts it, shakes it and
    // slams it down three times, then throws it away from him.
    private static IEnumerator Seize(Player player, Character enemy, float delay, Vector3 dest)
    {
        // The stagger delay comes first. A victim that died or vanished meanwhile is dropped, and
        // grabsLeft still decrements so the phase can end.
        yield return new WaitForSeconds(delay);
        if (enemy == null || enemy.IsDead() || player == null)
        {
            grabsLeft--;
            yield break;
        }
        // Visual only, the same on every client.
        Broadcast(player, KindGrab, Vector3.zero, enemy.GetZDOID());

        // Give the tentacle time to reach out.
        yield return new WaitForSeconds(LiftTime);
        if (enemy == null || player == null)
        {
            // The victim can vanish during the reach; the count still drops.
            grabsLeft--;
            yield break;
        }

        // Only non-player, non-boss characters are moved by the tentacle.
        var carry = enemy is not Player && !enemy.IsBoss();
        // Players and bosses are not carried; they are slammed where they stand.
        var view = enemy.GetComponent<ZNetView>();
        var rb = enemy.GetComponent<Rigidbody>();
        var ground = enemy != null ? enemy.transform.position : dest;
        // Hold claims ownership of the body so the carry and the slams move it here.
        if (carry && enemy != null)
        {
            // Acquire is paired with Release after the slams, and both happen only for carried
            // victims.
            AIHold.Acquire(enemy);
            var from = ground;
            var carryTime = Random.Range(0.7f, 1.2f);
            var carryStart = Time.time;
            // The victim glides to dest along an arc whose height is 3.5·sin(e·π/2) + 2·sin(e·π).
            // At e = 0.5 it is about 4.5 m up. At e = 1 it arrives exactly at LiftHeight, 3.5 m.
            while (enemy != null && !enemy.IsDead() && Time.time - carryStart < carryTime)
            {
                var eased = Mathf.SmoothStep(0f, 1f, (Time.time - carryStart) / carryTime);
                var pos = Vector3.Lerp(from, dest, eased) + Vector3.up * (LiftHeight * Mathf.Sin(eased * Mathf.PI * 0.5f) + 2f * Mathf.Sin(eased * Mathf.PI));
                Hold(view, rb, enemy, pos);
                // Waiting for fixed updates makes Hold reapply the position every physics step.
                yield return new WaitForFixedUpdate();
            }
            ground = dest;
        }

        var damage = SlamDamage(player);
        // Up to three slams, each lasting HangTime + SlamTime (1.15 s). The loop stops early if
        // the victim dies.
        for (var slam = 0; slam < Slams && enemy != null && !enemy.IsDead(); slam++)
        {
            // On the arrival slam the body is already up there: no new lift.
            var peak = slam == 0 && carry ? LiftHeight : 0f;

            var slamTime = Time.time;
            while (enemy != null && Time.time - slamTime < (HangTime + SlamTime))
            {
                // Lift, shake while hanging, then drop back to the ground.
                var t = Time.time - slamTime;
                float height;
                // While hanging, height eases to 3.5 m over 0.35 s with a 0.35 m shake. Then it
                // drops as 3.5·(1 − u²): for example, 2.6 m at u = 0.5 and 0 at u = 1. Max(0)
                // clamps the overshoot past u = 1.
                if (t < HangTime)
                {
                    height = Mathf.Lerp(peak, LiftHeight, Mathf.SmoothStep(0f, 1f, t / LiftTime))
                           + 0.35f * Mathf.Sin(t * 9f) * Mathf.Clamp01(t / LiftTime);
                }
                else
                {
                    var u = (t - HangTime) / SlamTime;
                    height = LiftHeight * (1f - u * u);
                }
                // For players and bosses the height is computed but never applied, so they stay
                // where they stand.
                if (carry)
                {
                    Hold(view, rb, enemy, ground + Vector3.up * Mathf.Max(0f, height));
                }
                yield return new WaitForFixedUpdate();
            }

            if (enemy == null || enemy.IsDead())
            {
                break;
            }
            if (carry)
            {
                // A carried victim is set back on the ground point before the damage lands.
                Hold(view, rb, enemy, ground);
            }
            else
            {
                // A victim that is not carried is slammed wherever it currently stands.
                ground = enemy.transform.position;
            }

            var hit = new HitData.DamageTypes { m_blunt = damage };
            // Each slam deals full SlamDamage, so a victim surviving all three takes three times
            // that amount.
            Combat.Hit(player, enemy, hit, 0f, 0f);
            Broadcast(player, KindSlam, ground, enemy.GetZDOID());
        }

        if (carry && enemy != null)
        {
            AIHold.Release(enemy);
        }
        if (enemy != null)
        {
            // Tells clients the tentacle lets go, whether or not the victim was carried.
            Broadcast(player, WorldEater.KindLet, Vector3.zero, enemy.GetZDOID());
        }

        // THE THROW: straight away from him.
        if (enemy != null && !enemy.IsDead() && !enemy.IsBoss() && player != null)
        {
            var away = enemy.transform.position - player.transform.position;
            away.y = 0f;
            // If the victim sits right on the caster, a random horizontal direction keeps the
            // normalized vector from being zero.
            if (away.sqrMagnitude < 0.01f)
            {
                var dir = Random.insideUnitCircle.normalized;
                away = new Vector3(dir.x, 0f, dir.y);
            }
            // For example, the launch velocity is 13 m/s along the flattened away-direction plus 8
            // m/s up.
            ThorFling.Launch(player, enemy, away.normalized * FlingSpeed + Vector3.up * FlingLift);
        }

        // Normal completion. This is the third place grabsLeft drops, one per coroutine.
        grabsLeft--;
    }

    /// <summary>
    /// Writes the Rigidbody and the transform and zeroes velocity, so no leftover motion drags the
    /// body away between physics steps.
    /// </summary>
    private static void Hold(ZNetView view, Rigidbody rb, Character enemy, Vector3 position)
    {
        if (view != null && view.IsValid() && !view.IsOwner())
        {
            view.ClaimOwnership();
        }
        if (rb != null)
        {
            rb.position = position;
            rb.linearVelocity = Vector3.zero;
        }
        enemy.transform.position = position;
    }

    /// <summary>
    /// Besides Free, the serpent needs open air and an expired cooldown. The cooldown starts on
    /// success, and origin and heading are fixed at this moment.
    /// </summary>
    private static void TrySerpent(Player player)
    {
        if (!Free(player))
        {
            return;
        }
        if (player.InInterior())
        {
            player.Message(MessageHud.MessageType.Center, Loc.T("lad_eater_indoors"));
            return;
        }
        if (Time.time < serpentReady)
        {
            player.Message(MessageHud.MessageType.TopLeft, Loc.T("lad_cd_serpent", Clock(serpentReady - Time.time)));
            return;
        }
        serpentReady = Time.time + Plugin.SerpentCooldown.Value;
        move = Move.Rise;
        moveStart = Time.time;
        origin = player.transform.position;
        var look = player.GetLookDir();
        look.y = 0f;
        // Looking straight up or down leaves almost no horizontal look, so the body's forward is
        // used instead.
        heading = look.sqrMagnitude > 0.001f ? look.normalized : player.transform.forward;
        Broadcast(player, KindRise, origin, ZDOID.None);
    }

    private static float serpentReady;

    // True while the serpent is out or retracting.
    public static bool SerpentOut => move == Move.Serpent || move == Move.Retract;

    /// <summary>
    /// Unlike SerpentOut, this also covers Rise, the same span in which the damage patch blocks
    /// hits to the caster.
    /// </summary>
    public static bool Shielded => move == Move.Rise || move == Move.Serpent || move == Move.Retract;
    public static Vector3 HeadPosition => head;

    // For the HUD: seconds left on each of Njord's cooldowns, 0 when ready.
    public static float BeamCooldownLeft => Mathf.Max(0f, beamReady - Time.time);
    public static float SerpentCooldownLeft => Mathf.Max(0f, serpentReady - Time.time);

    /// <summary>
    /// Holds the caster at origin with zero velocity. FixedStep calls it each physics step of the
    /// serpent phases.
    /// </summary>
    private static void Pin(Player player)
    {
        var rb = player.GetComponent<Rigidbody>();
        if (rb != null)
        {
            rb.position = origin;
            rb.linearVelocity = Vector3.zero;
        }
        player.transform.position = origin;
    }

    /// <summary>
    /// Limits head writes to the caster's ZDO to one per 0.05 s. Clients read this value to tell a
    /// serpent is out.
    /// </summary>
    private static void Send(Player player)
    {
        if (Time.time < nextSend)
        {
            return;
        }
        nextSend = Time.time + SendInterval;
        var nv = KvasirDisguise.nview.Invoke(player);
        if (nv != null && nv.IsValid())
        {
            nv.GetZDO().Set(HeadKey, head);
        }
    }

    /// <summary>
    /// Beam phases are ignored here. Rise waits one second, Serpent steers the head and deals
    /// damage, and Retract reels the head back along its path until End.
    /// </summary>
    public static void FixedStep(Player player)
    {
        if (move < Move.Rise)
        {
            return;
        }

        var dt = Time.fixedDeltaTime;
        var t = Time.time - moveStart;
        Pin(player);

        if (move == Move.Rise)
        {
            if (t >= RiseTime)
            {
                move = Move.Serpent;
                moveStart = Time.time;
                // The head starts 8 m underground. The path is seeded with a point 18 m down so
                // the retract has somewhere to sink to.
                head = origin + Vector3.down * 8f;
                path.Clear();
                path.Add(origin + Vector3.down * 18f);
                path.Add(head);
                pathLength = 10f;
                lastHit.Clear();
                nextHit = 0f;
                nextSend = 0f;
                // Clearing nextSend makes this Send write the starting head position at once.
                Send(player);
                Broadcast(player, KindSerpent, origin, ZDOID.None);
            }
            return;
        }

        if (move == Move.Serpent)
        {
            Vector3 direction, velocity;
            if (t < EmergeTime)
            {
                // Surfacing: steep climb, near-vertical over his head.
                var rise = t / EmergeTime;
                // The climb velocity eases from 48 up and 4 forward to 8 up and 30 forward over
                // 0.6 s.
                direction = Vector3.up * Mathf.Lerp(48f, 8f, rise) + heading * Mathf.Lerp(4f, 30f, rise);
            }
            else
            {
                // Turn him toward where you look.
                var look = player.GetLookDir();
                look.y = 0f;
                if (look.sqrMagnitude > 0.001f)
                {
                    // Turning is capped at 30°/s. With a 0.02 s fixed step that is 0.6° per step.
                    heading = Vector3.RotateTowards(heading, look.normalized, SerpentTurn * Mathf.Deg2Rad * dt, 0f).normalized;
                }
                // The swim direction swings ±18° around heading on a sine wave.
                var swim = Quaternion.Euler(0f, Mathf.Sin(t * 4.6f) * SerpentWobble, 0f) * heading;
                var targetHeight = KvasirSkyArrow.Ground(head) + SerpentHeight + 3f * Mathf.Sin(t * 2.6f);
                // Vertical speed is 2.5 times the height error, clamped to ±20 m/s. Being 4 m too
                // low gives a climb of 10 m/s.
                direction = swim * SerpentSpeed + Vector3.up * Mathf.Clamp((targetHeight - head.y) * 2.5f, -20f, 20f);
            }
            var next = head + direction * dt;
            // pathLength adds the real per-step distance, including steps too short to add a path
            // point.
            pathLength += Vector3.Distance(head, next);
            head = next;

            // A path point is recorded only once the head is 2 m from the last one.
            if (Vector3.Distance(path[path.Count - 1], head) >= 2f)
            {
                path.Add(head);
            }

            Smash(player);
            Send(player);

            // When its time runs out it retracts back along its path.
            if (t >= SerpentTime)
            {
                move = Move.Retract;
                moveStart = Time.time;
                // The head becomes the final path point, so the retract starts from where the head
                // is.
                if (path[path.Count - 1] != head)
                {
                    path.Add(head);
                }
                Broadcast(player, KindRetract, head, ZDOID.None);
            }
            return;
        }

        // The remaining distance is pathLength·(1 − back²). At 0.75 s, back = 0.5, so the head
        // sits 75% of the way along. At back = 1 it reaches the first seed point, 18 m under
        // origin.
        var back = Mathf.Clamp01(t / RetractTime);
        head = AlongPath(pathLength * (1f - back * back));
        Send(player);
        if (back >= 1f)
        {
            End(player);
        }
    }

    /// <summary>
    /// Walks the path's segments, accumulating their lengths, and interpolates within the segment
    /// that contains the distance. A distance beyond the path returns the last point, an empty path
    /// returns origin, and zero-length segments are handled.
    /// </summary>
    private static Vector3 AlongPath(float distance)
    {
        var done = 0f;
        for (var i = 1; i < path.Count; i++)
        {
            var length = Vector3.Distance(path[i - 1], path[i]);
            if (done + length >= distance)
            {
                return Vector3.Lerp(path[i - 1], path[i], length > 0f ? (distance - done) / length : 0f);
            }
            done += length;
        }
        return path.Count > 0 ? path[path.Count - 1] : origin;
    }

    /// <summary>
    /// Every 0.15 s, gathers enemies near the head plus those near trailing body points, merges
    /// them without duplicates, and hits each one not hit in the last 0.6 s with blunt and poison
    /// damage.
    /// </summary>
    private static void Smash(Player player)
    {
        if (Time.time < nextHit)
        {
            return;
        }
        nextHit = Time.time + HitInterval;

        var damage = Plugin.SerpentDamage.Value + Plugin.SerpentDamagePerLevel.Value * Plugin.DemigodLevel(player);
        var poison = Plugin.SerpentPoison.Value;

        hitBuffer.Clear();
        hitBuffer.AddRange(Combat.FindEnemies(player, head, HitRadius));

        var reach = 0f;
        // Walks back from the head until 45 m of path is covered, probing only indices divisible
        // by five. At about 2 m spacing, that is a probe roughly every 10 m of body.
        for (var i = path.Count - 1; i > 0 && reach < BodyReach; i--)
        {
            reach += Vector3.Distance(path[i], path[i - 1]);
            if (i % 5 != 0)
            {
                continue;
            }
            foreach (var enemy in Combat.FindEnemies(player, path[i], BodyRadius))
            {
                // Each enemy is hit at most once per pass.
                if (!hitBuffer.Contains(enemy))
                {
                    hitBuffer.Add(enemy);
                }
            }
        }

        foreach (var enemy in hitBuffer)
        {
            if (lastHit.TryGetValue(enemy, out var last) && Time.time - last < HitAgain)
            {
                continue;
            }
            // The timestamp is recorded before the hit, so the 0.6 s gap holds even if the hit
            // itself fails.
            lastHit[enemy] = Time.time;

            var hit = new HitData.DamageTypes { m_blunt = damage, m_poison = poison };
            Combat.Hit(player, enemy, hit, 15f * 8f, 0.8f, head - heading * 4f);
        }

        // Rocks and doodads he runs through break too, not only enemies.
        Combat.DamageEnvironment(player, head, 13f, 1500f, false, 4);
    }

    /// <summary>
    /// Zeroing HeadKey tells other clients, through SerpentBite, that no serpent is out any more.
    /// </summary>
    private static void End(Player player)
    {
        move = Move.None;
        path.Clear();
        var nv = KvasirDisguise.nview.Invoke(player);
        if (nv != null && nv.IsValid())
        {
            nv.GetZDO().Set(HeadKey, Vector3.zero);
        }
        Broadcast(player, KindEnd, origin, ZDOID.None);
        // Put him back on the ground where he stood.
        NjordTornado.BackToGround(player);
    }

    /// <summary>
    /// Clears local state only. It neither zeroes HeadKey nor broadcasts, so callers send any
    /// effect themselves.
    /// </summary>
    public static void Reset()
    {
        move = Move.None;
        pressStart = -1f;
        path.Clear();
        marked.Clear();
    }

    /// <summary>
    /// In Rise, the weight eases from 0 at t = 0.4 s to 1 at t = 1 s. In Serpent it is 1. In
    /// Retract it holds at 1 until t = 1 s, then eases to 0 at t = 1.5 s.
    /// </summary>
    private static float CameraWeight()
    {
        var t = Time.time - moveStart;
        switch (move)
        {
            case Move.Rise: return Mathf.SmoothStep(0f, 1f, (t - HoldTime) / EmergeTime);
            case Move.Serpent: return 1f;
            // The release is the same ease in reverse: no cut back to the player.
            case Move.Retract: return 1f - Mathf.SmoothStep(0f, 1f, (t - RetractTime + 0.5f) / 0.5f);
            default: return 0f;
        }
    }

    // Whether a hit came from a serpent that is out: the local caster's own
    // state, or a remote caster's synced head position.
    private static bool SerpentBite(HitData hit)
    {
        if (hit.GetAttacker() is not Player caster)
        {
            return false;
        }
        if (caster == Player.m_localPlayer)
        {
            return SerpentOut;
        }
        var nv = KvasirDisguise.nview.Invoke(caster);
        return nv != null && nv.IsValid() && nv.GetZDO().GetVec3(HeadKey, Vector3.zero) != Vector3.zero;
    }

    [HarmonyPatch(typeof(GameCamera), "GetCameraPosition")]
    private static class GameCamera_GetCameraPosition_Patch
    {
        /// <summary>
        /// Blends the game camera toward a point 75 m above and 40 m behind the focus, aimed at the
        /// focus with heading as up, by CameraWeight.
        /// </summary>
        private static void Postfix(ref Vector3 pos, ref Quaternion rot)
        {
            if (move < Move.Rise)
            {
                return;
            }
            var weight = CameraWeight();
            if (weight <= 0f)
            {
                return;
            }

            // During Rise the camera frames the caster. Afterwards it follows the head.
            var focus = move == Move.Rise ? origin + Vector3.up * 3f : head;
            var target = focus + Vector3.up * 75f - heading * 40f;
            pos = Vector3.Lerp(pos, target, weight);
            rot = Quaternion.Slerp(rot, Quaternion.LookRotation(focus - target, heading), weight);
        }
    }

    [HarmonyPatch(typeof(Player), "Update")]
    private static class Player_Update_Patch
    {
        private static void Postfix(Player __instance)
        {
            // Only the local player drives input, patch sync and the beam. Remote casters are seen
            // through RPC effects and ZDO values.
            if (__instance != Player.m_localPlayer)
            {
                return;
            }
            PatchTick(__instance);
            Input(__instance);
            // Only the beam and tentacle phases update here. The serpent phases run in FixedStep.
            if (move >= Move.Wipe && move <= Move.Tentacles)
            {
                if (__instance.IsDead())
                {
                    // On death the phase is dropped and clients are told to remove the tentacles.
                    Reset();
                    Broadcast(__instance, KindTentaclesOff, Vector3.zero, ZDOID.None);
                }
                else
                {
                    UpdateBeam(__instance, Time.time - moveStart);
                }
            }
        }
    }

    // During any of his moves no attacks, blocks, jumps, crouches or dodges.
    [HarmonyPatch(typeof(Player), "SetControls")]
    private static class Player_SetControls_Patch
    {
        /// <summary>
        /// Only affects the local player, and only while a move is active.
        /// </summary>
        private static void Prefix(Player __instance, ref Vector3 movedir, ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool block, ref bool blockHold, ref bool jump, ref bool crouch, ref bool dodge)
        {
            if (move != Move.None && __instance == Player.m_localPlayer)
            {
                if (move >= Move.Rise)
                {
                    // While the serpent is up he stands still; during the beam
                    // and tentacles he can still walk.
                    movedir = Vector3.zero;
                }
                attack = attackHold = secondaryAttack = secondaryAttackHold = block = blockHold = jump = crouch = dodge = false;
            }
        }
    }

    // He takes no damage while the serpent is up.
    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    private static class Character_ApplyDamage_Patch
    {
        /// <summary>
        /// Returning false skips ApplyDamage for the local caster from Rise through Retract.
        /// Everyone else is damaged normally.
        /// </summary>
        private static bool Prefix(Character __instance)
        {
            return move < Move.Rise || __instance != Player.m_localPlayer;
        }

        private static void Postfix(Character __instance, HitData hit)
        {
            // Venom applies only to hits that carry poison and come from a caster whose serpent is
            // out.
            if (hit == null || hit.m_damage.m_poison <= 0f || !SerpentBite(hit))
            {
                return;
            }
            // A serpent's poisoned hit leaves venom and a slow on the victim.
            SerpentVenom.Apply(__instance, WorldEater.SerpentPoisonTime, WorldEater.SerpentSlowTime, Plugin.SerpentSlow.Value);
        }
    }

    [HarmonyPatch(typeof(Player), "OnDestroy")]
    private static class Player_OnDestroy_Patch
    {
        /// <summary>
        /// Clears the local state so a new local player does not inherit a move in progress.
        /// </summary>
        private static void Prefix(Player __instance)
        {
            if (__instance == Player.m_localPlayer)
            {
                Reset();
            }
        }
    }
}
