// Stands in for BepInEx's KeyboardShortcut: a main key with modifier keys, read from Unity's Input
// and written to the .cfg file as "Main + Modifier + ...".
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration;

public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
{
    public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);

    private readonly KeyCode[] modifiers;

    public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
    {
        MainKey = mainKey;
        this.modifiers = modifiers;
    }

    public KeyCode MainKey { get; }

    public IEnumerable<KeyCode> Modifiers => modifiers ?? Array.Empty<KeyCode>();

    /// The main key went down this frame with every modifier held.
    public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && ModifiersHeld();

    /// The main key came up this frame with every modifier held.
    public bool IsUp() => MainKey != KeyCode.None && Input.GetKeyUp(MainKey) && ModifiersHeld();

    private bool ModifiersHeld() => Modifiers.All(Input.GetKey);

    public override string ToString() => string.Join(" + ", Modifiers.Prepend(MainKey));

    public static KeyboardShortcut Deserialize(string text)
    {
        KeyCode[] keys = text.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(Enum.Parse<KeyCode>).ToArray();
        return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
    }

    public bool Equals(KeyboardShortcut other) => MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);

    public override bool Equals(object obj) => obj is KeyboardShortcut other && Equals(other);

    public override int GetHashCode() => MainKey.GetHashCode();
}
