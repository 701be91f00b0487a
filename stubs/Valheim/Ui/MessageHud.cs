// Stands in for the game's MessageHud: the messages shown to the player, localized and kept in
// order in m_shown (the host prints them; nothing is drawn).
using System.Collections.Generic;
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    public class Msg
    {
        public MessageType m_type;
        public string m_text;
        public int m_amount;
        public Sprite m_icon;
        public float m_time;

        public override string ToString() => m_type + ": " + m_text + (m_amount > 0 ? " x" + m_amount : "");
    }

    public readonly List<Msg> m_shown = new List<Msg>();

    public static MessageHud instance { get; private set; }

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        m_shown.Add(new Msg { m_type = type, m_text = Localization.instance.Localize(text), m_amount = amount, m_icon = icon, m_time = Time.time });
    }

    public void ShowBiomeFoundMsg(string text, bool playStinger) => ShowMessage(MessageType.Center, text);
}
