/*
 * Njord's primary attack becomes a tentacle slam when he is wet and blocking. A Harmony prefix on
 * the local player's attack swallows the attack and calls TryStrike. TryStrike checks the shared
 * static timers, commits the strike, broadcasts the visual by routed RPC and starts the Impact
 * coroutine. After ImpactTime, Impact hits enemies and terrain ahead of him and plays the troll
 * slam effects, found once and then cached. HoldCooldown and EndCooldown let other code freeze the
 * cooldown at its full length and restart it later.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace LoreAccurateDemigods;

// Njord's tentacle slam: while he is wet and blocking, an attack brings tentacles down ahead of him,
// hurting enemies and the surroundings there with the troll slam's impact.
internal static class NjordTentacles
{
    /// <summary>
    /// Registered by RegisterRpc; each receiver adds the visual to the player named by the ZDOID it
    /// gets.
    /// </summary>
    private const string RpcName = "LAD_Tentacles";
    private const float ImpactTime = 0.64f;
    private const float HitRadius = 3f;
    // The slam lands ahead of him, not at his feet.
    private const float ReachForward = 3.8f;

    /// <summary>
    /// Filled once by SlamEffect. An empty result stays cached, so every later slam falls back to
    /// the stone hit.
    /// </summary>
    private static List<EffectList> slamEffects;
    /// <summary>
    /// Absolute Time.time values; nextCooldownMessage keeps the cooldown message to at most one per
    /// second.
    /// </summary>
    private static float cooldownUntil;
    private static float strikeEnd = 0f;
    private static float nextCooldownMessage;
    private static bool held;
    /// <summary>
    /// While held this reports the full configured cooldown; otherwise it reports the seconds left,
    /// never below zero.
    /// </summary>
    public static float CooldownLeft => held ? Plugin.TentacleCooldown.Value : Mathf.Max(0f, cooldownUntil - Time.time);
    public static bool Held => held;

    public static void HoldCooldown() => held = true;

    /// <summary>
    /// Only acts if held, so a second call does not push the cooldown further out.
    /// </summary>
    public static void EndCooldown()
    {
        if (held)
        {
            held = false;
            cooldownUntil = Time.time + Plugin.TentacleCooldown.Value;
        }
    }

    public static void RegisterRpc()
    {
        // With no routed RPC instance nothing is registered, and TryStrike adds the effect
        // directly instead.
        ZRoutedRpc.instance?.Register<ZDOID>(RpcName, RPC_Tentacles);
    }

    private static void RPC_Tentacles(long sender, ZDOID playerId)
    {
        // An unknown id or an object without a Player does nothing; each call that succeeds adds
        // one more TentacleFx.
        GameObject go = ZNetScene.instance?.FindInstance(playerId);
        if (go != null && go.TryGetComponent(out Player p))
        {
            p.gameObject.AddComponent<TentacleFx>();
        }
    }

    public static bool Wet(Player player) => player.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectWet);

    private static bool HandlesAttack(Player player) =>
        Plugin.IsGod(player, "Njord") && Wet(player) && player.IsBlocking();

    // Starts the slam unless it is cooling down, a slam is still playing or he is leaping.
    private static void TryStrike(Player player)
    {
        // Example with a 10 s cooldown and a strike at t=5: strikeEnd is 6.07 and cooldownUntil is
        // 15. An attack at t=7 shows "8" (the ceiling of 8.0). No message appears while the slam
        // itself is still playing.
        if (Time.time < cooldownUntil || Time.time < strikeEnd || NjordLeap.Busy)
        {
            if (Time.time >= nextCooldownMessage && Time.time >= strikeEnd)
            {
                nextCooldownMessage = Time.time + 1f;
                player.Message(MessageHud.MessageType.TopLeft,
                    Loc.T("lad_cd_tentacles", Mathf.CeilToInt(cooldownUntil - Time.time)));
            }
            return;
        }

        // Setting nextCooldownMessage to strikeEnd keeps the slam's own duration free of cooldown
        // messages.
        strikeEnd = Time.time + 1.07f;
        nextCooldownMessage = strikeEnd;
        // The cooldown counts from the strike, not from the impact.
        cooldownUntil = Time.time + Plugin.TentacleCooldown.Value;
        if (ZRoutedRpc.instance != null)
            ZRoutedRpc.instance.InvokeRoutedRPC(0, RpcName, player.GetZDOID());
        else
            player.gameObject.AddComponent<TentacleFx>();
        NorseDemigods.Helper.PlaySoundEffect(NorseDemigods.Resources.SfxWoosh5, player.transform);
        // Strike state is already committed here; the damage lands ImpactTime seconds later.
        Plugin.Instance.StartCoroutine(Impact(player));
    }

    private static System.Collections.IEnumerator Impact(Player player)
    {
        yield return new WaitForSeconds(ImpactTime);
        // If the player is gone or dead by then, there is no damage and no effect.
        if (player == null || player.IsDead()) yield break;
        // The enemy sphere sits 3.8 ahead and 0.8 up; the terrain damage and the effects use the
        // same spot at ground level.
        Vector3 center = player.transform.position + player.transform.forward * ReachForward + Vector3.up * 0.8f;
        foreach (Character c in Combat.FindEnemies(player, center, HitRadius))
        {
            // Example: base 20, 5 per level, level 3 gives 20 + 5*3 = 35 for each enemy found.
            float dmg = Plugin.TentacleDamage.Value + Plugin.TentacleDamagePerLevel.Value * Plugin.DemigodLevel(player);
            Combat.Hit(player, c, dmg, 0f, 80f, Plugin.TentacleStunTime.Value);
        }
        Vector3 impact = player.transform.position + player.transform.forward * ReachForward;
        Combat.DamageEnvironment(player, impact, HitRadius, Plugin.TentacleAreaDamage.Value);
        SlamEffect(impact, player.transform.rotation);
        NorseDemigods.Helper.PlaySoundEffect(NorseDemigods.Resources.SfxHeavyImpact, impact);
        // Still holding attack while wet: straight on into the leap's charge.
        if (ZInput.GetButton("Attack") && Wet(player))
        {
            NjordLeap.StartCharge(player);
        }
    }

    // The troll slam's own impact effects; a stone hit when none can be found.
    internal static void SlamEffect(Vector3 position, Quaternion rotation)
    {
        // The lookup runs on the first slam, so the Troll prefab must be loaded by then.
        if (slamEffects == null)
        {
            slamEffects = FindTrollSlamEffects();
        }
        if (slamEffects.Count == 0)
        {
            NorseDemigods.Helper.DestroyFx(NorseDemigods.Helper.SpawnGameObject(NorseDemigods.Resources.FxStoneHit, position, Quaternion.identity), false, false);
            return;
        }
        foreach (EffectList effect in slamEffects)
        {
            effect.Create(position, rotation, null, 1, -1);
        }
    }

    // The effects of the first slam item among the troll prefab's default items.
    private static List<EffectList> FindTrollSlamEffects()
    {
        List<EffectList> found = new();
        GameObject prefab = ZNetScene.instance?.GetPrefab("Troll");
        // With no Troll prefab or no default items, this returns an empty list.
        if (!(prefab != null && prefab.GetComponent<Humanoid>() is { m_defaultItems: { } items })) return found;
        foreach (GameObject item in items)
        {
            // The match is the first default item whose name contains "slam" in any case and that
            // carries shared item data.
            if (!(item != null && item.name.ToLowerInvariant().Contains("slam") && item.GetComponent<ItemDrop>() is { m_itemData.m_shared: { } shared })) continue;
            // Four candidate lists. Null lists, lists without prefabs and the same list twice are
            // all skipped.
            foreach (EffectList e in new[] { shared.m_triggerEffect, shared.m_hitTerrainEffect, shared.m_attack?.m_triggerEffect, shared.m_attack?.m_hitTerrainEffect })
            {
                if (e?.m_effectPrefabs != null && e.m_effectPrefabs.Length > 0 && !found.Contains(e)) found.Add(e);
            }
            // The search stops at the first matching item, even if none of its lists were usable.
            break;
        }
        return found;
    }

    // Cleared so a swallowed attack does not stay queued.
    private static readonly AccessTools.FieldRef<Player, float> queuedAttackTimer =
        AccessTools.FieldRefAccess<Player, float>("m_queuedAttackTimer");

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
    private static class Humanoid_StartAttack_Patch
    {
        /// <summary>
        /// First priority so this decides before other prefixes on StartAttack.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Humanoid __instance, bool secondaryAttack, ref bool __result)
        {
            // Other characters, including remote players, attack normally.
            if (!ReferenceEquals(__instance, Player.m_localPlayer)) return true;
            // While leaping, riding the tornado, in a bubble or swinging, attacks are swallowed.
            if (NjordLeap.Busy || NjordTornado.Riding || NjordBubble.Active || NjordSwing.Active)
            {
                __result = false;
                return false;
            }
            // Secondary attacks, and primary attacks outside the wet-and-blocking state, pass
            // through to the game's attack.
            if (secondaryAttack || !NjordTentacles.HandlesAttack((Player)__instance)) return true;
            NjordTentacles.TryStrike((Player)__instance);
            // Clearing the queued timer keeps the game from retrying the swallowed attack.
            queuedAttackTimer((Player)__instance) = 0f;
            __result = false;
            return false;
        }
    }
}
