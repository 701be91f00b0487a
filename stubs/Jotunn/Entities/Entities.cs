// Stands in for Jotunn's custom item, piece and recipe entities: each wraps a prefab copied from a
// vanilla one (or a Recipe) with its config applied, ready for the managers to register.
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities;

public class CustomItem
{
    /// A copy of basePrefabName named name, with the config's name, description, icons and recipe.
    public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
    {
        ItemPrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
        ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
        itemConfig.Apply(ItemDrop);
        Recipe recipe = itemConfig.GetRecipe(ItemDrop);
        Recipe = recipe != null ? new CustomRecipe(recipe) : null;
    }

    public GameObject ItemPrefab { get; }

    public ItemDrop ItemDrop { get; }

    public CustomRecipe Recipe { get; }
}

public class CustomPiece
{
    /// A copy of basePrefabName named name, with the config applied to its Piece.
    public CustomPiece(string name, string basePrefabName, PieceConfig pieceConfig)
    {
        PiecePrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
        Piece = PiecePrefab.GetComponent<Piece>();
        pieceConfig.Apply(Piece);
        PieceTable = pieceConfig.PieceTable;
    }

    public GameObject PiecePrefab { get; }

    public Piece Piece { get; }

    public string PieceTable { get; }
}

public class CustomRecipe
{
    public CustomRecipe(RecipeConfig recipeConfig)
    {
        Recipe = recipeConfig.GetRecipe();
    }

    public CustomRecipe(Recipe recipe)
    {
        Recipe = recipe;
    }

    public Recipe Recipe { get; }
}
