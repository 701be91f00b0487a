// Stands in for the game's InventoryGui: the inventory and crafting window. Nothing is drawn; it
// keeps whether it is shown, the open container, the list of recipes it would show (each craft,
// and each upgrade of an item in the local player's inventory) and does the crafting.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Show records the container and rebuilds m_availableRecipes from Player.m_localPlayer, giving a
/// recipe one plain entry unless m_noCraftOnlyUpgrade and one upgrade entry per matching inventory
/// item below max quality. Craft stores the recipe and upgrade item in fields and runs DoCrafting,
/// which checks CanCraft again for the target quality, then upgrades the item or adds a new stack
/// and, unless Free, removes each requirement's amount by item name. A failed craft returns
/// silently, and nothing rebuilds the list afterwards.
/// </summary>
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public List<(Recipe recipe, ItemDrop.ItemData item, bool canCraft)> m_availableRecipes;
    private Recipe m_craftRecipe;
    private ItemDrop.ItemData m_craftUpgradeItem;
    private Container m_currentContainer;
    private bool m_visible;

    private void Awake()
    {
        instance = this;
        m_availableRecipes = new List<(Recipe recipe, ItemDrop.ItemData item, bool canCraft)>();
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    public void Show(Container container)
    {
        m_visible = true;
        m_currentContainer = container;
        UpdateCraftingPanel();
    }

    public void Hide()
    {
        m_visible = false;
        m_currentContainer = null;
    }

    public Container GetCurrentContainer() => m_currentContainer;

    public void UpdateCraftingPanel()
    {
        m_availableRecipes.Clear();
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            return;
        }
        List<Recipe> recipes = new List<Recipe>();
        player.GetAvailableRecipes(ref recipes);
        foreach (Recipe recipe in recipes)
        {
            if (recipe.m_item == null)
            {
                continue;
            }
            if (!recipe.m_noCraftOnlyUpgrade)
            {
                AddRecipeToList(player, recipe, null, CanCraft(player, recipe, 1));
            }
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            {
                if (item.m_shared.m_name == recipe.m_item.m_itemData.m_shared.m_name && item.m_quality < item.m_shared.m_maxQuality)
                {
                    AddRecipeToList(player, recipe, item, CanCraft(player, recipe, item.m_quality + 1));
                }
            }
        }
    }

    private void AddRecipeToList(Player player, Recipe recipe, ItemDrop.ItemData item, bool canCraft)
    {
        m_availableRecipes.Add((recipe, item, canCraft));
    }

    // Stand-in for the craft button: crafts the recipe (an upgrade of upgradeItem when given).
    public void Craft(Player player, Recipe recipe, ItemDrop.ItemData upgradeItem)
    {
        m_craftRecipe = recipe;
        m_craftUpgradeItem = upgradeItem;
        DoCrafting(player);
    }

    private static bool Free(Player player) => player.NoCostCheat()
        || (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost));

    private static bool CanCraft(Player player, Recipe recipe, int quality)
    {
        if (Free(player))
        {
            return true;
        }
        foreach (Piece.Requirement requirement in recipe.m_resources)
        {
            if (requirement.m_resItem != null && player.GetInventory()
                .CountItems(requirement.m_resItem.m_itemData.m_shared.m_name) < requirement.GetAmount(quality))
            {
                return false;
            }
        }
        return true;
    }

    // Makes the item (or raises the upgraded item's quality) and takes the resources it costs.
    private void DoCrafting(Player player)
    {
        Recipe recipe = m_craftRecipe;
        if (recipe == null || recipe.m_item == null)
        {
            return;
        }
        int quality = m_craftUpgradeItem != null ? m_craftUpgradeItem.m_quality + 1 : 1;
        if (!CanCraft(player, recipe, quality))
        {
            return;
        }
        Inventory inventory = player.GetInventory();
        if (m_craftUpgradeItem != null)
        {
            m_craftUpgradeItem.m_quality = quality;
            m_craftUpgradeItem.m_durability = m_craftUpgradeItem.GetMaxDurability();
        }
        else if (inventory.AddItem(recipe.m_item.gameObject.name, recipe.m_amount, 1, 0, player.GetPlayerID(), player.GetPlayerName()) == null)
        {
            return;
        }
        if (!Free(player))
        {
            foreach (Piece.Requirement requirement in recipe.m_resources)
            {
                if (requirement.m_resItem != null)
                {
                    inventory.RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, requirement.GetAmount(quality));
                }
            }
        }
    }
}
