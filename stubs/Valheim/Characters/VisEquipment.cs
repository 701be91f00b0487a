// Stands in for the game's VisEquipment: what a character shows in its hands and on its back. Each
// slot keeps the shown item's prefab name hash and its instance: a copy of the ObjectDB item's
// "attach" child (an empty object named after the item when it has none) under the hand or back.
using UnityEngine;

public class VisEquipment : MonoBehaviour
{
    public Transform m_leftHand;
    public Transform m_rightHand;
    public Transform m_backShield;
    public Transform m_backTool;

    private int m_currentRightItemHash;
    private int m_currentLeftItemHash;
    private int m_currentRightBackItemHash;
    private int m_currentLeftBackItemHash;
    private GameObject m_rightItemInstance;
    private GameObject m_leftItemInstance;
    private GameObject m_rightBackItemInstance;
    private GameObject m_leftBackItemInstance;

    public void SetRightItem(string name) => Show(name, m_rightHand, ref m_currentRightItemHash, ref m_rightItemInstance);

    public void SetLeftItem(string name) => Show(name, m_leftHand, ref m_currentLeftItemHash, ref m_leftItemInstance);

    public void SetRightBackItem(string name) => Show(name, m_backTool, ref m_currentRightBackItemHash, ref m_rightBackItemInstance);

    public void SetLeftBackItem(string name) => Show(name, m_backShield, ref m_currentLeftBackItemHash, ref m_leftBackItemInstance);

    private static void Show(string name, Transform at, ref int hash, ref GameObject instance)
    {
        int want = string.IsNullOrEmpty(name) ? 0 : name.GetStableHashCode();
        if (want == hash)
        {
            return;
        }
        hash = want;
        if (instance != null)
        {
            Destroy(instance);
        }
        instance = null;
        if (want == 0 || at == null)
        {
            return;
        }
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        Transform attach = prefab != null ? prefab.transform.Find("attach") : null;
        if (attach != null)
        {
            instance = Instantiate(attach.gameObject, at);
        }
        else
        {
            instance = new GameObject(name);
            instance.transform.SetParent(at, false);
        }
    }
}
