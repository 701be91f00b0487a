// Stands in for the game's Menu, Minimap, TextInput and StoreGui: whether each is open, kept in
// its m_visible field (nothing is drawn).
using UnityEngine;

public class Menu : MonoBehaviour
{
    public bool m_visible;
    private static Menu s_instance;

    private void Awake() => s_instance = this;

    public static bool IsVisible() => s_instance != null && s_instance.m_visible;
}

public class Minimap : MonoBehaviour
{
    public bool m_visible;
    private static Minimap s_instance;

    private void Awake() => s_instance = this;

    public static bool IsOpen() => s_instance != null && s_instance.m_visible;
}

public class TextInput : MonoBehaviour
{
    public bool m_visible;
    private static TextInput s_instance;

    private void Awake() => s_instance = this;

    public static bool IsVisible() => s_instance != null && s_instance.m_visible;
}

public class StoreGui : MonoBehaviour
{
    public bool m_visible;
    private static StoreGui s_instance;

    private void Awake() => s_instance = this;

    public static bool IsVisible() => s_instance != null && s_instance.m_visible;
}
