// Stands in for Jotunn's extension methods: what a copied item prefab needs to be an item of its
// own, as Unity's copy of serialized data would make it.
using System.Reflection;
using UnityEngine;

namespace Jotunn.Extensions;

internal static class ItemDropExtension
{
    private static readonly MethodInfo memberwiseClone =
        typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

    // Item data and shared data of its own, dropping as the given prefab.
    internal static void TakeOwnItemData(this ItemDrop drop, GameObject prefab)
    {
        drop.m_itemData = (ItemDrop.ItemData)memberwiseClone.Invoke(drop.m_itemData, null);
        drop.m_itemData.m_shared = (ItemDrop.ItemData.SharedData)memberwiseClone.Invoke(drop.m_itemData.m_shared, null);
        drop.m_itemData.m_dropPrefab = prefab;
    }
}
