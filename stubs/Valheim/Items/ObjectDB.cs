// Stands in for the game's ObjectDB: the item prefabs (m_items), recipes and status effects,
// looked up by name or stable hash. Awake takes the vanilla ones.
using System.Collections.Generic;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();
    private int m_hashedCount = -1;

    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in VanillaPrefabs.Prefabs)
        {
            if (prefab.GetComponent<ItemDrop>() != null && !m_items.Contains(prefab))
            {
                m_items.Add(prefab);
            }
        }
        m_recipes.AddRange(VanillaPrefabs.Recipes.FindAll(r => !m_recipes.Contains(r)));
        m_StatusEffects.AddRange(VanillaPrefabs.StatusEffects.FindAll(s => !m_StatusEffects.Contains(s)));
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    // As when the game's database replaces the start menu's: the other's lists are taken.
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        m_StatusEffects = new List<StatusEffect>(other.m_StatusEffects);
        m_hashedCount = -1;
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());

    public GameObject GetItemPrefab(int hash)
    {
        // Re-read when the list has grown or shrunk, so items added later are found.
        if (m_hashedCount != m_items.Count)
        {
            m_itemByHash.Clear();
            foreach (GameObject item in m_items)
            {
                if (item != null)
                {
                    m_itemByHash.TryAdd(item.name.GetStableHashCode(), item);
                }
            }
            m_hashedCount = m_items.Count;
        }
        return m_itemByHash.TryGetValue(hash, out GameObject found) && found != null ? found : null;
    }

    public Recipe GetRecipe(ItemDrop.ItemData item) => m_recipes.Find(r => r != null && r.m_item != null
        && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);

    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.Find(s => s != null && s.NameHash() == nameHash);
}
