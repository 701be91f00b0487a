// Stands in for Unity's Debug: log lines go to the console and to Debug.Logged, which the host reads.
using System;
using System.Collections.Generic;

namespace UnityEngine;

public static class Debug
{
    /// Every line logged, with its level ("[Info] ...", "[Warning] ...", "[Error] ...").
    public static readonly List<string> Logged = new List<string>();

    public static void Log(object message) => Write("Info", message);

    public static void LogWarning(object message) => Write("Warning", message);

    public static void LogError(object message) => Write("Error", message);

    public static void LogException(Exception exception) => Write("Error", exception);

    private static void Write(string level, object message)
    {
        string line = "[" + level + "] " + message;
        Logged.Add(line);
        Console.WriteLine(line);
    }
}
