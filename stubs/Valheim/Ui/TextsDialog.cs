// Stands in for the game's TextsDialog (the compendium): its pages, the first of which lists
// the player's active status effects (nothing is drawn).
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public class TextsDialog : MonoBehaviour
{
    public class TextInfo
    {
        public string m_topic;
        public string m_text;

        public TextInfo(string topic, string text)
        {
            m_topic = topic;
            m_text = text;
        }
    }

    public List<TextInfo> m_texts = new List<TextInfo>();

    public static TextsDialog instance { get; private set; }

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    // Opens the dialog for the player: the pages are built again.
    public void Setup(Player player)
    {
        m_texts.Clear();
        AddActiveEffects(player);
    }

    private void AddActiveEffects(Player player)
    {
        StringBuilder text = new StringBuilder();
        foreach (StatusEffect effect in player.GetSEMan().GetStatusEffects())
        {
            text.Append(Localization.instance.Localize(effect.m_name)).Append('\n');
        }
        m_texts.Insert(0, new TextInfo("$inventory_activeeffects", text.ToString()));
    }
}
