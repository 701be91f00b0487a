// Stands in for the game's Chair: a seat. Using it (not held) sits the player at its attach point.
using UnityEngine;

public class Chair : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Chair";
    public float m_useDistance = 2f;
    public Transform m_attachPoint;
    public Vector3 m_detachOffset = new Vector3(0f, 0.5f, 0f);
    public string m_attachAnimation = "attach_chair";
    public bool m_inShip;

    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use");

    public string GetHoverName() => m_name;

    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        if (hold || !(human is Player player) || player.IsAttached()
            || Vector3.Distance(player.transform.position, m_attachPoint.position) > m_useDistance)
        {
            return false;
        }
        player.AttachStart(m_attachPoint, null, false, false, m_inShip, m_attachAnimation, m_detachOffset);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
