/*
 * Checks Njord's tentacle guard and blows by holding block (right mouse) with no shield while
 * greydwarfs and trolls really strike him. Guard state and hit counts are read from his ZDO.
 * Health is compared with blows worked out from the plug-in's settings, and any settings shortened
 * for speed are restored in finally along with the block key. FreshTentacles runs first in each
 * test, so nothing from an earlier world skews the counts.
 */
using UnityEngine;
using Xunit;

namespace LoreAccurateDemigods.Tests
{
    // Njord's tentacles while he blocks without a shield: the guard (tentacle shield) and the blows
    // (slam, sweep, frost kick) that the hits taken on the guard pick.
    public class NjordSeaTentacleTests
    {
        [Fact]
        public void HeldBlockRaisesTheGuardThatAbsorbsFrontalHitsAndBreaksAfterThree()
        {
            Player player = Play.Start("njord");
            Character greydwarf = Play.Spawn("Greydwarf", new Vector3(0f, 0f, 1.5f));
            // Spawned 1.5 m ahead and turned back toward him, so its blow meets the guard from the
            // front.
            NjordSea.Face(greydwarf, Vector3.back);
            ZDO zdo = player.GetComponent<ZNetView>().GetZDO();
            float broken = Plugin.TentacleShieldBroken.Value;
            // Cut to 2 s: the fourth strike's 0.8 s plus the 1.5 s wait below outlast it.
            Plugin.TentacleShieldBroken.Value = 2f;
            try
            {
                NjordSea.FreshTentacles();
                Input.SetKey(KeyCode.Mouse1, true);
                // Checked 0.1 s before RaiseDelay and again 0.05 s after it, to pin down when the
                // guard comes up.
                Play.Seconds(NjordTentacleShield.RaiseDelay - 0.1f);
                Assert.Equal(NjordTentacleShield.StateDown, zdo.GetInt(NjordTentacleShield.StateKey));
                Play.Seconds(0.15f);
                Assert.Equal(NjordTentacleShield.StateUp, zdo.GetInt(NjordTentacleShield.StateKey));

                // The greydwarf's blow deals 4; the guard takes TentacleShieldReduction of it.
                NjordSea.Strike(greydwarf);
                // For example, a reduction of 0.75 leaves 100 − 4 × 0.25 = 99.
                Assert.Equal(100f - 4f * (1f - Plugin.TentacleShieldReduction.Value), player.GetHealth(), 3);
                NjordSea.Strike(greydwarf);
                NjordSea.Strike(greydwarf);
                // The third absorbed hit breaks the guard, and the message carries the 2 s it
                // stays broken.
                Assert.Equal(NjordTentacleShield.StateBroken, zdo.GetInt(NjordTentacleShield.StateKey));
                Assert.Contains(Loc.T("lad_tshield_broken", 2), player.m_messages);
                float health = player.GetHealth();
                NjordSea.Strike(greydwarf);
                // While broken the guard takes nothing, so the full 4 lands.
                Assert.Equal(health - 4f, player.GetHealth(), 3);

                // Back up once TentacleShieldBroken is over.
                Play.Seconds(1.5f);
                Assert.Equal(NjordTentacleShield.StateUp, zdo.GetInt(NjordTentacleShield.StateKey));
            }
            finally
            {
                Input.SetKey(KeyCode.Mouse1, false);
                Plugin.TentacleShieldBroken.Value = broken;
            }
        }

        [Fact]
        public void GuardLetsThroughHitsFromBehindAndHitsBeforeRaiseDelay()
        {
            Player player = Play.Start("njord");
            // Spawned 1.5 m behind him with no turn, so it faces +z, toward his back.
            Character behind = Play.Spawn("Greydwarf", new Vector3(0f, 0f, -1.5f));
            Character before = Play.Spawn("Greydwarf", new Vector3(0f, 0f, 1.5f));
            NjordSea.Face(before, Vector3.back);
            ZDO zdo = player.GetComponent<ZNetView>().GetZDO();
            try
            {
                NjordSea.FreshTentacles();
                Input.SetKey(KeyCode.Mouse1, true);
                Play.Seconds(NjordTentacleShield.RaiseDelay + 0.1f);
                NjordSea.Strike(behind);
                // The guard takes nothing from behind: 100 − 4 = 96.
                Assert.Equal(96f, player.GetHealth(), 3);

                // Blocked only 0.2 s before the blow lands.
                Input.SetKey(KeyCode.Mouse1, false);
                Play.Frames(2);
                ((Humanoid)before).StartAttack(null, false);
                Play.Seconds(0.1f);
                // Block is pressed 0.1 s into the greydwarf's attack, so the guard is still short
                // of RaiseDelay when that attack lands.
                Input.SetKey(KeyCode.Mouse1, true);
                Play.Seconds(0.6f);
                // A second full blow gives 96 − 4 = 92, and the zero count shows that neither hit
                // reached the guard.
                Assert.Equal(92f, player.GetHealth(), 3);
                Assert.Equal(0, zdo.GetInt(NjordTentacleShield.HitsKey));
            }
            finally
            {
                Input.SetKey(KeyCode.Mouse1, false);
            }
        }

