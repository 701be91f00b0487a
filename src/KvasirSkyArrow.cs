using HarmonyLib;
using NorseDemigods;
using UnityEngine;

namespace LoreAccurateDemigods;

/// <summary>
/// Kvasir's sky arrow. While the player aims, it spends energy. The arrow
/// then climbs above the ground, and the player steers it with the camera
/// following. When it drops, it calls down a rain at the spot below it.
/// </summary>
internal static class KvasirSkyArrow
{
    /// <summary>
    /// These values are written to the player's ZDO. Zero means no arrow, and that is what Finish
    /// writes.
    /// </summary>
    public const int StateAim = 1;
    public const int StateFlight = 2;
    public const int StateReturn = 3;

    /// <summary>Routed RPC that starts the rain on every client.</summary>
    private const string RainRpc = "LAD_SkyRain";

    /// <summary>The arrow climbs to this many metres above the spot it left the ground.</summary>
    private const float CruiseHeight = 50f;

    /// <summary>Lowest the arrow is allowed to fly over terrain.</summary>
    private const float MinClearance = 15f;
    private const float RiseSpeed = 75f;
    private const float FlySpeed = 38f;
    private const float TurnRate = 130f;    // degrees per second
    private const float CameraBack = 14f;
    /// <summary>
    /// Seconds for the camera to move from the player to the arrow during the rise.
    /// </summary>
    private const float BlendIn = 0.5f;
    private const float ReturnTime = 0.8f;

    /// <summary>The arrow's position is written to the network at most ten times a second.</summary>
    private const float PositionSendInterval = 0.1f;
    /// <summary>
    /// Other clients farther than this many metres from the rain's centre do not spawn it.
    /// </summary>
    private const float RainSeenFrom = 250f;
    /// <summary>
    /// Spending 3 energy gives 2 + 2 * 3 = 8 seconds of rain.
    /// </summary>
    private const float RainBaseSeconds = 2f;
    private const float RainSecondsPerEnergy = 2f;
    private const float RainWidthPerEnergy = 0.2f;
    /// <summary>
    /// The width factor is 0.8 + 0.2 per energy. It hits this cap from 7 energy on (0.8 + 1.4 =
    /// 2.2).
    /// </summary>
    private const float RainMaxWidth = 2.2f;

    private static Phase phase;
    private static float phaseStart;
    private static float nextDrain;
    private static float nextPositionSend;
    private static float readyAt;
    private static bool dropNow;
    private static float cruise;
    private static float flightStart;
    private static int spent;
    private static Vector3 position;
    private static Vector3 heading;

    public static bool BlockHeld;

    /// <summary>
    /// Stable hashes give every client the same keys.
    /// </summary>
    public static readonly int StateKey = "opt_skyarrow".GetStableHashCode();
    public static readonly int PositionKey = "opt_skyarrow_pos".GetStableHashCode();
    private static readonly System.Func<Player, bool> takeInput =
        AccessTools.MethodDelegate<System.Func<Player, bool>>(
            AccessTools.Method(typeof(Player), "TakeInput"));

    /// <summary>
    /// The order matters. Buried and the camera patch compare phases with &gt;= and &lt;, so Rise
    /// must stay first of the airborne phases.
    /// </summary>
    private enum Phase { None, Aim, Rise, Steer, Return }

    public static bool Active => phase != Phase.None;
    public static bool Aiming => phase == Phase.Aim;
    public static bool Buried => phase >= Phase.Rise;

    public static int Spent => spent;
    public static int RainSeconds => Mathf.RoundToInt(RainBaseSeconds + RainSecondsPerEnergy * spent);

    /// <summary>
    /// Radius of the rain, which grows with the energy spent and is capped at
    /// RainMaxWidth times the configured radius.
    /// </summary>
    public static float RainRadius => Plugin.SkyRainRadius.Value * Mathf.Min(RainMaxWidth, 0.8f + RainWidthPerEnergy * spent);
    public static float CooldownLeft => Mathf.Max(0f, readyAt - Time.time);
    public static Vector3 ArrowPosition => position;

    /// <summary>
    /// True when the local player is Kvasir holding a bow. The throw key
    /// then aims the arrow.
    /// </summary>
    public static bool HandlesThrowKey
    {
        get
        {
            Player player = Player.m_localPlayer;
            return player != null && Plugin.IsGod(player, "Kvasir") && KvasirAbilities.IsBow(player.GetCurrentWeapon());
        }
    }

    // --- rain ----------------------------------------------------------------

    public static void RegisterRpc()
    {
        ZRoutedRpc.instance?.Register<ZDOID, Vector3, Vector3, float, bool>(RainRpc, RPC_Rain);
    }

