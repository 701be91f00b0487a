// Stands in for Jotunn's ItemManager: keeps the custom items and recipes and puts them into
// ObjectDB.m_items and ObjectDB.m_recipes (the item prefabs into ZNetScene.m_prefabs too), at once
// when ObjectDB exists, and again into each ObjectDB that wakes later; requirements naming an item
// added later are filled in then.
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;

namespace Jotunn.Managers;

public class ItemManager
{
    private static ItemManager instance;
    private readonly List<CustomItem> items = new List<CustomItem>();
    private readonly List<CustomRecipe> recipes = new List<CustomRecipe>();

    public static ItemManager Instance => instance ??= new ItemManager();

    public bool AddItem(CustomItem customItem)
    {
        if (items.Exists(i => i.ItemPrefab.name == customItem.ItemPrefab.name))
        {
            Logger.LogWarning("Item " + customItem.ItemPrefab.name + " was already added");
            return false;
        }
        items.Add(customItem);
        if (customItem.Recipe != null)
        {
            recipes.Add(customItem.Recipe);
        }
        PrefabManager.Instance.AddPrefab(customItem.ItemPrefab);
        Sync();
        return true;
    }

    public bool AddRecipe(CustomRecipe customRecipe)
    {
        if (recipes.Contains(customRecipe))
        {
            return false;
        }
        recipes.Add(customRecipe);
        Sync();
        return true;
    }

    public CustomItem GetItem(string itemName)
    {
        return items.Find(i => i.ItemPrefab.name == itemName);
    }

    // Adds the items and recipes that the current ObjectDB lacks (not those destroyed by an engine
    // reset).
    internal void Sync()
    {
        RequirementConfig.Pending.RemoveAll(p =>
            (p.Requirement.m_resItem = PrefabManager.Instance.GetPrefab(p.Item)?.GetComponent<ItemDrop>()) != null);
        ObjectDB db = ObjectDB.instance;
        if (db == null)
        {
            return;
        }
        foreach (CustomItem item in items)
        {
            if (item.ItemPrefab != null && !db.m_items.Contains(item.ItemPrefab))
            {
                db.m_items.Add(item.ItemPrefab);
            }
        }
        foreach (CustomRecipe recipe in recipes)
        {
            if (!db.m_recipes.Contains(recipe.Recipe))
            {
                db.m_recipes.Add(recipe.Recipe);
            }
        }
    }
}
