// Starts the plug-in for the god named on the command line, runs frames, passes each line typed on
// standard input to the game console (Jotunn's commands) and prints what the plug-in logged, the
// messages shown to the player and what the HUD drew.
using System;
using System.Linq;
using BepInEx.Logging;
using Jotunn.Managers;
using UnityEngine;

namespace LoreAccurateDemigods.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string god = args.Length > 0 ? args[0] : "";
            if (!Host.Gods.ContainsKey(god.ToLowerInvariant()))
            {
                Console.Error.WriteLine("usage: example <god>, where god is one of " + string.Join(", ", Host.Gods.Keys));
                return 2;
            }
            Player player = Host.StartWorld(god);
            Console.WriteLine("Started as " + player.GetPlayerName() + ", following " + god);
            Run(60);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim().Length == 0)
                {
                    continue;
                }
                Console.WriteLine("> " + line);
                if (!CommandManager.Instance.RunLine(line))
                {
                    Console.WriteLine("unknown command: " + line.Split(' ')[0]);
                }
                Run(10);
            }
            return 0;
        }

        /// <summary>Runs frames, then prints the new log lines, the messages shown and the last frame's drawing.</summary>
        private static void Run(int frames)
        {
            int logged = ManualLogSource.Logged.Count, shown = MessageHud.instance.m_shown.Count;
            EngineLoop.RunFrames(frames);
            foreach (string entry in ManualLogSource.Logged.Skip(logged))
            {
                Console.WriteLine("log: " + entry);
            }
            foreach (MessageHud.Msg msg in MessageHud.instance.m_shown.Skip(shown))
            {
                Console.WriteLine("message: " + msg);
            }
            foreach (GUI.Drawing drawn in GUI.Drawn)
            {
                Console.WriteLine("hud: " + drawn);
            }
        }
    }
}
