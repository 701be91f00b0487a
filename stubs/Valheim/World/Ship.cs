// Stands in for the game's Ship: a hull that floats on the water volumes and keeps its rudder.
// Each fixed step it bears up by its depth under the surface (as Floating does) and checks the
// water's force: striking the water falling faster than m_waterImpactSpeed damages its WearNTear,
// at most once per m_waterImpactInterval.
using UnityEngine;

public class Ship : MonoBehaviour
{
    public Rigidbody m_body;
    public float m_force = 0.5f;
    public float m_damping = 1f;
    public float m_rudderValue;
    public float m_waterImpactSpeed = 8f;
    public float m_waterImpactDamage = 10f;
    public float m_waterImpactInterval = 1f;
    private ZNetView m_nview;
    private float m_lastWaterImpactTime = -1000f;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_body == null)
        {
            m_body = GetComponent<Rigidbody>();
        }
    }

    private void FixedUpdate()
    {
        if (m_body == null || (m_nview != null && !m_nview.IsValid()))
        {
            return;
        }
        float depth = Floating.GetLiquidLevel(transform.position, 1f, LiquidType.Water) - transform.position.y;
        UpdateWaterForce(depth, Time.time);
        Floating.Bear(m_body, depth, m_force, m_damping);
    }

    private void UpdateWaterForce(float depth, float time)
    {
        if (depth <= 0f || m_body.linearVelocity.y > -m_waterImpactSpeed || time - m_lastWaterImpactTime < m_waterImpactInterval)
        {
            return;
        }
        m_lastWaterImpactTime = time;
        WearNTear wear = GetComponent<WearNTear>();
        if (wear != null)
        {
            HitData hit = new HitData();
            hit.m_damage.m_damage = m_waterImpactDamage;
            hit.m_point = transform.position;
            wear.Damage(hit);
        }
    }

    public float GetRudderValue() => m_rudderValue;

    // Speed along the bow.
    public float GetSpeed() => m_body != null ? Vector3.Dot(m_body.linearVelocity, transform.forward) : 0f;
}
