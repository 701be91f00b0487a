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

// The game's ShipControlls: the helm. Using it seats the player at its attach point and hands him the
// ship to steer; his sideways input turns the rudder; letting go of the helm stands him up.
public class ShipControlls : MonoBehaviour, Interactable, IDoodadController
{
    public Ship m_ship;
    public Transform m_attachPoint;
    public Vector3 m_detachOffset = new Vector3(0f, 0.5f, 0f);

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || !(character is Player player) || player.IsAttached())
        {
            return false;
        }
        player.AttachStart(m_attachPoint != null ? m_attachPoint : transform, null, false, false, true, "attach_ship", m_detachOffset);
        player.StartDoodadControl(this);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public void OnUseStop(Player player) => player.AttachStop();

    public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block)
    {
        m_ship.m_rudderValue = Mathf.Clamp(moveDir.x, -1f, 1f);
    }

    public Component GetControlledComponent() => m_ship;

    public Vector3 GetPosition() => transform.position;

    public bool IsValid() => this != null;
}
