// Stands in for the mod NorseDemigods' worker AI: a summoned creature that keeps
// near its master and breaks the destructibles of the listed prefabs within its reach.
using System;
using UnityEngine;

namespace NorseDemigods;

public class WorkerAI : BaseAI
{
    private const float Reach = 2.5f;

    public Player Master;
    public string[] DestructiblesPrefabs = new string[0];
    private float nextWork;

    private void Update()
    {
        if (m_character == null || m_character.IsDead())
        {
            return;
        }
        if (Master != null)
        {
            float far = Vector3.Distance(Master.transform.position, transform.position);
            MoveTo(Time.deltaTime, Master.transform.position, 3f, far > 10f);
        }
        if (DestructiblesPrefabs.Length == 0 || Time.time < nextWork)
        {
            return;
        }
        nextWork = Time.time + 1f;
        foreach (Collider collider in Physics.OverlapSphere(transform.position, Reach))
        {
            IDestructible target = collider.GetComponentInParent<IDestructible>();
            if (target is Component part && Array.IndexOf(DestructiblesPrefabs, Utils.GetPrefabName(part.gameObject)) >= 0)
            {
                target.Damage(new HitData { m_damage = new HitData.DamageTypes { m_chop = 50f, m_pickaxe = 50f }, m_point = part.transform.position, m_toolTier = 4 });
            }
        }
    }
}
