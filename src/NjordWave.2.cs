using HarmonyLib;
using NorseDemigods;
using System;
using UnityEngine;

namespace LoreAccurateDemigods;

// While Njord's chord is held at the helm, a wave lifts the ship above the
// sea and pushes it along its heading, with an extra push in the first
// seconds. The rudder still steers. Energy drains while it runs.
internal static class NjordWave
{
  /// <summary>
  /// Full wave height is reached after 1.1 s held. StartKick is both the initial forward kick in
  /// m/s and the gain on height error in FixedUpdate.
  /// </summary>
  private const float RiseTime = 1.1f;
  private const float StartKick = 2.5f;
  /// <summary>
  /// An extra 70% push that fades out over the first 3 s.
  /// </summary>
  private const float EarlyPush = 0.7f;
  private const float EarlyTime = 3f;
  private const float SplashInterval = 0.6f;
  private const float TurnRate = 0.45f;
  private const float TurnFollow = 1.5f;

  /// <summary>
  /// Bound once to Player.TakeInput. The wave is called only while it returns true.
  /// </summary>
  private static readonly Func<Player, bool> takeInput =
    AccessTools.MethodDelegate<Func<Player, bool>>(
      AccessTools.Method(typeof(Player), "TakeInput"));

  private static Ship ship;
  private static Rigidbody shipBody;
  private static float heldTime;
  private static float drainTimer;
  private static float splashTimer;

  public static bool Active
  {
    get { return ship != null; }
  }

  // The liquid level at a point, falling back to the world's water level.
  public static float SeaLevel(Vector3 point)
  {
    float surface = ZoneSystem.instance != null
      ? ZoneSystem.instance.m_waterLevel
      : 30f;
    float level = Floating.GetLiquidLevel(
      new Vector3(point.x, surface, point.z), 1f);
    // A level at or below -1000 is taken as no liquid found.
    return level > -1000f ? level : surface;
  }

  // Holding left shift while steering a ship calls the wave; letting go or
  // leaving the helm ends it.
  private static void Update(Player player)
  {
    Ship aboard = player.GetControlledShip();
    bool calling = aboard != null && Input.GetKey(KeyCode.LeftShift)
      && takeInput(player) && Plugin.IsGod(player, "Njord");
    // Stop runs before Start, so moving to another ship ends the old wave and starts a new one in
    // the same frame.
    if (Active && (!calling || aboard != ship))
    {
      Stop(player);
    }
    if (calling && !Active)
    {
      Start(player, aboard);
    }
    if (!Active)
    {
      return;
    }
    heldTime += Time.deltaTime;
    // drainTimer starts at 0, so the first energy point is taken on the first held frame. Adding
    // to it keeps any overshoot, so long frames lose no ticks.
    drainTimer -= Time.deltaTime;
    if (drainTimer <= 0f)
    {
      SE_Demigod se;
      if (!Helper.TryGetDemigodStatusEffect(player, out se) || se.Energy <= 0)
      {
        player.Message(MessageHud.MessageType.Center,
          Loc.T("lad_no_energy"));
        Stop(player);
        return;
      }
      se.RemoveEnergy(1);
      // After the configured time it drains twice as fast.
      drainTimer += heldTime >= Plugin.WaveDoubleCostAfter.Value ? 0.5f : 1f;
    }
  }

  private static void Start(Player player, Ship target)
  {
    SE_Demigod se;
    if (!Helper.TryGetDemigodStatusEffect(player, out se) || se.Energy <= 0)
    {
      return;
    }
    // Own it locally before touching it, or the sync fights the simulation.
    ZNetView view = target.GetComponent<ZNetView>();
    if (view == null || !view.IsValid())
    {
      return;
    }
    if (!view.IsOwner())
    {
      view.ClaimOwnership();
    }
    ship = target;
    shipBody = target.GetComponent<Rigidbody>();
    // Without a Rigidbody the wave counts as active, but FixedUpdate does nothing.
    if (shipBody != null)
    {
      Vector3 bow = target.transform.forward;
      bow.y = 0f;
      shipBody.linearVelocity += bow.normalized * StartKick;
    }
    heldTime = 0f;
    drainTimer = 0f;
    splashTimer = 0f;
    NjordFx.Broadcast(player, 10, Vector3.zero,
      KvasirAbilities.IdOf(target));
    Helper.PlaySoundEffect(NorseDemigods.Resources.SfxWaterSplash,
      target.transform.position);
  }

