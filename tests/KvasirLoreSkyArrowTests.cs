using NorseDemigods;
using UnityEngine;
using Xunit;

namespace LoreAccurateDemigods.Tests
{
    // Kvasir's sky arrow and its rain (KvasirSkyArrow, SkyRain, SkyArrowMarks): the throw key while
    // blocking with a bow aims, letting go fires, an attack in flight drops the rain.
    public class KvasirLoreSkyArrowTests
    {
        // With a bow, a running recharge waited out: holds block and the throw key (aiming) for
        // some frames.
        internal static void ThrowKeyWhileBlocking(Player player, int aimFrames = 1)
        {
            Play.Give(player, "Bow");
            Play.Seconds(KvasirSkyArrow.CooldownLeft);
            Input.SetKey(KeyCode.Mouse1, true);
            Play.Frames(2);
            Play.Tap(KeyCode.T, aimFrames);
            Input.SetKey(KeyCode.Mouse1, false);
        }

        // Fires the arrow and waits until it is steered at its height (he is told he can drop the
        // rain) and its mark is on the ground.
        internal static void FireArrow(Player player, int aimFrames = 1)
        {
            ThrowKeyWhileBlocking(player, aimFrames);
            string steer = Loc.T("lad_arrow_drop");
            for (int i = 0; i < 200 && !player.m_messages.Contains(steer); i++)
            {
                Play.Frames(1);
            }
            Play.Frames(1);
        }

        [Fact]
        public void ThrowKeyWhileBlockingWithABowFiresTheArrowAndAnAttackDropsItsRainOnEnemies()
        {
            Player player = Play.Start("kvasir");
            Character greydwarf = Play.Spawn("Greydwarf", new Vector3(0f, 0f, 52f));
            float health = greydwarf.GetHealth();

            // Aimed for three seconds, his pose on the bones leaves his eye and the camera in the world.
            FireArrow(player, 150);
            Assert.True(float.IsFinite(player.GetEyePoint().sqrMagnitude) && float.IsFinite(GameCamera.instance.transform.position.sqrMagnitude));
            Assert.Equal(KvasirSkyArrow.StateFlight, player.GetComponent<ZNetView>().GetZDO().GetInt(KvasirSkyArrow.StateKey));
            Assert.Contains(Object.FindObjectsOfType<MeshFilter>(), f => f.name == "ghost_arrow" && f.sharedMesh.vertexCount > 0);
            Assert.Contains(Object.FindObjectsOfType<LineRenderer>(), l => l.name == "aim" && l.transform.parent.name == "sky_arrow_marks");
            Play.Tap(KeyCode.Mouse0);
            Play.Seconds(2f);

            Assert.NotNull(Object.FindObjectOfType<SkyRain>());
            Assert.True(greydwarf.GetHealth() < health);
            Assert.True(KvasirSkyArrow.CooldownLeft > Plugin.SkyArrowCooldown.Value - 3f);
        }

        [Fact]
        public void EachStrikeOfTheRainGivesAShareOfDemigodSkillForTheFirstTargetsOnly()
        {
            Player player = Play.Start("kvasir");
            Skills.SkillType demigod = NorseDemigods.NorseDemigods.Instance.SkillDemigod;
            for (int i = 0; i < 3; i++)
            {
                Play.Spawn("Greydwarf", new Vector3(i - 1f, 0f, 52f));
            }

            FireArrow(player);
            Play.Tap(KeyCode.Mouse0);
            Play.Frames(5);

            // One strike, three enemies hit: two of them give a quarter of a raise each.
            Skills expected = new GameObject("skills").AddComponent<Skills>();
            for (int i = 0; i < Plugin.SkyRainXpTargets.Value; i++)
            {
                expected.RaiseSkill(demigod, Plugin.SkyRainXpShare.Value);
            }
            Assert.Equal(expected.GetSkillLevel(demigod), player.GetSkillLevel(demigod), 4);
        }

        [Fact]
        public void WithoutEnergyTheThrowKeyAimsNoArrow()
        {
            Player player = Play.Start("kvasir");
            Play.Seconds(KvasirSkyArrow.CooldownLeft);
            player.TryGetDemigodStatusEffect(out SE_Demigod demigod);
            demigod.RemoveEnergy(demigod.MaxEnergy);

            ThrowKeyWhileBlocking(player);

            Assert.False(KvasirSkyArrow.Active);
            Assert.Contains(Loc.T("lad_no_energy"), player.m_messages);
        }
    }
}
