// Stands in for the game's RuneStone: a stone with a text. Reading it (not held) shows the text
// to the player as a centre message.
using UnityEngine;

public class RuneStone : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Rune stone";
    public string m_topic = "";
    public string m_text = "";

    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_rune_read");

    public string GetHoverName() => m_name;

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold)
        {
            return false;
        }
        if (character == Player.m_localPlayer && MessageHud.instance != null)
        {
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, m_text);
        }
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
