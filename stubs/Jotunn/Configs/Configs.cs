// Stands in for Jotunn's item, piece, recipe and requirement configs: plain settings that turn into
// the game's Recipe, Piece and Piece.Requirement, with items and stations looked up by name.
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Configs;

public class ItemConfig
{
    public string Name { get; set; }

    public string Description { get; set; }

    public Sprite[] Icons { get; set; }

    public string CraftingStation { get; set; }

    public int MinStationLevel { get; set; } = 1;

    public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];

    internal void Apply(ItemDrop item)
    {
        ItemDrop.ItemData.SharedData shared = item.m_itemData.m_shared;
        shared.m_name = Name ?? shared.m_name;
        shared.m_description = Description ?? shared.m_description;
        shared.m_icons = Icons ?? shared.m_icons;
    }

    // The item's recipe, or null when it has no requirements.
    internal Recipe GetRecipe(ItemDrop item)
    {
        if (Requirements.Length == 0)
        {
            return null;
        }
        return RecipeConfig.Make("Recipe_" + item.name, item, CraftingStation, MinStationLevel, Requirements);
    }
}

public class PieceConfig
{
    public string Name { get; set; }

    public string Description { get; set; }

    public string PieceTable { get; set; }

    public string Category { get; set; }

    public string CraftingStation { get; set; }

    public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];

    internal void Apply(Piece piece)
    {
        piece.m_name = Name ?? piece.m_name;
        piece.m_description = Description ?? piece.m_description;
        // A category name that is not one of the game's PieceCategory values leaves the piece's
        // category as it was in this stub, whereas Jotunn creates a custom category for it.
        if (System.Enum.TryParse(Category, out Piece.PieceCategory category))
        {
            piece.m_category = category;
        }
        piece.m_craftingStation = RequirementConfig.Station(CraftingStation);
        piece.m_resources = RequirementConfig.Resolve(Requirements);
    }
}

public class RecipeConfig
{
    public string Name { get; set; }

    public string Item { get; set; }

    public string CraftingStation { get; set; }

    public int MinStationLevel { get; set; } = 1;

    public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];

    internal Recipe GetRecipe() => Make(Name ?? "Recipe_" + Item,
        PrefabManager.Instance.GetPrefab(Item)?.GetComponent<ItemDrop>(), CraftingStation, MinStationLevel, Requirements);

    // One of the item, enabled, at the named station and level, for the requirements.
    internal static Recipe Make(string name, ItemDrop item, string craftingStation, int minStationLevel,
        RequirementConfig[] requirements)
    {
        Recipe recipe = new Recipe();
        recipe.name = name;
        recipe.m_item = item;
        // This stub always makes recipes that give one item per craft, whereas Jotunn's ItemConfig
        // and RecipeConfig carry an Amount setting for how many a craft yields.
        recipe.m_amount = 1;
        recipe.m_enabled = true;
        recipe.m_craftingStation = RequirementConfig.Station(craftingStation);
        recipe.m_minStationLevel = minStationLevel;
        recipe.m_resources = RequirementConfig.Resolve(requirements);
        return recipe;
    }
}

public class RequirementConfig
{
    public RequirementConfig(string item, int amount, int amountPerLevel = 0, bool recover = false)
    {
        Item = item;
        Amount = amount;
        AmountPerLevel = amountPerLevel;
        Recover = recover;
    }

    public string Item { get; set; }

    public int Amount { get; set; }

    public int AmountPerLevel { get; set; }

    public bool Recover { get; set; }

    // Requirements whose item isn't there yet (added later), looked up again by ItemManager.Sync, as
    // Jotunn fixes its references when it registers the items.
    internal static readonly List<(Piece.Requirement Requirement, string Item)> Pending = new List<(Piece.Requirement, string)>();

    internal static Piece.Requirement[] Resolve(RequirementConfig[] requirements)
    {
        return requirements.Select(r =>
        {
            Piece.Requirement requirement = new Piece.Requirement
            {
                m_resItem = PrefabManager.Instance.GetPrefab(r.Item)?.GetComponent<ItemDrop>(),
                m_amount = r.Amount,
                m_amountPerLevel = r.AmountPerLevel,
                m_recover = r.Recover,
            };
            if (requirement.m_resItem == null)
            {
                Pending.Add((requirement, r.Item));
            }
            return requirement;
        }).ToArray();
    }

    internal static CraftingStation Station(string name)
    {
        return string.IsNullOrEmpty(name) ? null : PrefabManager.Instance.GetPrefab(name)?.GetComponent<CraftingStation>();
    }
}
