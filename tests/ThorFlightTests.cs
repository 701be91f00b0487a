/*
 * Tests for Thor's throw key. A tap throws the hammer; holding past HoldTime starts a spin, and
 * after MinSpinTime more the release flies and rams. In rain with StormChance forced to 1, the
 * spin becomes a storm flight, while a spin let go too soon or without energy refuses. Other tests
 * check that a flight ends after MaxFlightEnergy points and that a thrown hammer returns to Brokkr
 * but not to Kvasir. Tests that change shared config values restore them in a finally block.
 */
using System.Linq;
using NorseDemigods;
using UnityEngine;
using Xunit;

namespace LoreAccurateDemigods.Tests
{
    // Thor's throw key: the tap throw, the spin into flight (ram, energy, storm flight), and Brokkr's
    // hammer coming back through Max Axe.
    public class ThorFlightTests
    {
        [Fact]
        public void ThrowKeyTapThrowsTheHammerIntoACreatureAhead()
        {
            Player thor = Play.Start("thor");
            ItemDrop.ItemData mace = Play.Give(thor, "MaceSilver");
            Character greydwarf = Play.Spawn("Greydwarf", new Vector3(0f, 0f, 6f));

            // A tap is shorter than HoldTime, so it throws instead of spinning.
            Play.Tap(Plugin.GetThrowKey().MainKey);
            Play.Seconds(0.1f);
            Assert.Null(thor.RightItem);
            Assert.DoesNotContain(mace, thor.GetInventory().GetAllItems());
            // A tenth of a second later the hammer is out of hand and inventory and marked Away;
            // the 0.6 s after that is for it to reach the greydwarf 6 m out.
            Assert.True(ThorReturn.Away);
            Play.Seconds(0.6f);

            Assert.True(greydwarf.GetHealth() < greydwarf.GetMaxHealth());
        }

        [Fact]
        public void HoldingTheThrowKeySpinsThenFliesAndRamsACreatureInThePath()
        {
            Player thor = Play.Start("thor");
            Play.Give(thor, "MaceSilver");
            thor.TryGetDemigodStatusEffect(out SE_Demigod demigod);
            int energy = demigod.Energy;
            Character troll = Play.Spawn("Troll", new Vector3(0f, 0f, 8f));
            thor.SetLookDir(new Vector3(0f, 0.15f, 1f).normalized);

            // The hold lasts HoldTime plus MinSpinTime plus 0.2 s, so the release comes after a
            // full spin.
            Play.Hold(Plugin.GetThrowKey().MainKey, Plugin.HoldTime.Value + Plugin.MinSpinTime.Value + 0.2f);
            Play.Seconds(0.3f);

            // The hammer is still in hand and not Away, so the long hold flew instead of throwing.
            Assert.NotNull(thor.RightItem);
            Assert.False(ThorReturn.Away);
            Assert.True(demigod.Energy < energy);
            Assert.True(thor.transform.position.z > 8f);
            // For example, with RamDamage at 10 and Balance at 1, the troll loses 20.
            Assert.Equal(Plugin.RamDamage.Value * 2f * Plugin.Balance, troll.GetMaxHealth() - troll.GetHealth(), 1);
        }

        [Fact]
        public void SpinningInTheRainTurnsIntoAStormFlightThatTakesAllEnergyAndStrikesAround()
        {
            Player thor = Play.Start("thor");
            Play.Give(thor, "MaceSilver");
            thor.TryGetDemigodStatusEffect(out SE_Demigod demigod);
            Character troll = Play.Spawn("Troll", new Vector3(4f, 0f, 18f));
            EnvMan.instance.SetForceEnvironment("Rain");
            float chance = Plugin.StormChance.Value;
            // With StormChance at 1 every roll succeeds; the old value is put back in the finally
            // block because the config is shared across tests.
            Plugin.StormChance.Value = 1f;
            try
            {
                // The key is let go before the strike: a storm flight goes on without it.
                Play.Hold(Plugin.GetThrowKey().MainKey, Plugin.HoldTime.Value + Plugin.StormRollInterval.Value + 0.1f);
                Play.Seconds(1.4f + 0.5f);

                Assert.True(thor.transform.position.z > 20f);
                Assert.Equal(0, demigod.Energy);
                Assert.True(troll.GetHealth() < troll.GetMaxHealth());
                Play.Seconds(Plugin.StormFlightTime.Value);
                float z = thor.transform.position.z;
                Play.Seconds(0.5f);
                // Once StormFlightTime has passed, Thor must cover less than 10 m in half a
                // second, so the storm flight is over.
                Assert.True(thor.transform.position.z - z < 10f);
            }
            finally
            {
                Plugin.StormChance.Value = chance;
            }
        }

