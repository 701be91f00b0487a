// Stands in for Jotunn's CommandManager: console commands are kept by name, and a line typed at the
// console (passed in by the host) runs the command named by its first word.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;

namespace Jotunn.Managers;

public class CommandManager
{
    private static CommandManager instance;
    private readonly Dictionary<string, ConsoleCommand> commands =
        new Dictionary<string, ConsoleCommand>(StringComparer.OrdinalIgnoreCase);

    public static CommandManager Instance => instance ??= new CommandManager();

    public void AddConsoleCommand(ConsoleCommand cmd)
    {
        commands[cmd.Name] = cmd;
    }

    /// Stand-in: runs the command named by the line's first word with the other words as its
    /// arguments; false when no command has that name.
    public bool RunLine(string line)
    {
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0 || !commands.TryGetValue(words[0], out ConsoleCommand cmd))
        {
            return false;
        }
        cmd.Run(words.Skip(1).ToArray());
        return true;
    }
}
