// Stands in for the game's Container: a chest's inventory (made on Awake, m_width x m_height),
// written into the ZDO whenever it changes.
using UnityEngine;

public class Container : MonoBehaviour
{
    public string m_name = "Container";
    public int m_width = 3;
    public int m_height = 2;
    private Inventory m_inventory;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        m_inventory.m_onChanged += OnContainerChanged;
    }

    public Inventory GetInventory() => m_inventory;

    private void OnContainerChanged()
    {
        if (m_nview != null && m_nview.IsValid())
        {
            ZPackage pkg = new ZPackage();
            m_inventory.Save(pkg);
            m_nview.GetZDO().Set("items", pkg.GetArray());
        }
    }
}
