// Stands in for the game's KeyHints: the key hint panels, kept as set (nothing is drawn).
using UnityEngine;

public class KeyHints : MonoBehaviour
{
    public GameObject m_buildHints;
    public GameObject m_combatHints;
    public GameObject m_fishingHints;

    public static KeyHints instance { get; private set; }

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }
}
