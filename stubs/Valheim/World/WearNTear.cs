// Stands in for the game's WearNTear: a built piece's health. Damage of any kind lowers it; the
// piece shows m_new above 75%, m_worn above 25%, else m_broken; at 0 it is removed.
using UnityEngine;

public class WearNTear : MonoBehaviour, IDestructible
{
    public float m_health = 100f;
    public GameObject m_new;
    public GameObject m_worn;
    public GameObject m_broken;
    public EffectList m_destroyedEffect = new EffectList();
    private float m_taken;

    public void Damage(HitData hit) => RPC_Damage(0L, hit);

    private void RPC_Damage(long sender, HitData hit)
    {
        if (Breakable.Hurt(this, m_health, ref m_taken, hit.GetTotalDamage()))
        {
            Breakable.Break(this, m_destroyedEffect, null);
            return;
        }
        float left = (m_health - m_taken) / m_health;
        GameObject shown = left > 0.75f ? m_new : left > 0.25f ? m_worn : m_broken;
        foreach (GameObject look in new[] { m_new, m_worn, m_broken })
        {
            if (look != null)
            {
                look.SetActive(look == shown);
            }
        }
    }

    public float GetHealthPercentage() => Mathf.Clamp01((m_health - m_taken) / m_health);
}
