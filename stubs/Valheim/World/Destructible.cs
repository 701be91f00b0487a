// Stands in for the game's Destructible: a breakable thing (a stump, a pot, a bush). Damage of
// any kind from a tool of at least m_minToolTier lowers its health; at 0 it spawns
// m_spawnWhenDestroyed and its drops, and is removed.
using UnityEngine;

public class Destructible : MonoBehaviour, IDestructible
{
    public float m_health = 10f;
    public int m_minToolTier;
    public GameObject m_spawnWhenDestroyed;
    public DropTable m_dropWhenDestroyed = new DropTable();
    public EffectList m_destroyedEffect = new EffectList();
    private float m_taken;

    public void Damage(HitData hit) => RPC_Damage(0L, hit);

    private void RPC_Damage(long sender, HitData hit)
    {
        float damage = hit.m_toolTier < m_minToolTier ? 0f : hit.GetTotalDamage();
        if (!Breakable.Hurt(this, m_health, ref m_taken, damage))
        {
            return;
        }
        if (m_spawnWhenDestroyed != null)
        {
            Instantiate(m_spawnWhenDestroyed, transform.position, transform.rotation);
        }
        Breakable.Break(this, m_destroyedEffect, m_dropWhenDestroyed);
    }
}
