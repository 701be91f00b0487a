// Stands in for BepInEx's plug-in base class, its attributes, PluginInfo and Paths: a plug-in is a
// MonoBehaviour that gets its metadata from [BepInPlugin], a Logger named after it and a Config file
// at Paths.ConfigPath/<GUID>.cfg before its Awake runs.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx;

public abstract class BaseUnityPlugin : MonoBehaviour
{
    protected BaseUnityPlugin()
    {
        BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
        Info = new PluginInfo { Metadata = metadata, Instance = this };
        Logger = new ManualLogSource(metadata.Name);
        Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
    }

    public PluginInfo Info { get; }

    public ConfigFile Config { get; }

    protected ManualLogSource Logger { get; }
}

public class PluginInfo
{
    public BepInPlugin Metadata { get; internal set; }

    public BaseUnityPlugin Instance { get; internal set; }
}

[AttributeUsage(AttributeTargets.Class)]
public class BepInPlugin : Attribute
{
    public BepInPlugin(string GUID, string Name, string Version)
    {
        this.GUID = GUID;
        this.Name = Name;
        this.Version = new Version(Version);
    }

    public string GUID { get; }

    public string Name { get; }

    public Version Version { get; }
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public class BepInProcess : Attribute
{
    public BepInProcess(string ProcessName)
    {
        this.ProcessName = ProcessName;
    }

    public string ProcessName { get; }
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public class BepInDependency : Attribute
{
    [Flags]
    public enum DependencyFlags
    {
        HardDependency = 1,
        SoftDependency = 2,
    }

    public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
    {
        this.DependencyGUID = DependencyGUID;
        this.Flags = Flags;
    }

    public string DependencyGUID { get; }

    public DependencyFlags Flags { get; }
}

public static class Paths
{
    /// Stand-in: the host points this at its own folder; by default a folder under the system's temp.
    public static string BepInExRootPath { get; set; } = Path.Combine(Path.GetTempPath(), "BepInEx");

    public static string ConfigPath => Path.Combine(BepInExRootPath, "config");

    public static string CachePath => Path.Combine(BepInExRootPath, "cache");
}
