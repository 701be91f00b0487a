// Stands in for BepInEx's log sources: each line goes to the console with its level and source
// name, and is kept in Logged so the host can print or read it back.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging;

public enum LogLevel
{
    Error,
    Warning,
    Message,
    Info,
    Debug,
}

public class ManualLogSource
{
    /// Stand-in: every line logged by any source, in order.
    public static readonly List<string> Logged = new List<string>();

    public ManualLogSource(string sourceName)
    {
        SourceName = sourceName;
    }

    public string SourceName { get; }

    public void Log(LogLevel level, object data)
    {
        string line = "[" + level + ": " + SourceName + "] " + data;
        Logged.Add(line);
        Console.WriteLine(line);
    }

    public void LogError(object data) => Log(LogLevel.Error, data);

    public void LogWarning(object data) => Log(LogLevel.Warning, data);

    public void LogMessage(object data) => Log(LogLevel.Message, data);

    public void LogInfo(object data) => Log(LogLevel.Info, data);

    public void LogDebug(object data) => Log(LogLevel.Debug, data);
}
