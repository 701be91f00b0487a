// Stands in for the game's ItemStand: a stand (a boss altar's, say) that one item can be hung
// on. The attached item is told by its prefab name.
using UnityEngine;

public class ItemStand : MonoBehaviour
{
    private string m_attachedItem = "";

    public bool HaveAttachment() => m_attachedItem.Length > 0;

    public string GetAttachedItem() => m_attachedItem;

    // Hangs one of the item on the empty stand, from the user's inventory.
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (HaveAttachment() || item == null || item.m_dropPrefab == null)
        {
            return false;
        }
        m_attachedItem = item.m_dropPrefab.name;
        user.GetInventory().RemoveItem(item, 1);
        return true;
    }
}
