/*
 * Tests for Thor's storm powers. Most tests give Thor a hammer, wait out the ThorStorm cooldowns
 * they need, and charge him by tapping the sky-beam key twice with a pause between. Expected
 * damage is computed before the action from a base value, the demigod level,
 * Helper.GetDamageModifier and Plugin.Balance, then compared with the health the target lost. The
 * tests cover a hurl from the guard, a charged swing, a block uppercut, the secondary-attack leap,
 * and the refusals when there is no hammer or a roof overhead.
 */
using NorseDemigods;
using UnityEngine;
using Xunit;

namespace LoreAccurateDemigods.Tests
{
    // Thor's storm: Mjolnir spun from the guard and hurled, the sky beam's charge, and what the
    // charge does to a swing, a block and the secondary attack.
    public class ThorFlightStormTests
    {
        // Right after a sky beam, whose pose has turned his bones.
        [Fact]
        public void ThrowKeyFromTheGuardSpinsMjolnirAndHurlsItCarryingAnEnemyAlong()
        {
            Player thor = Play.Start("thor");
            Play.Give(thor, "ThorShatteredMjolnir");
            // Waiting out BeamCooldownLeft lets the first tap start the beam; the second tap two
            // seconds later ends it.
            Play.Seconds(ThorStorm.BeamCooldownLeft);
            Play.Tap(ThorStorm.SkyBeamKey.Value.MainKey);
            Play.Seconds(2f);
            Play.Tap(ThorStorm.SkyBeamKey.Value.MainKey);
            Character greydwarf = Play.Spawn("Greydwarf", new Vector3(0f, 0f, 10f));
            KeyCode key = Plugin.GetThrowKey().MainKey;
            Play.Seconds(ThorStorm.ThrowCooldownLeft);
            thor.TryGetDemigodStatusEffect(out SE_Demigod demigod);
            // Energy is read only after the beam, so the check below sees just what the hurl
            // spends.
            int energy = demigod.Energy;
            // Four points spent at demigod level 0, with the damage factor of the moment.
            float hurl = (20f + 4 * 4f) * Helper.GetDamageModifier(thor) * Plugin.Balance;

            // The right mouse button is held first so the throw key is pressed from the guard,
            // then both are held for 1.1 s.
            Input.SetMouseButton(1, true);
            Play.Frames(2);
            Input.SetKey(key, true);
            Play.Seconds(1.1f);
            Input.SetKey(key, false);
            Input.SetMouseButton(1, false);
            // (one may have come back meanwhile)
            Assert.InRange(demigod.Energy, energy - 4, energy - 3);
            Play.Seconds(0.4f + 2f);

            // A greydwarf that started 10 m out must end beyond 40 m, which shows the hammer
            // carried it.
            Assert.True(greydwarf.transform.position.z > 40f);
            Assert.Equal(hurl, greydwarf.GetMaxHealth() - greydwarf.GetHealth(), 1);
            Assert.True(ThorStorm.ThrowCooldownLeft > 0f);
        }

        [Fact]
        public void SkyBeamKeyChargesThorUnderOpenSkyAndTheChargedSwingStrikesLightning()
        {
            Player thor = Play.Start("thor");
            Play.Give(thor, "MaceSilver");
            thor.TryGetDemigodStatusEffect(out SE_Demigod demigod);
            // Five points are taken away first, so the beam's energy gain can show in the check
            // below.
            demigod.RemoveEnergy(5);
            int energy = demigod.Energy;
            // Out of the mace's reach, within the strike's.
            Character greydwarf = Play.Spawn("Greydwarf", new Vector3(0f, 0f, 4.5f));
            Play.Seconds(ThorStorm.BeamCooldownLeft);

            Play.Tap(ThorStorm.SkyBeamKey.Value.MainKey);
            Play.Seconds(2f);
            Play.Tap(ThorStorm.SkyBeamKey.Value.MainKey);
            Assert.Contains(Loc.T("lad_thor_charged", "3"), thor.m_messages);
            // A finished beam leaves Thor charged with more than four seconds of beam cooldown;
            // the lower health shows the beam costs him some.
            Assert.True(ThorStorm.IsCharged && ThorStorm.BeamCooldownLeft > 4f);
            Assert.True(demigod.Energy > energy);
            Assert.True(thor.GetHealth() < thor.GetMaxHealth());

            // For example, at demigod level 4 the base is 10 + 2 = 12 before the two factors.
            float strike = (10f + 0.5f * Plugin.DemigodLevel(thor)) * Helper.GetDamageModifier(thor) * Plugin.Balance;
            Play.Tap(KeyCode.Mouse0);
            Play.Seconds(0.5f);
            Assert.Equal(strike, greydwarf.GetMaxHealth() - greydwarf.GetHealth(), 1);
        }

