// Stands in for the game's KeyHints: the combat, build and fishing hint panels, made on Awake as
// inactive RectTransforms at the bottom right of the screen (nothing is drawn).
using UnityEngine;

public class KeyHints : MonoBehaviour
{
    public GameObject m_buildHints;
    public GameObject m_combatHints;
    public GameObject m_fishingHints;

    public static KeyHints instance { get; private set; }

    private void Awake()
    {
        instance = this;
        m_buildHints = Panel("BuildHints");
        m_combatHints = Panel("CombatHints");
        m_fishingHints = Panel("FishingHints");
    }

    // Anchored to the bottom right of the HUD's overlay canvas, which covers the screen.
    private GameObject Panel(string name)
    {
        GameObject panel = new GameObject(name, typeof(RectTransform));
        panel.SetActive(false);
        RectTransform rect = (RectTransform)panel.transform;
        rect.SetParent(transform, false);
        rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(1f, 0f);
        rect.sizeDelta = new Vector2(300f, 200f);
        rect.anchoredPosition = new Vector2(-20f, 20f);
        return panel;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }
}
