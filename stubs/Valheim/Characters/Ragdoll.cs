// Stands in for the game's Ragdoll, CharacterDrop, ZSyncAnimation and CharacterAnimEvent. A ragdoll
// is a dead body: its rigidbodies take the velocity it is set up with, lie on the ground, and it is
// gone after m_ttl. A CharacterDrop drops its DropTable's items where its character dies.
// ZSyncAnimation passes triggers, bools and floats to the character's Animator; CharacterAnimEvent
// takes the animation's events (Speed sets the Animator's speed).
using UnityEngine;

public class Ragdoll : MonoBehaviour
{
    public float m_ttl = 8f;

    private Rigidbody[] m_bodies = new Rigidbody[0];

    private void Awake()
    {
        m_bodies = GetComponentsInChildren<Rigidbody>();
    }

    // Colour and drops stay with the character here; the level is kept for nothing else.
    public void Setup(Vector3 velocity, float hue, float saturation, float value, CharacterDrop characterDrop, int level = 1, bool dropItems = true)
    {
        foreach (Rigidbody body in m_bodies)
        {
            body.linearVelocity = velocity;
        }
    }

    public Vector3 GetAverageBodyPosition()
    {
        if (m_bodies.Length == 0)
        {
            return transform.position;
        }
        Vector3 sum = Vector3.zero;
        foreach (Rigidbody body in m_bodies)
        {
            sum += body.position;
        }
        return sum / m_bodies.Length;
    }

    private void FixedUpdate()
    {
        foreach (Rigidbody body in m_bodies)
        {
            Vector3 pos = body.position;
            float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(pos) : 0f;
            if (pos.y < ground)
            {
                body.position = new Vector3(pos.x, ground, pos.z);
                body.linearVelocity = Vector3.zero;
            }
        }
        m_ttl -= Time.fixedDeltaTime;
        if (m_ttl <= 0f)
        {
            m_ttl = float.MaxValue;
            Character.Remove(gameObject);
        }
    }
}

public class CharacterDrop : MonoBehaviour
{
    public DropTable m_dropTable = new DropTable();

    private bool m_dropsEnabled = true;

    public void SetDropsEnabled(bool enabled)
    {
        m_dropsEnabled = enabled;
    }

    internal void OnDeath()
    {
        if (!m_dropsEnabled)
        {
            return;
        }
        foreach (GameObject item in m_dropTable.GetDropList())
        {
            Vector2 around = Random.insideUnitCircle * 0.5f;
            Instantiate(item, transform.position + new Vector3(around.x, 0.5f, around.y), Quaternion.identity);
        }
    }
}

public class ZSyncAnimation : MonoBehaviour
{
    private Animator m_animator;

    private void Awake()
    {
        m_animator = GetComponentInChildren<Animator>();
    }

    public void SetTrigger(string name)
    {
        if (m_animator != null)
        {
            m_animator.SetTrigger(name);
        }
    }

    public void SetBool(string name, bool value)
    {
        if (m_animator != null)
        {
            m_animator.SetBool(name, value);
        }
    }

    public void SetFloat(string name, float value)
    {
        if (m_animator != null)
        {
            m_animator.SetFloat(name, value);
        }
    }
}

public class CharacterAnimEvent : MonoBehaviour
{
    private Character m_character;
    private Animator m_animator;

    private void Awake()
    {
        m_character = GetComponentInParent<Character>();
        m_animator = GetComponent<Animator>();
    }

    public void Speed(float speedScale)
    {
        if (m_animator != null)
        {
            m_animator.speed = speedScale;
        }
    }
}
