// Stands in for the game's Recipe, CraftingStation and PieceTable: what an item is crafted from
// and where, the station a recipe or piece needs, and the pieces a building tool offers.
using System.Collections.Generic;
using UnityEngine;

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
    public bool m_noCraftOnlyUpgrade;

    // One station level more per quality level above the first.
    public int GetRequiredStationLevel(int quality) => Mathf.Max(1, m_minStationLevel) + Mathf.Max(0, quality - 1);
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}