    private static void RPC_Rain(long sender, ZDOID caster, Vector3 center, Vector3 size, float damage, bool pvp)
    {
        GameObject go = ZNetScene.instance?.FindInstance(caster);
        Player owner = go != null ? go.GetComponent<Player>() : null;
        Player local = Player.m_localPlayer;
        // Only the caster's client passes an owner to SkyRain. All other clients pass null.
        bool own = owner == local;
        if (Plugin.Headless || (!own && (local == null || Vector3.Distance(local.transform.position, center) > RainSeenFrom)))
        {
            return;
        }
        // size carries the rain's seconds in x and its radius in y, as packed by the sender.
        SkyRain.Spawn(center, size.x, size.y, own ? owner : null, damage, pvp);
    }

    // --- state ---------------------------------------------------------------

    private static void SetState(Player player, int value)
    {
        ZNetView nview = KvasirDisguise.nview(player);
        if (nview != null && nview.IsValid())
        {
            nview.GetZDO().Set(StateKey, value);
        }
    }

    private static void SetPosition(Player player)
    {
        // Position writes are limited to ten per second, whatever the frame rate.
        if (Time.time < nextPositionSend) return;
        nextPositionSend = Time.time + PositionSendInterval;
        ZNetView nview = KvasirDisguise.nview(player);
        if (nview != null && nview.IsValid())
        {
            nview.GetZDO().Set(PositionKey, position);
        }
    }

    // --- casting -------------------------------------------------------------

    /// <summary>
    /// Starts aiming and spends the first energy. Releasing the throw key
    /// fires the arrow.
    /// </summary>
    private static void TryStart(Player player)
    {
        if (!BlockHeld)
        {
            return;
        }
        // Aiming never starts while another Kvasir ability is active.
        if (!HandlesThrowKey || player.InAttack() || KvasirBook.Reading ||
            KvasirAbilities.GhostActive || KvasirGrab.Active || KvasirClimb.Active ||
            KvasirDisguise.Active)
        {
            return;
        }
        if (Time.time < readyAt)
        {
            KvasirAbilities.Message(player, Loc.T("lad_cd_arrow", Mathf.CeilToInt(readyAt - Time.time)));
            return;
        }
        if (!Helper.TryGetDemigodStatusEffect(player, out SE_Demigod demigodEffect) || demigodEffect.Energy <= 0)
        {
            KvasirAbilities.Message(player, Loc.T("lad_no_energy"));
            return;
        }
        // One energy is taken as soon as aiming starts. Tick takes one more each second while the
        // key is held.
        demigodEffect.RemoveEnergy(1);
        spent = 1;
        nextDrain = Time.time + 1f;
        phase = Phase.Aim;
        phaseStart = Time.time;
        SetState(player, StateAim);
    }

    private static void Fire(Player player)
    {
        Vector3 look = player.GetLookDir();
        look.y = 0f;
        // If the player looks straight up or down, the flattened look is near zero, so the body's
        // facing is used.
        heading = look.sqrMagnitude > 0.001f ? look.normalized : player.transform.forward;
        position = player.GetCenterPoint() + Vector3.up * 0.6f;
        // The cruise height is fixed at launch from the ground under the caster. Later terrain
        // only raises the arrow through MinClearance.
        cruise = Ground(position) + CruiseHeight;
        // Clearing the throttle sends the launch position at once.
        nextPositionSend = 0f;
        phase = Phase.Rise;
        phaseStart = Time.time;
        SetPosition(player);
        SetState(player, StateFlight);
        Helper.PlaySoundEffect(NorseDemigods.Resources.SfxEnergyBlast, player.transform);
    }

    public static void DropRain()
    {
        if (phase == Phase.Steer)
        {
            dropNow = true;
        }
    }

    /// <summary>
    /// Ground height, never below the water level. Where no ground is loaded,
    /// it uses the world generator, or the point's own height.
    /// </summary>
    internal static float Ground(Vector3 p)
    {
        ZoneSystem zones = ZoneSystem.instance;
        if (zones == null)
        {
            return p.y;
        }
        if (!zones.GetGroundHeight(p, out float height))
        {
            height = WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(p.x, p.z) : p.y;
        }
        // Over water the result is the water level, so the arrow keeps its clearance above the
        // surface and the rain lands on it.
        return Mathf.Max(height, zones.m_waterLevel);
    }

