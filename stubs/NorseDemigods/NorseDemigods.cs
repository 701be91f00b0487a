// Stands in for the mod NorseDemigods: its plug-in (the demigod skill, the ability hotkeys, the
// friendly neck prefab) and its hotkey settings.
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

namespace NorseDemigods;

[BepInPlugin("NorseDemigods", "NorseDemigods", "1.0.0")]
public class NorseDemigods : BaseUnityPlugin
{
    // The demigod skill: a value past the game's own skill types, levelled through the game's Skills.
    internal const Skills.SkillType Skill = (Skills.SkillType)1771;

    public static NorseDemigods Instance { get; private set; }

    public Skills.SkillType SkillDemigod => Skill;

    private void Awake()
    {
        Instance = this;
        Configs.Bind(Config);
        new Harmony("NorseDemigods").PatchAll(typeof(NorseDemigods).Assembly);
        // The handler is static, so a plug-in loaded again doesn't add it twice.
        PrefabManager.OnVanillaPrefabsAvailable -= AddPrefabs;
        PrefabManager.OnVanillaPrefabsAvailable += AddPrefabs;
    }

    // Neck_Friendly: the game's Neck on the players' side, working for a master instead of hunting.
    private static void AddPrefabs()
    {
        GameObject neck = PrefabManager.Instance.CreateClonedPrefab("Neck_Friendly", "Neck");
        if (neck == null)
        {
            return;
        }
        Object.DestroyImmediate(neck.GetComponent<MonsterAI>());
        neck.AddComponent<WorkerAI>();
        neck.GetComponent<Character>().m_faction = Character.Faction.Players;
        PrefabManager.Instance.AddPrefab(neck);
    }
}

public static class Configs
{
    public static ConfigEntry<KeyboardShortcut> HotkeyAbilityA;
    public static ConfigEntry<KeyboardShortcut> HotkeyAbilityB;
    public static ConfigEntry<KeyboardShortcut> HotkeyAbilityC;
    public static ConfigEntry<KeyboardShortcut> HotkeyAbilityD;

    internal static void Bind(ConfigFile config)
    {
        HotkeyAbilityA = config.Bind("Hotkeys", "Ability A", new KeyboardShortcut(KeyCode.Z), "Key of the first ability.");
        HotkeyAbilityB = config.Bind("Hotkeys", "Ability B", new KeyboardShortcut(KeyCode.X), "Key of the second ability.");
        HotkeyAbilityC = config.Bind("Hotkeys", "Ability C", new KeyboardShortcut(KeyCode.C), "Key of the third ability (unbound: A's key).");
        HotkeyAbilityD = config.Bind("Hotkeys", "Ability D", new KeyboardShortcut(KeyCode.V), "Key of the fourth ability (unbound: B's key).");
    }
}
