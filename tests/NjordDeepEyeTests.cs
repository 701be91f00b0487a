using System.Linq;
using UnityEngine;
using Xunit;

namespace LoreAccurateDemigods.Tests
{
    // Eye beam and World Eater (WorldEater, EyePatchFx, EyePatchMesh, EyePatchSkin, Vortex,
    // WorldEaterArt, SerpentView, SerpentMesh, SerpentSkin, SerpentVenom): with the World Eater's
    // patch on, a tap of its key opens the eye's beam, whose tentacles seize and slam what it
    // marks; a hold raises the serpent out of a vortex, which tears through and poisons enemies.
    public class NjordDeepEyeTests
    {
        private static Player Njord()
        {
            Player player = Play.Start("njord");
            Play.Give(player, "NjordWorldEaterPatch");
            Play.Seconds(0.6f); // the worn patch is noticed
            return player;
        }

        [Fact]
        public void TappedKeyOpensTheBeamWhoseTentaclesSlamTheMarkedEnemy()
        {
            Player player = Njord();
            Transform patch = player.GetComponentsInChildren<Transform>().First(t => t.name == "world_eater_patch");
            Assert.True(patch.GetComponent<MeshFilter>().sharedMesh.vertexCount > 0);
            Character troll = Play.Spawn("Troll", new Vector3(0f, 0f, 12f));
            float cooldown = Plugin.EyeBeamCooldown.Value;
            Plugin.EyeBeamCooldown.Value = 12f; // short, so the beam is ready again when the test ends
            try
            {
                Play.Tap(KeyCode.H);
                Play.Seconds(1.5f);
                Assert.Contains(Object.FindObjectsOfType<MeshFilter>(), f => f.name == "world_eater_beam" && f.gameObject.activeInHierarchy);
                Assert.Contains(troll.GetComponentsInChildren<Transform>(), t => t.name == "world_eater_mark");

                Play.Seconds(8f);
                Assert.False(WorldEater.Busy);
                float slams = 3f * Plugin.EyeSlamDamage.Value * Plugin.Balance;
                Assert.True(troll.GetMaxHealth() - troll.GetHealth() >= slams - 0.1f);

                Play.Tap(KeyCode.H);
                Assert.Contains(player.m_messages, m => m.StartsWith(Loc.T("lad_cd_eye", "").TrimEnd('.')));
                Play.Seconds(WorldEater.BeamCooldownLeft);
            }
            finally
            {
                Plugin.EyeBeamCooldown.Value = cooldown;
            }
        }

        [Fact]
        public void AMarkedEnemyThatDespawnsWhileATentacleReachesForItStillLetsTheTentaclesEnd()
        {
            Player player = Njord();
            Character troll = Play.Spawn("Troll", new Vector3(0f, 0f, 12f));
            float cooldown = Plugin.EyeBeamCooldown.Value;
            Plugin.EyeBeamCooldown.Value = 12f; // short, so the beam is ready again when the test ends
            try
            {
                Play.Tap(KeyCode.H);
                Play.Seconds(3.85f); // the tentacles are out and one reaches for the troll
                ZNetScene.instance.Destroy(troll.gameObject);

                Play.Seconds(4f);
                Assert.False(WorldEater.Busy);
                Play.Seconds(WorldEater.BeamCooldownLeft);
            }
            finally
            {
                Plugin.EyeBeamCooldown.Value = cooldown;
            }
        }

        [Fact]
        public void HeldKeyRaisesTheSerpentOutOfAVortexToPoisonAndSlowEnemies()
        {
            Player player = Njord();
            Character troll = Play.Spawn("Troll", new Vector3(0f, 0f, 30f));
            float cooldown = Plugin.SerpentCooldown.Value;
            Plugin.SerpentCooldown.Value = 8f; // short, so the serpent is ready again when the test ends
            try
            {
                Play.Hold(KeyCode.H, 0.5f);
                Assert.Contains(Object.FindObjectsOfType<Vortex>(), v => v.transform.localScale.x > 0f);
                Play.Seconds(1.5f);
                Assert.True(WorldEater.SerpentOut);
                Assert.Contains(Object.FindObjectsOfType<MeshFilter>(), f => f.name == "world_eater_body" && f.sharedMesh.vertexCount > 0);

                Play.Seconds(1f);
                Assert.True(troll.GetHealth() < troll.GetMaxHealth());
                Assert.True(troll.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectPoison));
                float speed = 1f;
                troll.GetSEMan().ApplyStatusEffectSpeedMods(ref speed, Vector3.forward);
                Assert.Equal(1f - Plugin.SerpentSlow.Value, speed, 3);
                HitData bite = new HitData { m_point = player.GetCenterPoint() };
                bite.m_damage.m_blunt = 50f;
                player.Damage(bite);
                Assert.Equal(player.GetMaxHealth(), player.GetHealth()); // untouchable while it is out

                Play.Seconds(3.5f);
                Assert.False(WorldEater.Busy);
                Play.Hold(KeyCode.H, 0.5f);
                Assert.Contains(player.m_messages, m => m.StartsWith(Loc.T("lad_cd_serpent", "").TrimEnd('.')));
                Play.Seconds(WorldEater.SerpentCooldownLeft);
            }
            finally
            {
                Plugin.SerpentCooldown.Value = cooldown;
            }
        }
    }
}
