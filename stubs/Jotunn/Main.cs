// Stands in for Jotunn's plug-in class and its static Logger. Loaded like any plug-in, it patches
// ZNetScene.Awake and ObjectDB.Awake so a new ZNetScene or ObjectDB gets the registered prefabs,
// items and recipes as it wakes (before later postfixes see its lists).
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;

namespace Jotunn;

[BepInPlugin(ModGuid, ModName, Version)]
public class Main : BaseUnityPlugin
{
    public const string ModGuid = "com.jotunn.jotunn";
    internal const string ModName = "Jotunn";
    internal const string Version = "2.0.0";

    private void Awake()
    {
        new Harmony(ModGuid).PatchAll(typeof(Main).Assembly);
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    private static class ZNetScene_Awake_Patch
    {
        private static void Postfix() => PrefabManager.Instance.Sync();
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    private static class ObjectDB_Awake_Patch
    {
        private static void Postfix() => ItemManager.Instance.Sync();
    }
}

public static class Logger
{
    private static readonly ManualLogSource source = new ManualLogSource(Main.ModName);

    public static void LogInfo(object data) => source.LogInfo(data);

    public static void LogWarning(object data) => source.LogWarning(data);

    public static void LogError(object data) => source.LogError(data);
}
