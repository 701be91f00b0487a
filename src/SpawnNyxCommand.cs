/*
 * Cheat console command "spawnnyx". It spawns the "Neck_Friendly" prefab three metres ahead of the
 * local player and sets its swim speed and health to 100. When the AI is a WorkerAI, the command
 * clears its destructible targets and makes the player its master. The spawn is kept out of the
 * world save, and a centred message confirms it.
 */
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using LoreAccurateDemigods;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LoreAccurateDemigods
{
    /// <summary>Spawns a friendly nyx beside the player.</summary>
    internal class SpawnNyxCommand : ConsoleCommand
    {
        public override string Name { get { return "spawnnyx"; } }
        public override string Help { get { return "Spawn Njord's nyx next to you (for testing Kvasir's alligator)"; } }
        public override bool IsCheat { get { return true; } }

        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            GameObject prefab = ZNetScene.instance?.GetPrefab("Neck_Friendly");
            // Does nothing when there is no local player or the prefab cannot be found.
            if (player == null || prefab == null) return;

            // Three metres ahead, a little above the ground.
            Vector3 spot = player.transform.position + player.transform.forward * 3f
                + Vector3.up * 0.5f;
            GameObject made = Object.Instantiate(prefab, spot, player.transform.rotation);
            Character character = made.GetComponent<Character>();
            if (character == null) return;

            character.m_swimSpeed = 3f;
            // Set the max first.
            character.SetMaxHealth(100f);
            character.SetHealth(100f);
            // With any other AI type the cast yields null, and the AI setup is skipped.
            NorseDemigods.WorkerAI ai = character.GetBaseAI() as NorseDemigods.WorkerAI;
            if (ai != null)
            {
                ai.DestructiblesPrefabs = new string[0];
                ai.Master = player;
            }

            // A non-persistent ZDO is not kept when the world is saved, so the nyx does not return
            // after a reload.
            made.GetComponent<ZNetView>().GetZDO().Persistent = false;
            player.Message(MessageHud.MessageType.Center, Loc.T("lad_nyx_summoned"));
        }
    }
}
