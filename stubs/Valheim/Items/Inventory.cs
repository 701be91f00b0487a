// Stands in for the game's Inventory: a grid of width x height slots holding item stacks. Items
// of one name and quality fill each other's stacks up to their max stack size before taking a
// new slot; every change recounts the total weight and calls m_onChanged.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly string m_name;
    private readonly int m_width;
    private readonly int m_height;
    private float m_totalWeight;
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public string GetName() => m_name;

    public int GetWidth() => m_width;

    public int GetHeight() => m_height;

    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;

    public int NrOfItems() => m_inventory.Count;

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public List<ItemDrop.ItemData> GetEquippedItems() => m_inventory.FindAll(item => item.m_equipped);

    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    public float GetTotalWeight() => m_totalWeight;

    private static int MaxStack(ItemDrop.ItemData item) => Mathf.Max(1, item.m_shared.m_maxStackSize);

    private static bool Stacks(ItemDrop.ItemData a, ItemDrop.ItemData b) =>
        a != b && MaxStack(a) > 1 && a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality;

    // All of the stack or nothing: false when it doesn't fit.
    public bool AddItem(ItemDrop.ItemData item)
    {
        int room = GetEmptySlots() * MaxStack(item);
        foreach (ItemDrop.ItemData own in m_inventory)
        {
            if (Stacks(own, item))
            {
                room += MaxStack(own) - own.m_stack;
            }
        }
        if (m_inventory.Contains(item) || room < item.m_stack)
        {
            return false;
        }
        int left = item.m_stack;
        foreach (ItemDrop.ItemData own in m_inventory)
        {
            if (left > 0 && Stacks(own, item))
            {
                int put = Mathf.Min(left, MaxStack(own) - own.m_stack);
                own.m_stack += put;
                left -= put;
            }
        }
        if (left > 0)
        {
            item.m_stack = left;
            m_inventory.Add(item);
        }
        Changed();
        return true;
    }

    // A new stack of the named item from ObjectDB; null when there is no such item or no room.
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null)
        {
            return null;
        }
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = Mathf.Min(stack, MaxStack(item));
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_durability = item.GetMaxDurability();
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName;
        return AddItem(item) ? item : null;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item))
        {
            return false;
        }
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item))
        {
            return false;
        }
        item.m_stack -= Mathf.Min(amount, item.m_stack);
        if (item.m_stack <= 0)
        {
            m_inventory.Remove(item);
        }
        Changed();
        return true;
    }

    // Takes amount of the named item (any quality when itemQuality is -1), from as many stacks as
    // it needs.
    public void RemoveItem(string name, int amount, int itemQuality = -1)
    {
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(m_inventory))
        {
            if (amount <= 0)
            {
                break;
            }
            if (item.m_shared.m_name == name && (itemQuality < 0 || item.m_quality == itemQuality))
            {
                int take = Mathf.Min(amount, item.m_stack);
                item.m_stack -= take;
                amount -= take;
                if (item.m_stack <= 0)
                {
                    m_inventory.Remove(item);
                }
            }
        }
        Changed();
    }

    public int CountItems(string name, int quality = -1)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality))
            {
                count += item.m_stack;
            }
        }
        return count;
    }

    public bool HaveItem(string name) => GetItem(name) != null;

    public ItemDrop.ItemData GetItem(string name, int quality = -1) =>
        m_inventory.Find(item => item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality));

    // The first ammo (or consumable used as ammo) of that ammo type, of the named prefab if given.
    public ItemDrop.ItemData GetAmmoItem(string ammoName, string matchPrefabName = null)
    {
        return m_inventory.Find(item => item.m_shared.m_ammoType == ammoName
            && (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
            && (matchPrefabName == null || (item.m_dropPrefab != null && item.m_dropPrefab.name == matchPrefabName)));
    }

    // Each stack's prefab name, count, quality, durability, equipped flag and crafter.
    public void Save(ZPackage pkg)
    {
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_durability);
            pkg.Write(item.m_equipped);
            pkg.Write(item.m_crafterID);
            pkg.Write(item.m_crafterName);
        }
    }

    private void Changed()
    {
        UpdateTotalWeight();
        m_onChanged?.Invoke();
    }

    private void UpdateTotalWeight()
    {
        m_totalWeight = 0f;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            m_totalWeight += item.GetWeight();
        }
    }
}
