/*
 * Adds a lightning strike to thrown two-handed weapons. A Harmony postfix on Projectile.OnHit
 * reads the projectile's private owner and weapon through field references. It acts only when the
 * local player threw the weapon, worships Njord and is wet. Struck projectiles are remembered by
 * instance ID so each strikes at most once, and Strike then draws the bolt, plays the effects and
 * hits the enemies around the impact point.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace LoreAccurateDemigods;

/// <summary>
/// When a wet Njord player's thrown two-handed weapon lands, lightning strikes the impact
/// point, damaging and stunning enemies nearby.
/// </summary>
internal static class NjordLightning
{
    /// <summary>How high above the impact point the bolt begins.</summary>
    private const float SkyHeight = 30f;

    private static bool IsThrownTwoHander(ItemDrop.ItemData item)
    {
        if (item?.m_shared == null || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.TwoHandedWeapon)
            return false;
        Skills.SkillType skill = item.m_shared.m_skillType;
        // Two-handed items whose skill lies in the enum range from Bows to BloodMagic, or is
        // Crossbows, are not counted as thrown.
        return !(skill >= Skills.SkillType.Bows && skill <= Skills.SkillType.BloodMagic)
               && skill != Skills.SkillType.Crossbows;
    }

    private static void Strike(Player player, Vector3 point)
    {
        // The beam runs from SkyHeight metres above the impact down to it.
        NorseDemigods.Abilities.AbilityLightningStrike.CreateLightningBeamEffects(
            point + Vector3.up * SkyHeight, point);
        NorseDemigods.Helper.DestroyFx(NorseDemigods.Helper.SpawnGameObject(NorseDemigods.Resources.FxLightningHit, point, Quaternion.identity), false, false);
        NorseDemigods.Helper.PlaySoundEffect(NorseDemigods.Resources.SfxLightningStart, point);
        // Every enemy of the player within the configured stun radius takes the configured
        // lightning damage and stun time.
        foreach (Character enemy in Combat.FindEnemies(player, point, Plugin.LightningStunRadius.Value))
            Combat.Hit(player, enemy, 0f, Plugin.LightningDamage.Value, 0f, Plugin.LightningStunTime.Value);
    }

    /// <summary>
    /// Field references to Projectile's private m_owner and m_weapon, read in the postfix below.
    /// </summary>
    private static readonly AccessTools.FieldRef<Projectile, Character> owner =
        AccessTools.FieldRefAccess<Projectile, Character>("m_owner");
    private static readonly AccessTools.FieldRef<Projectile, ItemDrop.ItemData> weapon =
        AccessTools.FieldRefAccess<Projectile, ItemDrop.ItemData>("m_weapon");
    /// <summary>Projectiles that have already struck, so a projectile that hits twice strikes once.</summary>
    private static readonly HashSet<int> struck = new HashSet<int>();

    [HarmonyPatch(typeof(Projectile), "OnHit")]
    private static class Projectile_OnHit_Patch
    {
        private static void Postfix(Projectile __instance, Vector3 hitPoint)
        {
            Player player = Player.m_localPlayer;
            // The postfix runs on each client that processes the hit, but only the thrower's own
            // client strikes.
            if (player == null || owner(__instance) != player || !IsThrownTwoHander(weapon(__instance))) return;
            if (!Plugin.IsGod(player, "Njord")
                || !player.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectWet)) return;
            // The set is emptied once it holds more than 64 IDs, which bounds its size. A
            // projectile hitting again after a clear could strike again.
            if (struck.Count > 64) struck.Clear();
            if (struck.Add(__instance.GetInstanceID())) Strike(player, hitPoint);
        }
    }
}
