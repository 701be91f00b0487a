// Stands in for the mod NorseDemigods' minion status effect: how a summoned creature is removed.
using UnityEngine;

namespace NorseDemigods.StatusEffects;

public class SE_Minion : StatusEffect
{
    // Takes the creature (and its network object) out of the world, with its death effects and its
    // drops when asked.
    public static void DestroyCreature(Character creature, bool deathEffects, bool drops)
    {
        Transform at = creature.transform;
        if (deathEffects)
        {
            creature.m_deathEffects.Create(at.position, at.rotation);
        }
        CharacterDrop loot = creature.GetComponent<CharacterDrop>();
        if (drops && loot != null)
        {
            foreach (GameObject item in loot.m_dropTable.GetDropList())
            {
                Object.Instantiate(item, at.position + Vector3.up * 0.5f, Quaternion.identity);
            }
        }
        Helper.Remove(creature.gameObject);
    }
}
