// Stands in for the game's SEMan, StatusEffect and SE_Poison: the status effects on a character.
// Adding one by name (or its hash) copies it from ObjectDB.m_StatusEffects (or the built-in Wet and Poison
// when ObjectDB lacks them); each fixed step every effect counts its time and those past m_ttl go.
// Poison deals what it has left in equal parts every m_damageInterval seconds.
using System.Collections.Generic;
using UnityEngine;

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public Sprite m_icon;
    public float m_ttl;

    protected Character m_character;
    protected float m_time;

    public int NameHash() => name.GetStableHashCode();

    public StatusEffect Clone()
    {
        StatusEffect copy = Instantiate(this);
        copy.name = name;
        return copy;
    }

    public virtual void Setup(Character character)
    {
        m_character = character;
    }

    public virtual void UpdateStatusEffect(float dt)
    {
        m_time += dt;
    }

    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;

    public virtual void ResetTime()
    {
        m_time = 0f;
    }

    public virtual void Stop()
    {
    }

    public virtual void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
    }

    public virtual void ModifySpeed(float baseSpeed, ref float speed)
    {
    }

    public virtual void ModifyAttackStaminaUsage(float baseStaminaUse, ref float staminaUse)
    {
    }
}

public class SE_Poison : StatusEffect
{
    public float m_damageInterval = 1f;

    private float m_damageLeft;
    private float m_damagePerHit;
    private float m_timer;

    // More poison: what is left is spread over the ticks until m_ttl.
    public void AddDamage(float damage)
    {
        m_damageLeft += damage;
        m_damagePerHit = m_damageLeft / Mathf.Max(1, Mathf.RoundToInt((m_ttl - m_time) / m_damageInterval));
    }

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        m_timer += dt;
        if (m_timer < m_damageInterval || m_damageLeft <= 0f)
        {
            return;
        }
        m_timer -= m_damageInterval;
        HitData hit = new HitData();
        hit.m_damage.m_damage = Mathf.Min(m_damagePerHit, m_damageLeft);
        hit.m_point = m_character.GetCenterPoint();
        hit.m_hitType = HitData.HitType.Poisoned;
        m_damageLeft -= hit.m_damage.m_damage;
        m_character.ApplyDamage(hit, true, false);
    }

    public override bool IsDone() => base.IsDone() || m_damageLeft <= 0f;
}

public class SEMan
{
    public static readonly int s_statusEffectWet = "Wet".GetStableHashCode();
    public static readonly int s_statusEffectPoison = "Poison".GetStableHashCode();

    private static List<StatusEffect> s_builtIn;

    private readonly Character m_character;
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    /// <summary>
    /// The network view is ignored in this stub; the game's SEMan keeps it to share the effects
    /// over the network.
    /// </summary>
    public SEMan(Character character, ZNetView nview)
    {
        m_character = character;
    }

    public void Update(float dt)
    {
        for (int i = m_statusEffects.Count - 1; i >= 0; i--)
        {
            StatusEffect se = m_statusEffects[i];
            se.UpdateStatusEffect(dt);
            if (se.IsDone() && m_statusEffects.Remove(se))
            {
                se.Stop();
            }
        }
    }

    /// <summary>
    /// itemLevel and skillLevel are ignored in this stub, here and in the overload below; the game
    /// hands them to the new effect to set its level.
    /// </summary>
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        StatusEffect have = GetStatusEffect(nameHash);
        if (have != null)
        {
            if (resetTime)
            {
                have.ResetTime();
            }
            return have;
        }
        StatusEffect prefab = Find(nameHash);
        return prefab != null ? Add(prefab) : null;
    }

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        StatusEffect have = GetStatusEffect(statusEffect.NameHash());
        if (have != null)
        {
            if (resetTime)
            {
                have.ResetTime();
            }
            return have;
        }
        return Add(statusEffect);
    }

    private StatusEffect Add(StatusEffect prefab)
    {
        StatusEffect se = prefab.Clone();
        se.Setup(m_character);
        m_statusEffects.Add(se);
        return se;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        StatusEffect se = GetStatusEffect(nameHash);
        if (se == null)
        {
            return false;
        }
        m_statusEffects.Remove(se);
        se.Stop();
        return true;
    }

    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;

    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.Find(se => se.NameHash() == nameHash);

    // By the effect's name, as its hash.
    public StatusEffect AddStatusEffect(string name, bool resetTime = false) => AddStatusEffect(name.GetStableHashCode(), resetTime);

    public bool RemoveStatusEffect(string name) => RemoveStatusEffect(name.GetStableHashCode());

    public bool HaveStatusEffect(string name) => HaveStatusEffect(name.GetStableHashCode());

    public StatusEffect GetStatusEffect(string name) => GetStatusEffect(name.GetStableHashCode());

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    public void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
        foreach (StatusEffect se in m_statusEffects)
        {
            se.ModifyAttack(skill, ref hitData);
        }
    }

    public void ApplyStatusEffectSpeedMods(ref float speed, Vector3 dir)
    {
        float baseSpeed = speed;
        foreach (StatusEffect se in m_statusEffects)
        {
            se.ModifySpeed(baseSpeed, ref speed);
        }
    }

    public void ModifyAttackStaminaUsage(float baseStaminaUse, ref float staminaUse)
    {
        foreach (StatusEffect se in m_statusEffects)
        {
            se.ModifyAttackStaminaUsage(baseStaminaUse, ref staminaUse);
        }
    }

    private static StatusEffect Find(int nameHash)
    {
        StatusEffect found = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        if (found != null)
        {
            return found;
        }
        if (s_builtIn == null)
        {
            StatusEffect wet = new StatusEffect { name = "Wet", m_name = "$se_wet_name", m_ttl = 60f };
            SE_Poison poison = new SE_Poison { name = "Poison", m_name = "$se_poison_name", m_ttl = 10f };
            s_builtIn = new List<StatusEffect> { wet, poison };
        }
        return s_builtIn.Find(se => se.NameHash() == nameHash);
    }
}
