using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace LoreAccurateDemigods
{
    // A serpent's bite stretches the victim's running poison over a set time, spreading the damage
    // it still has left over the new ticks, and slows the victim for a while.
    internal static class SerpentVenom
    {
        // The game's private fields on the status effects and SEMan, read and written back.
        private static readonly AccessTools.FieldRef<StatusEffect, float> ttl = AccessTools.FieldRefAccess<StatusEffect, float>("m_ttl");
        private static readonly AccessTools.FieldRef<StatusEffect, float> time = AccessTools.FieldRefAccess<StatusEffect, float>("m_time");
        private static readonly AccessTools.FieldRef<SE_Poison, float> damageLeft = AccessTools.FieldRefAccess<SE_Poison, float>("m_damageLeft");
        private static readonly AccessTools.FieldRef<SE_Poison, float> damagePerHit = AccessTools.FieldRefAccess<SE_Poison, float>("m_damagePerHit");
        private static readonly AccessTools.FieldRef<SEMan, Character> seCharacter = AccessTools.FieldRefAccess<SEMan, Character>("m_character");

        // Who is slowed, until when (Time.time) and by how much. Entries past their time or whose
        // character is gone are swept by Forget.
        private static readonly Dictionary<Character, Slow> slowed = new Dictionary<Character, Slow>();

        /// <summary>
        /// Does nothing unless this client owns a living victim.
        /// </summary>
        public static void Apply(Character victim, float poisonTime, float slowTime, float slowAmount)
        {
            if (victim == null || victim.IsDead() || !victim.IsOwner())
                return;

            SE_Poison poison = victim.GetSEMan().GetStatusEffect(SEMan.s_statusEffectPoison) as SE_Poison;
            if (poison != null)
            {
                float left = damageLeft(poison);
                float elapsed = time(poison);
                // With elapsed 3 and poisonTime 10, ttl becomes 13, leaving ten seconds from now.
                ttl(poison) = elapsed + poisonTime; // The poison now runs for poisonTime from this moment
                // The interval is floored at 0.1 and the count at 1, so neither can divide by
                // zero. 10 s at a 1 s interval gives 10 ticks, and 50 damage left becomes 5 a
                // tick. The total left is unchanged.
                int ticks = Mathf.Max(1, Mathf.RoundToInt(poisonTime / Mathf.Max(0.1f, poison.m_damageInterval)));
                damagePerHit(poison) = left / ticks;
            }

            // A new bite replaces any earlier slow on the same victim rather than adding to it. An
            // Amount of 1 stops the victim entirely.
            if (slowTime > 0f && slowAmount > 0f)
            {
                // Swept here because the patch only removes entries it is asked about, and the
                // dead are never asked about again.
                Forget();
                slowed[victim] = new Slow
                {
                    Until = Time.time + slowTime,
                    Amount = Mathf.Clamp01(slowAmount)
                };
            }
        }

        // A dead character never comes to be checked again, so the record of their slowing is
        // swept once it is past its time or the character is gone.
        private static void Forget()
        {
            List<Character> spent = null;
            foreach (KeyValuePair<Character, Slow> entry in slowed)
            {
                // Unity's == also reports a destroyed character as null. Keys are gathered first
                // because removing them inside the foreach would throw.
                if (entry.Key == null || Time.time >= entry.Value.Until)
                    (spent ?? (spent = new List<Character>())).Add(entry.Key);
            }
            if (spent != null)
            {
                foreach (Character gone in spent)
                    slowed.Remove(gone);
            }
        }

        // ApplyStatusEffectSpeedMods collects a character's speed multipliers from its status
        // effects. Scaling the result here slows the character for as long as its entry lasts.
        [HarmonyPatch(typeof(SEMan), "ApplyStatusEffectSpeedMods")]
        private static class SEMan_ApplyStatusEffectSpeedMods_Patch
        {
            private static void Postfix(SEMan __instance, ref float speed)
            {
                if (slowed.Count == 0)
                    return;

                Character subject = seCharacter(__instance);
                if (subject == null || !slowed.TryGetValue(subject, out Slow drag))
                    return;

                if (Time.time >= drag.Until)
                {
                    slowed.Remove(subject);
                    return;
                }
                // An Amount of 0.3 leaves 70% of the speed.
                speed *= 1f - drag.Amount;
            }
        }

        private struct Slow
        {
            public float Until;
            public float Amount;
        }

    }
}
