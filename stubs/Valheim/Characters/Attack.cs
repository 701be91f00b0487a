// Stands in for the game's Attack: one swing or shot of a weapon. Start finds the ammo a weapon with
// an ammo type shoots (none in the inventory: no attack), spends stamina and plays the animation
// trigger; after m_triggerTime (for a bow, once the button is let go) OnAttackTrigger strikes what is
// within m_attackRange in front, or fires the ammo's projectile (taking one from the inventory) or
// m_attackProjectile; at m_attackDuration the attack is over.
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class Attack
{
    public string m_attackAnimation = "";
    public int m_attackRandomAnimations;
    public int m_attackChainLevels;
    public float m_attackStamina = 10f;
    public float m_attackRange = 1.5f;
    public float m_triggerTime = 0.3f;
    public float m_attackDuration = 0.7f;
    public float m_attackHitNoise;
    public GameObject m_attackProjectile;
    public float m_projectileVel = 10f;
    public bool m_bowDraw;
    public float m_drawDuration = 1f;
    public float m_forceMultiplier = 1f;
    public float m_staggerMultiplier = 1f;
    public float m_raiseSkillAmount = 1f;
    public EffectList m_triggerEffect = new EffectList();
    public EffectList m_hitTerrainEffect = new EffectList();

    private Humanoid m_character;
    private ItemDrop.ItemData m_weapon;
    private ItemDrop.ItemData m_ammo;
    private float m_time;
    private float m_drawTime;
    private bool m_triggered;

    public Attack Clone() => (Attack)MemberwiseClone();

    public bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        m_character = character;
        m_weapon = weapon;
        if (weapon.m_shared.m_ammoType.Length > 0)
        {
            // The equipped ammo while it fits and is carried, else the first that fits.
            Inventory inventory = character.GetInventory();
            m_ammo = character.GetAmmoItem();
            if (m_ammo == null || m_ammo.m_shared.m_ammoType != weapon.m_shared.m_ammoType || !inventory.ContainsItem(m_ammo))
            {
                m_ammo = inventory.GetAmmoItem(weapon.m_shared.m_ammoType);
            }
            if (m_ammo == null)
            {
                return false;
            }
        }
        float stamina = m_attackStamina;
        character.GetSEMan().ModifyAttackStaminaUsage(m_attackStamina, ref stamina);
        if (stamina > 0f && !character.HaveStamina(stamina))
        {
            return false;
        }
        character.UseStamina(stamina);
        if (character.m_zanim != null && m_attackAnimation.Length > 0)
        {
            character.m_zanim.SetTrigger(m_attackAnimation);
        }
        return true;
    }

    internal void Update(float dt)
    {
        if (m_bowDraw && !m_triggered && m_character.m_attackHold)
        {
            m_drawTime += dt;
            return;
        }
        m_time += dt;
        // The hit comes once m_triggerTime of time not spent holding a bow draw has passed; in the
        // game an event from the attack animation calls OnAttackTrigger instead.
        if (!m_triggered && m_time >= m_triggerTime)
        {
            m_triggered = true;
            OnAttackTrigger();
        }
    }

    internal bool IsDone() => m_triggered && m_time >= m_attackDuration;

    internal float GetDrawPercentage() => Mathf.Clamp01(m_drawTime / m_drawDuration);

    private void OnAttackTrigger()
    {
        m_triggerEffect.Create(m_character.transform.position, m_character.transform.rotation);
        GameObject projectile = m_ammo != null ? m_ammo.m_shared.m_attack.m_attackProjectile : m_attackProjectile;
        if (projectile != null)
        {
            m_character.GetInventory().RemoveItem(m_ammo, 1);
            FireProjectileBurst(projectile);
        }
        else
        {
            DoMeleeAttack();
        }
    }

    private void FireProjectileBurst(GameObject prefab)
    {
        GetProjectileSpawnPoint(out Vector3 spawnPoint, out Vector3 aimDir);
        // Exactly one projectile flies straight along the aim; the game can fire several per shot,
        // in bursts, spread by the attack's accuracy.
        GameObject go = UnityEngine.Object.Instantiate(prefab, spawnPoint, Quaternion.LookRotation(aimDir));
        Projectile projectile = go.GetComponent<Projectile>();
        if (projectile != null)
        {
            // The draw scales speed from 30% to 100% of m_projectileVel (half drawn: 0.65 × 10 =
            // 6.5); the game goes from its own minimum velocity field up to m_projectileVel
            // instead.
            float draw = m_bowDraw ? GetDrawPercentage() : 1f;
            projectile.Setup(m_character, aimDir * (m_projectileVel * Mathf.Lerp(0.3f, 1f, draw)), m_attackHitNoise, MakeHit(), m_weapon, m_ammo);
        }
    }

    // A little ahead of the chest, aimed where the character looks.
    private void GetProjectileSpawnPoint(out Vector3 spawnPoint, out Vector3 aimDir)
    {
        spawnPoint = m_character.GetCenterPoint() + m_character.transform.forward * (m_character.GetRadius() + 0.3f) + Vector3.up * 0.3f;
        aimDir = m_character is Player player ? player.GetAimDir(spawnPoint) : m_character.GetLookDir();
    }

    // Everything that can take damage within reach in front is hit once; enemies only among characters.
    private void DoMeleeAttack()
    {
        Transform body = m_character.transform;
        Vector3 center = m_character.GetCenterPoint() + body.forward * (m_character.GetRadius() + m_attackRange * 0.5f);
        List<IDestructible> done = new List<IDestructible>();
        // One sphere of radius m_attackRange around a point ahead stands in for the game's fan of
        // sphere casts across the attack's angle.
        foreach (Collider collider in Physics.OverlapSphere(center, m_attackRange))
        {
            IDestructible target = collider.GetComponentInParent<IDestructible>();
            if (target == null || done.Contains(target) || ReferenceEquals(target, m_character)
                || target is Character other && !BaseAI.IsEnemy(m_character, other))
            {
                continue;
            }
            done.Add(target);
            HitData hit = MakeHit();
            hit.m_point = collider.ClosestPoint(center);
            hit.m_hitCollider = collider;
            target.Damage(hit);
            if (m_weapon.m_shared.m_hitEffect != null)
            {
                m_weapon.m_shared.m_hitEffect.Create(hit.m_point, Quaternion.identity);
            }
        }
        if (done.Count == 0)
        {
            m_hitTerrainEffect.Create(center, body.rotation);
        }
        else if (m_character is Player player)
        {
            player.RaiseSkill(m_weapon.m_shared.m_skillType, m_raiseSkillAmount);
        }
    }

    private HitData MakeHit()
    {
        HitData hit = new HitData();
        hit.m_damage = m_weapon.GetDamage();
        hit.m_dir = m_character.transform.forward;
        hit.m_pushForce = m_weapon.m_shared.m_attackForce * m_forceMultiplier;
        hit.m_staggerMultiplier = m_staggerMultiplier;
        hit.m_backstabBonus = m_weapon.m_shared.m_backstabBonus;
        hit.m_blockable = m_weapon.m_shared.m_blockable;
        hit.m_dodgeable = m_weapon.m_shared.m_dodgeable;
        hit.m_toolTier = (short)m_weapon.m_shared.m_toolTier;
        hit.m_skill = m_weapon.m_shared.m_skillType;
        hit.m_skillLevel = m_character.GetSkillLevel(hit.m_skill);
        hit.m_skillRaiseAmount = m_raiseSkillAmount;
        hit.m_itemLevel = (short)m_weapon.m_quality;
        hit.m_hitType = m_character.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit;
        if (m_weapon.m_shared.m_attackStatusEffect != null)
        {
            hit.m_statusEffectHash = m_weapon.m_shared.m_attackStatusEffect.NameHash();
        }
        hit.SetAttacker(m_character);
        m_character.GetSEMan().ModifyAttack(hit.m_skill, ref hit);
        return hit;
    }
}
