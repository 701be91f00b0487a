// Stands in for the game's Character: a living body with health, level, faction and tamed state,
// status effects, and plain movement over the flat world (velocity from the move direction, the
// ground at ZoneSystem's height or on a solid floor, swimming in the water volumes' water, a fall
// hurts). Damage goes to the owner through the "RPC_Damage" RPC, resistances and armour apply,
// and at 0 health it dies.
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour, IDestructible, Hoverable
{
    public enum Faction
    {
        Players,
        AnimalsVeg,
        ForestMonsters,
        Undead,
        MountainMonsters,
        SeaMonsters,
        PlainsMonsters,
        Dverger,
        Boss
    }

    private static readonly List<Character> s_characters = new List<Character>();
    private static readonly int s_solidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");

    public string m_name = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    public string m_defeatSetGlobalKey = "";
    public Transform m_eye;
    public float m_health = 10f;
    public bool m_flying;
    public float m_walkSpeed = 1.6f;
    public float m_speed = 4f;
    public float m_runSpeed = 7f;
    public float m_turnSpeed = 300f;
    public float m_runTurnSpeed = 300f;
    public float m_acceleration = 1f;
    public float m_swimSpeed = 2f;
    public float m_swimTurnSpeed = 100f;
    public float m_swimAcceleration = 0.5f;
    public float m_swimDepth = 1.5f;
    public float m_jumpForce = 8f;
    public float m_jumpStaminaUsage = 10f;
    public bool m_staggerWhenBlocked = true;
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_critHitEffects = new EffectList();
    public EffectList m_deathEffects = new EffectList();
    public List<HitData.DamageModPair> m_damageModifiers = new List<HitData.DamageModPair>();

    internal ZNetView m_nview;
    internal Rigidbody m_body;
    internal CapsuleCollider m_collider;
    internal Animator m_animator;
    internal ZSyncAnimation m_zanim;
    internal GameObject m_visual;
    internal SEMan m_seman;
    private BaseAI m_baseAI;
    private Vector3 m_moveDir;
    private Vector3 m_lookDir = Vector3.forward;
    private bool m_run;
    private int m_level = 1;
    private bool m_tamed;
    private bool m_dead;
    private float m_hp;
    private float m_maxHp;
    private bool m_onGround;
    private float m_lastGroundTouch;
    private float m_maxAirAltitude;
    private Rigidbody m_lastGroundBody;
    private Collider m_lastGroundCollider;
    internal Rigidbody m_lastAttachBody;
    private float m_waterLevel = -10000f;
    private float m_staggerTimer;
    private float m_staggerDamage;
    private float m_freezeTimer;

    public static List<Character> GetAllCharacters() => s_characters;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_collider = GetComponent<CapsuleCollider>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_baseAI = GetComponent<BaseAI>();
        Transform visual = transform.Find("Visual");
        m_visual = visual != null ? visual.gameObject : null;
        m_animator = GetComponentInChildren<Animator>();
        m_seman = new SEMan(this, m_nview);
        m_lookDir = transform.forward;
        m_maxHp = m_hp = m_health;
        m_maxAirAltitude = transform.position.y;
        if (m_nview == null || m_nview.GetZDO() == null)
        {
            return;
        }
        s_characters.Add(this);
        m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
    }

    protected virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    protected virtual void FixedUpdate()
    {
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner())
        {
            CustomFixedUpdate(Time.fixedDeltaTime);
        }
    }

    protected virtual void CustomFixedUpdate(float dt)
    {
        if (m_dead)
        {
            return;
        }
        m_seman.Update(dt);
        SetLiquidLevel(Floating.GetLiquidLevel(transform.position, 1f, LiquidType.Water), LiquidType.Water, null);
        if (InWater())
        {
            m_seman.AddStatusEffect(SEMan.s_statusEffectWet, true);
        }
        if (m_staggerTimer > 0f)
        {
            m_staggerTimer -= dt;
        }
        m_staggerDamage = Mathf.Max(0f, m_staggerDamage - GetMaxHealth() * 0.1f * dt);
        if (m_freezeTimer > 0f)
        {
            m_freezeTimer -= dt;
            if (m_freezeTimer <= 0f && m_animator != null)
            {
                m_animator.speed = 1f;
            }
        }
        if (!IsAttached())
        {
            UpdateMotion(dt);
        }
        if (m_hp <= 0f)
        {
            OnDeath();
        }
    }

    // Walks, swims or falls: the body's velocity follows the move direction, the ground holds it
    // up, the water floats it, and it turns toward where it moves (or looks).
    private void UpdateMotion(float dt)
    {
        if (m_body == null)
        {
            return;
        }
        Vector3 pos = transform.position;
        float ground = GroundHeight(pos);
        Vector3 velocity = m_body.linearVelocity;
        bool swimming = IsSwimming();
        m_onGround = !swimming && pos.y <= ground + 0.05f && velocity.y <= 0.01f;
        if (m_onGround)
        {
            if (pos.y < ground)
            {
                pos.y = ground;
                transform.position = pos;
            }
            velocity.y = 0f;
            float fall = m_maxAirAltitude - pos.y;
            if (fall > 4f)
            {
                HitData hit = new HitData();
                hit.m_damage.m_damage = Mathf.Clamp01((fall - 4f) / 16f) * 100f;
                hit.m_point = pos;
                hit.m_dir = Vector3.down;
                hit.m_hitType = HitData.HitType.Fall;
                Damage(hit);
            }
            m_maxAirAltitude = pos.y;
            m_lastGroundTouch = 0f;
        }
        else
        {
            m_lastGroundTouch += dt;
            m_maxAirAltitude = swimming ? pos.y : Mathf.Max(m_maxAirAltitude, pos.y);
        }
        if (swimming)
        {
            // Floats up to m_swimDepth below the surface, the pull of gravity cancelled.
            float float_y = m_waterLevel - m_swimDepth;
            velocity.y = (float_y - pos.y) * 2f - Physics.gravity.y * dt;
        }
        float speed = swimming ? m_swimSpeed : m_run ? m_runSpeed * GetRunSpeedFactor() : m_speed * GetJogSpeedFactor();
        m_seman.ApplyStatusEffectSpeedMods(ref speed, m_moveDir);
        if (m_onGround || swimming || m_flying)
        {
            Vector3 flat = new Vector3(velocity.x, 0f, velocity.z);
            Vector3 target = new Vector3(m_moveDir.x, 0f, m_moveDir.z) * speed;
            float acceleration = swimming ? m_swimAcceleration : m_acceleration;
            flat = Vector3.Lerp(flat, target, Mathf.Clamp01(acceleration * 10f * dt));
            velocity.x = flat.x;
            velocity.z = flat.z;
        }
        m_body.linearVelocity = velocity;
        Vector3 face = m_moveDir.sqrMagnitude > 0.01f ? m_moveDir : m_lookDir;
        face.y = 0f;
        if (face.sqrMagnitude > 0.0001f)
        {
            float turn = swimming ? m_swimTurnSpeed : m_run ? m_runTurnSpeed : m_turnSpeed;
            transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(face), turn * dt);
        }
    }

    // The terrain's height, or the top of a solid thing (a floor, a floe) within half a metre of the feet.
    private float GroundHeight(Vector3 pos)
    {
        float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(pos) : 0f;
        m_lastGroundCollider = null;
        m_lastGroundBody = null;
        foreach (RaycastHit hit in Physics.RaycastAll(pos + Vector3.up * 0.5f, Vector3.down, 1f, s_solidMask))
        {
            if (!hit.collider.isTrigger && hit.point.y > ground && hit.collider.GetComponentInParent<Character>() == null)
            {
                ground = hit.point.y;
                m_lastGroundCollider = hit.collider;
                m_lastGroundBody = hit.collider.attachedRigidbody;
            }
        }
        return ground;
    }

    // The water the character stands in; the game's water volumes call it, here the character's own update does.
    public void SetLiquidLevel(float level, LiquidType type, Component liquidObj)
    {
        if (type == LiquidType.Water)
        {
            m_waterLevel = level;
        }
    }

    protected virtual float GetJogSpeedFactor() => 1f;

    protected virtual float GetRunSpeedFactor() => 1f;

    public void Damage(HitData hit)
    {
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.InvokeRPC("RPC_Damage", hit.Clone());
        }
    }

    private void RPC_Damage(long sender, HitData hit)
    {
        // m_backstabBonus is never applied in this stub; the game multiplies the damage by it when
        // the target's AI has not been alerted.
        if (m_dead || !m_nview.IsOwner() || hit.m_dodgeable && InDodge())
        {
            return;
        }
        Character attacker = hit.GetAttacker();
        if (hit.m_blockable && IsBlocking())
        {
            BlockAttack(hit, attacker);
        }
        hit.ApplyResistance(m_damageModifiers, out HitData.DamageModifier mod);
        hit.ApplyArmor(GetBodyArmor());
        float total = hit.GetTotalDamage();
        ApplyDamage(hit, true, true, mod);
        if (m_body != null && hit.m_pushForce > 0f)
        {
            m_body.linearVelocity += hit.m_dir * (hit.m_pushForce / Mathf.Max(1f, m_body.mass));
        }
        m_staggerDamage += total * hit.m_staggerMultiplier;
        if (!m_dead && m_staggerDamage >= GetMaxHealth() * 0.4f)
        {
            m_staggerDamage = 0f;
            Stagger(hit.m_dir);
        }
        if (!m_dead && hit.m_statusEffectHash != 0)
        {
            m_seman.AddStatusEffect(hit.m_statusEffectHash, true, hit.m_itemLevel, hit.m_skillLevel);
        }
        if (total > 0f)
        {
            m_hitEffects.Create(hit.m_point, Quaternion.identity, transform);
        }
    }

    protected virtual bool BlockAttack(HitData hit, Character attacker) => false;

    // Takes the hit's damage off health (poison becomes a poison that ticks) and dies at 0.
    internal void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        if (m_dead)
        {
            return;
        }
        // Only poison becomes a lasting effect here; the game also turns fire and spirit damage
        // into effects that burn over time, while this stub takes them off health at once with the
        // rest.
        float poison = hit.m_damage.m_poison;
        float damage = hit.GetTotalDamage() - poison;
        if (poison > 0f && m_seman.AddStatusEffect(SEMan.s_statusEffectPoison, true) is SE_Poison se)
        {
            se.AddDamage(poison);
        }
        m_hp -= damage;
        if (showDamageText && damage > 0f && DamageText.instance != null)
        {
            DamageText.instance.ShowText(mod, hit.m_point, damage, IsPlayer());
        }
        if (m_hp <= 0f)
        {
            m_hp = 0f;
            OnDeath();
        }
    }

    protected virtual void OnDeath()
    {
        if (m_dead)
        {
            return;
        }
        m_dead = true;
        foreach (GameObject effect in m_deathEffects.Create(transform.position, transform.rotation, transform))
        {
            Ragdoll ragdoll = effect.GetComponent<Ragdoll>();
            if (ragdoll != null)
            {
                ragdoll.Setup(m_body != null ? m_body.linearVelocity : Vector3.zero, 0f, 0f, 0f, null, m_level);
                OnRagdollCreated(ragdoll);
            }
        }
        CharacterDrop drop = GetComponent<CharacterDrop>();
        if (drop != null)
        {
            drop.OnDeath();
        }
        if (m_boss && !string.IsNullOrEmpty(m_defeatSetGlobalKey) && ZoneSystem.instance != null)
        {
            ZoneSystem.instance.SetGlobalKey(m_defeatSetGlobalKey);
        }
        Remove(gameObject);
    }

    protected virtual void OnRagdollCreated(Ragdoll ragdoll)
    {
    }

    // Takes a networked object out through ZNetScene, any other at once.
    internal static void Remove(GameObject go)
    {
        if (ZNetScene.instance != null && go.GetComponent<ZNetView>() != null)
        {
            ZNetScene.instance.Destroy(go);
        }
        else
        {
            Object.Destroy(go);
        }
    }

    public bool IsDead() => m_dead;

    public float GetHealth() => m_hp;

    public float GetMaxHealth() => m_maxHp;

    public float GetHealthPercentage() => m_maxHp > 0f ? m_hp / m_maxHp : 0f;

    public void SetHealth(float health)
    {
        m_hp = Mathf.Clamp(health, 0f, m_maxHp);
    }

    public void SetMaxHealth(float health)
    {
        m_maxHp = health;
        m_hp = Mathf.Min(m_hp, health);
    }

    public void Heal(float hp, bool showText = true)
    {
        // showText is ignored, so no heal number appears, unlike the game.
        if (!m_dead && hp > 0f)
        {
            m_hp = Mathf.Min(m_hp + hp, m_maxHp);
        }
    }

    public void UseHealth(float hp)
    {
        m_hp = Mathf.Max(0f, m_hp - hp);
    }

    public int GetLevel() => m_level;

    // Health grows with the level: m_health per level.
    public void SetLevel(int level)
    {
        m_level = level;
        SetMaxHealth(m_health * level);
        m_hp = m_maxHp;
    }

    public bool IsTamed() => m_tamed;

    public void SetTamed(bool tamed)
    {
        m_tamed = tamed;
    }

    public bool IsBoss() => m_boss;

    public virtual bool IsPlayer() => false;

    public virtual bool IsPVPEnabled() => false;

    public virtual bool IsAttached() => false;

    public virtual bool InAttack() => false;

    public virtual bool InDodge() => false;

    public virtual bool IsBlocking() => false;

    public virtual float GetBodyArmor() => 0f;

    public virtual float GetSkillLevel(Skills.SkillType skill) => 0f;

    public virtual bool HaveStamina(float amount = 0f) => true;

    public virtual void UseStamina(float stamina)
    {
    }

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool repeat = true)
    {
    }

    public virtual string GetHoverName() => Localization.instance.Localize(m_name);

    public virtual string GetHoverText() => GetHoverName();

    public bool IsFlying() => m_flying;

    public bool IsOnGround() => m_onGround;

    public bool InWater() => m_waterLevel > transform.position.y;

    public bool IsSwimming() => m_waterLevel - transform.position.y >= m_swimDepth - 0.05f;

    public bool IsStaggering() => m_staggerTimer > 0f;

    public void Stagger(Vector3 forceDirection)
    {
        // forceDirection is ignored here; the game turns the staggered character toward the blow.
        m_staggerTimer = 1f;
        if (m_zanim != null)
        {
            m_zanim.SetTrigger("stagger");
        }
    }

    // Holds the animation still for a moment, as a heavy hit does.
    public void FreezeFrame(float duration)
    {
        m_freezeTimer = duration;
        if (m_animator != null)
        {
            m_animator.speed = 0f;
        }
    }

    public void Jump(bool force = false)
    {
        if (m_dead || m_body == null || !force && (!m_onGround || !HaveStamina(m_jumpStaminaUsage)))
        {
            return;
        }
        if (!force)
        {
            UseStamina(m_jumpStaminaUsage);
        }
        Vector3 velocity = m_body.linearVelocity;
        velocity.y = m_jumpForce;
        m_body.linearVelocity = velocity;
        m_onGround = false;
        if (m_zanim != null)
        {
            m_zanim.SetTrigger("jump");
        }
    }

    public void ForceJump(Vector3 vel, bool effects = true)
    {
        if (m_body != null)
        {
            m_body.linearVelocity = vel;
            m_onGround = false;
        }
    }

    public void SetMoveDir(Vector3 dir)
    {
        m_moveDir = Vector3.ClampMagnitude(dir, 1f);
    }

    public Vector3 GetMoveDir() => m_moveDir;

    public void SetLookDir(Vector3 dir, float transitionTime = 0f)
    {
        if (dir.sqrMagnitude > 0.0001f)
        {
            m_lookDir = dir.normalized;
        }
    }

    public Vector3 GetLookDir() => m_lookDir;

    public void SetRun(bool run)
    {
        m_run = run;
    }

    public Vector3 GetCenterPoint() => m_collider != null ? m_collider.bounds.center : transform.position + Vector3.up;

    public Vector3 GetTopPoint()
    {
        Vector3 center = GetCenterPoint();
        return m_collider != null ? new Vector3(center.x, m_collider.bounds.max.y, center.z) : center + Vector3.up;
    }

    public Vector3 GetEyePoint() => m_eye != null ? m_eye.position : GetTopPoint();

    public float GetRadius() => m_collider != null ? m_collider.radius : 0.5f;

    public CapsuleCollider GetCollider() => m_collider;

    public GameObject GetVisual() => m_visual;

    public BaseAI GetBaseAI() => m_baseAI;

    public SEMan GetSEMan() => m_seman;

    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;

    public long GetOwner() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetOwner() : 0L;

    public bool IsOwner() => m_nview != null && m_nview.IsValid() && m_nview.IsOwner();
}
