// Stands in for the Max Axe mod's config helpers: a setting read through a ConfigEntry that can be
// swapped (its own value until one is set), and a key setting asked whether its shortcut went
// down or came up this frame.
using BepInEx.Configuration;

namespace neobotics.ModSdk;

public class DelegatedConfigEntry<T>
{
    private readonly T defaultValue;

    // Activator.CreateInstance(type, false) picks this one: false there is the nonPublic flag.
    public DelegatedConfigEntry()
    {
    }

    public DelegatedConfigEntry(T defaultValue)
    {
        this.defaultValue = defaultValue;
    }

    public ConfigEntry<T> ConfigEntry { get; set; }

    public T Value => ConfigEntry != null ? ConfigEntry.Value : defaultValue;
}

public class KeyEntry
{
    public ConfigEntry<KeyboardShortcut> ConfigEntry { get; set; }

    public bool IsKeyPressed() => ConfigEntry.Value.IsDown();

    public bool IsKeyReleased() => ConfigEntry.Value.IsUp();
}
