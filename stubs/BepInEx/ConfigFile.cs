// Stands in for BepInEx's configuration: a .cfg file of [Section] blocks with commented
// "key = value" lines. Bind reads a saved value when the file has one, else keeps the default,
// and (with SaveOnConfigSet) writes the file so the entry lands in it; values read from the file
// that nothing has bound yet are kept and written back.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using UnityEngine;

namespace BepInEx.Configuration;

public class ConfigFile
{
    private readonly BepInPlugin owner;
    private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
    private readonly Dictionary<ConfigDefinition, string> unbound = new Dictionary<ConfigDefinition, string>();

    public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null)
    {
    }

    public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
    {
        ConfigFilePath = configPath;
        owner = ownerMetadata;
        if (File.Exists(configPath))
        {
            Load();
        }
        else if (saveOnInit)
        {
            Save();
        }
    }

    public string ConfigFilePath { get; }

    /// When true, binding a new entry or setting an entry's Value saves the file.
    public bool SaveOnConfigSet { get; set; } = true;

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
    {
        return Bind(section, key, defaultValue, new ConfigDescription(description));
    }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
    {
        ConfigDefinition definition = new ConfigDefinition(section, key);
        ConfigEntryBase existing = entries.FirstOrDefault(e => e.Definition == definition);
        if (existing != null)
        {
            return (ConfigEntry<T>)existing;
        }
        ConfigEntry<T> entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
        if (unbound.Remove(definition, out string saved))
        {
            entry.SetSerializedValue(saved);
        }
        entries.Add(entry);
        if (SaveOnConfigSet)
        {
            Save();
        }
        return entry;
    }

    public void Save()
    {
        StringBuilder text = new StringBuilder();
        if (owner != null)
        {
            text.AppendLine("## Settings file was created by plugin " + owner.Name + " v" + owner.Version);
            text.AppendLine("## Plugin GUID: " + owner.GUID);
            text.AppendLine();
        }
        IEnumerable<string> sections = entries.Select(e => e.Definition.Section)
            .Concat(unbound.Keys.Select(d => d.Section)).Distinct().OrderBy(s => s, StringComparer.Ordinal);
        foreach (string section in sections)
        {
            text.AppendLine("[" + section + "]");
            text.AppendLine();
            foreach (ConfigEntryBase entry in entries.Where(e => e.Definition.Section == section))
            {
                if (!string.IsNullOrEmpty(entry.Description?.Description))
                {
                    text.AppendLine("## " + entry.Description.Description.Replace("\n", "\n## "));
                }
                text.AppendLine("# Setting type: " + entry.SettingType.Name);
                text.AppendLine("# Default value: " + ConfigEntryBase.Write(entry.DefaultValue));
                text.AppendLine(entry.Definition.Key + " = " + entry.GetSerializedValue());
                text.AppendLine();
            }
            foreach (KeyValuePair<ConfigDefinition, string> pair in unbound.Where(p => p.Key.Section == section))
            {
                text.AppendLine(pair.Key.Key + " = " + pair.Value);
                text.AppendLine();
            }
        }
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
        File.WriteAllText(ConfigFilePath, text.ToString());
    }

    // Reads every "key = value" of the file; lines starting with # are comments.
    private void Load()
    {
        string section = "";
        foreach (string raw in File.ReadAllLines(ConfigFilePath))
        {
            string line = raw.Trim();
            if (line.StartsWith("[") && line.EndsWith("]"))
            {
                section = line.Substring(1, line.Length - 2);
                continue;
            }
            int equals = line.IndexOf('=');
            if (line.Length == 0 || line.StartsWith("#") || equals < 0)
            {
                continue;
            }
            unbound[new ConfigDefinition(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
        }
    }

    internal void OnSettingChanged()
    {
        if (SaveOnConfigSet)
        {
            Save();
        }
    }
}

/// <summary>
/// Unlike BepInEx's ConfigDefinition, which rejects null and characters such as '=', brackets or
/// newlines in a section or key, this record accepts anything, so such a key can be written in a
/// form that Load splits differently.
/// </summary>
public sealed record ConfigDefinition(string Section, string Key);

/// <summary>
/// This stub takes only the text, while BepInEx's ConfigDescription also carries acceptable values
/// and tags, and its Value setter clamps new values to those acceptable values.
/// </summary>
public class ConfigDescription
{
    public ConfigDescription(string description)
    {
        Description = description;
    }

    public string Description { get; }
}

public abstract class ConfigEntryBase
{
    protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
        object defaultValue, ConfigDescription description)
    {
        ConfigFile = configFile;
        Definition = definition;
        SettingType = settingType;
        DefaultValue = defaultValue;
        Description = description;
    }

    public ConfigFile ConfigFile { get; }

    public ConfigDefinition Definition { get; }

    public ConfigDescription Description { get; }

    public Type SettingType { get; }

    public object DefaultValue { get; }

    public abstract object BoxedValue { get; set; }

    public string GetSerializedValue() => Write(BoxedValue);

    /// <summary>
    /// Unlike BepInEx, which catches a saved value it cannot parse, logs a warning and keeps the
    /// current value, this stub lets the exception through, so a malformed line in the file makes
    /// Bind throw.
    /// </summary>
    public void SetSerializedValue(string value) => BoxedValue = Read(value, SettingType);

    // The .cfg text of a value: invariant numbers, lower-case booleans, a Vector3 as {"x":..,"y":..,"z":..}.
    internal static string Write(object value)
    {
        return value switch
        {
            bool b => b ? "true" : "false",
            Vector3 v => string.Format(CultureInfo.InvariantCulture, "{{\"x\":{0},\"y\":{1},\"z\":{2}}}", v.x, v.y, v.z),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value?.ToString() ?? "",
        };
    }

    private static object Read(string text, Type type)
    {
        if (type == typeof(string))
        {
            return text;
        }
        if (type == typeof(KeyboardShortcut))
        {
            return KeyboardShortcut.Deserialize(text);
        }
        if (type == typeof(Vector3))
        {
            JsonElement v = JsonDocument.Parse(text).RootElement;
            return new Vector3(v.GetProperty("x").GetSingle(), v.GetProperty("y").GetSingle(), v.GetProperty("z").GetSingle());
        }
        // Enum settings land here, and Convert.ChangeType cannot turn a string into an enum, so
        // they throw in this stub, while BepInEx's converter parses enums by name.
        return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    private T value;

    internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
        : base(configFile, definition, typeof(T), defaultValue, description)
    {
        value = defaultValue;
    }

    /// Raised when Value changes.
    public event EventHandler SettingChanged;

    public T Value
    {
        get => value;
        set
        {
            if (EqualityComparer<T>.Default.Equals(this.value, value))
            {
                return;
            }
            this.value = value;
            SettingChanged?.Invoke(this, EventArgs.Empty);
            ConfigFile.OnSettingChanged();
        }
    }

    public override object BoxedValue
    {
        get => Value;
        set => Value = (T)value;
    }
}
