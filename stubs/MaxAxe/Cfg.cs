// Stands in for the Max Axe mod's settings: whether returnable weapons fly back (mjolnirMode),
// whether two-handed weapons can be thrown, and the throw key.
using BepInEx.Configuration;
using neobotics.ModSdk;
using UnityEngine;

namespace neobotics.ValheimMods;

public static class Cfg
{
    public static DelegatedConfigEntry<bool> mjolnirMode;
    public static DelegatedConfigEntry<bool> allow2Handed;
    public static KeyEntry throwOneKey;

    internal static void Bind(ConfigFile config)
    {
        mjolnirMode = new DelegatedConfigEntry<bool>(false)
        {
            ConfigEntry = config.Bind("Server", "MjolnirMode", false, "Thrown weapons named in the returnables fly back to the thrower.")
        };
        allow2Handed = new DelegatedConfigEntry<bool>(false)
        {
            ConfigEntry = config.Bind("Server", "Allow2Handed", false, "Two-handed weapons can be thrown too.")
        };
        throwOneKey = new KeyEntry
        {
            ConfigEntry = config.Bind("Client", "ThrowOneKey", new KeyboardShortcut(KeyCode.T), "Throws the weapon in hand (on release).")
        };
    }
}
