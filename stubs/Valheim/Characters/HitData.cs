// Stands in for the game's HitData and IDestructible: one hit (its damage by type, where, which way,
// how hard it pushes and staggers, who dealt it) and the things a hit can land on.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Plain data for one hit, plus the damage arithmetic applied to it. Armour turns each typed damage
/// d into d*d/(d+armor), so 100 blunt against armour 25 leaves 80; m_damage and values that are not
/// positive pass unchanged. ApplyResistance multiplies by 0.5, 0.25, 1.5, 2 or 0 per pair, with
/// Ignore counting as Normal, and reports the last pair that changed anything rather than the
/// strongest. Clone is shallow, so the copy shares the hit collider reference. GetAttacker resolves
/// the ZDOID through ZNetScene and gives null when either is missing.
/// </summary>
public interface IDestructible
{
    void Damage(HitData hit);
}

public class HitData
{
    public enum HitType
    {
        Undefined,
        EnemyHit,
        PlayerHit,
        Fall,
        Poisoned
    }

    public enum DamageModifier
    {
        Normal,
        Resistant,
        Weak,
        Immune,
        Ignore,
        VeryResistant,
        VeryWeak
    }

    [Flags]
    public enum DamageType
    {
        Damage = 1,
        Blunt = 2,
        Slash = 4,
        Pierce = 8,
        Chop = 16,
        Pickaxe = 32,
        Fire = 64,
        Frost = 128,
        Lightning = 256,
        Poison = 512,
        Spirit = 1024
    }

    // A resistance: how one damage type is taken.
    [Serializable]
    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }

    [Serializable]
    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_chop;
        public float m_pickaxe;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;

        // Every type added up (chop and pickaxe too: trees and rocks count them).
        public float GetTotalDamage()
        {
            return m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        }

        public void Modify(float multiplier)
        {
            m_damage *= multiplier;
            m_blunt *= multiplier;
            m_slash *= multiplier;
            m_pierce *= multiplier;
            m_chop *= multiplier;
            m_pickaxe *= multiplier;
            m_fire *= multiplier;
            m_frost *= multiplier;
            m_lightning *= multiplier;
            m_poison *= multiplier;
            m_spirit *= multiplier;
        }

        // Armour takes off part of each typed damage: d becomes d * d / (d + armor). Plain damage passes.
        public void ApplyArmor(float armor)
        {
            if (armor <= 0f)
            {
                return;
            }
            m_blunt = Armored(m_blunt, armor);
            m_slash = Armored(m_slash, armor);
            m_pierce = Armored(m_pierce, armor);
            m_chop = Armored(m_chop, armor);
            m_pickaxe = Armored(m_pickaxe, armor);
            m_fire = Armored(m_fire, armor);
            m_frost = Armored(m_frost, armor);
            m_lightning = Armored(m_lightning, armor);
            m_poison = Armored(m_poison, armor);
            m_spirit = Armored(m_spirit, armor);
        }

        private static float Armored(float damage, float armor) => damage > 0f ? damage * damage / (damage + armor) : damage;

        internal void Scale(DamageType type, float factor)
        {
            if ((type & DamageType.Damage) != 0) m_damage *= factor;
            if ((type & DamageType.Blunt) != 0) m_blunt *= factor;
            if ((type & DamageType.Slash) != 0) m_slash *= factor;
            if ((type & DamageType.Pierce) != 0) m_pierce *= factor;
            if ((type & DamageType.Chop) != 0) m_chop *= factor;
            if ((type & DamageType.Pickaxe) != 0) m_pickaxe *= factor;
            if ((type & DamageType.Fire) != 0) m_fire *= factor;
            if ((type & DamageType.Frost) != 0) m_frost *= factor;
            if ((type & DamageType.Lightning) != 0) m_lightning *= factor;
            if ((type & DamageType.Poison) != 0) m_poison *= factor;
            if ((type & DamageType.Spirit) != 0) m_spirit *= factor;
        }
    }

    public DamageTypes m_damage;
    public bool m_dodgeable;
    public bool m_blockable;
    public bool m_ignorePVP;
    public short m_toolTier;
    public float m_pushForce;
    public float m_backstabBonus = 1f;
    public float m_staggerMultiplier = 1f;
    public Vector3 m_point = Vector3.zero;
    public Vector3 m_dir = Vector3.zero;
    public int m_statusEffectHash;
    public ZDOID m_attacker = ZDOID.None;
    public Skills.SkillType m_skill;
    public float m_skillLevel;
    public float m_skillRaiseAmount = 1f;
    public short m_itemLevel;
    public byte m_itemWorldLevel;
    public HitType m_hitType;
    public Collider m_hitCollider;

    public HitData Clone() => (HitData)MemberwiseClone();

    public float GetTotalDamage() => m_damage.GetTotalDamage();

    public void ApplyArmor(float armor) => m_damage.ApplyArmor(armor);

    public void ApplyModifier(float multiplier) => m_damage.Modify(multiplier);

    public void SetAttacker(Character attacker)
    {
        m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;
    }

    public bool HaveAttacker() => !m_attacker.IsNone();

    public Character GetAttacker()
    {
        if (m_attacker.IsNone() || ZNetScene.instance == null)
        {
            return null;
        }
        GameObject go = ZNetScene.instance.FindInstance(m_attacker);
        return go != null ? go.GetComponent<Character>() : null;
    }

    // Scales each damage type by its resistance and reports the strongest one that applied.
    public void ApplyResistance(List<DamageModPair> modifiers, out DamageModifier significant)
    {
        significant = DamageModifier.Normal;
        if (modifiers == null)
        {
            return;
        }
        foreach (DamageModPair pair in modifiers)
        {
            float factor = pair.m_modifier switch
            {
                DamageModifier.Resistant => 0.5f,
                DamageModifier.VeryResistant => 0.25f,
                DamageModifier.Weak => 1.5f,
                DamageModifier.VeryWeak => 2f,
                DamageModifier.Immune => 0f,
                _ => 1f
            };
            if (factor != 1f)
            {
                m_damage.Scale(pair.m_type, factor);
                significant = pair.m_modifier;
            }
        }
    }
}
