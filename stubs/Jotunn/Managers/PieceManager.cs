// Stands in for Jotunn's PieceManager: keeps the custom pieces in a list per piece table name and
// registers their prefabs with ZNetScene.
using System.Collections.Generic;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers;

public class PieceManager
{
    private static PieceManager instance;
    private readonly Dictionary<string, List<GameObject>> tables = new Dictionary<string, List<GameObject>>();

    public static PieceManager Instance => instance ??= new PieceManager();

    public bool AddPiece(CustomPiece customPiece)
    {
        if (!tables.TryGetValue(customPiece.PieceTable, out List<GameObject> pieces))
        {
            tables[customPiece.PieceTable] = pieces = new List<GameObject>();
        }
        if (pieces.Contains(customPiece.PiecePrefab))
        {
            return false;
        }
        pieces.Add(customPiece.PiecePrefab);
        PrefabManager.Instance.AddPrefab(customPiece.PiecePrefab);
        return true;
    }

    /// Stand-in: the piece prefabs added to that table.
    public List<GameObject> GetPieces(string pieceTable)
    {
        return tables.TryGetValue(pieceTable, out List<GameObject> pieces) ? pieces : new List<GameObject>();
    }
}
