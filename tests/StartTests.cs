using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using LoreAccurateDemigods.Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LoreAccurateDemigods.Tests
{
    // The plug-in started as the host starts it: BepInEx's chainloader, the game world, Game.Start.
    public class StartTests
    {
        [Fact]
        public void StartBindsConfigAppliesPatchesAndRegistersRpcs()
        {
            Player player = Host.StartWorld("thor");

            string cfg = File.ReadAllText(Path.Combine(Paths.ConfigPath, "LoreAccurateDemigods.cfg"));
            Assert.Contains("[Thor]", cfg);
            Assert.Contains("HoldTime = 0.35", cfg);
            Assert.Contains("AbilityHudScale = 1", cfg);

            Assert.Contains(Harmony.GetPatchInfo(AccessTools.Method(typeof(Player), "SetControls")).Prefixes,
                p => p.owner == Plugin.Guid);
            Assert.Contains(Harmony.GetPatchInfo(AccessTools.Method(typeof(Game), "Start")).Postfixes,
                p => p.owner == Plugin.Guid);

            // The RPC registered at Game.Start carries Thor's spin to his own player.
            ThorFx.Broadcast(player, ThorFx.Spin);
            Assert.NotNull(player.GetComponent<ThorFx>());
        }
    }
}
