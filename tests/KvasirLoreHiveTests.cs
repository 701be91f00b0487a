using UnityEngine;
using Xunit;

namespace LoreAccurateDemigods.Tests
{
    // Kvasir's hive and swarm (KvasirHive, HiveFx, HiveArt): once the Seeker Queen has fallen, the
    // hive key grows a hive round him that bursts into a swarm of bees stinging what is near.
    public class KvasirLoreHiveTests
    {
        [Fact]
        public void AfterTheQueenFallsTheHiveKeyGrowsAHiveThatBurstsIntoAStingingSwarm()
        {
            Player player = Play.Start("kvasir");
            // The queen falls far out of gift range: her world key alone unlocks the hive.
            WorldBossGiftTests.Kill("SeekerQueen", new Vector3(0f, 0f, 400f));
            Character greydwarf = Play.Spawn("Greydwarf", new Vector3(0f, 0f, 2f));

            Play.Tap(KeyCode.G);
            Assert.Equal(KvasirHive.Form.Growing, KvasirHive.Current);
            Assert.Contains(Object.FindObjectsOfType<MeshFilter>(), f => f.name == "body"
                && f.transform.parent.name == "lad_kvasir_hive" && f.sharedMesh.vertexCount > 0);
            Play.Seconds(KvasirHive.GrowTime + KvasirHive.BurstDelay + 1f);

            Assert.Equal(KvasirHive.Form.Swarm, KvasirHive.Current);
            Assert.Equal((int)KvasirHive.Form.Swarm, player.GetComponent<ZNetView>().GetZDO().GetInt(KvasirHive.Key));
            Assert.True(greydwarf.GetHealth() < greydwarf.GetMaxHealth());
            Assert.Contains(Object.FindObjectsOfType<ParticleSystem>(), p => p.name == "lad_kvasir_swarm");

            Play.Tap(KeyCode.G);
            Play.Seconds(KvasirHive.ReformTime + 0.5f);
            Assert.Equal(KvasirHive.Form.None, KvasirHive.Current);
        }

        [Fact]
        public void TheHiveKeyDoesNothingBeforeTheQueenFalls()
        {
            Play.Start("kvasir");
            Play.Tap(KeyCode.G);
            Assert.False(KvasirHive.Busy);
        }
    }
}
