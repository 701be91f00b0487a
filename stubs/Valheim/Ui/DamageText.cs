// Stands in for the game's DamageText: the damage numbers shown in the world, kept in
// m_worldTexts for m_textDuration seconds (nothing is drawn).
using System;
using System.Collections.Generic;
using UnityEngine;

public class DamageText : MonoBehaviour
{
    public enum TextType
    {
        Normal,
        Resistant,
        Weak,
        Immune,
        Heal,
        TooHard,
        Blocked,
        Bonus
    }

    public class WorldText
    {
        public TextType m_type;
        public Vector3 m_worldPos;
        public float m_damage;
        public bool m_player;
        public float m_time;
    }

    public float m_textDuration = 1.5f;
    public readonly List<WorldText> m_worldTexts = new List<WorldText>();

    public static DamageText instance { get; private set; }

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    private void LateUpdate() => m_worldTexts.RemoveAll(t => Time.time - t.m_time > m_textDuration);

    // A damage modifier shows as the text type of the same name (Normal for the others).
    public void ShowText(HitData.DamageModifier type, Vector3 pos, float dmg, bool player = false)
    {
        ShowText(Enum.TryParse(type.ToString(), out TextType text) ? text : TextType.Normal, pos, dmg, player);
    }

    public void ShowText(TextType type, Vector3 pos, float dmg, bool player = false)
    {
        m_worldTexts.Add(new WorldText { m_type = type, m_worldPos = pos, m_damage = dmg, m_player = player, m_time = Time.time });
    }
}
