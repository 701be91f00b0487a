/*
 * Lets the Njord player summon and ride a sea ray. Register builds a network-synced,
 * non-persistent kinematic prefab carrying RayMount. The ray key, read in a Player.Update postfix,
 * either sends a ridden ray away or runs TrySummon, which checks unlock, player state, cooldowns,
 * a water spot and energy before spawning the prefab and handing it the rider. Unlock and cooldown
 * state are strings in the player's m_customData. Other patches strip action inputs while riding
 * and make a carried player count as grounded.
 */
using System;
using System.Collections;
using System.Globalization;
using HarmonyLib;
using NorseDemigods;
using Jotunn.Managers;
using UnityEngine;

namespace LoreAccurateDemigods;

// A sea ray Njord can summon onto nearby water and ride.
internal static class NjordRay
{
  public const string PrefabName = "LAD_NjordRay";
  public const string LoreName = "LAD_NjordRay";
  private const string KnownKey = "lad_ray_known";

  public static void Register()
  {
    GameObject prefab = PrefabManager.Instance.CreateEmptyPrefab(PrefabName, true);
    // Any collider, renderer or filter the empty prefab comes with is removed, leaving no visible
    // primitive and no collision.
    foreach (Collider collider in prefab.GetComponents<Collider>())
      UnityEngine.Object.DestroyImmediate(collider);
    MeshRenderer renderer = prefab.GetComponent<MeshRenderer>();
    if (renderer != null) UnityEngine.Object.DestroyImmediate(renderer);
    MeshFilter filter = prefab.GetComponent<MeshFilter>();
    if (filter != null) UnityEngine.Object.DestroyImmediate(filter);
    // Non-persistent, so a summoned ray is not saved with the world.
    prefab.GetComponent<ZNetView>().m_persistent = false;

    Rigidbody body = prefab.AddComponent<Rigidbody>();
    // Kinematic with no gravity, so the ray moves only when code moves it; interpolation smooths
    // that motion between physics steps.
    body.isKinematic = true;
    body.useGravity = false;
    body.interpolation = RigidbodyInterpolation.Interpolate;
    ZSyncTransform sync = prefab.AddComponent<ZSyncTransform>();
    sync.m_syncPosition = true;
    sync.m_syncRotation = true;
    prefab.AddComponent<RayMount>();

    PrefabManager.Instance.AddPrefab(prefab);
    RayMount.Prepare();
  }

  // True for Njord once the ray has been learned or the Seeker Queen is down.
  public static bool Unlocked(Player player)
  {
    if (player == null || !Plugin.IsGod(player, "Njord")) return false;
    bool unlocked = player.m_customData.ContainsKey(KnownKey)
      || Progress.BossDown("defeated_queen", "TrophySeekerQueen");
    // A save that already knows the ray gets the lore entry the moment
    // anything checks.
    if (unlocked && !player.m_customData.ContainsKey("lad_known_" + LoreName))
      player.m_customData["lad_known_" + LoreName] = "1";
    return unlocked;
  }

  // Blocks summoning again for the given number of seconds.
  internal static void StartCooldown(Player player, float seconds)
  {
    if (player == null || ZNet.instance == null || seconds <= 0f) return;
    // The ready time is absolute network time stored as an invariant-culture string, so it parses
    // back the same in any locale; time 1000 plus 30 seconds stores "1030".
    double ready = ZNet.instance.GetTimeSeconds() + seconds;
    player.m_customData[ReadyKey] = ready.ToString(CultureInfo.InvariantCulture);
  }

  internal static float HudCooldownLeft(Player player)
  {
    // Gives the seconds left, which go negative once the ready time has passed; a missing or
    // unparsable value counts as no cooldown.
    if (ZNet.instance == null || !player.m_customData.TryGetValue(ReadyKey, out string stored)) return 0f;
    return double.TryParse(stored, NumberStyles.Float,
      CultureInfo.InvariantCulture, out double ready) ? (float)(ready - ZNet.instance.GetTimeSeconds()) : 0f;
  }
  private const string ReadyKey = "lad_ray_ready";

  private static WaterVolume water;

  // The lesson arrives some seconds later, so whatever is playing finishes
  // before the message lands.
  public static IEnumerator Learn(Player player, float delay)
  {
    yield return new WaitForSeconds(delay);
    // Checked after the wait, since the player may be gone or no longer Njord by then.
    if (player == null || !Plugin.IsGod(player, "Njord")) yield break;
    player.m_customData[KnownKey] = "1";
    player.m_customData["lad_known_" + LoreName] = "1";
    player.Message(MessageHud.MessageType.Center,
      Loc.T("lad_ray_learned").Replace("{R}", Plugin.RayKey.Value.MainKey.ToString()));
  }

