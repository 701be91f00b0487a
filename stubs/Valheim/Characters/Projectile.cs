// Stands in for the game's Projectile and Aoe. A projectile flies by its velocity (gravity pulls it
// down by m_gravity) and sweeps a sphere cast along each step; the first collider it meets that is
// not its owner's is hit: whatever can take damage there gets the hit it was set up with. It is
// gone at the hit or when m_ttl runs out. An Aoe damages what can take damage within m_radius, once.
using System.Collections.Generic;
using UnityEngine;

public class Projectile : MonoBehaviour
{
    public float m_ttl = 4f;
    public float m_gravity;
    public float m_rayRadius = 0.1f;
    public EffectList m_hitEffects = new EffectList();

    private Character m_owner;
    private ItemDrop.ItemData m_weapon;
    private HitData m_originalHitData;
    private Vector3 m_vel;
    private bool m_didHit;

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        m_originalHitData = hitData;
        m_weapon = item;
        if (velocity.sqrMagnitude > 0f)
        {
            transform.rotation = Quaternion.LookRotation(velocity);
        }
    }

    private void FixedUpdate()
    {
        if (m_didHit)
        {
            return;
        }
        float dt = Time.fixedDeltaTime;
        m_vel += Vector3.down * (m_gravity * dt);
        Vector3 pos = transform.position;
        Vector3 step = m_vel * dt;
        RaycastHit nearest = default;
        float best = float.MaxValue;
        if (step.sqrMagnitude > 0f)
        {
            foreach (RaycastHit hit in Physics.SphereCastAll(pos, m_rayRadius, step.normalized, step.magnitude))
            {
                bool own = m_owner != null && hit.collider.GetComponentInParent<Character>() == m_owner;
                if (!own && !hit.collider.isTrigger && hit.distance < best)
                {
                    best = hit.distance;
                    nearest = hit;
                }
            }
        }
        if (nearest.collider != null)
        {
            transform.position = nearest.point;
            OnHit(nearest.collider, nearest.point, false, nearest.normal);
            return;
        }
        transform.position = pos + step;
        if (m_vel.sqrMagnitude > 0f)
        {
            transform.rotation = Quaternion.LookRotation(m_vel);
        }
        m_ttl -= dt;
        if (m_ttl <= 0f)
        {
            Character.Remove(gameObject);
        }
    }

    private void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        m_didHit = true;
        IDestructible target = collider != null ? collider.GetComponentInParent<IDestructible>() : null;
        if (target != null && m_originalHitData != null)
        {
            HitData hit = m_originalHitData.Clone();
            hit.m_point = hitPoint;
            hit.m_dir = m_vel.normalized;
            hit.m_hitCollider = collider;
            target.Damage(hit);
        }
        m_hitEffects.Create(hitPoint, Quaternion.LookRotation(normal.sqrMagnitude > 0f ? normal : Vector3.up));
        Character.Remove(gameObject);
    }
}

public class Aoe : MonoBehaviour
{
    public HitData.DamageTypes m_damage;
    public float m_radius = 4f;

    private bool m_done;

    private void FixedUpdate()
    {
        if (m_done)
        {
            return;
        }
        m_done = true;
        List<IDestructible> hit = new List<IDestructible>();
        foreach (Collider collider in Physics.OverlapSphere(transform.position, m_radius))
        {
            IDestructible target = collider.GetComponentInParent<IDestructible>();
            if (target == null || hit.Contains(target))
            {
                continue;
            }
            hit.Add(target);
            HitData data = new HitData();
            data.m_damage = m_damage;
            data.m_point = collider.ClosestPoint(transform.position);
            data.m_dir = (data.m_point - transform.position).normalized;
            target.Damage(data);
        }
    }
}
