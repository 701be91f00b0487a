// Stands in for the game's TreeBase: a standing tree. Chop damage from a tool of at least
// m_minToolTier lowers its health; at 0 it falls: its log prefab is spawned where it stood and
// its drops around it, and it is removed.
using UnityEngine;

public class TreeBase : MonoBehaviour, IDestructible
{
    public float m_health = 100f;
    public int m_minToolTier;
    public GameObject m_logPrefab;
    public DropTable m_dropWhenDestroyed = new DropTable();
    public EffectList m_destroyedEffect = new EffectList();
    private float m_taken;

    public void Damage(HitData hit) => RPC_Damage(0L, hit);

    private void RPC_Damage(long sender, HitData hit)
    {
        float damage = hit.m_toolTier < m_minToolTier ? 0f : hit.m_damage.m_chop;
        if (!Breakable.Hurt(this, m_health, ref m_taken, damage))
        {
            return;
        }
        if (m_logPrefab != null)
        {
            Instantiate(m_logPrefab, transform.position, transform.rotation);
        }
        Breakable.Break(this, m_destroyedEffect, m_dropWhenDestroyed);
    }
}
