// Stands in for Jotunn's ConsoleCommand: a named console command with its help text, run with the
// words typed after its name.
namespace Jotunn.Entities;

public abstract class ConsoleCommand
{
    public abstract string Name { get; }

    public abstract string Help { get; }

    public virtual bool IsCheat => false;

    public abstract void Run(string[] args);
}
