// Stands in for the game's MineRock5: a large rock (mined as one piece here). Pickaxe damage from
// a tool of at least m_minToolTier lowers its health; at 0 it drops its ore and is removed.
using UnityEngine;

public class MineRock5 : MonoBehaviour, IDestructible
{
    public float m_health = 300f;
    public int m_minToolTier;
    public DropTable m_dropItems = new DropTable();
    public EffectList m_destroyedEffect = new EffectList();
    private float m_taken;

    public void Damage(HitData hit) => RPC_Damage(0L, hit);

    private void RPC_Damage(long sender, HitData hit)
    {
        float damage = hit.m_toolTier < m_minToolTier ? 0f : hit.m_damage.m_pickaxe;
        if (Breakable.Hurt(this, m_health, ref m_taken, damage))
        {
            Breakable.Break(this, m_destroyedEffect, m_dropItems);
        }
    }
}
