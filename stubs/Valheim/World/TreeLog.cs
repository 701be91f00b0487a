// Stands in for the game's TreeLog: a fallen log. Chop damage from a tool of at least
// m_minToolTier lowers its health; at 0 it splits: a sub-log at each sub-log point (or where it
// lay), its drops, and it is removed.
using UnityEngine;

public class TreeLog : MonoBehaviour, IDestructible
{
    public float m_health = 60f;
    public int m_minToolTier;
    public GameObject m_subLogPrefab;
    public Transform[] m_subLogPoints = new Transform[0];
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
        if (m_subLogPrefab != null)
        {
            if (m_subLogPoints.Length == 0)
            {
                Instantiate(m_subLogPrefab, transform.position, transform.rotation);
            }
            foreach (Transform point in m_subLogPoints)
            {
                Instantiate(m_subLogPrefab, point.position, point.rotation);
            }
        }
        Breakable.Break(this, m_destroyedEffect, m_dropWhenDestroyed);
    }
}