        [Fact]
        public void BlockWhileChargedWindsUpAnUppercutThatStrikesAndLaunchesTheEnemy()
        {
            Player thor = Play.Start("thor");
            ItemDrop.ItemData mace = Play.Give(thor, "MaceSilver");
            Character troll = Play.Spawn("Troll", new Vector3(0f, 0f, 2.5f));
            Play.Seconds(ThorStorm.BeamCooldownLeft);
            Play.Tap(ThorStorm.SkyBeamKey.Value.MainKey);
            Play.Seconds(1f);
            Play.Tap(ThorStorm.SkyBeamKey.Value.MainKey);

            // While charged, a tap of block winds up the uppercut; the wait covers the 1.25 s
            // wind-up plus a margin.
            Play.Tap(KeyCode.Mouse1);
            Play.Seconds(1.25f + 0.1f);

            // The mace's blow, times 1.15 and a skill factor between 0.5 and 1.
            float blow = mace.GetDamage().GetTotalDamage() * 1.15f * Plugin.Balance;
            float lost = troll.GetMaxHealth() - troll.GetHealth();
            // The loss must lie between half the blow and the whole blow, with 0.1 either way for
            // rounding.
            Assert.InRange(lost, blow * 0.5f - 0.1f, blow + 0.1f);
            Play.Seconds(0.3f);
            // The troll started at 2.5 m on the ground, so rising above 3 m and passing 4 m shows
            // the launch.
            Assert.True(troll.transform.position.y > 3f && troll.transform.position.z > 4f);
        }

        [Fact]
        public void SecondaryAttackWithFiveSecondsOfChargeLeapsAndSlamsLightningWhereThorLands()
        {
            Player thor = Play.Start("thor");
            Play.Give(thor, "MaceSilver");
            // Looking ahead at nothing, the landing is the leap's reach straight ahead.
            Character troll = Play.Spawn("Troll", new Vector3(3f, 0f, 175f));
            // Both the beam and the leap are used, so the test waits out the longer of the two
            // cooldowns.
            Play.Seconds(Mathf.Max(ThorStorm.BeamCooldownLeft, ThorStorm.LeapCooldownLeft));
            Play.Tap(ThorStorm.SkyBeamKey.Value.MainKey);
            Play.Seconds(3.5f);
            Play.Tap(ThorStorm.SkyBeamKey.Value.MainKey);

            // For example, at demigod level 0 this is 1.3 × 50 = 65 before the two factors.
            float slam = 1.3f * (50f + 2f * Plugin.DemigodLevel(thor)) * Helper.GetDamageModifier(thor) * Plugin.Balance;
            // Thor's health is saved so the last check shows the landing cost him nothing.
            float health = thor.GetHealth();
            Play.Tap(KeyCode.Mouse2);
            Assert.True(ThorStorm.Leaping);
            Play.Seconds(2.2f);
            Assert.True(thor.transform.position.y > 50f);
            // The loop waits at most 500 frames for Leaping to clear, so a leap that never lands
            // ends the loop instead of hanging.
            for (int i = 0; i < 500 && ThorStorm.Leaping; i++)
            {
                Play.Frames(1);
            }
            Play.Seconds(0.5f);

            // He must land within a metre of the point 175 m straight on; the troll 3 m to its
            // side must take the whole slam.
            Assert.True(Vector3.Distance(thor.transform.position, new Vector3(0f, 0f, 175f)) < 1f);
            Assert.Equal(slam, troll.GetMaxHealth() - troll.GetHealth(), 1);
            Assert.Equal(health, thor.GetHealth());
        }

        /// <summary>
        /// Each row drops one requirement: without a hammer Thor is refused with lad_need_hammer,
        /// and under a roof with lad_need_sky.
        /// </summary>
        [Theory]
        [InlineData(false, true, "lad_need_hammer")]
        [InlineData(true, false, "lad_need_sky")]
        public void TheSkyBeamNeedsAHammerInHandAndOpenSkyAbove(bool hammer, bool openSky, string refusal)
        {
            Player thor = Play.Start("thor");
            if (hammer)
            {
                Play.Give(thor, "MaceSilver");
            }
            if (!openSky)
            {
                // A 10 × 10 m slab 4 m above Thor covers the sky over him.
                GameObject roof = new GameObject("roof");
                roof.transform.position = new Vector3(0f, 4f, 0f);
                roof.AddComponent<BoxCollider>().size = new Vector3(10f, 0.3f, 10f);
            }
            Play.Seconds(ThorStorm.BeamCooldownLeft);

            Play.Tap(ThorStorm.SkyBeamKey.Value.MainKey);

            Assert.Contains(Loc.T(refusal), thor.m_messages);
            Assert.False(ThorStorm.Beaming);
        }
    }
}
