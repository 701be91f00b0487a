// Stands in for the game's ZInput: the game's button names bound to keys and answered from
// UnityEngine.Input (held, pressed this frame, released this frame). No gamepad: "Joy" buttons
// are unbound.
using System.Collections.Generic;
using UnityEngine;

public class ZInput
{
    private static ZInput s_instance;

    // Button name to key; tests and the host may rebind.
    public readonly Dictionary<string, KeyCode> m_buttons = new Dictionary<string, KeyCode>
    {
        ["Attack"] = KeyCode.Mouse0,
        ["SecondaryAttack"] = KeyCode.Mouse2,
        ["Block"] = KeyCode.Mouse1,
        ["Jump"] = KeyCode.Space,
        ["Use"] = KeyCode.E,
        ["Hide"] = KeyCode.R,
        ["Crouch"] = KeyCode.LeftControl,
        ["Run"] = KeyCode.LeftShift,
        ["Forward"] = KeyCode.W,
        ["Left"] = KeyCode.A,
        ["Backward"] = KeyCode.S,
        ["Right"] = KeyCode.D,
    };

    public static ZInput instance => s_instance ??= new ZInput();

    public static bool GetButton(string name) => instance.m_buttons.TryGetValue(name, out KeyCode key) && Input.GetKey(key);

    public static bool GetButtonDown(string name) => instance.m_buttons.TryGetValue(name, out KeyCode key) && Input.GetKeyDown(key);

    public static bool GetButtonUp(string name) => instance.m_buttons.TryGetValue(name, out KeyCode key) && Input.GetKeyUp(key);

    public static bool IsGamepadActive() => false;

    // The bound key's name ("E", "Space", "Mouse0"); "" or "None" when the button is unbound.
    public string GetBoundKeyString(string name, bool emptyNoneKey = false)
    {
        if (m_buttons.TryGetValue(name, out KeyCode key))
        {
            return key.ToString();
        }
        return emptyNoneKey ? "" : "None";
    }
}