  // Where to put the ray: first the spot under his feet, then rings around
  // him, starting in the direction he is looking.
  private static bool WaterSpot(Player player, out Vector3 spot, out float level)
  {
    spot = Vector3.zero;
    level = 0f;
    if (ZoneSystem.instance == null) return false;
    Vector3 feet = player.transform.position;
    Vector3 look = Vector3.ProjectOnPlane(player.GetLookDir(), Vector3.up);
    // Falls back to the body's forward when he looks nearly straight up or down and the flattened
    // look has no usable length.
    look = look.sqrMagnitude > 0.0001f ? look.normalized : player.transform.forward;
    // Ring 0 is the single point at his feet; rings 1 and 2 are eight spokes 45 degrees apart at 3
    // and 6 metres, starting along his look. The first acceptable point wins.
    for (int ring = 0; ring <= 2; ring++)
    {
      int spokes = ring == 0 ? 1 : 8;
      for (int spoke = 0; spoke < spokes; spoke++)
      {
        Vector3 above = ring == 0 ? feet
          : feet + Quaternion.Euler(0f, spoke * 45f, 0f) * look * (ring * 3f);
        float surface = Surface(above);
        if (surface < -1000f) continue;
        float ground = ZoneSystem.instance.GetGroundHeight(above);
        // Needs at least MinRayDepth of water over the ground, with the surface less than 3 below
        // and less than 4 above his feet; feet at 31 over surface 30 pass, feet at 34 do not.
        if (surface - ground >= MinRayDepth && feet.y - surface < 3f && feet.y - surface > -4f)
        {
          spot = new Vector3(above.x, surface, above.z);
          level = surface;
          return true;
        }
      }
    }
    return false;
  }

  // Minimum water depth the ray needs.
  private const float MinRayDepth = 1.4f;

  internal static float Surface(Vector3 at)
  {
    // Samples just under the zone water level (30 without a zone system), passing the shared water
    // volume by ref so the lookup can reuse it.
    float waterLevel = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
    return Floating.GetWaterLevel(new Vector3(at.x, waterLevel - 0.3f, at.z), ref water);
  }

  private static void TrySummon(Player player)
  {
    if (!Unlocked(player)) return;
    if (player.IsAttached() || player.IsDead() || player.InPlaceMode()) return;
    // The wait is the larger of the network cooldown and a one-second local guard; 0.4 seconds
    // after a summon with no cooldown it is 0.6.
    double wait = Math.Max(HudCooldownLeft(player), 1d - (Time.time - lastSummon));
    if (wait > 0d)
    {
      // Rounded up and shown as minutes and seconds: 75.2 seconds prints 1:16.
      int seconds = (int)Math.Ceiling(wait);
      player.Message(MessageHud.MessageType.Center,
        Loc.T("lad_ray_cooldown").Replace("{S}", (seconds / 60) + ":" + (seconds % 60).ToString("00")));
      return;
    }
    if (!WaterSpot(player, out Vector3 spot, out float level))
    {
      player.Message(MessageHud.MessageType.Center, Loc.T("lad_ray_no_water"));
      return;
    }
    // A negative configured cost clamps to zero, which skips the energy check entirely.
    int cost = Math.Max(0, Plugin.RaySummonEnergy.Value);
    if (cost > 0)
    {
      if (!player.TryGetDemigodStatusEffect(out SE_Demigod demigod) || demigod.Energy < cost)
      {
        player.Message(MessageHud.MessageType.Center, Loc.T("lad_no_energy"));
        return;
      }
      demigod.RemoveEnergy(cost);
    }
    GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(PrefabName) : null;
    if (prefab == null) return;
    lastSummon = Time.time;
    Vector3 look = Vector3.ProjectOnPlane(player.GetLookDir(), Vector3.up);
    Quaternion facing = Quaternion.LookRotation(look.sqrMagnitude > 0.0001f ? look.normalized : player.transform.forward);
    // Spawned just above the surface, facing his flattened look; Begin receives the rider and the
    // water level.
    RayMount mount = UnityEngine.Object.Instantiate(prefab, spot + Vector3.up * 0.12f, facing).GetComponent<RayMount>();
    if (mount != null) mount.Begin(player, level);
  }

  private static float lastSummon = -999f;

  /// <summary>
  /// Built once by reflection because TakeInput is not public; the postfix ignores the key whenever
  /// it returns false.
  /// </summary>
  private static readonly Func<Player, bool> takeInput =
    AccessTools.MethodDelegate<Func<Player, bool>>(AccessTools.Method(typeof(Player), "TakeInput"));

  // The ray key sends a ridden ray away, otherwise summons one.
  [HarmonyPatch(typeof(Player), "Update")]
  private static class Player_Update_Patch
  {
    private static void Postfix(Player __instance)
    {
      if (__instance != Player.m_localPlayer || !Plugin.KeyDown(Plugin.RayKey.Value) || !takeInput(__instance))
        return;
      if (!Plugin.IsGod(__instance, "Njord")) return;
      // Sending away comes first, so the same key dismisses a ridden ray instead of summoning a
      // second one.
      RayMount ridden = RayMount.RiddenBy(__instance);
      if (ridden != null)
      {
        ridden.SendAway();
        return;
      }
      TrySummon(__instance);
    }
  }

  // No attacking, blocking, jumping, crouching or dodging while riding.
  [HarmonyPatch(typeof(Player), "SetControls")]
  private static class Player_SetControls_Patch
  {
    private static void Prefix(Player __instance, ref bool attack, ref bool attackHold,
      ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool block, ref bool blockHold,
      ref bool jump, ref bool crouch, ref bool dodge)
    {
      if (__instance == Player.m_localPlayer && __instance.GetDoodadController() is RayMount)
        attack = attackHold = secondaryAttack = secondaryAttackHold = block = blockHold = jump = crouch = dodge = false;
    }
  }

  // A player carried by the ray counts as on the ground.
  [HarmonyPatch(typeof(Character), "IsOnGround")]
  private static class Character_IsOnGround_Patch
  {
    private static void Postfix(Character __instance, ref bool __result)
    {
      // Only turns false into true, so normal grounding results are left alone.
      if (!__result && __instance is Player player && RayMount.Carries(player))
        __result = true;
    }
  }
}