        [Fact]
        public void AttackWhileGuardingSlamsATentacleDownAheadThenWaitsTentacleCooldown()
        {
            Player player = Play.Start("njord");
            // Placed 4.75 m ahead, within reach of the slam that lands in front of him.
            Character troll = Play.Spawn("Troll", new Vector3(0f, 0f, 4.75f));
            float cooldown = Plugin.TentacleCooldown.Value;
            // A 3 s cooldown keeps the test short and sets the timing of the refusal below.
            Plugin.TentacleCooldown.Value = 3f;
            try
            {
                NjordSea.FreshTentacles();
                float health = 600f - NjordSea.Blow(player, Plugin.TentacleDamage.Value);
                Input.SetKey(KeyCode.Mouse1, true);
                Play.Frames(2);
                // An attack tapped while blocking is the slam.
                Play.Tap(KeyCode.Mouse0);
                Play.Seconds(1f);
                Assert.Equal(health, troll.GetHealth(), 2);
                Assert.True(troll.IsStaggering());

                // Within the cooldown the press is refused with the time left.
                Play.Seconds(1f);
                // About 2 s after the first slam under a 3 s cooldown, so 1 s is left.
                Play.Tap(KeyCode.Mouse0);
                Play.Seconds(1f);
                Assert.Equal(health, troll.GetHealth(), 2);
                Assert.Contains(Loc.T("lad_cd_tentacles", 1), player.m_messages);
                Play.Seconds(0.5f);
                // At about 3.5 s the cooldown is over, so this press lands a second full blow,
                // subtracted here ahead of it.
                health -= NjordSea.Blow(player, Plugin.TentacleDamage.Value);
                Play.Tap(KeyCode.Mouse0);
                Play.Seconds(1f);
                Assert.Equal(health, troll.GetHealth(), 2);
            }
            finally
            {
                Input.SetKey(KeyCode.Mouse1, false);
                Plugin.TentacleCooldown.Value = cooldown;
            }
        }

        [Fact]
        public void OneHitOnTheGuardMakesASweepAndTwoAFrostKickThatAddsFrostToHisHits()
        {
            Player player = Play.Start("njord");
            Character greydwarf = Play.Spawn("Greydwarf", new Vector3(0f, 0f, 1.5f));
            NjordSea.Face(greydwarf, Vector3.back);
            float cooldown = Plugin.TentacleSweepCooldown.Value;
            // Shortened to 0.5 s so that the second combo below is not refused.
            Plugin.TentacleSweepCooldown.Value = 0.5f;
            try
            {
                NjordSea.FreshTentacles();
                Input.SetKey(KeyCode.Mouse1, true);
                Play.Seconds(0.5f);
                NjordSea.Strike(greydwarf);
                // With one hit taken on the guard, the next attack is a sweep: the greydwarf's 40
                // health minus a tentacle blow times TentacleSweepDamage.
                float health = 40f - NjordSea.Blow(player, Plugin.TentacleDamage.Value) * Plugin.TentacleSweepDamage.Value;
                Play.Tap(KeyCode.Mouse0);
                Play.Seconds(0.6f);
                Assert.Equal(health, greydwarf.GetHealth(), 2);

                Play.Seconds(1f);
                // Turned toward wherever he now stands, so its next blow again meets the guard
                // from the front.
                NjordSea.Face(greydwarf, player.transform.position - greydwarf.transform.position);
                NjordSea.Strike(greydwarf);
                // After two guard hits the attack is a frost kick, which deals half a tentacle
                // blow.
                health -= NjordSea.Blow(player, Plugin.TentacleDamage.Value) * 0.5f;
                Play.Tap(KeyCode.Mouse0);
                Input.SetKey(KeyCode.Mouse1, false);
                Play.Seconds(2f);
                Assert.Contains(Loc.T("lad_frost_arms_on"), player.m_messages);
                Assert.Equal(health, greydwarf.GetHealth(), 2);
                // The frost kick leaves three frost-charged hits counted on his ZDO.
                Assert.Equal(3, player.GetComponent<ZNetView>().GetZDO().GetInt(NjordTentacles.FrostArmsKey));

                // His next punch (10 blunt) lands with TentacleFrostBonus of it as frost.
                Character troll = Play.Spawn("Troll", player.transform.position + player.transform.forward * 2f);
                Play.Tap(KeyCode.Mouse0);
                Play.Seconds(0.5f);
                // For example, a bonus of 0.5 makes the punch cost the troll 10 × 1.5 = 15,
                // leaving 585.
                Assert.Equal(600f - 10f * (1f + Plugin.TentacleFrostBonus.Value), troll.GetHealth(), 2);
                // That punch used one of the three.
                Assert.Equal(2, player.GetComponent<ZNetView>().GetZDO().GetInt(NjordTentacles.FrostArmsKey));
            }
            finally
            {
                Input.SetKey(KeyCode.Mouse1, false);
                Plugin.TentacleSweepCooldown.Value = cooldown;
            }
        }
    }
}
