/*
 * Patches Projectile.OnHit so that a two-handed, non-ranged weapon thrown by the local player,
 * while Njord and wet, calls a lightning bolt onto the hit point. Projectile's owner and weapon
 * fields are read through Harmony field references. A set of instance IDs keeps one projectile
 * from striking twice.
 */
using System.Collections.Generic;
using HarmonyLib;
using NorseDemigods;
using NorseDemigods.Abilities;
using UnityEngine;

namespace LoreAccurateDemigods
{
    // A thrown two-handed weapon from a wet Njord player calls a bolt down where it hits,
    // and never twice for the same projectile.
    internal static class NjordLightning
    {
        const float SkyHeight = 30f;
        /// <summary>
        /// Field references into Projectile's m_owner and m_weapon.
        /// </summary>
        static readonly AccessTools.FieldRef<Projectile, Character> owner =
            AccessTools.FieldRefAccess<Projectile, Character>("m_owner");
        static readonly AccessTools.FieldRef<Projectile, ItemDrop.ItemData> weapon =
            AccessTools.FieldRefAccess<Projectile, ItemDrop.ItemData>("m_weapon");
        /// <summary>
        /// Instance IDs of projectiles that have already struck.
        /// </summary>
        static readonly HashSet<int> struck = new HashSet<int>();

        [HarmonyPatch(typeof(Projectile), "OnHit")]
        private static class Projectile_OnHit_Patch
        {
            private static void Postfix(Projectile __instance, Vector3 hitPoint)
            {
                Player player = Player.m_localPlayer;
                // Only projectiles owned by the local player go on.
                if (player == null || owner.Invoke(__instance) != player
                    || !IsThrownTwoHander(weapon.Invoke(__instance)))
                    return;
                if (!Plugin.IsGod(player, "Njord") || !player.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectWet))
                    return;
                // Clearing past 64 entries keeps the set small; a cleared ID could strike again if
                // that projectile hit once more.
                if (struck.Count > 64)
                    struck.Clear();
                // Add returns false for a repeat, blocking a second bolt from later hits of the
                // same projectile.
                if (struck.Add(__instance.GetInstanceID()))
                    Strike(player, hitPoint);
            }
        }

        // Two-handed weapons that are not bows, magic staffs or crossbows.
        static bool IsThrownTwoHander(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.TwoHandedWeapon)
                return false;
            Skills.SkillType skill = item.m_shared.m_skillType;
            return skill != Skills.SkillType.Bows && skill != Skills.SkillType.ElementalMagic
                && skill != Skills.SkillType.BloodMagic && skill != Skills.SkillType.Crossbows;
        }

        static void Strike(Player player, Vector3 point)
        {
            // The beam runs from 30 m straight above the hit point down to it.
            AbilityLightningStrike.CreateLightningBeamEffects(point + Vector3.up * SkyHeight, point);
            Helper.DestroyFx(Helper.SpawnGameObject(NorseDemigods.Resources.FxLightningHit, point, Quaternion.identity), false, false);
            Helper.PlaySoundEffect(NorseDemigods.Resources.SfxLightningStart, point);
            // Enemies within the configured stun radius take the configured lightning damage and
            // stun time, with zero in the other two values.
            foreach (Character target in Combat.FindEnemies(player, point, Plugin.LightningStunRadius.Value))
                Combat.Hit(player, target, 0f, Plugin.LightningDamage.Value, 0f, Plugin.LightningStunTime.Value);
        }
    }
}
