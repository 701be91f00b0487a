// Stands in for BepInEx's chainloader: the plug-ins loaded, by GUID, and a stand-in Load that the
// host calls to load one as the chainloader would.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace BepInEx.Bootstrap;

public static class Chainloader
{
    public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

    /// Stand-in: puts the plug-in on a GameObject of its own (so its Awake runs) and lists it.
    public static BaseUnityPlugin Load(Type pluginType)
    {
        BepInPlugin metadata = pluginType.GetCustomAttribute<BepInPlugin>();
        GameObject host = new GameObject(metadata.Name);
        UnityEngine.Object.DontDestroyOnLoad(host);
        BaseUnityPlugin plugin = (BaseUnityPlugin)host.AddComponent(pluginType);
        PluginInfos[metadata.GUID] = plugin.Info;
        return plugin;
    }
}
