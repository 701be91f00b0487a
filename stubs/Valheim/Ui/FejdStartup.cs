// Stands in for the game's FejdStartup (the start menu): on Start it sets up the character
// preview, a copy of the player prefab at the menu's own position.
using UnityEngine;

public class FejdStartup : MonoBehaviour
{
    public GameObject m_playerPrefab;
    private GameObject m_playerInstance;

    private void Start() => SetupCharacterPreview();

    private void SetupCharacterPreview()
    {
        if (m_playerInstance != null)
        {
            Destroy(m_playerInstance);
        }
        GameObject prefab = m_playerPrefab != null ? m_playerPrefab : ZNetScene.instance?.GetPrefab("Player");
        if (prefab == null)
        {
            return;
        }
        // The preview is not networked.
        ZNetView.m_forceDisableInit = true;
        m_playerInstance = Instantiate(prefab, transform.position, transform.rotation);
        ZNetView.m_forceDisableInit = false;
    }
}