    private static void Tick(Player player, float dt)
    {
        // Switching away from the bow while aiming cancels the cast. Energy already spent is not
        // returned.
        if (player.IsDead() || (phase == Phase.Aim && !KvasirAbilities.IsBow(player.GetCurrentWeapon())))
        {
            Finish(player);
            return;
        }
        switch (phase)
        {
            case Phase.Aim:
                KvasirBook.FaceCamera(player);
                if (!Plugin.KeyHeld(Plugin.GetThrowKey()))
                {
                    Fire(player);
                }
                else if (Time.time >= nextDrain && Helper.TryGetDemigodStatusEffect(player, out SE_Demigod demigodEffect) && demigodEffect.Energy > 0)
                {
                    demigodEffect.RemoveEnergy(1);
                    spent++;
                    nextDrain = Time.time + 1f;
                }
                break;

            case Phase.Rise:
                position = Vector3.MoveTowards(
                    position, new Vector3(position.x, cruise, position.z) + heading * 12f, RiseSpeed * dt);
                if (position.y >= cruise - 0.5f)
                {
                    phase = Phase.Steer;
                    flightStart = Time.time;
                    dropNow = false;
                    player.Message(MessageHud.MessageType.TopLeft, Loc.T("lad_arrow_drop"));
                }
                SetPosition(player);
                break;

            case Phase.Steer:
            {
                Vector3 look = player.GetLookDir();
                look.y = 0f;
                if (look.sqrMagnitude > 0.001f)
                {
                    // The turn is limited to 130 degrees per second. The height is kept unchanged
                    // by the steering.
                    heading = Vector3.RotateTowards(heading, look.normalized, TurnRate * Mathf.Deg2Rad * dt, 0f).normalized;
                }
                position += heading * (FlySpeed * dt);
                // Height changes by at most 30 m/s toward whichever is higher: cruise height or 15
                // m above the ground below.
                position.y = Mathf.MoveTowards(position.y, Mathf.Max(cruise, Ground(position) + MinClearance), 30f * dt);
                SetPosition(player);
                // Only the owner draws the marking — other clients see the
                // arrow itself, which is what matters to them.
                SkyArrowMarks.Show(player, new Vector3(position.x, Ground(position), position.z), RainRadius);
                // The rain drops when DropRain asks for it or when the configured flight time runs
                // out.
                if (dropNow || Time.time - flightStart >= Plugin.SkyArrowFlightTime.Value)
                {
                    Vector3 point = new Vector3(position.x, Ground(position), position.z);
                    float damage = (Plugin.SkyRainDamage.Value + Plugin.SkyRainDamagePerLevel.Value * Plugin.DemigodLevel(player)) * Plugin.Balance;
                    ZRoutedRpc.instance?.InvokeRoutedRPC(
                        0L, RainRpc, player.GetZDOID(), point,
                        new Vector3(RainSeconds, RainRadius, 0f), damage, player.IsPVPEnabled());
                    SkyArrowMarks.Clear();
                    phase = Phase.Return;
                    phaseStart = Time.time;
                    // The cooldown counts from the drop, not from the start of aiming.
                    readyAt = Time.time + Plugin.SkyArrowCooldown.Value;
                    SetState(player, StateReturn);
                }
                break;
            }

            case Phase.Return:
                if (Time.time - phaseStart >= ReturnTime)
                {
                    Finish(player);
                }
                break;
        }
    }

    private static void Finish(Player player)
    {
        phase = Phase.None;
        SkyArrowMarks.Clear();
        SetState(player, 0);
    }

    /// <summary>Clears client-side arrow state so a new world doesn't inherit it.</summary>
    public static void Reset()
    {
        // No ZDO is written here, because there may be no player to write to.
        phase = Phase.None;
        SkyArrowMarks.Clear();
    }

    /// <summary>
    /// Moves the camera behind the arrow while it flies and blends it back to
    /// the player when the arrow returns.
    /// </summary>
    [HarmonyPatch(typeof(GameCamera), "GetCameraPosition")]
    private static class GameCamera_GetCameraPosition_Patch
    {
        private static void Postfix(ref Vector3 pos, ref Quaternion rot)
        {
            if (phase < Phase.Rise)
            {
                return;
            }
            // The camera blends in over 0.5 s during the rise, stays on the arrow while steering,
            // and blends back over 0.8 s on return. At 0.4 s into the return it is halfway.
            float amount = phase == Phase.Return
                ? 1f - Mathf.Clamp01((Time.time - phaseStart) / ReturnTime)
                : Mathf.Clamp01((Time.time - phaseStart) / BlendIn);
            if (phase == Phase.Steer)
            {
                amount = 1f;
            }
            // The camera sits 14 m behind the arrow along the camera's own facing, and 2 m above
            // it.
            Vector3 target = position - (rot * Vector3.forward) * CameraBack + Vector3.up * 2f;
            pos = Vector3.Lerp(pos, target, Mathf.SmoothStep(0f, 1f, amount));
        }
    }

    [HarmonyPatch(typeof(Player), "Update")]
    private static class Player_Update_Patch
    {
        private static void Postfix(Player __instance)
        {
            if (__instance == Player.m_localPlayer)
            {
                if (phase != Phase.None)
                {
                    Tick(__instance, Time.deltaTime);
                }
                else if (BlockHeld && Plugin.KeyDown(Plugin.GetThrowKey()) && takeInput(__instance))
                {
                    TryStart(__instance);
                }
            }

            // A late joiner gets the arrow's state but never the start of its
            // flight, so they pick the arrow up already airborne instead.
            ZNetView nview = KvasirDisguise.nview(__instance);
            // This runs for every player, not just the local one. The component check keeps it to
            // one SkyArrowFx per player.
            if (nview != null && nview.IsValid() &&
                nview.GetZDO().GetInt(StateKey) != 0 &&
                __instance.GetComponent<SkyArrowFx>() == null)
            {
                __instance.gameObject.AddComponent<SkyArrowFx>();
            }
        }
    }
}
