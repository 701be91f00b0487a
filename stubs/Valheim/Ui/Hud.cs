// Stands in for the game's Hud: the HUD root and the health text whose font other HUDs borrow,
// made on Awake when not set; hidden by the user when m_userHidden is set. Nothing is drawn.
using TMPro;
using UnityEngine;

public class Hud : MonoBehaviour
{
    public GameObject m_rootObject;
    public TMP_Text m_healthText;
    public bool m_userHidden;
    public float m_staminaFlashTime = -1f;

    public static Hud instance { get; private set; }

    private void Awake()
    {
        instance = this;
        if (m_rootObject == null)
        {
            m_rootObject = new GameObject("hudroot");
            m_rootObject.transform.SetParent(transform, false);
        }
        if (m_healthText == null)
        {
            GameObject health = new GameObject("HealthText");
            health.transform.SetParent(m_rootObject.transform, false);
            m_healthText = health.AddComponent<TextMeshProUGUI>();
            m_healthText.font = new TMP_FontAsset { name = "Norse", material = new Material(Shader.Find("TextMeshPro/Distance Field")) };
        }
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public static bool IsUserHidden() => instance != null && instance.m_userHidden;

    // The stamina bar flashes empty; the time of the flash is kept.
    public void StaminaBarEmptyFlash() => m_staminaFlashTime = Time.time;
}
