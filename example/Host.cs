// The host: does BepInEx's and the game's part and no more. It loads the plug-ins as the chainloader
// would, raises Jotunn's vanilla-prefabs event in the start menu, then makes a game world, lets
// Game.Start run and spawns a local player who follows a god. The tests start the plug-in through it.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using Jotunn.Managers;
using NorseDemigods;
using UnityEngine;

namespace LoreAccurateDemigods.Example
{
    public static class Host
    {
        /// <summary>The command-line names of the gods, with the names NorseDemigods gives them.</summary>
        public static readonly Dictionary<string, string> Gods = new Dictionary<string, string>
        {
            { "thor", "Thor" }, { "brokkr", "Brokkr" }, { "njord", "Njord" }, { "kvasir", "Kvasir" }
        };

        public static Player Player { get; private set; }

        private static bool booted;

        /// <summary>
        /// Once per process, as in the game: the plug-ins load (their dependencies first), then the start
        /// menu's prefabs exist and Jotunn announces them.
        /// </summary>
        public static void Boot(string root = null)
        {
            if (booted)
            {
                return;
            }
            booted = true;
            Paths.BepInExRootPath = root ?? Path.Combine(Path.GetTempPath(), "lad-example-" + Environment.ProcessId);
            Chainloader.Load(typeof(Jotunn.Main));
            Chainloader.Load(typeof(NorseDemigods.NorseDemigods));
            Chainloader.Load(typeof(neobotics.ValheimMods.MaxAxe));
            Chainloader.Load(typeof(Plugin));
            // The start menu: its prefabs exist, Jotunn adds the mods' items, then the menu goes away.
            new GameObject("_Menu").AddComponent<ZNetScene>().gameObject.AddComponent<ObjectDB>();
            PrefabManager.RaiseVanillaPrefabsAvailable();
            EngineLoop.RunFrame();
        }

        /// <summary>
        /// A new game session: the world's objects are made anew (the plug-ins stay), Game.Start runs, and
        /// the local player spawns following the god named ("thor", "brokkr", "njord" or "kvasir").
        /// </summary>
        public static Player StartWorld(string god)
        {
            if (!Gods.TryGetValue(god.ToLowerInvariant(), out string name))
            {
                throw new ArgumentException("No god named " + god + "; there are " + string.Join(", ", Gods.Keys));
            }
            Boot();
            EngineLoop.LoadScene();
            WorldGenerator.Initialize();
            GameObject world = new GameObject("_GameMain");
            world.AddComponent<ZNet>();
            world.AddComponent<ZNetScene>();
            world.AddComponent<ObjectDB>();
            world.AddComponent<ZoneSystem>();
            world.AddComponent<EnvMan>();
            world.AddComponent<ClutterSystem>();
            world.AddComponent<Game>();
            GameObject gui = new GameObject("_GameMain_GUI");
            gui.AddComponent<Canvas>();
            gui.AddComponent<Hud>();
            gui.AddComponent<MessageHud>();
            gui.AddComponent<KeyHints>();
            gui.AddComponent<InventoryGui>();
            gui.AddComponent<DamageText>();
            gui.AddComponent<EnemyHud>();
            gui.AddComponent<TextsDialog>();
            new GameObject("Main Camera").AddComponent<Camera>().gameObject.AddComponent<GameCamera>();
            EngineLoop.RunFrame();
            GameObject body = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), Vector3.zero, Quaternion.identity);
            Player = body.GetComponent<Player>();
            Player.SetPlayerID(1, "Host");
            Player.SetLocalPlayer();
            Demigod.Become(Player, name);
            EngineLoop.RunFrame();
            return Player;
        }
    }
}
