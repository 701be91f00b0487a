// Starts the plug-in for the god named on the command line, runs frames, passes each line typed on
// standard input to the game console (Jotunn's commands) and prints what the plug-in logged, the
// messages shown to the player and what the HUD drew.
using System;
using System.Linq;
using System.Threading;
using Jotunn.Managers;
using TMPro;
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
            // The ability bar shows once its pictures are drawn in the background: a few seconds.
            for (int chunk = 0; chunk < 30; chunk++)
            {
                if (Run(50))
                {
                    break;
                }
            }
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim().Length == 0)
                {
                    continue;
                }
                Console.WriteLine("> " + line);
                Console.WriteLine(CommandManager.Instance.RunLine(line)
                    ? "ran " + line.Split(' ')[0] : "unknown command: " + line.Split(' ')[0]);
                Run(10);
            }
            return 0;
        }

        /// <summary>
        /// Runs frames, one every 20 ms, then prints the messages shown since the last print and what the HUD drew in the last frame
        /// (and whether it drew anything):
        /// the OnGUI drawing and the ability bar's texts. The log goes to the console as it is written.
        /// </summary>
        private static int printed;

        private static bool Run(int frames)
        {
            // At the game's pace, so the work the plug-in hands to background tasks (the HUD's
            // sprite sheets, skins) finishes as it would between frames.
            for (int i = 0; i < frames; i++)
            {
                EngineLoop.RunFrame();
                Thread.Sleep(20);
            }
            foreach (MessageHud.Msg msg in MessageHud.instance.m_shown.Skip(printed))
            {
                Console.WriteLine("message: " + msg);
            }
            printed = MessageHud.instance.m_shown.Count;
            foreach (GUI.Drawing drawn in GUI.Drawn)
            {
                Console.WriteLine("hud: " + drawn);
            }
            bool drew = GUI.Drawn.Count > 0;
            foreach (TextMeshProUGUI text in UnityEngine.Object.FindObjectsByType<TextMeshProUGUI>(FindObjectsSortMode.None))
            {
                if (text.gameObject.activeInHierarchy && !string.IsNullOrWhiteSpace(text.text))
                {
                    Console.WriteLine("hud: " + text.name + " \"" + text.text + "\"");
                    drew = true;
                }
            }
            return drew;
        }
    }
}