        /// <summary>
        /// The first row lets go after one second of spin with energy left; the second spins four
        /// seconds and has its energy emptied just before release.
        /// </summary>
        [Theory]
        [InlineData(1f, false, "lad_flight_spin")]
        [InlineData(4f, true, "lad_no_energy")]
        public void ASpinLetGoTooSoonOrWithoutEnergyNeitherFliesNorThrows(float spin, bool drained, string refusal)
        {
            Player thor = Play.Start("thor");
            Play.Give(thor, "MaceSilver");
            thor.TryGetDemigodStatusEffect(out SE_Demigod demigod);
            KeyCode key = Plugin.GetThrowKey().MainKey;

            Input.SetKey(key, true);
            Play.Seconds(Plugin.HoldTime.Value + spin);
            if (drained)
            {
                // Energy is removed while the key is still held, so only the release finds it
                // empty.
                demigod.RemoveEnergy(demigod.Energy);
            }
            Input.SetKey(key, false);
            Play.Seconds(0.5f);

            Assert.Contains(Loc.T(refusal), thor.m_messages);
            Assert.NotNull(thor.RightItem);
            // Staying within half a metre of the start shows that Thor never took off.
            Assert.True(thor.transform.position.magnitude < 0.5f);
        }

        [Fact]
        public void AFlightEndsOnceItHasSpentMaxFlightEnergy()
        {
            Player thor = Play.Start("thor");
            Play.Give(thor, "MaceSilver");
            thor.SetLookDir(new Vector3(0f, 0.1f, 1f).normalized);
            Play.Hold(Plugin.GetThrowKey().MainKey, Plugin.HoldTime.Value + Plugin.MinSpinTime.Value + 0.1f);

            // One point at take-off, one more each EnergyDrainInterval: still flying before the last
            // interval runs out, gliding at 30% of the speed after it.
            float flight = Plugin.EnergyDrainInterval.Value * Plugin.MaxFlightEnergy.Value;
            Play.Seconds(flight - 0.4f);
            float z = thor.transform.position.z;
            Play.Seconds(0.1f);
            // In that 0.1 s Thor must still move more than 90% of FlightEndSpeed times 0.1 s.
            Assert.True(thor.transform.position.z - z > Plugin.FlightEndSpeed.Value * 0.1f * 0.9f);
            Play.Seconds(0.5f);
            z = thor.transform.position.z;
            Play.Seconds(0.1f);
            // Half a second later he must move less than half of that distance, so the flight has
            // ended.
            Assert.True(thor.transform.position.z - z < Plugin.FlightEndSpeed.Value * 0.1f * 0.5f);
        }

        [Theory]
        [InlineData("brokkr", true)]
        [InlineData("kvasir", false)]
        public void AThrownHammerFliesBackToBrokkrButNotToAGodWithoutHammers(string god, bool returns)
        {
            Player player = Play.Start(god);
            Play.Give(player, "MaceSilver");
            // The god check that switches Max Axe's returning on runs four times a second.
            Play.Seconds(0.3f);

            Play.Tap(Plugin.GetThrowKey().MainKey);
            Play.Seconds(0.5f);
            Assert.Null(player.RightItem);
            Play.Seconds(3f);

            // With nothing in hand, `RightItem?.` gives null and the comparison is false, which is
            // what the kvasir row expects.
            Assert.Equal(returns, player.RightItem?.m_dropPrefab.name == "MaceSilver");
            Assert.Equal(returns, player.GetInventory().GetAllItems().Any(i => i.m_dropPrefab.name == "MaceSilver"));
        }
    }
}
