// Stands in for Unity's Input: key, mouse button and axis state that the host and tests set through
// SetKey, SetMouseButton, SetAxis and mousePosition. A press or release shows in GetKeyDown/GetKeyUp
// during the next frame EngineLoop runs.
using System.Collections.Generic;

namespace UnityEngine;

public static class Input
{
    private static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
    private static HashSet<KeyCode> pressed = new HashSet<KeyCode>();
    private static HashSet<KeyCode> released = new HashSet<KeyCode>();
    private static HashSet<KeyCode> down = new HashSet<KeyCode>();
    private static HashSet<KeyCode> up = new HashSet<KeyCode>();
    private static readonly Dictionary<string, float> axes = new Dictionary<string, float>();

    /// <summary>
    /// Unity's mousePosition can only be read; the setter here is what moves the pointer.
    /// </summary>
    public static Vector3 mousePosition { get; set; }

    public static bool anyKey => held.Count > 0;

    public static bool GetKey(KeyCode key) => held.Contains(key);

    public static bool GetKeyDown(KeyCode key) => down.Contains(key);

    public static bool GetKeyUp(KeyCode key) => up.Contains(key);

    public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);

    public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);

    public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);

    /// <summary>
    /// An axis that was never set reads 0 here, unlike Unity, which throws an ArgumentException for
    /// an axis not set up.
    /// </summary>
    public static float GetAxis(string axisName) => axes.TryGetValue(axisName, out float v) ? v : 0f;

    /// <summary>
    /// Gives the same value as GetAxis, because this stub does no smoothing; in Unity only GetAxis
    /// smooths.
    /// </summary>
    public static float GetAxisRaw(string axisName) => GetAxis(axisName);

    /// Stand-in setter: holds or releases a key (mouse buttons are KeyCode.Mouse0 and up).
    public static void SetKey(KeyCode key, bool isHeld)
    {
        if (isHeld ? held.Add(key) : held.Remove(key)) (isHeld ? pressed : released).Add(key);
    }

    public static void SetMouseButton(int button, bool isHeld) => SetKey(KeyCode.Mouse0 + button, isHeld);

    public static void SetAxis(string axisName, float value) => axes[axisName] = value;

    internal static void EngineBeginFrame()
    {
        (down, pressed) = (pressed, down);
        (up, released) = (released, up);
        pressed.Clear();
        released.Clear();
    }

    internal static void EngineReset()
    {
        held.Clear();
        pressed.Clear();
        released.Clear();
        down.Clear();
        up.Clear();
        axes.Clear();
        mousePosition = Vector3.zero;
    }
}

public static class Cursor
{
    public static bool visible { get; set; } = true;

    public static CursorLockMode lockState { get; set; }
}

public enum CursorLockMode
{
    None,
    Locked,
    Confined,
}

/// Unity's key codes (the values follow Unity's numbering).
public enum KeyCode
{
    None = 0,
    Backspace = 8,
    Tab = 9,
    Return = 13,
    Escape = 27,
    Space = 32,
    Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
    A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    Delete = 127,
    Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
    KeypadEnter = 271,
    UpArrow = 273, DownArrow, RightArrow, LeftArrow,
    F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
    Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
}
