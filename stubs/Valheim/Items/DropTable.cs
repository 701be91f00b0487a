// Stands in for the game's DropTable: what breaking or killing something drops. With chance
// m_dropChance it drops m_dropMin..m_dropMax picks, each a drop chosen by weight (each drop once
// when m_oneOfEach) with a stack of m_stackMin..m_stackMax; UnityEngine.Random decides.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Pick makes one m_dropChance roll per call, then subtracts each remaining drop's weight from a
/// roll in 0..total, falling back to the last drop. GetDropList repeats each pick's prefab stack
/// times; GetDropListItems clones one ItemData per pick, skipping prefabs without ItemDrop.
/// </summary>
public class DropTable
{
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
        public int m_stackMax;
        public float m_weight;
    }

    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1;
    public int m_dropMax = 1;
    public float m_dropChance = 1f;
    public bool m_oneOfEach;

    public bool IsEmpty() => m_drops.Count == 0;

    // One prefab per item dropped.
    public List<GameObject> GetDropList() => GetDropList(Random.Range(m_dropMin, m_dropMax + 1));

    public List<GameObject> GetDropList(int amount)
    {
        List<GameObject> drops = new List<GameObject>();
        foreach (DropData drop in Pick(amount))
        {
            int stack = Random.Range(drop.m_stackMin, drop.m_stackMax + 1);
            for (int i = 0; i < stack; i++)
            {
                drops.Add(drop.m_item);
            }
        }
        return drops;
    }

    // One stack per pick.
    public List<ItemDrop.ItemData> GetDropListItems()
    {
        List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();
        foreach (DropData drop in Pick(Random.Range(m_dropMin, m_dropMax + 1)))
        {
            ItemDrop prefab = drop.m_item != null ? drop.m_item.GetComponent<ItemDrop>() : null;
            if (prefab == null)
            {
                continue;
            }
            ItemDrop.ItemData item = prefab.m_itemData.Clone();
            item.m_dropPrefab = drop.m_item;
            item.m_stack = Random.Range(drop.m_stackMin, drop.m_stackMax + 1);
            items.Add(item);
        }
        return items;
    }

    private List<DropData> Pick(int amount)
    {
        List<DropData> picked = new List<DropData>();
        if (Random.value > m_dropChance)
        {
            return picked;
        }
        List<DropData> left = new List<DropData>(m_drops);
        for (int i = 0; i < amount && left.Count > 0; i++)
        {
            float total = 0f;
            foreach (DropData drop in left)
            {
                total += drop.m_weight;
            }
            float roll = Random.Range(0f, total);
            int chosen = left.Count - 1;
            for (int j = 0; j < left.Count; j++)
            {
                roll -= left[j].m_weight;
                if (roll <= 0f)
                {
                    chosen = j;
                    break;
                }
            }
            picked.Add(left[chosen]);
            if (m_oneOfEach)
            {
                left.RemoveAt(chosen);
            }
        }
        return picked;
    }
}