  private static void Stop(Player player)
  {
    if (ship != null)
    {
      // Sends 11 for the same ship Start announced with 10.
      NjordFx.Broadcast(player, 11, Vector3.zero,
        KvasirAbilities.IdOf(ship));
    }
    ship = null;
    shipBody = null;
  }

  // Physics drives the ship, so rise and push belong at the physics step.
  private static void FixedUpdate()
  {
    if (shipBody == null)
    {
      return;
    }
    float dt = Time.fixedDeltaTime;
    Vector3 hull = shipBody.position;
    float sea = NjordWave.SeaLevel(hull);
    float ease = Mathf.SmoothStep(0f, 1f, heldTime / RiseTime);
    float target = sea + Plugin.WaveHeight.Value * ease;
    Vector3 v = shipBody.linearVelocity;
    // Vertical speed aims at 2.5 × the height error, clamped to -3..9 m/s. For example, 2 m below
    // target gives 5 m/s up, and each step closes a quarter of the gap.
    float rise = Mathf.Clamp((target - hull.y) * StartKick, -3f, 9f);
    v.y = Mathf.Lerp(v.y, rise, 0.25f);
    Vector3 bow = ship.transform.forward;
    bow.y = 0f;
    // The configured push, with an extra share that fades over the first
    // seconds.
    float push = Plugin.WavePush.Value
      * (1f + EarlyPush * Mathf.Clamp01(1f - heldTime / EarlyTime));
    // The push is ×1.7 at 0 s, ×1.35 at 1.5 s and ×1 from 3 s on.
    v += bow.normalized * (push * dt);
    // Turn the horizontal velocity toward the bow.
    Vector3 flat = new Vector3(v.x, 0f, v.z);
    Vector3 heading = bow.normalized * flat.magnitude;
    // Keeps the horizontal speed and rotates it toward the bow by TurnFollow × dt per step, which
    // is 3% at a 0.02 s step.
    Vector3 blended = Vector3.Lerp(flat, heading, TurnFollow * dt);
    v = new Vector3(blended.x, v.y, blended.z);
    // The rudder's turning authority, scaled down.
    Vector3 spin = shipBody.angularVelocity;
    // The yaw rate eases toward the rudder value × 0.45.
    spin.y = Mathf.Lerp(spin.y, ship.GetRudderValue() * TurnRate, 4f * dt);
    shipBody.angularVelocity = spin;
    shipBody.linearVelocity = v;
    splashTimer -= dt;
    if (splashTimer <= 0f)
    {
      splashTimer = SplashInterval;
      // A splash every 0.6 s on the sea surface, 4 to 9 m from the hull.
      Vector2 offset = UnityEngine.Random.insideUnitCircle.normalized
        * UnityEngine.Random.Range(4f, 9f);
      Vector3 spot = new Vector3(hull.x + offset.x, sea, hull.z + offset.y);
      Helper.DestroyFx(Helper.SpawnGameObject(NorseDemigods.Resources.FxWaterImpact, spot,
        Quaternion.identity));
    }
  }

  internal static class Character_CustomFixedUpdate_Patch
  {
    internal static void Postfix(Character __instance)
    {
      // Runs only from the local player's physics step, so the ship is driven once per step on
      // this client.
      if (shipBody != null && __instance == Player.m_localPlayer)
      {
        FixedUpdate();
      }
    }
  }

  [HarmonyPatch(typeof(Player), "Update")]
  private static class Player_Update_Patch
  {
    private static void Postfix(Player __instance)
    {
      // Cheap exit, but while the wave is active this must still run so that releasing shift ends
      // it.
      if (!Active && !Input.GetKey(KeyCode.LeftShift))
      {
        return;
      }
      if (__instance != Player.m_localPlayer)
      {
        return;
      }
      Update(__instance);
    }
  }

  [HarmonyPatch(typeof(Player), "OnDestroy")]
  private static class Player_OnDestroy_Patch
  {
    private static void Prefix(Player __instance)
    {
      if (__instance != Player.m_localPlayer)
      {
        return;
      }
      // Drops the wave state without sending the stop broadcast.
      ship = null;
      shipBody = null;
    }
  }
}
